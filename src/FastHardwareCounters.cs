/*
 * Reads Windows performance counters through the native PDH API: processor frequency and
 * performance synchronously, and GPU engine, GPU dedicated memory and physical-disk counters on a
 * thread-pool worker. Each counter group lives in a lazily created NativeQuery. That query opens
 * one PDH query, adds counters by English path, collects, and returns per-instance values keyed by
 * instance name. Those values become rows of a Name field plus named values. A failure inside a
 * read disposes that group's query and blocks further attempts for 30 seconds. backgroundGate
 * guards the running flag, the background schedule and the last good Sample, which ReadBackground
 * hands out only while it is at most 5 seconds old.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class FastHardwareCounters : IDisposable {
    /// <summary>
    /// Serializes ReadBackground, the worker's finally block and Dispose over running,
    /// nextBackgroundAttempt, latest and disposal of background.
    /// </summary>
    private readonly object backgroundGate = new object();
    private FastHardwareCounters.NativeQuery cpu;
    private FastHardwareCounters.NativeQuery background;
    /// <summary>
    /// Earliest UTC time for the next CPU attempt; MinValue lets the first call run at once, and a
    /// failure moves it 30 seconds ahead.
    /// </summary>
    private DateTime nextCpuAttempt = DateTime.MinValue;
    /// <summary>
    /// Set 900 ms ahead whenever a background collection is queued, and 30 seconds ahead after a
    /// failed one.
    /// </summary>
    private DateTime nextBackgroundAttempt = DateTime.MinValue;
    /// <summary>
    /// True from queuing a background collection until its finally block clears it, so only one
    /// collection runs at a time and Dispose leaves the query for the worker to close.
    /// </summary>
    private bool running;
    private bool disposed;
    private FastHardwareCounters.Sample latest;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    private static extern uint PdhOpenQuery(string source, UIntPtr data, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, UIntPtr data, out IntPtr counter);

    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bytes, ref uint count, IntPtr buffer);

    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>
    /// Returns one row per processor instance, or an empty list while disposed, inside the retry
    /// pause, or after a failure. Cancellation is checked only before the work and is thrown to the
    /// caller, not caught.
    /// </summary>
    internal List<Dictionary<string, object>> ReadCpu(CancellationToken token) {
        token.ThrowIfCancellationRequested();
        if (this.disposed || DateTime.UtcNow < this.nextCpuAttempt) {
            return new List<Dictionary<string, object>>();
        }
        try {
            if (this.cpu == null) {
                this.cpu = new FastHardwareCounters.NativeQuery(new[]{
                    "\\Processor Information(*)\\Processor Frequency",
                    "\\Processor Information(*)\\% Processor Performance"});
            }
            this.cpu.Collect();
            // Indexes 0 and 1 follow the path order above. Rows are driven by frequency instances,
            // so an instance missing from performance gets null for PercentProcessorPerformance,
            // and instances found only in performance are dropped.
            Dictionary<string, double> frequency = this.cpu.Values(0);
            Dictionary<string, double> performance = this.cpu.Values(1);
            return frequency.Select(p => FastHardwareCounters.Row(p.Key,
                "ProcessorFrequency", p.Value,
                "PercentProcessorPerformance", FastHardwareCounters.Get(performance, p.Key))).ToList();
        } catch {
            // Discarding the query makes the next attempt after the pause reopen it from scratch.
            if (this.cpu != null) {
                this.cpu.Dispose();
                this.cpu = null;
            }
            this.nextCpuAttempt = DateTime.UtcNow.AddSeconds(30);
            return new List<Dictionary<string, object>>();
        }
    }

    /// <summary>
    /// Never waits on PDH: it at most queues a worker, then returns the latest sample, or null when
    /// there is none or it is older than 5 seconds. Example: calls every 200 ms start a collection
    /// at most once per 900 ms, and never while one is still running.
    /// </summary>
    internal FastHardwareCounters.Sample ReadBackground(CancellationToken token) {
        lock (this.backgroundGate) {
            token.ThrowIfCancellationRequested();
            if (!this.disposed && !this.running && DateTime.UtcNow >= this.nextBackgroundAttempt) {
                this.running = true;
                this.nextBackgroundAttempt = DateTime.UtcNow.AddMilliseconds(900);
                // The token is captured so the worker can stop between steps; a cancelled worker
                // counts as a failure and pauses collection for 30 seconds.
                ThreadPool.QueueUserWorkItem(delegate { this.CollectBackground(token); });
            }
            if (this.latest == null || DateTime.UtcNow - this.latest.SampledAtUtc > TimeSpan.FromSeconds(5)) {
                return null;
            }
            return this.latest;
        }
    }

    /// <summary>
    /// Runs on a pool thread and builds a complete Sample; the outcome is published under the gate
    /// in finally, so running is cleared even when collection throws.
    /// </summary>
    private void CollectBackground(CancellationToken token) {
        FastHardwareCounters.Sample result = null;
        bool retryLater = false;
        try {
            token.ThrowIfCancellationRequested();
            if (this.background == null) {
                this.background = new FastHardwareCounters.NativeQuery(new[]{
                    "\\GPU Engine(*)\\Utilization Percentage",
                    "\\GPU Adapter Memory(*)\\Dedicated Usage",
                    "\\PhysicalDisk(*)\\% Idle Time",
                    "\\PhysicalDisk(*)\\Disk Read Bytes/sec",
                    "\\PhysicalDisk(*)\\Disk Write Bytes/sec"});
            }
            this.background.Collect();
            token.ThrowIfCancellationRequested();
            // Indexes 0 to 4 follow the path order above.
            Dictionary<string, double> idle = this.background.Values(2);
            Dictionary<string, double> read = this.background.Values(3);
            Dictionary<string, double> write = this.background.Values(4);
            result = new FastHardwareCounters.Sample {
                SampledAtUtc = DateTime.UtcNow,
                Engines = this.background.Values(0).Select(p => FastHardwareCounters.Row(p.Key, "UtilizationPercentage", p.Value)).ToList(),
                Memory = this.background.Values(1).Select(p => FastHardwareCounters.Row(p.Key, "DedicatedUsage", p.Value)).ToList(),
                Disks = idle.Keys.Union(read.Keys).Union(write.Keys).Select(name => FastHardwareCounters.Row(
                    name,
                    "PercentIdleTime", FastHardwareCounters.Get(idle, name),
                    "DiskReadBytesPersec", FastHardwareCounters.Get(read, name),
                    "DiskWriteBytesPersec", FastHardwareCounters.Get(write, name))).ToList()
            };
        } catch {
            retryLater = true;
        } finally {
            lock (this.backgroundGate) {
                // If Dispose ran during collection, it skipped the query because running was true,
                // so the worker closes it here. latest is cleared so no stale sample survives a
                // failure or disposal.
                if (retryLater || this.disposed) {
                    if (this.background != null) {
                        this.background.Dispose();
                        this.background = null;
                    }
                    this.latest = null;
                    if (retryLater) {
                        this.nextBackgroundAttempt = DateTime.UtcNow.AddSeconds(30);
                    }
                } else {
                    this.latest = result;
                }
                this.running = false;
            }
        }
    }

    /// <summary>
    /// The background query is closed here only when no worker holds it; otherwise the worker's
    /// finally block closes it. The CPU query is disposed outside the lock.
    /// </summary>
    public void Dispose() {
        lock (this.backgroundGate) {
            this.disposed = true;
            this.latest = null;
            if (!this.running && this.background != null) {
                this.background.Dispose();
                this.background = null;
            }
        }
        if (this.cpu != null) {
            this.cpu.Dispose();
            this.cpu = null;
        }
    }

    /// <summary>
    /// Yields a boxed double, or null when the instance is missing, so rows carry null rather than
    /// zero.
    /// </summary>
    private static object Get(Dictionary<string, double> values, string key) {
        double value;
        return values.TryGetValue(key, out value) ? (object)value : null;
    }

    /// <summary>
    /// Fields alternate name and value and must come in pairs. Example: Row("_Total", "A", 1.0,
    /// "B", null) gives Name "_Total", A 1.0 and B null.
    /// </summary>
    private static Dictionary<string, object> Row(string name, params object[] fields) {
        Dictionary<string, object> row = new Dictionary<string, object>();
        row["Name"] = name;
        for (int i = 0; i < fields.Length; i += 2) {
            row[(string)fields[i]] = fields[i + 1];
        }
        return row;
    }

    internal sealed class Sample {
        internal DateTime SampledAtUtc;
        internal List<Dictionary<string, object>> Engines = new List<Dictionary<string, object>>();
        internal List<Dictionary<string, object>> Memory = new List<Dictionary<string, object>>();
        internal List<Dictionary<string, object>> Disks = new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Owns one PDH query handle plus one counter slot per path; a zero slot marks a path that
    /// could not be added.
    /// </summary>
    private sealed class NativeQuery : IDisposable {
        private IntPtr query;
        private readonly IntPtr[] counters;

        /// <summary>
        /// Paths that fail to add leave a zero slot, which Values treats as empty. The constructor
        /// throws, after closing the query, only when opening fails or every path fails.
        /// </summary>
        internal NativeQuery(string[] paths) {
            this.counters = new IntPtr[paths.Length];
            uint status = FastHardwareCounters.PdhOpenQuery(null, UIntPtr.Zero, out this.query);
            if (status != 0) throw new InvalidOperationException("PDH unavailable");
            try {
                for (int i = 0; i < paths.Length; i++) {
                    IntPtr counter;
                    if (FastHardwareCounters.PdhAddEnglishCounter(this.query, paths[i], UIntPtr.Zero, out counter) == 0) this.counters[i] = counter;
                }
                if (this.counters.All(c => c == IntPtr.Zero)) throw new InvalidOperationException("Counters unavailable");
            } catch {
                this.Dispose();
                throw;
            }
        }

        internal void Collect() {
            uint status = FastHardwareCounters.PdhCollectQueryData(this.query);
            // Besides success, one other status is tolerated; any other non-zero status throws so
            // the caller's catch starts the 30-second pause.
            if (status != 0 && status != 0x800007D5u) throw new InvalidOperationException("PDH collection failed");
        }

        /// <summary>
        /// Uses two calls: a sizing call with no buffer, then a fill into a buffer of the reported
        /// size. Names are compared ignoring case, and a duplicate name keeps the last value.
        /// </summary>
        internal Dictionary<string, double> Values(int index) {
            const uint DoubleNoCap100Format = 0x00008000u | 0x00000200u;
            const int ItemSize = 24;
            const uint MaximumBufferSize = 16u * 1024u * 1024u;
            Dictionary<string, double> result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            IntPtr counter = this.counters[index];
            if (counter == IntPtr.Zero) return result;
            uint size = 0, count = 0;
            uint status = FastHardwareCounters.PdhGetFormattedCounterArray(
                counter, DoubleNoCap100Format, ref size, ref count, IntPtr.Zero);
            // The sizing call must return the status treated as buffer-needed, with a size from 1
            // byte to 16 MiB; anything else yields an empty result.
            if (status != 0x800007D2u || size == 0 || size > MaximumBufferSize) {
                return result;
            }
            // If the fill again reports the buffer-needed status, the size is queried again and
            // one more fill is tried. After two such attempts the result is empty.
            for (int attempt = 0; attempt < 2; attempt++) {
                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                try {
                    // capacity keeps the allocated size because the call can overwrite size. count
                    // is checked against it so reads stay inside the buffer. Example: a 240-byte
                    // buffer holds 10 items of 24 bytes, so a count of 11 returns empty.
                    uint capacity = size;
                    status = FastHardwareCounters.PdhGetFormattedCounterArray(
                        counter, DoubleNoCap100Format, ref size, ref count, buffer);
                    if (status == 0) {
                        if (count > capacity / ItemSize) {
                            return result;
                        }
                        for (int i = 0; i < count; i++) {
                            // Each 24-byte item is read as a name pointer at offset 0, a status
                            // int at 8 and a double at 16. The name is copied into a managed
                            // string before finally frees the buffer.
                            IntPtr item = IntPtr.Add(buffer, i * ItemSize);
                            int itemStatus = Marshal.ReadInt32(item, 8);
                            if (itemStatus != 0 && itemStatus != 1) continue;
                            IntPtr text = Marshal.ReadIntPtr(item);
                            string name = Marshal.PtrToStringUni(text);
                            double value = (double)Marshal.PtrToStructure(IntPtr.Add(item, 16), typeof(double));
                            // Empty names and NaN, infinite or negative values are dropped.
                            if (!string.IsNullOrEmpty(name) && !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0) {
                                result[name] = value;
                            }
                        }
                        return result;
                    }
                    if (status != 0x800007D2u) {
                        return result;
                    }
                    size = 0;
                    count = 0;
                    status = FastHardwareCounters.PdhGetFormattedCounterArray(
                        counter, DoubleNoCap100Format, ref size, ref count, IntPtr.Zero);
                    if (status != 0x800007D2u || size == 0 || size > MaximumBufferSize) {
                        return result;
                    }
                } finally {
                    // Frees the buffer on every path, including the early returns inside the loop.
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return result;
        }

        /// <summary>
        /// Zeroing the handle makes a second call do nothing.
        /// </summary>
        public void Dispose() {
            if (this.query != IntPtr.Zero) {
                FastHardwareCounters.PdhCloseQuery(this.query);
                this.query = IntPtr.Zero;
            }
        }
    }
}
