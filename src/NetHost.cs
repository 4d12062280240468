using System;
using System.Net;

// Para onde vão os endereços de fora que o código de rede nomeia (DNS públicos, 1.1.1.1, servidores
// de jogo, teste de velocidade). Sem nada definido, cada um vai para onde o código diz. Com Host
// definido, todo endereço que não é desta máquina vai para esse host; com 127.0.0.1 nada sai dela.
// O usuário define pela variável DALBEDEX_NET_HOST (lida uma vez, na primeira consulta); um teste
// põe NetHost.Host direto.
internal static class NetHost
{
    internal static string Host = Read();

    static string Read()
    {
        string v = Environment.GetEnvironmentVariable("DALBEDEX_NET_HOST");
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    // Um IP, um nome ou uma URL (só o host da URL muda; caminho e porta ficam). Loopback e
    // "localhost" ficam como estão.
    internal static string Map(string address)
    {
        if (string.IsNullOrEmpty(Host) || string.IsNullOrEmpty(address)) return address;
        Uri uri;
        if (address.Contains("://") && Uri.TryCreate(address, UriKind.Absolute, out uri))
            return Here(uri.Host) ? address : new UriBuilder(uri) { Host = Host }.Uri.AbsoluteUri;
        return Here(address) ? address : Host;
    }

    static bool Here(string host)
    {
        IPAddress ip;
        return IPAddress.TryParse(host.Trim('[', ']'), out ip) ? IPAddress.IsLoopback(ip) : string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
    }
}
