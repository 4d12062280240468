/*
 * Finds programs that run in the background, such as telemetry, updaters, launchers, tray apps and
 * Windows services, and measures their processor, disk and memory use over an interval. Measure
 * takes a process snapshot, waits one tick per second, and takes a second snapshot. It then reads
 * running services and windowed process ids and passes everything to Analyze. Analyze compares the
 * two snapshots per process and matches each process to a rule, first through its services and
 * then by process name. It groups the results into findings, drops the quiet ones and sorts the
 * rest. The Rules table is indexed once by the static constructor, and every later lookup uses
 * those indexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

// Caça ao consumo em segundo plano: reconhece os programas que ficam rodando
// sem voce abrir (telemetria, atualizadores, launchers, serviços do Windows)
// e monta um relatório com medicao real de processador e disco.
internal static class BackgroundHunter
{
    internal const string Page = "Consumo em segundo plano";
    /// <summary>
    /// These kind keys go into HunterRule.Kind and HunterFinding.Kind, and KindLabel turns them
    /// into display text. Analyze gives Other to unmatched processes and WindowsKind to unmatched
    /// services.
    /// </summary>
    internal const string Telemetry = "telemetry";
    internal const string WindowsKind = "windows";
    internal const string Updater = "updater";
    internal const string Vendor = "vendor";
    internal const string Tray = "tray";
    internal const string SystemKind = "system";
    internal const string Antivirus = "antivirus";
    internal const string Other = "other";

    /// <summary>
    /// This is a percentage of the whole machine's capacity across all processors, not of one core.
    /// A finding is kept when its summed Cpu reaches 0.3.
    /// </summary>
    internal const double CpuFloor = 0.3;
    /// <summary>
    /// Bytes per second of combined read and write transfer: 256 KiB/s, that is 262144 bytes each
    /// second summed over a finding.
    /// </summary>
    internal const double IoFloor = 256.0 * 1024;
    /// <summary>
    /// Summed private bytes of a finding, 150 MiB. Analyze applies it only to known rules whose
    /// kind is neither SystemKind nor Antivirus.
    /// </summary>
    internal const long MemoryFloor = 150L * 1024 * 1024;

    /// <summary>
    /// Any string that matches none of the kind constants, including null, falls through to "Outro
    /// programa".
    /// </summary>
    internal static string KindLabel(string kind)
    {
        switch (kind)
        {
            case Telemetry: return "Telemetria";
            case WindowsKind: return "Recurso do Windows";
            case Updater: return "Atualizador";
            case Vendor: return "Fabricante";
            case Tray: return "App em segundo plano";
            case SystemKind: return "Parte do Windows";
            case Antivirus: return "Antivírus";
            default: return "Outro programa";
        }
    }

    /// <summary>
    /// The arguments are: key, kind, title, explanation, feature id, fix page, fix query, process
    /// names without extension, then any service names. Order matters: when two rules list the same
    /// name, the static constructor keeps the earlier one. Feature, FixPage and FixQuery are copied
    /// unchanged into each HunterFinding built from the rule.
    /// </summary>
    internal static readonly HunterRule[] Rules = new HunterRule[]
    {
        R("compat", Telemetry, "Inventário de compatibilidade da Microsoft",
            "Varre os programas instalados e manda o inventário à Microsoft; costuma ocupar processador e disco por minutos.",
            "set-tasks-compat-inventory", null, null, P("compattelrunner")),
        R("census", Telemetry, "Recenseamento do dispositivo",
            "Levanta o hardware, os apps e o uso do PC para a Microsoft, de preferência com o PC parado.",
            "set-tasks-device-census", null, null, P("devicecensus")),
        R("diagtrack", Telemetry, "Telemetria do Windows",
            "Coleta e envia dados de uso e diagnóstico à Microsoft o tempo todo.",
            "svc-diagtrack", null, null, null, "DiagTrack"),
        R("wer", Telemetry, "Relatório de Erros do Windows",
            "Monta e envia relatórios quando um programa trava.",
            "svc-wer", null, null, P("werfault", "wermgr"), "WerSvc"),
        R("pca", Telemetry, "Assistente de Compatibilidade de Programas",
            "Vigia cada programa aberto para sugerir correções de compatibilidade.",
            "svc-pca", null, null, null, "PcaSvc"),
        R("office-telemetry", Telemetry, "Telemetria do Microsoft Office",
            "Agente que faz o inventário de suplementos e documentos do Office.",
            "set-tasks-office-telemetry", null, null, P("msoia")),
        R("nvidia-telemetry", Telemetry, "Telemetria da NVIDIA",
            "Manda dados de uso do driver da NVIDIA.", "svc-nvidia-telemetry", null, null,
            P("nvtelemetrycontainer"), "NvTelemetryContainer"),
        R("intel-telemetry", Telemetry, "Programa de Aperfeiçoamento da Intel",
            "Acompanha o uso do PC e manda relatórios à Intel.", "svc-intel-telemetry", null, null,
            P("esrv", "esrv_svc", "sursvc"), "ESRV_SVC_QUEENCREEK", "SystemUsageReportSvc_QUEENCREEK"),
        R("dell-data-vault", Telemetry, "Dell Data Vault",
            "Junta dados de uso e de hardware para o SupportAssist e pesa no processador e no disco.",
            "svc-dell-data-vault", null, null,
            P("ddvdatacollector", "ddvrulesprocessor", "ddvcollectorsvcapi"),
            "DDVDataCollector", "DDVRulesProcessor", "DDVCollectorSvcApi"),
        R("hp-analytics", Telemetry, "HP Touchpoint Analytics",
            "Coleta dados de uso e de hardware do PC para a HP.", "svc-hp-analytics", null, null,
            P("touchpointanalyticsclient", "touchpointanalyticsclientservice"),
            "HpTouchpointAnalyticsService"),

        R("sysmain", WindowsKind, "SysMain (pré-carregamento)",
            "Lê no disco os programas que você costuma abrir para deixá-los prontos na memória; em SSD o ganho é pequeno.",
            "svc-sysmain", null, null, null, "SysMain"),
        R("search", WindowsKind, "Indexação da pesquisa",
            "Mantém o índice dos seus arquivos atualizado; pesa depois de copiar ou baixar muitos arquivos.",
            "svc-search", null, null, P("searchindexer", "searchprotocolhost", "searchfilterhost"), "WSearch"),
        R("search-ui", WindowsKind, "Pesquisa do menu Iniciar",
            "A caixa de pesquisa com resultados da web (Bing) fica carregada esperando você digitar.",
            "state-search-suggestions", null, null, P("searchapp", "searchhost", "searchui")),
        R("widgets", WindowsKind, "Widgets do Windows",
            "Notícias, clima e anúncios do painel de widgets, rodando mesmo sem você abrir.",
            "set-taskbar-widgets", null, null, P("widgets", "widgetservice", "widgetboard")),
        R("phone-link", WindowsKind, "Vincular ao Celular",
            "Mantém a conexão com o celular para notificações, mensagens e fotos.",
            "state-phone-link", null, null, P("phoneexperiencehost", "yourphone", "yourphoneserver")),
        R("cross-device", WindowsKind, "Experiência entre dispositivos",
            "Continua no PC o que você fazia no celular; fica rodando mesmo sem uso.",
            null, "Remover apps", "Cross Device", P("crossdeviceservice", "crossdeviceresume")),
        R("copilot", WindowsKind, "Copilot", "O assistente de IA da Microsoft carregado em segundo plano.",
            "state-copilot", null, null, P("copilot")),
        R("delivery", WindowsKind, "Otimização de Entrega",
            "Compartilha pedaços de atualizações com outros PCs pela internet.",
            "state-perf-delivery", null, null, null, "DoSvc"),
        R("edge-background", WindowsKind, "Microsoft Edge em segundo plano",
            "O Edge continua rodando depois de fechado para abrir mais rápido e manter extensões.",
            "state-perf-edge-background", null, null, P("msedge")),
        R("chrome-background", Tray, "Google Chrome em segundo plano",
            "O Chrome continua rodando depois de fechado por causa de apps e extensões.",
            "state-perf-chrome-background", null, null, P("chrome")),
        R("store-apps", WindowsKind, "Apps da Microsoft Store em segundo plano",
            "Apps da Store que acordam para atualizar blocos, notificações e dados.",
            "set-perf-background-apps", null, null, P("runtimebroker", "backgroundtaskhost")),
        R("game-bar", WindowsKind, "Xbox Game Bar e gravação",
            "A Game Bar e a gravação em segundo plano usam placa de vídeo e disco enquanto você joga.",
            "feature-game-capture", null, null, P("gamebar", "gamebarftserver", "gamebarpresencewriter", "bcastdvr")),
        R("memory-compression", SystemKind, "Compressão de memória",
            "O Windows comprime a RAM para não usar o disco; trabalha mais quando a RAM está quase cheia.",
            "set-perf-memory-compression", null, null, P("memory compression")),
        R("connected-devices", WindowsKind, "Dispositivos conectados",
            "Compartilhar por proximidade e o celular vinculado.",
            "svc-connected-devices", null, null, null, "CDPSvc", "CDPUserSvc"),
        R("xbox-live", WindowsKind, "Xbox Live",
            "Login, jogos salvos e rede da Xbox; só faz falta em jogos da Xbox e do Game Pass.",
            "svc-xbox-live", null, null, null, "XblAuthManager", "XblGameSave", "XboxNetApiSvc"),
        R("print", WindowsKind, "Impressão",
            "A fila de impressão; sem impressora, não faz falta.",
            "svc-print", null, null, P("spoolsv"), "Spooler"),

        R("edge-update", Updater, "Atualizador do Microsoft Edge",
            "Confere e baixa versões novas do Edge e do WebView2.",
            "svc-edge-update", null, null, P("microsoftedgeupdate"), "edgeupdate", "edgeupdatem"),
        R("brave-update", Updater, "Atualizador do Brave", "Confere e baixa versões novas do Brave.",
            "svc-brave-update", null, null, P("braveupdate"), "brave", "bravem"),
        R("google-update", Updater, "Atualizador do Google",
            "Confere versões novas do Chrome e de outros apps do Google, chamado pelas tarefas agendadas.",
            null, "Tarefas agendadas", "Google", P("googleupdate", "googlecrashhandler", "googlecrashhandler64")),
        R("adobe-update", Updater, "Atualizador do Adobe Acrobat",
            "Fica rodando para conferir versões novas do Acrobat e do Reader.",
            "svc-adobe-update", null, null, P("armsvc", "adobearm"), "AdobeARMservice"),
        R("adobe", Tray, "Programas da Adobe em segundo plano",
            "Sincronização, notificações e o Creative Cloud que abrem com o Windows.",
            null, "Inicialização", null, P("adobecollabsync", "ccxprocess", "coresync", "adobeipcbroker",
            "adobe desktop service", "creative cloud", "acrotray", "adobeupdateservice")),
        R("java-update", Updater, "Atualizador do Java", "Confere versões novas do Java o tempo todo.",
            null, "Inicialização", null, P("jusched", "jucheck")),
        R("office-update", Updater, "Atualização do Microsoft Office",
            "Instala atualizações do Office em segundo plano; para quando termina.", null, null, null,
            P("officeclicktorun")),

        R("windows-update", SystemKind, "Windows Update trabalhando",
            "Baixando ou instalando atualizações. É temporário: espere terminar ou pause as atualizações.",
            null, "Central do Windows Update", null,
            P("tiworker", "trustedinstaller", "mousocoreworker", "usocoreworker", "usoclient", "wuauclt"),
            "wuauserv", "UsoSvc", "BITS", "TrustedInstaller"),
        R("nvidia-overlay", Vendor, "Overlay e app da NVIDIA",
            "Overlay, gravação e o app da NVIDIA. Se não usa, desligue o overlay nas configurações do app da NVIDIA.",
            null, null, null, P("nvidia share", "nvidia overlay", "nvidia web helper", "nvidia app", "nvcontainer")),
        R("nvidia-driver", SystemKind, "Serviço do driver NVIDIA",
            "Parte do driver de vídeo (painel de controle da NVIDIA); é normal ficar rodando.",
            null, null, null, P("nvdisplay.container")),
        R("amd-software", Vendor, "AMD Software",
            "Overlay, gravação e métricas do AMD Software. Se não usa, desligue nas configurações do AMD Software.",
            null, null, null, P("radeonsoftware", "amdrsserv", "amdrssrcext", "amdow", "atieclxx", "amdfendrsr")),
        R("peripherals", Tray, "Programa de periféricos ou RGB",
            "Mantém luzes, macros e perfis de mouse e teclado; alguns consultam o hardware sem parar. Feche para ver se o uso cai.",
            null, "Inicialização", null, P("lghub", "lghub_agent", "lghub_updater", "lghub_system_tray",
            "icue", "corsairservice", "razer synapse 3", "razerappengine", "rzsdkservice",
            "armourycrate.service", "armoury crate", "armourycrate.usersessionhelper",
            "steelseriesgg", "steelseriesengine", "msi center", "nzxt cam", "signalrgb", "openrgb")),
        R("launchers", Tray, "Launcher de jogos na bandeja",
            "A loja de jogos aberta na bandeja, com páginas da web carregadas. Abra só quando for jogar.",
            null, "Inicialização", null, P("steam", "steamwebhelper", "epicgameslauncher", "epicwebhelper",
            "battle.net", "eadesktop", "eabackgroundservice", "ubisoftconnect", "upc", "riotclientservices",
            "galaxyclient")),
        R("tray-apps", Tray, "App aberto na bandeja",
            "Fica rodando na bandeja depois que a janela fecha. Se não usa agora, feche ou tire da inicialização.",
            null, "Inicialização", null, P("discord", "spotify", "whatsapp", "telegram")),
        R("onedrive", Tray, "OneDrive",
            "Sincroniza seus arquivos com a nuvem. Se não usa, tire da inicialização.",
            null, "Inicialização", null, P("onedrive", "filecoauth")),
        R("teams", Tray, "Microsoft Teams",
            "Fica carregado para receber chamadas e mensagens. Se não usa, tire da inicialização.",
            null, "Inicialização", null, P("ms-teams", "msteams", "teams")),
        R("webview", WindowsKind, "WebView2 (páginas dentro de outros apps)",
            "Motor do Edge usado por Widgets, Teams, Outlook e outros apps; some quando o app que o abriu fecha.",
            null, null, null, P("msedgewebview2")),

        R(SystemKind, SystemKind, "Sistema (drivers)",
            "Uso alto do processo Sistema costuma ser driver: veja qual em Latência (DPC/ISR).",
            null, "Latência do sistema", null, P(SystemKind)),
        R("wmi", SystemKind, "WMI (consultas de outros programas)",
            "Responde a perguntas de outros programas sobre o hardware. Uso alto e constante quase sempre vem de programa de RGB, monitoramento ou do fabricante.",
            null, null, null, P("wmiprvse")),
        R("audio", SystemKind, "Áudio do Windows",
            "Uso alto vem de efeitos de som (Nahimic, Sonic Studio, melhorias de áudio): desligue-os nas propriedades do dispositivo de som.",
            null, null, null, P("audiodg")),
        R("dwm", SystemKind, "Gerenciador de Janelas da Área de Trabalho",
            "Desenha a tela. Sobe com animações, transparência e monitores de muitos Hz.",
            null, null, null, P("dwm")),
        R("defender", Antivirus, "Microsoft Defender verificando",
            "Verificação do antivírus. É normal logo depois de ligar o PC ou de baixar arquivos; deixe terminar.",
            null, "Segurança", null, P("msmpeng", "mpdefendercoreservice", "nissrv", "mpcmdrun")),
        R("other-antivirus", Antivirus, "Antivírus de outra empresa",
            "Dois antivírus juntos pesam em dobro. Com outro antivírus instalado o Defender já se desliga sozinho; não instale um segundo.",
            null, null, null, P("avastsvc", "aswengsrv", "avgsvc", "mcshield", "mfemms", "nortonsecurity",
            "ns", "bdservicehost", "bdagent", "ekrn", "egui", "avp", "mbamservice")),
        R("core", SystemKind, "Parte do Windows",
            "Processo essencial do Windows: não dá para desligar. Uso alto passageiro é normal.",
            null, null, null, P("csrss", "lsass", "services", "wininit", "smss", "registry", "secure system",
            "fontdrvhost", "sihost", "ctfmon", "explorer", "taskhostw", "conhost", "svchost", "lsaiso", "winlogon"))
    };

    /// <summary>
    /// A null process list becomes an empty array, so the static constructor can loop over
    /// Processes without a check. With params, services is an empty array when the call lists none.
    /// </summary>
    static HunterRule R(string key, string kind, string title, string explain, string feature,
        string page, string query, string[] processes, params string[] services)
    {
        return new HunterRule
        {
            Key = key, Kind = kind, Title = title, Explain = explain, Feature = feature,
            FixPage = page, FixQuery = query, Processes = processes ?? new string[0], Services = services
        };
    }

    /// <summary>
    /// Wrapping the process names in their own array lets them sit before the params service list
    /// in a call to R.
    /// </summary>
    static string[] P(params string[] names)
    {
        return names;
    }

    /// <summary>
    /// Both maps compare names case-insensitively, so a snapshot name such as "SearchIndexer"
    /// matches the lowercase "searchindexer" in a rule.
    /// </summary>
    static readonly Dictionary<string, HunterRule> byProcess;
    static readonly Dictionary<string, HunterRule> byService;
    /// <summary>
    /// Keys of rules whose processes matter only while they run without a window. Analyze skips
    /// such processes entirely once they count as visible.
    /// </summary>
    static readonly HashSet<string> OnlyWithoutWindow;

    /// <summary>
    /// The ContainsKey checks make the first rule that lists a name own it. The order of Rules
    /// therefore decides which rule any shared name resolves to.
    /// </summary>
    static BackgroundHunter()
    {
        byProcess = new Dictionary<string, HunterRule>(StringComparer.OrdinalIgnoreCase);
        byService = new Dictionary<string, HunterRule>(StringComparer.OrdinalIgnoreCase);
        OnlyWithoutWindow = new HashSet<string>(new string[] { "edge-background", "chrome-background",
            "launchers", "tray-apps", "onedrive", "teams" }, StringComparer.Ordinal);
        foreach (HunterRule rule in Rules)
        {
            foreach (string name in rule.Processes)
            {
                if (!byProcess.ContainsKey(name))
                {
                    byProcess[name] = rule;
                }
            }
            foreach (string name in rule.Services)
            {
                if (!byService.ContainsKey(name))
                {
                    byService[name] = rule;
                }
            }
        }
    }

    /// <summary>
    /// A null name is looked up as the empty string. No rule lists the empty string, so null
    /// returns null.
    /// </summary>
    internal static HunterRule RuleForProcess(string name)
    {
        HunterRule rule;
        return byProcess.TryGetValue(name ?? "", out rule) ? rule : null;
    }

    /// <summary>
    /// The name reduced by ServicePause.BaseName is tried first, and the name as given second.
    /// Either lookup is case-insensitive, and null returns null.
    /// </summary>
    internal static HunterRule RuleForService(string name)
    {
        HunterRule rule;
        if (byService.TryGetValue(ServicePause.BaseName(name ?? ""), out rule))
        {
            return rule;
        }
        return byService.TryGetValue(name ?? "", out rule) ? rule : null;
    }

    // Tempos de criacao vem do Windows em filetime; o mesmo processo e reconhecido pelo
    // tempo de criacao junto com o id, assim um id reaproveitado nao soma leitura errada.
    [DllImport("ntdll.dll")]
    static extern int NtQuerySystemInformation(int kind, IntPtr buffer, int length, out int returned);

    /// <summary>
    /// Returns process id mapped to a raw sample. The result is empty off Windows or in a 32-bit
    /// process, because the field offsets below assume the x64 layout. Information class 5 asks for
    /// the system process list.
    /// </summary>
    internal static Dictionary<int, HunterSample> Snapshot()
    {
        Dictionary<int, HunterSample> result = new Dictionary<int, HunterSample>();
        if (!App.IsWindows || IntPtr.Size != 8)
        {
            return result;
        }

        // Indices do SYSTEM_PROCESS_INFORMATION no x64: NextEntryOffset 0, CreateTime 32,
        // IO ReadTransferCount 232, IO WriteTransferCount 240, UniqueProcessId 80,
        // KernelTime 48, UserTime 40, ImageName 56/64, PrivatePageCount 200.
        int length = 1 << 20;
        // The buffer starts at 1 MiB. Up to six attempts are made, and after six size failures the
        // result is empty. Example: if 1 MiB is too small and the call reports 1.5 MiB needed, the
        // next size is max(2 MiB, 1.5 MiB + 64 KiB) = 2 MiB.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Each attempt allocates a fresh buffer, and the finally block frees it on every path:
            // retry, error return or success.
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                int returned;
                int status = NtQuerySystemInformation(5, buffer, length, out returned);
                // 0xC0000004 is the NTSTATUS for a buffer that is too small, so only this status
                // leads to a retry with a larger buffer.
                if (status == unchecked((int)0xC0000004))
                {
                    length = Math.Max(length * 2, returned + 65536);
                    continue;
                }
                // Any other failure status ends the snapshot with an empty result instead of
                // retrying.
                if (status != 0)
                {
                    return result;
                }

                // Entries are chained: each one's first field gives the byte distance to the next,
                // and zero marks the last entry.
                long offset = 0;
                while (true)
                {
                    IntPtr entry = new IntPtr(buffer.ToInt64() + offset);
                    int next = Marshal.ReadInt32(entry, 0);
                    // Entry id 0 is the idle process, which has no image name and is skipped.
                    int pid = (int)Marshal.ReadIntPtr(entry, 80).ToInt64();
                    if (pid != 0)
                    {
                        // ImageName is a counted string whose length is in bytes, so it is halved
                        // to get characters. The mask reads the 16-bit length as unsigned.
                        int nameLength = Marshal.ReadInt16(entry, 56) & 0xFFFF;
                        IntPtr namePtr = Marshal.ReadIntPtr(entry, 64);
                        string name = namePtr != IntPtr.Zero && nameLength > 0
                            ? Marshal.PtrToStringUni(namePtr, nameLength / 2) : "";
                        // Removing ".exe" lets names match the rule lists, which carry no
                        // extension. Entries such as "System" or "Registry" have no extension and
                        // stay as they are.
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            name = name.Substring(0, name.Length - 4);
                        }
                        // Created identifies this instance of the id. Cpu is user plus kernel time
                        // in 100-nanosecond units. Private is in bytes. Io is total bytes read
                        // plus written since the process started.
                        result[pid] = new HunterSample
                        {
                            Name = name,
                            Created = Marshal.ReadInt64(entry, 32),
                            Cpu = Marshal.ReadInt64(entry, 40) + Marshal.ReadInt64(entry, 48),
                            Private = Marshal.ReadInt64(entry, 200),
                            Io = Marshal.ReadInt64(entry, 232) + Marshal.ReadInt64(entry, 240)
                        };
                    }
                    if (next == 0)
                    {
                        break;
                    }
                    offset += next;
                }
                // The first successful call returns right away. The loop only repeats after a size
                // failure.
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return result;
    }

    [DllImport("user32.dll")]
    static extern bool EnumWindows(WindowProc callback, IntPtr data);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    static extern int GetWindowTextLength(IntPtr window);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    delegate bool WindowProc(IntPtr window, IntPtr data);

    /// <summary>
    /// Collects ids of processes that own at least one visible window with a non-empty title. Any
    /// exception is swallowed, so the set can be partial or empty.
    /// </summary>
    internal static HashSet<int> WindowedProcesses()
    {
        HashSet<int> pids = new HashSet<int>();
        if (!App.IsWindows)
        {
            return pids;
        }
        try
        {
            // The callback returns true so enumeration continues over all top-level windows. The
            // local delegate stays referenced for the whole EnumWindows call.
            WindowProc callback = delegate (IntPtr window, IntPtr data)
            {
                if (IsWindowVisible(window) && GetWindowTextLength(window) > 0)
                {
                    uint pid;
                    GetWindowThreadProcessId(window, out pid);
                    // The unchecked cast keeps the id's bits so it can be compared with the int
                    // ids in the snapshots.
                    pids.Add(unchecked((int)pid));
                }
                return true;
            };
            EnumWindows(callback, IntPtr.Zero);
        }
        catch
        {
        }
        return pids;
    }

    /// <summary>
    /// Maps each running service name to its process id. If the query throws, the empty map makes
    /// Analyze match processes by name only.
    /// </summary>
    static Dictionary<string, int> Services()
    {
        try
        {
            return ServicePause.RunningWithPid();
        }
        catch
        {
            return new Dictionary<string, int>();
        }
    }

    // Encerra quando quiser: devolve o que ja mediu.
    internal static HunterReport Measure(int seconds, CancellationToken cancel, Action<int> progress)
    {
        // The range check runs before any snapshot, so a bad duration costs no waiting.
        if (seconds < 5 || seconds > 300)
        {
            throw new ArgumentException("A medição vai de 5 a 300 segundos.");
        }
        Dictionary<int, HunterSample> before = Snapshot();
        Stopwatch clock = Stopwatch.StartNew();
        int tick;
        // Each tick sleeps until tick × 1000 ms on the stopwatch, so delays do not accumulate.
        // Example: at tick 3 with 2950 ms elapsed, the sleep lasts 50 ms. Cancellation is checked
        // only between ticks, and progress receives the tick number just finished.
        for (tick = 1; tick <= seconds && !cancel.IsCancellationRequested; tick++)
        {
            Thread.Sleep(Math.Max(0, (int)(tick * 1000L - clock.ElapsedMilliseconds)));
            if (progress != null)
            {
                progress(tick);
            }
        }
        Dictionary<int, HunterSample> after = Snapshot();
        // Rates use the time actually elapsed, so an early cancel still gives correct per-second
        // values. The 0.5 floor keeps the division away from near zero.
        double elapsedSeconds = Math.Max(0.5, clock.Elapsed.TotalSeconds);
        int ownPid;
        // The app's own process id is passed on so Analyze can leave it out of the findings.
        using (Process self = Process.GetCurrentProcess())
        {
            ownPid = self.Id;
        }
        // Services and windows are read after the second snapshot, so they describe the state at
        // the end of the measurement.
        return Analyze(before, after, elapsedSeconds, Environment.ProcessorCount, Services(), WindowedProcesses(), ownPid);
    }

    /// <summary>
    /// Works only on its arguments, so recorded snapshots can be fed in directly. The report holds
    /// totals over all measured processes and the findings that pass the floors.
    /// </summary>
    internal static HunterReport Analyze(Dictionary<int, HunterSample> before,
        Dictionary<int, HunterSample> after, double seconds, int processors,
        Dictionary<string, int> services, HashSet<int> windowed, int ownPid)
    {
        HunterReport report = new HunterReport { Seconds = seconds };
        // Capacity is the number of 100-nanosecond units all processors could use. Example: 10 s
        // on 8 processors gives 8e8. A process that gained 2e7 units, or 2 s of CPU time, then
        // scores 2e7 × 100 / 8e8 = 2.5%.
        double capacity = seconds * 1e7 * Math.Max(1, processors);
        // Inverts the service map into process id mapped to its service names, sorted
        // case-insensitively, so a host process carrying several services gets all of them.
        Dictionary<int, List<string>> servicesByPid = services
            .GroupBy(p => p.Value)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
        Dictionary<string, HunterFinding> findings = new Dictionary<string, HunterFinding>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> windowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> windowedRules = new HashSet<string>(StringComparer.Ordinal);
        // This first pass collects the names and rule keys of every process that has a visible
        // titled window. Other processes with the same name, such as helper processes of a
        // windowed browser, or with the same rule, such as a launcher's web helper, then count as
        // in the foreground too. The "tray-apps" rule groups unrelated apps, so there only the
        // name counts.
        foreach (KeyValuePair<int, HunterSample> pair in after)
        {
            // Only ids in the windowed set feed the names and rule keys used in the second pass.
            if (windowed.Contains(pair.Key))
            {
                windowedNames.Add(pair.Value.Name);
                HunterRule rule = RuleForProcess(pair.Value.Name);
                if (rule != null)
                {
                    windowedRules.Add(rule.Key);
                }
            }
        }

        // A process missing from the first snapshot, or whose creation time changed because its id
        // was reused, is skipped. Processes that started during the measurement are therefore not
        // counted at all.
        foreach (KeyValuePair<int, HunterSample> pair in after)
        {
            HunterSample was;
            if (!before.TryGetValue(pair.Key, out was) || was.Created != pair.Value.Created)
            {
                continue;
            }
            HunterSample now = pair.Value;
            // Max(0, …) keeps a counter that went backwards from producing a negative value.
            double cpu = Math.Max(0, now.Cpu - was.Cpu) * 100.0 / capacity;
            double io = Math.Max(0, now.Io - was.Io) / seconds;
            // TotalCpu and Processes include the app itself and windowed programs. Only
            // BackgroundCpu below excludes visible ones.
            report.TotalCpu += cpu;
            report.Processes++;
            if (pair.Key == ownPid)
            {
                continue;
            }

            List<string> names;
            HunterRule rule = null;
            string label = now.Name;
            // The label shows at most three service names, with an ellipsis after them. Example:
            // five services give "svchost (A, B, C…)".
            if (servicesByPid.TryGetValue(pair.Key, out names) && names.Count > 0)
            {
                // The first service in sorted order that has a rule decides the rule. The process
                // name is used only when no service matches.
                rule = names.Select(RuleForService).FirstOrDefault(r => r != null);
                label = now.Name + " (" + string.Join(", ", names.Take(3).ToArray()) + (names.Count > 3 ? "…" : "") + ")";
            }
            if (rule == null)
            {
                rule = RuleForProcess(now.Name);
            }
            // Processo do Windows so interessa quando uma regla dele (registry, core) ou um
            // servico conhecido (WMI) o identifica; o svchost generico e quase tudo.
            if (rule != null && rule.Key == "core" && names != null && names.Count > 0)
            {
                // Clearing the rule sends this process to a "svc:" bucket named after its first
                // service, so each service host shows up under its own service name.
                rule = null;
            }
            // A process counts as visible if it owns a window, or shares its name with a windowed
            // process. It also counts when it shares a rule with one, except under "tray-apps",
            // whose rule covers unrelated apps.
            bool visible = windowed.Contains(pair.Key) || windowedNames.Contains(now.Name)
                || (rule != null && rule.Key != "tray-apps" && windowedRules.Contains(rule.Key));
            // A visible process is dropped when it has no rule or its rule only matters without a
            // window. Other visible processes are still reported, but they do not add to
            // BackgroundCpu.
            if (visible && (rule == null || OnlyWithoutWindow.Contains(rule.Key)))
            {
                continue;
            }
            if (!visible)
            {
                report.BackgroundCpu += cpu;
            }
            // The bucket is chosen in this order: rule key, then first service name, then process
            // name. Example: several chrome processes all go to "rule:chrome-background", so they
            // add up to one finding.
            string bucket = rule != null ? "rule:" + rule.Key : (names != null && names.Count > 0 ? "svc:" + names[0] : "proc:" + now.Name);
            HunterFinding finding;
            if (!findings.TryGetValue(bucket, out finding))
            {
                // Only findings built from a rule set Known to true, which is what the memory
                // floor requires later.
                finding = rule != null ? new HunterFinding
                {
                    Key = rule.Key, Kind = rule.Kind, Title = rule.Title, Explain = rule.Explain,
                    Feature = rule.Feature, FixPage = rule.FixPage, FixQuery = rule.FixQuery, Known = true
                } : names != null && names.Count > 0 ? new HunterFinding
                {
                    Key = bucket, Kind = WindowsKind, Title = names[0],
                    Explain = "Serviço sem descrição na lista do app. Se ele aparecer na página Serviços, dá para desligar por lá.",
                    FixPage = "Serviços", FixQuery = names[0]
                } : new HunterFinding
                {
                    Key = bucket, Kind = Other, Title = now.Name,
                    Explain = "Programa sem descrição na lista do app. Se não reconhece o nome, confira em Programas suspeitos.",
                    FixPage = "Programas suspeitos"
                };
                findings[bucket] = finding;
            }
            // Every process in the bucket adds its CPU, I/O and private memory, and Count tracks
            // how many processes were merged.
            finding.Cpu += cpu;
            finding.IoPerSecond += io;
            finding.PrivateBytes += Math.Max(0, now.Private);
            finding.Count++;
            // Names keeps each distinct label once, so repeated processes with the same name and
            // services appear once.
            if (!finding.Names.Contains(label))
            {
                finding.Names.Add(label);
            }
        }

        foreach (HunterFinding row in findings.Values)
        {
            // A finding is kept if it is busy on CPU or disk, or if it is a known, non-system,
            // non-antivirus rule holding at least MemoryFloor of private memory.
            bool busy = row.Cpu >= CpuFloor || row.IoPerSecond >= IoFloor;
            bool memory = row.Known && row.Kind != SystemKind && row.Kind != Antivirus && row.PrivateBytes >= MemoryFloor;
            if (busy || memory)
            {
                report.Findings.Add(row);
            }
        }
        // Disk traffic enters the score at one point per 4 MiB/s, added to the CPU percentage.
        // Example: 1% CPU with 8 MiB/s scores 3. Ties are broken by private bytes.
        report.Findings = report.Findings
            .OrderByDescending(f => f.Cpu + f.IoPerSecond / (4.0 * 1048576))
            .ThenByDescending(f => f.PrivateBytes)
            .ToList();
        return report;
    }

    /// <summary>
    /// Values below 0.05 show as "0%". Below 10 one decimal is shown, above it none. Example: 3.456
    /// gives "3.5%" and 12.7 gives "13%", using the current culture's decimal separator.
    /// </summary>
    internal static string CpuText(double percent)
    {
        if (percent < 0.05)
        {
            return "0%";
        }
        return percent < 10 ? percent.ToString("0.0") + "%" : percent.ToString("0") + "%";
    }

    internal static string IoText(double bytesPerSecond)
    {
        // Rates under 1 KiB/s show a dash. Larger rates are truncated to whole bytes, formatted by
        // FileRecycle.SizeText and suffixed "/s".
        return bytesPerSecond < 1024 ? "—" : FileRecycle.SizeText((long)bytesPerSecond) + "/s";
    }
}
