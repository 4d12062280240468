/*
 * Reads the battery report that powercfg writes, turns its XML into BatteryInfo entries and
 * formats a short health summary in either language. It also keeps a rolling seven-day temperature
 * history in ten-minute buckets, saves it as JSON, summarises it per local day and draws it as a
 * chart. Report runs powercfg and returns the file text, Parse turns that text into entries, and
 * Text renders them, using Health for the percentage. TempHistory shares one in-memory list behind
 * a lock: Record fills it and saves it, while Load hands out copies to the summary and chart code.
 */
using System;
using System.IO;

// Saúde da bateria. Lê o próprio relatório do Windows
// (powercfg /batteryreport /xml). Convenção: números de capacidade ficam em mWh
// (powercfg entrega assim).
internal static class BatteryHealth
{
    // Uma entrada do relatório: nome (Manufacturer + Id), capacidade de
    // fábrica, carga máxima atual e, quando o próprio sistema mediu, ciclos e a
    // autonomia estimada (horas) a carga cheia hoje e quando nova.
    internal static System.Collections.Generic.List<BatteryInfo> Parse(string xml)
    {
        // Blank input returns an empty list; malformed XML makes LoadXml throw, and Parse does not
        // catch that.
        var list = new System.Collections.Generic.List<BatteryInfo>();
        if (string.IsNullOrWhiteSpace(xml)) return list;
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.LoadXml(xml);
        // Returns the trimmed text of the first direct child whose local name matches, or null.
        // Matching on LocalName ignores any namespace prefix, and deeper descendants are not
        // searched.
        Func<System.Xml.XmlNode, string, string> Child = (n, name) =>
        {
            foreach (System.Xml.XmlNode c in n.ChildNodes)
                if (c.LocalName == name) return c.InnerText.Trim();
            return null;
        };
        // As entradas <Battery> ficam dentro do elemento <Batteries>; estimativas
        // de autonomia, dentro de <RuntimeEstimates>.
        foreach (System.Xml.XmlNode node in doc.GetElementsByTagName("*"))
        {
            // GetElementsByTagName("*") walks every element in document order, so entries keep
            // report order. The parent check skips Battery elements that appear anywhere other
            // than directly under Batteries.
            if (node.LocalName != "Battery" || node.ParentNode == null
                || node.ParentNode.LocalName != "Batteries") continue;
            BatteryInfo b = new BatteryInfo();
            // Missing parts become empty strings and Trim removes the leftover space, so a battery
            // with only an Id "X1" is named "X1".
            b.Name = ((Child(node, "Manufacturer") ?? "") + " " + (Child(node, "Id") ?? "")).Trim();
            // A missing or unparsable capacity leaves the field as BatteryInfo initialises it; the
            // final filter drops entries whose design capacity is not positive.
            long d; if (long.TryParse(Child(node, "DesignCapacity"), out d)) b.Design = d;
            long f; if (long.TryParse(Child(node, "FullChargeCapacity"), out f)) b.Full = f;
            // A cycle count of zero or less counts as not measured, so Cycles stays unset and Text
            // leaves the cycles out.
            int c; if (int.TryParse(Child(node, "CycleCount"), out c) && c > 0) b.Cycles = c;
            list.Add(b);
        }
        // This second pass runs after every battery is collected, because the estimates are
        // attached to list[0].
        foreach (System.Xml.XmlNode estimates in doc.GetElementsByTagName("*"))
        {
            if (estimates.LocalName != "RuntimeEstimates") continue;
            // The element name of each sample (FullChargeCapacity or DesignCapacity) says which
            // capacity it refers to, and its ActiveRuntime child holds the duration. If several
            // samples have the same name, the last one wins.
            foreach (System.Xml.XmlNode sample in estimates.ChildNodes)
            {
                string raw = Child(sample, "ActiveRuntime");
                if (raw == null) continue;
                TimeSpan t;
                // XmlConvert.ToTimeSpan reads an XML duration, for example PT5H30M becomes 5 h 30
                // min. A value it cannot parse throws, and the catch skips that sample.
                try { t = System.Xml.XmlConvert.ToTimeSpan(raw); }
                catch { continue; }
                // Zero or negative durations are ignored, and when there are no batteries there is
                // nothing to attach them to.
                if (t <= TimeSpan.Zero || list.Count == 0) continue;
                // As estimativas valem para a primeira bateria do relatório.
                if (sample.LocalName == "FullChargeCapacity") list[0].Runtime = t;
                else if (sample.LocalName == "DesignCapacity") list[0].DesignRuntime = t;
            }
        }
        // Keeps only entries with a positive design capacity, so every returned entry has a
        // reference for the percentage. The runtimes were attached to the first parsed entry
        // before this filter ran.
        return list.FindAll(b => b.Design > 0);
    }

