/*
 * Holds the on-screen overlay settings and renders the overlay text. Load reads a JSON file under
 * the app data folder and Save writes one through AtomicStore. Both pass through Valid, which
 * resets any value outside the allowed lists to its default. Text builds a CRLF-joined block whose
 * lines depend on the preset: FPS and ping first, then CPU, GPU and RAM unless the preset is
 * minimal, then clocks, VRAM, the 1% low and the clock time only in the full preset. Numbers use
 * pt-BR formatting, and missing values show as a dash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public class OsdSettings
{
    /// <summary>
    /// These defaults match the fallbacks in Valid; for example, font size 11 and opacity 86 are
    /// both in the allowed lists.
    /// </summary>
    public string Preset { get; set; } = OsdMonitor.PresetStandard;
    public string Corner { get; set; } = OsdMonitor.Corners[0];
    public int FontSize { get; set; } = 11;
    public bool Fps { get; set; } = true;
    public bool Hotkey { get; set; } = true;

    /// <summary>
    /// Ping: "off" ou um dos ids de <see cref="OsdPing"/>.
    /// </summary>
    public string Ping { get; set; } = "cloudflare";
    public string Color { get; set; } = OsdMonitor.Colors[0];
    public int Opacity { get; set; } = 86;
}

internal static class OsdMonitor
{
    internal const string Page = "Monitor na tela";
    internal const string PresetMinimal = "Mínimo";
    internal const string PresetStandard = "Padrão";
    internal const string PresetFull = "Completo";
    internal const string HotkeyText = "Ctrl+Shift+O";

    internal static readonly string[] Presets = { PresetMinimal, PresetStandard, PresetFull };
    internal static readonly string[] Corners =
    {
        "superior esquerdo", "superior direito", "inferior esquerdo", "inferior direito",
    };
    internal static readonly int[] FontSizes = { 9, 11, 14 };
    internal static readonly string[] Colors = { "verde", "branco", "ciano", "amarelo", "rosa", "laranja" };
    internal static readonly string[] ColorLabels = { "Verde", "Branco", "Ciano", "Amarelo", "Rosa", "Laranja" };
    internal static readonly int[] Opacities = { 60, 75, 86, 100 };

    /// <summary>
    /// Unknown names and "verde" both fall through to the green default, so any stored color string
    /// yields a usable color.
    /// </summary>
    internal static System.Drawing.Color ColorOf(string name)
    {
        switch (name)
        {
            case "branco": return System.Drawing.Color.FromArgb(240, 244, 248);
            case "ciano": return System.Drawing.Color.FromArgb(120, 220, 255);
            case "amarelo": return System.Drawing.Color.FromArgb(255, 225, 120);
            case "rosa": return System.Drawing.Color.FromArgb(255, 150, 210);
            case "laranja": return System.Drawing.Color.FromArgb(255, 180, 110);
            default: return System.Drawing.Color.FromArgb(142, 233, 184);
        }
    }

    internal static string SettingsPath { get { return Path.Combine(App.DataRoot, "osd.json"); } }

    internal static OsdSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file that fails to read or deserialize is ignored and defaults are returned; a
                // null deserialization result also becomes defaults through Valid.
                return Valid(App.Json.Deserialize<OsdSettings>(File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8)));
            }
        }
        catch { }
        return new OsdSettings();
    }

    internal static void Save(OsdSettings s)
    {
        Directory.CreateDirectory(App.DataRoot);
        // Valid corrects the caller's object in place before it is serialized, so the caller also
        // sees the corrected values.
        AtomicStore.Write(SettingsPath, App.Json.Serialize(Valid(s)));
    }

    internal static OsdSettings Valid(OsdSettings s)
    {
        if (s == null) return new OsdSettings();
        // Ping must be "off" or a known id; anything else, including null, reverts to the default
        // id.
        if (s.Ping == null || (s.Ping != "off" && !OsdPing.Ids.Contains(s.Ping)))
            s.Ping = "cloudflare";
        if (!Presets.Contains(s.Preset)) s.Preset = PresetStandard;
        if (!Corners.Contains(s.Corner)) s.Corner = Corners[0];
        if (!FontSizes.Contains(s.FontSize)) s.FontSize = 11;
        if (!Colors.Contains(s.Color)) s.Color = Colors[0];
        if (!Opacities.Contains(s.Opacity)) s.Opacity = 86;
        return s;
    }

    static string N(double? v, string format, string unit)
    {
        // Null renders as an em dash; otherwise pt-BR formatting applies, so 3.456 with "0.00"
        // prints as "3,46".
        return v == null ? "—" : v.Value.ToString(format, Pt) + unit;
    }

    static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    internal static string Text(OsdSettings s, TelemetrySnapshot t, PresentStats fps, string process, DateTime now)
    {
        return Text(s, t, fps, process, now, null);
    }

    internal static string Text(OsdSettings s, TelemetrySnapshot t, PresentStats fps, string process,
        DateTime now, string ping)
    {
        var lines = new List<string>();
        var h = t == null ? null : t.Hardware;
        // Picks the busiest GPU; a null usage sorts as -1, so a GPU without usage data is chosen
        // only when no GPU reports usage.
        var gpu = h == null ? null :
            h.Gpus.OrderByDescending(g => g.UsagePercent ?? -1).FirstOrDefault();
        // There are three outcomes: null when FPS is disabled, a dash when fewer than two frames
        // were counted, and otherwise the rate and frame time, such as "FPS 144  6,9 ms".
        var fpsText = !s.Fps
            ? null
            : fps == null || fps.Frames < 2
                ? "FPS —"
                : "FPS " + fps.Fps.ToString("0", Pt) + "  " + fps.FrameMs.ToString("0.0", Pt) + " ms";
        if (fpsText != null)
        {
            // The process name is appended only in the full preset and only when a real FPS value
            // is shown.
            lines.Add(fpsText +
                (s.Preset == PresetFull && !String.IsNullOrEmpty(process) && fps != null && fps.Frames >= 2
                    ? "  · " + process
                    : ""));
        }
        if (!String.IsNullOrEmpty(ping)) lines.Add(ping);
        if (s.Preset != PresetMinimal)
        {
            lines.Add("CPU " + N(t == null ? (double?)null : t.CpuPercent, "0", "%") +
                      "  " + N(h == null ? (double?)null : h.CpuTemperatureCelsius, "0", " °C"));
            lines.Add("GPU " + N(gpu == null ? (double?)null : gpu.UsagePercent, "0", "%") +
                      "  " + N(gpu == null ? (double?)null : gpu.TemperatureCelsius, "0", " °C"));
            var mem = t == null ? null : t.Memory;
            // Bytes are divided by 2^30, so 8589934592 used of 17179869184 shows as "RAM 8,0/16
            // GB"; a missing or non-positive total shows a dash.
            lines.Add("RAM " + (mem == null || mem.TotalBytes <= 0 ? "—" :
                                (mem.UsedBytes / 1073741824.0).ToString("0.0", Pt) + "/" +
                                (mem.TotalBytes / 1073741824.0).ToString("0", Pt) + " GB"));
        }
        if (s.Preset == PresetFull)
        {
            // This line follows the FPS switch, so turning FPS off also hides the 1% low line.
            if (s.Fps) lines.Add("1% low " + (fps == null || !fps.LowFps.HasValue
                ? "—"
                : fps.LowFps.Value.ToString("0", Pt) + " FPS"));
            // Megahertz become gigahertz with two decimals, so 3450 MHz prints as "3,45 GHz".
            lines.Add("CPU " + N(h == null || !h.CpuClockMhz.HasValue ? (double?)null : h.CpuClockMhz.Value / 1000.0,
                                  "0.00", " GHz"));
            // VRAM shows used memory alone when the total is unknown, and a dash only when usage
            // is unknown.
            lines.Add("GPU " + N(gpu == null ? (double?)null : gpu.CoreClockMhz, "0", " MHz") +
                      "  VRAM " + (gpu != null && gpu.UsedMemoryBytes.HasValue
                          ? (gpu.UsedMemoryBytes.Value / 1073741824.0).ToString("0.0", Pt) +
                            (gpu.TotalMemoryBytes.HasValue
                                ? "/" + (gpu.TotalMemoryBytes.Value / 1073741824.0).ToString("0", Pt)
                                : "") + " GB"
                          : "—"));
            lines.Add(now.ToString("HH:mm", Pt));
        }
        // A minimal preset with FPS off and no ping produces no lines, so a single dash keeps the
        // overlay text non-empty.
        if (lines.Count == 0) lines.Add("—");
        return String.Join("\r\n", lines);
    }
}
/// <summary>
/// Frame statistics read by Text, which treats fewer than two Frames as no measurement and then
/// hides the rate, frame time and process name.
/// </summary>
public class PresentStats
{
    public int ProcessId { get; set; }
    public double Fps { get; set; }
    public double FrameMs { get; set; }
    public double? LowFps { get; set; }
    public int Frames { get; set; }
}
