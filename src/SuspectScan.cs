using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// One finding from SuspectScan: what was matched, where it was found and how strongly it is
/// flagged. The list sorts Level 2 items first.
/// </summary>
public class SuspectItem
{
    public string Name;
    public string Path;
    public string Where;   // programs | running | startup | downloads | temp | desktop | appdata
    public string Reason;  // cheat/<palavra> | booster/<palavra> — um token só, a interface traduz
    public int Level;      // 1 menos suspeito, 2 mais suspeito
}

// Alertas de saúde do disco e resultado do teste de memória. Dados só de leitura.
static class HealthWatch
{
    // O que realmente importa: disco falhando, SSD gasto, erros não corrigidos e calor.
    // Chave estável = problema + gravidade, para avisar de novo quando o disco piora.
    internal static List<Tuple<string, string>> Alerts(DiskHealthReport report, bool en)
    {
        // Item1 is the dedup key, which is the disk name plus the problem and its tier. Item2 is
        // the text shown to the user. Fresh and Remember work only on Item1.
        List<Tuple<string, string>> alerts = new List<Tuple<string, string>>();   // chave estável + texto
        // A null report gives an empty list, not an exception, so callers can always pass the
        // result on to Fresh.
        if (report == null) return alerts;
        foreach (DiskHealthInfo d in report.Disks)
        {
            string who = string.IsNullOrEmpty(d.Name) ? AppLanguage.Pick(en, "Disco", "Disk") : d.Name;
            // Health 2 and 1 are exclusive, so a disk gets at most one health alert. Critical wins
            // over warning.
            if (d.Health == 2) alerts.Add(Tuple.Create(who + "|critico",
                AppLanguage.Format(en, "{0} está falhando (o Windows marcou como CRÍTICO). Faça backup dos seus arquivos agora.",
                    "{0} is failing (Windows marked it UNHEALTHY). Back up your files now.", who)));
            else if (d.Health == 1) alerts.Add(Tuple.Create(who + "|alerta",
                AppLanguage.Format(en, "{0} está em alerta. Faça backup e veja Saúde do disco.",
                    "{0} is in warning. Back up and check Disk health.", who)));
            // The key carries the tier "80" or "95", so crossing 95% raises a new alert even after
            // the 80% one was remembered. Going from 81% to 90% keeps the same key and stays
            // silent.
            if (d.MediaType == "SSD" && d.WearPercent != null && d.WearPercent.Value >= 80)
                alerts.Add(Tuple.Create(who + "|desgaste" + (d.WearPercent.Value >= 95 ? "95" : "80"),
                    AppLanguage.Format(en, "{0} está {1}% desgastado: perto do fim da vida útil. Planeje a troca e mantenha backup.",
                        "{0} is {1}% worn: near the end of its life. Plan a replacement and keep a backup.", who, d.WearPercent.Value)));
            // A missing counter counts as zero. With 3 read and 2 write errors the total is 5 and
            // the key ends in "erros5".
            long errors = (d.ReadErrorsUncorrected ?? 0) + (d.WriteErrorsUncorrected ?? 0);
            // The count is part of the key, so each rise in errors warns again. Math.Min caps the
            // key at "erros1000", which stops a disk that keeps losing data from flooding the
            // remembered list.
            if (errors > 0)
                alerts.Add(Tuple.Create(who + "|erros" + Math.Min(errors, 1000),
                    AppLanguage.Format(en, "{0} teve {1} erro(s) não corrigido(s): perdeu dados. Faça backup e teste o disco.",
                        "{0} had {1} uncorrected error(s): it lost data. Back up and test the disk.", who, errors)));
            // There is only one heat key per disk, so a disk that was already warned about heat is
            // not warned again while that key stays in the remembered list.
            if (d.TemperatureC != null && d.TemperatureC.Value >= 75)
                alerts.Add(Tuple.Create(who + "|quente",
                    AppLanguage.Format(en, "{0} chegou a {1} °C. Melhore a ventilação (um dissipador no M.2 ajuda).",
                        "{0} reached {1} °C. Improve the airflow (an M.2 heatsink helps).", who, d.TemperatureC.Value)));
        }
        return alerts;
    }

