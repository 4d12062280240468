/*
 * Records benchmark runs of a game and keeps the newest ones on disk so runs can be compared.
 * Capture wraps one process's frame times into a single-stream FrameCapture. Save writes those
 * times to a text file named by a generated id and puts a summary at the head of a JSON index
 * capped at Keep entries. Runs and Load read them back. Ids must match IdPattern before they build
 * file names, and times are stored in UTC and shown in local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/* The Benchmark tab measures a game's smoothness and keeps the measurements, so
 * FPS, drops and frame time of different runs can be put side by side. */
static class GameBench
{
    internal const int Countdown = 10;
    internal const int HotkeyCountdown = 3;
    internal const int MinFrames = 100;
    /// <summary>
    /// Save keeps only this many newest runs, both in the index and as frame files.
    /// </summary>
    internal const int Keep = 30;

    internal static readonly int[] Durations = new[] { 30, 60, 90 };
    internal static string Dir { get { return Path.Combine(App.DataRoot, "benchmarks-jogo"); } }
    static string IndexPath { get { return Path.Combine(Dir, "medicoes.json"); } }
    /// <summary>
    /// Matches the ids Save makes: date, time and six lowercase hex digits from a GUID.
    /// </summary>
    static readonly Regex IdPattern = new Regex("^[0-9]{8}-[0-9]{6}-[0-9a-f]{6}$");

    /* Which game a process belongs to, by the executable's name. */
    internal static string GameName(string process)
    {
        // Null or empty names give "", not the process name.
        if (string.IsNullOrEmpty(process)) return "";
        // The comparison is case-insensitive against ProcessTimes.Short of each listed executable,
        // and the GamePriority list is checked before the installed-games cache.
        var known = GamePriority.Games.FirstOrDefault(g =>
            g.Exes != null && g.Exes.Any(x => string.Equals(ProcessTimes.Short(x), process, StringComparison.OrdinalIgnoreCase)));
        if (known != null) return known.Name;
        // Any exception from the installed-games lookup is ignored, and the raw process name is
        // returned.
        try
        {
            var installed = InstalledGames.Cached().FirstOrDefault(g =>
                g.Exes != null && g.Exes.Any(x => string.Equals(ProcessTimes.Short(x), process, StringComparison.OrdinalIgnoreCase)));
            if (installed != null) return installed.Name;
        }
        catch { }
        return process;
    }

    /* Wraps one pid's presents into a capture, counting the invalid frames
     * as rejected. */
    internal static FrameCapture Capture(string game, int pid, IEnumerable<double> frames, DateTime when)
    {
        // Save recovers the game name as the text before the first '|' of this key.
        var stream = new FrameStream
        {
            Key = game + " | PID " + pid.ToString(CultureInfo.InvariantCulture),
            Metric = "MsBetweenPresents"
        };
        foreach (double f in frames ?? new double[0])
        {
            // Times must be above 0 and at most 5000 ms; the rest, NaN included, are counted in
            // Rejected, and a null sequence gives an empty stream.
            if (f > 0 && f <= 5000.0 && !double.IsNaN(f)) stream.Frames.Add(f);
            else stream.Rejected++;
        }
        return new FrameCapture
        {
            Label = game + " — " + when.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture),
            Streams = new List<FrameStream> { stream }
        };
    }

    internal static List<BenchRun> Runs()
    {
        try
        {
            // A missing or unreadable index gives an empty list, and entries with null or
            // malformed ids are dropped.
            if (File.Exists(IndexPath))
                return (App.Json.Deserialize<List<BenchRun>>(File.ReadAllText(IndexPath)) ?? new List<BenchRun>())
                    .Where(r => r != null && r.Id != null && IdPattern.IsMatch(r.Id))
                    .ToList();
        }
        catch { }
        return new List<BenchRun>();
    }

    internal static BenchRun Save(FrameCapture capture, FrameSummary s, DateTime when)
    {
        Directory.CreateDirectory(Dir);
        string id = when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 6);
        var stream = capture.Streams[0];
        string game = stream.Key.Split('|')[0].Trim();
        // One time per line with up to three decimals, in invariant culture so that Load can parse
        // it back.
        File.WriteAllText(Path.Combine(Dir, id + ".txt"),
            string.Join("\n", stream.Frames.Select(f => f.ToString("0.###", CultureInfo.InvariantCulture)).ToArray()));

        var run = new BenchRun
        {
            Id = id,
            Game = game,
            When = when.ToUniversalTime().ToString("o"),
            Seconds = (int)Math.Round(s.Seconds),
            Frames = s.Count,
            AvgFps = Math.Round(s.AverageFps, 1),
            Low1 = Math.Round(s.Low1, 1),
            Low01 = Math.Round(s.Low01, 1),
            P99 = Math.Round(s.P99, 2)
        };
        // Runs is re-read from disk and the new run goes first. The frame files of runs past Keep
        // are deleted before the trimmed index is written, so with Keep at 30 the 31st run loses
        // its file.
        var all = Runs();
        all.Insert(0, run);
        foreach (var old in all.Skip(Keep))
            try { File.Delete(Path.Combine(Dir, old.Id + ".txt")); } catch { }
        AtomicStore.Write(IndexPath, App.Json.Serialize(all.Take(Keep).ToList()));
        return run;
    }

    /* Rebuilds a stored run as a capture from its stored frame times. */
    internal static FrameCapture Load(BenchRun r)
    {
        // The id is checked again here because it becomes part of a file path.
        if (r == null || r.Id == null || !IdPattern.IsMatch(r.Id))
            throw new ArgumentException("Medição inválida.");
        var frames = new List<double>();
        foreach (string line in File.ReadAllLines(Path.Combine(Dir, r.Id + ".txt")))
        {
            double ms;
            // Lines that do not parse are skipped.
            if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out ms))
                frames.Add(ms);
        }
        DateTime when;
        if (!DateTime.TryParse(r.When, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out when))
            when = DateTime.Now;
        // A stored run has no process id, so 0 is used.
        return Capture(r.Game ?? "", 0, frames, when.ToLocalTime());
    }

    internal static string Label(BenchRun r, bool en)
    {
        DateTime when;
        string date = DateTime.TryParse(r.When, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out when) ? when.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : "";
        return date + " · " + r.Game + " · " +
            AppLanguage.Format(en, "{0} FPS · 1% low {1} · {2} s", "{0} FPS · 1% low {1} · {2} s",
                r.AvgFps.ToString("0", CultureInfo.InvariantCulture), r.Low1.ToString("0", CultureInfo.InvariantCulture), r.Seconds);
    }
}
