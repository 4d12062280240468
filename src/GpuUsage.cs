/*
 * Lists the graphics adapters through DXGI, classifies each as integrated or dedicated, samples
 * one process's GPU engine utilization from Windows performance counters, and turns the result
 * into a localized verdict. Read is the entry point. It gathers the adapters, the per-executable
 * GPU preference from the registry, the matching process with the largest working set, and that
 * process's usage keyed by LUID string. Used and Verdict match those usage keys against each
 * adapter's Luid. That works only because LuidKey builds the same "0x<high>_0x<low>" text that the
 * counter instance names contain. CableProblem and GuideText give setup advice from the same
 * adapter list, and BenchRun just carries the figures of one benchmark run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

public class BenchRun
{
    public string Id { get; set; }
    public string Game { get; set; }
    public string When { get; set; }
    public int Seconds { get; set; }
    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double Low1 { get; set; }
    public double Low01 { get; set; }
    public double P99 { get; set; }
}

internal static class GpuUsage
{
    /// <summary>
    /// PCI vendor IDs, compared against the VendorId that DXGI reports for each adapter.
    /// </summary>
    internal const uint Nvidia = 0x10DE;
    internal const uint Amd = 0x1002;
    internal const uint Intel = 0x8086;
    internal const uint Microsoft = 0x1414;
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. Each value under this key is named by an executable path, and
    /// its string data is what Preference parses.
    /// </summary>
    internal const string PreferenceKey = @"Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>
    /// Intel names that match, such as "Intel(R) Arc(TM) A770", count as dedicated. Every other
    /// Intel name counts as integrated.
    /// </summary>
    private static readonly Regex ArcDiscrete = new Regex(@"\barc(\(tm\))?\s+(pro\s+)?[ab]\d{2,3}\b|\bxe\s+max\b", RegexOptions.IgnoreCase);
    private static readonly Regex AmdDiscrete = new Regex(@"\brx\s*\d|\brx\s+vega|radeon\s+(pro|vii)\b|firepro|\br[579]\s+\d{3}|\bhd\s+\d{4}\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Splits a "GPU Engine" counter instance name into pid (group 1), LUID pair (group 2) and
    /// engine type (group 3), for example
    /// "pid_1234_luid_0x00000000_0x0000c3a1_phys_0_eng_0_engtype_3D".
    /// </summary>
    private static readonly Regex Instance = new Regex(@"^pid_(\d+)_luid_(0x[0-9a-f]{8}_0x[0-9a-f]{8})_phys_\d+_eng_\d+_engtype_(.*)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The checks run in order and the first hit wins. NVIDIA is always dedicated. AMD names ending
    /// in "Graphics", or with a three-digit "M" model and no "rx", are integrated. Other AMD names
    /// matching discrete patterns are dedicated, and the remaining AMD cards fall back to VRAM of
    /// at most 2048 MB. For example, "Radeon 780M" is integrated by the second rule, while "RX
    /// 7600M XT" skips it and is dedicated. A VRAM of 0 never counts as integrated.
    /// </summary>
    internal static bool Integrated(string name, uint vendor, long vramMb)
    {
        var n = name ?? "";
        if (vendor == Nvidia) return false;
        if (vendor == Intel) return !ArcDiscrete.IsMatch(n);
        if (vendor == Amd)
        {
            if (Regex.IsMatch(n, @"graphics\s*$", RegexOptions.IgnoreCase)) return true;
            if (Regex.IsMatch(n, @"\b\d{3}m\b", RegexOptions.IgnoreCase) && !Regex.IsMatch(n, @"\brx\b", RegexOptions.IgnoreCase)) return true;
            if (AmdDiscrete.IsMatch(n)) return false;
            return vramMb > 0 && vramMb <= 2048;
        }
        return vramMb > 0 && vramMb <= 512;
    }

    /// <summary>
    /// True only when at least one integrated and at least one dedicated adapter are present. Null
    /// or empty gives false.
    /// </summary>
    internal static bool Hybrid(IList<GpuAdapter> adapters)
    {
        return adapters != null && adapters.Any(a => a.Integrated) && adapters.Any(a => !a.Integrated);
    }

    /// <summary>
    /// The high part comes first, and both parts are 8 lowercase hex digits. Casting high to uint
    /// prints a negative value as its two's-complement bits. For example, low 0xC3A1 and high 0
    /// give "0x00000000_0x0000c3a1".
    /// </summary>
    internal static string LuidKey(uint low, int high)
    {
        return "0x" + ((uint)high).ToString("x8") + "_0x" + low.ToString("x8");
    }

    /// <summary>
    /// Takes the single digit after "GpuPreference=", ignoring case. So "GpuPreference=2;" yields
    /// 2, and null, empty or unmatched data yields null.
    /// </summary>
    internal static int? Preference(string data)
    {
        var m = Regex.Match(data ?? "", @"GpuPreference\s*=\s*(\d)", RegexOptions.IgnoreCase);
        int v;
        return m.Success && int.TryParse(m.Groups[1].Value, out v) ? (int?)v : null;
    }

    /// <summary>
    /// Gives null on non-Windows, for a missing key or value, for non-string data, or on any
    /// exception. Callers therefore cannot tell "not set" from "unreadable".
    /// </summary>
    internal static int? ReadPreference(string exe)
    {
        if (string.IsNullOrEmpty(exe) || !App.IsWindows) return null;
        try
        {
            using (var k = global::Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PreferenceKey))
                return Preference(k != null ? k.GetValue(exe) as string : null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Works in two passes. The first sums values per LUID and engine type, skipping names that
    /// don't parse, other pids, NaN and negative samples. The second keeps, for each LUID, the
    /// busiest engine type. For example, 3D instances at 40 and 30 plus a copy engine at 10 on one
    /// LUID give 3D 70 and copy 10, so the LUID reports 70.
    /// </summary>
    internal static Dictionary<string, double> ByAdapter(IEnumerable<KeyValuePair<string, double>> instances, int pid)
    {
        var byEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in instances ?? Array.Empty<KeyValuePair<string, double>>())
        {
            var m = Instance.Match(kv.Key ?? "");
            if (!m.Success) continue;
            int p;
            if (!int.TryParse(m.Groups[1].Value, out p) || p != pid) continue;
            if (double.IsNaN(kv.Value) || kv.Value < 0) continue;
            // Both parts are lowercased so differently cased names merge. The LUID group holds
            // only hex digits, "0x" and "_", so Split('|')[0] always recovers it.
            var key = m.Groups[2].Value.ToLowerInvariant() + "|" + m.Groups[3].Value.ToLowerInvariant();
            double old;
            byEngine.TryGetValue(key, out old);
            byEngine[key] = old + kv.Value;
        }
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in byEngine)
        {
            var luid = kv.Key.Split('|')[0];
            double old;
            result.TryGetValue(luid, out old);
            // Summed instances can exceed 100, so each engine total is capped before the maximum
            // is taken.
            result[luid] = Math.Max(old, Math.Min(100, kv.Value));
        }
        return result;
    }

    /// <summary>
    /// Picks the LUID with the highest usage. Anything below 1% counts as idle and gives null, and
    /// so does a LUID that matches no adapter.
    /// </summary>
    internal static GpuAdapter Used(GpuReading r)
    {
        if (r == null || r.Usage == null || r.Usage.Count == 0) return null;
        var best = r.Usage.OrderByDescending(p => p.Value).First();
        if (best.Value < 1) return null;
        return r.Adapters.FirstOrDefault(a => string.Equals(a.Luid, best.Key, StringComparison.OrdinalIgnoreCase));
    }

    private static string Kind(GpuAdapter a, bool en)
    {
        return a.Integrated ? AppLanguage.Pick(en, "integrada", "integrated") : AppLanguage.Pick(en, "dedicada", "dedicated");
    }

    /// <summary>
    /// Checks in order: no adapters gives "info", and no dedicated card gives "info" naming the
    /// first adapter. If the game is running on a known adapter, the result is "bad" on integrated
    /// or "ok" on dedicated. Otherwise a hybrid PC without preference 2 gives "warn", a hybrid PC
    /// with it gives "ok", and a single dedicated card gives "ok".
    /// </summary>
    internal static GpuVerdict Verdict(GpuReading r, string game, bool notebook, bool en)
    {
        var v = new GpuVerdict { Status = "info" };
        if (r == null || r.Adapters.Count == 0)
        {
            v.Text = AppLanguage.Pick(en, "Não deu para ler as placas de vídeo deste PC.", "Could not read this PC's graphics cards.");
            return v;
        }
        // The first dedicated adapter in DXGI enumeration order is the one named in every message
        // below.
        var dgpu = r.Adapters.FirstOrDefault(a => !a.Integrated);
        var used = Used(r);
        if (dgpu == null)
        {
            v.Text = AppLanguage.Format(en, "O PC só tem a placa integrada ({0}): os jogos rodam nela, com desempenho limitado.",
                "This PC only has the integrated graphics ({0}): games run on it, with limited performance.", r.Adapters[0].Name);
            return v;
        }
        // A running game whose usage is under 1% or unmatched leaves used null, so it falls
        // through to the preference checks.
        if (r.Running && used != null)
        {
            if (used.Integrated)
            {
                v.Status = "bad"; v.SuggestPreference = true; v.ShowGuide = true;
                v.Text = AppLanguage.Format(en, "{0} está rodando na placa integrada ({1}), não na dedicada ({2}). Isso derruba o FPS.",
                    "{0} is running on the integrated graphics ({1}), not on the dedicated card ({2}). That cuts the FPS.", game, used.Name, dgpu.Name);
                return v;
            }
            v.Status = "ok";
            v.Text = AppLanguage.Format(en, "{0} está usando a placa {1} ({2}).", "{0} is using the {1} card ({2}).", game, Kind(used, en), used.Name);
            return v;
        }
        // Also true when Preference is null, so an unset or unreadable preference warns just like
        // a different value.
        if (Hybrid(r.Adapters) && !(r.Preference == 2))
        {
            v.Status = "warn"; v.SuggestPreference = true;
            v.Text = AppLanguage.Format(en, "PC com duas placas de vídeo: o Windows pode pôr {0} na integrada. Deixe o jogo preso na dedicada ({1}).",
                "PC with two graphics cards: Windows may put {0} on the integrated one. Lock the game to the dedicated card ({1}).", game, dgpu.Name);
            return v;
        }
        if (Hybrid(r.Adapters))
        {
            v.Status = "ok";
            v.Text = AppLanguage.Format(en, "O Windows está mandando {0} para a placa dedicada ({1}).", "Windows is sending {0} to the dedicated card ({1}).", game, dgpu.Name);
            return v;
        }
        v.Status = "ok";
        v.Text = AppLanguage.Format(en, "Placa de vídeo: {0}.", "Graphics card: {0}.", dgpu.Name);
        return v;
    }

    /// <summary>
    /// Applies only to desktop hybrids and returns null otherwise. It also returns null when the
    /// integrated adapters expose no outputs. With integrated outputs present it returns "warn" if
    /// the dedicated card has outputs too, and "bad" if it has none. For example, iGPU 1 output and
    /// dGPU 0 gives "bad".
    /// </summary>
    internal static string CableProblem(IList<GpuAdapter> adapters, bool notebook)
    {
        if (notebook || adapters == null || !Hybrid(adapters)) return null;
        int intOut = adapters.Where(a => a.Integrated).Sum(a => a.Outputs);
        int dOut = adapters.Where(a => !a.Integrated).Sum(a => a.Outputs);
        if (intOut == 0) return null;
        return dOut > 0 ? "warn" : "bad";
    }

    /// <summary>
    /// Returns fixed step lists joined with CRLF, one for notebooks and one for desktops. Only the
    /// desktop list includes the step about moving the monitor cable.
    /// </summary>
    internal static string GuideText(bool notebook, bool en)
    {
        if (notebook) return AppLanguage.Pick(en,
            "NOTEBOOK COM DUAS PLACAS\r\n1. Use o botão Usar a placa dedicada no CS2 (grava a preferência do Windows, com desfazer).\r\n2. Placa NVIDIA: Painel de Controle da NVIDIA → Gerenciar as configurações 3D → Configurações de programa → cs2.exe → Processador gráfico preferido: alto desempenho.\r\n3. Se o notebook tiver chave MUX, no app do fabricante (Armoury Crate, Lenovo Vantage, NitroSense/PredatorSense, OMEN Gaming Hub, Alienware Command Center, MSI Center) escolha o modo só placa dedicada (dGPU, Discrete ou Ultimate) e reinicie.\r\n4. Jogue na tomada: na bateria a placa dedicada perde desempenho.",
            "NOTEBOOK WITH TWO GRAPHICS CHIPS\r\n1. Use the Use the dedicated card in CS2 button (saves the Windows preference, with undo).\r\n2. NVIDIA card: NVIDIA Control Panel → Manage 3D settings → Program settings → cs2.exe → Preferred graphics processor: high-performance.\r\n3. If the notebook has a MUX switch, in the maker's app (Armoury Crate, Lenovo Vantage, NitroSense/PredatorSense, OMEN Gaming Hub, Alienware Command Center, MSI Center) pick the dedicated-only mode (dGPU, Discrete or Ultimate) and restart.\r\n4. Play plugged in: on battery the dedicated card loses performance.");
        return AppLanguage.Pick(en,
            "PC DE MESA\r\n1. Ligue o cabo do monitor na placa de vídeo: as saídas dela ficam mais embaixo na traseira do PC, deitadas. As saídas perto das portas USB são da placa-mãe.\r\n2. Depois disso, use o botão Usar a placa dedicada no CS2 (grava a preferência do Windows, com desfazer).\r\n3. Placa NVIDIA: Painel de Controle da NVIDIA → Gerenciar as configurações 3D → Configurações de programa → cs2.exe → Processador gráfico preferido: alto desempenho.",
            "DESKTOP PC\r\n1. Plug the monitor cable into the graphics card: its outputs are lower on the back of the PC, lying sideways. The outputs next to the USB ports belong to the motherboard.\r\n2. Then use the Use the dedicated card in CS2 button (saves the Windows preference, with undo).\r\n3. NVIDIA card: NVIDIA Control Panel → Manage 3D settings → Program settings → cs2.exe → Preferred graphics processor: high-performance.");
    }

    /// <summary>
    /// Mirrors DXGI_ADAPTER_DESC1 field for field. Reordering fields or changing sizes would
    /// misread every value after the change. The SIZE_T memory fields use UIntPtr so their width
    /// follows the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public UIntPtr DedicatedVideoMemory;
        public UIntPtr DedicatedSystemMemory;
        public UIntPtr SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// Methods are declared in IDXGIFactory1 vtable order, including the inherited ones, so that
    /// EnumAdapters1 lands in the right slot. Removing or reordering any of them would call the
    /// wrong native method.
    /// </summary>
    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFactory1
    {
        [PreserveSig] int SetPrivateData(ref Guid name, uint size, IntPtr data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, IntPtr unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint size, IntPtr data);
        [PreserveSig] int GetParent(ref Guid riid, out IntPtr parent);
        [PreserveSig] int EnumAdapters(uint index, out IntPtr adapter);
        [PreserveSig] int MakeWindowAssociation(IntPtr window, uint flags);
        [PreserveSig] int GetWindowAssociation(out IntPtr window);
        [PreserveSig] int CreateSwapChain(IntPtr device, IntPtr desc, out IntPtr swapChain);
        [PreserveSig] int CreateSoftwareAdapter(IntPtr module, out IntPtr adapter);
        [PreserveSig] int EnumAdapters1(uint index, [MarshalAs(UnmanagedType.Interface)] out IAdapter1 adapter);
    }

    /// <summary>
    /// The same vtable-order rule applies here. GetDesc1 must stay after the seven inherited and
    /// IDXGIAdapter methods.
    /// </summary>
    [ComImport]
    [Guid("29038f61-3839-4626-91fd-086879011a05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAdapter1
    {
        [PreserveSig] int SetPrivateData(ref Guid name, uint size, IntPtr data);
        [PreserveSig] int SetPrivateDataInterface(ref Guid name, IntPtr unknown);
        [PreserveSig] int GetPrivateData(ref Guid name, ref uint size, IntPtr data);
        [PreserveSig] int GetParent(ref Guid riid, out IntPtr parent);
        [PreserveSig] int EnumOutputs(uint index, out IntPtr output);
        [PreserveSig] int GetDesc(IntPtr desc);
        [PreserveSig] int CheckInterfaceSupport(ref Guid name, out long version);
        [PreserveSig] int GetDesc1(out AdapterDesc1 desc);
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IFactory1 factory);

    /// <summary>
    /// Returns an empty list off Windows or if the factory can't be created. It enumerates at most
    /// 16 adapters and stops at the first failed index. Adapters with the software flag (bit 2) or
    /// Microsoft's vendor ID are skipped.
    /// </summary>
    internal static List<GpuAdapter> Adapters()
    {
        var list = new List<GpuAdapter>();
        if (!App.IsWindows) return list;
        var iid = typeof(IFactory1).GUID;
        IFactory1 factory;
        if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == null) return list;
        try
        {
            for (uint i = 0; i < 16; i++)
            {
                IAdapter1 adapter;
                if (factory.EnumAdapters1(i, out adapter) < 0 || adapter == null) break;
                try
                {
                    AdapterDesc1 desc;
                    // Continue still runs the finally block below, so the adapter is released even
                    // when it is skipped.
                    if (adapter.GetDesc1(out desc) < 0) continue;
                    if ((desc.Flags & 2) != 0 || desc.VendorId == Microsoft) continue;
                    int outputs = 0;
                    for (uint j = 0; j < 16; j++)
                    {
                        IntPtr o;
                        // Outputs are counted, up to 16, only to feed CableProblem. Each raw
                        // output pointer is released immediately because it is never used.
                        if (adapter.EnumOutputs(j, out o) < 0 || o == IntPtr.Zero) break;
                        Marshal.Release(o);
                        outputs++;
                    }
                    // Shifting right by 20 converts bytes to MiB, so 8589934592 becomes 8192.
                    long vram = (long)desc.DedicatedVideoMemory.ToUInt64() >> 20;
                    var name = (desc.Description ?? "").Trim();
                    var luid = LuidKey(desc.LuidLow, desc.LuidHigh);
                    // An adapter with a LUID already in the list is dropped, keeping the first one
                    // seen.
                    if (list.Any(a => a.Luid == luid)) continue;
                    list.Add(new GpuAdapter { Name = name, Vendor = desc.VendorId, VramMb = vram, Luid = luid, Outputs = outputs, Integrated = Integrated(name, desc.VendorId, vram) });
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
        }
        finally { Marshal.ReleaseComObject(factory); }
        return list;
    }

    /// <summary>
    /// Opens a read-only counter for each "GPU Engine" instance of this pid, at most 256. Counters
    /// that fail to open are skipped. Each counter is disposed in the finally block.
    /// </summary>
    internal static Dictionary<string, double> ProcessUsage(int pid)
    {
        if (!App.IsWindows) return new Dictionary<string, double>();
        var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
            .Where(n => n.StartsWith("pid_" + pid.ToString(CultureInfo.InvariantCulture) + "_", StringComparison.OrdinalIgnoreCase))
            .Take(256).ToList();
        var counters = new List<PerformanceCounter>();
        try
        {
            foreach (var n in names)
            {
                try
                {
                    var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true);
                    // The first NextValue only primes the rate counter. The value read after the
                    // sleep covers the 1.2 s in between, so the call blocks the calling thread for
                    // that long.
                    c.NextValue();
                    counters.Add(c);
                }
                catch { }
            }
            Thread.Sleep(1200);
            var values = new List<KeyValuePair<string, double>>();
            foreach (var c in counters)
            {
                try { values.Add(new KeyValuePair<string, double>(c.InstanceName, c.NextValue())); }
                catch { }
            }
            return ByAdapter(values, pid);
        }
        finally
        {
            foreach (var c in counters) c.Dispose();
        }
    }

    /// <summary>
    /// Each step is wrapped in its own try, so a failure leaves that part at its default while the
    /// rest is still filled in. When several processes share the name, the one with the largest
    /// working set is chosen, and an unreadable working set counts as 0. Usage is sampled only when
    /// a process was found.
    /// </summary>
    internal static GpuReading Read(string processName, string exe)
    {
        var r = new GpuReading();
        try { r.Adapters = Adapters(); } catch { }
        r.Preference = ReadPreference(exe);
        int pid = 0;
        try
        {
            var procs = Process.GetProcessesByName(processName);
            if (procs.Length > 0) pid = procs.OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0L; } }).First().Id;
            foreach (var p in procs) p.Dispose();
        }
        catch { }
        r.Running = pid != 0;
        if (pid != 0)
        {
            try { r.Usage = ProcessUsage(pid); } catch { }
        }
        return r;
    }
}
