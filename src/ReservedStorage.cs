using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

/* Get-/Set-WindowsReservedStorageState (modulo DISM, exige administrador). 7 GB reservados do disco
   do Windows servem para garantir atualizacao; desligar devolve o espaco. O Windows nao deixa mudar
   enquanto houver atualizacao pendente e algumas edicoes recusam a troca: tudo isso e mostrado como
   recusa real. Leitura so de administrador, para nao abrir dialogo nem disparar antivirus por instalar
   modulo do sistema que ainda nem existe. */
internal static class ReservedStorage {
    internal const string Code = "reserved-storage";
    /// <summary>
    /// Gate guards cached and cachedAt together, because reads and Forget can come from different
    /// threads.
    /// </summary>
    static readonly object Gate = new object();
    static string cached; static DateTime cachedAt;
    internal static string LastMethod = "";

    internal static bool IsCode(string code) { return code == Code; }
    internal static void Forget() { lock (Gate) cached = null; }

    internal static string Parse(string output) {
        var s = (output ?? "").Trim();
        // Only the exact words Enabled or Disabled are mapped; any other output, including an
        // empty one, throws instead of guessing a state.
        if (string.Equals(s, "Enabled", StringComparison.OrdinalIgnoreCase)) return "1";
        if (string.Equals(s, "Disabled", StringComparison.OrdinalIgnoreCase)) return "0";
        throw new InvalidOperationException("Estado do armazenamento reservado não reconhecido: " + s);
    }

    static bool Elevated() {
        try {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        } catch { return false; }
    }

    internal static string Read() {
        // The elevation check runs before the cache, so a non-administrator never gets a stale
        // cached state either.
        if (!Elevated())
            throw new UnauthorizedAccessException("O Windows só mostra o armazenamento reservado para administrador. Abra o app como administrador para ler; aplicar pede permissão normalmente.");
        lock (Gate) {
            // A result younger than 15 seconds is reused, so repeated reads do not start
            // PowerShell each time.
            if (cached != null && DateTime.UtcNow - cachedAt < TimeSpan.FromSeconds(15)) return cached;
        }
        // PowerShell runs outside the lock, so a slow 90-second call does not block Forget or
        // other readers.
        var state = Parse(Run("(Get-WindowsReservedStorageState).ReservedStorageState", 90));
        lock (Gate) { cached = state; cachedAt = DateTime.UtcNow; }
        return state;
    }

    /* Se o executor gerenciado de scripts receber Acesso negado, o PowerShell direto e usado, sem
       passar pelo executor. Fora os erros de permissao o erro segue para o aviso; a leitura da saida
       tem prazo e libera o chamador mesmo que um filho (DISM) fique preso segurando a saida. */
    static string Run(string script, int seconds) {
        try {
            var output = SecuritySettings.PowerShell(script, seconds);
            LastMethod = "executor gerenciado";
            return output;
        } catch (Exception ex) {
            var text = ex.ToString();
            // Only errors whose text mentions "negado", "denied" or 0x80070005 fall back to direct
            // PowerShell; every other error is rethrown unchanged.
            if (text.IndexOf("negado", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("denied", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("0x80070005", StringComparison.OrdinalIgnoreCase) < 0) throw;
            var output = RunDirect(script, seconds * 1000);
            LastMethod = "PowerShell direto (o executor gerenciado recebeu Acesso negado)";
            return output;
        }
    }

    static string RunDirect(string script, int milliseconds) {
        // Stop turns command errors into a nonzero exit code, and the UTF-8 output matches the
        // encoding the streams are read with.
        var prefixed = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.UTF8Encoding]::new($false); " + script;
        var start = new ProcessStartInfo(App.SystemExe(@"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(prefixed))) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        using (var process = Process.Start(start)) {
            // Both streams are drained asynchronously before waiting, so a full stdout or stderr
            // buffer cannot stall the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(milliseconds)) {
                try { process.Kill(); } catch { }
                throw new TimeoutException("O comando do armazenamento reservado excedeu o tempo.");
            }
            // The streams are read with ReadToEndAsync, which the untimed wait does not wait for, so
            // they get a limit of their own: a child (DISM) can keep the pipe open after PowerShell
            // exits.
            process.WaitForExit();
            if (!Task.WaitAll(new Task[] { output, error }, milliseconds))
                throw new TimeoutException("O comando do armazenamento reservado excedeu o tempo.");
            if (process.ExitCode != 0) {
                var text = error.Result.Trim();
                if (text.IndexOf("negado", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new UnauthorizedAccessException("O Windows deste PC recusou o armazenamento reservado até para administrador (Get-WindowsReservedStorageState: Acesso negado). Nada foi alterado.");
                throw new InvalidOperationException("Armazenamento reservado: " + (text.Length > 0 ? text : "código " + process.ExitCode));
            }
            return output.Result.Trim();
        }
    }

    internal static void Write(string value) {
        if (value != "0" && value != "1") throw new ArgumentException("Estado inválido para o armazenamento reservado: " + value);
        // The cache is cleared before and after Set, so the check below queries Windows again
        // instead of reusing the old state.
        Forget();
        // The change gets 180 seconds, twice the 90 allowed for a read.
        Run("Set-WindowsReservedStorageState -State " + (value == "1" ? "Enabled" : "Disabled"), 180);
        Forget();
        if (Read() != value)
            throw new InvalidOperationException("O Windows não manteve o armazenamento reservado " + (value == "1" ? "ligado" : "desligado") +
                                                ". Se houver atualização pendente, conclua e reinicie antes.");
    }
}
