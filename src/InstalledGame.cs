using Microsoft.Win32;

/// <summary>
/// One game found on this machine, as recorded by the library scan.
/// </summary>
public class InstalledGame
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Launcher { get; set; }
    /// <summary>Install folder (Windows paths).</summary>
    public string Folder { get; set; }
    /// <summary>Game executable file names ("GenshinImpact.exe"), when known.</summary>
    public string[] Exes { get; set; }
    /// <summary>
    /// Exes holds bare file names. A full path, when there is one, goes in MainPath.
    /// </summary>
    public string MainPath { get; set; }
}