    // Deduplica contra o que já avisou, preservando a ordem pela qual o chamador escolheu avisar
    internal static List<Tuple<string, string>> Fresh(List<Tuple<string, string>> alerts, string warned)
    {
        // The key separator is ';'. A disk name that contains ';' would give a key that never
        // matches here. An empty or null list yields the single key "", which matches no real
        // alert.
        HashSet<string> seen = new HashSet<string>((warned ?? "").Split(';'));
        return alerts.Where(a => !seen.Contains(a.Item1)).ToList();
    }

    // Guarda só as 30 chaves mais recentes, as mais novas por último
    internal static string Remember(string warned, IEnumerable<string> keys)
    {
        // Distinct keeps the first occurrence, so a key warned again stays at its old position and
        // can age out. Reverse, Take(30), Reverse keeps the last 30 in their original order.
        return string.Join(";", (warned ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Concat(keys).Distinct().Reverse().Take(30).Reverse().ToArray());
    }
    internal static bool Due(string last, DateTime now)
    {
        DateTime t;
        // This is due when there is no record, the record cannot be parsed, or 20 or more hours
        // have passed. RoundtripKind reads back the "o" timestamps saved elsewhere. The check uses
        // 20 hours rather than 24 so that a daily check-up run slightly earlier still counts.
        return string.IsNullOrEmpty(last) || !DateTime.TryParse(last, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out t) || (now - t.ToUniversalTime()).TotalHours >= 20;
    }

    // Texto da última passagem do teste de memória
    internal static string MemoryText(int? eventId, DateTime? when, bool en)
    {
        if (eventId == null)
            return AppLanguage.Pick(en, "Teste de memória: nunca feito neste PC (ou o resultado foi apagado).",
                "Memory test: never run on this PC (or the result was cleared).");
        // If the event has no time, the date is blank and the sentence reads "Memory test of :
        // ...".
        string date = when == null ? "" : when.Value.ToString("dd/MM/yyyy");
        // Only 1202 means errors. Any other id that reaches here, which the query limits to 1201,
        // is reported as clean.
        if (eventId != 1202)
            return AppLanguage.Format(en, "Teste de memória de {0}: nenhum erro.", "Memory test of {0}: no errors.", date);
        return AppLanguage.Format(en, "Teste de memória de {0}: ERROS ENCONTRADOS. Um pente de memória está com defeito: teste um de cada vez e troque o que falhar.",
            "Memory test of {0}: ERRORS FOUND. A memory stick is defective: test them one at a time and replace the bad one.", date);
    }

    // Resultado do teste de memória: índice do evento (1201 ok, 1202 erro) e a data.
    internal static Tuple<int?, DateTime?> LastMemoryTest()
    {
        // Any failure reading the log, such as a missing channel or denied access, looks the same
        // as "never run", so the UI never shows an exception.
        try { return ReadMemoryEvent(); } catch { return Tuple.Create<int?, DateTime?>(null, null); }
    }
    private static Tuple<int?, DateTime?> ReadMemoryEvent()
    {
        // ReverseDirection reads newest first, so the first record is the most recent pass of
        // either result.
        var q = new System.Diagnostics.Eventing.Reader.EventLogQuery("System", System.Diagnostics.Eventing.Reader.PathType.LogName,
            "*[System[Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1201 or EventID=1202)]]")
            { ReverseDirection = true };
        using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(q))
        using (var rec = reader.ReadEvent())
            return rec == null ? Tuple.Create<int?, DateTime?>(null, null) : Tuple.Create<int?, DateTime?>(rec.Id, rec.TimeCreated);
    }
}

// Detector de "remédios para Windows/jogo" perigosos: cheats, "boosters" e instaladores
// de falso FPS boost, que são o jeito mais comum de levar vírus e banimento. Nunca apaga
// nada: só lista, do mais suspeito para o menos, para o usuário decidir.
static class SuspectScan
{
    /// <summary>
    /// This is the page name used for navigation, so it must match the page registered under this
    /// title.
    /// </summary>
    internal const string Page = "Programas suspeitos";

    // Palavra casa com bordas e família comum: "hack" não achava "hacks"
    static readonly System.Collections.Generic.Dictionary<string, System.Text.RegularExpressions.Regex> WordPatterns =
        new System.Collections.Generic.Dictionary<string, System.Text.RegularExpressions.Regex>(StringComparer.Ordinal);

