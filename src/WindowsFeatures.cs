/*
 * Reads and changes the state of Windows optional features and capabilities through the native
 * DISM API, and turns them into settings for a list. Codes of the form "feature|Name" or
 * "capability|Name" go through Name and IsCapability to pick the DISM call. Reads use a shared
 * cache of two name-to-state dictionaries, which Load fills under Gate and Invalidate clears.
 * Availability fills that cache on a thread-pool thread, while State and Write fill it
 * synchronously through Ensure. Every native call runs inside Dism.Session, which serializes the
 * calls and opens and closes a session for each batch of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/* Liga e desliga recursos e capacidades do Windows (Recursos do Windows) pela API
 * nativa do DISM (dismapi.dll), sobre a imagem online: o Windows em execução.
 * Recurso ou capacidade ausente nesta edição/versão aparece como indisponível. */
static class WindowsFeatures
{
  /// <summary>
  /// This is also the key under which Append registers the English panel name; its uppercase form
  /// is registered as a separate key.
  /// </summary>
  internal const string Panel = "Recursos do Windows";
  internal const string LegacyGroup = "Componentes legados";
  internal const string DevGroup = "Desenvolvimento e virtualização";
  internal const string GamesGroup = "Compatibilidade com jogos antigos";
  const string DocFeatures = "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/enable-or-disable-windows-features-using-dism";
  const string DocFod = "https://learn.microsoft.com/en-us/windows-hardware/manufacture/desktop/features-on-demand-non-language-fod";
  const string DocDeprecated = "https://learn.microsoft.com/en-us/windows/whats-new/deprecated-features";

  // DISM_PACKAGE_FEATURE_STATE (dismapi.h), devolvidos por DismGetFeatures/
  // DismGetCapabilities. Contam como ligado: instalado, aguardando instalacao e parcial.
  internal const int NotPresent = 0;
  /// <summary>
  /// A feature turned off but waiting for a restart reads as off, because IsOn does not count this
  /// state.
  /// </summary>
  internal const int UninstallPending = 1;
  internal const int Staged = 2;
  internal const int Removed = 3;
  internal const int Installed = 4;
  internal const int InstallPending = 5;
  internal const int Superseded = 6;
  internal const int Partial = 7;
  /// <summary>
  /// Write accepts this value alongside zero as success, and it still re-reads the state afterwards
  /// to confirm the change.
  /// </summary>
  internal const int RebootRequired = 3010; // HRESULT do DISM: sucesso, precisa reiniciar

  /// <summary>
  /// The DISM calls in this class run outside this lock; it only covers reading and swapping the
  /// cached results below.
  /// </summary>
  static readonly object Gate = new object();
  /// <summary>
  /// Both dictionaries come from Dism.ReadItems, so lookups ignore case; when they and readError
  /// are all null, nothing has been loaded yet.
  /// </summary>
  static Dictionary<string, int> features; // nome do recurso pelo DISM -> estado
  static Dictionary<string, int> capabilities; // nome curto do DISM
  /// <summary>
  /// Holds the message from the last failed Load. Once it is set, Ensure no longer reloads and
  /// State throws with it, until Invalidate clears it.
  /// </summary>
  static string readError;
  /// <summary>
  /// Only Availability sets this flag, so repeated calls during a background Load queue just one
  /// work item; the finally block clears it even if Load throws.
  /// </summary>
  static bool loading;

  /// <summary>
  /// Null is rejected here; the private helpers below call string methods on code directly, so they
  /// expect a non-null code.
  /// </summary>
  internal static bool IsCode(string code)
  {
    return code != null && (code.StartsWith("feature|", StringComparison.Ordinal) || code.StartsWith("capability|", StringComparison.Ordinal));
  }
  static bool IsCapability(string code)
  {
    return code.StartsWith("capability|", StringComparison.Ordinal);
  }
  /// <summary>
  /// Returns the text after the first '|': "feature|NetFx3" gives "NetFx3". With no '|', IndexOf
  /// yields -1 and the whole code comes back.
  /// </summary>
  static string Name(string code)
  {
    return code.Substring(code.IndexOf('|') + 1);
  }

