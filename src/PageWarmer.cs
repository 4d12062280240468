using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/*
 * Creates the handles of pages that are not shown yet, in the background.
 * Each timer tick works through a queue of controls for up to six
 * milliseconds. Work runs only when canRun allows it and there has been no
 * user input for 700 ms. Each root page is first sized to the host and
 * handed to Prepare.
 */
internal sealed class PageWarmer : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInput info);

    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 40 };
    private readonly Queue<Control> queue = new Queue<Control>();
    private readonly HashSet<Control> roots = new HashSet<Control>();
    private readonly Func<bool> canRun;
    internal Action<Control> Prepare;
    internal static bool IgnoreUserInput;
    private bool disposed;
    private readonly Control host;

    internal PageWarmer(IEnumerable<Control> pages, Control host, Func<bool> canRun)
    {
        this.canRun = canRun;
        this.host = host;
        foreach (Control page in pages)
        {
            queue.Enqueue(page);
            roots.Add(page);
        }
        timer.Tick += Tick;
    }

    internal void Start()
    {
        if (!disposed)
        {
            timer.Start();
        }
    }

    internal bool Done { get { return disposed; } }

    private static int IdleMilliseconds()
    {
        // GetLastInputInfo exists only on Windows; elsewhere the user counts as idle.
        if (IgnoreUserInput || !App.IsWindows)
        {
            return int.MaxValue;
        }
        var info = new LastInput { Size = (uint)Marshal.SizeOf(typeof(LastInput)) };
        if (!GetLastInputInfo(ref info))
        {
            return int.MaxValue;
        }
        // Both values are millisecond tick counts that wrap. An unchecked subtraction still gives
        // the right difference across a wrap.
        return unchecked(Environment.TickCount - (int)info.Time);
    }

    private void Tick(object sender, EventArgs e)
    {
        // Once the queue is empty, the warmer stops itself for good, and Done then reports true.
        if (queue.Count == 0)
        {
            Dispose();
            return;
        }
        bool run;
        // If canRun throws, that counts as "not now". The tick waits and does not stop the warmer.
        try { run = canRun(); } catch { run = false; }
        if (!run || IdleMilliseconds() < 700)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        // The budget is checked only between controls, so a single slow handle creation can run
        // past 6 ms.
        while (queue.Count > 0 && sw.ElapsedMilliseconds < 6)
        {
            Control c = queue.Dequeue();
            if (c.IsDisposed)
            {
                continue;
            }
            var lv = c as ListView;
            if (lv != null && !lv.IsHandleCreated && lv.Items.Count > 150)
            {
                // Large lists are skipped here. They create their handles
                // when they are shown.
                continue;
            }
            if (roots.Contains(c))
            {
                // The page is sized to the host before its handle exists, so its layout runs at
                // the real width. Otherwise it would lay out again when first shown.
                if (host != null && !host.IsDisposed && host.ClientSize.Width > 0 && c.Size != host.ClientSize)
                {
                    c.Size = host.ClientSize;
                }
                try
                {
                    if (Prepare != null)
                    {
                        Prepare(c);
                    }
                }
                catch
                {
                }
            }
            try
            {
                if (!c.IsHandleCreated)
                {
                    // Reading Handle forces the handle to be created. Exceptions are dropped so
                    // that one bad control does not end warming.
                    _ = c.Handle;
                }
            }
            catch
            {
            }
            // A virtual stack panel hands over only its shown rows.
            var stack = c as DalbedexStackPanel;
            // Hidden virtual rows are not queued, so warming does not create every row of a long
            // list.
            foreach (Control child in stack != null && stack.Virtual ? stack.Materialized : c.Controls.Cast<Control>())
            {
                queue.Enqueue(child);
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        timer.Stop();
        timer.Dispose();
        queue.Clear();
    }
}