    // Cheat/hack: quase nunca tem utilidade legítima (aparece no nome do executável ou do atalho)
    static readonly string[] Strong = { "cheat", "hack", "aimbot", "wallhack", "triggerbot", "injector", "inject",
        "spoofer", "executor", "esp", "skinchanger", "skin changer", "free robux", "robux", "vbucks", "v-bucks",
        "keygen", "crack", "activator", "kmspico", "loader", "unlocker all" };
    // "Otimizador/booster": a maioria dos falsos FPS boost traz minerador ou ladrão de senhas
    static readonly string[] Booster = { "fps boost", "fpsboost", "fps booster", "booster", "optimizer", "optimiser", "tweaker", "tweaks",
        "pc cleaner", "ram cleaner", "game booster", "ping reducer", "lag fix", "lagfix", "fps unlocker", "fps+", "boostfps" };
    // Nunca listar a si mesmo e ferramentas conhecidas (mesmo que o nome case)
    static readonly string[] AllowAlways = { "belmelix", "dalbedex", "process hacker", "processhacker", "system informer",
        "systeminformer", "winaero", "shutup10", "o&o shutup", "oosu10", "winutil", "rufus", "ventoy" };
    // Confiável só conta se a assinatura digital também responder
    static readonly string[] Allow = { "belmelix", "razer cortex", "msi afterburner", "process lasso", "nvidia", "geforce", "amd",
        "radeon", "intel", "ccleaner", "wise game booster", "advanced systemcare", "steam", "epic games", "riot", "battle.net", "ubisoft",
        "discord", "obs", "rtss", "rivatuner", "hwinfo", "cpu-z", "gpu-z", "microsoft", "windows", "defender", "malwarebytes" };

