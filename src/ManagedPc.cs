using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

/// <summary>
/// Detects a PC that is part of a domain, whose Windows policies belong to the network
/// administrator. Nothing is written.
/// </summary>
internal static class ManagedPc
{
    /// <summary>
    /// Set after the first lookup, successful or not, so the join state is asked of Windows at most
    /// once per run and a failed call is not retried.
    /// </summary>
    private static bool read;
    private static string domain;

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>The joined domain, or null when this PC is in a workgroup or unknown.</summary>
    internal static string Domain()
    {
        if (read)
        {
            return domain;
        }
        string found = null;
        if (App.IsWindows)
        {
            try
            {
                IntPtr name;
                int status;
                if (NetGetJoinInformation(null, out name, out status) == 0)
                {
                    try
                    {
                        // A join status of 3 is the domain case; workgroup and unjoined states
                        // leave found null, so Domain() only ever names a domain.
                        if (status == 3)
                        {
                            found = Marshal.PtrToStringUni(name);
                        }
                    }
                    finally
                    {
                        // The name buffer belongs to netapi32 and is freed whenever the call
                        // succeeded, even when the status was not a domain.
                        NetApiBufferFree(name);
                    }
                }
            }
            catch
            {
            }
        }
        // Blank names become null so callers can test null alone; a read name is trimmed once
        // here.
        domain = string.IsNullOrWhiteSpace(found) ? null : found.Trim();
        read = true;
        return domain;
    }

    /// <summary>
    /// The reason to skip a setting that writes a Windows policy, because this PC is
    /// joined to a domain and the policy belongs to its administrator. Null on a PC that
    /// is not domain-joined.
    /// </summary>
    internal static string PolicyBlock()
    {
        string domainName = Domain();
        if (string.IsNullOrWhiteSpace(domainName))
        {
            return null;
        }
        domainName = domainName.Trim();
        return AppLanguage.Format(AppLanguage.Foreign, "Ignorado: este PC faz parte do domínio \"{0}\" e este ajuste grava uma política do Windows. As políticas são do administrador da rede, e o app não grava por cima. Os ajustes que não são políticas continuam disponíveis.", "Skipped: this PC is part of the \"{0}\" domain and this setting writes a Windows policy. Policies belong to the network administrator, and the app does not overwrite them. Settings that are not policies are still available.", domainName);
    }
}
