/*
 * Draws one achievement as a fixed-size rounded card: a round badge on the left with a check mark
 * once Done is set, or a small padlock before that, then the Text as a bold title with a second
 * line beneath it. The second line is AppLanguage.T of the "Conquistada" key when Done, or of How
 * otherwise. Every size grows with Theme.Scale but never drops below its 1x value, because the
 * scale is clamped to at least 1. Setting Done does not repaint by itself; only a Text change
 * calls Invalidate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelmeLix
{
    internal sealed class AchievementChip : Control
    {
        internal bool Done;
        /// <summary>
        /// Static, so it can be read without an instance. Scales below 1 count as 1, and at
        /// Theme.Scale 1.5 the width is 212 × 1.5 = 318 px.
        /// </summary>
        internal static int BaseWidth { get { return (int)Math.Round(212f * Math.Max(1f, Theme.Scale)); } }
        internal string How = "";

        public AchievementChip()
        {
            // Owner-drawn with double buffering and a full repaint on resize, so the vertically
            // centered badge and text are redrawn after any size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            float s = Math.Max(1f, Theme.Scale);
            Size = new Size(BaseWidth, (int)Math.Round(54f * s));
            Font = Theme.Font(9.0f, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clears with the parent's back color so the area outside the rounded corners matches
            // its surroundings; uses Theme.Bg while the chip has no parent.
            g.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the control so the outline stroke on the right and bottom
            // edges stays inside the client area.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(r, Theme.Radius + 2))
            {
                using (SolidBrush b = new SolidBrush(Done ? Theme.Mix(Theme.Card, Theme.Green, 0.10f) : Theme.Card))
                    g.FillPath(b, path);
                using (Pen pen = new Pen(Done ? Theme.Mix(Theme.Card, Theme.Green, 0.45f) : Theme.Mix(Theme.Card, Theme.Line, 0.6f)))
                    g.DrawPath(pen, path);
            }
            float s = Math.Max(1f, Theme.Scale);
            int d = (int)Math.Round(28f * s);
            // The badge circle is d pixels square (28 at scale 1), inset 10 scaled pixels from the
            // left and centered vertically.
            Rectangle ic = new Rectangle((int)(10 * s), (Height - d) / 2, d, d);
            using (SolidBrush bb = new SolidBrush(Done ? Theme.Mix(Theme.Card, Theme.Green, 0.25f) : Theme.Disabled))
                g.FillEllipse(bb, ic);
            // Medalha a traço simples: um visto (conquistada) ou um cadeado (ainda não)
            using (Pen mark = new Pen(Done ? Theme.Green : Theme.Muted, 1.8f * s)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            })
            {
                // Maps points laid out on a 28-unit grid into the badge box so the glyph scales
                // with d; at scale 2, d is 56 and q(8, 14) lands 16 and 28 px from the badge
                // corner.
                Func<float, float, PointF> q = (px, py) =>
                    new PointF(ic.X + px * d / 28f, ic.Y + py * d / 28f);
                if (Done)
                {
                    g.DrawLines(mark, new[] { q(8, 14), q(12, 18), q(20, 10) });
                }
                else
                {
                    // Padlock body is a 10 × 8 grid-unit rectangle from (9, 13); the shackle is
                    // then the upper half (180° sweep from 180°) of an 8 × 10 ellipse starting at
                    // (10, 7).
                    PointF b1 = q(9, 13);
                    g.DrawRectangle(mark, b1.X, b1.Y, 10 * d / 28f, 8 * d / 28f);
                    PointF arc = q(10, 7);
                    g.DrawArc(mark, arc.X, arc.Y, 8 * d / 28f, 10 * d / 28f, 180, 180);
                }
            }
            int tx = ic.Right + (int)(10 * s);
            // The text column runs from 10 scaled pixels right of the badge to 8 scaled pixels
            // from the right edge, clamped to at least 1 so a very narrow chip never gets a zero
            // or negative width.
            int tw = Math.Max(1, Width - tx - (int)(8 * s));
            int titleH = (int)Math.Round(18 * s);
            // Title and subtitle each take titleH (18 at scale 1), and the pair is centered as a
            // block; at 54 px high, top = (54 − 36) / 2 = 9.
            int top = Math.Max(0, (Height - titleH * 2) / 2);
            using (Font small = Theme.Font(8.0f, false))
            {
                TextRenderer.DrawText(g, Text, Font,
                    new Rectangle(tx, top - 1, tw, titleH),
                    Done ? Theme.Text : Theme.Mix(Theme.Muted, Theme.Text, 0.3f),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, AppLanguage.T(Done ? "Conquistada" : How), small,
                    new Rectangle(tx, top + titleH, tw, titleH),
                    Done ? Theme.Green : Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Repaints so a new title shows immediately.
            Invalidate();
            base.OnTextChanged(e);
        }
    }
}
