/*
 * Tests the Counter-Strike 2 pages (install and account lookup, autoexec editing with backup and
 * undo, crosshair codes, sensitivity conversion), the game config presets, the game profiles, the
 * automatic game mode, FPS capture and the match history. Most tests open a page through TestUi,
 * set its controls, click a named button, and then check the page text or the files on disk. The
 * Steam-based tests build a sample Steam tree under the test's data folder and point the registry
 * at it. The game mode and FPS tests first confirm that no real game is running, because those
 * pages act on the first game process they find.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelmeLix;
using Microsoft.Win32;
using Xunit;

/// <summary>Counter-Strike 2, crosshair and sensitivity, game presets, profiles, game mode, FPS and its history.</summary>
public class GamesTests
{
    // A current crosshair code: static cross, green, gap -2, length 3, thickness 1, full outline, 1080 tall.
    const string Code = "CStmFEaZjkaufjcTOL6JzvnTiTWqerYhyBsPNef2dAh3Jc";

    /// <summary>
    /// A Steam folder of sample files (CS2 in a second library, two accounts) that SteamPath in the
    /// registry points at; on dispose the value before it comes back, or the key it created goes away.
    /// </summary>
    sealed class SteamSample : IDisposable
    {
        /// <summary>
        /// Root is the sample Steam folder, Cfg is the game's cfg folder inside the second library,
        /// and Video is one account's cs2_video.txt.
        /// </summary>
        internal readonly string Root, Cfg, Video;
        /// <summary>
        /// The registry state from before the sample changed it, which Dispose uses to put that
        /// state back.
        /// </summary>
        readonly bool hadValve, hadSteam;
        readonly object oldPath;

        /// <summary>
        /// The files are written first. The registry is read next, and written only after that.
        /// </summary>
        internal SteamSample(string dataRoot)
        {
            Root = Path.Combine(dataRoot, "steam");
            string library = Path.Combine(dataRoot, "library2");
            // The game is installed only in the second library, so the page has to follow this
            // library list to find it.
            Write(Path.Combine(Root, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\" { \"path\" \"" + Root + "\" }\n\t\"1\" { \"path\" \"" + library + "\" }\n}\n");
            Write(Path.Combine(library, "steamapps", "appmanifest_730.acf"), "\"AppState\"\n{\n\t\"appid\" \"730\"\n\t\"name\" \"Counter-Strike 2\"\n\t\"installdir\" \"Counter-Strike Global Offensive\"\n}\n");
            Cfg = Path.Combine(library, "steamapps", "common", "Counter-Strike Global Offensive", "game", "csgo", "cfg");
            Directory.CreateDirectory(Cfg);
            // Bruno has MostRecent set to 1, and the page lists him first with a star. Neither
            // account shown here has a userdata folder named after its id.
            Write(Path.Combine(Root, "config", "loginusers.vdf"), "\"users\"\n{\n\t\"76561197960265829\" { \"PersonaName\" \"Ana\" \"MostRecent\" \"0\" }\n\t\"76561197960265830\" { \"PersonaName\" \"Bruno\" \"MostRecent\" \"1\" }\n}\n");
            // Only userdata/101 has a localconfig.vdf, and the page shows its launch options on
            // Ana's row.
            Write(Path.Combine(Root, "userdata", "101", "config", "localconfig.vdf"),
                "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { \"730\" { \"LaunchOptions\" \"-high -tickrate 128 +exec good_fps\" } } } } } }");
            Video = Path.Combine(Root, "userdata", "101", "730", "local", "cfg", "cs2_video.txt");
            // The file uses CRLF line ends and tab-separated quoted pairs. The preset changes the
            // two settings whose value is 1 here and leaves fullscreen as it is.
            Write(Video, "\"video.cfg\"\r\n{\r\n\t\"setting.mat_vsync\"\t\t\"1\"\r\n\t\"setting.shaderquality\"\t\t\"1\"\r\n\t\"setting.fullscreen\"\t\t\"1\"\r\n}\r\n");
            // These reads must come before the CreateSubKey call below, which creates both keys.
            // If they came after it, hadValve and hadSteam would always be true and Dispose would
            // keep keys it had added.
            using (RegistryKey valve = Registry.CurrentUser.OpenSubKey("Software\\Valve")) hadValve = valve != null;
            using (RegistryKey steam = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam")) { hadSteam = steam != null; oldPath = steam == null ? null : steam.GetValue("SteamPath"); }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam")) k.SetValue("SteamPath", Root);
        }

        /// <summary>
        /// Creates any missing parent folders, so each sample file can sit at any depth.
        /// </summary>
        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Undoes the constructor's registry change in one of three ways: it deletes the whole
        /// Valve tree if that tree did not exist before, deletes only the Steam key if only that
        /// key was new, or else restores the old SteamPath or removes the value. Passing false
        /// keeps the deletes from throwing when the key is already gone.
        /// </summary>
        public void Dispose()
        {
            if (!hadValve) Registry.CurrentUser.DeleteSubKeyTree("Software\\Valve", false);
            else if (!hadSteam) Registry.CurrentUser.DeleteSubKeyTree("Software\\Valve\\Steam", false);
            else using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam", true))
                if (oldPath != null) k.SetValue("SteamPath", oldPath); else k.DeleteValue("SteamPath", false);
        }
    }

    /// <summary>A process named cs2 (a copy of sleep), as the game's process shows in the process list.</summary>
    static Process FakeGame(string dataRoot) { return TestUi.StartSleep(Path.Combine(dataRoot, "cs2"), 120); }

    /// <summary>The game mode and the FPS page take the first running game: no process of this host may look like one.</summary>
    static void AssertNoGameRunning()
    {
        // Holds the short process names of every listed game exe, compared without regard to case,
        // because ProcessName carries no ".exe".
        HashSet<string> games = new HashSet<string>(GamePriority.Games.SelectMany(g => g.Exes).Select(ProcessTimes.Short), StringComparer.OrdinalIgnoreCase);
        // A process that exits while the list is read has no name any more, and is passed over.
        string running = Process.GetProcesses().Select(p => { using (p) try { return p.ProcessName; } catch (InvalidOperationException) { return null; } }).FirstOrDefault(games.Contains);
        // The test fails with the name of the process found instead of running against a real
        // game.
        Assert.True(running == null, "A process of the games list runs on this machine (" + running + "): close it to run this test.");
    }

    /// <summary>
    /// Bruno is first and has no localconfig, so his row shows the hint and the suggestion falls
    /// back to the default. Selecting Ana keeps her "+exec good_fps", drops "-high" and "-tickrate
    /// 128", and flags the tickrate option as having no effect. The GPU text is the message shown
    /// when the video cards cannot be read.
    /// </summary>
    [Fact]
    public void Cs2PageFindsTheInstallAndEachAccountsLaunchOptions()
    {
        using (TestUi ui = new TestUi())
        using (SteamSample steam = new SteamSample(ui.Root))
        {
            Control page = ui.Open("Counter-Strike 2");
            // The page reads the Steam files after it opens, so the assertions come after ui.Wait.
            ui.Wait();
            Assert.Contains(steam.Cfg, TestUi.Find<TextBox>(page, "cs2-install").Text);
            ListView accounts = TestUi.Find<ListView>(page, "cs2-accounts");
            Assert.Equal(new[] { "Bruno ★", "Ana" }, accounts.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal("(sem localconfig.vdf: entre nesta conta na Steam uma vez)", accounts.Items[0].SubItems[1].Text);
            Assert.Equal("-console +exec autoexec", TestUi.Find<TextBox>(page, "cs2-suggest").Text);

            accounts.Items[1].Selected = true;
            // DoEvents lets the selection-changed handler run before the row and the suggestion
            // are checked.
            Application.DoEvents();
            Assert.Equal("-high -tickrate 128 +exec good_fps", accounts.Items[1].SubItems[1].Text);
            Assert.Equal("+exec good_fps -console +exec autoexec", TestUi.Find<TextBox>(page, "cs2-suggest").Text);
            Assert.Contains("✕ -tickrate 128: Não muda nada no CS2", TestUi.Find<TextBox>(page, "cs2-advice").Text);
            Assert.Equal("Não deu para ler as placas de vídeo deste PC.", TestUi.Find<PageText>(page, "cs2-gpu").Text);
        }
    }

    /// <summary>
    /// Saving keeps the file's earlier content as a single backup copy. Undo writes that copy back
    /// to the file and to the editor, and uses up the backup. Once the cfg folder is deleted,
    /// saving is refused with a message.
    /// </summary>
    [Fact]
    public void AutoexecSaveKeepsTheOldFileAndUndoBringsItBack()
    {
        using (TestUi ui = new TestUi())
        using (SteamSample steam = new SteamSample(ui.Root))
        {
            string file = Path.Combine(steam.Cfg, "autoexec.cfg");
            File.WriteAllText(file, "fps_max 0\n");
            Control page = ui.Open("Counter-Strike 2");
            ui.Wait();
            TextBox editor = TestUi.Find<TextBox>(page, "cs2-autoexec");
            Assert.Equal("fps_max 0\n", editor.Text);

            editor.Text = "fps_max 400\n";
            ui.Click("cs2-autoexec-save");
            Assert.Equal("fps_max 400\n", File.ReadAllText(file));
            Assert.Equal("fps_max 0\n", File.ReadAllText(Cs2Autoexec.Backups().Single().Copy));

            ui.Click("cs2-autoexec-undo");
            Assert.Equal("fps_max 0\n", File.ReadAllText(file));
            Assert.Equal("fps_max 0\n", editor.Text);
            Assert.Equal("autoexec.cfg de volta ao que era antes do app.", TestUi.Find<PageText>(page, "cs2-autoexec-state").Text);
            Assert.Empty(Cs2Autoexec.Backups());

            Directory.Delete(steam.Cfg, true);
            ui.Click("cs2-autoexec-save");
            Assert.Equal("Pasta cfg do CS2 não encontrada. Abra o jogo uma vez e clique em Ler de novo.", TestUi.Find<PageText>(page, "cs2-autoexec-state").Text);
        }
    }

    [Fact]
    public void AutoexecUndoWithTheCfgFolderGoneKeepsTheBackup()
    {
        using (TestUi ui = new TestUi(false))
        {
            string cfg = Path.Combine(ui.Root, "cfg");
            Directory.CreateDirectory(cfg);
            File.WriteAllText(Path.Combine(cfg, "autoexec.cfg"), "old");
            // After this Save, one backup holds "old". The folder is then removed so that Restore
            // has no place to write to.
            Cs2Autoexec.Save(cfg, "new", false);
            Directory.Delete(cfg, true);
            // Restore reports the failure as a message rather than throwing. The backup must still
            // exist afterwards so that a later undo can work.
            string message = Cs2Autoexec.Restore(false);
            Assert.StartsWith("Não deu para desfazer o autoexec: ", message);
            Assert.EndsWith("pasta cfg não encontrada", message);
            Assert.True(File.Exists(Cs2Autoexec.Backups().Single().Copy));
        }
    }

    [Fact]
    public void CrosshairCodeGivesItsCommandsAndAnAlteredCodeIsRefused()
    {
        using (TestUi ui = new TestUi())
        using (SteamSample steam = new SteamSample(ui.Root))
        {
            Control page = ui.Open("Mira e sensibilidade do CS2");
            TextBox code = TestUi.Find<TextBox>(page, "crosshair-code");
            TextBox result = TestUi.Find<TextBox>(page, "crosshair-result");
            // The code is pasted with text around it, so the reader has to find the code inside
            // the text.
            code.Text = "mira do time: " + Code;
            ui.Click("crosshair-read");
            foreach (string command in new[] { "cl_crosshairstyle \"4\"", "cl_crosshair_gap \"-2\"", "cl_crosshaircolor_g \"255\"", "cl_crosshair_thickness \"1\"", "cl_crosshair_screen_height \"1080\"" })
                Assert.Contains(command, result.Text);

            // The autoexec is written with a header comment holding the code, and its lines end in
            // CRLF.
            ui.Click("crosshair-autoexec");
            string autoexec = File.ReadAllText(Path.Combine(steam.Cfg, "autoexec.cfg"));
            Assert.StartsWith("// BelmeLix: mira " + Code + "\r\n", autoexec);
            Assert.Contains("cl_crosshairstyle \"4\"\r\n", autoexec);

            // Replacing one character of a valid code gets it refused with the mistyped-code
            // message.
            code.Text = Code.Substring(0, 10) + "B" + Code.Substring(11);
            ui.Click("crosshair-read");
            Assert.Equal("O código está incompleto ou com alguma letra trocada. Copie de novo.", result.Text);
            code.Text = "CS123";
            ui.Click("crosshair-read");
            Assert.Equal(CrosshairCode.ProblemText("not-code", false), result.Text);
            // A legacy pixel code keeps its negative gap.
            code.Text = "CSGO-pB37B-vn9Hh-R82ZE-eibEK-buqxA";
            ui.Click("crosshair-read");
            Assert.Contains("cl_crosshair_gap \"-2\"", result.Text);
        }
    }

    /// <summary>
    /// eDPI is DPI times sensitivity, so 800 × 1.5 = 1200, and the new value is 1200 / 1600 = 0.75.
    /// The expected 34,6 cm equals 360 / (0.022 × 1200) inches in centimetres. The cm figure uses a
    /// decimal comma, while the console command uses a dot. When the target DPI matches, the
    /// conversion line is left out. A DPI of 0 gives eDPI 0 and 0,0 cm.
    /// </summary>
    [Theory]
    [InlineData(800, 1.5, 1600, "eDPI 1200 · 34,6 cm por volta de 360°\r\nCom 1600 DPI: sensitivity 0.75 (mesmo eDPI, a mira anda igual).\r\nComando para o console: sensitivity \"0.75\"")]
    [InlineData(800, 1.5, 800, "eDPI 1200 · 34,6 cm por volta de 360°\r\nComando para o console: sensitivity \"1.5\"")]
    [InlineData(0, 1.5, 1600, "eDPI 0 · 0,0 cm por volta de 360°\r\nCom 1600 DPI: sensitivity 0 (mesmo eDPI, a mira anda igual).\r\nComando para o console: sensitivity \"0\"")]
    public void SensitivityGivesEdpiCmAndTheValueForAnotherDpi(int dpi, double sens, int toDpi, string expected)
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Mira e sensibilidade do CS2");
            TestUi.Find<NumericUpDown>(page, "sens-dpi").Value = dpi;
            TestUi.Find<NumericUpDown>(page, "sens-value").Value = (decimal)sens;
            TestUi.Find<NumericUpDown>(page, "sens-new-dpi").Value = toDpi;
            ui.Click("sens-convert");
            Assert.Equal(expected, TestUi.Find<TextBox>(page, "sens-result").Text);
        }
    }

    /// <summary>
    /// Preview only lists the changes (vsync 1 → 0) and leaves the file untouched. Apply sets vsync
    /// and shaderquality to 0, keeps the rest of the file byte for byte, and adds one backup. Undo
    /// brings back the original and reports how many files it restored.
    /// </summary>
    [Fact]
    public void GamePresetAppliesToTheConfigFileAndRestoreBringsTheOriginalBack()
    {
        using (TestUi ui = new TestUi())
        using (SteamSample steam = new SteamSample(ui.Root))
        {
            string original = File.ReadAllText(steam.Video);
            Control page = ui.Open("Configuração dos jogos");
            TextBox report = TestUi.Find<TextBox>(page, "gameconfig-report");
            ui.Click("gameconfig-preview");
            Assert.Contains("setting.mat_vsync: 1 → 0", report.Text);
            Assert.Equal(original, File.ReadAllText(steam.Video));

            ui.Click("gameconfig-apply");
            Assert.Equal(original.Replace("\"setting.mat_vsync\"\t\t\"1\"", "\"setting.mat_vsync\"\t\t\"0\"").Replace("\"setting.shaderquality\"\t\t\"1\"", "\"setting.shaderquality\"\t\t\"0\""), File.ReadAllText(steam.Video));
            Assert.Single(TestUi.Find<ListView>(page, "gameconfig-backups").Items);

            ui.Click("gameconfig-undo");
            Assert.Equal(original, File.ReadAllText(steam.Video));
            Assert.Equal("Configuração original de volta (1 arquivo(s)).", report.Text);
        }
    }

    /// <summary>
    /// Each pass after the first rewrites the file with a different value before applying the
    /// preset, so every backup has distinct content. The 62 applications leave 61 backups, and
    /// Restore still returns the content from before the first application.
    /// </summary>
    [Fact]
    public void PresetRestoreReachesTheFirstCopyAfterManyApplications()
    {
        using (TestUi ui = new TestUi(false))
        using (SteamSample steam = new SteamSample(ui.Root))
        {
            string original = File.ReadAllText(steam.Video);
            GameConfigTarget cs2 = GameConfigs.Find("cs2");
            for (int i = 0; i < 62; i++)
            {
                if (i > 0) File.WriteAllText(steam.Video, original.Replace("\"1\"", "\"" + (i + 1) + "\""));
                GameConfigs.ApplyPreset(cs2, false, false);
            }
            Assert.Equal(61, GameConfigs.Backups().Count);
            GameConfigs.Restore(cs2, false);
            Assert.Equal(original, File.ReadAllText(steam.Video));
        }
    }

    /// <summary>
    /// The list has one row per game in GamePriority.Games. On this host, high priority is refused
    /// with a toast and the GPU check shows the unreadable-cards message.
    /// </summary>
    [Fact]
    public void ProfilesListEveryGameAndShowTheRefusalOffWindows()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Perfis de jogos");
            ui.Wait();
            ListView list = TestUi.Find<ListView>(page, "profiles-list");
            Assert.Equal(GamePriority.Games.Length, list.Items.Count);
            Func<ListViewItem> cs2 = () => list.Items.Cast<ListViewItem>().Single(i => i.Text == "Counter-Strike 2");
            cs2().Checked = true;
            ui.Click("profiles-high");
            Assert.Equal("Não foi possível confirmar um Windows compatível.", ui.ToastText());
            cs2().Selected = true;
            ui.Click("profiles-gpu-check");
            Assert.Equal("Não deu para ler as placas de vídeo deste PC.", TestUi.Find<TextBox>(page, "profiles-gpu").Text);
        }
    }

    /// <summary>
    /// Turning game mode on saves all three preferences and waits. The fake cs2 process is picked
    /// up by a single GameModeStep, with no timer mention and no core change active. Once it stops,
    /// the next step goes back to waiting. A second click on the same button turns auto mode off.
    /// </summary>
    [Fact]
    public void GameModeStartsWhenTheGameOpensAndRevertsWhenItCloses()
    {
        using (TestUi ui = new TestUi())
        {
            AssertNoGameRunning();
            Control page = ui.Open("Modo jogo automático");
            ui.Wait();
            TestUi.Find<ChoiceChips>(page, "gamemode-cores").Selected = 1;
            TestUi.Find<ChoiceChips>(page, "gamemode-timer").Selected = 1;
            ui.Click("gamemode-enable");
            ProductPreferences saved = ProductPreferences.Load();
            Assert.True(saved.AutoGameMode && saved.GameCores && saved.GameBoostTimer);
            Assert.Equal("Ligado: esperando um jogo abrir.", TestUi.Find<PageText>(page, "gamemode-state").Text);
            Assert.Equal("Timer do Windows agora: —.", TestUi.Find<PageText>(page, "gamemode-timer-note").Text);

            // The process is named cs2, so it matches the game's exe name in the process list.
            Process game = FakeGame(ui.Root);
            try
            {
                ui.Form.GameModeStep();
                Assert.StartsWith("Jogando Counter-Strike 2: ", ui.Form.GameModeStatus());
                Assert.DoesNotContain("timer", ui.Form.GameModeStatus());
                Assert.False(GameCores.Active);
            }
            finally { TestUi.Stop(game); }
            ui.Form.GameModeStep();
            Assert.Equal("Ligado: esperando um jogo abrir.", ui.Form.GameModeStatus());

            ui.Click("gamemode-enable");
            Assert.False(ProductPreferences.Load().AutoGameMode);
        }
    }

    /// <summary>
    /// With no game running, the page asks for one. With the fake game running, the next refusal is
    /// about the platform, which shows that the game check comes first.
    /// </summary>
    [Fact]
    public void RecordingNeedsAnOpenGameAndWindows()
    {
        using (TestUi ui = new TestUi())
        {
            AssertNoGameRunning();
            Control page = ui.Open("FPS e stutter");
            ui.Click("fps-record");
            Assert.Equal("Nenhum jogo aberto: abra o jogo e clique em Medir de novo.", TestUi.Find<PageText>(page, "fps-state").Text);
            Process game = FakeGame(ui.Root);
            try
            {
                ui.Click("fps-record");
                Assert.Equal("Não deu para medir: disponível só no Windows.", TestUi.Find<PageText>(page, "fps-state").Text);
            }
            finally { TestUi.Stop(game); }
        }
    }

    /// <summary>
    /// The frames are 990 of 10 ms and 10 of 50 ms. The values 0, −1, NaN and 6000 are rejected and
    /// left out of the stored frames. Average FPS is 1000 frames over 10 400 ms, which is 96.15 and
    /// rounds to 96.2. The 0.1% low is 1000 / 50 = 20.0.
    /// </summary>
    [Fact]
    public void CaptureFromFrameTimesSavesAndLoadsBackWithItsSummary()
    {
        using (TestUi ui = new TestUi())
        {
            List<double> frames = Enumerable.Repeat(10.0, 990).Concat(Enumerable.Repeat(50.0, 10)).ToList();
            FrameCapture capture = GameBench.Capture("Counter-Strike 2", 42, frames.Concat(new[] { 0, -1, double.NaN, 6000 }), new DateTime(2024, 1, 2, 13, 4, 5));
            Assert.Equal(4, capture.Streams[0].Rejected);
            BenchRun run = GameBench.Save(capture, FrameSummary.Of(capture.Streams[0].Frames), new DateTime(2024, 1, 2, 13, 4, 5));
            Assert.Equal(96.2, run.AvgFps);
            Assert.Equal(frames, GameBench.Load(run).Streams[0].Frames);

            Control page = ui.Open("FPS e stutter");
            ui.Wait();
            ListView runs = TestUi.Find<ListView>(page, "fps-runs");
            runs.Items[0].Selected = true;
            ui.Wait();
            Assert.EndsWith("FPS médio 96.2 · 1% low 99.5 · 0,1% low 20.0 · 99% dos quadros em até 10.05 ms · 10 travada(s) em 1000 quadros", TestUi.Find<TextBox>(page, "fps-detail").Text);
        }
    }

    /// <summary>
    /// Six matches are logged, three at 200 FPS and then three at 150. The last three are (200 −
    /// 150) / 200 = 25% lower, so the trend reads as getting worse. The newest match is listed
    /// first: 1800 s is 30 min, and its low is 150 / 2 = 75. The share card is a 1080 × 1080 PNG
    /// saved under placares.
    /// </summary>
    [Fact]
    public void FpsHistoryShowsTheTrendAndTheShareCardIsSaved()
    {
        using (TestUi ui = new TestUi())
        {
            double[] fps = { 200, 200, 200, 150, 150, 150 };
            for (int i = 0; i < fps.Length; i++)
                MatchLog.Add(new MatchSummary { Game = "Counter-Strike 2", Start = new DateTime(2024, 1, 1 + i, 20, 0, 0, DateTimeKind.Utc).ToString("o"), Seconds = 1800, Frames = 300000, AvgFps = fps[i], Low1 = fps[i] / 2, Stutters = 3 });

            Control page = ui.Open("Histórico de FPS");
            ui.Wait();
            Assert.Equal("Piorando: as últimas 3 partidas têm 25% menos FPS. Confira temperaturas, driver e apps em segundo plano.", TestUi.Find<PageText>(page, "fpshistory-trend").Text);
            Assert.Equal(6, TestUi.Find<FpsChart>(page, "fpshistory-chart").Matches.Count);
            ListView matches = TestUi.Find<ListView>(page, "fpshistory-matches");
            Assert.Equal("Counter-Strike 2 · 30 min · 150 FPS médio · 1% low 75 · 3 engasgos", matches.Items[0].Text);

            ui.Click("fpshistory-share");
            string file = Directory.GetFiles(Path.Combine(ui.Root, "placares"), "*.png").Single();
            using (Bitmap card = new Bitmap(file)) Assert.Equal(new Size(1080, 1080), card.Size);

            // A match added while the app runs shows when the page is shown again.
            MatchLog.Add(new MatchSummary { Game = "Counter-Strike 2", Start = new DateTime(2024, 1, 7, 20, 0, 0, DateTimeKind.Utc).ToString("o"), Seconds = 1800, Frames = 300000, AvgFps = 150, Low1 = 75, Stutters = 3 });
            // Switching to another page and back makes the history page read the log again.
            ui.Open("Painel");
            ui.Open("Histórico de FPS");
            ui.Wait();
            Assert.Equal(7, TestUi.Find<FpsChart>(page, "fpshistory-chart").Matches.Count);

            // A history file that cannot be read is left as it is when a match is added.
            string history = Path.Combine(ui.Root, "partidas.json");
            // The history file holds broken JSON, and MatchLog.Add must leave it unchanged instead
            // of overwriting it.
            File.WriteAllText(history, "[{");
            MatchLog.Add(new MatchSummary { Game = "Counter-Strike 2", Start = new DateTime(2024, 1, 8, 20, 0, 0, DateTimeKind.Utc).ToString("o"), Seconds = 1800, Frames = 300000, AvgFps = 150, Low1 = 75, Stutters = 3 });
            Assert.Equal("[{", File.ReadAllText(history));
        }
    }
}
