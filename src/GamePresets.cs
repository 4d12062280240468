/*
 * Writes lighter video settings into the per-user settings files of three games and can bring the
 * earlier settings back. Files finds each game's files, newest first. ApplyPreset refuses to write
 * while the game runs and passes each file's text through Apply, which changes only the lines
 * whose keys are in the preset. It then copies the file into a backup folder and writes the new
 * text. Every copy is recorded in a JSON index under App.DataRoot, which ApplyPreset, Backups and
 * Restore share, and Restore writes back the oldest copy of each file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
// Os arquivos ficam na pasta do usuário. Nada de admin, nada de fora.
internal class GameConfigTarget
{
    /// <summary>
    /// Id chooses the lookup branch in Files and tags backups. Format "kv" selects the quoted-pair
    /// parser in Apply, and any other value selects the key=value parser. Processes are the names
    /// that Running looks for.
    /// </summary>
    public string Id, Name, Format, Note;
    public string[] Processes;
    public Dictionary<string, string> Preset;
}
internal class ConfigChange
{
    /// <summary>
    /// Old is the value found in the file (trimmed for ini lines) and New is the preset value.
    /// </summary>
    public string Key, Old, New;
}
internal class GameConfigBackup
{
    public string Game { get; set; }
    public string Original { get; set; }
    public string Copy { get; set; }
    /// <summary>
    /// Holds a UTC time in the round-trip "o" format, so FirstCopies can order these strings
    /// chronologically.
    /// </summary>
    public string When { get; set; }
}

internal static class GameConfigs
{
    // Valores de vídeo leves por jogo: sombras, efeitos e sombreamento no mínimo
    internal static readonly GameConfigTarget[] Targets = new[]
    {
        new GameConfigTarget {
            // The preset dictionaries ignore key case, so Apply matches a key however the game
            // capitalised it.
            Id = "cs2", Name = "Counter-Strike 2", Format = "kv",
            Processes = new[] { "cs2" },
            Note = "Sombras, partículas, oclusão e shaders no mínimo; VSync desligado e NVIDIA Reflex ligado. Sombras dinâmicas continuam ligadas (mostram inimigos).",
            Preset = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                {"setting.mat_vsync","0"},
                {"setting.r_low_latency","1"},
                {"setting.videocfg_shadow_quality","0"},
                {"setting.videocfg_particle_detail","0"},
                {"setting.videocfg_ao_detail","0"},
                {"setting.shaderquality","0"},
                {"setting.videocfg_fsr_detail","0"}
            }
        },
        new GameConfigTarget {
            Id = "valorant", Name = "VALORANT", Format = "ini",
            Processes = new[] { "VALORANT-Win64-Shipping" },
            Note = "Sombras, pós-processamento, efeitos, vegetação e sombreamento no mínimo; VSync desligado. A Riot pode trazer de volta configurações salvas na nuvem; aplique de novo se mudar.",
            Preset = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                {"sg.ShadowQuality","0"},
                {"sg.PostProcessQuality","0"},
                {"sg.EffectsQuality","0"},
                {"sg.FoliageQuality","0"},
                {"sg.ShadingQuality","0"},
                {"bUseVSync","False"}
            }
        },
        new GameConfigTarget {
            Id = "fortnite", Name = "Fortnite", Format = "ini",
            Processes = new[] { "FortniteClient-Win64-Shipping", "FortniteLauncher" },
            Note = "Sombras, iluminação global, reflexos, pós-processamento, efeitos e vegetação no mínimo; VSync e desfoque de movimento desligados; sem limite de FPS.",
            Preset = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                {"sg.ShadowQuality","0"},
                {"sg.GlobalIlluminationQuality","0"},
                {"sg.ReflectionQuality","0"},
                {"sg.PostProcessQuality","0"},
                {"sg.EffectsQuality","0"},
                {"sg.FoliageQuality","0"},
                {"sg.ShadingQuality","0"},
                {"bUseVSync","False"},
                {"bMotionBlur","False"},
                {"FrameRateLimit","0.000000"}
            }
        }
    };

    /// <summary>
    /// Captures the leading space, key, gap, value and any trailing text of a line such as
    /// \t"setting.mat_vsync"\t\t"1", so Apply can swap only the value and keep the rest exactly as
    /// it was.
    /// </summary>
    private static readonly Regex KvLine = new Regex("^(\\s*)\"([^\"]+)\"(\\s+)\"([^\"]*)\"(.*)$");

    internal static GameConfigTarget Find(string id)
    {
        // Exact, case-sensitive id match; returns null when no target matches.
        return Targets.FirstOrDefault(t => t.Id == id);
    }

    // Troca só as linhas que estão no preset, cópia pura do resto.
    // Retorna o texto novo e a lista de mudanças; texto null = formato irreconhecível.
    internal static string Apply(string text, string format, Dictionary<string, string> preset, List<ConfigChange> changes)
    {
        if (text == null) return null;
        // The capturing group keeps each line ending as its own array item, so even indexes hold
        // line text and odd ones hold the breaks: "a=1\r\nb=2" splits into "a=1", "\r\n", "b=2".
        // Appending every item rebuilds the text with its original endings.
        string[] parts = Regex.Split(text, "(\r\n|\n)");
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Length; i++)
        {
            string line = parts[i];
            // Empty lines and separators are copied unchanged.
            if (i % 2 == 0 && line.Length > 0)
            {
                if (format == "kv")
                {
                    Match m = KvLine.Match(line);
                    string want;
                    if (m.Success && preset.TryGetValue(m.Groups[2].Value, out want))
                    {
                        string old = m.Groups[4].Value;
                        // Ordinal comparison: a value equal to the preset is left alone and not
                        // reported.
                        if (old != want)
                        {
                            changes.Add(new ConfigChange { Key = m.Groups[2].Value, Old = old, New = want });
                            line = m.Groups[1].Value + "\"" + m.Groups[2].Value + "\"" + m.Groups[3].Value + "\"" + want + "\"" + m.Groups[5].Value;
                        }
                    }
                }
                else
                {
                    int eq = line.IndexOf('=');
                    string trimmed = line.TrimStart();
                    // Needs a key before '=' and skips ';' comments and '[' section headers. Keys
                    // are matched in every section.
                    if (eq > 0 && !trimmed.StartsWith(";") && !trimmed.StartsWith("["))
                    {
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1);
                        string want;
                        // The lookup uses the preset's own comparer, so a caller-built preset sets
                        // its own case rule. The value is compared trimmed, and a replaced line
                        // loses whatever followed '=': "bUseVSync= True" becomes
                        // "bUseVSync=False".
                        if (preset.TryGetValue(key, out want) && val.Trim() != want)
                        {
                            changes.Add(new ConfigChange { Key = key, Old = val.Trim(), New = want });
                            line = line.Substring(0, eq + 1) + want;
                        }
                    }
                }
            }
            sb.Append(line);
        }
        return sb.ToString();
    }

    internal static List<string> Files(GameConfigTarget t)
    {
        var list = new List<string>();
        // All three games keep their settings under the user's own folders, found from
        // LocalApplicationData or from the Steam path in the current user's registry.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            if (t.Id == "fortnite")
            {
                string f = Path.Combine(local, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
                if (File.Exists(f)) list.Add(f);
            }
            else if (t.Id == "valorant")
            {
                string dir = Path.Combine(local, "VALORANT", "Saved", "Config");
                // Each subfolder of Config may hold its own settings file, and each one found is
                // added separately.
                if (Directory.Exists(dir))
                    foreach (string d in Directory.GetDirectories(dir))
                    {
                        string f = Path.Combine(d, "Windows", "GameUserSettings.ini");
                        if (File.Exists(f)) list.Add(f);
                    }
            }
            else if (t.Id == "cs2")
            {
                // SteamPath do registro; se o jogo não está instalado na pasta da Steam, nada a fazer
                string steam = null;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                        if (k != null) steam = k.GetValue("SteamPath") as string;
                }
                catch { }
                if (!string.IsNullOrEmpty(steam))
                {
                    // SteamPath in the registry can use forward slashes, so they are turned into
                    // the system's separator before joining paths. The code then looks for one
                    // settings file per Steam user folder.
                    string ud = Path.Combine(steam.Replace('/', Path.DirectorySeparatorChar), "userdata");
                    if (Directory.Exists(ud))
                        foreach (string user in Directory.GetDirectories(ud))
                        {
                            string f = Path.Combine(user, "730", "local", "cfg", "cs2_video.txt");
                            if (File.Exists(f)) list.Add(f);
                        }
                }
            }
        }
        catch { }
        // An error during the search keeps the files found so far. Files are sorted newest write
        // first, and a file whose time can't be read sorts last.
        return list.OrderByDescending(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).ToList();
    }

    internal static bool Running(GameConfigTarget t)
    {
        // Each Process handle is disposed before returning, and the first name with a live
        // instance answers true.
        foreach (string name in t.Processes)
        {
            Process[] list = Process.GetProcessesByName(name);
            bool any = list.Length > 0;
            foreach (Process p in list) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    /// <summary>
    /// Backup copies and their index live in the app's data folder, not in the game folders.
    /// </summary>
    private static string BackupDir { get { return Path.Combine(App.DataRoot, "config-jogos"); } }
    private static string IndexPath { get { return Path.Combine(BackupDir, "copias.json"); } }

    internal static List<GameConfigBackup> Backups()
    {
        try
        {
            // A missing or unreadable index, or one that deserializes to null, gives an empty
            // list.
            if (File.Exists(IndexPath))
                return App.Json.Deserialize<List<GameConfigBackup>>(File.ReadAllText(IndexPath)) ?? new List<GameConfigBackup>();
        }
        catch { }
        return new List<GameConfigBackup>();
    }

    // O preset grava no jogo; dryRun só mostra. Cada arquivo alterado tem cópia datada.
    internal static List<string> ApplyPreset(GameConfigTarget t, bool dryRun, bool en)
    {
        return ApplyPreset(t, t.Preset, dryRun, en);
    }

    // Aceita um preset próprio (o usuário monta o dele na tela) sem tocar no
    // preset de fábrica do jogo, que serve de valor inicial para copiar
    internal static List<string> ApplyPreset(GameConfigTarget t, Dictionary<string, string> preset, bool dryRun, bool en)
    {
        // The report has one line per file path, followed by indented lines with each change or
        // the reason nothing was written.
        var report = new List<string>();
        List<string> files = Files(t);
        if (files.Count == 0)
        {
            report.Add(AppLanguage.Pick(en, "Arquivo de configuração não encontrado. Abra o jogo uma vez, mude qualquer opção de vídeo e feche.", "Settings file not found. Open the game once, change any video option and close it."));
            return report;
        }
        // A dry run still reports changes while the game runs, since it writes nothing.
        if (!dryRun && Running(t))
        {
            report.Add(AppLanguage.Format(en, "Feche o {0} antes: o jogo regrava o arquivo quando fecha.", "Close {0} first: the game rewrites the file when it closes.", t.Name));
            return report;
        }
        // Loaded once. Its Count goes into each backup name, so copies made in the same second
        // stay distinct.
        var backups = Backups();
        foreach (string file in files)
        {
            var mudancas = new List<ConfigChange>();
            string original = File.ReadAllText(file);
            // A null preset falls back to the game's built-in one.
            string novo = Apply(original, t.Format, preset ?? t.Preset, mudancas);
            report.Add(file);
            if (mudancas.Count == 0) { report.Add(AppLanguage.Pick(en, "  já está assim: nada a mudar.", "  already like this: nothing to change.")); continue; }
            foreach (ConfigChange c in mudancas) report.Add("  " + c.Key + ": " + c.Old + " → " + c.New);
            if (!dryRun)
            {
                // A read-only file is reported and skipped, and no copy is made for it.
                if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                {
                    report.Add(AppLanguage.Pick(en, "  arquivo somente leitura: não foi alterado.", "  file is read-only: not changed."));
                    continue;
                }
                Directory.CreateDirectory(BackupDir);
                // The name is <id>-<local time to the second>-<index count><original extension>,
                // and File.Copy with overwrite false throws if that name exists. The copy is made
                // before the write, so a backup exists before the file changes.
                string copia = Path.Combine(BackupDir, t.Id + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + backups.Count + Path.GetExtension(file));
                File.Copy(file, copia, false);
                backups.Add(new GameConfigBackup { Game = t.Id, Original = file, Copy = copia, When = DateTime.UtcNow.ToString("o") });
                // Any exception from reading, copying or writing ends the call before the index
                // below is written.
                AtomicStore.Write(file, novo);
            }
        }
        if (!dryRun)
        {
            Directory.CreateDirectory(BackupDir);
            // Only the last 60 entries are kept in the index, plus each file's first copy, which
            // Restore brings back. Older copies stay on disk but can no longer be restored from here.
            var firsts = new HashSet<GameConfigBackup>(FirstCopies(backups));
            // firsts holds the same object references as backups, so Contains matches by
            // reference. The filter uses positions in the full list: with 70 entries, entries 10
            // to 69 stay, plus any first copy among 0 to 9.
            AtomicStore.Write(IndexPath, App.Json.Serialize(backups.Where((b, i) => firsts.Contains(b) || i >= backups.Count - 60).ToList()));
        }
        return report;
    }

    /// <summary>The oldest copy of each file: the settings from before the first application.</summary>
    static IEnumerable<GameConfigBackup> FirstCopies(IEnumerable<GameConfigBackup> backups)
    {
        // Groups by original path ignoring case. The "o" UTC strings sort with the earliest first.
        return backups.GroupBy(b => b.Original, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderBy(b => b.When).First());
    }

    // Traz de volta a cópia mais antiga de cada arquivo, que é a configuração de
    // antes da primeira aplicação, e apaga as cópias do jogo do índice
    internal static string Restore(GameConfigTarget t, bool en)
    {
        if (Running(t)) return AppLanguage.Format(en, "Feche o {0} antes.", "Close {0} first.", t.Name);
        var backups = Backups();
        // Only copies still on disk count, so the oldest surviving copy of each file is restored.
        var firstCopies = FirstCopies(backups.Where(b => b.Game == t.Id && File.Exists(b.Copy))).ToList();
        if (firstCopies.Count == 0) return AppLanguage.Pick(en, "Nenhuma cópia guardada deste jogo.", "No saved copy for this game.");
        foreach (GameConfigBackup b in firstCopies) AtomicStore.Write(b.Original, File.ReadAllText(b.Copy));
        // All of this game's entries leave the index, even those whose copy is gone, while the
        // copy files stay on disk.
        backups.RemoveAll(b => b.Game == t.Id);
        AtomicStore.Write(IndexPath, App.Json.Serialize(backups));
        return AppLanguage.Format(en, "Configuração original de volta ({0} arquivo(s)).", "Original settings restored ({0} file(s)).", firstCopies.Count);
    }
}
