using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

/// <summary>One boot, as reported by Windows itself (event 100).</summary>
public class BootSample
{
    public DateTime Time { get; set; }
    /// <summary>Total boot time in milliseconds.</summary>
    public long TotalMs { get; set; }
    /// <summary>Time until the desktop is usable.</summary>
    public long MainPathMs { get; set; }
    /// <summary>Time spent in post-boot tasks after the desktop appeared.</summary>
    public long PostBootMs { get; set; }
    public int Instance { get; set; }
    public bool Degraded { get; set; }
}

public class BootHistory
{
    public List<BootSample> Samples { get; set; }
    public List<string> Errors { get; set; }

    public BootHistory()
    {
        Samples = new List<BootSample>();
        Errors = new List<string>();
    }
}

public class BootComparison
{
    public DateTime Pivot { get; set; }
    /// <summary>Average desktop time before the pivot, in ms.</summary>
    public long BeforeMs { get; set; }
    /// <summary>Average desktop time after the pivot, in ms.</summary>
    public long AfterMs { get; set; }
    public int BeforeCount { get; set; }
    public int AfterCount { get; set; }
    /// <summary>Positive means the boot got faster.</summary>
    public long DeltaMs { get { return BeforeMs - AfterMs; } }
}

/// <summary>
/// Reads what Windows itself recorded about past boots, from
/// Microsoft-Windows-Diagnostics-Performance/Operational.
///
/// It is still a measurement of one machine over normal use: a faster number
/// is not promised, and a slower one does not mean the optimizer broke
/// anything — updates, startup apps and disk health all show up here too.
/// </summary>
internal static class BootPerformance
{
    internal const string Log = "Microsoft-Windows-Diagnostics-Performance/Operational";
    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    private static string L(bool en, string pt, string english) { return en ? english : pt; }

