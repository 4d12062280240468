/*
 * Dark-themed WinForms pieces: a pill-shaped label, a custom vertical scroll bar, an
 * auto-scrolling panel, a pass that themes a whole control tree, a panel that arranges two or
 * three sections, and an overlay that floats a themed bar over a scrollable pane.
 * DalbedexTheme.ApplyTree walks a tree once per control and hooks ControlAdded, so children added
 * later are themed too. For scrollable controls other than forms and DalbedexSidebarScroll it
 * calls ScrollOverlay.Attach. Each overlay places a DalbedexScrollBar on the form above the pane's
 * right edge. Sync copies the pane's sizes and offset into the bar, and the bar's ValueChanged
 * writes the offset back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Label painted as a rounded pill filled with BackColor, with the corners outside the pill cleared
/// to the parent's background.
/// </summary>
internal class DalbedexBadge : Label
{
    public DalbedexBadge()
    {
        Font = Theme.Font(8, true);
        ForeColor = Theme.Accent;
        BackColor = Theme.Selection;
        Size = new Size(100, 24);
        TextAlign = ContentAlignment.MiddleCenter;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing with the parent's colour makes the area outside the rounded path blend in;
        // Theme.Card is used while the badge has no parent.
        e.Graphics.Clear(Parent == null ? Theme.Card : Parent.BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The radius is half the height but at least 6, so at the default 24 px height it is 12
        // and both ends are fully round. The Math.Max(1, …) keeps the rectangle non-empty at tiny
        // sizes.
        using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Math.Max(6, Height / 2)))
        using (SolidBrush brush = new SolidBrush(BackColor))
            e.Graphics.FillPath(brush, path);
        // EndEllipsis cuts text that is too long with an ellipsis instead of wrapping it inside
        // the pill.
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Vertical scroll bar whose Value always stays within 0 to Maximum minus LargeChange. It is driven
/// by thumb drag, track clicks, the keyboard and code.
/// </summary>
internal class DalbedexScrollBar : Control
{
    private int maximum = 100;
    private int largeChange = 10;
    private int value;
    /// <summary>
    /// Distance from the thumb's top to the pointer at mouse-down, so the grabbed point stays under
    /// the cursor while dragging.
    /// </summary>
    private int dragOffset;
    private bool dragging;
    private bool hover;

    public event EventHandler ValueChanged;

    public int Value
    {
        get { return value; }
        set
        {
            // Clamp example: Maximum 100 and LargeChange 10 allow 0 to 90. When LargeChange is at
            // least Maximum, the only value is 0. ValueChanged is raised only when the stored
            // value really changes.
            int next = Math.Max(0, Math.Min(Math.Max(0, maximum - largeChange), value));
            if (this.value == next)
                return;
            this.value = next;
            Invalidate();
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }
    }

    public int Maximum
    {
        get { return maximum; }
        set
        {
            maximum = Math.Max(0, value);
            // Reassigning the current value re-clamps it against the new bounds, which may raise
            // ValueChanged.
            Value = this.value;
            Invalidate();
        }
    }

    public int LargeChange
    {
        get { return largeChange; }
        set
        {
            // Kept at 1 or more so the thumb maths and paging always have a positive step.
            largeChange = Math.Max(1, value);
            Value = this.value;
            Invalidate();
        }
    }

    public DalbedexScrollBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        Width = 12;
        MinimumSize = new Size(10, 40);
        BackColor = Theme.Bg;
        AccessibleRole = AccessibleRole.ScrollBar;
        AccessibleName = "Rolagem vertical";
        TabStop = true;
    }

    private Rectangle Thumb()
    {
        // Thumb height is Height × LargeChange / Maximum, at least 28 px and at most the full
        // height; long arithmetic avoids overflow. Example: Height 200, LargeChange 50, Maximum
        // 400 gives 25, raised to 28.
        int height = maximum <= 0 ? Height : Math.Max(28, Math.Min(Height, (int)((long)Height * largeChange / Math.Max(1, maximum))));
        // Maps Value over the free track. Example: Height 200, thumb 28, Maximum 400, LargeChange
        // 50 and Value 175 give 172 × 175 / 350 = 86.
        int top = maximum <= largeChange ? 0 : (int)((long)(Height - height) * value / (maximum - largeChange));
        // The thumb widens from 6 to 8 px on hover or drag, capped at Width − 4 and at least 3,
        // and is centred horizontally.
        int width = Math.Max(3, Math.Min(Width - 4, hover || dragging ? 8 : 6));
        return new Rectangle((Width - width) / 2, top, width, height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // When MicaSurface.Backdrop returns false, the background is filled with BackColor
        // instead.
        if (!MicaSurface.Backdrop(e.Graphics, this))
            e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var thumb = Thumb();
        // The thumb is Accent while focused or dragged. Otherwise it is a Line/Accent mix weighted
        // 0.7 on hover and 0.3 at rest.
        using (GraphicsPath path = Theme.Round(thumb, 4))
        using (SolidBrush brush = new SolidBrush(Focused || dragging ? Theme.Accent : hover ? Theme.Mix(Theme.Line, Theme.Accent, 0.7f) : Theme.Mix(Theme.Line, Theme.Accent, 0.3f)))
            e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
            return;
        // Taking focus on click lets the keyboard handling below work right away.
        Focus();
        Rectangle thumb = Thumb();
        if (thumb.Contains(e.Location))
        {
            dragging = true;
            // Capturing the mouse keeps MouseMove events arriving after the pointer leaves the
            // narrow bar.
            Capture = true;
            dragOffset = e.Y - thumb.Top;
        }
        else
        {
            // A click on the track above the thumb pages up by LargeChange, and a click below
            // pages down; the Value setter clamps the result.
            Value += e.Y < thumb.Top ? -LargeChange : LargeChange;
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging)
            return;
        Rectangle thumb = Thumb();
        // Inverse of Thumb(): the pointer position minus the grab offset, scaled from free-track
        // pixels to the value range. Example: Height 200, thumb 28, range 350, Y 100, offset 14
        // give 86 × 350 / 172 = 175.
        Value = (int)((long)Math.Max(0, e.Y - dragOffset) * Math.Max(0, Maximum - LargeChange) / Math.Max(1, Height - thumb.Height));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Any button release ends a drag, so a stale drag state cannot survive.
        dragging = false;
        Capture = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Modifier bits are masked off so Shift+Up still counts as Up. Returning true sends these
        // keys to OnKeyDown instead of letting them move focus.
        Keys key = keyData & Keys.KeyCode;
        return key == Keys.Up || key == Keys.Down || key == Keys.Prior ||
               key == Keys.Next || key == Keys.Home || key == Keys.End || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrow keys step by 24 units. End assigns Maximum, which the setter clamps down to
        // Maximum minus LargeChange.
        if (e.KeyCode == Keys.Home) Value = 0;
        else if (e.KeyCode == Keys.End) Value = Maximum;
        else if (e.KeyCode == Keys.Up) Value -= 24;
        else if (e.KeyCode == Keys.Down) Value += 24;
        else if (e.KeyCode == Keys.Prior) Value -= LargeChange;
        else if (e.KeyCode == Keys.Next) Value += LargeChange;
        else { base.OnKeyDown(e); return; }
        // Keys handled here are marked handled and suppressed so parents don't act on them again.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }
}

internal class DalbedexScrollPanel : Panel
{
    public DalbedexScrollPanel()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Theme.Bg;
    }
    /// <summary>
    /// SetWindowTheme needs a window handle, so the native dark theme is applied once the handle
    /// exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); DalbedexTheme.DarkNative(this); }
}

internal static class DalbedexTheme
{
    /// <summary>
    /// Records controls already visited so ApplyTree does not theme them twice or stack duplicate
    /// handlers, without keeping disposed controls alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> attached = new System.Runtime.CompilerServices.ConditionalWeakTable<Control, object>();

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr handle, string application, string id);

    internal static void DarkNative(Control control)
    {
        // The native theme is applied only to a created handle on an NT platform, and never while
        // high contrast is on.
        if (!control.IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT ||
            SystemInformation.HighContrast)
            return;
        // A missing uxtheme library or export is swallowed, leaving the default native look; the
        // HRESULT is ignored.
        try { SetWindowTheme(control.Handle, "DarkMode_Explorer", null); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    internal static void ApplyTree(Control control)
    {
        object ignored;
        // A second call for the same control returns here, so handlers are attached only once.
        if (attached.TryGetValue(control, out ignored)) return;
        attached.Add(control, new object());
        if (control is TextBoxBase || control is NumericUpDown || control is ListBox)
        {
            control.BackColor = Theme.Card;
            control.ForeColor = Theme.Text;
        }
        if (control is ScrollableControl || control is TextBoxBase || control is ListView || control is ComboBox || control is UpDownBase)
        {
            DarkNative(control);
            // A recreated handle loses its window theme, so it is reapplied on every
            // HandleCreated.
            control.HandleCreated += delegate { DarkNative(control); };
        }
        ScrollableControl scrollable = control as ScrollableControl;
        // Forms and DalbedexSidebarScroll are excluded from the floating overlay.
        if (scrollable != null && !(control is Form) && !(control is DalbedexSidebarScroll))
            ScrollOverlay.Attach(scrollable);
        DataGridView grid = control as DataGridView;
        if (grid != null)
        {
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = Theme.Card;
            grid.GridColor = Theme.Line;
            grid.BorderStyle = BorderStyle.None;
            grid.DefaultCellStyle.BackColor = Theme.Card;
            grid.DefaultCellStyle.ForeColor = Theme.Text;
            grid.DefaultCellStyle.SelectionBackColor = Theme.Selection;
            grid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Side;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
            grid.RowHeadersDefaultCellStyle.BackColor = Theme.Side;
        }
        // Recurses into existing children, then hooks ControlAdded so controls added later get the
        // same treatment.
        foreach (Control child in control.Controls) ApplyTree(child);
        control.ControlAdded += new ControlEventHandler(delegate(object s, ControlEventArgs e) { ApplyTree(e.Control); });
    }

    internal static void DrawFocus(Graphics g, Rectangle bounds)
    {
        // Bounds narrower or shorter than 2 px are too small for a 2 px outline and are skipped.
        if (bounds.Width < 2 || bounds.Height < 2) return;
        // The corner radius is capped at 5 and at half the smaller side, so small bounds stay
        // valid.
        int radius = Math.Min(5, Math.Min(bounds.Width, bounds.Height) / 2);
        using (GraphicsPath path = Theme.Round(bounds, radius))
        using (Pen pen = new Pen(Theme.Accent, 2))
            g.DrawPath(pen, path);
    }
}

internal class DalbedexCleanupLayout : DalbedexScrollPanel
{
    internal Control TemporarySection;
    internal Control CacheSection;
    internal Control PreviewSection;
    /// <summary>
    /// SetBounds on the sections raises Layout again; this flag stops that nested pass from
    /// rearranging.
    /// </summary>
    private bool arranging;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (arranging || TemporarySection == null || CacheSection == null)
            return;
        arranging = true;
        try
        {
            // The vertical scroll bar width plus 4 px is reserved up front, so the layout doesn't
            // jump when that bar appears.
            int available = Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            // At 760 px or more the first two sections sit side by side; below that they stack.
            bool columns = available >= 760;
            int gap = 12;
            // AutoScrollPosition is negative when scrolled, so adding it places sections in
            // scrolled coordinates. For example, scrolled 100 px down gives Y −100.
            Point scroll = AutoScrollPosition;
            int topBase = scroll.Y;
            int edgeBase = scroll.X;
            int contentHeight;
            if (columns)
            {
                // Example: with 1000 px available, the temporary section is 494 wide, and the
                // cache section starts at 506 and takes the remaining 494.
                int colWidth = (available - gap) / 2;
                TemporarySection.SetBounds(edgeBase, topBase, colWidth, TemporarySection.Height);
                CacheSection.SetBounds(edgeBase + colWidth + gap, topBase, available - colWidth - gap, CacheSection.Height);
                contentHeight = Math.Max(TemporarySection.Height, CacheSection.Height);
            }
            else
            {
                TemporarySection.SetBounds(edgeBase, topBase, available, TemporarySection.Height);
                CacheSection.SetBounds(edgeBase, topBase + TemporarySection.Height + gap, available, CacheSection.Height);
                // Stacked height is both sections plus one gap between them.
                contentHeight = TemporarySection.Height + CacheSection.Height + gap;
            }
            if (PreviewSection != null)
            {
                // The preview section, when set, spans the full width below the tallest column or
                // the stack.
                PreviewSection.SetBounds(edgeBase, topBase + contentHeight + gap, available, PreviewSection.Height);
                contentHeight += gap + PreviewSection.Height;
            }
            // A zero width requests no horizontal scrolling; the height adds 8 px of bottom
            // padding.
            AutoScrollMinSize = new Size(0, contentHeight + 8);
        }
        finally
        {
            arranging = false;
        }
    }
}

/// <summary>
/// Keeps one floating themed scroll bar per scrollable pane, in sync with the pane's scroll offset
/// and size.
/// </summary>
internal sealed class ScrollOverlay
{
    private readonly WeakReference target; // never extends the lifetime of its pane
    private DalbedexScrollBar bar;
    private bool syncing;
    /// <summary>
    /// List walked by the shared timer. A pane's Disposed handler removes its entry.
    /// </summary>
    private static readonly System.Collections.Generic.List<ScrollOverlay> all =
        new System.Collections.Generic.List<ScrollOverlay>();
    /// <summary>
    /// Maps each pane to its overlay so a second Attach for the same pane does nothing.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollableControl, ScrollOverlay> known =
        new System.Runtime.CompilerServices.ConditionalWeakTable<ScrollableControl, ScrollOverlay>();
    /// <summary>
    /// One timer shared by all overlays, created by the first Attach that gets past the platform
    /// check.
    /// </summary>
    private static System.Windows.Forms.Timer timer;

    private ScrollOverlay(ScrollableControl control) { target = new WeakReference(control); }

    internal static void Attach(ScrollableControl control)
    {
        // The overlay is skipped unless running on Windows, under a UI test, or with
        // DALBEDEX_SCROLL_OVERLAY set.
        if (!App.IsWindows && !App.IsUiTest() &&
            Environment.GetEnvironmentVariable("DALBEDEX_SCROLL_OVERLAY") == null) return;
        ScrollOverlay existing;
        if (known.TryGetValue(control, out existing)) return;
        ScrollOverlay o = new ScrollOverlay(control);
        known.Add(control, o);
        all.Add(o);
        control.Scroll += delegate { o.Sync(); };
        control.Layout += delegate { o.Sync(); };
        control.VisibleChanged += delegate { o.Sync(); };
        // The bar lives on the form, not the pane, so it must be disposed explicitly when the pane
        // goes away.
        control.Disposed += delegate { if (o.bar != null) o.bar.Dispose(); all.Remove(o); };
        if (timer == null)
        {
            // Covers content height changing without a Layout of the pane itself
            timer = new System.Windows.Forms.Timer();
            // Every 120 ms each overlay is resynced.
            timer.Interval = 120;
            timer.Tick += delegate
            {
                MainForm active = App.MainWindow;
                // No sync happens while the main window is disposed, hidden or minimized; with no
                // main window set, syncing proceeds.
                if (active != null && (active.IsDisposed || !active.Visible ||
                                       active.WindowState == FormWindowState.Minimized)) return;
                // Iterating a copy keeps the loop valid if the list changes during the pass.
                foreach (var item in all.ToArray()) item.Sync();
            };
            timer.Start();
        }
    }

    private void Sync()
    {
        ScrollableControl control = target.Target as ScrollableControl;
        if (control == null || control.IsDisposed) return;
        // The bar is shown only when the pane auto-scrolls, is visible with a handle, shows its
        // vertical scroll bar, and is taller than 30 px.
        bool needs = control.AutoScroll && control.Visible && control.IsHandleCreated &&
                     control.VerticalScroll.Visible && control.ClientSize.Height > 30;
        if (!needs)
        {
            if (bar != null && bar.Visible) bar.Visible = false;
            return;
        }
        Form window = control.FindForm();
        if (window == null) { if (bar != null && bar.Visible) bar.Visible = false; return; }
        // The bar is created lazily and re-parented when the pane ends up on a different form.
        if (bar == null || bar.Parent != window)
        {
            if (bar == null)
            {
                bar = new DalbedexScrollBar();
                bar.TabStop = false;  // ruler; the pane itself is the tab stop
                bar.Name = "themed-scroll";
                bar.ValueChanged += delegate
                {
                    // While Sync pushes pane values into the bar, this flag stops the bar from
                    // writing them straight back.
                    if (syncing) return;
                    // The horizontal offset is negated back so it is preserved when only the
                    // vertical position changes.
                    ScrollableControl pane = target.Target as ScrollableControl;
                    // AutoScroll positions store the vertical offset NEGATED.
                    if (pane != null) pane.AutoScrollPosition = new Point(-pane.AutoScrollPosition.X, bar.Value);
                };
                bar.MouseWheel += delegate(object s, MouseEventArgs e)
                {
                    ScrollableControl pane = target.Target as ScrollableControl;
                    // A 120-unit notch with 3 wheel lines moves 48 units. Integer division means a
                    // partial delta under 120 doesn't move the bar; the setter clamps the top end.
                    if (pane != null) bar.Value = Math.Max(0, bar.Value - e.Delta / 120 *
                        SystemInformation.MouseWheelScrollLines * 16);
                };
            }
            // Parenting the bar to the form lets it float above the pane and its content.
            window.Controls.Add(bar);
            Control host = control;
            while (host.Parent != null && host.Parent != window) host = host.Parent; // climb to a direct child
            // The bar takes the index of the pane's top-level ancestor on the form, which puts it
            // in front of that ancestor in z-order; otherwise it goes to index 0, the front.
            window.Controls.SetChildIndex(bar, host.Parent == window ? window.Controls.GetChildIndex(host) : 0);
        }
        // Converts the top-right corner of the pane's client area into form coordinates, so the
        // bar starts just right of the client area.
        Point corner = window.PointToClient(control.PointToScreen(
            new Point(control.ClientSize.Width, 0)));
        // Off Windows, the bar is shifted left by one scroll bar width so it sits inside the
        // client area.
        if (!App.IsWindows)
            corner.X -= SystemInformation.VerticalScrollBarWidth;
        Rectangle wanted = new Rectangle(corner.X, corner.Y,
            SystemInformation.VerticalScrollBarWidth, control.ClientSize.Height);
        // Bounds and colour are assigned only when they differ, which avoids needless layout and
        // repaint on every timer tick.
        if (bar.Bounds != wanted) bar.Bounds = wanted;
        if (bar.BackColor != control.BackColor) bar.BackColor = control.BackColor;
        syncing = true;
        try
        {
            // Maximum is the content height and LargeChange the visible height. Example: content
            // 1000 and client 300 allow 0 to 700, and a pane scrolled to Y −200 gives Value 200.
            bar.Maximum = Math.Max(control.ClientSize.Height, control.DisplayRectangle.Height);
            bar.LargeChange = Math.Max(1, control.ClientSize.Height);
            bar.Value = -control.AutoScrollPosition.Y;
        }
        finally { syncing = false; }
        if (!bar.Visible) bar.Visible = true;
    }
}
