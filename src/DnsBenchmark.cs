using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

class DnsSpeed
{
    // Um servidor DNS sob teste: cada amostra é o tempo de resposta em ms, ou null quando não respondeu.
    public string Server;
    public string Name;
    public string ProviderId;
    public bool Current;
    public List<double?> Samples = new List<double?>();

    public int Sent { get { return Samples.Count; } }
    public int Answered { get { return Samples.Count(s => s != null); } }

    // Mediana, não média: uma consulta que demorou um segundo (retentativa) não pode contar como
    // o servidor ser lento.
    public double? Median
    {
        get
        {
            var ok = Samples.Where(s => s != null).Select(s => s.Value).OrderBy(x => x).ToList();
            if (ok.Count == 0) return null;
            // Even count takes the mean of the two middle values: 10, 12, 20, 40 gives (12 + 20) /
            // 2 = 16 ms. Null samples are dropped first, so failures never shift the median.
            return ok.Count % 2 == 1 ? ok[ok.Count / 2] : (ok[ok.Count / 2 - 1] + ok[ok.Count / 2]) / 2;
        }
    }

    // Nove décimos ou mais dos pedidos respondidos: só assim a mediana conta. Sem este corte, um
    // servidor que falhou quase tudo podia ganhar pela mediana das poucas respostas que deu.
    public bool Reliable { get { return Sent > 0 && Answered * 10 >= Sent * 9; } }
}

class DnsVerdict
{
    public DnsSpeed Best;
    public DnsSpeed Current;
    // O atual já é o melhor, ou a diferença não paga trocar.
    public bool KeepCurrent;
    public string ProviderId;
}

static class DnsBenchmark
{
    // Só os que a sugestão pode escolher — os que bloqueiam anúncios ficam de fora: não é "mais lento",
    // é outra escolha.
    internal static bool Suggestible(string providerId)
    {
        // A null id, meaning a custom or automatic server, is never suggested on its own. It can
        // still win in Recommend only when it is the current one.
        return providerId != null && providerId != "dns-adguard";
    }

    internal const int Rounds = 2;
    internal const int TimeoutMs = 1500;

    // Os mesmos nomes para todos: o que difere é o servidor, não o que ele já terá em cache.
    internal static readonly string[] Domains = new[] {
        "google.com", "youtube.com", "discord.com", "whatsapp.net",
        "store.steampowered.com", "steamcommunity.com", "epicgames.com",
        "riotgames.com", "playvalorant.com", "leagueoflegends.com",
        "battle.net", "ea.com", "xbox.com", "roblox.com", "twitch.tv", "ubisoft.com",
    };

