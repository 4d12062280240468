/*
 * Builds the game pages (Counter-Strike 2 setup, crosshair code and sensitivity, game config
 * presets, per-game CPU priority, the automatic game mode, FPS benchmark and FPS history) and runs
 * the automatic game mode in the background. Each page builder creates its controls and wires
 * local delegates. Those delegates pass work such as file, registry and process reads to Run,
 * whose callback receives the result and fills the controls. The game mode works from a
 * five-second timer that queues GameModeStep, with gameWatchBusy keeping it to one step at a time.
 * GameModeStep reads and replaces gameSession under gameGate, and EndGameSession undoes only what
 * the session recorded. ToggleGameMode flips the preference and raises GameModeChanged, which the
 * game mode page and the game screen listen to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas de jogos: Counter-Strike 2, mira e sensibilidade, configuração gráfica dos jogos,
/// perfis por jogo, Modo jogo automático, FPS e stutter e Histórico de FPS; e o Modo jogo
/// automático, que roda em segundo plano quando as preferências pedem.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Registers each page with its title, icon and builder. OpenPage elsewhere in this file uses
    /// the literal titles "Configuração dos jogos" and "FPS e stutter", so renaming a page here
    /// means changing those calls too. The "gamemode" hotkey maps to the same ToggleGameMode that
    /// the page button uses.
    /// </summary>
    partial void AddGamePages()
    {
        AddPage("Modo jogo automático", DalbedexIcon.Rocket, BuildGameModePage);
        AddPage("Perfis de jogos", DalbedexIcon.Joystick, BuildGameProfilesPage);
        AddPage(Cs2.Page, DalbedexIcon.Gamepad, BuildCounterStrikePage);
        AddPage(ProConfigs.Page, DalbedexIcon.Pin, BuildCrosshairPage);
        AddPage("Configuração dos jogos", DalbedexIcon.Palette, BuildGameConfigPage);
        AddPage("FPS e stutter", DalbedexIcon.Gauge, BuildFpsBenchPage);
        AddPage("Histórico de FPS", DalbedexIcon.PieChart, BuildFpsHistoryPage);
        HotkeyActions["gamemode"] = ToggleGameMode;
    }

    /// <summary>Turns the automatic game mode on or off (page button, shortcut, mini window, game screen).</summary>
    internal void ToggleGameMode()
    {
        // The next GameModeStep reads this flag. Turning it off ends a running session, and its
        // changes revert, on the next timer look.
        Prefs.AutoGameMode = !Prefs.AutoGameMode;
        // The preference is saved before the toast and the event, so listeners that re-read Prefs
        // see the stored value.
        SavePreferences();
        Toast(Prefs.AutoGameMode ? "Modo jogo ligado." : "Modo jogo desligado.", true);
        // Listeners set control text directly, so they run on whichever thread called
        // ToggleGameMode.
        if (GameModeChanged != null) GameModeChanged();
    }
    /// <summary>
    /// The game mode page subscribes for as long as the form lives. The game screen subscribes
    /// while it is open and unsubscribes in its FormClosed handler.
    /// </summary>
    event Action GameModeChanged;

    /// <summary>
    /// Holds at most one game screen. ShowGameScreen reuses it while it is not disposed, and its
    /// FormClosed handler sets it back to null.
    /// </summary>
    GameScreen gameScreen;

    /// <summary>
    /// The full-screen game screen: its tiles follow the live readings every two seconds and its
    /// buttons run the same quick actions as the shortcuts.
    /// </summary>
    void ShowGameScreen()
    {
        // A second request brings the open screen to the front instead of opening another one.
        if (gameScreen != null && !gameScreen.IsDisposed) { gameScreen.Activate(); return; }
        // The local screen is what the delegates capture, so they keep pointing at this window
        // even after the field is reset.
        GameScreen screen = gameScreen = new GameScreen();
        bool en = AppLanguage.Foreign;
        // Refreshes the "mode" tile from Prefs.AutoGameMode, in the language chosen when the
        // screen opened. It is never flagged as a warning.
        Action mode = delegate { screen.Set("mode", AppLanguage.Pick(en, Prefs.AutoGameMode ? "Ligado" : "Desligado", Prefs.AutoGameMode ? "On" : "Off"), false); };
        Action<TelemetrySnapshot> show = delegate(TelemetrySnapshot t)
        {
            // Readings that arrive once the window is disposed are dropped.
            if (screen.IsDisposed) return;
            HardwareTelemetrySnapshot h = t.Hardware;
            GpuTelemetry gpu = BusiestGpu(h);
            double? ram = RamPercent(t.Memory);
            double? cpuTemp = h == null ? null : h.CpuTemperatureCelsius;
            // A lifted comparison with a null temperature gives false, so a missing sensor never
            // raises the warning flag. For example, 42.6 % at 91.2 ° shows "43% · 91°" and is
            // flagged.
            screen.Set("cpu", GameScreenValue(t.CpuPercent, "%") + (cpuTemp == null ? "" : " · " + GameScreenValue(cpuTemp, "°")), cpuTemp >= 90);
            // A GPU tile gets a warning at 85 ° or more. With no busiest GPU, the tile shows a
            // dash and no warning.
            screen.Set("gpu", gpu == null ? "—" : GameScreenValue(gpu.UsagePercent, "%") + (gpu.TemperatureCelsius == null ? "" : " · " + GameScreenValue(gpu.TemperatureCelsius, "°")), gpu != null && gpu.TemperatureCelsius >= 85);
            screen.Set("ram", GameScreenValue(ram, "%"), ram >= 90);
            // The live ping text keeps only its value once the "Ping " prefix is removed, and
            // shows a dash before any ping is known.
            screen.Set("ping", livePing == null ? "—" : livePing.Replace("Ping ", ""), false);
            screen.Set("fps", GameScreenValue(liveFps == null ? (double?)null : liveFps.Fps, ""), false);
            mode();
        };
        // "close" shuts the window, and any other id runs the same quick action as the shortcuts.
        // The mode tile is refreshed after every command.
        screen.Command = id =>
        {
            if (id == "close") screen.Close();
            else RunQuickAction(id);
            mode();
        };
        LiveReading += show;
        GameModeChanged += mode;
        // Unsubscribing on close keeps the form's events from calling into a closed window, and
        // clearing the field lets the next call build a new screen.
        screen.FormClosed += delegate { LiveReading -= show; GameModeChanged -= mode; gameScreen = null; };
        mode();
        screen.Show();
        // The last reading fills the tiles at once, and ReadLiveNow asks for a fresh one rather
        // than waiting for the next tick.
        if (LastLive != null) show(LastLive);
        ReadLiveNow();
    }

    /// <summary>
    /// Formats a reading as a whole number with its unit, or a dash when there is none. Math.Round
    /// rounds halves to even, so 58.5 becomes "58" and 59.5 becomes "60". The invariant culture
    /// keeps the output free of locale separators.
    /// </summary>
    static string GameScreenValue(double? value, string unit)
    {
        return value == null ? "—" : Math.Round(value.Value).ToString(CultureInfo.InvariantCulture) + unit;
    }

    // ---- Counter-Strike 2 --------------------------------------------------------------

    void BuildCounterStrikePage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // This is a placeholder until load finishes. The save and undo buttons read install.Cfg
        // when they are clicked, so they see whatever the latest load stored.
        Cs2Install install = new Cs2Install();
        DalbedexTextBox found = Report("cs2-install", 96);
        CatalogList accounts = Table("cs2-accounts", 150, "Conta", "Opções de inicialização");
        accounts.EmptyText = "Nenhuma conta da Steam encontrada";
        DalbedexTextBox advice = Report("cs2-advice", 130);
        DalbedexTextBox suggestion = new DalbedexTextBox { Name = "cs2-suggest", ReadOnly = true, Width = 520, Margin = new Padding(0, 4, 10, 0) };
        DalbedexTextBox autoexec = new DalbedexTextBox { Name = "cs2-autoexec", Multiline = true, WordWrap = false, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Both, Height = 220, Margin = new Padding(0, 4, 0, 8) };
        PageText autoexecState = Note("cs2-autoexec-state", "");
        PageText gpu = Note("cs2-gpu", "Lendo a placa de vídeo…");

        // Picking an account rebuilds the advice text and the suggested launch line from that
        // account's current launch options.
        accounts.SelectedIndexChanged += delegate
        {
            SteamAccount a = SelectedTag<SteamAccount>(accounts);
            if (a == null) return;
            // Each advice entry becomes one line, with ✕ for an option to remove and + for one to
            // add, followed by the option and its explanation.
            advice.Text = string.Join("\r\n", Cs2.Advise(a.LaunchOptions, en).Select(x => (x.Remove ? "✕ " : "+ ") + x.Option + ": " + x.Text).ToArray());
            suggestion.Text = Cs2.Suggest(a.LaunchOptions);
        };

        // Reads everything the page shows in one go. It runs when the page is built and again from
        // the "Ler de novo" button.
        Action load = delegate
        {
            Run(() =>
            {
                Cs2Install i = Cs2.Find();
                List<SteamAccount> list = Cs2.ReadAccounts(i.Steam);
                string file = Cs2Autoexec.FileIn(i.Cfg);
                bool exists = file != null && File.Exists(file);
                bool cfgFolder = i.Cfg != null && Directory.Exists(i.Cfg);
                // Item1 is the install, Item2 the Steam accounts, Item3 the autoexec text (null
                // when there is no file), Item4 whether the cfg folder exists, and Item5 whether
                // the game is running.
                return Tuple.Create(i, list, exists ? Cs2Autoexec.Read(file) : null, cfgFolder, Cs2.Running());
            }, r =>
            {
                install = r.Item1;
                List<string> lines = new List<string>();
                // There are three cases: no Steam folder, Steam without the game in any library,
                // or a found game with its folder, cfg folder and Steam path.
                if (install.Steam == null) lines.Add(AppLanguage.Pick(en, "Steam não encontrada neste PC (o app procura a pasta que a Steam grava no registro).", "Steam not found on this PC (the app looks for the folder Steam saves in the registry)."));
                else if (install.Folder == null) lines.Add(AppLanguage.Format(en, "Steam em {0}, mas o CS2 não está em nenhuma biblioteca.", "Steam at {0}, but CS2 is in none of its libraries.", install.Steam));
                else
                {
                    lines.Add(AppLanguage.Format(en, "Jogo: {0}", "Game: {0}", install.Folder));
                    lines.Add(AppLanguage.Format(en, "Pasta cfg: {0}", "cfg folder: {0}", install.Cfg) + (r.Item4 ? "" : AppLanguage.Pick(en, " (ainda não existe: abra o jogo uma vez)", " (does not exist yet: open the game once)")));
                    lines.Add(AppLanguage.Format(en, "Steam: {0}", "Steam: {0}", install.Steam));
                }
                // A running game is reported because its config changes only take effect when it
                // next starts.
                if (r.Item5) lines.Add(AppLanguage.Pick(en, "O CS2 está aberto: o que mudar aqui vale na próxima vez que o jogo abrir.", "CS2 is open: what you change here applies the next time the game opens."));
                found.Text = string.Join("\r\n", lines.ToArray());

                // The account table is rebuilt from scratch. The star marks the account flagged as
                // most recent.
                accounts.Items.Clear();
                foreach (SteamAccount a in r.Item2)
                {
                    string options = !a.HasConfig ? AppLanguage.Pick(en, "(sem localconfig.vdf: entre nesta conta na Steam uma vez)", "(no localconfig.vdf: sign in to this account in Steam once)")
                        : string.IsNullOrWhiteSpace(a.LaunchOptions) ? AppLanguage.Pick(en, "(nenhuma)", "(none)") : a.LaunchOptions;
                    accounts.Items.Add(new ListViewItem(new[] { a.Name + (a.MostRecent ? " ★" : ""), options }) { Tag = a });
                }
                // Selecting the first row raises SelectedIndexChanged, which fills the advice.
                // With no accounts, both text boxes are cleared instead.
                if (accounts.Items.Count > 0) accounts.Items[0].Selected = true;
                else advice.Text = suggestion.Text = "";

                // An existing autoexec is shown with its path. Otherwise the editor gets the
                // template, and the state line says whether there is a folder to save into.
                if (r.Item3 != null)
                {
                    autoexec.Text = r.Item3;
                    autoexecState.Text = Cs2Autoexec.FileIn(install.Cfg);
                }
                else
                {
                    autoexec.Text = Cs2Autoexec.Template(en);
                    autoexecState.Text = install.Cfg == null ? AppLanguage.Pick(en, "CS2 não encontrado: não há onde gravar o autoexec.", "CS2 not found: there is nowhere to save the autoexec.")
                        : AppLanguage.Pick(en, "O autoexec.cfg ainda não existe: este é um modelo. Salvar cria o arquivo.", "autoexec.cfg does not exist yet: this is a template. Saving creates the file.");
                }

                // The GPU verdict is read only after install is known, because it matches the game
                // by process name and by install.Exe.
                Run(() => GpuUsage.Verdict(GpuUsage.Read(Cs2.ProcessName, install.Exe), Cs2.Page, CheckupLogic.Notebook(), en).Text, text => gpu.Text = text);
            });
        };

        page.Controls.Add(Heading("Instalação"));
        page.Controls.Add(found);
        page.Controls.Add(Row("cs2-actions",
            Button("cs2-read", "Ler de novo", false, load),
            Button("cs2-run", "Abrir o CS2", false, delegate { OpenLink(Cs2.RunUri); }),
            Button("cs2-validate", "Verificar arquivos", false, delegate { OpenLink(Cs2.ValidateUri); }),
            Button("cs2-library", "Ver na Steam", false, delegate { OpenLink(Cs2.LibraryUri); })));

        page.Controls.Add(Heading("Opções de inicialização por conta"));
        page.Controls.Add(Note("cs2-options-note", "A Steam guarda as opções de cada conta. Escolha a conta: o app diz o que cada opção faz e monta a linha sugerida, que você cola em Steam → CS2 → Propriedades → Opções de inicialização."));
        page.Controls.Add(accounts);
        page.Controls.Add(advice);
        page.Controls.Add(Row("cs2-suggest-row", suggestion, Button("cs2-copy", "Copiar sugestão", false, delegate
        {
            // An empty suggestion is not copied. Clipboard.SetText can throw, for example when
            // another program holds the clipboard, and that message goes to the toast.
            if (suggestion.Text.Length == 0) return;
            try { Clipboard.SetText(suggestion.Text); Toast("Opções copiadas: cole na Steam.", true); }
            catch (Exception ex) { Toast(ex.Message, false); }
        })));

        page.Controls.Add(Heading("autoexec.cfg"));
        page.Controls.Add(autoexecState);
        page.Controls.Add(autoexec);
        page.Controls.Add(Row("cs2-autoexec-actions",
            Button("cs2-autoexec-save", "Salvar autoexec", true, delegate
            {
                // The editor text and the cfg path are captured at click time, so the work does
                // not touch the controls.
                string text = autoexec.Text, cfg = install.Cfg;
                Run(() => Cs2Autoexec.Save(cfg, text, en), message =>
                {
                    autoexecState.Text = message;
                    Toast(message, true);
                }, ex => { autoexecState.Text = ex.Message; Toast(ex.Message, false); });
            }),
            Button("cs2-autoexec-undo", "Desfazer", false, delegate
            {
                // Undo restores the previous copy and then reads the file again. The editor is
                // refreshed only when there is a file path to read.
                string file = Cs2Autoexec.FileIn(install.Cfg);
                Run(() => Tuple.Create(Cs2Autoexec.Restore(en), Cs2Autoexec.Read(file)), r =>
                {
                    autoexecState.Text = r.Item1;
                    if (file != null) autoexec.Text = r.Item2;
                    Toast(r.Item1, true);
                });
            }),
            Button("cs2-autoexec-template", "Modelo", false, delegate { autoexec.Text = Cs2Autoexec.Template(en); })));

        page.Controls.Add(Heading("Placa de vídeo"));
        page.Controls.Add(gpu);

        page.Controls.Add(Heading("Atalhos"));
        page.Controls.Add(Row("cs2-shortcuts",
            Button("cs2-open-crosshair", "Mira e sensibilidade", false, delegate { OpenPage(ProConfigs.Page); }),
            Button("cs2-open-configs", "Gráficos", false, delegate { OpenPage("Configuração dos jogos"); }),
            Button("cs2-open-bench", "Benchmark", false, delegate { OpenPage("FPS e stutter"); }),
            Button("cs2-open-ping", "Ping", false, delegate { OpenPage("Ping dos jogos"); })));
        // The first read starts as soon as the page is built.
        load();
    }

    // ---- Mira e sensibilidade do CS2 ---------------------------------------------------

    void BuildCrosshairPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        DalbedexTextBox code = new DalbedexTextBox { Name = "crosshair-code", Width = 520, Margin = new Padding(0, 4, 10, 0) };
        DalbedexTextBox decoded = Report("crosshair-result", 300);
        // Decode returns null and sets the problem when the code cannot be read. That problem is
        // turned into text, and a decoded crosshair is described instead.
        Action read = delegate
        {
            string problem;
            Cs2Crosshair c = CrosshairCode.Decode(code.Text, out problem);
            decoded.Text = c == null ? CrosshairCode.ProblemText(problem, en) : CrosshairCode.Describe(c, en);
        };
        page.Controls.Add(Heading("Código de mira"));
        page.Controls.Add(Row("crosshair-row", code, Button("crosshair-read", "Ler código", true, read),
            Button("crosshair-autoexec", "Gravar no autoexec", false, delegate
            {
                // The code is captured now, so the work does not read the text box.
                string text = code.Text;
                Run(() =>
                {
                    string problem;
                    Cs2Crosshair c = CrosshairCode.Decode(text, out problem);
                    // Failures are thrown so that the error callback puts the message both in the
                    // result box and in a toast.
                    if (c == null) throw new InvalidOperationException(CrosshairCode.ProblemText(problem, en));
                    List<string> commands = CrosshairCode.Commands(c);
                    // A code that decodes but yields no commands is refused rather than writing an
                    // empty section.
                    if (commands.Count == 0) throw new InvalidOperationException(AppLanguage.Pick(en, "Este código antigo não tem comandos que o CS2 entenda.", "This old code has no commands CS2 understands."));
                    // The install is looked up again here, independent of the Counter-Strike
                    // page's last reading.
                    Cs2Install install = Cs2.Find();
                    string file = Cs2Autoexec.FileIn(install.Cfg);
                    // The crosshair commands are merged into the current autoexec text under the
                    // "mira" section, together with the extracted code, and the result is saved
                    // through the same path as the autoexec editor.
                    return Cs2Autoexec.Save(install.Cfg, ProConfigs.MergeAutoexec(Cs2Autoexec.Read(file), "mira", CrosshairCode.Extract(text), commands), en);
                }, message => Toast(message, true), ex => { decoded.Text = ex.Message; Toast(ex.Message, false); });
            })));
        page.Controls.Add(decoded);

        // DPI ranges from 0 to 64000. Sensitivity uses three decimals and 0.05 steps.
        DalbedexNumericInput dpi = new DalbedexNumericInput { Name = "sens-dpi", Minimum = 0, Maximum = 64000, Value = 800, Width = 100, Margin = new Padding(0, 0, 10, 0) };
        DalbedexNumericInput sens = new DalbedexNumericInput { Name = "sens-value", Minimum = 0, Maximum = 100, DecimalPlaces = 3, Increment = 0.05m, Value = 1.5m, Width = 100, Margin = new Padding(0, 0, 10, 0) };
        DalbedexNumericInput toDpi = new DalbedexNumericInput { Name = "sens-new-dpi", Minimum = 0, Maximum = 64000, Value = 1600, Width = 100, Margin = new Padding(0, 0, 10, 0) };
        DalbedexTextBox result = Report("sens-result", 80);
        Action convert = delegate
        {
            int from = (int)dpi.Value, to = (int)toDpi.Value;
            double s = (double)sens.Value;
            // With a new DPI of 0, or one equal to the current DPI, the sensitivity is kept as is.
            // For example, 800 to 800 at 1.5 stays 1.5, and only a real DPI change calls ForDpi.
            double target = to > 0 && to != from ? Sensitivity.ForDpi(s, from, to) : s;
            result.Text = Sensitivity.Describe(from, s, to, en) + "\r\n"
                + AppLanguage.Format(en, "Comando para o console: {0}", "Console command: {0}", Sensitivity.Command(target));
        };
        page.Controls.Add(Heading("Sensibilidade"));
        page.Controls.Add(Row("sens-row", Caption("DPI"), dpi, Caption("Sensibilidade"), sens, Caption("Novo DPI"), toDpi,
            Button("sens-convert", "Calcular", true, convert)));
        page.Controls.Add(result);
        // Running the conversion once fills the result with the default values.
        convert();

        CatalogList pros = Table("pro-list", 220, "Jogador", "DPI", "Sensibilidade", "eDPI");
        pros.EmptyText = "A lista de configurações de profissionais não veio nesta versão";
        DalbedexTextBox details = Report("pro-details", 160);
        // Selecting a player shows their full details, and a cleared selection leaves the last
        // text in place.
        pros.SelectedIndexChanged += delegate
        {
            ProPlayer p = SelectedTag<ProPlayer>(pros);
            if (p != null) details.Text = ProConfigs.Details(p, en);
        };
        page.Controls.Add(Heading("Configurações de profissionais"));
        page.Controls.Add(pros);
        page.Controls.Add(details);
        // Each row shows the DPI as an integer and the sensitivity with up to four decimals, so
        // 1.25 shows "1.25" and 0.4 shows "0.4". The eDPI comes from Sensitivity.Edpi.
        Run(() => ProConfigs.Load(), list =>
        {
            foreach (ProPlayer p in list)
                pros.Items.Add(new ListViewItem(new[] { ProConfigs.Label(p), p.Dpi.ToString(CultureInfo.InvariantCulture),
                    p.Sens.ToString("0.####", CultureInfo.InvariantCulture), Sensitivity.Decimal(Sensitivity.Edpi(p.Dpi, p.Sens), "0.##", en) }) { Tag = p });
        });
    }

    // ---- Configuração dos jogos --------------------------------------------------------

    void BuildGameConfigPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        DalbedexDropdown game = new DalbedexDropdown { Name = "gameconfig-game", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Margin = new Padding(0, 2, 10, 0) };
        foreach (GameConfigTarget t in GameConfigs.Targets) game.Items.Add(t.Name);
        // Targets must hold at least one entry, because index 0 is selected and its note is shown.
        game.SelectedIndex = 0;
        PageText note = Note("gameconfig-note", GameConfigs.Targets[0].Note);
        DalbedexTextBox report = Report("gameconfig-report", 200);
        CatalogList backups = Table("gameconfig-backups", 150, "Jogo", "Arquivo", "Cópia de");
        backups.EmptyText = "Nenhuma cópia guardada";
        // Math.Max turns an index of -1 (no selection) into the first target.
        Func<GameConfigTarget> target = () => GameConfigs.Targets[Math.Max(0, game.SelectedIndex)];
        // Lists the stored backups. A game id that Find cannot resolve is shown as the raw id.
        Action showBackups = delegate
        {
            Run(() => GameConfigs.Backups(), list =>
            {
                backups.Items.Clear();
                foreach (GameConfigBackup b in list)
                {
                    string date = LocalTime(b.When, "");
                    GameConfigTarget t = GameConfigs.Find(b.Game);
                    backups.Items.Add(new ListViewItem(new[] { t == null ? b.Game : t.Name, b.Original, date }));
                }
            });
        };
        // With dryRun true, ApplyPreset only reports what would change. The backup list is
        // reloaded only after a real apply.
        Action<bool> apply = dryRun =>
        {
            GameConfigTarget t = target();
            Run(() => GameConfigs.ApplyPreset(t, dryRun, en), lines =>
            {
                report.Text = string.Join("\r\n", lines.ToArray());
                if (!dryRun) showBackups();
            });
        };
        // Switching games shows that game's note and clears the old report, so a preview is never
        // read against the wrong game.
        game.SelectedIndexChanged += delegate { note.Text = AppLanguage.T(target().Note); report.Text = ""; };

        page.Controls.Add(Row("gameconfig-row", game,
            Button("gameconfig-preview", "Ver o que muda", false, delegate { apply(true); }),
            Button("gameconfig-apply", "Aplicar", true, delegate { apply(false); }),
            Button("gameconfig-undo", "Desfazer", false, delegate
            {
                GameConfigTarget t = target();
                // Restore returns a message for both the report and the toast, and the backup list
                // is reloaded afterwards.
                Run(() => GameConfigs.Restore(t, en), message => { report.Text = message; Toast(message, true); showBackups(); });
            })));
        page.Controls.Add(note);
        page.Controls.Add(report);
        page.Controls.Add(Heading("Cópias guardadas"));
        page.Controls.Add(backups);
        showBackups();
    }

    // ---- Perfis de jogos ---------------------------------------------------------------

    void BuildGameProfilesPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // Checked rows choose which games the priority buttons change. The selected row chooses
        // which game the GPU check looks at.
        CheckableList list = Checks("profiles-list", 320, "Jogo", "Prioridade alta", "Executáveis");
        DalbedexTextBox gpu = Report("profiles-gpu", 90);
        // Builds one row per game. Each Tag holds the game, its setting switch and that switch's
        // reading.
        Action load = delegate
        {
            Run(() =>
            {
                // Each game's switch from the settings catalogue, with its reading now.
                var rows = new List<Tuple<GamePriority.Game, FeatureDefinition, FeatureReading>>();
                foreach (GamePriority.Game g in GamePriority.Games)
                {
                    FeatureDefinition f = null;
                    // A game whose switch cannot be resolved keeps a null definition, shows a
                    // dash, and is skipped by the buttons.
                    try { f = FeatureCatalog.Resolve("set-game-priority-" + g.Id); } catch { }
                    rows.Add(Tuple.Create(g, f, f == null ? null : f.Detect()));
                }
                return rows;
            }, rows =>
            {
                list.Items.Clear();
                foreach (var r in rows)
                    list.Items.Add(new ListViewItem(new[] { en ? GamePriority.EnglishName(r.Item1.Name) : r.Item1.Name, r.Item3 == null ? "—" : AppLanguage.T(r.Item3.Label), string.Join(", ", r.Item1.Exes) }) { Tag = r });
            });
        };
        Action<bool> set = on =>
        {
            // Only checked rows that have a switch count, so checked games without one are dropped
            // without a message.
            List<FeatureDefinition> picked = list.CheckedItems.Cast<ListViewItem>().Select(i => ((Tuple<GamePriority.Game, FeatureDefinition, FeatureReading>)i.Tag).Item2).Where(f => f != null).ToList();
            if (picked.Count == 0) { Toast("Marque pelo menos um jogo.", false); return; }
            Run(() =>
            {
                // On Windows without the administrator, when a switch needs it, the elevated copy sets them.
                Record copy = WorkRequest.InCopy(FeatureCatalog.NeedsAdmin(string.Join(",", picked.Select(f => f.FeatureId))), "Ajustes", "Perfis de jogos",
                    string.Join(",", picked.Select(f => f.FeatureId + "=" + (on ? "1" : "0"))), null);
                // A returned record means the other copy did the work, and its result is checked.
                // Null means this process switches each picked setting itself. The request lists
                // each switch as id=1 or id=0, separated by commas.
                if (copy != null) App.ThrowIfNotApplied(copy);
                else foreach (FeatureDefinition f in picked) { if (on) f.Enable(); else f.Disable(); }
                // The count feeds the toast. Both the success and error callbacks reload the list
                // so the new readings show.
                return picked.Count;
            },
                n => { Toast(AppLanguage.Format(en, "{0} jogo(s) atualizado(s). Vale na próxima vez que o jogo abrir.", "{0} game(s) updated. Applies the next time the game opens.", n), true); load(); },
                ex => { Toast(ex.Message, false); load(); });
        };

        page.Controls.Add(Heading(GamePriority.Group));
        page.Controls.Add(Note("profiles-note", "Marque os jogos e clique em Prioridade alta: o Windows abre o jogo já com prioridade de CPU Alta. Normal apaga a preferência."));
        page.Controls.Add(list);
        page.Controls.Add(Row("profiles-actions",
            Button("profiles-high", "Prioridade alta", true, delegate { set(true); }),
            Button("profiles-normal", "Normal", false, delegate { set(false); }),
            Button("profiles-gpu-check", "Conferir a placa de vídeo", false, delegate
            {
                var r = SelectedTag<Tuple<GamePriority.Game, FeatureDefinition, FeatureReading>>(list);
                if (r == null) { Toast("Selecione um jogo na lista.", false); return; }
                GamePriority.Game g = r.Item1;
                // Each Process returned by the name lookup is disposed. The fallback reads
                // Exes[0], so each game needs at least one executable.
                Run(() =>
                {
                    // The exe that is running, when one is; the first one otherwise.
                    string process = g.Exes.Select(ProcessTimes.Short).FirstOrDefault(n => { Process[] p = Process.GetProcessesByName(n); foreach (Process x in p) x.Dispose(); return p.Length > 0; })
                        ?? ProcessTimes.Short(g.Exes[0]);
                    // Unlike the Counter-Strike page, no executable path is passed here, so only
                    // the process name identifies the game.
                    return GpuUsage.Verdict(GpuUsage.Read(process, null), g.Name, CheckupLogic.Notebook(), en).Text;
                }, text => gpu.Text = text);
            })));
        page.Controls.Add(Heading("Placa de vídeo do jogo"));
        page.Controls.Add(gpu);
        load();
    }

    // ---- Modo jogo automático ----------------------------------------------------------

    /// <summary>The game the automatic game mode is preparing the PC for, and what it changed.</summary>
    sealed class GameSession
    {
        /// <summary>
        /// Process is the short process name that was detected, and Game is the display name that
        /// GameBench derives from it.
        /// </summary>
        internal string Process, Game;
        /// <summary>
        /// EndGameSession uses this id to reset the priority, and the recorder uses it to record
        /// frames.
        /// </summary>
        internal int Pid;
        /// <summary>
        /// The local start time. The recorder uses it to compute the match length.
        /// </summary>
        internal DateTime Start;
        /// <summary>
        /// These are true only when this session actually changed the priority or the timer, so
        /// ending the session reverts nothing it did not set.
        /// </summary>
        internal bool Priority, Timer;
        /// <summary>
        /// The number of processes GameCores moved. Any value above zero makes the session restore
        /// the cores when it ends.
        /// </summary>
        internal int Moved;
        /// <summary>
        /// Cancelling this ends the match recording that RecordMatch started.
        /// </summary>
        internal CancellationTokenSource Recording;
        /// <summary>
        /// Written by the recorder thread and read by GameModeStatus on the UI side, hence
        /// volatile.
        /// </summary>
        internal volatile bool Measuring;
        /// <summary>
        /// FrameStream.Record fills this list while recording, and OpenGame passes it to
        /// FrameStream.Live for the current FPS.
        /// </summary>
        internal List<long> Presents;
    }
    /// <summary>
    /// The current session, or null. It is read and replaced only under gameGate, and always as a
    /// whole object.
    /// </summary>
    GameSession gameSession;
    readonly object gameGate = new object();
    System.Windows.Forms.Timer gameWatch;
    /// <summary>
    /// 1 while a GameModeStep queued by the timer is running, 0 otherwise.
    /// </summary>
    int gameWatchBusy;

    partial void StartGames()
    {
        // Under UI tests no timer starts, so no game session can ever begin.
        if (App.IsUiTest()) return;
        // The game mode looks for a game every five seconds.
        gameWatch = new System.Windows.Forms.Timer { Interval = 5000 };
        gameWatch.Tick += delegate
        {
            // An exception leaving the tick ends the process under Mono; the look runs off the UI
            // thread and only one at a time.
            try
            {
                // Exchange returns the previous value. A 1 means the last step is still running,
                // so this tick is skipped instead of stacking steps.
                if (Interlocked.Exchange(ref gameWatchBusy, 1) == 1) return;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { GameModeStep(); }
                    catch (Exception ex) { Log(ex); }
                    finally { Interlocked.Exchange(ref gameWatchBusy, 0); }
                });
            }
            catch (Exception ex) { Log(ex); }
        };
        // The timer runs for as long as the form is open, whether or not the mode is on.
        // GameModeStep itself checks the preference.
        gameWatch.Start();
        // Closing the form ends any session, so the priority, core and timer changes revert on
        // exit.
        FormClosed += delegate { try { gameWatch.Stop(); EndGameSession(); } catch (Exception ex) { Log(ex); } };
    }

    /// <summary>
    /// Process names that count as a game: the per-game priority list (the list of the Jogos page)
    /// and the installed games, minus the background apps GameCores moves aside (Wallpaper Engine,
    /// OBS…).
    /// </summary>
    static HashSet<string> KnownGameProcesses()
    {
        // Names are compared case-insensitively and stored in short form. The set is rebuilt on
        // every call, so newly cached games count from the next look.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GamePriority.Game g in GamePriority.Games) foreach (string exe in g.Exes) names.Add(ProcessTimes.Short(exe));
        // If reading the installed-games cache fails, only the priority list is used.
        try { foreach (InstalledGame g in InstalledGames.Cached()) foreach (string exe in g.Exes ?? new string[0]) names.Add(ProcessTimes.Short(exe)); }
        catch { }
        // Background apps are removed last, so they never count as a game even when a list
        // includes them.
        names.ExceptWith(GameCores.BackgroundApps);
        return names;
    }

    /// <summary>The first running game: its process name and id, or null.</summary>
    static Tuple<string, int> RunningGame()
    {
        // Any known game counts. When several are running, the first one in enumeration order
        // wins.
        HashSet<string> known = KnownGameProcesses();
        Tuple<string, int> found = null;
        // The loop keeps going after a match so that every Process object is disposed. ProcessName
        // can throw for a process that has just exited, and that process is skipped.
        foreach (Process p in Process.GetProcesses())
            using (p)
                try { if (found == null && known.Contains(p.ProcessName)) found = Tuple.Create(p.ProcessName, p.Id); }
                catch { }
        return found;
    }

    static bool GameAlive(int pid)
    {
        // Any failure, including a process that no longer exists, counts as not alive, which ends
        // the session.
        try { using (Process p = Process.GetProcessById(pid)) return !p.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// One look of the automatic game mode: a session whose game closed (or with the mode turned
    /// off) ends and what it changed goes back; with the mode on, the first running game starts one.
    /// </summary>
    internal void GameModeStep()
    {
        GameSession s;
        // The session is read under the lock, and the slower process work happens outside it.
        lock (gameGate) s = gameSession;
        if (s != null)
        {
            // The session stays while the mode is on and its game is still running, and no new
            // game is looked for.
            if (Prefs.AutoGameMode && GameAlive(s.Pid)) return;
            // A closed game or a mode that was turned off ends the session. With the mode still
            // on, the same look can then start a new one.
            EndGameSession();
        }
        if (!Prefs.AutoGameMode) return;
        Tuple<string, int> game = RunningGame();
        if (game == null) return;
        // Start uses the local time so the recorder can work out the match length from it.
        s = new GameSession { Process = game.Item1, Pid = game.Item2, Game = GameBench.GameName(game.Item1), Start = DateTime.Now };
        // "Acima do normal" only over Normal: a game the Perfis de jogos page set to High keeps it.
        try
        {
            using (Process p = Process.GetProcessById(s.Pid))
                if (p.PriorityClass == ProcessPriorityClass.Normal) { p.PriorityClass = ProcessPriorityClass.AboveNormal; s.Priority = true; }
        }
        catch { }
        // GameCores.Apply returns how many processes it moved.
        if (Prefs.GameCores) s.Moved = GameCores.Apply(GameCores.Current(), new[] { s.Process });
        // The timer counts as changed only when Begin returns a positive value.
        if (Prefs.GameBoostTimer) s.Timer = TimerBoost.Begin() > 0;
        // RecordMatch sets Recording and Presents before the session is published.
        if (Prefs.MatchReport) RecordMatch(s);
        // The session is published only after all changes are made, so status readers never see
        // one half-built.
        lock (gameGate) gameSession = s;
    }

    /// <summary>Ends the session: the recorder stops and the cores, the timer and the priority go back.</summary>
    void EndGameSession()
    {
        GameSession s;
        // Taking and clearing the session in one locked step means a second call finds null and
        // reverts nothing twice.
        lock (gameGate) { s = gameSession; gameSession = null; }
        if (s == null) return;
        // Cancelling makes the recorder thread stop, and that thread then saves the match on its
        // own.
        if (s.Recording != null) s.Recording.Cancel();
        // Cores and the timer are restored only when this session changed them.
        if (s.Moved > 0) GameCores.Restore();
        if (s.Timer) TimerBoost.End();
        // The priority goes back to Normal only if the game is still running and still
        // AboveNormal, so a class set meanwhile by something else stays.
        if (s.Priority)
            try { using (Process p = Process.GetProcessById(s.Pid)) if (!p.HasExited && p.PriorityClass == ProcessPriorityClass.AboveNormal) p.PriorityClass = ProcessPriorityClass.Normal; }
            catch { }
    }

    /// <summary>
    /// Records the game's frames until the session ends; a match long enough goes to the Histórico
    /// de FPS (MatchLog) and its line shows as a notice.
    /// </summary>
    void RecordMatch(GameSession s)
    {
        s.Recording = new CancellationTokenSource();
        s.Measuring = true;
        // The same list is passed to FrameStream.Record and read by OpenGame for live FPS while
        // the match goes on.
        s.Presents = new List<long>();
        CancellationToken token = s.Recording.Token;
        Thread recorder = new Thread(delegate ()
        {
            try
            {
                string error;
                // There is no time limit, so recording lasts until the token is cancelled or
                // Record returns on its own.
                List<double> frames = FrameStream.Record(s.Pid, FrameStream.MatchSession, Timeout.InfiniteTimeSpan, token, out error, s.Presents);
                // Clearing this removes "measuring the match" from the status text.
                s.Measuring = false;
                MatchRecorder m = new MatchRecorder();
                foreach (double ms in frames) m.Add(ms);
                // The length is whole seconds, truncated. For example, 1540.9 s becomes 1540.
                MatchSummary match = m.Finish(s.Game, s.Start, (int)(DateTime.Now - s.Start).TotalSeconds);
                // The summary is built first, but a recording error only logs and adds nothing to
                // the history.
                if (error != null) { ExecutionHub.Log("ui", "Modo jogo: partida não medida: " + error); return; }
                // Matches that MatchLog.Worth rejects are dropped without a notice.
                if (!MatchLog.Worth(match)) return;
                MatchLog.Add(match);
                // The notice compares this match with the entry that Previous picks from the
                // reloaded log.
                string text = MatchLog.Text(match, MatchLog.Previous(MatchLog.Load(), match), AppLanguage.Foreign);
                // The measured-match count feeds the "partidas" achievements of Nota do PC.
                BeginInvoke((Action)delegate { Prefs.MatchesTotal++; SavePreferences(); Toast(text, true); });
            }
            catch (Exception ex) { Log(ex); }
        }) { IsBackground = true, Name = "BelmeLix partida" };
        // It is a background thread, so an unfinished recording does not keep the process alive
        // when it exits.
        recorder.Start();
    }

    /// <summary>The game the automatic game mode has open (null with none) and the FPS its match recording measures now.</summary>
    string OpenGame(out PresentStats fps)
    {
        GameSession s;
        lock (gameGate) s = gameSession;
        // fps is null with no session, or when the session is not recording because MatchReport is
        // off.
        fps = s == null || s.Presents == null ? null : FrameStream.Live(s.Presents);
        return s == null ? null : s.Game;
    }

    /// <summary>What the automatic game mode is doing now, for its page.</summary>
    internal string GameModeStatus()
    {
        bool en = AppLanguage.Foreign;
        GameSession s;
        // Builds the status from a snapshot of the session. It runs both on GameModeChanged and on
        // LiveTick.
        lock (gameGate) s = gameSession;
        if (s == null)
            return Prefs.AutoGameMode ? AppLanguage.Pick(en, "Ligado: esperando um jogo abrir.", "On: waiting for a game to open.") : AppLanguage.Pick(en, "Desligado.", "Off.");
        List<string> done = new List<string>();
        // Only changes this session actually made are listed, in a fixed order: priority, cores,
        // timer, then measuring.
        if (s.Priority) done.Add(AppLanguage.Pick(en, "prioridade Acima do normal", "Above normal priority"));
        if (s.Moved > 0) done.Add(AppLanguage.Format(en, "{0} processo(s) em outros núcleos", "{0} process(es) moved to other cores", s.Moved));
        if (s.Timer) done.Add(AppLanguage.Format(en, "timer em {0}", "timer at {0}", TimerBoost.Text(TimerBoost.Current())));
        if (s.Measuring) done.Add(AppLanguage.Pick(en, "medindo a partida", "measuring the match"));
        return AppLanguage.Format(en, "Jogando {0}: {1}. Tudo volta quando o jogo fechar.", "Playing {0}: {1}. Everything reverts when the game closes.",
            s.Game, done.Count == 0 ? AppLanguage.Pick(en, "nada a mudar neste PC", "nothing to change on this PC") : string.Join(", ", done.ToArray()));
    }

    void BuildGameModePage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // The status text set here is only the first one, and the two handlers below keep it
        // current.
        PageText status = Note("gamemode-state", GameModeStatus());
        ActionButton enable = Button("gamemode-enable", Prefs.AutoGameMode ? "Desligar o Modo jogo" : "Ligar o Modo jogo", true, ToggleGameMode);
        // This handler stays subscribed for as long as the form lives, and it updates the button
        // label and the status.
        GameModeChanged += delegate
        {
            enable.Text = AppLanguage.T(Prefs.AutoGameMode ? "Desligar o Modo jogo" : "Ligar o Modo jogo");
            status.Text = GameModeStatus();
        };
        // The status is refreshed on each live tick only while visible and not disposed.
        LiveTick += delegate { if (!status.IsDisposed && status.Visible) status.Text = GameModeStatus(); };

        PageText cores = Note("gamemode-cores-note", "Lendo os núcleos do processador…");
        PageText timer = Note("gamemode-timer-note", "");
        CatalogList games = Table("gamemode-games", 200, "Jogo", "Loja", "Pasta");
        games.EmptyText = "Nenhum jogo encontrado";
        // The games table is rebuilt from whichever list is passed in, whether that is the cached
        // list or a new scan.
        Action<List<InstalledGame>> showGames = list =>
        {
            games.Items.Clear();
            foreach (InstalledGame g in list) games.Items.Add(new ListViewItem(new[] { g.Name, g.Launcher, g.Folder }));
        };

        page.Controls.Add(Note("gamemode-about", "Quando ligado, o app fica de olho e, assim que um jogo conhecido abre (a mesma lista da página Jogos), dá prioridade de CPU \"Acima do normal\" a ele. Marque as opções abaixo para o app também preparar o PC enquanto você joga. Ao fechar o jogo, tudo volta sozinho."));
        page.Controls.Add(Row("gamemode-row", enable, Button("gamemode-screen", "Tela de jogo", false, ShowGameScreen)));
        page.Controls.Add(status);

        page.Controls.Add(Heading("Enquanto joga"));
        page.Controls.Add(GamesOption("gamemode-cores", "Núcleos só pro jogo: o jogo fica nos melhores núcleos e Discord/navegador nos outros", Prefs.GameCores, v => Prefs.GameCores = v));
        page.Controls.Add(cores);
        page.Controls.Add(GamesOption("gamemode-timer", "Timer de alta precisão (0,5 ms) enquanto joga: frametime mais estável em muitos jogos (volta ao fechar o jogo)", Prefs.GameBoostTimer, v => Prefs.GameBoostTimer = v));
        page.Controls.Add(timer);
        page.Controls.Add(GamesOption("gamemode-report", "Medir o FPS de cada partida e guardar no Histórico de FPS", Prefs.MatchReport, v => Prefs.MatchReport = v));

        page.Controls.Add(Heading("Jogos instalados"));
        // Scan does a fresh search, while the first fill below uses the cached list.
        page.Controls.Add(Row("gamemode-scan-row", Button("gamemode-scan", "Procurar jogos", false, delegate { Run(() => InstalledGames.Scan(), showGames); })));
        page.Controls.Add(games);

        Run(() =>
        {
            CorePlan plan = GameCores.Current();
            int build = TimerBoost.Build();
            // Item1 is the core text, Item2 the Windows build, Item3 the timer limitation (null
            // for none), Item4 the current timer, and Item5 the cached games.
            return Tuple.Create(GameCores.Text(plan, en), build, TimerBoost.Limitation(build, TimerBoost.GlobalRequests()), TimerBoost.Current(), InstalledGames.Cached().ToList());
        }, r =>
        {
            cores.Text = r.Item1;
            // A limitation message wins. Without one, a positive build adds the note about the
            // timer applying to the game, and otherwise nothing is added.
            string limit = r.Item3 ?? (r.Item2 > 0 ? "Neste Windows o timer vale para o jogo. Confira o antes/depois em FPS e stutter." : null);
            timer.Text = AppLanguage.Format(en, "Timer do Windows agora: {0}.", "Windows timer now: {0}.", TimerBoost.Text(r.Item4)) + (limit == null ? "" : " " + AppLanguage.T(limit));
            showGames(r.Item5);
        });
    }

    /// <summary>One yes/no preference of the game mode: its text and two chips; a change is saved at once.</summary>
    Control GamesOption(string name, string text, bool value, Action<bool> set)
    {
        // Chip 0 means no and chip 1 means yes. A change updates the preference and saves at once,
        // but GameModeStep reads these options only when it starts a session, so a change applies
        // to the next game.
        ChoiceChips chips = new ChoiceChips("Não", "Sim") { Name = name, Selected = value ? 1 : 0 };
        chips.SelectedChanged += delegate { set(chips.Selected == 1); SavePreferences(); };
        Label caption = Caption(text);
        caption.ForeColor = Theme.Text;
        return Row(name + "-row", chips, caption);
    }

    // ---- FPS e stutter -----------------------------------------------------------------

    void BuildFpsBenchPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        DalbedexDropdown duration = new DalbedexDropdown { Name = "fps-duration", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 2, 10, 0) };
        // Each duration from GameBench.Durations is listed in seconds. The dropdown index maps
        // straight back into that array.
        foreach (int s in GameBench.Durations) duration.Items.Add(s + " s");
        duration.SelectedIndex = 0;
        PageText state = Note("fps-state", "Abra o jogo, clique em Medir e volte para a partida.");
        CatalogList runs = Table("fps-runs", 220, "Medição");
        runs.EmptyText = "Nenhuma medição ainda";
        DalbedexTextBox detail = Report("fps-detail", 150);
        // Reloads the saved runs. Each row's Tag holds its BenchRun for the detail view.
        Action showRuns = delegate
        {
            Run(() => GameBench.Runs(), list =>
            {
                runs.Items.Clear();
                foreach (BenchRun r in list) runs.Items.Add(new ListViewItem(new[] { GameBench.Label(r, en) }) { Tag = r });
            });
        };
        runs.SelectedIndexChanged += delegate
        {
            BenchRun run = SelectedTag<BenchRun>(runs);
            if (run == null) return;
            // The run before it of the same game is the "antes" of this "depois".
            BenchRun before = runs.Items.Cast<ListViewItem>().Select(i => (BenchRun)i.Tag)
                .FirstOrDefault(r => r.Game == run.Game && string.CompareOrdinal(r.When, run.When) < 0);
            // Both runs are read from disk in the work step. Only the first stream of each capture
            // is summarised.
            Run(() => Tuple.Create(FrameSummary.Of(GameBench.Load(run).Streams[0].Frames), before == null ? null : FrameSummary.Of(GameBench.Load(before).Streams[0].Frames)),
                r => detail.Text = FpsSummaryText(run, r.Item1, en) + (r.Item2 == null ? "" : "\r\n\r\n" + AppLanguage.Pick(en, "ANTES: ", "BEFORE: ") + FpsSummaryText(before, r.Item2, en)),
                ex => detail.Text = ex.Message);
        };

        // The variable is declared first so the click handler can disable the button it belongs
        // to.
        ActionButton record = null;
        record = Button("fps-record", "Medir o jogo aberto", true, delegate
        {
            // One measurement at a time: the button comes back when this one ends.
            record.Enabled = false;
            // A missing selection falls back to the first duration.
            int seconds = GameBench.Durations[Math.Max(0, duration.SelectedIndex)];
            state.Text = AppLanguage.Format(en, "Volte para o jogo: a medição começa em {0} s e dura {1} s.", "Go back to the game: measuring starts in {0} s and lasts {1} s.", GameBench.Countdown, seconds);
            Run(() =>
            {
                // Uses the same game detection as the game mode, so only known game processes can
                // be measured.
                Tuple<string, int> game = RunningGame();
                if (game == null) throw new InvalidOperationException(AppLanguage.Pick(en, "Nenhum jogo aberto: abra o jogo e clique em Medir de novo.", "No game open: open the game and click Measure again."));
                // Waits through the countdown so the user can switch back to the game before
                // frames are counted.
                Thread.Sleep(GameBench.Countdown * 1000);
                string error;
                // Unlike match recording, this records for a fixed time with no cancellation and
                // no live list.
                List<double> frames = FrameStream.Record(game.Item2, FrameStream.PageSession, TimeSpan.FromSeconds(seconds), CancellationToken.None, out error);
                if (error != null) throw new InvalidOperationException(AppLanguage.Pick(en, "Não deu para medir: ", "Could not measure: ") + error);
                DateTime now = DateTime.Now;
                FrameCapture capture = GameBench.Capture(GameBench.GameName(game.Item1), game.Item2, frames, now);
                FrameSummary summary = FrameSummary.Of(capture.Streams[0].Frames);
                // Captures with fewer than MinFrames frames are refused and not saved.
                if (summary.Count < GameBench.MinFrames)
                    throw new InvalidOperationException(AppLanguage.Format(en, "Só {0} quadro(s) medido(s): deixe o jogo em primeiro plano (em DirectX, não Vulkan) e meça de novo.", "Only {0} frame(s) measured: keep the game in the foreground (on DirectX, not Vulkan) and measure again.", summary.Count));
                // Save returns the stored run. Its label becomes the state line and the run list
                // reloads.
                return GameBench.Save(capture, summary, now);
            }, run => { record.Enabled = true; state.Text = GameBench.Label(run, en); showRuns(); }, ex => { record.Enabled = true; state.Text = ex.Message; Toast(ex.Message, false); });
        });
        page.Controls.Add(Row("fps-row", duration, record));
        page.Controls.Add(state);
        page.Controls.Add(Heading("Medições"));
        page.Controls.Add(runs);
        page.Controls.Add(detail);
        showRuns();
    }

    /// <summary>
    /// Example formatting: an average of 143.27 shows "143.3", and a 99th percentile of 9.876 ms
    /// shows "9.88". The invariant culture keeps a dot as the decimal mark in both languages.
    /// </summary>
    static string FpsSummaryText(BenchRun run, FrameSummary s, bool en)
    {
        return GameBench.Label(run, en) + "\r\n" + AppLanguage.Format(en,
            "FPS médio {0} · 1% low {1} · 0,1% low {2} · 99% dos quadros em até {3} ms · {4} travada(s) em {5} quadros",
            "Average FPS {0} · 1% low {1} · 0.1% low {2} · 99% of frames within {3} ms · {4} stutter(s) in {5} frames",
            s.AverageFps.ToString("0.0", CultureInfo.InvariantCulture), s.Low1.ToString("0.0", CultureInfo.InvariantCulture),
            s.Low01.ToString("0.0", CultureInfo.InvariantCulture), s.P99.ToString("0.00", CultureInfo.InvariantCulture), s.Stutters, s.Count);
    }

    // ---- Histórico de FPS --------------------------------------------------------------

    void BuildFpsHistoryPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // Holds the last loaded match log. It is replaced each time the page becomes visible.
        List<MatchSummary> all = new List<MatchSummary>();
        DalbedexDropdown game = new DalbedexDropdown { Name = "fpshistory-game", DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Margin = new Padding(0, 2, 10, 0) };
        PageText trend = Note("fpshistory-trend", "");
        FpsChart chart = new FpsChart { Name = "fpshistory-chart", Height = 260, Margin = new Padding(0, 4, 0, 8) };
        CatalogList matches = Table("fpshistory-matches", 200, "Partida");
        matches.EmptyText = "Nenhuma partida registrada: ligue o Modo jogo e jogue";
        DalbedexTextBox advice = Report("fpshistory-advice", 70);
        // The share button uses the selected match, or the first row when nothing is selected, or
        // nothing when the table is empty.
        Func<MatchSummary> picked = () => SelectedTag<MatchSummary>(matches)
            ?? (matches.Items.Count > 0 ? (MatchSummary)matches.Items[0].Tag : null);
        // FpsHistory.Of orders the trend and chart data. The table rows come from all in its
        // stored order, filtered to the chosen game.
        EventHandler show = delegate
        {
            string name = game.SelectedItem as string;
            List<MatchSummary> ordered = FpsHistory.Of(all, name);
            trend.Text = FpsHistory.TrendText(ordered, en);
            chart.Matches = ordered;
            chart.Invalidate();
            matches.Items.Clear();
            // The game is matched with ==, which is case-sensitive, so the names must match the
            // ones FpsHistory.Games returns.
            foreach (MatchSummary m in all.Where(m => m.Game == name))
                matches.Items.Add(new ListViewItem(new[] { MatchLog.Text(m, MatchLog.Previous(all, m), en) }) { Tag = m });
            advice.Text = "";
        };
        game.SelectedIndexChanged += show;
        // Selecting a match shows its advice. Reloading the table clears that advice.
        matches.SelectedIndexChanged += delegate
        {
            MatchSummary m = SelectedTag<MatchSummary>(matches);
            if (m != null) advice.Text = MatchLog.Advice(m, en);
        };

        page.Controls.Add(Row("fpshistory-row", game, Button("fpshistory-share", "Salvar imagem da partida", false, delegate
        {
            MatchSummary m = picked();
            if (m == null) { Toast("Nenhuma partida para compartilhar.", false); return; }
            Run(() =>
            {
                DateTime when;
                // An unreadable start falls back to now. A parsed value whose kind is unspecified
                // is treated as UTC by ToLocalTime.
                if (!DateTime.TryParse(m.Start, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)) when = DateTime.Now;
                when = when.ToLocalTime();
                // Images go in the "placares" folder under the data root. CreateDirectory does
                // nothing when the folder already exists.
                string folder = Path.Combine(App.DataRoot, "placares");
                Directory.CreateDirectory(folder);
                // Characters that are invalid in file names become '_'. A null game name gives an
                // empty name part.
                string name = new string((m.Game ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                // The time uses dots instead of colons so it stays valid in a file name, giving
                // "name yyyy-MM-dd HH.mm.png".
                string file = Path.Combine(folder, name + " " + when.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture) + ".png");
                // The bitmap is disposed once the PNG is written.
                using (Bitmap card = MatchCard.Render(m, when)) card.Save(file, ImageFormat.Png);
                return file;
            }, file =>
            {
                advice.Text = AppLanguage.Pick(en, "Imagem salva em ", "Image saved to ") + file;
                Toast(advice.Text, true);
            });
        })));
        page.Controls.Add(trend);
        page.Controls.Add(chart);
        page.Controls.Add(matches);
        page.Controls.Add(advice);
        // Read each time the page is shown: the game mode adds matches while the app runs.
        matches.VisibleChanged += delegate
        {
            // Only becoming visible triggers a reload. Hiding the page does nothing.
            if (!matches.Visible) return;
            Run(() => MatchLog.Load(), list =>
            {
                // The field is replaced before the dropdown changes, so show reads the new list.
                all = list;
                string shown = game.SelectedItem as string;
                List<string> games = FpsHistory.Games(all);
                game.Items.Clear();
                foreach (string g in games) game.Items.Add(g);
                // The previously shown game stays selected when it is still present, and IndexOf's
                // -1 becomes 0 otherwise. After Clear the index is -1, so this assignment raises
                // SelectedIndexChanged and show runs with the new data.
                if (game.Items.Count > 0) game.SelectedIndex = Math.Max(0, games.IndexOf(shown));
                // An empty history clears the chart and the rows of the game shown before.
                else show(game, EventArgs.Empty);
            });
        };
    }
}
