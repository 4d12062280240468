/*
 * Three owner-drawn WinForms controls share one painting pattern: user paint with double
 * buffering, a clear to the parent's opaque back color or Theme.Card, anti-aliasing, and
 * TextRenderer text placed from measured line heights. MetricRing draws a 0–100 ring and repaints
 * on every step as Motion animates its drawn value toward a target. StatTile lays an icon tile
 * beside three stacked text lines. FindingRow shows a severity dot, a title and a detail line,
 * plus an Open button that it creates and places in OnLayout; its paint code reads that button's
 * position to limit the text width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Controles autodesenhados do app: anéis de medidor,
// cartões de estatística com ícone e linha de achado da Análise.

sealed class MetricRing : Control
{
    /// <summary>
    /// Value currently drawn, moved by the animation; value below is the clamped target it heads
    /// for.
    /// </summary>
    double shown;
    int value;
    /// <summary>
    /// When set, the arc color follows ScoreRing.ColorOf of the drawn value instead of the theme
    /// accent, so the tone changes while the animation runs.
    /// </summary>
    internal bool ScoreTone;
    internal string Suffix = "", Caption = "";
    public MetricRing()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    internal int Value { get { return value; } }
    /// <summary>
    /// Both ends are clamped to 0–100 before animating, so Show(-5, 130) runs from 0 to 100. The
    /// Invalidate after starting the animation paints the start value at once; each animation step
    /// then writes shown and repaints.
    /// </summary>
    internal void Show(int from, int to)
    {
        value = Math.Max(0, Math.Min(100, to));
        shown = Math.Max(0, Math.Min(100, from));
        Motion.Animate(this, shown, value, 900, delegate(double v) { shown = v; Invalidate(); });
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // A missing parent or a parent color with alpha below 255 falls back to Theme.Card.
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Diameter is the shorter side less 6, at least 40, with a stroke of about d/14 but never
        // below 7. For a 200×160 control d is 154 and thick is 11, giving a 132-pixel square inset
        // by thick inside the centered d square, so the pen, centered on the ellipse, keeps the
        // main stroke within that square.
        int d = Math.Max(40, Math.Min(Width, Height) - 6);
        int thick = Math.Max(7, d / 14);
        Rectangle rect = new Rectangle((Width - d) / 2 + thick, (Height - d) / 2 + thick, d - thick * 2, d - thick * 2);
        Color accent = ScoreTone ? ScoreRing.ColorOf((int)Math.Round(shown)) : Theme.Accent;
        using (Pen track = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.20f), thick))
            g.DrawEllipse(track, rect);
        // Sweep runs clockwise from the top (-90°): a drawn value of 75 gives 270°. Arcs of half a
        // degree or less, values under about 0.14, draw only the track.
        float sweep = (float)(360.0 * shown / 100.0);
        if (sweep > 0.5f)
        {
            // Dark themes get a faint halo (alpha 46) under the arc, 2.2 times the stroke width.
            if (!Theme.Light)
                using (Pen glow = new Pen(Color.FromArgb(46, accent), thick * 2.2f)
                          { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    g.DrawArc(glow, rect, -90f, sweep);
            // In score mode the gradient runs from the tone lightened 25% toward white (unchanged
            // in light themes) to the tone itself; otherwise it runs from the accent end to the
            // accent. The brush covers the rect grown by the stroke width, so the whole stroke
            // falls inside it.
            Color end = ScoreTone ? Theme.Mix(accent, Color.White, Theme.Light ? 0.0f : 0.25f) : Theme.AccentEnd;
            Color start = ScoreTone ? accent : Theme.Accent;
            using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                       Rectangle.Inflate(rect, thick, thick), end, start,
                       System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal))
            using (Pen px = new Pen(grad, thick)
                          { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawArc(px, rect, -90f, sweep);
        }
        // Font sizes scale with the diameter, floored at 12 and 7.5 points; with d 154 the number
        // gets about 29.6 and the caption about 9.1.
        using (Font numberFont = Theme.Display(Math.Max(12f, d / 5.2f)))
        using (Font captionFont = Theme.Font(Math.Max(7.5f, d / 17f), true))
        {
            string number = ((int)Math.Round(shown)) + Suffix;
            Size numberSize = TextRenderer.MeasureText(number, numberFont);
            int captionH = String.IsNullOrEmpty(Caption) ? 0 : TextRenderer.MeasureText(Caption, captionFont).Height;
            // Number and caption are centered as one block; with no caption, captionH is 0 and the
            // number alone is centered.
            int top = (Height - numberSize.Height - captionH) / 2;
            TextRenderer.DrawText(g, number, numberFont, new Rectangle(0, top, Width, numberSize.Height),
                Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The caption overlaps the number's box by 2 pixels and is limited to the ring's inner
            // width less one stroke on each side, with an ellipsis when it does not fit.
            if (captionH > 0)
                TextRenderer.DrawText(g, Caption, captionFont,
                    new Rectangle(rect.X + thick, top + numberSize.Height - 2, Math.Max(1, rect.Width - thick * 2), captionH + 2),
                    Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                                 TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}

sealed class StatTile : Control
{
    internal DalbedexIcon Icon;
    internal string Kicker = "", Value = "", Note = "";
    internal Color Tone = Color.Empty;
    public StatTile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // k is the DPI scale against 96, so at 144 DPI the padding of 14 becomes 21, the tile 51,
        // and the text column starts at x 90 instead of 60.
        float k = g.DpiX / 96f;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        Theme.FillCard(g, rect, Theme.Radius + 2, Theme.Mix(Theme.Card, Theme.Bg, Theme.Light ? 0.35f : 0.40f), false, 8, null);
        int pad = (int)Math.Round(14f * k);
        int tile = (int)Math.Round(34f * k);
        Theme.IconTile(g, new Rectangle(pad, (Height - tile) / 2, tile, tile), Icon, Theme.Accent, Theme.AccentEnd, 0.22f);
        int x = pad + tile + (int)Math.Round(12f * k);
        int w = Math.Max(1, Width - x - pad);
        using (Font kickerF = Theme.Font(8f, true))
        using (Font valueF = Theme.Display(14f))
        using (Font noteF = Theme.Font(8.5f, false))
        {
            // Line heights come from measuring "Ag", not the strings themselves, so the three rows
            // keep fixed positions whatever the text, and the block is centered vertically.
            int hk = TextRenderer.MeasureText("Ag", kickerF).Height;
            int hv = TextRenderer.MeasureText("Ag", valueF).Height;
            int hn = TextRenderer.MeasureText("Ag", noteF).Height;
            int top = (Height - hk - hv - hn) / 2;
            // The kicker is upper-cased with the app's culture; each line is single-line with an
            // ellipsis inside the column width w, which is kept at least 1.
            TextRenderer.DrawText(g, Kicker.ToUpper(AppLanguage.Culture), kickerF, new Rectangle(x, top, w, hk), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // An empty Tone means the value uses the normal text color.
            TextRenderer.DrawText(g, Value, valueF, new Rectangle(x, top + hk, w, hv), Tone.IsEmpty ? Theme.Text : Tone,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, Note, noteF, new Rectangle(x, top + hk + hv, w, hn + 2), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}

sealed class FindingRow : Control
{
    internal ScanFinding Finding;
    internal readonly ActionButton Open;
    /// <summary>
    /// en picks the English label through AppLanguage.Pick. Sizes scale with Theme.Scale but never
    /// drop below the 96-DPI values: a 46-pixel row and a 30×92 button.
    /// </summary>
    public FindingRow(ScanFinding finding, bool en)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Finding = finding;
        Height = (int)Math.Round(46f * Math.Max(1f, Theme.Scale));
        Open = Theme.Button(AppLanguage.Pick(en, "Abrir", "Open"), false);
        Open.Height = (int)Math.Round(30f * Math.Max(1f, Theme.Scale));
        Open.Width = (int)Math.Round(92f * Math.Max(1f, Theme.Scale));
        Open.Font = Theme.Font(9f, true);
        Open.Margin = Padding.Empty;
        // The button shows only when the finding has a Page; its Name carries the finding's Kind.
        Open.Visible = finding.Page != null;
        Open.Name = "scan-open-" + finding.Kind;
        Controls.Add(Open);
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Height is assigned before Open exists, so a layout pass can reach this point while Open
        // is still null. The button sits 2 pixels from the right edge and is centered vertically.
        if (Open != null) Open.Location = new Point(Width - Open.Width - 2, (Height - Open.Height) / 2);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float k = g.DpiX / 96f;
        // Severity 2 and above is red; anything lower, including 0, is amber.
        Color sev = Finding.Severity >= 2 ? Theme.Red : Theme.Amber;
        int rDot = (int)Math.Round(10f * k); // raio do halo
        int mid = Height / 2;
        // Halo and inner dot share the center (4 + rDot, mid), and the dot has half the halo's
        // radius, so at k 1 the halo spans 20 pixels and the dot 10.
        using (var halo = new SolidBrush(Color.FromArgb(Theme.Light ? 40 : 60, sev)))
            g.FillEllipse(halo, 4, mid - rDot, rDot * 2, rDot * 2);
        using (var dot = new SolidBrush(sev))
            g.FillEllipse(dot, 4 + rDot / 2, mid - rDot / 2, rDot, rDot);
        int tx = (int)Math.Round(36f * k);
        // Text stops 10 pixels short of a visible button, or 4 pixels from the edge when there is
        // none; the button's Left is read here, so this relies on OnLayout having placed it.
        int right = Open.Visible ? Open.Left - 10 : Width - 4;
        using (Font titleF = Theme.Font(10f, true))
        using (Font detailF = Theme.Font(9f, false))
        {
            int hT = TextRenderer.MeasureText("Ag", titleF).Height;
            int hD = TextRenderer.MeasureText("Ag", detailF).Height;
            int top = (Height - hT - hD) / 2;
            TextRenderer.DrawText(g, Finding.Title ?? "", titleF,
                new Rectangle(tx, top, Math.Max(1, right - tx), hT), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // Line breaks in the detail become spaces so it stays on one ellipsized line.
            TextRenderer.DrawText(g, (Finding.Detail ?? "").Replace("\r", " ").Replace("\n", " "), detailF,
                new Rectangle(tx, top + hT, Math.Max(1, right - tx), hD + 2), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        // The divider starts at the text column, leaving the dot area open.
        using (var div = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.45f)))
            g.DrawLine(div, tx, Height - 1, Width, Height - 1);
    }
}