  internal static bool IsOn(int state)
  {
    return state == Installed || state == InstallPending || state == Partial;
  }

  /// <summary>
  /// Clearing all three fields, readError included, is what lets the next Ensure or Availability
  /// call start a fresh Load; Write calls this after every change attempt.
  /// </summary>
  internal static void Invalidate()
  {
    lock (Gate) { features = null; capabilities = null; readError = null; }
  }

  /// <summary>
  /// Both lists are read in one DISM session. On failure, err keeps the message and f or c keep
  /// whatever was already read, and all three fields are replaced together under the lock, so
  /// readers never see old and new results mixed.
  /// </summary>
  static void Load()
  {
    Dictionary<string, int> f = null, c = null;
    string err = null;
    try
    {
      Dism.Session(delegate(uint s)
      {
        f = Dism.Features(s);
        c = Dism.Capabilities(s);
      });
    }
    catch (Exception e) { err = e.Message; }
    lock (Gate) { features = f; capabilities = c; readError = err; }
  }

  /// <summary>
  /// Loads on the calling thread only when the cache is completely empty; a cached error counts as
  /// loaded, so it is not retried here.
  /// </summary>
  static void Ensure()
  {
    bool empty;
    lock (Gate) { empty = features == null && capabilities == null && readError == null; }
    if (empty) Load();
  }

