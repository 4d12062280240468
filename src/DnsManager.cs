using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

// Os provedores de DNS, o adaptador em uso e a troca do DNS dele (pelo histórico, com desfazer).
static class DnsManager
{
    const string Interfaces = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\";

    // "dns-auto" primeiro: volta ao DNS do roteador (DHCP). Os outros são os que DnsBenchmark mede.
    internal static List<DnsProvider> Providers()
    {
        return new List<DnsProvider>
        {
            new DnsProvider { Id = "dns-auto", Name = "Automático (do roteador)" },
            new DnsProvider { Id = "dns-cloudflare", Name = "Cloudflare", V4Primary = "1.1.1.1", V4Secondary = "1.0.0.1" },
            new DnsProvider { Id = "dns-google", Name = "Google", V4Primary = "8.8.8.8", V4Secondary = "8.8.4.4" },
            new DnsProvider { Id = "dns-quad9", Name = "Quad9", V4Primary = "9.9.9.9", V4Secondary = "149.112.112.112" },
            new DnsProvider { Id = "dns-opendns", Name = "OpenDNS", V4Primary = "208.67.222.222", V4Secondary = "208.67.220.220" },
            new DnsProvider { Id = "dns-adguard", Name = "AdGuard", V4Primary = "94.140.14.14", V4Secondary = "94.140.15.15" },
            new DnsProvider { Id = "dns-mullvad", Name = "Mullvad", V4Primary = "194.242.2.2" },
        };
    }

    // O adaptador que leva à internet (GamePing.Internet: o do gateway IPv4). Null quando não há nenhum.
    internal static DnsAdapter Current()
    {
        string gateway;
        NetworkInterface n = GamePing.Internet(out gateway);
        if (n == null) return null;
        try
        {
            IPInterfaceProperties p = n.GetIPProperties();
            return new DnsAdapter
            {
                Id = n.Id,
                Name = n.Name,
                V4Servers = p.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList(),
                V4Automatic = Automatic(n, p),
            };
        }
        catch { }
        return null;
    }

    // No Windows o DNS é automático quando o NameServer do adaptador está vazio (vale o DhcpNameServer).
    // Fora dele, o que a NetworkInformation diz do DHCP.
    static bool Automatic(NetworkInterface n, IPInterfaceProperties p)
    {
        try
        {
            if (App.IsWindows)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Interfaces + n.Id, false))
                    return key == null || string.IsNullOrWhiteSpace(key.GetValue("NameServer") as string);
            return p.GetIPv4Properties().IsDhcpEnabled;
        }
        catch { return false; }
    }

    // Troca o DNS IPv4 do adaptador pelo do provedor ("dns-auto" volta ao do roteador). Vai pelo
    // histórico: o desfazer devolve os dois servidores que havia antes.
    internal static void Apply(DnsAdapter adapter, DnsProvider provider)
    {
        if (!App.IsWindows) throw new PlatformNotSupportedException(AppLanguage.T("Trocar o DNS exige o Windows."));
        if (adapter == null || string.IsNullOrEmpty(adapter.Id)) throw new InvalidOperationException(AppLanguage.T("Nenhum adaptador de rede conectado."));
        string servers = provider.V4Secondary.Length > 0 ? provider.V4Primary + "," + provider.V4Secondary : provider.V4Primary;
        string title = "DNS: " + AppLanguage.T(provider.Name) + " · " + adapter.Name;
        // The adapter's servers are HKEY_LOCAL_MACHINE: without the administrator the elevated copy changes them.
        Record copy = WorkRequest.InCopy(true, "DNS", title, provider.Id, null);
        if (copy != null) { App.ThrowIfNotApplied(copy); return; }
        Item item = new Item
        {
            Id = provider.Id, Name = title, ReviewTitle = title, Category = "Rede", Mode = "Opcional com backup", Available = true,
            Operations = new[] { new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = Interfaces + adapter.Id, Name = "NameServer", Data = servers, Kind = "String" } },
        };
        App.ThrowIfNotApplied(App.ApplyTransaction(new List<Item> { item }, item.Mode, title, null, null, null, null));
        // O cache guarda respostas do servidor antigo; sem limpar, a troca só se nota aos poucos.
        try { ManagedCommand.Run(App.SystemExe("ipconfig.exe"), "/flushdns", 30, CancellationToken.None, null, 4096); } catch { }
    }
}
