/*
 * Runs a long ping test against the router and an internet host, then turns the samples into
 * statistics, a verdict and a text report. Measure fills a LongPingReport with one entry per
 * second per target, where null means a lost ping. Loss counts those nulls, while Avg, P95, Max
 * and Spikes skip them, and all of them treat a null list as empty. Verdict and Text read whatever
 * the report holds, so a stopped test still gives results. When no gateway is found, Gateway stays
 * empty and both the router check in Verdict and its line in Text are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class LongPingReport
{
  public string Target { get; set; }
  public int Minutes { get; set; }
  public DateTime Start { get; set; }
  /// <summary>
  /// Entries are in sending order: null is a lost or failed ping, and any other value is shown by
  /// Text as milliseconds.
  /// </summary>
  public List<int?> Gateway { get; set; }
  public List<int?> Internet { get; set; }
  public LongPingReport()
  {
    Gateway = new List<int?>();
    Internet = new List<int?>();
  }
}

internal static class LongPing
{
  internal static readonly int[] Durations = new int[] { 10, 20, 30 };

  /// <summary>
  /// Percentage of null entries: 3 lost out of 60 gives 5.0. An empty or null list gives 0 rather
  /// than dividing by zero.
  /// </summary>
  internal static double Loss(List<int?> s) { return s == null || s.Count == 0 ? 0 : 100.0 * s.Count(delegate (int? x) { return x == null; }) / s.Count; }

  internal static double? Avg(List<int?> s)
  {
    var ok = (s ?? new List<int?>()).Where(delegate (int? x) { return x != null; }).Select(delegate (int? x) { return (double)x.Value; }).ToList();
    return ok.Count == 0 ? (double?)null : ok.Average();
  }

  /// <summary>
  /// Nearest-rank 95th percentile of successful samples. With 20 of them, ceil(19) - 1 = 18 picks
  /// the 19th smallest; with one sample the index is 0.
  /// </summary>
  internal static int? P95(List<int?> s)
  {
    var ok = (s ?? new List<int?>()).Where(delegate (int? x) { return x != null; }).Select(delegate (int? x) { return x.Value; }).OrderBy(delegate (int x) { return x; }).ToList();
    if (ok.Count == 0) return null;
    return ok[Math.Min(ok.Count - 1, (int)Math.Ceiling(ok.Count * 0.95) - 1)];
  }

  internal static int? Max(List<int?> s)
  {
    var ok = (s ?? new List<int?>()).Where(delegate (int? x) { return x != null; }).Select(delegate (int? x) { return x.Value; }).ToList();
    return ok.Count == 0 ? (int?)null : ok.Max();
  }

  /// <summary>
  /// Counts successful samples strictly above over; lost pings never count as spikes.
  /// </summary>
  internal static int Spikes(List<int?> s, int over)
  {
    return (s ?? new List<int?>()).Count(delegate (int? x) { return x != null && x.Value > over; });
  }

  /// <summary>
  /// The router is judged first, so a home-network fault wins even when the internet list is bad
  /// too. A side fails on at least 1% loss, or on spikes reaching the larger of 3 and one per
  /// hundred samples: a 30-minute test has 1800 samples, so the limit is 18 replies.
  /// </summary>
  internal static string Verdict(LongPingReport r, bool en)
  {
    var gatewayLoss = Loss(r.Gateway);
    var internetLoss = Loss(r.Internet);
    var gatewaySpikes = Spikes(r.Gateway, 50);
    var internetSpikes = Spikes(r.Internet, 150);
    if (r.Gateway.Count > 0 && (gatewayLoss >= 1.0 || gatewaySpikes >= Math.Max(3, r.Gateway.Count / 100)))
      return AppLanguage.Pick(en, "Problema na rede de casa (Wi-Fi ou cabo até o roteador): o próprio roteador perdeu pacotes ou teve picos. Teste com cabo, chegue mais perto ou troque o canal do Wi-Fi.", "Problem in your home network (Wi-Fi or cable to the router): the router itself lost packets or had spikes. Try a cable, move closer or change the Wi-Fi channel.");
    if (internetLoss >= 1.0 || internetSpikes >= Math.Max(3, r.Internet.Count / 100))
      return AppLanguage.Pick(en, "Problema na operadora: o roteador estava bem, mas a internet perdeu pacotes ou ficou lenta. Mande este relatório para a sua operadora.", "Problem with your internet provider: the router was fine, but packets to the internet were lost or slow. Send this report to your provider.");
    return AppLanguage.Pick(en, "Conexão estável durante todo o teste.", "Stable connection during the whole test.");
  }

  /// <summary>
  /// One ping a second to the router and to the internet target for the chosen minutes; a stop
  /// through the token keeps the samples taken so far. progress gets the report after each second,
  /// on the measuring thread.
  /// </summary>
  internal static LongPingReport Measure(int minutes, CancellationToken token, Action<LongPingReport> progress)
  {
    var r = new LongPingReport { Target = NetHost.Map("1.1.1.1"), Minutes = minutes, Start = DateTime.Now };
    var gateway = GamePing.Gateway();
    // Without a gateway there is no router target, and only the internet list is filled.
    var router = gateway == null ? null : new PingTarget { Id = "gateway", Host = NetHost.Map(gateway), Local = true };
    var internet = new PingTarget { Id = "cloudflare", Host = r.Target };
    // Names are resolved once, before the loop; a null address turns every Sample for that target
    // into a lost ping.
    var routerIp = router == null ? null : GamePing.Resolve(router.Host);
    var internetIp = GamePing.Resolve(internet.Host);
    var clock = Stopwatch.StartNew();
    // Stops after minutes * 60 rounds, or at the first check after cancellation; samples already
    // added stay in r.
    for (var i = 0; i < minutes * 60 && !token.IsCancellationRequested; i++)
    {
      // Both go out together: a lost router reply (1 s of waiting) must not push the internet one
      // into the next second.
      var g = router == null ? null : Task.Run(delegate () { return Sample(router, routerIp); });
      var net = Sample(internet, internetIp);
      // g.Result blocks until the router sample is done, so both lists grow by one per round and
      // stay aligned.
      if (g != null) r.Gateway.Add(g.Result);
      r.Internet.Add(net);
      // progress receives the live report object itself, not a snapshot.
      if (progress != null) progress(r);
      // Seconds count from the start, so slow replies do not stretch the test.
      var wait = (i + 1) * 1000L - clock.ElapsedMilliseconds;
      // Example: round 0 ending at 1300 ms gives a negative wait, so round 1 starts at once; if
      // round 1 then ends at 1400 ms, the loop waits 600 ms. Waiting on the token's handle returns
      // early on cancellation.
      if (wait > 0) token.WaitHandle.WaitOne((int)wait);
    }
    return r;
  }

  // A probe that fails, or a host with no IPv4 address, counts as a lost ping, as in GamePing.Measure.
  static int? Sample(PingTarget t, IPAddress ip)
  {
    if (ip == null) return null;
    try { return GamePing.Probe(t, ip); } catch { return null; }
  }

  internal static string Text(LongPingReport r, bool en)
  {
    // f rounds to whole milliseconds with the invariant culture; both helpers print a dash when
    // there is no data.
    Func<double?, string> f = delegate (double? v) { return v == null ? "—" : v.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms"; };
    Func<int?, string> fi = delegate (int? v) { return v == null ? "—" : v + " ms"; };
    var b = new StringBuilder();
    b.AppendLine(AppLanguage.Pick(en, "TESTE DE CONEXÃO — BelmeLix", "CONNECTION TEST — BelmeLix"));
    b.AppendLine(AppLanguage.Pick(en, "Início: ", "Start: ") + r.Start.ToString("g") + " · " + r.Minutes + " min · " + AppLanguage.Pick(en, "1 ping por segundo", "1 ping per second"));
    b.AppendLine();
    foreach (var t in new[] { Tuple.Create(AppLanguage.Pick(en, "Roteador (rede de casa)", "Router (home network)"), r.Gateway), Tuple.Create(AppLanguage.Pick(en, "Internet (", "Internet (") + r.Target + ")", r.Internet) })
    {
      if (t.Item2.Count == 0) continue;
      // The spike count here uses 100 ms for both targets, unlike the 50 and 150 ms limits in
      // Verdict.
      b.AppendLine(t.Item1 + ": " + AppLanguage.Pick(en, "perda ", "loss ") + Loss(t.Item2).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "% · " + AppLanguage.Pick(en, "média ", "average ") + f(Avg(t.Item2)) + " · p95 " + fi(P95(t.Item2)) + " · " + AppLanguage.Pick(en, "máx ", "max ") + fi(Max(t.Item2)) + " · " + AppLanguage.Pick(en, "acima de 100 ms: ", "over 100 ms: ") + Spikes(t.Item2, 100));
    }
    b.AppendLine();
    b.AppendLine(AppLanguage.Pick(en, "Resultado: ", "Verdict: ") + Verdict(r, en));
    b.AppendLine();
    b.AppendLine(AppLanguage.Pick(en, "Minuto a minuto (internet): perda / média", "Minute by minute (internet): loss / average"));
    // One line per started minute: 150 samples give minutes 0, 1 and 2, and the last holds only 30
    // samples. Times are Start plus the minute index, not the real time the samples were taken.
    for (var min = 0; min * 60 < r.Internet.Count; min++)
    {
      var chunk = r.Internet.Skip(min * 60).Take(60).ToList();
      b.AppendLine(r.Start.AddMinutes(min).ToString("HH:mm") + "  " + Loss(chunk).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%  " + f(Avg(chunk)));
    }
    return b.ToString();
  }
}
