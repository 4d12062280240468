using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A janela principal: o menu lateral, a área da página e a pesquisa rápida. Cada área do app
/// registra as suas páginas no seu arquivo MainForm.&lt;Área&gt;.cs com AddPage, e liga o que
/// roda em segundo plano no seu método Start&lt;Área&gt;.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>The preferences of this run; pages change them and call SavePreferences.</summary>
    internal readonly ProductPreferences Prefs;

    sealed class PageInfo
    {
        internal string Title, Group;
        internal DalbedexIcon Icon;
        internal Action<DalbedexStackPanel> Build;
        internal DalbedexScrollPanel View;
        internal bool Built;
        /// <summary>Reads a page asked for while the warmer built it; they start when the page first shows.</summary>
        internal readonly List<Action> Deferred = new List<Action>();
        internal DalbedexSidebarItem Item;
    }

    /// <summary>
    /// Menu groups in order. A page sits in the group of its PageGuide title; inside a group the
    /// pages follow the order of PageGuide.
    /// </summary>
    static readonly string[][] Groups = {
        new[] { "Início", "Painel", "Otimização total", "Otimização Completa", "Seleção de perfil", "Resultados" },
        new[] { "Otimizar", "Otimizações", "Desempenho máximo", "Privacidade", "Personalizar Windows", "Temas e aparência", "Serviços", "Energia avançada", "Inicialização", "Avançado / Alto Impacto", "Central de desempenho", "Ferramentas", "O que o app mudou", "Histórico" },
        new[] { "Jogos", "Jogos", "Modo jogo automático", "Perfis de jogos", "Counter-Strike 2", "Mira e sensibilidade do CS2", "Configuração dos jogos", "FPS e stutter", "Histórico de FPS", "Monitor na tela", "Teste do mouse", "Modo campeonato", "Backup dos jogos", "Mira na tela" },
        new[] { "Rede", "Rede", "Rede e latência", "Rede para jogos", "Ping dos jogos", "Wi-Fi", "PC no celular" },
        new[] { "Limpeza", "Temporários", "Faxina do Windows", "Armazenamento", "O que ocupa espaço", "Arquivos duplicados", "Memória", "Apps e RAM", "Consumo em segundo plano", "Tarefas agendadas", "Pausar serviços", "Níveis de serviços", "Manutenção automática", "Automações" },
        new[] { "Hardware", "Temperaturas", "Fans", "Bateria", "Saúde do disco", "Hardware e rede", "Tela", "Checkup do PC", "Nota do PC", "Drivers" },
        new[] { "Diagnóstico", "Benchmark", "Desempenho de inicialização", "Travamentos", "Diagnóstico", "Diagnósticos oficiais", "Latência do sistema", "Suporte" },
        new[] { "Programas e segurança", "Programas instalados", "Instalar apps", "Atualizar apps", "Remover apps", "Componentes", "Recursos do Windows", "Segurança", "Remoção de vírus", "Programas suspeitos", "Auditoria de segurança", "Central do Windows Update", "Windows Update" },
        new[] { "App", "Backup e perfis", "Restaurar", "Configurações", "Atualizações", "Sobre", "Ajuda" },
    };

    readonly List<PageInfo> pages = new List<PageInfo>();
    readonly Dictionary<string, SidebarGroupHeader> headers = new Dictionary<string, SidebarGroupHeader>();
    readonly Panel side, host;
    readonly DalbedexSidebarScroll sidebar;
    readonly SearchPill search;
    readonly DalbedexToast toast;
    readonly System.Windows.Forms.Timer live;
    PageInfo current;
    int pending;

    /// <summary>Raised every two seconds while the window is visible; pages refresh their live readings.</summary>
    internal event Action LiveTick;

    internal MainForm(ProductPreferences prefs)
    {
        Prefs = prefs ?? new ProductPreferences();
        App.MainWindow = this;
        Text = "BelmeLix";
        Name = "main-window";
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Font(9.5f);
        MinimumSize = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 800);
        KeyPreview = true;
        try { Icon = BrandAssets.CreateIcon(); } catch { }
        if (Prefs.WindowWidth >= MinimumSize.Width && Prefs.WindowHeight >= MinimumSize.Height)
        {
            Rectangle saved = new Rectangle(Prefs.WindowLeft, Prefs.WindowTop, Prefs.WindowWidth, Prefs.WindowHeight);
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved))) { StartPosition = FormStartPosition.Manual; Bounds = saved; }
        }
        if (Prefs.WindowMaximized) WindowState = FormWindowState.Maximized;

        host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Name = "page-host" };
        side = new Panel { Dock = DockStyle.Left, Width = 256, BackColor = Theme.Side, Name = "sidebar", Padding = new Padding(10, 8, 6, 8) };
        BrandHeader brand = new BrandHeader { Dock = DockStyle.Top, Height = 56 };
        search = new SearchPill { Dock = DockStyle.Top, Height = 38 };
        search.Click += delegate { OpenSearch(); };
        Panel gap = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Side };
        sidebar = new DalbedexSidebarScroll { Name = "sidebar-navigation" };
        sidebar.Viewport.Dock = DockStyle.Fill;
        side.Controls.Add(sidebar.Viewport);
        side.Controls.Add(gap);
        side.Controls.Add(search);
        side.Controls.Add(brand);
        toast = new DalbedexToast { Name = "toast", Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        host.Controls.Add(toast);
        Controls.Add(host);
        Controls.Add(side);

        RegisterPages();
        BuildSidebar();

        live = new System.Windows.Forms.Timer { Interval = 2000 };
        live.Tick += delegate
        {
            // While minimised it runs only for the windows that show the readings outside this one.
            if ((!Visible || WindowState == FormWindowState.Minimized) && !LiveOutside || LiveTick == null) return;
            // An exception leaving a timer tick ends the process under Mono, so each page's
            // refresh fails on its own.
            foreach (Action refresh in LiveTick.GetInvocationList())
                try { refresh(); } catch (Exception ex) { Log(ex); }
        };
        Shown += delegate
        {
            live.Start();
            StartServices();
            if (!App.IsUiTest()) WarmPages();
        };
        FormClosing += delegate { RememberBounds(); if (warmer != null) warmer.Dispose(); };
        AppLanguage.Apply(this);
        OpenPage("Painel");
    }

    // Each area adds its pages and starts its background work in its own file.
    partial void AddSettingsPages();
    partial void AddOptimizePages();
    partial void AddHardwarePages();
    partial void AddDiagnosePages();
    partial void AddGamePages();
    partial void AddNetworkPages();
    partial void AddCleanupPages();
    partial void AddAppPages();
    partial void AddPreferencePages();
    partial void StartSettings();
    partial void StartOptimize();
    partial void StartHardware();
    partial void StartDiagnose();
    partial void StartGames();
    partial void StartNetwork();
    partial void StartCleanup();
    partial void StartApps();

    void RegisterPages()
    {
        AddHardwarePages();
        AddOptimizePages();
        AddSettingsPages();
        AddGamePages();
        AddNetworkPages();
        AddCleanupPages();
        AddDiagnosePages();
        AddAppPages();
        AddPreferencePages();
    }

    void StartServices()
    {
        // Each area's start fails on its own, so one failing service leaves the others running; its
        // time or its failure goes to the support report.
        string[] names = { "Ajustes", "Otimizar", "Hardware", "Diagnóstico", "Jogos", "Rede", "Limpeza", "Programas" };
        Action[] starts = { () => StartSettings(), () => StartOptimize(), () => StartHardware(), () => StartDiagnose(), () => StartGames(), () => StartNetwork(), () => StartCleanup(), () => StartApps() };
        for (int i = 0; i < starts.Length; i++)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            try { starts[i](); StartTimings.Add(names[i] + " " + clock.ElapsedMilliseconds + " ms"); }
            catch (Exception ex) { Log(ex); StartFailures.Add(names[i] + ": " + ex.Message); }
        }
    }

    /// <summary>The start-up readings of the areas ("Rede 12 ms") and the ones that failed, for the support report.</summary>
    internal readonly List<string> StartTimings = new List<string>(), StartFailures = new List<string>();

    /// <summary>
    /// Registers a page under its PageGuide title; build fills the page below its title and help
    /// summary the first time the page opens.
    /// </summary>
    internal void AddPage(string title, DalbedexIcon icon, Action<DalbedexStackPanel> build)
    {
        if (pages.Any(p => p.Title == title)) throw new InvalidOperationException("Página repetida: " + title);
        string[] group = Groups.FirstOrDefault(g => Array.IndexOf(g, title, 1) > 0);
        if (group == null) throw new InvalidOperationException("Página sem grupo: " + title);
        pages.Add(new PageInfo { Title = title, Group = group[0], Icon = icon, Build = build });
    }

    readonly List<Action<DalbedexStackPanel>> dashboardSections = new List<Action<DalbedexStackPanel>>();

    /// <summary>Other areas add their cards to "Painel" here (smart scan, impact…); the Painel page builds them after its own.</summary>
    internal void AddDashboardSection(Action<DalbedexStackPanel> build) { dashboardSections.Add(build); }

    /// <summary>Builds the cards other areas added to "Painel"; one that fails shows its error in place.</summary>
    internal void BuildDashboardSections(DalbedexStackPanel page)
    {
        foreach (Action<DalbedexStackPanel> section in dashboardSections)
            try { section(page); } catch (Exception ex) { Log(ex); page.Controls.Add(Note("dashboard-error", ErrorHelp.Text(ex))); }
    }

    /// <summary>The titles of the registered pages, in menu order.</summary>
    internal IEnumerable<string> PageTitles { get { return Ordered().Select(p => p.Title); } }

    internal string CurrentTitle { get { return current == null ? null : current.Title; } }

    IEnumerable<PageInfo> Ordered()
    {
        List<string> guide = PageGuide.Keys.ToList();
        return pages.OrderBy(p => Array.FindIndex(Groups, g => g[0] == p.Group))
            .ThenBy(p => guide.IndexOf(p.Title) < 0 ? int.MaxValue : guide.IndexOf(p.Title));
    }

    void BuildSidebar()
    {
        HashSet<string> open = Prefs.SidebarOpenGroups == null ? null
            : new HashSet<string>(Prefs.SidebarOpenGroups.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
        sidebar.SuspendLayout();
        foreach (IGrouping<string, PageInfo> group in Ordered().GroupBy(p => p.Group))
        {
            bool expanded = open == null || open.Contains(group.Key);
            SidebarGroupHeader header = new SidebarGroupHeader { Group = group.Key, Text = group.Key, Count = group.Count(), Width = 236, Margin = new Padding(0, 6, 0, 2), Name = "nav-group-" + group.Key, Expanded = expanded };
            header.Toggle += delegate { ToggleGroup(header); };
            headers[group.Key] = header;
            sidebar.Controls.Add(header);
            foreach (PageInfo page in group)
            {
                PageInfo target = page;
                page.Item = new DalbedexSidebarItem { Text = page.Title, VectorIcon = page.Icon, Width = 236, Height = 36, Margin = new Padding(0, 1, 0, 1), Name = "nav-" + page.Title, Visible = expanded };
                page.Item.Click += delegate { OpenPage(target.Title); };
                sidebar.Controls.Add(page.Item);
            }
        }
        sidebar.ResumeLayout();
    }

    void ToggleGroup(SidebarGroupHeader header)
    {
        header.Expanded = !header.Expanded;
        foreach (PageInfo page in pages.Where(p => p.Group == header.Group)) page.Item.Visible = header.Expanded;
        Prefs.SidebarOpenGroups = string.Join("|", headers.Values.Where(h => h.Expanded).Select(h => h.Group).ToArray());
        SavePreferences();
        sidebar.Viewport.PerformLayout();
    }

    /// <summary>
    /// Shows a page, building it on first use, and returns its content panel (null for a title
    /// with no page).
    /// </summary>
    internal DalbedexStackPanel OpenPage(string title)
    {
        // The texts call "O que o app mudou" the Histórico; a step or link that names it opens that page.
        PageInfo page = pages.FirstOrDefault(p => p.Title == (title == "Histórico" ? "O que o app mudou" : title));
        if (page == null) return null;
        Build(page);
        if (page.Deferred.Count > 0)
        {
            Action[] reads = page.Deferred.ToArray();
            page.Deferred.Clear();
            foreach (Action read in reads) read();
        }
        if (current != null && current != page) { current.View.Visible = false; current.Item.Active = false; current.Item.Invalidate(); }
        current = page;
        page.View.Visible = true;
        page.View.BringToFront();
        toast.BringToFront();
        page.Item.Active = true;
        page.Item.Invalidate();
        foreach (SidebarGroupHeader h in headers.Values) h.HasActive = h.Group == page.Group;
        try { ErrorReports.CurrentPage = page.Title; } catch { }
        return (DalbedexStackPanel)page.View.Controls[0];
    }

    /// <summary>The page's view in the page host, still empty until the page is built.</summary>
    DalbedexScrollPanel ViewOf(PageInfo page)
    {
        if (page.View == null)
        {
            page.View = new DalbedexScrollPanel { Dock = DockStyle.Fill, Name = "page-" + page.Title, Padding = new Padding(28, 20, 28, 20), Visible = false };
            page.View.Controls.Add(new DalbedexStackPanel { Dock = DockStyle.Top, Name = "page-content" });
            host.Controls.Add(page.View);
        }
        return page.View;
    }

    /// <summary>Builds a page once: its title, its help summary and the area's parts.</summary>
    void Build(PageInfo page)
    {
        if (page.Built) return;
        page.Built = true;
        DalbedexStackPanel stack = (DalbedexStackPanel)ViewOf(page).Controls[0];
        stack.Controls.Add(new PageTitle { Text = page.Title, Icon = page.Icon, Height = 48, Name = "page-title", Margin = new Padding(0, 0, 0, 4) });
        string summary = PageGuide.Summary(page.Title);
        if (summary != null) stack.Controls.Add(Note("page-summary", summary));
        try { page.Build(stack); }
        catch (Exception ex) { Log(ex); stack.Controls.Add(Note("page-error", ErrorHelp.Text(ex))); }
        AppLanguage.Apply(page.View);
    }

    /// <summary>
    /// While the user is idle, the pages not opened yet are built and get their window handles in
    /// the background, one at a time, so that opening them later is instant.
    /// </summary>
    void WarmPages()
    {
        List<PageInfo> unseen = pages.Where(p => !p.Built).ToList();
        warmer = new PageWarmer(unseen.Select(p => (Control)ViewOf(p)).ToList(), host,
            () => Visible && WindowState != FormWindowState.Minimized && Pending == 0);
        warmer.Prepare = view =>
        {
            PageInfo page = unseen.FirstOrDefault(p => p.View == view);
            if (page == null) return;
            // A page built ahead of time reads its state only when the user opens it.
            warming = page;
            try { Build(page); } finally { warming = null; }
        };
        warmer.Start();
    }
    PageWarmer warmer;
    PageInfo warming;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.K)) { OpenSearch(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>The pages as quick-search entries: title, help summary and extra search words.</summary>
    internal List<QuickEntry> SearchEntries()
    {
        List<QuickEntry> entries = new List<QuickEntry>();
        foreach (PageInfo p in Ordered())
        {
            string words;
            QuickSearch.PageWords.TryGetValue(p.Title, out words);
            entries.Add(new QuickEntry { Kind = "page", Key = p.Title, Title = AppLanguage.T(p.Title), Detail = PageGuide.Summary(p.Title), Words = words, Icon = p.Icon });
        }
        return entries;
    }

    /// <summary>The quick search: a field over the window; the results rank as the user types and Enter or a click opens the page.</summary>
    internal void OpenSearch()
    {
        if (Controls.ContainsKey("search-overlay")) return;
        ModalOverlay overlay = new ModalOverlay(this) { Name = "search-overlay", CardHeight = 420, CardWidth = 560 };
        DalbedexTextBox field = new DalbedexTextBox { Name = "search-field", Dock = DockStyle.Top };
        DalbedexListBox results = new DalbedexListBox { Name = "search-results", Dock = DockStyle.Fill };
        List<QuickEntry> shown = new List<QuickEntry>();
        Action close = delegate { Controls.Remove(overlay); overlay.Dispose(); };
        Action openPicked = delegate
        {
            int i = results.SelectedIndex < 0 && shown.Count > 0 ? 0 : results.SelectedIndex;
            if (i < 0 || i >= shown.Count) return;
            string title = shown[i].Key;
            close();
            OpenPage(title);
        };
        List<QuickEntry> entries = SearchEntries();
        field.TextChanged += delegate
        {
            shown = QuickSearch.Rank(field.Text, entries, 8);
            results.Items.Clear();
            foreach (QuickEntry e in shown) results.Items.Add(e.Title);
            if (shown.Count > 0) results.SelectedIndex = 0;
            // Mono repaints only the selected row after the items or the selection change; the whole
            // list is redrawn, here and after the arrow keys.
            results.Invalidate();
        };
        field.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; openPicked(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; close(); }
            else if (e.KeyCode == Keys.Down && results.Items.Count > 0) { e.Handled = true; results.SelectedIndex = Math.Min(results.Items.Count - 1, results.SelectedIndex + 1); results.Invalidate(); }
            else if (e.KeyCode == Keys.Up && results.Items.Count > 0) { e.Handled = true; results.SelectedIndex = Math.Max(0, results.SelectedIndex - 1); results.Invalidate(); }
        };
        results.Click += delegate { openPicked(); };
        overlay.Dismiss = close;
        overlay.Controls.Add(results);
        overlay.Controls.Add(field);
        Controls.Add(overlay);
        overlay.BringToFront();
        field.Focus();
    }

    /// <summary>Saves the preferences; a failure is shown, not thrown.</summary>
    internal void SavePreferences()
    {
        try { Prefs.Save(); } catch (Exception ex) { Log(ex); Toast(AppLanguage.T("Não foi possível salvar as preferências.") + " " + ex.Message, false); }
    }

    void RememberBounds()
    {
        Prefs.WindowMaximized = WindowState == FormWindowState.Maximized;
        Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Prefs.WindowLeft = r.Left; Prefs.WindowTop = r.Top; Prefs.WindowWidth = r.Width; Prefs.WindowHeight = r.Height;
        SavePreferences();
    }

    internal static void Log(Exception ex) { try { ExecutionHub.Log("ui", ex.ToString()); } catch { } }

    // ---- Page parts shared by every area -------------------------------------------------

    /// <summary>A button; the name is the ButtonHelp key where it has one, and the help shows as its tooltip.</summary>
    internal static ActionButton Button(string name, string text, bool primary, Action click)
    {
        ActionButton b = Theme.Button(text, primary);
        b.Name = name;
        b.Margin = new Padding(0, 0, 10, 0);
        if (click != null) b.Click += delegate { click(); };
        string help = ButtonHelp.For(name, text);
        if (help != null) { b.AccessibleDescription = help; AppLanguage.ApplyToolTip(Tips, b, help); }
        return b;
    }
    static readonly DalbedexTooltip Tips = new DalbedexTooltip();

    /// <summary>Controls side by side in one line of the page.</summary>
    internal static FlowLayoutPanel Row(string name, params Control[] items)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { Name = name, Height = 46, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 6), Padding = new Padding(0, 4, 0, 4) };
        row.Controls.AddRange(items);
        return row;
    }

    /// <summary>A line of text that wraps to the page width.</summary>
    internal static PageText Note(string name, string text)
    {
        return new PageText { Name = name, Text = text ?? "" };
    }

    /// <summary>A heading between the parts of a page.</summary>
    internal static Label Heading(string text)
    {
        return new Label { Text = text, Font = Theme.Font(12f, true), ForeColor = Theme.Text, AutoSize = false, Height = 34, TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, 12, 0, 4) };
    }

    /// <summary>A short muted caption in front of a field of a Row.</summary>
    internal static Label Caption(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = Theme.Font(9.5f), Margin = new Padding(0, 9, 6, 0) };
    }

    /// <summary>Opens an address, a steam:// link or a Windows tool; a failure shows ShellOpen's own text.</summary>
    internal void OpenLink(string target)
    {
        try { ShellOpen.Open(target); }
        catch (Exception ex) { Toast(ShellOpen.FailureText(target, ex), false); }
    }

    /// <summary>Read-only text for reports and logs.</summary>
    internal static DalbedexTextBox Report(string name, int height)
    {
        return new DalbedexTextBox { Name = name, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Height = height, AutoVerticalScroll = true, Margin = new Padding(0, 4, 0, 8) };
    }

    /// <summary>A results list with its columns.</summary>
    internal static CatalogList Table(string name, int height, params string[] columns)
    {
        CatalogList list = new CatalogList { Name = name, Dock = DockStyle.None, Height = height, Margin = new Padding(0, 4, 0, 8) };
        foreach (string c in columns) list.Columns.Add(c, Math.Max(90, 720 / Math.Max(1, columns.Length)));
        return list;
    }

    /// <summary>A saved round-trip time as this PC's local date and time in the app's language; fallback when it does not parse.</summary>
    internal static string LocalTime(string roundTrip, string fallback)
    {
        DateTime when;
        return DateTime.TryParse(roundTrip, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out when) ? when.ToLocalTime().ToString("g", AppLanguage.Culture) : fallback;
    }

    /// <summary>What the selected row of a list stands for (null when none is selected).</summary>
    internal static T SelectedTag<T>(ListView list) where T : class
    {
        return list.SelectedItems.Count == 0 ? null : list.SelectedItems[0].Tag as T;
    }

    /// <summary>A list with check boxes, for picking what to act on.</summary>
    internal static CheckableList Checks(string name, int height, params string[] columns)
    {
        CheckableList list = new CheckableList { Name = name, Dock = DockStyle.None, Height = height, Margin = new Padding(0, 4, 0, 8), CheckBoxes = true };
        foreach (string c in columns) list.Columns.Add(c, Math.Max(90, 720 / Math.Max(1, columns.Length)));
        return list;
    }

    /// <summary>
    /// Runs work off the UI thread and hands its result to done on the UI thread; a failure shows
    /// as a notice (and goes to failed when given). Pending counts the runs still going.
    /// </summary>
    internal void Run<T>(Func<T> work, Action<T> done, Action<Exception> failed = null)
    {
        if (warming != null) { warming.Deferred.Add(() => Run(work, done, failed)); return; }
        Interlocked.Increment(ref pending);
        ThreadPool.QueueUserWorkItem(delegate
        {
            T result = default(T); Exception error = null;
            try { result = work(); } catch (Exception ex) { error = ex; }
            Action finish = delegate
            {
                try
                {
                    if (error == null) { if (done != null) done(result); }
                    else { Log(error); if (failed != null) failed(error); else Toast(ErrorHelp.Text(error), false); }
                }
                catch (Exception ex) { Log(ex); Toast(ErrorHelp.Text(ex), false); }
                finally { Interlocked.Decrement(ref pending); }
            };
            // A run that ends before the window has its handle (Painel is built in the
            // constructor) waits for the handle instead of being dropped.
            lock (beforeHandle)
            {
                if (IsDisposed) { Interlocked.Decrement(ref pending); return; }
                if (!IsHandleCreated) { beforeHandle.Add(finish); return; }
            }
            try { BeginInvoke(finish); }
            catch (Exception) { Interlocked.Decrement(ref pending); }
        });
    }
    readonly List<Action> beforeHandle = new List<Action>();

    /// <summary>Runs a change of a page on the UI thread, from a background run (progress); dropped once the window is gone.</summary>
    internal void OnUi(Action change)
    {
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate { try { change(); } catch (Exception ex) { Log(ex); } }); }
        catch (InvalidOperationException) { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        lock (beforeHandle)
        {
            foreach (Action finish in beforeHandle) BeginInvoke(finish);
            beforeHandle.Clear();
        }
    }

    /// <summary>Background runs started by Run that have not finished.</summary>
    internal int Pending { get { return Thread.VolatileRead(ref pending); } }

    /// <summary>A notice at the bottom of the page that hides itself after a few seconds.</summary>
    internal void Toast(string text, bool good)
    {
        toast.Text = AppLanguage.T(text);
        toast.Good = good;
        int width = Math.Min(520, Math.Max(260, host.ClientSize.Width - 40));
        toast.Size = new Size(width, toast.Measure(width));
        toast.Location = new Point(host.ClientSize.Width - width - 20, host.ClientSize.Height - toast.Height - 20);
        toast.Visible = true;
        toast.BringToFront();
        toast.Restart();
    }

    /// <summary>Asks once inside the window; yes runs only after "confirm-ok" is pressed.</summary>
    internal void Confirm(string title, string text, string okText, Action yes)
    {
        ModalOverlay overlay = new ModalOverlay(this) { Name = "confirm-overlay", CardWidth = 660, CardHeight = 460 };
        Action close = delegate { Controls.Remove(overlay); overlay.Dispose(); };
        overlay.Dismiss = close;
        Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        Label heading = new Label { Text = title, Dock = DockStyle.Top, Height = 36, Font = Theme.Font(13f, true), ForeColor = Theme.Text, BackColor = Color.Transparent };
        DalbedexTextBox message = new DalbedexTextBox { Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, AutoVerticalScroll = true, Name = "confirm-text" };
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent };
        buttons.Controls.Add(Button("confirm-ok", okText, true, delegate { close(); yes(); }));
        buttons.Controls.Add(Button("confirm-cancel", "Cancelar", false, close));
        body.Controls.Add(message);
        body.Controls.Add(buttons);
        body.Controls.Add(heading);
        overlay.Controls.Add(body);
        Controls.Add(overlay);
        overlay.BringToFront();
    }

    /// <summary>Colour of a temperature reading: green to 70 °C, amber to 85 °C, red above.</summary>
    internal static Color TempColor(double? celsius)
    {
        if (celsius == null) return Theme.Muted;
        return celsius.Value >= 85 ? Theme.Red : celsius.Value >= 70 ? Theme.Amber : Theme.Green;
    }

    /// <summary>Colour of a use percentage: accent to 75 %, amber to 90 %, red above.</summary>
    internal static Color UsageColor(double? percent)
    {
        if (percent == null) return Theme.Muted;
        return percent.Value >= 90 ? Theme.Red : percent.Value >= 75 ? Theme.Amber : Theme.Accent;
    }

    /// <summary>
    /// The plan only takes switches that carry a recommendation ("ligado" or "desligado") and can
    /// be applied on this PC: a setting with no recommendation would otherwise be switched off,
    /// and the review promises that no critical or experimental setting enters.
    /// </summary>
    internal static bool RecommendationApplies(FeatureDefinition f, Machine machine)
    {
        if (f == null || !f.IsBoolean || (f.Setting.Recommended != "ligado" && f.Setting.Recommended != "desligado")) return false;
        if (f.Risk == "crítico" || f.Risk == "critico" || f.Risk == "experimental") return false;
        return f.Compatibility(machine) == null;
    }

    /// <summary>The name the user gives the app: control characters dropped, spaces trimmed, at most 40 characters.</summary>
    internal static string CleanUserName(string name)
    {
        string clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > 40 ? clean.Substring(0, 40).Trim() : clean;
    }
}

/// <summary>A page text that wraps: its height follows its width in a DalbedexStackPanel.</summary>
internal sealed class PageText : Label, IStackRow
{
    internal PageText()
    {
        AutoSize = false;
        ForeColor = Theme.Muted;
        BackColor = Color.Transparent;
        Font = Theme.Font(9.5f);
        Margin = new Padding(0, 2, 0, 6);
        UseMnemonic = false;
    }

    public bool Included { get { return true; } }

    public int HeightFor(int width)
    {
        return Math.Max(20, TextRenderer.MeasureText(Text, Font, new Size(Math.Max(40, width), 4000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (Parent != null) Parent.PerformLayout();
    }
}