    /// <summary>
    /// Folding turns '_', '-' and '.' into spaces, so "aim_bot.exe" and "aim bot" compare the same
    /// way and word boundaries fall at those marks.
    /// </summary>
    static string Fold(string s) { return QuickSearch.Fold(s ?? "").Replace('_', ' ').Replace('-', ' ').Replace('.', ' '); }
    static bool HasWord(string text, string word)
    {
        // Os padrões ficam num cache compartilhado: a trava protege o dicionário.
        string hay = " " + Fold(text) + " ";
        string w = Fold(word);
        System.Text.RegularExpressions.Regex rx;
        // Classify can run from several scans at once. Regex objects are thread-safe to use, so
        // only building the cache needs the lock.
        lock (WordPatterns)
        {
            if (!WordPatterns.TryGetValue(w, out rx))
            {
                // Palavra curta não ganha sufixo de família ("esp" casaria em "especial"):
                // vale só a borda de letra
                rx = new System.Text.RegularExpressions.Regex(w.Length <= 3
                    ? @"(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(w) + @"(?![a-z0-9])"
                    : @"(?<![a-z0-9])" + System.Text.RegularExpressions.Regex.Escape(w) + @"(s|z|er|ers|ed|ing|eado|eada|eados|eadas)?(?![a-z])",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                WordPatterns[w] = rx;
            }
        }
        return rx.IsMatch(hay);
    }

    // Classifica um item pelo nome/atalho/caminho e pela assinatura digital do arquivo.
    // Cheat vale mesmo assinado; booster assinado não é suspeito.
    internal static SuspectItem Classify(string name, string path, string where, bool signed)
    {
        // The file name is added because a shortcut or registry name can be harmless while the
        // executable itself is not.
        string both = (name ?? "") + " " + Path.GetFileNameWithoutExtension(path ?? "");
        string folded = Fold(both);
        // The name-based checks run before any signature check. AllowAlways skips an item even
        // when it is unsigned.
        if (AllowAlways.Any(a => folded.Contains(Fold(a)))) return null;   // nós e ferramentas conhecidas boas: nunca
        // An allowlisted name that is unsigned falls through and is judged like any other name, so
        // a fake "nvidia booster.exe" still shows.
        if (Allow.Any(a => folded.Contains(Fold(a)))) { if (signed) return null; }
        string strong = Strong.FirstOrDefault(w => HasWord(both, w));
        string booster = Booster.FirstOrDefault(w => HasWord(both, w));
        if (strong == null && booster == null) return null;
        // Installed programs have no path, so no signature is available. Only cheat words count
        // for them.
        if (where == "programs" && strong == null) return null;   // no cadastro, só o que tem cara de cheat vale: a lista está cheia de "X Optimizer Addon" legítimo
        bool inDropFolder = where == "temp" || where == "downloads" || where == "desktop" || where == "appdata";
        if (strong != null)
            return new SuspectItem { Name = name, Path = path, Where = where,
                Level = (signed && !inDropFolder) ? 1 : 2, Reason = "cheat/" + strong };
        // A signed booster is not flagged. An unsigned one is Level 2 in a drop folder and Level 1
        // elsewhere.
        if (signed) return null;
        return new SuspectItem { Name = name, Path = path, Where = where,
            Level = inDropFolder ? 2 : 1, Reason = "booster/" + booster };
    }

    // O que cada sinal quer dizer, para o usuário e suporte
    internal static string ReasonText(SuspectItem s, bool en)
    {
        bool cheat = s.Reason.StartsWith("cheat/");
        // Reason has the form "cheat/word" or "booster/word". Everything after the first '/' is
        // the matched word, so "fps+" keeps its '+'.
        string word = s.Reason.Substring(s.Reason.IndexOf('/') + 1);
        string where = WhereText(s.Where, en);
        if (!cheat)
            return AppLanguage.Format(en,
                "\"Otimizador/booster\" sem assinatura digital (\"{0}\"){1}: muitos falsos boosters de FPS trazem minerador ou ladrão de senhas.",
                "Unsigned \"optimizer/booster\" (\"{0}\"){1}: many fake FPS boosters carry miners or password stealers.", word, where);
        return AppLanguage.Format(en,
            "O nome parece de cheat/hack (\"{0}\"){1}. É o jeito mais comum de pegar vírus e banimento de conta.",
            "Name looks like a cheat/hack tool (\"{0}\"){1}. These are the most common way to get viruses and account bans.", word, where);
    }

    static string WhereText(string w, bool en)
    {
        switch (w)
        {
            case "temp": return AppLanguage.Pick(en, " na pasta Temp", " in the Temp folder");
            case "downloads": return AppLanguage.Pick(en, " em Downloads", " in Downloads");
            case "desktop": return AppLanguage.Pick(en, " na Área de trabalho", " on the Desktop");
            case "appdata": return AppLanguage.Pick(en, " no AppData", " in AppData");
            case "startup": return AppLanguage.Pick(en, ", abrindo com o Windows", ", starting with Windows");
            case "running": return AppLanguage.Pick(en, ", aberto agora", ", running now");
            default: return "";   // programs: de onde veio ali e por que chama a atenção já bastam
        }
    }

    // Assinado = o arquivo traz um certificado de assinatura digital de uma cadeia confiável.
    internal static bool Signed(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            // This checks that a certificate is embedded and that its chain ends in a trusted root,
            // so "signed" here means "has a trusted signing certificate". Revocation is not looked
            // up (no network, no wait), and an expired certificate still counts, because a
            // time-stamped signature outlives it.
            X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
            if (cert == null) return false;
            using (X509Chain chain = new X509Chain())
            using (X509Certificate2 full = new X509Certificate2(cert))
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                return chain.Build(full);
            }
        }
        catch { return false; }
    }

    // Tudo o que aponta para um executável: arquivos soltos nas pastas do usuário,
    // quem abre com o Windows, programas instalados e o que está aberto agora.
    internal static List<SuspectItem> Scan()
    {
        List<SuspectItem> found = new List<SuspectItem>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The path of this program is excluded by exact match. If it cannot be read, the program
        // relies on AllowAlways.
        string self = null; try { self = System.Reflection.Assembly.GetExecutingAssembly().Location; } catch { }
        Action<string, string, string> add = delegate(string name, string path, string where)
        {
            // Items without a path, such as installed programs, are deduplicated by name.
            // Everything else is deduplicated by full path, ignoring case, so a file found in a
            // folder is not listed again as running.
            string key = string.IsNullOrEmpty(path) ? "nome:" + name : path;
            if (!seen.Add(key)) return;
            if (!string.IsNullOrEmpty(path) && self != null && string.Equals(path, self, StringComparison.OrdinalIgnoreCase)) return;
            // Só vale o custo da chamada de assinatura para o que vai aparecer
            if (Classify(name, path, where, false) == null) return;
            bool signed = !string.IsNullOrEmpty(path) && Signed(path);
            SuspectItem s = Classify(name, path, where, signed);
            if (s != null) found.Add(s);
        };

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[] {
            Tuple.Create(Path.GetTempPath(), "temp"),
            Tuple.Create(Path.Combine(home, "Downloads"), "downloads"),
            Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "desktop"),
            Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "appdata")
        };
        // The try covers each folder separately, so a folder that cannot be read does not stop the
        // others.
        foreach (var folder in folders) try
        {
            if (!Directory.Exists(folder.Item1)) continue;
            // Only the top level is read, and at most 400 matches per folder, so a huge Downloads
            // folder cannot stall the scan.
            foreach (string file in Directory.EnumerateFiles(folder.Item1, "*.*", SearchOption.TopDirectoryOnly)
                .Where(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"\.(exe|scr|bat|cmd|zip|rar|7z)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Take(400))
                add(Path.GetFileName(file), file, folder.Item2);
        }
        catch { }

        // An entry whose command cannot be parsed gets a null path and is then deduplicated by name.
        foreach (var entry in RunEntries()) add(entry.Key, ExePath(entry.Value), "startup");
        try { foreach (InstalledProgram p in Uninstallers.Read()) add(p.Name, null, "programs"); } catch { }
        // Each Process is disposed. MainModule fails for protected or 64-bit processes seen from
        // 32-bit code, and then only the name is classified.
        foreach (Process p in Process.GetProcesses()) using (p)
            try { string img = null; try { img = p.MainModule.FileName; } catch { } add(p.ProcessName, img, "running"); } catch { }
        // Level 2 comes first, then names in alphabetical order within each level.
        return found.OrderByDescending(s => s.Level).ThenBy(s => s.Name).ToList();
    }

    // Caminho do executável apontado por um "command" do Windows
    /// <summary>The startup programs of the Run keys (account, then PC): name and command.</summary>
    internal static List<KeyValuePair<string, string>> RunEntries()
    {
        var entries = new List<KeyValuePair<string, string>>();
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            try
            {
                using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) if (key != null)
                    foreach (string name in key.GetValueNames())
                        entries.Add(new KeyValuePair<string, string>(name, Convert.ToString(key.GetValue(name))));
            }
            catch { }
        return entries;
    }

    internal static string ExePath(string command)
    {
        if (string.IsNullOrEmpty(command)) return null;
        // This takes a quoted path, or a leading unquoted token that ends in ".exe". Arguments
        // after either are dropped. Anything else, such as "rundll32 x.dll", gives null.
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(command.Trim(),
            @"^""([^""]+)""|^(\S+\.exe)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }
}

// Onde atualizar chipset, áudio, rede, Wi-Fi e Bluetooth de cada fabricante
static class VendorDrivers
{
    /// <summary>
    /// These strings must match DeviceDriverInfo.Category exactly. The checks below compare against
    /// "Rede cabeada" and "Áudio" as written.
    /// </summary>
    internal static readonly string[] Categories = { "Chipset e sistema", "Áudio", "Rede cabeada", "Wi-Fi", "Bluetooth" };

    internal static List<VendorAdvice> Advise(IEnumerable<DeviceDriverInfo> drivers, string cpu, string boardUrl, DateTime now, bool en)
    {
        List<VendorAdvice> list = new List<VendorAdvice>();
        List<DeviceDriverInfo> rel = (drivers ?? new DeviceDriverInfo[0]).Where(d => Categories.Contains(d.Category)).ToList();
        // 730 days is two years. Drivers with no date are never counted as old.
        Func<DeviceDriverInfo, bool> old = d => d.Date != null && (now - d.Date.Value).TotalDays >= 730;
        Func<IEnumerable<DeviceDriverInfo>, string> names = ds => string.Join(", ", ds.Select(d =>
            d.Device + (old(d) ? AppLanguage.Pick(en, " (de ", " (from ") + d.Date.Value.Year + ")" : "")).Distinct().Take(4).ToArray());

        string vendor = App.CpuVendorOf(cpu);
        List<DeviceDriverInfo> intel = rel.Where(d => DriverCenter.VendorKey(d.Provider, d.Device) == "Intel").ToList();
        // Intel advice appears for an Intel CPU, or for Intel devices on an AMD system.
        if (vendor == "Intel" || intel.Count > 0)
            list.Add(new VendorAdvice { Title = AppLanguage.Pick(en, "Intel: Assistente de Driver e Suporte (oficial)", "Intel: Driver & Support Assistant (official)"),
                Detail = AppLanguage.Pick(en, "Atualiza chipset, Wi-Fi, Bluetooth e rede da Intel num lugar só. ", "Updates Intel chipset, Wi-Fi, Bluetooth and network in one place. ") + (intel.Count > 0 ? names(intel) : ""),
                Url = "https://www.intel.com/content/www/us/en/support/detect.html" });
        if (vendor == "AMD")
            list.Add(new VendorAdvice { Title = AppLanguage.Pick(en, "AMD: driver de chipset (oficial)", "AMD: chipset driver (official)"),
                Detail = AppLanguage.Pick(en, "Instale o \"AMD Chipset Drivers\" mais novo da sua plataforma (AM4/AM5): melhora o plano de energia do Ryzen e o uso dos núcleos.", "Install the newest \"AMD Chipset Drivers\" for your platform (AM4/AM5): it improves the Ryzen power plan and core scheduling."),
                Url = "https://www.amd.com/en/support/download/drivers.html" });
        List<DeviceDriverInfo> realtek = rel.Where(d => DriverCenter.VendorKey(d.Provider, d.Device) == "Realtek").ToList();
        List<DeviceDriverInfo> cable = realtek.Where(d => d.Category == "Rede cabeada").ToList();
        if (cable.Count > 0)
            list.Add(new VendorAdvice { Title = AppLanguage.Pick(en, "Rede Realtek (oficial)", "Realtek network (official)"),
                Detail = names(cable), Url = "https://www.realtek.com/Download/List?cate_id=584" });
        List<DeviceDriverInfo> audio = realtek.Where(d => d.Category == "Áudio").ToList();
        if (audio.Count > 0)
            list.Add(new VendorAdvice { Title = AppLanguage.Pick(en, "Áudio Realtek: fabricante da placa-mãe/notebook", "Realtek audio: motherboard/notebook maker"),
                Detail = AppLanguage.Pick(en, "O driver de áudio vem personalizado pelo fabricante do PC. ", "The audio driver comes customized by the PC maker. ") + names(audio),
                Url = boardUrl ?? "https://support.microsoft.com/windows/update-drivers-in-windows-ec62f46c-ff14-c91d-eead-d7126dc1f7b6" });
        List<DeviceDriverInfo> radio = rel.Where(d => { string v = DriverCenter.VendorKey(d.Provider, d.Device); return v == "MediaTek" || v == "Qualcomm" || v == "Broadcom"; }).ToList();
        if (radio.Count > 0)
            list.Add(new VendorAdvice { Title = AppLanguage.Pick(en, "Wi-Fi/Bluetooth: fabricante do PC ou notebook", "Wi-Fi/Bluetooth: PC or notebook maker"),
                Detail = names(radio), Url = boardUrl ?? "https://support.microsoft.com/windows/update-drivers-in-windows-ec62f46c-ff14-c91d-eead-d7126dc1f7b6" });
        // This counts every relevant old driver, not just the vendors named above.
        int oldCount = rel.Count(old);
        if (oldCount > 0)
            list.Add(new VendorAdvice { Title = AppLanguage.Format(en, "{0} driver(s) de chipset/áudio/rede com 2+ anos", "{0} chipset/audio/network driver(s) 2+ years old", oldCount),
                Detail = AppLanguage.Pick(en, "Clique primeiro em \"Atualizar todos (menos vídeo)\" abaixo; o que o Windows Update não tiver, pegue nos links oficiais acima.", "Click \"Update all (except video)\" below first; what Windows Update doesn't have, get from the official links above."),
                Url = null });
        return list;
    }
}
// Um conselho por fabricante: título, detalhe e link oficial
public class VendorAdvice { public string Title, Detail, Url; }

// Último check-up guardado no disco, para a tela inicial não precisar esperar a leitura
public class CheckupSnapshot
{
    public string When { get; set; }
    public int Bad { get; set; }
    public int Warn { get; set; }
    public string Top { get; set; }
    public string TopFix { get; set; }
}

// Um próximo passo e a página onde fazê-lo
public class NextStep { public string Text, Page; }
