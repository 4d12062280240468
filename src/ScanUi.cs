using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Radar do scan: anel de progresso em gradiente e percentual no centro, com varredura giratória
/// enquanto roda. Anima pelos timers do Dalbedex (Motion); com animação desligada ou em teste de UI fica no quadro fixo.</summary>
internal sealed class ScanRadar : Control {
    private readonly Timer timer = new Timer { Interval = 33 };
    private double angle, progress, shown;
    private bool running;

    internal double Progress {
        get { return progress; }
        set {
            // Clamped to 0..1; the ring draws the animated value in shown, not this target.
            progress = Math.Max(0, Math.Min(1, value));
            // Animates from the value currently drawn, so a new target mid-animation continues
            // smoothly.
            Motion.Animate(this, shown, progress, 300, v => { shown = v; Invalidate(); });
        }
    }

    internal bool Running {
        get { return running; }
        set {
            running = value;
            // With motion off or under UI test the sweep timer never starts, but the sweep is
            // still drawn at a fixed angle while running.
            if (running && Motion.On && !App.IsUiTest()) timer.Start(); else timer.Stop();
            Invalidate();
        }
    }

    public ScanRadar() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // 7 degrees every 33 ms is about one turn per 1.7 seconds; the modulo keeps angle within
        // 0..360.
        timer.Tick += (s, e) => { angle = (angle + 7) % 360; Invalidate(); };
    }

    protected override void Dispose(bool disposing) {
        // The timer is not in a component container, so it has to be disposed here.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Limpa com a cor de fundo do pai quando ela é opaca; senão usa a cor do cartão.</summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // Only an opaque parent color is copied, since clearing with a translucent color would not
        // blend with what lies behind.
        g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Ring diameter is the smaller side less 12 px, at least 40; e.g. 200x180 gives 168 and a
        // stroke of 7.
        int size = Math.Max(40, Math.Min(Width, Height) - 12);
        int stroke = Math.Max(6, size / 22);
        Rectangle box = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        // The arc is inset by the stroke so the thick pen stays inside the box.
        Rectangle arcBox = Rectangle.Inflate(box, -stroke, -stroke);

        // Brilho suave atrás do anel.
        using (GraphicsPath glow = new GraphicsPath()) {
            glow.AddEllipse(Rectangle.Inflate(box, 8, 8));
            using (PathGradientBrush bg = new PathGradientBrush(glow)) {
                bg.CenterColor = Color.FromArgb(Theme.Light ? 18 : 34, Theme.AccentEnd);
                bg.SurroundColors = new[] { Color.FromArgb(0, Theme.AccentEnd) };
                g.FillPath(bg, glow);
            }
        }

        // Anéis de referência (grade do radar).
        for (int i = 1; i <= 3; i++) {
            // Each grid ring shrinks by an eighth of the arc box per side.
            Rectangle r = Rectangle.Inflate(arcBox, -i * arcBox.Width / 8, -i * arcBox.Height / 8);
            using (Pen p = new Pen(Color.FromArgb(Theme.Light ? 40 : 46, Theme.Accent), 1)) g.DrawEllipse(p, r);
        }

        // Varredura giratória enquanto a verificação roda (rastro + cabeça).
        if (running) {
            for (int i = 0; i < 28; i++) {
                // 28 slices at 2.2 degree steps trail about 62 degrees behind the head, fading
                // linearly to transparent.
                using (SolidBrush sb = new SolidBrush(Color.FromArgb((int)((Theme.Light ? 60 : 80) * (1 - i / 28.0)), Theme.AccentEnd)))
                    g.FillPie(sb, arcBox, (float)(angle - 90 - i * 2.2), 2.4f);
            }
        }

        // Trilho do progresso.
        using (Pen track = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.2f), stroke)) g.DrawEllipse(track, arcBox);

        // Progresso: arco em gradiente com brilho por baixo.
        float sweep = (float)(360 * shown);
        // Sweeps under half a degree are skipped, so near-zero progress draws no dot from the
        // round caps.
        if (sweep > 0.5f) {
            // The wide glow arc is drawn only on the dark theme.
            if (!Theme.Light)
                using (Pen glowArc = new Pen(Color.FromArgb(46, Theme.Accent), stroke * 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(glowArc, arcBox, -90, sweep);
            using (LinearGradientBrush b = new LinearGradientBrush(Rectangle.Inflate(arcBox, stroke, stroke), Theme.AccentEnd, Theme.Accent, LinearGradientMode.ForwardDiagonal))
            using (Pen ring = new Pen(b, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(ring, arcBox, -90, sweep);
        }

        // Centro: ícone Scan dentro de tile arredondado (sem moldura — “flat design”).
        int tile = Math.Max(24, size / 3);
        Theme.IconTile(g, new Rectangle((Width - tile) / 2, (Height - tile) / 2 - (int)(size * 0.06), tile, tile),
            DalbedexIcon.Scan, Theme.Accent, Theme.AccentEnd, 0.2f);
        using (Font f = Theme.Display(Math.Max(10f, size / 16f))) {
            // Shows the animated value, so the percentage counts up along with the ring.
            string t = (int)Math.Round(shown * 100) + "%";
            Size ts = TextRenderer.MeasureText(t, f);
            // The label sits 6 px below the tile, which is lifted by 6 % of the size.
            TextRenderer.DrawText(g, t, f, new Point((Width - ts.Width) / 2, (Height + tile) / 2 - (int)(size * 0.06) + 6),
                Theme.Muted, TextFormatFlags.NoPrefix);
        }
    }
}

/// <summary>Linha de etapa do scan: marca de estado à esquerda (aguardando / em andamento / concluída), o nome
/// da etapa e, à direita, o detalhe do que ela está verificando.</summary>
internal sealed class ScanStepRow : Control {
    /// <summary>
    /// The public State field can be changed directly, but only Set starts or stops the spinner.
    /// </summary>
    internal int State; // 0 = aguardando, 1 = em andamento, 2 = concluída
    internal string Detail = "";
    internal DalbedexIcon Icon = DalbedexIcon.Scan;
    private double spin;
    private readonly Timer timer = new Timer { Interval = 40 };

    public ScanStepRow() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = (int)Math.Round(44 * Math.Max(1f, Theme.Scale));
        Font = Theme.Font(10.5f, true);
        // 18 degrees every 40 ms is 1.25 turns per second.
        timer.Tick += (s, e) => { spin = (spin + 18) % 360; Invalidate(); };
    }

    /// <summary>Atualiza estado e detalhe; o giro só roda enquanto a etapa está em andamento.</summary>
    internal void Set(int state, string detail) {
        State = state;
        Detail = detail ?? "";
        // Spins only in state 1; any other state, or motion off or a UI test, stops the timer.
        if (state == 1 && Motion.On && !App.IsUiTest()) timer.Start(); else timer.Stop();
        Invalidate();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Mark and icon sizes scale with the device DPI, while the row height scales with
        // Theme.Scale.
        float dpi = g.DpiX / 96f;
        int d = (int)Math.Round(22 * dpi);
        int cy = (Height - d) / 2;

        // Marca de estado: check dentro de círculo (concluída), anel girando (em andamento), anel fino (aguardando).
        Rectangle mark = new Rectangle(2, cy, d, d);
        if (State == 2) DalbedexIcons.Draw(g, DalbedexIcon.CheckCircle, mark, Theme.Green, Theme.Green);
        else if (State == 1) {
            using (Pen track = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.2f), 2.4f)) g.DrawEllipse(track, Rectangle.Inflate(mark, -2, -2));
            using (Pen arc = new Pen(Theme.Accent, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, Rectangle.Inflate(mark, -2, -2), (float)spin, 100);
        } else using (Pen faint = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.1f), 1.6f)) g.DrawEllipse(faint, Rectangle.Inflate(mark, -3, -3));

        // Ícone de tipo da etapa + nome em negrito + detalhe alinhado à direita.
        int x = mark.Right + (int)Math.Round(12 * dpi);
        int iconSize = (int)Math.Round(18 * dpi);
        DalbedexIcons.Draw(g, Icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), State == 0 ? Theme.Muted : Theme.Text, Theme.Accent);
        x += iconSize + (int)Math.Round(10 * dpi);
        using (Font df = Theme.Font(9.5f, false)) {
            // The detail takes at most half the width, plus 8 px of padding; an empty detail frees
            // the whole row for the name.
            int w = string.IsNullOrEmpty(Detail) ? 0 : Math.Min(Width / 2, TextRenderer.MeasureText(Detail, df).Width + 8);
            // Width is at least 1, so a narrow row cannot give a negative rectangle.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Max(1, Width - x - w - 8), Height),
                State == 0 ? Theme.Muted : Theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            if (w > 0) TextRenderer.DrawText(g, Detail, df, new Rectangle(Width - w, 0, w, Height),
                State == 2 ? Theme.Muted : Theme.Accent,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

            // Linha divisória sutil (flat design) na base da linha.
            using (Pen p = new Pen(Theme.Mix(Theme.Line, Theme.Card, 0.45f))) g.DrawLine(p, x, Height - 1, Width, Height - 1);
        }
    }
}
