/*
 * Provides three borderless UI pieces: a control that records a key combination, a floating
 * always-on-top panel with four gauges and four action buttons, and an always-on-top text overlay.
 * None of them acts by itself. The capture control reports combinations through Captured, the
 * panel reports button Ids through Act and drag results through Moved, and the overlay is restyled
 * and repositioned by each Set call. Both windows add the WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW
 * extended styles and show without activation, so a foreground game keeps focus. The panel's hit
 * rectangles are recomputed on every paint and read back by its mouse handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

sealed class HotkeyCapture : Control
{
    /// <summary>
    /// These fields hold the binding on display and change only through Set, so a capture shows up
    /// only once a handler calls Set back.
    /// </summary>
    private uint mods;
    private uint key;
    /// <summary>
    /// This is true from a click, Enter or Space until a key is taken, Escape, Backspace or focus
    /// loss, and it switches painting to the prompt.
    /// </summary>
    private bool listening;
    private bool busy;
    internal event Action<uint, uint> Captured;

    /// <summary>
    /// Busy marks a clash: with a non-zero key, the border and text turn amber. Setting the same
    /// value skips the repaint.
    /// </summary>
    internal bool Busy
    {
        get { return busy; }
        set { if (busy != value) { busy = value; Invalidate(); } }
    }

    public HotkeyCapture()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        Font = Theme.Font(9F, true);
        // Scale is clamped to at least 1, so at a scale of 1.5 the box is 255×45.
        Width = (int)(170 * Math.Max(1, Theme.Scale)); Height = (int)(30 * Math.Max(1, Theme.Scale));
        Cursor = Cursors.Hand; TabStop = true;
        AccessibleRole = AccessibleRole.HotkeyField;
    }

    /// <summary>
    /// Set also ends any capture in progress and updates the accessible description to the
    /// formatted binding.
    /// </summary>
    internal void Set(uint m, uint k) { mods = m; key = k; listening = false; Invalidate(); AccessibleDescription = Hotkeys.Text(m, k); }

    /// <summary>
    /// While listening, arrows, Tab and similar keys reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { return listening || base.IsInputKey(keyData); }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); listening = true; Invalidate(); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!listening)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { listening = true; Invalidate(); e.Handled = true; }
            base.OnKeyDown(e);
            return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
        if (e.KeyCode == Keys.Escape) { listening = false; Invalidate(); return; }
        // Because this branch returns, Backspace itself can never be bound.
        if (e.KeyCode == Keys.Back) { listening = false; Invalidate(); if (Captured != null) Captured(0, 0); return; } // apaga o atalho
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu
            || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin) return; // espera a tecla principal
        // Win state is not read here, so captured mods never include Win. Captured is raised
        // without any check: plain A gives (0, 65), which Hotkeys.Valid rejects, leaving
        // validation to the handlers.
        var m = (uint)((e.Control ? Hotkeys.Ctrl : 0) | (e.Alt ? Hotkeys.Alt : 0) | (e.Shift ? Hotkeys.Shift : 0));
        listening = false; Invalidate();
        if (Captured != null) Captured(m, (uint)e.KeyCode);
    }
    protected override void OnLostFocus(EventArgs e) { listening = false; Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Corners outside the rounded path take the parent colour, or Theme.Card when there is no
        // parent or its colour isn't fully opaque.
        g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Card : Parent.BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var p = Theme.Round(r, Theme.Radius))
        {
            using (var fill = new SolidBrush(listening ? Theme.Selection : Theme.Soft)) g.FillPath(fill, p);
            // The border is accent while listening or focused, then amber for a busy non-empty
            // binding, otherwise the normal line; listening and busy thicken it to 1.6.
            using (var pen = new Pen(listening || Focused ? Theme.Accent : (busy && key != 0 ? Theme.Amber : Theme.Line), listening || (busy && key != 0) ? 1.6F : 1F))
                g.DrawPath(pen, p);
        }
        var txt = listening ? AppLanguage.T("Aperte as teclas…") : Hotkeys.Text(mods, key);
        TextRenderer.DrawText(g, txt, Font, r, listening ? Theme.Accent : (key == 0 ? Theme.Muted : (busy ? Theme.Amber : Theme.Text)),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Mini janela flutuante: status essencial e ações diretas, sem tela cheia.</summary>
sealed class MiniWindow : Form
{
    /// <summary>
    /// Theme.Scale is clamped to at least 1, so the layout never shrinks below the 300×250 base.
    /// </summary>
    private float UiScale { get { return Math.Max(1, Theme.Scale); } }
    /// <summary>
    /// Index order matches buttonRects and the 2×2 grid (0 top-left, 3 bottom-right). The first
    /// string of each pair is passed to Act; the second is the caption.
    /// </summary>
    private static readonly string[][] Buttons = new[]
    {
        new[] { "ram", "Liberar RAM" }, new[] { "sweep", "Faxina" }, new[] { "game", "Modo jogo" },
        new[] { "open", "Abrir app" },
    };
    /// <summary>
    /// A null reading draws an empty track and "—"; values are clamped to 0–100 for the bar only.
    /// </summary>
    internal double? Cpu, Gpu, Ram, Temp;
    internal string Status = "";
    internal Action<string> Act;
    /// <summary>
    /// Moved receives the new window position once a drag ends.
    /// </summary>
    internal Action<Point> Moved;
    /// <summary>
    /// The button rectangles are filled in OnPaint and read by Hit; before the first paint they are
    /// empty, so any press starts a drag.
    /// </summary>
    private Rectangle closeRect;
    private Rectangle[] buttonRects = new Rectangle[4];
    /// <summary>
    /// hover is -1 for nothing, 0–3 for a button and 9 for the close box, matching what Hit
    /// returns.
    /// </summary>
    private int hover = -1;
    private bool dragging;
    private Point drag;

    internal MiniWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Text = "BelmeLix";
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card; Font = Theme.Font(9F);
        Size = new Size((int)(300 * UiScale), (int)(250 * UiScale));
        Name = "mini-window";
    }
    protected override CreateParams CreateParams
    {
        // WS_EX_NOACTIVATE keeps clicks from activating the window, and WS_EX_TOOLWINDOW keeps it
        // out of the Alt+Tab list.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000080; return cp; }
    }
    protected override bool ShowWithoutActivation { get { return true; } } // o jogo não perde o foco

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        BrandAssets.ApplyWindowBrand(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var k = UiScale;
        g.Clear(Theme.Card);
        using (var border = new Pen(Theme.Mix(Theme.Card, Theme.Accent, 0.35F)))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        // barra de título com fechar
        using (var t = Theme.Font(9.5F, true))
            TextRenderer.DrawText(g, "BelmeLix", t, new Rectangle((int)(36 * k), (int)(8 * k), Width - (int)(80 * k), (int)(22 * k)),
                Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        DalbedexIcons.Draw(g, DalbedexIcon.Bolt, new RectangleF(12 * k, 10 * k, 18 * k, 18 * k), Theme.Accent, Theme.AccentEnd);
        // closeRect is recomputed on every paint, so it follows the current width.
        closeRect = new Rectangle(Width - (int)(32 * k), (int)(8 * k), (int)(22 * k), (int)(22 * k));
        if (hover == 9) using (var hb = new SolidBrush(Theme.Hover)) g.FillEllipse(hb, closeRect);
        DalbedexIcons.Draw(g, DalbedexIcon.Close, new RectangleF(closeRect.X + 5 * k, closeRect.Y + 5 * k, closeRect.Width - 10 * k, closeRect.Height - 10 * k),
            Theme.Muted, Theme.Muted);

        // 4 medidores
        var labels = new[] { "CPU", "GPU", "RAM", "TEMP" };
        var vals = new[] { Cpu, Gpu, Ram, Temp };
        // At scale 1 the gauge rows span y 40–144, the buttons start at 154 and the second button
        // row ends at 226, where the 24-pixel footer begins on the 250-high window.
        var top = (int)(40 * k);
        var rowH = (int)(26 * k);
        using (var b = Theme.Font(8.5F, true)) using (var f = Theme.Font(9F, true))
            for (var i = 0; i < 4; i++)
            {
                var y = top + i * rowH;
                var val = vals[i];
                // The fourth row is temperature, so it uses °C text and TempColor instead of
                // UsageColor.
                var hot = i == 3;
                var pct = val.HasValue ? Math.Max(0, Math.Min(100, val.Value)) : 0;
                TextRenderer.DrawText(g, labels[i], b, new Rectangle((int)(12 * k), y, (int)(46 * k), rowH), Theme.Muted,
                    TextFormatFlags.VerticalCenter);
                // At width 300 and scale 1 the track is 168 pixels wide, so 50% fills 84.
                var track = new Rectangle((int)(60 * k), y + rowH / 2 - (int)(3 * k), Width - (int)(132 * k), (int)(6 * k));
                using (var tp = Theme.Round(track, 3)) using (var tb = new SolidBrush(Theme.Soft)) g.FillPath(tb, tp);
                if (val.HasValue && pct > 0)
                {
                    // Small non-zero values still get a 6-pixel sliver, since 1% of 168 would be 1
                    // pixel; zero or null draws no fill.
                    var fill = new Rectangle(track.X, track.Y, Math.Max(6, (int)(track.Width * pct / 100.0)), track.Height);
                    var color = hot ? MainForm.TempColor(val) : MainForm.UsageColor(val);
                    using (var fp = Theme.Round(fill, 3)) using (var fb = new SolidBrush(color)) g.FillPath(fb, fp);
                }
                var txt = val.HasValue ? val.Value.ToString("0", CultureInfo.InvariantCulture) + (hot ? " °C" : "%") : "—";
                TextRenderer.DrawText(g, txt, f, new Rectangle(Width - (int)(66 * k), y, (int)(56 * k), rowH), Theme.Text,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

        // 4 ações em 2x2
        var cw = (Width - (int)(32 * k)) / 2;
        var ch = (int)(32 * k);
        // Buttons start 10 pixels below the last gauge row. Each cell is (Width − 32) / 2 wide,
        // 134 at scale 1, with 12-pixel margins and an 8-pixel gap.
        var bt = top + 4 * rowH + (int)(10 * k);
        using (var f = Theme.Font(9F, true))
            for (var i = 0; i < 4; i++)
            {
                var rect = new Rectangle((int)(12 * k) + (i % 2) * (cw + (int)(8 * k)), bt + (i / 2) * (ch + (int)(8 * k)), cw, ch);
                buttonRects[i] = rect;
                // The first button is drawn with the accent brush and never shows the hover shade.
                var primary = i == 0;
                using (var p = Theme.Round(rect, Theme.Radius))
                {
                    if (primary)
                        using (var pb = Theme.AccentBrush(rect, false)) g.FillPath(pb, p);
                    else using (var pb = new SolidBrush(hover == i ? Theme.Hover : Theme.Soft)) g.FillPath(pb, p);
                }
                TextRenderer.DrawText(g, AppLanguage.T(Buttons[i][1]), f, rect, primary ? Theme.Bg : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }

        // rodapé com o status
        if (!string.IsNullOrEmpty(Status))
            using (var f = Theme.Font(8.5F))
                TextRenderer.DrawText(g, Status, f, new Rectangle((int)(12 * k), Height - (int)(24 * k), Width - (int)(24 * k), (int)(20 * k)),
                    Theme.Green, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// The close box is checked first and reported as 9. A point outside it and all buttons gives
    /// -1, which OnMouseDown treats as a drag handle.
    /// </summary>
    private int Hit(Point p)
    {
        if (closeRect.Contains(p)) return 9;
        for (var i = 0; i < 4; i++) if (buttonRects[i].Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        var h = Hit(e.Location);
        if (h < 0) { dragging = true; drag = e.Location; }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While dragging, the window moves by the cursor's offset from the grab point, keeping
        // that point under the cursor; base handling and hover updates are skipped.
        if (dragging) { Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y); return; }
        var h = Hit(e.Location);
        Cursor = h >= 0 ? Cursors.Hand : Cursors.SizeAll;
        if (h != hover) { hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A drag release reports the position and never triggers a button, even if it ends over
        // one.
        if (dragging)
        {
            dragging = false;
            if (Moved != null) Moved(Location);
            return;
        }
        var h = Hit(e.Location);
        // The close box closes the form directly instead of going through Act.
        if (h == 9) { Close(); return; }
        if (h >= 0 && Act != null) Act(Buttons[h][0]);
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
}

/// <summary>Monitor na tela: o texto do OsdMonitor por cima do jogo, sem borda e sem tirar o foco.</summary>
sealed class OsdWindow : Form
{
    private readonly Label text = new Label { Name = "osd-text", AutoSize = true, Padding = new Padding(8), BackColor = Color.Black };
    private int fontSize;

    internal OsdWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Text = "BelmeLix"; Name = "osd-window";
        BackColor = Color.Black;
        Controls.Add(text);
    }
    protected override CreateParams CreateParams
    {
        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW, as the mini window.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000080; return cp; }
    }
    protected override bool ShowWithoutActivation { get { return true; } } // o jogo não perde o foco

    /// <summary>Shows the text in the settings' colour, font size and opacity, in their corner of the main screen.</summary>
    internal void Set(OsdSettings s, string reading)
    {
        // The font is rebuilt only when the size changes; the field starts at 0.
        if (fontSize != s.FontSize) { fontSize = s.FontSize; text.Font = Theme.Font(s.FontSize, true); }
        text.ForeColor = OsdMonitor.ColorOf(s.Color);
        text.Text = reading;
        // Opacity is a percentage, so 80 becomes 0.8.
        Opacity = s.Opacity / 100.0;
        // Sizing must come before placement, because the corner maths uses the new Width and
        // Height.
        ClientSize = text.PreferredSize;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Odd indexes sit on the right and indexes of 2 or more sit at the bottom, so index 3 is
        // bottom-right. A corner not in the list gives -1, which lands top-left.
        int corner = Array.IndexOf(OsdMonitor.Corners, s.Corner);
        Location = new Point(corner % 2 == 1 ? area.Right - Width : area.Left, corner >= 2 ? area.Bottom - Height : area.Top);
    }
}
