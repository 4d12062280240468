/*
 * Measures per-driver DPC and ISR latency by starting the kernel system trace session with only
 * the DPC and interrupt flags, then reading its events in real time and adding them up. Run owns
 * the whole session in a fixed order: StartTrace on a block from NewProperties, OpenTrace with
 * onRecord as the callback, ProcessTrace on a background thread, a timed wait, a loss query, a
 * stop, and finally CloseTrace and freeing the block. The callback keeps per-routine totals in
 * byRoutine. After the session ends, Modules supplies sorted driver base addresses so each routine
 * address is grouped under its driver and converted to microseconds with the performance counter
 * frequency.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Mede a latência do kernel pelo ETW: o Windows registra o tempo de cada DPC e
/// de cada ISR num log reservado, o NT Kernel Logger, o mesmo que o LatencyMon lê.
/// Roda pelo tempo pedido ou até o cancelamento.
/// </summary>
internal static class KernelTrace
{
    // Símbolo público do rastreamento de sistema: o mesmo que o LatencyMon abre.
    private const string LoggerName = "NT Kernel Logger";
    private static readonly Guid SystemTrace = new Guid("9e814aad-3204-11d2-9a82-006008a86939");
    private static readonly Guid PerfInfo = new Guid("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");
    internal const uint RealTime = 0x00000100;          // log de tempo real
    internal const uint TracedGuid = 0x00020000;        // provedor já rastreado
    /// <summary>
    /// Enable flags handed to Properties by NewProperties; combined they give 0x60, which asks for
    /// DPC and interrupt events only.
    /// </summary>
    private const uint FlagDpc = 0x20;
    private const uint FlagInterrupt = 0x40;
    /// <summary>
    /// Control codes for ControlTrace: Run uses ControlQuery to read the loss counters and
    /// ControlStop to end the session, each time with a freshly built properties block.
    /// </summary>
    internal const uint ControlStop = 1;
    private const uint ControlQuery = 0;
    private const uint ModeRealTime = 0x00000100;
    internal const uint ModeEventRecord = 0x10000000;  // entrega EVENT_RECORD, modo novo
    internal const uint ModeRawTimestamp = 0x00001000; // tempos crus, na frequência do contador

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int StartTrace(out long handle, string name, IntPtr properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int ControlTrace(long handle, string name, IntPtr properties, uint code);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern ulong OpenTrace(ref EVENT_TRACE_LOGFILE logfile);

    [DllImport("advapi32.dll")]
    internal static extern int ProcessTrace([In] ulong[] handles, uint count, IntPtr start, IntPtr end);

    [DllImport("advapi32.dll")]
    internal static extern int CloseTrace(ulong handle);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumDeviceDrivers([Out] ulong[] bases, uint size, out uint needed);

    [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDeviceDriverBaseName(ulong imageBase, StringBuilder name, uint size);

    /// <summary>Só para o teste se certificar de que os tamanhos batem com o windows.h.</summary>
    internal static int[] NativeSizes()
    {
        // The array order is fixed: properties, event trace, logfile header, logfile. A size that
        // differs from the native one means fields such as EventRecordCallback would sit at the
        // wrong offset.
        return new[]
        {
            Marshal.SizeOf(typeof(EVENT_TRACE_PROPERTIES)), Marshal.SizeOf(typeof(EVENT_TRACE)),
            Marshal.SizeOf(typeof(TRACE_LOGFILE_HEADER)), Marshal.SizeOf(typeof(EVENT_TRACE_LOGFILE))
        };
    }

    // Traduz o código de erro de StartTrace para o usuário.
    internal static string StartError(int code)
    {
        // Codes 5, 183 and 1450 get their own messages; any other nonzero code falls to the
        // generic text with the number appended, e.g. 87 ends as "(código 87).".
        switch (code)
        {
            case 5: return AppLanguage.T("acesso negado: o rastreamento do kernel exige administrador.");
            case 183: return AppLanguage.T("outro programa já está usando o rastreamento do kernel (ex.: LatencyMon, Process Monitor, WPR). Feche-o e meça de novo. Se nenhum estiver aberto, a sessão ficou presa: em um terminal de administrador rode  logman stop \"NT Kernel Logger\" -ets");
            case 1450: return AppLanguage.T("o Windows está sem recursos para uma sessão de rastreamento agora.");
            default: return AppLanguage.T("o Windows recusou a sessão de rastreamento (código") + " " + code + ").";
        }
    }

    // Cria o bloco que EVENT_TRACE_PROPERTIES precisa: o cabecalho seguido do nome da sessão.
    private static IntPtr NewProperties(out int size)
    {
        // At least 64 buffers, or 4 per processor when that is more. With 8 processors, max(64,
        // 32) gives 64 minimum and 128 maximum; with 32 processors it gives 128 and 192.
        uint minimum = (uint)Math.Max(64, Environment.ProcessorCount * 4);
        return Properties(SystemTrace, 128, minimum, minimum + 64, FlagDpc | FlagInterrupt, out size); // só DPC e ISR
    }

    // The block for a session of the given provider guid, buffer size (KB), buffer counts and flags.
    internal static IntPtr Properties(Guid guid, uint bufferKb, uint minimumBuffers, uint maximumBuffers, uint enableFlags, out int size)
    {
        int header = Marshal.SizeOf(typeof(EVENT_TRACE_PROPERTIES));
        // The block is the fixed header plus 2048 spare bytes where the session name goes at
        // LoggerNameOffset. Wnode.BufferSize must cover the whole block, not just the struct.
        size = header + 2048;
        var p = new EVENT_TRACE_PROPERTIES();
        p.Wnode.BufferSize = (uint)size;
        p.Wnode.Guid = guid;
        // ClientContext 1: time stamps come from the performance counter (Stopwatch.Frequency).
        p.Wnode.ClientContext = 1;
        p.Wnode.Flags = TracedGuid;
        p.BufferSize = bufferKb;
        p.MinimumBuffers = minimumBuffers;
        p.MaximumBuffers = maximumBuffers;
        // Real-time mode with no log file, so events go straight to the consumer opened by
        // OpenTrace. A FlushTimer of 1 flushes buffers every second instead of waiting for them to
        // fill.
        p.LogFileMode = RealTime;
        p.FlushTimer = 1;
        p.EnableFlags = enableFlags;
        p.LoggerNameOffset = (uint)header;
        // The caller owns this unmanaged memory and must FreeHGlobal it, as Run does for every
        // block it builds.
        var ptr = Marshal.AllocHGlobal(size);
        // Every byte is zeroed first because StructureToPtr writes only the header, and the
        // trailing name area must start empty.
        for (int i = 0; i < size; i++) Marshal.WriteByte(ptr, i, 0);
        Marshal.StructureToPtr(p, ptr, false);
        return ptr;
    }

    // Os módulos do kernel em ordem de endereço, para o endereço de cada rotina
    // ser rotulado com o arquivo da drive que a contém.
    private static void Modules(out ulong[] bases, out string[] names)
    {
        bases = new ulong[0];
        names = new string[0];
        uint bytes;
        // The first call, with no buffer, only learns the byte count. A failure or a zero count
        // leaves both arrays empty.
        if (!EnumDeviceDrivers(null, 0, out bytes) || bytes == 0) return;
        // Adds 16 spare slots in case drivers load between the two calls; e.g. 1600 bytes gives
        // 200 entries plus 16, so 216.
        var all = new ulong[bytes / 8 + 16];
        if (!EnumDeviceDrivers(all, (uint)(all.Length * 8), out bytes)) return;
        // Clamped to the array length because the reported byte count can exceed what the array
        // holds.
        int count = (int)Math.Min(all.Length, bytes / 8);
        var rows = new List<KeyValuePair<ulong, string>>();
        for (int i = 0; i < count; i++)
        {
            if (all[i] == 0) continue;
            var sb = new StringBuilder(260);
            // A failed name lookup still keeps the address, with an empty name, so the address
            // ranges stay complete.
            var n = GetDeviceDriverBaseName(all[i], sb, (uint)sb.Capacity) > 0 ? sb.ToString() : "";
            rows.Add(new KeyValuePair<ulong, string>(all[i], n));
        }
        // Sorted ascending because bases and names are returned as parallel arrays in address
        // order for DriverAt.
        rows.Sort(delegate (KeyValuePair<ulong, string> a, KeyValuePair<ulong, string> b) { return a.Key.CompareTo(b.Key); });
        bases = rows.Select(delegate (KeyValuePair<ulong, string> p) { return p.Key; }).ToArray();
        names = rows.Select(delegate (KeyValuePair<ulong, string> p) { return p.Value; }).ToArray();
    }

    // Tempo guardado por rotina, em tiques do contador que o evento em si traz.
    private sealed class Acc
    {
        /// <summary>
        /// Call counts and the longest single call per kind, plus Total, which adds DPC and ISR
        /// time together, all in raw counter ticks.
        /// </summary>
        internal long Dpcs;
        internal long Isrs;
        internal long MaxDpc;
        internal long MaxIsr;
        internal long Total;
    }

    /// <summary>Mede DPC e ISR durante esse tempo, na escala do LatencyMon.</summary>
    internal static LatencyResult Run(TimeSpan duration, CancellationToken token)
    {
        // On anything but Windows this returns early with an error, before any native call or
        // allocation.
        var result = new LatencyResult { StartedUtc = DateTime.UtcNow };
        if (!App.IsWindows) { result.TraceError = AppLanguage.T("disponível só no Windows."); return result; }

        int size;
        var props = NewProperties(out size);
        long session = 0;
        bool started = false;
        // ulong.MaxValue marks a consumer that was never opened. It is the same value OpenTrace
        // returns on failure, so the finally block closes only a real handle.
        ulong consumer = ulong.MaxValue;
        var byRoutine = new Dictionary<ulong, Acc>();
        // O evento entrega tempos na frequência desse contador, não em 10 MHz.
        long frequency = Stopwatch.Frequency;
        // Eventos com tempo impossível ou que falharam na leitura.
        long discarded = 0;
        // The PerfInfo guid is split into two 64-bit halves so each record can be checked with two
        // reads instead of building a Guid per event.
        var perfBytes = PerfInfo.ToByteArray();
        long perfLow = BitConverter.ToInt64(perfBytes, 0), perfHigh = BitConverter.ToInt64(perfBytes, 8);

        RecordCallback onRecord = record =>
        {
            try
            {
                // Records whose 16 bytes at offsets 24 and 32 differ from PerfInfo are skipped
                // without being counted.
                if (Marshal.ReadInt64(record, 24) != perfLow
                    || Marshal.ReadInt64(record, 32) != perfHigh) return;
                // Only opcode 67 counts as ISR, and 66, 68 and 69 all count as DPC. Any other
                // opcode is dropped without being counted as discarded.
                byte opcode = Marshal.ReadByte(record, 45);
                bool isr = opcode == 67;
                if (!isr && opcode != 66 && opcode != 68 && opcode != 69) return;
                var data = Marshal.ReadIntPtr(record, 96);
                // The payload is the 8-byte begin time followed by the routine address, so it
                // needs 16 bytes in 64-bit form and 12 in 32-bit form. The form is 64-bit when bit
                // 0x20 of the value at offset 4 is clear.
                int length = (ushort)Marshal.ReadInt16(record, 86);
                bool is64 = (Marshal.ReadInt16(record, 4) & 0x20) == 0;
                if (data == IntPtr.Zero || length < (is64 ? 16 : 12)) return;
                long stamp = Marshal.ReadInt64(record, 16);
                long begin = Marshal.ReadInt64(data, 0);
                ulong routine = is64 ? (ulong)Marshal.ReadInt64(data, 8) : (uint)Marshal.ReadInt32(data, 8);
                // The duration is the record's own time stamp minus the begin time in the payload,
                // both raw counter ticks; e.g. a stamp of 1,002,500 and a begin of 1,000,000 give
                // 2,500 ticks.
                long ticks = stamp - begin;
                // Uma rotina nunca leva mais de um segundo: o que passa disso
                // é um begin perdido no buffer.
                if (ticks < 0 || ticks > frequency) { discarded++; return; }
                Acc a;
                if (!byRoutine.TryGetValue(routine, out a)) { a = new Acc(); byRoutine[routine] = a; }
                if (isr)
                {
                    a.Isrs++;
                    if (ticks > a.MaxIsr) a.MaxIsr = ticks;
                }
                else
                {
                    a.Dpcs++;
                    if (ticks > a.MaxDpc) a.MaxDpc = ticks;
                }
                a.Total += ticks;
                // Histograma em microssegundos.
                result.Buckets[LatencyLab.Bucket(ticks * 1000000.0 / frequency)]++;
            }
            catch { discarded++; }
        };

        try
        {
            long handle;
            int code = StartTrace(out handle, LoggerName, props);
            // StartTrace failed, so started stays false and the finally block only frees props.
            if (code != 0) { result.TraceError = StartError(code); return result; }
            session = handle;
            started = true;

            var logfile = new EVENT_TRACE_LOGFILE
            {
                LoggerName = LoggerName,
                ProcessTraceMode = ModeRealTime | ModeEventRecord | ModeRawTimestamp,
                EventRecordCallback = onRecord
            };
            consumer = OpenTrace(ref logfile);
            // If this fails after StartTrace succeeded, started is still true, so the finally
            // block stops the session.
            if (consumer == ulong.MaxValue)
            {
                result.TraceError = AppLanguage.T("o Windows não abriu a sessão para leitura (código") + " " + Marshal.GetLastWin32Error() + ").";
                return result;
            }

            int processed = -1;
            // ProcessTrace blocks until the session stops, so it runs on a background thread while
            // this thread waits. onRecord runs on that thread.
            var reader = new Thread(delegate () { processed = ProcessTrace(new[] { consumer }, 1, IntPtr.Zero, IntPtr.Zero); });
            reader.IsBackground = true;
            reader.Name = "BelmeLix ETW";
            reader.Start();

            // Returns after the duration, or as soon as the token is cancelled. Either way the
            // session is then queried and stopped.
            token.WaitHandle.WaitOne(duration);

            // A perda de evento real que o Windows contabiliza.
            int queried;
            var query = NewProperties(out queried);
            try
            {
                // Each ControlTrace call gets its own freshly built block because the call writes
                // the session state back into it. If the query fails, EventsLost keeps its
                // default.
                if (ControlTrace(session, LoggerName, query, ControlQuery) == 0)
                {
                    var info = (EVENT_TRACE_PROPERTIES)Marshal.PtrToStructure(query, typeof(EVENT_TRACE_PROPERTIES));
                    result.EventsLost = info.EventsLost + info.RealTimeBuffersLost;
                }
            }
            finally { Marshal.FreeHGlobal(query); }

            // Fechar a sessão descarrega o que ainda há nos buffers.
            int stopped;
            var stop = NewProperties(out stopped);
            // Stopping the session makes ProcessTrace return. started is cleared so the finally
            // block does not stop the session a second time.
            try { ControlTrace(session, LoggerName, stop, ControlStop); }
            finally { Marshal.FreeHGlobal(stop); }
            started = false;

            // Waits at most 5 seconds. A timeout is reported, but the result is still built from
            // the events that did arrive.
            if (!reader.Join(TimeSpan.FromSeconds(5)))
                result.TraceError = AppLanguage.T("a leitura dos eventos não terminou a tempo");
            // Keeps the delegate reachable until after ProcessTrace has ended. Native code holds
            // only a function pointer to it, and collecting the delegate earlier would break the
            // callback.
            GC.KeepAlive(onRecord);
        }
        finally
        {
            // started is still true here only after an exception or an early return following
            // StartTrace. Errors in the stop are swallowed so the remaining cleanup always runs.
            if (started)
            {
                int l; var stop = NewProperties(out l);
                try { ControlTrace(session, LoggerName, stop, ControlStop); } catch { }
                finally { Marshal.FreeHGlobal(stop); }
            }
            if (consumer != ulong.MaxValue) { try { CloseTrace(consumer); } catch { } }
            // props is freed last, after the session no longer needs it.
            Marshal.FreeHGlobal(props);
        }

        ulong[] bases; string[] names;
        // If Modules fails, the arrays are empty and aggregation still runs.
        try { Modules(out bases, out names); }
        catch { bases = new ulong[0]; names = new string[0]; }
        // Ignoring case lets driver names that differ only in case merge into one entry.
        var byDriver = new Dictionary<string, LatencyDriver>(StringComparer.OrdinalIgnoreCase);
        // O endereço de cada rotina é atribuído à drive que o contém.
        foreach (var kv in byRoutine)
        {
            var driver = LatencyLab.DriverAt(kv.Key, bases, names);
            LatencyDriver d;
            if (!byDriver.TryGetValue(driver, out d)) { d = new LatencyDriver { Driver = driver }; byDriver[driver] = d; }
            var r = kv.Value;
            d.Dpcs += r.Dpcs; d.Isrs += r.Isrs;
            // Counts and total time add up across a driver's routines, but the maximum is the
            // largest of them; e.g. routines with maximum DPCs of 2,500 and 4,000 ticks at 10 MHz
            // give 400 µs.
            d.MaxDpcUs = Math.Max(d.MaxDpcUs, r.MaxDpc * 1000000.0 / frequency);
            d.MaxIsrUs = Math.Max(d.MaxIsrUs, r.MaxIsr * 1000000.0 / frequency);
            d.TotalMs += r.Total * 1000.0 / frequency;
        }
        result.Drivers = byDriver.Values.ToList();
        result.Dpcs = result.Drivers.Sum(delegate (LatencyDriver d) { return d.Dpcs; });
        result.Isrs = result.Drivers.Sum(delegate (LatencyDriver d) { return d.Isrs; });
        // Max throws on an empty list, hence the explicit zero when no events arrived.
        result.MaxDpcUs = result.Drivers.Count == 0 ? 0 : result.Drivers.Max(delegate (LatencyDriver d) { return d.MaxDpcUs; });
        result.MaxIsrUs = result.Drivers.Count == 0 ? 0 : result.Drivers.Max(delegate (LatencyDriver d) { return d.MaxIsrUs; });
        result.Discarded = discarded;
        // An empty measurement is flagged only when no earlier error already explains it.
        if (result.TraceError == null && result.Dpcs + result.Isrs == 0)
            result.TraceError = AppLanguage.T("a sessão abriu mas nenhum evento de DPC/ISR chegou.");
        return result;
    }

    #region Estruturas nativas do Windows

    // Cabeçalho WNODE de uma sessão ETW.
    [StructLayout(LayoutKind.Sequential)]
    internal struct WNODE_HEADER
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    /// <summary>
    /// Properties writes this struct at the start of the block, and Run reads it back after a query
    /// to get EventsLost and RealTimeBuffersLost.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public IntPtr LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct EVENT_TRACE_HEADER
    {
        public ushort Size;
        public ushort FieldTypeFlags;
        public byte Type;
        public byte Level;
        public ushort Version;
        public int ThreadId;
        public int ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public int KernelTime;
        public int UserTime;
    }

    /// <summary>
    /// Declared so that EVENT_TRACE_LOGFILE has the native size and field offsets. onRecord reads
    /// records through raw offsets instead of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EVENT_TRACE
    {
        public EVENT_TRACE_HEADER Header;
        public int InstanceId;
        public int ParentInstanceId;
        public Guid ParentGuid;
        public IntPtr MofData;
        public int MofLength;
        public int ClientContext;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SYSTEMTIME
    {
        public short Year;
        public short Month;
        public short DayOfWeek;
        public short Day;
        public short Hour;
        public short Minute;
        public short Second;
        public short Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TIME_ZONE_INFORMATION
    {
        public int Bias;
        /// <summary>
        /// ByValTStr with 32 characters stores the names inline, which the struct size depends on.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TRACE_LOGFILE_HEADER
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public Guid LogInstanceGuid;
        public IntPtr LoggerName;
        public IntPtr LogFileName;
        public TIME_ZONE_INFORMATION TimeZone;
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    // EVENT_TRACE_LOGFILE: nomes em Unicode, EVENT_TRACE e TRACE_LOGFILE_HEADER
    // embutidos, callback de evento perto do fim.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct EVENT_TRACE_LOGFILE
    {
        /// <summary>
        /// Run leaves this null and sets LoggerName, so OpenTrace attaches to the live session
        /// instead of a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
        [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        public EVENT_TRACE CurrentEvent;
        public TRACE_LOGFILE_HEADER LogfileHeader;
        public IntPtr BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        /// <summary>
        /// Marshaled as a native function pointer to the delegate, which is why Run must keep
        /// onRecord alive.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)] public RecordCallback EventRecordCallback;
        public uint IsKernelTrace;
        public IntPtr Context;
    }

    // CALLBACK é __stdcall; no x64 há uma só convenção de chamada.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void RecordCallback(IntPtr record);
    #endregion
}
