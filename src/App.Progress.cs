using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Progresso de um trabalho que roda em outro processo do app (por exemplo, elevado): o trabalho
/// grava em App.DataRoot\progresso.json e a janela lê enquanto espera o processo terminar.
/// </summary>
static partial class App
{
    internal static string ProgressPath() { return Path.Combine(DataRoot, "progresso.json"); }

    /// <summary>
    /// Percent is kept within 0..100. A failed write is swallowed: progress never fails the job
    /// that reports it.
    /// </summary>
    internal static void WriteProgress(int percent, string title, string message)
    {
        try
        {
            var note = new Dictionary<string, object> {
                { "Percent", Math.Max(0, Math.Min(100, percent)) },
                { "Title", title ?? "" },
                { "Message", message ?? "" },
                { "Time", DateTime.UtcNow.ToString("o") }
            };
            AtomicStore.Write(ProgressPath(), Json.Serialize(note));
        }
        catch { }
    }

    /// <summary>
    /// The last progress written, or null when there is none or it cannot be read.
    /// </summary>
    internal static ProgressNote ReadProgress()
    {
        try
        {
            string path = ProgressPath();
            return File.Exists(path) ? Json.Deserialize<ProgressNote>(AtomicStore.Read(path)) : null;
        }
        catch { return null; }
    }
}

internal sealed class ProgressNote
{
    public int Percent { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public string Time { get; set; }
}
