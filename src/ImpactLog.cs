using System;
using System.IO;

/// <summary>What BelmeLix has actually produced for you over time: settings tuned, bytes cleared,
/// leftovers sent to the Recycle Bin, Windows apps and programs removed. Cumulative totals are kept
/// in their own file, so the dashboard keeps its memory apart from the apply log.</summary>
internal static class ImpactLog
{
    /// <summary>Serializes the get/merge/save round-trip: cleanup, Windows-app scans and benchmark
    /// finishes can report impact from different threads, and without this an interleaving add could
    /// overwrite the total someone else is about to save.</summary>
    private static readonly object Gate = new object();

    private static string FilePath()
    {
        return Path.Combine(App.DataRoot, "impacto.json");
    }

    /// <summary>The stored totals; a missing file or a JSON "null" gives fresh zero totals, and a
    /// read or parse error is thrown.</summary>
    static ImpactTotals Read()
    {
        var p = FilePath();
        return File.Exists(p) ? App.Json.Deserialize<ImpactTotals>(File.ReadAllText(p)) ?? new ImpactTotals() : new ImpactTotals();
    }

    /// <summary>
    /// Reading takes the same lock as Add. An unreadable or malformed file also yields fresh zero
    /// totals.
    /// </summary>
    internal static ImpactTotals Load()
    {
        lock (Gate)
        {
            try { return Read(); }
            catch { return new ImpactTotals(); }
        }
    }

    /// <summary>Applies a change to the stored totals, records the change in freed plus recycled
    /// bytes in the daily series and saves the result.</summary>
    internal static void Add(Action<ImpactTotals> change)
    {
        // Any failure, including one thrown by the change callback, is swallowed, so a failed
        // update leaves the stored totals as they were.
        lock (Gate) try
        {
            // A read or parse error reaches the catch below, so the stored totals are left
            // untouched.
            var t = Read();
            // Since is stamped once, on the first add that finds it empty, and after that it stays
            // fixed.
            if (string.IsNullOrEmpty(t.Since)) t.Since = DateTime.UtcNow.ToString("o");
            // Only the freed-plus-recycled sum is snapshotted. A change that raises one and lowers
            // the other by the same amount records 0 in the daily series, and a change that lowers
            // the sum records nothing (DailyImpact.Add ignores values that are not positive).
            var sumBefore = t.BytesFreed + t.BytesRecycled;
            change(t);
            // Daily series for the savings chart: the change in freed plus recycled bytes.
            DailyImpact.Add(0,
                (t.BytesFreed + t.BytesRecycled) - sumBefore, 0);
            var p = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // The daily series is updated before this write. If the save then fails, that day's
            // point is already counted but the totals are not.
            AtomicStore.Write(p, App.Json.Serialize(t));
        }
        catch { }
    }
}

/// <summary>Turns the applied-step log, the before/after benchmark sessions and the cumulative
/// impact totals into the numbers the dashboard shows. Everything is counted, never invented.</summary>
internal static class ImpactSummary
{
    /// <summary>Statuses that mean a step really finished. Open or skipped entries did nothing.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Applied =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "aplicado", "valores conferidos" };

