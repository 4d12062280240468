using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/* Read-only companion for CS2: where Steam keeps the per-account settings
   (launch options) and what options a command line carries.

   Nothing here runs the game or changes a launch option. The cfg folder is found
   by reading the files Steam itself writes (libraryfolders.vdf plus the
   appmanifest for app 730), so a Steam install on another drive is still found.
   Static class: no state, no file access at load. */

internal static class Cs2
{
    internal const string Page = "Counter-Strike 2";
    internal const string AppId = "730";
    internal const string ProcessName = "cs2";
    /// <summary>
    /// SteamID64 of account id 0; subtracting it gives the userdata folder number. Example:
    /// 76561197960265829 becomes 101.
    /// </summary>
    internal const long Id64Base = 76561197960265728L;
    internal const string DefaultFolder = "Counter-Strike Global Offensive";
    internal const string LaunchPath = "UserLocalConfigStore/Software/Valve/Steam/apps/730/LaunchOptions";
    internal const string RunUri = "steam://rungameid/730";
    internal const string ValidateUri = "steam://validate/730";
    internal const string LibraryUri = "steam://nav/games/details/730";

    // Options carried over from CS:GO: CS2 ignores every one of them (a different
    // engine build, no client JPEG path, entity-based preloading, different queue modes)
    private static readonly string[] CsgoLeftovers = { "-d3d9ex", "-processheap", "+cl_forcepreload", "+mat_queue_mode" };

    // A SteamID64 that is not a real account id is refused rather than turned
    // into a folder path that belongs to somebody else.
    internal static long? Id3(string id64)
    {
        long value;
        // NumberStyles.None refuses signs, spaces and separators, so "+7656..." or " 7656..."
        // never parse. The upper bound keeps the result inside the 32-bit account id range.
        if (!long.TryParse(id64, NumberStyles.None, CultureInfo.InvariantCulture, out value)
            || value <= Id64Base || value - Id64Base > uint.MaxValue) return null;
        return value - Id64Base;
    }

    /// <summary>
    /// Returns an empty list for null or unparsable text, or when there is no "users" block. A
    /// repeated SteamID64 is kept once, the first time it appears.
    /// </summary>
    internal static List<SteamAccount> Accounts(string loginUsers)
    {
        var list = new List<SteamAccount>();
        var users = Vdf.Parse(loginUsers).Find("users");
        if (users == null) return list;
        foreach (var node in users.Children.Where(c => c.Block))
        {
            var id3 = Id3(node.Key);
            // Skips keys that are not valid SteamID64s and ids already added.
            if (id3 == null || list.Any(a => a.Id64 == node.Key)) continue;
            var name = node.Child("PersonaName");
            var recent = node.Child("MostRecent");
            list.Add(new SteamAccount
            {
                Id64 = node.Key,
                Id3 = id3.Value,
                Name = name == null || name.Block || string.IsNullOrWhiteSpace(name.Value) ? node.Key : name.Value.Trim(),
                MostRecent = recent != null && recent.Value == "1"
            });
        }
        // The most recent login comes first, then the rest by name, ignoring case.
        return list.OrderByDescending(a => a.MostRecent).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The launch options stored in an account's localconfig.vdf
    internal static string LaunchOptions(string localConfig)
    {
        var node = Vdf.Parse(localConfig).Find(LaunchPath);
        // Null when the key is missing or is a block instead of a value.
        return node != null && !node.Block ? node.Value : null;
    }

    // The manifest names the game folder in its "installdir" key, so never let it
    // pick a folder name with separators or traversal.
    internal static bool PlainFolderName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var value = name.Trim();
        // Trim happens first, so " .. " is refused too.
        if (value == "." || value == "..") return false;
        return value.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0
            && !value.Any(char.IsControl);
    }

