using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Os jogos instalados neste PC: Steam (bibliotecas do libraryfolders.vdf e os appmanifest),
/// Epic (manifestos do launcher), e Riot, GOG, Ubisoft e Battle.net pelas entradas de
/// desinstalação que cada launcher grava. Só lê. A pasta da Steam vem do registro (SteamPath).
/// </summary>
internal static class InstalledGames
{
    static readonly object Gate = new object();
    static List<InstalledGame> cached;

    // Ferramentas da Steam que vêm com qualquer jogo e não são jogos.
    static readonly string[] SteamTools = { "228980" };
    // Executáveis que acompanham o jogo mas não são ele.
    static readonly string[] NotGameExes = { "unins", "crash", "redist", "setup", "dxweb", "dotnet", "vcredist", "easyanticheat_setup", "installer" };
    static readonly string[] SkipFolders = { "_CommonRedist", "CommonRedist", "Redist", "Redistributables", "DirectX", "__Installer", "Installer", "Support" };
    const int MaxDepth = 4;
    const int MaxFolders = 400;

    /// <summary>
    /// Steam's folder from HKCU\Software\Valve\Steam\SteamPath (machine InstallPath as a fallback),
    /// or null when there is none or the folder does not exist.
    /// </summary>
    internal static string SteamRoot()
    {
        string path = null;
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                if (k != null) path = k.GetValue("SteamPath") as string;
        }
        catch { }
        if (string.IsNullOrEmpty(path))
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var k = root.OpenSubKey("SOFTWARE\\Valve\\Steam"))
                    if (k != null) path = k.GetValue("InstallPath") as string;
            }
            catch { }
        }
        if (string.IsNullOrEmpty(path)) return null;
        // SteamPath is written with forward slashes ("c:/program files (x86)/steam").
        path = Trim(path.Replace('/', Path.DirectorySeparatorChar));
        try { return Directory.Exists(path) ? path : null; }
        catch { return null; }
    }

    /// <summary>
    /// The Steam folder first, then every library in libraryfolders.vdf: the current format
    /// ("0" { "path" "D:\\SteamLibrary" }) and the old one ("1" "D:\\SteamLibrary"). Each once;
    /// nothing is checked on disk.
    /// </summary>
    internal static IEnumerable<string> SteamLibraries(string steamRoot, string libraryVdf)
    {
        var list = new List<string>();
        var comparer = App.IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        Action<string> add = p =>
        {
            if (string.IsNullOrWhiteSpace(p) || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return;
            p = Trim(p.Trim());
            if (p.Length > 0 && !list.Contains(p, comparer)) list.Add(p);
        };
        add(steamRoot);
        var folders = Vdf.Parse(libraryVdf).Child("libraryfolders");
        if (folders != null)
            foreach (var node in folders.Children)
            {
                if (node.Block)
                {
                    var path = node.Child("path");
                    if (path != null && !path.Block) add(path.Value);
                }
                else
                {
                    long n;
                    // Old format: numbered keys hold the path; "TimeNextStatsReport" and such do not.
                    if (long.TryParse(node.Key, out n)) add(node.Value);
                }
            }
        return list;
    }

    /// <summary>Path.Combine that takes a missing part as empty.</summary>
    internal static string Join(params string[] parts)
    {
        return Path.Combine(parts.Select(p => p ?? "").ToArray());
    }

    /// <summary>The last Scan, or a first Scan now. The list is shared: callers only read it.</summary>
    internal static IEnumerable<InstalledGame> Cached()
    {
        lock (Gate)
        {
            if (cached == null) cached = Scan();
            return cached;
        }
    }

    /// <summary>Reads every source again (ButtonHelp "gamemode-scan") and keeps the result for Cached.</summary>
    internal static List<InstalledGame> Scan()
    {
        var games = new List<InstalledGame>();
        // Uma fonte que falha não apaga as outras.
        try { games.AddRange(Steam()); } catch { }
        try { games.AddRange(Epic()); } catch { }
        try { games.AddRange(FromUninstall()); } catch { }
        lock (Gate) cached = games;
        return games;
    }

    static string Trim(string path)
    {
        // "D:\SteamLibrary\" and "D:\SteamLibrary" are the same library; a drive root keeps its slash.
        string trimmed = path.TrimEnd('\\', '/');
        return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? path : trimmed;
    }

    static List<InstalledGame> Steam()
    {
        var games = new List<InstalledGame>();
        string root = SteamRoot();
        if (root == null) return games;
        string vdf = null;
        try { vdf = File.ReadAllText(Join(root, "steamapps", "libraryfolders.vdf")); } catch { }
        foreach (var library in SteamLibraries(root, vdf ?? ""))
        {
            string apps = Join(library, "steamapps");
            string[] manifests;
            try { manifests = Directory.GetFiles(apps, "appmanifest_*.acf"); }
            catch { continue; }
            foreach (var manifest in manifests)
            {
                try
                {
                    var state = Vdf.Parse(File.ReadAllText(manifest)).Child("AppState");
                    if (state == null) continue;
                    var id = Value(state, "appid");
                    var dir = Value(state, "installdir");
                    if (id == null || SteamTools.Contains(id) || !Cs2.PlainFolderName(dir)) continue;
                    string folder = Join(apps, "common", dir.Trim());
                    games.Add(new InstalledGame
                    {
                        Id = "steam-" + id,
                        Name = Value(state, "name") ?? dir.Trim(),
                        Launcher = "Steam",
                        Folder = folder,
                        Exes = Exes(folder)
                    });
                }
                catch { }
            }
        }
        return games;
    }

    static string Value(VdfNode block, string key)
    {
        var node = block.Child(key);
        return node == null || node.Block || string.IsNullOrWhiteSpace(node.Value) ? null : node.Value;
    }

    // Epic: um arquivo .item (JSON) por jogo em ProgramData\Epic\EpicGamesLauncher\Data\Manifests.
    static List<InstalledGame> Epic()
    {
        var games = new List<InstalledGame>();
        string dir = Join(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) return games;
        foreach (var file in Directory.GetFiles(dir, "*.item"))
        {
            try
            {
                var item = App.Json.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
                if (item == null) continue;
                object incomplete;
                if (item.TryGetValue("bIsIncompleteInstall", out incomplete) && incomplete is bool && (bool)incomplete) continue;
                object categories;
                // Plugins and engine versions carry no "games" category.
                if (item.TryGetValue("AppCategories", out categories) && categories is IEnumerable
                    && !((IEnumerable)categories).Cast<object>().Any(c => string.Equals(c as string, "games", StringComparison.OrdinalIgnoreCase))) continue;
                string name = Text(item, "DisplayName"), folder = Text(item, "InstallLocation"), launch = Text(item, "LaunchExecutable");
                if (name == null || folder == null) continue;
                var exes = Exes(folder).ToList();
                string main = null;
                if (launch != null)
                {
                    main = Join(folder, launch);
                    string exe = Path.GetFileName(launch);
                    if (!exes.Contains(exe, StringComparer.OrdinalIgnoreCase)) exes.Insert(0, exe);
                }
                games.Add(new InstalledGame { Id = "epic-" + (Text(item, "AppName") ?? name), Name = name, Launcher = "Epic", Folder = folder, Exes = exes.ToArray(), MainPath = main });
            }
            catch { }
        }
        return games;
    }

    static string Text(Dictionary<string, object> item, string key)
    {
        object value;
        return item.TryGetValue(key, out value) && value is string && ((string)value).Trim().Length > 0 ? ((string)value).Trim() : null;
    }

    // Riot, Battle.net, Ubisoft e GOG registram cada jogo em Desinstalar com o desinstalador do launcher.
    static List<InstalledGame> FromUninstall()
    {
        var games = new List<InstalledGame>();
        foreach (var p in Uninstallers.Read())
        {
            string launcher = Launcher(p);
            if (launcher == null || string.IsNullOrEmpty(p.InstallLocation)) continue;
            games.Add(new InstalledGame
            {
                Id = launcher.ToLowerInvariant().Replace(".", "") + "-" + p.KeyName,
                Name = p.Name,
                Launcher = launcher,
                Folder = p.InstallLocation,
                Exes = Exes(p.InstallLocation)
            });
        }
        return games;
    }

    /// <summary>Which launcher installed an Uninstall entry, or null for anything else.</summary>
    internal static string Launcher(InstalledProgram p)
    {
        string uninstall = p.UninstallString ?? "", key = p.KeyName ?? "";
        if (uninstall.IndexOf("RiotClientServices", StringComparison.OrdinalIgnoreCase) >= 0
            && uninstall.IndexOf("--uninstall-product", StringComparison.OrdinalIgnoreCase) >= 0) return "Riot";
        if (uninstall.IndexOf("Blizzard Uninstaller", StringComparison.OrdinalIgnoreCase) >= 0) return "Battle.net";
        if (key.StartsWith("Uplay Install", StringComparison.OrdinalIgnoreCase)) return "Ubisoft";
        if (string.Equals(p.Publisher, "GOG.com", StringComparison.OrdinalIgnoreCase)
            && (p.Name ?? "").IndexOf("GOG GALAXY", StringComparison.OrdinalIgnoreCase) < 0) return "GOG";
        return null;
    }

    /// <summary>
    /// The game's .exe file names, searched a few folders deep (Unreal games keep theirs in
    /// Binaries\Win64), leaving out installers, redistributables and crash reporters.
    /// </summary>
    internal static string[] Exes(string folder)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(folder)) return found.ToArray();
        var pending = new Queue<Tuple<string, int>>();
        pending.Enqueue(Tuple.Create(folder, 0));
        int visited = 0;
        while (pending.Count > 0 && visited++ < MaxFolders)
        {
            var dir = pending.Dequeue();
            try
            {
                foreach (var file in Directory.GetFiles(dir.Item1, "*.exe"))
                {
                    string name = Path.GetFileName(file);
                    if (NotGameExes.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    if (!found.Contains(name, StringComparer.OrdinalIgnoreCase)) found.Add(name);
                }
                if (dir.Item2 < MaxDepth)
                    foreach (var sub in Directory.GetDirectories(dir.Item1))
                        if (!SkipFolders.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                            pending.Enqueue(Tuple.Create(sub, dir.Item2 + 1));
            }
            catch { }
        }
        return found.ToArray();
    }
}
