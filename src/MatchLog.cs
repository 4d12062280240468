using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

// Jornal dos jogos: cada partida vira um resumo, num ficheiro pequeno na pasta de dados do app.

public class MatchSummary
{
    public string Game { get; set; }
    public string Start { get; set; }
    public int Seconds { get; set; }
    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double? Low1 { get; set; }
    public double MedianMs { get; set; }
    public int Stutters { get; set; }
    public string Bottleneck { get; set; }
    public string StutterCause { get; set; }
    public double? MaxCpuTemp { get; set; }
    public double? MaxGpuTemp { get; set; }
    public double? Ping { get; set; }
}

// Acumulador de uma partida: só o histograma dos tempos de quadro (0,1 ms até 2 s, o último bucket
// junta o resto) e os totais — memória constante, seja qual for a duração da partida.
internal class MatchRecorder
{
    internal const double BucketMs = 0.1;
    internal const int Buckets = 20000;
    internal const double MaxFrameMs = 5000;
    internal long Frames;
    internal double TotalMs;
    readonly int[] histogram = new int[Buckets + 1];

    internal void Add(double ms)
    {
        // NaN nunca passa ms <= 0: precisa do teste próprio.
        if (ms <= 0 || double.IsNaN(ms) || ms > MaxFrameMs) return;
        // 16.7 ms falls in bucket 167. Anything from 2000 ms up to the 5000 ms cap lands in the
        // last bucket, 20000.
        int b = (int)(ms / BucketMs);
        if (b > Buckets) b = Buckets;
        histogram[b]++;
        Frames++;
        TotalMs += ms;
    }

    // Percentil pelo centro do bucket onde a contagem acumulada alcança o alvo.
    internal double Percentile(double p)
    {
        if (Frames == 0) return 0;
        // With 1000 frames and p = 0.99 the target is frame 990. The floor of 1 keeps tiny p from
        // returning the first empty bucket.
        long target = (long)Math.Max(1, Math.Ceiling(Frames * p));
        long cum = 0;
        for (int i = 0; i <= Buckets; i++)
        {
            cum += histogram[i];
            // Bucket 167 reports 16.75 ms, the middle of 16.7–16.8, so results have 0.1 ms
            // resolution.
            if (cum >= target) return (i + 0.5) * BucketMs;
        }
        return Buckets * BucketMs;
    }

    internal MatchSummary Finish(string game, DateTime start, int seconds)
    {
        // The frame count is capped at int.MaxValue because the summary stores an int.
        MatchSummary s = new MatchSummary { Game = game, Start = start.ToUniversalTime().ToString("o"), Seconds = seconds, Frames = (int)Math.Min(int.MaxValue, Frames) };
        // Fewer than 2 frames leaves the averages at zero and Low1 null.
        if (Frames < 2 || TotalMs <= 0) return s;
        s.AvgFps = Frames * 1000.0 / TotalMs;
        s.MedianMs = Percentile(0.5);
        // The 1% low needs at least 100 frames. A p99 of 50 ms gives 20 FPS.
        if (Frames >= 100) { double p99 = Percentile(0.99); if (p99 > 0) s.Low1 = 1000.0 / p99; }
        // A frame is a stutter at 2.5 times the median, never below 33.4 ms. A 10 ms median uses
        // 33.4, and a 20 ms median uses 50.
        double threshold = Math.Max(s.MedianMs * 2.5, 33.4);
        // 33.4 / 0.1 = 334, plus one gives 335, so the bucket holding exactly the threshold is not
        // counted.
        int from = (int)Math.Floor(threshold / BucketMs) + 1, stutters = 0;
        for (int i = Math.Min(from, Buckets); i <= Buckets; i++) stutters += histogram[i];
        s.Stutters = stutters;
        return s;
    }
}

internal static class MatchLog
{
    internal const int MinSeconds = 60;   // partidas mais curtas são menu/tutorial — só poluem o histórico
    internal const int MinFrames = 300;
    internal const int Keep = 300;        // ~um mês de partidas
    static readonly object Gate = new object();

    static string FilePath() { return Path.Combine(App.DataRoot, "partidas.json"); }

    // Partidas curtas demais não entram no histórico.
    internal static bool Worth(MatchSummary s)
    {
        return s != null && s.Seconds >= MinSeconds && s.Frames >= MinFrames;
    }

