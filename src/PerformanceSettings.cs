/*
 * Builds the "Desempenho máximo" catalog. Append fills a list of WindowsSetting entries of three
 * kinds: registry toggles, read-only Present entries, and Native toggles for services, scheduled
 * tasks and system tools. Owners supplies the Item records that the Present entries point to
 * through ItemId. Small factories turn key, name and data triples into RegOp records, while En and
 * Group register Portuguese-to-English text pairs with AppLanguage as each entry is built. Some
 * entries rest on machine probes taken once while Append runs: which native codes
 * SystemTuning.Available accepts, whether BraveInstalled finds its executable, which adapters have
 * an address, and which hardware is present. Append refuses ids already in the list and then fills
 * in recommendations for a few gaming entries that were already there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

/*
 * Configurações de "performance máxima" reconhecidas pelo próprio sistema.
 * Cada caixa daqui explica o que muda e em qual política oficial ela se apoia —
 * consulta pública da Microsoft ou documentação do navegador.
 */
static class PerformanceSettings
{
    /// <summary>
    /// Panel title shared by the registry, Present and task entries built here and by every Item
    /// from Owners, where it becomes the Category. Group also registers it for translation. Only
    /// entries made through Service land on ServicesPanel instead, so services sit on their own
    /// panel while scheduled tasks and registry toggles stay on this one.
    /// </summary>
    internal const string Panel = "Desempenho máximo";
    /// <summary>
    /// Panel for every entry made by Service. Native receives it as its panel argument, and Service
    /// is the only caller here that passes it, so no other kind of entry lands on this panel.
    /// </summary>
    internal const string ServicesPanel = "Serviços";
    /// <summary>
    /// Given to every Service entry as its Source field. The constants that follow play the same
    /// role elsewhere: DocTasks for every Tasks entry, DocPower for the power plan and hibernation
    /// entries, DocMemory for memory compression, DocNetwork for the delayed-ACK entry, DocSvchost
    /// for svchost grouping and DocBackground for the Store-apps background policy.
    /// </summary>
    const string DocServices = "https://learn.microsoft.com/en-us/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server";
    const string DocTasks = "https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services";
    const string DocPower = "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/configure-power-settings";
    const string DocMemory = "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/subsystem/cache-memory-management/";
    const string DocNetwork = "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/description-tcp-features";
    const string DocSvchost = "https://learn.microsoft.com/en-us/windows/application-management/svchost-service-refactoring";
    const string DocBackground = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#letappsruninbackground";

