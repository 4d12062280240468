/*
 * Gathers Windows crash evidence for a chosen number of days and turns it into text in Portuguese
 * or English. Read fills a CrashSummary in steps: the nested EventLogs class adds CrashEvent
 * records from the event logs, Distinct collapses repeats, ReadFiles lists dump files and reads
 * each header's stop code, and MergeFiles adds the dumps no event cites and sorts newest first. A
 * WMI query then records the graphics card name. Meaning, Name, CodeText and Findings render the
 * results, so Read must run first, because Findings depends on the Events, Files, Errors, Gpu and
 * FilesReadable it fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;

internal static class CrashReport
{
    /// <summary>
    /// The Kind strings are display text and also identity keys: every check compares Kind against
    /// these constants, and Distinct builds its grouping key from Kind.
    /// </summary>
    internal const string TypeBlueScreen = "Tela azul";
    internal const string TypeLive = "Travamento recuperado";
    internal const string TypeUnexpected = "Desligamento inesperado";
    internal const string TypeDisplay = "Driver de vídeo reiniciado";
    internal const string TypeHardware = "Erro de hardware";
    internal const string Reference = "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-code-reference2";
    // Código que o próprio driver de vídeo da AMD usa ao se reiniciar; não pertence à lista da Microsoft.
    internal const uint AmdVideoCode = 0xA0000001;

    /// <summary>
    /// Maps stop codes to their symbolic names; any code missing here falls through to Name's
    /// generic text, and Meaning then ends with that text.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>
    {
        { 0x0000000A, "IRQL_NOT_LESS_OR_EQUAL" },
        { 0x00000019, "BAD_POOL_HEADER" },
        { 0x0000001A, "MEMORY_MANAGEMENT" },
        { 0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED" },
        { 0x00000024, "NTFS_FILE_SYSTEM" },
        { 0x0000003B, "SYSTEM_SERVICE_EXCEPTION" },
        { 0x0000004E, "PFN_LIST_CORRUPT" },
        { 0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA" },
        { 0x0000007A, "KERNEL_DATA_INPAGE_ERROR" },
        { 0x0000007B, "INACCESSIBLE_BOOT_DEVICE" },
        { 0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED" },
        { 0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP" },
        { 0x0000009C, "MACHINE_CHECK_EXCEPTION" },
        { 0x0000009F, "DRIVER_POWER_STATE_FAILURE" },
        { 0x000000A0, "INTERNAL_POWER_ERROR" },
        { 0x000000BE, "ATTEMPTED_WRITE_TO_READONLY_MEMORY" },
        { 0x000000C2, "BAD_POOL_CALLER" },
        { 0x000000C5, "DRIVER_CORRUPTED_EXPOOL" },
        { 0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL" },
        { 0x000000EF, "CRITICAL_PROCESS_DIED" },
        { 0x000000F4, "CRITICAL_OBJECT_TERMINATION" },
        { 0x000000FC, "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY" },
        { 0x000000FE, "BUGCODE_USB_DRIVER" },
        { 0x00000101, "CLOCK_WATCHDOG_TIMEOUT" },
        { 0x00000109, "CRITICAL_STRUCTURE_CORRUPTION" },
        { 0x0000010E, "VIDEO_MEMORY_MANAGEMENT_INTERNAL" },
        { 0x00000113, "VIDEO_DXGKRNL_FATAL_ERROR" },
        { 0x00000116, "VIDEO_TDR_FAILURE" },
        { 0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED" },
        { 0x00000119, "VIDEO_SCHEDULER_INTERNAL_ERROR" },
        { 0x00000124, "WHEA_UNCORRECTABLE_ERROR" },
        { 0x00000133, "DPC_WATCHDOG_VIOLATION" },
        { 0x00000139, "KERNEL_SECURITY_CHECK_FAILURE" },
        { 0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION" },
        { 0x00000141, "VIDEO_ENGINE_TIMEOUT_DETECTED" },
        { 0x00000142, "VIDEO_TDR_APPLICATION_BLOCKED" },
        { 0x00000144, "BUGCODE_USB3_DRIVER" },
        { 0x00000154, "UNEXPECTED_STORE_EXCEPTION" },
        { 0x0000015E, "BUGCODE_NDIS_DRIVER_LIVE_DUMP" },
        { 0x0000015F, "CONNECTED_STANDBY_WATCHDOG_TIMEOUT_LIVEDUMP" },
        { 0x00000161, "LIVE_SYSTEM_DUMP" },
        { 0x00000187, "VIDEO_DWMINIT_TIMEOUT_FALLBACK_BDD" },
        { 0x00000190, "WIN32K_CRITICAL_FAILURE_LIVEDUMP" },
        { 0x00000193, "VIDEO_DXGKRNL_LIVEDUMP" },
        { 0x000001A1, "WIN32K_CALLOUT_WATCHDOG_LIVEDUMP" },
        { 0x000001A6, "BLUETOOTH_ERROR_RECOVERY_LIVEDUMP" },
        { 0x000001A8, "VIDEO_DXGKRNL_BLACK_SCREEN_LIVEDUMP" },
        { 0x000001B0, "VIDEO_MINIPORT_FAILED_LIVEDUMP" },
        { 0x000001B8, "VIDEO_MINIPORT_BLACK_SCREEN_LIVEDUMP" },
        { 0x000001C8, "MANUALLY_INITIATED_POWER_BUTTON_HOLD" },
        { 0x000001CC, "EXRESOURCE_TIMEOUT_LIVEDUMP" },
        { 0x000001E4, "VIDEO_DXGKRNL_SYSMM_FATAL_ERROR" },
        { 0x000001F5, "APPLICATION_HANG_KERNEL_LIVEDUMP" },
    };

    /// <summary>
    /// VideoCodes includes AmdVideoCode, so IsVideo is true for it. Both sets feed Meaning's
    /// wording and the pattern checks in Findings.
    /// </summary>
    private static readonly HashSet<uint> VideoCodes = new HashSet<uint> { 0x10E, 0x113, 0x116, 0x117, 0x119, 0x141, 0x142, 0x187, 0x193, 0x1A8, 0x1B0, 0x1B8, 0x1E4, AmdVideoCode };
    private static readonly HashSet<uint> MemoryCodes = new HashSet<uint> { 0x19, 0x1A, 0x4E, 0x50, 0x7A, 0xC2, 0xC5, 0x13A };

    internal static bool IsVideo(uint code) { return VideoCodes.Contains(code); }
    internal static bool IsMemory(uint code) { return MemoryCodes.Contains(code); }

    /// <summary>
    /// Picks the English text when en is true, otherwise the Portuguese one; every bilingual string
    /// in this class goes through it.
    /// </summary>
    private static string L(bool en, string pt, string english) { return en ? english : pt; }

    /// <summary>
    /// AmdVideoCode is checked first because it is not a key in Names.
    /// </summary>
    internal static string Name(uint code, bool en)
    {
        if (code == AmdVideoCode) { return L(en, "código próprio do driver de vídeo da AMD", "AMD graphics driver's own code"); }
        string n;
        if (Names.TryGetValue(code, out n)) { return n; }
        return L(en, "código fora da lista comum — veja a referência da Microsoft", "code outside the common list — see Microsoft's reference");
    }
    internal static string Hex(uint code)
    {
        // Codes above 0xFFFF are padded to eight hex digits: 0x116 stays "0x116", 0x10000 becomes
        // "0x00010000", and AmdVideoCode prints in full.
        return "0x" + code.ToString(code > 0xFFFF ? "X8" : "X", CultureInfo.InvariantCulture);
    }

    // Texto para o que não tem código: o reset do driver de vídeo mostra o evento 4101
    // e o WHEA traz o próprio identificador do evento.
    internal static string CodeText(CrashEvent e)
    {
        // For codeless events, a hardware event with WheaId 18 gives "WHEA 18", a display reset
        // gives "4101", and anything else gives a dash.
        if (!e.Code.HasValue) { return e.Kind == TypeHardware ? ("WHEA " + e.WheaId) : (e.Kind == TypeDisplay ? "4101" : "—"); }
        return Hex(e.Code.Value);
    }

    /// <summary>
    /// Reads a stop code from event text. It trims the text, cuts at the first space or parenthesis
    /// that is not at the start, and drops an optional 0x prefix. The rest is always read as hex,
    /// so "0x00000116 (0x...)" gives 0x116 and a bare "41" gives 0x41.
    /// </summary>
    internal static uint? ParseCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        string t = text.Trim();
        int space = t.IndexOfAny(new[] { ' ', '(' });
        if (space > 0) { t = t.Substring(0, space); }
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { t = t.Substring(2); }
        ulong parsed;
        // A ulong holds at most 16 hex digits, so longer text is rejected before parsing. Values
        // that parse but do not fit 32 bits, or empty remainders, also yield null.
        if (t.Length == 0 || t.Length > 16 || !ulong.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out parsed) || parsed > 0xFFFFFFFF) { return null; }
        return (uint)parsed;
    }

    // Na assinatura PAGEDU64 o código da tela azul fica no deslocamento 0x38.
    internal static uint? DumpCode(byte[] header)
    {
        // At least 60 bytes are needed so the 4-byte read at offset 56 stays in range; anything
        // without the 8-byte signature is not treated as a dump header.
        if (header == null || header.Length < 60) { return null; }
        if (Encoding.ASCII.GetString(header, 0, 8) != "PAGEDU64") { return null; }
        // BitConverter reads the four bytes in the machine's byte order.
        return BitConverter.ToUInt32(header, 56);
    }

    /// <summary>
    /// Kind is checked before the code, because display, hardware and unexpected-shutdown events
    /// carry no code. The specific video codes come before the general IsVideo test, so that test
    /// only catches the remaining video codes.
    /// </summary>
    internal static string Meaning(CrashEvent e, bool en)
    {
        if (e.Kind == TypeUnexpected) { return L(en, "O PC desligou sem encerrar o Windows e sem tela azul: queda de energia, botão de energia segurado, fonte ou superaquecimento.", "The PC turned off without shutting Windows down and without a blue screen: power loss, power button held, power supply or overheating."); }
        if (e.Kind == TypeDisplay) { return L(en, "O driver de vídeo " + e.Driver + " parou de responder e o Windows o recuperou.", "The graphics driver " + e.Driver + " stopped responding and Windows recovered it."); }
        // WHEA event IDs 1 and 18 get the fatal wording; the other queried IDs (17, 19, 47) get
        // the corrected-error wording.
        if (e.Kind == TypeHardware) { return e.WheaId == 1 || e.WheaId == 18 ? L(en, "Erro de hardware FATAL registrado pelo Windows (processador, memória ou barramento PCIe).", "FATAL hardware error recorded by Windows (processor, memory or PCIe bus).") : L(en, "Erro de hardware corrigido pelo próprio hardware (processador, memória ou PCIe). Muitos seguidos indicam instabilidade.", "Hardware error corrected by the hardware itself (processor, memory or PCIe). Many in a row indicate instability."); }
        if (!e.Code.HasValue) { return ""; }
        uint c = e.Code.Value;
        if (c == AmdVideoCode) { return L(en, "Tela azul provocada pelo próprio driver de vídeo da AMD (o código não é da Microsoft). Costuma aparecer em jogos e vídeos, com driver instável ou energia insuficiente na placa.", "Blue screen raised by the AMD graphics driver itself (not a Microsoft code). It usually shows up in games and videos, with an unstable driver or not enough power to the card."); }
        if (c == 0x1A8 || c == 0x1B8) { return L(en, "Tela preta: a imagem sumiu e o Windows recuperou o driver de vídeo sem reiniciar (" + Name(c, en) + ").", "Black screen: the picture went away and Windows recovered the graphics driver without restarting (" + Name(c, en) + ")."); }
        if (c == 0x117 || c == 0x141 || c == 0x193) { return L(en, "A placa de vídeo parou de responder e o Windows reiniciou o driver (" + Name(c, en) + ").", "The graphics card stopped responding and Windows restarted the driver (" + Name(c, en) + ")."); }
        if (c == 0x116) { return L(en, "A placa de vídeo parou de responder e o Windows não conseguiu recuperar o driver (VIDEO_TDR_FAILURE).", "The graphics card stopped responding and Windows could not recover the driver (VIDEO_TDR_FAILURE)."); }
        if (IsVideo(c)) { return L(en, "Falha do sistema de vídeo (" + Name(c, en) + ").", "Graphics subsystem failure (" + Name(c, en) + ")."); }
        if (IsMemory(c)) { return L(en, "Falha ligada à memória (" + Name(c, en) + "): pode ser RAM instável, overclock/XMP ou um driver corrompendo memória.", "Memory-related failure (" + Name(c, en) + "): unstable RAM, overclock/XMP or a driver corrupting memory."); }
        if (c == 0x124 || c == 0x9C) { return L(en, "Erro de hardware informado pelo processador (" + Name(c, en) + "): overclock, temperatura, fonte ou peça com defeito.", "Hardware error reported by the processor (" + Name(c, en) + "): overclock, temperature, power supply or a faulty part."); }
        if (c == 0x1C8) { return L(en, "O botão de energia foi segurado até desligar (MANUALLY_INITIATED_POWER_BUTTON_HOLD).", "The power button was held until the PC turned off (MANUALLY_INITIATED_POWER_BUTTON_HOLD)."); }
        if (c == 0x133 || c == 0x101) { return L(en, "Um driver ou o processador ficou tempo demais sem responder (" + Name(c, en) + ").", "A driver or the processor went too long without responding (" + Name(c, en) + ")."); }
        return Name(c, en) + ".";
    }

    /// <summary>
    /// The window is converted to milliseconds for the XPath timediff filter. For 30 days that is
    /// 2,592,000,000, which exceeds int, so the 24L keeps the arithmetic in long.
    /// </summary>
    internal static CrashSummary Read(int days)
    {
        CrashSummary s = new CrashSummary { Days = days };
        long ms = days * 24L * 60 * 60 * 1000;

        // Os logs de eventos ficam na classe EventLogs: fora do Windows as classes de log não existem,
        // e uma falha ao carregá-las vira um erro de leitura, como qualquer log ilegível.
        if (!App.IsWindows) { s.Errors.Add("System, Application: " + AppLanguage.T("disponível só no Windows.")); }
        else
        {
            // An exception from any part of the event-log reading becomes one entry in Errors
            // instead of ending Read.
            try { EventLogs.Read(s, ms); }
            catch (Exception ex) { s.Errors.Add("System, Application: " + ex.Message); }
        }

        // Deduplication runs before the dump files are merged, so it only touches events taken
        // from the logs.
        s.Events = Distinct(s.Events);

        // Arquivos de despejo (Minidump, LiveKernelReports e MEMORY.DMP).
        ReadFiles(s);
        // Acrescenta como evento cada arquivo de despejo que nenhum evento cita.
        MergeFiles(s);

        // Takes the first video controller whose name does not contain "Microsoft Basic" and
        // stores its name with the driver version. Any WMI failure is swallowed and leaves Gpu
        // unchanged.
        try { using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT Name,DriverVersion FROM Win32_VideoController")) foreach (ManagementObject o in q.Get()) { using (o) { string gpu = Convert.ToString(o["Name"]); if (gpu.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0) { continue; } s.Gpu = gpu + " · driver " + Convert.ToString(o["DriverVersion"]); break; } } } catch { }
        return s;
    }

    internal static void MergeFiles(CrashSummary s)
    {
        // Event file paths are normalised by removing the \\?\ prefix and lowercasing them, so
        // they can match the lowercased dump paths below.
        HashSet<string> haveFile = new HashSet<string>(s.Events.Where(delegate(CrashEvent e) { return !string.IsNullOrEmpty(e.File); }).Select(delegate(CrashEvent e) { return e.File.Replace(@"\\?\", "").ToLowerInvariant(); }));
        foreach (CrashDumpFile f in s.Files)
        {
            if (haveFile.Contains(f.Path.ToLowerInvariant())) { continue; }
            // Dumps under a Minidump folder or named MEMORY.DMP count as blue screens; the others,
            // such as LiveKernelReports files, count as recovered hangs.
            bool blueScreen = f.Path.IndexOf(@"\Minidump\", StringComparison.OrdinalIgnoreCase) >= 0 || f.Path.EndsWith("MEMORY.DMP", StringComparison.OrdinalIgnoreCase);
            s.Events.Add(new CrashEvent { Time = f.Time, Kind = blueScreen ? TypeBlueScreen : TypeLive, Code = f.Code, File = f.Path });
        }
        // Sorts events by time, newest first, including those just added from files.
        s.Events = s.Events.OrderByDescending(delegate(CrashEvent e) { return e.Time; }).ToList();
    }

    // Um mesmo evento pode aparecer repetido; de cada grupo fica o mais antigo.
    internal static List<CrashEvent> Distinct(IEnumerable<CrashEvent> events)
    {
        // The key joins Kind, code (0 when absent), WheaId, and either the lowercased file path
        // or, when there is no file, the time to the minute. Two file-less events at 10:03:15 and
        // 10:03:50 merge, but events at 10:03:59 and 10:04:01 stay apart. The oldest event in each
        // group is kept, and the result is newest first.
        return events
            .GroupBy(delegate(CrashEvent e) { return e.Kind + "|" + (e.Code.HasValue ? (uint)e.Code.Value : 0u) + "|" + e.WheaId + "|" + (string.IsNullOrEmpty(e.File) ? e.Time.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) : e.File.ToLowerInvariant()); })
            .Select(delegate(IGrouping<string, CrashEvent> g) { return g.OrderBy(delegate(CrashEvent x) { return x.Time; }).First(); })
            .OrderByDescending(delegate(CrashEvent x) { return x.Time; })
            .ToList();
    }

    // Tudo que usa as classes do log de eventos fica aqui, separado, inclusive os delegates: o
    // compilador guarda os delegates de uma classe juntos, e um campo com tipo que não carrega
    // derrubaria todos os métodos de CrashReport.
    private static class EventLogs
    {
    /// <summary>
    /// Each query filters by provider, event ID and age. Each query's mapper returns null to skip a
    /// record.
    /// </summary>
    internal static void Read(CrashSummary s, long ms)
    {
        // Lê pelos próprios relatórios do Windows (BugCheck 1001).
        Query(s, "System", "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
            delegate(EventRecord e, IList<EventProperty> p) {
                // Property 0 holds the stop code text and property 1 the dump path; a record whose
                // code does not parse is skipped.
                uint? code = ParseCode(Prop(p, 0));
                return code == null ? null : new CrashEvent { Time = Time(e), Kind = CrashReport.TypeBlueScreen, Code = code, File = Prop(p, 1) ?? "" };
            });

        Query(s, "Application", "*[System[Provider[@Name='Windows Error Reporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
            delegate(EventRecord e, IList<EventProperty> p) {
                // Only LiveKernelEvent reports are kept; property 5 carries the code.
                if ((Prop(p, 2) ?? "") != "LiveKernelEvent") { return null; }
                uint? code = ParseCode(Prop(p, 5));
                if (code == null) { return null; }
                // Property 15 is split into lines, and the first line ending in .dmp (without its
                // \\?\ prefix) becomes the event's file, so MergeFiles can match it to a dump.
                string[] bucket = (Prop(p, 15) ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string file = bucket.Select(delegate(string x) { return x.Trim().Replace(@"\\?\", ""); }).FirstOrDefault(delegate(string x) { return x.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase); }) ?? "";
                return new CrashEvent { Time = Time(e), Kind = CrashReport.TypeLive, Code = code, File = file };
            });

        // Kernel-Power 41 com código zero = desligamento que o Windows não conseguiu encerrar (queda de energia ou botão segurado).
        Query(s, "System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
            delegate(EventRecord e, IList<EventProperty> p) {
                // A missing property counts as "0", and a failed parse also leaves bcv at 0, so
                // such records are kept. Only records with a nonzero code are dropped.
                string bc = Prop(p, 0) ?? "0"; uint bcv;
                uint.TryParse(bc, NumberStyles.Integer, CultureInfo.InvariantCulture, out bcv);
                if (bcv != 0) { return null; }
                return new CrashEvent { Time = Time(e), Kind = CrashReport.TypeUnexpected, Code = null, File = "" };
            });
        // Display/4101: o driver de vídeo reiniciado.
        Query(s, "System", "*[System[Provider[@Name='Display'] and EventID=4101 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
            delegate(EventRecord e, IList<EventProperty> p) {
                // The driver name comes from property 0, or from property 1 when property 0 is
                // empty.
                string driver = Prop(p, 0); if (string.IsNullOrEmpty(driver)) { driver = Prop(p, 1); }
                return new CrashEvent { Time = Time(e), Kind = CrashReport.TypeDisplay, Driver = driver ?? "", File = "" };
            });
        // WHEA: erro de hardware informado pelo processador, memória ou PCIe.
        Query(s, "System", "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (EventID=1 or EventID=17 or EventID=18 or EventID=19 or EventID=47) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]",
            delegate(EventRecord e, IList<EventProperty> p) {
                // WheaId stores the record's own event ID, which Meaning and CodeText later read.
                return new CrashEvent { Time = Time(e), Kind = CrashReport.TypeHardware, WheaId = e.Id, File = "" };
            });
    }

    private static string Prop(IList<EventProperty> props, int index)
    {
        // Returns null when the list is null, the index is past the end, or the value is null, so
        // callers can apply a default with ??.
        return props != null && index < props.Count && props[index].Value != null ? Convert.ToString(props[index].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// A missing timestamp becomes DateTime.MinValue; Findings skips such times when it looks for
    /// the latest event.
    /// </summary>
    private static DateTime Time(EventRecord e) { return e.TimeCreated ?? DateTime.MinValue; }

    /// <summary>
    /// Runs one XPath query against a log and adds each non-null mapped record to s.Events; a
    /// failure to open or read the log becomes one entry in Errors.
    /// </summary>
    private static void Query(CrashSummary s, string log, string xpath, Func<EventRecord, IList<EventProperty>, CrashEvent> map)
    {
        try
        {
            // Reading in reverse returns the newest records first, so the 500-record cap keeps the
            // most recent ones.
            EventLogQuery q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            // The counter is checked before ReadEvent, so at most 500 records are read per query.
            // A mapping exception is swallowed for that record only, and the loop goes on.
            using (EventLogReader r = new EventLogReader(q)) { int n = 0; EventRecord rec; while (n++ < 500 && (rec = r.ReadEvent()) != null) { using (rec) { try { CrashEvent ev = map(rec, rec.Properties); if (ev != null) { s.Events.Add(ev); } } catch { } } } }
        }
        catch (Exception ex) { s.Errors.Add(log + ": " + ex.Message); }
    }
    }

    /// <summary>
    /// Scans the Minidump and LiveKernelReports folders, including subfolders, plus MEMORY.DMP.
    /// Access denial clears FilesReadable so Findings can add its administrator note; other errors
    /// just end that folder's scan.
    /// </summary>
    private static void ReadFiles(CrashSummary s)
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (string folder in new[] { Path.Combine(win, "Minidump"), Path.Combine(win, "LiveKernelReports") })
        {
            if (!Directory.Exists(folder)) { continue; }
            try { foreach (string file in Directory.EnumerateFiles(folder, "*.dmp", SearchOption.AllDirectories)) { AddFile(s, file); } }
            catch (UnauthorizedAccessException) { s.FilesReadable = false; }
            catch (Exception) { }
        }
        try { string mem = Path.Combine(win, "MEMORY.DMP"); if (File.Exists(mem)) { AddFile(s, mem); } } catch (UnauthorizedAccessException) { s.FilesReadable = false; } catch { }
        // Files are ordered newest first by last write time.
        s.Files = s.Files.OrderByDescending(delegate(CrashDumpFile f) { return f.Time; }).ToList();
    }

    private static void AddFile(CrashSummary s, string file)
    {
        FileInfo fi = new FileInfo(file);
        // Size and time come from the file system, so a dump whose header cannot be read is still
        // listed and counted.
        CrashDumpFile dump = new CrashDumpFile { Path = file, Bytes = fi.Length, Time = fi.LastWriteTime };
        try
        {
            // The sharing flags let the file be opened while another process has it open for
            // writing or deleting.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] h = new byte[64];
                // A read shorter than 64 bytes leaves Code null, as does a header without the
                // signature.
                if (fs.Read(h, 0, h.Length) == h.Length) { dump.Code = DumpCode(h); }
            }
        }
        catch { }
        s.Files.Add(dump);
    }

    /// <summary>
    /// Builds the list of findings: read errors first, then totals, the latest date, and advice
    /// chosen by which kinds and codes appear.
    /// </summary>
    internal static List<string> Findings(CrashSummary s, bool en)
    {
        List<string> list = new List<string>();
        foreach (string err in s.Errors) { list.Add(L(en, "Não foi possível ler o log ", "Could not read the log ") + err); }
        // Desligamentos inesperados não contam como travamento na análise do vídeo.
        List<CrashEvent> crashes = s.Events.Where(delegate(CrashEvent e) { return e.Kind != CrashReport.TypeUnexpected; }).ToList();
        // The kind counts use all events, but the video count uses only crashes, the list without
        // unexpected shutdowns.
        int blue = s.Events.Count(delegate(CrashEvent e) { return e.Kind == CrashReport.TypeBlueScreen; });
        int live = s.Events.Count(delegate(CrashEvent e) { return e.Kind == CrashReport.TypeLive; });
        int video = crashes.Count(delegate(CrashEvent e) { return e.Video; });
        int unexpected = s.Events.Count(delegate(CrashEvent e) { return e.Kind == CrashReport.TypeUnexpected; });
        int hardware = s.Events.Count(delegate(CrashEvent e) { return e.Kind == CrashReport.TypeHardware; });
        // With no events, only the read errors and this sentence are returned.
        if (s.Events.Count == 0) { list.Add(L(en, "Nenhuma tela azul, tela preta ou desligamento inesperado registrado nos últimos " + s.Days + " dias.", "No blue screen, black screen or unexpected shutdown recorded in the last " + s.Days + " days.")); return list; }
        list.Add(L(en,
            blue + " tela(s) azul(is), " + live + " travamento(s) recuperado(s) pelo Windows, " + unexpected + " desligamento(s) inesperado(s) e " + hardware + " erro(s) de hardware nos últimos " + s.Days + " dias.",
            blue + " blue screen(s), " + live + " hang(s) recovered by Windows, " + unexpected + " unexpected shutdown(s) and " + hardware + " hardware error(s) in the last " + s.Days + " days."));
        // Events dated DateTime.MinValue are ignored here; if all events are, latest stays
        // MinValue and the date sentence is omitted.
        DateTime latest = s.Events.Where(delegate(CrashEvent e) { return e.Time > DateTime.MinValue; }).Select(delegate(CrashEvent e) { return e.Time; }).DefaultIfEmpty(DateTime.MinValue).Max();
        if (latest > DateTime.MinValue)
        {
            // Because latest is the maximum time, this counts events in the seven days ending at
            // it; events dated MinValue fall outside.
            int around = s.Events.Count(delegate(CrashEvent e) { return e.Time >= latest.AddDays(-7); });
            // The date uses the short general format of the Brazilian or US culture, following the
            // chosen language.
            list.Add(L(en, "O mais recente foi em " + latest.ToString("g", CultureInfo.GetCultureInfo("pt-BR")) + "; " + around + " registro(s) nos 7 dias até ele.", "The latest was on " + latest.ToString("g", CultureInfo.GetCultureInfo("en-US")) + "; " + around + " record(s) in the 7 days up to it."));
        }
        // The graphics advice appears when video events make up at least half of the crashes: 3 of
        // 6 gives 6 >= 6 and qualifies, while 2 of 5 gives 4 < 5 and does not.
        if (video > 0 && video * 2 >= crashes.Count)
        {
            // The vendor flag comes from the GPU name or from any event with AmdVideoCode, and it
            // picks which driver advice is shown.
            bool amd = s.Gpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || s.Gpu.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || s.Events.Any(delegate(CrashEvent e) { return e.Code == CrashReport.AmdVideoCode && e.Code != null; });
            string gpuSuffix = s.Gpu.Length > 0 ? " (" + s.Gpu + ")" : "";
            list.Add(L(en, "O PADRÃO É O VÍDEO: " + video + " de " + crashes.Count + " registros vêm do driver da placa de vídeo" + gpuSuffix + ".", "THE PATTERN IS GRAPHICS: " + video + " of " + crashes.Count + " records come from the graphics card driver" + gpuSuffix + "."));
            list.Add(L(en, "O que costuma resolver, nesta ordem: 1) instalar do zero o driver mais recente " + (amd ? "da AMD (AMD Software, opção de reinstalação limpa)" : "do fabricante da placa") + "; 2) desfazer overclock ou undervolt da placa, inclusive o \"automático\" do software do fabricante; 3) conferir os cabos de energia da placa e se a fonte dá conta; 4) olhar a temperatura da placa em jogo. Otimizações do Windows não causam nem corrigem isso.", "What usually fixes it, in this order: 1) clean-install the latest " + (amd ? "AMD driver (AMD Software, factory reset option)" : "driver from the card maker") + "; 2) undo any overclock or undervolt of the card, including the maker software's \"auto\" tuning; 3) check the card's power cables and that the power supply can handle it; 4) watch the card's temperature while gaming. Windows tweaks neither cause nor fix this."));
        }
        // The memory advice looks only at crashes, so unexpected shutdowns, which have no code,
        // never trigger it.
        if (crashes.Any(delegate(CrashEvent e) { return e.Code != null && CrashReport.IsMemory(e.Code.Value); })) { list.Add(L(en, "Há códigos ligados à memória: rode o Diagnóstico de Memória do Windows e, se usa XMP/EXPO ou overclock de RAM, teste sem ele.", "There are memory-related codes: run Windows Memory Diagnostic and, if you use XMP/EXPO or a RAM overclock, test without it.")); }
        if (hardware > 0) { list.Add(L(en, "O processador ou a placa registraram erros de hardware: desfaça overclock/undervolt de CPU e RAM e confira temperaturas e a fonte.", "The processor or motherboard recorded hardware errors: undo CPU and RAM overclock/undervolt and check temperatures and the power supply.")); }
        // The power advice is shown only when there were unexpected shutdowns and no blue screens.
        if (unexpected > 0 && blue == 0) { list.Add(L(en, "Desligamentos sem tela azul costumam ser energia (queda, fonte, cabo) ou o botão de energia segurado.", "Shutdowns without a blue screen are usually power (outage, power supply, cable) or the power button being held.")); }
        // When dumps exist, their total size is formatted by SystemTelemetry.Format. The
        // administrator note appears only when no dumps were listed and a folder or MEMORY.DMP was
        // denied.
        if (s.Files.Count > 0) { list.Add(L(en, s.Files.Count + " arquivo(s) de despejo ocupam " + SystemTelemetry.Format(s.Files.Sum(delegate(CrashDumpFile f) { return f.Bytes; })) + ". Depois de resolver, dá para apagá-los em Limpeza (despejos de falha).", s.Files.Count + " dump file(s) take " + SystemTelemetry.Format(s.Files.Sum(delegate(CrashDumpFile f) { return f.Bytes; })) + ". Once it is fixed, you can delete them in Cleanup (crash dumps).")); }
        else if (!s.FilesReadable) { list.Add(L(en, "ATENÇÃO: sem administrador o app vê só os eventos do Windows. Os arquivos de despejo costumam registrar MUITO mais travamentos (principalmente com o relatório de erros desativado) e aparecem ao abrir o app como administrador.", "NOTE: without administrator the app only sees Windows events. Dump files usually record MANY more crashes (especially with error reporting turned off) and show up when you open the app as administrator.")); }
        return list;
    }
}