    // O pedido que se mede tem:
    //   id, 0x01 0x00 (consulta comum, recursiva), 1 pergunta, 0 de tudo o resto, e tipo A + classe IN.
    internal static byte[] Query(ushort id, string name)
    {
        // A trailing dot is trimmed, so "google.com." and "google.com" build the same query.
        string trimmed = (name ?? "").TrimEnd('.');
        string[] labels = trimmed.Split('.');
        // Rejects an empty name, a name over 253 characters, an empty label, a label over 63
        // characters, or any non-ASCII character. The one-byte length prefix and the byte cast
        // below depend on these limits.
        if (name == null || name.Length == 0 || name.Length > 253 || labels.Any(l => l.Length == 0 || l.Length > 63 || l.Any(c => c > 127)))
            throw new ArgumentException("Nome inválido para consulta DNS: " + name);
        // The id goes out big-endian. Rcode compares those same two bytes in that order.
        List<byte> b = new List<byte> { (byte)(id >> 8), (byte)(id & 0xFF), 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
        foreach (string label in labels)
        {
            b.Add((byte)label.Length);
            // The byte cast is lossless only because characters above 127 were rejected above.
            b.AddRange(label.Select(c => (byte)c));
        }
        // A zero byte ends the name, then type 1 (A) and class 1 (IN), each as two bytes.
        b.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        return b.ToArray();
    }

    // -1 quando não é a resposta a este pedido; senão o código de resposta do servidor.
    internal static int Rcode(byte[] reply, int length, ushort id)
    {
        // Fewer than 12 bytes cannot hold a DNS header, so it is treated as not ours.
        if (reply == null || length < 12 || reply.Length < length) return -1;
        if (reply[0] != (byte)(id >> 8) || reply[1] != (byte)(id & 0xFF)) return -1; // outro pedido
        if ((reply[2] & 0x80) == 0) return -1; // isto não é uma resposta
        return reply[3] & 0x0F;                // NXDOMAIN (3) conta como resposta: o servidor respondeu
    }

    static ushort NextId()
    {
        byte[] b = new byte[2];
        // A random id makes a stray or late datagram from another query unlikely to be taken as
        // this reply.
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return (ushort)((b[0] << 8) | b[1]);
    }

    // Null quando o servidor não respondeu a tempo — isso é informação, não erro.
    internal static double? Ask(string server, string domain)
    {
        IPAddress ip;
        // Only IPv4 literals are measured. Anything else counts as no answer, not as an error.
        if (!IPAddress.TryParse(NetHost.Map(server), out ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;
        try
        {
            using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
            {
                udp.Connect(ip, 53);
                ushort id = NextId();
                byte[] query = Query(id, domain);
                Stopwatch timer = Stopwatch.StartNew();
                udp.Send(query, query.Length);
                // Datagrams that do not match this id are skipped, and reading continues until the
                // 1500 ms budget runs out.
                while (timer.ElapsedMilliseconds < TimeoutMs)
                {
                    // The remaining budget is floored at 1 ms because a socket ReceiveTimeout of 0
                    // means wait forever.
                    udp.Client.ReceiveTimeout = (int)Math.Max(1, TimeoutMs - timer.ElapsedMilliseconds);
                    IPEndPoint ep = null;
                    // Only NOERROR (0) and NXDOMAIN (3) are timed. Any other code, such as
                    // SERVFAIL, becomes a null sample.
                    try { byte[] r = udp.Receive(ref ep); int rc = Rcode(r, r.Length, id); if (rc >= 0) return (rc == 0 || rc == 3) ? (double?)timer.Elapsed.TotalMilliseconds : null; }
                    catch (SocketException) { return null; }
                }
            }
        }
        catch { }
        return null;
    }

    // O primeiro servidor IPv4 do próprio adaptador (sem loopback nem 0.0.0.0) — o que o teste mede.
    internal static string CurrentServer(DnsAdapter adapter)
    {
        if (adapter == null) return null;
        IPAddress parsed;
        return adapter.V4Servers.FirstOrDefault(s => IPAddress.TryParse(s, out parsed)
            && parsed.AddressFamily == AddressFamily.InterNetwork
            && !IPAddress.IsLoopback(parsed)
            && !parsed.Equals(IPAddress.Any));
    }

    internal static List<DnsSpeed> Targets(DnsAdapter adapter)
    {
        List<DnsSpeed> targets = new List<DnsSpeed>();
        string now = CurrentServer(adapter);
        bool found = false;
        List<DnsProvider> providers = DnsManager.Providers();
        foreach (string id in ProviderIds)
        {
            DnsProvider p = providers.FirstOrDefault(x => x.Id == id);
            if (p == null || p.V4Primary.Length == 0) continue;
            // A provider counts as current only when the adapter is set by hand. In automatic
            // mode, a router that forwards to the same address is still reported as the router.
            bool isCurrent = now != null && (now == p.V4Primary || now == p.V4Secondary) && adapter != null && !adapter.V4Automatic;
            if (isCurrent) found = true;
            // The current entry keeps the adapter's own address, which may be the provider's
            // secondary, so the measurement matches what is really in use.
            targets.Add(new DnsSpeed { Server = isCurrent ? now : p.V4Primary, Name = p.Name, ProviderId = p.Id, Current = isCurrent });
        }
        // When the address in use matches no listed provider, it goes first as its own entry. That
        // keeps exactly one target marked Current.
        if (now != null && !found)
            // Em automático o de baixo são os do roteador: dizer só "Personalizado" é o que esconde qual é.
            targets.Insert(0, new DnsSpeed { Server = now, Name = adapter.V4Automatic ? "Automático (do roteador)" : "Personalizado",
                ProviderId = adapter.V4Automatic ? "dns-auto" : null, Current = true });
        return targets;
    }

    // Todos em paralelo: em série somariam os tempos limite de todos os servidores — ninguém espera.
    internal static void Measure(List<DnsSpeed> targets, CancellationToken token)
    {
        // Each task writes only to its own Samples list, so the lists need no lock while tasks
        // run.
        Task[] all = targets.Select(t => Task.Run(() =>
        {
            for (int r = 0; r < Rounds; r++)
                foreach (string domain in Domains)
                {
                    if (token.IsCancellationRequested) return;
                    // Um provedor que já perdeu 4 pedidos sem uma única resposta não vai começar a
                    // responder depois: mais pedidos só atrasavam o teste.
                    if (t.Sent >= 4 && t.Answered == 0) return;
                    t.Samples.Add(Ask(t.Server, domain));
                }
        })).ToArray();
        Task.WaitAll(all);
        // Cancellation is raised only after every task has stopped, so no task is still adding
        // samples when the caller sees it.
        token.ThrowIfCancellationRequested();
    }

    internal static DnsVerdict Recommend(List<DnsSpeed> results)
    {
        DnsVerdict verdict = new DnsVerdict();
        verdict.Current = results.FirstOrDefault(r => r.Current);
        // Só os confiáveis contam para a sugestão, e dos que bloqueiam anúncios só o que já está em uso.
        verdict.Best = results.Where(r => r.Reliable && r.Median != null && (r.Current || Suggestible(r.ProviderId))).OrderBy(r => r.Median.Value).FirstOrDefault();
        if (verdict.Best == null || verdict.Best.Current) { verdict.KeepCurrent = true; return verdict; }
        // Se o atual fica a menos de 3 ms (ou 10%) do melhor, a troca não se nota: fica o atual.
        double margin = Math.Max(3, verdict.Best.Median.Value * 0.10);
        // An unreliable current server is never kept on speed alone, even when its median is low.
        if (verdict.Current != null && verdict.Current.Reliable && verdict.Current.Median != null && verdict.Current.Median.Value <= verdict.Best.Median.Value + margin)
        { verdict.KeepCurrent = true; return verdict; }
        verdict.ProviderId = verdict.Best.ProviderId;
        return verdict;
    }

    // Ordem para mostrar: válidos do mais rápido ao mais lento, instáveis por último, e os que não
    // responderam depois deles — uma mediana em branco não pode encostar no melhor.
    internal static List<DnsSpeed> Ranked(List<DnsSpeed> results)
    {
        // Groups are reliable (0), answered but unreliable (1), then silent (2). Within a group
        // the lower median comes first, and a missing median sorts last.
        return results.OrderBy(r => r.Answered == 0 ? 2 : (r.Reliable ? 0 : 1))
                      .ThenBy(r => r.Median ?? double.MaxValue).ToList();
    }

    static string Ms(double? ms)
    {
        // Invariant culture, so the number format does not follow the user's locale.
        return ms == null ? "—" : Math.Round(ms.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms";
    }

    static string Label(DnsSpeed r) { return AppLanguage.T(r.Name) + " (" + r.Server + ")"; }

    internal static string Summary(DnsVerdict v, bool en)
    {
        if (v.Best == null) return AppLanguage.Pick(en, "Nenhum servidor DNS respondeu. Confira a conexão (ou um firewall bloqueando a porta 53) e teste de novo.", "No DNS server answered. Check the connection (or a firewall blocking port 53) and test again.");
        if (v.KeepCurrent)
        {
            if (v.Current == null || v.Current.Median == null)
                return AppLanguage.Format(en, "Mais rápido daqui: {0} ({1}).", "Fastest here: {0} ({1}).", en ? AppLanguage.T(v.Best.Name) : v.Best.Name, Ms(v.Best.Median));
            return AppLanguage.Format(en, "Seu DNS atual ({0}) já está entre os mais rápidos daqui. Não precisa trocar.", "Your current DNS ({0}) is already among the fastest here. No need to change.", Ms(v.Current.Median));
        }
        string cur = v.Current != null && v.Current.Median != null ? AppLanguage.Format(en, "; atual {0}", "; current {0}", Ms(v.Current.Median)) : "";
        if (v.Current != null && v.Current.Median != null && !v.Current.Reliable) cur = AppLanguage.Pick(en, "; o atual está falhando", "; the current one is failing");
        return AppLanguage.Format(en, "Mais rápido daqui: {0} ({1}{2}). Já ficou selecionado — clique em Aplicar DNS para trocar.", "Fastest here: {0} ({1}{2}). Already selected — click Apply DNS to switch.", en ? AppLanguage.T(v.Best.Name) : v.Best.Name, Ms(v.Best.Median), cur);
    }

    internal static string Report(List<DnsSpeed> results, DnsVerdict v, string adapterName, bool en)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(AppLanguage.Format(en, "Teste de velocidade do DNS · {0} sites × {1} consultas por servidor", "DNS speed test · {0} sites × {1} queries per server", Domains.Length, Rounds)
            + (string.IsNullOrEmpty(adapterName) ? "" : AppLanguage.Pick(en, " · adaptador ", " · adapter ") + adapterName));
        sb.AppendLine();
        // Mesma ordem do painel: um relatório que lista primeiro o instável e diz "melhor: Google"
        // no rodapé tem os dois blocos de informação contraditórios um do outro.
        int rank = 0;
        foreach (DnsSpeed r in Ranked(results))
        {
            // The number follows the ranked order, the same order the panel shows.
            string line = (++rank) + ". " + Label(r) + " — ";
            if (r.Answered == 0) line += AppLanguage.Pick(en, "sem resposta (bloqueado pela rede ou fora do ar)", "no answer (blocked by the network or down)");
            else line += Ms(r.Median) + " · " + r.Answered + "/" + r.Sent + AppLanguage.Pick(en, " respostas", " answers") + (r.Reliable ? "" : AppLanguage.Pick(en, " · instável", " · unstable"));
            if (r.Current) line += AppLanguage.Pick(en, "  ← em uso", "  ← in use");
            // An ad-blocking provider gets the note only when it is not already in use.
            if (!r.Current && !Suggestible(r.ProviderId) && r.ProviderId != null) line += AppLanguage.Pick(en, "  (bloqueia anúncios: nunca é sugerido sozinho)", "  (blocks ads: never suggested automatically)");
            sb.AppendLine(line);
        }
        sb.AppendLine();
        sb.AppendLine(Summary(v, en));
        sb.AppendLine();
        sb.Append(AppLanguage.Pick(en, "O DNS só conta quando uma conexão começa (abrir site, entrar no lobby, baixar). Ele não muda o ping dentro da partida — para isso, veja Ping dos jogos.", "DNS only counts when a connection starts (opening a site, joining a lobby, downloading). It does not change the ping inside a match — for that, see Game ping."));
        return sb.ToString();
    }
    // Os provedores testados. Os que TAMBÉM bloqueiam anúncios ficam de fora da recomendação.
    internal static readonly string[] ProviderIds = new[] { "dns-cloudflare", "dns-google", "dns-quad9", "dns-opendns", "dns-adguard", "dns-mullvad" };
}
