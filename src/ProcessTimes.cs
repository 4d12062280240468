using System;

/// <summary>
/// Nomes de processo como o Windows os mostra em Process.ProcessName.
/// </summary>
internal static class ProcessTimes
{
    /// <summary>
    /// "cs2.exe" or "C:\Games\cs2.exe" becomes "cs2", the form Process.ProcessName has: folder and
    /// a final ".exe" are dropped, other dots stay ("Foo.Bar.exe" gives "Foo.Bar"). Null gives "".
    /// </summary>
    internal static string Short(string exe)
    {
        string name = (exe ?? "").Trim();
        int slash = name.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) name = name.Substring(slash + 1);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
        return name;
    }
}
