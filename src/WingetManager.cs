/*
 * Drives the winget command-line tool at a fixed per-user path. It lists pending upgrades by
 * parsing the tool's table output and upgrades or installs packages one id at a time. Install
 * accepts only ids from the fixed catalog, while Upgrade only requires an id to match IdPattern.
 * ApplyUpgrades and ApplyInstalls save an audit Record before running and save it again with a
 * per-package report afterwards. ParseUpgrades finds the dashed separator and takes column starts
 * from the header above it. It then slices each row, falling back to splitting on runs of spaces
 * when the slice fails its checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public class WingetPackage
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Current { get; set; }
    public string Available { get; set; }
    public string Source { get; set; }
}
public class WingetCatalogApp
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Note { get; set; }
}
public class WingetResult
{
    public List<WingetPackage> Packages { get; set; }
    public List<string> Errors { get; set; }
    public bool WingetPresent { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can add to or enumerate them without null checks.
    /// </summary>
    public WingetResult() { Packages = new List<WingetPackage>(); Errors = new List<string>(); }
}

// Integração WinGet por CLI. Se o binário não existir, as telas pedem para
// instalar pela Microsoft Store.
internal static class WingetManager
{
    /// <summary>
    /// The id must start with a letter or digit, followed by 1 to 199 letters, digits, dots,
    /// hyphens, underscores or plus signs, so the total length is 2 to 200. Spaces and quotes are
    /// never allowed.
    /// </summary>
    private static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9.\-_+]{1,199}$", RegexOptions.Compiled);
    internal static string Path
    {
        // Resolved on each access under the current user's local application data folder.
        get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe"); }
    }
    /// <summary>
    /// Only checks that the file exists; it does not run the tool.
    /// </summary>
    internal static bool Available() { return File.Exists(Path); }

    // Lista curada de instalação: só estes IDs podem ser instalados pelo app.
    internal static List<WingetCatalogApp> InstallCatalog()
    {
        // A new list is built on every call, so a caller that edits its copy does not affect
        // lookups made by CatalogApp.
        return new List<WingetCatalogApp>
        {
            new WingetCatalogApp { Id = "Google.Chrome", Name = "Google Chrome", Note = "Navegadores" },
            new WingetCatalogApp { Id = "Mozilla.Firefox", Name = "Mozilla Firefox", Note = "Navegadores" },
            new WingetCatalogApp { Id = "Brave.Brave", Name = "Brave", Note = "Navegadores" },
            new WingetCatalogApp { Id = "Opera.OperaGX", Name = "Opera GX", Note = "Navegadores" },
            new WingetCatalogApp { Id = "Vivaldi.Vivaldi", Name = "Vivaldi", Note = "Navegadores" },

            new WingetCatalogApp { Id = "Valve.Steam", Name = "Steam", Note = "Jogos" },
            new WingetCatalogApp { Id = "EpicGames.EpicGamesLauncher", Name = "Epic Games Launcher", Note = "Jogos" },
            new WingetCatalogApp { Id = "ElectronicArts.EADesktop", Name = "EA app", Note = "Jogos" },
            new WingetCatalogApp { Id = "Ubisoft.Connect", Name = "Ubisoft Connect", Note = "Jogos" },
            new WingetCatalogApp { Id = "GOG.Galaxy", Name = "GOG Galaxy", Note = "Jogos" },
            new WingetCatalogApp { Id = "Playnite.Playnite", Name = "Playnite", Note = "Jogos" },
            new WingetCatalogApp { Id = "Discord.Discord", Name = "Discord", Note = "Jogos" },

            new WingetCatalogApp { Id = "Guru3D.Afterburner", Name = "MSI Afterburner", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "REALiX.HWiNFO", Name = "HWiNFO", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "CPUID.CPU-Z", Name = "CPU-Z", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "CPUID.HWMonitor", Name = "HWMonitor", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "TechPowerUp.GPU-Z", Name = "GPU-Z", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "CrystalDewWorld.CrystalDiskInfo", Name = "CrystalDiskInfo", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "CrystalDewWorld.CrystalDiskMark", Name = "CrystalDiskMark", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "Wagnardsoft.DisplayDriverUninstaller", Name = "Display Driver Uninstaller (DDU)", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "Microsoft.Sysinternals.ProcessExplorer", Name = "Process Explorer", Note = "Desempenho e hardware" },
            new WingetCatalogApp { Id = "Microsoft.Sysinternals.Autoruns", Name = "Autoruns", Note = "Desempenho e hardware" },

            new WingetCatalogApp { Id = "AntibodySoftware.WizTree", Name = "WizTree", Note = "Limpeza e disco" },
            new WingetCatalogApp { Id = "WinDirStat.WinDirStat", Name = "WinDirStat", Note = "Limpeza e disco" },
            new WingetCatalogApp { Id = "BleachBit.BleachBit", Name = "BleachBit", Note = "Limpeza e disco" },

            new WingetCatalogApp { Id = "Malwarebytes.Malwarebytes", Name = "Malwarebytes", Note = "Segurança" },
            new WingetCatalogApp { Id = "Bitwarden.Bitwarden", Name = "Bitwarden", Note = "Segurança" },
            new WingetCatalogApp { Id = "KeePassXCTeam.KeePassXC", Name = "KeePassXC", Note = "Segurança" },

            new WingetCatalogApp { Id = "7zip.7zip", Name = "7-Zip", Note = "Utilitários" },
            new WingetCatalogApp { Id = "RARLab.WinRAR", Name = "WinRAR", Note = "Utilitários" },
            new WingetCatalogApp { Id = "Microsoft.PowerToys", Name = "Microsoft PowerToys", Note = "Utilitários" },
            new WingetCatalogApp { Id = "voidtools.Everything", Name = "Everything (busca instantânea)", Note = "Utilitários" },
            new WingetCatalogApp { Id = "ShareX.ShareX", Name = "ShareX", Note = "Utilitários" },
            new WingetCatalogApp { Id = "Rufus.Rufus", Name = "Rufus", Note = "Utilitários" },
            new WingetCatalogApp { Id = "Microsoft.WindowsTerminal", Name = "Windows Terminal", Note = "Utilitários" },
            new WingetCatalogApp { Id = "AnyDesk.AnyDesk", Name = "AnyDesk", Note = "Utilitários" },
            new WingetCatalogApp { Id = "qBittorrent.qBittorrent", Name = "qBittorrent", Note = "Utilitários" },

            new WingetCatalogApp { Id = "VideoLAN.VLC", Name = "VLC", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "clsid2.mpc-hc", Name = "MPC-HC", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "OBSProject.OBSStudio", Name = "OBS Studio", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "Spotify.Spotify", Name = "Spotify", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "HandBrake.HandBrake", Name = "HandBrake", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "Audacity.Audacity", Name = "Audacity", Note = "Mídia e criação" },
            new WingetCatalogApp { Id = "GIMP.GIMP", Name = "GIMP", Note = "Mídia e criação" },

            new WingetCatalogApp { Id = "Telegram.TelegramDesktop", Name = "Telegram", Note = "Comunicação" },
            new WingetCatalogApp { Id = "Zoom.Zoom", Name = "Zoom", Note = "Comunicação" },

            new WingetCatalogApp { Id = "TheDocumentFoundation.LibreOffice", Name = "LibreOffice", Note = "Escritório" },
            new WingetCatalogApp { Id = "SumatraPDF.SumatraPDF", Name = "SumatraPDF", Note = "Escritório" },
            new WingetCatalogApp { Id = "Adobe.Acrobat.Reader.64-bit", Name = "Adobe Acrobat Reader", Note = "Escritório" },
            new WingetCatalogApp { Id = "Notepad++.Notepad++", Name = "Notepad++", Note = "Escritório" },

            new WingetCatalogApp { Id = "Microsoft.VisualStudioCode", Name = "Visual Studio Code", Note = "Programação" },
            new WingetCatalogApp { Id = "Git.Git", Name = "Git", Note = "Programação" },
            new WingetCatalogApp { Id = "Python.Python.3.12", Name = "Python 3.12", Note = "Programação" },
            new WingetCatalogApp { Id = "OpenJS.NodeJS.LTS", Name = "Node.js LTS", Note = "Programação" }
        };
    }

    internal static WingetCatalogApp CatalogApp(string id)
    {
        // Matching ignores case, so an id that differs only in letter case still counts as a
        // catalog entry.
        return InstallCatalog().FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    }
    internal static bool KnownCatalogId(string id) { return CatalogApp(id) != null; }

    internal static WingetResult ListUpgrades()
    {
        WingetResult r = new WingetResult { WingetPresent = Available() };
        // Without the executable, the result carries WingetPresent false and one error, and no
        // process is started.
        if (!r.WingetPresent) { r.Errors.Add("WinGet não encontrado. Instale ou atualize o Instalador de Aplicativos pela Microsoft Store."); return r; }
        try
        {
            // Allows 120000 ms for the listing. An exception from the run is recorded in Errors
            // and leaves Packages empty.
            CommandResult c = AppRemoval.Run(Path, "upgrade --include-unknown --disable-interactivity --accept-source-agreements", 120000);
            r.Packages = ParseUpgrades(c.Output);
        }
        catch (Exception e) { r.Errors.Add(e.Message); }
        return r;
    }

    internal static CommandResult Upgrade(string id)
    {
        // Only the id's shape is checked, not catalog membership, because upgrades can target any
        // installed package the listing reported.
        if (!IdPattern.IsMatch(id)) throw new Exception("Identificador do pacote inválido.");
        return AppRemoval.Run(Path, "upgrade --include-unknown --id " + App.Quote(id) + " --exact --silent --accept-source-agreements --accept-package-agreements --disable-interactivity", 600000);
    }

    internal static CommandResult Install(string id)
    {
        // This check limits installs to catalog ids. The id is matched case-insensitively but
        // passed on exactly as the caller gave it.
        if (!KnownCatalogId(id)) throw new Exception("App fora da lista curada de instalação.");
        return AppRemoval.Run(Path, "install --id " + App.Quote(id) + " --exact --silent --accept-source-agreements --accept-package-agreements --disable-interactivity", 600000);
    }

    internal static string ApplyUpgrades(string[] ids)
    {
        StringBuilder report = new StringBuilder();
        // The record is saved with a running status before any package is touched. If the process
        // stops midway, the saved record still shows the run as unfinished.
        Record run = new Record { Id = Guid.NewGuid().ToString("N"), UserSid = App.Sid, Name = "Atualizar apps (WinGet)", Kind = "Atualização de apps", Time = ChangeAudit.Now(), Status = "executando", Message = "" };
        App.Save(run);
        foreach (string id in ids)
        {
            // Each id gets 600000 ms. A nonzero exit is shown as 8 hex digits, for example 1
            // becomes 0x00000001 and -1 becomes 0xFFFFFFFF. An exception, such as an invalid id,
            // is reported for that id and the loop continues.
            try { CommandResult r = Upgrade(id); report.AppendLine(id + ": " + (r.ExitCode == 0 ? "atualizado" : "não atualizado (0x" + r.ExitCode.ToString("X8") + ")")); }
            catch (Exception e) { report.AppendLine(id + ": " + e.Message); }
        }
        // The same record is saved again with the full report, whatever the individual outcomes
        // were.
        run.Status = "concluída"; run.Message = report.ToString(); App.Save(run);
        return report.ToString();
    }

    internal static string ApplyInstalls(string[] ids)
    {
        StringBuilder report = new StringBuilder();
        Record run = new Record { Id = Guid.NewGuid().ToString("N"), UserSid = App.Sid, Name = "Instalar apps (WinGet)", Kind = "Instalação de apps", Time = ChangeAudit.Now(), Status = "executando", Message = "" };
        App.Save(run);
        foreach (string id in ids)
        {
            WingetCatalogApp a = CatalogApp(id);
            // The report uses the catalog name when the id is known and falls back to the raw id
            // otherwise.
            string nome = a != null ? a.Name : id;
            try { CommandResult r = Install(id); report.AppendLine(nome + ": " + (r.ExitCode == 0 ? "instalado" : "não instalado (0x" + r.ExitCode.ToString("X8") + ")")); }
            catch (Exception e) { report.AppendLine(nome + ": " + e.Message); }
        }
        run.Status = "concluída"; run.Message = report.ToString(); App.Save(run);
        return report.ToString();
    }

    // ---- análise do `winget upgrade` pela barra das colunas ----

    // Um programa por linha da tabela. A saída mantém os \r do que anima no
    // terminal: o texto de cada linha que vale é o que vem depois do último \r.
    internal static List<WingetPackage> ParseUpgrades(string output)
    {
        List<WingetPackage> packages = new List<WingetPackage>();
        if (string.IsNullOrEmpty(output)) return packages;

        // O que vale depois do último \r de cada linha é o registro final.
        string[] lines = output.Split('\n').Select(l =>
        {
            l = l.TrimEnd('\r');
            int d = l.LastIndexOf('\r');
            return d < 0 ? l : l.Substring(d + 1);
        }).ToArray();

        // O separador do cabeçalho é a primeira linha só de traços.
        int sep = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            // A separator needs at least 10 characters after trimming, all hyphens. If none is
            // found, the result is an empty list.
            if (t.Length >= 10 && t.All(c => c == '-')) { sep = i; break; }
        }
        if (sep < 0) return packages;

        // A separator on the first line has no header above it, so cols stays empty and every row
        // goes through SplitRight.
        int[] cols = sep > 0 ? ColumnStarts(Clean(lines[sep - 1])) : new int[0];

        for (int i = sep + 1; i < lines.Length; i++)
        {
            string line = Clean(lines[i]);
            // The first blank line ends the table, so any trailing summary text is never parsed as
            // a package.
            if (line.Trim().Length == 0) break;

            // Slicing is tried only when the header has exactly five words. A header word
            // containing a space yields more starts and forces the fallback.
            WingetPackage p = cols.Length == 5 ? Sliced(line, cols) : null;
            if (p == null) p = SplitRight(line);
            if (p != null) packages.Add(p);
        }
        return packages;
    }

    // Coluna de cada palavra do cabeçalho; se não forem cinco, o caller cai
    // no split de baixo.
    static int[] ColumnStarts(string header)
    {
        List<int> s = new List<int>();
        for (int i = 0; i < header.Length; i++)
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' ')) s.Add(i);
        return s.ToArray();
    }

    static WingetPackage Sliced(string line, int[] starts)
    {
        // Linha que não alcança a última coluna cai no split de baixo.
        if (line.Length <= starts[4]) return null;
        string[] v = new string[5];
        for (int k = 0; k < 5; k++)
        {
            // Each field runs from its start to the next start, and the last field runs to the end
            // of the line. With starts [0,7,12,20,30], field 1 spans characters 7 to 11.
            int a = starts[k], b = k < 4 ? Math.Min(starts[k + 1], line.Length) : line.Length;
            v[k] = a < b ? line.Substring(a, b - a).Trim() : "";
        }
        // Espaço dentro de um campo que não é o nome: a coluna não bateu, e o
        // campo deixa de ser inteiro.
        if (v[1].IndexOf(' ') >= 0 || v[2].IndexOf(' ') >= 0 || v[3].IndexOf(' ') >= 0 || v[4].IndexOf(' ') >= 0 ||
            !IdPattern.IsMatch(v[1]) || v[2].Length == 0 || v[3].Length == 0) return null;
        // Only the name may contain spaces, since row names can be long and free text.
        return new WingetPackage { Name = v[0], Id = v[1], Current = v[2], Available = v[3], Source = v[4] };
    }

    // Separa pelos blocos de dois ou mais espaços, contando da direita.
    static WingetPackage SplitRight(string line)
    {
        // Fields are split on runs of two or more spaces and counted from the right, so a name
        // with single spaces stays in one piece. For example, "Foo Bar  Example.Tool  1.0  1.1
        // src" gives the name "Foo Bar".
        string[] parts = Regex.Split(line.Trim(), @"\s{2,}");
        if (parts.Length < 5) return null;
        string source = parts[parts.Length - 1], available = parts[parts.Length - 2],
               current = parts[parts.Length - 3], id = parts[parts.Length - 4];
        // If the name itself contained double spaces, its pieces are rejoined with single spaces.
        string name = string.Join(" ", parts.Take(parts.Length - 4));
        // Current and Source are not checked here. Only the id shape and a non-empty Available
        // decide whether the row is kept.
        if (!IdPattern.IsMatch(id) || available.Length == 0) return null;
        return new WingetPackage { Name = name, Id = id, Current = current, Available = available, Source = source };
    }

    // Tab vira um espaço e o resto dos controles some: o que sobra é texto
    // que coube na tela.
    static string Clean(string line)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c0 in line)
        {
            if (c0 == '\t') { sb.Append(' '); continue; }
            // Other control characters are dropped without a placeholder, so column positions
            // count only visible characters.
            if (char.IsControl(c0)) continue;
            sb.Append(c0);
        }
        return sb.ToString();
    }
}
