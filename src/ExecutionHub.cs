using System;
using System.IO;

/// <summary>The app's own log: one line per event under App.DataRoot, for support and diagnosis.</summary>
internal static class ExecutionHub
{
    static readonly object gate = new object();
    internal static string LogPath { get { return Path.Combine(App.DataRoot, "registro.log"); } }

    internal static void Log(string area, string text)
    {
        lock (gate)
        {
            Directory.CreateDirectory(App.DataRoot);
            File.AppendAllText(LogPath, DateTime.Now.ToString("o") + " [" + area + "] " + text + Environment.NewLine);
        }
    }
}
