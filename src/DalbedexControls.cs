/*
 * Themed WinForms inputs: a borderless text box, a numeric spinner with a repainted stepper, a
 * decimal spinner that takes '.' or ',' as separator, and an owner-drawn list box.
 * DalbedexFieldChrome holds the shared drawing. It rounds each control's Region to Theme.Radius,
 * scales sizes by the control's DPI, and draws a rounded outline whose colour follows the enabled,
 * focused and hover state. On Windows the text box shrinks its client rectangle in WndProc and
 * paints the outline into the freed window border. The numeric input paints the same outline in
 * OnPaint. Handle creation does the first rounding, and size, focus and mouse changes repaint it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class DalbedexTextBox : TextBox
{
    /// <summary>
    /// When set, the box switches between no scroll bar and a vertical one to fit its text, but
    /// only while it is multiline, read-only and word-wrapped.
    /// </summary>
    public bool AutoVerticalScroll;
    /// <summary>
    /// Re-entry guards. updatingBars stops the nested calls that a ScrollBars assignment can
    /// trigger, and creatingHandle blocks updates while base.CreateHandle runs.
    /// </summary>
    bool updatingBars; bool creatingHandle;
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Five lines of 17 px is 85 px, which exceeds a 80 px client minus 4 (76), so this is true; at
    /// a 90 px client it is false (85 &gt; 86 fails). Zero lines or a zero line height always give
    /// false.
    /// </summary>
    internal static bool NeedsVerticalScroll(int lines, int lineHeight, int clientHeight)
    { return lines > 0 && lineHeight > 0 && lines * lineHeight > clientHeight - 4; }
    void UpdateScrollBars()
    {
        // A ScrollBars value of Horizontal or Both set by a caller is left alone.
        if (!AutoVerticalScroll || !Multiline || !ReadOnly || !WordWrap || !IsHandleCreated ||
            updatingBars || creatingHandle || Font == null ||
            (ScrollBars != ScrollBars.None && ScrollBars != ScrollBars.Vertical)) return;
        // Empty text counts as zero lines without asking the window; otherwise the native
        // control's reply to the message is used as the line count.
        int lines = TextLength == 0 ? 0 : (int)SendMessage(Handle, 0xBA, IntPtr.Zero, IntPtr.Zero);
        ScrollBars wanted = NeedsVerticalScroll(lines, Font.Height, ClientSize.Height) ? ScrollBars.Vertical : ScrollBars.None;
        // The property is written only when it differs, and updatingBars is held during the write
        // so the resize and text events it raises return early.
        if (ScrollBars != wanted) { updatingBars = true; try { ScrollBars = wanted; } finally { updatingBars = false; } }
    }
    protected override void CreateHandle() { creatingHandle = true; try { base.CreateHandle(); } finally { creatingHandle = false; } }
    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScrollBars(); }
    internal bool ShowsPlaceholder
    { get { return PlaceholderVisible(Multiline, TextLength, Placeholder, Focused, ReadOnly); } }
    /// <summary>
    /// True only for an empty multiline box with a non-empty placeholder that is unfocused, or
    /// focused but read-only.
    /// </summary>
    internal static bool PlaceholderVisible(bool multiline, int length, string placeholder,
        bool focused, bool readOnly)
    {
        return multiline && length == 0 && !string.IsNullOrEmpty(placeholder) &&
            (!focused || readOnly);
    }
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        UpdateScrollBars();
        // The placeholder is drawn over the native paint rather than held as text, so any text
        // change forces a repaint to add or remove it.
        if (Multiline && !string.IsNullOrEmpty(Placeholder)) Invalidate();
    }
    /// <summary>
    /// Runs after the native paint and draws onto the client with CreateGraphics. If there is a
    /// title and the client is at least 110 px tall, EmptyArt draws the fuller empty state.
    /// Otherwise the translated placeholder is drawn in the muted colour, inset 2 px left and 1 px
    /// top, with a width and height of at least 1.
    /// </summary>
    void PaintPlaceholder()
    {
        if (!ShowsPlaceholder || !IsHandleCreated) return;
        using (Graphics g = CreateGraphics())
        {
            if (!string.IsNullOrEmpty(PlaceholderTitle) && ClientSize.Height >= 110)
                EmptyArt.Paint(g, ClientRectangle, PlaceholderTitle, Placeholder, PlaceholderIcon);
            else
                TextRenderer.DrawText(g, AppLanguage.T(Placeholder), Font,
                    new Rectangle(2, 1, Math.Max(1, ClientSize.Width - 4), Math.Max(1, ClientSize.Height - 2)),
                    Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        }
    }
    /// <summary>
    /// Set by mouse enter and leave, and passed to the frame drawing to pick the hover outline
    /// colour.
    /// </summary>
    bool hover;
    public string Placeholder;
    public string PlaceholderTitle;
    public DalbedexIcon PlaceholderIcon = DalbedexIcon.Catalog;
    public DalbedexTextBox()
    {
        AutoSize = false; base.BorderStyle = BorderStyle.None; BackColor = Theme.Card; ForeColor = Theme.Text;
        Font = Theme.Font(10); Height = 34;
    }
    /// <summary>
    /// Hides the base property: the setter ignores its value and forces None, because the visible
    /// border comes from the chrome drawing.
    /// </summary>
    public new BorderStyle BorderStyle { get { return base.BorderStyle; } set { base.BorderStyle = BorderStyle.None; } }
    /// <summary>
    /// Each new handle is created with fixed bits cleared from the extended and regular window
    /// styles; the &amp;= ~ keeps all other bits.
    /// </summary>
    protected override CreateParams CreateParams
    { get { CreateParams p = base.CreateParams; p.ExStyle &= ~0x00020200; p.Style &= ~0x00800000; return p; } }
    /// <summary>
    /// The scroll update is queued with BeginInvoke because creatingHandle is still true here. A
    /// direct call would return at once, so the update waits for CreateHandle to finish.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        DalbedexTheme.DarkNative(this); DalbedexFieldChrome.RoundRegion(this); DalbedexFieldChrome.RefreshFrame(this);
        if (!updatingBars && AutoVerticalScroll) BeginInvoke((Action)UpdateScrollBars);
    }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        DalbedexFieldChrome.RoundRegion(this); InvalidateFrame();
    }
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // A single-line box stays at least the font height plus 14; a 16 px font gives a 30 px
        // minimum.
        if (!Multiline && Font != null) Height = Math.Max(Height, Font.Height + 14);
        if (IsHandleCreated) DalbedexFieldChrome.RefreshFrame(this);
    }
    protected override void SetBoundsCore(int x, int y, int width, int height,
        BoundsSpecified specified)
    {
        // The same minimum is applied to every bounds change, so layout cannot shrink a
        // single-line box below it. Multiline boxes are not clamped.
        if (!Multiline && Font != null) height = Math.Max(height, Font.Height + 14);
        base.SetBoundsCore(x, y, width, height, specified);
    }
    /// <summary>
    /// Focus changes both the outline colour and whether the placeholder shows, so the frame and
    /// the client are both repainted.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    { base.OnGotFocus(e); InvalidateFrame(); if (Multiline && !string.IsNullOrEmpty(Placeholder)) Invalidate(); }
    protected override void OnLostFocus(EventArgs e)
    { base.OnLostFocus(e); InvalidateFrame(); if (Multiline && !string.IsNullOrEmpty(Placeholder)) Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); InvalidateFrame(); }
    protected override void OnMouseEnter(EventArgs e) { hover = true; base.OnMouseEnter(e); InvalidateFrame(); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; base.OnMouseLeave(e); InvalidateFrame(); }
    /// <summary>
    /// Draws straight onto the window DC rather than queueing a repaint, and does nothing before
    /// the handle exists.
    /// </summary>
    void InvalidateFrame()
    {
        if (IsHandleCreated) DalbedexFieldChrome.PaintWindowFrame(this, Focused, hover);
    }
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // 0x0083 is WM_NCCALCSIZE. The client rectangle is inset by 9 DPI-scaled px horizontally
        // and 5 px vertically, and is never less than 1 px wide or tall. Only Windows paints the
        // frame this makes room for; elsewhere the inset would leave the text no room.
        if (App.IsWindows && m.Msg == 0x0083 && m.LParam != IntPtr.Zero)
        {
            // The proposed client rectangle is read from lParam, shrunk, and written back in
            // place.
            DalbedexFieldChrome.Rect rc = (DalbedexFieldChrome.Rect)Marshal.PtrToStructure(m.LParam, typeof(DalbedexFieldChrome.Rect));
            int x = DalbedexFieldChrome.Pixels(this, 9), y = DalbedexFieldChrome.Pixels(this, 5);
            // At 96 DPI a 0..200 span becomes 9..191. In a window only 10 px wide, Right clamps to
            // Left + 1 = 10.
            rc.Left += x; rc.Right = Math.Max(rc.Left + 1, rc.Right - x);
            rc.Top += y; rc.Bottom = Math.Max(rc.Top + 1, rc.Bottom - y);
            Marshal.StructureToPtr(rc, m.LParam, false);
            m.Result = IntPtr.Zero;
        }
        // The base handling of these messages can paint over the border area, so the frame is
        // redrawn after it.
        if (m.Msg == 0x85 || m.Msg == 0x0F || m.Msg == 0x0014) InvalidateFrame();
        // The placeholder is drawn after the base paint so it lands on top of the native text
        // area.
        if (m.Msg == 0x0F) PaintPlaceholder();
        // For this message wParam is treated as a device context, and the frame is drawn into it
        // as well.
        if (m.Msg == 0x0317 && m.WParam != IntPtr.Zero)
        {
            using (Graphics g = Graphics.FromHdc(m.WParam)) DalbedexFieldChrome.DrawNativeFrame(this, g, Focused, hover);
        }
    }
}
/// <summary>
/// A NumericUpDown whose inner TextBox and button child are laid out by hand. The surface and
/// outline are user-painted, and the button child's painting is replaced through StepperChrome.
/// </summary>
class DalbedexNumericInput : NumericUpDown
{
    bool hover;
    /// <summary>
    /// Guards OnLayout, because calling SetBounds on the children raises layout again.
    /// </summary>
    bool arranging;
    /// <summary>
    /// Wraps at most one child: the first one that is not a TextBox.
    /// </summary>
    StepperChrome stepper;
    public DalbedexNumericInput()
    {
        base.BorderStyle = BorderStyle.None; BackColor = Theme.Card; ForeColor = Theme.Text;
        Font = Theme.Font(10); AutoSize = false; Height = 34;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
    }
    public new BorderStyle BorderStyle { get { return base.BorderStyle; } set { base.BorderStyle = BorderStyle.None; } }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e); DalbedexFieldChrome.RoundRegion(this); AttachStepper();
    }
    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // Children are recoloured as they are added. Their focus changes invalidate the parent
        // because its outline follows ContainsFocus, which changes when the inner text box gains
        // or loses focus.
        e.Control.BackColor = Theme.Card; e.Control.ForeColor = Theme.Text;
        e.Control.GotFocus += delegate { Invalidate(); };
        e.Control.LostFocus += delegate { Invalidate(); };
        // Children added before the handle exists are picked up later by OnHandleCreated.
        if (IsHandleCreated) AttachStepper();
    }
    void AttachStepper()
    {
        foreach (Control child in Controls)
        {
            // TextBoxes are skipped, and once a stepper exists every child is skipped, so repeated
            // calls never wrap twice.
            if (child is TextBox || stepper != null) continue;
            stepper = new StepperChrome(child, this);
            break;
        }
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (arranging) return;
        arranging = true;
        try
        {
            // At 96 DPI in a 120×34 control, the text box sits at x=10 with width 120-10-26-4=80,
            // vertically centred but no higher than y=3. The stepper sits at x=120-26-5=89, y=4,
            // at 26×26.
            int pad = DalbedexFieldChrome.Pixels(this, 10);
            int stepWidth = DalbedexFieldChrome.Pixels(this, 26);
            foreach (Control child in Controls)
            {
                TextBox text = child as TextBox;
                if (text != null)
                    text.SetBounds(pad, Math.Max(3, (Height - text.PreferredSize.Height) / 2),
                        Math.Max(1, Width - pad - stepWidth - 4), text.PreferredSize.Height);
                else
                    child.SetBounds(Math.Max(0, Width - stepWidth - 5), 4, stepWidth,
                        Math.Max(1, Height - 8));
            }
        }
        finally { arranging = false; }
    }
    protected override void SetBoundsCore(int x, int y, int width, int height,
        BoundsSpecified specified)
    {
        // Unlike the text box, this minimum also holds without a font (34 px).
        base.SetBoundsCore(x, y, width, Math.Max(height, Font == null ? 34 : Font.Height + 14),
            specified);
    }
    protected override void OnSizeChanged(EventArgs e)
    { base.OnSizeChanged(e); DalbedexFieldChrome.RoundRegion(this); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e)
    { hover = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e)
    { hover = false; base.OnMouseLeave(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Fills the whole control and draws the outline; ContainsFocus makes focus in the inner
        // text box count as focused.
        DalbedexFieldChrome.DrawSurface(this, e.Graphics, ContainsFocus, hover);
    }
    protected override void Dispose(bool disposing)
    { if (disposing && stepper != null) stepper.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Subclasses the button child's window. It follows handle recreation by assigning the new
    /// handle on HandleCreated and releasing it on HandleDestroyed.
    /// </summary>
    sealed class StepperChrome : NativeWindow, IDisposable
    {
        readonly Control child; readonly DalbedexNumericInput owner;
        internal StepperChrome(Control control, DalbedexNumericInput input)
        {
            child = control; owner = input; child.HandleCreated += Created; child.HandleDestroyed += Destroyed;
            if (child.IsHandleCreated) AssignHandle(child.Handle);
        }
        void Created(object sender, EventArgs e) { AssignHandle(child.Handle); }
        void Destroyed(object sender, EventArgs e) { ReleaseHandle(); }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Runs after the child's own painting and paints over it, either through
            // CreateGraphics or into a device context passed in wParam.
            if (m.Msg == 0x0F && child.IsHandleCreated)
                using (Graphics g = child.CreateGraphics()) Paint(g);
            else if ((m.Msg == 0x0317 || m.Msg == 0x0318) && m.WParam != IntPtr.Zero)
                using (Graphics g = Graphics.FromHdc(m.WParam)) Paint(g);
        }
        void Paint(Graphics g)
        {
            // Clearing to the card colour wipes the native arrows before the two chevrons are
            // drawn.
            g.Clear(Theme.Card); g.SmoothingMode = SmoothingMode.AntiAlias;
            float center = child.Width / 2f;
            using (Pen p = new Pen(owner.Enabled ? Theme.Muted : Theme.Line, 1.4f)
                { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // In a 26 px tall child the chevrons centre at 7.02 and 18.98: an up-pointing one
                // on top and a down-pointing one below, each 6 px wide and 3 px tall.
                float upper = child.Height * .27f, lower = child.Height * .73f;
                g.DrawLines(p, new[] { new PointF(center - 3, upper + 1.5f),
                    new PointF(center, upper - 1.5f), new PointF(center + 3, upper + 1.5f) });
                g.DrawLines(p, new[] { new PointF(center - 3, lower - 1.5f),
                    new PointF(center, lower + 1.5f), new PointF(center + 3, lower - 1.5f) });
            }
        }
        public void Dispose() { child.HandleCreated -= Created; child.HandleDestroyed -= Destroyed; ReleaseHandle(); }
    }
}
/// <summary>
/// Lets users type '.' or ',' for decimals and rewrites both to the current culture's separator.
/// </summary>
class DalbedexDecimalInput : DalbedexNumericInput
{
    /// <summary>
    /// Null or empty text, or an empty separator, returns the text unchanged. With "," as
    /// separator, "1.5" becomes "1,5" and "1,234.5" becomes "1,234,5".
    /// </summary>
    internal static string Normalize(string text, string separator)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(separator)) return text;
        return text.Replace(".", separator).Replace(",", separator);
    }
    static string Separator() { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; }
    void NormalizeText()
    {
        string value = Normalize(Text, Separator());
        if (value != Text) Text = value;
    }
    /// <summary>
    /// Either key replaces the selection with the culture's separator and is marked handled, so the
    /// base handler never sees it.
    /// </summary>
    protected override void OnTextBoxKeyPress(object source, KeyPressEventArgs e)
    {
        TextBox text = source as TextBox; string separator = Separator();
        if ((e.KeyChar == '.' || e.KeyChar == ',') && text != null && !string.IsNullOrEmpty(separator))
        {
            text.SelectedText = separator; e.Handled = true;
        }
        else base.OnTextBoxKeyPress(source, e);
    }
    /// <summary>
    /// Normalizing first means the base parse sees only the culture's separator.
    /// </summary>
    protected override void ValidateEditText() { NormalizeText(); base.ValidateEditText(); }
    /// <summary>
    /// When the text was edited by hand it is normalized before stepping, so the step starts from
    /// the typed value.
    /// </summary>
    public override void UpButton() { if (UserEdit) NormalizeText(); base.UpButton(); }
    public override void DownButton() { if (UserEdit) NormalizeText(); base.DownButton(); }
}
/// <summary>
/// An owner-drawn list with fixed 30 px rows and translated item text.
/// </summary>
class DalbedexListBox : ListBox
{
    public DalbedexListBox()
    {
        BorderStyle = BorderStyle.None; DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 30;
        BackColor = Theme.Card; ForeColor = Theme.Text; Font = Theme.Font(10);
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e); DalbedexTheme.DarkNative(this); DalbedexFieldChrome.RoundRegion(this);
    }
    protected override void OnSizeChanged(EventArgs e)
    { base.OnSizeChanged(e); DalbedexFieldChrome.RoundRegion(this); }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Index -1 arrives when there is nothing to draw.
        if (e.Index < 0) return;
        using (SolidBrush back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Selection : Theme.Card))
            e.Graphics.FillRectangle(back, e.Bounds);
        // Text is inset 10 px on each side, vertically centred, and cut with an ellipsis.
        TextRenderer.DrawText(e.Graphics, AppLanguage.T(GetItemText(Items[e.Index])), Font,
            new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 20), e.Bounds.Height),
            Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
static class DalbedexFieldChrome
{
    [DllImport("user32.dll")] static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int w, int h, uint flags);
    struct NativePoint { public int X; public int Y; }
    internal struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
    /// <summary>
    /// Scales a 96-DPI value by the control's DPI. At 144 DPI, 9 gives 13.5, which Math.Round turns
    /// into 14. Before the handle exists the value is returned unscaled.
    /// </summary>
    internal static int Pixels(Control c, int value)
    {
        if (!c.IsHandleCreated) return value;
        using (Graphics g = c.CreateGraphics()) return (int)Math.Round(value * g.DpiX / 96f);
    }
    /// <summary>
    /// Zero-size controls are skipped, and the previous Region is disposed only after the new one
    /// is assigned.
    /// </summary>
    internal static void RoundRegion(Control c)
    {
        if (c.Width <= 0 || c.Height <= 0) return;
        using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, c.Width, c.Height), Pixels(c, Theme.Radius)))
        { Region old = c.Region; c.Region = new Region(path); if (old != null) old.Dispose(); }
    }
    internal static void RefreshFrame(Control c)
    {
        if (c.IsHandleCreated) SetWindowPos(c.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
    }
    /// <summary>
    /// The window DC covers the whole window, border included, and is released in finally even when
    /// drawing throws.
    /// </summary>
    internal static void PaintWindowFrame(Control c, bool focused, bool hover)
    {
        // The window DC exists only on Windows; elsewhere the control keeps its own frame.
        if (!App.IsWindows || !c.IsHandleCreated || c.Width <= 0 || c.Height <= 0) return;
        IntPtr dc = GetWindowDC(c.Handle); if (dc == IntPtr.Zero) return;
        try { using (Graphics g = Graphics.FromHdc(dc)) DrawNativeFrame(c, g, focused, hover); }
        finally { ReleaseDC(c.Handle, dc); }
    }
    internal static void DrawNativeFrame(Control c, Graphics g, bool focused, bool hover)
    {
        Rect rect; NativePoint origin = new NativePoint();
        // The client origin (0,0) in screen terms, minus the window's screen corner, gives the
        // client offset. A window at 100,50 with its client at 109,55 excludes a rectangle at 9,5,
        // so only the border is painted.
        if (!App.IsWindows || !GetWindowRect(c.Handle, out rect) || !ClientToScreen(c.Handle, ref origin)) return;
        GraphicsState state = g.Save();
        try
        {
            g.ExcludeClip(new Rectangle(origin.X - rect.Left, origin.Y - rect.Top,
                c.ClientSize.Width, c.ClientSize.Height));
            DrawSurface(c, g, focused, hover);
        }
        finally { g.Restore(state); }
    }
    /// <summary>
    /// Fills the full bounds, then outlines a path 1 px smaller so the right and bottom edges stay
    /// inside. The colour is chosen in order: disabled gives the line colour; focused gives accent
    /// at 1.6 width; hover mixes 55% toward accent; otherwise it mixes slightly toward the text
    /// colour (4% on a light theme, 7% otherwise).
    /// </summary>
    internal static void DrawSurface(Control c, Graphics g, bool focused, bool hover)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush back = new SolidBrush(c.BackColor)) g.FillRectangle(back, 0, 0, c.Width, c.Height);
        using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, Math.Max(1, c.Width - 1), Math.Max(1, c.Height - 1)), Pixels(c, Theme.Radius)))
        using (Pen line = new Pen(!c.Enabled ? Theme.Line :
            focused ? Theme.Accent : hover ? Theme.Mix(Theme.Line, Theme.Accent, .55f) :
            Theme.Mix(Theme.Line, Theme.Text, Theme.Light ? .04f : .07f), focused ? 1.6f : 1f))
            g.DrawPath(line, path);
    }
}
