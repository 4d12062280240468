using System;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Onde o app fica instalado (Arquivos de Programas\BelmeLix) e a cópia do executável em uso para lá.
/// A atualização roda o exe novo com --update-install, que chama Install depois que o antigo fechou.
/// </summary>
internal static class AppInstall
{
    internal const string ExeName = "BelmeLix.exe";

    /// <summary>
    /// Program Files\BelmeLix. Mono on Linux has no Program Files folder, so this throws there and
    /// the update paths refuse with the message.
    /// </summary>
    internal static string InstallDir
    {
        get
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrEmpty(programs)) throw new InvalidOperationException(AppLanguage.T("A pasta Arquivos de Programas não existe neste sistema."));
            return Path.Combine(programs, "BelmeLix");
        }
    }

    internal static string CurrentExe { get { return Application.ExecutablePath; } }

    internal static string InstalledExe { get { return Path.Combine(InstallDir, ExeName); } }

    /// <summary>Full paths compared ignoring case and a trailing separator; a blank path matches nothing.</summary>
    internal static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the running exe over the installed one. Throws while the old exe is still locked
    /// (RunInstallVerb retries); running from the installed copy itself there is nothing to copy.
    /// </summary>
    internal static void Install()
    {
        string target = InstalledExe;
        if (SamePath(CurrentExe, target)) return;
        Directory.CreateDirectory(InstallDir);
        File.Copy(CurrentExe, target, true);
    }
}
