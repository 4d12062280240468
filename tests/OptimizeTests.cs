/*
 * Exercises the optimization, results, restore, backup, share-code, settings-file and
 * dashboard-scan pages, mixing page runs through TestUi with direct calls to the classifiers and
 * parsers behind them. The undo tests seed real HKCU values under one test key through
 * RecordedChange, which writes 0 plus a history record claiming 1 was there before. TestValue then
 * reads the value back to see whether the undo wrote the 1, and DropTestKeys removes the whole
 * tree in a finally block. The parser tests feed crafted JSON or codes and assert the exact
 * refusal message and that nothing was produced or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelmeLix;
using Microsoft.Win32;
using Xunit;

/// <summary>Otimização total e Completa, Resultados, Restaurar, backup, código de perfil, arquivo de configurações e o scan do Painel.</summary>
public class OptimizeTests
{
    /// <summary>
    /// Every registry value the tests write lives under this HKCU key, so one tree delete cleans
    /// them all.
    /// </summary>
    const string TestKey = @"Software\BelmeLixTests";

    static string Cell(ListViewItem item, int column) { return item.SubItems[column].Text; }

    /// <summary>A change the app made: HKCU test value now 0, its history record keeping the 1 it had before.</summary>
    static Record RecordedChange(string name)
    {
        // A fresh GUID in "N" form, 32 hex digits, gives each record its own subkey, so two
        // records never share a value.
        string key = TestKey + "\\" + Guid.NewGuid().ToString("N");
        // The live value is 0 while the record's Before holds "1", so a working undo is visible as
        // the value turning back to 1.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("v", 0, RegistryValueKind.DWord);
        Record r = App.NewRecord(name, null, "Ajuste");
        // Marked as started and applied so that the undo paths treat the record as a real change
        // to revert.
        r.ChangesStarted = true;
        r.Status = "aplicado";
        r.Values.Add(new SavedValue { Before = new RegOp { Hive = "HKEY_CURRENT_USER", Key = key, Name = "v", Kind = "DWord", Data = "1" } });
        App.Save(r);
        return r;
    }

    static object TestValue(Record r)
    {
        // DWord values come back as boxed ints, which the undo tests compare with 0 and 1.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(r.Values[0].Before.Key)) return k.GetValue("v");
    }

    /// <summary>
    /// Passing false means there is no error when no test created the key.
    /// </summary>
    static void DropTestKeys() { Registry.CurrentUser.DeleteSubKeyTree(TestKey, false); }

    // ---- Otimização total ----

    [Fact]
    public void TotalOptimizationPlansItsFixedSettingsAndReportsEachRefusal()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Otimização total");
            ui.Wait();
            CheckableList list = TestUi.Find<CheckableList>(page, "total-steps");
            // The list shows every pick in the same order as TotalOptimization.Picks.
            Assert.Equal(TotalOptimization.Picks.Select(p => p.Id), list.Items.Cast<ListViewItem>().Select(i => ((TotalStep)i.Tag).Pick.Id));
            // Every pick is a catalogue setting, shown by its name; only this PC's Windows stops it.
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal(((TotalStep)i.Tag).Feature.DisplayName, i.Text));
            // Column 3 holds each step's reason. On the test machine the Windows version cannot be
            // confirmed, so every step carries it.
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal("Não foi possível confirmar um Windows compatível.", Cell(i, 3)));
            Assert.Equal("Nada precisa mudar agora", TestUi.Find<PageText>(page, "total-plan-title").Text);

            ui.Click("total-apply");
            string[] report = TestUi.Find<TextBox>(page, "total-result").Lines;
            Assert.Equal("Nada precisou mudar", report[0]);
            // The report starts with a headline, then the count of refused picks, then one line
            // per refusal. Fourteen refusals are expected, and no history record is written.
            Assert.Equal("14 não se aplica(m) a este PC.", report[1]);
            Assert.Equal(14, report.Count(l => l.Contains(" — Não aplicável: ")));
            Assert.Empty(App.History());
        }
    }

    [Theory]
    [InlineData("aplicado", "", false, "Aplicado e verificado")]
    [InlineData("aplicado", "", true, "Falha")]
    [InlineData("falhou", "Acesso negado.", false, "Permissão negada")]
    [InlineData("falhou e foi desfeito", "A releitura não confirmou x.", false, "Falha")]
    [InlineData("ignorado", "Cancelado ou limite de tempo antes deste ajuste; nada foi gravado.", false, "Falha")]
    [InlineData("ignorado", "Sem permissão para esta conta.", false, "Permissão negada")]
    [InlineData(null, "", false, "Não foi possível verificar")]
    [InlineData("UAC", "", false, "Permissão negada")]
    public void TotalClassifyTakesTheHistoryStepAndTheRereadIntoAccount(string status, string message, bool rereadOn, string outcome)
    {
        using (new TestUi(false))
        {
            FeatureDefinition f = FeatureCatalog.Resolve("set-tasks-ceip");
            TotalStep step = new TotalStep { Pick = TotalOptimization.Picks.First(p => p.Id == f.FeatureId), Feature = f, Current = true };
            TotalRun run = new TotalRun { Started = true, ItemIds = new[] { step.ItemId } };
            // "UAC" is not a real step status. It stands for a run that never started because
            // permission was denied.
            if (status == "UAC") { run.Started = false; run.PermissionDenied = true; }
            else if (status != null) run.Steps[step.ItemId] = new StepResult { Status = status, Message = message };
            // The reader stub decides the reread. For example, "aplicado" with the reread still on
            // gives "Falha", because the Windows state outranks the history. A started run with no
            // step entry gives "Não foi possível verificar".
            TotalOptimization.Classify(new List<TotalStep> { step }, new List<TotalRun> { run }, false,
                x => new FeatureReading { State = rereadOn ? FeatureState.Enabled : FeatureState.Disabled, CurrentState = rereadOn }, x => null, false);
            Assert.Equal(outcome, step.Outcome);
        }
    }

    // ---- Otimização Completa e Resultados ----

    [Fact]
    public void CompleteOptimizationPlansPerLevelAndItsReportCountsTheOutcomes()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Otimização Completa");
            ui.Wait();
            // The first level chip is chosen. On this machine nothing qualifies, so every count in
            // the plan text is zero.
            TestUi.Find<ChoiceChips>(page, "complete-level").Selected = 0;
            ui.Wait();
            Assert.Equal("Nível Básica: 0 função(ões) a alterar · 0 já corretas · 0 fora do nível.", TestUi.Find<PageText>(page, "complete-plan").Text);
            ui.Click("complete-apply");
            Assert.StartsWith("Nada a aplicar", ui.ToastText());

            // A Windows 11 PC whose settings all read the opposite of the recommendation.
            Machine windows = new Machine { Windows = true, Build = 22631, Gpu = "NVIDIA GeForce RTX 3060" };
            // Every setting reads as the opposite of its recommendation, so each step at a level
            // is a change to make.
            Func<FeatureDefinition, FeatureReading> read = f => new FeatureReading { CurrentState = f.Setting.Recommended != "ligado" };
            Dictionary<string, List<OptimizationStep>> plans = CompleteOptimization.Levels.ToDictionary(l => l, l => CompleteOptimization.Plan(FeatureCatalog.All(), windows, l, read));
            HashSet<string> basic = new HashSet<string>(plans["Básica"].Where(s => s.Included).Select(s => s.Feature.FeatureId));
            HashSet<string> recommended = new HashSet<string>(plans["Recomendada"].Where(s => s.Included).Select(s => s.Feature.FeatureId));
            HashSet<string> aggressive = new HashSet<string>(plans["Agressiva"].Where(s => s.Included).Select(s => s.Feature.FeatureId));
            // Each level must include strictly more than the one below it.
            Assert.True(basic.IsProperSubsetOf(recommended) && recommended.IsProperSubsetOf(aggressive));
            // At the top level every step's target is the recommended state, "ligado" meaning on.
            Assert.All(plans["Agressiva"], s => Assert.Equal(s.Feature.Setting.Recommended == "ligado", s.Target));
            // A level name outside Levels throws rather than planning nothing.
            Assert.Throws<ArgumentException>(() => CompleteOptimization.Plan(FeatureCatalog.All(), windows, "Máxima", read));

            List<OptimizationStep> steps = plans["Recomendada"];
            List<OptimizationStep> included = steps.Where(s => s.Included).ToList();
            // Among the included steps, the first rereads as recommended and counts as applied,
            // and the second has a block reason and counts as skipped. The rest still read
            // opposite and count as failed. With ten included steps that gives 1 applied, 8 failed
            // and 1 skipped.
            FeatureDefinition ok = included[0].Feature, blocked = included[1].Feature;
            OptimizationResult result = CompleteOptimization.Classify(steps,
                f => new FeatureReading { CurrentState = f == ok ? f.Setting.Recommended == "ligado" : f.Setting.Recommended != "ligado" },
                f => f == blocked ? "Exige GPU AMD." : null);
            OptimizationReport report = OptimizationReports.FromComplete(result, steps, DateTime.Now, false);
            Assert.Equal(new[] { 1, included.Count - 2, 1 }, new[] { report.Applied.Count, report.Failed.Count, report.Skipped.Count });
            Assert.StartsWith("✓ APLICADAS E CONFERIDAS NO WINDOWS (1)", OptimizationReports.Lines(report, false));
            Assert.Contains("Falharam (o Windows não ficou no estado pedido): " + (included.Count - 2), CompleteOptimization.ResultText(result));
        }
    }

    [Fact]
    public void ResultsShowsTheLastReportAndUndoesItsBatch()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                Record change = RecordedChange("Otimização Completa · Recomendada");
                // Before and After are percentages of recommended settings in place; the results
                // sentence quotes them.
                OptimizationReport report = new OptimizationReport { Title = "Otimização Completa concluída", Started = DateTime.Now, Before = 40, After = 100 };
                report.Applied.Add("Plano de energia");
                report.RecordIds.Add(change.Id);
                // Saved as the last report, which the Resultados page reads when it opens.
                MainForm.SaveOptimizationReport(report);

                Control page = ui.Open("Resultados");
                ui.Wait();
                Assert.Equal("1 otimização(ões) aplicada(s) e conferida(s) no Windows. Recomendadas em dia: 40% antes, 100% agora.", TestUi.Find<PageText>(page, "results-sentence").Text);
                Button undo = TestUi.Find<Button>(page, "results-undo");
                Assert.True(undo.Visible);
                Assert.Equal("Desfazer este lote (1 alteração(ões))", undo.Text);

                // The undo asks for confirmation first. After it the value is back to 1, the
                // record is marked undone and the button hides.
                ui.Click("results-undo");
                ui.Click("confirm-ok");
                Assert.Equal(1, TestValue(change));
                Assert.True(App.History().First(r => r.Id == change.Id).Undone);
                Assert.False(undo.Visible);
            }
            finally { DropTestKeys(); }
        }
    }

    // ---- Restaurar ----

    [Fact]
    public void RestoreReadsStatusAndCreatingAPointReportsTheRefusal()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Restaurar");
            ui.Wait();
            // The PowerShell tool is absent on the test machine, so both the status read and point
            // creation end with this message.
            string missing = "Ferramenta do Windows não encontrada: " + App.SystemExe(@"WindowsPowerShell\v1.0\powershell.exe");
            string status = TestUi.Find<TextBox>(page, "restore-status").Text;
            Assert.StartsWith("Proteção do Sistema: DESCONHECIDA\r\nÚltimo ponto disponível: nenhum ponto disponível", status);
            Assert.EndsWith("Leitura indisponível: " + missing, status);

            ui.Click("restore-create");
            Assert.Equal(missing, TestUi.Find<PageText>(page, "restore-create-result").Text);
        }
    }

    [Fact]
    public void RestoreDiagnosisNamesTheCausesAndKnowsTheAppsOwnPoints()
    {
        // Three conditions are set here, each giving one cause, with the free-space one listed
        // last. 512 MiB prints as 0,5 GB, and an empty diagnosis gives no causes.
        RestoreDiagnosis d = new RestoreDiagnosis { Drive = "C:", PolicyDisabled = true, VssStart = 4, FreeBytes = 512L * 1024 * 1024 };
        List<string> causes = RestoreManager.Causes(d);
        Assert.Equal(3, causes.Count);
        Assert.Contains("Pouco espaço livre em C: (0,5 GB)", causes[2]);
        Assert.Empty(RestoreManager.Causes(new RestoreDiagnosis()));

        string now = DateTime.UtcNow.ToString("o");
        RestoreSnapshot snap = new RestoreSnapshot { Protection = "LIGADA", Points = new List<RestorePointEntry> {
            new RestorePointEntry { Sequence = 1, Description = "Windows Update", Created = DateTime.UtcNow.AddDays(-3).ToString("o") },
            new RestorePointEntry { Sequence = 2, Description = "BelmeLix 0123", Created = now } } };
        // The app's own point is the one whose description carries the app's name, sequence 2, not
        // the older Windows one. It was created now, so Recent holds.
        Assert.Equal(2, snap.LatestDalbedex.Sequence);
        Assert.True(snap.Recent);
        Assert.Contains("Último ponto do BelmeLix: " + RestoreManager.PointLabel(snap.Points[1]), RestoreManager.StatusText(snap));

        // A warning that a point already exists within the past day gives RATE_LIMIT and clears
        // Point, even though one was passed in.
        RestoreCreationResult limited = RestoreManager.ClassifyCreation(new RestoreCreationResult { Point = snap.Points[0], Warnings = new[] { "A new system restore point cannot be created because one has already been created within the past 1440 minutes." } }, "BelmeLix x", DateTime.UtcNow);
        Assert.Equal("RATE_LIMIT", limited.Code);
        Assert.Null(limited.Point);
        // An Error string makes classification throw, with the message naming a probable cause.
        PowerShellCommandException failed = Assert.Throws<PowerShellCommandException>(() => RestoreManager.ClassifyCreation(new RestoreCreationResult { Error = "Falhou (0x80070422)" }, "BelmeLix x", DateTime.UtcNow));
        Assert.StartsWith("Não foi possível confirmar um novo ponto de restauração. Causa provável: Um serviço necessário", failed.Message);
        // A creation blocked with a diagnosis throws as well, rather than returning a code.
        Assert.Throws<PowerShellCommandException>(() => RestoreManager.ClassifyCreation(new RestoreCreationResult { Blocked = true, Diagnosis = d }, "BelmeLix x", DateTime.UtcNow));
    }

    [Fact]
    public void UndoByScopeRunsTheRequestAndRefusesAnEmptyScope()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                Control page = ui.Open("Restaurar");
                ui.Wait();
                // With no history yet, the last-change undo has nothing to act on.
                ui.Click("restore-undo-last");
                Assert.Equal("Não há backup recuperável neste escopo.", TestUi.Find<PageText>(page, "restore-undo-result").Text);

                // Created in this order, so "last" means the second record.
                Record older = RecordedChange("Primeira mudança");
                Record newer = RecordedChange("Segunda mudança");
                ui.Click("restore-undo-last");
                Assert.Contains("Segunda mudança", ui.Find<Control>("confirm-text").Text);
                ui.Click("confirm-ok");
                // Only the newer record is undone: its value goes back to 1 while the older one
                // stays 0.
                Assert.Equal(new object[] { 0, 1 }, new[] { TestValue(older), TestValue(newer) });
                Assert.Equal("1 alteração(ões) de volta ao valor de antes.", TestUi.Find<PageText>(page, "restore-undo-result").Text);

                // "Tudo" goes back to before the app: the undo just made is not undone again.
                ui.Click("restore-undo-all");
                ui.Click("confirm-ok");
                // Both values are now 1. Each request file is gone, so every request was consumed
                // after running.
                Assert.Equal(new object[] { 1, 1 }, new[] { TestValue(older), TestValue(newer) });
                Assert.Empty(Directory.GetFiles(Path.Combine(App.DataRoot, "restore-requests")));
            }
            finally { DropTestKeys(); }
        }
    }

    // ---- Backup e perfis ----

    [Fact]
    public void BackupRestoresTheSamePreferencesAndProfilesAndRefusesBadFiles()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Backup e perfis");
            string file = TestUi.Find<TextBox>(page, "backup-path").Text;
            // The default backup path sits in the test's root folder.
            Assert.Equal(Path.Combine(ui.Root, "BelmeLix.lukebackup"), file);
            ui.Form.Prefs.AlertCpu = 90;
            ui.Form.Prefs.CleanupAgeDays = 14;
            ui.Form.Prefs.LightTheme = true;
            ui.Form.Prefs.Profiles = new Dictionary<string, string[]> { { "Jogo", new[] { "set-tasks-ceip", "set-tasks-sqm" } } };
            ui.Click("backup-save");
            Assert.True(File.Exists(file));

            // Every saved value is changed before restoring, so the comparison below proves that
            // the restore brought them back.
            ui.Form.Prefs.AlertCpu = 95;
            ui.Form.Prefs.CleanupAgeDays = 30;
            ui.Form.Prefs.LightTheme = false;
            ui.Form.Prefs.Profiles = new Dictionary<string, string[]>();
            ui.Click("backup-restore");
            ui.Click("confirm-ok");
            ProductPreferences saved = ProductPreferences.Load();
            Assert.Equal(new[] { 90, 14 }, new[] { saved.AlertCpu, saved.CleanupAgeDays });
            // The restored look is applied at once, as an imported settings file is.
            Assert.True(Theme.Light);
            // Resets the look to the defaults, so the light theme does not carry over into other
            // tests.
            Program.ApplyLook(new ProductPreferences());
            Assert.Equal(new[] { "set-tasks-ceip", "set-tasks-sqm" }, saved.Profiles["Jogo"]);

            PageText result = TestUi.Find<PageText>(page, "backup-result");
            File.WriteAllText(file, "{\"formato\":\"outro\"}");
            ui.Click("backup-restore");
            Assert.Equal("Este não é um arquivo de backup do BelmeLix.", result.Text);
            // Eight spaces plus MaxBytes ASCII characters make the file MaxBytes+8 bytes, just
            // over the limit.
            File.WriteAllText(file, new string(' ', 8) + new string('x', BackupFile.MaxBytes));
            ui.Click("backup-restore");
            Assert.Equal("Arquivo vazio ou grande demais para ser um backup do BelmeLix.", result.Text);

            // Deleting asks for confirmation and must remove the file from disk.
            ui.Click("backup-delete");
            ui.Click("confirm-ok");
            Assert.False(File.Exists(file));
        }
    }

    [Fact]
    public void BackupWithAProfileTooLongForThePreferencesLeavesThemAsTheyWere()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Backup e perfis");
            ProductPreferences other = new ProductPreferences { AlertCpu = 95 };
            // A profile with 201 entries is what the test expects the preferences to refuse.
            other.Profiles["Longo"] = Enumerable.Range(0, 201).Select(i => "set-" + i).ToArray();
            File.WriteAllText(TestUi.Find<TextBox>(page, "backup-path").Text, BackupFile.Write(SettingsProfile.Backup(new List<ProfileEntry>(), other), "9.0.0", DateTime.Now));
            ui.Form.Prefs.AlertCpu = 90;
            ui.Click("backup-restore");
            ui.Click("confirm-ok");
            Assert.Equal("Backup alterado: os perfis não são válidos.", TestUi.Find<PageText>(page, "backup-result").Text);
            // A refused restore must leave every preference untouched, the CPU alert and the empty
            // profiles alike.
            Assert.Equal(90, ui.Form.Prefs.AlertCpu);
            Assert.Empty(ui.Form.Prefs.Profiles);
            ui.Form.Prefs.Save();
        }
    }

    [Theory]
    [InlineData("{\"formato\":\"dalbedex-backup\",\"versao\":2,\"backup\":{}}", "Backup de uma versão mais nova do app. Atualize o BelmeLix e tente de novo.")]
    [InlineData("{\"formato\":\"dalbedex-backup\",\"versao\":1,\"backup\":{\"ajustes\":[{\"id\":\"x\",\"ligado\":\"sim\"}]}}", "Backup alterado: um dos ajustes não é válido.")]
    [InlineData("{\"formato\":\"dalbedex-backup\",\"versao\":1,\"backup\":{\"ajustes\":5}}", "Backup alterado: a lista de ajustes não é válida.")]
    [InlineData("{\"formato\":\"dalbedex-backup\",\"versao\":1,\"backup\":{\"perfis\":[]}}", "Backup alterado: os perfis não são válidos.")]
    [InlineData("   ", "Arquivo vazio ou grande demais para ser um backup do BelmeLix.")]
    public void BackupFileRefusesWhatItCannotTrust(string json, string message)
    {
        Dictionary<string, object> backup;
        string created;
        // Read returns the refusal message and leaves backup null; each case hits a different
        // check.
        Assert.Equal(message, BackupFile.Read(json, out backup, out created));
        Assert.Null(backup);
    }

    [Fact]
    public void ShareCodeRoundTripsAndItsImportIsReviewed()
    {
        using (TestUi ui = new TestUi())
        {
            List<ProfileEntry> entries = new List<ProfileEntry> { new ProfileEntry { id = "set-tasks-ceip", ligado = false }, new ProfileEntry { id = "nao-existe", ligado = true } };
            string made = SettingsProfile.ToCode(entries);
            Assert.StartsWith(SettingsProfile.CodePrefix, made);
            // Spaces and a line break inserted at position 20 must not break parsing, so a pasted,
            // wrapped code still reads. Entries compare as id plus flag, such as
            // "set-tasks-ceipFalse".
            Assert.Equal(entries.Select(e => e.id + e.ligado), SettingsProfile.FromCode(made.Insert(20, " \r\n")).Select(e => e.id + e.ligado));

            Control page = ui.Open("Backup e perfis");
            ui.Click("share-make");
            // The generated code holds the settings this PC has changed, as detected.
            Assert.Equal(SettingsProfile.ToCode(SettingsProfile.Customized(FeatureCatalog.All(), f => f.Detect())), TestUi.Find<TextBox>(page, "share-code").Text);
            TestUi.Find<TextBox>(page, "share-code").Text = made;
            ui.Click("share-import");
            // Of the two entries, one does not apply to this PC and one id is unknown, so nothing
            // is queued to apply.
            Assert.Equal("0 ajuste(s) para aplicar · 0 já igual(is) · 1 não serve(m) neste PC · 1 desconhecido(s) nesta versão", TestUi.Find<PageText>(page, "share-result").Text);
            // Drops the first ten characters, the length of the prefix named in the refusal, and
            // puts another prefix in their place.
            TestUi.Find<TextBox>(page, "share-code").Text = "BELMELIX1." + made.Substring(10);
            ui.Click("share-import");
            Assert.Equal("Este não é um código de perfil do BelmeLix (começa com DALBEDEX1.).", TestUi.Find<PageText>(page, "share-result").Text);
        }
    }

    [Theory]
    [InlineData("DALBEDEX1.@@@@", "Código incompleto ou alterado: copie de novo, inteiro.")]
    [InlineData("DALBEDEX1.q1ZKU7Iy0lFKVLKKjq0FAA", "Código de uma versão do app que esta não entende.")]
    [InlineData("DALBEDEX1.q1ZKU7Iy1FFKVLKKjlYqTi3RLUkszi7WTU7NLFDSMYqNrQUA", "Código alterado: um dos ajustes não é válido.")]
    public void ShareCodeRefusesAlteredCodes(string code, string message)
    {
        // Each altered code throws a FormatException whose message tells the user what went wrong.
        Assert.Equal(message, Assert.Throws<FormatException>(() => SettingsProfile.FromCode(code)).Message);
    }

    // ---- Configurações: arquivo de configurações ----

    [Fact]
    public void SettingsFileExportThenImportGivesTheSamePreferences()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Configurações");
            string file = TestUi.Find<TextBox>(page, "settings-file-path").Text;
            ui.Form.Prefs.AccentName = "verde";
            ui.Form.Prefs.HungryGb = 6;
            ui.Form.Prefs.Profiles = new Dictionary<string, string[]> { { "Rede", new[] { "set-tasks-maps" } } };
            ui.Click("settings-export");
            string exported = File.ReadAllText(file);

            ui.Form.Prefs.AccentName = "azul";
            ui.Form.Prefs.HungryGb = 3;
            ui.Form.Prefs.Profiles = new Dictionary<string, string[]>();
            ui.Click("settings-import");
            // Exporting the reloaded preferences must give the same text as the file, which proves
            // that the import restored every value.
            Assert.Equal(exported, AppSettingsFile.Export(ProductPreferences.Load(), AppLanguage.Current, "9.0.0"));
            Assert.Equal(new[] { "set-tasks-maps" }, ui.Form.Prefs.Profiles["Rede"]);

            PageText result = TestUi.Find<PageText>(page, "settings-file-result");
            File.WriteAllText(file, "");
            ui.Click("settings-import");
            Assert.Equal("Arquivo vazio.", result.Text);
            // Raising the format number to 2 makes the file look newer than this app.
            File.WriteAllText(file, exported.Replace("\"versao\":1", "\"versao\":2"));
            ui.Click("settings-import");
            Assert.Equal("Arquivo de uma versão mais nova do app. Atualize o BelmeLix e tente de novo.", result.Text);
            // A backup file is a different format, so the settings importer refuses it.
            File.WriteAllText(file, "{\"formato\":\"dalbedex-backup\",\"versao\":1,\"backup\":{}}");
            ui.Click("settings-import");
            Assert.Equal("Este não é um arquivo de configurações do BelmeLix.", result.Text);
            // None of the refused imports changed the saved accent.
            Assert.Equal("verde", ProductPreferences.Load().AccentName);
        }
    }

    [Fact]
    public void SettingsFileRefusesAValueChangedByHandAndLeavesThePreferences()
    {
        ProductPreferences p = new ProductPreferences();
        // Gives AccentName a value with a control character and moves the real value under a "_"
        // key. Import must refuse, name the field and leave p as it was.
        string json = AppSettingsFile.Export(p, "pt-BR", "9.0.0").Replace("\"AccentName\":", "\"AccentName\":\"x\\u0001\",\"_\":");
        string language;
        int applied;
        Assert.Equal("Arquivo alterado: um dos valores não é válido. (AccentName)", AppSettingsFile.Import(json, p, out language, out applied));
        Assert.Equal(new ProductPreferences().AccentName, p.AccentName);
    }

    // ---- Painel: o scan ----

    [Fact]
    public void DashboardScanSummarizesTotalOptimization()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Wait();
            // No pick applies on this PC: the Painel neither calls the Total optimization applied nor the plan unread.
            Assert.Equal("Encontrado: nenhum ajuste da Otimização total se aplica a este PC.", ui.Find<PageText>("scan-headline").Text);
            Assert.Equal("Nada para aplicar · 14 não se aplica(m) a este PC", ui.Find<PageText>("scan-plan").Text);
            // The scan card's button opens the Total optimization page.
            ui.Click("scan-total");
            Assert.Equal("Otimização total", ui.Form.CurrentTitle);
        }
    }

    [Fact]
    public void DashboardScanKeepsItsCheckupForTheWarningsCard()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Wait();
            // The dashboard scan must have saved its checkup, and the warnings card shows exactly
            // what HomeStatus derives from it.
            CheckupSnapshot kept = CheckupCache.Load();
            Assert.NotNull(kept);
            StatTile card = ui.Find<StatTile>("dashboard-warnings");
            Assert.Equal(HomeStatus.Warnings(kept, false), new[] { card.Value, card.Note });
        }
    }

    [Fact]
    public void SmartScanOrdersFindingsBySeverityAndPointsToTheirPages()
    {
        using (new TestUi(false))
        {
            // One "warn" item and one "bad" item, listed in the opposite order to the expected
            // result.
            List<CheckItem> checkup = new List<CheckItem> {
                new CheckItem { Title = "Pouco espaço", Status = "warn" }, new CheckItem { Title = "HAGS desligado", Status = "bad" } };
            TotalStep pending = new TotalStep { Pick = TotalOptimization.Picks[3], Feature = FeatureCatalog.Resolve("set-tasks-ceip"), Current = true };
            ScanSummary s = SmartScan.SummarizeTotal(checkup, new List<TotalStep> { pending }, false);
            // Bad checkup findings come first, then pending optimizations, then warnings, each
            // pointing to its page.
            Assert.Equal(new[] { "checkup:Checkup do PC", "optimize:Otimização total", "checkup:Checkup do PC" }, s.Findings.Select(f => f.Kind + ":" + f.Page));
            Assert.Equal("HAGS desligado", s.Findings[0].Title);
            Assert.Equal("Encontrado: 1 problema(s) no checkup · 1 otimização(ões) pendente(s) · 1 aviso(s).", SmartScan.Headline(s, false));
            // With no checkup and no steps the headline says the optimizations could not be read,
            // rather than reporting zero.
            Assert.Equal("Encontrado: não foi possível ler as otimizações.", SmartScan.Headline(SmartScan.SummarizeTotal(null, null, false), false));

            // Memory scores 4 of 10 and names a page; disk scores 8 of 10 without one. Only the
            // memory item is expected to become a finding.
            List<ScoreItem> score = new List<ScoreItem> { new ScoreItem { Name = "Memória", Points = 4, Max = 10, Page = "Memória" }, new ScoreItem { Name = "Disco", Points = 8, Max = 10 } };
            ScanSummary full = SmartScan.Summarize(null, score, new List<OptimizationStep>(), false);
            Assert.Equal(new[] { "Memória" }, full.Findings.Select(f => f.Page));
        }
    }
}
