/*
 * Custom-painted, focusable search pill that acts as a push button: a mouse click, Enter or Space
 * all raise Click, and hover or focus repaint it in a lit state. Painting clears to the parent
 * colour, fills and outlines a fully rounded pill, draws the magnifier, and adds a Ctrl+K keycap
 * on the right only when the control is wide enough. The remaining width holds the Text
 * placeholder, ellipsised. All offsets scale with the device DPI relative to 96.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Global search pill: a focusable button (Ctrl+K) with a magnifier, a placeholder and a keycap hint.

sealed class SearchPill : Control {
    /// <summary>
    /// True between mouse enter and leave; together with Focused it picks the lit fill, the icon
    /// colour and the border.
    /// </summary>
    bool hover;
    public SearchPill() {
        // Selectable lets Tab or a click give the control focus; double buffering with
        // AllPaintingInWmPaint avoids flicker because OnPaint repaints the whole surface.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand; TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Pesquisa global. Ctrl+K";
        Name = "global-search";
        Font = Theme.Font(9.5f, false);
        Text = "Pesquisar…";
    }

    /// <summary>
    /// The lit fill moves Card slightly towards Text: 2% in the light theme, 4% in the dark.
    /// </summary>
    internal static Color Fill(bool lit) {
        if (!lit) return Theme.Card;
        return Theme.Mix(Theme.Card, Theme.Text, Theme.Light ? 0.02f : 0.04f);
    }
    internal static Color KeycapFill {
        get { return Theme.Mix(Theme.Card, Theme.Text, Theme.Light ? 0.06f : 0.07f); }
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>
    /// Return and Space count as input keys so they reach OnKeyDown instead of being handled by the
    /// form as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys k) {
        switch (k) { case Keys.Return: case Keys.Space: return true; }
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        // SuppressKeyPress keeps the key from also producing a KeyPress character after Click has
        // fired.
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; e.SuppressKeyPress = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // Clears with the parent colour so the corners outside the rounded pill blend in; a
        // missing or translucent parent colour falls back to Theme.Bg.
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Bg : Parent.BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // One pixel smaller than the client area so the right and bottom edges of the outline stay
        // visible; a radius of half the height makes the ends fully round.
        Rectangle r = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        bool lit = hover || Focused;
        using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(r, Math.Max(4, r.Height / 2)))
        using (SolidBrush fill = new SolidBrush(Fill(lit))) g.FillPath(fill, p);

        // The border is the accent at 1.6 px when focused, an accent-leaning line on hover, and
        // otherwise a faint line.
        using (System.Drawing.Drawing2D.GraphicsPath p = Theme.Round(r, Math.Max(4, r.Height / 2)))
        using (Pen faint = new Pen(Focused ? Theme.Accent :
                                   hover ? Theme.Mix(Theme.Line, Theme.Accent, 0.55f) :
                                   Theme.Mix(Theme.Line, Theme.Text, Theme.Light ? 0.04f : 0.08f),
                                   Focused ? 1.6f : 1f)) g.DrawPath(faint, p);

        // Scale from device DPI: at 144 DPI s = 1.5, so the icon is 24 px, starts at x = 21, and
        // the placeholder starts at 21 + 24 + 14 = 59.
        float s = g.DpiX / 96f;
        int icon = (int)Math.Round(16f * s);
        int x = (int)Math.Round(14f * s);
        // The icon turns from Muted to Text when lit; the accent is its second colour.
        DalbedexIcons.Draw(g, DalbedexIcon.Search, new RectangleF(x, (Height - icon) / 2f, icon, icon),
            lit ? Theme.Text : Theme.Muted, Theme.Accent);

        int tx = x + icon + (int)Math.Round(9f * s);
        int right = Width - (int)Math.Round(10f * s);
        using (Font hint = Theme.Font(7.5f, true)) {
            string keys = AppLanguage.T("Ctrl+K");
            Size ks = TextRenderer.MeasureText(keys, hint);
            int capWidth = ks.Width + (int)Math.Round(8f * s);
            // The keycap is the measured hint plus 8 scaled pixels wide, and never taller than the
            // control minus 10.
            int capHeight = Math.Min(Height - 10, ks.Height + (int)Math.Round(4f * s));
            // The keycap appears only at 170 scaled pixels or wider (255 at 144 DPI); when it is
            // drawn, the placeholder's right bound moves to 6 scaled pixels left of the cap.
            if (Width >= (int)(170f * s)) {
                Rectangle cap = new Rectangle(right - capWidth, (Height - capHeight) / 2, capWidth, capHeight);
                using (System.Drawing.Drawing2D.GraphicsPath cp = Theme.Round(cap, 4))
                using (SolidBrush capFill = new SolidBrush(KeycapFill)) g.FillPath(capFill, cp);
                using (System.Drawing.Drawing2D.GraphicsPath cp = Theme.Round(cap, 4))
                using (Pen capEdge = new Pen(Theme.Mix(Theme.Line, Theme.Text, 0.08f))) g.DrawPath(capEdge, cp);
                TextRenderer.DrawText(g, keys, hint, cap, Theme.Muted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                right = cap.Left - (int)Math.Round(6f * s);
            }
        }
        // The width is floored at 1 so a very narrow control still gets a valid rectangle;
        // EndEllipsis cuts text that does not fit.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, 0, Math.Max(1, right - tx), Height), Theme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // The focus rectangle is inset 2 px and drawn only when focus cues are shown, such as
        // after keyboard navigation.
        if (Focused && ShowFocusCues) DalbedexTheme.DrawFocus(g, new Rectangle(2, 2, Math.Max(1, Width - 5), Math.Max(1, Height - 5)));
    }
}