    // Capacidade atual como porcentagem da de fábrica.
    internal static int Health(BatteryInfo b)
    {
        // Rounds to the nearest percent and caps at 100. For example, 42000 of 50000 mWh gives 84,
        // and 51000 of 50000 gives 102, which is shown as 100. A design capacity of zero gives 0.
        return b.Design > 0 ? (int)Math.Min(100, Math.Round(b.Full * 100.0 / b.Design)) : 0;
    }

    private static string Hours(TimeSpan t, bool en)
    {
        // TotalHours includes whole days, so 26 h 5 min prints as "26 h 05 min" rather than
        // wrapping. Seconds are dropped.
        return ((int)t.TotalHours) + " h " + t.Minutes.ToString("00") + " min";
    }

    // Texto curto e honesto.
    internal static string Text(System.Collections.Generic.List<BatteryInfo> list, bool en)
    {
        // A null or empty list gets the no-battery message instead of any figures.
        if (list == null || list.Count == 0)
            return AppLanguage.Pick(en,
                "Nenhuma bateria encontrada: este parece ser um PC de mesa.",
                "No battery found: this looks like a desktop PC.");
        // Each battery adds three lines: the percentage with its name, its capacity in Wh with
        // optional cycles, and a verdict.
        System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();
        foreach (BatteryInfo b in list)
        {
            int pct = Health(b);
            l.Add(AppLanguage.Pick(en, "Saúde da bateria: ", "Battery health: ") + pct + "%"
                + (string.IsNullOrEmpty(b.Name) ? "" : " (" + b.Name + ")"));
            // Dividing by 1000 turns mWh into Wh. The invariant culture keeps a dot as the decimal
            // separator in both languages, so 42300 mWh prints as "42.3".
            l.Add(AppLanguage.Pick(en, "Segura ", "Holds ") + (b.Full / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Wh"
                + AppLanguage.Pick(en, " dos ", " of the original ") + (b.Design / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + AppLanguage.Pick(en, " Wh originais", " Wh")
                + (b.Cycles != null ? " · " + b.Cycles.Value + AppLanguage.Pick(en, " ciclos de carga", " charge cycles") : ""));
            // A health of 80 or more is good, 60 to 79 is worn and below 60 is very worn; for
            // example, 84 is good and 65 is worn.
            l.Add(pct >= 80 ? AppLanguage.Pick(en,
                    "Boa: desgaste normal.", "Good: normal wear.")
                : pct >= 60 ? AppLanguage.Pick(en,
                    "Desgastada: dura bem menos que nova. Evite deixar em 100% na tomada o tempo todo.",
                    "Worn: it lasts noticeably less than when new. Avoid leaving it at 100% plugged in all the time.")
                : AppLanguage.Pick(en,
                    "Muito desgastada: vale pensar em trocar a bateria (uma assistência autorizada confere).",
                    "Very worn: consider replacing the battery (an authorized service can check it)."));
        }
        // A estimativa do próprio Windows: quanto dura com a carga de hoje e
        // quanto duraria com a carga de fábrica.
        if (list[0].Runtime != null)
            l.Add(AppLanguage.Pick(en, "Autonomia estimada com carga cheia: ", "Estimated battery life with a full charge: ") + Hours(list[0].Runtime.Value, en)
                + (list[0].DesignRuntime != null ? AppLanguage.Pick(en, " (nova: ", " (new: ") + Hours(list[0].DesignRuntime.Value, en) + ")" : ""));
        // The lines are joined with CRLF, so the result is one multi-line string.
        return string.Join("\r\n", l.ToArray());
    }

    // Gera o relatório no Temp e devolve o conteúdo (XML ou HTML) e o caminho.
    internal static string Report(bool html, out string path)
    {
        // The file name in the temp folder is fixed, with an extension that matches the format.
        // The old file is deleted first so a failed run cannot return a stale report, and a failed
        // delete is ignored.
        path = Path.Combine(Path.GetTempPath(), "dalbedex-bateria." + (html ? "html" : "xml"));
        try { File.Delete(path); } catch { }
        // /xml is passed only when XML is wanted. The output path is quoted so that a temp folder
        // with spaces still works.
        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("powercfg.exe", "/batteryreport " + (html ? "" : "/xml ") + "/output \"" + path + "\"");
        // Redirecting output requires UseShellExecute to be false; CreateNoWindow keeps a console
        // from flashing up.
        psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
        {
            // Draining stdout before waiting stops the child from blocking on a full pipe buffer.
            p.StandardOutput.ReadToEnd();
            // The wait is capped at 30 seconds. After that, the only thing checked is whether the
            // output file exists.
            p.WaitForExit(30000);
        }
        // Returns null when powercfg left no file.
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}

// Histórico de temperaturas: cada amostra entra agregada em faixas de 10 min
// com máx/média de CPU e GPU. 7 dias = ~1.008 faixas por sensor, arquivo pequeno.
// Falha de gravação nunca derruba nada.
public class TempBucket { public string Start{get;set;} public double? CpuMax{get;set;} public double? GpuMax{get;set;} public double CpuSum{get;set;} public double GpuSum{get;set;} public int CpuN{get;set;} public int GpuN{get;set;} }
/// <summary>
/// All persistent state is the static memory list. Record, Flush and Load take Gate before touching
/// it, and Save expects its caller to hold Gate already.
/// </summary>
internal static class TempHistory
{
    /// <summary>
    /// Sets the bucket width, and Summary also uses it to convert a count of hot buckets into
    /// minutes.
    /// </summary>
    internal const int BucketMinutes = 10;
    internal const int KeepDays = 7;
    private static readonly object Gate = new object();
    /// <summary>
    /// Stays null until the first Record loads it from disk. Load hands out a new list that holds
    /// the same TempBucket objects.
    /// </summary>
    private static System.Collections.Generic.List<TempBucket> memory;

    private static string FilePath() { return Path.Combine(App.DataRoot, "temperaturas.json"); }
    /// <summary>
    /// Subtracts the remainder of the ticks modulo ten minutes, so 14:37:12 becomes 14:30:00. The
    /// Utc kind makes the "o" strings end in Z, which lets Start strings compare ordinally in time
    /// order.
    /// </summary>
    private static DateTime Floor(DateTime utc)
    {
        long step = TimeSpan.FromMinutes(BucketMinutes).Ticks;
        return new DateTime(utc.Ticks - utc.Ticks % step, DateTimeKind.Utc);
    }

    // Soma da amostra na faixa correspondente e poda o que passou de 7 dias.
    internal static void Add(System.Collections.Generic.List<TempBucket> list,
        DateTime utc, double? cpu, double? gpu)
    {
        // A sample with neither reading adds no bucket and triggers no pruning.
        if (cpu == null && gpu == null) return;
        string start = Floor(utc).ToString("o");
        // Only the last bucket is reused. A sample whose floor differs from it, earlier or later,
        // appends a new bucket.
        TempBucket b = list.Count > 0 ? list[list.Count - 1] : null;
        if (b == null || b.Start != start) { b = new TempBucket { Start = start }; list.Add(b); }
        // Readings outside the open range 0 to 130 are discarded. The bucket is still created, so
        // it can end up with no readings and null maxima.
        if (cpu != null && cpu.Value > 0 && cpu.Value < 130)
        {
            // CpuMax starts as null, and "?? 0" makes the first valid reading become the maximum.
            b.CpuMax = Math.Max(b.CpuMax ?? 0, cpu.Value);
            b.CpuSum = b.CpuSum + cpu.Value; b.CpuN = b.CpuN + 1;
        }
        if (gpu != null && gpu.Value > 0 && gpu.Value < 130)
        {
            b.GpuMax = Math.Max(b.GpuMax ?? 0, gpu.Value);
            b.GpuSum = b.GpuSum + gpu.Value; b.GpuN = b.GpuN + 1;
        }
        // The cutoff is the floor of seven days before the sample. For example, a sample at 14:37
        // removes buckets that started before 14:30 seven days earlier.
        string oldest = Floor(utc.AddDays(-KeepDays)).ToString("o");
        list.RemoveAll(x => string.CompareOrdinal(x.Start, oldest) < 0);
    }

    // Carrega do disco (ou da memória) a lista corrente do processo.
    internal static System.Collections.Generic.List<TempBucket> Load()
    {
        // Monitor locks are re-entrant, so Record can call Load while it already holds Gate.
        lock (Gate)
        {
            if (memory != null) return new System.Collections.Generic.List<TempBucket>(memory);
            try
            {
                string path = FilePath();
                // A missing file, null JSON or any read or parse error yields an empty list. The
                // result is not stored in memory here; Record does that.
                if (File.Exists(path))
                    return App.Json.Deserialize<System.Collections.Generic.List<TempBucket>>(File.ReadAllText(path))
                        ?? new System.Collections.Generic.List<TempBucket>();
            }
            catch { }
            return new System.Collections.Generic.List<TempBucket>();
        }
    }

    // Amostra do momento, gravando em disco só quando muda de faixa (até 144
    // gravações por dia).
    internal static void Record(double? cpu, double? gpu)
    {
        lock (Gate)
        {
            try
            {
                if (memory == null) memory = Load();
                // Comparing the last Start before and after Add detects a newly appended bucket,
                // so a save happens at most once per ten minutes (144 a day). Samples within the
                // same bucket stay in memory until the next bucket or Flush.
                string before = memory.Count > 0 ? memory[memory.Count - 1].Start : null;
                Add(memory, DateTime.UtcNow, cpu, gpu);
                string after = memory.Count > 0 ? memory[memory.Count - 1].Start : null;
                if (after != before) Save();
            }
            catch { }
        }
    }

    // Grava o que estiver acumulado.
    internal static void Flush()
    {
        lock (Gate)
        {
            // Writes out the partly filled current bucket. It does nothing before the first
            // Record.
            try { if (memory != null) Save(); }
            catch { }
        }
    }

    private static void Save()
    {
        string path = FilePath();
        // Creates the data folder if it is missing, before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        AtomicStore.Write(path, App.Json.Serialize(memory));
    }

    // Resumo legível por dia, do mais recente ao mais antigo. Isolado da UI.
    internal static System.Collections.Generic.List<string> Summary(
        System.Collections.Generic.List<TempBucket> list, int cpuLimit, int gpuLimit, bool en)
    {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        if (list == null || list.Count == 0)
        {
            lines.Add(AppLanguage.Pick(en,
                "Ainda sem leituras. Com os alertas na bandeja ligados, o app anota as temperaturas do processador e da placa de vídeo a cada minuto.",
                "No readings yet. With tray alerts on, the app records CPU and GPU temperatures every minute."));
            return lines;
        }
        System.Globalization.CultureInfo fmt = en ? AppLanguage.Culture : System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // Each Start is parsed as round-trip UTC, converted to local time and grouped by local
        // date. Starts that fail to parse land on MinValue and are filtered out, and days are
        // listed newest first.
        foreach (var g in System.Linq.Enumerable.OrderByDescending(
            System.Linq.Enumerable.Where(System.Linq.Enumerable.GroupBy(list, b =>
            { DateTime t; return DateTime.TryParse(b.Start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out t) ? t.ToLocalTime().Date : DateTime.MinValue; }),
                g => g.Key != DateTime.MinValue), g => g.Key))
        {
            // The label is the abbreviated weekday plus day/month in the chosen culture.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string> { g.Key.ToString("ddd dd/MM", fmt) };
            // The counts are readings, not buckets; a sensor line appears only if that day has at
            // least one reading.
            int cn = System.Linq.Enumerable.Sum(g, b => b.CpuN), gn = System.Linq.Enumerable.Sum(g, b => b.GpuN);
            // The average weights each reading, not each bucket. For example, sums of 600 over 10
            // readings and 140 over 2 give 740 / 12, shown as 62.
            if (cn > 0) parts.Add("CPU " + AppLanguage.Pick(en, "máx ", "max ") + System.Linq.Enumerable.Max(g, b => b.CpuMax ?? 0).ToString("0")
                + " °C (" + AppLanguage.Pick(en, "média ", "avg ") + (System.Linq.Enumerable.Sum(g, b => b.CpuSum) / cn).ToString("0") + ")");
            if (gn > 0) parts.Add("GPU " + AppLanguage.Pick(en, "máx ", "max ") + System.Linq.Enumerable.Max(g, b => b.GpuMax ?? 0).ToString("0")
                + " °C (" + AppLanguage.Pick(en, "média ", "avg ") + (System.Linq.Enumerable.Sum(g, b => b.GpuSum) / gn).ToString("0") + ")");
            // Counts buckets where either maximum reached its limit, once each even if both did,
            // and multiplies by ten. Three such buckets therefore show "~30 min".
            int hot = System.Linq.Enumerable.Count(g, b => (b.CpuMax ?? 0) >= cpuLimit || (b.GpuMax ?? 0) >= gpuLimit) * BucketMinutes;
            if (hot > 0) parts.Add(AppLanguage.Pick(en, "acima do limite em ~", "above the limit in ~") + hot + " min");
            lines.Add(string.Join(" · ", parts.ToArray()));
        }
        return lines;
    }

    internal static string Advice(System.Collections.Generic.List<TempBucket> list, int cpuLimit, int gpuLimit, bool en)
    {
        // A single bucket at or above either limit in the given list is enough for the overheating
        // advice.
        if (list == null || !list.Exists(b => (b.CpuMax ?? 0) >= cpuLimit || (b.GpuMax ?? 0) >= gpuLimit))
            return AppLanguage.Pick(en,
                "Nenhum superaquecimento nesta semana.", "No overheating this week.");
        return AppLanguage.Pick(en,
            "Esquentou nesta semana. Limpe a poeira das ventoinhas e filtros, deixe espaço atrás do PC/notebook, confira as ventoinhas em Fans e, no notebook, use um suporte.",
            "It got hot this week. Clean the dust from fans and filters, leave space behind the PC/notebook, check the fans in Fans and, on notebooks, use a stand.");
    }
}
/// <summary>
/// Paints whatever Buckets, CpuLimit and GpuLimit hold at paint time.
/// </summary>
internal sealed class TempChart : System.Windows.Forms.Control
{
    internal System.Collections.Generic.List<TempBucket> Buckets = new System.Collections.Generic.List<TempBucket>();
    /// <summary>
    /// Drawn as the dashed line on the chart.
    /// </summary>
    internal int CpuLimit = 95;
    internal int GpuLimit = 85;

    public TempChart()
    {
        // Double buffering with ResizeRedraw repaints the whole chart without flicker whenever its
        // size changes.
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
            | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        System.Drawing.Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Theme.Card);
        // The plot area leaves 44 px on the left for the degree labels and room below for the
        // caption, and never shrinks below 10 px either way.
        System.Drawing.Rectangle area = new System.Drawing.Rectangle(44, 12, Math.Max(10, Width - 60), Math.Max(10, Height - 36));
        // The vertical scale is fixed at 20–110 °C whatever the data.
        double lo = 20, hi = 110;
        using (System.Drawing.Pen grid = new System.Drawing.Pen(System.Drawing.Color.FromArgb(50, Theme.Muted)))
        using (System.Drawing.Font f = Theme.Font(8f))
        using (System.Drawing.SolidBrush sb = new System.Drawing.SolidBrush(Theme.Muted))
        {
            foreach (int v in new[] { 40, 60, 80, 100 })
            {
                // With a 200 px area, 60° sits 40/90 × 200 ≈ 89 px above the bottom.
                float y = (float)(area.Bottom - (v - lo) / (hi - lo) * area.Height);
                g.DrawLine(grid, area.Left, y, area.Right, y);
                g.DrawString(v + "°", f, sb, 4, y - 7);
            }
            g.DrawString(AppLanguage.Pick(AppLanguage.Foreign, "últimos 7 dias", "last 7 days"), f, sb, area.Left, area.Bottom + 6);
        }
        // The grid and caption are drawn even when fewer than two buckets leave no time span to
        // plot.
        if (Buckets == null || Buckets.Count < 2) return;
        DateTime first, last;
        if (!DateTime.TryParse(Buckets[0].Start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out first)) return;
        if (!DateTime.TryParse(Buckets[Buckets.Count - 1].Start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out last)) return;
        // The span is at least one minute, so equal first and last starts do not divide by zero.
        double span = Math.Max(1, (last - first).TotalMinutes);
        Func<TempBucket, float> X = b =>
        { DateTime t; DateTime.TryParse(b.Start, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out t);
          // The x position is proportional to the minutes since the first bucket, which puts the
          // last bucket at the right edge.
          return (float)(area.Left + (t - first).TotalMinutes / span * area.Width); };
        // Values are clamped to the scale, so a maximum of 115 is drawn on the top edge.
        Func<double, float> Y = v => (float)(area.Bottom - (Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo) * area.Height);
        // Linhas: limite da CPU (pontilhado) e máximos por faixa de CPU e GPU.
        using (System.Drawing.Pen lim = new System.Drawing.Pen(System.Drawing.Color.FromArgb(150, Theme.Amber)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            g.DrawLine(lim, area.Left, Y(CpuLimit), area.Right, Y(CpuLimit));
        // Only buckets with a value become points, so gaps are bridged by straight segments. A
        // series with fewer than two points is skipped.
        Action<Func<TempBucket, double?>, System.Drawing.Color> line = (@get, color) =>
        {
            System.Drawing.PointF[] pts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(Buckets, b => @get(b) != null), b => new System.Drawing.PointF(X(b), Y(@get(b).Value))));
            if (pts.Length < 2) return;
            using (System.Drawing.Pen p = new System.Drawing.Pen(color, 2)) g.DrawLines(p, pts);
        };
        line(b => b.CpuMax, Theme.Accent);
        line(b => b.GpuMax, Theme.Green);
        using (System.Drawing.Font f = Theme.Font(8f))
        using (System.Drawing.SolidBrush a = new System.Drawing.SolidBrush(Theme.Accent))
        using (System.Drawing.SolidBrush gb = new System.Drawing.SolidBrush(Theme.Green))
        {
            // The legend labels sit at the top right in the same colours as the lines.
            g.DrawString("CPU", f, a, area.Right - 70, area.Top);
            g.DrawString("GPU", f, gb, area.Right - 34, area.Top);
        }
    }
}

// Drivers: cadência semanal da checagem de vídeo.
internal static class DriverWatch
{
    // Devido quando não há data válida ou já passou uma semana (UTC ida e volta).
    internal static bool Due(string lastCheck, DateTime now)
    {
        DateTime last;
        // An empty or unparsable date means the check is due.
        if (string.IsNullOrEmpty(lastCheck) || !DateTime.TryParse(lastCheck,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out last)) return true;
        // The stored date is converted to UTC, so now must be UTC. Exactly seven days counts as
        // due, as do eight.
        return (now - last.ToUniversalTime()) >= TimeSpan.FromDays(7);
    }

    // Driver de vídeo: classe Display ou título com palavras óbvias de vídeo.
    internal static bool IsVideo(DriverUpdateInfo u)
    {
        // Null fields count as empty. The words are matched anywhere in class or title, ignoring
        // case, so a title containing "Graphics Adapter" qualifies.
        string s = (u.DriverClass ?? "") + " " + (u.Title ?? "");
        return s.IndexOf("Display", StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("Video", StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("Vídeo", StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
