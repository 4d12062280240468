// CommandResult é o mesmo resultado de ManagedCommand (código de saída e texto capturado): um tipo só.
global using CommandResult = ManagedCommandResult;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// Roda ferramentas do Windows (schtasks, winget, PowerShell) sem janela e devolve o código de saída e o
/// texto que elas escreveram. Um código diferente de zero volta no resultado (quem chama decide); uma
/// ferramenta que não existe lança FileNotFoundException.
/// </summary>
internal static class AppRemoval
{
    /// <summary>
    /// Output is stdout; stderr is appended only when the exit code is not zero, so a successful
    /// run returns the tool's plain answer and a failed one carries the error text. On timeout the
    /// process is killed and TimeoutException is thrown.
    /// </summary>
    internal static CommandResult Run(string exe, string args, int timeoutMs)
    {
        return Run(new ProcessStartInfo(exe, args ?? ""), timeoutMs);
    }

    /// <summary>
    /// The script runs with errors stopping it, progress hidden and UTF-8 output, through
    /// -EncodedCommand so quotes inside it need no escaping.
    /// </summary>
    internal static CommandResult PowerShell(string script, int timeoutMs = 60000)
    {
        string prefixed = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.UTF8Encoding]::new($false); " + script;
        ProcessStartInfo start = new ProcessStartInfo(App.SystemExe(@"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(prefixed)));
        start.StandardOutputEncoding = Encoding.UTF8;
        start.StandardErrorEncoding = Encoding.UTF8;
        return Run(start, timeoutMs);
    }

    static CommandResult Run(ProcessStartInfo start, int timeoutMs)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // A missing tool (always the case off Windows) is reported by name instead of Process.Start's
        // longer message.
        if (!File.Exists(start.FileName)) throw new FileNotFoundException(AppLanguage.T("Ferramenta do Windows não encontrada:") + " " + start.FileName, start.FileName);
        start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
        using (Process process = Process.Start(start))
        {
            // Both streams are drained asynchronously before waiting, so a full buffer cannot stall the child.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException(Path.GetFileName(start.FileName) + " passou de " + (timeoutMs / 1000) + " segundos e foi encerrado.");
            }
            process.WaitForExit();
            CommandResult r = new CommandResult { ExitCode = process.ExitCode, Output = output.Result };
            if (r.ExitCode != 0 && error.Result.Trim().Length > 0) r.Output = (r.Output.TrimEnd() + "\r\n" + error.Result.Trim()).Trim();
            return r;
        }
    }
}
