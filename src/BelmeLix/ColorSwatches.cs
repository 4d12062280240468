/*
 * Row of round color samples for choosing the accent color, one per entry in Names, each D pixels
 * wide with Gap pixels between them. Slot computes a circle's position from its index, and both
 * painting and hit testing use it; hit testing widens each circle by 4 pixels to match the ring.
 * Selected clamps to the name range and raises SelectedChanged and an accessibility value change
 * only when the index actually changes. Label turns a name key into the text that is translated
 * and read for the chosen color.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelmeLix
{
    /// <summary>
    /// Bolinhas da cor de destaque nas configurações. A escolhida leva um anel e um
    /// visto; escolhe-se com o clique ou com as setas, e o leitor de ecrã lê o nome
    /// da cor.
    /// </summary>
    internal sealed class ColorSwatches : Control
    {
        /// <summary>
        /// Color keys passed to Theme.AccentSample and Label; Width and Height are computed from
        /// the array's length once, in the constructor.
        /// </summary>
        internal readonly string[] Names;
        private int selected;
        private int hover = -1;

        /// <summary>
        /// Circle diameter, 26 px at scale 1; Gap, 12 px at scale 1, is the space between circles.
        /// Both read Theme.Scale on every use.
        /// </summary>
        private int D { get { return (int)Math.Round(26f * Math.Max(1f, Theme.Scale)); } }
        private int Gap { get { return (int)Math.Round(12f * Math.Max(1f, Theme.Scale)); } }

        internal ColorSwatches(string[] names)
        {
            Names = names;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The size is set only here. With 6 names at scale 1, width is 6 × 38 + 8 = 236 and
            // height is 36.
            Height = D + 10;
            Width = names.Length * (D + Gap) + 8;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.Grouping;
            Margin = new Padding(0, 2, 12, 2);
        }

        /// <summary>
        /// Maps a key to its label before translation; any key not listed falls back to "Azul".
        /// </summary>
        internal static string Label(string name)
        {
            switch (name)
            {
                case "roxo": return "Roxo";
                case "verde": return "Verde";
                case "vermelho": return "Vermelho";
                case "laranja": return "Laranja";
                case "rosa": return "Rosa";
                case "windows": return "Cor do Windows";
                default: return "Azul";
            }
        }
        internal int Selected
        {
            get { return selected; }
            set
            {
                // Clamped to the name range, so Left on the first circle or Right on the last
                // changes nothing and raises no event.
                int v = Math.Max(0, Math.Min(Names.Length - 1, value));
                if (v == selected) return;
                selected = v;
                Invalidate();
                // Announces the value change to screen readers once a handle exists.
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                EventHandler h = SelectedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedChanged;

        private Rectangle Slot(int i)
        {
            // Circles start 4 pixels in and are centered vertically; at scale 1, circle 2 sits at
            // x = 4 + 2 × 38 = 80.
            int y = (Height - D) / 2;
            return new Rectangle(4 + i * (D + Gap), y, D, D);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < Names.Length; i++)
            {
                Rectangle r = Slot(i);
                Color c = Theme.AccentSample(Names[i]);
                using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, r);
                // A cor do Windows leva o símbolo do Windows por cima enquanto não está escolhida.
                if (Names[i] == "windows" && i != selected)
                {
                    // The logo is inset 27% of the diameter on each side, leaving it about 46% of
                    // the circle.
                    float p = r.Width * 0.27f;
                    DalbedexIcons.Draw(g, DalbedexIcon.WindowsLogo, new RectangleF(r.X + p, r.Y + p, r.Width - p * 2f, r.Height - p * 2f),
                        Theme.Light ? Color.White : Theme.Bg, Color.Transparent);
                }
                // Ring 4 pixels outside the circle, in Theme.Text for the chosen color and
                // Theme.Line for a hovered one.
                if (i == selected || hover == i)
                {
                    Rectangle outer = Rectangle.Inflate(r, 4, 4);
                    using (Pen p = new Pen(i == selected ? Theme.Text : Theme.Line, 2f))
                        g.DrawEllipse(p, outer);
                }
                if (i == selected)
                {
                    // Check mark placed in proportion to the circle, in white on the light theme
                    // and in the background color otherwise.
                    using (Pen p = new Pen(Theme.Light ? Color.White : Theme.Bg, 2.4f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    })
                        g.DrawLines(p, new[]
                        {
                            new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.52f),
                            new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.68f),
                            new PointF(r.X + r.Width * 0.74f, r.Y + r.Height * 0.36f)
                        });
                }
                // Focus cue 6 pixels outside the circle, beyond the selection ring, drawn only
                // around the chosen color.
                if (Focused && i == selected) DalbedexTheme.DrawFocus(g, Rectangle.Inflate(r, 6, 6));
            }
        }

        /// <summary>
        /// Uses the same 4-pixel widening as the ring, so clicks on the ring count. Gap is never
        /// below 12, so the widened areas never overlap.
        /// </summary>
        private int Hit(Point p)
        {
            for (int i = 0; i < Names.Length; i++)
                if (Rectangle.Inflate(Slot(i), 4, 4).Contains(p)) return i;
            return -1;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Only Left and Right are taken from dialog navigation; Tab still moves focus out of
            // the row.
            if (key == Keys.Left || key == Keys.Right) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) { Selected = selected - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Right) { Selected = selected + 1; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button selects. Focus is taken before hit testing, so a click between
            // circles still focuses the row.
            if (e.Button != MouseButtons.Left) return;
            Focus();
            int i = Hit(e.Location);
            if (i >= 0) Selected = i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            // Repaints only when the hovered index changes.
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clears hover so no ring remains once the pointer leaves.
            hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Repaints on focus changes to show or hide the focus cue.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new SwatchAccessible(this);
        }

        private sealed class SwatchAccessible : Control.ControlAccessibleObject
        {
            private readonly ColorSwatches owner;
            internal SwatchAccessible(ColorSwatches c) : base(c) { owner = c; }

            /// <summary>
            /// Reads the chosen key through Label and then AppLanguage.T; the empty setter keeps
            /// the value read-only.
            /// </summary>
            public override string Value { get { return AppLanguage.T(ColorSwatches.Label(owner.Names[owner.selected])); } set { } }
            public override string Description { get { return AppLanguage.T("Use as setas para escolher."); } }
        }
    }
}
