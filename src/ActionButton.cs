/*
 * A flat, owner-drawn WinForms button that paints itself in one of several roles (tab, icon-only
 * ghost, sidebar item, primary, ordinary) using Theme colours. It tracks hover and press state
 * itself through mouse, key and focus overrides, and each change triggers a repaint. OnPaint first
 * fills the area behind the button, then the role's fill and border, then an optional vector icon,
 * the sentence-cased label and a focus rectangle. Inside a FlowLayoutPanel a text button widens to
 * fit its label but never shrinks below the width it was last given; a fitting flag keeps its own
 * resize from being recorded as a new given width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

internal class ActionButton : Button
{
    private DalbedexIcon vectorIcon;
    internal DalbedexIcon VectorIcon
    {
        get { return vectorIcon; }
        // Repaints on set because the icon changes both what is drawn and where the label starts.
        set { vectorIcon = value; Invalidate(); }
    }
    /* True for icon-only secondary buttons: an icon (or an icon button), no text and no role. */

    private bool Ghost { get { return VectorIcon != DalbedexIcon.None || this is DalbedexIconButton ? string.IsNullOrEmpty(Text) && !Sidebar && !Primary && !Tab && !Danger : false; } }

    /// <summary>
    /// Plain fields, so setting a role flag does not repaint by itself.
    /// </summary>
    internal bool IconOnly, Primary, Active, Danger, Sidebar, Tab;
    private bool hover, pressed;

    public ActionButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        // UserPaint with AllPaintingInWmPaint puts every pixel in OnPaint, and double buffering
        // keeps the backdrop-then-content sequence from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        UseVisualStyleBackColor = false;
    }

    /* The width the button was given; fitting never makes it narrower. */
    private int askedWidth = -1;
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

    /// <summary>
    /// Leaving clears pressed too, so releasing the mouse outside the button does not leave it
    /// drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }

    /// <summary>
    /// Only the left button shows the pressed look.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }

    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(EventArgs e) { pressed = false; Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Space shows the pressed look while held.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) { pressed = true; Invalidate(); } base.OnKeyDown(e); }

    protected override void OnKeyUp(KeyEventArgs e) { pressed = false; Invalidate(); base.OnKeyUp(e); }

    protected override bool ShowFocusCues { get { return base.ShowFocusCues; } }

    /* Capital only the first letter; initialisms (DNS, GPU, …) stay capital. */
    private static readonly HashSet<string> Acronyms = new HashSet<string>(StringComparer.Ordinal)
    {
        "DNS","IP","TXT","JSON","HTML","PC","PCS","RAM","GPU","CPU","SSD","HDD","NVME","OSD","FPS","MSI",
        "USB","DPC","ISR","QOS","UAC","MRT","BIOS","CS2","XMP","TCP","UDP","NVIDIA","AMD","INTEL","SFC","DISM",
        "MTU","VPN","ID","OK","LAN","WI-FI","HDR","VRR","DX","DX11","DX12","API","URL","PIX","EN","PT","GB","MB","KB","MS","HZ",
        "XBOX","UWP","ISO","EXE","ZIP","PDF","CSV","SMART","TPM","AHCI","IRQ","CPL"
    };
    /// <summary>
    /// Only all-capital labels of four or more characters that contain a letter are rewritten;
    /// anything with a lowercase letter is returned as is. Example: "RESTART PC NOW" becomes
    /// "restart pc now", "pc" matches an acronym, giving "restart PC now", then "Restart PC now".
    /// </summary>
    internal static string SentenceCase(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 4 || text.Any(char.IsLower) || !text.Any(char.IsLetter)) return text;
        var words = text.ToLower(System.Globalization.CultureInfo.InvariantCulture).Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            // Surrounding punctuation is trimmed for the lookup, and Replace puts the uppercased
            // core back inside the word, so "(gpu)" becomes "(GPU)".
            string w = words[i], core = w.Trim('(', ')', '.', ',', ':', '…', '!', '?', '/');
            if (core.Length > 0 && Acronyms.Contains(core.ToUpperInvariant())) words[i] = w.Replace(core, core.ToUpperInvariant());
        }
        string result = string.Join(" ", words);
        // Skips leading non-letters so the first letter is capitalised even after punctuation or a
        // symbol.
        int j = 0; while (j < result.Length && !char.IsLetter(result[j])) j++;
        return j < result.Length ? result.Substring(0, j) + char.ToUpper(result[j]) + result.Substring(j + 1) : result;
    }
    /// <summary>
    /// Per-channel linear mix, always opaque; e.g. R 200 toward 0 at t=0.06 gives 200 - 12 = 188.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) { return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)); }

    /// <summary>
    /// Walks up the ancestors looking for a HeroSection, stopping at the first Form.
    /// </summary>
    private bool OnHero()
    {
        for (Control c = Parent; c != null; c = c.Parent)
        {
            if (c is HeroSection) return true;
            if (c is Form) break;
        }
        return false;
    }
    private void PaintBackdrop(Graphics g)
    {
        if (Sidebar && MicaSurface.Backdrop(g, this)) return;   /* one Mica surface across the sidebar */
        /* Use the parent's colour when it is opaque, and only fall back to
           invoking the parent's background painting when it is not. */
        Control behind = Parent;
        if (behind == null) { g.Clear(Theme.Bg); return; }
        if (behind.BackColor.A == 255) { g.Clear(behind.BackColor); return; }
        // The transform is shifted by the button's position so the parent paints its own
        // coordinates into this button's surface.
        GraphicsState saved = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            InvokePaintBackground(behind, new PaintEventArgs(g, new Rectangle(Left, Top, Width, Height)));
        }
        catch
        {
            // On failure the state is restored and saved again so the finally block still has a
            // valid state to restore, and the area falls back to HeroFill.
            g.Restore(saved);
            saved = g.Save();
            g.Clear(Theme.HeroFill);
        }
        finally { g.Restore(saved); }
    }

    internal static Color SidebarInk { get { return Theme.Mix(Theme.Muted, Theme.Text, 0.45f); } }

    internal static Color SidebarActiveStart { get { return Theme.Mix(Theme.Side, Theme.Accent, Theme.Light ? 0.16f : 0.26f); } }
    protected override void OnPaint(PaintEventArgs e)
    {
        // The backdrop is painted first because the button owns its whole area, including the
        // corners outside the rounded shape.
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; PaintBackdrop(g);
        // One pixel smaller so the border pen stays inside the control; at least 1 for zero-size
        // buttons.
        Rectangle rect = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));

        // Role order decides the look: Tab, then Ghost, then Sidebar, then the filled styles.
        if (Tab)
        {
            // A 2-pixel underline inset 6 pixels on each side, accent when active and the line
            // colour on hover.
            if (Enabled && (Active || hover)) { using (SolidBrush b = new SolidBrush(Active ? Theme.Accent : Theme.Line)) g.FillRectangle(b, 6, Height - 2, Math.Max(1, Width - 12), 2); }
        }
        else if (Ghost)
        {
            if (Enabled && (hover || pressed)) { using (GraphicsPath p = Theme.Round(rect, Theme.Radius))using (SolidBrush b = new SolidBrush(pressed ? Theme.Selection : Theme.Hover)) g.FillPath(b, p); }
        }
        else if (Sidebar)
        {
            if (Active && Enabled)
            {
                /* The active item gets an accent-tinted horizontal gradient and a
                   thin accent bar on its left edge. */
                using (GraphicsPath p = Theme.Round(rect, Theme.Radius))
                using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(rect.X - 1, rect.Y, rect.Width + 2, rect.Height), SidebarActiveStart, Theme.Mix(Theme.Side, Theme.Accent, Theme.Light ? 0.04f : 0.06f), LinearGradientMode.Horizontal)) g.FillPath(fill, p);
                // Accent bar height with 16 pixels of margin, never under 12; for Height 40, h is
                // 24 and y is 8.
                int h = Math.Max(12, Height - 16), y = (Height - h) / 2;
                Rectangle bar = new Rectangle(1, y, 3, h);
                using (GraphicsPath b = Theme.Round(bar, 1))
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(bar.X, bar.Y - 1, bar.Width, bar.Height + 2), Theme.AccentEnd, Theme.Accent, LinearGradientMode.Vertical)) g.FillPath(br, b);
            }
            else if (Enabled && (hover || pressed))
            {
                using (GraphicsPath p = Theme.Round(rect, Theme.Radius))
                using (SolidBrush b = new SolidBrush(pressed ? Theme.Selection : Theme.Hover)) g.FillPath(b, p);
            }
        }
        else
        {
            // Buttons inside a HeroSection take their resting tone from the hero fill instead of
            // Soft.
            Color heroSoft = OnHero() ? Theme.Mix(Theme.HeroFill, Theme.Text, Theme.Light ? 0.06f : 0.10f) : Theme.Soft;
            using (GraphicsPath path = Theme.Round(rect, Theme.Radius))
            {
                if (!Enabled)
                {
                    using (SolidBrush b = new SolidBrush(Theme.Disabled)) g.FillPath(b, path);
                }
                else if (Primary)
                {
                    /* The primary action is filled with the accent gradient, which
                       deepens on hover and press. */
                    Color pa, pb; Theme.PrimaryFill(hover, pressed, out pa, out pb);
                    // The gradient rectangle is one pixel wider on each side so the path's edge
                    // pixels fall inside it.
                    using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(rect.X - 1, rect.Y, rect.Width + 2, rect.Height), pa, pb, LinearGradientMode.Horizontal)) g.FillPath(brush, path);
                    /* A white wash over the top half only (alpha peaks at the top
                       edge, 0 by the middle), clipped to the rounded shape. */
                    Rectangle half = new Rectangle(rect.X, rect.Y, rect.Width, Math.Max(2, rect.Height / 2));
                    using (LinearGradientBrush wash = new LinearGradientBrush(new Rectangle(half.X, half.Y - 1, half.Width, half.Height + 2), Color.FromArgb(Theme.Sheen(hover, pressed), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    {
                        // Clipping to the rounded path keeps the wash out of the corners;
                        // restoring drops the clip for the icon and text.
                        GraphicsState cs = g.Save(); g.SetClip(path); g.FillRectangle(wash, half); g.Restore(cs);
                    }
                }
                else
                {
                    /* Ordinary buttons stay close to the surface tone; hover and
                       press darken the fill slightly, and the border reflects the role. */
                    Color fill = Active ? Theme.Selection : hover ? Blend(heroSoft, Theme.Text, 0.06f) : heroSoft;
                    // Pressed darkens on top of any hover tint, so pressing a hovered button
                    // blends twice.
                    if (pressed) fill = Blend(fill, Theme.Text, 0.09f);
                    using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                    // Border precedence: Danger, then Active, then hover, then a resting tone
                    // derived from the fill.
                    Color border = Danger ? Theme.Red : Active ? Theme.Accent :
                        hover ? Theme.Mix(Theme.Line, Theme.Accent, 0.55f) :
                        Theme.Mix(heroSoft, Theme.Text, Theme.Light ? 0.12f : 0.08f);
                    using (Pen border_pen = new Pen(border)) g.DrawPath(border_pen, path);
                }
            }
        }

        // Text colour precedence mirrors the fills: disabled, primary, danger, active, then tab
        // and sidebar variants, else ForeColor.
        Color textColor = !Enabled ? Theme.Muted : Primary ? Theme.Bg : Danger ? Theme.Red : Active ? Theme.Text : Tab ? (hover ? Theme.Text : Theme.Muted) : (Sidebar && !hover ? SidebarInk : this.ForeColor);
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        Rectangle textArea = ClientRectangle;
        // Left-aligned and sidebar text is inset 10 or 12 pixels, leaving 8 on the right.
        if (TextAlign == ContentAlignment.MiddleLeft || Sidebar) { flags |= TextFormatFlags.Left; textArea = new Rectangle(Sidebar ? 12 : 10, 0, Math.Max(1, Width - (Sidebar ? 20 : 18)), Height); } else { flags |= TextFormatFlags.HorizontalCenter; }
        if (VectorIcon != DalbedexIcon.None)
        {
            bool iconOnly = IconOnly || string.IsNullOrEmpty(Text);
            // Icon size scales with DPI but keeps 4 pixels clear top and bottom; at 144 DPI s is
            // 1.5, so a 36-pixel-high button gets min(28, 30) = 28.
            float s = g.DpiX / 96f;
            int isz = Math.Min(Height - 8, (int)Math.Round(20f * s));
            int ix = iconOnly ? (Width - isz) / 2 : (int)Math.Round(14f * s);
            Color ic = !Enabled ? Theme.Muted : Primary ? Theme.Bg : Active ? (Sidebar && !Theme.Light ? Theme.Mix(Theme.Accent, Color.White, 0.20f) : Theme.Accent) : hover && (Ghost || Sidebar) ? Theme.Text : Theme.Muted;
            DalbedexIcons.Draw(g, VectorIcon, new RectangleF(ix, (Height - isz) / 2f, isz, isz), ic, !Enabled ? Theme.Muted : Primary ? Theme.Bg : (Active && Sidebar ? Theme.AccentEnd : Theme.Accent));
            // With a label, text starts after the icon plus a scaled 12-pixel gap and is
            // left-aligned so it follows the icon.
            if (!iconOnly) { int tx = ix + isz + (int)Math.Round(12f * s); textArea = new Rectangle(tx, 0, Math.Max(1, Width - tx - 8), Height); flags &= ~TextFormatFlags.HorizontalCenter; }
        }
        if (!IconOnly) TextRenderer.DrawText(g, SentenceCase(Text), Font, textArea, textColor, flags);
        // Focus rectangle inset 3 pixels from every edge.
        if (Focused && ShowFocusCues) DalbedexTheme.DrawFocus(g, new Rectangle(3, 3, Math.Max(1, Width - 7), Math.Max(1, Height - 7)));
    }
    private static float dpi = -1f;
    private static float Dpi
    {
        get
        {
            // Computed once from the screen device context and cached for all buttons; on failure
            // the scale stays 1.
            if (dpi < 0f) { try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX / 96f; } catch { dpi = 1f; } }
            return dpi;
        }
    }
    /* The content-true width: text plus the vector icon and its gap. */
    internal int TextWidthNeeded
        {
            get
            {
                // With an icon the allowance is 46 scaled pixels plus 14 (60 at 96 DPI); otherwise
                // 28 pixels of padding.
                int extra = VectorIcon != DalbedexIcon.None ? (int)Math.Round(46f * Dpi) + 14 : 28;
                return TextRenderer.MeasureText(SentenceCase(Text ?? ""), Font).Width + extra;
            }
        }

    private void FitText()
    {
        /* An undocked text button in a FlowLayoutPanel widens to fit its label,
           never becoming narrower than the width it was given. Tabs, sidebar
           items, icon-only and auto-sized buttons are left alone. */
        FlowLayoutPanel host = Parent as FlowLayoutPanel;
        // Setting Width below raises OnSizeChanged, which calls back here; the fitting flag stops
        // that re-entry.
        if (fitting || host == null || Dock != DockStyle.None || Tab || Sidebar || IconOnly || AutoSize || string.IsNullOrEmpty(Text) || IsDisposed) return;
        fitting = true;
        try
        {
            // On the first fit with no recorded width, the current width becomes the minimum.
            if (askedWidth < 0) askedWidth = Width;
            // Example: given 100 and needing 140, the button becomes 140; needing 80, it stays
            // 100.
            int want = Math.Max(askedWidth, TextWidthNeeded);
            if (Width != want) Width = want;
        }
        catch { }
        finally { fitting = false; }
    }
    private bool fitting;
    /// <summary>
    /// A resize not caused by fitting becomes the new given width, then fitting runs, so a shrink
    /// below the label is widened back to TextWidthNeeded.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (!fitting) { askedWidth = Width; FitText(); } }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitText(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitText(); }
    /// <summary>
    /// A new parent may be a FlowLayoutPanel, so fitting is retried.
    /// </summary>
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); FitText(); }
}
