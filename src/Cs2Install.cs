/// <summary>
/// Where CS2 was found (Cs2.Locate). Each path stays null until found; with no Steam at all
/// every one is null.
/// </summary>
public class Cs2Install
{
    /// <summary>Steam folder.</summary>
    public string Steam { get; set; }
    /// <summary>The Steam library that holds appmanifest_730.acf.</summary>
    public string Library { get; set; }
    /// <summary>Game folder (steamapps\common\...).</summary>
    public string Folder { get; set; }
    /// <summary>game\bin\win64\cs2.exe inside Folder.</summary>
    public string Exe { get; set; }
    /// <summary>game\csgo\cfg inside Folder, where autoexec.cfg lives.</summary>
    public string Cfg { get; set; }
}
