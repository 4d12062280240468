/*
 * Tests the settings catalogue, its pages and its apply/undo engine. Some tests drive the real
 * pages through TestUi, and others call App, FeatureCatalog, ExtraSettings, SettingsDrift and
 * WorkRequest directly. Registry writes go through RegistryCleanup, which wipes the key first and
 * removes what the test created at the end, so each run starts with the values absent. On this PC
 * the catalogue cannot confirm a compatible Windows, so many assertions expect that refusal rather
 * than a change. The elevated copy tests start the built program again as a child process, sharing
 * one data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelmeLix;
using Microsoft.Win32;
using Xunit;

/// <summary>The settings catalogue and engine, their pages, the history with undo and the Painel impact card.</summary>
public class SettingsTests
{
    /// <summary>
    /// Catalogue id of the mouse acceleration setting used throughout; MouseValues are the three
    /// values its items write under Control Panel\Mouse, and the tests read all three to check
    /// apply and undo.
    /// </summary>
    const string Mouse = "set-perf-mouse-acceleration";
    static readonly string[] MouseValues = { "MouseSpeed", "MouseThreshold1", "MouseThreshold2" };

    // ---- the jobs, from the pages ----

    [Fact]
    public void PanelPagesShowTheStateOfEverySettingAndThisPcRefusesToApply()
    {
        // For each of the five category pages, every catalogue feature of that category must have
        // a row whose status starts with its detected label.
        using (TestUi ui = new TestUi())
        {
            Machine machine = App.ScanHardware();
            // Each tuple pairs the page title, which is also the feature Category, with the prefix
            // of that page's control names.
            foreach (var panel in new[] { Tuple.Create("Desempenho máximo", "perf"), Tuple.Create("Jogos", "games"), Tuple.Create("Privacidade", "privacy"), Tuple.Create("Personalizar Windows", "custom"), Tuple.Create("Serviços", "services") })
            {
                Control page = ui.Open(panel.Item1);
                ui.Wait();
                List<FeatureDefinition> features = FeatureCatalog.All().Where(f => f.Category == panel.Item1).ToList();
                Assert.NotEmpty(features);
                foreach (FeatureDefinition f in features)
                {
                    // Row names are prefix + "-setting-" + id, for example
                    // "perf-setting-set-perf-mouse-acceleration" for the mouse setting on the
                    // performance page.
                    DalbedexSettingRow row = TestUi.Find<DalbedexSettingRow>(page, panel.Item2 + "-setting-" + f.FeatureId);
                    Assert.StartsWith(f.Detect().Label, row.StatusText);
                    // Off Windows the services do not exist here, and the services page hides them.
                    Assert.Equal(panel.Item1 != "Serviços", row.Included);
                    // Only included rows show a summary, and it starts with the compatibility text
                    // for the scanned machine.
                    if (row.Included) Assert.StartsWith(f.Compatibility(machine), row.Summary);
                }
                // With no service readable here, the status reports zero read and every feature of
                // the page as hidden.
                if (panel.Item1 == "Serviços")
                    Assert.Equal("0 serviço(s) lidos neste PC; " + features.Count + " não existem aqui e ficam ocultos.", TestUi.Find<PageText>(page, "services-status").Text);
            }

            Control games = ui.Open("Jogos");
            FeatureDefinition first = FeatureCatalog.All().First(f => f.Category == "Jogos");
            DalbedexSettingRow gameRow = TestUi.Find<DalbedexSettingRow>(games, "games-setting-" + first.FeatureId);
            // Selects the side opposite to the current state: true when the state is false or
            // unknown (null), false when it is true, so there is always a pending change for the
            // apply.
            TestUi.Find<DalbedexSegmentedControl>(games, "games-switch-" + first.FeatureId).SelectDesired(first.Detect().CurrentState != true);
            ui.Click("games-apply");
            // The apply is refused with the compatibility message in the row summary.
            Assert.StartsWith("Não aplicado: Não foi possível confirmar um Windows compatível.", gameRow.Summary);
            // After the refusal, the switch no longer holds a pending choice.
            Assert.False(TestUi.Find<DalbedexSegmentedControl>(games, "games-switch-" + first.FeatureId).Pending);

            // The info button leads, once confirmed, to a restore, which is refused the same way
            // and names the feature in front of the reason.
            TestUi.Find<Button>(games, "games-info-" + first.FeatureId).PerformClick();
            ui.Click("confirm-ok");
            Assert.StartsWith("Não restaurado: " + first.DisplayName + ": Não foi possível confirmar um Windows compatível.", gameRow.Summary);

            ui.Open("Desempenho máximo");
            ui.Click("perf-recommended");
            // The recommended action finds nothing to change here and says so in a toast instead
            // of applying.
            Assert.Equal("Nenhum item recomendado para mudar neste PC.", ui.ToastText());
        }
    }

    [Fact]
    public void OptimizationsListsEverySettingSearchesAndOpensItsPage()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Otimizações");
            ui.Wait();
            CatalogList list = TestUi.Find<CatalogList>(page, "optimizations-list");
            Machine machine = App.ScanHardware();
            // The list at first holds exactly the features Visible accepts with an empty search
            // and these flags.
            Assert.Equal(FeatureCatalog.All().Count(f => FeatureCatalog.Visible(f, "", false, true, machine)), list.Items.Count);
            // No item of risk "avançado" shows in the default listing.
            Assert.DoesNotContain(list.Items.Cast<ListViewItem>(), i => ((MainForm.SettingLine)i.Tag).Feature.Risk == "avançado");

            // Setting the search text filters the list at once, and every remaining line must
            // still pass Visible for "mouse".
            TestUi.Find<TextBox>(page, "optimizations-search").Text = "mouse";
            Assert.NotEmpty(list.Items);
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.True(FeatureCatalog.Visible(((MainForm.SettingLine)i.Tag).Feature, "mouse", false, true, machine)));
            ListViewItem mouse = list.Items.Cast<ListViewItem>().First(i => i.Text == FeatureCatalog.Resolve(Mouse).DisplayName);
            // Columns after the name: category, detected label, then the compatibility text.
            Assert.Equal(new[] { "Desempenho máximo", FeatureCatalog.Resolve(Mouse).Detect().Label, "Não foi possível confirmar um Windows compatível." }, mouse.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(s => s.Text));

            // The second compatibility chip leaves no line here; the count is measured against the
            // whole catalogue, not against the visible features.
            TestUi.Find<ChoiceChips>(page, "optimizations-compatible").Selected = 1;
            Assert.Empty(list.Items);
            Assert.Equal("0 de " + FeatureCatalog.All().Count + " ajustes.", TestUi.Find<PageText>(page, "optimizations-count").Text);

            TestUi.Find<ChoiceChips>(page, "optimizations-compatible").Selected = 0;
            // Opening a selected line navigates to the page of its category.
            list.Items.Cast<ListViewItem>().First(i => i.Text == FeatureCatalog.Resolve(Mouse).DisplayName).Selected = true;
            ui.Click("optimizations-open");
            Assert.Equal("Desempenho máximo", ui.Form.CurrentTitle);
        }
    }

    [Fact]
    public void EngineAppliesVerifiesAndUndoesARegistrySetting()
    {
        using (new TestUi(false))
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
            // With the key removed by the cleanup, the absent values read as enabled.
            Assert.Equal(FeatureState.Enabled, f.Detect().State);
            Record applied = ApplyMouse(false, f.DisplayName);
            Assert.Equal("aplicado", applied.Status);
            Assert.Equal("Gravado e conferido no Windows.", applied.Steps.Single().Message);
            // Verify(false) reads the registry back and confirms the off side now stands.
            Assert.True(f.Verify(false));
            Assert.Equal("0", MouseValue("MouseSpeed"));
            // The key had no values before, so each saved Before is a deletion, and undo removes
            // the values rather than rewriting them.
            Assert.All(applied.Values, v => Assert.True(v.Before.Delete));
            // The first apply also stores the original state of the feature.
            Assert.NotNull(FeatureOriginalStore.Read(f.FeatureId));

            // A second identical apply finds every value already set and writes nothing.
            Record again = ApplyMouse(false, f.DisplayName);
            Assert.Equal("sem alterações", again.Status);
            Assert.Equal("já configurado", again.Steps.Single().Status);

            // Undo produces its own record that points back through UndoOf; the undone record is
            // then marked, and undoing it again throws.
            Record undo = App.Undo(applied.Id);
            Assert.Equal("desfeito", undo.Status);
            Assert.Equal(applied.Id, undo.UndoOf);
            Assert.All(MouseValues, n => Assert.Null(MouseValue(n)));
            Assert.True(App.History().Single(r => r.Id == applied.Id).Undone);
            Assert.Throws<InvalidOperationException>(() => App.Undo(applied.Id));
        }
    }

    [Fact]
    public void ChangesPageListsWhatWasAppliedAndUndoBringsTheFirstValueBack()
    {
        using (TestUi ui = new TestUi())
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
            // Two batches on the same setting, off then on, leave MouseSpeed at "1".
            Record off = ApplyMouse(false, "Desligar aceleração");
            Record on = ApplyMouse(true, "Ligar aceleração");
            Assert.Equal("1", MouseValue("MouseSpeed"));

            Control page = ui.Open("O que o app mudou");
            ui.Wait();
            CatalogList list = TestUi.Find<CatalogList>(page, "changes-list");
            // The list shows the newest change first.
            Assert.Equal(new[] { "Ligar aceleração", "Desligar aceleração" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal("aplicado", i.SubItems[3].Text));

            // From the older line on: the newer change is undone first, then the older one.
            list.Items[1].Selected = true;
            ui.Click("changes-undo-since");
            // The confirmation lists the changes in the order they will be undone, newest first.
            Assert.Equal("Volta ao valor de antes:\r\nLigar aceleração\r\nDesligar aceleração", ui.Find<Control>("confirm-text").Text);
            ui.Click("confirm-ok");
            Assert.All(MouseValues, n => Assert.Null(MouseValue(n)));
            Assert.Equal("2 alteração(ões) de volta ao valor de antes.", ui.ToastText());
            // Two undo records join the list, and each original line is relabelled as undone
            // later.
            Assert.Equal(4, list.Items.Count);
            Assert.Equal(2, list.Items.Cast<ListViewItem>().Count(i => i.SubItems[3].Text == "aplicado · desfeito depois"));
            Assert.Equal(2, list.Items.Cast<ListViewItem>().Count(i => i.SubItems[3].Text == "desfeito"));

            // A "Desfazer" row, when only such rows are left to undo, still goes back on its own.
            list.Items[0].Selected = true;
            ui.Click("changes-undo-one");
            // The newest line is now the undo of the off batch; undoing it brings back what it
            // removed, the off values of "0".
            Assert.Equal("Volta ao valor de antes:\r\nDesfazer: Desligar aceleração", ui.Find<Control>("confirm-text").Text);
            ui.Click("confirm-ok");
            Assert.Equal("1 alteração(ões) de volta ao valor de antes.", ui.ToastText());
            Assert.All(MouseValues, n => Assert.Equal("0", MouseValue(n)));
        }
    }

    [Fact]
    public void SettingsUndoneOutsideTheAppAreAskedAboutOnceAtTheNextStart()
    {
        using (TestUi ui = new TestUi(false))
        {
            FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
            // Writes by hand the report a previous drift check would leave, naming the mouse
            // setting with target off.
            AtomicStore.Write(SettingsDrift.FilePath, App.Json.Serialize(new SettingsDrift.Report { Checked = DateTime.UtcNow.ToString("o"),
                Settings = new List<SettingsDrift.Entry> { new SettingsDrift.Entry { FeatureId = Mouse, ItemId = f.DesiredItemId(false), Name = f.DisplayName, Target = false } } }));
            // Showing the window reads the report at start and asks about each entry.
            ui.Show(ProductPreferences.Load());
            ui.Wait();
            Assert.Contains("• " + f.DisplayName, ui.Find<Control>("confirm-text").Text);
            // The report is gone before the question is answered, so the next start does not ask
            // again.
            Assert.False(File.Exists(SettingsDrift.FilePath));
            ui.Click("confirm-ok");
            // This PC is not a Windows the catalogue accepts: the reapply goes through the same refusal as the pages.
            Assert.Equal("1 de 1 não reaplicado(s): " + f.DisplayName + ": Não foi possível confirmar um Windows compatível.", ui.ToastText());
        }
    }

    [Fact]
    public void ManualFieldsAcceptTheirRangeRefuseOthersAndApplyWithUndo()
    {
        using (TestUi ui = new TestUi())
        using (new RegistryCleanup(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile"))
        {
            Control page = ui.Open("Avançado / Alto Impacto");
            ui.Wait();
            // The current-values list shows both fields in this order; its first line is
            // SystemResponsiveness, read back after the apply.
            Assert.Equal(new[] { "SystemResponsiveness", "Win32PrioritySeparation" }, TestUi.Find<CatalogList>(page, "advanced-current").Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.StartsWith("Não foi possível ler: ", TestUi.Find<PageText>(page, "advanced-compression-state").Text);
            TextBox responsiveness = TestUi.Find<TextBox>(page, "advanced-responsiveness");
            PageText result = TestUi.Find<PageText>(page, "advanced-result");

            // 101 is one past the 0–100 range: simulate and apply both refuse, and nothing reaches
            // the history.
            responsiveness.Text = "101";
            ui.Click("advanced-simulate");
            Assert.Equal("Informe um valor decimal válido: 0–100 para SystemResponsiveness, 0–63 para Win32PrioritySeparation.", result.Text);
            ui.Click("advanced-apply");
            Assert.Equal("Informe um valor decimal válido: 0–100 para SystemResponsiveness, 0–63 para Win32PrioritySeparation.", result.Text);
            Assert.Empty(App.History());

            responsiveness.Text = "100";
            TestUi.Find<TextBox>(page, "advanced-priority").Text = "63";
            // With both values at their upper bounds, simulate only describes the change and
            // writes nothing.
            ui.Click("advanced-simulate");
            Assert.Equal("Mudaria, sem aplicar nada: SystemResponsiveness = 100, Win32PrioritySeparation = 63", result.Text);

            // An empty field is left out, so the apply holds one adjustment, SystemResponsiveness.
            TestUi.Find<TextBox>(page, "advanced-priority").Text = "";
            ui.Click("advanced-apply");
            ui.Wait();
            Assert.StartsWith("aplicado: 1 ajuste(s) aplicado(s)", result.Text);
            Assert.Equal("100", TestUi.Find<CatalogList>(page, "advanced-current").Items[0].SubItems[1].Text);
            Assert.Equal("100", Value(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness"));

            // The value did not exist before, so undoing the only record deletes it again.
            Assert.Equal("desfeito", App.Undo(App.History().Single().Id).Status);
            Assert.Null(Value(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness"));
        }
    }

    /// <summary>
    /// Multimedia SystemProfile key used by the manual fields and the elevated copy tests.
    /// </summary>
    const string SystemProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    [Fact]
    public void ElevatedCopyAppliesTheManualBatchAndSavesTheRecordTheWindowFinds()
    {
        using (TestUi ui = new TestUi(false))
        using (new RegistryCleanup(Registry.LocalMachine, SystemProfile))
        {
            // The child process finds its data under ui.Root\BelmeLix, so this process must read
            // and write the same folder.
            App.DataRoot = Path.Combine(ui.Root, "BelmeLix");
            // Saves a request whose payload is the manual field syntax, and returns its id for the
            // command line.
            string id = WorkRequest.Save("Ajuste manual", "Ajuste manual: SystemResponsiveness = 20", "responsiveness=20", null);
            Assert.Equal(0, AdminCopy(ui, id));
            // Reads back the record the child saved for this id and the exit code it ended with.
            Record record = WorkRequest.Result(id, 0);
            Assert.Equal("aplicado", record.Status);
            // The child writes its record into the shared history under the request id.
            Assert.Equal(id, App.History().Single().Id);
            Assert.Equal("20", Value(Registry.LocalMachine, SystemProfile, "SystemResponsiveness"));
            // The request file is removed once the work has run.
            Assert.False(File.Exists(WorkRequest.PathFor(id)));
        }
    }

    [Fact]
    public void ElevatedCopyRefusesAnAlteredExpiredOrUnknownRequest()
    {
        using (TestUi ui = new TestUi(false))
        using (new RegistryCleanup(Registry.LocalMachine, SystemProfile))
        {
            App.DataRoot = Path.Combine(ui.Root, "BelmeLix");
            // Two valid requests are saved, then one has its payload edited after saving and the
            // other gets a creation time eleven minutes back.
            string altered = WorkRequest.Save("Ajuste manual", "Ajuste manual", "responsiveness=20", null), expired = WorkRequest.Save("Ajuste manual", "Ajuste manual", "responsiveness=20", null);
            AtomicStore.Write(WorkRequest.PathFor(altered), AtomicStore.Read(WorkRequest.PathFor(altered)).Replace("responsiveness=20", "responsiveness=200"));
            WorkRequest old = App.Json.Deserialize<WorkRequest>(AtomicStore.Read(WorkRequest.PathFor(expired)));
            old.Created = DateTime.UtcNow.AddMinutes(-11).ToString("o");
            AtomicStore.Write(WorkRequest.PathFor(expired), App.Json.Serialize(old));
            // A random id with no saved request is refused as well; each case exits 1.
            foreach (string id in new[] { altered, expired, Guid.NewGuid().ToString("N") }) Assert.Equal(1, AdminCopy(ui, id));
            // No refused request writes history or touches the registry.
            Assert.Empty(App.History());
            Assert.Null(Value(Registry.LocalMachine, SystemProfile, "SystemResponsiveness"));
        }
    }

    [Fact]
    public void ElevatedCopySavesHowAFailedWorkEnded()
    {
        using (TestUi ui = new TestUi(false))
        {
            App.DataRoot = Path.Combine(ui.Root, "BelmeLix");
            // A scheduled-task request for a task id that is not found here; the child fails and
            // still saves a record with its message.
            string tasks = WorkRequest.Save(ScheduledTasks.Page, ScheduledTasks.Page, "[{\"Id\":\"t0123abcd\",\"Enable\":false}]", null);
            Assert.Equal(1, AdminCopy(ui, tasks));
            Record record = WorkRequest.Result(tasks, 1);
            Assert.Equal("falhou", record.Status);
            Assert.Equal("Ajuste disponível no Windows.", record.Message);

            FeatureDefinition game = FeatureCatalog.All().First(f => f.Category == "Jogos");
            // A feature request in the id=value form fails with the same compatibility refusal as
            // the pages.
            string settings = WorkRequest.Save("Ajustes", game.DisplayName, game.FeatureId + "=1", null);
            Assert.Equal(1, AdminCopy(ui, settings));
            record = WorkRequest.Result(settings, 1);
            Assert.Equal("falhou", record.Status);
            Assert.Equal(game.DisplayName + ": Não foi possível confirmar um Windows compatível.", record.Message);
        }
    }

    /// <summary>
    /// Runs the built program as the window's elevated copy of a request; its exit code. Its data
    /// folder is LocalApplicationData\BelmeLix, which Mono takes from XDG_DATA_HOME, so the tests
    /// point App.DataRoot at ui.Root\BelmeLix.
    /// </summary>
    static int AdminCopy(TestUi ui, string id)
    {
        // Starts the built assembly under mono with --admin-work and the id, without the shell, so
        // the environment set below reaches it.
        System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(WorkRequest).Assembly.Location + "\" --admin-work " + id) { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = ui.Root;
        // Blocks until the child ends; the exit code is the only result, and the record is read
        // from disk afterwards.
        using (System.Diagnostics.Process copy = System.Diagnostics.Process.Start(start)) { copy.WaitForExit(); return copy.ExitCode; }
    }

    [Fact]
    public void DashboardImpactCountsWhatTheHistoryHolds()
    {
        using (TestUi ui = new TestUi())
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            ui.Wait();
            // With an empty history, the card shows the start hint.
            Assert.Equal("Nada aplicado ainda. Comece pelo Modo Turbo acima ou por uma ação rápida.", ui.Find<PageText>("dashboard-impact-text").Text);
            FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
            ApplyMouse(false, f.DisplayName);
            // A removal batch with one confirmed and one failed removal; only the confirmed one
            // counts as a removed app.
            Record removal = App.NewRecord("Remover apps", null, "Apps");
            removal.Status = "concluído";
            removal.Removals = new List<StepResult> { new StepResult { Status = "Removido e conferido" }, new StepResult { Status = "falhou" } };
            App.Save(removal);
            // A record left running is saved too, and the expected text shows that it does not
            // count.
            Record running = App.NewRecord("Interrompido", "x", "Ajuste");
            running.Status = "executando";
            App.Save(running);

            // The Painel was built at the start; coming back to it reads the history again.
            ui.Open("Temas e aparência");
            Control painel = ui.Open("Painel");
            ui.Wait();
            Assert.StartsWith("1 ajuste aplicado · 1 app do Windows removido · desde ", TestUi.Find<PageText>(painel, "dashboard-impact-text").Text);
            ImpactChart chart = TestUi.Find<ImpactChart>(painel, "dashboard-impact-card");
            // The chart covers seven days, and their actions add up to one.
            Assert.Equal(7, chart.Days.Count);
            Assert.Equal(1, chart.Days.Sum(d => d.Actions));
        }
    }

    [Fact]
    public void ShortcutPagesOpenWindowsSettingsOrTheChangeOfTheEntry()
    {
        using (TestUi ui = new TestUi())
        {
            Control themes = ui.Open("Temas e aparência");
            CatalogList tools = TestUi.Find<CatalogList>(themes, "themes-list");
            // The themes list shows every Windows settings tool, in the order Tools returns them.
            Assert.Equal(ExpandedWindowsSettings.Tools().Select(t => t.Name), tools.Items.Cast<ListViewItem>().Select(i => i.Text));
            tools.Items[0].Selected = true;
            ui.Click("themes-open");
            // Opening the Windows Settings app fails here, and the page reports it in a toast.
            Assert.StartsWith("O app Configurações do Windows não abriu", ui.ToastText());

            Control library = ui.Open("Central de desempenho");
            CatalogList entries = TestUi.Find<CatalogList>(library, "library-list");
            // The library lists the expanded settings plus one last entry, the manual fields,
            // whose effect shows in the detail box.
            Assert.Equal(ExpandedWindowsSettings.Library().Count + 1, entries.Items.Count);
            entries.Items[entries.Items.Count - 1].Selected = true;
            Assert.Contains(ExtraSettings.Library().Effect, TestUi.Find<TextBox>(library, "library-detail").Text);
            ui.Click("library-open");
            // Opening that last entry navigates to the advanced page.
            Assert.Equal("Avançado / Alto Impacto", ui.Form.CurrentTitle);
        }
    }

    [Fact]
    public void PresentSettingsReadTheirValuesAndTheRecommendedSideIsTheOwnerItem()
    {
        const string Profile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        // Each tuple holds a feature id, its key under LocalMachine, the value name and the DWORD
        // that must make it read as Disabled.
        var off = new[]
        {
            Tuple.Create("state-perf-delivery", @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0),
            Tuple.Create("state-perf-edge-boost", @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0),
            Tuple.Create("state-perf-edge-background", @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0),
            Tuple.Create("state-perf-chrome-background", @"SOFTWARE\Policies\Google\Chrome", "BackgroundModeEnabled", 0),
            Tuple.Create("state-perf-power-throttling", @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1),
            Tuple.Create("state-perf-network-throttling", Profile, "NetworkThrottlingIndex", -1)
        };
        // One cleanup per distinct key: two of the tuples share a key with another tuple, and the
        // last one uses Profile.
        using (new TestUi(false))
        using (new RegistryCleanup(Registry.LocalMachine, off[0].Item2))
        using (new RegistryCleanup(Registry.LocalMachine, off[1].Item2))
        using (new RegistryCleanup(Registry.LocalMachine, off[3].Item2))
        using (new RegistryCleanup(Registry.LocalMachine, off[4].Item2))
        using (new RegistryCleanup(Registry.LocalMachine, Profile))
        {
            foreach (var v in off)
            {
                // Writes each value first and then detects, so each feature is checked against its
                // own value only.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(v.Item2)) k.SetValue(v.Item3, v.Item4, RegistryValueKind.DWord);
                Assert.Equal(FeatureState.Disabled, FeatureCatalog.Resolve(v.Item1).Detect().State);
            }

            // Windows' own index reads as on; the recommended side (off) is the owner item, applied by the engine.
            FeatureDefinition network = FeatureCatalog.Resolve("state-perf-network-throttling");
            // Windows' default index, 10, reads as Enabled.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Profile)) k.SetValue("NetworkThrottlingIndex", 10, RegistryValueKind.DWord);
            Assert.Equal(FeatureState.Enabled, network.Detect().State);
            // Picks the side the setting recommends: true when Recommended is "ligado", otherwise
            // false; here that resolves to the item that owns the setting.
            string recommended = network.DesiredItemId(network.Setting.Recommended == "ligado");
            Assert.Equal("opt-disablenetworkthrottling", recommended);
            // Applies the item by id through the engine; reading it back gives the signed form of
            // the written DWORD.
            App.ApplyMany(new[] { recommended });
            Assert.Equal("-1", Value(Registry.LocalMachine, Profile, "NetworkThrottlingIndex")); // 0xFFFFFFFF, read back as a signed DWORD
            Assert.Equal(FeatureState.Disabled, network.Detect().State);
        }
    }

    // ---- the rules the jobs rest on ----

    [Theory]
    [InlineData("priority=64", "Informe um valor decimal válido: 0–100 para SystemResponsiveness, 0–63 para Win32PrioritySeparation.")]
    [InlineData("priority=0x10", "Informe um valor decimal válido: 0–100 para SystemResponsiveness, 0–63 para Win32PrioritySeparation.")]
    [InlineData("priority=1,priority=2", "Campo repetido.")]
    [InlineData("latency=5", "Campo manual desconhecido.")]
    [InlineData("responsiveness=1,priority=2,priority=3", "Seleção manual inválida.")]
    public void ManualPayloadRefusesWithTheCodesMessage(string payload, string message)
    {
        // Any exception type is accepted; only the message must match. The last case has three
        // fields, and its message shows that this check is met before the repeat check.
        Assert.Equal(message, Assert.ThrowsAny<Exception>(() => ExtraSettings.Manual(payload)).Message);
    }

    [Fact]
    public void DriftCountsASettingChangedOutsideTheAppUntilItIsRestored()
    {
        using (new TestUi(false))
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            Machine machine = App.ScanHardware();
            try
            {
                // This PC read as Windows 11, so the catalogue's own apply and restore run on Mono's registry.
                machine.Windows = true;
                machine.Build = 22631;
                FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
                // Starts from off, lets the catalogue turn the setting on, then sets off again
                // from outside the app.
                SetMouse("0");
                f.Enable();
                SetMouse("0");
                // The check counts one drifted setting and writes it to the report file.
                Assert.Equal(1, SettingsDrift.Check(DateTime.Now));
                Assert.Contains("\"FeatureId\":\"" + Mouse + "\"", File.ReadAllText(SettingsDrift.FilePath));

                // Back on, then restored to the first value the app saw (off): nothing to reapply.
                f.Enable();
                f.RestoreOriginal();
                Assert.Equal("0", MouseValue("MouseSpeed"));
                Assert.Equal(0, SettingsDrift.Check(DateTime.Now));
            }
            finally { machine.Windows = false; machine.Build = 0; }
        }
    }

    [Fact]
    public void UndoRefusesWhileANewerChangeOfTheSameSettingStands()
    {
        using (new TestUi(false))
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            FeatureDefinition f = FeatureCatalog.Resolve(Mouse);
            Record off = ApplyMouse(false, "Desligar aceleração");
            ApplyMouse(true, "Ligar aceleração");
            // The older batch cannot be undone while the newer one stands; the message names the
            // newer batch, and the registry keeps its value.
            Assert.StartsWith("Um lote mais novo mudou os mesmos ajustes: Ligar aceleração (", Assert.Throws<InvalidOperationException>(() => App.Undo(off.Id)).Message);
            Assert.Equal("1", MouseValue("MouseSpeed"));
        }
    }

    [Fact]
    public void AFailedWriteRollsTheWholeBatchBack()
    {
        using (new TestUi(false))
        using (new RegistryCleanup(Registry.CurrentUser, @"Control Panel\Mouse"))
        {
            // A batch of two writes where the second Data is not a number, so that write fails
            // after the first has succeeded.
            var item = new Item
            {
                Id = "manual-test", Name = "Lote com erro", Available = true, ActionCode = "manualregistry",
                Operations = new[]
                {
                    new RegOp { Hive = "HKEY_CURRENT_USER", Key = @"Control Panel\Mouse", Name = "MouseSpeed", Kind = "DWord", Data = "0" },
                    new RegOp { Hive = "HKEY_CURRENT_USER", Key = @"Control Panel\Mouse", Name = "MouseThreshold1", Kind = "DWord", Data = "x" },
                }
            };
            Record r = App.ApplyTransaction(new List<Item> { item }, "Ajuste", "Lote com erro", null, null, null, null);
            // The failure rolls back the first write as well, so MouseSpeed stays absent, and a
            // rolled-back record cannot be undone.
            Assert.Equal("falhou e foi desfeito", r.Status);
            Assert.EndsWith("Os valores de antes foram restaurados.", r.Message);
            Assert.Null(MouseValue("MouseSpeed"));
            Assert.False(App.CanUndo(r));

            // A restore that fails throws with the reason, as "Restaurar original" (FeatureCatalog.Restore) runs it, so its page shows it.
            Assert.Equal(r.Steps.Single().Message, Assert.Throws<InvalidOperationException>(() => App.ThrowIfNotApplied(App.ApplyTransaction(new List<Item> { item }, "Nativo", "Restaurar", null, null, null, null))).Message);
            // Both failed attempts stay in the history.
            Assert.Equal(2, App.History().Count(x => x.Status == "falhou e foi desfeito"));
        }
    }

    [Fact]
    public void PowerShellMissingFailsWithAShortMessage()
    {
        using (new TestUi(false))
        {
            // Without powershell.exe on this PC, the call throws a FileNotFoundException whose
            // short message ends with the tool name.
            FileNotFoundException ex = Assert.Throws<FileNotFoundException>(() => SecuritySettings.PowerShell("Get-Date", 5));
            Assert.StartsWith("Ferramenta do Windows não encontrada: ", ex.Message);
            Assert.EndsWith("powershell.exe", ex.Message);
        }
    }

    /// <summary>Applies the mouse acceleration setting on (true) or off through the engine, as one batch.</summary>
    static Record ApplyMouse(bool on, string name)
    {
        // Resolves the item for the chosen side and applies it alone as one batch of kind
        // "Ajuste", recorded under the given name.
        return App.ApplyTransaction(new List<Item> { App.ById(FeatureCatalog.Resolve(Mouse).DesiredItemId(on)) }, "Ajuste", name, null, null, null, null);
    }

    static string MouseValue(string name) { return Value(Registry.CurrentUser, @"Control Panel\Mouse", name); }

    /// <summary>Every mouse acceleration value set by hand, as another program would.</summary>
    static void SetMouse(string value)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Mouse"))
            foreach (string n in MouseValues) k.SetValue(n, value);
    }

    /// <summary>
    /// Returns null when the key or the value is missing; otherwise the value as a string, so a
    /// DWORD comes back in decimal.
    /// </summary>
    static string Value(RegistryKey root, string path, string name)
    {
        using (RegistryKey k = root.OpenSubKey(path))
        {
            object v = k == null ? null : k.GetValue(name);
            return v == null ? null : Convert.ToString(v);
        }
    }

    /// <summary>Removes what an earlier run left in path, then deletes, at the end, the outermost key of path that did not exist at the start.</summary>
    sealed class RegistryCleanup : IDisposable
    {
        /// <summary>
        /// Hive that the path is under; both deletions work on it.
        /// </summary>
        readonly RegistryKey root;
        /// <summary>
        /// Shortest prefix of the path that was missing at the start.
        /// </summary>
        readonly string created;

        internal RegistryCleanup(RegistryKey root, string path)
        {
            this.root = root;
            // Passing false makes the delete succeed when the key is already absent.
            root.DeleteSubKeyTree(path, false);
            string[] parts = path.Split('\\');
            // Walks the prefixes from the shortest and stops at the first missing one; the full
            // path was just deleted, so at the latest the last prefix sets created. For Control
            // Panel\Mouse with Control Panel present, created is Control Panel\Mouse.
            for (int i = 1; i <= parts.Length && created == null; i++)
            {
                string prefix = string.Join("\\", parts.Take(i));
                using (RegistryKey k = root.OpenSubKey(prefix)) if (k == null) created = prefix;
            }
        }

        /// <summary>
        /// Deletes only from the first missing prefix down, so parent keys that already existed are
        /// left in place.
        /// </summary>
        public void Dispose() { root.DeleteSubKeyTree(created, false); }
    }
}
