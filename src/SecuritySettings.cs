using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// O executor gerenciado de PowerShell (resultado pelo protocolo de PowerShellOutput) e o catálogo
/// de ajustes de segurança que a restauração consulta.
/// </summary>
internal static class SecuritySettings
{
    /// <summary>
    /// Runs the script wrapped by PowerShellOutput.Wrap and returns its output; a timeout, a
    /// non-zero exit or any PowerShell error throws PowerShellCommandException with Windows' own
    /// message (an access error keeps its "Acesso negado"/"denied" text).
    /// </summary>
    internal static string PowerShell(string script, int timeoutSeconds)
    {
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(PowerShellOutput.Wrap(script)));
        ManagedCommandResult r = ManagedCommand.Run(App.SystemExe(@"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutSeconds, CancellationToken.None, Encoding.UTF8, 1024 * 1024);
        return PowerShellOutput.ReadResult(r);
    }

    /// <summary>No security setting is catalogued in this build.</summary>
    internal static readonly List<SecuritySetting> All = new List<SecuritySetting>();

    internal static SecuritySetting Resolve(string id)
    {
        SecuritySetting s = All.FirstOrDefault(x => x.Id == id);
        if (s == null) throw new ArgumentException("Configuração de segurança desconhecida: " + id);
        return s;
    }

    /// <summary>
    /// The first value the app saw before changing the setting, from this account's history
    /// (oldest record first), or null when the app never changed it.
    /// </summary>
    internal static string Original(SecuritySetting setting)
    {
        foreach (Record r in App.History().Where(x => x.UserSid == App.Sid && x.ChangesStarted).OrderBy(x => x.Time, StringComparer.Ordinal))
        {
            if (setting.Code != null)
            {
                NativeSaved n = (r.NativeValues ?? new List<NativeSaved>()).FirstOrDefault(x => x.Code == setting.Code);
                if (n != null) return n.Before;
            }
            if (setting.Registry != null)
            {
                SavedValue v = (r.Values ?? new List<SavedValue>()).FirstOrDefault(x => App.SameTarget(x.Before, setting.Registry));
                if (v != null) return App.Json.Serialize(v.Before);
            }
        }
        return null;
    }

    /// <summary>A critical setting moved away from its protective value ("On", or "Off" when inverted).</summary>
    internal static bool ReducesProtection(SecurityChange change)
    {
        SecuritySetting s = Resolve(change.Id);
        return s.Critical && change.Desired != (s.Inverted ? s.Off : s.On);
    }
}
