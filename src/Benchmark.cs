/*
 * Measures a machine's CPU, memory, disk, network and idle state, saves each run as a JSON session
 * and compares two sessions metric by metric. Each Run* method takes a session, appends metrics
 * built by M plus explanatory notes, and returns the same session, so one session from NewSession
 * can collect several tests before Save. The CPU tests start worker threads through MeasureCpu,
 * optionally wrapped by Sampled, which polls telemetry once a second on a second thread. Stress
 * adds a linked cancellation source that its temperature check fires. Disk tests use raw kernel32
 * handles with an aligned buffer; network tests await ping, DNS and HTTP calls. History,
 * MarkReference and Compare read saved sessions back from Folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>Benchmark reproduzível da máquina: CPU, RAM, disco, rede e estado ocioso com histórico comparável.</summary>
internal static class Benchmark
{
    /// <summary>
    /// Invariant culture for the numbers in progress text, notes and comparisons, so "0.0" formats
    /// use a dot whatever the regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Temperatura a partir da qual o teste de carga se interrompe sozinho (proteção contra superaquecimento).</summary>
    internal const double FailsafeCelsius = 95;

    /// <summary>
    /// Operations credited to each Kernel call when MeasureCpu turns a call count into a rate.
    /// Every CPU score scales with it, so changing it makes new sessions incomparable with saved
    /// ones.
    /// </summary>
    internal const int KernelOps = 4096;
    /// <summary>
    /// One mebibyte: the size of the aligned disk buffer and of each sequential read or write, and
    /// the unit DiskTestBytes rounds the file size down to.
    /// </summary>
    internal const int Block = 1048576;
    /// <summary>
    /// Four kibibytes: the length of each random disk transfer and the step between the offsets
    /// RandomOffsets produces.
    /// </summary>
    internal const int Small = 4096;
    internal const string SpeedHost = "speed.cloudflare.com";

    /// <summary>
    /// Imported directly so RunDisk can pass raw Win32 flags; SetLastError lets callers put
    /// Marshal.GetLastWin32Error into their exceptions.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileRaw(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Takes a raw pointer so the page-aligned VirtualAlloc buffer is passed as is. A zero
    /// overlapped pointer makes each call synchronous, with one request outstanding at a time.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int bytes, out int done, IntPtr overlapped);

    /// <summary>
    /// Same pointer and synchronous rules as ReadFile; callers treat a byte count below the request
    /// as a failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle file, IntPtr buffer, int bytes, out int done, IntPtr overlapped);

    /// <summary>
    /// Callers pass a zero newPointer, so the resulting position is not returned, and method 0,
    /// which counts the distance from the start of the file.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle file, long distance, IntPtr newPointer, uint method);

    /// <summary>
    /// Returns page-aligned memory, which meets the buffer alignment that unbuffered file I/O
    /// requires.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "VirtualAlloc", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);

    /// <summary>
    /// Called with MEM_RELEASE and a zero size, which releases the whole region VirtualAlloc
    /// reserved.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "VirtualFree", SetLastError = true)]
    private static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);

    // --- núcleo de cálculo da CPU ---

    /// <summary>Processamento simétrico de 64 bits: XorShift + iteração de Mandelbrot + xorshift.
    /// O resultado depende de cada passo, então o compilador não consegue eliminá-lo.</summary>
    internal static ulong Kernel(ulong seed)
    {
        // Setting the low bit keeps a zero seed from staying zero, because the shift-xor steps map
        // zero to zero.
        ulong x = seed | 1;
        double cr = -0.743643887037151, ci = 0.13182590420533;
        double zr = 0, zi = 0;
        // A fixed iteration count means every call does the same amount of work, so call counts
        // can be converted to operations.
        for (int i = 0; i < 2048; i++)
        {
            x ^= x << 13; x ^= x >> 7; x ^= x << 17;
            // The multiply spreads the integer state; its low byte later feeds the floating-point
            // restart.
            x *= 2685821657736338717UL;
            double nr = zr * zr - zi * zi + cr;
            zi = 2 * zr * zi + ci;
            zr = nr;
            // When z leaves the radius-2 disc, it restarts from the low byte of x scaled into [0,
            // 0.5). The floating-point path therefore keeps depending on the integer state instead
            // of settling.
            if (zr * zr + zi * zi > 4) { zr = (x & 0xFF) / 512.0; zi = 0; }
        }
        // Folding the float bits into the returned state makes each call's input depend on the
        // previous call in MeasureCpu's loop, so the chain can be neither skipped nor reordered.
        return x ^ (ulong)BitConverter.DoubleToInt64Bits(zr + zi);
    }

    /// <summary>Mede operações/segundo com N threads durante <paramref name="duration"/>.
    /// O checksum final impede que o otimizador descarte o trabalho.</summary>
    internal static double MeasureCpu(int threads, TimeSpan duration, CancellationToken token, out long checksum)
    {
        // A thread count of zero or less throws before any thread starts.
        if (threads < 1) throw new ArgumentOutOfRangeException(nameof(threads));
        long total = 0, sum = 0;
        var workers = new Thread[threads];
        var watch = Stopwatch.StartNew();
        int stopFlag = 0;          // int: o JIT não consegue apagar a leitura por variável local fechada
        for (int t = 0; t < threads; t++)
        {
            // Each thread gets its own seed (t + 1 times a fixed constant, wrapping), so threads
            // do not compute identical sequences.
            ulong seed = (ulong)(t + 1) * 0x9E3779B97F4A7C15UL;
            workers[t] = new Thread(() =>
            {
                long local = 0;
                ulong x = seed;
                // The lambda captures stopFlag, so all workers share one field of the closure
                // object. Volatile.Read makes them see the 1 written in the finally block.
                while (Volatile.Read(ref stopFlag) == 0)
                {
                    x = Kernel(x);
                    local++;
                }
                // Each worker adds its count and final state once, after stopping, so the hot loop
                // needs no synchronization.
                Interlocked.Add(ref total, local);
                Interlocked.Add(ref sum, (long)x);
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            workers[t].Start();
        }
        // The finally block stops and joins the workers even if the wait ends with an exception,
        // so no CPU-bound thread is left running.
        try
        {
            while (watch.Elapsed < duration && !token.IsCancellationRequested) Thread.Sleep(25);
        }
        finally
        {
            Volatile.Write(ref stopFlag, 1);
            foreach (var worker in workers) worker.Join();
            // The watch stops after the joins, so the time includes the last partial Kernel calls,
            // matching the calls counted in total.
            watch.Stop();
        }
        checksum = sum;
        // Rate = calls × KernelOps ÷ seconds, with at least 1 ms to avoid dividing by zero.
        // Example: 1,000,000 calls in 10 s give 1e6 × 4096 ÷ 10 = 409,600,000 operations per
        // second, which RunCpu stores as 409.6 Mops/s.
        return total * (double)KernelOps / System.Math.Max(watch.Elapsed.TotalSeconds, 0.001);
    }

    /// <summary>
    /// Percentile with linear interpolation over a sorted copy; p is clamped to [0, 1], and empty
    /// or null input throws. Example: {40, 10, 30, 20} at p = 0.5 sorts to 10, 20, 30, 40, so pos =
    /// 1.5, lower 1, upper 2, and the result is 20 + (30 − 20) × 0.5 = 25.
    /// </summary>
    internal static double Percentile(IList<double> values, double p)
    {
        if (values == null || values.Count == 0) throw new ArgumentException("Sem amostras.");
        var ordered = values.OrderBy(v => v).ToList();
        if (ordered.Count == 1) return ordered[0];
        double pos = System.Math.Max(0, System.Math.Min(1, p)) * (ordered.Count - 1);
        int lower = (int)System.Math.Floor(pos), upper = (int)System.Math.Ceiling(pos);
        return ordered[lower] + (ordered[upper] - ordered[lower]) * (pos - lower);
    }

    /// <summary>Variação média entre medidas consecutivas (jitter).</summary>
    internal static double Jitter(IList<double> rtts)
    {
        // Fewer than two samples have no consecutive pair, so jitter is 0. Example: {10, 14, 11}
        // gives (|14 − 10| + |11 − 14|) ÷ 2 = 3.5.
        if (rtts == null || rtts.Count < 2) return 0;
        double sum = 0;
        for (int i = 1; i < rtts.Count; i++) sum += System.Math.Abs(rtts[i] - rtts[i - 1]);
        return sum / (rtts.Count - 1);
    }

    /// <summary>
    /// Every metric value is rounded to three decimals when stored, so 412.34567 becomes 412.346.
    /// Saved sessions and Compare work on the rounded value.
    /// </summary>
    private static BenchmarkMetric M(string id, string name, string unit, double value, bool higher)
        => new() { Id = id, Name = name, Unit = unit, Value = System.Math.Round(value, 3), HigherIsBetter = higher };

    /// <summary>Veredito de throttling a partir de amostras de clock tiradas durante o teste: compara o começo
    /// com o fim e nunca afirma benefício não medido.</summary>
    internal static string ThrottlingVerdict(IList<double> clocks, out double dropPercent)
    {
        dropPercent = 0;
        // Six samples is the minimum that keeps the first three and the last three apart. With
        // fewer, dropPercent stays 0 and the text draws no conclusion.
        if (clocks == null || clocks.Count < 6) return "Clock não informado pelo Windows durante o teste (sem conclusão sobre throttling).";
        double head = clocks.Take(3).Average(), tail = clocks.Skip(clocks.Count - 3).Average();
        // The drop is the start-to-end fall as a share of the start average, clamped at 0 so a
        // rising clock reads as no drop. Example: head 4000 MHz and tail 3200 MHz give (4000 −
        // 3200) ÷ 4000 × 100 = 20%.
        dropPercent = head <= 0 ? 0 : System.Math.Max(0, (head - tail) / head * 100);
        // A drop of 15% or more gets the throttling warning: the 20% example does, while a 10%
        // drop gets the stable text.
        return dropPercent >= 15
            ? "Clock caiu " + dropPercent.ToString("0", Inv) + "% sob carga contínua: possível throttling térmico ou de energia. Confira a refrigeração e o plano de energia."
            : "Clock estável sob carga (" + dropPercent.ToString("0", Inv) + "% de variação entre o começo e o fim).";
    }

    /// <summary>Amostra atual de temperatura/clock; nunca lança (o teste roda sem telemetria se precisar).</summary>
    private static HardwareTelemetrySnapshot Telemetry(CancellationToken token)
    {
        // Off Windows no telemetry is read, so samples carry a null clock and temperature.
        if (!App.IsWindows) return null;
        // Any exception becomes null, so a failing sensor read only leaves that one sample without
        // data.
        try { return HardwareTelemetry.Read(token); } catch { return null; }
    }

    /// <summary>Roda o trabalho ao mesmo tempo que coleta amostras (1 Hz) de temperatura/clock em outro thread.
    /// A coleta para quando <paramref name="failsafe"/> devolve true.</summary>
    private static List<StressSample> Sampled(Action work, CancellationToken token, Action<StressSample> onSample, Func<StressSample, bool> failsafe)
    {
        // The sampler thread writes this list and the caller copies it, so every access takes the
        // lock on the list.
        var samples = new List<StressSample>();
        // done acts as both the one-second sleep and the stop signal: Wait(1000) returns true as
        // soon as the work finishes.
        var done = new ManualResetEventSlim(false);
        var watch = Stopwatch.StartNew();
        var sampler = new Thread(() =>
        {
            // The first sample comes about one second after the start, so work that ends sooner
            // returns an empty list.
            while (!done.Wait(1000))
            {
                var snap = Telemetry(token);
                var sample = new StressSample
                {
                    ElapsedSeconds = watch.Elapsed.TotalSeconds,
                    ClockMhz = snap?.CpuClockMhz,
                    TemperatureC = snap?.CpuTemperatureCelsius
                };
                // A sample is recorded before the observer and the failsafe run, so the reading
                // that trips the failsafe is in the result.
                lock (samples) samples.Add(sample);
                try { onSample?.Invoke(sample); } catch { /* observador não derruba o teste */ }
                // Returning true only ends sampling. Stopping the work is left to the failsafe
                // itself, as Stress does by cancelling its token.
                if (failsafe != null && failsafe(sample)) return;
            }
        })
        { IsBackground = true };
        sampler.Start();
        // work runs on the calling thread. Afterwards the sampler gets up to 3 s to finish a
        // telemetry read before the method moves on without it.
        try { work(); } finally { done.Set(); sampler.Join(3000); }
        // A copy is taken under the lock because the sampler may still be running if the join
        // timed out.
        lock (samples) return samples.ToList();
    }

    /// <summary>CPU de ponta a ponta: um núcleo e depois todos os núcleos (cada fase com a duração indicada),
    /// com clock e temperatura sob carga e a escala multinúcleo (multi / single).</summary>
    internal static BenchmarkSession RunCpu(BenchmarkSession session, TimeSpan phase, CancellationToken token, Action<string> progress)
    {
        // Logical processor count, with 1 as the floor.
        int threads = System.Math.Max(1, Environment.ProcessorCount);

        progress("CPU: um núcleo (" + phase.TotalSeconds.ToString("0", Inv) + " s)…");
        // The single-core phase runs without sampling; clock and temperature come only from the
        // all-core phase.
        double single = MeasureCpu(1, phase, token, out _);
        // MeasureCpu returns a rate even when cancelled mid-phase. This check turns the
        // cancellation into an exception instead of recording a shortened score.
        token.ThrowIfCancellationRequested();

        progress("CPU: todos os " + threads + " núcleos lógicos (" + phase.TotalSeconds.ToString("0", Inv) + " s)…");
        double multi = 0;
        // Sampled runs the lambda synchronously on this thread, so multi holds the all-core rate
        // once Sampled returns.
        var samples = Sampled(() => { multi = MeasureCpu(threads, phase, token, out _); }, token, null, null);
        token.ThrowIfCancellationRequested();

        session.Metrics.Add(M("cpu-single", "CPU — um núcleo", "Mops/s", single / 1e6, true));
        session.Metrics.Add(M("cpu-multi", "CPU — todos os núcleos", "Mops/s", multi / 1e6, true));
        // Scaling is multi ÷ single, or 0 when the single-core rate is 0. Example: 400 and 2800
        // Mops/s give 7.0x.
        session.Metrics.Add(M("cpu-scaling", "CPU — escala multinúcleo", "x", single > 0 ? multi / single : 0, true));

        // Samples without a reading are dropped, so the averages cover only the seconds where the
        // sensor answered.
        var clocks = samples.Where(s => s.ClockMhz != null).Select(s => s.ClockMhz.Value).ToList();
        var temps = samples.Where(s => s.TemperatureC != null).Select(s => s.TemperatureC.Value).ToList();
        if (clocks.Count > 0)
        {
            session.Metrics.Add(M("cpu-clock-avg", "CPU — clock médio sob carga", "MHz", clocks.Average(), true));
            session.Metrics.Add(M("cpu-clock-min", "CPU — clock mínimo sob carga", "MHz", clocks.Min(), true));
        }
        if (temps.Count > 0) session.Metrics.Add(M("cpu-temp-max", "CPU — temperatura máxima", "°C", temps.Max(), false));
        // The verdict is appended even without clock data; in that case it states that no
        // conclusion was drawn.
        session.Notes.Add(ThrottlingVerdict(clocks, out _));
        if (temps.Count == 0) session.Notes.Add("Temperatura da CPU não informada por este PC (sensor não exposto ao Windows).");
        session.Notes.Add("Potência da CPU: não medida (o Windows não expõe esse sensor sem driver do fabricante).");
        return session;
    }

    /// <summary>Estresse de CPU por <paramref name="duration"/> com todos os núcleos lógicos, monitorando clock e
    /// temperatura. Interrompe sozinho em 95 °C (corte automático) ou ao cancelar; sem sensor de temperatura, vira
    /// um teste de estabilidade sem corte térmico — informado no resultado.</summary>
    internal static string Stress(TimeSpan duration, CancellationToken token, Action<StressSample> onSample)
    {
        // Any positive duration up to four hours is accepted; zero, negative or longer values
        // throw.
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromHours(4))
            throw new ArgumentOutOfRangeException(nameof(duration), "Escolha entre 1 minuto e 4 horas.");

        // The failsafe cancels this linked source, not the caller's token, so the outcome text can
        // tell a user stop from an overheat stop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The failsafe writes hot and hottest on the sampler thread; they are read here after
        // Sampled returns.
        bool hot = false;
        double? hottest = null;
        var samples = Sampled(
            () => MeasureCpu(System.Math.Max(1, Environment.ProcessorCount), duration, linked.Token, out _),
            linked.Token,
            onSample,
            sample =>
            {
                // The maximum is updated before the limit check, so the reading that trips the
                // limit is the one reported.
                if (sample.TemperatureC != null && (hottest == null || sample.TemperatureC.Value > hottest)) hottest = sample.TemperatureC;
                // At 95 °C or above, the linked token is cancelled and MeasureCpu's 25 ms polling
                // loop sees it and stops its workers. Returning true ends sampling.
                if (sample.TemperatureC != null && sample.TemperatureC.Value >= FailsafeCelsius)
                {
                    hot = true;
                    linked.Cancel();
                    return true;
                }
                return false;
            });

        var clocks = samples.Where(s => s.ClockMhz != null).Select(s => s.ClockMhz.Value).ToList();
        // Overheat takes precedence over a user stop. hottest is non-null here because only a
        // sample with a temperature can set hot.
        string outcome = hot
            ? "INTERROMPIDO PELA PROTEÇÃO: a CPU chegou a " + hottest!.Value.ToString("0", Inv)
              + " °C (limite " + FailsafeCelsius.ToString("0", Inv) + " °C)."
            : token.IsCancellationRequested ? "Parado a pedido." : "Concluído.";
        // The throttling verdict uses every clock sample of the run, so a run cut short may have
        // too few samples for a conclusion.
        return outcome + " " + ThrottlingVerdict(clocks, out _)
             + (hottest != null ? " Temperatura máxima: " + hottest.Value.ToString("0", Inv) + " °C." : " Sem sensor de temperatura: o teste não teve corte automático por calor.");
    }

    // --- RAM ---

    /// <summary>Buffer de teste de memória: 12,5% da RAM disponível, entre 64 MB e 512 MB.</summary>
    internal static long RamBufferBytes(long availableBytes)
    {
        // One eighth of free memory, capped at 512 MiB; negative input counts as 0.
        long target = System.Math.Min(512L * 1048576, System.Math.Max(0, availableBytes) / 8);
        long buffer = System.Math.Max(64L * 1048576, target);
        // Floor of 64 MiB, then rounded down to a multiple of 16 MiB. Example: 1000 MiB free gives
        // 125 MiB, which is above the floor and rounds to 112 MiB. 16 GiB free hits the 512 MiB
        // cap, and 300 MiB free gets the 64 MiB floor.
        return buffer / (16 * 1048576) * (16 * 1048576);
    }

    /// <summary>Anel de índices com um único ciclo que cobre todo o buffer: a latência do acesso controlado
    /// não pode ser encurtada pelo cache da CPU nem pelo prefetcher.</summary>
    internal static int[] ChaseRing(int length, int seed)
    {
        // The ring starts as the identity, so every index appears exactly once before shuffling.
        var ring = new int[length];
        for (int i = 0; i < length; i++) ring[i] = i;
        var random = new Random(seed);
        // Sattolo's shuffle: j is drawn strictly below i, which makes the permutation one cycle
        // through all entries, so following ring[i] from any start visits the whole array. A
        // length of 1 keeps [0].
        for (int i = length - 1; i > 0; i--)
        {
            int j = random.Next(i);
            (ring[i], ring[j]) = (ring[j], ring[i]);
        }
        return ring;
    }

    /// <summary>Confere que o anel é um ciclo único que passa por todos os itens, não vários menores.</summary>
    internal static bool IsSingleCycle(int[] ring)
    {
        // Walks from index 0 until it returns there; visited is the length of the cycle through 0,
        // which equals ring.Length only when one cycle covers every entry. Example: {1, 0, 3, 2}
        // returns to 0 after 2 steps, so the result is false for length 4. The visited bound stops
        // the walk if 0 is never reached again.
        int position = 0, visited = 0;
        do { position = ring[position]; visited++; } while (position != 0 && visited <= ring.Length);
        return visited == ring.Length;
    }

    /// <summary>Mede leitura, escrita, cópia e latência da memória, melhor de 3 passadas para a largura de banda.
    /// O buffer de teste é um oitavo da RAM livre (entre 64 MB e 512 MB); os números são comparáveis entre sessões neste mesmo PC.</summary>
    internal static BenchmarkSession RunRam(BenchmarkSession session, long availableBytes, CancellationToken token, Action<string> progress)
    {
        long buffer = RamBufferBytes(availableBytes);
        // checked throws OverflowException instead of wrapping if the longs would not fit an int.
        // At the 512 MiB cap there are 67,108,864 of them.
        int longs = checked((int)(buffer / 8));
        progress("RAM: " + (buffer >> 20) + " MB de teste (margem para o Windows)…");
        // Two arrays of the test size are live during the bandwidth passes, so peak use is twice
        // the buffer.
        var source = new long[longs];
        var destination = new long[longs];
        double writeBest = 0, readBest = 0, copyBest = 0;
        long sink = 0;
        // Each metric keeps its fastest of three passes, which discards the first pass's cost of
        // touching fresh pages.
        for (int pass = 0; pass < 3; pass++)
        {
            token.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            for (int i = 0; i < longs; i++) source[i] = i;
            watch.Stop();
            // Throughput in bytes per second. Example: 256 MiB (268,435,456 bytes) written in 0.02
            // s is about 13.4e9 B/s, stored as 13.422 GB/s.
            writeBest = System.Math.Max(writeBest, buffer / watch.Elapsed.TotalSeconds);
            token.ThrowIfCancellationRequested();

            // Quatro somas independentes mantêm várias cargas de memória em voo.
            watch.Restart();
            long s0 = 0, s1 = 0, s2 = 0, s3 = 0;
            // Trimming to a multiple of four keeps i + 3 in range. The buffer is a multiple of 16
            // MiB, so here end equals longs.
            int end = longs - (longs % 4);
            for (int i = 0; i < end; i += 4)
            {
                s0 += source[i]; s1 += source[i + 1]; s2 += source[i + 2]; s3 += source[i + 3];
            }
            watch.Stop();
            // The sums feed sink, which ends up in the note, so the read loop's result is used.
            sink += s0 + s1 + s2 + s3;
            readBest = System.Math.Max(readBest, buffer / watch.Elapsed.TotalSeconds);
            token.ThrowIfCancellationRequested();

            watch.Restart();
            // The copy rate counts the buffer once, although the copy both reads and writes it.
            Array.Copy(source, destination, longs);
            watch.Stop();
            copyBest = System.Math.Max(copyBest, buffer / watch.Elapsed.TotalSeconds);
        }
        // libera os buffers antes da caminhada de latência.
        source = destination = null!;
        // Collecting now frees the two large arrays before ChaseRing allocates its own, so the
        // memory peaks do not stack.
        GC.Collect();
        token.ThrowIfCancellationRequested();

        progress("RAM: latência por acesso aleatório…");
        // A 64 MiB buffer gives 8,388,608 entries (32 MiB of ints).
        int ringLength = (int)System.Math.Min(16777216L, buffer / 8);   // até 16 M índices (64 MB)
        // The fixed seed produces the same ring on every run, so latency stays comparable between
        // sessions.
        var ring = ChaseRing(ringLength, 20260925);
        const int steps = 4000000;
        int index = 0;
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < steps; i++)
        {
            // Each load's address comes from the previous load, so accesses cannot overlap and
            // each step's time approximates one memory round trip.
            index = ring[index];
            // Cancellation is checked every 1,048,576 steps, four times in the 4,000,000-step
            // walk.
            if ((i & 0xFFFFF) == 0) token.ThrowIfCancellationRequested();
        }
        clock.Stop();
        // Folding the final index into sink keeps the walk's result in use.
        sink += index;

        session.Metrics.Add(M("ram-read", "RAM — leitura", "GB/s", readBest / 1e9, true));
        session.Metrics.Add(M("ram-write", "RAM — escrita", "GB/s", writeBest / 1e9, true));
        session.Metrics.Add(M("ram-copy", "RAM — cópia", "GB/s", copyBest / 1e9, true));
        // Latency per step in nanoseconds = milliseconds × 1e6 ÷ steps. Example: 400 ms over
        // 4,000,000 steps gives 100 ns.
        session.Metrics.Add(M("ram-latency", "RAM — latência (acesso aleatório)", "ns", clock.Elapsed.TotalMilliseconds * 1e6 / steps, false));
        // Only the low 16 bits of sink are shown.
        session.Notes.Add("RAM medida pelo runtime do app (" + (buffer >> 20) + " MB, melhor de 3 passadas). Serve para comparar este PC antes e depois; não é comparável a outros programas de benchmark. Checksum " + (sink & 0xFFFF) + ".");
        return session;
    }

    /// <summary>Escreve padrões alternados em um buffer de <paramref name="bytes"/> (mínimo 16 MB) e confere a leitura;
    /// devolve o número de erros.</summary>
    internal static long RamStability(long bytes, int passes, CancellationToken token, Action<string> progress)
    {
        // The minimum is 16 MiB, which is 2,097,152 longs. Passes of zero or less do no work and
        // return 0.
        int longs = (int)(System.Math.Max(16L * 1048576, bytes) / 8);
        var scratch = new long[longs];
        long errors = 0;
        // Five patterns per pass, each written and then verified over the whole buffer.
        long[] patterns = { 0x5555555555555555L, unchecked((long)0xAAAAAAAAAAAAAAAA), 0L, -1L, 0x0123456789ABCDEFL };
        for (int pass = 0; pass < passes; pass++)
        {
            foreach (var pattern in patterns)
            {
                token.ThrowIfCancellationRequested();
                progress("Estabilidade da RAM: passada " + (pass + 1) + "/" + passes + " · padrão 0x" + pattern.ToString("X16"));
                // XOR with the index gives every word a different expected value, so a word read
                // from the wrong address also counts as an error.
                for (int i = 0; i < longs; i++) scratch[i] = pattern ^ i;
                for (int i = 0; i < longs; i++)
                {
                    // Errors count mismatching words, not bits, once per pass and pattern.
                    if (scratch[i] != (pattern ^ i)) errors++;
                    // Cancellation is checked every 1,048,576 words during verification.
                    if ((i & 0xFFFFF) == 0) token.ThrowIfCancellationRequested();
                }
            }
        }
        // Zero means every word read back matched in every pass.
        return errors;
    }

    /// <summary>Caminho do arquivo de teste na raiz da unidade escolhida.</summary>
    internal static string TempPath(string drive)
    {
        // Null becomes an empty string, which then fails the check below.
        string letter = (drive ?? "").Trim();
        // The text must start with a letter followed by a colon: "d:", "D:\\" and "d:\\folder"
        // pass, while "d" and "1:" throw.
        if (letter.Length < 2 || letter[1] != ':' || !char.IsLetter(letter[0])) throw new ArgumentException("Escolha uma unidade (ex.: C:).");
        // Only the drive letter is kept, upper-cased, with a fixed file name at that drive's root,
        // so "d:\\folder" yields a file directly under D:\\.
        return letter.Substring(0, 1).ToUpperInvariant() + ":\\BelmeLix-benchmark.tmp";
    }

    /// <summary>Tamanho do arquivo de teste validado: 64 MB a 8 GB, múltiplo de 1 MB, com 2 GB livres de folga
    /// além do tamanho escolhido.</summary>
    internal static long DiskTestBytes(long requested, long freeBytes)
    {
        // The requested size must lie between 64 MiB and 8 GiB inclusive.
        if (requested < 64L * 1048576 || requested > 8L * 1073741824) throw new ArgumentOutOfRangeException(nameof(requested), "Tamanho de teste entre 64 MB e 8 GB.");
        // Free space must exceed the request by at least 2 GiB. Example: 10 GiB free allows up to
        // 8 GiB; 5 GiB free allows up to 3 GiB.
        if (freeBytes - requested < 2L * 1073741824) throw new InvalidOperationException("Espaço livre insuficiente: o teste precisa do tamanho escolhido mais 2 GB de folga.");
        // Rounded down to whole MiB. Example: 1,000,000,000 bytes give 953 blocks, which is
        // 999,292,928 bytes.
        return requested / Block * Block;
    }

    /// <summary>Offsets aleatórios alinhados a 4 KiB dentro do arquivo.</summary>
    internal static long[] RandomOffsets(long fileBytes, int count, int seed)
    {
        var random = new Random(seed);
        // Counts whole 4 KiB blocks, so a trailing partial block is never addressed.
        long blocks = fileBytes / Small;
        var offsets = new long[count];
        // NextDouble × blocks picks a block index, and the modulo keeps it below blocks if
        // rounding produces blocks itself. Example: 64 MiB has 16,384 blocks, so 0.5 picks block
        // 8192 at offset 33,554,432. A fixed seed gives the same offsets on every run.
        for (int i = 0; i < count; i++) offsets[i] = (long)(random.NextDouble() * blocks) % blocks * Small;
        return offsets;
    }

    /// <summary>Mede o disco na unidade escolhida com um arquivo de teste sem cache do Windows: sequencial em blocos
    /// de 1 MiB (MB/s) e aleatório em blocos de 4 KiB, fila 1 (IOPS e latência média). O arquivo é sempre apagado no fim.</summary>
    internal static BenchmarkSession RunDisk(BenchmarkSession session, string drive, long requestedBytes, CancellationToken token, Action<string> progress)
    {
        // Win32 values for the VirtualAlloc and CreateFile calls below.
        const uint MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 0x04;
        const uint GENERIC_READ = 0x80000000u, GENERIC_WRITE = 0x40000000u, CREATE_ALWAYS = 2;
        const uint FILE_FLAG_WRITE_THROUGH = 0x80000000u, FILE_FLAG_NO_BUFFERING = 0x20000000u, FILE_FLAG_DELETE_ON_CLOSE = 0x04000000u;

        // The test needs raw Win32 handles, so other platforms throw before any file is touched.
        if (!App.IsWindows) throw new PlatformNotSupportedException("O teste de disco exige Windows.");
        string path = TempPath(drive);
        // path.Substring(0, 3) is the drive root, such as "C:\\", used for the free-space check.
        long fileBytes = DiskTestBytes(requestedBytes, new DriveInfo(path.Substring(0, 3)).AvailableFreeSpace);

        // Buffer alinhado (exigido no modo sem cache) com padrão não repetitivo para o SSD não fazer dedup.
        IntPtr raw = VirtualAlloc(IntPtr.Zero, (UIntPtr)(uint)Block, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
        // An allocation failure surfaces as OutOfMemoryException before any file is created.
        if (raw == IntPtr.Zero) throw new OutOfMemoryException("Sem memória para o buffer do teste de disco.");
        try
        {
            // Random bytes from a fixed seed fill the buffer, so every run writes the same data.
            var pattern = new byte[Block];
            new Random(7).NextBytes(pattern);
            Marshal.Copy(pattern, 0, raw, Block);

            using SafeFileHandle file = CreateFileRaw(path, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero,
                CREATE_ALWAYS, FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH | FILE_FLAG_DELETE_ON_CLOSE, IntPtr.Zero);
            // Share mode 0 opens the file exclusively, and CREATE_ALWAYS replaces any leftover
            // file. An invalid handle is reported with its Win32 error.
            if (file.IsInvalid) throw new IOException("O Windows não criou o arquivo de teste em " + path + " (erro " + Marshal.GetLastWin32Error() + ").");

            int done;
            long blocks = fileBytes / Block;
            progress("Disco " + drive + ": gravação sequencial (" + (fileBytes >> 20) + " MB)…");
            var watch = Stopwatch.StartNew();
            // Sequential writes advance the file pointer, so the blocks fill the file from start
            // to end.
            for (long block = 0; block < blocks; block++)
            {
                token.ThrowIfCancellationRequested();
                // A short write counts as a failure: done must equal the full block.
                if (!WriteFile(file, raw, Block, out done, IntPtr.Zero) || done != Block) throw new IOException("Falha de gravação (erro " + Marshal.GetLastWin32Error() + ").");
            }
            watch.Stop();
            // Example: 1024 MiB written in 2 s is 536,870,912 B/s, stored as 536.871 MB/s.
            double seqWrite = fileBytes / watch.Elapsed.TotalSeconds;

            progress("Disco " + drive + ": leitura sequencial…");
            // Seeking back to offset 0 makes the read pass cover the data just written.
            if (!SetFilePointerEx(file, 0, IntPtr.Zero, 0)) throw new IOException("Falha ao voltar ao início do arquivo.");
            watch.Restart();
            for (long block = 0; block < blocks; block++)
            {
                token.ThrowIfCancellationRequested();
                if (!ReadFile(file, raw, Block, out done, IntPtr.Zero) || done != Block) throw new IOException("Falha de leitura (erro " + Marshal.GetLastWin32Error() + ").");
            }
            watch.Stop();
            double seqRead = fileBytes / watch.Elapsed.TotalSeconds;

            // Reads run before writes. RandomIo's time budget caps each phase, and both phases
            // reuse the same buffer.
            var randomRead = RandomIo(file, raw, fileBytes, write: false, token, progress, drive);
            var randomWrite = RandomIo(file, raw, fileBytes, write: true, token, progress, drive);

            // Like the network ids carry the host, the disk ids carry the drive letter, so two
            // drives in one session stay two metrics.
            string key = path.Substring(0, 1).ToLowerInvariant();
            // TempPath upper-cases the letter and it is lowered here, so runs on "c:" and "C:"
            // produce the same ids and match in Compare.
            session.Metrics.Add(M("disk-seq-read-" + key, "Disco " + drive + " — leitura sequencial", "MB/s", seqRead / 1e6, true));
            session.Metrics.Add(M("disk-seq-write-" + key, "Disco " + drive + " — gravação sequencial", "MB/s", seqWrite / 1e6, true));
            session.Metrics.Add(M("disk-rnd-read-iops-" + key, "Disco " + drive + " — leitura aleatória 4K", "IOPS", randomRead[0], true));
            session.Metrics.Add(M("disk-rnd-read-lat-" + key, "Disco " + drive + " — latência leitura 4K", "µs", randomRead[1], false));
            session.Metrics.Add(M("disk-rnd-write-iops-" + key, "Disco " + drive + " — gravação aleatória 4K", "IOPS", randomWrite[0], true));
            session.Metrics.Add(M("disk-rnd-write-lat-" + key, "Disco " + drive + " — latência gravação 4K", "µs", randomWrite[1], false));
            // randomWrite[2] counts the completed random 4 KiB writes and is added to the
            // megabytes written sequentially.
            session.Notes.Add("Disco " + drive + ": arquivo de " + (fileBytes >> 20) + " MB sem cache do Windows, blocos de 1 MiB (sequencial) e 4 KiB com fila 1 (aleatório). O teste gravou " + ((fileBytes >> 20) + (long)(randomWrite[2] * Small / 1048576.0)) + " MB no disco; o arquivo foi apagado.");
        }
        finally
        {
            // The file handle is declared with using inside the try, so it is closed before this
            // finally runs and the buffer is released only after the last I/O. MEM_RELEASE needs a
            // size of 0.
            VirtualFree(raw, UIntPtr.Zero, MEM_RELEASE);
            // With delete-on-close the file is normally gone already; this attempt covers other
            // exits, and any error is ignored.
            try { File.Delete(path); } catch { }
        }
        return session;
    }

    private static double[] RandomIo(SafeFileHandle file, IntPtr buffer, long bytes, bool write, CancellationToken token, Action<string> progress, string drive)
    {
        // Operations stop at 200,000 or after 8 seconds, whichever comes first.
        const int count = 200000;
        const double budgetSeconds = 8;
        progress("Disco " + drive + ": " + (write ? "gravação" : "leitura") + " aleatória 4 KiB (até " + budgetSeconds.ToString("0", Inv) + " s)…");
        // Separate fixed seeds for reads and writes give repeatable but different offset lists.
        var offsets = RandomOffsets(bytes, count, write ? 11 : 5);
        var watch = Stopwatch.StartNew();
        int done;
        int completed = 0;
        while (completed < count && watch.Elapsed < TimeSpan.FromSeconds(budgetSeconds))
        {
            // Cancellation is checked every 256 operations.
            if ((completed & 0xFF) == 0) token.ThrowIfCancellationRequested();
            // Each operation sets the pointer and then transfers synchronously, so only one
            // request is in flight and the pointer call's time is included in the latency.
            if (!SetFilePointerEx(file, offsets[completed], IntPtr.Zero, 0)) throw new IOException("Falha ao posicionar no arquivo.");
            bool ok = write ? WriteFile(file, buffer, Small, out done, IntPtr.Zero) : ReadFile(file, buffer, Small, out done, IntPtr.Zero);
            if (!ok || done != Small) throw new IOException("Falha de " + (write ? "gravação" : "leitura") + " aleatória (erro " + Marshal.GetLastWin32Error() + ").");
            completed++;
        }
        watch.Stop();
        double seconds = System.Math.Max(watch.Elapsed.TotalSeconds, 1e-3);
        // Returns IOPS, average microseconds per operation and the operation count. Example:
        // 40,000 operations in 8 s give 5,000 IOPS and 8 × 1e6 ÷ 40,000 = 200 µs. With zero
        // operations the latency divisor is 1.
        return new[] { completed / seconds, seconds * 1e6 / System.Math.Max(completed, 1), completed };
    }

    // --- rede ---

    /// <summary>Ping para o roteador e para 1.1.1.1, latência de DNS e, se pedido, download/upload.</summary>
    internal static async System.Threading.Tasks.Task<BenchmarkSession> RunNetwork(BenchmarkSession session, bool throughput, CancellationToken token, Action<string> progress)
    {
        var targets = new List<string>();
        string gateway = NetHost.Map(DefaultGateway());
        if (gateway != null) targets.Add(gateway);
        targets.Add(NetHost.Map("1.1.1.1"));

        for (int t = 0; t < targets.Count; t++)
        {
            // The router is the first target; under NetHost it has the same address as the next one.
            string host = targets[t];
            // Only the first target is the router, and only when a gateway was found. It is
            // labelled and keyed as "gateway", so its ids do not depend on its address.
            bool router = t == 0 && gateway != null;
            progress("Rede: 30 pings para " + host + "…");
            // 30 echo requests per target.
            NetworkResult ping = await HardwareLab.PingHost(host, token, 30);
            string label = router ? "roteador" : host;
            // Loss is 100% when nothing was sent. Example: 30 sent and 27 received give 10%.
            session.Metrics.Add(M("net-loss-" + (router ? "gateway" : host), "Rede (" + label + ") — perda", "%", ping.Sent == 0 ? 100 : 100.0 * (ping.Sent - ping.Received) / ping.Sent, false));
            // Ping times are added only when at least one reply came back; otherwise a note
            // records the silence.
            if (ping.Received > 0)
            {
                string key = router ? "gateway" : host;
                session.Metrics.Add(M("net-ping-avg-" + key, "Rede (" + label + ") — ping médio", "ms", ping.Average, false));
                session.Metrics.Add(M("net-ping-min-" + key, "Rede (" + label + ") — ping mínimo", "ms", ping.Min, false));
                session.Metrics.Add(M("net-ping-max-" + key, "Rede (" + label + ") — ping máximo", "ms", ping.Max, false));
                session.Metrics.Add(M("net-jitter-" + key, "Rede (" + label + ") — variação (jitter)", "ms", ping.Jitter, false));
            }
            else session.Notes.Add("Rede (" + label + "): sem resposta ICMP — pode ser bloqueio de ping, não necessariamente queda.");
        }

        // A cancellation after the pings ends the test here.
        token.ThrowIfCancellationRequested();
        // Under NetHost a name becomes that address and no lookup reaches a resolver.
        if (!string.IsNullOrEmpty(NetHost.Host)) session.Notes.Add("Rede — latência de DNS: não medida (DALBEDEX_NET_HOST leva os endereços de fora para " + NetHost.Host + ").");
        else
        {
            // Each query asks for a new random name under example.com, so the answer cannot come
            // from a cache of an earlier query.
            progress("Rede: latência de DNS (5 consultas sem cache)…");
            var dns = new List<double>();
            for (int i = 0; i < 5; i++)
            {
                token.ThrowIfCancellationRequested();
                // 12 hex characters from a new GUID make the name unique for each query.
                string name = "lo-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".example.com";
                var watch = Stopwatch.StartNew();
                // Failure is expected for these names; what gets recorded is the time until the
                // answer or the error.
                try { await Dns.GetHostAddressesAsync(name); }
                catch { /* NXDOMAIN/timeout do resolver ainda mede latência do DNS */ }
                watch.Stop();
                dns.Add(watch.Elapsed.TotalMilliseconds);
            }
            // The median of five timings is the third after sorting. Example: 12, 15, 200, 14, 13
            // sort to 12, 13, 14, 15, 200 and give 14, so one slow query does not move it.
            session.Metrics.Add(M("net-dns", "Rede — latência de DNS (mediana)", "ms", Benchmark.Percentile(dns, 0.5), false));
        }

        // Download and upload run only when throughput is requested.
        if (throughput)
        {
            // Cancellation is rethrown so the whole test stops. Any other error becomes a note and
            // leaves the session without download and upload metrics.
            try
            {
                progress("Rede: download de 25 MB (speed.cloudflare.com)…");
                double down = await Transfer(NetHost.Map("https://speed.cloudflare.com/__down?bytes=25000000"), null, token);
                // Bytes per second × 8 ÷ 1e6 gives Mbit/s. Example: 25,000,000 bytes in 4 s are
                // 6.25e6 B/s, stored as 50 Mbit/s.
                session.Metrics.Add(M("net-down", "Rede — download", "Mbit/s", down * 8 / 1e6, true));
                progress("Rede: upload de 10 MB (speed.cloudflare.com)…");
                // The upload body is 10,000,000 zero bytes.
                double up = await Transfer(NetHost.Map("https://speed.cloudflare.com/__up"), new byte[10 * 1000 * 1000], token);
                session.Metrics.Add(M("net-up", "Rede — upload", "Mbit/s", up * 8 / 1e6, true));
                session.Notes.Add("Download e upload medidos pelo servidor público de teste speed.cloudflare.com (~35 MB de dados). O resultado depende também do servidor e do horário.");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { session.Notes.Add("Download/upload não medidos: " + ex.Message); }
        }
        session.Notes.Add("Ping mede o tempo até o destino, não o input lag nem o ping de um servidor de jogo diferente.");
        return session;
    }

    /// <summary>Transferência HTTP medida em bytes por segundo: o POST conta o tamanho do corpo enviado, o GET conta
    /// cada byte lido. Cancelar o token aborta o request.</summary>
    private static async System.Threading.Tasks.Task<double> Transfer(string url, byte[]? upload, CancellationToken token)
    {
        // ORs TLS 1.2 into the process-wide ServicePointManager setting, so this also affects
        // other requests in the process.
        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Timeout covers getting the request and response; ReadWriteTimeout covers each stream
        // read or write.
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "BelmeLix/9.0.0";
        // Cancelling the token aborts the request, which breaks any pending call. The registration
        // is disposed when the method returns.
        using var registration = token.Register(() => { try { request.Abort(); } catch { } });
        // The watch starts before sending, so connection setup and the server's reply time count
        // toward the rate.
        var watch = Stopwatch.StartNew();
        long bytes = 0;
        if (upload != null)
        {
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.ContentLength = upload.Length;
            using (var stream = await request.GetRequestStreamAsync())
                await stream.WriteAsync(upload, 0, upload.Length, token);
            // For an upload the counted bytes are the body length; the response is still read to
            // the end.
            bytes = upload.Length;
        }
        using (var response = (HttpWebResponse)await request.GetResponseAsync())
        using (var stream = response.GetResponseStream())
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                // Only downloads count the bytes they receive.
                if (upload == null) bytes += read;
            }
        }
        watch.Stop();
        // An aborted request can end the read loop early; this check reports that case as a
        // cancellation instead of a result.
        token.ThrowIfCancellationRequested();
        // An empty response throws instead of returning a zero rate.
        if (bytes <= 0) throw new IOException("O servidor não devolveu dados.");
        // The 1 ms minimum prevents dividing by zero.
        return bytes / System.Math.Max(watch.Elapsed.TotalSeconds, 1e-3);
    }

    /// <summary>Gateway padrão do adaptador ativo, ou null se não houver.</summary>
    private static string? DefaultGateway()
    {
        try
        {
            // Interfaces are checked in the order the system returns them; the first IPv4 gateway
            // on an interface that is up wins.
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var gw in iface.GetIPProperties().GatewayAddresses)
                    if (gw.Address.AddressFamily == AddressFamily.InterNetwork && !gw.Address.Equals(IPAddress.Any))
                        return gw.Address.ToString();
            }
        }
        catch { }
        // Reached when no interface qualifies or when enumeration threw.
        return null;
    }

    // --- estado ocioso ---

    /// <summary>Amostra de repouso: CPU, RAM, processos e handles depois de 5 s parado, quando o Windows
    /// informa cada uma delas; fora do Windows nada é medido.</summary>
    internal static BenchmarkSession RunIdle(BenchmarkSession session, CancellationToken token, Action<string> progress)
    {
        // The progress message is sent before the platform check, so it also appears off Windows.
        progress("Estado ocioso: 5 s com o PC parado…");
        if (!App.IsWindows)
        {
            session.Notes.Add("Estado ocioso não medido fora do Windows.");
            return session;
        }
        SystemTelemetry.ReadLive(token);                      // primeira amostra só estabelece a base de CPU
        // Ten 500 ms sleeps make up the 5 s wait, with a cancellation check every half second.
        for (int i = 0; i < 10; i++) { token.ThrowIfCancellationRequested(); Thread.Sleep(500); }
        var live = SystemTelemetry.ReadLive(token);
        // Each reading is added only when present, so a session can have some idle metrics and not
        // others.
        if (live.CpuPercent != null) session.Metrics.Add(M("idle-cpu", "Ocioso — uso de CPU", "%", live.CpuPercent.Value, false));
        if (live.Memory != null)
        {
            // Bytes are converted to GiB, so 8,589,934,592 bytes read as 8.0.
            session.Metrics.Add(M("idle-ram", "Ocioso — RAM em uso", "GB", live.Memory.UsedBytes / 1073741824.0, false));
            session.Metrics.Add(M("idle-processes", "Ocioso — processos", "", live.Memory.Processes, false));
            session.Metrics.Add(M("idle-handles", "Ocioso — handles", "", live.Memory.Handles, false));
        }
        return session;
    }

    // --- sessões e comparação ---

    /// <summary>Nova sessão com a configuração do PC e o estado da otimização ligados ao benchmark.</summary>
    internal static BenchmarkSession NewSession()
    {
        // Id is the UTC time as 14 digits, a dash and 6 hex characters from a GUID, none of which
        // PathFor rejects. Created is UTC in round-trip "o" format, which History sorts as text.
        var session = new BenchmarkSession
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmss", Inv) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6),
            Created = DateTime.UtcNow.ToString("o"),
            AppVersion = "9.0.0"
        };
        // Hardware fields are filled best-effort; on failure they stay null.
        try
        {
            var machine = App.ScanHardware();
            session.Windows = machine.OS;
            session.Cpu = machine.Cpu;
            session.Gpu = machine.Gpu;
            session.Ram = machine.Ram;
        }
        catch { }
        try
        {
            // Profile is the first record, in App.History order, that App.CanUndo accepts; on
            // error Profile stays null.
            var last = App.History().FirstOrDefault(r => App.CanUndo(r));
            session.Profile = last == null ? "nenhuma otimização registrada" : last.Name + " (" + last.Time + ")";
        }
        catch { }
        return session;
    }

    /// <summary>
    /// Sessions are stored as one JSON file per id under the app's data root.
    /// </summary>
    internal static string Folder => Path.Combine(App.DataRoot, "benchmarks");

    internal static string PathFor(string id)
    {
        // Rejects empty ids and ids containing slashes, dots or colons, so an id cannot leave
        // Folder or change the extension.
        if (string.IsNullOrEmpty(id) || id.IndexOfAny(new[] { '\\', '/', '.', ':' }) >= 0) throw new ArgumentException("Sessão inválida.");
        return Path.Combine(Folder, id + ".json");
    }

    internal static void Save(BenchmarkSession session)
    {
        // The folder is created on the first save; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(Folder);
        // The file name comes from the id, so saving a session under an existing id replaces that
        // file.
        AtomicStore.Write(PathFor(session.Id), App.Json.Serialize(session));
    }

    internal static System.Collections.Generic.List<BenchmarkSession> History()
    {
        var list = new System.Collections.Generic.List<BenchmarkSession>();
        // No folder means no history, returned as an empty list.
        if (!Directory.Exists(Folder)) return list;
        foreach (var path in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                // Files that fail to read or parse, or that lack an Id, are skipped without error.
                BenchmarkSession? session = App.Json.Deserialize<BenchmarkSession>(File.ReadAllText(path, Encoding.UTF8));
                if (session != null && session.Id != null) list.Add(session);
            }
            catch { }
        }
        // Created is a UTC round-trip string, so descending ordinal order puts the newest session
        // first.
        return list.OrderByDescending(s => s.Created, StringComparer.Ordinal).ToList();
    }

    internal static void MarkReference(string id)
    {
        // Each saved session is reloaded, and only the one matching id ends with Reference true,
        // so an unknown id clears the flag from all of them.
        foreach (var session in History())
        {
            bool shouldBe = session.Id == id;
            // Only sessions whose flag changes are rewritten.
            if (session.Reference != shouldBe) { session.Reference = shouldBe; Save(session); }
        }
    }

    internal static void Delete(string id)
    {
        // PathFor validates the id first, so an invalid id throws; a missing file is ignored.
        var file = PathFor(id);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Comparação métrica a métrica, sempre indicando o sentido correto (maior/menor valor é que vale).
    /// Variações menores que ~3% são tratadas como ruído de medição, sem inventar ganho.</summary>
    internal static string Compare(BenchmarkSession before, BenchmarkSession after)
    {
        var sb = new StringBuilder();
        sb.AppendLine("COMPARAÇÃO · antes " + before.Created + " → depois " + after.Created);
        sb.AppendLine();
        // Keyed by id; ToDictionary throws if the before session holds the same id twice.
        var old = before.Metrics.ToDictionary(m => m.Id, m => m);
        int compared = 0;
        foreach (var metric in after.Metrics)
        {
            // Metrics found only in after are skipped here and listed further down.
            if (!old.TryGetValue(metric.Id, out var was)) continue;
            compared++;
            double delta = metric.Value - was.Value;
            string verdict, text;
            // A zero baseline has no percentage. If both values are zero they count as equal;
            // otherwise the direction alone decides, and the percentage shows as a dash.
            if (was.Value == 0)
            {
                verdict = metric.Value == 0 ? "igual (dentro do ruído de 3%)" : (delta > 0) == metric.HigherIsBetter ? "MELHOR" : "PIOR";
                text = metric.Value == 0 ? "+0.0%" : "—";
            }
            else
            {
                // The percent change is relative to the old value's magnitude. Example: 100 to 106
                // Mops/s is +6.0%, better because higher is better; latency 80 to 78 ns is −2.5%,
                // inside the 3% band, so it shows as equal.
                double pct = delta / System.Math.Abs(was.Value) * 100;
                verdict = System.Math.Abs(pct) < 3 ? "igual (dentro do ruído de 3%)" : (delta > 0) == metric.HigherIsBetter ? "MELHOR" : "PIOR";
                text = (pct >= 0 ? "+" : "") + pct.ToString("0.0", Inv) + "%";
            }
            // One line per compared metric: name, old → new, unit, percentage and verdict.
            sb.AppendLine(metric.Name + ": " + Number(was.Value) + " → " + Number(metric.Value) + " " + metric.Unit + " (" + text + ") · " + verdict);
        }
        // Ids present in only one of the two sessions, listed after the compared ones.
        var other = before.Metrics.Select(m => m.Id).Concat(after.Metrics.Select(m => m.Id)).Distinct()
            .Where(id => !old.ContainsKey(id) || !after.Metrics.Any(m => m.Id == id)).ToList();
        if (compared == 0) sb.AppendLine("Nenhuma métrica foi medida nas duas sessões: rode os mesmos testes para comparar.");
        if (other.Count > 0) sb.AppendLine().AppendLine("Não comparadas (medidas em só uma das sessões): " + string.Join(", ", other));
        // The Cpu, Gpu and Windows strings are compared; RAM is not.
        if (before.Cpu != after.Cpu || before.Gpu != after.Gpu || before.Windows != after.Windows)
            sb.AppendLine().AppendLine("ATENÇÃO: hardware ou Windows diferentes entre as sessões — a comparação pode não significar ganho de otimização.");
        sb.AppendLine().AppendLine("Variações menores que ~3% costumam ser ruído de medição. Repita o teste antes de concluir.");
        return sb.ToString();
    }

    private static string Number(double v)
    {
        // Values of 100 or more get no decimals, 10 up to 100 get one, and smaller ones get two.
        // Example: 1234.567 → "1235", 45.67 → "45.7", 3.14159 → "3.14".
        return System.Math.Abs(v) >= 100 ? v.ToString("0", Inv) : System.Math.Abs(v) >= 10 ? v.ToString("0.0", Inv) : v.ToString("0.00", Inv);
    }

    internal static string Text(BenchmarkSession s)
    {
        var sb = new StringBuilder();
        // The header marks the reference session.
        sb.AppendLine("BENCHMARK · " + s.Created + (s.Reference ? " · REFERÊNCIA" : ""));
        sb.AppendLine("Windows: " + s.Windows + " · CPU: " + s.Cpu + " · GPU: " + s.Gpu + " · RAM: " + s.Ram);
        sb.AppendLine("Última otimização: " + s.Profile);
        sb.AppendLine("BelmeLix " + s.AppVersion);
        sb.AppendLine();
        // Metrics print in the order the run methods added them.
        foreach (var m in s.Metrics) sb.AppendLine(m.Name + ": " + Number(m.Value) + " " + m.Unit);
        // The notes block appears only when there are notes.
        if (s.Notes.Count > 0) { sb.AppendLine(); foreach (var n in s.Notes) sb.AppendLine("• " + n); }
        return sb.ToString();
    }
}
