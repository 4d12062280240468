using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// Animations of the app. On follows the "Animações" preference; with motion off, under UI tests
/// or before the owner has a window, a step goes straight to its final value.
/// </summary>
internal static class Motion
{
    internal static bool On = true;

    /// <summary>
    /// Calls step with values eased from "from" to "to" over the given time, on the UI thread, and
    /// always ends with "to".
    /// </summary>
    internal static void Animate(Control owner, double from, double to, int milliseconds, Action<double> step)
    {
        if (!On || App.IsUiTest() || owner == null || !owner.IsHandleCreated || owner.IsDisposed || milliseconds <= 0)
        {
            step(to);
            return;
        }
        Stopwatch clock = Stopwatch.StartNew();
        Timer timer = new Timer { Interval = 15 };
        timer.Tick += delegate
        {
            double t = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / milliseconds);
            bool done = t >= 1.0 || owner.IsDisposed;
            if (done) { timer.Stop(); timer.Dispose(); }
            // An exception leaving a timer tick ends the process under Mono, so a failing step
            // only stops the animation.
            try { if (!owner.IsDisposed) step(done ? to : from + (to - from) * (1 - Math.Pow(1 - t, 3))); }
            catch (Exception ex) { if (!done) { timer.Stop(); timer.Dispose(); } try { ExecutionHub.Log("motion", ex.ToString()); } catch { } }
        };
        timer.Start();
    }
}