    // The stored history; a missing file is an empty list, and a read or parse error is thrown.
    static List<MatchSummary> Read()
    {
        string p = FilePath();
        return File.Exists(p) ? App.Json.Deserialize<List<MatchSummary>>(File.ReadAllText(p)) ?? new List<MatchSummary>() : new List<MatchSummary>();
    }

    internal static List<MatchSummary> Load()
    {
        lock (Gate)
        {
            // An unreadable or malformed file yields an empty list rather than an error.
            try { return Read(); }
            catch { return new List<MatchSummary>(); }
        }
    }

    internal static void Add(MatchSummary s)
    {
        lock (Gate)
        {
            try
            {
                // A read or parse error reaches the catch below, so the existing history is left
                // untouched.
                List<MatchSummary> list = Read();
                list.Insert(0, s);
                // The newest entry is at index 0, so trimming drops the oldest past 300.
                if (list.Count > Keep) list.RemoveRange(Keep, list.Count - Keep);
                string p = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Any write failure is swallowed and the match is simply not saved.
                AtomicStore.Write(p, App.Json.Serialize(list));
            }
            catch { }
        }
    }

    // ---- texto para mostrar (painel, notificações e Relatório) ----

    static string Fps(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }

    static string Duration(int seconds, bool en)
    {
        int min = (int)Math.Round(seconds / 60.0);
        if (min < 60) return min + " min";
        // 5400 s rounds to 90 min and prints "1 h 30 min". Under 60 min prints minutes only.
        return (min / 60) + " h " + (min % 60).ToString("00") + " min";
    }

    internal static string Text(MatchSummary s, MatchSummary previous, bool en)
    {
        List<string> parts = new List<string> { s.Game, Duration(s.Seconds, en), Fps(s.AvgFps) + AppLanguage.Pick(en, " FPS médio", " FPS average") };
        if (s.Low1 != null) parts.Add("1% low " + Fps(s.Low1.Value));
        parts.Add(s.Stutters == 0 ? AppLanguage.Pick(en, "sem engasgos", "no stutters") : s.Stutters + (s.Stutters == 1 ? AppLanguage.Pick(en, " engasgo", " stutter") : AppLanguage.Pick(en, " engasgos", " stutters")));
        string line = string.Join(" · ", parts);
        if (previous != null && previous.AvgFps > 0)
        {
            double change = s.AvgFps - previous.AvgFps;
            // Changes under 1 FPS are not shown. The sign is chosen separately, and the magnitude
            // prints unsigned.
            if (Math.Abs(change) >= 1) line += AppLanguage.Format(en, " ({0}{1} FPS em relação à partida anterior)", " ({0}{1} FPS vs. the previous match)", change > 0 ? "+" : "−", Fps(Math.Abs(change)));
        }
        return line;
    }

    internal static string Advice(MatchSummary s, bool en)
    {
        string b = string.IsNullOrEmpty(s.Bottleneck) ? "" : " " + Bottleneck.Text(s.Bottleneck, en);
        return StutterAdvice(s, en) + b;
    }

    // Um engasgo ou mais por minuto, ou 1% low abaixo de metade da média: quadros lentos frequentes.
    static string StutterAdvice(MatchSummary s, bool en)
    {
        // 3 stutters in 120 s is 1.5 per minute, above the limit. Zero seconds counts as rate 0.
        double rate = s.Seconds > 0 ? s.Stutters * 60.0 / s.Seconds : 0;
        if (rate >= 1 || (s.Low1 != null && s.AvgFps > 0 && s.Low1.Value < s.AvgFps * 0.5))
            return AppLanguage.Pick(en, "Quadros lentos frequentes: confira as temperaturas no Monitor na tela, feche apps em segundo plano (Perfis de jogos) e compare em FPS e stutter.", "Frequent slow frames: check temperatures in Monitor on screen, close background apps (Game profiles) and compare in FPS and stutter.");
        return AppLanguage.Pick(en, "Partida estável: nada para corrigir.", "Smooth match: nothing to fix.");
    }

    // A partida anterior DO MESMO JOGO que veio antes desta (a lista está do mais recente para o mais antigo)
    internal static MatchSummary Previous(List<MatchSummary> list, MatchSummary current)
    {
        // Start is a round-trip "o" string in UTC, so ordinal comparison matches chronological
        // order.
        return list.FirstOrDefault(m => !ReferenceEquals(m, current) && m.Game == current.Game && string.CompareOrdinal(m.Start, current.Start) < 0);
    }
}
