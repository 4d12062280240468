/*
 * Single-choice segmented strip: each option becomes a pill whose width is its measured translated
 * text plus 28 pixels, placed left to right with 2-pixel gaps inside a 3-pixel frame. Slots
 * recomputes these rectangles on every call, and painting, hit testing and FitWidth all use it, so
 * the layout follows the current language and font. Selected clamps to the option range and raises
 * SelectedChanged and an accessibility value change only on a real change. Keyboard, mouse and
 * direct assignment all go through it. The control subscribes to the static AppLanguage.Changed
 * event and unsubscribes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelmeLix
{
    /// <summary>
    /// Controlo segmentado de escolha única (Tema, Idioma, Plano): uma pílula por
    /// segmento, a escolhida preenchida com a cor de destaque. Para o leitor de ecrã
    /// é um grupo com valor; Tab entra e sai da tira, as setas, Home e End mudam a
    /// escolha.
    /// </summary>
    internal sealed class ChoiceChips : Control
    {
        /// <summary>
        /// Option keys in display order, stored untranslated; AppLanguage.T is applied every time
        /// one is measured, drawn or read aloud.
        /// </summary>
        private readonly List<string> items = new List<string>();
        /// <summary>
        /// Index of the chosen option; it starts at 0 without raising SelectedChanged.
        /// </summary>
        private int selected;
        /// <summary>
        /// Index of the pill under the mouse, or -1 when there is none.
        /// </summary>
        private int hover = -1;

        internal ChoiceChips(params string[] options)
        {
            items.AddRange(options);
            // Selectable together with TabStop makes the whole strip a single tab stop; the arrow
            // keys then move the choice inside it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.Font(9.0f, true);
            Height = (int)Math.Round(34 * Math.Max(1f, Theme.Scale));
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.Grouping;
            Margin = new Padding(0, 2, 12, 2);
            // A static event holds a reference to this control, so the matching removal in Dispose
            // is what releases it.
            AppLanguage.Changed += LanguageChanged;
            // Runs after the items are added and the font is set, because the width comes from
            // measuring them.
            FitWidth();
        }

        private void LanguageChanged(object sender, EventArgs e)
        {
            // Skips resizing and repainting if the notification arrives for a disposed control.
            if (IsDisposed) return;
            FitWidth();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) AppLanguage.Changed -= LanguageChanged;
            base.Dispose(disposing);
        }

        internal int Count { get { return items.Count; } }
        internal string Item(int index) { return items[index]; }

        internal int Selected
        {
            get { return selected; }
            set
            {
                // Clamps to 0..Count−1, so Left on the first pill or Right on the last changes
                // nothing. With 3 options, setting 5 gives 2 and setting -1 gives 0.
                int v = Math.Max(0, Math.Min(items.Count - 1, value));
                // Re-selecting the current pill returns here, so no event is raised.
                if (v == selected) return;
                selected = v;
                Invalidate();
                // Tells screen readers that Value changed; skipped until the window handle exists.
                if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                EventHandler h = SelectedChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedChanged;

        private Rectangle[] Slots(Graphics g)
        {
            Rectangle[] rs = new Rectangle[items.Count];
            // Pills start 3 pixels in and are 6 pixels shorter than the control, leaving a 3-pixel
            // frame. A 50 px text gives a 78 px pill, and the next pill starts 80 px further on.
            int x = 3;
            for (int i = 0; i < items.Count; i++)
            {
                int w = TextRenderer.MeasureText(g, AppLanguage.T(items[i]), Font).Width + 28;
                rs[i] = new Rectangle(x, 3, w, Math.Max(1, Height - 6));
                x += w + 2;
            }
            return rs;
        }

        /// <summary>Cola a largura à soma dos segmentos, para que o contentor nunca
        /// deixe um rasto vazio a seguir ao último nem apanhe clique sem destino.</summary>
        internal void FitWidth()
        {
            // A 1 × 1 bitmap supplies a Graphics for text measurement outside of painting.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Rectangle[] rs = Slots(g);
                // The last pill's right edge plus the 3-pixel frame; an empty list falls back to
                // 10 pixels.
                Width = rs.Length == 0 ? 10 : rs[rs.Length - 1].Right + 3;
            }
        }

        /// <summary>
        /// Returns the pill index under p, or -1 over gaps and the frame. It rebuilds the layout
        /// with a throwaway Graphics on every call, including every mouse move.
        /// </summary>
        private int Hit(Point p)
        {
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Rectangle[] rs = Slots(g);
                for (int i = 0; i < rs.Length; i++)
                    if (rs[i].Contains(p)) return i;
            }
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Uses the parent's back color only when it is fully opaque, and Theme.Card otherwise.
            g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle outer = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (GraphicsPath path = Theme.Round(outer, Theme.Radius))
            {
                using (SolidBrush b = new SolidBrush(Theme.Mix(Theme.Side, Theme.Bg, 0.3f)))
                    g.FillPath(b, path);
                using (Pen edge = new Pen(Theme.Mix(Theme.Line, Theme.Text, 0.06f)))
                    g.DrawPath(edge, path);
            }
            Rectangle[] rs = Slots(g);
            for (int i = 0; i < rs.Length; i++)
            {
                bool sel = i == selected;
                // Fill priority is disabled, then selected, then hovered, and otherwise the
                // strip's own background, so unselected pills blend into it.
                Color c = !Enabled ? Theme.Disabled : sel ? Theme.Accent : hover == i ? Theme.Hover : Theme.Mix(Theme.Side, Theme.Bg, 0.3f);
                using (GraphicsPath pill = Theme.Round(rs[i], Math.Max(2, Theme.Radius - 2)))
                {
                    if (sel && Enabled)
                    {
                        // The selected pill gets the accent gradient plus a white sheen over its
                        // upper half, clipped to the pill shape. The graphics state is saved and
                        // restored so the clip does not affect later pills.
                        using (LinearGradientBrush b = Theme.AccentBrush(rs[i], false)) g.FillPath(b, pill);
                        Rectangle gl = new Rectangle(rs[i].X, rs[i].Y, rs[i].Width, Math.Max(2, rs[i].Height / 2));
                        using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(gl.X, gl.Y - 1, gl.Width, gl.Height + 2),
                            Color.FromArgb(Theme.Sheen(false, false), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                        {
                            GraphicsState st = g.Save();
                            g.SetClip(pill);
                            g.FillRectangle(gb, gl);
                            g.Restore(st);
                        }
                    }
                    else
                        using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, pill);
                }
                TextRenderer.DrawText(g, AppLanguage.T(items[i]), Font, rs[i], sel && Enabled ? Theme.Bg : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The focus cue is drawn only around the selected pill, one pixel inside it.
                if (Focused && sel) DalbedexTheme.DrawFocus(g, Rectangle.Inflate(rs[i], -1, -1));
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Claiming these keys keeps them from being used for focus navigation, so they reach
            // OnKeyDown; Tab is untouched and still leaves the strip.
            if (key == Keys.Left || key == Keys.Right || key == Keys.Home || key == Keys.End) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Every key goes through Selected, so clamping and the change event behave the same as
            // for a click.
            if (e.KeyCode == Keys.Left) { Selected = selected - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Right) { Selected = selected + 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Home) { Selected = 0; e.Handled = true; }
            else if (e.KeyCode == Keys.End) { Selected = items.Count - 1; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button selects, and a disabled strip ignores clicks.
            if (e.Button != MouseButtons.Left || !Enabled) return;
            // Takes focus before selecting, so the focus cue and the arrow keys follow the click.
            Focus();
            int i = Hit(e.Location);
            if (i >= 0) Selected = i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            // Repaints only when the hovered pill changes.
            if (h != hover) { hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new ChipsAccessible(this);
        }

        private sealed class ChipsAccessible : Control.ControlAccessibleObject
        {
            private readonly ChoiceChips owner;
            internal ChipsAccessible(ChoiceChips c) : base(c) { owner = c; }

            /// <summary>
            /// Reports the translated selected option as the group's value; the empty setter means
            /// assistive tools cannot change the choice through it.
            /// </summary>
            public override string Value { get { return AppLanguage.T(owner.items[owner.selected]); } set { } }
            public override string Description { get { return AppLanguage.T("Use as setas para escolher."); } }
        }
    }
}