    // Walks the Steam libraries and finds the one that has the CS2 manifest.
    // An unreadable manifest is skipped. The reader is a parameter so this can
    // run against a Steam tree that is not on disk.
    internal static Cs2Install Locate(string steamRoot, string libraryVdf, Func<string, string> readFile)
    {
        var install = new Cs2Install { Steam = steamRoot };
        if (string.IsNullOrEmpty(steamRoot)) return install;
        // A null libraryVdf becomes empty text, so the walk still covers what SteamLibraries finds
        // from the root alone.
        foreach (var library in InstalledGames.SteamLibraries(steamRoot, libraryVdf ?? ""))
        {
            string manifest = null;
            // A reader that throws counts the same as a missing manifest, and the next library is
            // tried.
            try { manifest = readFile(InstalledGames.Join(library, "steamapps", "appmanifest_" + AppId + ".acf")); }
            catch { }
            if (manifest == null) continue;
            var installdir = Vdf.Parse(manifest).Find("AppState/installdir");
            // An installdir that is missing, a block or not a plain name falls back to the default
            // folder name.
            string folder = installdir != null && !installdir.Block && PlainFolderName(installdir.Value) ? installdir.Value.Trim() : DefaultFolder;
            install.Library = library;
            install.Folder = InstalledGames.Join(library, "steamapps", "common", folder);
            install.Exe = InstalledGames.Join(install.Folder, "game", "bin", "win64", "cs2.exe");
            install.Cfg = InstalledGames.Join(install.Folder, "game", "csgo", "cfg");
            // The first library holding the manifest wins. When none has it, only Steam is set.
            return install;
        }
        // Reached when no library has the manifest. The paths stay unset, so callers must check
        // for null.
        return install;
    }

