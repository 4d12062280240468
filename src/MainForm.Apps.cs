/*
 * Builds the app's pages for installed programs, WinGet installs and upgrades, runtime components,
 * drivers, Defender scans, suspicious programs, updates and About, and runs the background jobs
 * that the preferences switch on. Each page builder creates its controls, wires local lambdas that
 * fetch data through Run and refill the lists in Run's success callback, and then calls its loader
 * once at the end. The background side starts in StartApps: a what's-new toast, the update check,
 * the hidden-process watch and the weekly driver check, the last three repeated by timers. Update
 * state is shared through appsRelease, appsDownloadedVersion and appsLaunched, so a release found
 * at start-up appears on the Atualizações page and a version downloaded in the background installs
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas de programas, drivers, segurança e das atualizações do próprio app, e o que roda
/// em segundo plano quando as preferências pedem: aviso de programa escondido, checagem semanal
/// do driver de vídeo, procura de versão nova e as novidades depois de atualizar.
/// </summary>
internal sealed partial class MainForm
{
    // Release found by the start-up check or on the Atualizações page, and the version already
    // downloaded and checked (AppUpdater.Keep) that installs when the app exits.
    ReleaseInfo appsRelease;
    /// <summary>
    /// Set only after AppUpdater.Download succeeds. UpdateNow and OpenUpdatePlan compare it with a
    /// release's version, so the file already kept for that version is reused instead of being
    /// downloaded again.
    /// </summary>
    string appsDownloadedVersion;
    /// <summary>
    /// Becomes true once an updater has been started, by LaunchUpdate or by the elevated copy
    /// returning 0. InstallOnExit checks it so the kept file is not launched a second time when the
    /// form closes.
    /// </summary>
    bool appsLaunched;
    /// <summary>
    /// appsRecheck fires every six hours for the update and driver checks. appsSuspectTimer fires
    /// every minute for the hidden-program watch and stays null while that watch is off, which is
    /// how WatchSuspicious avoids creating a second timer.
    /// </summary>
    System.Windows.Forms.Timer appsRecheck, appsSuspectTimer;

    // State of the hidden-process watch: strikes and warned paths for Suspicious.Track, and the
    // processor time of each process at the previous pass.
    readonly Dictionary<string, int> appsStrikes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> appsWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Map from process id to processor time at the last sample. It is null before the first pass;
    /// SampleCpu receives the previous map and returns the one that replaces it.
    /// </summary>
    Dictionary<int, TimeSpan> appsCpuBefore;
    /// <summary>
    /// UTC time of the previous sample. Before the first pass it holds DateTime.MinValue; the
    /// milliseconds since it are the window SampleCpu is given.
    /// </summary>
    DateTime appsCpuAt;
    /// <summary>
    /// Busy flag, 0 or 1, set with Interlocked.Exchange. A minute tick that arrives while the
    /// previous pass is still in Run returns at once. Both of Run's callbacks set it back to 0.
    /// </summary>
    int appsSuspectBusy;

    /// <summary>
    /// Each call pairs a page title and icon with the method that fills the page. The Windows
    /// features page reuses the shared BuildPanelPage, keyed by its own title.
    /// </summary>
    partial void AddAppPages()
    {
        AddPage(Uninstallers.Page, DalbedexIcon.Catalog, BuildInstalledProgramsPage);
        AddPage("Instalar apps", DalbedexIcon.Archive, BuildInstallAppsPage);
        AddPage("Atualizar apps", DalbedexIcon.Restore, BuildUpgradeAppsPage);
        AddPage("Componentes", DalbedexIcon.Gamepad, BuildRuntimesPage);
        AddPage(WindowsFeatures.Panel, DalbedexIcon.WindowsLogo, page => BuildPanelPage(page, WindowsFeatures.Panel));
        AddPage("Drivers", DalbedexIcon.Circuitry, BuildDriversPage);
        AddPage(VirusRemoval.Page, DalbedexIcon.Scan, BuildVirusPage);
        AddPage(SuspectScan.Page, DalbedexIcon.Detective, BuildSuspectPage);
        AddPage("Atualizações", DalbedexIcon.Rocket, BuildUpdatesPage);
        AddPage("Sobre", DalbedexIcon.Info, BuildAboutPage);
    }

    // ---- Programas instalados ------------------------------------------------------------

    void BuildInstalledProgramsPage(DalbedexStackPanel page)
    {
        // Replaced as a whole by load and by the uninstall re-read. show always filters from this
        // full list, so the totals in the status line count every program, not only the filtered
        // ones.
        List<InstalledProgram> all = new List<InstalledProgram>();
        // Column index as laid out by Table: 0 name, 1 publisher, 2 version, 3 size in KB, 4
        // install date.
        int sortColumn = 0;
        bool sortDown = false;
        DalbedexTextBox search = new DalbedexTextBox { Name = "programs-search", Width = 320, Placeholder = "Buscar programa ou editor…", AccessibleName = "Buscar programa ou editor…", Margin = new Padding(0, 0, 10, 0) };
        CatalogList list = Table("programs-list", 440, "Programa", "Editor", "Versão", "Tamanho", "Instalado em");
        PageText status = Note("programs-status", "");
        // Rebuilds the rows from all on each search keystroke, each column click and each finished
        // load.
        Action show = delegate
        {
            string filter = search.Text;
            IEnumerable<InstalledProgram> shown = all.Where(p => Uninstallers.Matches(p, filter));
            // Each key is cast to IComparable so a single OrderBy works for text, numbers and
            // dates. A missing install date becomes DateTime.MinValue and so sorts first in
            // ascending order. Version is compared as text, so "10.0" sorts before "9.1".
            Func<InstalledProgram, IComparable> key = p => sortColumn == 1 ? (IComparable)p.Publisher : sortColumn == 2 ? (IComparable)p.Version
                : sortColumn == 3 ? (IComparable)p.SizeKb : sortColumn == 4 ? (IComparable)(p.Installed ?? DateTime.MinValue) : (IComparable)p.Name;
            shown = sortDown ? shown.OrderByDescending(key) : shown.OrderBy(key);
            // BeginUpdate and EndUpdate hold back repainting while the list is cleared and
            // refilled.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (InstalledProgram p in shown)
                list.Items.Add(new ListViewItem(new[] { p.Name, p.Publisher, p.Version, Uninstallers.SizeText(p.SizeKb),
                    p.Installed == null ? "—" : p.Installed.Value.ToString("d", AppLanguage.Culture) }) { Tag = p });
            list.EndUpdate();
            // The "na busca" count is added only when the filter has non-blank text. For example,
            // 120 programs with a filter matching 3 reads "120 programas instalados · … · 3 na
            // busca · clique no título…".
            status.Text = all.Count + " " + AppLanguage.T("programas instalados") + " · " + Uninstallers.SizeText(all.Sum(p => p.SizeKb)) + " "
                + AppLanguage.T("informados pelos instaladores") + (filter.Trim().Length > 0 ? " · " + list.Items.Count + " " + AppLanguage.T("na busca") : "")
                + " · " + AppLanguage.T("clique no título da coluna para ordenar.");
        };
        // Shows the loading state, reads the uninstall entries inside Run, then replaces all and
        // redraws. On failure only the status text changes, and the rows from the previous read
        // stay.
        Action load = delegate
        {
            list.Loading = true;
            Run(() => Uninstallers.Read(), found => { list.Loading = false; all = found; show(); },
                ex => { list.Loading = false; status.Text = ErrorHelp.Text(ex); });
        };
        search.TextChanged += delegate { show(); };
        // Clicking the current column flips the direction, while any other column starts
        // ascending. Starting from column 0 ascending: click 0 gives descending, click 0 again
        // gives ascending, click 3 gives size ascending.
        list.ColumnClick += (s, e) => { sortDown = e.Column == sortColumn && !sortDown; sortColumn = e.Column; show(); };

        // The uninstall button hands UninstallSelected a callback that swaps in the re-read list,
        // so the table shows what remains after the uninstaller.
        page.Controls.Add(Row("programs-actions", search,
            Button("programs-refresh", "Ler de novo", false, load),
            Button("programs-uninstall", "Desinstalar selecionado", true, delegate { UninstallSelected(list, found => { all = found; show(); }); }),
            Button("programs-windows", "Aplicativos instalados (Windows)", false, delegate { OpenLink("ms-settings:appsfeatures"); })));
        page.Controls.Add(status);
        page.Controls.Add(list);
        // The first read starts as soon as the page is built.
        load();
    }

    /// <summary>
    /// Runs the registered uninstaller of the selected program after one confirmation, then
    /// reads the list again to tell whether the program is gone.
    /// </summary>
    void UninstallSelected(CatalogList list, Action<List<InstalledProgram>> reread)
    {
        // Gets the Tag of the selected row cast to InstalledProgram, or null when no row is
        // selected.
        InstalledProgram p = SelectedTag<InstalledProgram>(list);
        if (p == null) { Toast("Selecione na lista o programa que deseja desinstalar.", false); return; }
        // These checks run before the confirmation. The app's own entry and an uninstall string
        // that Uninstallers.Command cannot parse both point the user to Windows settings instead.
        if (Uninstallers.IsSelf(p)) { Toast("O BelmeLix não se desinstala pela própria lista: use Aplicativos instalados do Windows.", false); return; }
        if (Uninstallers.Command(p.UninstallString) == null) { Toast("O desinstalador registrado deste programa não pôde ser lido. Use Aplicativos instalados do Windows.", false); return; }
        Confirm("Desinstalar este programa?", p.Name + "\r\n\r\n" + AppLanguage.T("O desinstalador do próprio programa vai abrir; siga as telas dele. O Windows pode pedir permissão de administrador. Programas desinstalados só voltam reinstalando."),
            "Desinstalar programa", delegate
            {
                Toast("Desinstalador aberto: termine nele.", true);
                // The list is read again in the same work item, right after Uninstallers.Run
                // returns its exit code. The result therefore reflects the registry after the
                // uninstaller has returned.
                Run(() => { int code = Uninstallers.Run(p); return Tuple.Create(code, Uninstallers.Read()); }, r =>
                {
                    // The program counts as still present when an entry with the same KeyName and
                    // Source remains. The display name is not what is compared.
                    bool stillThere = r.Item2.Any(x => x.KeyName == p.KeyName && x.Source == p.Source);
                    reread(r.Item2);
                    // The toast is marked as success only when the entry is gone, whatever the
                    // exit code was. ResultText receives both the code and that finding.
                    Toast(Uninstallers.ResultText(r.Item1, stillThere), !stillThere);
                });
            });
    }

    // ---- Instalar apps / Atualizar apps (WinGet) -----------------------------------------

    void BuildInstallAppsPage(DalbedexStackPanel page)
    {
        // Each row's Tag holds the WinGet catalog id, which is what the install button collects
        // from the ticked rows.
        CheckableList list = Checks("winget-catalog", 460, "App", "Categoria");
        foreach (WingetCatalogApp a in WingetManager.InstallCatalog())
            list.Items.Add(new ListViewItem(new[] { a.Name, a.Note }) { Tag = a.Id });
        DalbedexTextBox report = Report("winget-install-report", 140);
        page.Controls.Add(Row("winget-install-actions", Button("winget-install-apply", "Instalar marcados", true, delegate
        {
            string[] ids = list.CheckedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
            if (ids.Length == 0) { Toast("Marque os apps que quer instalar.", false); return; }
            // The confirmation lists each ticked app by its catalog name, looked up again through
            // WingetManager.CatalogApp.
            Confirm("Instalar os apps marcados?", string.Join(", ", ids.Select(id => WingetManager.CatalogApp(id).Name).ToArray()), "Instalar", delegate
            {
                report.Text = AppLanguage.T("Instalando pelo WinGet…");
                // ApplyInstalls returns the whole report as text, which replaces the progress
                // message.
                Run(() => WingetManager.ApplyInstalls(ids), text => { report.Text = text; }, ex => { report.Text = ErrorHelp.Text(ex); });
            });
        })));
        page.Controls.Add(list);
        page.Controls.Add(report);
    }

    void BuildUpgradeAppsPage(DalbedexStackPanel page)
    {
        PageText state = Note("winget-upgrade-state", "Lendo o WinGet…");
        CatalogList list = Table("winget-upgrades", 360, "Programa", "Id", "Versão atual", "Disponível", "Fonte");
        DalbedexTextBox report = Report("winget-upgrade-report", 140);
        // Declared first because load refers to it and the button's own click calls load. It is
        // assigned at the Button call below, before the first load() at the end, so load always
        // sees the button.
        ActionButton everything = null;
        Action load = delegate
        {
            // The button stays disabled while WinGet is being read. It is enabled again only when
            // at least one package has a newer version.
            everything.Enabled = false;
            list.Loading = true;
            Run(() => WingetManager.ListUpgrades(), r =>
            {
                list.Loading = false;
                list.Items.Clear();
                foreach (WingetPackage p in r.Packages)
                    list.Items.Add(new ListViewItem(new[] { p.Name, p.Id, p.Current, p.Available, p.Source }) { Tag = p.Id });
                // WinGet errors take priority over the counts, each error passed through
                // AppLanguage.T. Otherwise the text says everything is current, or gives how many
                // packages can be upgraded.
                state.Text = r.Errors.Count > 0 ? string.Join(" ", r.Errors.Select(AppLanguage.T).ToArray())
                    : r.Packages.Count == 0 ? AppLanguage.T("Todos os programas estão em dia.")
                    : r.Packages.Count + " " + AppLanguage.T("programas com versão nova.");
                everything.Enabled = r.Packages.Count > 0;
            }, ex => { list.Loading = false; state.Text = ErrorHelp.Text(ex); });
        };
        everything = Button("winget-upgrade-everything", "Atualizar todos", true, delegate
        {
            // Takes the ids of every listed row, not a selection; an empty list does nothing.
            string[] ids = list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
            if (ids.Length == 0) return;
            everything.Enabled = false;
            report.Text = AppLanguage.T("Atualizando pelo WinGet…");
            // Whether the upgrade succeeds or fails, load runs again so the table shows what still
            // needs upgrading.
            Run(() => WingetManager.ApplyUpgrades(ids), text => { report.Text = text; load(); }, ex => { report.Text = ErrorHelp.Text(ex); load(); });
        });
        page.Controls.Add(Row("winget-upgrade-actions", everything, Button("winget-upgrade-refresh", "Ler de novo", false, load)));
        page.Controls.Add(state);
        page.Controls.Add(list);
        page.Controls.Add(report);
        load();
    }

    // ---- Componentes (Runtimes) ----------------------------------------------------------

    void BuildRuntimesPage(DalbedexStackPanel page)
    {
        CheckableList list = Checks("runtimes-list", 460, "Componente", "Grupo", "Estado", "Versão");
        PageText detail = Note("runtimes-detail", "");
        DalbedexTextBox log = Report("runtimes-log", 140);
        Action load = delegate
        {
            list.Loading = true;
            Run(() => Runtimes.Detect(), states =>
            {
                list.Loading = false;
                list.Items.Clear();
                foreach (RuntimeComponent c in Runtimes.All)
                {
                    // A component that Detect did not report gets an empty state, so every entry
                    // in Runtimes.All still gets a row.
                    RuntimeState s = states.FirstOrDefault(x => x.Id == c.Id) ?? new RuntimeState { Id = c.Id, State = "" };
                    // A row starts ticked only when the component can be installed here and is
                    // missing or outdated.
                    list.Items.Add(new ListViewItem(new[] { c.Name, c.Group, s.State, s.Version ?? "" })
                        { Tag = c, Checked = Runtimes.Installable(c) && (s.Missing || s.Outdated) });
                }
            }, ex => { list.Loading = false; detail.Text = ErrorHelp.Text(ex); });
        };
        // Shows the detail of the selected component. The download size is added only when SizeMb
        // is above zero.
        list.SelectedIndexChanged += delegate
        {
            RuntimeComponent c = SelectedTag<RuntimeComponent>(list);
            if (c != null) detail.Text = c.Detail + (c.SizeMb > 0 ? " · " + AppLanguage.Format(AppLanguage.Foreign, "download de cerca de {0} MB", "download of about {0} MB", c.SizeMb) : "");
        };
        page.Controls.Add(Row("runtimes-actions", Button("runtimes-install", "Instalar marcados", true, delegate
        {
            // The ticked rows are filtered through Runtimes.Installable again, so a row that
            // cannot be installed is dropped even if it was ticked by hand.
            string[] ids = list.CheckedItems.Cast<ListViewItem>().Select(i => (RuntimeComponent)i.Tag).Where(Runtimes.Installable).Select(c => c.Id).ToArray();
            if (ids.Length == 0) { Toast("Marque os componentes que quer instalar.", false); return; }
            // Download, signature check and installers are Windows' own: off Windows nothing is
            // fetched.
            if (!App.IsWindows) { log.Text = AppLanguage.T("Disponível só no Windows."); return; }
            log.Text = "";
            // The ids are joined and parsed again through Runtimes.ParseIds, the same parsing the
            // elevated copy uses on its payload. Each progress line is marshalled with OnUi and
            // replaces the log text. The list reloads after both success and failure.
            Run(() => InstallRuntimes(Runtimes.ParseIds(string.Join(",", ids)), line => OnUi(delegate { log.Text = line; })),
                text => { log.Text = text; load(); }, ex => { log.Text = ErrorHelp.Text(ex); load(); });
        }), Button("runtimes-refresh", "Ler de novo", false, load)));
        page.Controls.Add(detail);
        page.Controls.Add(list);
        page.Controls.Add(log);
        load();
    }

    /// <summary>
    /// Downloads each component into a folder only administrators can write, checks the
    /// Microsoft signature, runs its silent installer and reports the outcome per component. On
    /// Windows without the administrator the elevated copy installs them (Runtimes.ParseIds checks
    /// its payload again).
    /// </summary>
    internal static string InstallRuntimes(string[] ids, Action<string> progress)
    {
        // A non-null Record means the work was handed to another copy of the app. Its Message is
        // then the result, after App.ThrowIfNotApplied has checked it. When it is null, this
        // process installs the components itself.
        Record copy = WorkRequest.InCopy(true, "Componentes", "Componentes", string.Join(",", ids), null);
        if (copy != null) return App.ThrowIfNotApplied(copy).Message;
        StringBuilder report = new StringBuilder();
        // Counts only the components whose exit code Runtimes.Succeeded accepts.
        int done = 0;
        // The download folder is removed in the finally block even when the loop throws. A failed
        // delete is ignored.
        string folder = Runtimes.SecureFolder();
        try
        {
            foreach (string id in ids)
            {
                RuntimeComponent c = Runtimes.Resolve(id);
                // Each component has its own try block, so a failed download, signature check or
                // installer is written to the report and the remaining components still run.
                try
                {
                    // .NET 3.5 is a Windows feature: DISM brings its files, nothing is downloaded.
                    string path = string.IsNullOrEmpty(c.Url) ? null : Runtimes.Download(c, folder, progress);
                    // A file that fails VerifyMicrosoft throws into the catch below, so its
                    // installer is never run.
                    if (path != null) Runtimes.VerifyMicrosoft(path);
                    progress(AppLanguage.T("Instalando") + " " + c.Name + "…");
                    // Runtimes.Run receives a null path for a component with no Url.
                    int code = Runtimes.Run(c, path, progress);
                    if (Runtimes.Succeeded(code)) done++;
                    report.AppendLine(c.Name + ": " + AppLanguage.T(Runtimes.Outcome(code)));
                }
                catch (Exception ex) { report.AppendLine(c.Name + ": " + ErrorHelp.Text(ex)); }
            }
        }
        finally { try { Directory.Delete(folder, true); } catch { } }
        // With three ids of which two succeeded, this gives "2 de 3 componentes instalados."
        // followed by one line per component.
        return AppLanguage.Format(AppLanguage.Foreign, "{0} de {1} componentes instalados.", "{0} of {1} components installed.", done, ids.Length) + "\r\n" + report;
    }

    // ---- Drivers -------------------------------------------------------------------------

    void BuildDriversPage(DalbedexStackPanel page)
    {
        // The language is read once, when the page is built, and used by every text produced on
        // it.
        bool en = AppLanguage.Foreign;
        // The GPU vendor of the first adapter that reports one. It stays empty until the GPU read
        // finishes and is what the manufacturer button passes to GpuDriver.OfficialUrl.
        string vendor = "";
        DalbedexTextBox gpu = Report("drivers-gpu", 130);
        PageText vendorState = Note("drivers-vendor-state", "");
        CatalogList advice = Table("drivers-advice", 220, "Onde atualizar", "Detalhe");
        Action load = delegate
        {
            gpu.Text = AppLanguage.T("Lendo o driver de vídeo…");
            Run(() => GpuDriver.Read(), report =>
            {
                gpu.Text = string.Join("\r\n", GpuDriver.Findings(report, DateTime.Now, en).ToArray());
                // Takes the first non-empty vendor among the adapters, or "" when none reports
                // one.
                vendor = report.Adapters.Select(a => a.Vendor).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
            });
            advice.Loading = true;
            // The vendor advice is read apart from the GPU text. A failure in DriverCenter.Read is
            // caught inside the work, so Advise still runs with a null driver list and the error
            // is shown beside the advice.
            Run(() =>
            {
                List<DeviceDriverInfo> drivers = null;
                string problem = null;
                try { drivers = DriverCenter.Read(); }
                catch (Exception ex) { problem = ErrorHelp.Text(ex); }
                return Tuple.Create(VendorDrivers.Advise(drivers, App.ScanHardware().Cpu, null, DateTime.Now, en), problem);
            }, r =>
            {
                advice.Loading = false;
                advice.Items.Clear();
                foreach (VendorAdvice a in r.Item1) advice.Items.Add(new ListViewItem(new[] { a.Title, a.Detail }) { Tag = a });
                // The read error, when there is one, comes first. Otherwise a message appears only
                // when there is no advice at all, and the line stays empty when advice is listed.
                vendorState.Text = r.Item2 != null ? AppLanguage.T("Não foi possível ler os drivers do Windows:") + " " + r.Item2
                    : r.Item1.Count == 0 ? AppLanguage.T("Nenhum conselho para os drivers deste PC.") : "";
            }, ex => { advice.Loading = false; vendorState.Text = ErrorHelp.Text(ex); });
        };

        page.Controls.Add(Heading("Placa de vídeo"));
        page.Controls.Add(gpu);
        page.Controls.Add(Row("drivers-gpu-actions",
            Button("drivers-refresh", "Ler de novo", false, load),
            Button("drivers-gpu-site", "Página oficial do fabricante", false, delegate { OpenLink(GpuDriver.OfficialUrl(vendor)); })));
        page.Controls.Add(Heading("Chipset, áudio e rede"));
        page.Controls.Add(vendorState);
        page.Controls.Add(advice);
        page.Controls.Add(Row("drivers-advice-actions", Button("drivers-advice-open", "Abrir link oficial", false, delegate
        {
            VendorAdvice a = SelectedTag<VendorAdvice>(advice);
            if (a == null || string.IsNullOrEmpty(a.Url)) { Toast("Selecione na lista um item com link.", false); return; }
            OpenLink(a.Url);
        })));
        page.Controls.Add(Heading("Aviso semanal"));
        // Turning the switch on runs DriverWatchPass right away, which still does nothing until
        // DriverWatch.Due says a week has passed.
        AddSwitch(page, "drivers-watch", AutomationNotice.Label("drivers", 0, en), Prefs.DriverCheck, delegate(bool on)
        {
            Prefs.DriverCheck = on;
            SavePreferences();
            if (on) DriverWatchPass();
        });
        load();
    }

    // ---- Remoção de vírus (Microsoft Defender) ------------------------------------------

    void BuildVirusPage(DalbedexStackPanel page)
    {
        // A one-element array so the lambdas below share one mutable slot. A non-null value means
        // a scan or definitions update is running, and it is the source that Parar cancels.
        CancellationTokenSource[] scan = new CancellationTokenSource[1];
        // Starts from the text StateText gives for a null state, until ReadState returns.
        PageText state = Note("virus-state", VirusRemoval.StateText(null, DateTime.Now));
        DalbedexTextBox folder = new DalbedexTextBox { Name = "virus-folder-path", Width = 360, AccessibleName = "Pasta para verificar", Margin = new Padding(0, 0, 10, 0) };
        DalbedexTextBox log = Report("virus-log", 160);
        PageText threatsState = Note("virus-threats-state", "");
        CatalogList threats = Table("virus-threats", 220, "Ameaça", "Gravidade", "Situação", "Detectada em", "Arquivos");
        CatalogList second = Table("virus-second", 300, "Ferramenta", "O que cobre");

        Action readState = delegate
        {
            Run(() => VirusRemoval.ReadState(), s =>
            {
                state.Text = VirusRemoval.StateText(s, DateTime.Now);
                // Amber only when Defender is available and its state is outdated; every other
                // case uses the muted color.
                state.ForeColor = !s.Available ? Theme.Muted : VirusRemoval.Outdated(s, DateTime.Now) ? Theme.Amber : Theme.Muted;
            });
        };
        Action readThreats = delegate
        {
            threats.Loading = true;
            Run(() => VirusRemoval.ReadThreats(), found =>
            {
                threats.Loading = false;
                threats.Items.Clear();
                foreach (ThreatEntry t in found)
                {
                    DateTime when;
                    // The detection time is parsed keeping its kind and shown in local time. A
                    // value that does not parse leaves the cell empty.
                    string detected = DateTime.TryParse(t.Detected, null, System.Globalization.DateTimeStyles.RoundtripKind, out when) ? when.ToLocalTime().ToString("g", AppLanguage.Culture) : "";
                    ListViewItem item = new ListViewItem(new[] { t.Name, VirusRemoval.SeverityText(t.Severity), VirusRemoval.StatusText(t.Status), detected, t.Resources ?? "" }) { Tag = t };
                    // Threats that still need action are shown in red, and the same test gives the
                    // count in the status line.
                    if (VirusRemoval.NeedsAction(t)) item.ForeColor = Theme.Red;
                    threats.Items.Add(item);
                }
                threatsState.Text = found.Count == 0 ? AppLanguage.T("Nenhuma ameaça registrada pelo Defender.")
                    : found.Count(VirusRemoval.NeedsAction) + " " + AppLanguage.T("ameaças pedem ação.");
            }, ex => { threats.Loading = false; threatsState.Text = AppLanguage.T("Não foi possível ler as ameaças:") + " " + ex.Message; });
        };
        // Scans and the definitions update run MpCmdRun with a cancel that can end it; the lines
        // it printed show once it exits.
        Action<string, bool> runMpCmd = delegate(string arguments, bool isScan)
        {
            // Only one MpCmdRun job at a time. The slot is cleared in both the success and the
            // error callback.
            if (scan[0] != null) { Toast("Uma verificação já está em andamento.", false); return; }
            CancellationTokenSource cancel = scan[0] = new CancellationTokenSource();
            log.Text = AppLanguage.T(isScan ? "Verificando com o Microsoft Defender…" : "Atualizando as definições do Defender…");
            Run(() =>
            {
                List<string> lines = new List<string>();
                // Output lines are only collected during the run; the log shows them together
                // after the process exits, followed by the verdict.
                int code = VirusRemoval.RunMpCmd(arguments, cancel.Token, l => lines.Add(l));
                return Tuple.Create(code, lines);
            }, r =>
            {
                scan[0] = null;
                // For a scan the verdict comes from ScanVerdict. For a definitions update, exit
                // code 0 means success and any other code is shown as it is.
                string verdict = isScan ? VirusRemoval.ScanVerdict(r.Item1)
                    : r.Item1 == 0 ? AppLanguage.T("Definições atualizadas.") : AppLanguage.T("A atualização das definições terminou com o código") + " " + r.Item1 + ".";
                log.Text = string.Join("\r\n", r.Item2.ToArray()) + (r.Item2.Count > 0 ? "\r\n\r\n" : "") + verdict;
                // The protection state is read again after every job, the threat list only after a
                // scan.
                readState();
                if (isScan) readThreats();
            }, ex =>
            {
                scan[0] = null;
                // Cancellation gets its own message; any other error shows its message text.
                log.Text = ex is OperationCanceledException ? AppLanguage.T("Verificação cancelada.") : ex.Message;
            });
        };
        Action<string> scanKind = delegate(string kind)
        {
            string arguments;
            // ScanArguments throws ArgumentException for input it rejects, such as an unusable
            // folder path. The message then becomes a toast and no scan starts.
            try { arguments = VirusRemoval.ScanArguments(kind, folder.Text.Trim()); }
            catch (ArgumentException ex) { Toast(ex.Message, false); return; }
            runMpCmd(arguments, true);
        };

        page.Controls.Add(state);
        page.Controls.Add(Row("virus-scan-actions",
            Button("virus-quick", "Verificação rápida", true, delegate { scanKind(VirusRemoval.Quick); }),
            Button("virus-full", "Verificação completa", false, delegate { scanKind(VirusRemoval.Full); }),
            Button("virus-update", "Atualizar definições", false, delegate { runMpCmd("-SignatureUpdate", false); }),
            Button("virus-stop", "Parar", false, delegate { if (scan[0] != null) scan[0].Cancel(); })));
        page.Controls.Add(Row("virus-folder-actions", folder, Button("virus-folder", "Verificar pasta", false, delegate { scanKind(VirusRemoval.Folder); })));
        page.Controls.Add(Row("virus-more-actions",
            Button("virus-offline", "Verificação offline", false, delegate
            {
                // The offline scan needs a restart, so it sits behind a confirmation that uses the
                // button's help text.
                Confirm("Verificação offline", ButtonHelp.For("virus-offline", null), "Reiniciar e verificar", delegate
                {
                    // StartOffline returns nothing, so the work returns 0 to fit Run's result
                    // callback.
                    Run(() => { VirusRemoval.StartOffline(); return 0; }, _ => Toast("O PC vai reiniciar para a verificação offline.", true));
                });
            }),
            Button("virus-hijack", "Conferir sequestros", false, delegate
            {
                Run(() => VirusRemoval.HijackFindings(), found =>
                {
                    log.Text = found.Count == 0 ? AppLanguage.T("Nenhum sequestro encontrado no Winlogon, nos desvios de programa, no proxy e no arquivo hosts.")
                        : string.Join("\r\n", found.ToArray());
                });
            }),
            Button("virus-quarantine", "Ver quarentena", false, delegate
            {
                log.Text = AppLanguage.T("Lendo a quarentena…");
                Run(() => VirusRemoval.QuarantineList(), text => { log.Text = text; }, ex => { log.Text = ex.Message; });
            })));
        page.Controls.Add(log);

        page.Controls.Add(Heading("Ameaças encontradas"));
        page.Controls.Add(threatsState);
        page.Controls.Add(threats);
        page.Controls.Add(Row("virus-threat-actions",
            Button("virus-remove", "Remover ameaças", true, delegate
            {
                threatsState.Text = AppLanguage.T("Removendo as ameaças…");
                // After RemoveActive the threat list is read again to show what is left.
                Run(() => { VirusRemoval.RemoveActive(); return 0; }, _ => { Toast("Ameaças removidas pelo Defender.", true); readThreats(); },
                    ex => { threatsState.Text = ex.Message; });
            }),
            Button("virus-threats-refresh", "Ler de novo", false, readThreats)));

        page.Controls.Add(Heading("Segunda opinião"));
        foreach (SecondOpinionTool t in VirusRemoval.SecondOpinion())
            second.Items.Add(new ListViewItem(new[] { t.Name, t.Note }) { Tag = t });
        page.Controls.Add(second);
        List<Control> secondActions = new List<Control> { Button("virus-second-open", "Abrir site oficial", false, delegate
        {
            SecondOpinionTool t = SelectedTag<SecondOpinionTool>(second);
            if (t == null) { Toast("Selecione uma ferramenta na lista.", false); return; }
            OpenLink(t.Url);
        }) };
        // The MRT button is added only when MrtPath finds the tool, which it signals by returning
        // a non-null path.
        string mrt = VirusRemoval.MrtPath();
        if (mrt != null) secondActions.Add(Button("virus-mrt", "Ferramenta de Remoção da Microsoft (MRT)", false, delegate { OpenLink(mrt); }));
        page.Controls.Add(Row("virus-second-actions", secondActions.ToArray()));

        // Both reads start when the page is built; nothing scans until a button is pressed.
        readState();
        readThreats();
    }

    // ---- Programas suspeitos -------------------------------------------------------------

    void BuildSuspectPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        PageText state = Note("suspect-state", "Só leitura: nada é apagado sem você pedir.");
        CatalogList list = Table("suspect-list", 360, "Nome", "Por que chama a atenção", "Arquivo");
        Action scan = delegate
        {
            state.Text = AppLanguage.T("Procurando…");
            list.Loading = true;
            Run(() => SuspectScan.Scan(), found =>
            {
                list.Loading = false;
                list.Items.Clear();
                foreach (SuspectItem s in found)
                {
                    ListViewItem item = new ListViewItem(new[] { s.Name, SuspectScan.ReasonText(s, en), s.Path ?? "" }) { Tag = s };
                    // Items at level 2 or higher are shown in red. The rows keep the order Scan
                    // returns, which the status line calls most suspicious first.
                    if (s.Level >= 2) item.ForeColor = Theme.Red;
                    list.Items.Add(item);
                }
                state.Text = found.Count == 0 ? AppLanguage.T("Nada suspeito encontrado.")
                    : AppLanguage.Format(en, "{0} item(ns) para conferir, do mais suspeito para o menos.", "{0} item(s) to check, most suspicious first.", found.Count);
            }, ex => { list.Loading = false; state.Text = ErrorHelp.Text(ex); });
        };
        page.Controls.Add(Row("suspect-actions",
            Button("suspect-scan", "Procurar agora", true, scan),
            Button("suspect-defender", "Verificar no Defender", false, delegate
            {
                SuspectItem s = SelectedTag<SuspectItem>(list);
                if (s == null || string.IsNullOrEmpty(s.Path)) { Toast("Selecione na lista um item com arquivo.", false); return; }
                string arguments;
                // A single file is scanned with the folder scan kind, its path taking the place of
                // the folder.
                try { arguments = VirusRemoval.ScanArguments(VirusRemoval.Folder, s.Path); }
                catch (ArgumentException ex) { Toast(ex.Message, false); return; }
                state.Text = AppLanguage.T("Verificando com o Microsoft Defender…");
                // Runs with CancellationToken.None and no line callback, so this check cannot be
                // stopped with Parar and only the verdict is shown.
                Run(() => VirusRemoval.RunMpCmd(arguments, CancellationToken.None, null), code => { state.Text = VirusRemoval.ScanVerdict(code); },
                    ex => { state.Text = ex.Message; });
            }),
            Button("suspect-recycle", "Mandar para a Lixeira", false, delegate
            {
                SuspectItem s = SelectedTag<SuspectItem>(list);
                if (s == null || string.IsNullOrEmpty(s.Path)) { Toast("Selecione na lista um item com arquivo.", false); return; }
                Confirm("Mandar para a Lixeira?", s.Path + "\r\n\r\n" + AppLanguage.T(ButtonHelp.For("suspect-recycle", null)), "Mandar para a Lixeira", delegate
                {
                    Run(() => { FileRecycle.Send(s.Path); return 0; }, _ =>
                    {
                        // Rows are matched by reference to the same SuspectItem. They are copied
                        // with ToList first so removing them does not change the collection being
                        // enumerated.
                        foreach (ListViewItem item in list.Items.Cast<ListViewItem>().Where(i => i.Tag == s).ToList()) list.Items.Remove(item);
                        Toast("Enviado para a Lixeira.", true);
                    });
                });
            })));
        page.Controls.Add(state);
        page.Controls.Add(list);
        page.Controls.Add(Heading("Vigiar em segundo plano"));
        AddSwitch(page, "suspect-watch", AutomationNotice.Label("suspicious", 0, en), Prefs.SuspiciousAlerts, delegate(bool on)
        {
            Prefs.SuspiciousAlerts = on;
            SavePreferences();
            // WatchSuspicious starts or stops the minute timer at once, so the choice applies
            // without restarting the app.
            WatchSuspicious(on);
        });
    }

    // ---- Atualizações ----------------------------------------------------------------------

    void BuildUpdatesPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        PageText state = Note("updates-state", "");
        DalbedexTextBox notes = Report("updates-notes", 140);
        // Declared before show, which sets their Enabled. They are assigned below, before show can
        // run from a check or from the last lines of this method.
        ActionButton install = null, skip = null;
        Action<ReleaseInfo> show = delegate(ReleaseInfo r)
        {
            // Only a release newer than the running version is kept in appsRelease. An older or
            // equal one leaves any earlier find in place.
            bool newer = r != null && UpdateCheck.IsNewer(r.Version, AppVersionText);
            if (newer) appsRelease = r;
            // The last argument tells OpenUpdatePlan.Text that the file for this exact version is
            // already downloaded and kept.
            state.Text = newer ? OpenUpdatePlan.Text(en, r, AppVersionText, AppUpdater.Keep != null && appsDownloadedVersion == r.Version)
                : r == null && UpdateCheck.LastProblem != null ? UpdateCheck.LastProblem
                : AppLanguage.Format(en, "Você já tem a versão mais nova ({0}).", "You already have the newest version ({0}).", AppVersionText);
            notes.Text = newer ? r.Notes ?? "" : "";
            install.Enabled = skip.Enabled = newer;
        };
        ActionButton check = Button("updates-check", "Procurar atualização", true, delegate
        {
            state.Text = AppLanguage.T("Procurando versão nova…");
            Run(() => UpdateCheck.Latest(), show, ex => { state.Text = AppLanguage.T("Não foi possível procurar versão nova:") + " " + ex.Message; });
        });
        // Installs appsRelease, the newest release seen by this check or by the start-up check,
        // not a value captured when the button was made.
        install = Button("updates-install", "Atualizar agora", false, delegate { if (appsRelease != null) UpdateNow(appsRelease, state); });
        skip = Button("updates-skip", "Pular esta versão", false, delegate
        {
            if (appsRelease == null) return;
            // The skipped version is saved and later handed to OpenUpdatePlan.Next by
            // CheckForUpdate, so that version stops being announced.
            Prefs.UpdateSkippedVersion = appsRelease.Version;
            SavePreferences();
            Toast(AppLanguage.Format(en, "A versão {0} não será mais avisada.", "Version {0} won't be announced again.", appsRelease.Version), true);
        });
        install.Enabled = skip.Enabled = false;
        // Without an update address the check button stays disabled, and install and skip stay
        // disabled until a newer release is shown.
        check.Enabled = UpdateCheck.Configured;
        List<Control> actions = new List<Control> { check, install, skip };
        string site = UpdateCheck.ReleasesPage;
        // The site button exists only when UpdateCheck.ReleasesPage is set.
        if (site != null) actions.Add(Button("updates-site", "Abrir o site", false, delegate { OpenLink(site); }));

        page.Controls.Add(state);
        page.Controls.Add(Row("updates-actions", actions.ToArray()));
        page.Controls.Add(notes);
        page.Controls.Add(Heading("Ao abrir o app"));
        AddSwitch(page, "updates-auto", AppLanguage.Pick(en, "Procurar versão nova ao abrir o app (e a cada 6 horas)", "Look for a new version when the app opens (and every 6 hours)"),
            Prefs.AutoUpdateCheck, delegate(bool on) { Prefs.AutoUpdateCheck = on; SavePreferences(); });
        AddSwitch(page, "updates-background", AutomationNotice.Label("bgupdate", 0, en), Prefs.BackgroundUpdate,
            delegate(bool on) { Prefs.BackgroundUpdate = on; SavePreferences(); });

        // Without an update address the check is off, as UpdateCheck.Config says.
        if (!UpdateCheck.Configured)
            state.Text = AppLanguage.Format(en, "Você tem a versão {0}. A procura de versão nova está desligada nesta cópia do app: ela não traz o endereço das atualizações.",
                "You have version {0}. Looking for new versions is off in this copy of the app: it carries no update address.", AppVersionText);
        else if (appsRelease != null) show(appsRelease);
        else state.Text = AppLanguage.Format(en, "Você tem a versão {0}.", "You have version {0}.", AppVersionText);
    }

    /// <summary>
    /// Installs a newer release: an elevated copy of the app downloads and checks it when this
    /// one is not administrator (the update folder is inside Program Files); otherwise it is
    /// downloaded here. Either way the new file installs once this window closes.
    /// </summary>
    void UpdateNow(ReleaseInfo r, PageText state)
    {
        // A release that cannot be installed automatically only opens the releases page, when
        // there is one.
        if (!AppUpdater.CanAuto(r))
        {
            if (UpdateCheck.ReleasesPage != null) OpenLink(UpdateCheck.ReleasesPage);
            return;
        }
        // When this version was already downloaded and checked, the kept file is launched without
        // downloading it again.
        if (AppUpdater.Keep != null && appsDownloadedVersion == r.Version) { LaunchUpdate(AppUpdater.Keep); return; }
        if (App.IsWindows && !Elevation.Elevated())
        {
            state.Text = AppLanguage.T("O Windows vai pedir permissão para instalar a versão nova…");
            // The elevated copy gets the version and this process id on its command line; .Result
            // waits for it inside Run's work. Exit code 0 means it took over, so this window
            // exits. Code -1 means Windows' permission prompt was refused, and any other code
            // points to the update log in the temp folder.
            Run(() => Elevation.RunSelfAsync("--update-elevated " + r.Version + " " + Process.GetCurrentProcess().Id).Result, code =>
            {
                if (code == 0) { appsLaunched = true; Application.Exit(); }
                else state.Text = code == -1 ? AppLanguage.T("Cancelado: o pedido de permissão do Windows foi recusado.")
                    : AppLanguage.T("A atualização não terminou. O motivo está em") + " " + Path.Combine(Path.GetTempPath(), "BelmeLix-update.log");
            });
            return;
        }
        // When already elevated, or off Windows, the release is downloaded here. Each progress
        // line replaces the state text through OnUi.
        Run(() => AppUpdater.Download(r, line => OnUi(delegate { state.Text = line; })), exe =>
        {
            // The version is recorded before launching, so a later UpdateNow for it reuses the
            // file if the launch fails.
            appsDownloadedVersion = r.Version;
            LaunchUpdate(exe);
        }, ex => { state.Text = ex.Message; });
    }

    void LaunchUpdate(string exe)
    {
        // appsLaunched is set only after Launch returns without throwing. On failure the error is
        // logged and shown as a toast, and the app stays open.
        try { AppUpdater.Launch(exe); appsLaunched = true; Application.Exit(); }
        catch (Exception ex) { Log(ex); Toast(ex.Message, false); }
    }

    // ---- Sobre -----------------------------------------------------------------------------

    void BuildAboutPage(DalbedexStackPanel page)
    {
        bool en = AppLanguage.Foreign;
        page.Controls.Add(new AboutHero { Name = "about-hero", Height = 170, Margin = new Padding(0, 4, 0, 8) });
        page.Controls.Add(Heading(AppLanguage.Format(en, "Novidades da versão {0}", "What's new in version {0}", AppVersionText)));
        DalbedexTextBox current = Report("about-notes", 220);
        // With no notes for this version the box stays empty; each note is shown as a bullet.
        current.Text = string.Join("\r\n", (WhatsNew.For(AppVersionText, en) ?? new string[0]).Select(n => "• " + n).ToArray());
        page.Controls.Add(current);
        page.Controls.Add(Heading("Versões anteriores"));
        DalbedexTextBox history = Report("about-history", 260);
        StringBuilder text = new StringBuilder();
        // Lists every other version with notes, newest first, as ordered by UpdateCheck.Compare.
        foreach (string version in WhatsNew.Notes.Keys.Where(v => v != AppVersionText).OrderByDescending(v => v, Comparer<string>.Create(UpdateCheck.Compare)))
        {
            text.AppendLine(AppLanguage.T("Versão") + " " + version);
            foreach (string n in WhatsNew.For(version, en)) text.AppendLine("• " + n);
            text.AppendLine();
        }
        // TrimEnd drops the blank line that follows the last version.
        history.Text = text.ToString().TrimEnd();
        page.Controls.Add(history);
    }

    // ---- Em segundo plano ------------------------------------------------------------------

    partial void StartApps()
    {
        // The what's-new check runs first, and the close handler is hooked before the rest, so a
        // version kept in the background still installs on exit.
        ShowWhatsNew();
        FormClosed += delegate { InstallOnExit(); };
        if (Prefs.AutoUpdateCheck) CheckForUpdate();
        if (Prefs.SuspiciousAlerts) WatchSuspicious(true);
        if (Prefs.DriverCheck) DriverWatchPass();
        // Under UI tests no repeating timer is created; only the first passes above run.
        if (App.IsUiTest()) return;
        // The app may stay open for days: the update check and the weekly driver check come back
        // every six hours.
        appsRecheck = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        // Each tick reads the preferences again, so switching a check off stops it without
        // stopping the timer. Exceptions are logged so a failing tick does not escape the timer
        // event.
        appsRecheck.Tick += delegate
        {
            try
            {
                if (Prefs.AutoUpdateCheck) CheckForUpdate();
                if (Prefs.DriverCheck) DriverWatchPass();
            }
            catch (Exception ex) { Log(ex); }
        };
        appsRecheck.Start();
    }

    /// <summary>
    /// After an update the first start shows what is new (WhatsNew.Pending: the notes of this
    /// version, nothing on the very first run); the version is then remembered as seen.
    /// </summary>
    void ShowWhatsNew()
    {
        bool en = AppLanguage.Foreign;
        // The pending notes must be read before LastVersionSeen is updated, or they would compare
        // the version with itself and come back empty.
        string[] notes = WhatsNew.Pending(Prefs.LastVersionSeen, AppVersionText, en);
        // The preferences are saved only when the remembered version actually changes.
        if (Prefs.LastVersionSeen != AppVersionText) { Prefs.LastVersionSeen = AppVersionText; SavePreferences(); }
        // The toast carries only the first note; the rest are on the About page.
        if (notes != null && notes.Length > 0)
            Toast(AppLanguage.Format(en, "Atualizado para a versão {0}. {1}. Veja todas as novidades em Sobre.", "Updated to version {0}. {1}. See everything new in About.", AppVersionText, notes[0]), true);
    }

    /// <summary>The start-up decision of OpenUpdatePlan: nothing, download in the background, or announce once.</summary>
    void CheckForUpdate()
    {
        // With no update address nothing is requested.
        if (!UpdateCheck.Configured) return;
        Run(() => UpdateCheck.Latest(), release =>
        {
            // OpenUpdatePlan.Next weighs the declined, skipped and downloaded versions and the
            // background preference. Any step other than Download or Announce does nothing.
            switch (OpenUpdatePlan.Next(release, AppVersionText, Prefs.UpdateDeclinedVersion, Prefs.UpdateSkippedVersion, Prefs.BackgroundUpdate, appsDownloadedVersion))
            {
                case OpenUpdateStep.Download:
                    // A background download that fails is logged and the release is still
                    // announced, marked as not ready.
                    Run(() => AppUpdater.Download(release, null), exe => { appsDownloadedVersion = release.Version; Announce(release, true); },
                        ex => { Log(ex); Announce(release, false); });
                    break;
                case OpenUpdateStep.Announce:
                    Announce(release, false);
                    break;
            }
        }, Log);
    }

    void Announce(ReleaseInfo release, bool ready)
    {
        appsRelease = release;
        // The announced version is stored as declined and passed to OpenUpdatePlan.Next on the
        // next check, which keeps the same version from being announced at every start.
        Prefs.UpdateDeclinedVersion = release.Version;
        SavePreferences();
        Toast(OpenUpdatePlan.Text(AppLanguage.Foreign, release, AppVersionText, ready), true);
    }

    /// <summary>A version downloaded and checked in the background installs when the app closes, without reopening it.</summary>
    void InstallOnExit()
    {
        // Does nothing when an updater was already started or no downloaded version is kept. The
        // flag is set before Launch, so a second call never relaunches.
        if (appsLaunched || AppUpdater.Keep == null) return;
        appsLaunched = true;
        try { AppUpdater.Launch(AppUpdater.Keep, false); } catch (Exception ex) { Log(ex); }
    }

    /// <summary>The weekly video-driver check: once DriverWatch says it is due, an old driver is told once per driver version.</summary>
    void DriverWatchPass()
    {
        // The time is recorded before the driver is read, so a read that fails waits for the next
        // due date instead of retrying every six hours.
        if (!DriverWatch.Due(Prefs.DriverWatchLast, DateTime.UtcNow)) return;
        Prefs.DriverWatchLast = DateTime.UtcNow.ToString("o");
        SavePreferences();
        Run(() => GpuDriver.Read(), report =>
        {
            DateTime now = DateTime.Now;
            // Picks the first adapter whose driver date gives a known age of at least
            // GpuDriver.StaleDays and whose version was not already announced. An adapter with an
            // unreadable date never counts.
            GpuDriverInfo old = report.Adapters.FirstOrDefault(a =>
            {
                int? age = GpuDriver.AgeDays(a.Date, now);
                return age != null && age.Value >= GpuDriver.StaleDays && a.Version != Prefs.DriverNoticeVersion;
            });
            if (old == null) return;
            // Remembering the version means each driver version is announced once; a newer driver
            // that grows old is announced again.
            Prefs.DriverNoticeVersion = old.Version;
            SavePreferences();
            // Findings is built for that one adapter only. The toast joins its first line with the
            // second, with the leading bullet removed.
            List<string> findings = GpuDriver.Findings(new GpuDriverReport { Adapters = new List<GpuDriverInfo> { old } }, now, AppLanguage.Foreign);
            Toast(findings[0] + ". " + findings[1].Trim().TrimStart('•').Trim(), false);
        }, Log);
    }

    /// <summary>
    /// The watch for hidden programs (Suspicious): a pass every minute samples the processes and
    /// reads the programs that open with Windows; the first pass runs now.
    /// </summary>
    void WatchSuspicious(bool on)
    {
        // Turning the watch off stops and disposes the timer and clears the field, so turning it
        // on again creates a new one.
        if (!on)
        {
            if (appsSuspectTimer != null) { appsSuspectTimer.Stop(); appsSuspectTimer.Dispose(); appsSuspectTimer = null; }
            return;
        }
        // The first pass runs at once, even when the timer already exists.
        SuspiciousPass();
        if (App.IsUiTest() || appsSuspectTimer != null) return;
        appsSuspectTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        appsSuspectTimer.Tick += delegate { try { SuspiciousPass(); } catch (Exception ex) { Log(ex); } };
        appsSuspectTimer.Start();
    }

    void SuspiciousPass()
    {
        // Exchange sets the flag and returns the old value in one step; an old value of 1 means a
        // pass is still running.
        if (Interlocked.Exchange(ref appsSuspectBusy, 1) == 1) return;
        bool en = AppLanguage.Foreign;
        // The process sample and the startup read both run in Run's work. appsStrikes and
        // appsWarned are handed to Suspicious.Track, which keeps its counts there across passes.
        Run(() => Tuple.Create(Suspicious.Track(appsStrikes, appsWarned, SampleProcesses()), NewStartupEntries()), r =>
        {
            appsSuspectBusy = 0;
            foreach (SuspectProcess p in r.Item1)
                Toast(AppLanguage.Format(en, "Programa escondido usando {0:0}% do processador: {1} ({2}). Confira em Programas suspeitos.",
                    "Hidden program using {0:0}% of the processor: {1} ({2}). Check it in Suspicious programs.", p.Cpu, p.Name, p.Path), false);
            // One toast covers all new startup programs, naming at most the first three.
            if (r.Item2.Count > 0)
                Toast(AppLanguage.Format(en, "Programa novo abrindo com o Windows: {0}. Confira em Programas suspeitos.",
                    "New program starting with Windows: {0}. Check it in Suspicious programs.", string.Join(", ", r.Item2.Take(3).ToArray())), false);
        }, ex => { appsSuspectBusy = 0; Log(ex); });
    }

    /// <summary>
    /// The processes busy enough to count (Suspicious.CpuLimit) with their share of the processor
    /// since the previous pass (all cores = 100 %), whether they show a window, and their file. The
    /// first pass only takes the baseline and returns nothing.
    /// </summary>
    List<SuspectProcess> SampleProcesses()
    {
        DateTime now = DateTime.UtcNow;
        List<SuspectProcess> list = new List<SuspectProcess>();
        // SampleCpu calls the delegate once per process, with its processor share or null, and
        // returns the map kept for the next pass.
        appsCpuBefore = SampleCpu(appsCpuBefore, (now - appsCpuAt).TotalMilliseconds, (p, cpu) =>
        {
            // Reading the module and the window is slow: only a process busy enough to count is asked.
            if (cpu == null || cpu < Suspicious.CpuLimit) return;
            string path = null;
            // Reading MainModule can throw for processes this account cannot open; the path then
            // stays null and the process is still listed.
            try { path = p.MainModule.FileName; } catch { }
            list.Add(new SuspectProcess { Pid = p.Id, Name = p.ProcessName, Path = path, Cpu = cpu.Value, HasWindow = p.MainWindowHandle != IntPtr.Zero });
        });
        // The sample time is stored only after the sample, so the next pass measures from this
        // one.
        appsCpuAt = now;
        return list;
    }

    /// <summary>Startup programs (Run keys of the account and of the PC) that were not there at the previous pass; the list is kept for the next one.</summary>
    static List<string> NewStartupEntries()
    {
        // Each Run entry is reduced to its executable path when SuspectScan.ExePath can find one,
        // otherwise the raw value is kept.
        List<string> current = SuspectScan.RunEntries().Select(e => SuspectScan.ExePath(e.Value) ?? e.Value).ToList();
        // known is null when no baseline file exists yet; Suspicious.NewStartup receives that null
        // together with the current list.
        List<string> known = File.Exists(Suspicious.StartupPath)
            ? AtomicStore.Read(Suspicious.StartupPath).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList() : null;
        List<string> fresh = Suspicious.NewStartup(known, current);
        // The baseline is written only when the list changed (the pass runs every minute).
        if (known == null || !known.SequenceEqual(current)) AtomicStore.Write(Suspicious.StartupPath, string.Join("\r\n", current.ToArray()));
        return fresh;
    }

    // ---- Partes comuns destas páginas ----------------------------------------------------

    /// <summary>A preference switch: its label above and the Desligado/Ligado chips below.</summary>
    void AddSwitch(DalbedexStackPanel page, string name, string label, bool on, Action<bool> changed)
    {
        // Index 0 is Desligado and 1 is Ligado, so the saved bool picks the starting chip.
        ChoiceChips chips = new ChoiceChips("Desligado", "Ligado") { Name = name, Selected = on ? 1 : 0 };
        // changed gets true when Ligado is picked and false when Desligado is picked.
        chips.SelectedChanged += delegate { changed(chips.Selected == 1); };
        page.Controls.Add(Note(name + "-label", label));
        page.Controls.Add(Row(name + "-row", chips));
    }
}
