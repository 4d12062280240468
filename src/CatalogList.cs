using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// catalog list — themed details list, custom dark headers, and empty
// states for the two "nothing here" cases: a first load (shimmer) and an
// empty list.
internal class CatalogList : ListView {
    // one-pixel-wide image list: every Catalog details list is single-line, so
    // this sets the rows to a uniform 36px without a runtime font metric
    ImageList rowHeight;
    // custom header strip painter, filled with the header colour
    HeaderChrome headerChrome;
    internal string EmptyText = "Nada por aqui ainda";
    internal string EmptyHint;
    internal DalbedexIcon EmptyIcon = DalbedexIcon.Catalog;
    internal int HoverIndex = -1;
    bool loading;
    static System.Windows.Forms.Timer shimmerTimer;
    static int shimmerPhase;
    static readonly List<CatalogList> shimmering = new List<CatalogList>();

    [DllImport("user32.dll")] static extern int GetScrollPos(IntPtr window, int bar);

    public CatalogList() {
        DoubleBuffered = true;
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        BorderStyle = BorderStyle.None;
        Font = Theme.Font(10f);
        Dock = DockStyle.Fill;
        OwnerDraw = true;
        // Disposed together with the list in Dispose.
        rowHeight = new ImageList { ImageSize = new Size(1, 36) };
        SmallImageList = rowHeight;
        // Mono draws the rows on a child window (its ListView.item_control) that covers the list's
        // own, so there the empty state is painted into that body's paint, after its rows.
        Control body = App.IsWindows ? null : typeof(ListView).GetField("item_control", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(this) as Control;
        if (body != null) body.Paint += (s, pe) => PaintEmpty(pe.Graphics);
    }

    // Redraw is switched off across handle creation and back on afterwards;
    // then the native dark theme, rounded region and header painter apply.
    protected override void OnHandleCreated(EventArgs e) {
        // 0x000B is WM_SETREDRAW with wParam 0. It suppresses drawing while the base creates the
        // handle. The finally block re-enables it even if base creation throws, so the list can
        // never stay frozen.
        ListNative.SendMessage(Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
        try { base.OnHandleCreated(e); }
        finally {
            ListNative.SendMessage(Handle, 0x000B, (IntPtr)1, IntPtr.Zero);
            Invalidate();
        }
        // These steps need a live handle, so they run only after base creation and redraw are
        // restored.
        DalbedexTheme.DarkNative(this);
        DalbedexFieldChrome.RoundRegion(this);
        AttachHeader();
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        // rounded clipping is part of the catalog's field-chrome language
        DalbedexFieldChrome.RoundRegion(this);
        // the empty state is painted over the list body; follow resizes
        if (Items.Count == 0) Invalidate();
    }

    // First-load skeleton: while a catalog loads, the empty list shows a
    // shimmering placeholder instead of the static "Nada por aqui ainda".
    // One shared timer drives every loading list — it stops itself once no
    // list is loading any more.
    internal bool Loading {
        get { return loading; }
        set {
            if (loading == value) return;
            loading = value;
            if (value) {
                shimmering.Add(this);
                if (shimmerTimer == null) {
                    shimmerTimer = new System.Windows.Forms.Timer { Interval = 50 };
                    shimmerTimer.Tick += (s, e) => {
                        // Phase wraps at 40. At the 50ms interval, one full sweep takes about two
                        // seconds, and every loading list shares the same phase.
                        shimmerPhase = (shimmerPhase + 1) % 40;
                        // The loop iterates over a copy because disposed lists are removed from
                        // the shared list while it runs.
                        foreach (CatalogList list in shimmering.ToArray()) {
                            if (list.IsDisposed) shimmering.Remove(list);
                            else if (list.Items.Count == 0 && list.Visible) list.Invalidate();
                        }
                        // The timer stops once no list is loading. The next list that starts
                        // loading restarts it rather than creating a new one.
                        if (shimmering.Count == 0) shimmerTimer.Stop();
                    };
                }
                // When motion is off or under a UI test, the timer never starts. The skeleton is
                // still painted once, by the Invalidate below, at phase 0.
                if (!shimmerTimer.Enabled && Motion.On && !App.IsUiTest()) shimmerTimer.Start();
            } else {
                shimmering.Remove(this);
            }
            Invalidate();
        }
    }

    void PaintEmpty(Graphics onBody = null) {
        if (loading && Items.Count == 0 && IsHandleCreated && ClientSize.Width >= 120) {
            PaintSkeleton(); return;
        }
        // only when a list really is empty — rows draw their own owner-drawn
        // hover, and this fill must not paint over them
        if (Items.Count > 0 || string.IsNullOrEmpty(EmptyText)
                || !IsHandleCreated || ClientSize.Width < 120 || ClientSize.Height < 60) return;
        int topInset = 0;
        if (View == View.Details && HeaderStyle != ColumnHeaderStyle.None) {
            // 0x101F is LVM_GETHEADER. The header's client bottom is the height to skip, so the
            // empty state never covers the column headers.
            IntPtr header = ListNative.SendMessage(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
            ListNative.Rect hr;
            if (header != IntPtr.Zero && ListNative.GetClientRect(header, out hr))
                topInset = hr.Bottom;
        }
        Rectangle area = new Rectangle(16, topInset, ClientSize.Width - 32, ClientSize.Height - topInset);
        // The list keeps the plain native body when there is too little room for the empty art.
        if (area.Height < 50) return;
        using (Graphics own = onBody == null ? Graphics.FromHwnd(Handle) : null) {
            Graphics g = onBody ?? own;
            using (SolidBrush bg = new SolidBrush(BackColor))
                g.FillRectangle(bg, 0, topInset, ClientSize.Width, ClientSize.Height - topInset);
            EmptyArt.Paint(g, area, EmptyText, EmptyHint, EmptyIcon);
        }
    }

    void PaintSkeleton() {
        int topInset = 0;
        if (View == View.Details && HeaderStyle != ColumnHeaderStyle.None) {
            IntPtr header = ListNative.SendMessage(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
            ListNative.Rect hr;
            if (header != IntPtr.Zero && ListNative.GetClientRect(header, out hr)) topInset = hr.Bottom;
        }
        const int ROW = 36;
        using (Graphics g = Graphics.FromHwnd(Handle)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(BackColor))
                g.FillRectangle(bg, 0, topInset, ClientSize.Width, ClientSize.Height - topInset);
            // The skeleton shows between 1 and 8 placeholder rows of 36px. On a 300px body under a
            // 30px header, that is 270 / 36 = 7 rows.
            int rows = Math.Max(1, Math.Min(8, (ClientSize.Height - topInset) / ROW));
            // The sweep runs from 150px left of the widget to 150px past its right edge over 40
            // phases. At width 450, phase 0 gives x = -150, phase 20 gives 225, and phase 39 gives
            // about 577. This lets the 160px band enter and leave fully off-chip.
            float sweepX = (shimmerPhase / 40f) * (ClientSize.Width + 300) - 150;
            Color barCol = Theme.Mix(BackColor, Theme.Text, Theme.Light ? 0.08f : 0.07f);
            Color glow = Theme.Mix(BackColor, Theme.Text, Theme.Light ? 0.14f : 0.13f);
            for (int row = 0; row < rows; row++) {
                int cy = topInset + row * ROW + 12, x = 16;
                // 3 varied chips per row, a stable pattern
                float[] frac = { 0.26f, 0.40f, 0.18f };
                for (int i = 0; i < frac.Length; i++) {
                    // Chip width shrinks by 0 %, 8 % or 16 % on a three-row cycle. At width 460,
                    // the first chip measures 104, 95 and 87px across rows 0 to 2.
                    int w = (int)((ClientSize.Width - 60) * frac[i] * (1f - (row % 3) * 0.08f));
                    // Chips are at least 20px wide, and the x advance below uses the same floor so
                    // the chips never overlap.
                    Rectangle box = new Rectangle(x, cy, Math.Max(20, w), 12);
                    using (GraphicsPath path = Theme.Round(box, 6)) {
                        using (SolidBrush b = new SolidBrush(barCol)) g.FillPath(b, path);
                        // shimmer sweep clipped to the chip
                        RectangleF band = new RectangleF(sweepX - 80, cy, 160, 12);
                        if (band.IntersectsWith(box)) {
                            using (LinearGradientBrush lb = new LinearGradientBrush(
                                    new RectangleF(sweepX - 80, cy, 160, 12),
                                    Color.FromArgb(0, glow), Color.FromArgb(0, glow), LinearGradientMode.Horizontal)) {
                                lb.InterpolationColors = new ColorBlend {
                                    Colors = new[] { Color.FromArgb(0, glow), glow, Color.FromArgb(0, glow) },
                                    Positions = new[] { 0f, 0.5f, 1f }
                                };
                                // The clip is saved and restored so each chip's clip cannot leak
                                // into the next chip or row.
                                System.Drawing.Drawing2D.GraphicsState snap = g.Save();
                                g.SetClip(path);
                                g.FillRectangle(lb, band);
                                g.Restore(snap);
                            }
                        }
                    }
                    x += Math.Max(20, w) + 24;
                }
            }
        }
    }

    protected override void OnHandleDestroyed(EventArgs e) {
        // The header window goes away with the list's handle, so the subclass is dropped here. A
        // recreated handle gets a fresh one from OnHandleCreated.
        if (headerChrome != null) { headerChrome.Dispose(); headerChrome = null; }
        base.OnHandleDestroyed(e);
    }

    // SysHeader32 subclass: draws its bottom divider line and pads the
    // remainder strip beyond the last column.
    sealed class HeaderChrome : NativeWindow, IDisposable {
        internal HeaderChrome(IntPtr handle) { AssignHandle(handle); }
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // 0x0317 and 0x0318 are WM_PRINT and WM_PRINTCLIENT, which draw into the HDC passed in
            // wParam. Plain WM_PAINT draws on the header's own window instead.
            if ((m.Msg == 0x0317 || m.Msg == 0x0318) && m.WParam != IntPtr.Zero) {
                using (Graphics g = Graphics.FromHdc(m.WParam)) PaintRemainder(g);
            } else if (m.Msg == 0x000F && Handle != IntPtr.Zero) {
                using (Graphics g = Graphics.FromHwnd(Handle)) PaintRemainder(g);
            }
        }
        void PaintRemainder(Graphics g) {
            ListNative.Rect client;
            if (!ListNative.GetClientRect(Handle, out client)) return;
            int right = 0;
            // 0x1200 is HDM_GETITEMCOUNT. 0x1207 below is HDM_GETITEMRECT. The right edge is the
            // furthest column end actually reported.
            int count = (int)ListNative.SendMessage(Handle, 0x1200, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < count; i++) {
                ListNative.Rect item = default(ListNative.Rect);
                if (ListNative.GetHeaderItemRect(Handle, 0x1207, (IntPtr)i, ref item) != IntPtr.Zero)
                    right = Math.Max(right, item.Right);
            }
            // The right edge is clamped into [0, client width], so columns scrolled or sized past
            // the edge never give a negative fill width.
            right = Math.Max(0, Math.Min(client.Right, right));
            if (right < client.Right)
                using (SolidBrush fill = new SolidBrush(HeaderFill))
                    g.FillRectangle(fill, right, 0, client.Right - right, client.Bottom);
            // the bottom divider runs across the whole header to the widget edge
            if (client.Bottom > 0)
                using (Pen pen = new Pen(Theme.Line))
                    g.DrawLine(pen, 0, client.Bottom - 1, client.Right, client.Bottom - 1);
        }
        /// <summary>
        /// ReleaseHandle detaches the subclass without destroying the header window, which the list
        /// still owns.
        /// </summary>
        public void Dispose() { if (Handle != IntPtr.Zero) ReleaseHandle(); }
    }

    void AttachHeader() {
        if (!IsHandleCreated || View != View.Details) return;
        IntPtr header = ListNative.SendMessage(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
        if (header == IntPtr.Zero) return;
        // When the handle is unchanged, the existing subclass is kept; subclassing the same header
        // twice would chain two painters.
        if (headerChrome != null && headerChrome.Handle == header) return;
        if (headerChrome != null) headerChrome.Dispose();
        headerChrome = new HeaderChrome(header);
    }

    protected override void WndProc(ref Message m) {
        base.WndProc(ref m);
        // WM_PAINT, WM_STYLECHANGED and WM_THEMECHANGED can replace or first expose the header
        // control. AttachHeader re-subclasses it only when its handle differs.
        if (m.Msg == 0x000F || m.Msg == 0x007D || m.Msg == 0x031A) AttachHeader();
        // the empty state must sit above the list's own WM_PAINT
        if (m.Msg == 0x000F) { PaintRowRemainder(); PaintEmpty(); }
    }

    // Rows only cover the columns' total width; with more columns than
    // fit, or on a wide widget, the remainder strip is left unpainted.
    // Fill it with the list colour after the native paint.
    void PaintRowRemainder() {
        // When the list is empty, PaintEmpty already fills the body, so this fill is skipped.
        // GetScrollPos exists only on Windows; elsewhere the native list paints its own remainder.
        if (!App.IsWindows || View != View.Details || Columns.Count == 0 || !IsHandleCreated || Items.Count == 0) return;
        // The horizontal scroll offset is subtracted, so the total is the on-screen right edge of
        // the last column. Column widths 100 + 200 with a 50px scroll give 250.
        int total = -GetScrollPos(Handle, 0);
        foreach (ColumnHeader col in Columns) total += col.Width;
        if (total >= ClientSize.Width) return;
        int headerBottom = 0;
        IntPtr header = ListNative.SendMessage(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
        ListNative.Rect hr;
        if (header != IntPtr.Zero && ListNative.GetClientRect(header, out hr)) headerBottom = hr.Bottom;
        using (Graphics g = Graphics.FromHwnd(Handle))
        using (SolidBrush bg = new SolidBrush(BackColor))
            g.FillRectangle(bg, total, headerBottom,
                ClientSize.Width - total, Math.Max(0, ClientSize.Height - headerBottom));
    }

    internal static Color HeaderFill {
        get { return Theme.Mix(Theme.Card, Theme.Bg, Theme.Light ? 0.55f : 0.45f); }
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) {
        using (SolidBrush bg = new SolidBrush(HeaderFill)) e.Graphics.FillRectangle(bg, e.Bounds);
        // The header font is created per draw call and disposed after it.
        using (Font f = Theme.Font(8.5f, true))
            TextRenderer.DrawText(e.Graphics, (e.Header.Text ?? "").ToUpper(CultureInfo.CurrentCulture), f,
                new Rectangle(e.Bounds.X + 12, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 16), e.Bounds.Height),
                Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Rows are painted entirely in OnDrawSubItem, so the per-item pass draws nothing.
    /// </summary>
    protected override void OnDrawItem(DrawListViewItemEventArgs e) { }

    internal static void RowDivider(Graphics g, Rectangle row) {
        using (Pen pen = new Pen(Theme.Mix(Theme.Card, Theme.Line, 0.55f)))
            g.DrawLine(pen, row.Left, row.Bottom - 1, row.Right, row.Bottom - 1);
    }

    // hover tracking — repaints only the previous and the new row
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (View != View.Details) return;
        ListViewItem item = GetItemAt(e.X, e.Y);
        int index = item == null ? -1 : item.Index;
        if (index == HoverIndex) return;
        int old = HoverIndex;
        HoverIndex = index;
        RepaintRow(old);
        RepaintRow(index);
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        int old = HoverIndex;
        HoverIndex = -1;
        RepaintRow(old);
    }

    void RepaintRow(int index) {
        // The index may be stale after items are removed, so it is range-checked before Items is
        // touched.
        if (index < 0 || index >= Items.Count || !IsHandleCreated) return;
        // Bounds can throw ArgumentException for an item that is not currently laid out. A missed
        // repaint is then ignored.
        try { Invalidate(Items[index].Bounds); }
        catch (ArgumentException) { }
    }

    internal static void RowBackground(Graphics g, DrawListViewSubItemEventArgs e, bool hover) {
        bool selected = e.Item.Selected;
        using (SolidBrush b = new SolidBrush(selected ? Theme.Selection
                : (hover ? Theme.Mix(Theme.Card, Theme.Hover, 0.7f) : Theme.Card)))
            g.FillRectangle(b, e.Bounds);
        // Selected rows drop the divider and instead show a 3px accent bar in column 0, inset 4px
        // top and bottom. The bar is never shorter than 2px.
        if (!selected) RowDivider(g, e.Bounds);
        else if (e.ColumnIndex == 0)
            using (LinearGradientBrush fill = new LinearGradientBrush(
                    new Rectangle(e.Bounds.X, e.Bounds.Y - 1, 3, e.Bounds.Height + 2), Theme.AccentEnd, Theme.Accent,
                    LinearGradientMode.Vertical))
                g.FillRectangle(fill, e.Bounds.X, e.Bounds.Y + 4, 3, Math.Max(2, e.Bounds.Height - 8));
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e) {
        RowBackground(e.Graphics, e, e.ItemIndex == HoverIndex);
        // rows with their own colour keep it; otherwise columns from the
        // third on are coloured by their status text
        Color fg = (e.Item.ForeColor != ForeColor && e.Item.ForeColor != Theme.Text) ? e.Item.ForeColor
            : (e.ColumnIndex >= 2 ? Theme.StatusColor(e.SubItem.Text) : Theme.Text);
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font,
            new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 18, e.Bounds.Height), fg,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            if (headerChrome != null) { headerChrome.Dispose(); headerChrome = null; }
            rowHeight.Dispose();
        }
        base.Dispose(disposing);
    }

    internal static class ListNative {
        [StructLayout(LayoutKind.Sequential)] internal struct Rect { internal int Left, Top, Right, Bottom; }
        [DllImport("user32.dll", CharSet = CharSet.Auto)] internal static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)] internal static extern IntPtr GetHeaderItemRect(IntPtr handle, int message, IntPtr wParam, ref Rect rect);
        [DllImport("user32.dll")] internal static extern bool GetClientRect(IntPtr handle, out Rect rect);
    }
}

