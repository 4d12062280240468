/*
 * Measures network latency for gaming and turns the numbers into advice. Targets builds a list of
 * hosts: the home router, two public internet hosts, Valve, Riot and AWS. The Valve entry comes
 * from Steam's relay config when it can be fetched. Measure resolves each host and samples it with
 * Probe, using ICMP ping or, when a port is set, a timed TCP connect. Verdict and ValveVerdict
 * rank the resulting PingResults against fixed thresholds to blame the home network, the provider
 * or the route to a game server. The Valve helpers parse the same JSON either into one São Paulo
 * relay list or into per-region targets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

internal static class GamePing {
    internal const string Page = "Ping dos jogos";
    /// <summary>
    /// A default number of samples per target; Measure takes its own count argument.
    /// </summary>
    internal const int Samples = 20;

    internal static string Gateway() {
        string gateway;
        // Returns only the address half of what Internet finds, so it is null in the same cases
        // Internet returns null.
        Internet(out gateway);
        return gateway;
    }

    /// <summary>The interface of that gateway (the one that leads to the internet), or null.</summary>
    internal static NetworkInterface Internet(out string gateway) {
        // Picks the first interface, in the order the OS lists them, that is up, is neither
        // loopback nor tunnel, and has a non-zero IPv4 gateway. Any exception while enumerating is
        // swallowed and gives null with a null gateway.
        gateway = null;
        try {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().Where(delegate(NetworkInterface n) { return n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel; })) {
                foreach (GatewayIPAddressInformation g in n.GetIPProperties().GatewayAddresses) {
                    if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) { gateway = g.Address.ToString(); return n; }
                }
            }
        } catch {
        }
        return null;
    }

    internal static bool OnWifi() {
        try {
            // True when any up Wi-Fi interface has an IPv4 gateway, even if another interface is
            // the one Internet would pick; enumeration errors count as not on Wi-Fi.
            return NetworkInterface.GetAllNetworkInterfaces().Any(delegate(NetworkInterface n) { return n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.GetIPProperties().GatewayAddresses.Any(delegate(GatewayIPAddressInformation g) { return g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }); });
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Walks pops → gru → relays in the Steam config JSON and keeps at most three IPv4 relay
    /// addresses, in document order. A missing or wrongly typed level returns the empty list. An
    /// exception part way through keeps what was already collected.
    /// </summary>
    internal static List<string> ValveRelays(string json) {
        List<string> result = new List<string>();
        try {
            Dictionary<string, object> root = App.Json.Deserialize<Dictionary<string, object>>(json ?? "");
            object pops;
            if (root == null || !root.TryGetValue("pops", out pops) || !(pops is Dictionary<string, object>)) return result;
            object gru;
            if (!((Dictionary<string, object>)pops).TryGetValue("gru", out gru) || !(gru is Dictionary<string, object>)) return result;
            object relays;
            if (!((Dictionary<string, object>)gru).TryGetValue("relays", out relays) || !(relays is System.Collections.IEnumerable)) return result;
            foreach (object entry in (System.Collections.IEnumerable)relays) {
                Dictionary<string, object> e = entry as Dictionary<string, object>;
                object ipv4;
                IPAddress ip;
                // Convert.ToString lets a non-string ipv4 value still be parsed; entries without a
                // parseable address are skipped, not fatal.
                if (e == null || !e.TryGetValue("ipv4", out ipv4) || !IPAddress.TryParse(Convert.ToString(ipv4), out ip)) continue;
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || result.Count >= 3) continue;
                result.Add(ip.ToString());
            }
        } catch {
        }
        return result;
    }

    /// <summary>
    /// Builds one ValveRegion per entry under pops, each with up to two IPv4 relays. The result is
    /// sorted by code with ordinal comparison and capped at 80. The sort also runs after a caught
    /// exception, so a partial parse still comes back ordered.
    /// </summary>
    internal static List<ValveRegion> ValveRegions(string json) {
        List<ValveRegion> regions = new List<ValveRegion>();
        try {
            Dictionary<string, object> root = App.Json.Deserialize<Dictionary<string, object>>(json ?? "");
            object popsRaw;
            if (root == null || !root.TryGetValue("pops", out popsRaw) || !(popsRaw is Dictionary<string, object>)) return regions;
            foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)popsRaw) {
                string code = (pair.Key ?? "").Trim();
                Dictionary<string, object> pop = pair.Value as Dictionary<string, object>;
                // Codes must be 2–8 lowercase letters or digits after trimming; "gru" passes,
                // "GRU" or "sa-east" is skipped.
                if (pop == null || !System.Text.RegularExpressions.Regex.IsMatch(code, "^[a-z0-9]{2,8}$")) continue;
                object relaysRaw;
                // A string is itself IEnumerable (of chars), so it is excluded explicitly to avoid
                // iterating a relays value that is plain text.
                if (!pop.TryGetValue("relays", out relaysRaw) || !(relaysRaw is System.Collections.IEnumerable) || relaysRaw is string) continue;
                object descRaw;
                string name = pop.TryGetValue("desc", out descRaw) && descRaw is string && ((string)descRaw).Trim().Length > 0
                    ? ((string)descRaw).Trim() : code;
                ValveRegion region = new ValveRegion { Code = code, Name = name.Length > 60 ? name.Substring(0, 60) : name };
                foreach (object relay in (System.Collections.IEnumerable)relaysRaw) {
                    Dictionary<string, object> r = relay as Dictionary<string, object>;
                    object ipv4;
                    IPAddress ip;
                    if (r == null || !r.TryGetValue("ipv4", out ipv4) || !IPAddress.TryParse(Convert.ToString(ipv4), out ip)) continue;
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || region.Relays.Count >= 2) continue;
                    region.Relays.Add(ip.ToString());
                }
                // Regions with no usable relay are dropped, which is what lets ValveTargets read
                // Relays[0]. Because keys are trimmed, two keys can yield the same code; only the
                // first one is kept.
                if (region.Relays.Count > 0 && !regions.Any(delegate(ValveRegion x) { return x.Code == code; })) regions.Add(region);
            }
        } catch {
        }
        return regions.OrderBy(delegate(ValveRegion r) { return r.Code; }, StringComparer.Ordinal).Take(80).ToList();
    }

    internal static List<PingTarget> ValveTargets(IEnumerable<ValveRegion> regions) {
        // Only the first relay of each region is probed; the Id prefix "valve-" keeps these
        // distinct from the single "valve" target in Targets.
        return regions.Select(delegate(ValveRegion r) { return new PingTarget { Id = "valve-" + r.Code, Name = r.Name, Purpose = "Valve · " + r.Code, Host = NetHost.Map(r.Relays[0]) }; }).ToList();
    }

    internal static List<ValveRegion> LoadValveRegions() {
        // SteamConfig exceptions are not caught here, so a network failure reaches the caller of
        // LoadValveRegions.
        return ValveRegions(SteamConfig());
    }

    internal static readonly string[] ValveFallback = new string[] { "155.133.227.35", "155.133.227.40", "155.133.227.41" };

    internal static string ValveVerdict(List<PingResult> results, bool wifi, bool en) {
        // Only targets with at least one reply and an average are ranked, fastest first; a null
        // list is treated as empty.
        List<PingResult> ranked = (results ?? new List<PingResult>()).Where(delegate(PingResult r) { return r.Received > 0 && r.Average.HasValue; }).OrderBy(delegate(PingResult r) { return r.Average.Value; }).ToList();
        if (ranked.Count == 0) return AppLanguage.Pick(en, "Nenhum servidor da Valve respondeu. Confira a internet ou se um firewall bloqueia o ping (ICMP).", "No Valve server answered. Check the internet or whether a firewall blocks ping (ICMP).");
        List<PingResult> top = ranked.Take(3).ToList();
        PingResult best = top[0];
        List<string> lines = new List<string>();
        // Lists up to three closest servers, for example "Servers closest to you: Region A 12 ms,
        // Region B 25 ms."
        lines.Add(AppLanguage.Pick(en, "Servidores mais perto de você: ", "Servers closest to you: ") + string.Join(", ", top.Select(delegate(PingResult r) { return r.Target.Name + " " + Math.Round(r.Average.Value) + " ms"; }).ToArray()) + ".");
        // Describe prints Loss as a percentage, so this warning starts at 2 % loss; the jitter
        // warning starts at 5 ms.
        if (best.Loss >= 2) lines.Add(AppLanguage.Pick(en, "Há perda de pacotes até o melhor servidor: reinicie o roteador e, se continuar, fale com a operadora mostrando este teste.", "There is packet loss to the best server: restart the router and, if it continues, contact your provider showing this test."));
        if ((best.Jitter ?? 0) >= 5) lines.Add(AppLanguage.Pick(en, "A variação está alta: feche downloads, streams e atualizações enquanto joga.", "Variation is high: close downloads, streams and updates while playing."));
        if (wifi) lines.Add(AppLanguage.Pick(en, "Você está no Wi-Fi: no cabo a variação e a perda caem.", "You are on Wi-Fi: on a cable, variation and loss drop."));
        // The suggested limit comes from the best average via MaxMatchmakingPing.
        lines.Add(AppLanguage.Format(en, "No CS2, em Configurações → Jogo, deixe o ping máximo aceitável do matchmaking baixo (por exemplo, {0} ms) para não cair em servidores longe.", "In CS2, under Settings → Game, keep the max acceptable matchmaking ping low (for example, {0} ms) so you don't land on far servers.", MaxMatchmakingPing(best.Average.Value)));
        return string.Join(" ", lines.ToArray());
    }

    internal static int MaxMatchmakingPing(double best) {
        // Adds 30 ms of headroom and rounds up to the next 10, with 50 as the floor. For best =
        // 12.4: 42.4 / 10 → 5 → 50, so 50. For best = 37: 67 / 10 → 7 → 70.
        return Math.Max(50, (int)(Math.Ceiling((best + 30) / 10.0) * 10));
    }

    internal static bool ValveGood(List<PingResult> results) {
        // Selects the same best server as ValveVerdict and applies the same loss and jitter
        // limits. It is true exactly when ValveVerdict adds neither of those two warnings.
        PingResult best = (results ?? new List<PingResult>()).Where(delegate(PingResult r) { return r.Received > 0 && r.Average.HasValue; }).OrderBy(delegate(PingResult r) { return r.Average.Value; }).FirstOrDefault();
        return best != null && best.Loss < 2 && (best.Jitter ?? 0) < 5;
    }

    private static string SteamConfig() {
        // Fetches the SDR config for app 730 with 4-second connect and read limits. Failures throw
        // to the caller.
        System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(NetHost.Map("https://api.steampowered.com/ISteamApps/GetSDRConfig/v1/?appid=730"));
        request.Timeout = 4000;
        request.ReadWriteTimeout = 4000;
        request.UserAgent = "BelmeLix/9.0.0";
        using (System.Net.WebResponse response = request.GetResponse())
        using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    /// <summary>
    /// The order matters to Verdict. The router entry, added only when a gateway is found, is the
    /// sole one marked Local. The Ids "cloudflare" and "google" are how Verdict tells the internet
    /// path apart from game servers.
    /// </summary>
    internal static List<PingTarget> Targets() {
        List<PingTarget> list = new List<PingTarget>();
        string gateway = Gateway();
        if (gateway != null) list.Add(new PingTarget { Id = "gateway", Name = "Seu roteador", Purpose = "Rede de casa: Wi-Fi ou cabo até o roteador", Host = NetHost.Map(gateway), Local = true });
        list.Add(new PingTarget { Id = "cloudflare", Name = "Internet · Cloudflare", Purpose = "Saída para a internet pela sua operadora", Host = NetHost.Map("1.1.1.1") });
        list.Add(new PingTarget { Id = "google", Name = "Internet · Google", Purpose = "Saída para a internet pela sua operadora", Host = NetHost.Map("8.8.8.8") });
        string valve = null;
        try {
            // A failed config fetch or an empty relay list falls back to the first hard-coded
            // Valve address.
            valve = ValveRelays(SteamConfig()).FirstOrDefault();
        } catch {
        }
        list.Add(new PingTarget { Id = "valve", Name = "Steam · São Paulo", Purpose = "CS2, Dota 2 e outros jogos da Valve", Host = NetHost.Map(valve ?? ValveFallback[0]) });
        list.Add(new PingTarget { Id = "riot", Name = "Riot · Brasil", Purpose = "League of Legends (BR)", Host = NetHost.Map("104.160.152.3") });
        // Port 443 makes Probe time a TCP connect for this host instead of sending ICMP.
        list.Add(new PingTarget { Id = "aws", Name = "AWS · São Paulo", Purpose = "Fortnite, PUBG e outros jogos na Amazon", Host = NetHost.Map("dynamodb.sa-east-1.amazonaws.com"), Port = 443 });
        return list;
    }

    internal static int? Probe(PingTarget t, IPAddress address) {
        // Port 0 means ICMP: a 1-second timeout with a 32-byte zero payload; any non-success
        // status counts as a lost sample.
        if (t.Port == 0) {
            using (Ping ping = new Ping()) {
                PingReply rep = ping.Send(address, 1000, new byte[32]);
                // Clamping to at least 1 ms keeps a sub-millisecond reply, which RoundtripTime
                // reports as 0, as a positive number.
                return rep.Status != IPStatus.Success ? (int?)null : Math.Max(1, (int)rep.RoundtripTime);
            }
        }
        System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        try {
            Stopwatch sw = Stopwatch.StartNew();
            IAsyncResult connect = socket.BeginConnect(address, t.Port, null, null);
            // A connect still pending after 2 seconds counts as lost; the finally block disposes
            // the socket on this and every other path.
            if (!connect.AsyncWaitHandle.WaitOne(2000)) return null;
            // A refused or failed connect surfaces in EndConnect and also counts as lost.
            try { socket.EndConnect(connect); } catch { return null; }
            return Math.Max(1, (int)sw.ElapsedMilliseconds);
        } finally {
            using (socket) { }
        }
    }

    /// <summary>The host's IPv4 address (a literal, or the first one the DNS gives); null when there is none.</summary>
    internal static IPAddress Resolve(string host) {
        IPAddress ip = null;
        // A literal address is returned whatever its family; only DNS answers are filtered to
        // IPv4, and a DNS error leaves null.
        if (!IPAddress.TryParse(host, out ip)) {
            try { ip = System.Net.Dns.GetHostAddresses(host).FirstOrDefault(delegate(IPAddress a) { return a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }); } catch { }
        }
        return ip;
    }

    internal static PingResult Measure(PingTarget t, int count, CancellationToken token, Action<PingResult> progress) {
        PingResult r = new PingResult { Target = t };
        IPAddress ip = Resolve(t.Host);
        if (ip == null) {
            // An unresolvable host still gets count samples, all null, as if every probe failed;
            // no progress callback is made.
            for (int i = 0; i < count; i++) r.Samples.Add(null);
            return r;
        }
        // Cancellation ends the loop early, so Samples can hold fewer than count entries.
        for (int i = 0; i < count && !token.IsCancellationRequested; i++) {
            int? sample = null;
            try { sample = Probe(t, ip); } catch { }
            r.Samples.Add(sample);
            // The callback receives the same PingResult each time, growing by one sample per call.
            if (progress != null) progress(r);
            // The 250 ms pause between probes means 20 samples take at least 5 seconds per target.
            Thread.Sleep(250);
        }
        return r;
    }

    internal static bool Bad(PingResult r, double maxAvg, double maxJitter) {
        // A null result or one with no replies is always bad; a missing average or jitter is
        // treated as 0, so only loss and measured values can fail it.
        return r == null || r.Received == 0 || r.Loss >= 2 || (r.Average ?? 0) >= maxAvg || (r.Jitter ?? 0) >= maxJitter;
    }

    private static bool En { get { return AppLanguage.Foreign; } }
    /// <summary>
    /// Reads AppLanguage.Foreign on every call, so a language change applies to the next message
    /// built.
    /// </summary>
    private static string L(string pt, string en) { return En ? en : pt; }

    internal static string Verdict(List<PingResult> results, bool wifi) {
        PingResult local = results.FirstOrDefault(delegate(PingResult r) { return r.Target.Local; });
        // Of Cloudflare and Google, the one with lower loss wins, then the lower average; a
        // missing average sorts last as 9999.
        PingResult internetPath = results.Where(delegate(PingResult r) { return r.Target.Id == "cloudflare" || r.Target.Id == "google"; }).OrderBy(delegate(PingResult r) { return r.Loss; }).ThenBy(delegate(PingResult r) { return r.Average ?? 9999; }).FirstOrDefault();
        // Game servers that never replied are left out of both the bad list and the final minimum.
        List<PingResult> games = results.Where(delegate(PingResult r) { return !r.Target.Local && r.Target.Id != "cloudflare" && r.Target.Id != "google" && r.Received > 0; }).ToList();
        // The limits tighten toward the edge: router 20 ms average or 10 ms jitter, internet
        // 60/15, game servers 80/15, and 2 % loss everywhere.
        if (local != null && local.Received > 0 && Bad(local, 20, 10))
            return L("Problema na rede de casa: até o seu roteador já há ", "Problem in your home network: up to your router there is already ") + Describe(local) + ". " +
                (wifi ? L("Você está no Wi-Fi: use cabo, chegue mais perto do roteador ou use a rede de 5 GHz.", "You are on Wi-Fi: use a cable, move closer to the router or use the 5 GHz network.") : L("Confira o cabo e reinicie o roteador.", "Check the cable and restart the router.")) + L(" Isso aumenta o ping em todos os jogos.", " This raises ping in every game.");
        if (internetPath == null || internetPath.Received == 0)
            return L("A internet não respondeu ao teste. Confira se o PC está conectado.", "The internet did not answer the test. Check that the PC is connected.");
        if (Bad(internetPath, 60, 15))
            return L("Problema na operadora: o roteador vai bem, mas a saída para a internet tem ", "Problem with your provider: the router is fine, but the way out to the internet has ") + Describe(internetPath) + L(". Reinicie o modem; se continuar, fale com a operadora mostrando este resultado.", ". Restart the modem; if it continues, contact your provider showing this result.");
        List<PingResult> bad = games.Where(delegate(PingResult g) { return Bad(g, 80, 15); }).ToList();
        if (bad.Count > 0)
            return L("Casa e internet estão boas, mas a rota até ", "Home network and internet are fine, but the route to ") + string.Join(", ", bad.Select(delegate(PingResult g) { return AppLanguage.T(g.Target.Name); }).ToArray()) + L(" está ruim (", " is poor (") + Describe(bad[0]) + L("). Isso depende do caminho da operadora até o servidor; vale reclamar com ela ou testar em outro horário.", "). It depends on your provider's path to the server; complain to them or test at another time.");
        // Reports the lowest game average; when no game server replied, the sentence ends after
        // the opening phrase.
        return L("Conexão boa para jogar", "Good connection for gaming") + (games.Count > 0 ? L(": servidores de São Paulo com ", ": São Paulo servers at ") + Math.Round(games.Min(delegate(PingResult g) { return g.Average ?? 999; })) + " ms" : "") + (wifi ? L(". No Wi-Fi a variação pode subir em horários de pico; cabo é sempre mais estável.", ". On Wi-Fi the variation can rise at peak hours; a cable is always steadier.") : ".");
    }

    /// <summary>
    /// Recognises a good result by the opening words of Verdict's last message in either language,
    /// so those texts and these prefixes must change together.
    /// </summary>
    internal static bool Good(string verdict) { return verdict.StartsWith("Conexão boa") || verdict.StartsWith("Good connection"); }

    /// <summary>
    /// Joins whichever of average, jitter and non-zero loss are present; it returns an empty string
    /// when none are.
    /// </summary>
    internal static string Describe(PingResult r) {
        List<string> parts = new List<string>();
        if (r.Average.HasValue) parts.Add(Math.Round(r.Average.Value) + L(" ms de média", " ms average"));
        if (r.Jitter.HasValue) parts.Add(Math.Round(r.Jitter.Value) + L(" ms de variação", " ms variation"));
        if (r.Loss > 0) parts.Add(Math.Round(r.Loss) + L("% de perda", "% loss"));
        return string.Join(", ", parts);
    }
}