    // Operações de registro
    static RegOp Lm(string key, string name, string data)
    {
        // DWORD value under HKEY_LOCAL_MACHINE. The data stays a decimal string, so a value beyond
        // the int range, like the one Owners writes for NetworkThrottlingIndex, passes through as
        // text to whatever applies the RegOp. Any op built here makes Registry mark its entry as
        // needing administrator rights.
        return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = data, Kind = "DWord" };
    }

    static RegOp LmText(string key, string name, string data)
    {
        // Same shape as Lm but with Kind "String", for a machine-wide value whose data must be
        // written as text rather than as a number.
        return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = data, Kind = "String" };
    }

    /// <summary>
    /// Per-user DWORD op. It is internal, unlike the other factories, so other classes can build
    /// HKEY_CURRENT_USER ops of the same shape. An entry whose ops all come from Cu, CuText or a
    /// HKEY_CURRENT_USER Drop gets its Administrator flag only from App.IsPolicy.
    /// </summary>
    internal static RegOp Cu(string key, string name, string data)
    {
        return new RegOp { Hive = "HKEY_CURRENT_USER", Key = key, Name = name, Data = data, Kind = "DWord" };
    }

    static RegOp CuText(string key, string name, string data)
    {
        // Per-user text value. The menu delay, hung-app timeout and mouse acceleration entries
        // write their numbers this way, as strings such as "400", "3000" or "6", on both of their
        // sides.
        return new RegOp { Hive = "HKEY_CURRENT_USER", Key = key, Name = name, Data = data, Kind = "String" };
    }

    static RegOp Drop(string hive, string key, string name)
    {
        // Delete marker: Delete is true and the value named by hive, key and name is to be removed
        // rather than written. Data "" and Kind "DWord" only fill the record. Most entries put a
        // Drop op on their On side, so turning the setting on goes back to the state where the
        // value is absent.
        return new RegOp { Hive = hive, Key = key, Name = name, Data = "", Kind = "DWord", Delete = true };
    }

    static RegOp DropLm(string key, string name)
    {
        // HKEY_LOCAL_MACHINE shorthand for Drop. It is used for the machine-wide policy values and
        // for the per-adapter TcpAckFrequency values, so any entry using it also needs
        // administrator rights through Registry.
        return Drop("HKEY_LOCAL_MACHINE", key, name);
    }

    static void Group(string pt, string en)
    {
        // Registers the title pair, then the same pair upper-cased with the invariant culture, so
        // an upper-case rendering of a group title also finds its English text. For example, "Rede
        // e latência" also registers "REDE E LATÊNCIA" → "NETWORK AND LATENCY". Accented letters
        // are upper-cased by the culture rules and not left as they were.
        AppLanguage.Register(pt, en);
        AppLanguage.Register(pt.ToUpperInvariant(), en.ToUpperInvariant());
    }

    static WindowsSetting En(WindowsSetting s, string name, string summary)
    {
        // Registers the entry's own Portuguese Name and Summary as keys for the English texts,
        // then returns the same object so a constructor call can be wrapped inline inside
        // added.Add. If s.Name or s.Summary is changed after this call, the registered key still
        // holds the old text.
        AppLanguage.Register(s.Name, name);
        AppLanguage.Register(s.Summary, summary);
        return s;
    }

    // Construtores por tipo
    static WindowsSetting Registry(string id, string group, string name, string summary, string risk, RegOp[] on, RegOp[] off, string recommended, string source, string technical, string[] aliases)
    {
        // Administrator is decided from both op lists together: one HKEY_LOCAL_MACHINE op on
        // either side, or any op that App.IsPolicy accepts, is enough. on and off must both be
        // non-null arrays, because Concat is called on them, while a null aliases becomes an empty
        // array. For example, set-perf-startup-delay has only HKEY_CURRENT_USER ops, so its flag
        // rests entirely on App.IsPolicy.
        return new WindowsSetting
        {
            Id = id, Panel = Panel, Group = group, Name = name, Summary = summary, Risk = risk,
            On = on, Off = off, Recommended = recommended, Source = source, Technical = technical,
            Aliases = aliases ?? new string[0],
            Administrator = on.Concat(off).Any(o => o.Hive == "HKEY_LOCAL_MACHINE" || App.IsPolicy(o))
        };
    }

    // Mede o que o Windows já faz no estado padrão; jamais escreve.
    static WindowsSetting Present(string id, string owner, string group, string name, string summary,
        string risk, string recommended, string source, string technical, string[] aliases)
    {
        // No On or Off ops are set here: the entry only reports state, and ItemId names the Owners
        // item whose single registry op stands for the off side, hence OwnerOn = false. DefaultOn
        // and OppositeIsWindowsDefault start as true. Administrator is fixed to true, which
        // matches every owner op being under HKEY_LOCAL_MACHINE. Later in Append, the
        // network-throttling entry gets On ops and has OppositeIsWindowsDefault cleared.
        return new WindowsSetting
        {
            Id = id, ItemId = owner, OwnerOn = false, Panel = Panel, Group = group, Name = name,
            Summary = summary, Risk = risk, Source = source, Technical = technical,
            DefaultOn = true, OppositeIsWindowsDefault = true, Recommended = recommended,
            Aliases = aliases ?? new string[0], Administrator = true
        };
    }

    // Toggle que chama utilitários nativos do próprio Windows, com 0/1 simples
    // para o backup consolidado.
    static WindowsSetting Native(string id, string panel, string group, string name, string summary,
        string risk, string recommended, string source, string technical, string[] aliases,
        string missing, params string[] codes)
    {
        // Keeps only the codes that SystemTuning.Available accepts. If none pass, every code is
        // kept anyway and the missing text becomes the unavailability reason, so the entry still
        // carries its full toggle data. If at least one passes, the reason is null. For example, a
        // Service call with two services where only the first code passes yields one code and no
        // reason.
        string[] supported = codes.Where(SystemTuning.Available).ToArray();
        string[] active = supported.Length > 0 ? supported : codes;
        // Computed once here and captured by the Availability lambda. Availability therefore
        // reflects the machine at the moment the catalog was built, not the moment the delegate is
        // later called, and a service installed afterwards stays reported as missing until Append
        // runs again.
        string reason = supported.Length > 0 ? null : missing;
        // Each kept code gets a NativeSaved with After "1" on the on side and "0" on the off side,
        // in the same order, which gives the consolidated backup a plain 0/1 per code.
        // Administrator and DefaultOn are set to true here. Callers that need otherwise overwrite
        // DefaultOn right after the Add, as the svchost grouping and power plan entries do.
        return new WindowsSetting
        {
            Id = id, Panel = panel, Group = group, Name = name, Summary = summary, Risk = risk,
            Recommended = recommended, Source = source, Technical = technical,
            Aliases = aliases ?? new string[0], Administrator = true, DefaultOn = true,
            Availability = () => reason,
            NativeOn = active.Select(c => new NativeSaved { Code = c, After = "1" }).ToArray(),
            NativeOff = active.Select(c => new NativeSaved { Code = c, After = "0" }).ToArray()
        };
    }

    /// <summary>
    /// Builds a Native entry on ServicesPanel with DocServices as its source. The service names
    /// play three roles: they are listed in the technical text, passed as search aliases, and
    /// mapped through SystemTuning.ServiceCode to the native codes. For example, ("WerSvc",
    /// "wercplsupport") gives the text "Serviço(s): WerSvc, wercplsupport · …", two aliases and two
    /// codes.
    /// </summary>
    static WindowsSetting Service(string id, string group, string name, string summary,
        string risk, string recommended, params string[] services)
    {
        string svcList = string.Join(", ", services);
        return Native(id, ServicesPanel, group, name, summary, risk, recommended, DocServices,
            "Serviço(s): " + svcList + " · DESATIVAR = inicialização Desativada e parada imediata · ATIVAR = inicialização anterior guardada no backup (ou o padrão do Windows)",
            services, "Serviço não instalado neste PC.",
            services.Select(SystemTuning.ServiceCode).ToArray());
    }

    /// <summary>
    /// Each task path becomes a native code through SystemTuning.TaskCode, and its last segment
    /// becomes a search alias. All task entries share the group "Tarefas agendadas em segundo
    /// plano", risk "opcional", Panel and DocTasks. The full paths are joined with " · " into the
    /// technical text, so the text lists every path even when Native later keeps only some of the
    /// codes.
    /// </summary>
    static WindowsSetting Tasks(string id, string name, string summary, string recommended, params string[] paths)
    {
        // The alias is the text after the last backslash, so
        // "\Microsoft\Windows\Maps\MapsUpdateTask" gives "MapsUpdateTask". A path with no
        // backslash gives LastIndexOf -1, so Substring(0) keeps the whole string, and a path
        // ending in a backslash gives an empty alias.
        string[] tasks = paths.Select(p => p.Substring(p.LastIndexOf('\\') + 1)).ToArray();
        return Native(id, Panel, "Tarefas agendadas em segundo plano", name, summary, "opcional",
            recommended, DocTasks,
            "Agendador de Tarefas: " + string.Join(" · ", paths) + " · DESATIVAR desabilita a tarefa; ATIVAR habilita de novo",
            tasks, "Tarefas não existem nesta versão do Windows.",
            paths.Select(SystemTuning.TaskCode).ToArray());
    }

    // Item de origem de um ajuste Present: o lado desligado, que grava o que a linha técnica do
    // ajuste diz.
    static Item Owner(string id, string group, string risk, string name, string english, string source, params RegOp[] ops)
    {
        // Registers the Portuguese title for translation, then builds a registry Item whose
        // Operations are exactly the given ops. Review, notes, conflicts, targets and the native
        // list are empty arrays, and Asset, Hash, Text and Blocked are empty strings, rather than
        // null. The item is available, manually allowed and eligible, but DefaultSelected is
        // false. ReviewLevel carries the risk, Path the group and Url the source.
        AppLanguage.Register(name, english);
        return new Item
        {
            Id = id, Name = name, ReviewTitle = name, Category = Panel, Path = group, Mode = "Registro", Type = "Registro",
            ActionCode = "feature", Available = true, ManualAllowed = true, MaxEligible = true, DefaultSelected = false,
            ReviewLevel = risk, Review = new string[0], Notes = new string[0], Conflicts = new string[0], SameTargets = new string[0],
            Operations = ops, DesiredNative = new NativeSaved[0], Asset = "", Hash = "", Text = "", Url = source, Blocked = ""
        };
    }

    // Os itens de origem para os quais os ajustes Present apontam (ItemId).
    internal static List<Item> Owners()
    {
        // Builds a fresh list on each call, one Item for each Present entry in Append. Each id
        // here must match, character for character, the owner argument given to Present (for
        // example "v5-native-edge-startupboost" for state-perf-edge-boost); otherwise that entry's
        // ItemId has no matching item in this list. Each item carries a single HKEY_LOCAL_MACHINE
        // DWORD op.
        return new List<Item>
        {
            Owner("v5-native-delivery-no-peers", "Processos em segundo plano", "opcional",
                "Otimização de Entrega: só HTTP, sem enviar atualizações a outros PCs", "Delivery Optimization: HTTP only, no sending updates to other PCs",
                "https://learn.microsoft.com/en-us/windows/deployment/do/waas-delivery-optimization-reference#download-mode",
                Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization", "DODownloadMode", "0")),
            Owner("v5-native-edge-startupboost", "Processos em segundo plano", "opcional",
                "Edge: desligar a inicialização acelerada", "Edge: turn off startup boost",
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/StartupBoostEnabled",
                Lm("SOFTWARE\\Policies\\Microsoft\\Edge", "StartupBoostEnabled", "0")),
            Owner("v5-native-edge-background", "Processos em segundo plano", "opcional",
                "Edge: não rodar depois de fechado", "Edge: do not run after closing",
                "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/BackgroundModeEnabled",
                Lm("SOFTWARE\\Policies\\Microsoft\\Edge", "BackgroundModeEnabled", "0")),
            Owner("v5-native-chrome-background", "Processos em segundo plano", "opcional",
                "Chrome: não rodar depois de fechado", "Chrome: do not run after closing",
                "https://chromeenterprise.google/policies/background-mode-enabled/",
                Lm("SOFTWARE\\Policies\\Google\\Chrome", "BackgroundModeEnabled", "0")),
            Owner("pack-b735bf30fb1a", "Processador e energia", "opcional",
                "CPU: não frear apps em segundo plano (Power Throttling)", "CPU: do not throttle background apps (Power Throttling)",
                "https://learn.microsoft.com/en-us/windows/win32/procthread/quality-of-service",
                Lm("SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling", "PowerThrottlingOff", "1")),
            // 0xFFFFFFFF em NetworkThrottlingIndex é o valor que o MMCSS documenta para rede sem limite.
            Owner("opt-disablenetworkthrottling", "Rede e latência", "avançado",
                "Rede: sem limite enquanto toca áudio ou vídeo", "Network: no throttling while audio or video plays",
                "https://learn.microsoft.com/en-us/windows/win32/procthread/multimedia-class-scheduler-service",
                Lm("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "NetworkThrottlingIndex", "4294967295"))
        };
    }

    // Existe o Brave neste PC? Verificação leve, sem registro de desinstalação.
    internal static bool BraveInstalled()
    {
        // Looks for the fixed relative path under the 64-bit Program Files folder, the 32-bit
        // Program Files folder and the per-user local application data folder, and returns true at
        // the first hit. GetFolderPath returns an empty string for a folder that does not exist,
        // which the Length check skips.
        foreach (string root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        })
        {
            // An exception from one root is swallowed and the next root is tried, so the method
            // answers false instead of throwing when every root fails.
            try
            {
                if (root.Length > 0 && File.Exists(Path.Combine(root, "BraveSoftware\\Brave-Browser\\Application\\brave.exe")))
                    return true;
            }
            catch { }
        }
        return false;
    }

    // Adaptadores TCP/IP com endereço distinto de zero agora.
    static string[] ActiveInterfaces()
    {
        // Reads the per-adapter TCP/IP keys from the 64-bit registry view, so a 32-bit process
        // sees the same Interfaces tree as a 64-bit one. The catch sits outside the loop, so any
        // exception ends the scan and returns, sorted, only the adapters found before it.
        List<string> found = new List<string>();
        try
        {
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hive.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces", false))
            {
                // A missing Interfaces key yields an empty array, and Append then leaves the
                // delayed-ACK entry out entirely.
                if (key == null) return new string[0];
                foreach (string name in key.GetSubKeyNames())
                {
                    using (RegistryKey adapter = key.OpenSubKey(name, false))
                    {
                        // The subkey is opened before the name test. A null open, or a name that
                        // does not begin with "{", is skipped, and the using block still disposes
                        // whatever was opened.
                        if (adapter == null || !name.StartsWith("{")) continue;
                        string dhcp = adapter.GetValue("DhcpIPAddress") as string;
                        string[] fixedList = adapter.GetValue("IPAddress") as string[];
                        bool active = (!string.IsNullOrEmpty(dhcp) && dhcp != "0.0.0.0")
                            || (fixedList != null && fixedList.Any(a => !string.IsNullOrEmpty(a) && a != "0.0.0.0"));
                        if (active) found.Add(name);
                    }
                }
            }
        }
        catch { }
        // Sorted by ordinal, case-insensitive comparison, so the per-adapter op lists and the
        // adapter count in the delayed-ACK text come out in the same order on every run, whatever
        // order the registry enumerates the subkeys in.
        return found.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    static long RamGb()
    {
        long kb;
        // Parses the same threshold string that the svchost entry prints and turns kilobytes into
        // whole gigabytes by integer division by 1,048,576, so the result is truncated: "16777216"
        // gives 16 and "8388607" gives 7. A string that is empty or not a valid long gives 8.
        return long.TryParse(SystemTuning.RamThresholdKb(), out kb) ? kb / (1024 * 1024) : 8;
    }

    // ---- Catálogo ----
    internal static void Append(List<WindowsSetting> list)
    {
        // Every entry is first collected in added, so the hardware tweaks and the duplicate-id
        // check run over this batch before anything reaches list. Several steps patch the entry
        // just added through added[added.Count - 1], so each patch must come directly after the
        // Add it belongs to; putting a new Add between them would move the patch onto the wrong
        // entry.
        List<WindowsSetting> added = new List<WindowsSetting>();
        // Title pairs are registered before any entry is built. Each group string here must match
        // the group text passed to the entries below exactly, accents included, because only these
        // exact strings get a registered English pair.
        Group(Panel, "Maximum performance");
        Group("Processos em segundo plano", "Background processes");
        Group("Resposta do sistema", "System responsiveness");
        Group("Processador e energia", "Processor and power");
        Group("Memória e disco", "Memory and disk");
        Group("Rede e latência", "Network and latency");
        Group("Tarefas agendadas em segundo plano", "Background scheduled tasks");
        Group("Telemetria e diagnóstico", "Telemetry and diagnostics");
        Group("Desempenho em segundo plano", "Background performance");
        Group("Xbox e jogos", "Xbox and gaming");
        Group("Impressão e digitalização", "Printing and scanning");
        Group("Rede e compartilhamento", "Network and sharing");
        Group("Sincronização e dispositivos", "Sync and devices");
        Group("Recursos pouco usados", "Rarely used features");
        Group("Atualizadores de navegadores", "Browser updaters");
        Group("Telemetria de fabricantes", "Manufacturer telemetry");

        // ---- Processos em segundo plano ----
        string ram = SystemTuning.RamThresholdKb();
        // Native toggle with the single code "svchost" and the missing text "Indisponível.". The
        // technical text embeds ram, the string read from SystemTuning.RamThresholdKb while Append
        // runs, so the KB figure shown is fixed when the catalog is built and does not change with
        // later reads.
        added.Add(En(Native("set-perf-svchost-group", Panel, "Processos em segundo plano",
            "Agrupar serviços do Windows em menos processos",
            "Faz o Windows voltar a juntar os serviços em poucos svchost.exe, como faz em PCs com pouca RAM. Reduz dezenas de processos no Gerenciador de Tarefas e um pouco de memória. Em troca, a falha de um serviço pode derrubar os outros do mesmo grupo. Vale depois de reiniciar.",
            "opcional", "ligado", DocSvchost,
            "HKLM\\SYSTEM\\CurrentControlSet\\Control · SvcHostSplitThresholdInKB (ligado = limite ≥ RAM instalada, gravado " + ram + " KB · desligado = valor anterior do backup ou padrão 3670016)",
            new[] { "svchost", "SvcHostSplitThresholdInKB", "processos", "reduzir processos" }, "Indisponível.",
            "svchost"), "Group Windows services into fewer processes",
            "Makes Windows group services into a few svchost.exe processes again, as it does on low-RAM PCs. Removes dozens of processes from Task Manager and saves some memory. In exchange, a failing service can take down the others in its group. Takes effect after restarting."));
        // Native sets DefaultOn to true for every entry it builds; this entry overrides it to
        // false and then flags a restart. Both patches depend on the svchost entry still being the
        // last item in added at this point.
        added[added.Count - 1].DefaultOn = false;
        added[added.Count - 1].Restart = true;

            // Turning on deletes the LetAppsRunInBackground policy value, and turning off writes
            // 2. Because both sides are under HKEY_LOCAL_MACHINE, Registry marks the entry as
            // needing administrator rights. The recommendation is "desligado", so the recommended
            // state is the one where the policy value is present.
            added.Add(En(Registry("set-perf-background-apps", "Processos em segundo plano",
            "Apps da Microsoft Store em segundo plano",
            "Permite que apps da Store (WhatsApp, Teams, Clima, Fotos, Xbox, Mail, Vincular ao Celular…) continuem rodando e baixando dados com a janela fechada. Desligado, eles só trabalham quando abertos: o WhatsApp da Microsoft Store, por exemplo, deixa de avisar mensagens e chamadas com a janela fechada. Não afeta programas comuns (.exe).",
            "opcional",
            new[] { DropLm("SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy", "LetAppsRunInBackground") },
            new[] { Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy", "LetAppsRunInBackground", "2") },
            "desligado", DocBackground,
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy · LetAppsRunInBackground (apagar = cada app decide · 2 = bloqueado)",
            new[] { "LetAppsRunInBackground", "segundo plano", "background apps" }
        ), "Microsoft Store apps in the background",
            "Lets Store apps (WhatsApp, Teams, Weather, Photos, Xbox, Mail, Phone Link…) keep running and downloading data with the window closed. Off, they only work while open: the Microsoft Store WhatsApp, for example, stops alerting you to messages and calls with the window closed. Regular programs (.exe) are not affected."));
        // Read-only state entry. Its owner id "v5-native-delivery-no-peers" must stay in step with
        // the matching Owners item, which writes DODownloadMode 0; this entry carries no ops of
        // its own.
        added.Add(En(Present("state-perf-delivery", "v5-native-delivery-no-peers",
            "Processos em segundo plano", "Enviar atualizações para outros PCs (Otimização de Entrega)",
            "O Windows usa sua internet e seu disco para repassar pedaços de atualizações a outros computadores. Desligado, as atualizações vêm só dos servidores da Microsoft, sem upload e com menos atividade em segundo plano.",
            "opcional", "desligado", "https://learn.microsoft.com/en-us/windows/deployment/do/waas-delivery-optimization-reference#download-mode",
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization · DODownloadMode (apagar = padrão · 0 = só HTTP)",
            new[] { "DODownloadMode", "Delivery Optimization", "DoSvc" }), "Send updates to other PCs (Delivery Optimization)",
            "Windows uses your internet connection and disk to pass update pieces to other computers. Off, updates come only from Microsoft servers, with no upload and less background activity."));
        // Same pattern as the delivery entry: the owner item "v5-native-edge-startupboost" writes
        // StartupBoostEnabled 0. The aliases let a search for the policy value name or the browser
        // name find the entry.
        added.Add(En(Present("state-perf-edge-boost", "v5-native-edge-startupboost",
            "Processos em segundo plano", "Inicialização acelerada do Microsoft Edge",
            "O Edge deixa processos abertos desde o login para abrir mais rápido. Desligado, esses processos saem da memória; só a primeira abertura do Edge fica um pouco mais lenta.",
            "opcional", "desligado", "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/StartupBoostEnabled",
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge · StartupBoostEnabled (apagar = padrão · 0 = desligado)",
            new[] { "StartupBoostEnabled", "Edge" }), "Microsoft Edge startup boost",
            "Edge keeps processes open from sign-in so it opens faster. Off, those processes leave memory; only Edge's first launch gets a little slower."));
        // The owner "v5-native-edge-background" writes BackgroundModeEnabled 0 under the browser's
        // policy key. The value name is the same as in the next two entries, but each lives under
        // a different policy key.
        added.Add(En(Present("state-perf-edge-background", "v5-native-edge-background",
            "Processos em segundo plano", "Edge rodando depois de fechado",
            "Extensões e apps do Edge continuam rodando depois que você fecha a última janela. Desligado, fechar o Edge encerra todos os processos dele.",
            "opcional", "desligado", "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/BackgroundModeEnabled",
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge · BackgroundModeEnabled (apagar = padrão · 0 = desligado)",
            new[] { "BackgroundModeEnabled", "Edge" }), "Edge running after closing",
            "Edge extensions and apps keep running after you close the last window. Off, closing Edge ends all of its processes."));
        // The owner "v5-native-chrome-background" writes the same BackgroundModeEnabled 0, under
        // its own vendor policy key, and the recommendation is "desligado" as for the other
        // browser entries.
        added.Add(En(Present("state-perf-chrome-background", "v5-native-chrome-background",
            "Processos em segundo plano", "Chrome rodando depois de fechado",
            "Extensões e apps do Chrome continuam rodando depois que você fecha a última janela. Desligado, fechar o Chrome encerra todos os processos dele.",
            "opcional", "desligado", "https://chromeenterprise.google/policies/background-mode-enabled/",
            "HKLM\\SOFTWARE\\Policies\\Google\\Chrome · BackgroundModeEnabled (apagar = padrão · 0 = desligado)",
            new[] { "BackgroundModeEnabled", "Chrome" }), "Chrome running after closing",
            "Chrome extensions and apps keep running after you close the last window. Off, closing Chrome ends all of its processes."));
        // Probed once and captured by the two entries below. Installing or removing the program is
        // only noticed the next time Append runs.
        bool brave = BraveInstalled();
        // Unlike the other browser background entries, this one is a plain Registry toggle with
        // its own ops and no owner item: on deletes BackgroundModeEnabled and off writes 0 under
        // the policy key.
        added.Add(En(Registry("set-perf-brave-background", "Processos em segundo plano",
            "Brave rodando depois de fechado",
            "Extensões e apps do Brave continuam rodando depois que você fecha a última janela. Desligado, fechar o Brave encerra todos os processos dele.",
            "opcional",
            new[] { DropLm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BackgroundModeEnabled") },
            new[] { Lm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BackgroundModeEnabled", "0") },
            "desligado", "https://support.brave.com/hc/en-us/articles/360039248271-Group-Policy",
            "HKLM\\SOFTWARE\\Policies\\BraveSoftware\\Brave · BackgroundModeEnabled (apagar = padrão · 0 = desligado)",
            new[] { "BackgroundModeEnabled", "Brave" }
        ), "Brave running after closing", "Brave extensions and apps keep running after you close the last window. Off, closing Brave ends all of its processes."));
        // Replaces the entry's availability with a reason string when the executable was not
        // found. A null result means available, the same convention Native's delegate uses.
        added[added.Count - 1].Availability = () => brave ? null : "Brave não está instalado neste PC.";
        // On removes four policy values. Off writes the three "…Disabled" values as 1 and the
        // single "…Enabled" value as 0, so every feature ends up off despite the opposite wording
        // of the names. Recommended is empty, so no recommendation is attached.
        added.Add(En(Registry("set-perf-brave-extras", "Processos em segundo plano",
            "Rewards, Carteira, VPN e Leo do Brave",
            "Os recursos extras do Brave: anúncios recompensados, carteira de criptomoedas, VPN paga e o assistente Leo. Desligados, somem da interface e param de rodar em segundo plano. A navegação e as extensões continuam iguais.",
            "opcional",
            new[] { DropLm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveRewardsDisabled"),
                    DropLm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveWalletDisabled"),
                    DropLm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveVPNDisabled"),
                    DropLm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveAIChatEnabled") },
            new[] { Lm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveRewardsDisabled", "1"),
                    Lm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveWalletDisabled", "1"),
                    Lm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveVPNDisabled", "1"),
                    Lm("SOFTWARE\\Policies\\BraveSoftware\\Brave", "BraveAIChatEnabled", "0") },
            "", "https://support.brave.com/hc/en-us/articles/360039248271-Group-Policy",
            "HKLM\\SOFTWARE\\Policies\\BraveSoftware\\Brave · BraveRewardsDisabled, BraveWalletDisabled, BraveVPNDisabled (1) e BraveAIChatEnabled (0); apagar devolve o padrão",
            new[] { "Brave", "Rewards", "Wallet", "Leo" }
        ), "Brave Rewards, Wallet, VPN and Leo", "Brave's extra features: rewarded ads, crypto wallet, paid VPN and the Leo assistant. Off, they disappear from the interface and stop running in the background. Browsing and extensions stay the same."));
        // Same availability rule as the previous entry, reusing the single brave result, so both
        // entries are reported unavailable together.
        added[added.Count - 1].Availability = () => brave ? null : "Brave não está instalado neste PC.";
        // Both ops sit under HKEY_CURRENT_USER, so this entry's Administrator flag comes only from
        // App.IsPolicy. On deletes both Serialize values and off writes 0 to each; the two values
        // always move together.
        added.Add(En(Registry("set-perf-startup-delay", "Processos em segundo plano",
            "Esperar antes de abrir os apps da inicialização",
            "O Windows segura por alguns segundos os programas que abrem junto com o sistema, para priorizar a área de trabalho. Desligado, eles abrem assim que você entra — em SSD o PC costuma ficar pronto mais cedo.",
            "opcional",
            new[] { Drop("HKEY_CURRENT_USER", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "StartupDelayInMSec"), Drop("HKEY_CURRENT_USER", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "WaitForIdleState") },
            new[] { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "StartupDelayInMSec", "0"), Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize", "WaitForIdleState", "0") },
            "", "https://learn.microsoft.com/en-us/windows/win32/setupapi/run-and-runonce-registry-keys",
            "HKCU\\...\\Explorer\\Serialize · StartupDelayInMSec e WaitForIdleState (apagar = espera padrão · 0 = sem espera)",
            new[] { "StartupDelayInMSec", "inicialização", "startup delay" }
        ), "Wait before opening startup apps",
            "Windows holds programs that start with the system for a few seconds to prioritize the desktop. Off, they open as soon as you sign in — on an SSD the PC is usually ready sooner."));

        // Per-user policy key. On deletes DisableSearchBoxSuggestions and off writes 1: the value
        // holds 1 when suggestions are disabled, so the toggle's off side is the side where data
        // is written.
        added.Add(En(Registry("state-search-suggestions", "Processos em segundo plano",
            "Sugestões da web na pesquisa do Windows",
            "A caixa de pesquisa do menu Iniciar e da barra de tarefas busca sugestões e resultados do Bing enquanto você digita e guarda as pesquisas recentes. Desligado, ela deixa de mostrar essas sugestões; apps, arquivos e configurações continuam sendo encontrados.",
            "opcional",
            new[] { Drop("HKEY_CURRENT_USER", "Software\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions") },
            new[] { Cu("Software\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions", "1") },
            "", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-windowsexplorer#disablesearchboxsuggestions",
            "HKCU\\Software\\Policies\\Microsoft\\Windows\\Explorer · DisableSearchBoxSuggestions (apagar = padrão · 1 = desligado)",
            new[] { "DisableSearchBoxSuggestions", "Bing", "pesquisa", "search" }
        ), "Web suggestions in Windows search",
            "The Start menu and taskbar search box fetches Bing suggestions and results as you type and keeps your recent searches. Off, it stops showing those suggestions; apps, files and settings are still found."));
        // Machine-wide policy. On removes AllowNewsAndInterests and off writes 0, so turning the
        // widgets off is what creates the value, and the HKEY_LOCAL_MACHINE op makes the entry
        // need administrator rights.
        added.Add(En(Registry("set-taskbar-widgets", "Processos em segundo plano",
            "Widgets do Windows",
            "O painel de widgets com notícias, clima e anúncios, que fica rodando mesmo sem você abrir. Desligado, o painel e o botão da barra de tarefas somem e os processos dele não rodam.",
            "opcional",
            new[] { DropLm("SOFTWARE\\Policies\\Microsoft\\Dsh", "AllowNewsAndInterests") },
            new[] { Lm("SOFTWARE\\Policies\\Microsoft\\Dsh", "AllowNewsAndInterests", "0") },
            "", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-newsandinterests#allownewsandinterests",
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Dsh · AllowNewsAndInterests (apagar = padrão · 0 = desligado)",
            new[] { "AllowNewsAndInterests", "Widgets", "notícias e interesses" }
        ), "Windows Widgets",
            "The widgets board with news, weather and ads, which keeps running even when you do not open it. Off, the board and its taskbar button go away and its processes do not run."));
        // Same shape as the widgets entry: EnableMmx is deleted when on and set to 0 when off,
        // under the machine-wide System policy key.
        added.Add(En(Registry("state-phone-link", "Processos em segundo plano",
            "Vincular ao Celular",
            "Mantém o PC ligado ao celular para notificações, mensagens, chamadas e fotos. Desligado, o Windows não vincula o celular a este PC e o Vincular ao Celular para de rodar em segundo plano.",
            "opcional",
            new[] { DropLm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "EnableMmx") },
            new[] { Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "EnableMmx", "0") },
            "", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-connectivity#allowphonepclinking",
            "HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\System · EnableMmx (apagar = padrão · 0 = desligado)",
            new[] { "EnableMmx", "Phone Link", "Your Phone", "celular" }
        ), "Phone Link",
            "Keeps the PC linked to your phone for notifications, messages, calls and photos. Off, Windows does not link the phone to this PC and Phone Link stops running in the background."));
        // Per-user policy: on deletes TurnOffWindowsCopilot and off writes 1. As with search
        // suggestions, data 1 means the feature is off.
        added.Add(En(Registry("state-copilot", "Processos em segundo plano",
            "Copilot do Windows",
            "O assistente de IA da Microsoft, que fica carregado em segundo plano. Desligado, o Copilot do Windows some e não roda mais.",
            "opcional",
            new[] { Drop("HKEY_CURRENT_USER", "Software\\Policies\\Microsoft\\Windows\\WindowsCopilot", "TurnOffWindowsCopilot") },
            new[] { Cu("Software\\Policies\\Microsoft\\Windows\\WindowsCopilot", "TurnOffWindowsCopilot", "1") },
            "", "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#turnoffwindowscopilot",
            "HKCU\\Software\\Policies\\Microsoft\\Windows\\WindowsCopilot · TurnOffWindowsCopilot (apagar = padrão · 1 = desligado)",
            new[] { "TurnOffWindowsCopilot", "Copilot", "IA" }
        ), "Windows Copilot",
            "Microsoft's AI assistant, kept loaded in the background. Off, Windows Copilot goes away and no longer runs."));

        // ---- Resposta do sistema ----
        added.Add(En(Registry("set-perf-menu-delay", "Resposta do sistema",
            "Atraso ao abrir menus",
            "O Windows espera 400 ms antes de abrir submenus e menus em cascata. Desligado, eles abrem na hora — a interface parece bem mais rápida.",
            "opcional",
            new[] { CuText("Control Panel\\Desktop", "MenuShowDelay", "400") },
            new[] { CuText("Control Panel\\Desktop", "MenuShowDelay", "0") },
            "desligado", "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
            "HKCU\\Control Panel\\Desktop · MenuShowDelay (400 = padrão · 0 = sem espera)",
            new[] { "MenuShowDelay", "menus" }), "Delay before opening menus",
            "Windows waits 400 ms before opening submenus and cascading menus. Off, they open instantly — the interface feels much faster."));
        // On deletes both per-user values so Windows falls back to its own timeouts, and off
        // writes "3000" and "5000" as text. The technical text states the defaults as 5000/20000
        // ms only for display; the code never writes those numbers.
        added.Add(En(Registry("set-perf-hung-apps", "Resposta do sistema",
            "Paciência longa com apps travados",
            "O Windows espera 5 segundos para marcar um app como \"Não está respondendo\" e até 20 segundos para fechar apps ao desligar. Desligado, espera 3 s e 5 s: travamentos são detectados antes e o desligamento fica mais rápido. Apps ainda perguntam se querem salvar.",
            "opcional",
            new[] { Drop("HKEY_CURRENT_USER", "Control Panel\\Desktop", "HungAppTimeout"), Drop("HKEY_CURRENT_USER", "Control Panel\\Desktop", "WaitToKillAppTimeout") },
            new[] { CuText("Control Panel\\Desktop", "HungAppTimeout", "3000"), CuText("Control Panel\\Desktop", "WaitToKillAppTimeout", "5000") },
            "desligado", "https://learn.microsoft.com/en-us/windows/win32/win7appqual/preventing-hangs-in-windows-applications",
            "HKCU\\Control Panel\\Desktop · HungAppTimeout e WaitToKillAppTimeout (apagar = 5000/20000 ms · 3000/5000 ms)",
            new[] { "HungAppTimeout", "WaitToKillAppTimeout", "travado", "não está respondendo" }), "Long patience with hung apps",
            "Windows waits 5 seconds before marking an app as \"Not responding\" and up to 20 seconds to close apps at shutdown. Off, it waits 3 s and 5 s: hangs are detected sooner and shutdown is faster. Apps still ask to save."));
        // Flags the hung-apps entry, still the last one in added, as needing a sign-out.
        added[added.Count - 1].SignOut = true;
        // Unlike most entries, on deletes nothing: it writes the three values back as "1", "6" and
        // "10", and off writes "0" to all three. Both states are therefore explicit text values,
        // and turning on restores those three numbers rather than whatever was there before.
        added.Add(En(Registry("set-perf-mouse-acceleration", "Resposta do sistema",
            "Aceleração do mouse (Aumentar precisão do ponteiro)",
            "Com a aceleração, o cursor anda mais longe quando você mexe o mouse rápido — a mesma distância na mesa nunca dá o mesmo movimento na tela. Desligada, o movimento é 1:1: a mira fica consistente em jogos (memória muscular).",
            "opcional",
            new[] { CuText("Control Panel\\Mouse", "MouseSpeed", "1"), CuText("Control Panel\\Mouse", "MouseThreshold1", "6"), CuText("Control Panel\\Mouse", "MouseThreshold2", "10") },
            new[] { CuText("Control Panel\\Mouse", "MouseSpeed", "0"), CuText("Control Panel\\Mouse", "MouseThreshold1", "0"), CuText("Control Panel\\Mouse", "MouseThreshold2", "0") },
            "desligado", "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow",
            "HKCU\\Control Panel\\Mouse · MouseSpeed/MouseThreshold1/MouseThreshold2 (1/6/10 = padrão · 0/0/0 = sem aceleração)",
            new[] { "Enhance pointer precision", "aceleração", "MouseSpeed", "mira" }), "Mouse acceleration (Enhance pointer precision)",
            "With acceleration, the cursor travels further when you move the mouse fast — the same distance on the desk never gives the same movement on screen. Off, movement is 1:1: aim stays consistent in games (muscle memory)."));
        // The mouse entry is also flagged for sign-out, as the last item in added.
        added[added.Count - 1].SignOut = true;

        // Polarity is reversed from most entries here: on writes GlobalTimerResolutionRequests = 1
        // and off deletes it, so the off state is the one without the value. Recommended is empty,
        // so nothing is suggested either way.
        added.Add(En(Registry("set-perf-global-timer", "Resposta do sistema",
            "Resolução de timer global (Windows 11)",
            "Quando um jogo pede um relógio mais preciso, o Windows 11 só atende enquanto a janela dele está visível, e o pedido não vale para os outros programas. Ligado, volta o comportamento antigo: o pedido vale para o sistema todo, o que reduz o atraso de entrada em alguns jogos e ferramentas, com um pouco mais de consumo de energia. Vale depois de reiniciar.",
            "avançado",
            new[] { Lm("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "GlobalTimerResolutionRequests", "1") },
            new[] { DropLm("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "GlobalTimerResolutionRequests") },
            "", "https://learn.microsoft.com/en-us/windows/win32/api/timeapi/nf-timeapi-timebeginperiod",
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel · GlobalTimerResolutionRequests (1 = global · apagar = padrão do Windows 11)",
            new[] { "GlobalTimerResolutionRequests", "timer resolution", "timeBeginPeriod", "resolução do timer" }), "Global timer resolution (Windows 11)",
            "When a game asks for a more precise clock, Windows 11 only honors it while its window is visible, and the request does not apply to other programs. On, the old behavior returns: the request applies system-wide, which lowers input delay in some games and tools, with slightly higher power use. Takes effect after restarting."));
        // Restart, a minimum build of 22000 (the first Windows 11 build) and DesktopOnly are all
        // set on the timer entry before the next Add, which moves the end of the list.
        added[added.Count - 1].Restart = true;
        added[added.Count - 1].MinBuild = 22000;
        added[added.Count - 1].DesktopOnly = true;
        // Both sides write a value, 1 when on and 0 when off, rather than deleting it. The key is
        // under HKEY_LOCAL_MACHINE, so the entry needs administrator rights.
        added.Add(En(Registry("set-perf-fault-tolerant-heap", "Resposta do sistema",
            "Proteção automática de memória para programas que travam (Fault Tolerant Heap)",
            "Quando um programa trava algumas vezes, o Windows passa a aplicar nele uma proteção de memória que o deixa mais lento, para sempre — às vezes pega um jogo que travou por outro motivo. Desligada, o Windows deixa de aplicar essa proteção. Programas realmente instáveis podem travar mais.",
            "avançado",
            new[] { Lm("SOFTWARE\\Microsoft\\FTH", "Enabled", "1") },
            new[] { Lm("SOFTWARE\\Microsoft\\FTH", "Enabled", "0") },
            "", "https://learn.microsoft.com/en-us/windows/win32/win7appqual/fault-tolerant-heap",
            "HKLM\\SOFTWARE\\Microsoft\\FTH · Enabled (1 = padrão · 0 = desligada)",
            new[] { "FTH", "Fault Tolerant Heap", "heap" }), "Automatic memory protection for crashing programs (Fault Tolerant Heap)",
            "When a program crashes a few times, Windows starts applying a memory protection that slows it down for good — sometimes catching a game that crashed for another reason. Off, Windows stops applying this protection. Truly unstable programs may crash more."));

        // ---- Processador e energia ----
        added.Add(En(Native("set-perf-ultimate-plan", Panel, "Processador e energia",
            "Plano de energia Desempenho Máximo",
            "Ativa o plano oculto \"Desempenho Máximo\" do Windows: sem economia agressiva no processador, sem espera para reativar núcleos, discos e USB. Em desktop é o plano ideal para jogos; em notebook aumenta consumo e calor. Desligar volta ao plano que estava ativo antes.",
            "opcional", "ligado", DocPower,
            "powercfg -duplicatescheme e9a42b02-d5df-448d-aa00-03f14749eb61 e /setactive · desligar reativa o plano anterior guardado no backup",
            new[] { "Ultimate Performance", "Desempenho Máximo", "plano de energia", "powercfg" },
            "powercfg indisponível.", "plan|ultimate"), "Ultimate Performance power plan",
            "Turns on Windows' hidden \"Ultimate Performance\" plan: no aggressive processor power saving, no wake-up delay for cores, disks and USB. On a desktop it is the ideal gaming plan; on a laptop it raises power use and heat. Turning it off restores the plan that was active before."));
        // The power plan entry (code "plan|ultimate") is not on by default and is limited to
        // desktops. These two patches overwrite the DefaultOn of true that Native set.
        added[added.Count - 1].DefaultOn = false;
        added[added.Count - 1].DesktopOnly = true;
            // The owner "pack-b735bf30fb1a" is the Owners item that writes PowerThrottlingOff 1;
            // the two id strings must match exactly.
            added.Add(En(Present("state-perf-power-throttling", "pack-b735bf30fb1a", "Processador e energia",
            "Frear a CPU de apps em segundo plano (Power Throttling)",
            "O Windows reduz a velocidade de processos que considera em segundo plano para economizar energia — às vezes pega jogos minimizados, transmissões ao vivo e renderizações. Desligado, nenhum processo é freado. Vale depois de reiniciar.",
            "opcional", "desligado", "https://learn.microsoft.com/en-us/windows/win32/procthread/quality-of-service",
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power\\PowerThrottling · PowerThrottlingOff (apagar = padrão · 1 = desligado)",
            new[] { "PowerThrottling", "Power Throttling", "EcoQoS" }), "Throttle background app CPU (Power Throttling)",
            "Windows slows down processes it considers background to save power — sometimes catching minimized games, live streams and renders. Off, no process is throttled. Takes effect after restarting."));
        // Restart and DesktopOnly belong to the power-throttling entry just added.
        added[added.Count - 1].Restart = true;
        added[added.Count - 1].DesktopOnly = true;
        // Native toggle with code "boot|hypervisor" and its own missing text for when that code is
        // not available. Risk is "avançado" and Recommended is empty. Unlike the power plan, its
        // DefaultOn stays at the true that Native set.
        added.Add(En(Native("set-perf-hypervisor", Panel,
            "Processador e energia", "Hipervisor do Windows (Hyper-V e isolamento por virtualização)",
            "Com o hipervisor ligado, o Windows roda sobre uma camada de virtualização usada pelo Hyper-V, WSL 2, Área Restrita, Subsistema para Android e pela Integridade de memória. Desligado, essa camada não carrega: em muitos processadores os jogos ganham alguns quadros e menos latência, mas WSL 2, máquinas virtuais, Área Restrita e Integridade de memória param de funcionar. Vale depois de reiniciar.",
            "avançado", "",
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/devtest/bcdedit--set",
            "bcdedit /set {current} hypervisorlaunchtype off|auto · religar devolve o valor anterior (Auto, Off ou ausente) guardado no backup · o BitLocker não valida este valor por padrão",
            new[] { "Hyper-V", "hypervisorlaunchtype", "hipervisor", "hypervisor", "VBS", "virtualização", "Integridade de memória", "HVCI", "WSL" },
            "bcdedit indisponível neste Windows.", "boot|hypervisor"), "Windows hypervisor (Hyper-V and virtualization-based security)",
            "With the hypervisor on, Windows runs on top of a virtualization layer used by Hyper-V, WSL 2, Windows Sandbox, the Android subsystem and Memory integrity. Off, that layer does not load: on many processors games gain a few frames and lower latency, but WSL 2, virtual machines, Windows Sandbox and Memory integrity stop working. Takes effect after restarting."));
        // Only a restart flag is added to the hypervisor entry; it keeps the DesktopOnly default.
        added[added.Count - 1].Restart = true;

        // Native toggle with the single code "extra-memory-compression"; the missing text passed
        // here is dropped by the next step.
        added.Add(En(Native("set-perf-memory-compression", Panel, "Memória e disco",
            "Compressão de memória",
            "O Windows comprime páginas da RAM em vez de gravá-las no disco. Ajuda muito em PCs com pouca RAM; com 16 GB ou mais, desligar evita o gasto de CPU da compressão. Se aparecerem travamentos, ligue de novo. Ligar também religa o serviço SysMain, do qual a compressão depende; desligar pelo app devolve o SysMain ao estado de antes.",
            "avançado", "", DocMemory,
            "Enable-MMAgent / Disable-MMAgent -MemoryCompression (consulta Get-MMAgent depois)",
            new[] { "MMAgent", "compressão", "memory compression" }, "MMAgent indisponível.", "extra-memory-compression"), "Memory compression",
            "Windows compresses RAM pages instead of writing them to disk. It helps a lot on low-RAM PCs; with 16 GB or more, turning it off avoids the compression CPU cost. If stutters appear, turn it back on. Turning it on also restarts the SysMain service, which compression depends on; turning it off in the app returns SysMain to its previous state."));
        // Clears the availability delegate that Native attached, so the "MMAgent indisponível."
        // reason computed there is no longer exposed through Availability, whatever
        // SystemTuning.Available reported.
        added[added.Count - 1].Availability = null;
        // On writes 2 and off writes 1 to the same DWORD, and neither side deletes it, so the
        // value is always present after either action.
        added.Add(En(Registry("set-perf-8dot3", "Memória e disco",
            "Criar nomes curtos 8.3 para arquivos novos",
            "Herança do MS-DOS: cada arquivo novo ganha também um nome curto (como PROGRA~1). Desligado, o NTFS trabalha menos ao criar arquivos em pastas grandes. Nomes curtos que já existem continuam valendo.",
            "opcional", new[] { Lm("SYSTEM\\CurrentControlSet\\Control\\FileSystem", "NtfsDisable8dot3NameCreation", "2") },
            new[] { Lm("SYSTEM\\CurrentControlSet\\Control\\FileSystem", "NtfsDisable8dot3NameCreation", "1") },
            "desligado", "https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/fsutil-8dot3name",
            "HKLM\\...\\FileSystem · NtfsDisable8dot3NameCreation (2 = padrão, por volume · 1 = desligado em todos)",
            new[] { "8dot3", "NtfsDisable8dot3NameCreation", "NTFS" }), "Create 8.3 short names for new files",
            "An MS-DOS legacy: every new file also gets a short name (like PROGRA~1). Off, NTFS does less work when creating files in large folders. Existing short names keep working."));
        // Flags the 8.3 entry for restart.
        added[added.Count - 1].Restart = true;
        // Native toggle with the single code "hibernate" and recommendation "desligado".
        added.Add(En(Native("set-perf-hibernation", Panel, "Memória e disco",
            "Hibernação e Inicialização Rápida",
            "Guarda a memória no disco (arquivo hiberfil.sys, do tamanho de boa parte da RAM) para hibernar e para a Inicialização Rápida. Desligado, libera esses gigabytes no disco C: e todo desligamento vira um desligamento completo, sem levar drivers \"presos\" para a próxima sessão.",
            "opcional", "desligado", DocPower,
            "powercfg /hibernate on|off · HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power · HibernateEnabled",
            new[] { "hiberfil", "hibernação", "fast startup", "Inicialização Rápida" }, "Hibernação indisponível.", "hibernate"), "Hibernation and Fast Startup",
            "Stores memory on disk (hiberfil.sys, sized to a large part of your RAM) for hibernation and Fast Startup. Off, it frees those gigabytes on drive C: and every shutdown becomes a full shutdown, without carrying \"stuck\" drivers into the next session."));
        // Limits the hibernation entry to desktops.
        added[added.Count - 1].DesktopOnly = true;
        // The owner "opt-disablenetworkthrottling" writes NetworkThrottlingIndex as 4294967295,
        // which is the off state this entry reports.
        added.Add(En(Present("state-perf-network-throttling", "opt-disablenetworkthrottling", "Rede e latência",
            "Limitar a rede enquanto toca áudio ou vídeo",
            "Enquanto algo toca som ou vídeo, o Windows limita o processamento de pacotes de rede para proteger o áudio. Desligado, a rede fica sem esse freio — útil em jogos online com música ou chamada de voz aberta.",
            "avançado", "desligado", "https://learn.microsoft.com/en-us/windows/win32/procthread/multimedia-class-scheduler-service",
            "HKLM\\...\\Multimedia\\SystemProfile · NetworkThrottlingIndex (10 = padrão do Windows) e Psched · NonBestEffortLimit (apagar = padrão)",
            new[] { "NetworkThrottlingIndex", "NonBestEffortLimit", "MMCSS" }), "Throttle the network while audio or video plays",
            "While something plays sound or video, Windows limits network packet processing to protect audio. Off, the network has no such brake — useful for online games with music or a voice call open."));
        // Gives this Present entry an explicit On side: NetworkThrottlingIndex back to 10, and the
        // Psched NonBestEffortLimit policy deleted. The owner item writes only
        // NetworkThrottlingIndex, so the NonBestEffortLimit part exists only on this On side.
        added[added.Count - 1].On = new[] { Lm("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "NetworkThrottlingIndex", "10"), DropLm("SOFTWARE\\Policies\\Microsoft\\Windows\\Psched", "NonBestEffortLimit") };
        // Clears the OppositeIsWindowsDefault that Present set to true. This is the only Present
        // entry in the catalog where it ends up false, and the only one with On ops.
        added[added.Count - 1].OppositeIsWindowsDefault = false;
        added[added.Count - 1].Restart = true;
        // Um valor POR interface ativa, porque o caminho é por adaptador. Se o
        // PC não tiver rede ativa, o item fica ausente.
        string[] interfaces = ActiveInterfaces();
        // The delayed-ACK entry exists only when ActiveInterfaces found at least one adapter with
        // an address.
        if (interfaces.Length > 0)
        {
            // Ops are built per adapter from the same sorted list: on deletes TcpAckFrequency
            // under each adapter's key, and off writes 1. For example, two active adapters give
            // two delete ops, two write ops and "em 2 adaptador(es) ativo(s)" in the technical
            // text. An adapter that gets an address later is not covered until the catalog is
            // rebuilt.
            added.Add(En(Registry("set-perf-delayed-ack", "Rede e latência",
                "Atrasar a confirmação de pacotes TCP (Delayed ACK)",
                "O Windows espera até 200 ms para confirmar pacotes TCP recebidos, juntando confirmações. Desligado nos adaptadores ativos, cada pacote é confirmado na hora — reduz o atraso em jogos e apps que trocam mensagens pequenas por TCP. Não muda jogos que usam UDP nem a velocidade de download.",
                "avançado",
                interfaces.Select(i => DropLm("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + i, "TcpAckFrequency")).ToArray(),
                interfaces.Select(i => Lm("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + i, "TcpAckFrequency", "1")).ToArray(),
                "desligado", DocNetwork,
                "HKLM\\...\\Tcpip\\Parameters\\Interfaces\\{adaptador} · TcpAckFrequency em " + interfaces.Length + " adaptador(es) ativo(s) (apagar = padrão, confirma a cada 2 pacotes · 1 = confirma cada pacote)",
                new[] { "TcpAckFrequency", "Delayed ACK", "Nagle", "ping", "latência" }), "Delay TCP packet acknowledgement (Delayed ACK)",
                "Windows waits up to 200 ms to acknowledge received TCP packets, batching acknowledgements. Off on the active adapters, every packet is acknowledged immediately — less delay in games and apps that exchange small TCP messages. It does not change UDP games or download speed."));
            // Flags the delayed-ACK entry for restart, inside the branch so it never touches
            // another entry.
            added[added.Count - 1].Restart = true;
        }

        // ---- Agendador e telemetria ----
        added.Add(En(Tasks("set-tasks-compat-inventory", "Inventário de compatibilidade dos aplicativos",
            "De tempos em tempos o Windows varre todos os programas instalados e envia o inventário à Microsoft — a tarefa Compatibility Appraiser costuma ocupar CPU e disco por minutos. Desligado, essa varredura para; a checagem de compatibilidade em grandes atualizações continua acontecendo durante a instalação.",
            "desligado",
            @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
            @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser Exp",
            @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
            @"\Microsoft\Windows\Application Experience\PcaPatchDbTask",
            @"\Microsoft\Windows\Application Experience\MareBackup",
            @"\Microsoft\Windows\Application Experience\AitAgent",
            @"\Microsoft\Windows\Application Experience\SdbinstMergeDbTask"), "Application compatibility inventory",
            "From time to time Windows scans every installed program and sends the inventory to Microsoft — the Compatibility Appraiser task often uses CPU and disk for minutes. Off, that scan stops; compatibility checks for major updates still happen during installation."));
        // Five task paths in one entry. Native keeps only those SystemTuning.Available accepts, or
        // all five with a reason when none exist, so a partial set of tasks still toggles what is
        // there.
        added.Add(En(Tasks("set-tasks-ceip", "Programa de Aperfeiçoamento da Experiência do Usuário",
            "Tarefas que juntam dados de uso do sistema, do USB e do Bluetooth e enviam à Microsoft. Desligadas, essa coleta periódica para. Nenhum recurso do Windows depende delas.",
            "desligado",
            @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
            @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
            @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeipTask",
            @"\Microsoft\Windows\Customer Experience Improvement Program\BthSQM",
            @"\Microsoft\Windows\Customer Experience Improvement Program\Uploader"), "Customer Experience Improvement Program",
            "Tasks that gather system, USB and Bluetooth usage data and send it to Microsoft. Off, that periodic collection stops. No Windows feature depends on them."));
        // Mixes tasks from several folders in one entry. Each alias is only the last segment, so
        // the aliases include short names such as "QueueReporting" and "Proxy".
        added.Add(En(Tasks("set-tasks-feedback", "Coleta de diagnóstico e feedback",
            "Tarefas que baixam pesquisas de opinião, enfileiram relatórios de erro e coletam dados de diagnóstico de disco para a Microsoft. Desligadas, isso para de rodar sozinho; o Visualizador de Eventos continua registrando tudo localmente.",
            "desligado",
            @"\Microsoft\Windows\Feedback\Siuf\DmClient",
            @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload",
            @"\Microsoft\Windows\Windows Error Reporting\QueueReporting",
            @"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector",
            @"\Microsoft\Windows\Autochk\Proxy"), "Diagnostics and feedback collection",
            "Tasks that download surveys, queue error reports and collect disk diagnostics for Microsoft. Off, they stop running on their own; Event Viewer keeps logging everything locally."));
        // Two tasks with recommendation "desligado"; the aliases are "MapsUpdateTask" and
        // "MapsToastTask".
        added.Add(En(Tasks("set-tasks-maps", "Atualização automática de mapas offline",
            "Baixa e atualiza mapas offline do app Mapas em segundo plano. Desligado, os mapas só atualizam quando você pedir no próprio app.",
            "desligado", @"\Microsoft\Windows\Maps\MapsUpdateTask", @"\Microsoft\Windows\Maps\MapsToastTask"), "Automatic offline map updates",
            "Downloads and updates offline maps for the Maps app in the background. Off, maps only update when you ask in the app itself."));
        // A single task path, so the entry has one native code and one alias, "AnalyzeSystem".
        added.Add(En(Tasks("set-tasks-energy-diagnostics", "Diagnóstico automático de eficiência energética",
            "Periodicamente o Windows roda uma análise de consumo de energia do PC por vários minutos. Desligado, ela só roda se você executar powercfg /energy manualmente.",
            "desligado", @"\Microsoft\Windows\Power Efficiency Diagnostics\AnalyzeSystem"), "Automatic power efficiency diagnostics",
            "Windows periodically runs a power usage analysis of the PC for several minutes. Off, it only runs if you run powercfg /energy manually."));
        // Recommended is empty, so this entry carries no suggestion, unlike most task entries.
        added.Add(En(Tasks("set-tasks-family", "Monitoramento da Proteção para a Família",
            "Tarefas do Family Safety que acompanham o uso do PC para relatórios de contas infantis. Desligadas, os relatórios e limites de tela deixam de ser atualizados neste PC. Não desligue se há conta de criança supervisionada.",
            "",
            @"\Microsoft\Windows\Shell\FamilySafetyMonitor",
            @"\Microsoft\Windows\Shell\FamilySafetyRefreshTask"), "Family Safety monitoring",
            "Family Safety tasks that track PC use for child account reports. Off, reports and screen time limits stop updating on this PC. Do not turn off if a supervised child account exists."));
        // This path sits under \Microsoft rather than \Microsoft\Windows. The alias still comes
        // from the last segment, "XblGameSaveTask", and the recommendation is empty.
        added.Add(En(Tasks("set-tasks-xbox-save", "Sincronização de jogos salvos do Xbox",
            "Tarefa que sincroniza jogos salvos do Xbox Live quando o PC fica ocioso. Desligada, o progresso só sincroniza enquanto o jogo está aberto.",
            "",
            @"\Microsoft\XblGameSave\XblGameSaveTask"), "Xbox saved game sync",
            "Task that syncs Xbox Live saved games while the PC is idle. Off, progress only syncs while the game is open."));
        // Two paths whose last segments are "Device" and "Device User", and these become the
        // aliases.
        added.Add(En(Tasks("set-tasks-device-census", "Recenseamento do dispositivo (Device Census)",
            "Tarefas que levantam o hardware, os apps e o uso do PC e mandam o resultado à Microsoft (é o DeviceCensus.exe que aparece rodando com o PC parado). Desligadas, esse levantamento periódico para; nada do uso diário depende dele.",
            "desligado",
            @"\Microsoft\Windows\Device Information\Device",
            @"\Microsoft\Windows\Device Information\Device User"), "Device Census",
            "Tasks that survey the PC's hardware, apps and usage and send the result to Microsoft (it is the DeviceCensus.exe you see running while the PC is idle). Off, that periodic survey stops; nothing in daily use depends on it."));
        // Single task whose alias is "WinSAT", recommended "desligado".
        added.Add(En(Tasks("set-tasks-winsat", "Avaliação automática do desempenho (WinSAT)",
            "De tempos em tempos, com o PC parado, o Windows roda sozinho um teste de processador, memória, disco e vídeo que ocupa tudo por alguns minutos. A nota não aparece mais em lugar nenhum do Windows 10 e 11. Desligada, o teste só roda se você executar winsat formal.",
            "desligado",
            @"\Microsoft\Windows\Maintenance\WinSAT"), "Automatic performance assessment (WinSAT)",
            "From time to time, with the PC idle, Windows runs a CPU, memory, disk and graphics test by itself that keeps everything busy for a few minutes. The score no longer shows anywhere in Windows 10 and 11. Off, the test only runs if you run winsat formal."));
        // Single task whose alias is "GatherNetworkInfo".
        added.Add(En(Tasks("set-tasks-network-info", "Coleta de informações de rede para diagnóstico",
            "Tarefa que junta a configuração e o estado das conexões para relatórios de diagnóstico. Desligada, a coleta automática para; o solucionador de problemas de rede continua funcionando quando você o abre.",
            "desligado",
            @"\Microsoft\Windows\NetTrace\GatherNetworkInfo"), "Network information gathering for diagnostics",
            "Task that gathers connection settings and status for diagnostic reports. Off, the automatic collection stops; the network troubleshooter still works when you open it."));
        // Single task; the alias is "Sqm-Tasks", the segment after the last backslash.
        added.Add(En(Tasks("set-tasks-sqm", "Métricas de qualidade do software (SQM)",
            "Tarefa que junta métricas de uso para o programa de qualidade da Microsoft. Desligada, essa coleta para. Nada do Windows depende dela.",
            "desligado",
            @"\Microsoft\Windows\PI\Sqm-Tasks"), "Software quality metrics (SQM)",
            "Task that gathers usage metrics for Microsoft's quality program. Off, that collection stops. Nothing in Windows depends on it."));
        // Four task paths, two with and two without the "2016" suffix. Native keeps whichever of
        // them SystemTuning.Available accepts, so a machine with only one pair still gets a
        // working toggle for that pair.
        added.Add(En(Tasks("set-tasks-office-telemetry", "Telemetria do Microsoft Office",
            "Tarefas do agente de telemetria do Office, que roda ao entrar na conta e de tempos em tempos para fazer o inventário de suplementos e documentos. Desligadas, o agente para de rodar sozinho; Word, Excel e o resto do Office continuam iguais.",
            "desligado",
            @"\Microsoft\Office\OfficeTelemetryAgentLogOn2016",
            @"\Microsoft\Office\OfficeTelemetryAgentFallBack2016",
            @"\Microsoft\Office\OfficeTelemetryAgentLogOn",
            @"\Microsoft\Office\OfficeTelemetryAgentFallBack"), "Microsoft Office telemetry",
            "Tasks of the Office telemetry agent, which runs at sign-in and from time to time to inventory add-ins and documents. Off, the agent stops running by itself; Word, Excel and the rest of Office stay the same."));

        // ---- Serviços ----
        added.Add(En(Service("svc-diagtrack", "Telemetria e diagnóstico", "Telemetria do Windows (Experiências do Usuário Conectado)",
            "O serviço que coleta e envia dados de uso e diagnóstico à Microsoft o tempo todo. Desativado, o envio contínuo para. Nada do uso diário depende dele.",
            "opcional", "desligado", "DiagTrack"), "Windows telemetry (Connected User Experiences)",
            "The service that constantly collects and sends usage and diagnostic data to Microsoft. Disabled, the continuous upload stops. Nothing in daily use depends on it."));
        // Single service with recommendation "desligado"; its name "dmwappushservice" is both the
        // alias and the input to ServiceCode.
        added.Add(En(Service("svc-wap-push", "Telemetria e diagnóstico", "Roteamento de mensagens WAP Push",
            "Entrega mensagens de telemetria e de gerenciamento corporativo (MDM). Em PC doméstico não faz falta; não desative em PC gerenciado pela empresa.",
            "opcional", "desligado", "dmwappushservice"), "WAP Push message routing",
            "Delivers telemetry and corporate management (MDM) messages. Not needed on a home PC; do not disable on a company-managed PC."));
        // The full dotted service name is used verbatim as the alias, in the technical text and as
        // the ServiceCode input.
        added.Add(En(Service("svc-diaghub", "Telemetria e diagnóstico", "Coletor do Hub de Diagnóstico",
            "Coleta rastros de desempenho para ferramentas de desenvolvedor (Visual Studio). Sem efeito para quem não faz profiling de programas.",
            "opcional", "desligado", "diagnosticshub.standardcollector.service"), "Diagnostics Hub collector",
            "Collects performance traces for developer tools (Visual Studio). No effect for anyone who does not profile programs."));
        // Two services in one entry. If only one is installed, Native toggles just that one and
        // reports the entry as available.
        added.Add(En(Service("svc-wer", "Telemetria e diagnóstico", "Relatório de Erros do Windows (serviço)",
            "Prepara e envia relatórios quando um programa trava. Desativado, os travamentos continuam registrados no Visualizador de Eventos, mas nenhum relatório é gerado ou enviado.",
            "opcional", "desligado", "WerSvc", "wercplsupport"), "Windows Error Reporting (service)",
            "Prepares and sends reports when a program crashes. Disabled, crashes are still logged in Event Viewer, but no report is created or sent."));
        // Single service, recommended "desligado".
        added.Add(En(Service("svc-pca", "Telemetria e diagnóstico", "Assistente de Compatibilidade de Programas",
            "Vigia cada programa aberto para sugerir correções de compatibilidade. Desativado, programas muito antigos deixam de receber essas correções automáticas.",
            "opcional", "desligado", "PcaSvc"), "Program Compatibility Assistant",
            "Watches every program you open to suggest compatibility fixes. Disabled, very old programs stop getting those automatic fixes."));
        // Single service "InventorySvc", recommended "desligado".
        added.Add(En(Service("svc-inventory", "Telemetria e diagnóstico", "Inventário e compatibilidade",
            "Monta o inventário de hardware e software usado pela telemetria e por verificações de compatibilidade. Desativado, esse inventário deixa de ser atualizado.",
            "opcional", "desligado", "InventorySvc"), "Inventory and compatibility",
            "Builds the hardware and software inventory used by telemetry and compatibility checks. Disabled, that inventory stops being updated."));
        // Two services toggled together; the entry counts as unavailable only when neither passes
        // SystemTuning.Available.
        added.Add(En(Service("svc-troubleshooting", "Telemetria e diagnóstico", "Solução de problemas recomendada",
            "Executa sozinho solucionadores de problemas sugeridos pela Microsoft. Desativado, eles só rodam quando você abrir a solução de problemas manualmente.",
            "opcional", "desligado", "TroubleshootingSvc", "diagsvc"), "Recommended troubleshooting",
            "Runs Microsoft-suggested troubleshooters on its own. Disabled, they only run when you open troubleshooting manually."));
        // Three services, risk "avançado" and no recommendation. The diagnostic host services are
        // switched together with DPS as one entry.
        added.Add(En(Service("svc-dps", "Telemetria e diagnóstico", "Política de diagnóstico (solucionadores de problemas)",
            "Base dos solucionadores de problemas do Windows, inclusive o de rede e o de áudio. Desativado, esses assistentes param de funcionar e o Windows deixa de detectar certos problemas sozinho.",
            "avançado", "", "DPS", "WdiServiceHost", "WdiSystemHost"), "Diagnostic policy (troubleshooters)",
            "The foundation of Windows troubleshooters, including network and audio. Disabled, those assistants stop working and Windows stops detecting some problems on its own."));
        // Single service with no recommendation, so the entry is offered without a suggestion.
        added.Add(En(Service("svc-search", "Desempenho em segundo plano", "Indexação da pesquisa (Windows Search)",
            "Mantém um índice dos seus arquivos e e-mails e o atualiza em segundo plano, usando disco e CPU. Desativado, a pesquisa de arquivos continua funcionando, mas fica mais lenta e o Outlook perde a busca rápida.",
            "opcional", "", "WSearch"), "Search indexing (Windows Search)",
            "Keeps an index of your files and email and updates it in the background, using disk and CPU. Disabled, file search still works but gets slower, and Outlook loses fast search."));
        // Risk "avançado" and no recommendation. The service name is the same one the memory
        // compression summary refers to, but the two entries are separate toggles with separate
        // codes.
        added.Add(En(Service("svc-sysmain", "Desempenho em segundo plano", "SysMain (pré-carregamento de aplicativos)",
            "Aprende quais programas você usa e os pré-carrega na RAM. Em SSD rápido o ganho é pequeno e há quem desative para reduzir uso de disco; em HD mecânico desativar costuma deixar a abertura de apps mais lenta.",
            "avançado", "", "SysMain"), "SysMain (app preloading)",
            "Learns which programs you use and preloads them into RAM. On a fast SSD the gain is small and some people disable it to reduce disk use; on a hard drive, disabling it usually makes apps open slower."));

        // ---- Xbox e jogos ----
        added.Add(En(Service("svc-xbox-live", "Xbox e jogos", "Xbox Live (login, jogos salvos e rede)",
            "Serviços que o app Xbox, o Game Pass e jogos da Microsoft Store usam para login, progresso na nuvem e multiplayer. Só rodam quando algum jogo pede. Desative se você não usa nada da Xbox no PC.",
            "opcional", "", "XblAuthManager", "XblGameSave", "XboxNetApiSvc"), "Xbox Live (sign-in, saves and networking)",
            "Services the Xbox app, Game Pass and Microsoft Store games use for sign-in, cloud progress and multiplayer. They only run when a game asks. Disable if you use nothing from Xbox on the PC."));
        // Single service, risk "avançado", no recommendation.
        added.Add(En(Service("svc-xbox-accessories", "Xbox e jogos", "Acessórios Xbox",
            "Gerencia controles Xbox ligados por cabo ou adaptador sem fio. Desativado, alguns controles Xbox podem deixar de funcionar ou de receber atualização.",
            "avançado", "", "XboxGipSvc"), "Xbox accessories",
            "Manages Xbox controllers connected by cable or wireless adapter. Disabled, some Xbox controllers may stop working or getting updates."));
        // Single service whose name is passed to ServiceCode unchanged.
        added.Add(En(Service("svc-gamedvr-broadcast", "Xbox e jogos", "Transmissão e gravação de jogos (Game DVR)",
            "Serviço por usuário usado pela Game Bar para gravar e transmitir partidas. Desativado, a gravação de clipes pela Game Bar deixa de funcionar.",
            "opcional", "", "BcastDVRUserService"), "Game broadcast and recording (Game DVR)",
            "Per-user service the Game Bar uses to record and stream matches. Disabled, Game Bar clip recording stops working."));

        // ---- Impressão e digitalização ----
        added.Add(En(Service("svc-print", "Impressão e digitalização", "Impressão (spooler)",
            "Fila de impressão do Windows. Desativado, nenhuma impressora funciona — inclusive \"Imprimir em PDF\". Desative só se você não imprime neste PC.",
            "opcional", "", "Spooler", "PrintNotify"), "Printing (spooler)",
            "The Windows print queue. Disabled, no printer works — including \"Print to PDF\". Disable only if you never print from this PC."));
        // Two services toggled together: the image acquisition service and its RPC companion.
        added.Add(En(Service("svc-scanners", "Impressão e digitalização", "Scanners e importação de câmera",
            "Serviço de aquisição de imagens (WIA). Desativado, scanners e a importação de fotos por câmera deixam de funcionar.",
            "opcional", "", "stisvc", "WiaRpc"), "Scanners and camera import",
            "Image acquisition service (WIA). Disabled, scanners and photo import from cameras stop working."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-fax", "Impressão e digitalização", "Fax",
            "Envio e recebimento de fax pelo PC. Quase ninguém usa em casa.",
            "opcional", "desligado", "Fax"), "Fax",
            "Sending and receiving faxes from the PC. Almost nobody uses it at home."));

        // ---- Rede e compartilhamento ----
        added.Add(En(Service("svc-upnp", "Rede e compartilhamento", "Descoberta UPnP (TVs, consoles e DLNA)",
            "Encontra TVs, consoles e servidores de mídia na rede local e ajuda a abrir NAT em alguns jogos. Desativado, \"Transmitir para dispositivo\" e a descoberta desses aparelhos param.",
            "avançado", "", "SSDPSRV", "upnphost"), "UPnP discovery (TVs, consoles and DLNA)",
            "Finds TVs, consoles and media servers on the local network and helps open NAT in some games. Disabled, \"Cast to device\" and discovery of those devices stop."));
        // Single service "SharedAccess" with no recommendation.
        added.Add(En(Service("svc-ics", "Rede e compartilhamento", "Compartilhamento de Conexão com a Internet",
            "Permite compartilhar a internet deste PC com outros aparelhos. Alguns apps de VPN e hotspot dependem dele.",
            "opcional", "", "SharedAccess"), "Internet Connection Sharing",
            "Lets this PC share its internet with other devices. Some VPN and hotspot apps depend on it."));
        // Single service "icssvc" with no recommendation.
        added.Add(En(Service("svc-hotspot", "Rede e compartilhamento", "Ponto de acesso móvel",
            "Transforma o PC em roteador Wi-Fi. Desativado, a opção \"Hotspot móvel\" das Configurações para de funcionar.",
            "opcional", "", "icssvc"), "Mobile hotspot",
            "Turns the PC into a Wi-Fi router. Disabled, the \"Mobile hotspot\" option in Settings stops working."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-wmp-sharing", "Rede e compartilhamento", "Compartilhamento do Windows Media Player",
            "Compartilha a biblioteca do Media Player com outros aparelhos da rede. Quase sempre sem uso.",
            "opcional", "desligado", "WMPNetworkSvc"), "Windows Media Player sharing",
            "Shares the Media Player library with other devices on the network. Almost always unused."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-remote-registry", "Rede e compartilhamento", "Registro Remoto",
            "Permite que outro computador edite o Registro deste PC pela rede. Desativado, o PC fica mais protegido e nada local muda.",
            "opcional", "desligado", "RemoteRegistry"), "Remote Registry",
            "Lets another computer edit this PC's registry over the network. Disabled, the PC is better protected and nothing local changes."));
        // Three services toggled as one entry with no recommendation; any one of them being
        // installed is enough to make the entry available.
        added.Add(En(Service("svc-remote-desktop", "Rede e compartilhamento", "Receber conexões de Área de Trabalho Remota",
            "Permite que outros computadores acessem este PC pela Área de Trabalho Remota. Não afeta usar o AnyDesk, TeamViewer ou conectar-se a OUTRO PC.",
            "opcional", "", "TermService", "UmRdpService", "SessionEnv"), "Accept Remote Desktop connections",
            "Lets other computers access this PC through Remote Desktop. Does not affect AnyDesk, TeamViewer or connecting to ANOTHER PC."));
        // Single service "WebClient" recommended "desligado".
        added.Add(En(Service("svc-webdav", "Rede e compartilhamento", "Pastas da web (WebDAV)",
            "Permite abrir pastas de servidores WebDAV no Explorador. Quase sempre sem uso em casa.",
            "opcional", "desligado", "WebClient"), "Web folders (WebDAV)",
            "Lets File Explorer open folders from WebDAV servers. Almost always unused at home."));
        // Four peer-networking services in one entry, recommended "desligado"; only the installed
        // ones get native codes.
        added.Add(En(Service("svc-peer-networking", "Rede e compartilhamento", "Rede ponto a ponto (PNRP)",
            "Protocolo antigo de rede ponto a ponto da Microsoft, sem uso em apps atuais.",
            "opcional", "desligado", "p2psvc", "PNRPsvc", "p2pimsvc", "PNRPAutoReg"), "Peer-to-peer networking (PNRP)",
            "An old Microsoft peer-to-peer networking protocol, unused by current apps."));
        // Single service, risk "avançado", no recommendation.
        added.Add(En(Service("svc-network-map", "Rede e compartilhamento", "Mapa da rede (LLTD)",
            "Desenha o mapa da rede e descobre dispositivos com o protocolo LLTD. Desativado, o mapa da rede deixa de mostrar outros aparelhos.",
            "avançado", "", "lltdsvc"), "Network map (LLTD)",
            "Draws the network map and discovers devices with the LLTD protocol. Disabled, the network map stops showing other devices."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-network-autosetup", "Rede e compartilhamento", "Instalar dispositivos de rede automaticamente",
            "Procura e instala sozinho impressoras e TVs da rede. Desativado, você adiciona esses dispositivos manualmente quando precisar.",
            "opcional", "desligado", "NcdAutoSetup"), "Automatically install network devices",
            "Finds and installs network printers and TVs on its own. Disabled, you add those devices manually when needed."));
        // Single service, risk "avançado", no recommendation.
        added.Add(En(Service("svc-ip-helper", "Rede e compartilhamento", "Túneis IPv6 (Auxiliar IP / Teredo)",
            "Mantém túneis de transição para IPv6, usados pela rede Xbox (Teredo) e por algumas VPNs. Desativado, jogos que dependem de Teredo podem mostrar NAT restrito.",
            "avançado", "", "iphlpsvc"), "IPv6 tunnels (IP Helper / Teredo)",
            "Maintains IPv6 transition tunnels, used by Xbox networking (Teredo) and some VPNs. Disabled, games that depend on Teredo may show strict NAT."));
        // Single service "lmhosts", risk "avançado".
        added.Add(En(Service("svc-netbios", "Rede e compartilhamento", "Auxiliar NetBIOS sobre TCP/IP",
            "Resolve nomes de computadores em redes antigas. Desativado, compartilhamentos de rede muito antigos podem deixar de ser encontrados pelo nome.",
            "avançado", "", "lmhosts"), "NetBIOS over TCP/IP helper",
            "Resolves computer names on older networks. Disabled, very old network shares may no longer be found by name."));

        // ---- Sincronização e dispositivos ----
        added.Add(En(Service("svc-connected-devices", "Sincronização e dispositivos", "Dispositivos conectados (Compartilhar por proximidade e Celular)",
            "Base do Compartilhamento por proximidade, do Vincular ao Celular e da continuidade entre dispositivos. Desativado, esses recursos param e alguns processos deixam de rodar.",
            "opcional", "", "CDPSvc", "CDPUserSvc"), "Connected devices (Nearby sharing and Phone Link)",
            "The foundation of Nearby sharing, Phone Link and cross-device continuity. Disabled, those features stop and some processes stop running."));
        // Single service with no recommendation.
        added.Add(En(Service("svc-onesync", "Sincronização e dispositivos", "Sincronização de e-mail, contatos e agenda",
            "Sincroniza os apps Email, Calendário e Pessoas do Windows em segundo plano. Não afeta Outlook, Gmail no navegador nem o OneDrive.",
            "opcional", "", "OneSyncSvc"), "Mail, contacts and calendar sync",
            "Syncs Windows' Mail, Calendar and People apps in the background. Does not affect Outlook, Gmail in the browser or OneDrive."));
        // Single service "PimIndexMaintenanceSvc" with no recommendation.
        added.Add(En(Service("svc-contacts-index", "Sincronização e dispositivos", "Indexação de contatos",
            "Indexa contatos para a pesquisa e o app Pessoas. Desativado, contatos deixam de aparecer na pesquisa do Windows.",
            "opcional", "", "PimIndexMaintenanceSvc"), "Contact indexing",
            "Indexes contacts for search and the People app. Disabled, contacts no longer appear in Windows search."));
        // Single service with no recommendation.
        added.Add(En(Service("svc-messaging", "Sincronização e dispositivos", "Mensagens de texto (SMS)",
            "Sincroniza mensagens de texto com o celular vinculado. Desativado, as mensagens param de aparecer no PC.",
            "opcional", "", "MessagingService"), "Text messages (SMS)",
            "Syncs text messages with the linked phone. Disabled, messages stop showing up on the PC."));
        // Three services, risk "avançado" and no recommendation. The hardware loop below does not
        // touch this entry, so it stays without a recommendation whatever hardware is present.
        added.Add(En(Service("svc-bluetooth", "Sincronização e dispositivos", "Bluetooth",
            "Suporte a fones, mouses, teclados e controles Bluetooth. Desativado, NENHUM aparelho Bluetooth conecta. Desative só se o PC não usa Bluetooth.",
            "avançado", "", "bthserv", "BTAGService", "BluetoothUserService"), "Bluetooth",
            "Support for Bluetooth headphones, mice, keyboards and controllers. Disabled, NO Bluetooth device connects. Disable only if the PC does not use Bluetooth."));
        // Three sensor services with an empty recommendation. The hardware loop below sets
        // "desligado" here when the sensor probe reports false.
        added.Add(En(Service("svc-sensors", "Sincronização e dispositivos", "Sensores (rotação e brilho automáticos)",
            "Lê sensores de luz, movimento e orientação. Em desktop quase nunca há sensores; em notebook e tablet, desativar para a rotação e o brilho automáticos.",
            "opcional", "", "SensorService", "SensrSvc", "SensorDataService"), "Sensors (auto-rotation and brightness)",
            "Reads light, motion and orientation sensors. Desktops almost never have sensors; on laptops and tablets, disabling stops auto-rotation and auto-brightness."));
        // Two services, risk "avançado", no recommendation, and no hardware probe attached.
        added.Add(En(Service("svc-camera", "Sincronização e dispositivos", "Câmera (Servidor de Quadros)",
            "Entrega a imagem da webcam aos apps (Câmera, Teams, Discord, navegador). Desativado, NENHUM app consegue usar a webcam. Desative só se o PC não tem câmera.",
            "avançado", "", "FrameServer", "FrameServerMonitor"), "Camera (Frame Server)",
            "Delivers the webcam image to apps (Camera, Teams, Discord, browser). Disabled, NO app can use the webcam. Disable only if the PC has no camera."));

        // ---- Recursos pouco usados ----
        added.Add(En(Service("svc-maps", "Recursos pouco usados", "Gerenciador de mapas baixados",
            "Mantém os mapas offline do app Mapas. Desativado, os mapas offline param de atualizar.",
            "opcional", "desligado", "MapsBroker"), "Downloaded maps manager",
            "Maintains offline maps for the Maps app. Disabled, offline maps stop updating."));
        // Single service "lfsvc" with no recommendation.
        added.Add(En(Service("svc-location", "Recursos pouco usados", "Localização",
            "Informa a posição do PC a apps como Clima, Mapas e Encontrar meu dispositivo, e ajusta o fuso horário sozinho.",
            "opcional", "", "lfsvc"), "Location",
            "Provides the PC's position to apps such as Weather, Maps and Find my device, and sets the time zone automatically."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-retail-demo", "Recursos pouco usados", "Modo de demonstração para lojas",
            "Usado só em PCs de exposição em lojas.",
            "opcional", "desligado", "RetailDemo"), "Retail demo mode",
            "Used only on store display PCs."));
        // Two services toggled together, recommended "desligado".
        added.Add(En(Service("svc-wallet", "Recursos pouco usados", "Carteira e pagamentos por aproximação (NFC)",
            "Carteira do Windows e pagamentos NFC. Sem efeito em PCs sem NFC.",
            "opcional", "desligado", "WalletService", "SEMgrSvc"), "Wallet and contactless payments (NFC)",
            "Windows Wallet and NFC payments. No effect on PCs without NFC."));
        // Two services with no recommendation.
        added.Add(En(Service("svc-telephony", "Recursos pouco usados", "Telefonia e SMS do sistema",
            "Chamadas e SMS por modem celular ou pelo celular vinculado. Desativado, ligações pelo Vincular ao Celular podem parar.",
            "opcional", "", "PhoneSvc", "SmsRouter"), "System telephony and SMS",
            "Calls and SMS through a cellular modem or the linked phone. Disabled, calls through Phone Link may stop."));
        // Three smart-card services with no recommendation. Their names are also the aliases.
        added.Add(En(Service("svc-smartcard", "Recursos pouco usados", "Cartão inteligente e certificado A3",
            "Leitores de smart card e tokens de certificado digital (e-CPF, e-CNPJ A3, crachá corporativo). NÃO desative se você usa certificado digital em token ou cartão.",
            "opcional", "", "SCardSvr", "ScDeviceEnum", "SCPolicySvc"), "Smart card and hardware certificates",
            "Smart card readers and digital certificate tokens (tax IDs, corporate badges). Do NOT disable if you use a digital certificate on a token or card."));
        // Single service, risk "avançado", empty recommendation. The hardware loop below turns
        // this into "desligado" when the biometric probe reports false.
        added.Add(En(Service("svc-biometrics", "Recursos pouco usados", "Biometria (Windows Hello por digital ou rosto)",
            "Leitores de impressão digital e reconhecimento facial. Desativado, o Windows Hello biométrico para; o PIN continua funcionando.",
            "avançado", "", "WbioSrvc"), "Biometrics (Windows Hello fingerprint or face)",
            "Fingerprint readers and face recognition. Disabled, biometric Windows Hello stops; the PIN keeps working."));
        // Single service "wisvc" recommended "desligado".
        added.Add(En(Service("svc-insider", "Recursos pouco usados", "Programa Windows Insider",
            "Usado só por quem recebe versões de teste do Windows.",
            "opcional", "desligado", "wisvc"), "Windows Insider Program",
            "Used only by people who receive Windows preview builds."));
        // Single service with no recommendation.
        added.Add(En(Service("svc-parental", "Recursos pouco usados", "Controle dos Pais",
            "Aplica limites e relatórios de contas infantis. Não desative se há conta de criança supervisionada.",
            "opcional", "", "WpcMonSvc"), "Parental Controls",
            "Enforces limits and reports for child accounts. Do not disable if a supervised child account exists."));
        // Single service "TrkWks" recommended "desligado".
        added.Add(En(Service("svc-link-tracking", "Recursos pouco usados", "Rastreamento de links distribuídos",
            "Conserta atalhos quando o arquivo de destino é movido entre computadores da rede. Em casa quase nunca faz diferença.",
            "opcional", "desligado", "TrkWks"), "Distributed link tracking",
            "Fixes shortcuts when the target file moves between networked computers. At home it almost never matters."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-alljoyn", "Recursos pouco usados", "Roteador AllJoyn (dispositivos IoT)",
            "Protocolo de casa inteligente que praticamente não é usado.",
            "opcional", "desligado", "AJRouter"), "AllJoyn router (IoT devices)",
            "A smart home protocol that is practically unused."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-wcn", "Recursos pouco usados", "Windows Connect Now (WPS)",
            "Configuração de Wi-Fi pelo botão WPS de roteadores antigos.",
            "opcional", "desligado", "wcncsvc"), "Windows Connect Now (WPS)",
            "Wi-Fi setup through the WPS button of older routers."));
        // Five unrelated services grouped as one entry recommended "desligado"; Native keeps
        // whichever of the five are installed.
        added.Add(En(Service("svc-enterprise-rare", "Recursos pouco usados", "Recursos corporativos (Pastas de Trabalho, iSCSI, SNMP, quiosque)",
            "Pastas de Trabalho da empresa, discos iSCSI, alertas SNMP, coletor de eventos e modo quiosque. Recursos de rede corporativa sem uso em PC doméstico.",
            "opcional", "desligado", "workfolderssvc", "MSiSCSI", "SNMPTrap", "Wecsvc", "AssignedAccessManagerSvc"), "Enterprise features (Work Folders, iSCSI, SNMP, kiosk)",
            "Company Work Folders, iSCSI disks, SNMP alerts, event collector and kiosk mode. Corporate network features unused on a home PC."));
        // Four services recommended "desligado"; an entry with none installed is reported with
        // Service's missing text.
        added.Add(En(Service("svc-mixed-reality", "Recursos pouco usados", "Realidade mista (óculos Windows Mixed Reality)",
            "Serviços dos óculos de realidade mista da Microsoft. Não afeta óculos Meta Quest, Valve ou HTC usados pelo SteamVR.",
            "opcional", "desligado", "spectrum", "SharedRealitySvc", "perceptionsimulation", "MixedRealityOpenXRSvc"), "Mixed reality (Windows Mixed Reality headsets)",
            "Services for Microsoft mixed reality headsets. Does not affect Meta Quest, Valve or HTC headsets used through SteamVR."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-cellular-time", "Recursos pouco usados", "Hora pela rede celular",
            "Ajusta o relógio pela rede de celular. Sem efeito em PC sem modem 4G/5G.",
            "opcional", "desligado", "autotimesvc"), "Cellular time",
            "Sets the clock from the cellular network. No effect on PCs without a 4G/5G modem."));
        // Single service with no recommendation.
        added.Add(En(Service("svc-file-history", "Recursos pouco usados", "Histórico de Arquivos",
            "Backup automático de pastas do Windows. Desativado, o Histórico de Arquivos deixa de fazer cópias — não desative se você o usa como backup.",
            "opcional", "", "fhsvc"), "File History",
            "Windows' automatic folder backup. Disabled, File History stops making copies — do not disable if you use it as a backup."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-windows-ai", "Recursos pouco usados", "IA do Windows (Recall e recursos Copilot+)",
            "Serviço dos recursos de IA local do Windows 11 (Recall, Clique para Fazer). Desativado, esses recursos param e deixam de consumir memória e CPU.",
            "opcional", "desligado", "WSAIFabricSvc"), "Windows AI (Recall and Copilot+ features)",
            "Service behind Windows 11's local AI features (Recall, Click to Do). Disabled, those features stop and no longer use memory and CPU."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-offline-files", "Recursos pouco usados", "Arquivos Offline",
            "Guarda cópias de pastas da rede da empresa para usar sem conexão. Em PC doméstico não é usado.",
            "opcional", "desligado", "CscService"), "Offline Files",
            "Keeps copies of company network folders to use without a connection. Not used on a home PC."));
        // Two services with an empty recommendation. The hardware loop sets "desligado" when the
        // mobile broadband probe reports false.
        added.Add(En(Service("svc-mobile-broadband", "Recursos pouco usados", "Banda larga móvel (chip 4G/5G) e eSIM",
            "Conexão pela rede celular com chip ou eSIM. Sem efeito em PC sem modem celular; em notebook com chip, desativar corta a internet móvel.",
            "opcional", "", "WwanSvc", "wlpasvc"), "Mobile broadband (4G/5G SIM) and eSIM",
            "Connection over the cellular network with a SIM or eSIM. No effect on PCs without a cellular modem; on a laptop with a SIM, disabling cuts mobile internet."));
        // Single service recommended "desligado".
        added.Add(En(Service("svc-push-install", "Recursos pouco usados", "Instalar apps enviados pela web (Microsoft Store)",
            "Instala no PC os apps que você manda pela Microsoft Store no navegador ou no celular. Desativado, essa instalação remota para; instalar pela própria Store continua normal.",
            "opcional", "desligado", "PushToInstall"), "Install apps sent from the web (Microsoft Store)",
            "Installs apps you send from the Microsoft Store in a browser or on your phone. Disabled, that remote install stops; installing from the Store itself keeps working."));

        // ---- Atualizadores de navegadores ----
        added.Add(En(Service("svc-adobe-update", "Atualizadores de navegadores", "Atualizador do Adobe Acrobat",
            "Serviço do atualizador do Acrobat e do Reader que fica rodando o tempo todo. Desativado, ele sai da memória; o Acrobat continua verificando atualizações quando você o abre.",
            "opcional", "", "AdobeARMservice"), "Adobe Acrobat updater",
            "The Acrobat and Reader updater service that runs all the time. Disabled, it leaves memory; Acrobat still checks for updates when you open it."));
        // Two updater services, risk "avançado" and no recommendation.
        added.Add(En(Service("svc-edge-update", "Atualizadores de navegadores", "Atualizador do Microsoft Edge",
            "Mantém o Edge e o WebView2 atualizados em segundo plano. Desativado, eles deixam de receber correções de segurança até você reativar.",
            "avançado", "", "edgeupdate", "edgeupdatem"), "Microsoft Edge updater",
            "Keeps Edge and WebView2 updated in the background. Disabled, they stop receiving security fixes until you re-enable it."));
        // Two updater services with the plain names "brave" and "bravem". This Service entry,
        // unlike the two registry entries above, is not gated by the BraveInstalled result: its
        // availability comes only from SystemTuning.Available.
        added.Add(En(Service("svc-brave-update", "Atualizadores de navegadores", "Atualizador do Brave",
            "Mantém o Brave atualizado em segundo plano. Desativado, o Brave só atualiza quando você abrir brave://settings/help.",
            "avançado", "", "brave", "bravem"), "Brave updater",
            "Keeps Brave updated in the background. Disabled, Brave only updates when you open brave://settings/help."));
        // Two services recommended "desligado", also gated only by SystemTuning.Available.
        added.Add(En(Service("svc-brave-vpn", "Atualizadores de navegadores", "Serviços da VPN do Brave",
            "Serviços da VPN paga do Brave. Sem uso para quem não assina a VPN.",
            "opcional", "desligado", "BraveVpnService", "BraveVpnWireguardService"), "Brave VPN services",
            "Services for Brave's paid VPN. Unused if you do not subscribe to the VPN."));

        // ---- Telemetria de fabricantes (NVIDIA e Intel) ----
        added.Add(En(Service("svc-nvidia-telemetry", "Telemetria de fabricantes", "Telemetria da NVIDIA",
            "Contêiner de telemetria instalado com drivers NVIDIA mais antigos, que manda dados de uso do driver e do GeForce Experience. Desativado, o envio para; o driver, o painel da NVIDIA e os jogos continuam iguais.",
            "opcional", "desligado", "NvTelemetryContainer"), "NVIDIA telemetry",
            "Telemetry container installed with older NVIDIA drivers that sends usage data from the driver and GeForce Experience. Disabled, the upload stops; the driver, the NVIDIA control panel and games stay the same."));
        // Two services whose names are used unchanged as aliases and ServiceCode inputs,
        // recommended "desligado".
        added.Add(En(Service("svc-intel-telemetry", "Telemetria de fabricantes", "Programa de Aperfeiçoamento da Intel",
            "Serviços do Intel Computing Improvement Program, que acompanham o uso do PC e mandam relatórios à Intel. Desativados, a coleta para; drivers e programas da Intel continuam funcionando.",
            "opcional", "desligado", "ESRV_SVC_QUEENCREEK", "SystemUsageReportSvc_QUEENCREEK"), "Intel Computing Improvement Program",
            "Intel Computing Improvement Program services, which track PC usage and send reports to Intel. Disabled, the collection stops; Intel drivers and programs keep working."));
        // Vendor vault and analytics collectors are telemetry, not capability.
        added.Add(En(Service("svc-dell-data-vault", "Telemetria de fabricantes", "Dell Data Vault (coleta do SupportAssist)",
            "Serviços que juntam dados de uso e de hardware para o Dell SupportAssist e costumam pesar no processador e no disco. Desativados, a coleta para; o SupportAssist ainda abre, mas sem o histórico que eles juntavam.",
            "opcional", "desligado", "DDVDataCollector", "DDVRulesProcessor", "DDVCollectorSvcApi"),
            "Dell Data Vault (SupportAssist collection)",
            "Services that gather usage and hardware data for Dell SupportAssist and often weigh on the CPU and disk. Disabled, the collection stops; SupportAssist still opens, without the history they gathered."));
        // Single service recommended "desligado", the last entry added before the hardware
        // adjustments.
        added.Add(En(Service("svc-hp-analytics", "Telemetria de fabricantes", "HP Touchpoint Analytics",
            "Serviço de análise da HP que coleta dados de uso e de hardware do PC para a HP. Desativado, a coleta para; drivers, teclas de função e o HP Support Assistant continuam funcionando.",
            "opcional", "desligado", "HpTouchpointAnalyticsService"), "HP Touchpoint Analytics",
            "HP analytics service that collects PC usage and hardware data for HP. Disabled, the collection stops; drivers, function keys and HP Support Assistant keep working."));

        // ---- Presença do hardware ----
        // Sem o hardware, o serviço correspondente passa a ser recomendado
        // desligado, se ainda não tinha recomendação.
        foreach (var pair in new[]
        {
            Tuple.Create("svc-sensors", HardwarePresence.Present(HardwarePresence.Sensor)),
            Tuple.Create("svc-biometrics", HardwarePresence.Present(HardwarePresence.Biometric)),
            Tuple.Create("svc-mobile-broadband", HardwarePresence.MobileBroadband())
        })
        {
            // Each service id is paired with its hardware probe. FirstOrDefault returns null if an
            // id here no longer matches an entry, and that case is skipped. Only a false probe
            // combined with an empty recommendation leads to "desligado"; for example, svc-sensors
            // on a machine where the sensor probe reports false goes from "" to "desligado", and
            // an entry that already had a recommendation keeps it.
            WindowsSetting it = added.FirstOrDefault(x => x.Id == pair.Item1);
            if (it != null && pair.Item2 == false && it.Recommended.Length == 0)
                it.Recommended = "desligado";
        }

        // Each new id is compared against the entries already in list, and a collision throws
        // before AddRange, so list is left unchanged. The translations already registered by Group
        // and En stay registered.
        foreach (WindowsSetting s in added.ToArray())
            if (list.Any(x => x.Id == s.Id)) throw new InvalidOperationException("Configuração de desempenho repetida: " + s.Id);
        // The whole batch is appended in build order, so the catalog order follows the order of
        // the Add calls above.
        list.AddRange(added);

        // Recomendações para itens de jogo já presentes na lista, quando
        // opcionais e ainda sem recomendação.
        var rec = new[]
        {
            new[] { "feature-game-mode", "ligado" },
            new[] { "feature-game-capture", "ligado" },
            new[] { "set-gaming-gamebar-startup", "desligado" },
            new[] { "set-gaming-capture-battery", "desligado" }
        };
        // Runs after the new entries are in list, on ids built elsewhere. An entry changes only if
        // it is present, its Risk is exactly "opcional" and its Recommended is empty. For example,
        // feature-game-mode with Risk "opcional" and Recommended "" becomes "ligado", while a risk
        // of "avançado" or an existing recommendation leaves it as it was.
        foreach (var pair in rec)
        {
            WindowsSetting it = list.FirstOrDefault(s => s.Id == pair[0]);
            if (it != null && it.Risk == "opcional" && it.Recommended.Length == 0) it.Recommended = pair[1];
        }
    }
}
