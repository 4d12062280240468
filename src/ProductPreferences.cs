/// <summary>
/// Holds the user's settings and persists them as JSON through AtomicStore in a file under
/// App.DataRoot. Load reads that file through ReadPreferences, which checks the JSON is an object,
/// deserializes it, validates it and marks a file without ThemeIdentityVersion for the accent
/// upgrade. An upgraded object is saved back at once. Load then mirrors DeveloperMode into
/// App.DeveloperMode, and any read failure falls back to a fresh default object. Save runs the same
/// upgrade and validation before writing, so values that fail the checks are never written.
/// OfficialCommand and ManagedCommandResult are plain field carriers for a command definition and
/// its run outcome.
/// </summary>
public class ProductPreferences {
    public bool Compact { get; set; }
    public int MemoryIntervalMinutes { get; set; }
    public int CleanupAgeDays { get; set; }
    /// <summary>
    /// Validate caps this at 50 entries, each with a non-blank key of at most 60 characters and a
    /// non-null array of at most 200 items; the constructor starts it empty rather than null.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string[]> Profiles { get; set; }
    public bool DeveloperMode { get; set; }
    public bool SidebarCollapsed { get; set; }
    public bool AutoGameMode { get; set; }
    public bool GameBoostPower { get; set; }
    public bool GameBoostServices { get; set; }
    public bool GameBoostTimer { get; set; }
    public bool HealthAlerts { get; set; }
    public int AlertCpu { get; set; }
    public int AlertGpu { get; set; }
    public bool TrayOnClose { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool TrayHintShown { get; set; }
    public bool MatchReport { get; set; }
    public bool WeeklyMaintenance { get; set; }
    public int MaintenanceDay { get; set; }
    public int MaintenanceHour { get; set; }
    public bool WeeklyRestorePoint { get; set; }
    public bool QuietMode { get; set; }
    public bool LightTheme { get; set; }
    public bool TutorialDone { get; set; }
    public bool StreamMode { get; set; }
    public bool Hotkeys { get; set; }
    public string ShaderDriverKey { get; set; }
    public int MatchesTotal { get; set; }
    public string Achievements { get; set; }
    public string LastVersionSeen { get; set; }
    public int SuccessCount { get; set; }
    public bool TrayTemps { get; set; }
    public bool NetQos { get; set; }
    public bool AutoRam { get; set; }
    public string FirstUseMonth { get; set; }
    public string MonthlyReportShown { get; set; }
    public bool Widget { get; set; }
    public int WidgetX { get; set; }
    public int WidgetY { get; set; }
    public bool SuspiciousAlerts { get; set; }
    public bool WifiGamer { get; set; }
    public int FontScale { get; set; }
    public string MaintenanceLast { get; set; }
    public bool BackgroundUpdate { get; set; }
    public bool AutoUpdateCheck { get; set; }
    public bool DriverCheck { get; set; }
    public string DriverNoticeVersion { get; set; }
    public bool AutomationNoticeShown { get; set; }
    public bool InstallDeclined { get; set; }
    public string UpdateDeclinedVersion { get; set; }
    public string UpdateSkippedVersion { get; set; }
    public bool GameCores { get; set; }
    public string DriverWatchLast { get; set; }
    public bool PhoneMonitor { get; set; }
    public string PhoneKey { get; set; }
    public bool HzWatch { get; set; }
    public string HzWarned { get; set; }
    public bool NightMode { get; set; }
    /// <summary>
    /// NightStart and NightEnd must both lie in 0–23 or Validate rejects the whole object; the
    /// defaults are 23 and 7.
    /// </summary>
    public int NightStart { get; set; }
    public int NightEnd { get; set; }
    public string AutoTuneAsked { get; set; }
    public string ChampionshipApps { get; set; }
    public bool WeeklySummary { get; set; }
    public string WeeklyLast { get; set; }
    public string HealthWarned { get; set; }
    public string HealthLastCheck { get; set; }
    public string FirstUseWeek { get; set; }
    public string SidebarOpenGroups { get; set; }
    public string PanelBackground { get; set; }
    public string PanelImage { get; set; }
    public string UserName { get; set; }
    public bool Sounds { get; set; }
    public bool Animations { get; set; }
    public bool Mica { get; set; }
    public string TrayIconMode { get; set; }
    public string PinnedPages { get; set; }
    public string HiddenPages { get; set; }
    public string TipHiddenDay { get; set; }
    public string PanelHiddenCards { get; set; }
    public string QuickHidden { get; set; }
    public string QuickOrder { get; set; }
    /// <summary>
    /// Wraps both the stored list and the id in '|' so only whole entries match: with "a|b", id "b"
    /// tests "|a|b|" for "|b|" and is true, while id "ab" is false.
    /// </summary>
    internal bool PanelHidden(string id) {
        return ("|" + (this.PanelHiddenCards ?? "") + "|").Contains("|" + id + "|");
    }
    internal void SetPanelHidden(string id, bool hidden) {
        string text = this.PanelHiddenCards ?? ""; System.Collections.Generic.List<string> list;
        // Rebuilds the list without any copy of id, so hiding an id twice still leaves it once and
        // unhiding removes every copy.
        list = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Where<string>(text.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries), delegate(string x) { return x != id; }));
        if (hidden) list.Add(id);
        // An empty list is stored as null, not "", e.g. unhiding "a" from "a" gives null, while
        // hiding "c" in "a|b" gives "a|b|c".
        this.PanelHiddenCards = (list.Count == 0 ? null : string.Join("|", list.ToArray()));
    }
    public string RecentSearch { get; set; }
    public string CurrentMode { get; set; }
    public string ModeBaselinePlan { get; set; }
    public string AutomationRules { get; set; }
    public bool HungryAlert { get; set; }
    public int HungryGb { get; set; }
    public string HotkeyBindings { get; set; }
    public int MiniX { get; set; }
    public int MiniY { get; set; }
    public bool OnboardingDone { get; set; }
    public string Goal { get; set; }
    public string ThemeMode { get; set; }
    public string AccentName { get; set; }
    public string FontName { get; set; }
    public int Corners { get; set; }
    public int ThemeIdentityVersion { get; set; }
    public string CrosshairShape { get; set; }
    public string CrosshairColor { get; set; }
    public int CrosshairSize { get; set; }
    public int CrosshairThickness { get; set; }
    public int CrosshairGap { get; set; }
    public bool CrosshairOutline { get; set; }
    public bool StreamerMode { get; set; }
    public bool DiscordPresence { get; set; }
    public bool DiscordNoticeShown { get; set; }
    public int Xp { get; set; }
    public string XpDay { get; set; }
    public bool NativeToasts { get; set; }
    /// <summary>
    /// An explicit ThemeMode wins; only when it is null or empty does the older LightTheme flag
    /// choose between "light" and "dark".
    /// </summary>
    internal string EffectiveThemeMode {
        get {
            if (!string.IsNullOrEmpty(this.ThemeMode)) return this.ThemeMode;
            return this.LightTheme ? "light" : "dark";
        }
    }
    public int WindowLeft { get; set; }
    public int WindowTop { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// Defaults here are what Load returns when the file is missing or unreadable.
    /// ThemeIdentityVersion starts at 1 so a fresh object never triggers the accent upgrade.
    /// </summary>
    public ProductPreferences() {
        this.AccentName = "roxo";
        this.ThemeIdentityVersion = 1;
        this.Compact = true;
        this.Animations = true;
        this.Mica = true;
        this.HungryGb = 3;
        this.CrosshairOutline = true;
        this.NativeToasts = true;
        this.MemoryIntervalMinutes = 10;
        this.CleanupAgeDays = 7;
        this.DeveloperMode = false;
        this.HealthAlerts = true;
        this.AlertCpu = 95;
        this.AlertGpu = 85;
        this.MatchReport = true;
        this.MaintenanceDay = 0;
        this.MaintenanceHour = 12;
        this.WeeklyRestorePoint = true;
        this.FontScale = 100;
        this.AutoUpdateCheck = true;
        this.HzWatch = true;
        this.NightStart = 23;
        this.NightEnd = 7;
        this.Profiles = new System.Collections.Generic.Dictionary<string, string[]>();
    }
    /// <summary>
    /// Evaluated on each access, so it follows App.DataRoot at the moment of the read or write.
    /// </summary>
    internal static string FilePath { get { return System.IO.Path.Combine(App.DataRoot, "preferencias-6.json"); } }
    /// <summary>
    /// Any failure, including a parse error or a Validate rejection, is logged and replaced by
    /// defaults, and App.DeveloperMode is reset to false. Logging errors are swallowed so Load
    /// itself does not throw.
    /// </summary>
    internal static ProductPreferences Load() {
        try { if (System.IO.File.Exists(FilePath)) {
            ProductPreferences p = ProductPreferences.ReadPreferences(AtomicStore.Read(FilePath));
            // A failed save after the upgrade is only logged; the upgraded object is still
            // returned and used in memory.
            if (p.UpgradeThemeIdentity()) { try { p.Save(); } catch (System.Exception saveError) { try { ExecutionHub.Log("preferences", saveError.ToString()); } catch { } } }
            App.DeveloperMode = p.DeveloperMode; return p;
        } } catch (System.Exception ex) { try { ExecutionHub.Log("preferences", ex.ToString()); } catch { } }
        App.DeveloperMode = false; return new ProductPreferences();
    }
    internal static ProductPreferences ReadPreferences(string text) {
        // The JSON is first read as a raw dictionary so the code can see which keys are actually
        // present. Text that is not a JSON object fails here.
        System.Collections.Generic.Dictionary<string, object> raw = App.Json.DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>; if (raw == null) throw new System.ArgumentException("Preferências inválidas.");
        ProductPreferences p = App.Json.Deserialize<ProductPreferences>(text); if (p == null) throw new System.ArgumentException("Preferências inválidas.");
        // A missing key is forced to 0 so that UpgradeThemeIdentity runs for that file instead of
        // keeping a default of 1.
        if (!raw.ContainsKey("ThemeIdentityVersion")) p.ThemeIdentityVersion = 0;
        p.Validate(); return p;
    }
    /// <summary>
    /// Returns true only when it changed something, which tells Load whether a save is needed.
    /// </summary>
    internal bool UpgradeThemeIdentity() {
        if (this.ThemeIdentityVersion >= 1) return false;
        // Only an empty accent or "azul" is replaced with "roxo"; any other chosen accent is kept,
        // and the version is raised either way.
        if (string.IsNullOrEmpty(this.AccentName) || this.AccentName == "azul") this.AccentName = "roxo";
        this.ThemeIdentityVersion = 1;
        return true;
    }
    /// <summary>
    /// Throws ArgumentException if any check fails. It checks the memory interval (1–1440), cleanup
    /// age (1–3650), the Profiles limits, declined and skipped version strings of at most 32
    /// characters, and the night hours 0–23.
    /// </summary>
    internal void Validate() {
        if (this.MemoryIntervalMinutes < 1 || this.MemoryIntervalMinutes > 1440 || this.CleanupAgeDays < 1 || this.CleanupAgeDays > 3650 || this.Profiles == null || this.Profiles.Count > 50 || System.Linq.Enumerable.Any<System.Collections.Generic.KeyValuePair<string, string[]>>(this.Profiles, delegate(System.Collections.Generic.KeyValuePair<string, string[]> p) { return string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 60 || p.Value == null || p.Value.Length > 200; }) || (this.UpdateDeclinedVersion != null && this.UpdateDeclinedVersion.Length > 32) || (this.UpdateSkippedVersion != null && this.UpdateSkippedVersion.Length > 32) || (this.NightStart < 0 || this.NightStart > 23 || this.NightEnd < 0 || this.NightEnd > 23))
            throw new System.ArgumentException("Preferências inválidas.");
    }
    /// <summary>
    /// The upgrade runs before validation and the directory is created before the write. A
    /// validation failure throws before anything is written, leaving the existing file untouched.
    /// </summary>
    internal void Save() { this.UpgradeThemeIdentity(); this.Validate(); System.IO.Directory.CreateDirectory(App.DataRoot); AtomicStore.Write(FilePath, App.Json.Serialize(this)); }
}
/// <summary>
/// Fields only, with no defaults or validation; TimeoutSeconds is 0 and Administrator false unless
/// set.
/// </summary>
public class OfficialCommand {
    public string Id; public string Name; public string Category; public string Executable; public string Arguments; public string Description; public string Source; public int TimeoutSeconds; public bool Administrator;
}
/// <summary>
/// Outcome of one managed command run. TimedOut and Cancelled are separate flags next to ExitCode,
/// and LogPath points to where the output was written.
/// </summary>
public class ManagedCommandResult {
    public int ExitCode;
    public string Output;
    public string LogPath;
    public bool TimedOut;
    public bool Cancelled;
}
