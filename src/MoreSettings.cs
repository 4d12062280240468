/*
 * Adds eleven toggle definitions to a caller's settings list: six for games, three for disk and
 * browsers, and two for privacy. Each entry is built as a WindowsSetting, and En registers its
 * Portuguese name and summary as lookup keys for English text before the entry is added. Three
 * entries (the two DirectX flags and reserved storage) carry native codes that DirectXGlobal and
 * ReservedStorage act on. The other eight carry registry operations in On and Off arrays, built by
 * Lm, DropLm or PerformanceSettings.Cu. Entries reach the list in the order of the Add calls in
 * Append, and group labels are registered just before the entries that use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/* Mais onze opcoes: 6 de jogos, 3 de disco/navegadores e 2 de privacidade. Politicas do navegador
   usam chave local padrao. */
internal static class MoreSettings {
    /// <summary>
    /// Builds one HKEY_LOCAL_MACHINE DWord write. The number is passed as text in Data, so "0" and
    /// "2" below are the literal values written.
    /// </summary>
    static RegOp Lm(string key, string name, string data) { return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = data, Kind = "DWord" }; }
    /// <summary>
    /// Builds the matching HKEY_LOCAL_MACHINE delete. Data is left empty and Kind stays DWord, so
    /// the operation differs from an Lm write only by Delete = true; this is how the browser
    /// toggles return a policy to its default by removing it.
    /// </summary>
    static RegOp DropLm(string key, string name) { return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = "", Kind = "DWord", Delete = true }; }

    /// <summary>
    /// The three policy roots shared by both browser toggles. Each of those toggles maps every root
    /// through Lm or DropLm, so its On and Off arrays have three operations each. A root added here
    /// extends both toggles at once.
    /// </summary>
    static readonly string[] BrowserPolicies = { @"SOFTWARE\Policies\Microsoft\Edge", @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\BraveSoftware\Brave" };
    /// <summary>
    /// Used as the Group of both browser toggles. Append registers it both as written and in
    /// upper-invariant form, so either spelling finds an English label.
    /// </summary>
    internal const string BrowserGroup = "Navegadores";

    /// <summary>
    /// Registers s.Name and s.Summary, which still hold the Portuguese strings, as keys for the
    /// given English text. It then returns the same object, which lets a setting be built,
    /// translated and passed to list.Add in one expression.
    /// </summary>
    static WindowsSetting En(WindowsSetting s, string name, string summary) {
        AppLanguage.Register(s.Name, name); AppLanguage.Register(s.Summary, summary); return s;
    }

    /// <summary>
    /// Builds a toggle with no registry operations. Its state lives in NativeOn and NativeOff, each
    /// holding one NativeSaved whose Code names the handler and whose After is the target state:
    /// "1" for on and "0" for off. Those are the only values ReservedStorage.Write accepts, and
    /// DirectXGlobal.Write accepts them as well. DirectXGlobal.Absent is never produced here, so
    /// these toggles always write an explicit flag and never remove it.
    /// </summary>
    static WindowsSetting Native(string id, string panel, string group, string name, string summary, string risk, string recommended, string source, string technical, string[] aliases, string code) {
        return new WindowsSetting {
            Id = id, Panel = panel, Group = group, Name = name, Summary = summary, Risk = risk, Recommended = recommended,
            Source = source, Technical = technical, Aliases = aliases,
            NativeOn = new[] { new NativeSaved { Code = code, After = "1" } }, NativeOff = new[] { new NativeSaved { Code = code, After = "0" } }
        };
    }

    /// <summary>
    /// Only adds to the given list and never removes or replaces anything, so entries already in it
    /// keep their place ahead of these eleven.
    /// </summary>
    internal static void Append(List<WindowsSetting> list) {
        // The group label is registered before any entry uses it, in both the original and the
        // upper-invariant spelling, as En does for names and summaries.
        AppLanguage.Register(BrowserGroup, "Browsers"); AppLanguage.Register(BrowserGroup.ToUpperInvariant(), "BROWSERS");

        /* ===== Jogos ===== */
        var wg = En(Native("set-gaming-windowed-optimizations", "Jogos", "Vídeo e GPU",
            "Otimizações para jogos em janela",
            "Faz jogos DirectX 10 e 11 em janela ou janela sem bordas usarem o modo de apresentação moderno do Windows: menos latência entre o comando e a tela, e libera HDR automático e taxa de atualização variável nesses jogos. Se algum jogo antigo apresentar problema, desative só para ele em Configurações → Tela → Gráficos.",
            "opcional", "ligado", "https://support.microsoft.com/en-us/windows/optimizations-for-windowed-games-in-windows-11-3f006843-2c7e-4ed0-9a5e-f9389e535952",
            @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences · DirectXUserGlobalSettings · marca SwapEffectUpgradeEnable (1 ligado · 0 desligado · ausente = padrão não documentado, mostrado como desconhecido); as outras marcas da string são preservadas",
            new[] { "SwapEffectUpgradeEnable", "flip model", "jogos em janela", "windowed games", "borderless", "latência" }, DirectXGlobal.WindowedGames),
            "Optimizations for windowed games",
            "Makes DirectX 10 and 11 games in windowed or borderless mode use Windows' modern presentation model: lower latency between input and screen, and it unlocks Auto HDR and variable refresh rate in those games. If an older game has problems, turn it off for that game only in Settings → Display → Graphics.");
        // MinBuild is not a parameter of Native, so it is set on the object En returns before that
        // object is added. This entry is the only one here with Recommended set to "ligado".
        wg.MinBuild = 22557; list.Add(wg);

        // Same shape as the windowed-games entry, but it passes DirectXGlobal.VariableRefresh.
        // Both entries therefore edit the same DirectXUserGlobalSettings string, and
        // DirectXGlobal.Set rewrites only the flag named by each code, leaving the other flag
        // untouched.
        var vrr = En(Native("set-gaming-variable-refresh", "Jogos", "Vídeo e GPU",
            "Taxa de atualização variável para jogos sem suporte nativo",
            "Em monitores com G-SYNC/FreeSync (VRR), estende a taxa de atualização variável a jogos DirectX 11 que não a ativam sozinhos: menos cortes na imagem e travadinhas quando o FPS varia. Sem monitor VRR não faz diferença.",
            "opcional", "", "https://support.microsoft.com/en-us/windows/optimizations-for-windowed-games-in-windows-11-3f006843-2c7e-4ed0-9a5e-f9389e535952",
            @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences · DirectXUserGlobalSettings · marca VRROptimizeEnable (1 ligado · 0 desligado · ausente = padrão não documentado); as outras marcas da string são preservadas",
            new[] { "VRROptimizeEnable", "VRR", "G-SYNC", "FreeSync", "taxa de atualização variável", "variable refresh rate" }, DirectXGlobal.VariableRefresh),
            "Variable refresh rate for games without native support",
            "On G-SYNC/FreeSync (VRR) monitors, extends variable refresh rate to DirectX 11 games that do not enable it themselves: less tearing and fewer hitches when FPS varies. Without a VRR monitor it makes no difference.");
        // MinBuild is set after En, as for the windowed-games entry, and this one has an empty
        // Recommended.
        vrr.MinBuild = 18362; list.Add(vrr);

        /* Modo de Jogo, Game Bar e gravacao: a recomendacao vem de PerformanceSettings.Append. */
        AppLanguage.Register("Jogos e fluidez", "Games and smoothness"); AppLanguage.Register("JOGOS E FLUIDEZ", "GAMES AND SMOOTHNESS");
        // A plain registry toggle with a single HKCU value: On writes 1 and Off writes 0 through
        // PerformanceSettings.Cu. Its group label "Jogos e fluidez" is registered just above, in
        // both spellings.
        list.Add(En(new WindowsSetting {
            Id = "feature-game-mode", Panel = "Jogos", Group = "Jogos e fluidez", Name = "Modo de Jogo do Windows",
            Summary = "Enquanto um jogo está aberto, o Windows dá prioridade a ele e segura a instalação de drivers e os avisos de reinício. Desligado, o jogo disputa o processador com o que estiver rodando em segundo plano.", Risk = "opcional", Recommended = "",
            Source = "https://learn.microsoft.com/en-us/windows/win32/api/_gamemode/",
            Technical = @"HKCU\Software\Microsoft\GameBar · AutoGameModeEnabled (1 = padrão, ligado · 0 = desligado)",
            Aliases = new[] { "AutoGameModeEnabled", "Game Mode", "Modo de Jogo", "Modo Jogo" },
            On = new[] { PerformanceSettings.Cu(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", "1") },
            Off = new[] { PerformanceSettings.Cu(@"Software\Microsoft\GameBar", "AutoGameModeEnabled", "0") }
        }, "Windows Game Mode",
           "While a game is open, Windows gives it priority and holds back driver installs and restart prompts. Off, the game competes for the processor with whatever runs in the background."));
        // Each direction writes two values under separate HKCU keys, GameDVR_Enabled and
        // AppCaptureEnabled. Both are set to the same number, so the two switches are always
        // changed as a pair.
        list.Add(En(new WindowsSetting {
            Id = "feature-game-capture", Panel = "Jogos", Group = "Jogos e fluidez", Name = "Gravação de jogos pela Xbox Game Bar",
            Summary = "Permite gravar clipes e capturar a tela dos jogos pela Xbox Game Bar (Win+Alt+R). Desligado, a Game Bar deixa de gravar e a captura não roda enquanto você joga.", Risk = "opcional", Recommended = "",
            Source = "https://learn.microsoft.com/en-us/uwp/api/windows.media.capture.appcapturesettings",
            Technical = @"HKCU\System\GameConfigStore · GameDVR_Enabled e HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR · AppCaptureEnabled (1 = ligado · 0 = desligado)",
            Aliases = new[] { "GameDVR_Enabled", "AppCaptureEnabled", "Game DVR", "Game Bar", "gravação", "captura" },
            On = new[] { PerformanceSettings.Cu(@"System\GameConfigStore", "GameDVR_Enabled", "1"), PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", "1") },
            Off = new[] { PerformanceSettings.Cu(@"System\GameConfigStore", "GameDVR_Enabled", "0"), PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", "0") }
        }, "Game recording through the Xbox Game Bar",
           "Lets you record clips and capture the screen of games through the Xbox Game Bar (Win+Alt+R). Off, the Game Bar stops recording and capture does not run while you play."));
        // One HKCU value, ShowStartupPanel, set to 1 or 0. The Win+G shortcut mentioned in the
        // summary is not touched by these operations.
        list.Add(En(new WindowsSetting {
            Id = "set-gaming-gamebar-startup", Panel = "Jogos", Group = "Jogos e fluidez", Name = "Painel da Game Bar ao abrir um jogo",
            Summary = "A Xbox Game Bar mostra um aviso com dicas e atalhos quando um jogo começa, e ele pode tirar o foco do jogo no primeiro segundo. Desligado, o aviso não aparece; Win+G continua abrindo a Game Bar.", Risk = "opcional", Recommended = "",
            Source = "https://learn.microsoft.com/en-us/gaming/game-bar/",
            Technical = @"HKCU\Software\Microsoft\GameBar · ShowStartupPanel (1 = padrão, ligado · 0 = desligado)",
            Aliases = new[] { "ShowStartupPanel", "Game Bar", "Xbox Game Bar" },
            On = new[] { PerformanceSettings.Cu(@"Software\Microsoft\GameBar", "ShowStartupPanel", "1") },
            Off = new[] { PerformanceSettings.Cu(@"Software\Microsoft\GameBar", "ShowStartupPanel", "0") }
        }, "Game Bar panel when a game opens",
           "The Xbox Game Bar shows a notice with tips and shortcuts when a game starts, and it can take focus from the game in the first second. Off, the notice does not appear; Win+G still opens the Game Bar."));
        // One HKCU value under the GameDVR key: 1 allows background recording on battery and 0
        // keeps it to mains power. It shares that key with AppCaptureEnabled in the capture entry
        // but writes a different value name.
        list.Add(En(new WindowsSetting {
            Id = "set-gaming-capture-battery", Panel = "Jogos", Group = "Jogos e fluidez", Name = "Gravar jogos em segundo plano na bateria",
            Summary = "Com a gravação em segundo plano ligada, a Game Bar continua guardando os últimos minutos da partida com o notebook na bateria, o que gasta carga e esquenta. Desligado, essa gravação só acontece na tomada.", Risk = "opcional", Recommended = "",
            Source = "https://learn.microsoft.com/en-us/uwp/api/windows.media.capture.appcapturesettings.ishistoricalcaptureonbatteryallowed",
            Technical = @"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR · HistoricalCaptureOnBatteryAllowed (1 = permitido · 0 = só na tomada)",
            Aliases = new[] { "HistoricalCaptureOnBatteryAllowed", "Game DVR", "bateria", "battery" },
            On = new[] { PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureOnBatteryAllowed", "1") },
            Off = new[] { PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureOnBatteryAllowed", "0") }
        }, "Record games in the background on battery",
           "With background recording on, the Game Bar keeps saving the last minutes of the match while the laptop runs on battery, which drains charge and adds heat. Off, that recording only happens when plugged in."));

        /* ===== Memoria, disco e navegadores ===== */
        var rs = En(Native("set-perf-reserved-storage", "Desempenho máximo", "Memória e disco",
            "Armazenamento reservado do Windows",
            "O Windows separa cerca de 7 GB do disco C: para garantir espaço às atualizações. Desligado, esse espaço volta a ficar livre; em disco apertado, uma atualização grande pode pedir espaço na hora. O Windows não deixa mudar enquanto há atualização pendente.",
            "opcional", "", "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-reserved-storage-command-line-options",
            "Get-WindowsReservedStorageState / Set-WindowsReservedStorageState -State Enabled|Disabled (módulo DISM, exige administrador)",
            new[] { "reserved storage", "armazenamento reservado", "ReservedStorage", "espaço em disco", "7 GB" }, ReservedStorage.Code),
            "Windows reserved storage",
            "Windows sets aside about 7 GB of drive C: to guarantee space for updates. Off, that space becomes free again; on a tight disk, a large update may ask for space when it runs. Windows does not allow the change while an update is pending.");
        // Added with ReservedStorage.Code and without MinBuild or Administrator.
        // ReservedStorage.Read throws UnauthorizedAccessException when the process is not
        // elevated, so reading this entry's state depends on how the app was started.
        // ReservedStorage.Write also reads back and throws if Windows kept the old state, for
        // example while an update is pending.
        list.Add(rs);

        /* Politicas de Edge, Chrome e Brave: ligado apaga a politica (padrao), desligado grava o valor. */
        list.Add(En(new WindowsSetting {
            Id = "set-privacy-browser-suggestions", Panel = "Privacidade", Group = BrowserGroup, Name = "Sugestões de pesquisa enquanto você digita (Edge, Chrome e Brave)",
            Summary = "O que você digita na barra de endereço é enviado ao buscador para sugerir pesquisas. Desligado, só o que você confirmar vai para a busca; as sugestões do histórico e dos favoritos continuam.", Risk = "opcional", Recommended = "",
            Administrator = true, Source = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/searchsuggestenabled",
            Technical = @"HKLM\SOFTWARE\Policies\{Microsoft\Edge · Google\Chrome · BraveSoftware\Brave} · SearchSuggestEnabled (apagar = padrão, ligado · 0 = desligado)",
            Aliases = new[] { "SearchSuggestEnabled", "sugestões de pesquisa", "search suggestions", "Edge", "Chrome", "Brave" },
            On = BrowserPolicies.Select(k => DropLm(k, "SearchSuggestEnabled")).ToArray(),
            Off = BrowserPolicies.Select(k => Lm(k, "SearchSuggestEnabled", "0")).ToArray()
        }, "Search suggestions while you type (Edge, Chrome and Brave)",
           "What you type in the address bar is sent to the search engine to suggest searches. Off, only what you confirm goes to search; history and favorites suggestions keep working."));

        // Same delete-or-write pattern as the search-suggestions entry, but Off writes 2 rather
        // than 0. The Technical text gives 2 as the "never predict" value of
        // NetworkPredictionOptions.
        list.Add(En(new WindowsSetting {
            Id = "set-privacy-browser-preload", Panel = "Privacidade", Group = BrowserGroup, Name = "Pré-carregamento de páginas (Edge, Chrome e Brave)",
            Summary = "O navegador adivinha os próximos links, resolve endereços e baixa páginas antes do clique. Desligado, nada é baixado sem você pedir — menos tráfego e conexões em segundo plano; em troca, algumas páginas abrem um pouco mais devagar.", Risk = "opcional", Recommended = "",
            Administrator = true, Source = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/networkpredictionoptions",
            Technical = @"HKLM\SOFTWARE\Policies\{Microsoft\Edge · Google\Chrome · BraveSoftware\Brave} · NetworkPredictionOptions (apagar = padrão, ligado · 2 = nunca prever)",
            Aliases = new[] { "NetworkPredictionOptions", "preload", "pré-carregamento", "prefetch", "Edge", "Chrome", "Brave" },
            On = BrowserPolicies.Select(k => DropLm(k, "NetworkPredictionOptions")).ToArray(),
            Off = BrowserPolicies.Select(k => Lm(k, "NetworkPredictionOptions", "2")).ToArray()
        }, "Page preloading (Edge, Chrome and Brave)",
           "The browser guesses the next links, resolves addresses and downloads pages before you click. Off, nothing is downloaded until you ask — less background traffic and connections; in exchange, some pages open a little slower."));

        /* Privacidade: dados de diagnostico para sugestoes e o programa de melhoria da NVIDIA. */
        AppLanguage.Register("Privacidade", "Privacy"); AppLanguage.Register("PRIVACIDADE", "PRIVACY");
        // An HKCU value, so unlike the browser policies it carries no Administrator flag. It
        // shares the group name "Privacidade", registered just above in both spellings, with the
        // entry that follows.
        list.Add(En(new WindowsSetting {
            Id = "set-privacy-tailored", Panel = "Privacidade", Group = "Privacidade", Name = "Experiências personalizadas com dados de diagnóstico",
            Summary = "A Microsoft usa os dados de diagnóstico deste PC para mostrar dicas, anúncios e recomendações sob medida no Windows. Desligado, essas sugestões deixam de usar seus dados de diagnóstico; o envio de diagnóstico em si não muda.", Risk = "opcional", Recommended = "",
            Source = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-experience#allowtailoredexperienceswithdiagnosticdata",
            Technical = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy · TailoredExperiencesWithDiagnosticDataEnabled (1 = padrão, ligado · 0 = desligado)",
            Aliases = new[] { "TailoredExperiencesWithDiagnosticDataEnabled", "experiências personalizadas", "tailored experiences" },
            On = new[] { PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "1") },
            Off = new[] { PerformanceSettings.Cu(@"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "0") }
        }, "Tailored experiences with diagnostic data",
           "Microsoft uses this PC's diagnostic data to show tips, ads and recommendations tailored to you in Windows. Off, those suggestions stop using your diagnostic data; sending diagnostics itself does not change."));
        // The only entry here with Vendor set. It writes under HKEY_LOCAL_MACHINE through Lm,
        // hence Administrator = true, and stores 1 for taking part and 0 for not taking part.
        list.Add(En(new WindowsSetting {
            Id = "set-nvidia-improvement", Panel = "Privacidade", Group = "Privacidade", Name = "Programa de melhoria da experiência da NVIDIA",
            Summary = "O driver da NVIDIA envia à NVIDIA dados de uso do painel de controle e do hardware para o programa de melhoria. Desligado, o driver deixa de participar; o painel, os jogos e as atualizações continuam iguais.", Risk = "opcional", Recommended = "",
            Administrator = true, Vendor = "NVIDIA", Source = "https://www.nvidia.com/en-us/about-nvidia/privacy-policy/",
            Technical = @"HKLM\SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client · OptInOrOutPreference (1 = participa · 0 = não participa)",
            Aliases = new[] { "OptInOrOutPreference", "NVIDIA", "NvControlPanel2", "telemetria" },
            On = new[] { Lm(@"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference", "1") },
            Off = new[] { Lm(@"SOFTWARE\NVIDIA Corporation\NvControlPanel2\Client", "OptInOrOutPreference", "0") }
        }, "NVIDIA experience improvement program",
           "The NVIDIA driver sends NVIDIA usage data from the control panel and the hardware for its improvement program. Off, the driver stops taking part; the control panel, games and updates stay the same."));
    }
}
