using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Sensores do hardware: clock efetivo da CPU, uso e memória de cada placa de vídeo e atividade
/// dos discos pelos contadores do Windows (FastHardwareCounters), as placas pelo DXGI (GpuUsage) e
/// as temperaturas pelos sensores que o LibreHardwareMonitor/OpenHardwareMonitor publicam no WMI.
/// O Windows sozinho não publica temperatura: sem um desses programas abertos elas ficam null.
/// </summary>
internal static class HardwareTelemetry
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly object Gate = new object();
    static readonly FastHardwareCounters Counters = new FastHardwareCounters();
    static List<GpuAdapter> adapters;

    static readonly Regex EngineInstance = new Regex(@"luid_(0x[0-9a-f]{8}_0x[0-9a-f]{8})_phys_\d+_eng_\d+_engtype_(.*)$", RegexOptions.IgnoreCase);
    static readonly Regex LuidInstance = new Regex(@"luid_(0x[0-9a-f]{8}_0x[0-9a-f]{8})", RegexOptions.IgnoreCase);

    /// <summary>Namespaces dos monitores de hardware: Libre antes de Open.</summary>
    internal static readonly string[] MonitorNamespaces = { "root\\LibreHardwareMonitor", "root\\OpenHardwareMonitor" };

    /// <summary>
    /// Uma leitura dos sensores. Fora do Windows devolve a leitura vazia com a nota; falhas de uma
    /// fonte só deixam os campos dela em null.
    /// </summary>
    internal static HardwareTelemetrySnapshot Read(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var watch = Stopwatch.StartNew();
        var s = new HardwareTelemetrySnapshot { SampledAtUtc = DateTime.UtcNow };
        if (!App.IsWindows)
        {
            s.Note = AppLanguage.T("Sensores de hardware só são lidos no Windows.");
            s.CollectionMilliseconds = watch.Elapsed.TotalMilliseconds;
            return s;
        }
        // The counters object is not thread-safe, and the benchmark sampler may read while the
        // window refreshes.
        lock (Gate)
        {
            CpuClock(s, Counters.ReadCpu(token));
            if (adapters == null)
            {
                try { adapters = GpuUsage.Adapters(); } catch { adapters = new List<GpuAdapter>(); }
            }
            foreach (var a in adapters)
                s.Gpus.Add(new GpuTelemetry { Identity = a.Luid, Vendor = a.Vendor, Name = a.Name, TotalMemoryBytes = a.VramMb > 0 ? a.VramMb << 20 : (long?)null, Source = "DXGI" });
            // The background sample is the one collected on the previous call (null on the first
            // call, or when it is older than 5 s).
            var sample = Counters.ReadBackground(token);
            if (sample != null)
            {
                s.PerformanceCountersSampledAtUtc = sample.SampledAtUtc;
                GpuLoad(s, sample);
                Disks(s, sample);
            }
        }
        Sensors(s, token);
        if (s.CpuTemperatureCelsius == null)
            s.Note = AppLanguage.T("Temperatura: o Windows não publica os sensores. Com o LibreHardwareMonitor aberto como administrador, eles aparecem aqui.");
        s.CollectionMilliseconds = watch.Elapsed.TotalMilliseconds;
        return s;
    }

    /// <summary>
    /// Clock efetivo = frequência nominal × % de desempenho. A instância "_Total" vale para o
    /// processador inteiro; sem ela, a média dos núcleos.
    /// </summary>
    static void CpuClock(HardwareTelemetrySnapshot s, List<Dictionary<string, object>> rows)
    {
        var clocks = new List<KeyValuePair<string, double>>();
        foreach (var r in rows)
        {
            double? f = Number(FanMonitor.Val(r, "ProcessorFrequency")), p = Number(FanMonitor.Val(r, "PercentProcessorPerformance"));
            if (f == null || f.Value <= 0) continue;
            clocks.Add(new KeyValuePair<string, double>(FanMonitor.Text(r, "Name"), p == null ? f.Value : f.Value * p.Value / 100));
        }
        if (clocks.Count == 0) return;
        var total = clocks.Where(c => c.Key == "_Total").ToList();
        var cores = clocks.Where(c => !c.Key.EndsWith("_Total", StringComparison.OrdinalIgnoreCase)).ToList();
        s.CpuClockMhz = Math.Round(total.Count > 0 ? total[0].Value : (cores.Count > 0 ? cores : clocks).Average(c => c.Value));
        s.CpuClockSource = "Processor Information";
    }

    /// <summary>
    /// Uso de cada placa como no Gerenciador de Tarefas: por tipo de motor soma todos os
    /// processos (teto 100) e a placa fica com o tipo mais ocupado.
    /// </summary>
    static void GpuLoad(HardwareTelemetrySnapshot s, FastHardwareCounters.Sample sample)
    {
        var byEngine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in sample.Engines)
        {
            var m = EngineInstance.Match(FanMonitor.Text(r, "Name"));
            double? v = Number(FanMonitor.Val(r, "UtilizationPercentage"));
            if (!m.Success || v == null) continue;
            var key = m.Groups[1].Value.ToLowerInvariant() + "|" + m.Groups[2].Value.ToLowerInvariant();
            double old;
            byEngine.TryGetValue(key, out old);
            byEngine[key] = old + v.Value;
        }
        var memory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in sample.Memory)
        {
            var m = LuidInstance.Match(FanMonitor.Text(r, "Name"));
            double? v = Number(FanMonitor.Val(r, "DedicatedUsage"));
            if (!m.Success || v == null) continue;
            double old;
            memory.TryGetValue(m.Groups[1].Value, out old);
            memory[m.Groups[1].Value] = old + v.Value;
        }
        foreach (var g in s.Gpus)
        {
            var loads = byEngine.Where(p => p.Key.StartsWith(g.Identity + "|", StringComparison.OrdinalIgnoreCase)).Select(p => Math.Min(100, p.Value)).ToList();
            if (loads.Count > 0) g.UsagePercent = Math.Round(loads.Max(), 1);
            double used;
            if (memory.TryGetValue(g.Identity, out used)) g.UsedMemoryBytes = (long)used;
        }
    }

    static void Disks(HardwareTelemetrySnapshot s, FastHardwareCounters.Sample sample)
    {
        foreach (var r in sample.Disks)
        {
            var name = FanMonitor.Text(r, "Name");
            if (name == "_Total") continue;
            double? idle = Number(FanMonitor.Val(r, "PercentIdleTime"));
            s.Disks.Add(new DiskTelemetry
            {
                Name = name,
                // Idle time can read slightly above 100; busy is clamped to 0-100.
                BusyPercent = idle == null ? (double?)null : Math.Round(Math.Max(0, Math.Min(100, 100 - idle.Value)), 1),
                ReadBytesPerSecond = Number(FanMonitor.Val(r, "DiskReadBytesPersec")),
                WriteBytesPerSecond = Number(FanMonitor.Val(r, "DiskWriteBytesPersec")),
            });
        }
    }

    /// <summary>
    /// Temperaturas e clocks da placa de vídeo pelos sensores do monitor de hardware. A CPU fica
    /// com o sensor do encapsulamento (Package/Tctl/Tdie) ou, sem ele, o mais quente dela.
    /// </summary>
    static void Sensors(HardwareTelemetrySnapshot s, CancellationToken token)
    {
        foreach (var ns in MonitorNamespaces)
        {
            List<Dictionary<string, object>> hardware, sensors;
            try
            {
                hardware = Query(ns, "SELECT Identifier,Name,HardwareType FROM Hardware", token);
                if (hardware.Count == 0) continue;
                sensors = Query(ns, "SELECT Parent,Name,SensorType,Value FROM Sensor WHERE SensorType='Temperature' OR SensorType='Clock'", token);
            }
            catch (OperationCanceledException) { throw; }
            catch { continue; }
            string source = ns.Substring(5);
            foreach (var h in hardware)
            {
                string id = FanMonitor.Text(h, "Identifier");
                string device = FanMonitor.Text(h, "Name");
                string type = FanMonitor.Text(h, "HardwareType");
                var local = sensors.Where(x => FanMonitor.Text(x, "Parent") == id).ToList();
                var temps = new List<TemperatureTelemetry>();
                foreach (var x in local.Where(x => FanMonitor.Text(x, "SensorType") == "Temperature"))
                {
                    double? c = Number(FanMonitor.Val(x, "Value"));
                    // A sensor reading 0 or less is an unconnected header, not a temperature.
                    if (c == null || c.Value <= 0) continue;
                    temps.Add(new TemperatureTelemetry { Name = Convert.ToString(FanMonitor.Val(x, "Name"), Inv), Device = device, Group = type, Celsius = Math.Round(c.Value, 1), Source = source, SampledAtUtc = s.SampledAtUtc });
                }
                s.Temperatures.AddRange(temps);
                if (type.StartsWith("cpu", StringComparison.OrdinalIgnoreCase) && temps.Count > 0 && s.CpuTemperatureCelsius == null)
                {
                    var package = temps.FirstOrDefault(t => Regex.IsMatch(t.Name ?? "", "package|tctl|tdie", RegexOptions.IgnoreCase));
                    s.CpuTemperatureCelsius = (package ?? temps.OrderByDescending(t => t.Celsius).First()).Celsius;
                    s.CpuTemperatureSource = source + " · " + device;
                }
                else if (type.StartsWith("gpu", StringComparison.OrdinalIgnoreCase))
                {
                    // The sensor card is matched to a DXGI adapter by name; a card only the monitor
                    // sees is listed on its own.
                    var gpu = s.Gpus.FirstOrDefault(g => Same(g.Name, device));
                    if (gpu == null) { gpu = new GpuTelemetry { Name = device, Source = source }; s.Gpus.Add(gpu); }
                    var core = temps.FirstOrDefault(t => (t.Name ?? "").IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0) ?? temps.FirstOrDefault();
                    if (core != null) gpu.TemperatureCelsius = core.Celsius;
                    foreach (var x in local.Where(x => FanMonitor.Text(x, "SensorType") == "Clock"))
                    {
                        string label = FanMonitor.Text(x, "Name");
                        double? mhz = Number(FanMonitor.Val(x, "Value"));
                        if (label.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 && gpu.CoreClockMhz == null) gpu.CoreClockMhz = mhz;
                        else if (label.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0 && gpu.MemoryClockMhz == null) gpu.MemoryClockMhz = mhz;
                    }
                }
            }
            // The first namespace that published temperatures wins, as in FanMonitor.
            if (s.Temperatures.Count > 0) break;
        }
    }

    static bool Same(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Linhas de uma consulta WMI como dicionários (nome da propriedade → valor). Cada consulta
    /// espera no máximo 5 s. Lança quando o namespace ou a classe não existem (e, fora do Windows,
    /// sempre); o cancelamento passa como OperationCanceledException.
    /// </summary>
    internal static List<Dictionary<string, object>> Query(string wmiNamespace, string wql, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var rows = new List<Dictionary<string, object>>();
        using (var searcher = new ManagementObjectSearcher(wmiNamespace, wql))
        {
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            using (var results = searcher.Get())
            foreach (ManagementBaseObject o in results)
            {
                using (o)
                {
                    token.ThrowIfCancellationRequested();
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                    rows.Add(row);
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// Número de um valor do WMI ou do texto de uma ferramenta (formato invariável). Null para
    /// vazio, texto que não é número ("[N/A]"), NaN e infinito.
    /// </summary>
    internal static double? Number(object value)
    {
        if (value == null) return null;
        double d;
        if (value is string)
        {
            if (!double.TryParse(((string)value).Trim(), NumberStyles.Float, Inv, out d)) return null;
        }
        else
        {
            try { d = Convert.ToDouble(value, Inv); } catch { return null; }
        }
        return double.IsNaN(d) || double.IsInfinity(d) ? (double?)null : d;
    }

    /// <summary>
    /// Campos de uma linha CSV sem aspas (como o nvidia-smi entrega), cada um sem espaços nas
    /// pontas.
    /// </summary>
    internal static List<string> Csv(string line)
    {
        return (line ?? "").Split(',').Select(f => f.Trim()).ToList();
    }
}
