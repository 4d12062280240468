/*
 * Lists installed programs from the Uninstall keys in the 64-bit and 32-bit HKLM views and in the
 * current user's hive. FromValues turns each subkey into an InstalledProgram or rejects it, and
 * Merge collapses entries with the same name and version. Command splits a registered uninstall
 * string into an executable and its arguments, rewriting msiexec commands into a /X removal by
 * product code. Run starts that command through the shell, waits for it, and returns the exit
 * code, with -1 for a refused elevation prompt. ResultText turns that code, plus whether the
 * program is still listed, into a message. Matches and SizeText serve the list display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

internal static class Uninstallers
{
    internal const string Page = "Programas instalados";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Monta um programa a partir dos campos do registro (IO-free para teste).</summary>
    internal static InstalledProgram FromValues(string keyName, string source, bool user, Func<string, object> get)
    {
        // The `as string` casts treat a value of any other registry type as missing.
        var name = (get("DisplayName") as string ?? "").Trim();
        if (name.Length == 0) return null;                                               // item sem nome não é programa listável
        var system = get("SystemComponent");
        // Hidden only when the value is a DWORD equal to 1. A string "1" does not hide the entry.
        if (system is int && (int)system == 1) return null;                             // componente escondido pelo próprio Windows
        if (!string.IsNullOrEmpty(get("ParentKeyName") as string)) return null;         // atualização ligada a outro programa
        var release = get("ReleaseType") as string ?? "";
        // Case-insensitive substring test, so "Security Update" or "hotfix" both reject the entry.
        if (release.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0
            || release.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0) return null;
        var uninstall = (get("UninstallString") as string ?? "").Trim();
        if (uninstall.Length == 0) return null;                                          // sem desinstalador, não tem o que oferecer

        var program = new InstalledProgram
        {
            Name = name,
            Publisher = (get("Publisher") as string ?? "").Trim(),
            Version = (get("DisplayVersion") as string ?? "").Trim(),
            UninstallString = uninstall,
            QuietUninstallString = (get("QuietUninstallString") as string ?? "").Trim(),
            Source = source,
            KeyName = keyName,
            User = user,
        };
        var size = get("EstimatedSize");
        // Zero, negative or non-DWORD values leave SizeKb at its default, which SizeText shows as
        // a dash.
        if (size is int && (int)size > 0) program.SizeKb = (int)size;
        // Whitespace is trimmed before the quotes, so "  \"C:\App\" " becomes C:\App.
        program.InstallLocation = (get("InstallLocation") as string ?? "").Trim().Trim('"');
        DateTime date;
        var raw = get("InstallDate") as string;
        // Only an exact eight-digit year-month-day string is accepted. Any other format leaves
        // Installed unset.
        if (raw != null && DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date)) program.Installed = date;
        return program;
    }

    /// <summary>Todos os programas com desinstalador, da máquina e da conta, sem repetições.</summary>
    internal static List<InstalledProgram> Read()
    {
        var found = new List<InstalledProgram>();
        // Item3 becomes the Source label and Item1 decides the User flag. Because the views are
        // read in this order, Merge keeps the 64-bit entry over the 32-bit one, and both over the
        // user's.
        foreach (var view in new[] {
                     Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64, "64 bits"),
                     Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32, "32 bits"),
                     Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default, "conta atual") })
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(view.Item1, view.Item2))
                using (var root = baseKey.OpenSubKey(UninstallKey))
                {
                    // The continue exits through both using blocks, so the keys are disposed
                    // before the next view is read.
                    if (root == null) continue;
                    foreach (var keyName in root.GetSubKeyNames())
                    {
                        try
                        {
                            using (var key = root.OpenSubKey(keyName))
                            {
                                if (key == null) continue;
                                // The getter reads from the open key. This works because
                                // FromValues finishes before the using block closes it.
                                var program = FromValues(keyName, view.Item3, view.Item1 == RegistryHive.CurrentUser, n => key.GetValue(n));
                                if (program != null) found.Add(program);
                            }
                        }
                        catch { /* uma entrada corrompida não derruba a leitura */ }
                    }
                }
            }
            catch { }
        }
        return Merge(found);
    }

    /// <summary>Um programa que existe nas duas visualizações do registro (32 e 64 bits) vale uma linha.</summary>
    internal static List<InstalledProgram> Merge(IEnumerable<InstalledProgram> list)
    {
        // The grouping key is the lowercased "name|version", and the first entry of each group in
        // read order wins. The result is sorted by name in the current culture, ignoring case.
        return list.GroupBy(p => p.Name.ToLowerInvariant() + "|" + p.Version.ToLowerInvariant())
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Filtro da busca: palavras em qualquer ordem, maiúsculas valem igual.</summary>
    internal static bool Matches(InstalledProgram p, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // "micro  runtime" splits into "micro" and "runtime", dropping the empty piece left by the
        // double space. Both words must appear somewhere in the name plus publisher.
        return filter.Split(' ').Where(w => w.Length > 0).All(delegate(string wd)
        {
            return (p.Name + " " + p.Publisher).IndexOf(wd, StringComparison.CurrentCultureIgnoreCase) >= 0;
        });
    }

    internal static string SizeText(long kb)
    {
        // Examples: 512 gives "512 KB", 5000 gives "4.9 MB", 20480 gives "20 MB", and 3145728
        // gives "3.0 GB". The decimal separator follows the current culture.
        if (kb <= 0) return "—";
        if (kb < 1024) return kb + " KB";
        var mb = kb / 1024.0;
        if (mb >= 1024) return (mb / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
        return mb.ToString(mb < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " MB";
    }

    /// <summary>
    /// Separa o programa do que deve ser executado. O desinstalador fica após o caminho do executável
    /// com aspas (e pode ter as suas próprias dentro das aspas).
    /// </summary>
    internal static Tuple<string, string> Command(string uninstall)
    {
        var raw = (uninstall ?? "").Trim();
        if (raw.Length == 0) return null;
        string exe, args;
        if (raw.StartsWith("\""))
        {
            var end = raw.IndexOf('"', 1);
            if (end < 0) return null;                                     // caminho sem fechamento não é executável
            exe = raw.Substring(1, end - 1);
            args = raw.Substring(end + 1).Trim();
        }
        else
        {
            var exeEnd = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeEnd >= 0 && (exeEnd + 4 == raw.Length || raw[exeEnd + 4] == ' '))
            {
                exe = raw.Substring(0, exeEnd + 4);
                args = raw.Substring(exeEnd + 4).Trim();
            }
            else
            {
                // "rundll32 x,y" gives "rundll32" and "x,y". With no space, the whole string is
                // the executable.
                var sep = raw.IndexOf(' ');
                exe = sep < 0 ? raw : raw.Substring(0, sep);
                args = sep < 0 ? "" : raw.Substring(sep + 1).Trim();
            }
        }
        if (exe.Trim().Length == 0) return null;                          // sem executável, não há o que rodar

        var leaf = Path.GetFileName(exe.Trim());
        if (leaf.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || leaf.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // reinstalação silenciosa (/I) é descartada: terminaria de novo o que acabamos de desfazer
            var code = MsiCode(args);
            // With no valid product code the command is dropped, and Run then throws.
            if (code == null) return null;
            return Tuple.Create("msiexec.exe", "/X" + code);
        }
        // Environment variables such as %ProgramFiles% are expanded in the executable path only,
        // not in the arguments.
        return Tuple.Create(Environment.ExpandEnvironmentVariables(exe.Trim()), args);
    }

    private static string MsiCode(string args)
    {
        // Takes the first '{' and the first '}' after it, keeping both braces. Guid.TryParse
        // accepts that braced form, while something like "{abc}" yields null.
        var open = args.IndexOf('{');
        var close = open < 0 ? -1 : args.IndexOf('}', open);
        if (close < 0) return null;
        var code = args.Substring(open, close - open + 1);
        Guid guid;
        return Guid.TryParse(code, out guid) ? code : null;
    }

    internal static bool IsSelf(InstalledProgram p)
    {
        // A case-insensitive substring test against two fixed names.
        return p.Name.IndexOf("BelmeLix", StringComparison.OrdinalIgnoreCase) >= 0
            || p.Name.IndexOf("Dalbedex", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Roda o desinstalador do programa. Devolve o código de saída (-1 se a elevação foi recusada).
    /// </summary>
    internal static int Run(InstalledProgram p)
    {
        var command = Command(p.UninstallString);
        if (command == null) throw new InvalidOperationException(
            "O desinstalador registrado deste programa não pôde ser lido: " + p.UninstallString);
        try
        {
            // Shell execute lets Windows show the elevation prompt that many uninstallers need.
            using (var process = Process.Start(new ProcessStartInfo(command.Item1, command.Item2)
                       {
                           UseShellExecute = true,
                       }))
            {
                // Start can return no process object; 0 is returned then, and ResultText relies on
                // the stillThere check instead.
                if (process == null) return 0;
                // Blocks the calling thread with no timeout until the uninstaller exits.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Win32Exception ex)
        {
            // 1223 is the Windows "operation cancelled" code raised when the prompt is declined.
            // Other errors, such as a missing file, propagate.
            if (ex.NativeErrorCode == 1223) return -1;                    // elevação recusada
            throw;
        }
    }

    internal static string ResultText(int code, bool stillThere)
    {
        // The order matters. A refused prompt comes first, then a program no longer listed counts
        // as removed whatever the code. 1602 and 3010/1641 are the MSI codes for user cancel and
        // restart needed.
        if (code == -1) return "Cancelado: o pedido de permissão do Windows foi recusado.";
        if (!stillThere) return "Programa desinstalado.";
        if (code == 1602) return "Cancelado no desinstalador.";
        if (code == 3010 || code == 1641) return "Desinstalado; o Windows pede reiniciar para terminar.";
        return "O desinstalador fechou e o programa continua na lista (código " + code
            + "). Alguns desinstaladores terminam em segundo plano: use Ler de novo em instantes.";
    }
}
