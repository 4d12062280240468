/*
 * Catalogs the optional runtimes, works out which are present and downloads and runs their
 * installers. All lists every component, and Detect reads both Registry views, the Uninstall
 * entries, system DLLs and the dotnet shared folder to build one RuntimeState per entry, in
 * catalog order. ParseIds turns a comma-separated selection into installable ids, also in catalog
 * order. The install helpers are SecureFolder (a private folder), Download (fetch under host and
 * size limits), VerifyMicrosoft (signature and signer check) and Run (start the installer or
 * DISM), whose exit code Outcome and Succeeded interpret.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// Componentes de jogo que o Windows deixa de fora: as versões do Visual C++ Redistributable
// (os runtimes de 64/32 bits que jogos, emuladores e launchers exigem), o .NET Framework 3.5 (antigo),
// o DirectX End-User Runtime (D3DX9/XInput) e o XNA 4.0.
//
// Tudo vai aos servidores da Microsoft.
// Nenhum download é executado antes de confirmar o que é: o WinVerifyTrust checa a assinatura do arquivo
// (catálogo e hash) e o certificado tem que ser da Microsoft Corporation — os dois, arquivo baixado e,
// no DirectX, o arquivo que ele extrai. Os pacotes terminam com código 3010 ("reinicie o PC para
// concluir"), que é sucesso; 1638 é "esta versão ou uma mais nova já está instalada". A detecção considera
// os dois: o Registro (v14) e os produtos listados no Uninstall.
internal static class Runtimes {
    // Estados que o app mostra: instalado, desatualizado, ausente, parcial (DirectX), ou parte do Windows.
    internal const string Installed = "instalado";
    internal const string Missing = "não instalado";
    internal const string Outdated = "desatualizado";
    internal const string Partial = "parcial";
    internal const string BuiltIn = "parte do Windows";
    /// <summary>
    /// Kind values: Exe runs the file with Arguments, Msi goes through msiexec, DirectX extracts
    /// and then runs DXSETUP, Feature runs DISM with nothing downloaded, and Info is only detected.
    /// </summary>
    private const string Exe = "exe", Msi = "msi", DirectX = "directx", Feature = "feature", Info = "info";

    // Argumentos silenciosos dos pacotes v14, 2012 e 2013.
    private const string VcArgs = "/install /quiet /norestart";

    /// <summary>
    /// 300 MiB, which is 314,572,800 bytes. Download checks it against both the declared
    /// Content-Length and the running byte count.
    /// </summary>
    private const long MaxDownload = 300L * 1024 * 1024;

    /// <summary>
    /// P/Invoke into wintrust. It returns 0 only when the file's signature verifies under the given
    /// action, and otherwise an error code that VerifyMicrosoft reports in hex.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Order matters, because Detect emits states in this order and ParseIds returns ids in it.
    /// Year is the detection key: "v14" reads the VC Runtimes Registry keys, a four-digit year
    /// matches Uninstall entries, and for the netdesktop entries it is the version-folder prefix
    /// ("8." or "10."). Feature and Info entries have an empty Url and size 0.
    /// </summary>
    internal static readonly List<RuntimeComponent> All = new List<RuntimeComponent>() {
        C("vc14-x64", "Visual C++ 2015–2022 (v14) · 64 bits", "Visual C++",
          "A versão atual usada pela maioria dos jogos e programas de hoje.",
          "https://aka.ms/vc14/vc_redist.x64.exe", VcArgs, 18, Exe, "v14", "x64"),
        C("vc14-x86", "Visual C++ 2015–2022 (v14) · 32 bits", "Visual C++",
          "Mesma versão para programas de 32 bits (muitos jogos e launchers ainda são).",
          "https://aka.ms/vc14/vc_redist.x86.exe", VcArgs, 7, Exe, "v14", "x86"),
        C("vc2013-x64", "Visual C++ 2013 · 64 bits", "Visual C++",
          "Jogos e programas de 2014 a 2016.",
          "https://aka.ms/highdpimfc2013x64enu", VcArgs, 7, Exe, "2013", "x64"),
        C("vc2013-x86", "Visual C++ 2013 · 32 bits", "Visual C++",
          "Jogos e programas de 2014 a 2016 (32 bits).",
          "https://aka.ms/highdpimfc2013x86enu", VcArgs, 7, Exe, "2013", "x86"),
        C("vc2012-x64", "Visual C++ 2012 · 64 bits", "Visual C++",
          "Jogos e programas de 2013 e 2014.",
          "https://download.microsoft.com/download/1/6/B/16B06F60-3B20-4FF2-B699-5E9B7962F9AE/VSU_4/vcredist_x64.exe",
          VcArgs, 7, Exe, "2012", "x64"),
        C("vc2012-x86", "Visual C++ 2012 · 32 bits", "Visual C++",
          "Jogos e programas de 2013 e 2014 (32 bits).",
          "https://download.microsoft.com/download/1/6/B/16B06F60-3B20-4FF2-B699-5E9B7962F9AE/VSU_4/vcredist_x86.exe",
          VcArgs, 7, Exe, "2012", "x86"),
        C("vc2010-x64", "Visual C++ 2010 · 64 bits", "Visual C++",
          "Jogos e programas de 2010 a 2013.",
          "https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x64.exe",
          "/q /norestart", 10, Exe, "2010", "x64"),
        C("vc2010-x86", "Visual C++ 2010 · 32 bits", "Visual C++",
          "Jogos e programas de 2010 a 2013 (32 bits).",
          "https://download.microsoft.com/download/1/6/5/165255E7-1014-4D0A-B094-B6A430A6BFFC/vcredist_x86.exe",
          "/q /norestart", 9, Exe, "2010", "x86"),
        C("vc2008-x64", "Visual C++ 2008 · 64 bits", "Visual C++",
          "Jogos e programas de 2008 a 2011.",
          "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x64.exe",
          "/q", 5, Exe, "2008", "x64"),
        C("vc2008-x86", "Visual C++ 2008 · 32 bits", "Visual C++",
          "Jogos e programas de 2008 a 2011 (32 bits).",
          "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe",
          "/q", 5, Exe, "2008", "x86"),
        C("vc2005-x64", "Visual C++ 2005 · 64 bits", "Visual C++",
          "Jogos e programas antigos (2006 a 2009).",
          "https://download.microsoft.com/download/8/B/4/8B42259F-5D70-43F4-AC2E-4B208FD8D66A/vcredist_x64.EXE",
          "/q", 3, Exe, "2005", "x64"),
        C("vc2005-x86", "Visual C++ 2005 · 32 bits", "Visual C++",
          "Jogos e programas antigos (2006 a 2009, 32 bits).",
          "https://download.microsoft.com/download/8/B/4/8B42259F-5D70-43F4-AC2E-4B208FD8D66A/vcredist_x86.EXE",
          "/q", 3, Exe, "2005", "x86"),
        C("directx9", "DirectX End-User Runtime (junho de 2010)", "DirectX",
          "D3DX 9/10/11, XInput 1.3 e XAudio 2.7 que jogos DirectX 9, 10 e 11 pedem (erro \"d3dx9_43.dll " +
          "não encontrado\"). Não muda o DirectX 12 do Windows.",
          "https://download.microsoft.com/download/8/4/A/84A35BF1-DAFE-4AE8-82AF-AD2AE20B6B14/directx_Jun2010_redist.exe",
          "/silent", 96, DirectX, "", ""),
        C("netfx35", ".NET Framework 3.5 (inclui 2.0 e 3.0)", ".NET",
          "Programas e jogos antigos feitos em .NET. É um recurso do Windows: ligado pelo DISM, que baixa " +
          "os arquivos do Windows Update.",
          "", "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart /Quiet", 0, Feature, "", ""),
        C("netfx48", ".NET Framework 4.8 / 4.8.1", ".NET",
          "Faz parte do Windows 10 e 11 e é atualizado pelo Windows Update. O app só mostra a versão.",
          "", "", 0, Info, "", ""),
        C("netdesktop8", ".NET Desktop Runtime 8", ".NET",
          "Programas atuais feitos em .NET 8 (WinForms e WPF).",
          "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe", "/install /quiet /norestart", 56,
          Exe, "8.", ""),
        C("netdesktop10", ".NET Desktop Runtime 10", ".NET",
          "Programas feitos em .NET 10 (WinForms e WPF).",
          "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe",
          "/install /quiet /norestart", 57, Exe, "10.", ""),
        C("xna40", "XNA Framework 4.0", "Jogos",
          "Jogos independentes feitos com XNA (Terraria antigo, Stardew antigo, Magicka…).",
          "https://download.microsoft.com/download/A/C/2/AC2C903B-E6E8-42C2-9FD7-BEBAC362A930/xnafx40_redist.msi",
          "/qn /norestart", 7, Msi, "", "")
    };

    /// <summary>
    /// Action id for generic Authenticode verification. It is copied into a local before each call
    /// because the API takes it by ref.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Maps its positional arguments one-to-one onto RuntimeComponent fields; only the All
    /// initializer uses it.
    /// </summary>
    private static RuntimeComponent C(string id, string name, string group, string detail, string url,
                                      string args, int size, string kind, string year, string arch) {
        return new RuntimeComponent { Id = id, Name = name, Group = group, Detail = detail, Url = url,
                                      Arguments = args, SizeMb = size, Kind = kind, Year = year, Arch = arch };
    }

    internal static RuntimeComponent Resolve(string id) {
        // SingleOrDefault would also throw if two entries shared an id. An unknown id becomes an
        // ArgumentException, so callers never receive null.
        RuntimeComponent c = All.SingleOrDefault(x => x.Id == id);
        if (c == null) throw new ArgumentException("Componente fora da lista: " + id);
        return c;
    }

    // Info são componentes que o app não instala (hoje o .NET 4.8): o conserto não pode pedi-los.
    internal static bool Installable(RuntimeComponent c) { return c.Kind != Info; }

    internal static string[] ParseIds(string payload) {
        // Empty segments from ",," or a trailing comma are dropped and each id is trimmed, so "
        // vc14-x64, xna40," yields two ids.
        string[] ids = (payload ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => s.Trim()).ToArray();
        // Rejects an empty selection, more ids than the catalog holds, and repeats. Repeats are
        // compared ordinally, so case variants pass this test, but they then fail Resolve, which
        // also matches exactly.
        if (ids.Length == 0 || ids.Length > All.Count || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            throw new ArgumentException("Seleção de componentes inválida.");
        // Every id must exist (Resolve throws otherwise) and must be installable, so netfx48 is
        // refused here.
        foreach (string id in ids) if (!Installable(Resolve(id))) throw new ArgumentException("Componente que o app não instala: " + id);
        // The result is rebuilt from All rather than from the input, so it comes back in catalog
        // order: "xna40,vc14-x64" returns vc14-x64, xna40.
        return All.Where(c => ids.Contains(c.Id)).Select(c => c.Id).ToArray();
    }

    // Hosts da Microsoft que o app admite como destino de download.
    internal static bool AllowedHost(string host) {
        if (string.IsNullOrEmpty(host)) return false;
        // Lower-casing makes the comparison case-insensitive. The suffix test needs the leading
        // dot, so "notmicrosoft.com" fails while any subdomain passes.
        host = host.ToLowerInvariant();
        return host == "download.microsoft.com" || host == "microsoft.com" ||
               host.EndsWith(".microsoft.com", StringComparison.Ordinal);
    }

    internal static bool MicrosoftSigner(string subject) {
        if (string.IsNullOrEmpty(subject)) return false;
        // Both patterns run on the certificate Subject DN. An O component must equal "Microsoft
        // Corporation" with a comma or an end of string on each side, and a CN must start with
        // "Microsoft ". "CN=Microsoft Windows, O=Microsoft Corporation, C=US" passes; "O=Microsoft
        // Corporation Ltd" fails because no comma or end follows.
        return Regex.IsMatch(subject, "(^|,\\s*)O=Microsoft Corporation(,|$)") && Regex.IsMatch(subject, "(^|,\\s*)CN=Microsoft ");
    }

    /// <summary>
    /// Turns an installer or DISM exit code into the status text for the user. Unlisted codes fall
    /// to the default, which shows the decimal code.
    /// </summary>
    internal static string Outcome(int exit) {
        switch (exit) {
            case 0:
                return Installed;
            case 1223:
            case 1602:
                return "cancelado";
            case 1641:
            case 3010:
                return "instalado · reinicie o PC para concluir";
            case 1638:
                return "já tinha versão igual ou mais nova";
            case 1618:
                return "outra instalação do Windows estava em andamento — tente de novo em alguns minutos";
            case 5100:
                return "o Windows tem uma versão mais nova ou falta um requisito";
            // These HRESULT-style values exceed int.MaxValue, so the unchecked casts reinterpret
            // them as negative ints to match ExitCode. The message shows the code as eight hex
            // digits and adds the policy note only when UpdateBlocked reports the policy set.
            case unchecked((int)0x800F081F):
            case unchecked((int)0x800F0906):
            case unchecked((int)0x800F0907):
            case unchecked((int)0x800F0950):
            case unchecked((int)0x800F0954):
                return "o Windows não conseguiu baixar os arquivos do Windows Update (código 0x" +
                       exit.ToString("X8", CultureInfo.InvariantCulture) + ")" +
                       (UpdateBlocked() ? ". Neste PC a política \"Não conectar a locais do Windows Update na internet\" está ligada (gravada por outra ferramenta) e impede esse download" : "");
            default:
                return "falhou (código " + exit.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Reads the Windows Update policy value from the 64-bit view. It returns true only when the
    /// value is a DWORD equal to 1; a missing key or any Registry error counts as not blocked.
    /// </summary>
    internal static bool UpdateBlocked() {
        try {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate", false)) {
                object value = key == null ? null : key.GetValue("DoNotConnectToWindowsUpdateInternetLocations");
                return value is int && (int)value == 1;
            }
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Must agree with Outcome: 0, 3010 and 1641 (restart pending) and 1638 (same or newer already
    /// present) count as success, and cancellation and every other code count as failure.
    /// </summary>
    internal static bool Succeeded(int exit) {
        return exit == 0 || exit == 3010 || exit == 1641 || exit == 1638;
    }

    /// <summary>
    /// Recognizes legacy VC++ redistributable names from the Uninstall list and returns {year,
    /// arch}, or null for anything else. For example, "Microsoft Visual C++ 2008 Redistributable -
    /// x64" gives {"2008", "x64"}.
    /// </summary>
    internal static string[] ClassifyUninstall(string displayName) {
        if (string.IsNullOrEmpty(displayName)) return null;
        // The \b stops a year followed by more digits from matching. Names from 2015 onward are
        // not in the alternation and are detected through V14 instead.
        Match m = Regex.Match(displayName, "^Microsoft Visual C\\+\\+ (2005|2008|2010|2012|2013)\\b(.*)$", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string rest = m.Groups[2].Value;
        // The name must contain "Redistributable", and names containing "Runtime -" or "Debug" are
        // dropped.
        if (rest.IndexOf("Redistributable", StringComparison.OrdinalIgnoreCase) < 0 ||
            rest.IndexOf("Runtime -", StringComparison.OrdinalIgnoreCase) >= 0 ||
            rest.IndexOf("Debug", StringComparison.OrdinalIgnoreCase) >= 0) return null;
        // x64 is tested first and no match defaults to x86. ia64 yields an id such as vc2010-ia64,
        // which Detect stores but no catalog entry reads.
        string arch = rest.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0 ? "x64"
                    : rest.IndexOf("ia64", StringComparison.OrdinalIgnoreCase) >= 0 ? "ia64" : "x86";
        return new[] { m.Groups[1].Value, arch };
    }

    /// <summary>
    /// Strips leading v/V and compares with System.Version. If either side is null, empty or
    /// unparseable the result is 0, which is treated as equal. For example, "v14.2" against "14.10"
    /// compares 2 with 10 and gives -1.
    /// </summary>
    internal static int CompareVersion(string a, string b) {
        Version va, vb;
        if (!Version.TryParse((a ?? "").TrimStart('v', 'V'), out va) || !Version.TryParse((b ?? "").TrimStart('v', 'V'), out vb))
            return 0;
        return va.CompareTo(vb);
    }

    /// <summary>
    /// Works in two passes. The first scans the machine Uninstall key in both Registry views for
    /// VC++ 2005–2013 and XNA entries. The second walks All and classifies each component by its
    /// Year, Id or Kind.
    /// </summary>
    internal static List<RuntimeState> Detect() {
        // Keyed by ids such as "vc2010-x64", ignoring case. Each key holds the highest
        // DisplayVersion seen across both views and all matching entries.
        Dictionary<string, string> vc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string xna = null;
        // Both views are read, and a product listed in both is merged by the highest-version rule
        // below.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            try {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false)) {
                    // continue inside the using still disposes hklm before the next view.
                    if (uninstall == null) continue;
                    foreach (string sub in uninstall.GetSubKeyNames()) {
                        // This try covers a single subkey, so one that cannot be opened or read is
                        // skipped without stopping the scan.
                        try {
                            using (RegistryKey key = uninstall.OpenSubKey(sub, false)) {
                                string name = key == null ? null : key.GetValue("DisplayName") as string;
                                if (name == null) continue;
                                string version = key.GetValue("DisplayVersion") as string ?? "";
                                string[] cls = ClassifyUninstall(name);
                                if (cls != null) {
                                    string id = "vc" + cls[0] + "-" + cls[1];
                                    string known;
                                    // Keeps the newer version. Because CompareVersion returns 0
                                    // for unparseable text, an empty or odd DisplayVersion never
                                    // replaces a stored one, though it is stored when it is the
                                    // first seen.
                                    if (!vc.TryGetValue(id, out known) || CompareVersion(version, known) > 0) vc[id] = version;
                                }
                                // For XNA the last matching entry wins, with no version
                                // comparison. An empty version string (not null) still means
                                // installed.
                                if (name.StartsWith("Microsoft XNA Framework Redistributable 4.0", StringComparison.OrdinalIgnoreCase))
                                    xna = version;
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        List<RuntimeState> result = new List<RuntimeState>();
        // x64 is read through the 64-bit view and x86 through the 32-bit view; null means absent
        // or unreadable.
        string v14x64 = V14("x64", RegistryView.Registry64);
        string v14x86 = V14("x86", RegistryView.Registry32);
        foreach (RuntimeComponent r in All) {
            RuntimeState s = new RuntimeState { Id = r.Id };
            result.Add(s);
            if (r.Year == "v14") {
                s.Version = r.Arch == "x64" ? v14x64 : v14x86;
                // The two v14 entries are compared with each other: when the other architecture
                // reports a higher version, this one is Outdated. For example, x64 at 14.38 and
                // x86 at 14.40 marks x64 outdated and x86 installed.
                string other = r.Arch == "x64" ? v14x86 : v14x64;
                if (s.Version == null) {
                    s.State = Missing;
                    s.Missing = true;
                } else if (other != null && CompareVersion(s.Version, other) < 0) {
                    s.State = Outdated;
                    s.Outdated = true;
                } else {
                    s.State = Installed;
                }
            } else if (r.Year.Length == 4) {
                string version;
                if (vc.TryGetValue(r.Id, out version)) {
                    s.State = Installed;
                    s.Version = version;
                } else {
                    s.State = Missing;
                    s.Missing = true;
                }
            } else if (r.Id == "directx9") {
                // Four DLLs are checked in both System32 and SysWOW64, so there are 8 files in
                // total. 8 found is Installed, 0 is Missing and anything between is Partial; for
                // example, 5 gives "5/8 arquivos". Missing is true for Partial as well.
                string[] files = { "d3dx9_43.dll", "xinput1_3.dll", "xaudio2_7.dll", "d3dx11_43.dll" };
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                int found = files.Count(f => File.Exists(Path.Combine(windows, "System32", f)))
                          + files.Count(f => File.Exists(Path.Combine(windows, "SysWOW64", f)));
                s.State = found == files.Length * 2 ? Installed : found == 0 ? Missing : Partial;
                s.Missing = found < files.Length * 2;
                s.Version = found + "/" + (files.Length * 2) + " arquivos";
            } else if (r.Id == "netfx35") {
                // The feature's state comes from the Install DWORD under NDP v3.5. A missing key,
                // a non-DWORD value or any error reads as Missing.
                object install = null;
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5", false)) {
                        install = key == null ? null : key.GetValue("Install");
                    }
                } catch { }
                bool on = install is int && (int)install == 1;
                s.State = on ? Installed : Missing;
                s.Missing = !on;
            } else if (r.Id == "netfx48") {
                object release = null;
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", false)) {
                        release = key == null ? null : key.GetValue("Release");
                    }
                } catch { }
                // Release is compared with 528040 for 4.8 and 533320 for 4.8.1. At or above the
                // first it is BuiltIn, below it Missing, and s.Missing is left false for this
                // entry in every case.
                int rel = release is int ? (int)release : 0;
                s.State = rel >= 528040 ? BuiltIn : Missing;
                s.Version = rel >= 533320 ? "4.8.1" : rel >= 528040 ? "4.8" : "";
            } else if (r.Kind == Exe && r.Id.StartsWith("netdesktop", StringComparison.Ordinal)) {
                string shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                             "dotnet\\shared\\Microsoft.WindowsDesktop.App");
                string best = null;
                try {
                    if (Directory.Exists(shared)) {
                        foreach (string dir in Directory.GetDirectories(shared, r.Year + "*")) {
                            string version = Path.GetFileName(dir);
                            if (best == null || CompareVersion(version, best) > 0) best = version;
                        }
                    }
                } catch { }
                s.Version = best;
                s.State = best != null ? Installed : Missing;
                s.Missing = best == null;
            } else if (r.Id == "xna40") {
                // Uses the XNA version captured in the first pass.
                s.Version = xna;
                s.State = xna != null ? Installed : Missing;
                s.Missing = xna == null;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the Version string, without a leading v, when the key exists with Installed as DWORD
    /// 1; otherwise, and on any Registry error, it returns null. A key with Installed set but no
    /// Version returns an empty string, which still counts as present.
    /// </summary>
    private static string V14(string arch, RegistryView view) {
        try {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey key = hklm.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\" + arch, false)) {
                if (key == null) return null;
                object installed = key.GetValue("Installed");
                if (!(installed is int) || (int)installed != 1) return null;
                return (key.GetValue("Version") as string ?? "").TrimStart('v', 'V');
            }
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Makes two checks, each of which throws InvalidOperationException. WinVerifyTrust must accept
    /// the file's signature, and then the signer certificate read from the file's signature must
    /// pass MicrosoftSigner. Returns the signer subject on success.
    /// </summary>
    internal static string VerifyMicrosoft(string path) {
        // The struct carries its own size, which the API reads. StructureToPtr marshals Path as a
        // native wide string.
        FileInfoData info = new FileInfoData { Size = Marshal.SizeOf(typeof(FileInfoData)), Path = path };
        IntPtr infoPtr = Marshal.AllocHGlobal(info.Size);
        try {
            Marshal.StructureToPtr(info, infoPtr, false);
            // UiChoice 2 shows no UI, UnionChoice 1 selects the file-info member, and StateAction
            // 0 makes a one-shot check that needs no closing call.
            TrustData data = new TrustData {
                Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1,
                File = infoPtr, StateAction = 0, ProviderFlags = 0
            };
            Guid action = GenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (result != 0)
                throw new InvalidOperationException("Assinatura digital inválida ou ausente (WinVerifyTrust 0x" + result.ToString("X8") + "). O arquivo não foi executado.");
        } finally {
            // DestroyStructure frees the native string that StructureToPtr allocated for Path
            // before the block itself is freed. It runs even when the check throws.
            Marshal.DestroyStructure(infoPtr, typeof(FileInfoData));
            Marshal.FreeHGlobal(infoPtr);
        }

        string subject;
        using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) {
            subject = cert.Subject;
        }
        if (!MicrosoftSigner(subject))
            throw new InvalidOperationException("O arquivo não é assinado pela Microsoft (" + subject + "). Não foi executado.");
        return subject;
    }

    /// <summary>
    /// Creates a new, randomly named folder under the machine-wide program data directory. Its ACL
    /// grants full control only to Administrators and SYSTEM.
    /// </summary>
    internal static string SecureFolder() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                     "BelmeLix", "Componentes-" + Guid.NewGuid().ToString("N"));
        DirectorySecurity security = new DirectorySecurity();
        // Disables inherited rules and discards them, so only the two explicit rules below apply,
        // and through the inherit flags they reach files and subfolders too.
        security.SetAccessRuleProtection(true, false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid }) {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        // The ACL is applied as the directory is created rather than afterwards.
        Directory.CreateDirectory(folder, security);
        return folder;
    }

    /// <summary>
    /// Builds the saved file name from the final response path. "/x/vc_redist.x64.exe" for vc14-x64
    /// becomes "vc14-x64-vc_redist.x64.exe". An empty name, one with invalid characters or one with
    /// a leading dot becomes setup.exe or setup.msi, and the extension is forced to match Kind, so
    /// a path with no file name still ends in .exe.
    /// </summary>
    internal static string LocalName(RuntimeComponent c, string remotePath) {
        string name = Path.GetFileName(remotePath ?? "");
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
            name = c.Kind == Msi ? "setup.msi" : "setup.exe";
        string ext = c.Kind == Msi ? ".msi" : ".exe";
        if (!name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name += ext;
        return c.Id + "-" + name;
    }

    /// <summary>
    /// Fetches c.Url after following redirects, rejects a final host outside AllowedHost or a size
    /// above MaxDownload, and streams the body to a new file in folder. CreateNew makes it throw
    /// rather than overwrite when the name already exists.
    /// </summary>
    internal static string Download(RuntimeComponent c, string folder, Action<string> progress) {
        // OR-ing adds TLS 1.2 to the enabled protocols without removing any.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(c.Url);
        request.AllowAutoRedirect = true;
        request.Timeout = 60000;
        request.ReadWriteTimeout = 60000;
        request.UserAgent = "BelmeLix/9.0.0";
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            // ResponseUri is the address after the last redirect, and this check runs before
            // anything is written to disk.
            if (!AllowedHost(response.ResponseUri.Host))
                throw new InvalidOperationException("O download foi para um servidor fora da Microsoft (" + response.ResponseUri.Host + "). Cancelado.");
            // ContentLength is -1 when the server sends none. Then only the running count limits
            // size, and both progress and the completeness check are skipped.
            long total = response.ContentLength;
            if (total > MaxDownload) throw new InvalidOperationException("Arquivo maior que o esperado. Cancelado.");
            string path = Path.Combine(folder, LocalName(c, response.ResponseUri.AbsolutePath));
            long done = 0;
            int last = -10;
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, read);
                    done += read;
                    if (done > MaxDownload) throw new InvalidOperationException("Arquivo maior que o esperado. Cancelado.");
                    if (total > 0 && progress != null) {
                        // done is a long, so done * 100 cannot overflow within the 300 MiB limit.
                        int percent = (int)(done * 100 / total);
                        // Reports once per ten-percent step; last starts at -10 (-10/10 is -1)
                        // so the first chunk always reports.
                        if (percent / 10 != last / 10) {
                            last = percent;
                            progress("Baixando " + c.Name + " · " + percent + "%");
                        }
                    }
                }
            }
            // Only a known length can reveal truncation; for example, 1,000 of 2,000 bytes throws.
            if (total > 0 && done != total) throw new InvalidOperationException("Download incompleto. Nada foi executado.");
            return path;
        }
    }

    /// <summary>
    /// Starts the file directly, with no shell and no window, in the file's own folder, and waits
    /// up to the given minutes (20 is 1,200,000 ms). On timeout it tries to kill the process,
    /// ignores kill errors and throws TimeoutException.
    /// </summary>
    private static int RunProcess(string file, string arguments, int minutes) {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(file)
        };
        using (Process p = Process.Start(info)) {
            if (!p.WaitForExit(minutes * 60000)) {
                try { p.Kill(); } catch { }
                throw new TimeoutException("O instalador passou de " + minutes + " minutos e foi encerrado.");
            }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Feature components run DISM with their Arguments and never touch path, with a 40-minute
    /// limit. Other kinds first open path for shared reading and hold that handle through the whole
    /// install, so no other handle can open the file for writing or deleting meanwhile.
    /// </summary>
    internal static int Run(RuntimeComponent c, string path, Action<string> progress) {
        if (c.Kind == Feature) return RunProcess(App.SystemExe("dism.exe"), c.Arguments, 40);
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (c.Kind == Msi)
                return RunProcess(App.SystemExe("msiexec.exe"), "/i " + App.Quote(path) + " " + c.Arguments, 20);
            if (c.Kind == DirectX) {
                // The DirectX download is a self-extractor. It unpacks into a dx subfolder next to
                // the download, the target is quoted only when it contains a space, and a nonzero
                // extraction code stops here.
                string dir = Path.Combine(Path.GetDirectoryName(path), "dx");
                Directory.CreateDirectory(dir);
                if (progress != null) progress("Extraindo o DirectX (junho de 2010)…");
                int extract = RunProcess(path, "/Q /T:" + (dir.Contains(" ") ? App.Quote(dir) : dir), 10);
                if (extract != 0) throw new InvalidOperationException("A extração do DirectX falhou (código " + extract + ").");
                string setup = Path.Combine(dir, "DXSETUP.exe");
                // VerifyMicrosoft checks the extracted DXSETUP.exe and throws before it can run.
                // While it runs it is held open the same way as the outer file.
                VerifyMicrosoft(setup);
                using (new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    return RunProcess(setup, c.Arguments, 20);
                }
            }
            // Any other kind runs the downloaded file itself with its silent arguments, with a
            // 20-minute limit.
            return RunProcess(path, c.Arguments, 20);
        }
    }

    /// <summary>
    /// Mirror of the WINTRUST_FILE_INFO layout. Handle and KnownSubject stay zero, so only the path
    /// identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoData {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Mirror of WINTRUST_DATA in field order. Pointers that are not set stay zero, so no policy
    /// callback data, URL reference or signature settings are passed.
    /// </summary>
    private struct TrustData {
        public int Size;
        public IntPtr Policy;
        public IntPtr SipClient;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }
}
