using System.Linq;
using System.Net;

// De onde vem o ping do monitor na tela (OsdSettings.Ping): os ids que a escolha aceita.
internal static class OsdPing
{
    internal static readonly string[] Ids = { "cloudflare", "google", "gateway" };

    /// <summary>The host of an id: the public resolvers and the router, through NetHost; null for "off" or no router.</summary>
    internal static string Host(string id)
    {
        return NetHost.Map(id == "gateway" ? GamePing.Gateway() : id == "google" ? "8.8.8.8" : id == "cloudflare" ? "1.1.1.1" : null);
    }

    /// <summary>One GamePing probe to the id's host, as the monitor shows it ("Ping 12 ms", "Ping —" with no answer); null for "off".</summary>
    internal static string Measure(string id)
    {
        if (!Ids.Contains(id)) return null;
        string host = Host(id);
        IPAddress ip = host == null ? null : GamePing.Resolve(host);
        int? ms = null;
        try { if (ip != null) ms = GamePing.Probe(new PingTarget { Id = id, Host = host }, ip); } catch { }
        return "Ping " + (ms == null ? "—" : ms + " ms");
    }
}
