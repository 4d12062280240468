using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// O núcleo do app: plataforma, pasta de dados, JSON e os utilitários de linha de comando
/// que as telas e os motores usam. As outras partes de App ficam nos arquivos App.*.cs.
/// </summary>
static partial class App
{
    /// <summary>True only on real Windows; Mono on Linux reports Unix and takes the other paths.</summary>
    internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

    /// <summary>
    /// Under UI tests there are no animations, sounds or timers. Set by the test host through
    /// DALBEDEX_UI_TEST=1.
    /// </summary>
    internal static bool IsUiTest() { return Environment.GetEnvironmentVariable("DALBEDEX_UI_TEST") == "1"; }

    static string dataRoot;
    /// <summary>
    /// The app's data folder (preferences, history, backups). Callers create their own subfolders;
    /// tests point it at a temporary folder.
    /// </summary>
    internal static string DataRoot
    {
        get
        {
            if (dataRoot == null)
                dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelmeLix");
            return dataRoot;
        }
        set { dataRoot = value; }
    }

    /// <summary>
    /// The shared serializer: objects come back as Dictionary&lt;string, object&gt; with nested
    /// dictionaries and arrays, and JSON integers as int.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

    /// <summary>The main window once it exists; null at start-up, in the maintenance run and in elevated workers.</summary>
    internal static MainForm MainWindow;

    /// <summary>Mirrors ProductPreferences.DeveloperMode (set when the preferences load).</summary>
    internal static bool DeveloperMode;

    /// <summary>
    /// Quotes one argument for a Windows command line (CommandLineToArgvW rules): backslashes
    /// before a quote are doubled and the quote is escaped, so "C:\a b\" stays one argument.
    /// </summary>
    internal static string Quote(string value)
    {
        value = value ?? "";
        StringBuilder sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', slashes); sb.Append(c); }
            slashes = 0;
        }
        sb.Append('\\', slashes * 2);
        return sb.Append('"').ToString();
    }

    /// <summary>Lowercase hex SHA-256 of a file's bytes.</summary>
    internal static string Digest(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(stream);
            StringBuilder sb = new StringBuilder(64);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Absolute path of a file under System32, so another program's copy on the PATH is never run.
    /// Off Windows the folder does not exist and starting the tool fails.
    /// </summary>
    internal static string SystemExe(string relative)
    {
        string folder = Environment.SystemDirectory;
        if (string.IsNullOrEmpty(folder))
            folder = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32");
        return Path.Combine(folder, relative);
    }

    static string sid;
    /// <summary>The current account's SID; records and backups are kept per account.</summary>
    internal static string Sid
    {
        get
        {
            if (sid == null)
            {
                try { using (WindowsIdentity me = WindowsIdentity.GetCurrent()) sid = me.User != null ? me.User.Value : null; } catch { }
                // Mono has no SIDs for Unix accounts; the account name keeps records per user.
                if (string.IsNullOrEmpty(sid)) sid = Environment.UserDomainName + "\\" + Environment.UserName;
            }
            return sid;
        }
    }
}
