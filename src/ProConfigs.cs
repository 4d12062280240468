/*
 * Loads a bundled JSON catalogue of player settings, drops every entry that Problem rejects, and
 * turns the rest into display text and console command lines. Load reads the embedded resource
 * once and caches the filtered, nick-sorted list in a static field, so later calls return that
 * same list. Details and ViewmodelCommands format numbers through Num, so the text matches what
 * the player would type. MergeAutoexec writes a marked block of commands into an existing config
 * text and removes lines that only repeat those commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Read-only catalogue shipped with the app; the player chooses what to apply.
/// </summary>
internal static class ProConfigs
{
    internal const string Page = "Mira e sensibilidade do CS2";

    internal const string Resource = "pro-configs.json";

    static readonly Regex Date = new Regex(@"^\d{4}-\d{2}-\d{2}$");
    static readonly Regex Resolution = new Regex(@"^\d{3,4}x\d{3,4}$");
    static readonly string[] Aspects = { "4:3", "5:4", "16:9", "16:10" };

    static readonly string[] Scalings = { "esticada", "barras", "nativa" };

    /// <summary>
    /// Cache filled by the first Load call. It stays null until then, and if reading fails an empty
    /// list is cached, so a later call does not retry.
    /// </summary>
    static List<ProPlayer> loaded;

    internal static List<ProPlayer> Parse(string json)
    {
        // A null json becomes an empty string before deserializing. A null result or a missing
        // Jogadores array yields an empty list, and null entries inside the array are dropped.
        ProList list = App.Json.Deserialize<ProList>(json ?? "");
        return list == null || list.Jogadores == null
            ? new List<ProPlayer>()
            : list.Jogadores.Where(p => p != null).ToList();
    }

    internal static List<ProPlayer> Load()
    {
        if (loaded != null) return loaded;
        List<ProPlayer> read = new List<ProPlayer>();
        try
        {
            // A missing resource gives a null stream and leaves read empty. Any exception while
            // reading or parsing is swallowed, so Load returns an empty catalogue instead of
            // throwing.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
                if (stream != null)
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) read = Parse(reader.ReadToEnd());
        }
        catch { }
        // Invalid entries are dropped without notice, and the sort ignores case, so nicks
        // differing only in case sit next to each other.
        return loaded = read.Where(p => Problem(p) == null).OrderBy(p => p.Nick, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Inclusive range check. NaN is rejected explicitly, and infinities fall outside any finite
    /// range.
    /// </summary>
    static bool Between(double v, double min, double max) { return !double.IsNaN(v) && v >= min && v <= max; }

    /// <summary>
    /// Returns null when the entry is valid, otherwise a short tag naming the first field that
    /// failed. Checks run in field order, so only the first problem is reported.
    /// </summary>
    internal static string Problem(ProPlayer p)
    {
        if (p == null) return "vazio";
        if (string.IsNullOrWhiteSpace(p.Nick) || p.Nick.Length > 40) return "Nick";
        Uri source;
        // Fonte must be an absolute URL with the https scheme, so an http link or a relative path
        // fails.
        if (!Uri.TryCreate(p.Fonte ?? "", UriKind.Absolute, out source) || source.Scheme != "https") return "Fonte (https)";
        DateTime conferido;
        // Both the digit pattern and a real calendar day are required: a 30th of February matches
        // the regex but fails TryParseExact.
        if (p.Conferido == null || !Date.IsMatch(p.Conferido) ||
            !DateTime.TryParseExact(p.Conferido, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out conferido))
            return "Conferido (aaaa-mm-dd)";
        if (p.Dpi < 50 || p.Dpi > 64000) return "Dpi";
        if (!Between(p.Sens, 0.001, 100)) return "Sens";
        // A Zoom of 0 means not given and is allowed. Any other value must lie between 0.01 and
        // 10, and Hz likewise treats 0 as not given.
        if (p.Zoom != 0 && !Between(p.Zoom, 0.01, 10)) return "Zoom";
        if (p.Hz < 0 || p.Hz > 16000) return "Hz";
        string decoded;
        // The shared crosshair code, in canonical form.
        if (!string.IsNullOrEmpty(p.Mira))
            if (CrosshairCode.Decode(p.Mira, out decoded) == null || CrosshairCode.Extract(p.Mira) != p.Mira)
                return "Mira: " + (decoded ?? "not-code");
        ProViewmodel v = p.Viewmodel;
        // Viewmodel is optional. When present, every offset must be in range and the preset index
        // must be 0 to 3, and any one bad field fails the whole group.
        if (v != null && (!Between(v.Fov, 54, 68) || !Between(v.X, -2.5, 2.5)
            || !Between(v.Y, -2, 2) || !Between(v.Z, -2, 2) || v.Presetpos < 0 || v.Presetpos > 3)) return "Viewmodel";
        // Resolution must be digits, then x, then digits, each side three or four digits long,
        // e.g. 1280x960.
        if (!string.IsNullOrEmpty(p.Resolucao) && !Resolution.IsMatch(p.Resolucao)) return "Resolucao";
        if (!string.IsNullOrEmpty(p.Proporcao) && !Aspects.Contains(p.Proporcao)) return "Proporcao";
        if (!string.IsNullOrEmpty(p.Escala) && !Scalings.Contains(p.Escala)) return "Escala";
        // Launch options are capped at 300 characters and may not contain line breaks or double
        // quotes.
        if (p.Opcoes != null && (p.Opcoes.Length > 300 || p.Opcoes.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0))
            return "Opcoes";
        return null;
    }

    // The commands exactly as the player can type them by hand - "-1", never "-1.00".
    static string Num(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

    /// <summary>Each viewmodel_* command of the setting, exactly as the player can type it.</summary>
    internal static List<string> ViewmodelCommands(ProViewmodel v)
    {
        List<string> lines = new List<string>();
        if (v == null) return lines;
        // Each value is wrapped in double quotes after Num, e.g. 2.5 gives "2.5" and -1 gives
        // "-1", with at most four decimals. A null viewmodel returns the empty list above.
        lines.Add("viewmodel_fov \"" + Num(v.Fov) + "\"");
        lines.Add("viewmodel_offset_x \"" + Num(v.X) + "\"");
        lines.Add("viewmodel_offset_y \"" + Num(v.Y) + "\"");
        lines.Add("viewmodel_offset_z \"" + Num(v.Z) + "\"");
        lines.Add("viewmodel_presetpos \"" + v.Presetpos + "\"");
        return lines;
    }

    // A result line: the nick, then the team when one is given.
    internal static string Label(ProPlayer p)
    {
        return string.IsNullOrWhiteSpace(p.Time) ? p.Nick : p.Nick + " — " + p.Time;
    }

    /// <summary>
    /// Maps the stored scaling word to display text. An unknown or null value gives an empty
    /// string, which Details then drops from the video line.
    /// </summary>
    static string Scaling(string s, bool en)
    {
        return s == "esticada" ? AppLanguage.Pick(en, "esticada", "stretched")
             : s == "barras" ? AppLanguage.Pick(en, "barras pretas", "black bars")
             : s == "nativa" ? AppLanguage.Pick(en, "nativa", "native") : "";
    }

    /// <summary>The full description shown in the results list and the preview box.</summary>
    internal static string Details(ProPlayer p, bool en)
    {
        List<string> lines = new List<string>();
        lines.Add(string.IsNullOrWhiteSpace(p.Nome) ? Label(p) : Label(p) + " (" + p.Nome.Trim() + ")");
        Uri src;
        // Shows only the host of the source URL. If Fonte does not parse as an absolute URL, the
        // raw text is shown instead.
        string host = Uri.TryCreate(p.Fonte, UriKind.Absolute, out src) ? src.Host : p.Fonte;
        DateTime conf;
        // The checked date is reformatted with the short date pattern of the culture from
        // Sensitivity.Culture(en). If it does not parse, the stored text is shown as is.
        string checkedAt = DateTime.TryParseExact(p.Conferido, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out conf) ? conf.ToString("d", Sensitivity.Culture(en)) : p.Conferido;
        lines.Add(AppLanguage.Format(en, "Fonte: {0} · conferido em {1}", "Source: {0} · checked on {1}", host, checkedAt));
        lines.Add("");
        // eDPI and cm per 360° are computed by Sensitivity from Dpi and Sens. The sensitivity
        // itself goes through Num, so it matches the command form.
        string mouse = AppLanguage.Format(en,
            "Mouse: {0} DPI · sensitivity {1} · eDPI {2} · {3} cm por volta de 360°",
            "Mouse: {0} DPI · sensitivity {1} · eDPI {2} · {3} cm per 360° turn",
            p.Dpi, Num(p.Sens),
            Sensitivity.Decimal(Sensitivity.Edpi(p.Dpi, p.Sens), "0.##", en),
            Sensitivity.Decimal(Sensitivity.Cm360(p.Dpi, p.Sens), "0.0", en));
        // Zoom and Hz are appended only when above 0, matching the rule in Problem that 0 means
        // unset.
        if (p.Zoom > 0) mouse += " · zoom_sensitivity_ratio " + Num(p.Zoom);
        if (p.Hz > 0) mouse += " · " + p.Hz + " Hz";
        lines.Add(mouse);
        lines.Add(string.IsNullOrEmpty(p.Mira) ? AppLanguage.Pick(en, "Mira: não informada", "Crosshair: not given")
            : AppLanguage.Format(en, "Mira: {0}", "Crosshair: {0}", p.Mira));
        if (p.Viewmodel != null) lines.Add("Viewmodel: " + string.Join("; ", ViewmodelCommands(p.Viewmodel).ToArray()));
        // Empty resolution, empty aspect and unknown scaling are dropped. If all three are empty,
        // the video line is left out.
        string[] video = new[] { p.Resolucao, p.Proporcao, Scaling(p.Escala, en) }.Where(x => !string.IsNullOrEmpty(x)).ToArray();
        if (video.Length > 0) lines.Add(AppLanguage.Format(en, "Vídeo: {0}", "Video: {0}", string.Join(" · ", video)));
        if (!string.IsNullOrWhiteSpace(p.Opcoes)) lines.Add(AppLanguage.Format(en, "Opções de inicialização: {0}", "Launch options: {0}", p.Opcoes.Trim()));
        return string.Join("\r\n", lines.ToArray());
    }

    /// <summary>
    /// The file with this block's previous copy removed, outdated commands included, and the block
    /// itself appended. Anything else the player wrote there is left intact.
    /// </summary>
    internal static string MergeAutoexec(string text, string kind, string note, IList<string> commands)
    {
        // Names of the commands in the new block, compared ignoring case. With viewmodel_fov and
        // viewmodel_offset_x in the block, an old line "viewmodel_fov 60; viewmodel_offset_x 2" is
        // removed, but "viewmodel_fov 60; bind x y" is kept because bind is not in the set.
        HashSet<string> names = new HashSet<string>(commands.Select(CommandName), StringComparer.OrdinalIgnoreCase);
        string marker = "// BelmeLix: " + kind;
        List<string> kept = new List<string>();
        foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string clean = line.Trim();
            // Removes the previous marker line of this kind, whether or not it carries a trailing
            // note.
            if (clean.Equals(marker, StringComparison.OrdinalIgnoreCase) || clean.StartsWith(marker + " ", StringComparison.OrdinalIgnoreCase)) continue;
            // Blank lines and lines starting with // are always kept.
            if (clean.Length > 0 && !clean.StartsWith("//"))
            {
                List<string> lineCommands = clean.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                if (lineCommands.Count > 0 && lineCommands.All(x => names.Contains(CommandName(x)))) continue;
            }
            kept.Add(line);
        }
        while (kept.Count > 0 && kept[kept.Count - 1].Trim().Length == 0) kept.RemoveAt(kept.Count - 1);
        if (kept.Count > 0) kept.Add("");
        kept.Add(string.IsNullOrWhiteSpace(note) ? marker : marker + " " + note.Trim());
        kept.AddRange(commands);
        // Line endings are normalized to CRLF, and the result always ends with one.
        return string.Join("\r\n", kept.ToArray()) + "\r\n";
    }

    static string CommandName(string line)
    {
        // Reads up to the first whitespace, double quote or semicolon. For example, viewmodel_fov
        // "68" gives viewmodel_fov, and a line starting with a quote gives an empty name.
        string t = line.Trim(), n = "";
        for (int i = 0; i < t.Length && !char.IsWhiteSpace(t[i]) && t[i] != '"' && t[i] != ';'; i++) n += t[i];
        return n;
    }
}