    /// <summary>Up to maxBoots most recent boot measurements, newest first.</summary>
    internal static BootHistory Read(int maxBoots)
    {
        var history = new BootHistory();

        // The event-log classes live in their own method, so this one still runs where they are
        // missing (off Windows); a failure to load them lands in Errors like any read failure.
        if (!App.IsWindows) { history.Errors.Add(Log + ": " + AppLanguage.T("disponível só no Windows.")); return history; }
        try { ReadEvents(history, maxBoots); }
        catch (Exception ex)
        {
            history.Errors.Add(Log + ": " + ex.Message);
        }

        return history;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ReadEvents(BootHistory history, int maxBoots)
    {
            // ReverseDirection walks the log from the newest event, which is what makes Samples
            // newest first and lets Findings treat index 0 as the last boot.
            var query = new EventLogQuery(Log, PathType.LogName,
                "*[System[(EventID=100)]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(query))
            {
                EventRecord record;
                int seen = 0;
                // The check runs before ReadEvent, so at most maxBoots events are read; records
                // that fail to parse or carry no time still use up a slot, so fewer than maxBoots
                // samples can come back. Zero or negative maxBoots reads nothing.
                while (seen++ < maxBoots && (record = reader.ReadEvent()) != null)
                {
                    using (record)
                    {
                        try
                        {
                            // A record that fails to parse is skipped on its own; only a failure
                            // to open or read the log lands in Errors.
                            var fields = Parse(record.ToXml());

                            var sample = new BootSample
                            {
                                Time = record.TimeCreated.HasValue ? record.TimeCreated.Value : DateTime.MinValue,
                                TotalMs = Num(fields, "BootTime"),
                                MainPathMs = Num(fields, "MainPathBootTime"),
                                PostBootMs = Num(fields, "BootPostBootTime"),
                                Instance = (int)Num(fields, "SystemBootInstance"),
                                Degraded = Num(fields, "BootIsDegraded") != 0,
                            };

                            // Events whose main path and total time are both zero or missing are
                            // dropped, so every kept sample has at least one measured time.
                            if (sample.MainPathMs > 0 || sample.TotalMs > 0)
                                history.Samples.Add(sample);
                        }
                        catch { }
                    }
                }
            }
    }

    /// <summary>
    /// Pulls every Name='Value' data field out of the event XML, whichever quote it uses. The
    /// schema is flat, so this is enough without depending on the event's locale.
    /// </summary>
    static readonly Regex Field = new Regex(
        "<Data Name=['\"](?<k>[^'\"]+)['\"]>(?<v>[^<]*)</Data>", RegexOptions.Compiled);

    /// <summary>
    /// Values that are not plain integers are skipped, and a repeated name keeps the last value
    /// seen. Keys match without regard to case.
    /// </summary>
    internal static Dictionary<string, long> Parse(string eventXml)
    {
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in Field.Matches(eventXml))
        {
            long number;
            if (long.TryParse(match.Groups["v"].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out number))
                values[match.Groups["k"].Value] = number;
        }

        return values;
    }

    /// <summary>
    /// A missing or non-numeric field reads as 0, which the callers treat as "not measured".
    /// </summary>
    private static long Num(Dictionary<string, long> fields, string key)
    {
        long value;
        return fields.TryGetValue(key, out value) ? value : 0;
    }

    /// <summary>Median of the positive values, for a robust "typical boot".</summary>
    internal static long Median(List<long> values)
    {
        if (values == null) return 0;
        // Zero and negative values are left out, so unmeasured boots do not pull the median down;
        // the result is 0 when nothing is left.
        var sorted = values.Where(v => v > 0).OrderBy(v => v).ToList();
        if (sorted.Count == 0) return 0;

        int mid = sorted.Count / 2;
        // With an even count it averages the two middle values with integer division, e.g. 30000
        // and 30001 give 30000.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>"1 min 42 s" or "38 s".</summary>
    internal static string Format(long milliseconds)
    {
        if (milliseconds <= 0) return "—";
        // Rounds to the nearest second: 101500 ms becomes 102 s, shown as "1 min 42 s"; 499 ms
        // becomes "0 s".
        long seconds = (milliseconds + 500) / 1000;
        long minutes = seconds / 60;
        seconds = seconds % 60;
        if (minutes <= 0) return seconds + " s";
        return minutes + " min " + seconds.ToString("00") + " s";
    }

    /// <summary>
    /// Compares the average desktop time before and after a point in time
    /// (normally the moment the optimizer was last applied). Returns null when
    /// either side has no measured boot.
    /// </summary>
    internal static BootComparison Compare(List<BootSample> samples, DateTime pivot)
    {
        if (samples == null) return null;

        // Boots at exactly the pivot count as "after". Only main path time is compared, and
        // unmeasured boots are left out of both sides.
        var before = samples.Where(s => s.Time < pivot && s.MainPathMs > 0).Select(s => s.MainPathMs).ToList();
        var after = samples.Where(s => s.Time >= pivot && s.MainPathMs > 0).Select(s => s.MainPathMs).ToList();
        if (before.Count == 0 || after.Count == 0) return null;

        return new BootComparison
        {
            Pivot = pivot,
            BeforeMs = (long)Math.Round(before.Average()),
            AfterMs = (long)Math.Round(after.Average()),
            BeforeCount = before.Count,
            AfterCount = after.Count,
        };
    }

    internal static List<string> Findings(BootHistory history, DateTime? optimizedAt, bool en)
    {
        var findings = new List<string>();

        foreach (string e in history.Errors)
            findings.Add(L(en, "Não foi possível ler o log de inicialização: ", "Could not read the boot log: ") + e);

        if (history.Samples.Count == 0)
        {
            findings.Add(L(en, "O Windows ainda não registrou inicializações medidas. Reinicie o PC uma vez e volte aqui.",
                "Windows has not recorded any measured boots yet. Restart the PC once and come back."));
            return findings;
        }

        // Index 0 is the newest boot because Read returns samples newest first.
        var newest = history.Samples[0];
        findings.Add(L(en, "Última inicialização em " + newest.Time.ToString("g", Pt) + ": " + Format(newest.MainPathMs)
            + " até a área de trabalho (" + Format(newest.TotalMs) + " no total).", "Last boot on " + newest.Time.ToString("g", En)
            + ": " + Format(newest.MainPathMs) + " to the desktop (" + Format(newest.TotalMs) + " total)."));

        var mainPathTimes = history.Samples.Select(s => s.MainPathMs).ToList();
        // The fastest ignores unmeasured boots, while the slowest may be 0, which Format shows as
        // "—".
        long min = mainPathTimes.Where(v => v > 0).DefaultIfEmpty(0).Min();
        long max = mainPathTimes.DefaultIfEmpty(0).Max();
        // The count includes boots whose main path time is 0, though the median leaves them out.
        findings.Add(L(en, "Mediana de " + history.Samples.Count + " inicializações: " + Format(Median(mainPathTimes))
            + ". Mais rápida: " + Format(min) + " · mais lenta: " + Format(max) + ".", "Median of " + history.Samples.Count + " boots: " + Format(Median(mainPathTimes))
            + ". Fastest: " + Format(min) + " · slowest: " + Format(max) + "."));

        if (optimizedAt.HasValue)
        {
            var cmp = Compare(history.Samples, optimizedAt.Value);
            if (cmp != null)
            {
                // DeltaMs is before minus after, so a positive value means the boot got faster and
                // reads as "dropped".
                long change = cmp.DeltaMs;
                string verb = change > 0 ? L(en, "caiu", "dropped") : change < 0 ? L(en, "subiu", "rose") : L(en, "ficou igual", "stayed the same");
                findings.Add(L(en, "Antes/depois da última otimização (" + optimizedAt.Value.ToString("g", Pt) + "): o tempo até a área de trabalho " + verb
                    + " de " + Format(cmp.BeforeMs) + " (média de " + cmp.BeforeCount + ") para " + Format(cmp.AfterMs)
                    + " (média de " + cmp.AfterCount + ").", "Before/after the last optimization (" + optimizedAt.Value.ToString("g", En) + "): time to the desktop " + verb
                    + " from " + Format(cmp.BeforeMs) + " (avg of " + cmp.BeforeCount + ") to " + Format(cmp.AfterMs) + " (avg of " + cmp.AfterCount + ")."));
            }
        }
        else if (history.Samples.Count >= 4)
        {
            // No optimizer pass yet: still useful to show whether the machine is
            // getting better or worse over time, comparing the newest boots
            // against the older ones.
            long recent = Median(history.Samples.Take(3).Select(s => s.MainPathMs).ToList());
            // Needs at least one older boot beside the three newest, hence the threshold of 4.
            long older = Median(history.Samples.Skip(3).Select(s => s.MainPathMs).ToList());
            // Either median is 0 when its side has no measured boot, and then no trend is
            // reported.
            if (recent > 0 && older > 0)
            {
                string trend = recent < older ? L(en, "mais rápidas", "faster") : recent > older ? L(en, "mais lentas", "slower") : L(en, "iguais", "the same");
                findings.Add(L(en, "Tendência: as inicializações recentes estão " + trend + " que as anteriores (" + Format(recent) + " contra " + Format(older) + ").",
                    "Trend: recent boots are " + trend + " than earlier ones (" + Format(recent) + " vs " + Format(older) + ")."));
            }
        }

        // Counts any sample in the history, not only the newest one.
        bool anyDegraded = history.Samples.Any(s => s.Degraded);
        if (anyDegraded)
            findings.Add(L(en, "O Windows marcou ao menos uma inicialização como lenta. Apps de inicialização e serviços costumam ser a causa; veja a página Inicialização.",
                "Windows flagged at least one boot as slow. Startup apps and services are the usual cause; see the Startup page."));

        findings.Add(L(en, "O tempo é medido pelo próprio Windows e varia com atualizações, apps de inicialização e disco. Não é uma promessa de ganho.",
            "The time is measured by Windows itself and varies with updates, startup apps and disk. It is not a promise of a gain."));

        return findings;
    }
}
