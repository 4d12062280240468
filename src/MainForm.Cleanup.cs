/*
 * Builds the cleanup pages of the main window and runs the automatic RAM release. Each page
 * builder creates its controls, wires buttons to delegates that share local state (the last
 * preview, a running flag, a cancellation source, whether the task exists), and usually starts a
 * first read at once. Slow work goes through Run, which takes the work, a result callback and
 * often an error callback, and the callbacks write the outcome back into the page's controls.
 * Shared helpers turn history records and cleanup results into multi-line text and limit
 * progress-bar updates to one per percent. The Apps e RAM page groups processes by name, measures
 * processor use between two samples one second apart, and refuses to close groups that hold this
 * app, a system process or antivirus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas de Limpeza: temporários, Faxina do Windows, armazenamento, memória, apps e RAM,
/// consumo em segundo plano, tarefas agendadas, pausar serviços e manutenção automática; e a
/// liberação automática de RAM (preferência AutoRam).
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Registers each cleanup page with its title, icon and builder, and binds the "ram" hotkey key
    /// to FreeAppsMemory.
    /// </summary>
    partial void AddCleanupPages()
    {
        AddPage("Temporários", DalbedexIcon.Cleanup, BuildTemporaryPage);
        AddPage("Faxina do Windows", DalbedexIcon.WindowsLogo, BuildWindowsCleanupPage);
        AddPage("Armazenamento", DalbedexIcon.PieChart, BuildStoragePage);
        AddPage("Memória", DalbedexIcon.Memory, BuildMemoryPage);
        AddPage("Apps e RAM", DalbedexIcon.Gauge, BuildAppsRamPage);
        AddPage("Consumo em segundo plano", DalbedexIcon.Detective, BuildBackgroundPage);
        AddPage("Tarefas agendadas", DalbedexIcon.Startup, BuildTasksPage);
        AddPage("Pausar serviços", DalbedexIcon.Bolt, BuildServicePausePage);
        AddPage("Manutenção automática", DalbedexIcon.Restore, BuildMaintenancePage);
        // The indexer assignment replaces any action already stored under "ram".
        HotkeyActions["ram"] = FreeAppsMemory;
    }

    /// <summary>"Liberar memória RAM" from a shortcut, the mini window or the game screen: the apps' working sets.</summary>
    void FreeAppsMemory()
    {
        // Runs only the working-sets step, with no progress callback, and shows the before/after
        // difference as a success toast.
        Run(() =>
        {
            MemoryLists first, last;
            // MemoryDeep.Run fills first and last with the memory lists read before and after the
            // steps; Delta turns that pair into the toast text.
            MemoryDeep.Run(new[] { MemoryDeep.WorkingSets }, null, out first, out last);
            return MemoryDeep.Delta(first, last);
        }, delta => Toast(delta, true));
    }

    /// <summary>A short text beside the fields of a row.</summary>
    static Label CleanupLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = Theme.Text, BackColor = System.Drawing.Color.Transparent, Margin = new Padding(0, 8, 8, 0) };
    }

    /// <summary>Moves a progress bar from a worker thread, once per percent.</summary>
    Action<int, int> CleanupProgress(DalbedexProgressBar bar)
    {
        // shown lives in this closure, so each returned delegate tracks its own bar; starting at
        // -1 means the first call, even at 0%, is always posted.
        int shown = -1;
        return delegate(int done, int total)
        {
            // The 100L widening keeps done * 100 from overflowing int for large counts, e.g. done
            // = 30,000,000 would pass int's range. A total of zero or less counts as finished.
            // Worked case: done 37 of 250 gives 3700 / 250 = 14 after truncation.
            int percent = total <= 0 ? 100 : (int)(done * 100L / total);
            // Calls that land on the same percent are dropped, so the UI thread receives at most
            // one update per percent.
            if (percent == shown) return;
            shown = percent;
            // This delegate is called from a worker, so the bar is set through OnUi; percent is a
            // fresh local per call, so each posted update carries its own value.
            OnUi(delegate { bar.Value = percent; });
        };
    }

    /// <summary>A history record as the pages show it: when, status, message and each step.</summary>
    static string CleanupRecordText(Record r)
    {
        string when = LocalTime(r.Time, r.Time);
        // The first line joins time and translated status with a middle dot; the second is the
        // translated message.
        List<string> lines = new List<string> { when + " · " + AppLanguage.T(r.Status), AppLanguage.T(r.Message) };
        // Steps may be null. Each step becomes "• name: status", with ". message" appended only
        // when the message is non-empty.
        if (r.Steps != null)
            foreach (StepResult s in r.Steps) lines.Add("• " + AppLanguage.T(s.Name) + ": " + AppLanguage.T(s.Status) + (string.IsNullOrEmpty(s.Message) ? "" : ". " + AppLanguage.T(s.Message)));
        // Records that carry a temporary-files result also get the freed size and the files that
        // stayed.
        if (r.Result != null) lines.Add(CleanupText(r.Result));
        return string.Join("\r\n", lines.ToArray());
    }

    /// <summary>What a temporary-files cleanup freed and, one per line, each file that stayed.</summary>
    static string CleanupText(CleanupResult r)
    {
        List<string> lines = new List<string>();
        // AppLanguage.Foreign picks between the Portuguese and the English template; the freed
        // bytes go through SizeText and the file count is shown as given.
        lines.Add(AppLanguage.Format(AppLanguage.Foreign, "Liberado: {0} em {1} arquivo(s).", "Freed: {0} in {1} file(s).", FileRecycle.SizeText(r.BytesFreed), r.Files));
        // The list of files that stayed is written only when Left is above zero. The lines come
        // from the actions that StorageManager.Stayed accepts, each with its path and translated
        // reason.
        if (r.Left > 0)
        {
            lines.Add(AppLanguage.Format(AppLanguage.Foreign, "Ficaram {0} arquivo(s) (em uso ou sem permissão):", "{0} file(s) stayed (in use or no permission):", r.Left));
            foreach (ActionOutcome a in r.Actions.Where(StorageManager.Stayed))
                lines.Add("• " + a.Path + " — " + AppLanguage.T(a.Message));
        }
        return string.Join("\r\n", lines.ToArray());
    }

    // ---- Temporários ---------------------------------------------------------------------

    void BuildTemporaryPage(DalbedexStackPanel page)
    {
        // The age input accepts 1 to 3650 days.
        DalbedexNumericInput age = new DalbedexNumericInput { Name = "temp-age", Minimum = 1, Maximum = 3650, Width = 90 };
        // The saved preference is clamped into that range before it is shown: a stored 0 shows as
        // 1, and 5000 shows as 3650.
        age.Value = Math.Max(1, Math.Min(3650, Prefs.CleanupAgeDays));
        // Each change is saved at once. The next scan reads the preference again, so a new age
        // takes effect on "Analisar de novo".
        age.ValueChanged += delegate { Prefs.CleanupAgeDays = (int)age.Value; SavePreferences(); };
        CheckableList list = Checks("temp-categories", 250, "Categoria", "Arquivos", "Tamanho", "Observação");
        PageText summary = Note("temp-summary", "");
        DalbedexProgressBar bar = new DalbedexProgressBar { Name = "temp-progress", Visible = false, Margin = new Padding(0, 4, 0, 8) };
        DalbedexTextBox result = Report("temp-result", 150);
        // preview and clean are shared by the scan and clean delegates. clean starts as null
        // because scan refers to it, and it is assigned before scan first runs at the end of the
        // builder.
        CleanupPreview preview = null;
        ActionButton clean = null;

        // The scan drops the old preview and disables Limpar before reading, so a click during a
        // scan cannot act on stale results.
        Action scan = delegate
        {
            // The age is read on the UI thread and captured before the work moves to a worker.
            int days = Prefs.CleanupAgeDays;
            preview = null;
            clean.Enabled = false;
            list.Items.Clear();
            list.Loading = true;
            summary.Text = "Analisando temporários e caches…";
            // Scans only the categories in ScheduledMaintenance.SafeCategories, with no
            // cancellation.
            Run(() => StorageManager.Scan(ScheduledMaintenance.SafeCategories, days, CancellationToken.None), found =>
            {
                list.Loading = false;
                preview = found;
                // Each row keeps its CleanupCategory in Tag so Limpar can rebuild the selection. A
                // row starts ticked only when it holds files, and a partly unreadable category
                // gets a note.
                foreach (CleanupCategory c in found.Categories)
                    list.Items.Add(new ListViewItem(new[] { c.Name, c.Files.ToString(AppLanguage.Culture), FileRecycle.SizeText(c.Bytes),
                        c.Partial ? AppLanguage.T("Parcial: alguma pasta não pôde ser lida") : "" }) { Tag = c, Checked = c.Files > 0 });
                // The summary uses the age the scan reports (found.MinAgeDays), not the
                // preference.
                summary.Text = AppLanguage.Format(AppLanguage.Foreign, "Dá para liberar {0} em {1} arquivo(s) com mais de {2} dia(s).", "{0} in {1} file(s) older than {2} day(s) can be freed.",
                    FileRecycle.SizeText(found.Bytes), found.Files, found.MinAgeDays);
                clean.Enabled = found.Files > 0;
            }, error => { list.Loading = false; summary.Text = ErrorHelp.Text(error); });
        };

        clean = Button("temp-clean", "Limpar", true, delegate
        {
            // Does nothing until a scan has finished. After a cleanup, preview is null again, so a
            // second run needs a new analysis.
            if (preview == null) return;
            // Only the ticked categories go, and of them only the files the analysis listed.
            CleanupPreview chosen = new CleanupPreview { MinAgeDays = preview.MinAgeDays };
            // The new preview keeps the scanned age and only the ticked categories. A selection
            // whose Files count is zero, which includes ticking nothing, is refused with a toast.
            foreach (ListViewItem item in list.Items) if (item.Checked) chosen.Categories.Add((CleanupCategory)item.Tag);
            if (chosen.Files == 0) { Toast("Marque ao menos uma categoria com arquivos.", false); return; }
            // Limpar stays disabled after this run, on success and on error, until a new analysis
            // enables it again.
            clean.Enabled = false;
            bar.Value = 0;
            bar.Visible = true;
            result.Text = AppLanguage.T("Limpando…");
            // Each cleanup gets a fresh progress delegate, so its last-shown percent starts again
            // at -1.
            Action<int, int> progress = CleanupProgress(bar);
            Run(() => StorageManager.Execute(chosen, false, CancellationToken.None, progress), done =>
            {
                bar.Visible = false;
                preview = null;
                // The result box lists what was freed and each file that stayed; the summary asks
                // for a new analysis to see what is left.
                result.Text = CleanupText(done);
                summary.Text = AppLanguage.T("Limpeza concluída. Analise de novo para ver o que sobrou.");
                Toast(AppLanguage.Format(AppLanguage.Foreign, "Liberado: {0}.", "Freed: {0}.", FileRecycle.SizeText(done.BytesFreed)), true);
            }, error => { bar.Visible = false; result.Text = ErrorHelp.Text(error); });
        });

        page.Controls.Add(Row("temp-age-row", CleanupLabel("Só arquivos com mais de"), age, CleanupLabel("dias")));
        page.Controls.Add(Row("temp-actions", Button("temp-scan", "Analisar de novo", false, scan), clean));
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(bar);
        page.Controls.Add(Heading("Resultado"));
        page.Controls.Add(result);
        // The first analysis starts as soon as the page is built.
        scan();
    }

    // ---- Faxina do Windows -----------------------------------------------------------------

    void BuildWindowsCleanupPage(DalbedexStackPanel page)
    {
        // Rows come from WindowsCleanup.Items in that order. Sizes read "medindo…" until the scan
        // at the end of the builder fills them in.
        CheckableList list = Checks("wincleanup-items", 330, "Item", "Tamanho", "O que é");
        foreach (WindowsCleanupItem item in WindowsCleanup.Items)
            list.Items.Add(new ListViewItem(new[] { item.Name, AppLanguage.T("medindo…"), item.Detail }) { Tag = item, Checked = item.Suggested });
        PageText free = Note("wincleanup-free", "");
        PageText progress = Note("wincleanup-progress", "");
        DalbedexTextBox result = Report("wincleanup-result", 150);
        // running is shared with the LiveTick handler and switches progress polling on and off.
        bool running = false;
        ActionButton run = null;

        run = Button("wincleanup-run", "Limpar os marcados", true, delegate
        {
            // Collects the ticked rows' items. An empty selection stops here with a toast, before
            // any confirmation.
            List<WindowsCleanupItem> chosen = list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (WindowsCleanupItem)i.Tag).ToList();
            if (chosen.Count == 0) { Toast("Marque ao menos um item.", false); return; }
            // The confirmation lists each chosen item's translated cost, one per line, followed by
            // the no-undo warning.
            string costs = string.Join("\r\n", chosen.Select(i => "• " + AppLanguage.T(i.Name) + ": " + AppLanguage.T(i.Cost)).ToArray());
            Confirm("Faxina do Windows", costs + "\r\n" + AppLanguage.T("O que for apagado não tem desfazer."), "Limpar", delegate
            {
                // The chosen ids, joined by commas, are the payload for both the in-process run
                // and the elevated copy's --windows-cleanup argument.
                string payload = string.Join(",", chosen.Select(i => i.Id).ToArray());
                running = true;
                run.Enabled = false;
                progress.Text = "A Limpeza de Disco do Windows está começando…";
                // A note left by an earlier run must not show as this run's progress.
                App.WriteProgress(0, WindowsCleanup.Page, progress.Text);
                // On Windows without administrator an elevated copy of the app does the work
                // (--windows-cleanup); its exit code -1 is the refused permission prompt.
                int code = 0;
                // code is written on the worker and read in the result callback; it stays 0 when
                // the cleanup runs in this process.
                Run(() =>
                {
                    // .Result blocks the worker thread until the elevated copy ends and returns
                    // its exit code.
                    if (App.IsWindows && !Elevation.Elevated()) code = Elevation.RunSelfAsync("--windows-cleanup " + payload).Result;
                    else WindowsCleanup.Run(payload);
                    // The result is the first record of this page's kind that HistoryView returns,
                    // or null when there is none.
                    return App.HistoryView().FirstOrDefault(r => r.Kind == WindowsCleanup.Page);
                }, record =>
                {
                    running = false;
                    run.Enabled = true;
                    progress.Text = "";
                    // Exit code -1 shows the refusal message. Otherwise a missing record leaves
                    // the box empty, and a found one is formatted by CleanupRecordText.
                    result.Text = code == -1 ? AppLanguage.T("Cancelado: o pedido de permissão do Windows foi recusado.") : record == null ? "" : CleanupRecordText(record);
                }, error => { running = false; run.Enabled = true; progress.Text = ""; result.Text = ErrorHelp.Text(error); });
            });
        });

        // The cleanup writes its progress to progresso.json as it goes (App.WriteProgress).
        LiveTick += delegate
        {
            // Polls only while a run is in progress. A null note leaves the last progress text
            // unchanged.
            if (!running) return;
            ProgressNote note = App.ReadProgress();
            if (note != null) progress.Text = note.Percent + "% · " + AppLanguage.T(note.Message);
        };

        page.Controls.Add(free);
        page.Controls.Add(list);
        page.Controls.Add(Row("wincleanup-actions", run));
        page.Controls.Add(progress);
        page.Controls.Add(Heading("Resultado"));
        page.Controls.Add(result);

        // Reads the item states and the free space in one worker call and returns them together as
        // one anonymous object.
        Run(() => new { States = WindowsCleanup.Scan(), Free = WindowsCleanup.FreeBytes() }, found =>
        {
            foreach (ListViewItem row in list.Items)
            {
                // Matches each row to its state by Id. A row whose id has no state counts as not
                // present.
                WindowsCleanupState state = found.States.FirstOrDefault(s => s.Id == ((WindowsCleanupItem)row.Tag).Id);
                // The size column shows "not on this Windows" when an item is missing or absent,
                // "—" when its size is unknown, and a size prefixed with "mais de" when it was
                // only partly measured.
                row.SubItems[1].Text = state == null || !state.Present ? AppLanguage.T("Não existe neste Windows")
                    : state.Bytes == null ? "—"
                    : (state.Partial ? AppLanguage.T("mais de") + " " : "") + FileRecycle.SizeText(state.Bytes.Value);
            }
            // A negative free-space value hides the line instead of showing a size.
            free.Text = found.Free >= 0 ? AppLanguage.Format(AppLanguage.Foreign, "Espaço livre no disco do Windows: {0}.", "Free space on the Windows drive: {0}.", FileRecycle.SizeText(found.Free)) : "";
        }, error => { free.Text = ErrorHelp.Text(error); });
    }

    // ---- Armazenamento -------------------------------------------------------------------

    void BuildStoragePage(DalbedexStackPanel page)
    {
        CatalogList list = Table("storage-volumes", 220, "Unidade", "Nome", "Formato", "Tamanho", "Usado", "Livre");
        // The same delegate serves the first read and "Ler de novo"; each call clears the table
        // before reading.
        Action read = delegate
        {
            list.Items.Clear();
            list.Loading = true;
            Run(() => StorageVolume.Read(), volumes =>
            {
                list.Loading = false;
                foreach (StorageVolume v in volumes)
                {
                    // A volume that failed to read shows its name and the translated error in the
                    // second column and gets no Tag.
                    if (v.Error != null) { list.Items.Add(new ListViewItem(new[] { v.Name, AppLanguage.T(v.Error), "", "", "", "" })); continue; }
                    // The percentage is Used over Total, rounded: 120 GB used of 480 GB shows 25%.
                    // A Total of zero omits the percentage, so nothing is divided by zero.
                    string used = FileRecycle.SizeText(v.Used) + (v.Total > 0 ? " (" + Math.Round(v.Used * 100.0 / v.Total) + "%)" : "");
                    list.Items.Add(new ListViewItem(new[] { v.Name, v.Label ?? "", v.Format ?? "", FileRecycle.SizeText(v.Total), used, FileRecycle.SizeText(v.Available) }) { Tag = v });
                }
            }, error => { list.Loading = false; list.Items.Add(new ListViewItem(new[] { ErrorHelp.Text(error), "", "", "", "", "" })); });
        };
        page.Controls.Add(list);
        page.Controls.Add(Row("storage-actions", Button("storage-refresh", "Ler de novo", false, read)));
        read();
    }

    // ---- Memória -------------------------------------------------------------------------

    bool memoryReading;

    /// <summary>
    /// The memory page shows a live meter, the memory lists, one-click and step-by-step cleanups,
    /// and the AutoRam switch.
    /// </summary>
    void BuildMemoryPage(DalbedexStackPanel page)
    {
        LiveMeter meter = new LiveMeter { Name = "memory-use", Title = "Memória em uso", Height = 86, Margin = new Padding(0, 4, 0, 8) };
        PageText lists = Note("memory-lists", "");
        DalbedexTextBox result = Report("memory-result", 170);
        CheckableList steps = Checks("memory-steps", 250, "Etapa", "O que faz");
        // Steps are listed in MemoryDeep.Order, each with its title and explanation, and start
        // ticked when they are in MemoryDeep.Recommended.
        foreach (string step in MemoryDeep.Order)
            steps.Items.Add(new ListViewItem(new[] { MemoryDeep.Title(step), MemoryDeep.Explain(step) }) { Tag = step, Checked = MemoryDeep.Recommended.Contains(step) });

        // Reads the memory lists on a worker and describes them on one line; failures replace the
        // line with the error text.
        Action readLists = delegate
        {
            Run(() => MemoryDeep.Read(), m => { lists.Text = AppLanguage.T("Listas da memória:") + " " + MemoryDeep.Describe(m); }, error => { lists.Text = ErrorHelp.Text(error); });
        };
        // clean is shared by the two quick buttons and the deep-cleanup button. An empty step list
        // is refused with a toast.
        Action<string[]> clean = delegate(string[] chosen)
        {
            if (chosen.Length == 0) { Toast("Marque ao menos uma etapa.", false); return; }
            result.Text = AppLanguage.T("Limpando a memória…");
            // MemoryDeep.Run calls progress from the worker with each step's title, so the result
            // box is updated through OnUi.
            Action<string> progress = title => OnUi(delegate { result.Text = AppLanguage.T("Em andamento:") + " " + AppLanguage.T(title); });
            Run(() =>
            {
                MemoryLists first, last;
                // Returns the step rows and fills first and last with the lists before and after;
                // all three travel to the callback in one anonymous object.
                List<StepResult> rows = MemoryDeep.Run(chosen, progress, out first, out last);
                return new { Rows = rows, First = first, Last = last };
            }, done =>
            {
                // The result shows the before/after difference, then one line per step. The lists
                // and the meter are then read again so they match the new state.
                result.Text = MemoryDeep.Delta(done.First, done.Last) + "\r\n" + string.Join("\r\n", done.Rows.Select(s => "• " + AppLanguage.T(s.Name) + ": " + AppLanguage.T(s.Status) + (s.Message.Length > 0 ? ". " + s.Message : "")).ToArray());
                readLists();
                ReadMemoryUse(meter);
            }, error => { result.Text = ErrorHelp.Text(error); });
        };

        ChoiceChips auto = new ChoiceChips("Desligado", "Ligado") { Name = "memory-autoram" };
        // Chip index 1 is "Ligado", matching the preference on.
        auto.Selected = Prefs.AutoRam ? 1 : 0;
        auto.SelectedChanged += delegate
        {
            Prefs.AutoRam = auto.Selected == 1;
            SavePreferences();
            // Switching on starts the timer if none exists. Switching off leaves it running, but
            // AutoRamTick checks Prefs.AutoRam on every tick and does nothing while it is off.
            if (Prefs.AutoRam) StartAutoRam();
        };

        page.Controls.Add(meter);
        page.Controls.Add(lists);
        // Each quick button runs a single step: the apps' working sets, or the standby list.
        page.Controls.Add(Row("memory-actions", Button("memory-oneclick", "Liberar memória dos apps", true, delegate { clean(new[] { MemoryDeep.WorkingSets }); }),
            Button("memory-deep-standby", "Esvaziar a lista de espera", false, delegate { clean(new[] { MemoryDeep.Standby }); })));
        page.Controls.Add(Heading("Limpeza profunda"));
        page.Controls.Add(steps);
        page.Controls.Add(Row("memory-deep-actions", Button("memory-deep-run", "Limpar as etapas marcadas", false, delegate
        {
            clean(steps.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (string)i.Tag).ToArray());
        })));
        page.Controls.Add(result);
        page.Controls.Add(Heading("Liberar sozinho"));
        // The rule text takes its percentage and pause from AutoRam.Threshold and
        // AutoRam.CooldownMinutes, the same values AutoRam.ShouldRun works with.
        page.Controls.Add(Note("memory-autoram-rule", AppLanguage.Format(AppLanguage.Foreign,
            "Quando a memória passa de {0}%, fora dos jogos e no máximo uma vez a cada {1} minutos, o app faz a limpeza recomendada sozinho.",
            "When memory goes above {0}%, outside games and at most once every {1} minutes, the app runs the recommended cleanup by itself.",
            AutoRam.Threshold, AutoRam.CooldownMinutes)));
        page.Controls.Add(Row("memory-autoram-row", auto));

        // The live meter refreshes only while the current page title equals the Portuguese
        // "Memória".
        LiveTick += delegate { if (CurrentTitle == "Memória") ReadMemoryUse(meter); };
        ReadMemoryUse(meter);
        readLists();
    }

    /// <summary>
    /// The memoryReading field lets only one read run at a time: a call made while a read is still
    /// running returns at once, so LiveTick and post-cleanup reads do not pile up. Both callbacks
    /// clear the flag. When RamPercent yields null, the meter shows a dash and a muted message
    /// instead of a value.
    /// </summary>
    void ReadMemoryUse(LiveMeter meter)
    {
        if (memoryReading) return;
        memoryReading = true;
        Run(() => SystemTelemetry.ReadMemory(), m =>
        {
            memoryReading = false;
            double? percent = RamPercent(m);
            if (percent == null) { meter.Set("—", null, "Não foi possível ler a memória.", Theme.Muted); return; }
            meter.Set(FileRecycle.SizeText(m.UsedBytes) + " / " + FileRecycle.SizeText(m.TotalBytes), percent,
                AppLanguage.Format(AppLanguage.Foreign, "{0}% em uso · {1} processos", "{0}% in use · {1} processes", Math.Round(percent.Value), m.Processes), UsageColor(percent.Value));
        }, error => { memoryReading = false; Log(error); });
    }

    // ---- Liberar RAM sozinho (AutoRam) ---------------------------------------------------

    System.Windows.Forms.Timer autoRamTimer;
    /// <summary>
    /// DateTime.MinValue stands for "no automatic cleanup yet" and is what AutoRam.ShouldRun
    /// receives as the last run until one happens.
    /// </summary>
    DateTime autoRamLast = DateTime.MinValue;
    /// <summary>
    /// Set while a tick's worker is running, so a slow check is not started again by the next tick.
    /// </summary>
    bool autoRamBusy;

    /// <summary>
    /// Starts the AutoRam timer when the saved preference is on.
    /// </summary>
    partial void StartCleanup()
    {
        if (Prefs.AutoRam) StartAutoRam();
    }

    /// <summary>Checks the memory once a minute while AutoRam is on; never under a UI test.</summary>
    void StartAutoRam()
    {
        // Only one timer is made per form, and none during a UI test.
        if (autoRamTimer != null || App.IsUiTest()) return;
        // Interval 60000 ms is one minute. A Windows Forms timer raises Tick on the UI thread.
        autoRamTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        // Any exception from a tick is logged instead of escaping the timer event.
        autoRamTimer.Tick += delegate { try { AutoRamTick(); } catch (Exception ex) { Log(ex); } };
        // The timer is stopped when the form closes.
        FormClosed += delegate { autoRamTimer.Stop(); };
        autoRamTimer.Start();
    }

    void AutoRamTick()
    {
        // Skips the tick when AutoRam is off or the previous check has not finished.
        if (!Prefs.AutoRam || autoRamBusy) return;
        autoRamBusy = true;
        // The last-run time is copied on the UI thread before the work moves to the worker.
        DateTime last = autoRamLast;
        Run(() =>
        {
            double? percent = RamPercent(SystemTelemetry.ReadMemory());
            // -1 means "nothing done", and the callback shows no toast for it.
            if (percent == null) return -1L;
            DateTime now = DateTime.Now;
            // ShouldRun decides from the memory percentage, whether a game is running, the last
            // run and the current time.
            if (!AutoRam.ShouldRun(percent.Value, RunningGame() != null, last, now)) return -1L;
            // Counted as run even when it fails, so a refused cleanup is not retried every minute.
            autoRamLast = now;
            MemoryLists first, after;
            // Runs the recommended steps with no progress callback.
            List<StepResult> rows = MemoryDeep.Run(MemoryDeep.Recommended, null, out first, out after);
            // When no step reports "aplicado", the joined step messages become an exception, which
            // the error callback only logs.
            if (!rows.Any(s => s.Status == "aplicado")) throw new InvalidOperationException(string.Join(" ", rows.Select(s => s.Message).ToArray()));
            // freed is the growth of FreeTotal: 2000 before and 2800 after gives 800. A negative
            // value is not shown, because the callback toasts only when freed is zero or more.
            return after.FreeTotal - first.FreeTotal;
        }, freed =>
        {
            autoRamBusy = false;
            if (freed >= 0) Toast(AutoRam.Text(freed, AppLanguage.Foreign), true);
        }, error => { autoRamBusy = false; Log(error); });
    }

    // ---- Apps e RAM ----------------------------------------------------------------------

    void BuildAppsRamPage(DalbedexStackPanel page)
    {
        CatalogList list = Table("apps-list", 360, "App", "Processos", "Memória", "Processador", "Proteção");
        PageText summary = Note("apps-summary", "");
        // read clears the table, shows the loading state, and fills one row per process group,
        // heaviest first.
        Action read = delegate
        {
            list.Items.Clear();
            list.Loading = true;
            summary.Text = "Medindo o que cada app usa…";
            Run(() => ReadProcessGroups(), groups =>
            {
                list.Loading = false;
                foreach (ProcessGroup g in groups)
                    list.Items.Add(new ListViewItem(new[] { g.Name, g.Processes.Count.ToString(AppLanguage.Culture), FileRecycle.SizeText((long)(g.MemoryMB * 1048576)),
                        BackgroundHunter.CpuText(g.CpuPercent), AppLanguage.T(GroupProtection(g)) }) { Tag = g });
                // The totals add up the process counts and the memory of all groups.
                summary.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} apps, {1} processos, {2} de memória em uso.", "{0} apps, {1} processes, {2} of memory in use.",
                    groups.Count, groups.Sum(g => g.Processes.Count), FileRecycle.SizeText((long)(groups.Sum(g => g.MemoryMB) * 1048576)));
            }, error => { list.Loading = false; summary.Text = ErrorHelp.Text(error); });
        };
        ActionButton close = Button("apps-close", "Fechar o app", true, delegate
        {
            // Acts on the first selected row only.
            if (list.SelectedItems.Count == 0) { Toast("Escolha um app na lista.", false); return; }
            ProcessGroup g = (ProcessGroup)list.SelectedItems[0].Tag;
            // A protected group is never closed; the toast names the first protection among its
            // processes.
            if (!g.CanClose)
            {
                Toast(AppLanguage.Format(AppLanguage.Foreign, "{0} fica protegido: {1}.", "{0} is protected: {1}.", g.Name, AppLanguage.T(GroupProtection(g))), false);
                return;
            }
            Confirm(AppLanguage.Format(AppLanguage.Foreign, "Fechar {0}?", "Close {0}?", g.Name),
                AppLanguage.Format(AppLanguage.Foreign, "Os {0} processo(s) de {1} fecham agora. O que não foi salvo nesse app se perde.", "The {0} process(es) of {1} close now. Anything not saved in that app is lost.", g.Processes.Count, g.Name),
                "Fechar", delegate
                {
                    // Closing runs on a worker. Only the first failure is shown, and the list is
                    // read again whether or not the close succeeded.
                    Run(() => CloseProcessGroup(g), failures =>
                    {
                        if (failures.Count == 0) Toast(AppLanguage.Format(AppLanguage.Foreign, "{0} foi fechado.", "{0} was closed.", g.Name), true);
                        else Toast(AppLanguage.Format(AppLanguage.Foreign, "{0} não fechou por inteiro: {1}", "{0} did not fully close: {1}", g.Name, failures[0]), false);
                        read();
                    });
                });
        });
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(Row("apps-actions", close, Button("apps-refresh", "Atualizar lista", false, read)));
        read();
    }

    /// <summary>
    /// This PC's processes grouped by name, with the memory in use (working set) and the processor
    /// measured over one second. System parts, antivirus and this app are protected.
    /// </summary>
    internal static List<ProcessGroup> ReadProcessGroups()
    {
        // The app's own process id is taken so its own group is marked as protected.
        int own;
        using (Process self = Process.GetCurrentProcess()) own = self.Id;
        // The first sample only records each process's processor time; its per-process callback
        // does nothing.
        Dictionary<int, TimeSpan> before = SampleCpu(null, 0, delegate { });
        // The real elapsed time is measured rather than assumed, since Sleep can return later than
        // asked.
        Stopwatch clock = Stopwatch.StartNew();
        Thread.Sleep(1000);
        List<KeyValuePair<string, ProcessToken>> tokens = new List<KeyValuePair<string, ProcessToken>>();
        // The second sample gives each process its share since the first. Processes with no share
        // get 0, and each becomes a token with its working set in megabytes and its protection.
        SampleCpu(before, clock.Elapsed.TotalMilliseconds, (p, cpu) =>
            tokens.Add(new KeyValuePair<string, ProcessToken>(p.ProcessName, new ProcessToken { Id = p.Id, MemoryMB = p.WorkingSet64 / 1048576.0, CpuPercent = cpu ?? 0, Protection = ProcessProtection(p.ProcessName, p.Id, own) })));
        // Groups by process name ignoring case, names each group after its first member, and sorts
        // groups by MemoryMB, largest first.
        return tokens.GroupBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProcessGroup { Name = g.First().Key, Processes = g.Select(t => t.Value).ToList() })
            .OrderByDescending(g => g.MemoryMB).ToList();
    }

    /// <summary>
    /// Goes over this PC's processes with each one's share of the processor (all cores = 100 %)
    /// since the reading before, taken elapsedMs earlier; null when the process is not in it.
    /// Returns this reading for the next call. A process that ends while it is read is left out.
    /// </summary>
    internal static Dictionary<int, TimeSpan> SampleCpu(Dictionary<int, TimeSpan> before, double elapsedMs, Action<Process, double?> each)
    {
        // times collects this reading for every process whose time could be read, and becomes the
        // baseline for the next call.
        Dictionary<int, TimeSpan> times = new Dictionary<int, TimeSpan>();
        foreach (Process p in Process.GetProcesses())
            using (p)
            {
                try
                {
                    double? cpu = null;
                    // A process whose time cannot be read (another account's, without administrator) has no share and no reading.
                    try
                    {
                        TimeSpan used = p.TotalProcessorTime, was;
                        times[p.Id] = used;
                        // A share needs a baseline, a positive elapsed time and an earlier time
                        // for the same pid; otherwise cpu stays null.
                        if (before != null && elapsedMs > 0 && before.TryGetValue(p.Id, out was))
                            cpu = Math.Max(0, (used - was).TotalMilliseconds) * 100.0 / (elapsedMs * Environment.ProcessorCount);
                    }
                    catch (Exception) { }
                    // A process whose time could not be read still reaches each, with a null
                    // share. An exception from each, or from reading the process, skips only that
                    // process.
                    each(p, cpu);
                }
                catch (Exception) { }
            }
        return times;
    }

    /// <summary>Why a process must not be closed: this app, or a Windows part, driver or antivirus by the hunter's rules.</summary>
    static string ProcessProtection(string name, int pid, int own)
    {
        // Pids 0 to 4 are classed under the system kind.
        if (pid == own) return "O próprio BelmeLix";
        if (pid <= 4) return BackgroundHunter.KindLabel(BackgroundHunter.SystemKind);
        HunterRule rule = BackgroundHunter.RuleForProcess(name);
        // Only hunter rules of the system or antivirus kind protect a process; a process matching
        // any other rule, or no rule, gets null.
        if (rule != null && (rule.Kind == BackgroundHunter.SystemKind || rule.Kind == BackgroundHunter.Antivirus)) return BackgroundHunter.KindLabel(rule.Kind);
        return null;
    }

    /// <summary>Why the group must not be closed: the first protection of its processes ("" when none).</summary>
    static string GroupProtection(ProcessGroup g)
    {
        // The first non-empty protection among the group's processes; "" when none is protected.
        return g.Processes.Select(p => p.Protection).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? "";
    }

    /// <summary>Ends each process of the group; a pid now used by another program is left alone. Returns the failures.</summary>
    static List<string> CloseProcessGroup(ProcessGroup group)
    {
        List<string> failures = new List<string>();
        foreach (ProcessToken t in group.Processes)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch below treats as already closed.
                using (Process p = Process.GetProcessById(t.Id))
                {
                    // A pid whose process name no longer matches the group belongs to another
                    // program now and is skipped.
                    if (!string.Equals(p.ProcessName, group.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    // Waits up to five seconds for the exit; a process still running after that is
                    // not counted as a failure.
                    p.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { } // already gone
            catch (Exception ex) { failures.Add(ErrorHelp.Text(ex)); }
        }
        return failures;
    }

    // ---- Consumo em segundo plano ----------------------------------------------------------

    void BuildBackgroundPage(DalbedexStackPanel page)
    {
        ChoiceChips span = new ChoiceChips("15 s", "60 s") { Name = "hunter-seconds" };
        DalbedexProgressBar bar = new DalbedexProgressBar { Name = "hunter-progress", Margin = new Padding(0, 4, 0, 8) };
        PageText summary = Note("hunter-summary", "Deixe o PC parado e meça: o app observa o que roda escondido.");
        CatalogList list = Table("hunter-findings", 300, "O que é", "Tipo", "Processador", "Disco", "Memória", "Processos");
        PageText explain = Note("hunter-explain", "");
        CancellationTokenSource cancel = null;
        ActionButton start = null, stop = null;

        start = Button("hunter-start", "Medir agora", true, delegate
        {
            // Chip index 1 means 60 seconds, and any other index means 15.
            int seconds = span.Selected == 1 ? 60 : 15;
            // Each measurement gets a new cancellation source, and the Parar button cancels
            // whichever one is current.
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token;
            start.Enabled = false;
            stop.Enabled = true;
            bar.Value = 0;
            list.Items.Clear();
            explain.Text = "";
            summary.Text = AppLanguage.Format(AppLanguage.Foreign, "Medindo por {0} s…", "Measuring for {0} s…", seconds);
            Action<int, int> progress = CleanupProgress(bar);
            // Measure reports elapsed ticks, mapped against the chosen length: tick 6 of 15 sets
            // the bar to 40%.
            Run(() => BackgroundHunter.Measure(seconds, token, tick => progress(tick, seconds)), report =>
            {
                start.Enabled = true;
                stop.Enabled = false;
                // The bar is set to full when a report arrives; the error path leaves it where it
                // stopped.
                bar.Value = 100;
                foreach (HunterFinding f in report.Findings)
                    list.Items.Add(new ListViewItem(new[] { f.Title, BackgroundHunter.KindLabel(f.Kind), BackgroundHunter.CpuText(f.Cpu), BackgroundHunter.IoText(f.IoPerSecond),
                        FileRecycle.SizeText(f.PrivateBytes), f.Count.ToString(AppLanguage.Culture) }) { Tag = f });
                summary.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} processos medidos em {1} s. Processador: {2} no total, {3} em segundo plano. {4} achado(s).",
                    "{0} processes measured over {1} s. Processor: {2} in total, {3} in the background. {4} finding(s).",
                    report.Processes, Math.Round(report.Seconds), BackgroundHunter.CpuText(report.TotalCpu), BackgroundHunter.CpuText(report.BackgroundCpu), report.Findings.Count);
            }, error => { start.Enabled = true; stop.Enabled = false; summary.Text = ErrorHelp.Text(error); });
        });
        // Parar does nothing before the first measurement has created a cancellation source.
        stop = Button("hunter-stop", "Parar", false, delegate { if (cancel != null) cancel.Cancel(); });
        stop.Enabled = false;
        ActionButton open = Button("hunter-open", "Abrir a página que desliga", false, delegate
        {
            if (list.SelectedItems.Count == 0) { Toast("Escolha um item da lista.", false); return; }
            HunterFinding f = (HunterFinding)list.SelectedItems[0].Tag;
            string target = f.FixPage;
            // Without a page of its own, a finding falls back to the panel of the Windows setting
            // whose Id equals its Feature.
            if (target == null && f.Feature != null)
            {
                WindowsSetting setting = WindowsSettings.All().FirstOrDefault(s => s.Id == f.Feature);
                if (setting != null) target = setting.Panel;
            }
            // No target, or a null from OpenPage, gives the same "no page" toast.
            if (target == null || OpenPage(target) == null) Toast("Este item não tem página para desligar; veja a explicação.", false);
        });
        list.SelectedIndexChanged += delegate
        {
            if (list.SelectedItems.Count == 0) return;
            HunterFinding f = (HunterFinding)list.SelectedItems[0].Tag;
            // The explanation ends with the finding's process names in parentheses.
            explain.Text = AppLanguage.T(f.Explain) + " (" + string.Join(", ", f.Names.ToArray()) + ")";
        };

        page.Controls.Add(Row("hunter-span-row", CleanupLabel("Tempo de medição"), span));
        page.Controls.Add(Row("hunter-actions", start, stop));
        page.Controls.Add(bar);
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(explain);
        page.Controls.Add(Row("hunter-open-row", open));
    }

    // ---- Tarefas agendadas -----------------------------------------------------------------

    void BuildTasksPage(DalbedexStackPanel page)
    {
        CheckableList list = Checks("tasks-list", 360, "Tarefa", "Programa", "Quando", "Tipo", "Estado", "Última vez");
        // This text shows when the scan returns no tasks from other programs.
        list.EmptyText = "Nenhuma tarefa de outros programas";
        PageText summary = Note("tasks-summary", "");
        DalbedexTextBox result = Report("tasks-result", 150);
        // read clears the list and fills one row per task, keeping the ProgramTask in Tag for the
        // change actions.
        Action read = delegate
        {
            list.Items.Clear();
            list.Loading = true;
            Run(() => ScheduledTasks.Scan(), tasks =>
            {
                list.Loading = false;
                foreach (ProgramTask t in tasks)
                    list.Items.Add(new ListViewItem(new[] { t.Name, ScheduledTasks.Program(t), AppLanguage.T(ScheduledTasks.When(t)),
                        AppLanguage.T(t.Kind == ScheduledTasks.Telemetry ? "Telemetria" : t.Kind == ScheduledTasks.Updater ? "Atualizador" : "Outra"),
                        AppLanguage.T(t.Running ? "Rodando" : t.Enabled ? "Ativada" : "Desativada"),
                        t.LastRun == null ? "—" : t.LastRun.Value.ToString("g", AppLanguage.Culture) }) { Tag = t });
                summary.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} tarefa(s) de programas: {1} de telemetria e {2} de atualização.", "{0} program task(s): {1} telemetry and {2} updaters.",
                    tasks.Count, tasks.Count(t => t.Kind == ScheduledTasks.Telemetry), tasks.Count(t => t.Kind == ScheduledTasks.Updater));
            }, error => { list.Loading = false; summary.Text = ErrorHelp.Text(error); });
        };
        Action<bool> change = enable =>
        {
            // The ticked tasks are collected on the UI thread before the work moves to a worker.
            List<ProgramTask> chosen = list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (ProgramTask)i.Tag).ToList();
            Run(() =>
            {
                // The requested changes go through ScheduledTasks.Validate before being serialized
                // as the payload.
                string payload = App.Json.Serialize(ScheduledTasks.Validate(chosen.Select(t => new TaskChange { Id = t.Id, Enable = enable }).ToList()));
                // On Windows without the administrator the change goes to the app's elevated copy, as the service pause does.
                return WorkRequest.InCopy(true, ScheduledTasks.Page, ScheduledTasks.Page, payload, null) ?? ScheduledTasks.Apply(payload, null);
            }, record =>
            {
                // The resulting history record is shown, and the list is read again to show the
                // new states.
                result.Text = CleanupRecordText(record);
                read();
            }, error => { result.Text = ErrorHelp.Text(error); });
        };
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(Row("tasks-actions", Button("tasks-disable", "Desativar as marcadas", true, () => change(false)),
            Button("tasks-enable", "Ativar as marcadas", false, () => change(true)), Button("tasks-refresh", "Atualizar lista", false, read)));
        page.Controls.Add(Heading("Resultado"));
        page.Controls.Add(result);
        read();
    }

    // ---- Pausar serviços -------------------------------------------------------------------

    void BuildServicePausePage(DalbedexStackPanel page)
    {
        CheckableList list = Checks("pause-services", 360, "Serviço", "Nome", "Memória");
        PageText summary = Note("pause-summary", "");
        PageText result = Note("pause-result", "");
        Action read = delegate
        {
            list.Items.Clear();
            list.Loading = true;
            Run(() => ServicePause.Scan(), services =>
            {
                list.Loading = false;
                foreach (PausableService s in services)
                    list.Items.Add(new ListViewItem(new[] { s.Display, s.Name, FileRecycle.SizeText(s.PrivateBytes)
                        + (s.SharedWith > 0 ? " " + AppLanguage.Format(AppLanguage.Foreign, "(dividida com mais {0})", "(shared with {0} more)", s.SharedWith) : "") }) { Tag = s });
                summary.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} serviço(s) em segundo plano que podem ser pausados.", "{0} background service(s) that can be paused.", services.Count);
            }, error => { list.Loading = false; summary.Text = ErrorHelp.Text(error); });
        };
        // Stopping and starting a service needs the administrator: on Windows without it the app's
        // elevated copy does it.
        Action<string, bool> change = (names, pause) =>
        {
            Run(() =>
            {
                // The comma-separated names go through ServicePause.ParseNames and are joined
                // again as the payload.
                string payload = string.Join(",", ServicePause.ParseNames(names));
                // A null record means no elevated copy was used, so the change is made in this
                // process.
                Record record = WorkRequest.InCopy(true, pause ? "Pausar serviços" : "Retomar serviços", "Pausar serviços", payload, null);
                if (record == null) ServicePause.Change(payload, pause);
                else if (record.Status == "falhou") throw new InvalidOperationException(record.Message);
                // Both pause and resume end with the list of services the app has paused, shown in
                // the result line.
                return ServicePause.Paused();
            }, paused =>
            {
                result.Text = AppLanguage.Format(AppLanguage.Foreign, "Pausados pelo app até reiniciar: {0}.", "Paused by the app until restart: {0}.", paused.Count == 0 ? "—" : string.Join(", ", paused));
                read();
            }, error => { result.Text = ErrorHelp.Text(error); });
        };
        page.Controls.Add(summary);
        page.Controls.Add(list);
        page.Controls.Add(Row("pause-actions", Button("pause-run", "Pausar os marcados", true,
            () => change(string.Join(",", list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => ((PausableService)i.Tag).Name)), true)),
            Button("pause-resume", "Retomar os pausados", false, () => change(string.Join(",", ServicePause.Paused()), false)),
            Button("pause-refresh", "Atualizar lista", false, read)));
        page.Controls.Add(result);
        read();
    }

    // ---- Manutenção automática -------------------------------------------------------------

    void BuildMaintenancePage(DalbedexStackPanel page)
    {
        PageText status = Note("maintenance-status", "Conferindo no Agendador do Windows…");
        ChoiceChips day = new ChoiceChips(ScheduledMaintenance.DayNames) { Name = "maintenance-day" };
        // The saved day and hour are checked by ValidDay and ValidHour before selecting chips, and
        // the hour chip is found by its index in ScheduledMaintenance.Hours.
        day.Selected = ScheduledMaintenance.ValidDay(Prefs.MaintenanceDay);
        ChoiceChips hour = new ChoiceChips(ScheduledMaintenance.Hours.Select(h => h.ToString("00") + ":00").ToArray()) { Name = "maintenance-hour" };
        hour.Selected = Array.IndexOf(ScheduledMaintenance.Hours, ScheduledMaintenance.ValidHour(Prefs.MaintenanceHour));
        ChoiceChips restore = new ChoiceChips("Sem ponto de restauração", "Com ponto de restauração") { Name = "maintenance-restore" };
        restore.Selected = Prefs.WeeklyRestorePoint ? 1 : 0;
        DalbedexTextBox last = Report("maintenance-last", 150);
        // on records whether the weekly task existed at the last refresh; day and hour changes
        // rebuild the task only when it does.
        bool on = false;

        // refresh runs two separate worker calls, the task check and the latest report, and each
        // updates its own text.
        Action refresh = delegate
        {
            Run(() => ScheduledMaintenance.Exists(), exists =>
            {
                on = exists;
                status.Text = exists
                    ? AppLanguage.Format(AppLanguage.Foreign, "Ligada: toda semana, {0}.", "On: every week, {0}.", ScheduledMaintenance.When(Prefs.MaintenanceDay, Prefs.MaintenanceHour, AppLanguage.Foreign))
                    : AppLanguage.T("Desligada.");
            });
            // Shows the first history record of kind "Manutenção agendada" that HistoryView
            // returns, or a note that the maintenance never ran.
            Run(() => App.HistoryView().FirstOrDefault(r => r.Kind == "Manutenção agendada"), r =>
            {
                last.Text = r == null ? AppLanguage.T("A manutenção automática ainda não rodou neste PC.") : CleanupRecordText(r);
            });
        };
        // The day and hour live inside the task, so the task is created again with the new ones.
        Action enable = delegate
        {
            // After the task is created, the preference is marked on and saved, and the status is
            // read again.
            Run(() => { ScheduledMaintenance.Enable(); return true; }, ok =>
            {
                Prefs.WeeklyMaintenance = true;
                SavePreferences();
                Toast(AppLanguage.Format(AppLanguage.Foreign, "Manutenção automática ligada: {0}.", "Automatic maintenance on: {0}.", ScheduledMaintenance.When(Prefs.MaintenanceDay, Prefs.MaintenanceHour, AppLanguage.Foreign)), true);
                refresh();
            });
        };
        // Day and hour changes are saved at once; the task is rebuilt only while on is true.
        EventHandler changed = delegate
        {
            // The day is stored as the chip index, and the hour as the value from
            // ScheduledMaintenance.Hours at the chip index.
            Prefs.MaintenanceDay = day.Selected;
            Prefs.MaintenanceHour = ScheduledMaintenance.Hours[hour.Selected];
            SavePreferences();
            if (on) enable();
        };
        day.SelectedChanged += changed;
        hour.SelectedChanged += changed;
        // The restore-point choice is only saved here; switching it does not rebuild the task.
        restore.SelectedChanged += delegate { Prefs.WeeklyRestorePoint = restore.Selected == 1; SavePreferences(); };

        page.Controls.Add(status);
        page.Controls.Add(Row("maintenance-day-row", day));
        page.Controls.Add(Row("maintenance-hour-row", hour));
        page.Controls.Add(Row("maintenance-restore-row", restore));
        // Ligar saves the current preferences first, then creates the task.
        page.Controls.Add(Row("maintenance-actions", Button("maintenance-enable", "Ligar", true, delegate { SavePreferences(); enable(); }),
            Button("maintenance-disable", "Desligar", false, delegate
            {
                // Disabling removes the task, marks the preference off, and refreshes; errors go
                // to the status line.
                Run(() => { ScheduledMaintenance.Disable(); return true; }, ok =>
                {
                    Prefs.WeeklyMaintenance = false;
                    SavePreferences();
                    Toast("Manutenção automática desligada.", true);
                    refresh();
                }, error => { status.Text = ErrorHelp.Text(error); });
            })));
        page.Controls.Add(Heading("Último relatório"));
        page.Controls.Add(last);
        // Read each time the page is shown: the scheduled run writes its report while the app runs.
        last.VisibleChanged += delegate { if (last.Visible) refresh(); };
    }
}
