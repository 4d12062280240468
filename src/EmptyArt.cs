using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

// An illustrated empty state (a designed icon badge over a layered
// accent disc — never a bare line of grey text). When there is nothing to
// show this reads as a designed, next-step invitation. The layout clamps to
// the panel: if the hero cannot fit, the title-only form is drawn, so a
// short panel can never have its title clipped off the top.
internal static class EmptyArt {
    internal static void Paint(Graphics g, Rectangle area, string titleText, string hintText, DalbedexIcon iconKind) {
        // Nothing is drawn without a title or in an area under 80 by 40 px.
        if (string.IsNullOrEmpty(titleText) || area.Width < 80 || area.Height < 40) return;
        using (Font f = Theme.Font(11f, true))
        using (Font f2 = Theme.Font(9.5f, false)) {
            string hint = string.IsNullOrEmpty(hintText) ? null : AppLanguage.T(hintText);
            int w = Math.Min(area.Width, 560);
            int x = area.X + (area.Width - w) / 2;
            int lineH = TextRenderer.MeasureText(g, "Ag", f).Height;
            int hintH = hint == null ? 0 : TextRenderer.MeasureText(g, hint, f2, new Size(w, 400), TextFormatFlags.WordBreak).Height;
            // The badge is 72 px from a height of 190, 52 px from 150, and dropped below that or
            // when the kind is None, so short panels get the title-only form.
            int icon = area.Height >= 190 && iconKind != DalbedexIcon.None ? 72 : (area.Height >= 150 && iconKind != DalbedexIcon.None ? 52 : 0);
            // Worked example: a 72 px badge, a 20 px title line and a 34 px hint give 72 + 12 + 20
            // + 6 + 34 = 144 px of content to centre.
            int total = icon + (icon > 0 ? 12 : 0) + lineH + (hint == null ? 0 : 6 + hintH);
            // The vertical offset is never negative, so when the block is taller than the panel it
            // starts at the top edge instead of above it.
            int y = area.Y + Math.Max(0, (area.Height - total) / 2);
            if (icon > 0) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle disc = new Rectangle(area.X + (area.Width - icon) / 2, y, icon, icon);
                using (SolidBrush halo = new SolidBrush(Color.FromArgb(Theme.Light ? 40 : 34, Theme.Accent))) g.FillEllipse(halo, disc);
                // The inner disc is inset by a seventh of the badge on each side, leaving the halo
                // ring visible around it.
                Rectangle inner = Rectangle.Inflate(disc, -icon / 7, -icon / 7);
                using (LinearGradientBrush lgb = new LinearGradientBrush(inner, Theme.Selection, Theme.Mix(Theme.Selection, Theme.AccentEnd, 0.25f), LinearGradientMode.ForwardDiagonal))
                    g.FillEllipse(lgb, inner);
                using (Pen ring = new Pen(Color.FromArgb(90, Theme.Accent), 1.2f)) g.DrawEllipse(ring, inner);
                float pad = inner.Width * 0.26f;
                DalbedexIcons.Draw(g, iconKind, new RectangleF(inner.X + pad, inner.Y + pad, inner.Width - pad * 2f, inner.Height - pad * 2f), Theme.Accent, Theme.AccentEnd);
                // A small sparkle in the ending accent, so the star belongs to the palette.
                using (SolidBrush sp = new SolidBrush(Theme.AccentEnd)) {
                    // Sparkles never shrink below 3 px, so they stay visible on the 52 px badge.
                    float d = Math.Max(3f, icon / 14f);
                    g.FillEllipse(sp, disc.Right - d * 1.6f, disc.Y + d * 0.6f, d, d);
                    g.FillEllipse(sp, disc.X + d * 0.2f, disc.Bottom - d * 2.4f, d * 0.7f, d * 0.7f);
                }
                y += icon + 12;
            }
            TextFormatFlags tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // The title gets a single line's height with an ellipsis, so a long title is cut short
            // rather than pushing into the hint.
            TextRenderer.DrawText(g, AppLanguage.T(titleText), f, new Rectangle(x, y, w, lineH + 2), Theme.Text, tf | TextFormatFlags.EndEllipsis);
            if (hint != null) TextRenderer.DrawText(g, hint, f2, new Rectangle(x, y + lineH + 6, w, hintH + 2), Theme.Muted, tf);
        }
    }
}

// The same illustrated empty state as an embedded panel, for the
// views whose content lives inside a replacement panel.
internal sealed class EmptyStatePanel : Control {
    internal string Title, Hint;
    internal DalbedexIcon Icon = DalbedexIcon.Catalog;
    public EmptyStatePanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        TabStop = false;
    }
    protected override void OnPaint(PaintEventArgs e) {
        // The whole surface is cleared first because painting in WM_PAINT only skips the
        // background erase.
        e.Graphics.Clear(BackColor);
        EmptyArt.Paint(e.Graphics, ClientRectangle, Title, Hint, Icon);
    }
}

// Processes shown together under one name.
public class ProcessGroup
{
    public string Name { get; set; }
    public List<ProcessToken> Processes { get; set; }
    /// <summary>
    /// The totals are summed on every read; Processes must not be null.
    /// </summary>
    public double MemoryMB { get { return Processes.Sum(p => p.MemoryMB); } }
    public double CpuPercent { get { return Processes.Sum(p => p.CpuPercent); } }
    /// <summary>
    /// A group with no processes cannot be closed, and one protected member blocks the whole group.
    /// </summary>
    public bool CanClose { get { return Processes.Count > 0 && Processes.All(p => String.IsNullOrEmpty(p.Protection)); } }
    public override string ToString() { return Name; }
}
