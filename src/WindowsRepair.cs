/*
 * Gathers helpers for a PC-care app: a repair routine that runs DISM and SFC, turns their console
 * text into the levels "ok", "fixed", "bad" or "error", and then into plain one-line messages; a
 * check for hidden, CPU-heavy processes; FPS match history with a trend and a chart; and a setup
 * wizard that plans actions from the user's profile. In the repair path, RunAll calls Run, passes
 * the text to DismLevel or SfcLevel, and hands the level to Explain, while Summary reads the
 * finished list. Suspicious.Track keeps its counters in collections the caller owns and passes
 * back on every scan. FpsChart paints whatever list the caller puts in Matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static class WindowsRepair
{
    // Saída crua do console pode trazer NULs intercalados, que quebram comparação de texto.
    internal static string Clean(string output) { return (output ?? "").Replace("\0", ""); }

    // Lê o veredito do SFC nas duas línguas do Windows.
    internal static string SfcLevel(string output)
    {
        // Lowercasing first lets the checks match any capitalization. Text that matches none of
        // the phrases, including empty or null output, gives "error".
        var s = Clean(output).ToLowerInvariant();
        if (s.Contains("não encontrou nenhuma violação") || s.Contains("did not find any integrity violations")) return "ok";
        if (s.Contains("os reparou com êxito") || s.Contains("reparou-os com êxito") || s.Contains("successfully repaired")) return "fixed";
        if (s.Contains("não pôde corrigir") || s.Contains("não conseguiu corrigir") || s.Contains("unable to fix")) return "bad";
        return "error";
    }

    // Lê o veredito do DISM (escaneamento da imagem).
    internal static string DismLevel(string output)
    {
        var s = Clean(output).ToLowerInvariant();
        if (s.Contains("nenhuma corrupção") || s.Contains("no component store corruption")) return "ok";
        // The "repairable" check comes before the restore-success check, so output containing both
        // is reported as "bad".
        if (s.Contains("reparável") || s.Contains("repairable")) return "bad";
        if (s.Contains("operação de restauração foi concluída com êxito") || s.Contains("restore operation completed successfully")) return "fixed";
        return "error";
    }

    // Texto de uma linha que o cliente lê, sem jargão.
    internal static string Explain(string step, string level, bool en)
    {
        // Only the step and level pairs listed here have their own message. Everything else, such
        // as "dism-check" with "error" or "dism-repair" with "bad", falls through to the generic
        // cannot-read message at the end.
        if (step == "dism-check")
        {
            switch (level)
            {
                case "ok": return AppLanguage.Pick(en, "A imagem do Windows está saudável.", "Windows image is healthy.");
                case "bad": return AppLanguage.Pick(en, "A imagem do Windows tem danos que dá para reparar: reparando agora.", "The Windows image has damage that can be repaired: repairing now.");
            }
        }
        if (step == "dism-repair")
        {
            switch (level)
            {
                case "fixed": return AppLanguage.Pick(en, "Imagem do Windows reparada pelo Windows Update.", "Windows image repaired from Windows Update.");
                case "ok": return AppLanguage.Pick(en, "Nada a reparar na imagem do Windows.", "Nothing to repair in the Windows image.");
            }
        }
        if (step == "sfc")
        {
            switch (level)
            {
                case "ok": return AppLanguage.Pick(en, "Os arquivos do sistema estão íntegros.", "System files are intact.");
                case "fixed": return AppLanguage.Pick(en, "Arquivos do sistema danificados foram encontrados e reparados. Reinicie o PC.", "Damaged system files were found and repaired. Restart the PC.");
                case "bad": return AppLanguage.Pick(en, "Alguns arquivos não puderam ser reparados. Reinicie e rode de novo; se continuar, use Restaurar o PC mantendo seus arquivos.", "Some system files could not be repaired. Restart and run again; if it persists, use Reset this PC keeping your files.");
            }
        }
        return AppLanguage.Pick(en, "Não consegui ler o resultado. Veja os detalhes abaixo.", "Could not read the result. See the details below.");
    }

    // Frase final vinda do pior resultado encontrado.
    internal static string Summary(List<RepairStep> steps, bool en)
    {
        // Checked from worst to best: an SFC "bad" wins over everything, then any "fixed" step,
        // then all "ok". Example: DISM "bad", DISM repair "fixed" and SFC "ok" gives REPAIRED. A
        // "bad" on a DISM step alone does not lead to ATTENTION. An empty list passes the All
        // check and reads ALL GOOD.
        if (steps.Any(s => s.Level == "bad" && s.Name == "SFC")) return AppLanguage.Pick(en, "ATENÇÃO — alguns arquivos não puderam ser reparados", "ATTENTION — some files could not be repaired");
        if (steps.Any(s => s.Level == "fixed")) return AppLanguage.Pick(en, "REPARADO — reinicie o PC para concluir", "REPAIRED — restart the PC to finish");
        if (steps.All(s => s.Level == "ok")) return AppLanguage.Pick(en, "TUDO CERTO — os arquivos do Windows estão íntegros", "ALL GOOD — Windows files are intact");
        return AppLanguage.Pick(en, "CONCLUÍDO — veja cada etapa", "FINISHED — see each step");
    }

    // Roda um utilitário do Windows e devolve o texto limpo, sem janela, com teto de saída.
    private static string Run(string exe, string args, int seconds, System.Threading.CancellationToken token)
    {
        // sfc.exe output is read as UTF-16 (Encoding.Unicode), while the other tools pass null for
        // the encoding. 65536 is the output limit handed to ManagedCommand.
        var r = ManagedCommand.Run(App.SystemExe(exe), args, seconds, token, exe == "sfc.exe" ? System.Text.Encoding.Unicode : null, 65536);
        return Clean(r.Output);
    }

    // A rotina inteira: confere a imagem (DISM), repara se preciso (DISM Restore) e confere os arquivos (SFC).
    internal static List<RepairStep> RunAll(bool en, System.Threading.CancellationToken token, Action<string> progress)
    {
        // The list ends with two steps when the scan is "ok" (DISM, SFC) or three when a repair
        // runs. Both DISM entries carry the name "DISM", so Summary sees them only through their
        // levels.
        var steps = new List<RepairStep>();

        progress(AppLanguage.Pick(en, "Verificando a imagem do Windows (DISM)…", "Checking the Windows image (DISM)…"));
        // The scan gets 900 seconds, and the repair and SFC get 3600 seconds each.
        var scan = DismLevel(Run("dism.exe", "/Online /Cleanup-Image /ScanHealth", 900, token));
        steps.Add(new RepairStep { Name = "DISM", Level = scan, Result = Explain("dism-check", scan, en) });

        // Any scan level other than "ok", including "error" from unreadable output, leads to the
        // RestoreHealth repair.
        if (scan != "ok")
        {
            // Between tools the token throws OperationCanceledException, so no later tool starts
            // and no partial list is returned.
            token.ThrowIfCancellationRequested();
            progress(AppLanguage.Pick(en, "Reparando a imagem do Windows (DISM, pode levar 10 a 20 min)…", "Repairing the Windows image (DISM, may take 10–20 min)…"));
            var heal = DismLevel(Run("dism.exe", "/Online /Cleanup-Image /RestoreHealth", 3600, token));
            steps.Add(new RepairStep { Name = "DISM", Level = heal, Result = Explain("dism-repair", heal, en) });
        }

        token.ThrowIfCancellationRequested();
        progress(AppLanguage.Pick(en, "Verificando e reparando os arquivos do sistema (SFC, uns 10 min)…", "Checking and repairing system files (SFC, about 10 min)…"));
        var sfc = SfcLevel(Run("sfc.exe", "/scannow", 3600, token));
        steps.Add(new RepairStep { Name = "SFC", Level = sfc, Result = Explain("sfc", sfc, en) });

        return steps;
    }
}

// Processo que parece malware escondido: pasta típica de esconderijo, sem janela e com CPU sustentada.
public class SuspectProcess
{
    public int Pid { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public double Cpu { get; set; }
    public bool HasWindow { get; set; }
}

internal static class Suspicious
{
    /// <summary>
    /// Looks requires p.Cpu of at least 25. Strikes is how many consecutive scans a path must look
    /// suspicious before Track reports it.
    /// </summary>
    internal const double CpuLimit = 25;
    internal const int Strikes = 3;

    // Pasta que não é de um programa de verdade: se fica lá, é esconderijo.
    private static readonly string[] Hideouts =
    {
        @"\appdata\roaming\", @"\appdata\local\temp\", @"\appdata\locallow\",
        @"\programdata\", @"\users\public\", @"\downloads\", @"\windows\temp\"
    };

    // Programas que a gente conhece e que rodam de verdade escondidos.
    private static readonly string[] Trusted =
    {
        "steam", "discord", "chrome", "msedge", "firefox", "opera", "brave", "spotify", "teams",
        "ms-teams", "onedrive", "code", "obs64", "epicgameslauncher", "battle.net", "riotclientservices",
        "nvcontainer", "nvidia", "amd", "radeon", "msmpeng", "mbam", "avast", "avg", "kaspersky",
        "belmelix"
    };

    // Atende a receita inteira de uma vez.
    internal static bool Looks(SuspectProcess p)
    {
        // Every condition must hold: no window, CPU at least CpuLimit, a non-empty path, a name
        // not on the known list, and a path inside a hideout folder.
        if (p == null || p.HasWindow || p.Cpu < CpuLimit || string.IsNullOrEmpty(p.Path)) return false;
        var path = p.Path.ToLowerInvariant(); var name = (p.Name ?? "").ToLowerInvariant();
        // Known names are matched as prefixes after lowercasing, so any process name that starts
        // with an entry is skipped, not only exact matches.
        if (Trusted.Any(t => name.StartsWith(t, StringComparison.Ordinal))) return false;
        return Hideouts.Any(h => path.Contains(h));
    }

    // Anda a contagem entre análises, zera quando o caminho some e dispara só uma vez quando passa do limite.
    internal static List<SuspectProcess> Track(Dictionary<string, int> strikes, HashSet<string> warned, IEnumerable<SuspectProcess> now)
    {
        // seen ignores case, while strikes and warned use whatever comparer the caller built them
        // with.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var fire = new List<SuspectProcess>();
        foreach (var p in now.Where(Looks))
        {
            // Processes sharing one path add to the same counter, so two copies in one scan add 2.
            seen.Add(p.Path); int n; strikes.TryGetValue(p.Path, out n); strikes[p.Path] = n = n + 1;
            // warned.Add returns false for a path already warned, so each path fires once for as
            // long as the caller keeps that set, even after its counter resets. Example: scans 1
            // to 3 give counts 1, 2 and 3 and fire on the third; scan 4 gives 4 but no alert.
            if (n >= Strikes && warned.Add(p.Path)) fire.Add(p);
        }
        // Keys are copied with ToList because removing from a dictionary while enumerating it
        // throws. Dropping unseen paths means the strikes must come from consecutive scans, and a
        // path that misses one scan starts again at 1.
        foreach (var key in strikes.Keys.ToList()) if (!seen.Contains(key)) strikes.Remove(key);
        return fire;
    }

    // Caminhos que apareceram na inicialização depois da conhecida. Sem base anterior retorna vazio.
    internal static List<string> NewStartup(IEnumerable<string> known, IEnumerable<string> current)
    {
        // A null baseline means none was saved yet, so nothing is reported rather than treating
        // every current entry as new.
        if (known == null) return new List<string>();
        var before = new HashSet<string>(known, StringComparer.OrdinalIgnoreCase);
        // A null current list counts as empty. Comparisons ignore case, duplicates are removed,
        // and first-seen order is kept.
        return (current ?? new string[0]).Where(c => !before.Contains(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static string StartupPath { get { return System.IO.Path.Combine(App.DataRoot, "inicializacao-conhecida.txt"); } }
}

internal static class FpsHistory
{
    internal static List<string> Games(List<MatchSummary> all)
    {
        // Games with the most matches come first, and ties are ordered by name ignoring case. A
        // null list gives an empty result.
        return (all ?? new List<MatchSummary>()).GroupBy(m => m.Game).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.Key).ToList();
    }

    internal static List<MatchSummary> Of(List<MatchSummary> all, string game)
    {
        // Matches without a positive average are dropped. Start is sorted as ordinal text, which
        // follows time order only when the strings use a sortable form such as ISO 8601.
        return (all ?? new List<MatchSummary>()).Where(m => m.Game == game && m.AvgFps > 0).OrderBy(m => m.Start, StringComparer.Ordinal).ToList();
    }

    internal static double? Trend(List<MatchSummary> ordered)
    {
        // Below six matches there are not enough for two windows of at least three.
        if (ordered == null || ordered.Count < 6) return null;
        // Example: 8 matches give tail 4, so the last 4 are compared with the 4 before them. 12
        // matches give tail 5, comparing matches 8–12 with 3–7 and leaving the first two out.
        int tail = Tail(ordered.Count);
        double recent = ordered.Skip(ordered.Count - tail).Average(m => m.AvgFps);
        double before = ordered.Skip(ordered.Count - 2 * tail).Take(tail).Average(m => m.AvgFps);
        // The result is a percentage change: before 100 and recent 90 gives -10. A zero earlier
        // average returns null instead of dividing by zero.
        return before > 0 ? (recent - before) / before * 100 : (double?)null;
    }

    static int Tail(int count) { return Math.Min(5, count / 2); }

    internal static string TrendText(List<MatchSummary> ordered, bool en)
    {
        // tail is recomputed here so the message shows the same window size Trend used.
        var t = Trend(ordered); int count = ordered == null ? 0 : ordered.Count; int tail = Tail(count);
        if (t == null) return AppLanguage.Format(en, "{0} partida(s) registrada(s). Com 6 ou mais, a tendência aparece aqui.", "{0} match(es) recorded. With 6 or more, the trend shows here.", count);
        // The value is rounded to a whole number without its sign, so -7.6 becomes "8%" and the
        // wording below gives the direction.
        string pct = Math.Abs(t.Value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        // Changes smaller than 3% either way read as stable.
        if (Math.Abs(t.Value) < 3) return AppLanguage.Pick(en, "Estável: as últimas partidas têm o mesmo FPS de antes.", "Stable: the last matches have the same FPS as before.");
        return t.Value < 0
            ? AppLanguage.Format(en, "Piorando: as últimas {1} partidas têm {0} menos FPS. Confira temperaturas, driver e apps em segundo plano.", "Getting worse: the last {1} matches average {0} less FPS. Check temperatures, drivers and background apps.", pct, tail)
            : AppLanguage.Format(en, "Melhorando: as últimas {1} partidas têm {0} mais FPS que as {1} anteriores.", "Improving: the last {1} matches average {0} more FPS than the {1} before.", pct, tail);
    }
}

// Gráfico do FPS médio por partida, com a linha do 1% low por cima
internal sealed class FpsChart : Control
{
    /// <summary>
    /// The caller sets this field. Assigning a new list does not repaint by itself, so the chart
    /// shows it on the next Invalidate or resize.
    /// </summary>
    internal List<MatchSummary> Matches = new List<MatchSummary>();
    
    internal FpsChart()
    {
        // Double buffering with all painting in WM_PAINT keeps the chart from flickering, and
        // ResizeRedraw repaints the whole control on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
    }
    
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The margins leave 48 pixels on the left for axis labels, 16 on top, and 28 below for the
        // legend and dates. Neither size drops under 10 pixels.
        var area = new Rectangle(48, 16, Math.Max(10, Width - 64), Math.Max(10, Height - 44));
        using (var tiny = Theme.Font(8, false))
        using (var muted = new SolidBrush(Theme.Muted))
        {
            // With fewer than two matches a placeholder is painted instead, so everything below
            // has at least two points for the average line.
            if (Matches.Count < 2) { EmptyArt.Paint(g, ClientRectangle, "O gráfico aparece depois de 2 partidas", "Jogue pelo menos 2 partidas com o Modo jogo ligado para ver o gráfico.", DalbedexIcon.Gamepad); return; }
            // The top of the scale is the highest average or 1% low plus 10% headroom, and the
            // bottom is fixed at 0.
            double max = Matches.Max(m => Math.Max(m.AvgFps, m.Low1 ?? 0)) * 1.1, min = 0;
            using (var grid = new Pen(Theme.Line, 1))
                for (int i = 0; i <= 4; i++)
                {
                    // Five gridlines sit at 0, 25, 50, 75 and 100% of the height. Labels are
                    // truncated to integers, so a max of 110 gives 0, 27, 55, 82 and 110.
                    float y = area.Bottom - area.Height * i / 4f;
                    g.DrawLine(grid, area.Left, y, area.Right, y);
                    g.DrawString(((int)(min + (max - min) * i / 4)).ToString(), tiny, muted, 4, y - 7);
                }
            // X spreads indexes evenly from the left edge to the right edge, and Y maps the value
            // linearly from min at the bottom to max at the top.
            Func<int, double, PointF> P = (i, v) => new PointF(area.Left + area.Width * (Matches.Count == 1 ? 0 : (float)i / (Matches.Count - 1)), (float)(area.Bottom - area.Height * (v - min) / (max - min)));
            DrawLine(g, Matches.Select((m, i) => P(i, m.AvgFps)).ToArray(), Theme.Accent);
            // Matches without a 1% low are skipped but keep their own index, so the low line joins
            // only matches that have one, at their matching x positions.
            var lows = Matches.Select((m, i) => m.Low1 == null ? (PointF?)null : P(i, m.Low1.Value)).Where(p => p != null).Select(p => p.Value).ToArray();
            // A line needs at least two points, so with one or none the low line is left out.
            if (lows.Length > 1) DrawLine(g, lows, Theme.Contrast);
            using (var lead = new SolidBrush(Theme.Accent)) g.DrawString(AppLanguage.T("FPS médio"), tiny, lead, area.Left, area.Bottom + 8);
            using (var rear = new SolidBrush(Theme.Contrast)) g.DrawString("1% low", tiny, rear, area.Left + 110, area.Bottom + 8);
            DateTime a, z;
            // RoundtripKind keeps the offset or UTC marker of the stored text. If either end fails
            // to parse, no date range is drawn.
            if (DateTime.TryParse(Matches[0].Start, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out a) &&
                DateTime.TryParse(Matches[Matches.Count - 1].Start, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out z))
                g.DrawString(a.ToLocalTime().ToString("d") + " → " + z.ToLocalTime().ToString("d"), tiny, muted, area.Right - 170, area.Bottom + 8);
        }
    }

    private static void DrawLine(Graphics g, PointF[] pts, Color color)
    {
        using (var pen = new Pen(color, 2.2f)) g.DrawLines(pen, pts);
        using (var dot = new SolidBrush(color))
            foreach (var p in pts) g.FillEllipse(dot, p.X - 3, p.Y - 3, 6, 6);
    }
}

// Um passo do assistente: qual ação simples o cliente confirmou.
public class WizardAction
{
    public string Id { get; set; }
    public string Text { get; set; }
}

internal static class Wizard
{
    // Perfil de uso do cliente.
    internal const string Competitive = "competitivo";
    internal const string Mixed = "misto";
    internal const string Work = "trabalho";
    internal const string Stream = "stream";

    // Monta só o que o cliente pediu: o que não pediu nunca é tocado.
    internal static List<WizardAction> Plan(string use, bool notebook, bool wifi, bool games, bool en)
    {
        var steps = new List<WizardAction>();
        // Text is picked by language when added, so each WizardAction holds only the chosen text.
        Action<string, string, string> add = (id, pt, e) => steps.Add(new WizardAction { Id = id, Text = AppLanguage.Pick(en, pt, e) });
        // Blocks run in a fixed order, and each id is added at most once. Example: Competitive use
        // on a notebook with Wi-Fi gives gamemode, match, qos, timer, wifi, quiet, autoram, weekly
        // and complete.
        if (games || use == Competitive || use == Stream)
        {
            add("gamemode", "Ligar o Modo jogo automático (prepara o PC quando um jogo abre)", "Turn on automatic Game Mode (prepares the PC when a game opens)");
            add("match", "Relatório depois de cada partida", "Report after every match");
        }
        if (use == Competitive)
        {
            add("qos", "Prioridade de rede para os jogos", "Network priority for games");
            add("timer", "Timer de alta precisão enquanto joga", "High precision timer while gaming");
        }
        // Wi-Fi mode needs competitive use or games, and also needs both notebook and wifi to be
        // true.
        if ((use == Competitive || games) && notebook && wifi) add("wifi", "Modo Wi-Fi gamer (sem picos de ping)", "Wi-Fi gamer mode (no ping spikes)");
        if (use == Stream) add("stream", "Modo stream para OBS/Streamlabs", "Stream mode for OBS/Streamlabs");
        if (notebook || use == Work) add("quiet", "Modo silencioso fora dos jogos (menos calor e barulho)", "Quiet mode outside games (less heat and noise)");
        // These last three steps are added for every profile, including values of use that match
        // none of the constants.
        add("autoram", "Liberar memória sozinho quando ela encher", "Free memory automatically when it fills up");
        add("weekly", "Manutenção semanal automática com ponto de restauração", "Automatic weekly maintenance with restore point");
        string level = Level(use, en);
        string completeLabel = AppLanguage.Pick(en, "Abrir a Otimização Completa no nível ", "Open Complete Optimization at level ") + level;
        // The label already holds the picked language, so it is passed for both.
        add("complete", completeLabel, completeLabel);
        return steps;
    }

    internal static string Level(string use, bool en)
    {
        // Only Work gets the Basic level; any other value, unknown strings included, gets
        // Recommended.
        return use == Work ? AppLanguage.Pick(en, "Básica", "Basic") : AppLanguage.Pick(en, "Recomendada", "Recommended");
    }
}
