/*
 * Builds the window's optimization pages (Total, Complete, Results, Restore, Backup and profiles),
 * a settings-file section and the dashboard scan, plus the helpers they share to apply, report and
 * undo batches of settings. Each builder keeps its state in local variables captured by its
 * delegates, and uses Run to do slow work such as reading the PC, applying or undoing away from
 * the UI thread, then updates controls in a result callback. An apply is tagged with a generated
 * id, through ApplyTransaction or an elevated copy via WorkRequest.InCopy, so its history record
 * can be found for undo. Complete and staged-import reports are saved to a JSON file that Results
 * reloads through optimizationReportChanged; the undo buttons go through UndoScope and
 * CarryOutRestore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As otimizações de um clique e o que as protege: a Otimização total (os 14 ajustes seguros), a
/// Otimização Completa por nível com o relatório em Resultados e o desfazer do lote, os pontos de
/// restauração e a volta das alterações por escopo, o backup, o código de perfil e o arquivo de
/// configurações, e o resumo do scan no Painel.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>Reloads "Resultados" after a new report; null until that page is built.</summary>
    Action optimizationReportChanged;

    /// <summary>
    /// Registers the pages by name with their builder delegates; OpenPage uses these same names,
    /// such as "Resultados" and TotalOptimization.Page.
    /// </summary>
    partial void AddOptimizePages()
    {
        AddPage(TotalOptimization.Page, DalbedexIcon.Rocket, BuildTotalPage);
        AddPage(CompleteOptimization.Page, DalbedexIcon.Bolt, BuildCompletePage);
        AddPage("Resultados", DalbedexIcon.PieChart, BuildResultsPage);
        AddPage("Restaurar", DalbedexIcon.Restore, BuildRestorePage);
        AddPage("Backup e perfis", DalbedexIcon.Archive, BuildBackupPage);
        AddPreferenceSection(BuildSettingsFileSection);
        AddDashboardSection(BuildScanSection);
    }

    /// <summary>The version of this build (the assembly's, as AppUpdater and the About banner write it).</summary>
    static string AppVersionText { get { return typeof(MainForm).Assembly.GetName().Version.ToString(3); } }

    /// <summary>
    /// The notice at the end of a long run: Windows' own notification when the preference asks for
    /// it and Windows shows it, otherwise the notice inside the window.
    /// </summary>
    void OptimizeNotice(string title, string text, bool good)
    {
        // Notify reports whether Windows showed the notice; when the preference is off or it
        // returns false, the in-window toast is shown instead, so the user sees exactly one
        // notice.
        if (Prefs.NativeToasts && NativeToast.Notify(AppLanguage.T(title), AppLanguage.T(text), null, null, null)) return;
        Toast(text, good);
    }

    // ---- Otimização total ----

    /// <summary>Total optimization's plan for this PC, as its page and the dashboard scan read it.</summary>
    static List<TotalStep> ReadTotalPlan()
    {
        // Each check gets a resolver: compatibility against a hardware scan, Detect for the
        // current state, and NeedsAdmin for each step's feature. App.ScanHardware sits inside the
        // lambda, so it runs every time Plan calls it, not once per plan.
        return TotalOptimization.Plan(FeatureCatalog.Resolve, f => f.Compatibility(App.ScanHardware()), f => f.Detect(),
            s => FeatureCatalog.NeedsAdmin(s.Feature.FeatureId));
    }

    /// <summary>
    /// The plan, the batch id, the stop flag and the buttons are locals captured by the delegates
    /// below, so every build of this page has its own copies.
    /// </summary>
    void BuildTotalPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        PageText title = Note("total-plan-title", "Lendo o estado deste PC…");
        PageText sentence = Note("total-plan", "");
        CheckableList list = Checks("total-steps", 330, "Ajuste", "Grupo", "Agora → depois", "Situação");
        DalbedexTextBox result = Report("total-result", 240);
        // Stays null until the first read finishes; the apply button does nothing until then.
        List<TotalStep> plan = null;
        // Request id of the last run that started, which is also the id of its history record; the
        // undo button passes it to RestoreManager.PrepareRecords.
        string batch = null;
        // Declared early because apply sets undo.Visible. It is assigned further down, before any
        // button can call apply.
        ActionButton undo = null;
        // "Parar" stops the run after the setting in progress (ApplyTransaction asks before each).
        bool stop = false;
        // Only sets the flag. It is cleared at the start of each apply and read through the () =>
        // stop delegate handed to StartTotalRun.
        ActionButton cancel = Button("results-cancel", "Parar", false, delegate { stop = true; });
        cancel.Visible = false;
        // Re-plans from the PC's current state. It runs when the page is built, after every apply,
        // after an undo and from the "Ler o PC de novo" button.
        Action read = delegate
        {
            title.Text = "Lendo o estado deste PC…";
            Run(() => ReadTotalPlan(), steps =>
            {
                plan = steps;
                title.Text = TotalOptimization.PlanTitle(steps, en);
                sentence.Text = TotalOptimization.PlanSentence(steps, en);
                list.BeginUpdate();
                list.Items.Clear();
                foreach (TotalStep s in steps)
                {
                    // Precedence of the status column: not applicable, then already correct, then
                    // read error, then needs administrator, else blank. A step that is already
                    // correct and also needs the administrator therefore shows only the
                    // already-correct label.
                    string state = s.NotApplicable != null ? AppLanguage.T(s.NotApplicable)
                        : s.AlreadyCorrect ? TotalOptimization.OutcomeLabel(TotalOptimization.Already, en)
                        : s.ReadError != null ? AppLanguage.T(s.ReadError)
                        : s.Admin ? AppLanguage.Pick(en, "pede administrador", "needs administrator") : "";
                    // Tag keeps the TotalStep, so the apply button can copy each checkbox back
                    // into its step's Chosen.
                    list.Items.Add(new ListViewItem(new[] { TotalOptimization.Name(s), TotalOptimization.GroupLabel(s.Pick.Group, en),
                        TotalOptimization.StateWord(s.Current, en) + " → " + TotalOptimization.StateWord(s.Pick.Target, en), state }) { Tag = s, Checked = s.Chosen });
                }
                list.EndUpdate();
            });
        };
        // Runs what the plan holds (nothing, when no step is planned) and reports each step.
        Action apply = delegate
        {
            // Takes the plan as it stands when apply starts, so a read that finishes during the
            // run does not change which steps get reported.
            List<TotalStep> steps = plan;
            // With nothing planned, apply still runs, but only classifies and reports; no
            // transaction starts and the Parar button stays hidden.
            bool planned = steps.Any(s => s.Planned);
            result.Text = planned ? AppLanguage.Pick(en, "Aplicando e conferindo cada ajuste…", "Applying and checking each setting…") : "";
            stop = false;
            cancel.Visible = planned;
            Run(() =>
            {
                List<TotalRun> runs = new List<TotalRun>();
                Record record = null;
                // record stays null when nothing was planned or the run did not get a record;
                // App.CanUndo below then receives null.
                if (planned) runs.Add(StartTotalRun(steps, () => stop, out record));
                // runs is empty when nothing was planned. The report below reads each step's
                // Outcome and Reason after this call, and Classify also gets whether Parar was
                // pressed.
                TotalOptimization.Classify(steps, runs, stop, f => f.Detect(), f => f.Compatibility(App.ScanHardware()), en);
                // Only a run that started gives an id. A refused elevation or a failed start
                // leaves ran null, which hides undo and clears batch.
                string ran = runs.Count > 0 && runs[0].Started ? runs[0].RequestId : null;
                return Tuple.Create(ran, ran != null && App.CanUndo(record));
            }, outcome =>
            {
                cancel.Visible = false;
                batch = outcome.Item1;
                // Set on every apply, so the undo of an earlier run is hidden once a later run
                // does not start.
                undo.Visible = outcome.Item2;
                StringBuilder text = new StringBuilder();
                text.AppendLine(TotalOptimization.Headline(steps, false, en));
                text.AppendLine(TotalOptimization.ResultSentence(steps, en)).AppendLine();
                // Lines are grouped in the order of TotalOptimization.Outcomes, so steps with the
                // same outcome appear together, each with its reason.
                foreach (string outcomeName in TotalOptimization.Outcomes)
                    foreach (TotalStep s in steps.Where(x => x.Outcome == outcomeName))
                        text.AppendLine("• " + TotalOptimization.Name(s) + " — " + TotalOptimization.OutcomeLabel(s.Outcome, en) + ": " + s.Reason);
                result.Text = text.ToString().TrimEnd();
                // A notice only when something was planned; it counts as good news only when
                // HasProblems finds none.
                if (planned) OptimizeNotice(TotalOptimization.Page, TotalOptimization.Headline(steps, false, en), !TotalOptimization.HasProblems(steps));
                // Re-read after the report so the list shows the states the run left.
                read();
            });
        };
        undo = Button("total-undo", "Desfazer esta otimização", false, delegate
        {
            // null until a run has started; the button is hidden in that case anyway.
            if (batch == null) return;
            // Undoes the single record of this run. On success the button hides and the plan is
            // re-read; messages go to Toast.
            UndoScope(() => RestoreManager.PrepareRecords(new[] { batch }), Toast, () => { undo.Visible = false; read(); });
        });
        undo.Visible = false;
        page.Controls.Add(title);
        page.Controls.Add(sentence);
        page.Controls.Add(list);
        page.Controls.Add(Note("total-never", TotalOptimization.NeverText(en)));
        page.Controls.Add(Row("total-actions",
            Button("total-apply", "Aplicar a Otimização total", true, delegate
            {
                if (plan == null) return;
                // The ticks are written into Chosen first, because the Planned test and the
                // confirmation text read the plan after this.
                foreach (ListViewItem item in list.Items) ((TotalStep)item.Tag).Chosen = item.Checked;
                // With nothing planned there is nothing to confirm, so apply runs directly and
                // only reports.
                if (!plan.Any(s => s.Planned)) { apply(); return; }
                Confirm(TotalOptimization.PlanTitle(plan, en), TotalOptimization.ConfirmText(plan, en) + "\r\n\r\n" + TotalOptimization.NeverText(en), "Aplicar", apply);
            }),
            Button("total-read", "Ler o PC de novo", false, read),
            undo, cancel));
        page.Controls.Add(result);
        // First read as soon as the page is built.
        read();
    }

    /// <summary>
    /// Applies the planned steps as one transaction named by the run's id, so the history record
    /// is the batch the undo finds; each item's step lands in run.Steps; cancelled stops it
    /// before the next item. record is the saved batch (null when it did not start). On Windows
    /// without the administrator, when a step needs it, the elevated copy applies the batch under
    /// the run's id (cancelled does not reach it) and its record gives the steps; a refused prompt
    /// is PermissionDenied.
    /// </summary>
    static TotalRun StartTotalRun(List<TotalStep> steps, Func<bool> cancelled, out Record record)
    {
        // Format "N" gives 32 hex digits without hyphens. The same id names the transaction and
        // the history record, which is what lets the undo find this batch.
        TotalRun run = new TotalRun { RequestId = Guid.NewGuid().ToString("N"), ItemIds = steps.Where(s => s.Planned).Select(s => s.ItemId).ToArray() };
        record = null;
        try
        {
            // Ids that App.ById does not know are dropped before applying.
            List<Item> items = run.ItemIds.Select(App.ById).Where(i => i != null).ToList();
            // InCopy returns a record when the elevated copy did the work; otherwise the ?? falls
            // through to an in-process transaction that fills run.Steps item by item and checks
            // cancelled before each.
            record = WorkRequest.InCopy(steps.Any(s => s.Planned && s.Admin), TotalOptimization.Page, "Otimização total", string.Join(",", items.Select(i => i.Id)), run.RequestId)
                ?? App.ApplyTransaction(items, "Otimização total", "Otimização total", run.RequestId, null, cancelled, run.Steps);
            // Copies the record's steps into run.Steps by id. In-process steps are overwritten
            // with the same results; on the elevated path this is the only place run.Steps gets
            // filled.
            foreach (StepResult step in record.Steps) run.Steps[step.Id] = step;
            // Set only after a record came back. Any exception skips it, and the catches record a
            // refused prompt or the start error instead.
            run.Started = true;
        }
        catch (OperationCanceledException) { run.PermissionDenied = true; }
        catch (Exception ex) { run.NotStarted = ex.Message; }
        // The run is always returned, with Started, PermissionDenied or NotStarted telling callers
        // how far it got.
        return run;
    }

    /// <summary>App.Undo for each record in the order given; the reasons of those that did not go back.</summary>
    static List<string> UndoAll(IEnumerable<string> recordIds)
    {
        // Collects the translated messages of records that did not go back. An empty list means
        // every id was undone.
        List<string> failed = new List<string>();
        foreach (string id in recordIds)
        {
            // Any status other than "desfeito" counts as a failure with its message. An exception
            // is caught per id, so the remaining ids are still undone.
            try { Record undo = App.Undo(id); if (undo.Status != "desfeito") failed.Add(AppLanguage.T(undo.Message)); }
            catch (Exception ex) { failed.Add(AppLanguage.T(ex.Message)); }
        }
        return failed;
    }

    // ---- Otimização Completa ----

    void BuildCompletePage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // The chips list CompleteOptimization.Levels, and the selection starts at the recommended
        // level.
        ChoiceChips level = new ChoiceChips(CompleteOptimization.Levels) { Name = "complete-level" };
        level.Selected = Array.IndexOf(CompleteOptimization.Levels, CompleteOptimization.Recommended);
        PageText summary = Note("complete-plan", "Lendo o estado deste PC…");
        CheckableList list = Checks("complete-steps", 330, "Função", "Categoria", "Agora → depois", "Risco");
        // Shown when the chosen level yields no steps for this machine.
        list.EmptyText = "Nenhuma função deste nível se aplica a este PC";
        DalbedexTextBox result = Report("complete-result", 220);
        // plan and planLevel are set together when a read finishes, so apply always names the
        // level the listed plan came from, even if the chips changed after.
        List<OptimizationStep> plan = null;
        string planLevel = null;
        ActionButton report = Button("complete-report", "Ver o relatório em Resultados", false, delegate { OpenPage("Resultados"); });
        report.Visible = false;
        bool stop = false;
        ActionButton cancel = Button("results-cancel", "Parar", false, delegate { stop = true; });
        cancel.Visible = false;
        Action read = delegate
        {
            // The level is read on the UI thread before Run, so the background plan uses the level
            // that was selected when the read began.
            string chosen = CompleteOptimization.Levels[level.Selected];
            summary.Text = "Lendo o estado deste PC…";
            // The hardware is scanned once here and passed to Plan, unlike ReadTotalPlan.
            Run(() => CompleteOptimization.Plan(FeatureCatalog.All(), App.ScanHardware(), chosen, f => f.Detect()), steps =>
            {
                plan = steps;
                planLevel = chosen;
                list.BeginUpdate();
                list.Items.Clear();
                foreach (OptimizationStep s in steps)
                    list.Items.Add(new ListViewItem(new[] { AppLanguage.T(s.Feature.DisplayName), AppLanguage.T(s.Feature.Category),
                        TotalOptimization.StateWord(s.Current, en) + " → " + TotalOptimization.StateWord(s.Target, en), AppLanguage.T(s.Feature.Risk) }) { Tag = s, Checked = s.Included });
                list.EndUpdate();
                // Three disjoint counts. For example, 10 steps with 6 included and 3 already
                // correct give "6 a alterar · 3 já corretas · 1 fora do nível".
                summary.Text = AppLanguage.Format(en, "Nível {0}: {1} função(ões) a alterar · {2} já corretas · {3} fora do nível.", "Level {0}: {1} setting(s) to change · {2} already right · {3} outside the level.",
                    AppLanguage.T(chosen), steps.Count(s => s.Included), steps.Count(s => s.AlreadyCorrect), steps.Count(s => !s.Included && !s.AlreadyCorrect));
            });
        };
        // Changing the level re-plans straight away, replacing the list and its ticks.
        level.SelectedChanged += delegate { read(); };
        Action apply = delegate
        {
            List<OptimizationStep> steps = plan;
            string chosen = planLevel;
            // Nothing happens before the first read has finished.
            if (steps == null) return;
            // What the user ticks is what applies; a setting already at its target stays out.
            foreach (ListViewItem item in list.Items) { OptimizationStep s = (OptimizationStep)item.Tag; s.Included = item.Checked && !s.AlreadyCorrect; }
            // A toast instead of a confirmation when nothing ticked is still off target.
            if (!steps.Any(s => s.Included)) { Toast(AppLanguage.Pick(en, "Nada a aplicar: marque ao menos uma função que ainda não está no alvo.", "Nothing to apply: tick at least one setting that is not at its target yet."), false); return; }
            // Snapshot().Recent decides whether a restore point must be made first. The confirm
            // button text and the first status line follow from it.
            Run(() => RestoreManager.Snapshot().Recent, recent =>
            {
                Confirm("Otimização Completa", CompleteOptimization.ReviewText(steps, chosen, recent), recent ? "Aplicar" : "Criar ponto e aplicar", delegate
                {
                    // stop is cleared and Parar shown only after the user confirms, just before
                    // the background work starts.
                    result.Text = recent ? AppLanguage.Pick(en, "Aplicando…", "Applying…") : AppLanguage.Pick(en, "Criando o ponto de restauração…", "Creating the restore point…");
                    stop = false;
                    cancel.Visible = true;
                    Run(() =>
                    {
                        DateTime started = DateTime.Now;
                        // Nothing is applied unless Windows confirms the point the review promised
                        // (made by the elevated copy on Windows without the administrator).
                        Record point = recent ? null : WorkRequest.InCopy(true, "Ponto de restauração", "Ponto de restauração", "", null);
                        // Any exception from the restore point ends the work before ApplyBatch,
                        // and the error callback below shows its message together with "Nada foi
                        // aplicado."
                        if (point != null) App.ThrowIfNotApplied(point);
                        else if (!recent) App.CreateVerifiedRestorePoint();
                        // A fresh scan is taken after the restore point, so steps that no longer
                        // fit this machine are left out of the batch.
                        Machine machine = App.ScanHardware();
                        // Only ticked, compatible steps go in, each as the catalogue item for its
                        // target state. ApplyBatch returns an id even when the filter leaves
                        // nothing.
                        string recordId = ApplyBatch(steps.Where(s => s.Included && s.Feature.Compatibility(machine) == null)
                            .Select(s => s.Feature.DesiredItemId(s.Target)), "Otimização Completa", "Otimização Completa · " + chosen, () => stop);
                        // Classification reads the states again after applying, so the report
                        // reflects what actually changed and not what was asked for.
                        OptimizationResult done = CompleteOptimization.Classify(steps, f => f.Detect(), f => f.Compatibility(machine));
                        OptimizationReport rep = OptimizationReports.FromComplete(done, steps, started, en);
                        // The batch id goes into the report so that "Resultados" can find and undo
                        // this batch.
                        rep.RecordIds.Add(recordId);
                        // Saved in the background, before the UI callback, so the Results reload
                        // triggered by ReportReady reads this report.
                        SaveOptimizationReport(rep);
                        return Tuple.Create(done, rep);
                    }, outcome =>
                    {
                        cancel.Visible = false;
                        result.Text = CompleteOptimization.ResultText(outcome.Item1);
                        report.Visible = true;
                        // Reloads "Resultados" when that page exists, and shows a notice that
                        // counts as good news only when no step failed.
                        ReportReady(outcome.Item2, outcome.Item1.Failed.Count == 0, en);
                        read();
                    }, ex => { cancel.Visible = false; result.Text = AppLanguage.T(PowerShellOutput.Compact(ex.Message, 600)); Toast(AppLanguage.Pick(en, "Nada foi aplicado.", "Nothing was applied."), false); });
                });
            });
        };
        page.Controls.Add(Row("complete-level-row", level));
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(Row("complete-actions",
            Button("complete-apply", "Revisar e aplicar", true, apply),
            Button("complete-benchmark", "Medir antes no Benchmark", false, delegate { OpenPage("Benchmark"); }),
            report, cancel));
        page.Controls.Add(result);
        read();
    }

    // ---- Resultados ----

    static string ReportPath { get { return Path.Combine(App.DataRoot, "ultimo-relatorio.json"); } }

    /// <summary>Keeps the last report, so "Resultados" and its undo still have it in the next session.</summary>
    internal static void SaveOptimizationReport(OptimizationReport r)
    {
        // The keys must match those LoadOptimizationReport reads; renaming one makes a saved
        // report unreadable. Started is stored in round-trip format "o", which keeps its time zone
        // offset.
        AtomicStore.Write(ReportPath, App.Json.Serialize(new Dictionary<string, object>
        {
            { "titulo", r.Title }, { "inicio", r.Started.ToString("o") }, { "aplicadas", r.Applied }, { "falharam", r.Failed },
            { "ignoradas", r.Skipped }, { "reiniciar", r.Restart }, { "antes", r.Before }, { "depois", r.After },
            { "jaCorretas", r.AlreadyCorrect }, { "registros", r.RecordIds },
        }));
    }

    /// <summary>The last report kept, or null when there is none or it cannot be read.</summary>
    internal static OptimizationReport LoadOptimizationReport()
    {
        try
        {
            // No file yet means no report, and Results keeps its placeholder title.
            if (!File.Exists(ReportPath)) return null;
            Dictionary<string, object> d = App.Json.Deserialize<Dictionary<string, object>>(AtomicStore.Read(ReportPath));
            // Turns a JSON array back into strings, whatever element type the deserializer
            // produced.
            Func<string, IEnumerable<string>> names = key => ((System.Collections.IEnumerable)d[key]).Cast<object>().Select(Convert.ToString);
            // A missing key or a bad value throws, and the catch below logs it and returns null.
            // RoundtripKind restores the local kind that DateTime.Now had when the report was
            // saved.
            OptimizationReport r = new OptimizationReport
            {
                Title = Convert.ToString(d["titulo"]), Started = DateTime.Parse(Convert.ToString(d["inicio"]), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Before = Convert.ToInt32(d["antes"]), After = Convert.ToInt32(d["depois"]), AlreadyCorrect = Convert.ToInt32(d["jaCorretas"]),
            };
            r.Applied.AddRange(names("aplicadas"));
            r.Failed.AddRange(names("falharam"));
            r.Skipped.AddRange(names("ignoradas"));
            r.Restart.AddRange(names("reiniciar"));
            // Record ids are what the Results undo resolves against the history.
            r.RecordIds.AddRange(names("registros"));
            return r;
        }
        catch (Exception ex) { Log(ex); return null; }
    }

    void BuildResultsPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        // Stays as the title until a saved report loads.
        PageText title = Note("results-title", "Nenhuma operação ainda: rode a Otimização Completa ou restaure um backup.");
        PageText sentence = Note("results-sentence", "");
        DalbedexTextBox lines = Report("results-report", 260);
        // Record ids of the report shown; the undo button reads this list when it is pressed, not
        // when the button is made.
        List<string> batch = new List<string>();
        ActionButton undo = null;
        Action load = delegate
        {
            // The file and the history are read in the background; only the count of undoable
            // changes reaches the UI.
            Run(() =>
            {
                OptimizationReport r = LoadOptimizationReport();
                List<Record> history = App.History().ToList();
                List<Record> undoable = r == null ? new List<Record>() : OptimizationReports.UndoRecords(history, r.RecordIds);
                // The count is 0 when there is no report, when the batch never ran, or when no
                // record can be undone, and the button is hidden then.
                return Tuple.Create(r, r != null && OptimizationReports.BatchRan(history, r.RecordIds) && undoable.Count > 0 ? OptimizationReports.UndoItemCount(undoable) : 0);
            }, loaded =>
            {
                OptimizationReport r = loaded.Item1;
                // With no report, the placeholder title and hidden button stay as they are.
                if (r == null) return;
                batch = r.RecordIds.ToList();
                // "g" formats the short date and short time in the app's culture, after converting
                // to local time.
                title.Text = AppLanguage.T(r.Title) + " · " + r.Started.ToLocalTime().ToString("g", AppLanguage.Culture);
                sentence.Text = OptimizationReports.Sentence(r, en);
                lines.Text = OptimizationReports.Lines(r, en);
                undo.Text = AppLanguage.Format(en, "Desfazer este lote ({0} alteração(ões))", "Undo this batch ({0} change(s))", loaded.Item2);
                undo.Visible = loaded.Item2 > 0;
            });
        };
        // After an undo, load runs again, so the count and visibility follow the history.
        undo = Button("results-undo", "Desfazer este lote", false, () => UndoScope(() => RestoreManager.PrepareRecords(batch), Toast, load));
        undo.Visible = false;
        // ReportReady calls this delegate. A later build of this page replaces it, so only the
        // newest page reloads.
        optimizationReportChanged = load;
        page.Controls.Add(title);
        page.Controls.Add(sentence);
        page.Controls.Add(lines);
        page.Controls.Add(Row("results-actions", undo));
        // Loads whatever report the last session left.
        load();
    }

    // ---- Restaurar ----

    void BuildRestorePage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        DalbedexTextBox status = Report("restore-status", 200);
        status.Text = AppLanguage.Pick(en, "Lendo a Proteção do Sistema…", "Reading System Protection…");
        PageText created = Note("restore-create-result", "");
        Action read = delegate
        {
            // The System Protection status is read in the background and replaces the placeholder.
            Run(() => RestoreManager.StatusText(RestoreManager.Snapshot()), text => { status.Text = text; });
        };
        page.Controls.Add(Heading("Pontos de restauração"));
        page.Controls.Add(status);
        page.Controls.Add(Row("restore-actions",
            Button("restore-create", "Criar ponto de restauração", true, delegate
            {
                created.Text = AppLanguage.Pick(en, "Criando e conferindo o ponto no Windows (pode levar alguns minutos)…", "Creating and checking the point in Windows (it may take a few minutes)…");
                // Creating and confirming the point can take minutes; success and error both
                // re-read the status.
                Run(() => App.CreateVerifiedRestorePoint(), point =>
                {
                    created.Text = AppLanguage.Pick(en, "Ponto criado e confirmado no Windows: ", "Point created and confirmed in Windows: ") + RestoreManager.PointLabel(point);
                    read();
                }, ex => { created.Text = AppLanguage.T(PowerShellOutput.Compact(ex.Message, 600)); read(); });
            }),
            Button("restore-refresh", "Atualizar", false, read)));
        page.Controls.Add(created);

        page.Controls.Add(Heading("Desfazer as alterações do app"));
        PageText undone = Note("restore-undo-result", "Volta aos valores guardados antes de cada alteração. Você confirma antes.");
        DalbedexDropdown category = new DalbedexDropdown { Name = "restore-category", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        // Scopes "last", "session", "all" and "category" go to RestoreManager.Prepare. Messages
        // land in the note whatever their good flag, and the status is re-read after a carry-out.
        Action<string, string> undo = (scope, value) => UndoScope(() => RestoreManager.Prepare(scope, value), (text, good) => { undone.Text = text; }, read);
        page.Controls.Add(undone);
        page.Controls.Add(Row("restore-undo-actions",
            Button("restore-undo-last", "Desfazer a última", false, () => undo("last", "")),
            Button("restore-undo-session", "Desfazer desta sessão", false, () => undo("session", "")),
            Button("restore-undo-all", "Desfazer tudo", false, () => undo("all", ""))));
        page.Controls.Add(Row("restore-category-row", category,
            Button("restore-undo-category", "Voltar a categoria ao original", false, delegate
            {
                // Without a selected category the button does nothing.
                if (category.SelectedItem != null) undo("category", (string)category.SelectedItem);
            })));
        // Distinct categories in ordinal order; the first is preselected when there is any.
        Run(() => FeatureCatalog.All().Select(f => f.Category).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToArray(), names =>
        {
            category.Items.AddRange(names);
            if (names.Length > 0) category.SelectedIndex = 0;
        });
        read();
    }

    /// <summary>
    /// The undo of "Restaurar", "O que o app mudou", "Resultados" and "Otimização total": prepares
    /// the request off the UI thread, asks with its summary (once more when it can reduce
    /// protections), then carries it out; show gets each text and whether it is good news, done
    /// runs after the carry-out.
    /// </summary>
    void UndoScope(Func<RestoreScopeRequest> prepare, Action<string, bool> show, Action done)
    {
        // The language is taken once, so all texts of this undo use the same one.
        bool en = AppLanguage.Foreign;
        Run(() =>
        {
            // prepare, Summary and RequiresCriticalConfirmation all run in the background; only
            // their results reach the confirm dialogs.
            RestoreScopeRequest request = prepare();
            return Tuple.Create(request, RestoreManager.Summary(request), RestoreManager.RequiresCriticalConfirmation(request));
        }, prepared =>
        {
            RestoreScopeRequest request = prepared.Item1;
            // The carry-out also runs in the background. done runs only on success, and errors are
            // shown as bad news.
            Action run = delegate
            {
                show(AppLanguage.Pick(en, "Desfazendo…", "Undoing…"), true);
                Run(() => CarryOutRestore(request), text => { show(text.Item1, text.Item2); done(); }, ex => { show(AppLanguage.T(ex.Message), false); });
            };
            Confirm("Desfazer alterações", AppLanguage.Pick(en, "Volta ao valor de antes:", "Goes back to the previous value:") + "\r\n" + prepared.Item2, "Desfazer", delegate
            {
                // Without the critical flag one confirmation is enough. Otherwise
                // CriticalConfirmed is set only from the second dialog, just before running.
                if (!prepared.Item3) { run(); return; }
                Confirm("Confirmação crítica", "Esta volta pode reduzir proteções do Windows. Confirme só se sabe o que o valor de antes era.", "Confirmar", delegate
                {
                    request.CriticalConfirmed = true;
                    run();
                });
            });
        }, ex => { show(AppLanguage.T(ex.Message), false); });
    }

    /// <summary>
    /// Carries out a saved restore request, as it describes: its records are undone newest first
    /// (the order Prepare gives) and its features go back to their first original; the request
    /// file is removed once it ran. On Windows without the administrator, when what goes back
    /// needs it, the elevated copy reads the request file back and carries it out. The text and
    /// whether all went back.
    /// </summary>
    internal static Tuple<string, bool> CarryOutRestore(RestoreScopeRequest request)
    {
        // The request is saved to a file first, because the elevated copy reads it back by this
        // id.
        string id = RestoreManager.Save(request);
        // && binds tighter than ||: administrator is needed when the features need it, or when any
        // listed record holds native values or a before-value under HKEY_LOCAL_MACHINE.
        bool admin = request.FeatureIds.Length > 0 && FeatureCatalog.NeedsAdmin(string.Join(",", request.FeatureIds))
            || App.History().Any(r => request.RecordIds.Contains(r.Id) && ((r.NativeValues ?? new List<NativeSaved>()).Count > 0 || (r.Values ?? new List<SavedValue>()).Any(v => v.Before.Hive == "HKEY_LOCAL_MACHINE")));
        Record copy = WorkRequest.InCopy(admin, "Restaurar", "Desfazer alterações", id, null);
        // The elevated copy did the work; its message is returned, and only status "concluído"
        // counts as all gone back.
        if (copy != null) return Tuple.Create(copy.Message, copy.Status == "concluído");
        // Records are undone in the order of RecordIds, which Prepare gives newest first.
        List<string> failed = UndoAll(request.RecordIds);
        if (request.FeatureIds.Length > 0)
        {
            // Features return to their original after the records; a failure adds one message.
            try { FeatureCatalog.RestoreOriginal(string.Join(",", request.FeatureIds)); }
            catch (Exception ex) { failed.Add(AppLanguage.T(ex.Message)); }
        }
        // A file that cannot be deleted is only logged and does not change the result.
        try { File.Delete(RestoreManager.PathFor(id)); } catch (Exception ex) { Log(ex); }
        // Counts records and features together. For example, 3 records and 2 features with one
        // failure give "1 de 5 não voltaram".
        int total = request.RecordIds.Length + request.FeatureIds.Length;
        bool en = AppLanguage.Foreign;
        return Tuple.Create(failed.Count == 0
            ? AppLanguage.Format(en, "{0} alteração(ões) de volta ao valor de antes.", "{0} change(s) back to the previous value.", total)
            : AppLanguage.Format(en, "{0} de {1} não voltaram: {2}", "{0} of {1} did not go back: {2}", failed.Count, total, string.Join(" · ", failed)), failed.Count == 0);
    }

    // ---- Backup e perfis ----

    /// <summary>
    /// The text of a file the user picked, read no further than max bytes and one more, so an
    /// oversized file is refused by its reader without being loaded whole.
    /// </summary>
    static string ReadCapped(string path, int max)
    {
        using (FileStream file = File.OpenRead(path))
        {
            // At most max + 1 bytes. With max 1000 and a 5000-byte file, 1001 bytes are read, so
            // the caller's reader sees more than its limit and refuses the file.
            byte[] buffer = new byte[(int)Math.Min(file.Length, max + 1L)];
            int n = 0, got;
            while (n < buffer.Length && (got = file.Read(buffer, n, buffer.Length - n)) > 0) n += got;
            // UTF-8 unless a byte order mark says otherwise, since detection is on.
            using (StreamReader reader = new StreamReader(new MemoryStream(buffer, 0, n), Encoding.UTF8, true)) return reader.ReadToEnd();
        }
    }

    /// <summary>The review of an import: what applies, what is already so and what is left out.</summary>
    static string ImportReview(ProfileImport imp, bool en)
    {
        StringBuilder text = new StringBuilder();
        // Stage holds what will be applied; the other three counts are only reported.
        text.AppendLine(AppLanguage.Format(en, "{0} ajuste(s) para aplicar · {1} já igual(is) · {2} não serve(m) neste PC · {3} desconhecido(s) nesta versão",
            "{0} setting(s) to apply · {1} already the same · {2} do(es) not fit this PC · {3} unknown in this version", imp.Stage.Count, imp.Already, imp.Incompatible, imp.Unknown));
        foreach (Tuple<FeatureDefinition, bool> s in imp.Stage)
            text.AppendLine("  • " + AppLanguage.T(s.Item1.DisplayName) + " → " + TotalOptimization.StateWord(s.Item2, en));
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Applies the items of these ids (those the catalogue has) as one recorded batch; its record
    /// id. On Windows without the administrator, when a setting needs it, the elevated copy applies it.
    /// </summary>
    static string ApplyBatch(IEnumerable<string> itemIds, string kind, string title, Func<bool> cancelled)
    {
        // The id is made here, so the elevated copy and the in-process transaction both record the
        // batch under it, and callers get it even when nothing ran.
        string recordId = Guid.NewGuid().ToString("N");
        List<Item> items = itemIds.Select(App.ById).Where(i => i != null).ToList();
        // One setting whose feature needs the administrator sends the whole batch to the elevated
        // copy.
        bool admin = items.Select(i => FeatureCatalog.ForCatalogId(i.Id)).Any(f => f != null && FeatureCatalog.NeedsAdmin(f.FeatureId));
        // An empty batch applies nothing. When InCopy returns null, the items apply in-process
        // with the cancel check; the elevated copy is not given it.
        if (items.Count > 0 && WorkRequest.InCopy(admin, kind, title, string.Join(",", items.Select(i => i.Id)), recordId) == null)
            App.ApplyTransaction(items, kind, title, recordId, null, cancelled, null);
        return recordId;
    }

    /// <summary>A new report for "Resultados", and its notice.</summary>
    void ReportReady(OptimizationReport rep, bool good, bool en)
    {
        // null until "Resultados" has been built.
        if (optimizationReportChanged != null) optimizationReportChanged();
        OptimizeNotice(rep.Title, OptimizationReports.Sentence(rep, en), good);
    }

    /// <summary>
    /// Applies the staged settings of an import as one "Perfil" transaction and reports what
    /// reads back as asked; the report becomes the one "Resultados" shows.
    /// </summary>
    static OptimizationReport ApplyStaged(string title, ProfileImport imp)
    {
        DateTime started = DateTime.Now;
        // Each staged boolean becomes "ligado" or "desligado", the value form FromStaged receives.
        List<KeyValuePair<FeatureDefinition, string>> staged = imp.Stage.Select(s => new KeyValuePair<FeatureDefinition, string>(s.Item1, s.Item2 ? "ligado" : "desligado")).ToList();
        string recordId = ApplyBatch(staged.Select(s => s.Key.DesiredItemId(s.Value == "ligado")), "Perfil", title, null);
        // Each staged setting is read back once; the count and the report share that reading.
        Dictionary<KeyValuePair<FeatureDefinition, string>, bool> ok = new Dictionary<KeyValuePair<FeatureDefinition, string>, bool>();
        foreach (KeyValuePair<FeatureDefinition, string> s in staged)
            try { ok[s] = s.Key.Detect().CurrentState == (s.Value == "ligado"); } catch { ok[s] = false; }
        // Settings already right count as OK. For example, 4 already right and 3 staged, of which
        // 2 read back, give 6 of 7.
        int afterOk = imp.Already + staged.Count(s => ok[s]);
        // The lookup builds a new pair, which matches only the same feature and value string that
        // were staged.
        OptimizationReport rep = OptimizationReports.FromStaged(title, staged, imp.Already, afterOk, imp.Already + staged.Count, (f, value) => ok[new KeyValuePair<FeatureDefinition, string>(f, value)], started);
        rep.RecordIds.Add(recordId);
        SaveOptimizationReport(rep);
        return rep;
    }

    void BuildBackupPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        page.Controls.Add(Heading("Backup"));
        // The default backup file lives in the app's data folder.
        DalbedexTextBox path = new DalbedexTextBox { Name = "backup-path", Width = 560, Text = Path.Combine(App.DataRoot, "BelmeLix" + BackupFile.Extension) };
        PageText backupResult = Note("backup-result", "O backup leva os ajustes fora do padrão do Windows, as preferências do app e os perfis salvos.");
        Action save = delegate
        {
            // The path is read on the UI thread, before the background work.
            string file = path.Text.Trim();
            backupResult.Text = AppLanguage.Pick(en, "Lendo os ajustes…", "Reading the settings…");
            Run(() =>
            {
                // Only settings away from Windows' default go in; the count shown is theirs.
                List<ProfileEntry> entries = SettingsProfile.Customized(FeatureCatalog.All(), f => f.Detect());
                // Written with the app version and the current time.
                AtomicStore.Write(file, BackupFile.Write(SettingsProfile.Backup(entries, Prefs), AppVersionText, DateTime.Now));
                return entries.Count;
            }, count => { backupResult.Text = AppLanguage.Format(en, "Backup salvo em {0}: {1} ajuste(s), as preferências e {2} perfil(s).", "Backup saved to {0}: {1} setting(s), the preferences and {2} profile(s).", file, count, Prefs.Profiles.Count); },
            ex => { backupResult.Text = AppLanguage.T(ex.Message); });
        };
        page.Controls.Add(Row("backup-path-row", path));
        page.Controls.Add(Row("backup-actions",
            Button("backup-save", "Fazer backup agora", true, delegate
            {
                // An existing file is replaced only after the user confirms.
                if (File.Exists(path.Text.Trim())) Confirm("Substituir o backup?", AppLanguage.Pick(en, "Já existe um backup neste arquivo. O novo fica no lugar dele.", "There is already a backup in this file. The new one replaces it.") + "\r\n" + path.Text.Trim(), "Substituir", save);
                else save();
            }),
            Button("backup-restore", "Restaurar backup", false, delegate
            {
                string file = path.Text.Trim();
                Run(() =>
                {
                    Dictionary<string, object> backup;
                    string createdAt;
                    // ReadCapped stops after BackupFile.MaxBytes plus one. Read returns an error
                    // text or null and fills the backup and its creation time.
                    string error = BackupFile.Read(ReadCapped(file, BackupFile.MaxBytes), out backup, out createdAt);
                    // The typed nulls let the error case share the success tuple's type.
                    if (error != null) return Tuple.Create(error, (Dictionary<string, object>)null, (ProfileImport)null, (string)null);
                    Machine machine = App.ScanHardware();
                    // The hardware is scanned once for every compatibility check of the plan.
                    return Tuple.Create((string)null, backup, SettingsProfile.Plan(SettingsProfile.BackupEntries(backup), FeatureCatalog.Resolve, f => f.Compatibility(machine), f => f.Detect()), createdAt);
                }, read =>
                {
                    if (read.Item1 != null) { backupResult.Text = read.Item1; return; }
                    Dictionary<string, object> backup = read.Item2;
                    ProfileImport imp = read.Item3;
                    Dictionary<string, object> prefs = SettingsProfile.BackupPreferences(backup);
                    Dictionary<string, string[]> profiles = SettingsProfile.BackupProfiles(backup);
                    // "?" stands in when the backup has no creation time.
                    string review = AppLanguage.Format(en, "Backup de {0}: {1} preferência(s) e {2} perfil(s) voltam como estavam.", "Backup from {0}: {1} preference(s) and {2} profile(s) come back as they were.",
                        read.Item4 ?? "?", prefs == null ? 0 : prefs.Count, profiles.Count) + "\r\n" + ImportReview(imp, en);
                    Confirm("Restaurar backup", review, "Restaurar", delegate
                    {
                        // Applied first to a copy that the preferences' own validation checks, so a
                        // backup they cannot hold leaves them as they were.
                        ProductPreferences draft = App.Json.Deserialize<ProductPreferences>(App.Json.Serialize(Prefs));
                        // Preferences and profiles go onto the draft first; nothing reaches Prefs
                        // until the draft validates.
                        SettingsProfile.ApplyPreferences(draft, prefs);
                        draft.Profiles = profiles;
                        try { draft.Validate(); } catch (ArgumentException) { backupResult.Text = AppLanguage.T("Backup alterado: os perfis não são válidos."); return; }
                        // The same changes are then applied to the live Prefs; applied is the
                        // count of values restored.
                        int applied = SettingsProfile.ApplyPreferences(Prefs, prefs);
                        Prefs.Profiles = profiles;
                        // Refreshes the window so restored appearance preferences show.
                        LookChanged();
                        backupResult.Text = AppLanguage.Format(en, "{0} preferência(s) e {1} perfil(s) restaurados.", "{0} preference(s) and {1} profile(s) restored.", applied, profiles.Count);
                        // With no staged settings, restoring ends at the preferences.
                        if (imp.Stage.Count == 0) return;
                        // The staged settings are applied in the background as a "Perfil" batch,
                        // and its report goes to "Resultados".
                        Run(() => ApplyStaged(AppLanguage.Pick(en, "Backup restaurado", "Backup restored"), imp), rep =>
                        {
                            backupResult.Text += " " + OptimizationReports.Sentence(rep, en);
                            ReportReady(rep, rep.Failed.Count == 0, en);
                        });
                    });
                }, ex => { backupResult.Text = AppLanguage.T(ex.Message); });
            }),
            Button("backup-delete", "Apagar backup", false, delegate
            {
                string file = path.Text.Trim();
                // Reports instead of asking when the file is absent.
                if (!File.Exists(file)) { backupResult.Text = AppLanguage.Pick(en, "Não há backup neste arquivo.", "There is no backup in this file."); return; }
                Confirm("Apagar o backup?", file, "Apagar", delegate
                {
                    // A failed delete shows its message and leaves the text otherwise unchanged.
                    try { File.Delete(file); backupResult.Text = AppLanguage.Pick(en, "Backup apagado.", "Backup deleted."); }
                    catch (Exception ex) { backupResult.Text = AppLanguage.T(ex.Message); }
                });
            })));
        page.Controls.Add(backupResult);

        page.Controls.Add(Heading("Código de perfil"));
        DalbedexTextBox code = new DalbedexTextBox { Name = "share-code", Width = 560 };
        PageText shareResult = Note("share-result", "Um código de texto com os ajustes ligar/desligar fora do padrão do Windows, para mandar a um amigo.");
        page.Controls.Add(Row("share-code-row", code));
        page.Controls.Add(Row("share-actions",
            Button("share-make", "Gerar código", true, delegate
            {
                Run(() =>
                {
                    // Only settings away from Windows' default go into the code.
                    List<ProfileEntry> entries = SettingsProfile.Customized(FeatureCatalog.All(), f => f.Detect());
                    return Tuple.Create(SettingsProfile.ToCode(entries), entries.Count);
                }, made =>
                {
                    code.Text = made.Item1;
                    shareResult.Text = AppLanguage.Format(en, "Código com {0} ajuste(s). Copie e mande a quem vai usar.", "Code with {0} setting(s). Copy it and send it to whoever will use it.", made.Item2);
                });
            }),
            Button("share-import", "Importar código", false, delegate
            {
                // The code text is read on the UI thread before parsing starts in the background.
                string text = code.Text;
                Run(() =>
                {
                    // A code that cannot be parsed throws, and the error callback shows the
                    // message.
                    List<ProfileEntry> entries = SettingsProfile.FromCode(text);
                    Machine machine = App.ScanHardware();
                    return SettingsProfile.Plan(entries, FeatureCatalog.Resolve, f => f.Compatibility(machine), f => f.Detect());
                }, imp =>
                {
                    shareResult.Text = ImportReview(imp, en);
                    // With nothing staged the review is the whole answer, and no confirmation is
                    // asked.
                    if (imp.Stage.Count == 0) return;
                    Confirm("Importar código", ImportReview(imp, en), "Aplicar", delegate
                    {
                        Run(() => ApplyStaged(AppLanguage.Pick(en, "Código de perfil importado", "Profile code imported"), imp), rep =>
                        {
                            shareResult.Text = OptimizationReports.Sentence(rep, en);
                            ReportReady(rep, rep.Failed.Count == 0, en);
                        });
                    });
                }, ex => { shareResult.Text = AppLanguage.T(ex.Message); });
            })));
        page.Controls.Add(shareResult);
    }

    // ---- Configurações: o arquivo de configurações ----

    void BuildSettingsFileSection(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        page.Controls.Add(Heading("Arquivo de configurações"));
        DalbedexTextBox path = new DalbedexTextBox { Name = "settings-file-path", Width = 560, Text = Path.Combine(App.DataRoot, "BelmeLix" + AppSettingsFile.Extension) };
        PageText result = Note("settings-file-result", "Aparência, automações, gatilhos, perfis e idioma num arquivo para levar a outro PC.");
        page.Controls.Add(Row("settings-file-row", path));
        page.Controls.Add(Row("settings-file-actions",
            Button("settings-export", "Exportar", false, delegate
            {
                string file = path.Text.Trim();
                // The export text is built on the UI thread from the current Prefs; only the file
                // write runs in the background.
                string text = AppSettingsFile.Export(Prefs, AppLanguage.Current, AppVersionText);
                Run(() => { AtomicStore.Write(file, text); return file; },
                    done => { result.Text = AppLanguage.Format(en, "Configurações exportadas para {0}.", "Settings exported to {0}.", done); },
                    ex => { result.Text = AppLanguage.T(ex.Message); });
            }),
            Button("settings-import", "Importar", false, delegate
            {
                string file = path.Text.Trim();
                // Read only up to AppSettingsFile.MaxBytes plus one byte, so Import can refuse an
                // oversized file.
                Run(() => ReadCapped(file, AppSettingsFile.MaxBytes), text =>
                {
                    string language;
                    int applied;
                    // Import writes into Prefs and returns an error text or null, plus the
                    // language and the count of values applied.
                    string error = AppSettingsFile.Import(text, Prefs, out language, out applied);
                    if (error != null) { result.Text = error; return; }
                    LookChanged();
                    // The language is switched only when the file names a different one.
                    if (language != null && language != AppLanguage.Current) AppLanguage.SetLanguage(language);
                    result.Text = AppLanguage.Format(en, "{0} valor(es) importado(s).", "{0} value(s) imported.", applied);
                }, ex => { result.Text = AppLanguage.T(ex.Message); });
            })));
        page.Controls.Add(result);
    }

    // ---- Painel: o scan ----

    void BuildScanSection(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        page.Controls.Add(Heading("Scan do PC"));
        ScanRadar radar = new ScanRadar { Name = "scan-radar", Height = 150 };
        PageText headline = Note("scan-headline", "Verificando…");
        PageText plan = Note("scan-plan", "");
        DalbedexStackPanel findings = new DalbedexStackPanel { Name = "scan-findings", BackColor = Theme.Card };
        Action scan = delegate
        {
            // The radar animates until either callback stops it.
            radar.Running = true;
            headline.Text = AppLanguage.Pick(en, "Verificando…", "Checking…");
            // Assigned in the background and read in the callback, for the warnings tile.
            CheckupSnapshot kept = null;
            Run(() =>
            {
                // The read cannot be cancelled, since it gets CancellationToken.None.
                List<CheckItem> checkup = CheckupLogic.Evaluate(CheckupLogic.Read(System.Threading.CancellationToken.None), en);
                // Kept as "Checkup do PC" keeps it, for the "Avisos" card.
                CheckupCache.Save(kept = CheckupCache.From(checkup));
                // Joins the checkup findings with the Total optimization plan into one summary.
                return SmartScan.SummarizeTotal(checkup, ReadTotalPlan(), en);
            }, summary =>
            {
                radar.Running = false;
                SetTile(page, "dashboard-warnings", HomeStatus.Warnings(kept, en));
                // With no items the radar shows full. For example, 8 items with 2 pending give
                // 0.75.
                radar.Progress = summary.Total == 0 ? 1 : (summary.Total - summary.Pending) / (double)summary.Total;
                headline.Text = SmartScan.Headline(summary, en);
                plan.Text = TotalOptimization.PlanSentence(summary.TotalPlan, en);
                while (findings.Controls.Count > 0) findings.Controls[0].Dispose();
                // Rows are rebuilt on every scan; the loop above relies on Dispose taking each row
                // out of findings.Controls, which is how it ends.
                foreach (ScanFinding f in summary.Findings)
                {
                    // Named by the finding's kind; each row's button opens the page that finding
                    // points to.
                    FindingRow row = new FindingRow(f, en) { Name = "scan-finding-" + f.Kind };
                    row.Open.Click += delegate { OpenPage(f.Page); };
                    findings.Controls.Add(row);
                }
            }, ex => { radar.Running = false; headline.Text = AppLanguage.T(ex.Message); });
        };
        page.Controls.Add(radar);
        page.Controls.Add(headline);
        page.Controls.Add(plan);
        page.Controls.Add(findings);
        page.Controls.Add(Row("scan-actions", Button("scan-run", "Verificar de novo", false, scan), Button("scan-total", "Abrir a Otimização total", true, delegate { OpenPage(TotalOptimization.Page); })));
        // Scans once as soon as the section is built.
        scan();
    }
}
