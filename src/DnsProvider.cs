// Um provedor de DNS público que o teste mede e que se pode aplicar no adaptador. V4Primary e
// V4Secondary nunca são null: "" quer dizer sem servidor (o "dns-auto" volta ao DHCP/roteador).
class DnsProvider
{
    public string Id;
    public string Name;
    public string V4Primary = "";
    public string V4Secondary = "";
}
