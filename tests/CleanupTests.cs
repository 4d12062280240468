/*
 * Tests for the cleanup and system-load pages. Page tests open a TestUi window, wait for it to
 * finish reading, click named controls and compare the page's texts with what the underlying calls
 * return on the same machine, so each assertion holds on and off Windows. Old creates aged files,
 * and WithTemp points the cleaned folders at folders under the test root for one delegate,
 * restoring the environment afterwards. Failure runs a call and returns the error text pages show,
 * so a refusal is expected only where the call itself refuses. The remaining tests feed fixed
 * inputs to the rule functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Temporary files, Windows cleanup, storage, memory, apps and RAM, background use, tasks, services and the weekly maintenance.</summary>
public class CleanupTests
{
    /// <summary>
    /// Creates the file and any missing folders, fills it with the given number of zero bytes, and
    /// sets both creation and write times 30 days back, so it is older than the 7-day age the scans
    /// use.
    /// </summary>
    static string Old(string folder, string name, int bytes)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-30));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-30));
        return path;
    }

    /// <summary>
    /// Runs with TEMP (the "user-temp" category) pointing at a sample folder and the other folders
    /// StorageManager cleans (LOCALAPPDATA, ProgramData, SystemRoot, USERPROFILE) at empty ones beside
    /// it, so no real cache of this PC is touched.
    /// </summary>
    static void WithTemp(string folder, Action body)
    {
        // TEMP must stay first: the loop gives index 0 the given folder and every other variable
        // an empty sibling named sample- plus the variable.
        string[] names = { "TEMP", "LOCALAPPDATA", "ProgramData", "SystemRoot", "USERPROFILE" };
        // Keeps the previous values, null included, so the finally restores exactly them even when
        // the body throws.
        string[] saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        for (int i = 0; i < names.Length; i++)
            Environment.SetEnvironmentVariable(names[i], i == 0 ? folder : Path.Combine(Path.GetDirectoryName(folder), "sample-" + names[i]));
        try { body(); }
        finally { for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]); }
    }

    /// <summary>
    /// Returns null when the call succeeds, otherwise the text ErrorHelp makes of the exception,
    /// which is the text the pages show.
    /// </summary>
    static string Failure(Func<object> call)
    {
        try { call(); return null; }
        catch (Exception ex) { return ErrorHelp.Text(ex); }
    }

    // ---- the jobs, from the pages ----

    [Fact]
    public void TemporaryFilesPreviewCleanAndAFileInUseStays()
    {
        using (TestUi ui = new TestUi())
        {
            string temp = Path.Combine(ui.Root, "temp");
            // Aged files of 1000, 500 and 300 bytes make 3 files and 1800 bytes in the user-temp
            // row and in the summary.
            string a = Old(temp, "a.tmp", 1000), b = Old(temp, Path.Combine("sub", "b.tmp"), 500), busy = Old(temp, "busy.tmp", 300);
            WithTemp(temp, delegate
            {
                Control page = ui.Open("Temporários");
                ui.Wait();
                ListViewItem row = TestUi.Find<CatalogList>(page, "temp-categories").Items.Cast<ListViewItem>().Single(i => ((CleanupCategory)i.Tag).Id == "user-temp");
                Assert.Equal(new[] { "Temporários do usuário", "3", FileRecycle.SizeText(1800) }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
                Assert.Equal("Dá para liberar " + FileRecycle.SizeText(1800) + " em 3 arquivo(s) com mais de 7 dia(s).", TestUi.Find<PageText>(page, "temp-summary").Text);

                // Holding busy.tmp open during cleaning leaves it behind. 1500 bytes in 2 files
                // are freed, the emptied sub folder is removed, and the result lists the kept file
                // with its in-use reason.
                using (new FileStream(busy, FileMode.Open, FileAccess.Read, FileShare.Read))
                    ui.Click("temp-clean");
                Assert.False(File.Exists(a) || File.Exists(b) || Directory.Exists(Path.Combine(temp, "sub")));
                Assert.True(File.Exists(busy));
                Assert.Equal("Liberado: " + FileRecycle.SizeText(1500) + " em 2 arquivo(s).\r\nFicaram 1 arquivo(s) (em uso ou sem permissão):\r\n• " + busy + " — Em uso por outro programa; fica para a próxima limpeza.",
                    TestUi.Find<TextBox>(page, "temp-result").Text);
            });
        }
    }

    [Fact]
    public void StorageListsThisMachinesDrivesWithFreeAndUsedSpace()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Armazenamento");
            ui.Wait();
            // Rows follow StorageVolume.Read by name and order. The first readable volume with a
            // size is checked for its total in the fourth column and for its used space, followed
            // by a parenthesis, in the fifth.
            List<StorageVolume> volumes = StorageVolume.Read();
            Assert.NotEmpty(volumes);
            ListViewItem[] rows = TestUi.Find<CatalogList>(page, "storage-volumes").Items.Cast<ListViewItem>().ToArray();
            Assert.Equal(volumes.Select(v => v.Name), rows.Select(r => r.Text));
            StorageVolume first = volumes.First(v => v.Error == null && v.Total > 0);
            ListViewItem shown = rows.First(r => r.Text == first.Name);
            Assert.Equal(FileRecycle.SizeText(first.Total), shown.SubItems[3].Text);
            Assert.StartsWith(FileRecycle.SizeText(first.Used) + " (", shown.SubItems[4].Text);
        }
    }

    [Fact]
    public void MemoryShowsThisMachineAndTheCleanupsGiveTheCodesOwnResult()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Memória");
            ui.Wait();
            LiveMeter meter = TestUi.Find<LiveMeter>(page, "memory-use");
            // The meter's text ends with this machine's total memory, and its percent lies between
            // 0.1 and 100.
            MemoryTelemetry m = SystemTelemetry.ReadLive(CancellationToken.None).Memory;
            Assert.EndsWith(" / " + FileRecycle.SizeText(m.TotalBytes), meter.Value);
            Assert.InRange(meter.Percent.Value, 0.1, 100);

            // Where MemoryDeep.Read is refused, the lists text and each of the three buttons must
            // show that exact refusal; otherwise the one-click cleanup must report free RAM
            // gained.
            string refused = Failure(() => MemoryDeep.Read());
            TextBox result = TestUi.Find<TextBox>(page, "memory-result");
            if (refused != null)
            {
                Assert.Equal(refused, TestUi.Find<PageText>(page, "memory-lists").Text);
                foreach (string button in new[] { "memory-oneclick", "memory-deep-run", "memory-deep-standby" })
                {
                    // Clearing the box first proves that each click wrote the text itself.
                    result.Text = "";
                    ui.Click(button);
                    Assert.Equal(refused, result.Text);
                }
            }
            else
            {
                ui.Click("memory-oneclick");
                Assert.Contains("de RAM livre", result.Text);
            }

            // Choosing the second chip saves AutoRam as on at once.
            TestUi.Find<BelmeLix.ChoiceChips>(page, "memory-autoram").Selected = 1;
            Assert.True(ProductPreferences.Load().AutoRam);
        }
    }

    [Fact]
    public void AppsAndRamGroupsThisMachinesProcessesAndClosesOne()
    {
        using (TestUi ui = new TestUi())
        {
            // A copy of sleep with a name of its own, so closing its group closes nothing else.
            string name = "sleep" + Guid.NewGuid().ToString("N").Substring(0, 8), exe = Path.Combine(ui.Root, name);
            Process sleeper = TestUi.StartSleep(exe, 300);
            try
            {
                Control page = ui.Open("Apps e RAM");
                ui.Wait();
                CatalogList list = TestUi.Find<CatalogList>(page, "apps-list");
                ProcessGroup[] groups = list.Items.Cast<ListViewItem>().Select(i => (ProcessGroup)i.Tag).ToArray();
                // Group names stay distinct even when case is ignored, and the group named after
                // the sleep copy holds its process and can be closed.
                Assert.Equal(groups.Length, groups.Select(g => g.Name.ToLowerInvariant()).Distinct().Count());
                ProcessGroup sleep = groups.Single(g => g.Name == name);
                Assert.Contains(sleeper.Id, sleep.Processes.Select(p => p.Id));
                Assert.True(sleep.CanClose);

                // This app's own process is protected: no question, nothing closed.
                ListViewItem own = list.Items.Cast<ListViewItem>().Single(i => ((ProcessGroup)i.Tag).Processes.Any(p => p.Id == Process.GetCurrentProcess().Id));
                // The row holding this test's own process is marked as the app itself in the fifth
                // column, and trying to close it opens no confirmation overlay.
                Assert.Equal("O próprio BelmeLix", own.SubItems[4].Text);
                own.Selected = true;
                ui.Click("apps-close");
                Assert.Empty(ui.Form.Controls.Find("confirm-overlay", true));

                own.Selected = false;
                // Closing the sleep copy's group asks for confirmation. After confirm-ok the
                // process has exited, a toast names the group, and the re-read list no longer
                // holds it.
                list.Items.Cast<ListViewItem>().Single(i => ((ProcessGroup)i.Tag).Name == name).Selected = true;
                ui.Click("apps-close");
                ui.Click("confirm-ok");
                Assert.True(sleeper.HasExited);
                Assert.Equal(name + " foi fechado.", ui.ToastText());
                Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => ((ProcessGroup)i.Tag).Processes.Any(p => p.Id == sleeper.Id));
            }
            finally { TestUi.Stop(sleeper); }
        }
    }

    [Fact]
    public void BackgroundHunterMeasuresWithProgressAndStops()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Consumo em segundo plano");
            DalbedexProgressBar bar = TestUi.Find<DalbedexProgressBar>(page, "hunter-progress");
            // PerformClick starts the measurement; the test waits up to 10000 ms for the progress
            // bar to move, then stops it.
            TestUi.Find<Button>(page, "hunter-start").PerformClick();
            TestUi.WaitFor(() => bar.Value > 0, 10000);
            ui.Click("hunter-stop");
            string summary = TestUi.Find<PageText>(page, "hunter-summary").Text;
            // The summary has a fixed shape, and the number in its last sentence, cut out after
            // the final ". ", must equal the count of findings rows.
            Assert.Matches(@"^\d+ processos medidos em \d+ s\. Processador: .+ no total, .+ em segundo plano\. \d+ achado\(s\)\.$", summary);
            Assert.Equal(int.Parse(summary.Substring(summary.LastIndexOf(". ") + 2).Split(' ')[0]), TestUi.Find<CatalogList>(page, "hunter-findings").Items.Count);
        }
    }

    [Fact]
    public void EveryBackgroundRuleThatNamesASettingOpensTheSettingsPage()
    {
        using (TestUi ui = new TestUi())
        {
            // For each rule tied to a setting, a one-row findings list with that rule's feature is
            // built by hand and the open button is pressed. The window must then show the panel of
            // the setting with that id, and the feature id is the failure message.
            foreach (HunterRule rule in BackgroundHunter.Rules.Where(r => r.Feature != null))
            {
                // The page is reopened on each pass because the open button navigates away from
                // it.
                CatalogList list = TestUi.Find<CatalogList>(ui.Open("Consumo em segundo plano"), "hunter-findings");
                list.Items.Clear();
                list.Items.Add(new ListViewItem(rule.Title) { Tag = new HunterFinding { Feature = rule.Feature, Explain = rule.Explain } }).Selected = true;
                ui.Click("hunter-open");
                WindowsSetting setting = WindowsSettings.All().FirstOrDefault(s => s.Id == rule.Feature);
                Assert.True(setting != null && ui.Form.CurrentTitle == setting.Panel, rule.Feature);
            }
        }
    }

    [Fact]
    public void WeeklyMaintenanceRunsFromItsArgumentAndThePageShowsTheReport()
    {
        using (TestUi ui = new TestUi())
        {
            string temp = Path.Combine(ui.Root, "temp");
            // An aged 2048-byte file and one written now; only the aged file should be removed.
            string old = Old(temp, "old.tmp", 2048), fresh = Path.Combine(temp, "new.tmp");
            File.WriteAllText(fresh, "x");
            Control page = ui.Open("Manutenção automática");
            ui.Wait();
            Assert.Equal("A manutenção automática ainda não rodou neste PC.", TestUi.Find<TextBox>(page, "maintenance-last").Text);
            // The scheduled run is a process of its own: its temporary folder is the process's (TMPDIR, no TEMP), its data folder this test's.
            WithTemp(temp, delegate
            {
                // Runs the built program under mono with --maintenance as a process of its own,
                // which must exit with 0.
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --maintenance") { UseShellExecute = false };
                // Removing TEMP and setting TMPDIR makes the child's temporary folder the test
                // folder, and XDG_DATA_HOME puts its data, history included, under the test root.
                start.EnvironmentVariables.Remove("TEMP");
                start.EnvironmentVariables["TMPDIR"] = temp;
                start.EnvironmentVariables["XDG_DATA_HOME"] = ui.Root;
                using (Process run = Process.Start(start)) { run.WaitForExit(); Assert.Equal(0, run.ExitCode); }
            });
            // Points this process at the child's data folder so the history it wrote can be read.
            App.DataRoot = Path.Combine(ui.Root, "BelmeLix");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            Record r = App.HistoryView().Single(x => x.Kind == "Manutenção agendada");
            Assert.Equal("concluída", r.Status);
            Assert.StartsWith("Limpeza automática de temporários concluída. ", r.Message);
            // The logged run freed exactly the aged file's 2048 bytes.
            Assert.Equal(2048, r.Result.BytesFreed);

            // Opening another page and coming back makes the page read the last report again.
            ui.Open("Painel");
            ui.Open("Manutenção automática");
            ui.Wait();
            string report = TestUi.Find<TextBox>(page, "maintenance-last").Text;
            Assert.Contains(r.Message, report);
            Assert.Contains("Liberado: " + FileRecycle.SizeText(2048) + " em 1 arquivo(s).", report);
            // Off Windows the schedule starts off, enabling it shows the same refusal that
            // ScheduledMaintenance.Enable gives directly, and the preference stays off.
            if (!App.IsWindows)
            {
                Assert.Equal("Desligada.", TestUi.Find<PageText>(page, "maintenance-status").Text);
                ui.Click("maintenance-enable");
                Assert.Equal(Failure(() => { ScheduledMaintenance.Enable(); return null; }), ui.ToastText());
                Assert.False(ProductPreferences.Load().WeeklyMaintenance);
            }
        }
    }

    [Fact]
    public void WindowsCleanupTasksAndServicePauseShowTheCodesOwnResult()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Faxina do Windows");
            ui.Wait();
            List<WindowsCleanupState> states = WindowsCleanup.Scan();
            ListViewItem[] rows = TestUi.Find<CatalogList>(page, "wincleanup-items").Items.Cast<ListViewItem>().ToArray();
            // Rows follow WindowsCleanup.Items in order, and each item that Scan finds absent is
            // marked as not existing.
            Assert.Equal(WindowsCleanup.Items.Select(i => i.Name), rows.Select(r => r.Text));
            foreach (WindowsCleanupState s in states.Where(s => !s.Present))
                Assert.Equal("Não existe neste Windows", rows.Single(r => ((WindowsCleanupItem)r.Tag).Id == s.Id).SubItems[1].Text);
            // On Windows the run would really clean this PC (cleanmgr): it is clicked only where no item exists.
            if (!App.IsWindows)
            {
                // Off Windows nothing chosen exists, so the run is logged as without changes with
                // every step ignored, and its message appears in the result box.
                ui.Click("wincleanup-run");
                ui.Click("confirm-ok");
                Record r = App.HistoryView().Single(x => x.Kind == WindowsCleanup.Page);
                Assert.Contains(r.Message, TestUi.Find<TextBox>(page, "wincleanup-result").Text);
                Assert.Equal("sem alterações", r.Status);
                Assert.Equal("Nenhum item escolhido existe neste Windows.", r.Message);
                Assert.All(r.Steps, s => Assert.Equal("ignorado", s.Status));
            }

            page = ui.Open("Tarefas agendadas");
            ui.Wait();
            // The tasks list has as many rows as ScheduledTasks.Scan returns.
            Assert.Equal(ScheduledTasks.Scan().Count, TestUi.Find<CatalogList>(page, "tasks-list").Items.Count);

            page = ui.Open("Pausar serviços");
            ui.Wait();
            // The pause page shows either Scan's own refusal or one row per service it returns.
            string refused = Failure(() => ServicePause.Scan());
            if (refused != null) Assert.Equal(refused, TestUi.Find<PageText>(page, "pause-summary").Text);
            else Assert.Equal(ServicePause.Scan().Count, TestUi.Find<CatalogList>(page, "pause-services").Items.Count);
        }
    }

    [Fact]
    public void TasksChangeIsCheckedByValidateThenReachesTheTaskScheduler()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Tarefas agendadas");
            ui.Wait();
            // No rows, a repeated id, an id of the wrong shape, then a valid change.
            string[][] ticked = { new string[0], new[] { "t0000000a", "t0000000a" }, new[] { "t000000zz" }, new[] { "t0000000a" } };
            string[] said = { "Seleção de tarefas agendadas inválida.", "Seleção de tarefas agendadas inválida.", "Tarefa agendada inválida.", "Este recurso só funciona no Windows. Ajuste disponível no Windows." };
            for (int i = 0; i < ticked.Length; i++)
            {
                CatalogList list = TestUi.Find<CatalogList>(page, "tasks-list");
                list.Items.Clear();
                // Rows added by hand, checked and writable, replace whatever the page read.
                foreach (string id in ticked[i]) list.Items.Add(new ListViewItem(id) { Tag = new ProgramTask { Id = id, Writable = true }, Checked = true });
                ui.Click("tasks-disable");
                // Empty and duplicate selections fail as a whole, a malformed id fails on its own,
                // and a valid one reaches the scheduler and gets the Windows-only answer.
                Assert.EndsWith(said[i], TestUi.Find<TextBox>(page, "tasks-result").Text);
            }
        }
    }

    [Fact]
    public void ServicePauseIsCheckedByParseNamesThenReachesTheServices()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Pausar serviços");
            ui.Wait();
            // Spooler is never paused: the whole list is refused before SysMain stops.
            string[][] ticked = { new[] { "SysMain", "Spooler" }, new[] { "SysMain" } };
            string[] said = { "Serviço fora da lista que pode ser pausado: Spooler", "Este recurso só funciona no Windows." };
            for (int i = 0; i < ticked.Length; i++)
            {
                CatalogList list = TestUi.Find<CatalogList>(page, "pause-services");
                list.Items.Clear();
                // Checked rows made by hand replace the page's own.
                foreach (string name in ticked[i]) list.Items.Add(new ListViewItem(name) { Tag = new PausableService { Name = name }, Checked = true });
                ui.Click("pause-run");
                Assert.Contains(said[i], TestUi.Find<PageText>(page, "pause-result").Text);
                // After each attempt no service is recorded as paused, so the refused list stopped
                // nothing.
                Assert.Empty(ServicePause.Paused());
            }
        }
    }

    // ---- the rules underneath ----

    [Fact]
    public void BackgroundAnalysisTurnsTwoSnapshotsIntoFindingsByItsRules()
    {
        // Builds a HunterSample from name, creation stamp, CPU time, I/O bytes and private memory;
        // an unchanged Created value across the two snapshots marks the same process.
        Func<string, long, long, long, long, HunterSample> s = (name, created, cpu, io, priv) => new HunterSample { Name = name, Created = created, Cpu = cpu, Io = io, Private = priv };
        var before = new Dictionary<int, HunterSample> {
            { 10, s("compattelrunner", 1, 0, 0, 0) }, { 11, s("belmelix", 1, 0, 0, 0) }, { 12, s("chrome", 1, 0, 0, 0) },
            { 13, s("quiet", 1, 0, 0, 0) }, { 14, s("onedrive", 1, 0, 0, 0) }, { 15, s("werfault", 1, 0, 0, 0) }, { 16, s("svchost", 1, 0, 0, 0) } };
        var after = new Dictionary<int, HunterSample> {
            { 10, s("compattelrunner", 1, 1000000, 0, 0) }, { 11, s("belmelix", 1, 1000000, 0, 0) }, { 12, s("chrome", 1, 5000000, 0, 0) },
            { 13, s("quiet", 1, 100000, 0, 0) }, { 14, s("onedrive", 1, 0, 0, 200L << 20) }, { 15, s("werfault", 2, 9000000, 0, 0) },
            { 16, s("svchost", 1, 2000000, 4L << 20, 0) } };
        // 10 s on one processor: 1e6 units of 100 ns are 1 %.
        HunterReport report = BackgroundHunter.Analyze(before, after, 10, 1, new Dictionary<string, int> { { "DiagTrack", 16 } }, new HashSet<int> { 12 }, 11);
        // Findings come in this order: pid 16, which hosts DiagTrack, with 4 MiB of I/O over 10 s,
        // or 0.4 MiB per second; then pid 10; then pid 14 with its 200 MiB of private memory. Pid
        // 13 at 0.1 % makes no finding.
        Assert.Equal(new[] { "diagtrack", "compat", "onedrive" }, report.Findings.Select(f => f.Key));
        Assert.Equal(6, report.Processes);
        Assert.Equal(9.1, report.TotalCpu, 6);
        Assert.Equal(3.1, report.BackgroundCpu, 6);
        Assert.Equal("svchost (DiagTrack)", report.Findings[0].Names.Single());
        Assert.Equal(0.4 * 1048576, report.Findings[0].IoPerSecond, 3);

        // With Discord's window open, Spotify hidden in the tray is still background use, while
        // Steam's web helper goes with Steam's open window.
        before = new Dictionary<int, HunterSample> { { 1, s("discord", 1, 0, 0, 0) }, { 2, s("spotify", 1, 0, 0, 0) }, { 3, s("steam", 1, 0, 0, 0) }, { 4, s("steamwebhelper", 1, 0, 0, 0) } };
        after = new Dictionary<int, HunterSample> { { 1, s("discord", 1, 0, 0, 0) }, { 2, s("spotify", 1, 5000000, 0, 0) }, { 3, s("steam", 1, 0, 0, 0) }, { 4, s("steamwebhelper", 1, 3000000, 0, 0) } };
        // Pids 1 and 3 have windows. Pid 2's 5e6 units, 5 %, count as background and form the
        // tray-apps finding, while pid 4's 3 % is not counted in the background total.
        report = BackgroundHunter.Analyze(before, after, 10, 1, new Dictionary<string, int>(), new HashSet<int> { 1, 3 }, 0);
        Assert.Equal(new[] { "tray-apps" }, report.Findings.Select(f => f.Key));
        Assert.Equal(5.0, report.BackgroundCpu, 6);
    }

    [Fact]
    public void ScanRefusesUnknownCategoriesCountsOnlyOldFilesAndSkipsLinks()
    {
        using (TestUi ui = new TestUi(false))
        {
            string temp = Path.Combine(ui.Root, "temp"), outside = Path.Combine(ui.Root, "outside");
            Old(temp, "old.tmp", 10);
            File.WriteAllText(Path.Combine(temp, "new.tmp"), "x");
            string kept = Old(outside, "kept.txt", 10);
            // A symbolic link inside the temp folder points to a folder outside it that holds an
            // aged file.
            Process.Start("ln", "-s \"" + outside + "\" \"" + Path.Combine(temp, "link") + "\"").WaitForExit();
            WithTemp(temp, delegate
            {
                // One unknown category refuses the whole scan.
                Assert.Throws<ArgumentException>(() => StorageManager.Scan(new[] { "user-temp", "nope" }, 0, CancellationToken.None));
                // With age 7 only the aged file is listed; with age 0 the fresh one joins it, and
                // the link appears in neither.
                Assert.Equal(new[] { "old.tmp" }, StorageManager.Scan(new[] { "user-temp" }, 7, CancellationToken.None).Categories[0].Paths.Select(Path.GetFileName));
                CleanupPreview all = StorageManager.Scan(new[] { "user-temp" }, 0, CancellationToken.None);
                Assert.Equal(new[] { "new.tmp", "old.tmp" }, all.Categories[0].Paths.Select(Path.GetFileName).OrderBy(n => n));
                // Deleting everything the age-0 preview listed leaves the file behind the link in
                // place.
                StorageManager.Execute(all, false, CancellationToken.None, null);
            });
            Assert.True(File.Exists(kept));
        }
    }

    [Fact]
    public void CleanupTouchesOnlyPreviewedFilesAndRecycleIsRefusedOffWindows()
    {
        using (TestUi ui = new TestUi(false))
        {
            string temp = Path.Combine(ui.Root, "temp");
            string a = Old(temp, "a.tmp", 100), gone = Old(temp, "gone.tmp", 100);
            WithTemp(temp, delegate
            {
                // The preview is taken before late.tmp exists and before gone.tmp is deleted.
                CleanupPreview preview = StorageManager.Scan(new[] { "user-temp" }, 0, CancellationToken.None);
                string late = Old(temp, "late.tmp", 100);
                File.Delete(gone);
                // Off Windows the second argument asks for the recycle bin; late.tmp survives
                // because the preview never held it.
                CleanupResult r = StorageManager.Execute(preview, !App.IsWindows, CancellationToken.None, null);
                Assert.True(File.Exists(late));
                if (App.IsWindows) return;
                Assert.True(File.Exists(a));
                ActionOutcome refused = r.Actions.Single();
                Assert.Equal(new object[] { a, "falhou", "A Lixeira só existe no Windows." }, new object[] { refused.Path, refused.State, refused.Message });
                // Only a.tmp is reported, refused because the bin exists only on Windows. The
                // vanished file adds no action, nothing is freed, and one file is left.
                Assert.Equal(new long[] { 0, 0, 1 }, new long[] { r.Files, r.BytesRecycled, r.Left });
            });
        }
    }

    [Theory]
    [InlineData(85.0, false, 30, true)]
    [InlineData(84.9, false, 60, false)]
    [InlineData(95.0, true, 60, false)]
    [InlineData(95.0, false, 29, false)]
    public void AutoRamRunsOnlyAboveItsLimitOutsideGamesAfterItsPause(double used, bool game, int minutesSince, bool runs)
    {
        DateTime now = new DateTime(2025, 1, 1, 12, 0, 0);
        // ShouldRun needs at least 85 % in use, no game and at least 30 minutes since the last
        // run; 84.9 %, a game or 29 minutes each stop it.
        Assert.Equal(runs, AutoRam.ShouldRun(used, game, now.AddMinutes(-minutesSince), now));
    }

    [Fact]
    public void MemoryListsReadTheirWordsAndTheDeltaKeepsItsSign()
    {
        long[] words = Enumerable.Range(1, 13).Select(i => (long)i).ToArray();
        // Thirteen words valued 1 to 13 with 4096-byte pages: words 0 to 3 give Zero, Free,
        // Modified and ModifiedNoWrite as 1 to 4 pages.
        MemoryLists m = MemoryDeep.Parse(words, 4096, 0, 0);
        Assert.Equal(new long[] { 1, 2, 3, 4 }, new[] { m.Zero, m.Free, m.Modified, m.ModifiedNoWrite }.Select(v => v / 4096));
        // Word 4 is not a list; 5..12 are the standby priorities.
        Assert.Equal(Enumerable.Range(6, 8).Sum() * 4096L, m.Standby);
        MemoryLists less = MemoryDeep.Parse(new long[13], 4096, 0, 0);
        // Against an all-zero reading, the free RAM difference is 3 pages, Zero plus Free of m. It
        // gets a minus sign when the second reading has less and a plus when it has more.
        Assert.Equal("−" + SystemTelemetry.Format(3 * 4096) + " de RAM livre", MemoryDeep.Delta(m, less));
        Assert.StartsWith("+", MemoryDeep.Delta(less, m));
    }

    [Theory]
    [InlineData("")]
    [InlineData("setup-temp,setup-temp")]
    [InlineData("setup-temp,nope")]
    public void WindowsCleanupRefusesABadSelection(string payload)
    {
        // An empty payload, a repeated id or an unknown id each throw ArgumentException.
        Assert.Throws<ArgumentException>(() => WindowsCleanup.ParseIds(payload));
    }

    [Fact]
    public void OldDriverFoldersKeepTheNewestOfEachFamily()
    {
        DateTime t = new DateTime(2024, 1, 1);
        var folders = new[] {
            Tuple.Create(@"C:\D\nv_disp.inf_amd64_0000000000000001", t), Tuple.Create(@"C:\D\nv_disp.inf_amd64_0000000000000002", t.AddDays(9)),
            Tuple.Create(@"C:\D\other.inf_amd64_00000000000000aa", t), Tuple.Create(@"C:\D\not-a-driver", t) };
        // Folders of one driver family keep only the newest by time, so the older of the two
        // matching folders is returned; a family with a single folder and a name without the
        // driver pattern are both left out.
        Assert.Equal(new[] { @"C:\D\nv_disp.inf_amd64_0000000000000001" }, WindowsCleanup.OlderDriverFolders(folders));
    }

    [Theory]
    [InlineData(1, 18, "/d MON /st 18:00")]
    [InlineData(9, 13, "/d SUN /st 12:00")]
    public void MaintenanceTaskRunsTheAppWithItsArgumentAtAValidDayAndHour(int day, int hour, string when)
    {
        // CreateArgs quotes the program path inside the /tr value and adds --maintenance. Day 1 at
        // hour 18 becomes Monday at 18:00, while day 9 at hour 13 comes out as Sunday at 12:00.
        string args = ScheduledMaintenance.CreateArgs(@"C:\Program Files\BelmeLix\BelmeLix.exe", day, hour);
        Assert.Contains("/tr \"\\\"C:\\Program Files\\BelmeLix\\BelmeLix.exe\\\" --maintenance\"", args);
        Assert.Contains(when, args);
    }

    [Theory]
    [InlineData("")]
    [InlineData("Spooler")]
    [InlineData("bad name")]
    [InlineData("SysMain,sysmain")]
    public void ServicePauseRefusesNamesOutsideItsList(string payload)
    {
        // Refused each: an empty payload, a service outside the pausable list, a name with a
        // space, and the same name twice in different case.
        Assert.Throws<ArgumentException>(() => ServicePause.ParseNames(payload));
    }

    [Theory]
    [InlineData(@"\Google\GoogleUpdateTaskMachineUA", "", "updater")]
    [InlineData(@"\NVIDIA\NvTmRep_CrashReport1", "update.exe", "telemetry")]
    [InlineData(@"\Backup\Nightly", "backup.exe", "")]
    public void ScheduledTasksAreClassifiedTelemetryFirst(string path, string command, string kind)
    {
        // Classify checks telemetry before updates. The second case has an update command but a
        // crash-report task name and is telemetry, an update task with no command is updater, and
        // the backup task gets an empty kind.
        Assert.Equal(kind, ScheduledTasks.Classify(path, command));
    }
}
