/*
 * Provides two custom-drawn WinForms controls and plain telemetry data classes. The progress bar
 * paints a rounded track with a fill. The fill is either proportional to Value or, in Marquee
 * mode, a timer-driven block that sweeps across. The sidebar is a top-down flow panel hosted
 * inside a private viewport panel. The viewport sizes the flow panel to its full content height
 * and shifts it upward by a scroll offset. A custom scrollbar, the mouse wheel, focus changes and
 * arrow keys all move that offset through one clamping method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal class DalbedexProgressBar : Control
{
    private int value;
    private int minimum = 0;
    private int maximum = 100;
    private int phase;
    private ProgressBarStyle style = ProgressBarStyle.Blocks;
    private readonly Timer animation;

    public int Minimum
    {
        get { return minimum; }
        set { minimum = value; Invalidate(); }
    }

    public int Maximum
    {
        get { return maximum; }
        set { maximum = value; Invalidate(); }
    }

    public int Value
    {
        get { return value; }
        // Value is clamped against the current bounds only when it is set. With the default 0..100
        // range, setting 150 stores 100. Changing Minimum or Maximum afterwards leaves the stored
        // value as it is.
        set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); }
    }

    public ProgressBarStyle Style
    {
        get { return style; }
        set { style = value; UpdateAnimation(); Invalidate(); }
    }

    public DalbedexProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 10;
        BackColor = Theme.Bg;
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Progresso da operação";
        animation = new Timer { Interval = 40 };
        // Each 40 ms tick advances the phase by 3 and wraps it at 180, so one full sweep takes 60
        // ticks, about 2.4 seconds.
        animation.Tick += (s, e) => { phase = (phase + 3) % 180; Invalidate(); };
    }

    private void UpdateAnimation()
    {
        // The timer runs only while the bar is visible and in Marquee mode. The null check covers
        // any call made before the constructor creates the timer.
        if (animation != null) animation.Enabled = Visible && style == ProgressBarStyle.Marquee;
    }
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateAnimation();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's background lets the corners outside the rounded track blend in.
        g.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The width and height are reduced by one so the anti-aliased edge stays inside the
        // control. Math.Max keeps the rectangle valid for tiny sizes.
        Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        // The track is filled first, then the fill is clipped to the rounded path so its corners
        // follow the track. In determinate mode with Width 200 over 0..100 at value 25, the fill
        // is 50 px. In Marquee mode with Width 300, the block is 100 px, and x runs from -100 to
        // 300 as phase goes 0..180. At phase 90, x is 100.
        using (var path = Theme.Round(r, 5))
        using (var track = new SolidBrush(Theme.Disabled)) { g.FillPath(track, path); g.SetClip(path); int w = style == ProgressBarStyle.Marquee ? Math.Max(12, Width / 3) : (int)((double)Width * (value - minimum) / Math.Max(1, maximum - minimum)); int x = style == ProgressBarStyle.Marquee ? (int)((Width + w) * phase / 180.0) - w : 0; if (w > 0) using (var fill = Theme.AccentBrush(new Rectangle(x, 0, w, Height), false)) g.FillRectangle(fill, x, 0, w, Height); g.ResetClip(); }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
internal class DalbedexSidebarScroll : FlowLayoutPanel
{
    private readonly SidebarViewport viewport;
    private readonly DalbedexScrollBar bar;
    private bool collapsed;
    private bool syncing;
    private int offset;

    internal Panel Viewport { get { return viewport; } }
    /// <summary>
    /// The scrollbar plus a 2 px gap is subtracted only while the bar is shown.
    /// </summary>
    internal int NavigationWidth { get { return Math.Max(1, viewport.ClientSize.Width - (bar.Visible ? bar.Width + 2 : 0)); } }
    internal bool Collapsed
    {
        get { return collapsed; }
        // Collapsing or expanding resets the scroll to the top before re-laying out.
        set { if (collapsed == value) return; collapsed = value; offset = 0; Top = 0; viewport.PerformLayout(); Invalidate(); }
    }

    public DalbedexSidebarScroll()
    {
        DoubleBuffered = true;
        AutoScroll = false;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
        BackColor = Theme.Side;
        viewport = new SidebarViewport(this) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), BackColor = Theme.Side, Name = "sidebar-navigation-viewport" };
        bar = new DalbedexScrollBar { Width = 8, BackColor = Theme.Side, Visible = false, Name = "sidebar-scrollbar", TabStop = false };
        // The syncing flag stops MoveTo's own bar.Value assignment from feeding back into another
        // move.
        bar.ValueChanged += (s, e) => { if (!syncing) MoveTo(bar.Value); };
        // This panel becomes the viewport's child, so hosts must place Viewport, not this panel,
        // in their layout.
        viewport.Controls.Add(this);
        viewport.Controls.Add(bar);
        viewport.MouseWheel += (s, e) => Wheel(e);
        bar.MouseWheel += (s, e) => Wheel(e);
    }

    private sealed class SidebarViewport : Panel
    {
        private readonly DalbedexSidebarScroll links;
        private bool arranging;
        internal SidebarViewport(DalbedexSidebarScroll content) { links = content; DoubleBuffered = true; AutoScroll = false; TabStop = false; }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // SetBounds below triggers nested layouts, so the flag prevents re-entry. The bar is
            // still null when the viewport lays out during construction.
            if (arranging || links.bar == null) return;
            arranging = true;
            try {
                int viewport = ClientSize.Height, required = links.ContentHeight();
                // A 1 px tolerance keeps rounding from showing the scrollbar needlessly.
                bool overflow = required > viewport + 1;
                if (links.bar.Visible != overflow) links.bar.Visible = overflow;
                int reservedWidth = overflow ? links.bar.Width + 2 : 0;
                // Content is never shorter than the viewport and is shifted up by the current
                // offset.
                links.SetBounds(0, -links.offset, Math.Max(1, ClientSize.Width - reservedWidth), Math.Max(viewport, required));
                links.bar.SetBounds(ClientSize.Width - links.bar.Width, 2, links.bar.Width, Math.Max(1, viewport - 4));
                links.syncing = true;
                try { links.bar.Maximum = Math.Max(viewport, required); links.bar.LargeChange = Math.Max(1, viewport); }
                finally { links.syncing = false; }
                // Re-applying the offset clamps it against the new content height.
                links.MoveTo(links.offset);
            }
            finally { arranging = false; }
        }
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // Every child added to the panel scrolls itself into view when it receives focus.
        e.Control.Enter += NavigationEntered;
    }
    protected override void OnControlRemoved(ControlEventArgs e)
    {
        e.Control.Enter -= NavigationEntered;
        base.OnControlRemoved(e);
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (viewport != null) viewport.PerformLayout();
    }
    private void NavigationEntered(object sender, EventArgs e)
    {
        ScrollControlIntoView((Control)sender);
    }
    internal void ScrollControlIntoView(Control item)
    {
        // With a 300 px viewport at offset 0, an item spanning 320..360 moves the offset to 60.
        if (item.Top < offset) MoveTo(item.Top);
        else if (item.Bottom > offset + viewport.ClientSize.Height) MoveTo(item.Bottom - viewport.ClientSize.Height);
    }
    private int ContentHeight()
    {
        int height = Padding.Vertical;
        // Hidden children are skipped. Margins count because the flow layout spaces children by
        // them.
        foreach (Control c in Controls) if (c.Visible) height += c.Height + c.Margin.Vertical;
        return height;
    }
    private void MoveTo(int value)
    {
        // The offset is kept within 0 to content height minus viewport height. Height here is the
        // content height set by the viewport's layout.
        offset = Math.Max(0, Math.Min(Math.Max(0, Height - viewport.ClientSize.Height), value));
        Top = -offset;
        syncing = true;
        try { bar.Value = offset; } finally { syncing = false; }
    }
    private void Wheel(MouseEventArgs e)
    {
        // The integer division means one 120-unit notch scrolls 72 px, or 108 px when collapsed.
        // Deltas below 120 do not scroll. A positive delta (wheel up) lowers the offset.
        MoveTo(offset - e.Delta / 120 * (collapsed ? 108 : 72));
        HandledMouseEventArgs h = e as HandledMouseEventArgs;
        // Marking the event handled keeps the wheel from also reaching parent controls.
        if (h != null) h.Handled = true;
    }
    protected override void OnMouseWheel(MouseEventArgs e) { Wheel(e); }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Only unmodified navigation keys are taken, and only while focus is inside the sidebar.
        if ((keyData & Keys.Modifiers) == Keys.None && ContainsFocus && (key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End || key == Keys.PageUp || key == Keys.PageDown))
        {
            Control[] visible = Controls.Cast<Control>().Where(c => c.Visible && c.CanSelect).ToArray();
            if (visible.Length == 0) return base.ProcessCmdKey(ref msg, keyData);
            int current = Array.FindIndex(visible, c => c.ContainsFocus);
            // When no item holds focus, FindIndex returns -1 and navigation starts from the first
            // item.
            int index = Math.Max(0, current);
            // One page is the number of items of the current item's size that fit in the viewport,
            // minus one. A 400 px viewport with 40 px items and 8 px margins gives 400/48 - 1 = 7.
            int page = Math.Max(1, viewport.Height / Math.Max(1, visible[index].Height + visible[index].Margin.Vertical) - 1);
            if (key == Keys.Home) index = 0; else if (key == Keys.End) index = visible.Length - 1;
            else if (key == Keys.Up) index--; else if (key == Keys.Down) index++; else index += key == Keys.PageUp ? -page : page;
            index = Math.Max(0, Math.Min(visible.Length - 1, index));
            visible[index].Focus();
            ScrollControlIntoView(visible[index]);
            // Returning true consumes the key so it is not processed further.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
/// <summary>
/// Nullable readings such as Celsius are left null when no value was obtained.
/// </summary>
public class TemperatureTelemetry { public string Name { get; set; } public string Device { get; set; } public string Group { get; set; } public double? Celsius { get; set; } public string Source { get; set; } public DateTime SampledAtUtc { get; set; } }
public class HardwareTelemetrySnapshot
{
    public DateTime PerformanceCountersSampledAtUtc { get; set; } public DateTime SampledAtUtc { get; set; } public double CollectionMilliseconds { get; set; } public double? CpuTemperatureCelsius { get; set; } public string CpuTemperatureSource { get; set; } public List<TemperatureTelemetry> Temperatures { get; set; } = new List<TemperatureTelemetry>();
    public double? CpuClockMhz { get; set; } public string CpuClockSource { get; set; } public double? MemorySpeedMts { get; set; } public double? MemoryReportedSpeedMhz { get; set; } public string MemorySpeedDescription { get; set; }
    public List<GpuTelemetry> Gpus { get; set; } = new List<GpuTelemetry>(); public List<DiskTelemetry> Disks { get; set; } = new List<DiskTelemetry>(); public string Note { get; set; }
}
public class GpuTelemetry
{
    /// <summary>
    /// Identity and Vendor are internal fields rather than public properties.
    /// </summary>
    internal string Identity; internal uint Vendor; public string Name { get; set; } public double? UsagePercent { get; set; } public double? CoreClockMhz { get; set; } public double? MemoryClockMhz { get; set; }
    public long? UsedMemoryBytes { get; set; } public long? TotalMemoryBytes { get; set; } public double? TemperatureCelsius { get; set; } public string Source { get; set; }
}
public class DiskTelemetry { public double? TemperatureCelsius { get; set; } public string TemperatureSource { get; set; } public string Name { get; set; } public double? BusyPercent { get; set; } public double? ReadBytesPerSecond { get; set; } public double? WriteBytesPerSecond { get; set; } }
