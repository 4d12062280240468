// De onde vem o ping do monitor na tela (OsdSettings.Ping): o id escolhido e o host que ele mede.
internal static class OsdPing
{
    internal static readonly string[] Ids = { "cloudflare", "google", "gateway" };

    // Null quando não há roteador (ou o id não existe): o monitor não mostra ping.
    internal static string Host(string id)
    {
        switch (id)
        {
            case "cloudflare": return NetHost.Map("1.1.1.1");
            case "google": return NetHost.Map("8.8.8.8");
            case "gateway": return NetHost.Map(GamePing.Gateway());
            default: return null;
        }
    }
}
