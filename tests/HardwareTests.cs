/*
 * Tests the live hardware pages (dashboard, temperatures, battery, fans and disk, hardware
 * report), the PC check-up and its cache, the score and its wizard, achievements, the on-screen
 * monitor and its settings, health alerts, the stability check and hotkey capture. Page tests open
 * a page through TestUi and compare its text with what the same library calls return on this
 * machine, so no results are hard-coded. The rest call the logic classes directly with built
 * inputs. Input builds one check-up input for each case name and serves both the theory and the
 * dashboard test. Paint and Near render a control off-screen and count pixels close to a colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;
using Xunit;

/// <summary>Live readings, the dashboard, temperatures, health pages, check-up, score, OSD, alerts.</summary>
public class HardwareTests
{
    /// <summary>
    /// The CPU and RAM cards must match a fresh telemetry read. The restart and warnings tiles must
    /// show the first line of the same HomeStatus text the page uses.
    /// </summary>
    [Fact]
    public void PainelRefreshesLiveCpuAndRamOfThisMachine()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Painel");
            var cpu = TestUi.Find<HardwareMetricCard>(page, "dashboard-cpu");
            var ram = TestUi.Find<HardwareMetricCard>(page, "dashboard-ram");
            // The first reading only sets the CPU base; a later tick of the window shows the use.
            TestUi.WaitFor(() => cpu.Usage != null && ram.Usage != null, 20000);
            Assert.InRange(cpu.Usage.Value, 0, 100);
            // The card shows the usage rounded to a whole number, followed by %.
            Assert.Equal(Math.Round(cpu.Usage.Value) + "%", cpu.Value);
            long total = SystemTelemetry.ReadLive(CancellationToken.None).Memory.TotalBytes;
            Assert.Equal("RAM " + SystemTelemetry.Format(total), ram.Device);
            Assert.Contains(SystemTelemetry.Format(total), ram.Lines[0]);
            ui.Wait();
            Assert.NotEqual("…", TestUi.Find<StatTile>(page, "dashboard-disk").Value);
            Assert.Equal(HomeStatus.Restart(null, false)[0], TestUi.Find<StatTile>(page, "dashboard-restart").Value);

            // A check-up saved on another page shows when the Painel is shown again.
            CheckupCache.Save(CheckupCache.From(CheckupLogic.Evaluate(Input("free-5"), false)));
            ui.Open("Temperaturas");
            ui.Open("Painel");
            ui.Wait();
            Assert.Equal(HomeStatus.Warnings(CheckupCache.Load(), false)[0], TestUi.Find<StatTile>(page, "dashboard-warnings").Value);
        }
    }

    /// <summary>
    /// One automation of each kind is set on, and both are listed. Turning all automations off
    /// needs a confirmation click. The rule keeps its Name and When, with On set to false (the
    /// saved JSON writes On last). The game mode page was opened earlier, so its button label can
    /// show that it was refreshed too.
    /// </summary>
    [Fact]
    public void TurningEverythingOffKeepsEachRulesFieldsAndTheGameModeButtonFollows()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Form.Prefs.AutoGameMode = true;
            ui.Form.Prefs.AutomationRules = "[{\"Name\":\"Noite\",\"On\":true,\"When\":{\"Hour\":22}}]";
            Control mode = ui.Open("Modo jogo automático");
            Control page = ui.Open("Painel");
            ui.Wait();
            Assert.Equal("• " + AutomationNotice.Label("gamemode", 1, false) + "\r\n• " + AutomationNotice.Label("rules", 1, false), TestUi.Find<PageText>(page, "dashboard-active").Text);
            ui.Click("dashboard-automations-off");
            ui.Click("confirm-ok");
            ProductPreferences saved = ProductPreferences.Load();
            Assert.False(saved.AutoGameMode);
            Assert.Equal("[{\"Name\":\"Noite\",\"When\":{\"Hour\":22},\"On\":false}]", saved.AutomationRules);
            Assert.Equal("Ligar o Modo jogo", TestUi.Find<Control>(mode, "gamemode-enable").Text);
        }
    }

    /// <summary>
    /// Calls OnPaint with a Graphics drawing into a bitmap, so the drawing can be checked without
    /// showing the control. The caller owns the returned bitmap and disposes it.
    /// </summary>
    static Bitmap Paint(Control c)
    {
        var bmp = new Bitmap(c.Width, c.Height);
        using (Graphics g = Graphics.FromImage(bmp))
            TestUi.Raise(c, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, c.Width, c.Height)));
        return bmp;
    }

    /// <summary>
    /// Counts pixels whose summed R, G and B difference from the colour is under 40. For example,
    /// (10, 200, 10) against (0, 210, 0) differs by 30 and is counted.
    /// </summary>
    static int Near(Bitmap bmp, Color color)
    {
        int n = 0;
        for (int x = 0; x < bmp.Width; x++)
            for (int y = 0; y < bmp.Height; y++)
            {
                Color p = bmp.GetPixel(x, y);
                if (Math.Abs(p.R - color.R) + Math.Abs(p.G - color.G) + Math.Abs(p.B - color.B) < 40) n++;
            }
        return n;
    }

    /// <summary>
    /// With no readings, the chart has no buckets and draws no green. A recorded CPU reading of 71
    /// goes to temperaturas.json. Setting the CPU limit to 70 saves it and makes the summary report
    /// time spent above the limit.
    /// </summary>
    [Fact]
    public void TemperatureHistoryRecordsAndTheChartDrawsIt()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Temperaturas");
            ui.Wait();
            var chart = TestUi.Find<TempChart>(page, "temps-chart");
            var summary = TestUi.Find<TextBox>(page, "temps-summary");
            Assert.Empty(chart.Buckets);
            Assert.StartsWith("Ainda sem leituras.", summary.Text);
            chart.Size = new Size(600, 260);
            using (Bitmap empty = Paint(chart)) Assert.Equal(0, Near(empty, Theme.Green));

            // The private static memory field is cleared in the finally block, so this test's
            // readings do not carry into other tests.
            var memory = typeof(TempHistory).GetField("memory", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            try
            {
                TempHistory.Record(71, 64);
                TempHistory.Flush();
                Assert.True(File.Exists(Path.Combine(App.DataRoot, "temperaturas.json")));
                TestUi.Find<DalbedexNumericInput>(page, "temps-cpu-limit").Value = 70;
                ui.Wait();
                Assert.Equal(70, ProductPreferences.Load().AlertCpu);
                Assert.Equal(71.0, chart.Buckets.Last().CpuMax.Value);
                Assert.Contains("CPU máx 71 °C", summary.Text);
                Assert.Contains("acima do limite em ~10 min", summary.Text);
            }
            // Record keeps the readings of the process in memory: they go with this test's data folder.
            finally { memory.SetValue(null, null); }

            // A line needs two buckets: two samples ten minutes apart draw the GPU line.
            var two = new List<TempBucket>();
            // Add fills the given list instead of the recorded history, so the chart can be fed
            // buckets directly.
            TempHistory.Add(two, DateTime.UtcNow.AddMinutes(-10), 60, 55);
            TempHistory.Add(two, DateTime.UtcNow, 65, 58);
            chart.Buckets = two;
            using (Bitmap drawn = Paint(chart)) Assert.True(Near(drawn, Theme.Green) > 50);
        }
    }

    /// <summary>
    /// Each page must show the text its own code gives for empty readings: no batteries, no fans
    /// (with a LibreHardwareMonitor mention), no physical disks, and null memory data at the end of
    /// the disk report.
    /// </summary>
    [Fact]
    public void BatteryFansAndDiskHealthShowTheCodesOwnResultHere()
    {
        using (TestUi ui = new TestUi())
        {
            Control battery = ui.Open("Bateria");
            ui.Wait();
            Assert.Equal(BatteryHealth.Text(new List<BatteryInfo>(), false), TestUi.Find<TextBox>(battery, "battery-text").Text);

            Control fans = ui.Open("Fans");
            ui.Wait();
            string fanText = TestUi.Find<TextBox>(fans, "fans-report").Text;
            Assert.StartsWith(FanMonitor.Status(new List<FanReading>()), fanText);
            Assert.Contains("LibreHardwareMonitor", fanText);

            Control disk = ui.Open("Saúde do disco");
            ui.Wait();
            string diskText = TestUi.Find<TextBox>(disk, "diskhealth-report").Text;
            Assert.Contains("Não foi possível ler a saúde do disco: ", diskText);
            Assert.Contains("Nenhum disco físico foi retornado pelo Windows.", diskText);
            Assert.EndsWith(HealthWatch.MemoryText(null, null, false), diskText);
        }
    }

    /// <summary>
    /// Every volume that StorageVolume.Read returns must appear as a bullet in the report.
    /// </summary>
    [Fact]
    public void HardwareReportShowsThisMachinesReadings()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Hardware e rede");
            ui.Wait();
            string text = TestUi.Find<TextBox>(page, "hwreport-text").Text;
            Assert.Contains(SupportReport.WindowsText(), text);
            Assert.Contains(SupportReport.HardwareText(), text);
            foreach (StorageVolume v in StorageVolume.Read()) Assert.Contains("• " + v.Name, text);
        }
    }

    /// <summary>
    /// The counts of bad and warn items must match the snapshot that the run saved to the cache.
    /// </summary>
    [Fact]
    public void CheckupEvaluatesThisPcAndTheCacheKeepsTheLastResult()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Checkup do PC");
            ui.Click("checkup-run");
            List<CheckItem> items = TestUi.Find<CatalogList>(page, "checkup-items").Items.Cast<ListViewItem>().Select(i => (CheckItem)i.Tag).ToList();
            // Off Windows only the free space of the system drive is read; the rest is "not read".
            Assert.NotEqual(CheckupLogic.Unknown, items.Single(i => i.Id == "disk-free").Status);
            Assert.All(items.Where(i => i.Id != "disk-free"), i => Assert.Equal(CheckupLogic.Unknown, i.Status));
            CheckupSnapshot saved = CheckupCache.Load();
            Assert.Equal(items.Count(i => i.Status == "bad"), saved.Bad);
            Assert.Equal(items.Count(i => i.Status == "warn"), saved.Warn);
        }
    }

    /// <summary>
    /// Builds a CheckupInput for one case name. An empty or unknown name matches no case and gives
    /// an empty input. The goto cases set their flag and then add the same DDR4-2400 module. 8L
    /// &lt;&lt; 30 is 8 GiB.
    /// </summary>
    static CheckupInput Input(string name)
    {
        var x = new CheckupInput();
        switch (name)
        {
            case "one-stick": x.Ram.Add(new RamModule { Bytes = 8L << 30, Speed = 3200, Configured = 3200, Type = 26 }); break;
            case "ddr4-2400": x.Ram.Add(new RamModule { Bytes = 8L << 30, Speed = 2400, Configured = 2400, Type = 26 }); break;
            case "ddr4-2400-notebook": x.Notebook = true; goto case "ddr4-2400";
            case "ddr4-2400-h410": x.IntelCpu = true; x.Board = "ASUSTeK PRIME H410M-E"; goto case "ddr4-2400";
            case "ddr4-mhz": x.Ram.Add(new RamModule { Bytes = 8L << 30, Speed = 3200, Configured = 1600, Type = 26 }); break;
            case "60-of-144": x.Displays.Add(new DisplayInfo { Name = "VG249", Hz = 60, MaxHz = 144 }); break;
            case "monitor-on-board":
                x.Gpus.Add(new GpuAdapter { Name = "Intel UHD 630", Vendor = GpuUsage.Intel, Integrated = true, Outputs = 1 });
                x.Gpus.Add(new GpuAdapter { Name = "GeForce RTX 3060", Vendor = GpuUsage.Nvidia, VramMb = 12288, Outputs = 0 });
                break;
            case "pcie-x8": x.PcieWidth = 8; x.PcieMaxWidth = 16; break;
            case "free-5": x.FreePercent = 5; break;
            case "on-battery": x.Notebook = true; x.OnBattery = true; x.PowerPlan = CheckupLogic.Balanced; break;
            // The plan id is wrapped in braces and upper-cased, and the rule still grades it as
            // the power saver plan.
            case "power-saver": x.PowerPlan = "{" + CheckupLogic.PowerSaver.ToUpperInvariant() + "}"; break;
            case "rebar-off": x.Bar1Mb = 256; x.VramMb = 12288; break;
        }
        return x;
    }

    /// <summary>
    /// Each case grades one item. The empty input leaves ram-channel unknown.
    /// </summary>
    [Theory]
    [InlineData("one-stick", "ram-channel", "warn")]
    [InlineData("ddr4-2400", "ram-xmp", "warn")]
    [InlineData("ddr4-2400-notebook", "ram-xmp", "info")]
    [InlineData("ddr4-2400-h410", "ram-xmp", "info")]
    [InlineData("ddr4-mhz", "ram-xmp", "ok")]
    [InlineData("60-of-144", "display-hz", "warn")]
    [InlineData("monitor-on-board", "gpu-cable", "bad")]
    [InlineData("pcie-x8", "gpu-pcie", "warn")]
    [InlineData("free-5", "disk-free", "bad")]
    [InlineData("on-battery", "power", "warn")]
    [InlineData("power-saver", "power", "warn")]
    [InlineData("rebar-off", "gpu-rebar", "warn")]
    [InlineData("", "ram-channel", "unknown")]
    public void CheckupRulesGradeTheirReading(string input, string id, string status)
    {
        CheckItem item = CheckupLogic.Evaluate(Input(input), false).Single(i => i.Id == id);
        Assert.Equal(status, item.Status);
        // Only problems carry a fix; a reading that is fine or not read has nothing to do.
        Assert.Equal(status == "warn" || status == "bad", item.Fix != null);
    }

    /// <summary>
    /// Monitor-on-board gives the single bad item. Adding 15% free space and an old Windows brings
    /// the warnings to 2. The snapshot's top entry is the first bad item together with its fix. An
    /// empty input has no windows-old or cs2-gpu items.
    /// </summary>
    [Fact]
    public void CheckupCacheTopIsTheFirstProblem()
    {
        using (new TestUi(false))
        {
            CheckupInput x = Input("monitor-on-board");
            x.FreePercent = 15;
            x.OldWindows = true;
            List<CheckItem> items = CheckupLogic.Evaluate(x, false);
            CheckupCache.Save(CheckupCache.From(items));
            CheckupSnapshot s = CheckupCache.Load();
            Assert.Equal(1, s.Bad);
            Assert.Equal(2, s.Warn);
            Assert.Equal("Monitor ligado na placa de vídeo", s.Top);
            Assert.Equal(items.First(i => i.Status == "bad").Fix, s.TopFix);
            Assert.DoesNotContain(CheckupLogic.Evaluate(new CheckupInput(), false), i => i.Id == "windows-old" || i.Id == "cs2-gpu");
        }
    }

    [Fact]
    public void ScoreTotalsItsItemsAndOpensEachItemsPage()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Nota do PC");
            ui.Wait();
            var list = TestUi.Find<CatalogList>(page, "score-items");
            List<ScoreItem> items = list.Items.Cast<ListViewItem>().Select(i => (ScoreItem)i.Tag).ToList();
            // The page shows the same items, in the same order, as the score computed from empty
            // inputs, and the ring shows their total.
            Assert.Equal(PcScore.Items(new ScoreInputs(), false).Select(i => i.Id), items.Select(i => i.Id));
            Assert.Equal(PcScore.Total(items), TestUi.Find<ScoreRing>(page, "score-ring").Score);
            foreach (ListViewItem row in list.Items) Assert.Equal(((ScoreItem)row.Tag).Page ?? "", row.SubItems[3].Text);

            // Takes the first row whose page title exists in the form, so that clicking open can
            // switch to it.
            ListViewItem open = list.Items.Cast<ListViewItem>().First(r => ui.Form.PageTitles.Contains(((ScoreItem)r.Tag).Page ?? ""));
            open.Selected = true;
            ui.Click("score-open");
            Assert.Equal(((ScoreItem)open.Tag).Page, ui.Form.CurrentTitle);
        }
    }

    /// <summary>
    /// Earned returns all three at 85, 12 and 2, and none at 79, 9 and 1. Unlock returns a result
    /// only the first time for a known id. It returns null for a repeat or an unknown name, and the
    /// stored list comes out in alphabetical order, not unlock order.
    /// </summary>
    [Fact]
    public void AchievementsUnlockFromTheirConditionsOnce()
    {
        Assert.Equal(new[] { "nota80", "partidas10", "antesdepois" }, Achievements.Earned(85, 12, 2));
        Assert.Empty(Achievements.Earned(79, 9, 1));
        var prefs = new ProductPreferences();
        Assert.NotNull(Achievements.Unlock(prefs, "nota80", false));
        Assert.NotNull(Achievements.Unlock(prefs, "checkup", false));
        Assert.Null(Achievements.Unlock(prefs, "nota80", false));
        Assert.Null(Achievements.Unlock(prefs, "inventada", false));
        Assert.Equal("checkup,nota80", prefs.Achievements);
    }

    /// <summary>
    /// The answers are use 0, notebook 1 and Wi-Fi 1, and the plan must list these nine action ids
    /// in this order.
    /// </summary>
    [Fact]
    public void WizardTurnsItsFourAnswersIntoItsPlan()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Nota do PC");
            ui.Wait();
            TestUi.Find<ChoiceChips>(page, "wizard-use").Selected = 0;
            TestUi.Find<ChoiceChips>(page, "wizard-notebook").Selected = 1;
            TestUi.Find<ChoiceChips>(page, "wizard-wifi").Selected = 1;
            ui.Click("score-wizard");
            var shown = TestUi.Find<CatalogList>(page, "wizard-plan").Items.Cast<ListViewItem>().Select(i => ((WizardAction)i.Tag).Id);
            Assert.Equal(new[] { "gamemode", "match", "qos", "timer", "wifi", "quiet", "autoram", "weekly", "complete" }, shown);
        }
    }

    /// <summary>
    /// Carrying out the plan tells the user that quiet mode is not available, turns on the switches
    /// that work here, and leaves the network priority, Wi-Fi and weekly task switches off. It ends
    /// on the complete optimization page at its recommended level. A second run with use 3 turns on
    /// stream mode.
    /// </summary>
    [Fact]
    public void WizardPlanCarriedOutTurnsOnEachOfItsSwitches()
    {
        using (TestUi ui = new TestUi(false))
        {
            ui.Show(new ProductPreferences { MatchReport = false, WeeklyRestorePoint = false });
            Control page = ui.Open("Nota do PC");
            ui.Wait();
            TestUi.Find<ChoiceChips>(page, "wizard-notebook").Selected = 1;
            TestUi.Find<ChoiceChips>(page, "wizard-wifi").Selected = 1;
            ui.Click("score-wizard");
            ui.Find<Button>("wizard-apply").PerformClick();
            Assert.Equal("\"Ligar ou desligar o Modo silencioso\" não está disponível nesta versão.", ui.ToastText());
            ui.Wait();
            ProductPreferences saved = ProductPreferences.Load();
            Assert.True(saved.AutoGameMode && saved.MatchReport && saved.GameBoostTimer && saved.AutoRam && saved.WeeklyRestorePoint);
            // Off Windows the network priority and Wi-Fi gamer mode refuse on their own pages; the weekly task's refusal comes after, as a notice.
            Assert.False(saved.NetQos || saved.WifiGamer || saved.WeeklyMaintenance);
            Assert.Equal(new[] { "Este recurso só funciona no Windows.", "Este recurso só funciona no Windows." }, new[] { ui.Find<PageText>("net-qos-status").Text, ui.Find<PageText>("net-wifi-status").Text });
            // The last toast must be the text of the same exception ScheduledMaintenance.Enable
            // throws here.
            Assert.Equal(ErrorHelp.Text(Assert.ThrowsAny<Exception>(() => ScheduledMaintenance.Enable())), ui.ToastText());
            Assert.Equal(CompleteOptimization.Page, ui.Form.CurrentTitle);
            Assert.Equal(CompleteOptimization.Recommended, CompleteOptimization.Levels[ui.Find<ChoiceChips>("complete-level").Selected]);

            TestUi.Find<ChoiceChips>(ui.Open("Nota do PC"), "wizard-use").Selected = 3;
            ui.Click("score-wizard");
            ui.Click("wizard-apply");
            Assert.True(ProductPreferences.Load().StreamMode);
        }
    }

    /// <summary>
    /// Preset chip 2 saves the full preset and colour index 2 saves ciano. With no FPS reading, the
    /// preview shows a dash for 1% low. The mini window button opens the mini window, and a second
    /// click closes it.
    /// </summary>
    [Fact]
    public void OsdSettingsAreSavedLoadedAndPreviewedFromAReading()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Monitor na tela");
            ui.Wait();
            TestUi.Find<ChoiceChips>(page, "osd-preset").Selected = 2;
            TestUi.Find<ComboBox>(page, "osd-color").SelectedIndex = 2;
            ui.Wait();
            OsdSettings saved = OsdMonitor.Load();
            Assert.Equal(OsdMonitor.PresetFull, saved.Preset);
            Assert.Equal("ciano", saved.Color);
            string preview = TestUi.Find<TextBox>(page, "osd-preview").Text;
            Assert.Contains("1% low —", preview);
            Assert.Contains("RAM ", preview);

            ui.Click("dashboard-mini");
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Name == "mini-window");
            ui.Click("dashboard-mini");
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Name == "mini-window");
        }
    }

    /// <summary>
    /// Corner index 3 puts the window at the bottom right of the working area, and opacity chip 0
    /// gives 0.6. The overlay text must match OsdMonitor.Text for the last live reading. Clicking
    /// again closes the window.
    /// </summary>
    [Fact]
    public void OsdMonitorShowsTheReadingInItsCornerAndClosesFromItsButton()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Monitor na tela");
            ui.Wait();
            TestUi.Find<ComboBox>(page, "osd-corner").SelectedIndex = 3;
            TestUi.Find<ChoiceChips>(page, "osd-opacity").Selected = 0;
            TestUi.Find<ComboBox>(page, "osd-ping").SelectedIndex = 0;
            ui.Click("osd-on");
            Form osd = Application.OpenForms["osd-window"];
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Assert.Equal(new Point(area.Right - osd.Width, area.Bottom - osd.Height), osd.Location);
            Assert.Equal(0.6, osd.Opacity, 2);
            Assert.Equal(OsdMonitor.Text(OsdMonitor.Load(), ui.Form.LastLive, null, null, DateTime.Now), TestUi.Find<Label>(osd, "osd-text").Text);
            ui.Click("osd-on");
            Assert.Null(Application.OpenForms["osd-window"]);
        }
    }

    /// <summary>
    /// Load replaces each invalid value with a fixed value: font 13 becomes 11, the corner becomes
    /// the first corner, opacity 50 becomes 86, and ping, preset and colour fall back to
    /// cloudflare, standard and verde. The overlay shows 8 GiB of 16 GiB as "8,0/16 GB" and a dash
    /// when there is no FPS.
    /// </summary>
    [Fact]
    public void OsdRefusesInvalidValuesAndBuildsTheOverlayText()
    {
        using (new TestUi(false))
        {
            OsdMonitor.Save(new OsdSettings { FontSize = 13, Corner = "meio", Opacity = 50, Ping = "x", Preset = "Tudo", Color = "roxo" });
            OsdSettings s = OsdMonitor.Load();
            Assert.Equal(11, s.FontSize);
            Assert.Equal(OsdMonitor.Corners[0], s.Corner);
            Assert.Equal(86, s.Opacity);
            Assert.Equal("cloudflare", s.Ping);
            Assert.Equal(OsdMonitor.PresetStandard, s.Preset);
            Assert.Equal("verde", s.Color);
        }
        var t = new TelemetrySnapshot
        {
            CpuPercent = 42,
            Memory = new MemoryTelemetry { UsedBytes = 8L << 30, TotalBytes = 16L << 30 },
            Hardware = new HardwareTelemetrySnapshot { CpuTemperatureCelsius = 65 }
        };
        t.Hardware.Gpus.Add(new GpuTelemetry { Name = "GPU", UsagePercent = 97, TemperatureCelsius = 70 });
        Assert.Equal("FPS —\r\nCPU 42%  65 °C\r\nGPU 97%  70 °C\r\nRAM 8,0/16 GB", OsdMonitor.Text(new OsdSettings(), t, null, null, DateTime.Now));
    }

    /// <summary>
    /// The CPU limit is 95. The first hot reading at minute 0 is silent, and 95 at minute 1 fires,
    /// so a reading equal to the limit counts as hot. A further hot reading at minute 2 is silent.
    /// At minute 29 the reading of 90 is under the limit. The reading of 96 at minute 31 is silent,
    /// and the one at minute 32 fires again. A drive reading of 5 GiB against 500 GiB alerts once
    /// and sends the user to the space page. The same reading 11 hours later is silent.
    /// </summary>
    [Fact]
    public void HealthAlertFiresAfterTwoHotChecksAndThenPauses()
    {
        var state = new AlertState();
        DateTime now = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Func<double?, int, List<HealthAlert>> check = (cpu, minutes) =>
            HealthAlerts.Check(new AlertReading { Cpu = cpu }, 95, 85, state, now.AddMinutes(minutes));
        Assert.Empty(check(96, 0));
        HealthAlert a = check(95, 1).Single();
        Assert.Equal("cpu", a.Key);
        Assert.Equal("Painel", a.Page);
        Assert.Empty(check(97, 2));
        Assert.Empty(check(90, 29));
        Assert.Empty(check(96, 31));
        Assert.Single(check(96, 32));

        var drive = new AlertReading();
        drive.Drives.Add(Tuple.Create("C:\\", 5L << 30, 500L << 30));
        Assert.Equal("O que ocupa espaço", HealthAlerts.Check(drive, 95, 85, state, now).Single().Page);
        Assert.Empty(HealthAlerts.Check(drive, 95, 85, state, now.AddHours(11)));
    }

    /// <summary>
    /// The RAM part runs here with no errors. The disk part is reported as not done. Running the
    /// check unlocks the checkup achievement.
    /// </summary>
    [Fact]
    public void StabilityCheckRunsTheRamPartHereAndReportsTheDiskTestAsUnavailable()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Checkup do PC");
            ui.Click("checkup-stability");
            string text = TestUi.Find<TextBox>(page, "checkup-stability-report").Text;
            Assert.StartsWith("CHECKUP DE ESTABILIDADE · BOM", text);
            Assert.Contains("✓ RAM: nenhum erro em ", text);
            Assert.Contains("– Disco: teste de gravação não feito (exige Windows)", text);
            Assert.Contains("checkup", Achievements.Parse(ProductPreferences.Load().Achievements));
        }
    }

    /// <summary>
    /// Stores blocks in memory and flips the low bit of byte 7 in the block whose index (position /
    /// block length) equals Corrupt. The block is cloned first, so the caller's buffer stays
    /// unchanged. The default of −1 matches no block.
    /// </summary>
    sealed class MemoryBlocks : IBlockFile
    {
        readonly MemoryStream data = new MemoryStream();
        internal int Corrupt = -1;
        public void Write(byte[] block)
        {
            if (data.Position / block.Length == Corrupt) block = (byte[])block.Clone();
            if (data.Position / block.Length == Corrupt) block[7] ^= 1;
            data.Write(block, 0, block.Length);
        }
        public void Rewind() { data.Position = 0; }
        public void Read(byte[] block) { data.Read(block, 0, block.Length); }
    }

    [Fact]
    public void BlockCheckCountsTheBlocksThatReadBackDifferent()
    {
        // Eight 4096-byte blocks are written and read back. Corrupting block 3 makes exactly one
        // block differ.
        Assert.Equal(0, StabilityCheck.VerifyBlocks(new MemoryBlocks(), 8, 4096, CancellationToken.None, null));
        Assert.Equal(1, StabilityCheck.VerifyBlocks(new MemoryBlocks { Corrupt = 3 }, 8, 4096, CancellationToken.None, null));
        StabilityReport r = StabilityCheck.Evaluate(0, 512, 1, null, null, new StabilityEvents(), false);
        Assert.Equal("ruim", r.Level);
    }

    /// <summary>
    /// A mouse down starts capture, and the key press that follows is saved. The 82 is the value of
    /// Keys.R. A shortcut already taken by game mode is refused, and the saved binding and the
    /// box's description stay on Ctrl+Alt+R.
    /// </summary>
    [Fact]
    public void HotkeyCaptureSavesAValidShortcutAndRefusesATakenOne()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Configurações");
            var box = TestUi.Find<HotkeyCapture>(page, "hotkey-ram");
            TestUi.Raise(box, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
            TestUi.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Alt | Keys.R));
            Assert.Equal("ram=3:82", ProductPreferences.Load().HotkeyBindings);
            // Ctrl+Shift+G is Game Mode's: the binding stays as it was.
            TestUi.Raise(box, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
            TestUi.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Shift | Keys.G));
            Assert.Equal("ram=3:82", ProductPreferences.Load().HotkeyBindings);
            Assert.Equal("Ctrl+Alt+R", box.AccessibleDescription);
        }
    }
}
