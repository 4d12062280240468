/*
 * Builds the hardware and health pages of the main window and runs their background work.
 * AddHardwarePages registers the page builders and a preference section, and hooks the shared
 * LiveTick to HardwareLiveTick. That handler calls ReadLiveNow, whose finished reading is stored
 * in LastLive and broadcast through the LiveReading event to the Painel cards, the on-screen
 * monitor and the mini window. Pages hand their reads to Run as a work function and fill their
 * controls in its completion callback. StartHardware starts a one-minute timer for stream mode,
 * temperature history and heat and disk alerts, and RegisterHotkeys routes global shortcut presses
 * into RunQuickAction, which the mini window and the tips share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// Hardware e saúde: o Painel com as leituras ao vivo, as temperaturas, ventoinhas, bateria, saúde
/// do disco, o checkup, a nota do PC e o monitor na tela; em segundo plano, os alertas de saúde e
/// os atalhos globais.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Each page is registered with a builder that receives its stack panel. The two LiveReading
    /// and LiveTick subscriptions made here last for the whole form. Putting "osd" into
    /// HotkeyActions lets RunQuickAction find ToggleOsd before it falls back to opening a page.
    /// </summary>
    partial void AddHardwarePages()
    {
        AddPage("Painel", DalbedexIcon.Gauge, BuildDashboardPage);
        AddPage("Temperaturas", DalbedexIcon.Thermometer, BuildTemperaturesPage);
        AddPage("Fans", DalbedexIcon.Circuitry, BuildFansPage);
        AddPage("Bateria", DalbedexIcon.Bolt, BuildBatteryPage);
        AddPage("Saúde do disco", DalbedexIcon.Heartbeat, BuildDiskHealthPage);
        AddPage("Hardware e rede", DalbedexIcon.Circuitry, BuildHardwareReportPage);
        AddPage("Checkup do PC", DalbedexIcon.CheckCircle, BuildCheckupPage);
        AddPage("Nota do PC", DalbedexIcon.Rocket, BuildScorePage);
        AddPage(OsdMonitor.Page, DalbedexIcon.Monitor, BuildOsdPage);
        AddPreferenceSection(BuildHotkeySection);
        LiveTick += HardwareLiveTick;
        LiveReading += ShowOsdPreview;
        HotkeyActions["osd"] = ToggleOsd;
    }

    /// <summary>
    /// Passed as the en flag to the helpers that return either the Portuguese or the English text
    /// of a line.
    /// </summary>
    static bool HardwareEn { get { return AppLanguage.Foreign; } }

    /// <summary>A row of cards that wraps; its height follows the number of rows the width allows.</summary>
    static FlowLayoutPanel HardwareCards(string name)
    {
        // Height starts at 0, so a panel with no visible cards takes no room in the stacked page.
        FlowLayoutPanel flow = new FlowLayoutPanel { Name = name, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4), Height = 0 };
        flow.Layout += delegate
        {
            // The cards of one row share a size, so the height is rows × card height.
            List<Control> items = flow.Controls.Cast<Control>().Where(c => c.Visible).ToList();
            int height = 0;
            if (items.Count > 0)
            {
                // Worked example: client width 760 with cards 230 wide plus 12 of margin gives 760
                // / 242 = 3 per row. The inner Math.Max guards against a zero-width card, and the
                // outer one keeps at least one per row when the panel is narrower than a card.
                int perRow = Math.Max(1, flow.ClientSize.Width / Math.Max(1, items[0].Width + items[0].Margin.Horizontal));
                // Ceiling division on the row count: 7 cards at 3 per row gives (7 + 2) / 3 = 3
                // rows, times 100 + 12 = 336 pixels. Only the first card's size is measured, which
                // is why the cards of one panel must share a size.
                height = (items.Count + perRow - 1) / perRow * (items[0].Height + items[0].Margin.Vertical);
            }
            // The height is compared before it is set, so the layout pass that the new height
            // causes ends when the height is already right. The parent is then laid out again so
            // that the controls stacked below this panel move to follow it.
            if (flow.Height != height) { flow.Height = height; if (flow.Parent != null) flow.Parent.PerformLayout(); }
        };
        return flow;
    }

    /// <summary>A fixed-width caption in front of a field of a Row.</summary>
    static Label HardwareCaption(string text, int width)
    {
        return new Label { Text = text, Width = width, Height = 34, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = new Padding(0, 0, 10, 0) };
    }

    // ---- leituras ao vivo ----------------------------------------------------------------

    /// <summary>The last live reading; pages that show live values take it from here.</summary>
    internal TelemetrySnapshot LastLive;
    /// <summary>
    /// Raised once per finished reading with the new snapshot. ShowOsdPreview and
    /// ShowDashboardReading subscribe, and ShowMiniReading subscribes only while the mini window is
    /// open.
    /// </summary>
    event Action<TelemetrySnapshot> LiveReading;
    /// <summary>
    /// Set when a read starts, and cleared by both the success and the error callback so that a
    /// failed read does not block later ticks.
    /// </summary>
    bool liveReading;
    /// <summary>With each reading: the ping of the monitor's choice, and the open game and its FPS (null when none).</summary>
    string livePing, liveGame;
    /// <summary>
    /// Filled together with liveGame through the out parameter of OpenGame after each reading.
    /// </summary>
    PresentStats liveFps;

    /// <summary>A window that shows the readings outside this one is open: the tick runs for it even while this one is minimised.</summary>
    bool LiveOutside { get { return (miniWindow != null && !miniWindow.IsDisposed) || (gameScreen != null && !gameScreen.IsDisposed) || PhoneServer.Running || osdWindow != null; } }

    /// <summary>
    /// Live readings are taken only while the Painel or the monitor page is current, or while
    /// something outside this window shows them. In every other case the tick costs nothing.
    /// </summary>
    void HardwareLiveTick()
    {
        bool wanted = CurrentTitle == "Painel" || CurrentTitle == OsdMonitor.Page || LiveOutside;
        // The Temperaturas page reloads its history at most once a minute while it stays current.
        // RefreshTemperatures stamps tempsShown, and that stamp is what this check measures
        // against.
        if (CurrentTitle == "Temperaturas" && DateTime.UtcNow - tempsShown > TimeSpan.FromMinutes(1)) RefreshTemperatures();
        if (wanted) ReadLiveNow();
    }

    /// <summary>
    /// Both the telemetry and the ping are taken in a single work function, so a reading and its
    /// ping always arrive together in the callback.
    /// </summary>
    void ReadLiveNow()
    {
        // One reading at a time: a call while the previous one is pending is skipped.
        if (liveReading) return;
        liveReading = true;
        // The ping is measured only while the monitor, the game screen or the phone page shows it.
        string ping = osdWindow != null || gameScreen != null || PhoneServer.Running ? osdSettings.Ping : "off";
        Run(() => Tuple.Create(SystemTelemetry.ReadLive(CancellationToken.None), OsdPing.Measure(ping)), r =>
        {
            // The flag is cleared first, so a LiveReading subscriber that calls ReadLiveNow again
            // (ToggleOsd or ToggleMini, for example) starts a fresh read instead of being skipped.
            liveReading = false;
            LastLive = r.Item1;
            livePing = r.Item2;
            // The open game and its FPS are looked up in the callback rather than in the work
            // function, and are stored next to the reading for ShowOsdPreview.
            liveGame = OpenGame(out liveFps);
            if (LiveReading != null) LiveReading(r.Item1);
        }, ex => { liveReading = false; });
    }

    /// <summary>RAM in use, in percent of the reading (null when the memory was not read).</summary>
    static double? RamPercent(MemoryTelemetry m)
    {
        // Worked example: 6 GiB used of 16 GiB gives 37.5. A total of zero or less returns null
        // rather than dividing by it.
        return m == null || m.TotalBytes <= 0 ? (double?)null : 100.0 * m.UsedBytes / m.TotalBytes;
    }

    /// <summary>The busiest GPU of a reading, as the on-screen monitor shows it.</summary>
    static GpuTelemetry BusiestGpu(HardwareTelemetrySnapshot h)
    {
        // A GPU with no usage reading sorts as -1, below any real percentage. If none of them
        // reports usage, the stable sort keeps list order and the first GPU is returned. An empty
        // list gives null.
        return h == null ? null : h.Gpus.OrderByDescending(g => g.UsagePercent ?? -1).FirstOrDefault();
    }

    // ---- Painel ----------------------------------------------------------------------------

    HardwareMetricCard cpuCard, ramCard;
    /// <summary>
    /// liveCards holds the CPU and RAM cards followed by one card per device. tempCards holds one
    /// card per temperature sensor.
    /// </summary>
    FlowLayoutPanel liveCards, tempCards;
    PageText sensorsNote;
    /// <summary>
    /// The keys are "gpu:" plus the GPU's Identity (or its Name when that is null) and "disk:" plus
    /// the disk name. A device therefore keeps the same card across readings. Cards are only ever
    /// added here, so a device that stops appearing keeps its last values.
    /// </summary>
    readonly Dictionary<string, HardwareMetricCard> deviceCards = new Dictionary<string, HardwareMetricCard>();
    /// <summary>
    /// The keys have the form "Group|Device|Name", with empty text standing for each null part.
    /// </summary>
    readonly Dictionary<string, TemperatureMetricCard> tempMetricCards = new Dictionary<string, TemperatureMetricCard>();
    /// <summary>
    /// Stays null until a hardware scan reports a CPU name. Until then the card's subtitle shows
    /// the logical core count.
    /// </summary>
    string cpuName;
    /// <summary>
    /// Set by ShowTutorial or ShowDailyTip for the tip card that is showing. A null tipAct means no
    /// tip has been picked yet, which is what ShowDashboardState checks.
    /// </summary>
    Action tipAct, tipNext, tipHide;

    /// <summary>
    /// Carries everything the background scan reads for the "Seu PC" tiles and the active list back
    /// to the UI callback in one object.
    /// </summary>
    sealed class DashboardState
    {
        internal Machine Machine;
        internal List<Record> History;
        internal CheckupSnapshot Checkup;
        /// <summary>
        /// -1 marks free space as not read. It remains -1 when the drive cannot be opened or is not
        /// ready, and HomeStatus.Disk receives it as is.
        /// </summary>
        internal long Free = -1, Total;
        internal string Drive;
        internal bool Maintenance;
    }

    void BuildDashboardPage(DalbedexStackPanel page)
    {
        page.Controls.Add(Heading("Agora"));
        liveCards = HardwareCards("dashboard-live");
        cpuCard = new HardwareMetricCard { Name = "dashboard-cpu", Icon = DalbedexIcon.Circuitry };
        // The placeholder stays until the first live reading replaces it. The RAM card below
        // starts in the same way.
        cpuCard.UpdateReading("Processador", Environment.ProcessorCount + " núcleos lógicos", "Indisponível", new string[0], null);
        ramCard = new HardwareMetricCard { Name = "dashboard-ram", Icon = DalbedexIcon.Memory };
        ramCard.UpdateReading("Memória", "RAM", "Indisponível", new string[0], null);
        liveCards.Controls.Add(cpuCard);
        liveCards.Controls.Add(ramCard);
        page.Controls.Add(liveCards);
        tempCards = HardwareCards("dashboard-temperatures");
        page.Controls.Add(tempCards);
        sensorsNote = Note("dashboard-sensors", "");
        page.Controls.Add(sensorsNote);

        page.Controls.Add(Heading("Seu PC"));
        FlowLayoutPanel status = HardwareCards("dashboard-status");
        // The tile names are the keys SetTile later looks up with Controls.Find. Each kicker label
        // is translated through AppLanguage.T.
        foreach (string[] tile in new[] {
            new[] { "dashboard-windows", "Windows" }, new[] { "dashboard-disk", "Disco" }, new[] { "dashboard-last-change", "Última mudança" },
            new[] { "dashboard-restart", "Reinício pendente" }, new[] { "dashboard-warnings", "Avisos" } })
            status.Controls.Add(new StatTile { Name = tile[0], Kicker = AppLanguage.T(tile[1]), Value = "…", Size = new Size(240, 74), Margin = new Padding(0, 0, 12, 12),
                Icon = tile[0] == "dashboard-windows" ? DalbedexIcon.WindowsLogo : tile[0] == "dashboard-disk" ? DalbedexIcon.PieChart : tile[0] == "dashboard-last-change" ? DalbedexIcon.Restore : tile[0] == "dashboard-restart" ? DalbedexIcon.Startup : DalbedexIcon.AlertTriangle });
        page.Controls.Add(status);

        TipCard tip = new TipCard { Dock = DockStyle.None, Visible = false };
        // The card is reused for the next tip or tutorial step, which set these actions.
        tip.Act += delegate { if (tipAct != null) tipAct(); };
        tip.Next += delegate { if (tipNext != null) tipNext(); };
        tip.Dismiss += delegate { if (tipHide != null) tipHide(); };
        page.Controls.Add(tip);

        // Filled with the state below: the weekly maintenance is the scheduled task itself.
        bool maintenance = false;
        Label activeHeading = Heading("O que está ativo");
        PageText list = Note("dashboard-active", "");
        Control activeRow = Row("dashboard-active-row", Button("dashboard-automations-off", "Desligar tudo", false, delegate
        {
            Confirm(AppLanguage.T("Desligar tudo o que está ativo?"), AppLanguage.T("O app para de fazer sozinho as tarefas da lista. Dá para ligar cada uma de novo na página dela."), AppLanguage.T("Desligar tudo"), delegate
            {
                // The steps run in this order: automations are turned off, the preferences are
                // saved, the hotkeys are registered again so that turned-off shortcuts stop
                // answering, and game-mode listeners are told.
                AutomationNotice.TurnOff(Prefs, Automation.Parse(Prefs.AutomationRules));
                SavePreferences();
                RegisterHotkeys();
                if (GameModeChanged != null) GameModeChanged();
                if (maintenance) Run(() => { ScheduledMaintenance.Disable(); return true; }, ok => { });
                // The list text changes right away, but the section stays visible until the next
                // time the Painel is shown and the state is read again.
                list.Text = AppLanguage.T("Nada ligado.");
            });
        }));
        // These start hidden. The state callback shows them only when at least one active item is
        // found.
        foreach (Control c in new[] { activeHeading, list, activeRow }) { c.Visible = false; page.Controls.Add(c); }

        page.Controls.Add(Row("dashboard-quick", Button("gamemode-shaders", "Limpar cache de shaders", false, CleanShaders)));

        // The subscription is made before the first read so that its result reaches the new cards.
        LiveReading += ShowDashboardReading;
        ReadLiveNow();
        // Read each time the Painel is shown: changes, check-ups and switches made on other pages appear.
        status.VisibleChanged += delegate
        {
            if (!status.Visible) return;
            Run(() =>
            {
                // All the slow reads happen in the work function, and only the 20 most recent
                // history records are kept for the last-change tile.
                var s = new DashboardState { Machine = App.ScanHardware(), History = App.History().Take(20).ToList(), Checkup = CheckupCache.Load(), Drive = CheckupLogic.SystemDrive(), Maintenance = ScheduledMaintenance.Exists() };
                try
                {
                    // Any failure opening the system drive is swallowed, which leaves Free at -1
                    // and Total at 0.
                    var d = new DriveInfo(s.Drive);
                    if (d.IsReady) { s.Free = d.AvailableFreeSpace; s.Total = d.TotalSize; }
                }
                catch { }
                return s;
            }, s =>
            {
                ShowDashboardState(s, status, tip);
                maintenance = s.Maintenance;
                // The rule count is passed to both ActiveIds and Label, since the rules appear as
                // a single entry that is labelled with how many are on.
                int rulesOn = Automation.Parse(Prefs.AutomationRules).Count(r => r.On);
                List<string> active = AutomationNotice.ActiveIds(Prefs, rulesOn, s.Maintenance);
                list.Text = string.Join("\r\n", active.Select(id => "• " + AutomationNotice.Label(id, rulesOn, HardwareEn)).ToArray());
                // The three controls are shown or hidden together, so the "Desligar tudo" button
                // appears only when there is something to turn off.
                foreach (Control c in new[] { activeHeading, list, activeRow }) c.Visible = active.Count > 0;
                page.PerformLayout();
            });
        };
        BuildDashboardSections(page);
    }

    void ShowDashboardState(DashboardState s, FlowLayoutPanel status, TipCard tip)
    {
        bool en = HardwareEn;
        // A name, once found, is kept. A later scan with a null or empty CPU name does not erase
        // it.
        if (s.Machine != null && !string.IsNullOrEmpty(s.Machine.Cpu)) cpuName = s.Machine.Cpu;
        // Each HomeStatus helper returns the tile's value first and its note line second, which is
        // what SetTile expects.
        Action<string, string[]> set = (name, lines) => SetTile(status, name, lines);
        set("dashboard-windows", HomeStatus.Windows(s.Machine, en));
        set("dashboard-disk", HomeStatus.Disk(s.Free, s.Total, s.Drive, en));
        set("dashboard-last-change", HomeStatus.LastChange(s.History, en));
        // Nothing in the app reads the pending-restart state, so the card shows it as unavailable.
        set("dashboard-restart", HomeStatus.Restart(null, en));
        set("dashboard-warnings", HomeStatus.Warnings(s.Checkup, en));

        // The tip is picked on the first reading only; later ones leave the card where the user left it.
        if (tipAct != null) return;
        // The tutorial takes priority over the daily tip. The date is written with the invariant
        // culture and a fixed pattern, so the comparison with the saved day does not depend on the
        // language setting. If neither applies, tipAct stays null and the next visit tries again.
        if (Tutorial.ShouldShow(Prefs.TutorialDone, s.History.Any())) ShowTutorial(tip, Tutorial.Steps(en), 0);
        else if (Prefs.TipHiddenDay != DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) ShowDailyTip(tip, 0);
    }

    /// <summary>Shows one of the Painel's "Seu PC" cards: its value and the line under it.</summary>
    static void SetTile(Control page, string name, string[] lines)
    {
        // The named tile must exist somewhere under the given control, because index 0 of the
        // search result is read directly.
        StatTile t = (StatTile)page.Controls.Find(name, true)[0];
        // The array needs at least two entries: the value and the note under it.
        t.Value = lines[0];
        t.Note = lines[1];
        t.Invalidate();
    }

    /// <summary>
    /// With three steps, Next on index 2 calls EndTutorial, while Next on indexes 0 and 1 shows the
    /// following step. Each call replaces all three actions, so the card's buttons always act on
    /// the step that is showing.
    /// </summary>
    void ShowTutorial(TipCard tip, TutorialStep[] steps, int index)
    {
        TutorialStep step = steps[index];
        tip.Name = "dashboard-tutorial";
        tip.Body = step.Title + " · " + step.Text;
        tip.ButtonText = step.Button;
        tip.Icon = DalbedexIcon.Info;
        tipNext = delegate { if (index + 1 < steps.Length) ShowTutorial(tip, steps, index + 1); else EndTutorial(tip); };
        // The step's own continuation is taken before OpenPage runs, so the advance belongs to
        // this step whatever opening the page does to the fields.
        tipAct = delegate { Action next = tipNext; OpenPage(step.Page); next(); };
        tipHide = delegate { EndTutorial(tip); };
        tip.Visible = true;
        tip.Invalidate();
        if (tip.Parent != null) tip.Parent.PerformLayout();
    }

    void EndTutorial(TipCard tip)
    {
        // Saving TutorialDone is what keeps Tutorial.ShouldShow from bringing the tutorial back on
        // a later visit.
        Prefs.TutorialDone = true;
        SavePreferences();
        tip.Visible = false;
        if (tip.Parent != null) tip.Parent.PerformLayout();
    }

    void ShowDailyTip(TipCard tip, int offset)
    {
        // The offset counts from today's tip. Next calls this method again with offset + 1, so
        // repeated presses walk forward from the tip of the day.
        DailyTips.Tip daily = DailyTips.All[DailyTips.IndexFor(DateTime.Today, offset)];
        tip.Name = "dashboard-tip";
        tip.Body = daily.Text;
        tip.ButtonText = daily.Button;
        tip.Icon = daily.Icon;
        tipAct = delegate
        {
            // A target is read in one of three ways: "search", a page title, or otherwise a
            // quick-action id. RunQuickAction has its own fallback to a page or to a notice.
            if (daily.Target == "search") OpenSearch();
            else if (PageTitles.Contains(daily.Target)) OpenPage(daily.Target);
            else RunQuickAction(daily.Target);
        };
        tipNext = delegate { ShowDailyTip(tip, offset + 1); };
        tipHide = delegate
        {
            // Hiding stores today's date in the same invariant format that ShowDashboardState
            // compares against, so the daily tip returns the next day.
            Prefs.TipHiddenDay = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            SavePreferences();
            tip.Visible = false;
            if (tip.Parent != null) tip.Parent.PerformLayout();
        };
        tip.Visible = true;
        tip.Invalidate();
        if (tip.Parent != null) tip.Parent.PerformLayout();
    }

    void ShowDashboardReading(TelemetrySnapshot t)
    {
        bool en = HardwareEn;
        // An empty snapshot stands in for a missing hardware part, so the card updates below run
        // against an empty reading.
        HardwareTelemetrySnapshot h = t.Hardware ?? new HardwareTelemetrySnapshot();
        var cpuLines = new List<string>();
        // Megahertz become gigahertz with two decimals: 3600 MHz shows as 3.60 GHz, using the
        // decimal separator of the app's culture.
        if (h.CpuClockMhz != null) cpuLines.Add((h.CpuClockMhz.Value / 1000.0).ToString("0.00", AppLanguage.Culture) + " GHz");
        if (h.CpuTemperatureCelsius != null) cpuLines.Add(AppLanguage.Format(en, "Temperatura: {0} °C", "Temperature: {0} °C", Math.Round(h.CpuTemperatureCelsius.Value)));
        cpuCard.UpdateReading("Processador", cpuName ?? Environment.ProcessorCount + " núcleos lógicos",
            t.CpuPercent == null ? "Indisponível" : Math.Round(t.CpuPercent.Value) + "%", cpuLines.ToArray(), t.CpuPercent);

        MemoryTelemetry m = t.Memory;
        double? used = RamPercent(m);
        // The RAM card falls back to its placeholder whenever RamPercent gives null, meaning the
        // memory was not read or reported no total.
        if (used == null) ramCard.UpdateReading("Memória", "RAM", "Indisponível", new string[0], null);
        else
            ramCard.UpdateReading("Memória", "RAM " + SystemTelemetry.Format(m.TotalBytes), Math.Round(used.Value) + "%", new[] {
                AppLanguage.Format(en, "{0} em uso de {1}", "{0} used of {1}", SystemTelemetry.Format(m.UsedBytes), SystemTelemetry.Format(m.TotalBytes)),
                AppLanguage.Format(en, "{0} processos · {1} handles", "{0} processes · {1} handles", m.Processes, m.Handles) }, used);

        foreach (GpuTelemetry g in h.Gpus)
        {
            var lines = new List<string>();
            if (g.TemperatureCelsius != null) lines.Add(AppLanguage.Format(en, "Temperatura: {0} °C", "Temperature: {0} °C", Math.Round(g.TemperatureCelsius.Value)));
            // VRAM appears as "used / total" when the total is known, and as the used amount alone
            // otherwise.
            if (g.UsedMemoryBytes != null) lines.Add("VRAM " + SystemTelemetry.Format(g.UsedMemoryBytes.Value) + (g.TotalMemoryBytes != null ? " / " + SystemTelemetry.Format(g.TotalMemoryBytes.Value) : ""));
            if (g.CoreClockMhz != null) lines.Add(Math.Round(g.CoreClockMhz.Value) + " MHz");
            // DeviceCard creates the card the first time a GPU key is seen and returns the same
            // card afterwards.
            DeviceCard("gpu:" + (g.Identity ?? g.Name), DalbedexIcon.Gamepad).UpdateReading("Placa de vídeo", g.Name ?? "",
                g.UsagePercent == null ? "Indisponível" : Math.Round(g.UsagePercent.Value) + "%", lines.ToArray(), g.UsagePercent);
        }
        foreach (DiskTelemetry d in h.Disks)
        {
            var lines = new List<string>();
            if (d.ReadBytesPerSecond != null) lines.Add(AppLanguage.Format(en, "Leitura: {0}/s", "Read: {0}/s", SystemTelemetry.Format((long)d.ReadBytesPerSecond.Value)));
            if (d.WriteBytesPerSecond != null) lines.Add(AppLanguage.Format(en, "Gravação: {0}/s", "Write: {0}/s", SystemTelemetry.Format((long)d.WriteBytesPerSecond.Value)));
            if (d.TemperatureCelsius != null) lines.Add(AppLanguage.Format(en, "Temperatura: {0} °C", "Temperature: {0} °C", Math.Round(d.TemperatureCelsius.Value)));
            DeviceCard("disk:" + d.Name, DalbedexIcon.PieChart).UpdateReading("Disco", d.Name ?? "",
                d.BusyPercent == null ? "Indisponível" : Math.Round(d.BusyPercent.Value) + "%", lines.ToArray(), d.BusyPercent);
        }
        foreach (TemperatureTelemetry s in h.Temperatures)
        {
            // Null parts become empty text, so the key stays stable even for sensors that lack a
            // group or a device.
            string key = (s.Group ?? "") + "|" + (s.Device ?? "") + "|" + (s.Name ?? "");
            TemperatureMetricCard card;
            if (!tempMetricCards.TryGetValue(key, out card))
            {
                // The control name comes from the current count: the first sensor's card is
                // dashboard-temp-0, the next dashboard-temp-1, and so on.
                card = new TemperatureMetricCard { Name = "dashboard-temp-" + tempMetricCards.Count, Size = new Size(230, 100), Margin = new Padding(0, 0, 12, 12) };
                tempMetricCards[key] = card;
                tempCards.Controls.Add(card);
            }
            card.UpdateReading(s.Group ?? "", s.Device ?? "", s.Name ?? "", s.Celsius, s.Source, s.SampledAtUtc);
        }
        // A missing note clears whatever text the previous reading left.
        sensorsNote.Text = h.Note ?? "";
    }

    /// <summary>
    /// Returns the device's existing card, or creates one, files it under the key and appends it
    /// after the cards already in liveCards.
    /// </summary>
    HardwareMetricCard DeviceCard(string key, DalbedexIcon icon)
    {
        HardwareMetricCard card;
        if (deviceCards.TryGetValue(key, out card)) return card;
        card = new HardwareMetricCard { Name = "dashboard-device-" + deviceCards.Count, Icon = icon };
        deviceCards[key] = card;
        liveCards.Controls.Add(card);
        return card;
    }

    void CleanShaders()
    {
        // Scans only the shader-cache categories and then executes the deletions the scan found,
        // all inside the work function.
        Run(() => StorageManager.Execute(StorageManager.Scan(ShaderCache.Categories, 0, CancellationToken.None), false, CancellationToken.None, null), r =>
        {
            // The toast reports the file count and the bytes freed from the result, and the
            // "shaders" achievement is unlocked after the result arrives.
            Toast(ShaderCache.Result(r.Files, r.BytesFreed, HardwareEn), true);
            UnlockAchievement("shaders");
        });
    }

    // ---- Temperaturas --------------------------------------------------------------------

    TempChart tempChart;
    DalbedexTextBox tempSummary;
    /// <summary>
    /// The UTC time of the last history load. HardwareLiveTick compares against it to decide when
    /// to reload.
    /// </summary>
    DateTime tempsShown;

    void BuildTemperaturesPage(DalbedexStackPanel page)
    {
        // The chart starts with the saved limits. RefreshTemperatures sets them again on every
        // load, so changes to the limits show up on the chart.
        tempChart = new TempChart { Name = "temps-chart", Height = 260, CpuLimit = Prefs.AlertCpu, GpuLimit = Prefs.AlertGpu, Margin = new Padding(0, 4, 0, 8) };
        page.Controls.Add(tempChart);
        tempSummary = Report("temps-summary", 140);
        page.Controls.Add(tempSummary);

        page.Controls.Add(Heading("Alertas de saúde"));
        ChoiceChips alerts = new ChoiceChips("Desligados", "Ligados") { Name = "temps-alerts" };
        alerts.Selected = Prefs.HealthAlerts ? 1 : 0;
        // The alert switch only flips the preference. BackgroundTick reads Prefs.HealthAlerts on
        // each tick.
        alerts.SelectedChanged += delegate { Prefs.HealthAlerts = alerts.Selected == 1; SavePreferences(); };
        page.Controls.Add(Row("temps-alerts-row", alerts));
        DalbedexNumericInput cpu = new DalbedexNumericInput { Name = "temps-cpu-limit", Minimum = 60, Maximum = 110, Width = 90 };
        // The saved limit is clamped to the input's 60..110 range before it is shown, so a saved
        // 120 appears as 110. The handler is attached afterwards, which means building the page
        // does not save anything.
        cpu.Value = Math.Max(60, Math.Min(110, Prefs.AlertCpu));
        DalbedexNumericInput gpu = new DalbedexNumericInput { Name = "temps-gpu-limit", Minimum = 60, Maximum = 110, Width = 90 };
        gpu.Value = Math.Max(60, Math.Min(110, Prefs.AlertGpu));
        // A single handler serves both inputs. It saves both limits together and reloads the chart
        // and summary so the new lines and advice appear.
        EventHandler limits = delegate
        {
            Prefs.AlertCpu = (int)cpu.Value;
            Prefs.AlertGpu = (int)gpu.Value;
            SavePreferences();
            RefreshTemperatures();
        };
        cpu.ValueChanged += limits;
        gpu.ValueChanged += limits;
        page.Controls.Add(Row("temps-limits-row", HardwareCaption("Limite do processador (°C)", 200), cpu, HardwareCaption("Limite da placa de vídeo (°C)", 210), gpu));
        RefreshTemperatures();
    }

    void RefreshTemperatures()
    {
        // The stamp is taken before the load starts, so ticks that come during the load do not
        // queue a second one.
        tempsShown = DateTime.UtcNow;
        Run(() => TempHistory.Load(), list =>
        {
            bool en = HardwareEn;
            tempChart.Buckets = list;
            tempChart.CpuLimit = Prefs.AlertCpu;
            tempChart.GpuLimit = Prefs.AlertGpu;
            tempChart.Invalidate();
            // The summary lines come first, followed by a blank line and the advice, and both are
            // computed against the current limits.
            tempSummary.Text = string.Join("\r\n", TempHistory.Summary(list, Prefs.AlertCpu, Prefs.AlertGpu, en).ToArray())
                + "\r\n\r\n" + TempHistory.Advice(list, Prefs.AlertCpu, Prefs.AlertGpu, en);
        });
    }

    // ---- Fans, Bateria, Saúde do disco ---------------------------------------------------

    void BuildFansPage(DalbedexStackPanel page)
    {
        DalbedexTextBox report = Report("fans-report", 220);
        page.Controls.Add(report);
        page.Controls.Add(Note("fans-control", FanMonitor.ControlText));
        // FanMonitor writes its messages into the notes list during the read, and they are
        // appended after the fan lines.
        Action read = delegate
        {
            report.Text = AppLanguage.T("Lendo…");
            Run(() =>
            {
                var notes = new List<string>();
                List<FanReading> fans = FanMonitor.Read(CancellationToken.None, notes);
                var lines = new List<string> { FanMonitor.Status(fans) };
                // A fan with a device, 1200.4 RPM and no percentage shows as "• name · device ·
                // 1200 RPM". Each missing part is simply left out.
                foreach (FanReading f in fans)
                    lines.Add("• " + f.Name + (string.IsNullOrEmpty(f.Device) ? "" : " · " + f.Device)
                        + (f.Rpm != null ? " · " + Math.Round(f.Rpm.Value) + " RPM" : "") + (f.Percent != null ? " · " + Math.Round(f.Percent.Value) + "%" : ""));
                lines.AddRange(notes);
                return string.Join("\r\n", lines.ToArray());
            }, text => report.Text = text);
        };
        page.Controls.Add(Row("fans-row", Button("fans-read", "Ler de novo", false, read)));
        read();
    }

    void BuildBatteryPage(DalbedexStackPanel page)
    {
        DalbedexTextBox report = Report("battery-text", 200);
        page.Controls.Add(report);
        Action read = delegate
        {
            report.Text = AppLanguage.T("Lendo…");
            // powercfg exists only on Windows; elsewhere there is no battery report to read.
            Run(() =>
            {
                string path;
                // The first call to Report only reads the data for parsing. The path it returns
                // through the out parameter is ignored here.
                return App.IsWindows ? BatteryHealth.Parse(BatteryHealth.Report(false, out path)) : new List<BatteryInfo>();
            }, list => report.Text = BatteryHealth.Text(list, HardwareEn));
        };
        page.Controls.Add(Row("battery-row", Button("battery-read", "Ler de novo", false, read),
            Button("battery-html", "Abrir o relatório completo", false, delegate
            {
                // Calling Report with true produces the full report, and the path from its out
                // parameter is handed to the shell to open.
                Run(() => { string path; BatteryHealth.Report(true, out path); return path; }, path => ShellOpen.Open(path));
            })));
        read();
    }

    void BuildDiskHealthPage(DalbedexStackPanel page)
    {
        DalbedexTextBox report = Report("diskhealth-report", 260);
        page.Controls.Add(report);
        Action read = delegate
        {
            report.Text = AppLanguage.T("Lendo…");
            Run(() =>
            {
                bool en = HardwareEn;
                // Disk findings come first, then a blank line, then the line about the last memory
                // test, which reads its result and date from HealthWatch.
                List<string> lines = DiskHealth.Findings(DiskHealth.Read(), en);
                Tuple<int?, DateTime?> memory = HealthWatch.LastMemoryTest();
                lines.Add("");
                lines.Add(HealthWatch.MemoryText(memory.Item1, memory.Item2, en));
                return string.Join("\r\n", lines.ToArray());
            }, text => report.Text = text);
        };
        page.Controls.Add(Row("diskhealth-row", Button("diskhealth-read", "Ler de novo", false, read)));
        read();
    }

    // ---- Hardware e rede -----------------------------------------------------------------

    void BuildHardwareReportPage(DalbedexStackPanel page)
    {
        // The button row is added before the report, so the button sits above the long text box.
        DalbedexTextBox report = Report("hwreport-text", 440);
        Action read = delegate
        {
            report.Text = AppLanguage.T("Lendo…");
            Run(() => HardwareReport(HardwareEn), text => report.Text = text);
        };
        page.Controls.Add(Row("hwreport-row", Button("hwreport-read", "Ler de novo", false, read)));
        page.Controls.Add(report);
        read();
    }

    /// <summary>
    /// The report of Hardware e rede, from the readers the app already has (Windows, processor and
    /// memory, video cards and drivers, disks, drives, the network adapter); each part fails on its own.
    /// </summary>
    static string HardwareReport(bool en)
    {
        var lines = new List<string>();
        // Each section's heading is preceded by a blank line, except the first. Empty lines from a
        // reader are dropped. When nothing remains, a "not read" line takes their place, and an
        // exception prints its message under the heading, so one failing reader never stops the
        // sections after it.
        Action<string, string, Func<IEnumerable<string>>> part = (pt, english, read) =>
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add(AppLanguage.Pick(en, pt, english));
            try
            {
                List<string> found = read().Where(l => !string.IsNullOrEmpty(l)).ToList();
                lines.AddRange(found.Count > 0 ? found : new List<string> { AppLanguage.Pick(en, "Não lido neste PC.", "Not read on this PC.") });
            }
            catch (Exception ex) { lines.Add(AppLanguage.Pick(en, "Não lido: ", "Not read: ") + ex.Message); }
        };
        part("SISTEMA", "SYSTEM", () => new[] { SupportReport.WindowsText(), SupportReport.HardwareText() });
        // Shifting the VRAM by 20 turns the count of mebibytes into bytes for Format. Driver lines
        // follow the adapter lines, and each includes its date when the driver has one.
        part("PLACA DE VÍDEO", "GRAPHICS CARD", () => GpuUsage.Adapters().Select(g => "• " + g.Name + " · " + SystemTelemetry.Format(g.VramMb << 20) + " · "
                + AppLanguage.Pick(en, g.Integrated ? "integrada" : "dedicada", g.Integrated ? "integrated" : "dedicated"))
            .Concat(GpuDriver.Read().Adapters.Select(d => AppLanguage.Format(en, "• Driver de {0}: {1}", "• {0} driver: {1}", d.Name, d.Version)
                + (d.Date == null ? "" : " · " + d.Date.Value.ToString("d", AppLanguage.Culture)))));
        part("DISCOS", "DISKS", () => DiskHealth.Read().Disks.Select(d => "• " + d.Name + " · " + d.MediaType + " · " + d.Bus + " · " + SystemTelemetry.Format(d.SizeBytes))
            .Concat(StorageVolume.Read().Select(v => "• " + v.Name + (string.IsNullOrEmpty(v.Label) ? "" : " (" + v.Label + ")") + " · " + (v.Error ?? (v.Format + " · "
                + AppLanguage.Format(en, "{0} livres de {1}", "{0} free of {1}", SystemTelemetry.Format(v.Available), SystemTelemetry.Format(v.Total)))))));
        // When no DNS adapter is found, the section gets an empty list and so shows its "not read"
        // line.
        part("REDE", "NETWORK", () =>
        {
            DnsAdapter a = DnsManager.Current();
            if (a == null) return new string[0];
            string gateway = GamePing.Gateway();
            // The router part is added only when a gateway is found, and "automatic" marks DNS
            // servers that are not set by hand.
            return new[] { "• " + a.Name + (gateway == null ? "" : AppLanguage.Format(en, " · roteador {0}", " · router {0}", gateway)),
                "• DNS: " + string.Join(", ", a.V4Servers.ToArray()) + (a.V4Automatic ? AppLanguage.Pick(en, " (automático)", " (automatic)") : "") };
        });
        return string.Join("\r\n", lines.ToArray());
    }

    // ---- Checkup do PC -------------------------------------------------------------------

    void BuildCheckupPage(DalbedexStackPanel page)
    {
        PageText summary = Note("checkup-summary", "");
        CatalogList items = Table("checkup-items", 320, "Item", "Estado", "Detalhe", "O que fazer");
        ActionButton run = null;
        page.Controls.Add(Row("checkup-row",
            run = Button("checkup-run", "Conferir o PC", true, delegate
            {
                // One check-up at a time: the button comes back when this one ends.
                run.Enabled = false;
                items.Loading = true;
                Run(() =>
                {
                    // The check-up reads, evaluates and saves its snapshot in the work function.
                    // The saved snapshot is what the Painel's warnings tile and this page's
                    // summary later load.
                    List<CheckItem> list = CheckupLogic.Evaluate(CheckupLogic.Read(CancellationToken.None), HardwareEn);
                    CheckupSnapshot snapshot = CheckupCache.From(list);
                    CheckupCache.Save(snapshot);
                    return Tuple.Create(list, snapshot);
                }, r =>
                {
                    run.Enabled = true;
                    items.Loading = false;
                    ShowCheckItems(items, r.Item1);
                    // The summary joins the warning tile's two lines with " · ".
                    summary.Text = string.Join(" · ", HomeStatus.Warnings(r.Item2, HardwareEn));
                }, ex => { run.Enabled = true; items.Loading = false; Toast(ErrorHelp.Text(ex), false); });
            }),
            Button("checkup-fix", "Arrumar", false, delegate
            {
                CheckItem item = SelectedTag<CheckItem>(items);
                if (item == null) { Toast("Escolha um item da lista.", false); return; }
                string target = CheckupLogic.PageOf(item.Id);
                // Only an item that is not OK, has a page of its own, and has that page actually
                // open, ends here. Anything else falls through to the toast.
                if (item.Status != CheckupLogic.Ok && target != null && OpenPage(target) != null) return;
                // Fixes outside the app (BIOS, cable, Windows settings) are shown as the steps to take;
                // an item that could not be read is no success.
                Toast(item.Fix ?? item.Detail, item.Fix == null && item.Status != CheckupLogic.Unknown);
            })));
        page.Controls.Add(summary);
        page.Controls.Add(items);

        page.Controls.Add(Heading("Checkup RAM e disco"));
        DalbedexTextBox stability = Report("checkup-stability-report", 220);
        ActionButton test = null;
        page.Controls.Add(Row("checkup-stability-row", test = Button("checkup-stability", "Testar RAM e disco", false, delegate { RunStability(stability, test); })));
        page.Controls.Add(stability);
        // At build time the summary comes from the last saved check-up, without running a new one.
        Run(() => CheckupCache.Load(), s => summary.Text = string.Join(" · ", HomeStatus.Warnings(s, HardwareEn)));
    }

    static void ShowCheckItems(CatalogList list, List<CheckItem> items)
    {
        bool en = HardwareEn;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (CheckItem i in items)
        {
            // Statuses that are not OK, Bad, Warn or Info all show as "not read".
            string state = i.Status == CheckupLogic.Ok ? "OK" : i.Status == CheckupLogic.Bad ? AppLanguage.Pick(en, "Problema", "Problem")
                : i.Status == CheckupLogic.Warn ? AppLanguage.Pick(en, "Atenção", "Attention") : i.Status == CheckupLogic.Info ? AppLanguage.Pick(en, "Informação", "Information")
                : AppLanguage.Pick(en, "Não lido", "Not read");
            // The item is kept in Tag so that the "Arrumar" button can recover it through
            // SelectedTag.
            list.Items.Add(new ListViewItem(new[] { i.Title, state, i.Detail ?? "", i.Fix ?? "" }) { Tag = i });
        }
        list.EndUpdate();
    }

    void RunStability(DalbedexTextBox report, Control button)
    {
        // One test at a time: the button comes back when this one ends.
        button.Enabled = false;
        // The same progress writer receives the RAM test's messages and the disk test's
        // percentages.
        Action<string> progress = DiagProgress(report);
        report.Text = AppLanguage.T("Testando…");
        Run(() =>
        {
            // The RAM buffer is sized from the memory available at that moment, and its size in
            // mebibytes (bytes >> 20) goes into the evaluation.
            long bytes = Benchmark.RamBufferBytes(BenchAvailableMemory(CancellationToken.None));
            long errors = Benchmark.RamStability(bytes, 2, CancellationToken.None, progress);
            string note;
            int? diskBad = StabilityCheck.DiskTest(CancellationToken.None, p => progress(AppLanguage.Format(HardwareEn, "Disco: {0}%", "Disk: {0}%", p)), out note);
            // The verdict combines the RAM error count, the disk test, the disk health read and
            // the system events into one result that StabilityCheck.Text formats.
            return StabilityCheck.Evaluate(errors, bytes >> 20, diskBad, note, DiskHealth.Read(), StabilityCheck.ReadEvents(), HardwareEn);
        }, r =>
        {
            button.Enabled = true;
            report.Text = StabilityCheck.Text(r, HardwareEn);
            UnlockAchievement("checkup");
        }, ex => { button.Enabled = true; Toast(ErrorHelp.Text(ex), false); });
    }

    // ---- Nota do PC ----------------------------------------------------------------------

    FlowLayoutPanel achievementChips;

    /// <summary>
    /// The readings the PC score needs. Startup load and the pending restart have no reader in the
    /// app, so they stay unread; everything else fails on its own into "not read".
    /// </summary>
    internal static ScoreInputs ReadScoreInputs(ProductPreferences prefs)
    {
        // Each reader sits in its own try block. A failure leaves that field at its default, which
        // stands for "not read", and the later readers still run.
        var x = new ScoreInputs { GameMode = prefs.AutoGameMode };
        try { x.FreePercent = CheckupLogic.SystemFreePercent(); } catch { }
        try
        {
            DiskHealthReport disks = DiskHealth.Read();
            // The worst disk is taken as the largest Health and Wear values among the disks. When
            // there are no disks, both stay unset.
            if (disks.Disks.Count > 0) { x.DiskHealth = disks.Disks.Max(d => d.Health); x.Wear = disks.Disks.Max(d => d.WearPercent); }
        }
        catch { }
        // The oldest driver decides, as the largest age in days. With no adapters, Max throws, and
        // the field stays unset.
        try { x.DriverAgeDays = GpuDriver.Read().Adapters.Select(a => GpuDriver.AgeDays(a.Date, DateTime.Now)).Max(); } catch { }
        try
        {
            DateTime since = DateTime.UtcNow.AddDays(-30), created;
            // Dates are parsed with the invariant culture and round-trip styles, then compared in
            // UTC. Any point created in the last 30 days counts, and an unparsable date does not.
            x.RecentRestorePoint = RestoreManager.Snapshot().Points.Any(p => DateTime.TryParse(p.Created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) && created.ToUniversalTime() >= since);
        }
        catch { }
        try { x.Drifted = SettingsDrift.Check(DateTime.Now); } catch { }
        try
        {
            HardwareTelemetrySnapshot h = SystemTelemetry.ReadHardware(CancellationToken.None);
            if (h != null) x.CpuTemp = h.CpuTemperatureCelsius;
        }
        catch { }
        return x;
    }

    void BuildScorePage(DalbedexStackPanel page)
    {
        ScoreRing ring = new ScoreRing { Name = "score-ring", Height = 120, Margin = new Padding(0, 4, 0, 8) };
        page.Controls.Add(ring);
        CatalogList items = Table("score-items", 330, "Item", "Pontos", "O que fazer", "Onde");
        // Shared by the "Calcular de novo" button and the first load at the end of the build.
        Action refresh = delegate
        {
            items.Loading = true;
            Run(() =>
            {
                List<ScoreItem> list = PcScore.Items(ReadScoreInputs(Prefs), HardwareEn);
                // The benchmark history count goes along with the score because the achievement
                // rules need it.
                return Tuple.Create(list, Benchmark.History().Count);
            }, r =>
            {
                bool en = HardwareEn;
                items.Loading = false;
                int total = PcScore.Total(r.Item1);
                ring.Score = total;
                ring.Grade = PcScore.Grade(total, en);
                ring.Hint = PcScore.Coverage(r.Item1, en);
                items.BeginUpdate();
                items.Items.Clear();
                // The points column shows "not read" for unknown items, "optional" for items worth
                // 0, and otherwise something like "7/10". The page name is translated for display,
                // while Tag keeps the raw item for "Abrir a página do item".
                foreach (ScoreItem i in r.Item1)
                    items.Items.Add(new ListViewItem(new[] { i.Name, i.Unknown ? AppLanguage.Pick(en, "não lido", "not read") : i.Max == 0 ? AppLanguage.Pick(en, "opcional", "optional") : i.Points + "/" + i.Max,
                        i.Fix ?? "", i.Page == null ? "" : AppLanguage.T(i.Page) }) { Tag = i });
                items.EndUpdate();
                // UnlockAchievement is called for every id Earned returns. It has no effect on ids
                // already unlocked.
                foreach (string id in Achievements.Earned(total, Prefs.MatchesTotal, r.Item2)) UnlockAchievement(id);
                // "Primeira otimização": a change the history counts as applied.
                if (ImpactSummary.SettingsApplied(App.History()) > 0) UnlockAchievement("otimizou");
            }, ex => { items.Loading = false; Toast(ErrorHelp.Text(ex), false); });
        };
        page.Controls.Add(Row("score-row", Button("score-refresh", "Calcular de novo", true, refresh),
            Button("score-open", "Abrir a página do item", false, delegate
            {
                ScoreItem item = SelectedTag<ScoreItem>(items);
                if (item == null || item.Page == null || OpenPage(item.Page) == null) Toast("Este item não tem uma página para abrir.", false);
            })));
        page.Controls.Add(items);

        page.Controls.Add(Heading("Conquistas"));
        achievementChips = HardwareCards("score-achievements");
        page.Controls.Add(achievementChips);
        ShowAchievements();

        page.Controls.Add(Heading("Otimização sob medida"));
        // The order matches the chips' labels, so use.Selected indexes straight into this array.
        string[] uses = { Wizard.Competitive, Wizard.Mixed, Wizard.Work, Wizard.Stream };
        ChoiceChips use = new ChoiceChips("Competitivo", "Misto", "Trabalho", "Stream") { Name = "wizard-use" };
        ChoiceChips notebook = new ChoiceChips("PC de mesa", "Notebook") { Name = "wizard-notebook" };
        ChoiceChips wifi = new ChoiceChips("Cabo", "Wi-Fi") { Name = "wizard-wifi" };
        ChoiceChips games = new ChoiceChips("Não jogo", "Jogo") { Name = "wizard-games" };
        page.Controls.Add(Row("wizard-use-row", HardwareCaption("Para que você usa o PC?", 230), use));
        page.Controls.Add(Row("wizard-notebook-row", HardwareCaption("É notebook?", 230), notebook));
        page.Controls.Add(Row("wizard-wifi-row", HardwareCaption("Internet por cabo ou Wi-Fi?", 230), wifi));
        page.Controls.Add(Row("wizard-games-row", HardwareCaption("Joga neste PC?", 230), games));
        CatalogList plan = Table("wizard-plan", 280, "O que o plano faz");
        // The use that the listed plan was built for. "Aplicar o plano" passes it on, and not
        // whatever the chips show later.
        string listedUse = null;
        ActionButton carry = Button("wizard-apply", "Aplicar o plano", false, delegate { CarryOutWizard(plan.Items.Cast<ListViewItem>().Select(i => (WizardAction)i.Tag), listedUse); });
        // Stays disabled until a plan has been built and listed.
        carry.Enabled = false;
        page.Controls.Add(Row("wizard-row",
            Button("score-wizard", "Montar o plano", true, delegate
            {
                listedUse = uses[use.Selected];
                plan.BeginUpdate();
                plan.Items.Clear();
                // The Selected == 1 checks pick the second chip of each pair: notebook, Wi-Fi and
                // plays games.
                foreach (WizardAction a in Wizard.Plan(listedUse, notebook.Selected == 1, wifi.Selected == 1, games.Selected == 1, HardwareEn))
                    plan.Items.Add(new ListViewItem(a.Text) { Tag = a });
                plan.EndUpdate();
                carry.Enabled = true;
            }),
            carry,
            Button("wizard-complete", "Abrir a Otimização Completa", false, delegate { OpenPage("Otimização Completa"); })));
        page.Controls.Add(plan);
        refresh();
    }

    /// <summary>The page and switch that each step of the wizard's plan turns on.</summary>
    static readonly Dictionary<string, string[]> WizardSwitches = new Dictionary<string, string[]>
    {
        { "match", new[] { "Modo jogo automático", "gamemode-report" } }, { "timer", new[] { "Modo jogo automático", "gamemode-timer" } },
        { "qos", new[] { "Rede para jogos", "net-qos" } }, { "wifi", new[] { "Rede para jogos", "net-wifi" } },
        { "stream", new[] { "Configurações", "stream-mode" } }, { "autoram", new[] { "Memória", "memory-autoram" } }
    };

    /// <summary>
    /// Carries out the wizard's plan through each switch's own page, which reports there what it
    /// could not do; a step the app has no switch for says so, as its shortcut does.
    /// </summary>
    void CarryOutWizard(IEnumerable<WizardAction> steps, string use)
    {
        // The steps are copied into a list first, so the plan is read once before any step changes
        // the pages.
        foreach (WizardAction a in steps.ToList())
        {
            string[] at;
            // Game mode is only ever toggled when it is off, so this step cannot turn it off.
            if (a.Id == "gamemode") { if (!Prefs.AutoGameMode) ToggleGameMode(); }
            else if (WizardSwitches.TryGetValue(a.Id, out at)) PageControl<ChoiceChips>(at[0], at[1]).Selected = 1;
            else if (a.Id == "weekly")
            {
                // The restore option is set before the enable button is clicked, so the task is
                // created with it.
                PageControl<ChoiceChips>("Manutenção automática", "maintenance-restore").Selected = 1;
                InvokeOnClick(PageControl<Button>("Manutenção automática", "maintenance-enable"), EventArgs.Empty);
            }
            else if (a.Id == "complete")
            {
                OpenPage(CompleteOptimization.Page);
                // The level comes from Wizard.Level for the plan's use. IndexOf returns -1 when
                // that level is not among CompleteOptimization.Levels.
                PageControl<ChoiceChips>(CompleteOptimization.Page, "complete-level").Selected = Array.IndexOf(CompleteOptimization.Levels, Wizard.Level(use, false));
            }
            else RunQuickAction(a.Id);
        }
    }

    /// <summary>A control of a page, by name; the page is built first if it was not yet, without showing it.</summary>
    T PageControl<T>(string title, string name) where T : Control
    {
        // The title must be registered, because First is used. Build receives the page whether or
        // not it was already built.
        PageInfo page = pages.First(p => p.Title == title);
        Build(page);
        // The control must exist under the page's view, because the first match is taken and cast
        // to T.
        return (T)page.View.Controls.Find(name, true)[0];
    }

    void ShowAchievements()
    {
        // The chips exist only once the "Nota do PC" page has been built. Before that, unlocks are
        // saved without any display.
        if (achievementChips == null) return;
        HashSet<string> earned = Achievements.Parse(Prefs.Achievements);
        achievementChips.SuspendLayout();
        // All chips are rebuilt from the full list on every call. Layout is suspended so the panel
        // is arranged once at the end.
        achievementChips.Controls.Clear();
        foreach (Achievement a in Achievements.All(HardwareEn))
            achievementChips.Controls.Add(new AchievementChip { Name = "achievement-" + a.Id, Text = a.Name, How = a.How, Done = earned.Contains(a.Id), Margin = new Padding(0, 0, 10, 10) });
        achievementChips.ResumeLayout();
    }

    /// <summary>Unlocks an achievement once, saves it and tells the user.</summary>
    internal void UnlockAchievement(string id)
    {
        Achievement a = Achievements.Unlock(Prefs, id, HardwareEn);
        // A null from Unlock leaves the preferences, the toast and the chips as they are.
        if (a == null) return;
        SavePreferences();
        Toast(AppLanguage.Format(HardwareEn, "Conquista desbloqueada: {0}", "Achievement unlocked: {0}", a.Name), true);
        ShowAchievements();
    }

    // ---- Monitor na tela -----------------------------------------------------------------

    OsdSettings osdSettings = OsdMonitor.Load();
    DalbedexTextBox osdPreview;
    MiniWindow miniWindow;
    OsdWindow osdWindow;

    void BuildOsdPage(DalbedexStackPanel page)
    {
        // While this is true, the change handler ignores events, so show can set the controls
        // without saving halfway through.
        bool loading = true;
        ChoiceChips preset = new ChoiceChips(OsdMonitor.Presets) { Name = "osd-preset" };
        DalbedexDropdown corner = new DalbedexDropdown { Name = "osd-corner", Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        corner.Items.AddRange(OsdMonitor.Corners.Cast<object>().ToArray());
        ChoiceChips font = new ChoiceChips(OsdMonitor.FontSizes.Select(s => s.ToString(CultureInfo.InvariantCulture)).ToArray()) { Name = "osd-font" };
        ChoiceChips fps = new ChoiceChips("Sem FPS", "Com FPS") { Name = "osd-fps" };
        ChoiceChips hotkey = new ChoiceChips("Sem atalho", OsdMonitor.HotkeyText) { Name = "osd-hotkey" };
        // "off" comes first, followed by the ping ids. The dropdown shows a translated label for
        // "off", while the settings keep the id itself.
        string[] pings = new[] { "off" }.Concat(OsdPing.Ids).ToArray();
        DalbedexDropdown ping = new DalbedexDropdown { Name = "osd-ping", Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        ping.Items.AddRange(pings.Select(p => (object)(p == "off" ? AppLanguage.T("Sem ping") : p)).ToArray());
        DalbedexDropdown color = new DalbedexDropdown { Name = "osd-color", Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        color.Items.AddRange(OsdMonitor.ColorLabels.Cast<object>().ToArray());
        ChoiceChips opacity = new ChoiceChips(OsdMonitor.Opacities.Select(o => o + "%").ToArray()) { Name = "osd-opacity" };

        page.Controls.Add(Row("osd-preset-row", HardwareCaption("Informações", 180), preset));
        page.Controls.Add(Row("osd-corner-row", HardwareCaption("Canto da tela", 180), corner));
        page.Controls.Add(Row("osd-font-row", HardwareCaption("Tamanho da letra", 180), font));
        page.Controls.Add(Row("osd-fps-row", HardwareCaption("FPS", 180), fps));
        page.Controls.Add(Row("osd-hotkey-row", HardwareCaption("Atalho", 180), hotkey));
        page.Controls.Add(Row("osd-ping-row", HardwareCaption("Ping", 180), ping));
        page.Controls.Add(Row("osd-color-row", HardwareCaption("Cor", 180), color));
        page.Controls.Add(Row("osd-opacity-row", HardwareCaption("Opacidade", 180), opacity));
        page.Controls.Add(Heading("Prévia"));
        osdPreview = Report("osd-preview", 170);
        page.Controls.Add(osdPreview);
        page.Controls.Add(Row("osd-mini-row", Button("osd-on", "Mostrar ou esconder", true, ToggleOsd), Button("dashboard-mini", "Mini janela", false, ToggleMini)));

        Action show = delegate
        {
            loading = true;
            preset.Selected = Array.IndexOf(OsdMonitor.Presets, osdSettings.Preset);
            // IndexOf gives -1 for a saved value that is not in the list. For a ComboBox this
            // leaves nothing selected, and changed later reads that as index 0.
            corner.SelectedIndex = Array.IndexOf(OsdMonitor.Corners, osdSettings.Corner);
            font.Selected = Array.IndexOf(OsdMonitor.FontSizes, osdSettings.FontSize);
            fps.Selected = osdSettings.Fps ? 1 : 0;
            hotkey.Selected = osdSettings.Hotkey ? 1 : 0;
            ping.SelectedIndex = Array.IndexOf(pings, osdSettings.Ping);
            color.SelectedIndex = Array.IndexOf(OsdMonitor.Colors, osdSettings.Color);
            opacity.Selected = Array.IndexOf(OsdMonitor.Opacities, osdSettings.Opacity);
            loading = false;
            ShowOsdPreview(LastLive);
        };
        // Rebuilds the whole settings object from every control, so any single change saves a
        // complete, consistent set.
        Action changed = delegate
        {
            if (loading) return;
            var s = new OsdSettings
            {
                Preset = OsdMonitor.Presets[preset.Selected], Corner = OsdMonitor.Corners[Math.Max(0, corner.SelectedIndex)],
                FontSize = OsdMonitor.FontSizes[font.Selected], Fps = fps.Selected == 1, Hotkey = hotkey.Selected == 1,
                Ping = pings[Math.Max(0, ping.SelectedIndex)], Color = OsdMonitor.Colors[Math.Max(0, color.SelectedIndex)],
                Opacity = OsdMonitor.Opacities[opacity.Selected]
            };
            osdSettings = s;
            ShowOsdPreview(LastLive);
            // Saved in order on the UI thread (a small file), so a quick second change never loses to the first.
            try { OsdMonitor.Save(s); } catch (Exception ex) { Log(ex); Toast(ErrorHelp.Text(ex), false); }
            // Registration runs again because the Atalho chip decides whether the monitor's
            // shortcut is registered at all.
            RegisterHotkeys();
        };
        // The chip controls and the dropdowns report changes through different events, and all of
        // them end in the same handler.
        foreach (ChoiceChips c in new[] { preset, font, fps, hotkey, opacity }) c.SelectedChanged += delegate { changed(); };
        foreach (ComboBox c in new ComboBox[] { corner, ping, color }) c.SelectedIndexChanged += delegate { changed(); };
        show();
    }

    /// <summary>The monitor's text of a reading, in its preview and, while shown, over the screen.</summary>
    void ShowOsdPreview(TelemetrySnapshot t)
    {
        // Both the preview and the window use the same text, built from the reading with the
        // latest FPS, game and ping.
        string text = OsdMonitor.Text(osdSettings, t, liveFps, liveGame, DateTime.Now, livePing);
        // The window on screen is updated before the preview check, so it keeps updating even when
        // the monitor page has never been built.
        if (osdWindow != null) osdWindow.Set(osdSettings, text);
        if (osdPreview == null) return;
        osdPreview.ForeColor = OsdMonitor.ColorOf(osdSettings.Color);
        osdPreview.Text = text;
    }

    /// <summary>Shows or hides the monitor over the screen (its button, the "osd" shortcut, the game screen).</summary>
    void ToggleOsd()
    {
        if (osdWindow != null) { osdWindow.Close(); return; }
        osdWindow = new OsdWindow();
        // Clearing the field on close is what lets the next toggle open a new window, and what
        // stops LiveOutside from counting it.
        osdWindow.FormClosed += delegate { osdWindow = null; };
        ShowOsdPreview(LastLive);
        osdWindow.Show();
        // A read is requested right away, so the window does not have to wait for the next tick to
        // get fresh values.
        ReadLiveNow();
    }

    void ToggleMini()
    {
        if (miniWindow != null && !miniWindow.IsDisposed) { miniWindow.Close(); return; }
        miniWindow = new MiniWindow();
        Rectangle area = Screen.FromControl(this).WorkingArea;
        Point place = new Point(Prefs.MiniX, Prefs.MiniY);
        // A saved position is used when either coordinate is not zero. Otherwise the window goes
        // 24 pixels in from the bottom-right of the working area: on a 1920 × 1040 area, a 300 ×
        // 120 window lands at (1596, 896).
        miniWindow.Location = Prefs.MiniX != 0 || Prefs.MiniY != 0 ? place : new Point(area.Right - miniWindow.Width - 24, area.Bottom - miniWindow.Height - 24);
        miniWindow.Act = RunQuickAction;
        miniWindow.Moved = p => { Prefs.MiniX = p.X; Prefs.MiniY = p.Y; SavePreferences(); };
        // The subscription is removed on close, so a closed window stops receiving readings.
        miniWindow.FormClosed += delegate { LiveReading -= ShowMiniReading; miniWindow = null; };
        LiveReading += ShowMiniReading;
        miniWindow.Show();
        // The last reading, when there is one, fills the window immediately while the fresh read
        // is pending.
        if (LastLive != null) ShowMiniReading(LastLive);
        ReadLiveNow();
    }

    void ShowMiniReading(TelemetrySnapshot t)
    {
        if (miniWindow == null || miniWindow.IsDisposed) return;
        HardwareTelemetrySnapshot h = t.Hardware;
        miniWindow.Cpu = t.CpuPercent;
        GpuTelemetry gpu = BusiestGpu(h);
        miniWindow.Gpu = gpu == null ? null : gpu.UsagePercent;
        miniWindow.Ram = RamPercent(t.Memory);
        // With no hardware part in the reading, the GPU and temperature values stay null.
        miniWindow.Temp = h == null ? null : h.CpuTemperatureCelsius;
        miniWindow.Invalidate();
    }

    // ---- ações rápidas e atalhos globais -------------------------------------------------

    /// <summary>
    /// Actions the global shortcuts, the mini window and the tips can run, by Hotkeys id. Each area
    /// adds its own; an id with no action opens the page where it is done.
    /// </summary>
    internal readonly Dictionary<string, Action> HotkeyActions = new Dictionary<string, Action>();

    /// <summary>
    /// The page each id opens when no action is registered under it. RunQuickAction looks here only
    /// after HotkeyActions.
    /// </summary>
    static readonly Dictionary<string, string> QuickPages = new Dictionary<string, string>
    {
        { "ram", "Memória" }, { "sweep", "Temporários" }, { "gamemode", "Modo jogo automático" },
        { "crosshair", "Mira na tela" }, { "bench", "FPS e stutter" }, { "quick-temp", "Temporários" }, { "quick-restore", "Restaurar" },
        { "Histórico", "O que o app mudou" }
    };

    void RunQuickAction(string id)
    {
        // The mini window calls Game Mode "game".
        if (id == "game") id = "gamemode";
        Action action;
        // "open" and "mini" are handled before the registered actions, so nothing registered under
        // those ids is ever reached.
        if (id == "open") { ShowMainWindow(); return; }
        if (id == "mini") { ToggleMini(); return; }
        if (HotkeyActions.TryGetValue(id, out action)) { action(); return; }
        string page;
        ShowMainWindow();
        // The main window is shown before the page lookup, so the page opens in a visible window.
        // When no page opens, the notice below follows.
        if (QuickPages.TryGetValue(id, out page) && OpenPage(page) != null) return;
        // A shortcut whose job this version does not have ("quiet", "mode", "crosshair") says so.
        Hotkeys.Shortcut known = Hotkeys.All.FirstOrDefault(h => h.Id == id);
        // The message uses the shortcut's translated label when the id belongs to a known
        // shortcut, and the raw id otherwise.
        Toast(AppLanguage.Format(HardwareEn, "\"{0}\" não está disponível nesta versão.", "\"{0}\" is not available in this version.", known == null ? id : AppLanguage.T(known.Label)), false);
    }

    void ShowMainWindow()
    {
        // The order is show, restore from minimized, activate, which brings a hidden or minimized
        // window to the front.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>A message-only window that receives WM_HOTKEY for the global shortcuts.</summary>
    sealed class HotkeySink : NativeWindow
    {
        internal Action<int> Pressed;
        /// <summary>
        /// A parent handle of -3 makes the handle a message-only window, with nothing shown on
        /// screen.
        /// </summary>
        internal HotkeySink() { CreateHandle(new CreateParams { Parent = (IntPtr)(-3) }); }
        protected override void WndProc(ref Message m)
        {
            // 0x0312 = WM_HOTKEY; wParam is the id given to RegisterHotKey.
            if (m.Msg == 0x0312 && Pressed != null)
                try { Pressed(m.WParam.ToInt32()); } catch (Exception ex) { Log(ex); }
            // Every message, WM_HOTKEY included, also goes on to the default handling.
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Created the first time RegisterHotkeys runs on Windows, and kept for the life of the form.
    /// </summary>
    HotkeySink hotkeys;

    /// <summary>Registers the saved shortcuts (Windows only) while the Hotkeys preference is on.</summary>
    void RegisterHotkeys()
    {
        if (!App.IsWindows) return;
        if (hotkeys == null)
        {
            hotkeys = new HotkeySink();
            hotkeys.Pressed = id =>
            {
                // The pressed id is the shortcut's RegId, which is mapped back to its Hotkeys id
                // before RunQuickAction runs.
                Hotkeys.Shortcut a = Hotkeys.All.FirstOrDefault(h => h.RegId == id);
                if (a != null) RunQuickAction(a.Id);
            };
            // This cleanup is attached only once, inside the creation branch, so repeated
            // registration calls do not stack handlers.
            FormClosed += delegate
            {
                foreach (Hotkeys.Shortcut a in Hotkeys.All) UnregisterHotKey(hotkeys.Handle, a.RegId);
                hotkeys.DestroyHandle();
            };
        }
        // Every shortcut is unregistered first, so a changed binding replaces the old one and
        // turning the preference off clears them all.
        foreach (Hotkeys.Shortcut a in Hotkeys.All) UnregisterHotKey(hotkeys.Handle, a.RegId);
        if (!Prefs.Hotkeys) return;
        foreach (Hotkeys.Shortcut a in Hotkeys.All)
        {
            uint[] b = Hotkeys.Binding(Prefs.HotkeyBindings, a.Id);
            // The monitor's own Atalho setting decides whether its shortcut is registered.
            if (b[1] != 0 && (a.Id != "osd" || osdSettings.Hotkey)) RegisterHotKey(hotkeys.Handle, a.RegId, b[0] | Hotkeys.NoRepeat, b[1]);
        }
    }

    void BuildHotkeySection(DalbedexStackPanel page)
    {
        page.Controls.Add(Heading("Atalhos de teclado"));
        ChoiceChips on = new ChoiceChips("Desligados", "Ligados") { Name = "hotkeys-on" };
        on.Selected = Prefs.Hotkeys ? 1 : 0;
        // Turning the preference off saves it and then runs RegisterHotkeys, which unregisters
        // every shortcut and stops there.
        on.SelectedChanged += delegate { Prefs.Hotkeys = on.Selected == 1; SavePreferences(); RegisterHotkeys(); };
        page.Controls.Add(Row("hotkeys-on-row", on));
        if (!App.IsWindows) page.Controls.Add(Note("hotkeys-windows", "Os atalhos globais funcionam só no Windows."));
        foreach (Hotkeys.Shortcut a in Hotkeys.All)
        {
            uint[] b = Hotkeys.Binding(Prefs.HotkeyBindings, a.Id);
            HotkeyCapture box = new HotkeyCapture { Name = "hotkey-" + a.Id };
            box.Set(b[0], b[1]);
            // Each capture box reports the captured modifiers and key to ChangeHotkey along with
            // its own shortcut.
            box.Captured += (mods, key) => ChangeHotkey(a, box, mods, key);
            page.Controls.Add(Row("hotkey-row-" + a.Id, HardwareCaption(a.Label, 380), box));
        }

        page.Controls.Add(Heading("Modo stream"));
        ChoiceChips stream = new ChoiceChips("Desligado", "Ligado") { Name = "stream-mode" };
        stream.Selected = Prefs.StreamMode ? 1 : 0;
        // Only the preference is set here. BackgroundTick raises or restores stream mode on its
        // next tick.
        stream.SelectedChanged += delegate { Prefs.StreamMode = stream.Selected == 1; SavePreferences(); };
        page.Controls.Add(Row("stream-mode-row", stream));
        page.Controls.Add(Note("stream-mode-tip", StreamMode.Tip(HardwareEn)));
    }

    void ChangeHotkey(Hotkeys.Shortcut a, HotkeyCapture box, uint mods, uint key)
    {
        uint[] old = Hotkeys.Binding(Prefs.HotkeyBindings, a.Id);
        // A key of 0 clears the binding and skips both the validity and the conflict check.
        if (key != 0 && !Hotkeys.Valid(mods, key))
        {
            // A refused combination puts the old binding back in the box, so the box never shows a
            // shortcut that was not saved.
            box.Set(old[0], old[1]);
            Toast("Atalho recusado: use Ctrl, Alt ou Win com outra tecla, ou uma tecla F.", false);
            return;
        }
        // Conflict returns the id of another shortcut that already uses this combination, and the
        // message uses that shortcut's label.
        string other = key == 0 ? null : Hotkeys.Conflict(Prefs.HotkeyBindings, a.Id, mods, key);
        if (other != null)
        {
            box.Set(old[0], old[1]);
            Toast(AppLanguage.T("Este atalho já é usado em: ") + AppLanguage.T(Hotkeys.All.First(h => h.Id == other).Label), false);
            return;
        }
        Dictionary<string, uint[]> map = Hotkeys.Parse(Prefs.HotkeyBindings);
        // Only this shortcut's entry in the parsed map changes. The whole map is then serialized
        // back into the preference.
        map[a.Id] = new[] { mods, key };
        Prefs.HotkeyBindings = Hotkeys.Serialize(map);
        SavePreferences();
        box.Set(mods, key);
        // Registering again makes the new binding take effect at once, replacing the old one.
        RegisterHotkeys();
    }

    // ---- segundo plano -------------------------------------------------------------------

    readonly AlertState alertState = new AlertState();
    System.Windows.Forms.Timer hardwareTimer;
    /// <summary>
    /// backgroundBusy skips ticks while a read is pending. streamRaised records whether the last
    /// completed tick left stream mode raised.
    /// </summary>
    bool backgroundBusy, streamRaised;

    partial void StartHardware()
    {
        // On closing, the temperature history is flushed and stream mode is restored if the app
        // raised it.
        FormClosing += delegate { TempHistory.Flush(); if (streamRaised) StreamMode.Restore(); };
        // A new video driver leaves old shaders behind: the first reading is only the baseline.
        Run(() => ShaderCache.DriverKey(GpuDriver.Read()), key =>
        {
            if (ShaderCache.DriverChanged(Prefs.ShaderDriverKey, key))
                HardwareNotify(AppLanguage.T("Driver de vídeo novo"), AppLanguage.T("Limpe o cache de shaders no Painel para os jogos refazerem os shaders com o driver novo."), "Painel");
            // Only a non-empty key that differs from the saved one is stored, so the next start
            // compares against the current driver.
            if (!string.IsNullOrEmpty(key) && key != Prefs.ShaderDriverKey) { Prefs.ShaderDriverKey = key; SavePreferences(); }
        }, ex => { });
        // UI tests get the driver check, but no hotkeys and no timer.
        if (App.IsUiTest()) return;
        RegisterHotkeys();
        // One check a minute: the heat alerts need two checks in a row, "over a minute".
        hardwareTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        hardwareTimer.Tick += delegate
        {
            // An exception from the tick is logged, so the timer keeps running.
            try { BackgroundTick(); } catch (Exception ex) { Log(ex); }
        };
        hardwareTimer.Start();
        FormClosed += delegate { hardwareTimer.Stop(); };
    }

    void BackgroundTick()
    {
        if (backgroundBusy) return;
        bool health = Prefs.HealthAlerts, stream = Prefs.StreamMode;
        // The daily disk-health read happens only when alerts are on and HealthWatch says a check
        // is due.
        bool daily = health && HealthWatch.Due(Prefs.HealthLastCheck, DateTime.UtcNow);
        // Even with both preferences off, a tick still runs while stream mode remains raised, so
        // that it can be restored.
        if (!health && !stream && !streamRaised) return;
        backgroundBusy = true;
        Run(() =>
        {
            // Raise runs on every tick while the preference is on. Restore runs once after it is
            // turned off, because the callback then sets streamRaised to false.
            if (stream) StreamMode.Raise();
            else if (streamRaised) StreamMode.Restore();
            // A null result tells the callback to stop after updating streamRaised.
            if (!health) return null;
            // Disks stays null: disk health warnings come from HealthWatch below, once a day.
            var r = new AlertReading();
            HardwareTelemetrySnapshot h = SystemTelemetry.ReadHardware(CancellationToken.None);
            if (h != null)
            {
                r.Cpu = h.CpuTemperatureCelsius;
                // A GPU without a name is filed as "GPU". GPUs without a temperature are left out.
                foreach (GpuTelemetry g in h.Gpus.Where(g => g.TemperatureCelsius != null)) r.Gpus.Add(Tuple.Create(g.Name ?? "GPU", g.TemperatureCelsius.Value));
            }
            foreach (DriveInfo d in DriveInfo.GetDrives())
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) r.Drives.Add(Tuple.Create(d.Name, d.AvailableFreeSpace, d.TotalSize)); } catch { }
            // The history records the CPU temperature and the hottest GPU, or null when no GPU
            // reported one.
            TempHistory.Record(r.Cpu, r.Gpus.Count == 0 ? (double?)null : r.Gpus.Max(g => g.Item2));
            return Tuple.Create(r, daily ? DiskHealth.Read() : null);
        }, result =>
        {
            backgroundBusy = false;
            streamRaised = stream;
            if (result == null) return;
            // Each alert returned by the check becomes a notification that opens the page the
            // alert names.
            foreach (HealthAlert a in HealthAlerts.Check(result.Item1, Prefs.AlertCpu, Prefs.AlertGpu, alertState, DateTime.UtcNow)) HardwareNotify(a.Title, a.Text, a.Page);
            if (result.Item2 == null) return;
            // Fresh keeps only the alerts whose ids are not yet in Prefs.HealthWarned, and
            // Remember adds their ids, so each disk warning is sent once.
            List<Tuple<string, string>> fresh = HealthWatch.Fresh(HealthWatch.Alerts(result.Item2, HardwareEn), Prefs.HealthWarned);
            foreach (Tuple<string, string> f in fresh) HardwareNotify(AppLanguage.T("Saúde do disco"), f.Item2, "Saúde do disco");
            Prefs.HealthWarned = HealthWatch.Remember(Prefs.HealthWarned, fresh.Select(f => f.Item1));
            // The time of the check is written in the round-trip "o" format. HealthWatch.Due reads
            // that value on the next tick.
            Prefs.HealthLastCheck = DateTime.UtcNow.ToString("o");
            SavePreferences();
        }, ex => { backgroundBusy = false; });
    }

    /// <summary>A Windows notification when the preference allows it, else a notice in the window.</summary>
    void HardwareNotify(string title, string text, string page)
    {
        // The in-window toast below is used when native notifications are off or Notify returns
        // false.
        if (Prefs.NativeToasts && NativeToast.Notify(title, text, page, null, delegate
            {
                // The click is passed to OnUi, which shows the window and opens the page named in
                // the notification.
                OnUi(delegate { ShowMainWindow(); OpenPage(page); });
            })) return;
        Toast(title + " · " + text, false);
    }
}