  // Nome real da capacidade: o nome base, sozinho ou seguido de '~'. Entre varias
  // variantes vence a ligada e, depois, a maior em ordem ordinal.
  internal static string CapabilityName(Dictionary<string, int> caps, string prefix)
  {
    // Matching on the prefix ignores case, but the tie-break is ordinal. Example with prefix
    // "Foo": keys "Foo~a" (state 4) and "Foo~b" (state 0) give "Foo~a", because an on state sorts
    // first; if both were 0, "Foo~b" would win as the greater string. "Foobar" never matches,
    // since it neither equals the prefix nor continues with '~'.
    if (caps == null) return null;
    return caps.Keys
      .Where(k => k.StartsWith(prefix + "~", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(k, prefix, StringComparison.OrdinalIgnoreCase))
      .OrderByDescending(k => IsOn(caps[k]))
      .ThenByDescending(k => k, StringComparer.Ordinal)
      .FirstOrDefault();
  }

  // null = este componente nao existe nesta edicao/versao. Valor = estado atual.
  static int? State(string code)
  {
    // Ensure runs before Gate is taken, so any DISM read it triggers happens outside the lock.
    Ensure();
    lock (Gate)
    {
      // A cached read failure shows up on every call as an exception carrying the DISM message,
      // rather than as "not present".
      if (readError != null) throw new InvalidOperationException(AppLanguage.T("O DISM não respondeu:") + " " + readError);
      if (IsCapability(code))
      {
        string real = CapabilityName(capabilities, Name(code));
        // When real is non-null, capabilities is also non-null, because CapabilityName returns
        // null for a null dictionary.
        return real == null ? (int?)null : capabilities[real];
      }
      int s;
      // Looks up the bare name case-insensitively; an unknown name gives null, meaning the feature
      // does not exist in this edition.
      return features != null && features.TryGetValue(Name(code), out s) ? (int?)s : null;
    }
  }

  /// <summary>
  /// Returns null both when the component exists and when the cache is not loaded yet, so null here
  /// does not prove availability; otherwise it returns a translated reason.
  /// </summary>
  internal static string Availability(string code)
  {
    if (!App.IsWindows) return AppLanguage.T("Disponível só no Windows.");
    bool ready;
    lock (Gate)
    {
      // Any one of the three fields being set counts as loaded, which matches what Load leaves
      // behind after either success or failure.
      ready = features != null || capabilities != null || readError != null;
      if (!ready && !loading)
      {
        loading = true;
        // Load runs on a pool thread, and the setting reports its real availability on a later
        // call, once the cache is filled.
        ThreadPool.QueueUserWorkItem(delegate(object _)
        {
          try { Load(); }
          finally { lock (Gate) { loading = false; } }
        });
      }
    }
    if (!ready) return null; // primeiro acesso invoca o DISM: nunca na thread de UI
    // Once the cache is loaded, State only reads it; a cached DISM error comes back here as
    // message text instead of being thrown.
    try { return State(code) == null ? AppLanguage.T("Não existe nesta edição ou versão do Windows.") : null; }
    catch (Exception e) { return e.Message; }
  }

  /// <summary>
  /// Returns "1" or "0", the same strings that NativeOn and NativeOff store in After, and throws
  /// when the component is absent; through State it may load the cache synchronously.
  /// </summary>
  internal static string Read(string code)
  {
    int? s = State(code);
    if (s == null) throw new InvalidOperationException(AppLanguage.T("Não existe nesta edição ou versão do Windows."));
    return IsOn((int)s) ? "1" : "0";
  }

  /// <summary>
  /// Example: after enabling "feature|TelnetClient", a re-read state of InstallPending (5) maps to
  /// "1", so a change waiting for a restart passes the final check; after a disable,
  /// UninstallPending (1) maps to "0" and passes too.
  /// </summary>
  internal static void Write(string code, string value)
  {
    // Only "0" and "1" are accepted; any other value, null included, throws before any DISM call
    // is made.
    if (value != "0" && value != "1") throw new ArgumentException("Estado inválido para " + code + ": " + value);
    bool on = value == "1";
    string component = Name(code);
    if (IsCapability(code))
    {
      // A capability needs its full DISM name, resolved from the cache before the session opens; a
      // feature uses the bare name directly.
      Ensure();
      lock (Gate) { component = CapabilityName(capabilities, component); }
      if (component == null) throw new InvalidOperationException(AppLanguage.T("Não existe nesta edição ou versão do Windows."));
    }
    int hr = 0;
    // hr keeps the DISM result, which the Dism wrappers return instead of throwing; only
    // initializing or opening the session throws from Session.
    Dism.Session(delegate(uint s)
    {
      hr = IsCapability(code)
        ? (on ? Dism.AddCapability(s, component) : Dism.RemoveCapability(s, component))
        : (on ? Dism.EnableFeature(s, component) : Dism.DisableFeature(s, component));
    });
    // The cache is cleared before hr is checked, so even a failed attempt forces the next read to
    // go back to DISM.
    Invalidate();
    if (hr != 0 && hr != RebootRequired) throw new InvalidOperationException(ErrorText(hr));
    // verificado pela mesma releitura do DISM: prova da mudança, nunca a nossa intenção
    if (Read(code) != value) throw new InvalidOperationException(AppLanguage.T("O Windows não confirmou a mudança na releitura do DISM."));
  }

  /// <summary>
  /// Casting to uint lets negative int HRESULTs match the hex cases; an unlisted code such as 5 is
  /// printed as "0x00000005" after the translated prefix.
  /// </summary>
  internal static string ErrorText(int hr)
  {
    switch ((uint)hr)
    {
      case 0x800F080Cu: return AppLanguage.T("O recurso não existe nesta imagem do Windows (0x800F080C).");
      case 0x800F0954u: return AppLanguage.T("O Windows Update corporativo (WSUS) bloqueou o download do recurso (0x800F0954).");
      case 0x800F0922u: return AppLanguage.T("A instalação do recurso falhou (0x800F0922): falta espaço na partição do sistema ou um serviço de atualização está desligado.");
      case 0x800F081Fu: return AppLanguage.T("O Windows não achou os arquivos do recurso (0x800F081F). Conecte à internet e tente de novo; em rede corporativa (WSUS) o administrador precisa liberar os Recursos sob Demanda.");
      case 0x80070005u: return AppLanguage.T("Acesso negado (0x80070005): exige administrador.");
      default: return AppLanguage.T("O DISM recusou a operação (código") + " 0x" + ((uint)hr).ToString("X8") + ").";
    }
  }

  /// <summary>
  /// Registers the English texts under the Portuguese strings already set on s, so Item has to fill
  /// in Name and Summary before calling this.
  /// </summary>
  static void En(WindowsSetting s, string name, string summary)
  {
    AppLanguage.Register(s.Name, name);
    AppLanguage.Register(s.Summary, summary);
  }

  /// <summary>
  /// Every setting built here requires an administrator, and its on and off targets are the same
  /// code with After "1" or "0", the only values Write accepts. For example, Technical reads "DISM
  /// · recurso opcional NetFx3 (dismapi.dll)".
  /// </summary>
  static WindowsSetting Item(string id, string group, string code, string name, string summary,
    string risk, string recommended, string source, string[] aliases, bool restart, string enName, string enSummary)
  {
    var s = new WindowsSetting
    {
      Id = id, Panel = Panel, Group = group, Name = name, Summary = summary,
      Risk = risk, Recommended = recommended, Source = source,
      Administrator = true, Restart = restart,
      Technical = (IsCapability(code) ? "DISM · capacidade " : "DISM · recurso opcional ") + Name(code) + " (dismapi.dll)",
      Aliases = aliases,
      NativeOn = new NativeSaved[] { new NativeSaved { Code = code, After = "1" } },
      NativeOff = new NativeSaved[] { new NativeSaved { Code = code, After = "0" } }
    };
    // The delegate captures code, so each setting checks its own component every time it is asked.
    s.Availability = delegate { return Availability(code); };
    En(s, enName, enSummary);
    return s;
  }

  /// <summary>
  /// Registers English names for the panel and for the three groups, then appends nineteen settings
  /// in a fixed order: thirteen legacy, four for development and two for game compatibility.
  /// </summary>
  internal static void Append(List<WindowsSetting> list)
  {
    AppLanguage.Register(Panel, "Windows features");
    AppLanguage.Register(Panel.ToUpperInvariant(), "WINDOWS FEATURES");
    foreach (string[] g in new[] {
      new[] { LegacyGroup, "Legacy components" },
      new[] { DevGroup, "Development and virtualization" },
      new[] { GamesGroup, "Old game compatibility" }})
    {
      // The uppercase Portuguese text is registered as its own key, mapped to the uppercase
      // English text.
      AppLanguage.Register(g[0], g[1]);
      AppLanguage.Register(g[0].ToUpperInvariant(), g[1].ToUpperInvariant());
    }

    list.Add(Item("set-feature-powershell2", LegacyGroup,
      "feature|MicrosoftWindowsPowerShellV2Root", "Windows PowerShell 2.0 (motor legado)",
      "Motor antigo do PowerShell, sem as proteções das versões novas; atacantes o usam para escapar do registro de scripts. A Microsoft o descontinuou. O PowerShell 5.1 e o 7 continuam funcionando.",
      "recomendado", "desligado", DocDeprecated, new[] { "PowerShell v2", "PSv2", "MicrosoftWindowsPowerShellV2" }, false,
      "Windows PowerShell 2.0 (legacy engine)", "Old PowerShell engine without the protections of newer versions; attackers use it to evade script logging. Microsoft deprecated it. PowerShell 5.1 and 7 keep working."));
    list.Add(Item("set-feature-steps-recorder", LegacyGroup,
      "capability|App.StepsRecorder", "Gravador de Passos",
      "Ferramenta antiga que grava capturas de tela passo a passo. Descontinuada pela Microsoft; o Recorte e a gravação de tela substituem.",
      "opcional", "desligado", DocDeprecated, new[] { "psr.exe", "Steps Recorder", "StepsRecorder" }, false,
      "Steps Recorder", "Old tool that records step-by-step screenshots. Deprecated by Microsoft; Snipping Tool and screen recording replace it."));
    list.Add(Item("set-feature-wordpad", LegacyGroup,
      "capability|Microsoft.Windows.WordPad", "WordPad",
      "Editor de texto antigo, descontinuado (removido nas versões novas do Windows 11). O Bloco de Notas e o Word abrem os mesmos arquivos .rtf/.txt.",
      "opcional", "", DocDeprecated, new[] { "wordpad.exe" }, false,
      "WordPad", "Old text editor, deprecated (removed in newer Windows 11 releases). Notepad and Word open the same .rtf/.txt files."));
    list.Add(Item("set-feature-math-recognizer", LegacyGroup,
      "capability|MathRecognizer", "Painel de Entrada de Matemática",
      "Reconhece fórmulas escritas à mão com caneta. Sem caneta/tela sensível, não é usado.",
      "opcional", "desligado", DocFod, new[] { "MathRecognizer", "mip.exe" }, false,
      "Math Input Panel", "Recognizes handwritten formulas with a pen. Without a pen/touchscreen it is unused."));
    list.Add(Item("set-feature-ie", LegacyGroup,
      "capability|Browser.InternetExplorer", "Internet Explorer 11 (componente legado)",
      "Navegador aposentado pela Microsoft. O modo IE do Edge não depende deste componente.",
      "opcional", "desligado", DocDeprecated, new[] { "Internet Explorer", "iexplore" }, false,
      "Internet Explorer 11 (legacy component)", "Browser retired by Microsoft. Edge's IE mode does not depend on this component."));
    list.Add(Item("set-feature-ie-optional", LegacyGroup,
      "feature|Internet-Explorer-Optional-amd64", "Internet Explorer 11 (recurso opcional do Windows 10)",
      "O mesmo Internet Explorer aposentado, na forma de recurso opcional do Windows 10.",
      "opcional", "desligado", DocDeprecated, new[] { "Internet Explorer", "iexplore" }, true,
      "Internet Explorer 11 (Windows 10 optional feature)", "The same retired Internet Explorer, as a Windows 10 optional feature."));
    list.Add(Item("set-feature-wmp-legacy", LegacyGroup,
      "capability|Media.WindowsMediaPlayer", "Windows Media Player legado",
      "O player antigo. O novo app Media Player e os codecs do Windows (Media Foundation) não dependem dele: vídeos em jogos continuam funcionando.",
      "opcional", "", DocFod, new[] { "wmplayer", "Windows Media Player" }, false,
      "Windows Media Player legacy", "The old player. The new Media Player app and Windows codecs (Media Foundation) do not depend on it: in-game videos keep working."));
    list.Add(Item("set-feature-powershell-ise", LegacyGroup,
      "capability|Microsoft.Windows.PowerShell.ISE", "Ambiente de script do PowerShell (ISE)",
      "Editor antigo de scripts do PowerShell, sem suporte ao PowerShell 7. O VS Code substitui.",
      "opcional", "", DocFod, new[] { "ISE", "powershell_ise" }, false,
      "PowerShell Integrated Scripting Environment (ISE)", "Old PowerShell script editor, without PowerShell 7 support. VS Code replaces it."));
    list.Add(Item("set-feature-fax-scan", LegacyGroup,
      "capability|Print.Fax.Scan", "Fax e Scanner do Windows",
      "App antigo de fax e digitalização. Scanners continuam funcionando pelo app Scanner e pelo software do fabricante.",
      "opcional", "", DocFod, new[] { "WFS.exe", "fax" }, false,
      "Windows Fax and Scan", "Old fax and scanning app. Scanners keep working through the Scan app and the maker's software."));
    list.Add(Item("set-feature-xps-viewer", LegacyGroup,
      "capability|XPS.Viewer", "Visualizador de XPS",
      "Abre documentos .xps, formato praticamente abandonado em favor do PDF.",
      "opcional", "desligado", DocDeprecated, new[] { "XPS", "xpsrchvw" }, false,
      "XPS Viewer", "Opens .xps documents, a format largely abandoned in favor of PDF."));
    list.Add(Item("set-feature-xps-services", LegacyGroup,
      "feature|Printing-XPSServices-Features", "Serviços de impressão XPS",
      "Impressora virtual \"Microsoft XPS Document Writer\". A impressão para PDF não depende dela.",
      "opcional", "", DocFeatures, new[] { "XPS Document Writer" }, true,
      "XPS print services", "The \"Microsoft XPS Document Writer\" virtual printer. Print to PDF does not depend on it."));
    list.Add(Item("set-feature-work-folders", LegacyGroup,
      "feature|WorkFolders-Client", "Pastas de Trabalho (cliente corporativo)",
      "Sincroniza pastas com um servidor de arquivos da empresa. Em PC pessoal não é usado.",
      "opcional", "desligado", DocFeatures, new[] { "Work Folders", "WorkFolders" }, true,
      "Work Folders (corporate client)", "Syncs folders with a company file server. Unused on a personal PC."));
    list.Add(Item("set-feature-quick-assist-legacy", LegacyGroup,
      "capability|App.Support.QuickAssist", "Assistência Rápida antiga",
      "Versão antiga embutida, substituída pelo app Assistência Rápida da Microsoft Store.",
      "opcional", "desligado", DocFod, new[] { "Quick Assist", "quickassist" }, false,
      "Legacy Quick Assist", "Old built-in version, replaced by the Quick Assist app from the Microsoft Store."));

    list.Add(Item("set-feature-wsl", DevGroup,
      "feature|Microsoft-Windows-Subsystem-Linux", "Subsistema do Windows para Linux (WSL)",
      "Roda distribuições Linux no Windows. O WSL 2 também precisa da Plataforma de Máquina Virtual (abaixo). Exige reiniciar.",
      "opcional", "", DocFeatures, new[] { "WSL", "Linux" }, true,
      "Windows Subsystem for Linux (WSL)", "Runs Linux distributions on Windows. WSL 2 also needs the Virtual Machine Platform (below). Requires a restart."));
    list.Add(Item("set-feature-vm-platform", DevGroup,
      "feature|VirtualMachinePlatform", "Plataforma de Máquina Virtual",
      "Base do WSL 2 e do Android/emuladores modernos. Liga o hipervisor do Windows, o que custa um pouco de desempenho em jogos em algumas CPUs. Exige reiniciar.",
      "avançado", "", DocFeatures, new[] { "VirtualMachinePlatform", "WSL2" }, true,
      "Virtual Machine Platform", "Foundation for WSL 2 and modern Android/emulators. Turns on the Windows hypervisor, which costs some gaming performance on some CPUs. Requires a restart."));
    list.Add(Item("set-feature-sandbox", DevGroup,
      "feature|Containers-DisposableClientVM", "Área Restrita do Windows (Sandbox)",
      "Ambiente descartável para testar programas desconhecidos sem tocar no seu Windows. Pro/Enterprise; liga o hipervisor. Exige reiniciar.",
      "opcional", "", DocFeatures, new[] { "Windows Sandbox", "sandbox" }, true,
      "Windows Sandbox", "Disposable environment to test unknown programs without touching your Windows. Pro/Enterprise; turns on the hypervisor. Requires a restart."));
    list.Add(Item("set-feature-telnet", DevGroup,
      "feature|TelnetClient", "Cliente Telnet",
      "Comando telnet para testar portas de rede. Não é um servidor; não abre nada para fora.",
      "opcional", "", DocFeatures, new[] { "telnet" }, false,
      "Telnet Client", "The telnet command to test network ports. It is not a server; it opens nothing to the outside."));

    list.Add(Item("set-feature-netfx3", GamesGroup,
      "feature|NetFx3", ".NET Framework 3.5 (inclui 2.0 e 3.0)",
      "Muitos jogos e programas antigos pedem o .NET 3.5 ao abrir. Instalar baixa do Windows Update. Não substitui o .NET 4.x/5+.",
      "opcional", "", DocFeatures, new[] { "NetFx3", ".NET 3.5", ".NET 2.0" }, false,
      ".NET Framework 3.5 (includes 2.0 and 3.0)", "Many old games and programs ask for .NET 3.5 when they start. Installing downloads from Windows Update. It does not replace .NET 4.x/5+."));
    list.Add(Item("set-feature-directplay", GamesGroup,
      "feature|DirectPlay", "DirectPlay (jogos antigos)",
      "Componente de rede do DirectX antigo exigido por jogos até ~2008 (o Windows oferece ao abrir um deles).",
      "opcional", "", DocFeatures, new[] { "DirectPlay", "LegacyComponents" }, false,
      "DirectPlay (old games)", "Old DirectX networking component required by games up to ~2008 (Windows offers it when one of them starts)."));
  }

  /// <summary>
  /// Reads both lists straight from DISM in one session and leaves the cache untouched; an
  /// exception from Session or from either read goes to the caller.
  /// </summary>
  internal static void ReadAll(out Dictionary<string, int> f, out Dictionary<string, int> c)
  {
    Dictionary<string, int> ff = null, cc = null;
    Dism.Session(delegate(uint s)
    {
      ff = Dism.Features(s);
      cc = Dism.Capabilities(s);
    });
    f = ff;
    c = cc;
  }

  /// <summary>
  /// Exposes Dism.ReadItems outside the nested class; it reads count items starting at items.
  /// </summary>
  internal static Dictionary<string, int> ParseItems(IntPtr items, uint count)
  {
    return Dism.ReadItems(items, count);
  }

  /* dismapi.dll, a API Win32 nativa do DISM, sem processo externo. A imagem e a
   * online (o Windows que esta rodando). */
  static class Dism
  {
    /// <summary>
    /// Passed as imagePath to DismOpenSession so that sessions target the running Windows instead
    /// of a mounted image.
    /// </summary>
    const string OnlineImage = "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";
    /// <summary>
    /// DismInitialize returns this when the API is already initialized in the process, and Session
    /// treats it as success.
    /// </summary>
    const int AlreadyInitialized = unchecked((int)0xC0040001);
    /// <summary>
    /// A separate lock from the outer Gate; each Session call holds it for all of its work, so
    /// sessions never overlap in this process.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Set once, after the first DismInitialize that succeeds, and never cleared.
    /// </summary>
    static bool initialized;

    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismInitialize(int logLevel, string logFilePath, string scratchDirectory);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismOpenSession(string imagePath, string windowsDirectory, string systemDrive, out uint session);
    [DllImport("dismapi.dll")]
    static extern int DismCloseSession(uint session);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismGetFeatures(uint session, string identifier, int packageIdentifier, out IntPtr features, out uint count);
    [DllImport("dismapi.dll")]
    static extern int DismGetCapabilities(uint session, out IntPtr capabilities, out uint count);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismEnableFeature(uint session, string featureName, string identifier, int packageIdentifier,
      bool limitAccess, IntPtr sourcePaths, uint sourcePathCount, bool enableAll, IntPtr cancelEvent, IntPtr progress, IntPtr userData);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismDisableFeature(uint session, string featureName, string packageName, bool removePayload,
      IntPtr cancelEvent, IntPtr progress, IntPtr userData);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismAddCapability(uint session, string name, bool limitAccess, IntPtr sourcePaths, uint sourcePathCount,
      IntPtr cancelEvent, IntPtr progress, IntPtr userData);
    [DllImport("dismapi.dll", CharSet = CharSet.Unicode)]
    static extern int DismRemoveCapability(uint session, string name, IntPtr cancelEvent, IntPtr progress, IntPtr userData);
    [DllImport("dismapi.dll")]
    static extern int DismDelete(IntPtr structure);

    // inicializa a API (uma vez), abre a sessao sobre o Windows online, trabalha e fecha
    internal static void Session(Action<uint> work)
    {
      lock (Gate)
      {
        if (!initialized)
        {
          int r1 = DismInitialize(0, null, null);
          if (r1 != 0 && r1 != AlreadyInitialized) throw new InvalidOperationException(ErrorText(r1));
          initialized = true;
        }
        uint s;
        // Each call opens a new session, so every batch of work sees the image as it is at that
        // moment.
        int r = DismOpenSession(OnlineImage, null, null, out s);
        if (r != 0) throw new InvalidOperationException(ErrorText(r));
        // The finally block closes the session even when work throws, and the exception then
        // propagates out of Session.
        try { work(s); }
        finally { DismCloseSession(s); }
      }
    }

    // 12 bytes por item em 64 bits (8 em 32): ponteiro para o nome seguido do estado
    internal static readonly int ItemSize = IntPtr.Size + 4;

    internal static Dictionary<string, int> ReadItems(IntPtr items, uint count)
    {
      // Keys ignore case, so the lookups in State and CapabilityName ignore case as well.
      var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < (int)count; i++)
      {
        // Each item is a name pointer at offset 0 followed by the state right after it, so the
        // item size is the pointer size plus 4: 12 bytes in a 64-bit process, 8 in a 32-bit one.
        IntPtr p = items + i * ItemSize;
        // The name is copied into a managed string here, before the caller frees the native array
        // with DismDelete.
        string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, 0));
        int state = Marshal.ReadInt32(p, ItemSize - 4);
        // Items with a null or empty name are skipped; when a name repeats, the last state read is
        // kept.
        if (!string.IsNullOrEmpty(name)) d[name] = state;
      }
      return d;
    }

    internal static Dictionary<string, int> Features(uint session)
    {
      IntPtr p; uint n;
      // A null identifier with package identifier 0 lists the features of the whole image rather
      // than those of one package.
      int hr = DismGetFeatures(session, null, 0, out p, out n);
      if (hr != 0) throw new InvalidOperationException(ErrorText(hr));
      // DismDelete frees the native array in finally, even when ReadItems throws; if the call
      // fails, hr throws first and nothing is freed.
      try { return ReadItems(p, n); }
      finally { DismDelete(p); }
    }

    internal static Dictionary<string, int> Capabilities(uint session)
    {
      IntPtr p; uint n;
      int hr = DismGetCapabilities(session, out p, out n);
      if (hr != 0) throw new InvalidOperationException(ErrorText(hr));
      try { return ReadItems(p, n); }
      finally { DismDelete(p); }
    }

    // HRESULT do DISM; 3010 (RebootRequired) e sucesso, com a mudanca aguardando reinicio.
    internal static int EnableFeature(uint s, string name)
    {
      // limitAccess false lets DISM fetch the payload from Windows Update, and enableAll true also
      // enables the parent features this one depends on; no source paths, cancel event or progress
      // callback are passed.
      return DismEnableFeature(s, name, null, 0, false, IntPtr.Zero, 0, true, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
    internal static int DisableFeature(uint s, string name)
    {
      // removePayload false turns the feature off but keeps its files on disk, so enabling it
      // again needs no download.
      return DismDisableFeature(s, name, null, false, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
    internal static int AddCapability(uint s, string name)
    {
      // limitAccess false lets DISM fetch the capability from Windows Update, since no local
      // source paths are given.
      return DismAddCapability(s, name, false, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
    internal static int RemoveCapability(uint s, string name)
    {
      // The HRESULT is returned unchecked; Write decides which values count as success.
      return DismRemoveCapability(s, name, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }
  }
}
