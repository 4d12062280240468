/*
 * Paints the hero card in three layers, all scaled by TintStrength. A horizontal accent wash fades
 * out across the left 70% of the card, and a radial glow sits around the heading; both are clipped
 * to the rounded card. A rim is then drawn, shading from an accent-tinted line at the top to a
 * background-tinted line at the bottom. TintStrength searches for the strongest wash that keeps
 * the text colours readable and remembers its answer until the keyed theme colours or the light
 * flag change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The first screen's section: a card with an accent wash and a glow behind the heading.

sealed class HeroSection : DalbedexSection {
    /// <summary>
    /// Key of the theme colours the cached strength belongs to; it is null until the first call, so
    /// the first call always computes.
    /// </summary>
    static string strengthKey;
    static float strength = 1f;

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Tint(e.Graphics, Size, Padding);
    }

    // The largest of twenty steps at which every text colour keeps a 4.6:1 contrast against the
    // wash; none passing gives 0. Cached per theme.
    internal static float TintStrength() {
        // Joined ARGB values plus the light flag; an unchanged key returns the cached strength
        // without retesting.
        string key = Theme.Card.ToArgb() + "|" + Theme.Accent.ToArgb() + "|" +
                     Theme.AccentEnd.ToArgb() + "|" + Theme.Muted.ToArgb() + "|" + Theme.Light;
        if (key == strengthKey) return strength;
        int accentAlpha = Theme.Light ? 20 : 34, endAlpha = Theme.Light ? 24 : 36;
        float result = 0;
        // Tries full strength first and steps down by 0.05, stopping at the first step that
        // passes; in the dark theme at t = 0.5 it mixes 17/255 of Accent and then 18/255 of
        // AccentEnd into Card.
        for (int n = 20; n > 0; n--) {
            float t = n / 20f;
            Color wash = Theme.Mix(Theme.Mix(Theme.Card, Theme.Accent, t * accentAlpha / 255f),
                                   Theme.AccentEnd, t * endAlpha / 255f);
            bool readable = true;
            foreach (Color foreground in new[] { Theme.Muted, Theme.Text, Theme.Green, Theme.Amber, Theme.Red })
                if (WindowsAccent.Ratio(foreground, wash) < 4.6) readable = false;
            if (readable) { result = t; break; }
        }
        strengthKey = key;
        strength = result;
        return result;
    }

    internal static void Tint(Graphics g, Size size, Padding padding) {
        int width = size.Width, height = size.Height;
        float s = TintStrength();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle square = new Rectangle(0, 0, Math.Max(2, width - 1), Math.Max(2, height - 1));
        using (GraphicsPath card = Theme.Round(square, Theme.Radius + 4)) {
            GraphicsState before = g.Save();
            g.SetClip(card);
            // Alpha uses the same scale as the wash tested in TintStrength: at s = 0.5 in the dark
            // theme the left edge has alpha 17, fading to transparent at 70% of the width.
            using (LinearGradientBrush wash = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(2, (int)(width * 0.7f)), height),
                       Color.FromArgb((int)Math.Round(s * (Theme.Light ? 20 : 34)), Theme.Accent), Color.FromArgb(0, Theme.Accent),
                       LinearGradientMode.Horizontal)) g.FillRectangle(wash, 0, 0, (int)(width * 0.7f), height);
            float spot = height * 1.6f;
            // The glow circle is 1.6 card heights across, centred 0.42 heights right of the left
            // padding at mid-height; at height 100 it is 160 wide, centred at (Padding.Left + 42,
            // 50), and spills past the card where the clip cuts it.
            RectangleF at = new RectangleF(padding.Left + height * 0.42f - spot / 2, height / 2f - spot / 2, spot, spot);
            // A radial glow around the heading, clipped to the card.
            using (GraphicsPath halo = new GraphicsPath()) {
                halo.AddEllipse(at);
                using (PathGradientBrush wash = new PathGradientBrush(halo) {
                    CenterColor = Color.FromArgb((int)Math.Round(s * (Theme.Light ? 24 : 36)), Theme.AccentEnd),
                    SurroundColors = new[] { Color.FromArgb(0, Theme.AccentEnd) } })
                    g.FillPath(wash, halo);
            }
            // Restoring drops the clip before the rim, so the outline stroke centred on the card
            // path is not cut in half by that same path.
            g.Restore(before);
            using (LinearGradientBrush edge = new LinearGradientBrush(new Rectangle(square.X, square.Y - 1, square.Width, square.Height + 2),
                       Theme.Mix(Theme.Line, Theme.Accent, Theme.Light ? 0.35f : 0.55f),
                       Theme.Mix(Theme.Line, Theme.Bg, 0.25f), LinearGradientMode.Vertical))
            using (Pen rim = new Pen(edge)) g.DrawPath(rim, card);
        }
    }
}
