using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

static class Elevation
{
    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool WTSQuerySessionInformation(IntPtr server, int session, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);

    internal static bool Elevated()
    {
        return ShellOpen.Elevated();
    }

    /// <summary>The account of the person at the keyboard, asked of Windows directly.
    /// Null when it can not be read.</summary>
    internal static string SessionUser()
    {
        if (!App.IsWindows)
        {
            return null;
        }
        try
        {
            // The session of this process is the one whose user is asked for, so an app started in
            // another session reports that session's user.
            int session = Process.GetCurrentProcess().SessionId;
            IntPtr buffer;
            int bytes;
            // WTSUserName.
            if (!WTSQuerySessionInformation(IntPtr.Zero, session, 5, out buffer, out bytes))
            {
                return null;
            }
            try
            {
                // Only the bare account name comes back here, which is why ProcessUser drops the
                // domain part before the two are compared.
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
        catch
        {
            return null;
        }
    }

    internal static string ProcessUser()
    {
        try
        {
            using (WindowsIdentity who = WindowsIdentity.GetCurrent())
            {
                string name = who.Name ?? "";
                int slash = name.LastIndexOf('\\');
                // Keeps what follows the last backslash: "PC01\ana" gives "ana", so it can be
                // matched against the session user name.
                return slash >= 0 ? name.Substring(slash + 1) : name;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The warning when the app's own account is not the one of the person at the keyboard:
    /// per-user settings would then go to the app's account. Null when both match or either
    /// is unknown.
    /// </summary>
    internal static string AccountWarning(string processUser, string sessionUser)
    {
        if (string.IsNullOrWhiteSpace(processUser) || string.IsNullOrWhiteSpace(sessionUser))
        {
            return null;
        }
        // Account names are compared ignoring case and surrounding spaces, so "Ana" and " ana"
        // count as the same person.
        if (string.Equals(processUser.Trim(), sessionUser.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return AppLanguage.Format(AppLanguage.Foreign, "O BelmeLix está rodando com a conta de administrador \"{0}\", mas quem está usando o PC é \"{1}\". Ajustes por usuário (aparência, privacidade, mouse) ficam de fora, porque iriam para a conta \"{0}\". Ajustes do PC inteiro continuam disponíveis. Para ajustar a sua conta, entre com uma conta de administrador ou peça ao administrador para abrir o app na sessão dele.", "BelmeLix is running with the administrator account \"{0}\", but the PC is being used by \"{1}\". Per-user settings (appearance, privacy, mouse) are left out, because they would go to the \"{0}\" account. Settings for the whole PC are still available. To adjust your account, sign in with an administrator account or ask the administrator to open the app in their own session.", processUser.Trim(), sessionUser.Trim());
    }

    // The account the process runs under and the account at the keyboard, worked out once.
    static string[] accounts;

    /// <summary>(process account, session account) when those differ, empty when they
    /// match or can not be told apart.</summary>
    internal static string[] OtherAccount()
    {
        // Computed once and cached; a later change of session user is not seen here, unlike
        // CurrentAccountWarning, which reads both accounts again on each call.
        return accounts ?? (accounts = Mismatch(ProcessUser(), SessionUser()));
    }

    /// <summary>(process account, session account) when those differ, empty when they
    /// match or either is unknown.</summary>
    internal static string[] Mismatch(string processUser, string sessionUser)
    {
        // Reuses the warning's rules so a mismatch and a warning always agree; both names are
        // non-blank here, so Trim is safe.
        if (AccountWarning(processUser, sessionUser) != null)
        {
            return new string[] { processUser.Trim(), sessionUser.Trim() };
        }
        return new string[0];
    }

    /// <summary>
    /// The warning for the accounts as they are now. Null when they match or can not be
    /// told apart.
    /// </summary>
    internal static string CurrentAccountWarning()
    {
        return AccountWarning(ProcessUser(), SessionUser());
    }

    /// <summary>
    /// The reason to skip a per-user setting when the app runs under another account than
    /// the person at the keyboard. Null when the accounts match or can not be told apart.
    /// </summary>
    internal static string PerUserBlock()
    {
        string[] who = OtherAccount();
        if (who.Length == 0)
        {
            return null;
        }
        return AppLanguage.Format(AppLanguage.Foreign, "Ignorado: ajuste da conta do Windows. O app está aberto com a conta \"{0}\", mas quem usa o PC é \"{1}\"; o ajuste iria para a conta errada. Abra o app entrando com a sua própria conta de administrador.", "Skipped: Windows account setting. The app is running as \"{0}\", but the PC is being used by \"{1}\"; the setting would go to the wrong account. Open the app signed in with your own administrator account.", who[0], who[1]);
    }

    /// <summary>
    /// The verb for starting a worker process: "runas" when it needs the administrator and
    /// the app is not elevated yet, otherwise none.
    /// </summary>
    internal static string WorkerVerb(bool needsAdmin, bool elevated)
    {
        // An empty verb starts the process normally; "runas" only when admin rights are needed and
        // missing.
        return needsAdmin && !elevated ? "runas" : "";
    }

    internal static Process StartSelf(string arguments)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments)
            {
                UseShellExecute = true,
                Verb = Elevated() ? "" : "runas",
                WorkingDirectory = App.DataRoot
            });
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // The user cancelled the administrator prompt. Not a failure.
            if (error.NativeErrorCode == 1223)
            {
                // Error 1223 is the cancelled prompt; null lets callers tell a cancel apart from a
                // start failure, which is rethrown.
                return null;
            }
            throw;
        }
    }

    internal static async System.Threading.Tasks.Task<int> RunSelfAsync(string arguments)
    {
        Process process = StartSelf(arguments);
        if (process == null)
        {
            // -1 stands for a cancelled start, so callers must not read it as the worker's own
            // exit code.
            return -1;
        }
        using (process)
        {
            // The wait runs on a pool thread so the interface thread stays free while the worker
            // runs.
            await System.Threading.Tasks.Task.Run(delegate { process.WaitForExit(); });
            return process.ExitCode;
        }
    }
}
