/*
 * Measures DPC and ISR latency over a fixed time by running a kernel trace on a background thread
 * while polling raw per-core processor counters through WMI about once a second. Measure starts
 * the trace, takes a first counter snapshot, and keeps the peak per-core DPC and interrupt
 * percentages between successive snapshots. It then computes whole-run per-core figures from the
 * first and last snapshots. After cancelling and joining the trace thread, it copies the traced
 * totals, histogram and driver list into one LatencyResult. Verdict, Advice and Report turn that
 * result into text, grading the worst single routine against the 500 µs and 1000 µs thresholds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Per-driver totals taken from the trace; Measure sorts the list by MaxUs and then TotalMs, and
/// Report prints one line per entry.
/// </summary>
public class LatencyDriver
{
    public string Driver { get; set; }
    public long Dpcs { get; set; }
    public long Isrs { get; set; }
    public double MaxDpcUs { get; set; }
    public double MaxIsrUs { get; set; }
    public double TotalMs { get; set; }
    /// <summary>
    /// Computed on every read rather than stored, so it always follows the two maxima above.
    /// </summary>
    public double MaxUs { get { return Math.Max(MaxDpcUs, MaxIsrUs); } }
}

/// <summary>
/// Per-core figures that Cores derives from two raw snapshots; both percentages are clamped to the
/// range 0 to 100.
/// </summary>
public class LatencyCore
{
    public string Core { get; set; }
    public double DpcPercent { get; set; }
    public double InterruptPercent { get; set; }
    public double InterruptsPerSecond { get; set; }
    public double DpcsPerSecond { get; set; }
}

/// <summary>
/// Filled by Measure: the trace fields come from the trace thread, while Cores, the peak
/// percentages and CounterError come from WMI polling.
/// </summary>
public class LatencyResult
{
    public DateTime StartedUtc { get; set; }
    public double Seconds { get; set; }
    public string TraceError { get; set; }
    public string CounterError { get; set; }
    public long Dpcs { get; set; }
    public long Isrs { get; set; }
    public long Discarded { get; set; }
    public long EventsLost { get; set; }
    public double MaxDpcUs { get; set; }
    public double MaxIsrUs { get; set; }
    public long[] Buckets { get; set; }
    public List<LatencyDriver> Drivers { get; set; }
    public List<LatencyCore> Cores { get; set; }
    public double PeakCoreDpcPercent { get; set; }
    public double PeakCoreInterruptPercent { get; set; }

    public LatencyResult()
    {
        Drivers = new List<LatencyDriver>();
        Cores = new List<LatencyCore>();
        // One slot more than there are edges, because Bucket returns BucketEdges.Length for values
        // at or above the last edge, which gives 7 slots for 6 edges.
        Buckets = new long[LatencyLab.BucketEdges.Length + 1];
    }
}

/// <summary>
/// One row of cumulative raw counters for one core; the values mean something only as differences
/// between two reads of the same core.
/// </summary>
public class LatencyRaw
{
    public string Core { get; set; }
    public ulong DpcTime { get; set; }
    public ulong InterruptTime { get; set; }
    public ulong Interrupts { get; set; }
    public ulong DpcsQueued { get; set; }
    /// <summary>
    /// Sys100Ns is the 100 ns timestamp used as the denominator for the percentage counters, while
    /// PerfTime divided by PerfFrequency gives elapsed seconds for the per-second rates.
    /// </summary>
    public ulong Sys100Ns { get; set; }
    public ulong PerfTime { get; set; }
    public ulong PerfFrequency { get; set; }
}

static class LatencyLab
{
    internal const string Page = "Latência do sistema";

    // DPC/ISR acima disso já provocam estalos em áudio de baixa latência e jogos
    // competitivos. Acima de 1 ms é o que o Windows considera problema sério.
    internal const double Attention = 500d;
    internal const double Problem = 1000d;

    /// <summary>
    /// Ascending upper bounds in microseconds; Bucket and BucketName both rely on the ascending
    /// order, and the Buckets array size follows from the length.
    /// </summary>
    internal static readonly double[] BucketEdges = { 50d, 100d, 250d, 500d, 1000d, 2000d };
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Gancho de teste: quando nulos (caminho normal) as leituras usam o Windows de verdade.
    internal static Func<List<LatencyRaw>> TestRaw;
    /// <summary>
    /// Receives the measurement duration and the linked token, so a test can simulate the trace
    /// thread, including its cancellation.
    /// </summary>
    internal static Func<TimeSpan, CancellationToken, LatencyResult> TestTrace;

    /// <summary>
    /// Returns the index of the first edge strictly above the value. For example, 100 gives 2,
    /// since it is not below 50 or 100 but is below 250, and 5000 gives 6, the overflow slot.
    /// </summary>
    internal static int Bucket(double us)
    {
        for (int i = 0; i < BucketEdges.Length; i++)
        {
            if (us < BucketEdges[i])
            {
                return i;
            }
        }
        return BucketEdges.Length;
    }

    /// <summary>
    /// Labels match Bucket's indices: 0 gives "&lt; 50 µs", 2 gives "100–250 µs", and 6 gives "≥
    /// 2000 µs".
    /// </summary>
    internal static string BucketName(int i)
    {
        if (i == 0)
        {
            return "< " + BucketEdges[0] + " µs";
        }
        if (i >= BucketEdges.Length)
        {
            return "≥ " + BucketEdges[BucketEdges.Length - 1] + " µs";
        }
        return BucketEdges[i - 1] + "–" + BucketEdges[i] + " µs";
    }

    // Duração de um evento em microssegundos a partir do QueryPerformanceCounter.
    // Períodos implausíveis (perda de evento desalinhando start/end) retornam null.
    internal static double? DurationUs(long start, long end, long frequency)
    {
        // A non-positive frequency would divide by zero or flip the sign, and a reversed pair
        // can't be a real duration.
        if (frequency <= 0L || end < start)
        {
            return null;
        }
        // For example, 10,000 ticks at a frequency of 10,000,000 gives 1000 µs.
        double us = (end - start) * 1000000d / frequency;
        // Anything longer than one second is treated as a misaligned start and end pair and
        // dropped.
        return us > 1000000d ? null : (double?)us;
    }

    // O driver é o módulo na bases mais alta que não está acima do endereço.
    internal static string DriverAt(ulong address, ulong[] sortedBases, string[] names)
    {
        // Requires sortedBases in ascending order and names to be the same length and
        // index-aligned with it.
        if (sortedBases == null || sortedBases.Length == 0 || address < sortedBases[0])
        {
            return "desconhecido";
        }
        int lo = 0;
        int hi = sortedBases.Length - 1;
        while (lo < hi)
        {
            // The mid rounds up so that lo = mid always moves forward; rounding down would loop
            // forever once hi = lo + 1. With bases 0x1000, 0x5000, 0x9000 and address 0x6000, mid
            // 1 sets lo to 1, then mid 2 sets hi to 1, and names[1] is returned.
            int mid = (lo + hi + 1) / 2;
            if (sortedBases[mid] <= address)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return string.IsNullOrEmpty(names[lo]) ? "desconhecido" : names[lo];
    }

    /// <summary>
    /// Pairs the snapshots by core name; a core missing from the earlier snapshot, or one whose
    /// timestamps did not advance, is skipped instead of producing zero or infinite figures.
    /// </summary>
    internal static List<LatencyCore> Cores(IList<LatencyRaw> before, IList<LatencyRaw> after)
    {
        List<LatencyCore> result = new List<LatencyCore>();
        foreach (LatencyRaw a in after)
        {
            LatencyRaw b = before.FirstOrDefault(x => x.Core == a.Core);
            if (b == null)
            {
                continue;
            }
            // For example, DpcTime rising by 50,000 while Sys100Ns rises by 10,000,000 gives
            // Pct(50,000, 10,000,000) = 0.5%.
            double dSys = a.Sys100Ns > b.Sys100Ns ? a.Sys100Ns - b.Sys100Ns : 0d;
            // Elapsed seconds for the rate counters; for example, 2,000 more interrupts over 0.5 s
            // gives 4,000 interrupts per second.
            double dPerf = a.PerfTime > b.PerfTime && a.PerfFrequency > 0UL
                ? (double)(a.PerfTime - b.PerfTime) / a.PerfFrequency : 0d;
            if (dSys <= 0d || dPerf <= 0d)
            {
                continue;
            }
            result.Add(new LatencyCore
            {
                Core = a.Core,
                DpcPercent = Pct(Delta(a.DpcTime, b.DpcTime), dSys),
                InterruptPercent = Pct(Delta(a.InterruptTime, b.InterruptTime), dSys),
                InterruptsPerSecond = Delta(a.Interrupts, b.Interrupts) / dPerf,
                DpcsPerSecond = Delta(a.DpcsQueued, b.DpcsQueued) / dPerf
            });
        }
        return result;
    }

    /// <summary>
    /// A counter that went backwards counts as 0 instead of wrapping around to a huge unsigned
    /// value.
    /// </summary>
    private static double Delta(ulong a, ulong b)
    {
        return a >= b ? a - b : 0d;
    }

    private static double Pct(double part, double whole)
    {
        // Clamps to 0 to 100, so counter jitter can't report more than a full core.
        return Math.Max(0d, Math.Min(100d, part * 100d / whole));
    }

    internal static string Verdict(LatencyResult r)
    {
        // The no-trace message is used only when the trace produced no events at all; partial
        // events with an error are still graded.
        if (r.TraceError != null && r.Dpcs + r.Isrs == 0)
        {
            return AppLanguage.T("Sem rastreamento do kernel: só a carga média dos contadores foi medida (não diz qual driver).");
        }
        // The thresholds are inclusive: exactly 1000 µs is a problem, and exactly 500 µs is
        // attention.
        double peak = Math.Max(r.MaxDpcUs, r.MaxIsrUs);
        if (peak >= Problem)
        {
            return AppLanguage.T("PROBLEMA PROVÁVEL: rotina de driver acima de 1 ms. Isso causa estalos no áudio e engasgos. Veja o driver no topo da lista.");
        }
        if (peak >= Attention)
        {
            return AppLanguage.T("ATENÇÃO: picos entre 0,5 e 1 ms. Normalmente imperceptível; relevante para áudio em tempo real e jogos competitivos.");
        }
        return AppLanguage.T("BOM: nenhuma rotina de driver passou de 0,5 ms durante a medição.");
    }

    internal static string Advice(string driver)
    {
        // Matching is by lowercase prefix, and the first matching group wins, so order matters;
        // for example "ndis.sys" lands in the network stack group. A null driver becomes empty and
        // falls through to the third-party advice.
        string d = (driver ?? "").ToLowerInvariant();
        Func<string[], bool> has = names => names.Any(n => d.StartsWith(n));
        if (has(new[] { "nvlddmkm" })) { return "Vídeo NVIDIA: atualize ou reinstale o driver pela fonte oficial (página Drivers)."; }
        if (has(new[] { "amdkmdag", "atikmdag", "amdkmpfd" })) { return "Vídeo AMD: atualize ou reinstale o driver pela fonte oficial (página Drivers)."; }
        if (has(new[] { "igdkmd", "igfx" })) { return "Vídeo Intel: atualize o driver pela Intel ou pelo fabricante do PC."; }
        if (has(new[] { "dxgkrnl", "dxgmms" })) { return "Kernel gráfico do Windows: costuma refletir o driver de vídeo; atualize-o."; }
        if (has(new[] { "ndis", "tcpip", "netio", "wfplwfs", "pacer" })) { return "Pilha de rede do Windows: o atraso vem do adaptador de rede; atualize o driver da placa e, em Wi-Fi, prefira cabo para jogar."; }
        if (has(new[] { "netwtw", "netwbw", "netwlv", "athw", "qcamain", "bcmwl", "rtwlane", "mtkwl" })) { return "Wi-Fi: a varredura de redes gera picos; atualize o driver e, para jogar, use cabo."; }
        if (has(new[] { "rt640", "rtux", "rtnic", "e1d", "e1r", "e1i", "e2f", "killer", "l1c", "bxvbd" })) { return "Rede cabeada: atualize o driver do fabricante do chip/placa-mãe."; }
        if (has(new[] { "storport", "stornvme", "storahci", "iastor", "amdsata", "nvme", "secnvme", "disk.sys", "classpnp" })) { return "Armazenamento: atualize o driver do controlador (chipset) e o firmware do SSD."; }
        if (has(new[] { "usbxhci", "usbport", "usbhub", "ucx01000", "usbccgp" })) { return "USB: troque a porta, desconecte o que não usa; periféricos com polling alto aumentam interrupções."; }
        if (has(new[] { "hdaudbus", "portcls", "rtkvhd", "rtkvhda", "nvhda", "atihdw", "intcaudiobus", "ks.sys" })) { return "Áudio: atualize o driver de áudio (fabricante do PC ou do chip)."; }
        if (has(new[] { "acpi", "intelppm", "amdppm", "processr" })) { return "Energia/ACPI: picos ligados a estados de energia da CPU; teste o plano Alto desempenho e confira atualização de BIOS."; }
        if (has(new[] { "wdf01000" })) { return "Framework de drivers (KMDF): o driver real é outro, de terceiros, que usa o framework; veja os demais da lista."; }
        if (has(new[] { "ntoskrnl", "hal.dll" })) { return "Kernel do Windows (temporizadores): valores altos costumam vir de gerenciamento de energia."; }
        // An exact comparison works because DriverAt returns this literal, which lowercasing
        // leaves unchanged.
        if (d == "desconhecido") { return "Endereço sem driver identificado (o app precisa rodar como administrador para ler os endereços)."; }
        return "Driver de terceiro: identifique o dispositivo na página Drivers e atualize pela fonte oficial.";
    }

    /// <summary>
    /// Report has up to six kinds of sections: a header and verdict, trace statistics, any trace
    /// error, a counter summary or counter error, up to 15 drivers, and a closing note.
    /// </summary>
    internal static string Report(LatencyResult r)
    {
        StringBuilder text = new StringBuilder();
        Func<string, string> L = AppLanguage.T;
        // Seconds uses the invariant culture, while the start time is converted to local time for
        // display.
        text.AppendLine(L("LATÊNCIA DO SISTEMA (DPC/ISR)") + " · " + r.Seconds.ToString("0", Inv) + " s · " + r.StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        text.AppendLine(Verdict(r));
        // Trace statistics appear whenever the trace did not fail or still produced events,
        // mirroring the condition in Verdict.
        if (r.TraceError == null || r.Dpcs + r.Isrs > 0)
        {
            text.AppendLine(L("DPC: maior execução") + " " + Us(r.MaxDpcUs) + " · " + r.Dpcs.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + L("execuções")
                + " · ISR: " + L("maior execução") + " " + Us(r.MaxIsrUs) + " · " + r.Isrs.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + L("execuções"));
            text.AppendLine(L("Distribuição:") + " " + string.Join(" · ", Enumerable.Range(0, r.Buckets.Length).Select(i => BucketName(i) + ": " + r.Buckets[i].ToString("N0", System.Globalization.CultureInfo.CurrentCulture))));
            if (r.EventsLost > 0)
            {
                text.AppendLine(L("Eventos perdidos pelo Windows durante a medição:") + " " + r.EventsLost + " " + L("(os máximos continuam válidos; as contagens ficam um pouco abaixo)."));
            }
        }
        if (r.TraceError != null)
        {
            text.AppendLine(L("Rastreamento do kernel:") + " " + r.TraceError);
        }
        if (r.Cores.Count > 0)
        {
            // The busiest core is chosen by combined whole-run percentage, so it can differ from
            // the core that held the interval peaks printed next to it.
            LatencyCore worst = r.Cores.OrderByDescending(c => c.DpcPercent + c.InterruptPercent).First();
            text.AppendLine(L("Contadores do Windows: pico de DPC") + " " + r.PeakCoreDpcPercent.ToString("0.00", Inv) + "% " + L("e de interrupção") + " " + r.PeakCoreInterruptPercent.ToString("0.00", Inv) + "% "
                + L("num núcleo · núcleo mais ocupado:") + " " + worst.Core + " (" + worst.InterruptsPerSecond.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + L("interrupções/s") + ")");
        }
        else if (r.CounterError != null)
        {
            text.AppendLine(L("Contadores do Windows:") + " " + r.CounterError);
        }
        // Relies on Measure having sorted the drivers by maximum and then total, so the 15 shown
        // are the worst.
        foreach (LatencyDriver d in r.Drivers.Take(15))
        {
            text.AppendLine("  " + d.Driver + " · " + L("máx.") + " " + Us(d.MaxUs) + " · DPC " + d.Dpcs.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " · ISR " + d.Isrs.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " · "
                + L("total") + " " + d.TotalMs.ToString("0.0", Inv) + " ms · " + L(Advice(d.Driver)));
        }
        text.AppendLine(L("Isto mede drivers segurando a CPU; não é a latência de entrada (clique → imagem), que só se mede com hardware."));
        return text.ToString();
    }

    /// <summary>
    /// Rounds to whole microseconds using the invariant culture.
    /// </summary>
    internal static string Us(double us)
    {
        return us.ToString("0", Inv) + " µs";
    }

    /// <summary>
    /// A single WMI query over the raw processor-information counters, with a 5 s timeout; a WMI
    /// failure is thrown to the caller, which Measure records as CounterError.
    /// </summary>
    internal static List<LatencyRaw> ReadRaw()
    {
        if (TestRaw != null)
        {
            return TestRaw();
        }
        List<LatencyRaw> list = new List<LatencyRaw>();
        using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\cimv2", "SELECT Name,PercentDPCTime,PercentInterruptTime,InterruptsPersec,DPCsQueuedPersec,Timestamp_Sys100NS,Timestamp_PerfTime,Frequency_PerfTime FROM Win32_PerfRawData_Counters_ProcessorInformation"))
        {
            s.Options.Timeout = TimeSpan.FromSeconds(5);
            using (ManagementObjectCollection col = s.Get())
            {
                foreach (ManagementObject o in col)
                {
                    // Disposes each returned management object as soon as its row is copied.
                    using (o)
                    {
                        string name = Convert.ToString(o["Name"]);
                        // As linhas _Total não pertencem a um núcleo real.
                        if (string.IsNullOrEmpty(name) || name.EndsWith("_Total", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        list.Add(new LatencyRaw
                        {
                            Core = name,
                            DpcTime = U(o["PercentDPCTime"]),
                            InterruptTime = U(o["PercentInterruptTime"]),
                            Interrupts = U(o["InterruptsPersec"]),
                            DpcsQueued = U(o["DPCsQueuedPersec"]),
                            Sys100Ns = U(o["Timestamp_Sys100NS"]),
                            PerfTime = U(o["Timestamp_PerfTime"]),
                            PerfFrequency = U(o["Frequency_PerfTime"])
                        });
                    }
                }
            }
        }
        return list;
    }

    private static ulong U(object v)
    {
        // Null or unconvertible values become 0, so one bad property doesn't drop the row; a zero
        // timestamp later makes Cores skip that core.
        try { return v == null ? 0UL : Convert.ToUInt64(v, Inv); }
        catch { return 0UL; }
    }

    /// <summary>
    /// Blocks the caller for the given duration or until the token is cancelled; progress is called
    /// on the caller's thread.
    /// </summary>
    internal static LatencyResult Measure(TimeSpan duration, CancellationToken token, Action<string> progress)
    {
        LatencyResult result = new LatencyResult { StartedUtc = DateTime.UtcNow };
        Stopwatch watch = Stopwatch.StartNew();
        // Written by the trace thread and read only after Join, so the main thread sees a finished
        // value.
        LatencyResult traced = null;
        Thread thread = null;

        // Rastreamento de DPC/ISR roda em thread própria e é cancelado quando o tempo
        // acaba, inclusive se algo mais falhar.
        CancellationTokenSource traceCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        thread = new Thread(delegate()
        {
            // Any exception becomes a TraceError result, so the thread never ends with an
            // unhandled exception.
            try { traced = TestTrace != null ? TestTrace(duration, traceCancel.Token) : KernelTrace.Run(duration, traceCancel.Token); }
            catch (Exception ex) { traced = new LatencyResult { TraceError = ex.Message }; }
        });
        // A background thread does not keep the process alive if the Join below times out.
        thread.IsBackground = true;
        thread.Name = "BelmeLix DPC/ISR";
        thread.Start();

        List<LatencyRaw> firstCounters = null;
        List<LatencyRaw> previous = null;
        try
        {
            try
            {
                // If the first read fails, previous stays null: polling is skipped, but the loop
                // still waits out the duration for the trace.
                firstCounters = ReadRaw();
                previous = firstCounters;
            }
            catch (Exception ex)
            {
                result.CounterError = ex.Message;
            }

            // Cancelling the token signals its wait handle, so the WaitOne below returns at once
            // and the loop exits early.
            while (watch.Elapsed < duration && !token.IsCancellationRequested)
            {
                // Each wait is capped at 1000 ms and floored at 1 ms. Progress is
                // therefore reported about once per second, and the last slice ends near the
                // deadline. With 2.4 s left the waits are 1000, 1000 and about 400 ms.
                token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(1000d, Math.Max(1, (duration - watch.Elapsed).TotalMilliseconds))));
                if (progress != null)
                {
                    // Elapsed is capped at the duration so the display never shows, for example,
                    // 31 / 30 s.
                    progress(AppLanguage.T("Medindo DPC/ISR…") + " " + Math.Min(watch.Elapsed.TotalSeconds, duration.TotalSeconds).ToString("0", Inv) + " / " + duration.TotalSeconds.ToString("0", Inv) + " s");
                }
                if (previous != null)
                {
                    try
                    {
                        List<LatencyRaw> current = ReadRaw();
                        // Peaks are per interval of about one second, so a spike much shorter than
                        // that is averaged into the interval.
                        foreach (LatencyCore c in Cores(previous, current))
                        {
                            result.PeakCoreDpcPercent = Math.Max(result.PeakCoreDpcPercent, c.DpcPercent);
                            result.PeakCoreInterruptPercent = Math.Max(result.PeakCoreInterruptPercent, c.InterruptPercent);
                        }
                        previous = current;
                    }
                    catch (Exception ex)
                    {
                        result.CounterError = ex.Message;
                        // After a failed read, polling stops for the rest of the run, and the
                        // whole-run core figures are not produced.
                        previous = null;
                    }
                }
            }

            // At least one later read must have succeeded; if previous is still the first
            // snapshot, there is no interval to compute.
            if (firstCounters != null && previous != null && !ReferenceEquals(previous, firstCounters))
            {
                result.Cores = Cores(firstCounters, previous).OrderBy(c => c.Core, StringComparer.Ordinal).ToList();
            }
        }
        finally
        {
            // Runs in finally, so the trace is stopped even if the counter code throws; the wait
            // is then limited to 10 seconds.
            traceCancel.Cancel();
            if (!thread.Join(TimeSpan.FromSeconds(10)))
            {
                result.TraceError = AppLanguage.T("o rastreamento não terminou a tempo");
            }
        }

        if (traced != null)
        {
            // The ?? keeps the timeout message set above instead of the trace's own error.
            result.TraceError = result.TraceError ?? traced.TraceError;
            result.Dpcs = traced.Dpcs;
            result.Isrs = traced.Isrs;
            result.Discarded = traced.Discarded;
            result.EventsLost = traced.EventsLost;
            result.MaxDpcUs = traced.MaxDpcUs;
            result.MaxIsrUs = traced.MaxIsrUs;
            result.Buckets = traced.Buckets;
            // This ordering is what Report's top-15 list depends on.
            result.Drivers = traced.Drivers.OrderByDescending(d => d.MaxUs).ThenByDescending(d => d.TotalMs).ToList();
        }
        // Actual elapsed time, including any wait for the trace thread to finish.
        result.Seconds = watch.Elapsed.TotalSeconds;
        // A cancellation that arrived before any event was recorded would otherwise look like a
        // clean run with no latency.
        if (token.IsCancellationRequested && result.TraceError == null && result.Dpcs + result.Isrs == 0)
        {
            result.TraceError = AppLanguage.T("medição parada antes de coletar eventos");
        }
        return result;
    }
}
