/*
 * Holds a fixed rotation of daily tips and the custom-painted WinForms controls that show them,
 * along with two decorative pieces. DailyTips.IndexFor turns a date plus an offset into a position
 * in the tip array, and TipCard displays whatever Body, ButtonText and Icon it is given. TipCard
 * works out its three button rectangles during each paint, and its mouse handlers hit-test against
 * those rectangles, so clicks do nothing until the first paint has laid them out. KeyCap sizes
 * itself to its text, IconBadge draws an icon on a tinted tile, and AboutHero paints a gradient
 * banner with the logo and version line. Colors, fonts and scale come from the shared Theme.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal static class DailyTips {
  /// <summary>
  /// Text is the tip body and Button the action label. Target is carried as-is, and its values mix
  /// page titles with short keys such as quick-temp, search and sweep. Two tips share the Target
  /// Configurações.
  /// </summary>
  internal sealed class Tip { internal string Text; internal string Button; internal string Target; internal DalbedexIcon Icon; }
  /// <summary>
  /// IndexFor depends on the array length and on each tip's position, so inserting, removing or
  /// reordering entries changes which tip appears on a given day.
  /// </summary>
  internal static readonly Tip[] All = new Tip[] {
    new Tip { Text = "Muitas abas no navegador podem ocupar vários GB de RAM. Se faltar memória no jogo, feche o que não está usando.", Button = "Ver os apps abertos", Target = "Apps e RAM", Icon = DalbedexIcon.Memory },
    new Tip { Text = "Monitor de 144 Hz às vezes volta para 60 Hz depois de atualizar o driver de vídeo.", Button = "Ver a tela", Target = "Tela", Icon = DalbedexIcon.Monitor },
    new Tip { Text = "O Modo jogo automático aplica energia e prioridade sozinho quando o jogo abre.", Button = "Ligar o Modo jogo", Target = "Modo jogo automático", Icon = DalbedexIcon.Joystick },
    new Tip { Text = "Arquivos temporários podem acumular vários GB com o tempo. Uma limpeza de vez em quando devolve espaço no disco.", Button = "Limpar agora", Target = "quick-temp", Icon = DalbedexIcon.Cleanup },
    new Tip { Text = "Ping alto? Veja se o problema é o roteador, a internet ou o servidor do jogo.", Button = "Medir o ping", Target = "Ping dos jogos", Icon = DalbedexIcon.Signal },
    new Tip { Text = "Programas que abrem com o Windows podem atrasar a inicialização. Veja quais pesam mais e desligue os que não usa.", Button = "Ver inicialização", Target = "Inicialização", Icon = DalbedexIcon.Startup },
    new Tip { Text = "A Saúde do disco mostra os sinais de desgaste que o SSD ou HD informa. Nem toda falha avisa antes: mantenha backup.", Button = "Ver os discos", Target = "Saúde do disco", Icon = DalbedexIcon.Heartbeat },
    new Tip { Text = "Um ponto de restauração antes de grandes mudanças é mais uma forma de voltar atrás. Ele não guarda seus arquivos pessoais.", Button = "Criar agora", Target = "quick-restore", Icon = DalbedexIcon.Restore },
    new Tip { Text = "A Otimização total aplica de uma vez os ajustes seguros que faltam neste PC, com uma confirmação e desfazer.", Button = "Abrir", Target = "Otimização total", Icon = DalbedexIcon.Rocket },
    new Tip { Text = "Processador muito quente reduz a velocidade sozinho para se proteger. Veja as temperaturas durante o jogo.", Button = "Ver temperaturas", Target = "Temperaturas", Icon = DalbedexIcon.Thermometer },
    new Tip { Text = "Drivers de vídeo novos costumam trazer correções para jogos recentes. Compare no Benchmark antes e depois de atualizar.", Button = "Ver drivers", Target = "Drivers", Icon = DalbedexIcon.Circuitry },
    new Tip { Text = "Ctrl+K abre a busca: digite o que quer fazer e aperte Enter.", Button = "Abrir a busca", Target = "search", Icon = DalbedexIcon.Search },
    new Tip { Text = "Clique com o botão direito numa página do menu lateral para fixar no topo.", Button = "Personalizar o app", Target = "Configurações", Icon = DalbedexIcon.Pin },
    new Tip { Text = "O Benchmark mede antes e depois de mudar algo: você vê em números se melhorou, piorou ou ficou igual.", Button = "Abrir o Benchmark", Target = "Benchmark", Icon = DalbedexIcon.Gauge },
    new Tip { Text = "Downloads antigos e jogos esquecidos podem ocupar vários GB sem você perceber.", Button = "Ver o que ocupa espaço", Target = "O que ocupa espaço", Icon = DalbedexIcon.PieChart },
    new Tip { Text = "No Wi-Fi o ping costuma oscilar mais que no cabo. Rede para jogos mede a perda de pacotes da sua conexão.", Button = "Abrir Rede para jogos", Target = "Rede para jogos", Icon = DalbedexIcon.Wifi },
    new Tip { Text = "O Backup dos jogos guarda configurações e teclas num arquivo .zip seu, para formatar sem medo.", Button = "Fazer backup", Target = "Backup dos jogos", Icon = DalbedexIcon.Archive },
    new Tip { Text = "A Faxina rápida fecha apps leves, libera RAM, limpa temporários e o DNS de uma vez.", Button = "Fazer faxina", Target = "sweep", Icon = DalbedexIcon.Bolt },
    new Tip { Text = "Programa que usa CPU escondido pode ser minerador. Vale conferir de vez em quando.", Button = "Procurar suspeitos", Target = "Programas suspeitos", Icon = DalbedexIcon.Detective },
    new Tip { Text = "Cor, tema, fonte e o seu nome na saudação: deixe o app do seu jeito.", Button = "Mudar o visual", Target = "Configurações", Icon = DalbedexIcon.Palette }
  };

  /// <summary>
  /// Consecutive days step the index by one, and Year*7 moves the starting point each year. The
  /// first % can return a negative value in C#, so count is added and the modulo taken again. With
  /// 20 tips, a sum of 14169 gives index 9. An offset that brings the sum to -6 gives -6 % 20 = -6,
  /// then (-6 + 20) % 20 = 14. The offset lets a caller step to neighbouring tips for the same day.
  /// An empty All would divide by zero.
  /// </summary>
  internal static int IndexFor(DateTime day, int offset) {
    int count = All.Length;
    return (((day.DayOfYear + day.Year * 7 + offset) % count) + count) % count;
  }
}

// Daily-tip card with an action button, an "other tip" button and a close button.
internal sealed class TipCard : Control {
  /// <summary>
  /// Act fires from a left mouse-up on the action button or from Enter/Space. Next and Dismiss fire
  /// only from mouse-ups. With no subscribers, the input is ignored.
  /// </summary>
  internal event EventHandler Act, Next, Dismiss;

  /// <summary>
  /// Body and ButtonText are plain fields that go through AppLanguage.T only at paint time.
  /// Assigning them does not repaint, so the caller must invalidate the card afterwards.
  /// </summary>
  internal string Body = "";
  internal string ButtonText = "";
  internal DalbedexIcon Icon = DalbedexIcon.Info;

  /// <summary>
  /// Uses the same codes that Hit returns, and -1 means no button is hovered.
  /// </summary>
  private int hover = -1; // 0 = action button, 1 = other tip, 2 = close
  /// <summary>
  /// These are rewritten on every OnPaint, and Hit reads the last painted layout. They are empty
  /// rectangles before the first paint, so Contains is false and clicks are ignored.
  /// </summary>
  private Rectangle actRect, nextRect, closeRect;

  internal TipCard() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    // Scale is clamped to at least 1, so the card is never shorter than 78 px.
    Height = (int)Math.Round(78f * Math.Max(1f, Theme.Scale));
    Dock = DockStyle.Top;
    Margin = new Padding(0, 0, 0, 14);
    Name = "dashboard-tip";
    Cursor = Cursors.Default;
    // Together with the Selectable style, this lets the card take keyboard focus, which
    // Enter/Space need in order to raise Act.
    TabStop = true;
    AccessibleRole = AccessibleRole.Grouping;
    AccessibleName = "Dica do dia";
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    // The parent color is used only when it is fully opaque, otherwise Theme.Bg. This fills the
    // corners left outside the rounded card.
    g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Bg);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    float sc = Math.Max(1f, Theme.Scale);
    Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
    Theme.FillCard(g, r, Theme.Radius + 4, Theme.Card, false);

    // The icon tile is centred vertically whatever the card height.
    int iconSize = (int)(42f * sc), pad = (int)(18f * sc), iconX = pad, iconY = (Height - iconSize) / 2;
    Theme.IconTile(g, new Rectangle(iconX, iconY, iconSize, iconSize), Icon, Theme.Accent, Theme.AccentEnd, 0.24f);

    int textX = iconX + iconSize + (int)(16f * sc), btnW = (int)(30f * sc), btnH = (int)(32f * sc);
    using (Font tFont = Theme.Font(8f, true))
    using (Font bFont = Theme.Font(10f, false))
    using (Font cFont = Theme.Font(9f, true)) {
      // Buttons are laid out from the right edge: close, then a 12*sc gap, the action button, an
      // 8*sc gap, and "Outra dica". The text gets what remains. At scale 1 and width 800,
      // closeRect.X is 766. A 90 px label gives actW 120 and actRect.X 634. A 70 px "Outra dica"
      // gives nextW 94 and nextRect.X 532. textX is 18+42+16 = 76, so textW is 532-76-16 = 440.
      int actW = TextRenderer.MeasureText(g, AppLanguage.T(ButtonText), cFont).Width + btnW;
      int nextW = TextRenderer.MeasureText(g, AppLanguage.T("Outra dica"), cFont).Width + (int)(24f * sc);
      closeRect = new Rectangle(Width - (int)(34f * sc), (Height - (int)(24f * sc)) / 2, (int)(24f * sc), (int)(24f * sc));
      actRect = new Rectangle(closeRect.X - (int)(12f * sc) - actW, (Height - btnH) / 2, actW, btnH);
      nextRect = new Rectangle(actRect.X - (int)(8f * sc) - nextW, (Height - btnH) / 2, nextW, btnH);
      // The floor of 60 keeps the text box from collapsing or going negative on a narrow card, at
      // the cost of overlapping the buttons.
      int textW = Math.Max(60, nextRect.X - textX - (int)(16f * sc));

      TextRenderer.DrawText(g, AppLanguage.T("DICA DO DIA"), tFont, new Rectangle(textX, (int)(14f * sc), textW, (int)(18f * sc)), Theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
      // The body wraps by word and ends in an ellipsis once it runs out of height, so long
      // translations are cut rather than spilling over.
      TextRenderer.DrawText(g, AppLanguage.T(Body), bFont, new Rectangle(textX, (int)(33f * sc), textW, Height - (int)(38f * sc)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);

      // primary action
      using (GraphicsPath path = Theme.Round(actRect, Theme.Radius)) {
        using (LinearGradientBrush lb = Theme.AccentBrush(actRect, false))
          g.FillPath(lb, path);
        // The sheen covers only the top half of the button. It fades from a hover-dependent alpha
        // to transparent, and its gradient span extends one pixel above and below the filled area.
        Rectangle half = new Rectangle(actRect.X, actRect.Y, actRect.Width, actRect.Height / 2);
        using (LinearGradientBrush sheen = new LinearGradientBrush(new Rectangle(half.X, half.Y - 1, half.Width, half.Height + 2), Color.FromArgb(Theme.Sheen(hover == 0), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical)) {
          // Clipping to the rounded path keeps the sheen off the square corners. Restore removes
          // the clip so later drawing is not confined to the button.
          GraphicsState st = g.Save();
          g.SetClip(path);
          g.FillRectangle(sheen, half);
          g.Restore(st);
        }
      }
      // The label uses the background color so it stands out against the accent gradient fill.
      TextRenderer.DrawText(g, AppLanguage.T(ButtonText), cFont, actRect, Theme.Bg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

      // secondary action
      using (GraphicsPath path2 = Theme.Round(nextRect, Theme.Radius)) {
        // While hovered, the secondary button's fill is mixed slightly toward the text color and
        // its border toward the accent.
        using (SolidBrush fill = new SolidBrush(hover == 1 ? Theme.Mix(Theme.Soft, Theme.Text, 0.06f) : Theme.Soft))
          g.FillPath(fill, path2);
        using (Pen pen = new Pen(hover == 1 ? Theme.Mix(Theme.Line, Theme.Accent, 0.55f) : Theme.Mix(Theme.Soft, Theme.Text, Theme.Light ? 0.12f : 0.08f)))
          g.DrawPath(pen, path2);
      }
      TextRenderer.DrawText(g, AppLanguage.T("Outra dica"), cFont, nextRect, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

      // close
      if (hover == 2) {
        using (SolidBrush hb = new SolidBrush(Theme.Hover)) g.FillEllipse(hb, closeRect);
      }
      // The close glyph is inset by a quarter on every side, so it fills the middle half of its
      // 24*sc hit area.
      DalbedexIcons.Draw(g, DalbedexIcon.Close, new RectangleF(closeRect.X + closeRect.Width * 0.25f, closeRect.Y + closeRect.Height * 0.25f, closeRect.Width * 0.5f, closeRect.Height * 0.5f), Theme.Muted, Theme.Muted);
    }
    // The focus ring goes around the action button, because that is what Enter/Space trigger.
    if (Focused) DalbedexTheme.DrawFocus(g, Rectangle.Inflate(actRect, 2, 2));
  }

  /// <summary>
  /// Tests run in the order action, other tip, close, so the action button wins if rectangles ever
  /// overlap.
  /// </summary>
  private int Hit(Point p) { return actRect.Contains(p) ? 0 : nextRect.Contains(p) ? 1 : closeRect.Contains(p) ? 2 : -1; }

  protected override void OnMouseMove(MouseEventArgs e) {
    int h = Hit(e.Location);
    Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
    // Repaints only when the hovered button changes, not on every mouse move.
    if (h != hover) { hover = h; Invalidate(); }
    base.OnMouseMove(e);
  }
  protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
  /// <summary>
  /// The button is chosen from the release position, so pressing on one button and releasing on
  /// another raises the second one's event. Non-left buttons do nothing.
  /// </summary>
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    if (e.Button != MouseButtons.Left) return;
    switch (Hit(e.Location)) {
      case 0: if (Act != null) Act(this, EventArgs.Empty); break;
      case 1: if (Next != null) Next(this, EventArgs.Empty); break;
      case 2: if (Dismiss != null) Dismiss(this, EventArgs.Empty); break;
    }
  }

  /// <summary>
  /// Marking Enter and Space as input keys sends them to OnKeyDown instead of leaving them to the
  /// form's dialog-key handling.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData); }
  protected override void OnKeyDown(KeyEventArgs e) {
    if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && Act != null) { Act(this, EventArgs.Empty); e.Handled = true; }
    base.OnKeyDown(e);
  }
  /// <summary>
  /// Focus changes repaint the card to add or remove the focus ring.
  /// </summary>
  protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
  protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
}

// Label-like keycap with a visible "tecla" look, sized to its text.
sealed class KeyCap : Control {
  public KeyCap() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Font = Theme.Font(9f, true);
    // The height is fixed in pixels and does not scale with Theme.Scale.
    Height = 28;
  }
  protected override void OnTextChanged(EventArgs e) {
    // Text is measured on a throwaway 1x1 bitmap, so sizing does not depend on the control having
    // a handle. The width is the text plus 22 px, but never less than 40. Only a Text change
    // resizes the key, so Font must be set before Text.
    using (Bitmap bmp = new Bitmap(1, 1))
    using (Graphics gm = Graphics.FromImage(bmp))
      Width = Math.Max(40, TextRenderer.MeasureText(gm, Text, Font).Width + 22);
    Invalidate();
    base.OnTextChanged(e);
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The face is 3 px shorter than the control. The same shape drawn 2 px lower in the line color
    // shows below it as the key's bottom edge.
    Rectangle r = new Rectangle(0, 0, Width - 1, Height - 3);
    using (GraphicsPath shadow = Theme.Round(new Rectangle(0, 2, Width - 1, Height - 3), 6))
    using (SolidBrush sb = new SolidBrush(Theme.Line))
      g.FillPath(sb, shadow);
    using (GraphicsPath path = Theme.Round(r, 6)) {
      using (SolidBrush fill = new SolidBrush(Theme.Soft)) {
        g.FillPath(fill, path);
        using (Pen pen = new Pen(Theme.Line))
          g.DrawPath(pen, path);
      }
    }
    TextRenderer.DrawText(g, Text, Font, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
  }
}

sealed class IconBadge : Control {
  internal DalbedexIcon Icon = DalbedexIcon.Info;
  public IconBadge() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
    // The corner radius is kept at least 4 even when Theme.Radius is small. The icon is drawn in
    // the centred 60% of the control.
    using (GraphicsPath path = Theme.Round(r, Math.Max(4, Theme.Radius - 2)))
    using (SolidBrush fill = new SolidBrush(Theme.Selection))
      g.FillPath(fill, path);
    DalbedexIcons.Draw(g, Icon, new RectangleF(Width * 0.2f, Height * 0.2f, Width * 0.6f, Height * 0.6f), Theme.Accent, Theme.AccentEnd);
  }
}

// Hero banner for the "Sobre" page: an accent gradient stage with the logo lockup on it.
sealed class AboutHero : Control {
  public AboutHero() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Bg);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    float sc = Math.Max(1f, Theme.Scale);
    Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
    using (GraphicsPath path = Theme.Round(r, Theme.Radius + 2)) {
      // Clipping to the rounded path keeps both the gradient and the glow inside the banner's
      // corners. The state is restored before the logo and text are drawn.
      GraphicsState state = g.Save();
      g.SetClip(path);
      // The light theme uses the accent directly. The dark theme mixes the accent toward black so
      // the white text stays readable.
      using (LinearGradientBrush lg = new LinearGradientBrush(r,
        Theme.Light ? Theme.Accent : Theme.Mix(Color.Black, Theme.Accent, 0.55f),
        Theme.Light ? Theme.Mix(Theme.Accent, Theme.AccentEnd, 0.6f) : Theme.Mix(Color.Black, Theme.AccentEnd, 0.35f),
        LinearGradientMode.Horizontal))
        g.FillRectangle(lg, r);
      using (GraphicsPath glow = new GraphicsPath()) {
        // The glow is a circle three heights across, centred half a height in from the right edge
        // at the banner's vertical middle. At height 160, it is 480 px wide and centred at
        // (Right-80, 80).
        Rectangle gb = new Rectangle(r.Right - r.Height * 2, r.Y - r.Height, r.Height * 3, r.Height * 3);
        glow.AddEllipse(gb);
        using (PathGradientBrush pg = new PathGradientBrush(glow) { CenterColor = Color.FromArgb(60, Color.White), SurroundColors = new[] { Color.FromArgb(0, Color.White) } })
          g.FillEllipse(pg, gb);
      }
      g.Restore(state);
    }
    // The logo box is capped at 360*sc wide and at the width minus 28*sc margins on each side.
    BrandAssets.Draw(g, new RectangleF(28f * sc, 26f * sc, Math.Min(360f * sc, Width - 56f * sc), 62f * sc), false);
    using (Font verFont = Theme.Font(13f, true))
    using (Font subFont = Theme.Font(10f, false)) {
      // Only the "Versão" label is translated. The version number is appended as-is.
      TextRenderer.DrawText(g, AppLanguage.T("Versão") + " 9.0.0", verFont, new Rectangle((int)(30f * sc), (int)(100f * sc), Width - (int)(60f * sc), (int)(26f * sc)), Color.White, TextFormatFlags.NoPrefix);
      TextRenderer.DrawText(g, AppLanguage.T("Seu PC mais rápido, mais limpo e do seu jeito."), subFont, new Rectangle((int)(30f * sc), (int)(128f * sc), Width - (int)(60f * sc), (int)(24f * sc)), Color.FromArgb(225, 232, 242), TextFormatFlags.NoPrefix);
    }
  }
}
