using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using static KernelTrace;

/// <summary>
/// Os tempos de quadro de um processo, como uma coluna de captura do PresentMon
/// ("MsBetweenPresents"). Record mede ao vivo sem PresentMon, pelos eventos de Present do DXGI
/// (ETW): só no Windows, como administrador, e só jogos em DirectX (Vulkan não passa pelo DXGI).
/// </summary>
public class FrameStream
{
    public string Key { get; set; }
    public string Metric { get; set; }
    /// <summary>Frame times in ms, in order.</summary>
    public List<double> Frames { get; set; } = new List<double>();
    /// <summary>Frame times left out as invalid (zero, negative, NaN, over five seconds).</summary>
    public int Rejected { get; set; }

    // Game mode's match and the page's measurement each take a session of their own name, so both
    // run; a second recording under a name in use would stop the first one's session.
    internal const string MatchSession = "BelmeLix Match Frames", PageSession = "BelmeLix Frames";
    private static readonly HashSet<string> recording = new HashSet<string>();
    // The trace calls and their constants are KernelTrace's (using static).
    // Microsoft-Windows-DXGI; o evento 42 é Present_Start, um por chamada de Present.
    private static readonly Guid Dxgi = new Guid("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
    private const ushort PresentStart = 42;
    private const uint EnableProvider = 1;
    private const byte LevelInformation = 4;

    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(long handle, ref Guid provider, uint control, byte level, ulong anyKeyword, ulong allKeyword, uint timeout, IntPtr parameters);

    // O bloco de EVENT_TRACE_PROPERTIES com o nome da sessão logo depois do cabeçalho.
    private static IntPtr NewProperties()
    {
        int size;
        return Properties(Guid.Empty, 64, 16, 64, 0, out size);
    }

    private static void Stop(string name)
    {
        var stop = NewProperties();
        try { ControlTrace(0, name, stop, ControlStop); }
        finally { Marshal.FreeHGlobal(stop); }
    }

    /// <summary>
    /// Records the time between presents of one process for the given time, or until the token
    /// is cancelled, in the trace session of that name. Off Windows, while another recording of that
    /// name runs, or when Windows refuses the session, returns no frames and sets error; a game that
    /// draws nothing through DXGI gives no frames and no error. A stamps list given is filled as the
    /// presents arrive, for Live.
    /// </summary>
    internal static List<double> Record(int pid, string name, TimeSpan duration, CancellationToken token, out string error, List<long> stamps = null)
    {
        error = null;
        var frames = new List<double>();
        if (!App.IsWindows) { error = AppLanguage.T("disponível só no Windows."); return frames; }

        stamps = stamps ?? new List<long>();
        var dxgiBytes = Dxgi.ToByteArray();
        long dxgiLow = BitConverter.ToInt64(dxgiBytes, 0), dxgiHigh = BitConverter.ToInt64(dxgiBytes, 8);
        // EVENT_RECORD: EventHeader.ProcessId at 12, TimeStamp at 16, ProviderId at 24, Id at 40.
        KernelTrace.RecordCallback onRecord = record =>
        {
            try
            {
                if (Marshal.ReadInt64(record, 24) != dxgiLow || Marshal.ReadInt64(record, 32) != dxgiHigh) return;
                if ((ushort)Marshal.ReadInt16(record, 40) != PresentStart || Marshal.ReadInt32(record, 12) != pid) return;
                long stamp = Marshal.ReadInt64(record, 16);
                lock (stamps) stamps.Add(stamp);
            }
            catch { }
        };

        var props = NewProperties();
        bool started = false;
        ulong consumer = ulong.MaxValue;
        bool first;
        lock (recording) first = recording.Add(name);
        try
        {
            if (!first) { error = AppLanguage.T("outra medição de quadros já está em andamento."); return frames; }
            long session;
            int code = StartTrace(out session, name, props);
            // 183: a session of ours left over from a run that ended abruptly; stopped and started again.
            if (code == 183) { Stop(name); code = StartTrace(out session, name, props); }
            if (code != 0)
            {
                error = code == 5
                    ? AppLanguage.T("acesso negado: medir os quadros do jogo exige administrador.")
                    : AppLanguage.T("o Windows recusou a sessão de rastreamento (código") + " " + code + ").";
                return frames;
            }
            started = true;
            var provider = Dxgi;
            code = EnableTraceEx2(session, ref provider, EnableProvider, LevelInformation, ulong.MaxValue, 0, 0, IntPtr.Zero);
            if (code != 0) { error = AppLanguage.T("o Windows recusou a sessão de rastreamento (código") + " " + code + ")."; return frames; }

            var logfile = new KernelTrace.EVENT_TRACE_LOGFILE
            {
                LoggerName = name,
                ProcessTraceMode = RealTime | ModeEventRecord | ModeRawTimestamp,
                EventRecordCallback = onRecord
            };
            consumer = OpenTrace(ref logfile);
            if (consumer == ulong.MaxValue)
            {
                error = AppLanguage.T("o Windows não abriu a sessão para leitura (código") + " " + Marshal.GetLastWin32Error() + ").";
                return frames;
            }
            var reader = new Thread(delegate () { ProcessTrace(new[] { consumer }, 1, IntPtr.Zero, IntPtr.Zero); });
            reader.IsBackground = true;
            reader.Name = "BelmeLix frames";
            reader.Start();
            token.WaitHandle.WaitOne(duration);
            // Stopping the session flushes what is left in the buffers; then the reader ends.
            Stop(name);
            started = false;
            reader.Join(TimeSpan.FromSeconds(5));
            GC.KeepAlive(onRecord);
        }
        finally
        {
            if (started) { try { Stop(name); } catch { } }
            if (consumer != ulong.MaxValue) { try { CloseTrace(consumer); } catch { } }
            Marshal.FreeHGlobal(props);
            if (first) lock (recording) recording.Remove(name);
        }

        // Real-time buffers arrive per processor, not strictly in time order: sorted first.
        long[] ordered;
        lock (stamps) ordered = stamps.ToArray();
        Array.Sort(ordered);
        double frequency = Stopwatch.Frequency;
        for (int i = 1; i < ordered.Length; i++) frames.Add((ordered[i] - ordered[i - 1]) * 1000.0 / frequency);
        return frames;
    }

    /// <summary>The FPS and 1% low (FrameSummary's rule) of the presents of the last two seconds of a recording's stamps (Record fills them); null under two.</summary>
    internal static PresentStats Live(List<long> stamps)
    {
        long[] last;
        lock (stamps) last = stamps.GetRange(Math.Max(0, stamps.Count - 2000), Math.Min(2000, stamps.Count)).ToArray();
        long since = Stopwatch.GetTimestamp() - 2 * Stopwatch.Frequency;
        last = last.Where(s => s >= since).OrderBy(s => s).ToArray();
        if (last.Length < 2) return null;
        double ms = (last[last.Length - 1] - last[0]) * 1000.0 / Stopwatch.Frequency / (last.Length - 1);
        var times = last.Skip(1).Select((s, i) => (s - last[i]) * 1000.0 / Stopwatch.Frequency);
        return new PresentStats { Frames = last.Length, FrameMs = ms, Fps = 1000 / ms, LowFps = FrameSummary.Of(times).Low1 };
    }
}
