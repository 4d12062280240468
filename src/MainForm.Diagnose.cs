/*
 * Builds the seven diagnostic pages of the main form: benchmark and CPU stress, boot timings,
 * crashes, app diagnosis, the DISM/SFC repair, system latency and the support report. Each builder
 * creates its controls, wires buttons to work done through Run (work on one side, a UI callback
 * after it, sometimes an error callback), and several start a first read as soon as they are
 * built. Each long run keeps a CancellationTokenSource field that is both the busy flag and the
 * cancel handle: it is set on the UI thread before Run and cleared in both the success and the
 * error callback. Background progress reaches the page through DiagProgress. Benchmark runs share
 * benchSession, so successive tests add to one session until "Nova sessão" or deleting that
 * session clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas de diagnóstico: Benchmark, Desempenho de inicialização, Travamentos, Diagnóstico,
/// Diagnósticos oficiais, Latência do sistema e Suporte.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Registers each page with its title, icon and builder; the builders are passed as delegates
    /// and are not called here.
    /// </summary>
    partial void AddDiagnosePages()
    {
        AddPage("Benchmark", DalbedexIcon.Gauge, BuildBenchmarkPage);
        AddPage("Desempenho de inicialização", DalbedexIcon.Startup, BuildBootPage);
        AddPage("Travamentos", DalbedexIcon.AlertTriangle, BuildCrashPage);
        AddPage("Diagnóstico", DalbedexIcon.Detective, BuildDiagnosisPage);
        AddPage("Diagnósticos oficiais", DalbedexIcon.WindowsLogo, BuildOfficialPage);
        AddPage(LatencyLab.Page, DalbedexIcon.Heartbeat, BuildLatencyPage);
        AddPage("Suporte", DalbedexIcon.Info, BuildSupportPage);
    }

    // ---- Benchmark ---------------------------------------------------------------------

    /// <summary>The session the runs add to; the first run after "Nova sessão" starts a new one.</summary>
    BenchmarkSession benchSession;
    /// <summary>The benchmark or stress run in progress (null when none); "Cancelar" stops it.</summary>
    CancellationTokenSource benchCancel;

    /// <summary>
    /// Steps that depend on page inputs (CPU, stability, disk, network) are factories: calling one
    /// reads the inputs on the UI thread and returns a step that later runs on the background
    /// thread with those captured values. RAM and idle read no control, so they are plain steps.
    /// </summary>
    void BuildBenchmarkPage(DalbedexStackPanel page)
    {
        PageText progress = Note("bench-progress", "Nenhum teste rodando.");
        DalbedexTextBox report = Report("bench-report", 260);
        CatalogList history = Table("bench-history", 200, "Data", "Métricas", "Referência");
        history.EmptyText = "Nenhuma sessão salva ainda";
        // Input ranges: CPU phase 1–60 s (default 10), RAM passes 1–20 (3), disk file 64–8192 MB
        // (1024), stress 1–240 minutes (5).
        DalbedexNumericInput cpuSeconds = DiagNumber("bench-cpu-seconds", 1, 60, 10);
        DalbedexNumericInput passes = DiagNumber("bench-ram-passes", 1, 20, 3);
        DalbedexNumericInput diskMb = DiagNumber("bench-disk-mb", 64, 8192, 1024);
        DalbedexNumericInput stressMinutes = DiagNumber("bench-stress-minutes", 1, 240, 5);
        ChoiceChips drive = new ChoiceChips(BenchDrives()) { Name = "bench-disk-drive" };
        // Index 0 measures ping and DNS only; index 1 adds download and upload, which the net
        // factory checks as Selected == 1.
        ChoiceChips network = new ChoiceChips("Ping e DNS", "Ping, DNS, download e upload") { Name = "bench-network-mode" };
        PageText sample = Note("bench-stress-sample", "");

        // Each step reads its choices when clicked and runs on the current session.
        Func<Action<BenchmarkSession, CancellationToken, Action<string>>> cpu = () =>
        {
            // The value is read when the factory is called, not when the step runs; 10 in the box
            // gives a 10-second phase.
            TimeSpan phase = TimeSpan.FromSeconds((int)cpuSeconds.Value);
            return (s, t, p) => Benchmark.RunCpu(s, phase, t, p);
        };
        // Free memory is read inside the step, on the worker thread at run time, after a
        // cancellation check.
        Action<BenchmarkSession, CancellationToken, Action<string>> ram = (s, t, p) => Benchmark.RunRam(s, BenchAvailableMemory(t), t, p);
        Func<Action<BenchmarkSession, CancellationToken, Action<string>>> stability = () =>
        {
            int count = (int)passes.Value;
            return (s, t, p) =>
            {
                // The buffer size is derived from free memory by Benchmark.RamBufferBytes, and the
                // same size is reported in the note.
                long bytes = Benchmark.RamBufferBytes(BenchAvailableMemory(t));
                long errors = Benchmark.RamStability(bytes, count, t, p);
                // The result is kept as a note, not a metric; bytes >> 20 gives MB, e.g.
                // 2147483648 bytes → 2048 MB.
                s.Notes.Add("Estabilidade da RAM: " + errors + " erro(s) em " + (bytes >> 20) + " MB, " + count + " passada(s).");
            };
        };
        Func<Action<BenchmarkSession, CancellationToken, Action<string>>> disk = () =>
        {
            string letter = drive.Item(drive.Selected);
            // The cast to long comes before the multiply: at the 8192 MB maximum, 8192 × 1048576 =
            // 8589934592, which is past int.MaxValue.
            long bytes = (long)diskMb.Value * 1048576;
            return (s, t, p) => Benchmark.RunDisk(s, letter, bytes, t, p);
        };
        Func<Action<BenchmarkSession, CancellationToken, Action<string>>> net = () =>
        {
            bool throughput = network.Selected == 1;
            // The network run returns an awaitable; GetAwaiter().GetResult() blocks the worker
            // thread until it ends, so this step is synchronous like the others.
            return (s, t, p) => Benchmark.RunNetwork(s, throughput, t, p).GetAwaiter().GetResult();
        };
        Action<BenchmarkSession, CancellationToken, Action<string>> idle = (s, t, p) => Benchmark.RunIdle(s, t, p);

        // Binds the page's progress text, report box and history list, so each button passes only
        // its step.
        Action<Action<BenchmarkSession, CancellationToken, Action<string>>> start = step => RunBenchmark(step, progress, report, history);
        // "Medir tudo" reads the CPU, disk and network inputs up front on the UI thread, then runs
        // CPU, RAM, disk, network and idle in that order in one session. RAM stability is not part
        // of it.
        Action full = delegate
        {
            var c = cpu(); var d = disk(); var n = net();
            start((s, t, p) =>
            {
                c(s, t, p);
                ram(s, t, p);
                // A disk that cannot be measured (off Windows, too little free space) leaves a
                // note, and the other runs go on.
                try { d(s, t, p); }
                catch (Exception ex) when (!(ex is OperationCanceledException)) { s.Notes.Add("Disco não medido: " + ex.Message); }
                // Only the disk step is shielded; an exception from any other step, cancellation
                // included, stops the later steps and goes to RunBenchmark's error callback, and
                // the session is then not saved by this run.
                n(s, t, p);
                idle(s, t, p);
            });
        };

        page.Controls.Add(Heading("Medir"));
        page.Controls.Add(Note("bench-note", "Cada teste entra na sessão atual, que é salva no histórico ao terminar. Meça antes de otimizar, marque a sessão como referência e meça de novo depois."));
        page.Controls.Add(Row("bench-run-row",
            Button("bench-full", "Medir tudo", true, full),
            Button("bench-new", "Nova sessão", false, delegate
            {
                // Refused while a test runs. Clearing benchSession makes the next RunBenchmark
                // call Benchmark.NewSession.
                if (BenchBusy()) return;
                benchSession = null;
                report.Text = "";
                progress.Text = AppLanguage.T("O próximo teste começa uma sessão nova.");
            }),
            Button("bench-cancel", "Cancelar", false, delegate { if (benchCancel != null) benchCancel.Cancel(); })));
        page.Controls.Add(Row("bench-cpu-row", Caption("Segundos por fase da CPU"), cpuSeconds,
            Button("bench-cpu", "CPU", false, delegate { start(cpu()); }),
            Button("bench-ram", "RAM", false, delegate { start(ram); }),
            Button("bench-idle", "Ocioso", false, delegate { start(idle); })));
        page.Controls.Add(Row("bench-stability-row", Caption("Passadas"), passes,
            Button("bench-ram-stability", "Estabilidade da RAM", false, delegate { start(stability()); })));
        page.Controls.Add(Row("bench-disk-row", Caption("Disco"), drive, Caption("MB"), diskMb,
            Button("bench-disk", "Disco", false, delegate { start(disk()); })));
        page.Controls.Add(Row("bench-network-row", network, Button("bench-network", "Rede", false, delegate { start(net()); })));
        page.Controls.Add(progress);
        page.Controls.Add(report);

        page.Controls.Add(Heading("Histórico"));
        page.Controls.Add(history);
        page.Controls.Add(Row("bench-history-row",
            Button("bench-show", "Ver sessão", false, delegate
            {
                // Shows the row chosen in the list, or else the current session; with neither,
                // nothing changes.
                BenchmarkSession picked = SelectedTag<BenchmarkSession>(history) ?? benchSession;
                if (picked != null) report.Text = Benchmark.Text(picked);
            }),
            Button("bench-reference", "Usar como referência", false, delegate
            {
                BenchmarkSession picked = SelectedTag<BenchmarkSession>(history) ?? benchSession;
                if (picked == null) { Toast("Rode um teste ou escolha uma sessão na lista.", false); return; }
                // Marking and re-reading the history run in the background; the list is refilled
                // so the "Referência" column moves.
                Run(() => { Benchmark.MarkReference(picked.Id); return Benchmark.History(); }, list => { ShowBenchHistory(history, list); Toast("Sessão marcada como referência.", true); });
            }),
            Button("bench-compare", "Comparar com a mais nova", false, delegate { CompareBenchmarks(SelectedTag<BenchmarkSession>(history), report); }),
            Button("bench-delete", "Apagar sessão", false, delegate
            {
                BenchmarkSession picked = SelectedTag<BenchmarkSession>(history);
                if (picked == null) { Toast("Escolha uma sessão na lista.", false); return; }
                // If the current session is the one deleted, it is dropped, so the next run starts
                // a new session instead of adding to the deleted one.
                if (benchSession != null && benchSession.Id == picked.Id) benchSession = null;
                Run(() => { Benchmark.Delete(picked.Id); return Benchmark.History(); }, list => ShowBenchHistory(history, list));
            })));

        page.Controls.Add(Heading("Estresse da CPU"));
        page.Controls.Add(Row("bench-stress-row", Caption("Minutos"), stressMinutes,
            Button("bench-stress", "Estressar a CPU", false, delegate { RunStress(TimeSpan.FromMinutes((int)stressMinutes.Value), progress, sample); })));
        page.Controls.Add(sample);

        // Fills the history as soon as the page is built.
        Run(() => Benchmark.History(), list => ShowBenchHistory(history, list));
    }

    /// <summary>One test at a time: says so when one is running.</summary>
    bool BenchBusy()
    {
        // A non-null benchCancel means a run is active; benchmark and stress share this field, so
        // only one of them runs at a time.
        if (benchCancel == null) return false;
        Toast("Um teste já está rodando: cancele ou espere terminar.", false);
        return true;
    }

    /// <summary>Runs one step on the current session (a new one when none), saves it and shows it with the history.</summary>
    void RunBenchmark(Action<BenchmarkSession, CancellationToken, Action<string>> step, PageText progress, DalbedexTextBox report, CatalogList history)
    {
        if (BenchBusy()) return;
        // Set on the UI thread before Run starts, so a second click is refused at once and not
        // after the worker begins.
        CancellationTokenSource cancel = benchCancel = new CancellationTokenSource();
        Action<string> show = DiagProgress(progress);
        // The current session is captured on the UI thread; a new one is made on the worker only
        // when there is none.
        BenchmarkSession current = benchSession;
        progress.Text = AppLanguage.T("Preparando o teste…");
        Run(() =>
        {
            BenchmarkSession s = current ?? Benchmark.NewSession();
            // Stored before the step runs, so even a failed or cancelled run leaves its session
            // current and the next test adds to it.
            benchSession = s;
            step(s, cancel.Token, show);
            // A test run again replaces its earlier metrics: the session keeps the newest of each id,
            // and each of its notes once.
            s.Metrics = s.Metrics.GroupBy(m => m.Id).Select(g => g.Last()).ToList();
            // Distinct keeps the first copy of each note, in order.
            s.Notes = s.Notes.Distinct().ToList();
            Benchmark.Save(s);
            // History is read after Save, so the saved session is in the list the callback shows.
            return Tuple.Create(s, Benchmark.History());
        }, r =>
        {
            benchCancel = null;
            report.Text = Benchmark.Text(r.Item1);
            ShowBenchHistory(history, r.Item2);
            progress.Text = AppLanguage.T("Teste concluído. A sessão foi salva no histórico.");
        }, ex =>
        {
            benchCancel = null;
            // Cancellation only shows "Teste cancelado."; any other error shows its message and a
            // toast.
            progress.Text = ex is OperationCanceledException ? AppLanguage.T("Teste cancelado.") : ex.Message;
            if (!(ex is OperationCanceledException)) Toast(ex.Message, false);
        });
    }

    /// <summary>The stress test with its samples as they come; its closing sentence goes to the progress text.</summary>
    void RunStress(TimeSpan duration, PageText progress, PageText sample)
    {
        // Shares benchCancel with the benchmark, so stress and a benchmark cannot run together.
        if (BenchBusy()) return;
        CancellationTokenSource cancel = benchCancel = new CancellationTokenSource();
        // Live samples go to the sample text; the progress text gets the closing sentence returned
        // by Stress.
        Action<string> show = DiagProgress(sample);
        progress.Text = AppLanguage.T("Estressando a CPU… Cancelar para parar.");
        // Each sample is rounded with the "0" format in invariant culture: 12.6 s shows as "13 s";
        // a missing clock or temperature reading is shown as a translated phrase.
        Run(() => Benchmark.Stress(duration, cancel.Token, s => show(
            s.ElapsedSeconds.ToString("0", CultureInfo.InvariantCulture) + " s · "
            + (s.ClockMhz == null ? AppLanguage.T("clock não informado") : s.ClockMhz.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz") + " · "
            + (s.TemperatureC == null ? AppLanguage.T("sem sensor de temperatura") : s.TemperatureC.Value.ToString("0", CultureInfo.InvariantCulture) + " °C"))),
            text => { benchCancel = null; progress.Text = text; },
            ex => { benchCancel = null; progress.Text = ex.Message; Toast(ex.Message, false); });
    }

    /// <summary>
    /// Needs at least two saved sessions; otherwise, or when no "before" session is found, the work
    /// returns null and the callback shows the how-to toast.
    /// </summary>
    void CompareBenchmarks(BenchmarkSession picked, DalbedexTextBox report)
    {
        // Before is the session chosen in the list, or else the reference; after is the newest.
        Run(() =>
        {
            List<BenchmarkSession> all = Benchmark.History();
            if (all.Count < 2) return null;
            // all[0] is taken as the newest session and is always the "after" side.
            BenchmarkSession after = all[0];
            // A chosen row counts only if it is not the newest itself; it is looked up again in
            // the fresh history, so a row deleted meanwhile gives null. Otherwise the first
            // reference session other than the newest is used.
            BenchmarkSession before = picked != null && picked.Id != after.Id
                ? all.FirstOrDefault(s => s.Id == picked.Id)
                : all.FirstOrDefault(s => s.Reference && s.Id != after.Id);
            return before == null ? null : Benchmark.Compare(before, after);
        }, text =>
        {
            if (text == null) Toast("Para comparar: marque uma sessão antiga como referência (ou escolha uma na lista) e meça de novo.", false);
            else report.Text = text;
        });
    }

    /// <summary>
    /// Rebuilds the whole list between BeginUpdate and EndUpdate so it redraws once; each row's Tag
    /// holds its session, which SelectedTag reads back.
    /// </summary>
    static void ShowBenchHistory(CatalogList list, List<BenchmarkSession> sessions)
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (BenchmarkSession s in sessions)
        {
            string when = LocalTime(s.Created, s.Created);
            list.Items.Add(new ListViewItem(new[] { when, s.Metrics.Count.ToString(CultureInfo.InvariantCulture), s.Reference ? AppLanguage.T("Sim") : "" }) { Tag = s });
        }
        list.EndUpdate();
    }

    /// <summary>Free RAM for the memory tests (0 when unread: the test then uses its 64 MB floor).</summary>
    static long BenchAvailableMemory(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        MemoryTelemetry m = SystemTelemetry.ReadMemory();
        // Free = total − used: 16 GB total with 10 GB used gives 6 GB. No telemetry gives 0.
        return m == null ? 0 : m.TotalBytes - m.UsedBytes;
    }

    /// <summary>The fixed drives for the disk test; C: where the system has no drive letters (the test then gives its own refusal).</summary>
    static string[] BenchDrives()
    {
        // Keeps fixed drives whose name starts with a letter and a colon, so "D:\" becomes "D:";
        // names without that form are dropped.
        string[] letters = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.Name).Where(n => n.Length >= 2 && n[1] == ':' && char.IsLetter(n[0]))
            .Select(n => n.Substring(0, 2).ToUpperInvariant()).ToArray();
        return letters.Length > 0 ? letters : new[] { "C:" };
    }

    // ---- Desempenho de inicialização -----------------------------------------------------

    void BuildBootPage(DalbedexStackPanel page)
    {
        // The read delegate loads the boot history and its findings on the worker, then fills the
        // text and the table; it runs once when the page is built and again on "Ler de novo".
        DalbedexTextBox findings = Report("boot-findings", 170);
        CatalogList boots = Table("boot-history", 220, "Data", "Até a área de trabalho", "Total", "Lenta");
        boots.EmptyText = "Nenhuma inicialização medida";
        Action read = delegate
        {
            findings.Text = AppLanguage.T("Lendo o registro do Windows…");
            Run(() =>
            {
                BootHistory h = BootPerformance.Read(30);
                // The findings get the time of the last undoable optimization and the language
                // flag, both read here on the worker thread.
                return Tuple.Create(h, BootPerformance.Findings(h, BootOptimizedAt(), AppLanguage.Foreign));
            }, r =>
            {
                findings.Text = string.Join(Environment.NewLine, r.Item2);
                boots.BeginUpdate();
                boots.Items.Clear();
                foreach (BootSample s in r.Item1.Samples)
                    boots.Items.Add(new ListViewItem(new[] { s.Time.ToString("g", AppLanguage.Culture), BootPerformance.Format(s.MainPathMs), BootPerformance.Format(s.TotalMs), s.Degraded ? AppLanguage.T("Sim") : "" }));
                boots.EndUpdate();
            });
        };
        page.Controls.Add(findings);
        page.Controls.Add(Row("boot-actions", Button("boot-refresh", "Ler de novo", false, read)));
        page.Controls.Add(Heading("Inicializações medidas pelo Windows"));
        page.Controls.Add(boots);
        read();
    }

    /// <summary>When the last optimization that can still be undone was applied (local time), or null.</summary>
    static DateTime? BootOptimizedAt()
    {
        try
        {
            // The first record in history order that can still be undone is the one used.
            Record last = App.History().FirstOrDefault(r => App.CanUndo(r));
            DateTime at;
            // The stored time is parsed with invariant culture and RoundtripKind, then shown as
            // local time; no record or an unparsable time gives null.
            if (last != null && DateTime.TryParse(last.Time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)) return at.ToLocalTime();
        }
        catch (Exception ex) { Log(ex); }
        return null;
    }

    // ---- Travamentos -------------------------------------------------------------------

    void BuildCrashPage(DalbedexStackPanel page)
    {
        // Same pattern as the boot page: one read fills the findings, the event table and the
        // dump-file table, and runs at build time and on "Ler de novo".
        DalbedexTextBox findings = Report("crash-findings", 190);
        CatalogList events = Table("crash-events", 220, "Data", "Tipo", "Código", "O que significa");
        events.EmptyText = "Nenhum travamento registrado";
        CatalogList files = Table("crash-files", 140, "Arquivo de despejo", "Tamanho", "Data", "Código");
        files.EmptyText = "Nenhum arquivo de despejo";
        Action read = delegate
        {
            findings.Text = AppLanguage.T("Lendo os registros do Windows (últimos 30 dias)…");
            Run(() => CrashReport.Read(30), s =>
            {
                // The language flag is read on the UI thread and used for both the findings and
                // each event's meaning.
                bool en = AppLanguage.Foreign;
                findings.Text = string.Join(Environment.NewLine, CrashReport.Findings(s, en));
                events.BeginUpdate();
                events.Items.Clear();
                foreach (CrashEvent e in s.Events)
                    events.Items.Add(new ListViewItem(new[] { e.Time > DateTime.MinValue ? e.Time.ToString("g", AppLanguage.Culture) : "—", AppLanguage.T(e.Kind), CrashReport.CodeText(e), CrashReport.Meaning(e, en) }));
                events.EndUpdate();
                files.BeginUpdate();
                files.Items.Clear();
                foreach (CrashDumpFile f in s.Files)
                    files.Items.Add(new ListViewItem(new[] { f.Path, SystemTelemetry.Format(f.Bytes), f.Time.ToString("g", AppLanguage.Culture), f.Code == null ? "—" : CrashReport.Hex(f.Code.Value) }));
                files.EndUpdate();
            });
        };
        page.Controls.Add(findings);
        page.Controls.Add(Row("crash-actions",
            Button("crash-refresh", "Ler de novo", false, read),
            Button("crash-reference", "Códigos na referência da Microsoft", false, delegate { OpenTarget(CrashReport.Reference); })));
        page.Controls.Add(Heading("Registros"));
        page.Controls.Add(events);
        page.Controls.Add(Heading("Arquivos de despejo"));
        page.Controls.Add(files);
        read();
    }

    // ---- Diagnóstico -------------------------------------------------------------------

    void BuildDiagnosisPage(DalbedexStackPanel page)
    {
        PageText windows = Note("diag-windows", "");
        PageText hardware = Note("diag-hardware", "");
        DalbedexTextBox errors = Report("diag-errors", 180);
        Action readErrors = delegate
        {
            // Shows up to 10 saved error summaries, or a fixed sentence when there are none.
            Run(() => ErrorReports.Summaries(10), list =>
                errors.Text = list.Count == 0 ? AppLanguage.T("Nenhum erro do app guardado.") : string.Join(Environment.NewLine, list));
        };
        page.Controls.Add(Heading("Este PC"));
        page.Controls.Add(windows);
        page.Controls.Add(hardware);
        // The repair shortcuts of the page's summary: restore point, Game Mode, graphics and disk.
        page.Controls.Add(Heading("Atalhos de reparo"));
        page.Controls.Add(Row("diag-shortcuts",
            Button("diag-restore", "Ponto de restauração", false, delegate { OpenPage("Restaurar"); }),
            Button("diag-gamemode", "Modo Jogo", false, delegate { OpenPage("Modo jogo automático"); }),
            Button("diag-graphics", "Drivers de vídeo", false, delegate { OpenPage("Drivers"); }),
            Button("diag-disk", "Saúde do disco", false, delegate { OpenPage("Saúde do disco"); })));
        page.Controls.Add(Heading("Erros do app guardados"));
        page.Controls.Add(Note("diag-errors-note", "Quando o app falha, ele guarda um resumo sem dados pessoais (até 10). O relatório da página Suporte inclui os mais recentes."));
        page.Controls.Add(errors);
        page.Controls.Add(Row("diag-actions",
            Button("diag-discard", "Descartar os erros guardados", false, delegate
            {
                // After discarding, the list is read again so the box shows its empty state before
                // the toast.
                Run(() => { ErrorReports.Discard(); return true; }, ok => { readErrors(); Toast("Erros guardados descartados.", true); });
            })));
        // The Windows and hardware lines are read on the worker and set together in the callback.
        Run(() => Tuple.Create(SupportReport.WindowsText(), SupportReport.HardwareText()), r =>
        {
            windows.Text = "Windows: " + r.Item1;
            hardware.Text = AppLanguage.T("Hardware:") + " " + r.Item2;
        });
        readErrors();
    }

    // ---- Diagnósticos oficiais -----------------------------------------------------------

    CancellationTokenSource repairCancel;

    void BuildOfficialPage(DalbedexStackPanel page)
    {
        PageText progress = Note("official-progress", "");
        PageText summary = Note("official-summary", "");
        CatalogList steps = Table("official-steps", 160, "Etapa", "Resultado", "Nível");
        steps.EmptyText = "Nenhuma verificação rodada ainda";
        page.Controls.Add(Note("official-note", "O app roda o DISM (imagem do Windows, reparada pelo Windows Update se preciso) e depois o SFC (arquivos do sistema). Precisa de administrador e pode levar 15 a 30 minutos."));
        page.Controls.Add(Row("official-actions",
            Button("official-repair-all", "Verificar e reparar", true, delegate
            {
                // repairCancel is the busy flag and the cancel handle of this page, cleared in
                // both callbacks.
                if (repairCancel != null) { Toast("A verificação já está rodando.", false); return; }
                CancellationTokenSource cancel = repairCancel = new CancellationTokenSource();
                bool en = AppLanguage.Foreign;
                Action<string> show = DiagProgress(progress);
                summary.Text = "";
                // The language flag, token and progress action are captured on the UI thread
                // before the worker runs the whole repair sequence.
                Run(() => WindowsRepair.RunAll(en, cancel.Token, show), list =>
                {
                    repairCancel = null;
                    progress.Text = "";
                    steps.BeginUpdate();
                    steps.Items.Clear();
                    // Each step becomes one row: its name, result and level as given by the repair
                    // run.
                    foreach (RepairStep s in list) steps.Items.Add(new ListViewItem(new[] { s.Name, s.Result, s.Level }));
                    steps.EndUpdate();
                    summary.Text = WindowsRepair.Summary(list, en);
                }, ex =>
                {
                    repairCancel = null;
                    progress.Text = "";
                    // Cancellation gets a fixed sentence; any other failure is turned into text by
                    // ErrorHelp.Text.
                    summary.Text = ex is OperationCanceledException ? AppLanguage.T("Verificação cancelada.") : ErrorHelp.Text(ex);
                });
            }),
            Button("official-cancel", "Cancelar", false, delegate { if (repairCancel != null) repairCancel.Cancel(); })));
        page.Controls.Add(progress);
        page.Controls.Add(summary);
        page.Controls.Add(steps);
    }

    // ---- Latência do sistema -------------------------------------------------------------

    CancellationTokenSource latencyCancel;

    /// <summary>
    /// The duration chips are built from the seconds array, so the selected chip index maps
    /// straight back to it.
    /// </summary>
    void BuildLatencyPage(DalbedexStackPanel page)
    {
        int[] seconds = { 10, 30, 60, 120 };
        ChoiceChips duration = new ChoiceChips(seconds.Select(s => s + " s").ToArray()) { Name = "latency-duration" };
        PageText progress = Note("latency-progress", "");
        PageText verdict = Note("latency-verdict", "");
        DalbedexTextBox report = Report("latency-report", 300);
        page.Controls.Add(Row("latency-actions", duration,
            Button("latency-start", "Medir", true, delegate
            {
                if (latencyCancel != null) { Toast("A medição já está rodando.", false); return; }
                CancellationTokenSource cancel = latencyCancel = new CancellationTokenSource();
                // Index 2 picks 60 from the array, so the measurement lasts one minute.
                TimeSpan span = TimeSpan.FromSeconds(seconds[duration.Selected]);
                Action<string> show = DiagProgress(progress);
                verdict.Text = "";
                // The verdict and the full report come from the same result, each filled in only
                // when the run succeeds.
                Run(() => LatencyLab.Measure(span, cancel.Token, show), r =>
                {
                    latencyCancel = null;
                    progress.Text = "";
                    verdict.Text = LatencyLab.Verdict(r);
                    report.Text = LatencyLab.Report(r);
                }, ex => { latencyCancel = null; progress.Text = ""; verdict.Text = ErrorHelp.Text(ex); });
            }),
            Button("latency-cancel", "Parar", false, delegate { if (latencyCancel != null) latencyCancel.Cancel(); })));
        page.Controls.Add(progress);
        page.Controls.Add(verdict);
        page.Controls.Add(report);
    }

    // ---- Suporte -----------------------------------------------------------------------

    void BuildSupportPage(DalbedexStackPanel page)
    {
        PageText status = Note("support-status", "");
        DalbedexTextBox report = Report("support-report", 320);
        page.Controls.Add(Heading("Relatório para o suporte"));
        page.Controls.Add(Note("support-note", "O relatório junta a versão do app, o Windows, o hardware, as últimas ações e os erros guardados, com usuário, PC, pasta do perfil, e-mails, IPs e MACs trocados por marcadores."));
        page.Controls.Add(Row("support-actions",
            Button("support-save", "Salvar relatório para o suporte", true, delegate
            {
                Run(() =>
                {
                    // The report is built on the worker from the startup timings and failures;
                    // each button collects it anew.
                    string text = SupportReport.Build(SupportReport.Collect(StartTimings, StartFailures));
                    // The file name uses local time in invariant culture, following the pattern
                    // relatorio-yyyyMMdd-HHmmss.txt, under the app data "suporte" folder.
                    string path = Path.Combine(App.DataRoot, "suporte", "relatorio-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                    AtomicStore.Write(path, text);
                    return Tuple.Create(text, path);
                }, r =>
                {
                    report.Text = r.Item1;
                    status.Text = AppLanguage.T("Relatório salvo em") + " " + r.Item2 + " — "
                        + (CopySupportText(r.Item1) ? AppLanguage.T("também copiado: cole na conversa com o suporte.") : AppLanguage.T("Não foi possível copiar o relatório."));
                });
            }),
            Button("support-copy", "Copiar relatório", false, delegate
            {
                // Builds and copies the report without writing a file.
                Run(() => SupportReport.Build(SupportReport.Collect(StartTimings, StartFailures)), text =>
                {
                    report.Text = text;
                    status.Text = CopySupportText(text) ? AppLanguage.T("Relatório copiado: cole na conversa com o suporte (Ctrl+V).") : AppLanguage.T("Não foi possível copiar o relatório.");
                });
            })));
        page.Controls.Add(status);
        page.Controls.Add(report);
    }

    static bool CopySupportText(string text)
    {
        // A clipboard failure is logged and reported as false, so the status text says the copy
        // did not happen.
        try { Clipboard.SetText(text); return true; }
        catch (Exception ex) { Log(ex); return false; }
    }

    // ---- Page parts of this area -------------------------------------------------------

    /// <summary>Progress reported from a background run, shown in a page text on the UI thread.</summary>
    Action<string> DiagProgress(Control target)
    {
        // The returned action may be called from any thread; OnUi moves the text change to the UI
        // thread.
        return text => OnUi(delegate { target.Text = text; });
    }

    static DalbedexNumericInput DiagNumber(string name, int min, int max, int value)
    {
        // All numeric inputs of this area share a 90-pixel width and a 10-pixel right margin, so
        // the rows line up.
        return new DalbedexNumericInput { Name = name, Minimum = min, Maximum = max, Value = value, Width = 90, Margin = new Padding(0, 0, 10, 0) };
    }
}
