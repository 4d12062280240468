/*
 * Collects diagnostic state into a SupportInput and turns it into a plain-text report for support
 * staff. Collect reads the Windows version, the CPU and RAM, recent app errors, the action history
 * and up to three recent temp logs, and adds the startup timings and failures the caller passes
 * in. Build only formats what it is given and sends free text through Scrub, which replaces the
 * profile path, keys, e-mails, MACs, IPs, machine name and user name with placeholders. Registry
 * reads use the 64-bit HKLM view and memory comes from GlobalMemoryStatusEx. Each collection step
 * catches its own exceptions, so a failed source leaves a gap or a "não lido" note instead of
 * aborting the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>Estado reunido para montar o relatório que vai ao suporte.</summary>
internal class SupportInput
{
    public string AppVersion;
    public string Windows;
    public string Hardware;         // processador + memória
    public string UserName;
    public string MachineName;
    public string Profile;          // pasta do perfil (C:\Users\fulano)
    /// <summary>
    /// Used only for the timestamp in the report header.
    /// </summary>
    public DateTime Now;
    public List<string> Timings = new List<string>();     // "Sistema 12 ms" (leituras da abertura)
    public List<string> Failures = new List<string>();
    public List<string> Logs = new List<string>();
    public List<string> Extra = new List<string>();       // estado fora do relatório (rede, assinatura, etc.)
    public List<string> Errors = new List<string>();      // linhas de erros gravados pelo app
    /// <summary>
    /// Build prints at most HistoryLimit of these, but the header still reports the full count.
    /// </summary>
    public List<Record> History = new List<Record>();
}

internal static class SupportReport
{

    /// <summary>
    /// Caps the history lines in Build, and also the first number in its "(N de M)" header.
    /// </summary>
    internal const int HistoryLimit = 15;
    internal const int LogLimit = 1500;     // evita despejar o log inteiro: o suporte quer o final

    /// <summary>
    /// Esconde a chave e mostra só os quatro últimos caracteres, no formato
    /// &quot;DALBEDEX-XXXX-XXXX-XXXX-XXXX&quot;: identifica a conta no painel sem expor a chave.
    /// </summary>
    internal static string Mask(string key)
    {
        // Blank or null keys show a dash. Otherwise the key is trimmed and only its last four
        // characters are kept, uppercased: "ab12cd" becomes the fixed prefix plus "12CD". A key of
        // four characters or fewer is fully hidden.
        if (string.IsNullOrWhiteSpace(key)) return "—";
        var k = key.Trim();
        return k.Length > 4 ? "DALBEDEX-••••-••••-••••-" + k.Substring(k.Length - 4).ToUpperInvariant() : "••••";
    }

    /// <summary>
    /// Matches the fixed prefix followed by four dash-separated groups of four alphanumerics, in
    /// any case. Scrub passes each match to Mask, so only the last four characters survive.
    /// </summary>
    private static readonly Regex Keys = new Regex(@"DALBEDEX(-[A-Z0-9]{4}){4}", RegexOptions.IgnoreCase);
    private static readonly Regex Emails = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
    /// <summary>
    /// Each octet is limited to 0–255. The lookarounds reject a match inside a longer dotted run,
    /// so "1.2.3.4.5" is left unchanged.
    /// </summary>
    private static readonly Regex Ipv4 = new Regex(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(?![\d.])");
    /// <summary>
    /// Six hex pairs separated by ':' or '-', not embedded in a longer hex run.
    /// </summary>
    private static readonly Regex Mac = new Regex(@"(?<![0-9A-Fa-f])(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}(?![0-9A-Fa-f])");
    // IPv6: precisa ter pelo menos 3 dois-pontos. Sem isso, "10:20:30" (um horário) virava endereço.
    private static readonly Regex Ipv6 = new Regex(@"(?<![0-9A-Fa-f:])(?:[0-9A-Fa-f]{0,4}:){3,7}[0-9A-Fa-f]{0,4}(?:%\w+)?(?![0-9A-Fa-f:])");

    // GlobalMemoryStatusEx é a única leitura sem root/WMI: não pendura quando o serviço WMI está parado.
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        /// <summary>
        /// Must hold the struct size before the call, which is why HardwareText fills it with
        /// Marshal.SizeOf.
        /// </summary>
        public uint Length;
        public uint Load;
        /// <summary>
        /// Bytes. HardwareText converts this value to GB.
        /// </summary>
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPage;
        public ulong AvailablePage;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtended;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// Tira do texto tudo que identifica a pessoa. O suporte resolve sem isso: o parceiro só precisa
    /// ver o que o app estava fazendo, e não o nome da conta, do PC nem a pasta do perfil.
    /// </summary>
    internal static string Scrub(string text, SupportInput input)
    {
        // Null becomes an empty string, so Build can concatenate the result without checks.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var t = text;
        // Runs before the user-name step, which turns "C:\Users\name\AppData\x.log" into
        // "%USERPROFILE%\AppData\x.log" and avoids a drive path with only the name swapped. The
        // trailing backslash is trimmed before escaping, and the match ignores case.
        if (!string.IsNullOrEmpty(input.Profile))
            t = Regex.Replace(t, Regex.Escape(input.Profile.TrimEnd('\\')), @"%USERPROFILE%", RegexOptions.IgnoreCase);
        t = Keys.Replace(t, delegate (Match m) { return Mask(m.Value); });
        t = Emails.Replace(t, "<e-mail>");
        // Must run before the IPv6 step. A colon-separated MAC has five colons and fits the IPv6
        // pattern too, so in the other order it would become <ip> instead of <mac>.
        t = Mac.Replace(t, "<mac>");
        // Matches with three or more colons become <ip>. Any other match is kept as it is.
        t = Ipv6.Replace(t, delegate (Match m) { return m.Value.Count(c => c == ':') >= 3 ? "<ip>" : m.Value; });
        t = Ipv4.Replace(t, "<ip>");
        // Names shorter than three characters are skipped. The alphanumeric lookarounds replace
        // only whole tokens: for a user "dev", "dev.log" becomes "<usuário>.log", but "device"
        // stays unchanged. The machine name is replaced before the user name.
        if (!string.IsNullOrEmpty(input.MachineName) && input.MachineName.Length >= 3)
            t = Regex.Replace(t, @"(?<![A-Za-z0-9])" + Regex.Escape(input.MachineName) + @"(?![A-Za-z0-9])",
                "<pc>", RegexOptions.IgnoreCase);
        if (!string.IsNullOrEmpty(input.UserName) && input.UserName.Length >= 3)
            t = Regex.Replace(t, @"(?<![A-Za-z0-9])" + Regex.Escape(input.UserName) + @"(?![A-Za-z0-9])",
                "<usuário>", RegexOptions.IgnoreCase);
        return t;
    }

    /// <summary>Monta o texto a partir do estado atual (sem colocar pé no disco nem na rede).</summary>
    internal static string Build(SupportInput input)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine("BelmeLix — relatório para o suporte");
        b.AppendLine("Gerado em " + input.Now.ToString("yyyy-MM-dd HH:mm") + " · usuário, PC, pasta do perfil, e-mails, IPs e MACs trocados por marcadores. Confira antes de enviar: o filtro pode deixar passar algo.");
        b.AppendLine();
        // AppVersion and the Timings line are appended without Scrub. Every other free-text field
        // goes through it.
        b.AppendLine("App: " + input.AppVersion);
        b.AppendLine("Windows: " + Scrub(input.Windows, input));
        b.AppendLine("Hardware: " + Scrub(input.Hardware, input));
        // Blank Extra entries are dropped. Each remaining entry becomes its own scrubbed line.
        foreach (var e in input.Extra.Where(x => !string.IsNullOrWhiteSpace(x))) b.AppendLine(Scrub(e, input));
        b.AppendLine();
        b.AppendLine("Leituras da abertura: " + (input.Timings.Count == 0 ? "ainda não terminaram" : string.Join(" · ", input.Timings)));
        if (input.Failures.Count > 0) b.AppendLine("Falhas na abertura: " + Scrub(string.Join(" · ", input.Failures), input));
        b.AppendLine();
        // With 20 records the header reads "(15 de 20)" and only the first 15 in list order are
        // printed.
        b.AppendLine("Últimas ações (" + Math.Min(HistoryLimit, input.History.Count) + " de " + input.History.Count + "):");
        if (input.History.Count == 0) b.AppendLine("  nenhuma");
        foreach (var r in input.History.Take(HistoryLimit))
        {
            // Missing fields print as empty text. The label falls back from Name to Kind to "?".
            b.AppendLine("  " + (r.Time ?? "") + " · " + (r.Name ?? r.Kind ?? "?") + " · " + (r.Status ?? "")
                         + (string.IsNullOrEmpty(r.Message) ? "" : " · " + Scrub(r.Message, input)));
            // Shows only steps whose status is exactly "falhou", at most five per record. A null
            // Steps list counts as none.
            foreach (var s in (r.Steps ?? new List<StepResult>()).Where(x => x.Status == "falhou").Take(5))
                b.AppendLine("     falhou: " + Scrub(s.Name + ": " + s.Message, input));
        }
        if (input.Errors.Count > 0)
        {
            b.AppendLine();
            b.AppendLine("Erros recentes do app (" + input.Errors.Count + "):");
            foreach (var e in input.Errors) b.AppendLine("  " + Scrub(e, input));
        }
        foreach (var raw in input.Logs.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var log = raw.Trim();
            // A 4000-character log keeps "…" plus its last 1500 characters. Scrub runs after the
            // cut.
            if (log.Length > LogLimit) log = "…" + log.Substring(log.Length - LogLimit);
            b.AppendLine();
            b.AppendLine(Scrub(log, input));
        }
        return b.ToString();
    }

    private static string Reg(string path, string name)
    {
        try
        {
            // The explicit 64-bit view makes a 32-bit process read the native keys rather than the
            // redirected ones.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(path))
            {
                var value = key == null ? null : key.GetValue(name);
                // Values that are not strings, such as a DWORD, are converted with the invariant
                // culture and then trimmed. Any failure returns null, the same as a missing value.
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            }
        }
        catch { return null; }
    }

    internal static string WindowsText()
    {
        var product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
        var display = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion");
        var build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
        var ubr = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        int b;
        // Example: "Windows 10 Pro" with build "22631" is relabelled "Windows 11 Pro". A build
        // that does not parse keeps the stored name.
        if (product != null && build != null && int.TryParse(build, out b) && b >= 22000)
            product = product.Replace("Windows 10", "Windows 11");       // a Microsoft não trocou o rótulo do produto
        // With no product name, the text falls back to Environment.OSVersion plus the bitness.
        if (product == null) return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " · 64 bits" : " · 32 bits");
        // Example: product "Windows 11 Pro", display "23H2", build "22631", UBR "2861" gives
        // "Windows 11 Pro 23H2 · build 22631.2861 · 64 bits". Each missing part is simply omitted.
        return product + (display == null ? "" : " " + display)
             + (build == null ? "" : " · build " + build + (ubr == null ? "" : "." + ubr))
             + (Environment.Is64BitOperatingSystem ? " · 64 bits" : " · 32 bits");
    }

    internal static string HardwareText()
    {
        // Reads the name of the first processor entry only.
        var cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "processador não lido";
        var memory = "";
        try
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            // Example: 17,079,869,440 bytes ÷ 2³⁰ ≈ 15.9, which prints "16 GB de RAM". If the call
            // fails or throws, the memory part is left empty.
            if (GlobalMemoryStatusEx(ref status))
                memory = " · " + Math.Round(status.TotalPhysical / (1024.0 * 1024 * 1024), 0) + " GB de RAM";
        }
        catch { }
        return cpu + " · " + Environment.ProcessorCount + " núcleos lógicos" + memory;
    }

    /// <summary>
    /// Same as the three-argument overload with no Extra lines.
    /// </summary>
    internal static SupportInput Collect(IEnumerable<string> timings, IEnumerable<string> failures)
    {
        return Collect(timings, failures, null);
    }

    internal static SupportInput Collect(IEnumerable<string> timings, IEnumerable<string> failures, IEnumerable<string> extra)
    {
        var input = new SupportInput
        {
            AppVersion = "9.0.0",
            Now = DateTime.Now,
            UserName = Environment.UserName,
            MachineName = Environment.MachineName,
            Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        // The exception message is stored in the field and later passes through Scrub in Build.
        try { input.Windows = WindowsText(); } catch (Exception ex) { input.Windows = "não lido (" + ex.Message + ")"; }
        try { input.Hardware = HardwareText(); } catch (Exception ex) { input.Hardware = "não lido (" + ex.Message + ")"; }
        input.Extra.AddRange(extra ?? new string[0]);
        // Asks for five error summaries. Any exception from that call is swallowed.
        try { input.Errors.AddRange(ErrorReports.Summaries(5)); } catch { }   // erros passados do app
        // Null arguments become empty arrays, so every list in SupportInput stays non-null.
        input.Timings.AddRange(timings ?? new string[0]);
        input.Failures.AddRange(failures ?? new string[0]);
        // Replaces the initial empty list. If this throws, History stays empty and Build prints
        // "nenhuma".
        try { input.History = App.HistoryView().ToList(); } catch { }

        // The three logs are added in this fixed order. Build prints them after the error block.
        foreach (var name in new[] { "BelmeLix-startup.log", "BelmeLix-update.log", "BelmeLix-install.log" })
        {
            var text = ReadTemp(name);
            if (text != null) input.Logs.Add(text);
        }
        return input;
    }

    /// <summary>Log do app na pasta temporária, só se foi gravado nos últimos 30 dias.</summary>
    private static string ReadTemp(string name)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), name);
            // Only files written within the last 30 days, compared in UTC, are read. Each one is
            // prefixed with a "[name]" line. A missing file, an older file or any IO error returns
            // null, and Collect skips it.
            return File.Exists(path) && File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddDays(-30)
                ? "[" + name + "]\r\n" + File.ReadAllText(path)
                : null;
        }
        catch { return null; }
    }
}
