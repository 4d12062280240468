using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;

/// <summary>
/// Abertura de apps e links com o shell do Windows, num único ponto. O
/// processo desta ferramenta pode rodar ELEVADO; aí endereços (http, https,
/// ms-settings: ...) são entregues ao Explorer, que os abre sem privilégios.
/// Não elevado, o caminho direto de sempre, com o Explorer como alternativa
/// quando o ShellExecute falha para um endereço.
/// </summary>
internal static class ShellOpen
{
    /// <summary>
    /// Computed once per process and reused afterwards. A failed check counts as not elevated.
    /// </summary>
    private static bool? elevated;

    /// <summary>True se o processo atual está rodando elevado.</summary>
    internal static bool Elevated()
    {
        // The hand-off to explorer.exe exists only on Windows; elsewhere the direct path is used.
        if (!App.IsWindows) return false;
        if (!elevated.HasValue)
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    elevated = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { elevated = false; }
        }
        return elevated.Value;
    }

    /// <summary>True para endereços da internet/do shell (http, https, mailto...)
    /// que o Explorer abre sem nenhum privilégio — nunca um arquivo local.</summary>
    internal static bool IsAddress(string target)
    {
        Uri uri;
        // Single-letter schemes are rejected, so a drive-letter prefix is never taken as an
        // address. File and UNC URIs go the direct path.
        return !string.IsNullOrWhiteSpace(target) && Uri.TryCreate(target, UriKind.Absolute, out uri)
            && !uri.IsFile && !uri.IsUnc && uri.Scheme.Length > 1;
    }

    /// <summary>A regra num ponto só: elevado + endereço → Explorer primeiro.</summary>
    internal static bool ViaExplorerFirst(string target, bool isElevated) { return isElevated && IsAddress(target); }

    /// <summary>Abre um endereço/caminho — ver ViaExplorerFirst acima. Alvos
    /// locais (.lnk/.exe/pasta) seguem sempre pelo caminho direto.</summary>
    internal static void Open(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("Nada para abrir.");
        // Elevated plus address goes straight to Explorer, without first trying ShellExecute.
        if (ViaExplorerFirst(target, Elevated()))
        {
            Explorer(target);
            return;
        }
        try
        {
            Direct(target);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // O ShellExecute falhou: para um endereço, tenta pelo Explorer;
            // para um alvo local, repassa o erro.
            if (!IsAddress(target)) throw;
            // Only the Win32 errors of an address reach Explorer. Other exception types propagate
            // unchanged.
            Explorer(target);
        }
    }

    private static void Direct(string target)
    {
        var psi = new ProcessStartInfo(target) { UseShellExecute = true };
        using (Process.Start(psi)) { }
    }

    /// <summary>Inicia explorer.exe com o alvo entre aspas na linha de
    /// comando.</summary>
    private static void Explorer(string target)
    {
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // explorer.exe is launched directly with the target as its quoted argument. The target is
        // handed over as a parameter, not run through the shell.
        var psi = new ProcessStartInfo(exe, App.Quote(target)) { UseShellExecute = false };
        using (Process.Start(psi)) { }
    }

    /// <summary>Inicia um executável SEM herdar o privilégio deste processo —
    /// para programas que não precisam (nem devem) rodar elevados. Elevado, o
    /// caminho é o Explorer; não elevado, o caminho direto de sempre.</summary>
    internal static void RunAsUser(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) throw new ArgumentException("Nada para iniciar.");
        // When elevated, an executable is also handed to Explorer, not started directly.
        // Non-elevated runs use ShellExecute.
        if (Elevated()) { Explorer(exe); return; }
        Direct(exe);
    }

    /// <summary>Texto de erro para o usuário quando um alvo não abre, com o
    /// código Win32 quando houver e uma mensagem própria para as
    /// Configurações do Windows (ms-settings:).</summary>
    internal static string FailureText(string target, Exception e)
    {
        var code = "";
        var w32 = e as System.ComponentModel.Win32Exception;
        // NativeErrorCode is padded to eight hex digits, for example 2 becomes "0x00000002".
        if (w32 != null) { code = " (código 0x" + w32.NativeErrorCode.ToString("X8", CultureInfo.InvariantCulture) + ")"; }
        // A null target is treated as empty here, so it falls through to the generic message.
        if ((target ?? "").StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase))
            return "O app Configurações do Windows não abriu" + code + ". Quem falhou foi o "
                 + "próprio Windows ao iniciar as Configurações; o BelmeLix não alterou "
                 + "nada. Tente de novo em alguns segundos ou abra pelo menu Iniciar → "
                 + "Configurações" + (target.IndexOf("windowsupdate", StringComparison.OrdinalIgnoreCase) >= 0
                                      ? " → Windows Update." : ".");
        return "O Windows não conseguiu abrir \"" + target + "\"" + code + ". " + e.Message;
    }
}
