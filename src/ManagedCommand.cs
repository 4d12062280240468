using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Roda uma ferramenta sem janela e devolve o código de saída e o texto (saída e erros juntos, até
/// maxOutputChars). Tempo esgotado ou cancelamento encerram o processo e voltam marcados no
/// resultado; o texto completo fica num log em App.DataRoot\logs.
/// </summary>
internal static class ManagedCommand
{
    internal static ManagedCommandResult Run(string exe, string args, int timeoutSeconds, CancellationToken token, Encoding outputEncoding, int maxOutputChars)
    {
        // A missing tool (always the case off Windows) is reported by name: Process.Start's own
        // message would carry the whole command line, several KB for an encoded script.
        if (!File.Exists(exe)) throw new FileNotFoundException(AppLanguage.T("Ferramenta do Windows não encontrada:") + " " + exe, exe);
        var start = new ProcessStartInfo(exe, args ?? "")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (outputEncoding != null) { start.StandardOutputEncoding = outputEncoding; start.StandardErrorEncoding = outputEncoding; }
        var result = new ManagedCommandResult { LogPath = "" };
        var text = new StringBuilder();
        object gate = new object();
        DataReceivedEventHandler collect = (sender, e) =>
        {
            if (e.Data == null) return;
            lock (gate) if (text.Length < maxOutputChars) text.Append(e.Data).Append("\r\n");
        };
        using (var process = new Process { StartInfo = start })
        {
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using (token.Register(() => { try { process.Kill(); } catch { } }))
            {
                if (!process.WaitForExit(Math.Max(1, timeoutSeconds) * 1000))
                {
                    try { process.Kill(); } catch { }
                    result.TimedOut = true;
                }
                // After a kill the wait is bounded (a child that inherited the output can keep it
                // open); otherwise the untimed wait lets the output handlers finish.
                if (result.TimedOut || token.IsCancellationRequested) process.WaitForExit(5000); else process.WaitForExit();
            }
            result.Cancelled = token.IsCancellationRequested;
            result.ExitCode = result.TimedOut || result.Cancelled ? -1 : process.ExitCode;
        }
        lock (gate) result.Output = text.Length > maxOutputChars ? text.ToString(0, maxOutputChars) : text.ToString();
        try
        {
            string folder = Path.Combine(App.DataRoot, "logs");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(exe) + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log");
            File.WriteAllText(path, exe + " " + args + "\r\nsaída " + result.ExitCode + (result.TimedOut ? " (tempo esgotado)" : "") + (result.Cancelled ? " (cancelado)" : "") + "\r\n" + result.Output, Encoding.UTF8);
            result.LogPath = path;
            // One log per command: only the newest 50 are kept.
            foreach (FileInfo old in new DirectoryInfo(folder).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(50)) old.Delete();
        }
        catch { }
        return result;
    }
}
