using System.Collections.Generic;

// O adaptador de rede em uso e os servidores DNS IPv4 que ele tem agora, na ordem do sistema.
// V4Automatic: o DNS vem do DHCP (do roteador), não foi posto à mão.
class DnsAdapter
{
    public string Id;
    public string Name;
    public IEnumerable<string> V4Servers = new List<string>();
    public bool V4Automatic;
}