// CheckableList — a CatalogList whose rows draw the theme's own checkbox
// instead of the stock one.
internal class CheckableList : CatalogList {
    static Rectangle CheckBox(Rectangle row) { return new Rectangle(row.X + 9, row.Y + (row.Height - 20) / 2, 20, 20); }

    // Mono ticks a row only inside its own undrawn box at the row's bottom-left corner, so there
    // a click on the drawn box ticks the row, unless Mono's own box already did.
    ListViewItem pressed; bool pressedChecked;
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        pressed = App.IsWindows || !CheckBoxes ? null : GetItemAt(e.X, e.Y);
        if (pressed != null && !CheckBox(pressed.Bounds).Contains(e.Location)) pressed = null;
        pressedChecked = pressed != null && pressed.Checked;
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (pressed != null && pressed.Checked == pressedChecked && CheckBox(pressed.Bounds).Contains(e.Location)) pressed.Checked = !pressedChecked;
        pressed = null;
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e) {
        RowBackground(e.Graphics, e, e.ItemIndex == HoverIndex);
        int textX = 12;
        if (e.ColumnIndex == 0 && CheckBoxes) {
            Theme.DrawCheck(e.Graphics, CheckBox(e.Bounds), e.Item.Checked, Enabled);
            // Text starts after the 20px checkbox at x+9, with a 9px gap: 9 + 20 + 9 = 38.
            textX = 38;
        }
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font,
            new Rectangle(e.Bounds.X + textX, e.Bounds.Y, Math.Max(1, e.Bounds.Width - textX - 8), e.Bounds.Height),
            e.Item.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