    private static string ReadText(string path)
    {
        // Both a missing file and a read error give null, so callers cannot tell them apart.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    internal static Cs2Install Find()
    {
        var root = InstalledGames.SteamRoot();
        if (root == null) return new Cs2Install();
        return Locate(root, ReadText(Path.Combine(root, "steamapps", "libraryfolders.vdf")), ReadText);
    }

    // The account list plus, per account, whether localconfig.vdf was found and its launch options.
    internal static List<SteamAccount> ReadAccounts(string steamRoot)
    {
        if (string.IsNullOrEmpty(steamRoot)) return new List<SteamAccount>();
        var accounts = Accounts(ReadText(Path.Combine(steamRoot, "config", "loginusers.vdf")));
        foreach (var account in accounts)
        {
            var text = ReadText(Path.Combine(steamRoot, "userdata", account.Id3.ToString(CultureInfo.InvariantCulture), "config", "localconfig.vdf"));
            account.HasConfig = text != null;
            if (text != null) account.LaunchOptions = LaunchOptions(text);
        }
        return accounts;
    }

    internal static bool Running()
    {
        try
        {
            var processes = Process.GetProcessesByName(ProcessName);
            var any = processes.Length > 0;
            // Each Process holds a handle, so every one is disposed, not only the first.
            foreach (var process in processes) process.Dispose();
            return any;
        }
        catch { return false; }
    }

    // Options are separated by spaces; text inside double quotes keeps its spaces
    private static List<string> Words(string s)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        bool quote = false;
        foreach (char c in s ?? "")
        {
            // The quote character itself is kept in the word. An unclosed quote runs to the end of
            // the text.
            if (c == '"') quote = !quote;
            if (char.IsWhiteSpace(c) && !quote)
            {
                if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) words.Add(current.ToString());
        return words;
    }

    // Launch options are written as a flag followed by its value (+exec good_fps): a value never starts with - or +
    internal static List<string> Groups(string options)
    {
        var groups = new List<string>();
        foreach (var w in Words(options))
        {
            // A leading word that is not a flag still opens its own group, so no text is lost.
            // Example: "x -high 1" gives "x" and "-high 1".
            if (groups.Count == 0 || w.StartsWith("-", StringComparison.Ordinal) || w.StartsWith("+", StringComparison.Ordinal)) groups.Add(w);
            else groups[groups.Count - 1] += " " + w;
        }
        return groups;
    }

    // The flag of a group, lowercase ("-tickrate")
    internal static string OptionName(string group)
    {
        int i = group.IndexOf(' ');
        // Only the flag before the first space is used, and it is lowercased so matching ignores
        // case.
        return (i < 0 ? group : group.Substring(0, i)).ToLowerInvariant();
    }

    // A plus sign in front of exec matters: without it CS2 only reads the file
    // when somebody types the command.
    internal static bool HasExecAutoexec(IEnumerable<string> groups)
    {
        return groups.Any(g =>
        {
            var words = g.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the exact "+exec" flag counts. A bare "exec" or "-exec" does not.
            if (words.Length < 2 || !words[0].Equals("+exec", StringComparison.OrdinalIgnoreCase)) return false;
            // Accepts "autoexec", "autoexec.cfg" and either one in quotes.
            var name = words[1].Trim('"');
            return name.Equals("autoexec", StringComparison.OrdinalIgnoreCase)
                || name.Equals("autoexec.cfg", StringComparison.OrdinalIgnoreCase);
        });
    }

    // Returns app messages: Portuguese by default, English when en is true
    internal static List<LaunchAdvice> Advise(string options, bool en)
    {
        var list = new List<LaunchAdvice>();
        var groups = Groups(options);
        foreach (var g in groups)
        {
            string name = OptionName(g), text = null;
            // Every flagged option is removed by default. Only -vulkan is a notice that stays.
            bool remove = true;
            if (name == "-allow_third_party_software")
                text = AppLanguage.Pick(en, "Desliga o Modo Confiável da Valve: outros programas podem entrar no jogo, e isso pode baixar o seu Fator de Confiança. Tire, a não ser que um programa de gravação exija.", "Turns off Valve's Trusted Mode: other programs can hook into the game, which may lower your Trust Factor. Remove it unless a recording program requires it.");
            else if (name == "-high")
                text = AppLanguage.Pick(en, "Prioridade alta forçada não costuma dar FPS no CS2 e pode atrapalhar os outros programas abertos (áudio, Discord). O Modo jogo do app já dá prioridade ao jogo.", "Forced high priority rarely gives FPS in CS2 and can get in the way of other open programs (audio, Discord). The app's Game Mode already prioritizes the game.");
            else if (name == "-threads")
                text = AppLanguage.Pick(en, "O CS2 já usa todos os núcleos sozinho; fixar o número de threads pode deixar o jogo mais lento.", "CS2 already uses every core by itself; fixing the thread count can make the game slower.");
            else if (name == "-tickrate")
                text = AppLanguage.Pick(en, "Não muda nada no CS2: as partidas usam o sistema sub-tick da Valve.", "Does nothing in CS2: matches use Valve's sub-tick system.");
            else if (CsgoLeftovers.Contains(name))
                text = AppLanguage.Pick(en, "Comando do CS:GO que não faz nada no CS2.", "A CS:GO command that does nothing in CS2.");
            else if (name == "-vulkan")
            {
                remove = false;
                text = AppLanguage.Pick(en, "O jogo roda em Vulkan. O contador de FPS e o benchmark do app medem jogos em DirectX; com Vulkan eles podem ficar sem leitura.", "The game runs on Vulkan. The app's FPS counter and benchmark measure DirectX games; with Vulkan they may get no reading.");
            }
            // Option holds the whole group text, so Suggest can match it exactly.
            if (text != null) list.Add(new LaunchAdvice { Option = g, Text = text, Remove = remove });
        }
        // Suggestions for what's missing: keep what the user set, add these two
        if (!groups.Select(OptionName).Contains("-console"))
            list.Add(new LaunchAdvice { Option = "-console", Text = AppLanguage.Pick(en, "Abre o console ao iniciar: dá para conferir se o autoexec rodou.", "Opens the console at startup, so you can check that the autoexec ran.") });
        if (!HasExecAutoexec(groups))
            list.Add(new LaunchAdvice { Option = "+exec autoexec", Text = AppLanguage.Pick(en, "Faz o CS2 rodar o autoexec.cfg ao abrir. Sem isso, o que você grava no autoexec pode não valer.", "Makes CS2 run autoexec.cfg when it opens. Without it, what you save in the autoexec may not apply.") });
        return list;
    }

    // The typed options with the pointless groups dropped and the two must-be
    // suggestions appended.
    internal static string Suggest(string options)
    {
        // The language is irrelevant here: only Option and Remove are read.
        var advice = Advise(options, false);
        // Matching is on the exact group string. Two identical groups are both dropped.
        var kept = Groups(options).Where(g => !advice.Any(a => a.Remove && a.Option == g)).ToList();
        if (!kept.Select(OptionName).Contains("-console")) kept.Add("-console");
        if (!HasExecAutoexec(kept)) kept.Add("+exec autoexec");
        // Groups are joined again with single spaces, so the original spacing is not kept.
        return string.Join(" ", kept);
    }
}
