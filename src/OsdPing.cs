// De onde vem o ping do monitor na tela (OsdSettings.Ping): os ids que a escolha aceita.
internal static class OsdPing
{
    internal static readonly string[] Ids = { "cloudflare", "google", "gateway" };
}