    /// <summary>Settings really changed: every item an applied step covered.</summary>
    internal static int SettingsApplied(System.Collections.Generic.IEnumerable<Record> history)
    {
        // An applied step with no item ids still counts as one setting. For example, steps with 3
        // ids, 0 ids and null ids give 3 + 1 + 1 = 5.
        return System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(history,
            r => r != null && r.Status != null && Applied.Contains(r.Status)),
            r => r.ItemIds != null && r.ItemIds.Length > 0 ? r.ItemIds.Length : 1);
    }

    /// <summary>Built-in Windows apps whose removal was confirmed.</summary>
    internal static int AppsRemoved(System.Collections.Generic.IEnumerable<Record> history)
    {
        return System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(history,
            r => r != null && r.Removals != null),
            r => System.Linq.Enumerable.Count(r.Removals, x => x.Status == "Removido e conferido"));
    }

    /// <summary>Best-value-first benchmark deltas between the "before" session and the newest one
    /// ("X +60%"); only improvements of at least 1%, and at most the two largest.</summary>
    internal static System.Collections.Generic.List<string> Gains(System.Collections.Generic.List<BenchmarkSession> sessions, bool en)
    {
        var result = new System.Collections.Generic.List<string>();
        if (sessions == null || sessions.Count < 2) return result;
        // Ordering is by the ordinal text of Created, so this is chronological only if the stamps
        // sort that way as text (for example ISO 8601).
        var ordered = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(sessions, s => s.Created, System.StringComparer.Ordinal));
        // Before = the session marked as the "Windows original" reference when there is one — the
        // "how much more than stock Windows do I get" framing — otherwise simply the oldest.
        var first = System.Linq.Enumerable.FirstOrDefault(ordered, s => s.Reference) ?? ordered[0];
        var last = System.Linq.Enumerable.Last(ordered);
        // If the reference session is also the newest, there is no "after" to compare against.
        if (ReferenceEquals(first, last)) return result;
        var candidates = new System.Collections.Generic.List<System.Tuple<double, string>>();
        foreach (var m in last.Metrics ?? new System.Collections.Generic.List<BenchmarkMetric>())
        {
            var o = System.Linq.Enumerable.FirstOrDefault(first.Metrics ?? new System.Collections.Generic.List<BenchmarkMetric>(), x => x.Id == m.Id);
            // A metric absent from the before session, or with a zero or negative value on either
            // side, is skipped, which also rules out dividing by zero.
            if (o == null || o.Value <= 0 || m.Value <= 0) continue;
            var deltaPercent = (m.Value - o.Value) / o.Value * 100.0;
            // For lower-is-better metrics a drop counts as a gain. For example, a load time going
            // from 10 s to 4 s gives a delta of −60% and a gain of 60, shown as "−60%".
            var gain = m.HigherIsBetter ? deltaPercent : -deltaPercent;
            // Ranking and filtering use the unrounded gain, so a 1.4% gain passes here and is
            // shown as "+1%".
            if (gain < 1) continue;
            candidates.Add(System.Tuple.Create(gain, AppLanguage.T(m.Name) + " " + (deltaPercent > 0 ? "+" : "−")
                + Math.Abs(deltaPercent).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"));
        }
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(candidates, c => c.Item1), 2), c => c.Item2));
    }

    internal static ImpactView Build(System.Collections.Generic.IEnumerable<Record> history, ImpactTotals totals, System.Collections.Generic.List<BenchmarkSession> sessions, bool en)
    {
        var items = System.Linq.Enumerable.ToList(history ?? new Record[0]);
        totals = totals ?? new ImpactTotals();
        var view = new ImpactView
        {
            Settings = SettingsApplied(items),
            Apps = AppsRemoved(items),
            Programs = totals.ProgramsUninstalled,
            Freed = totals.BytesFreed,
            Recycled = totals.BytesRecycled,
            Gains = Gains(sessions, en),
        };
        // Oldest of the apply log or the totals file: cumulative savings from before the log's own
        // memory window still count, and the totals say since when they have been accumulating.
        var first = System.DateTime.MaxValue;
        foreach (var r in items)
        {
            if (System.DateTime.TryParse(r.Time, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t) && t < first) first = t;
        }
        if (System.DateTime.TryParse(totals.Since, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var ts) && ts < first) first = ts;
        // The date is shown in the local time zone and the current culture's short date format.
        view.Since = first == System.DateTime.MaxValue ? null : first.ToLocalTime().ToString("d");
        return view;
    }

    /// <summary>One-line summary, for the export and anywhere else the impact is read as text.</summary>
    internal static string Text(ImpactView v, bool en)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (v.Settings > 0) parts.Add(v.Settings + (v.Settings == 1 ? AppLanguage.Pick(en, " ajuste aplicado", " setting applied") : AppLanguage.Pick(en, " ajustes aplicados", " settings applied")));
        if (v.Freed > 0) parts.Add(FileRecycle.SizeText(v.Freed) + AppLanguage.Pick(en, " limpos", " cleaned"));
        if (v.Recycled > 0) parts.Add(FileRecycle.SizeText(v.Recycled) + AppLanguage.Pick(en, " enviados para a Lixeira", " sent to the Recycle Bin"));
        if (v.Apps > 0) parts.Add(v.Apps + (v.Apps == 1 ? AppLanguage.Pick(en, " app do Windows removido", " built-in app removed") : AppLanguage.Pick(en, " apps do Windows removidos", " built-in apps removed")));
        if (v.Programs > 0) parts.Add(v.Programs + (v.Programs == 1 ? AppLanguage.Pick(en, " programa desinstalado", " program uninstalled") : AppLanguage.Pick(en, " programas desinstalados", " programs uninstalled")));
        // Gains must not be null. Build always fills it, but a view built any other way needs a
        // list here.
        if (v.Gains.Count > 0) parts.Add(AppLanguage.Pick(en, "Benchmark: ", "Benchmark: ") + string.Join(", ", v.Gains));
        if (parts.Count == 0) return AppLanguage.Pick(en, "Nada aplicado ainda. Comece pelo Modo Turbo acima ou por uma ação rápida.", "Nothing applied yet. Start with the Turbo Mode above or a quick action.");
        var line = string.Join(" · ", parts);
        // The "since" suffix is added only when something else was listed. An empty view returns
        // only the start prompt.
        return line + (v.Since != null ? AppLanguage.Pick(en, " · desde ", " · since ") + v.Since : "");
    }
}
