using System;
using System.Collections.Generic;
using System.Linq;

/* Mais cinco opcoes: 2 de jogos e 3 de disco/navegadores. Politicas do navegador usam chave local
   padrao. */
internal static class MoreSettings {
    /// <summary>
    /// Lm builds a DWord value under HKLM; DropLm builds the matching delete, whose Data and Kind
    /// are only filler.
    /// </summary>
    static RegOp Lm(string key, string name, string data) { return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = data, Kind = "DWord" }; }
    static RegOp DropLm(string key, string name) { return new RegOp { Hive = "HKEY_LOCAL_MACHINE", Key = key, Name = name, Data = "", Kind = "DWord", Delete = true }; }

    static readonly string[] BrowserPolicies = { @"SOFTWARE\Policies\Microsoft\Edge", @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\BraveSoftware\Brave" };
    internal const string BrowserGroup = "Navegadores";

    /// <summary>
    /// Registers the English name and summary against the Portuguese text and returns the same
    /// setting, so it can wrap a construction inline.
    /// </summary>
    static WindowsSetting En(WindowsSetting s, string name, string summary) {
        AppLanguage.Register(s.Name, name); AppLanguage.Register(s.Summary, summary); return s;
    }

    /// <summary>
    /// Native settings carry no registry operations; on and off are the same code with After "1" or
    /// "0".
    /// </summary>
    static WindowsSetting Native(string id, string panel, string group, string name, string summary, string risk, string recommended, string source, string technical, string[] aliases, string code) {
        return new WindowsSetting {
            Id = id, Panel = panel, Group = group, Name = name, Summary = summary, Risk = risk, Recommended = recommended,
            Source = source, Technical = technical, Aliases = aliases,
            NativeOn = new[] { new NativeSaved { Code = code, After = "1" } }, NativeOff = new[] { new NativeSaved { Code = code, After = "0" } }
        };
    }

    internal static void Append(List<WindowsSetting> list) {
        // The group name is also registered in upper case, presumably for places that show it in
        // capitals.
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
        // MinBuild 22557 restricts this option to Windows builds at or above that number.
        wg.MinBuild = 22557; list.Add(wg);

        var vrr = En(Native("set-gaming-variable-refresh", "Jogos", "Vídeo e GPU",
            "Taxa de atualização variável para jogos sem suporte nativo",
            "Em monitores com G-SYNC/FreeSync (VRR), estende a taxa de atualização variável a jogos DirectX 11 que não a ativam sozinhos: menos cortes na imagem e travadinhas quando o FPS varia. Sem monitor VRR não faz diferença.",
            "opcional", "", "https://support.microsoft.com/en-us/windows/optimizations-for-windowed-games-in-windows-11-3f006843-2c7e-4ed0-9a5e-f9389e535952",
            @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences · DirectXUserGlobalSettings · marca VRROptimizeEnable (1 ligado · 0 desligado · ausente = padrão não documentado); as outras marcas da string são preservadas",
            new[] { "VRROptimizeEnable", "VRR", "G-SYNC", "FreeSync", "taxa de atualização variável", "variable refresh rate" }, DirectXGlobal.VariableRefresh),
            "Variable refresh rate for games without native support",
            "On G-SYNC/FreeSync (VRR) monitors, extends variable refresh rate to DirectX 11 games that do not enable it themselves: less tearing and fewer hitches when FPS varies. Without a VRR monitor it makes no difference.");
        // VRROptimizeEnable has a lower minimum build, 18362, than the windowed-game flag.
        vrr.MinBuild = 18362; list.Add(vrr);

        /* ===== Memoria, disco e navegadores ===== */
        var rs = En(Native("set-perf-reserved-storage", "Desempenho máximo", "Memória e disco",
            "Armazenamento reservado do Windows",
            "O Windows separa cerca de 7 GB do disco C: para garantir espaço às atualizações. Desligado, esse espaço volta a ficar livre; em disco apertado, uma atualização grande pode pedir espaço na hora. O Windows não deixa mudar enquanto há atualização pendente.",
            "opcional", "", "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-reserved-storage-command-line-options",
            "Get-WindowsReservedStorageState / Set-WindowsReservedStorageState -State Enabled|Disabled (módulo DISM, exige administrador)",
            new[] { "reserved storage", "armazenamento reservado", "ReservedStorage", "espaço em disco", "7 GB" }, ReservedStorage.Code),
            "Windows reserved storage",
            "Windows sets aside about 7 GB of drive C: to guarantee space for updates. Off, that space becomes free again; on a tight disk, a large update may ask for space when it runs. Windows does not allow the change while an update is pending.");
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

        // The value 2 in NetworkPredictionOptions is the policy setting described here as never
        // predicting; On deletes the value in all three keys.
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
    }
}
