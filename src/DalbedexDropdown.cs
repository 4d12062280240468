/*
 * Defines owner-drawn WinForms controls that paint themselves with the shared Theme palette and
 * helpers: a page heading with an optional icon tile and overline, an animated score ring with
 * grade and hint text, a rounded themed combo box, and a rounded card panel. The dropdown is the
 * involved part. It reads native combo geometry through GetComboBoxInfo and clips its window to a
 * rounded region. It draws its chrome over the native frame after paint and print messages. It
 * subclasses the native popup list through a nested NativeWindow so the list gets rounded corners
 * too. The overline, dropdown items and dropdown text pass through AppLanguage.T at paint time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Management;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Heading that paints its own icon tile, an optional uppercase overline above the title, and a
/// single-line ellipsised title to the right of the tile.
/// </summary>
internal class PageTitle : HeadingLabel
{
    private DalbedexIcon icon;
    internal DalbedexIcon Icon
    {
        get { return icon; }
        // The equality check skips a repaint when the same icon is assigned again.
        set { if (icon == value) return; icon = value; Invalidate(); }
    }
    private string overline = "";
    internal string Overline
    {
        get { return overline; }
        // Null is stored as an empty string, so the Length test in OnPaint never sees null.
        set { value = value != null ? value : ""; if (overline == value) return; overline = value; Invalidate(); }
    }
    /// <summary>
    /// Horizontal space the tile takes, including the 14 px gap, so callers can line up other
    /// content with the title text; zero when there is no icon.
    /// </summary>
    internal int TileSpace { get { return icon != DalbedexIcon.None ? Tile() + 14 : 0; } }
    /// <summary>
    /// Tile size follows the control height minus 6, clamped to 20..42: Height 30 gives 24, Height
    /// 60 gives 42, Height 20 gives 20.
    /// </summary>
    private int Tile() { return Math.Max(20, Math.Min(Height - 6, 42)); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int indent = 0;
        if (icon != DalbedexIcon.None)
        {
            int t = Tile();
            int top = (Height - t) / 2;
            Theme.IconTile(g, new Rectangle(0, top, t, t), icon, Theme.Accent, Theme.AccentEnd, 0.22f);
            indent = t + 14;
        }
        Rectangle textBox = new Rectangle(indent, 0, Math.Max(1, Width - indent), Height);
        // The overline is drawn only when there is room for two lines; below 44 px the title is
        // drawn alone, vertically centred.
        if (overline.Length > 0 && Height >= 44)
        {
            using (Font f = Theme.Font(8f, true))
            {
                int hOver = TextRenderer.MeasureText("Ag", f).Height;
                int hTitle = TextRenderer.MeasureText("Ag", Font).Height;
                // Centres the overline and title pair; the +4 accounts for the title box being
                // pulled 4 px up into the overline below.
                int top = Math.Max(0, (Height - hOver - hTitle + 4) / 2);
                TextRenderer.DrawText(g, AppLanguage.T(overline).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                    f, new Rectangle(indent + 1, top, textBox.Width, hOver), Theme.Accent,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                // The title box starts 4 px above the overline's bottom so the two lines sit
                // tight, and is only one title line tall plus 2.
                textBox = new Rectangle(indent, top + hOver - 4, textBox.Width, hTitle + 2);
            }
        }
        TextRenderer.DrawText(g, Text, Font, textBox, ForeColor,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Circular progress gauge for a 0..100 score, with the number in the ring and a grade line and
/// wrapped hint to its right; a null score shows a dash and only the empty track.
/// </summary>
internal class ScoreRing : Control
{
    private int? score;
    /// <summary>
    /// Animated value actually painted; it trails score while Motion.Animate steps it toward the
    /// new value.
    /// </summary>
    private double shownScore;
    internal int? Score
    {
        get { return score; }
        set
        {
            bool hadScore = score.HasValue;
            score = value;
            // Animates from the currently shown value when a score was already present, otherwise
            // from 0, so the first score sweeps up from empty; clearing to null repaints at once
            // without animating.
            if (value.HasValue) Motion.Animate(this, hadScore ? shownScore : 0, value.Value, 700, v => { shownScore = v; Invalidate(); });
            else Invalidate();
        }
    }
    private string grade = "";
    internal string Grade { get { return grade; } set { grade = value ?? ""; Invalidate(); } }
    private string hint = "";
    internal string Hint { get { return hint; } set { hint = value ?? ""; Invalidate(); } }

    public ScoreRing()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Thresholds: below 50 is red, 50 to 74 amber, 75 and above green; 49 gives red, 74 amber, 75
    /// green.
    /// </summary>
    internal static Color ColorOf(int value)
    {
        if (value < 50) return Theme.Red;
        if (value < 75) return Theme.Amber;
        return Theme.Green;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring fits the height but never takes more than half the width, so text keeps room;
        // Height 100 and Width 300 give 96, stroke 8, and an 80 px ellipse box at (9, 10).
        int diameter = Math.Max(24, Math.Min(Height - 4, Width / 2));
        int stroke = Math.Max(4, diameter / 11);
        Rectangle box = new Rectangle(stroke + 1, (Height - diameter) / 2 + stroke, diameter - stroke * 2, diameter - stroke * 2);
        using (Pen track = new Pen(Theme.Mix(Theme.Disabled, Theme.Bg, 0.2f), stroke)) g.DrawEllipse(track, box);
        {
            int shown = (int)Math.Round(shownScore);
            if (score.HasValue)
            {
                // Sweep is clamped to 0..100 percent and never under 4 degrees, so a score of 0
                // still shows a small cap; 62 gives 223.2 degrees.
                float sweep = Math.Max(4f, 360f * Math.Max(0, Math.Min(100, shown)) / 100f);
                Color arcColor = ColorOf(shown);
                // The soft wide glow arc is drawn only on the dark theme, under the main arc.
                if (!Theme.Light)
                {
                    using (Pen glow = new Pen(Color.FromArgb(46, arcColor), stroke * 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(glow, box, -90, sweep);
                }
                using (LinearGradientBrush gb = new LinearGradientBrush(Rectangle.Inflate(box, stroke, stroke),
                    Theme.Mix(arcColor, Color.White, Theme.Light ? 0f : 0.25f), arcColor, LinearGradientMode.ForwardDiagonal))
                using (Pen active = new Pen(gb, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(active, box, -90, sweep);
            }
            // The number's font steps down with the ring size: 22 from 95 px, 17 from 70 px, 13
            // below.
            using (Font f = Theme.Display(diameter >= 95 ? 22 : diameter >= 70 ? 17 : 13))
            TextRenderer.DrawText(g, score.HasValue ? shown.ToString() : "—", f,
                new Rectangle(0, (Height - diameter) / 2, diameter + 2, diameter), score.HasValue ? Theme.Text : Theme.Muted,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            int textLeft = diameter + 12;
            Rectangle textBox = new Rectangle(textLeft, 0, Math.Max(1, Width - textLeft), Height);
            {
                using (Font gradeFont = Theme.Font(diameter >= 95 ? 14 : 11, true))
                using (Font hintFont = Theme.Font(diameter >= 95 ? 10 : 9))
                {
                    int gradeHeight = grade.Length == 0 ? 0 : TextRenderer.MeasureText("Ag", gradeFont).Height;
                    int hintLineHeight = TextRenderer.MeasureText("Ag", hintFont).Height;
                    // Hint height is measured with word wrap but capped at two lines; longer hints
                    // are cut with an ellipsis.
                    int hintH = Math.Min(hintLineHeight * 2, TextRenderer.MeasureText(g, hint, hintFont, new Size(textBox.Width, hintLineHeight * 3), TextFormatFlags.WordBreak).Height);
                    int top = Math.Max(0, (Height - gradeHeight - hintH - (gradeHeight > 0 ? 2 : 0)) / 2);
                    // The grade is coloured by the target score, not the animated one, so its
                    // colour is final while the arc is still moving.
                    if (gradeHeight > 0) TextRenderer.DrawText(g, grade, gradeFont, new Rectangle(textLeft, top, textBox.Width, gradeHeight),
                        score.HasValue ? ColorOf(score.Value) : Theme.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                    TextRenderer.DrawText(g, hint, hintFont, new Rectangle(textLeft, top + gradeHeight + (gradeHeight > 0 ? 2 : 0), textBox.Width, hintH + 2), Theme.Muted,
                        TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                }
            }
        }
    }
}

// Themed dropdown. Native item, button and list geometry comes from
// GetComboBoxInfo, so the rounded chrome follows the control's actual size.
internal class DalbedexDropdown : ComboBox
{
    /// <summary>
    /// Mirrors the Win32 RECT layout; field order must stay as is for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
        internal Rectangle Bounds { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
    }
    /// <summary>
    /// Mirrors the Win32 COMBOBOXINFO layout; Size must hold the marshalled struct size before the
    /// call, which NativeInfo sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ComboInfo
    {
        public Int32 Size;
        public NativeRect Item;
        public NativeRect Button;
        public Int32 ButtonState;
        public IntPtr Combo;
        public IntPtr Edit;
        public IntPtr List;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetComboBoxInfo(IntPtr handle, ref ComboInfo info);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out NativeRect bounds);
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr handle, string application, string id);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    protected override CreateParams CreateParams
    {
        // Strips the Win32 client-edge, static-edge and border styles so the native frame adds no
        // square edge beneath the painted rounded outline.
        get { CreateParams cp = base.CreateParams; cp.ExStyle &= ~0x00020200; cp.Style &= ~0x00800000; return cp; }
    }

    public DalbedexDropdown()
    {
        ItemHeight = 26;
        // Fixed owner draw routes every list item through OnDrawItem at the 26 px ItemHeight.
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);
    }

    /// <summary>
    /// Returns a zeroed struct when there is no handle or not on Windows, so callers must check the
    /// Edit and List handles against IntPtr.Zero before using them.
    /// </summary>
    private ComboInfo NativeInfo()
    {
        ComboInfo info = new ComboInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ComboInfo)) };
        if (IsHandleCreated && App.IsWindows) GetComboBoxInfo(Handle, ref info);
        return info;
    }

    /// <summary>
    /// Clips the control window to a rounded rectangle; the previous Region is disposed only after
    /// the new one is set, so no region handle is leaked across resizes.
    /// </summary>
    private void UpdateShape()
    {
        if (Width < 2 || Height < 2) return;
        using (var path = Theme.Round(new Rectangle(0, 0, Width, Height), Theme.Radius))
        {
            Region oldRegion = Region;
            Region = new Region(path);
            if (oldRegion != null) oldRegion.Dispose();
        }
    }

    // The native dropdown list is a top-level window. DarkMode_Explorer gives its
    // list and edit controls a dark base.
    private void ThemePopup()
    {
        // Theming is skipped under high contrast so system contrast colours are left alone.
        if (!IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT || SystemInformation.HighContrast) return;
        ComboInfo info = NativeInfo();
        try
        {
            if (info.List != IntPtr.Zero)
            {
                SetWindowTheme(info.List, "DarkMode_Explorer", null);
                // A new subclass is made only when the list handle changed, because this runs on
                // every drop-down and the native list window can be recreated with the handle.
                if (popupChrome == null || popupChrome.Handle != info.List)
                {
                    if (popupChrome != null) popupChrome.Dispose();
                    popupChrome = new PopupChrome(info.List);
                }
            }
            // In DropDownList style the edit text is painted by PaintChrome, so only editable
            // styles get the native edit themed.
            if (info.Edit != IntPtr.Zero && DropDownStyle != ComboBoxStyle.DropDownList)
                SetWindowTheme(info.Edit, "DarkMode_Explorer", null);
        }
        catch (System.DllNotFoundException) { }
        catch (System.EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Releases the popup-list subclass before the combo itself is torn down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && popupChrome != null) { popupChrome.Dispose(); popupChrome = null; }
        base.Dispose(disposing);
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handle-dependent setup runs here because the region, native theming and list subclass
        // all need real window handles.
        DalbedexTheme.DarkNative(this);
        UpdateShape();
        ThemePopup();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateShape(); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    /// <summary>
    /// ThemePopup runs before base.OnDropDown so the list is themed and rounded before DropDown
    /// handlers run.
    /// </summary>
    protected override void OnDropDown(EventArgs e) { ThemePopup(); base.OnDropDown(e); Invalidate(); }
    protected override void OnDropDownClosed(EventArgs e) { base.OnDropDownClosed(e); Invalidate(); }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Rectangle r = e.Bounds;
        // Zero-width bounds can reach this handler; nothing is drawn for them.
        if (r.Width <= 0) return;
        bool highlight = (e.State & DrawItemState.Selected) != 0;
        // Disabled wins over selection, so a disabled combo never shows a highlighted item.
        using (var background = new SolidBrush(!Enabled ? Theme.Disabled : highlight ? Theme.Selection : Theme.Card))
            e.Graphics.FillRectangle(background, e.Bounds);
        // An index of -1, or one outside Items, falls back to the control's Text, so the draw
        // always has a label.
        string label = e.Index >= 0 && e.Index < Items.Count ? GetItemText(Items[e.Index]) : Text;
        TextRenderer.DrawText(e.Graphics, AppLanguage.T(label), Font,
            new Rectangle(e.Bounds.X + 8, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 16), e.Bounds.Height),
            Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    private PopupChrome popupChrome;

    // The native combo list has its own square region. Subclass it once its
    // handle exists so its corners match this control.
    private sealed class PopupChrome : NativeWindow, IDisposable
    {
        private bool painting;
        /// <summary>
        /// Assigning the handle subclasses the existing native list; Round is applied at once
        /// rather than waiting for the first move or size.
        /// </summary>
        internal PopupChrome(IntPtr handle) { AssignHandle(handle); Round(); }
        private void Round()
        {
            // The painting flag stops a nested Round when applying the region raises another move
            // or size message on this same window.
            if (painting || Handle == IntPtr.Zero) return;
            painting = true;
            try
            {
                NativeRect bounds;
                if (!GetWindowRect(Handle, out bounds)) return;
                // CreateRoundRectRgn leaves out the right and bottom edges, hence the +1; its last
                // two arguments are ellipse sizes, so Radius * 2 gives corners of radius Radius.
                IntPtr region = CreateRoundRectRgn(0, 0, bounds.Right - bounds.Left + 1, bounds.Bottom - bounds.Top + 1,
                    Theme.Radius * 2, Theme.Radius * 2);
                // After a successful SetWindowRgn the system owns the region, so it is deleted
                // only when the call fails.
                if (region != IntPtr.Zero && SetWindowRgn(Handle, region, true) == 0) DeleteObject(region);
            }
            finally { painting = false; }
        }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Re-round after the list moves or resizes.
            if (m.Msg == 0x47 || m.Msg == 0x05) Round();
        }
        /// <summary>
        /// ReleaseHandle detaches the subclass without destroying the native list window, which the
        /// combo still owns.
        /// </summary>
        public void Dispose() { if (Handle != IntPtr.Zero) ReleaseHandle(); }
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int ew, int eh);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);
    }
    private bool hover;

    protected override void WndProc(ref Message m)
    {
        // In DropDownList style a WM_PRINT or WM_PRINTCLIENT into a caller's DC is answered
        // entirely by PaintChrome and base is skipped, so no native square frame is captured.
        if ((m.Msg == 0x0317 || m.Msg == 0x0318) && m.WParam != IntPtr.Zero && DropDownStyle == ComboBoxStyle.DropDownList)
        {
            using (Graphics g = Graphics.FromHdc(m.WParam)) PaintChrome(g);
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        // Editable styles let the native combo print first, then draw the chrome over it.
        if ((m.Msg == 0x0317 || m.Msg == 0x0318) && m.WParam != IntPtr.Zero)
        {
            using (Graphics g = Graphics.FromHdc(m.WParam)) PaintChrome(g);
        }
        // Paint and non-client paint: draw the chrome over the native frame.
        else if (m.Msg == 0x000F || m.Msg == 0x0085)
        {
            // GetWindowDC is a Windows call; elsewhere the native combo paints itself.
            if (IsHandleCreated && App.IsWindows)
            {
                // The window DC covers the non-client area as well, so the outline can cover the
                // native border; it is released in finally even if painting throws.
                IntPtr dc = GetWindowDC(Handle);
                if (dc != IntPtr.Zero)
                {
                    try { using (Graphics g = Graphics.FromHdc(dc)) PaintChrome(g); }
                    finally { ReleaseDC(Handle, dc); }
                }
            }
        }
    }

    private void PaintChrome(Graphics g)
    {
        // Below 10 px there is no room for rounded chrome, so nothing is drawn and the native look
        // stays.
        if (Width < 10 || Height < 10) return;
        GraphicsState state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The arrow zone is at least 26 px wide and grows with height; Height 22 still gives
            // 26.
            int arrowWidth = Math.Max(26, Height);
            Rectangle outline = new Rectangle(0, 0, Width - 1, Height - 1);
            // DroppedDown counts as focus so the accent border stays while the list is open.
            bool focus = ContainsFocus || DroppedDown;
            Color fill = !Enabled ? Theme.Disabled : Theme.Card;
            ComboInfo info = NativeInfo();

            // The clip exclusions are undone here, so text, chevron and border below may cover the
            // edit and list areas.
            GraphicsState shape = g.Save();
            try
            {
                // Leave native edit and list surfaces unpainted.
                if (DropDownStyle != ComboBoxStyle.DropDownList && info.Edit != IntPtr.Zero)
                    g.ExcludeClip(info.Item.Bounds);
                NativeRect comboListBounds;
                // In Simple style the always-visible list is a separate window; its screen
                // rectangle is converted to client coordinates and left out of the fill.
                if (DropDownStyle == ComboBoxStyle.Simple && info.List != IntPtr.Zero && GetWindowRect(info.List, out comboListBounds))
                    g.ExcludeClip(RectangleToClient(comboListBounds.Bounds));

                // Filling the whole client area with the parent's colour first hides the square
                // corners outside the rounded surface.
                using (var parent = new SolidBrush(Parent == null ? Theme.Bg : Parent.BackColor))
                    g.FillRectangle(parent, ClientRectangle);
                using (var path = Theme.Round(outline, Theme.Radius))
                using (var surface = new SolidBrush(fill)) g.FillPath(surface, path);
            }
            finally { g.Restore(shape); }

            // Editable styles keep the native edit's own text.
            if (DropDownStyle == ComboBoxStyle.DropDownList)
                TextRenderer.DrawText(g, AppLanguage.T(Text), Font,
                    new Rectangle(10, 0, Math.Max(1, Width - arrowWidth - 10), Height),
                    Enabled ? Theme.Text : Theme.Muted,
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // Simple style has no drop button, so no chevron is drawn.
            if (DropDownStyle != ComboBoxStyle.Simple)
            {
                // With Height 30, arrowWidth is 30 and the chevron is centred 15 px from the right edge.
                int cx = Width - arrowWidth / 2, cy = Height / 2;
                using (Pen pen = new Pen(!Enabled ? Theme.Muted : focus ? Theme.Accent : Theme.Muted, 1.5f)
                { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new[] { new Point(cx - 4, cy - 2), new Point(cx, cy + 2), new Point(cx + 4, cy - 2) });
            }

            Rectangle stroke = Rectangle.Inflate(outline, -1, -1);
            // The border is inset by one pixel so the 1 px stroke stays inside the clipped rounded
            // region; colour priority is disabled, then focus, then hover, then the plain line.
            using (GraphicsPath path = Theme.Round(stroke, Theme.Radius))
            using (Pen pen = new Pen(!Enabled ? Theme.Line : focus ? Theme.Accent : hover ? Theme.Muted : Theme.Line, 1f))
                g.DrawPath(pen, path);
        }
        finally { g.Restore(state); }
    }
}

/// <summary>
/// Adds no members; behaves exactly as DalbedexDropdown.
/// </summary>
internal class ReadableComboBox : DalbedexDropdown {}

/// <summary>
/// Panel that paints itself as a rounded card over its parent's colour, with padding and margin set
/// for card layouts.
/// </summary>
internal class Surface : Panel
{
    /// <summary>
    /// Fill and Glow are plain fields read at paint time; changing them shows only after the panel
    /// is next invalidated.
    /// </summary>
    internal Color Fill = Theme.Card;
    internal Color? Glow;
    public Surface()
    {
        DoubleBuffered = true;
        Padding = new Padding(20);
        Margin = new Padding(0, 0, 14, 14);
        BackColor = Theme.Card;
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing to the parent's colour, not this panel's BackColor, makes the area outside the
        // rounded corners blend with the page.
        e.Graphics.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Rectangle card = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        // The card radius is 4 px larger than the shared radius; the Padding.Top - 2 argument is
        // 18 with the default padding of 20, and never below 0.
        Theme.FillCard(g, card, Theme.Radius + 4, Fill, false, Math.Max(0, Padding.Top - 2), Glow);
        base.OnPaint(e);
    }
}
