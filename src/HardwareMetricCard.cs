/*
 * Paints two kinds of dashboard cards for hardware readings. The owner pushes new values through
 * UpdateReading, which stores them, refreshes the accessible text and invalidates the control. The
 * stored strings pass through AppLanguage.T only at paint time. Both card types subscribe to
 * AppLanguage.Changed, so they repaint with new labels when the language switches.
 * HardwareMetricCard also keeps up to 48 recent usage samples and draws them as a sparkline beside
 * a usage bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

/// <summary>
/// Card showing a heading, device, headline value and up to four detail lines, with a usage bar and
/// trend line whenever Usage has a value. Hovering tints its border toward the accent colour.
/// </summary>
sealed class HardwareMetricCard : Control
{
    internal DalbedexIcon Icon;
    internal string Heading, Device, Value;
    internal double? Usage;
    /// <summary>
    /// Oldest sample first. A null entry marks a reading without usage and breaks the trend line at
    /// that point.
    /// </summary>
    readonly Queue<double?> history = new Queue<double?>();
    bool hover;
    internal int HistoryCount { get { return history.Count; } }
    internal string[] Lines = new string[0];

    public HardwareMetricCard()
    {
        // AppLanguage.Changed is static and would keep the card alive after disposal, so the
        // handler is removed on Disposed.
        EventHandler relabel = delegate { if (!IsDisposed) Invalidate(); };
        AppLanguage.Changed += relabel;
        Disposed += delegate { AppLanguage.Changed -= relabel; };
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(9); TabStop = false;
        AccessibleRole = AccessibleRole.StaticText; Margin = new Padding(0, 0, 12, 12); Size = new Size(300, 228);
    }
    internal void UpdateReading(string heading, string device, string value, string[] lines, double? usage)
    {
        // The history resets when the device name changes, so the trend never mixes two devices. A
        // null usage is still queued as a gap.
        if (Device != device) history.Clear();
        Heading = heading; Device = device; Value = value; Lines = lines; Usage = usage; history.Enqueue(usage);
        while (history.Count > 48) history.Dequeue();
        // The plain-text form joins heading, device, value and every line, so screen readers get
        // the full reading even though paint shows at most four lines.
        Text = heading + " · " + device + "\r\n" + value + "\r\n" + string.Join("\r\n", lines);
        AccessibleName = Text; Invalidate();
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    void PaintHistory(Graphics g, Rectangle area)
    {
        double?[] samples = history.ToArray();
        // A trend needs at least two samples and a current usage value. With Usage null, the trend
        // is hidden even if the history still holds numbers.
        if (samples.Length < 2 || !Usage.HasValue) return;
        using (Pen line = new Pen(Color.FromArgb(185, Theme.Accent), 1.6f))
        using (Pen baseline = new Pen(Color.FromArgb(35, Theme.Muted)))
        {
            g.DrawLine(baseline, area.Left, area.Bottom, area.Right, area.Bottom);
            PointF? previous = null;
            for (int i = 0; i < samples.Length; i++)
            {
                if (!samples[i].HasValue) { previous = null; continue; }
                // Spacing is width/47, so 48 samples span the area exactly; a shorter history
                // stops short of the right edge. Values are clamped to 0–100, so 130 plots at the
                // top.
                PointF point = new PointF(area.Left + i * area.Width / 47f,
                                          area.Bottom - (float)Math.Max(0, Math.Min(100, samples[i].Value)) * area.Height / 100f);
                if (previous.HasValue) g.DrawLine(line, previous.Value, point);
                previous = point;
            }
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // U converts 96-DPI design units to pixels; at 144 DPI the scale is 1.5, so U(18) = 27.
        float scale = g.DpiX / 96f; Func<int,int> U = n => (int)Math.Round(n * scale);
        int pad = U(18); int w = Width - pad * 2;
        // One pixel is taken off the width and height so the right and bottom edges of the border
        // stay inside the control.
        Rectangle card = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (Drawing2D.GraphicsPath path = Theme.Round(card, U(Theme.Radius + 2)))
        using (SolidBrush brush = new SolidBrush(Theme.Card))
        using (Pen pen = new Pen(hover ? Theme.Mix(Theme.Line, Theme.Accent, .6f) : Theme.Mix(Theme.Card, Theme.Line, .6f)))
        {
            g.FillPath(brush, path); g.DrawPath(pen, path);
        }
        Rectangle tile = new Rectangle(pad, U(14), U(30), U(30));
        using (Drawing2D.GraphicsPath tilePath = Theme.Round(tile, U(8)))
        using (SolidBrush tileBrush = new SolidBrush(Theme.Selection)) g.FillPath(tileBrush, tilePath);
        DalbedexIcons.Draw(g, Icon, new RectangleF(tile.X + U(5), tile.Y + U(5), U(20), U(20)), Theme.Accent, Theme.AccentEnd);
        using (Font label = Theme.Font(9, true)) using (Font value = Theme.Font(28, true)) using (Font info = Theme.Font(9))
        {
            TextRenderer.DrawText(g, AppLanguage.T(Heading), label, new Rectangle(pad + U(40), U(17), w - U(40), U(25)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, AppLanguage.T(Device), info, new Rectangle(pad, U(49), w, U(22)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The literal matches what TemperatureMetricCard stores for a missing reading. Such a
            // value is shown as a muted dash instead of the text.
            bool unavailable = Value == "Indisponível";
            TextRenderer.DrawText(g, unavailable ? "—" : AppLanguage.T(Value), value, new Rectangle(pad - U(2), U(73), w, U(43)), unavailable ? Theme.Muted : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The 78-unit trend sits to the right of the value and needs a card at least 275 units
            // wide, which the default 300 width meets.
            if (Usage.HasValue && Width >= U(275)) PaintHistory(g, new Rectangle(Width - pad - U(78), U(77), U(78), U(30)));
            if (Lines.Length > 0) TextRenderer.DrawText(g, AppLanguage.T(Lines[0]), info, new Rectangle(pad, U(124), w, U(21)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The first detail line is drawn in the text colour and up to three more in muted
            // colour, 18 units apart at 151, 169 and 187.
            for (int i = 1; i < Lines.Length && i < 4; i++) TextRenderer.DrawText(g, AppLanguage.T(Lines[i]), info, new Rectangle(pad, U(151 + (i - 1) * 18), w, U(20)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
        if (Usage.HasValue)
        {
            Rectangle track = new Rectangle(pad, Height - U(14), w, U(4));
            using (Drawing2D.GraphicsPath path = Theme.Round(track, U(2))) using (SolidBrush brush = new SolidBrush(Theme.Bg)) g.FillPath(brush, path);
            if (Usage.Value > 0)
            {
                // Fill width is proportional to clamped usage but never below 3 units, so tiny
                // positive readings stay visible. On a 264-pixel track, usage 50 gives 132.
                Rectangle fill = track; fill.Width = Math.Max(U(3), (int)(track.Width * Math.Min(100, Math.Max(0, Usage.Value)) / 100));
                // The bar is red from 90 and amber from 75 up; below that it uses
                // Theme.AccentBrush built on the full track rather than the fill.
                using (Drawing2D.GraphicsPath path = Theme.Round(fill, U(2)))
                using (Brush brush = Usage.Value >= 90 ? (Brush)new SolidBrush(Theme.Red) : Usage.Value >= 75 ? (Brush)new SolidBrush(Theme.Amber) : Theme.AccentBrush(track, false)) g.FillPath(brush, path);
            }
        }
    }
}
/// <summary>
/// Compact card showing one temperature sensor as its group, sensor name, reading, sample time and
/// device.
/// </summary>
sealed class TemperatureMetricCard : Control
{
    internal string Group, Device, Sensor, Reading, Source;
    internal double? Celsius;
    internal DateTime SampledAtUtc;
    public TemperatureMetricCard()
    {
        EventHandler relabel = delegate { if (!IsDisposed) Invalidate(); };
        AppLanguage.Changed += relabel;
        Disposed += delegate { AppLanguage.Changed -= relabel; };
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg; AccessibleRole = AccessibleRole.StaticText; TabStop = false;
    }
    internal void UpdateReading(string group, string device, string sensor, double? celsius, string source, DateTime sampledAtUtc)
    {
        SampledAtUtc = sampledAtUtc;
        Group = group; Device = device; Sensor = sensor; Celsius = celsius; Source = source;
        // The format gives at most one decimal in the current culture, so 41.0 shows as "41 °C"
        // and 41.27 as "41.3 °C". A missing value stores the unavailable text.
        Reading = celsius.HasValue ? celsius.Value.ToString("0.#") + " °C" : "Indisponível";
        Text = group + " · " + device + " · " + sensor + " · " + Reading; AccessibleName = Text; Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        float scale = g.DpiX / 96f;
        Func<int, int> U = n => (int)Math.Round(n * scale);
        int pad = U(14); int w = Width - pad * 2;
        Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
        using (Drawing2D.GraphicsPath path = Theme.Round(card, U(Theme.Radius)))
        using (SolidBrush brush = new SolidBrush(Theme.Card)) using (Pen pen = new Pen(Theme.Line))
        {
            g.FillPath(brush, path); g.DrawPath(pen, path);
        }
        // The reading font drops from 20 to 11 points when there is no value, so the longer
        // unavailable text fits the same row.
        using (Font label = Theme.Font(8), title = Theme.Font(9f, true), reading = Theme.Font(Celsius.HasValue ? 20 : 11, true))
        {
            TextRenderer.DrawText(g, AppLanguage.T(Group) + " · " + AppLanguage.T(Sensor), title, new Rectangle(pad, U(11), w, U(20)), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, AppLanguage.T(Reading), reading, new Rectangle(pad, U(34), w, U(31)), Celsius.HasValue ? Theme.Accent : Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // DateTime.MinValue, the field's default before any UpdateReading, shows the device
            // alone. Otherwise the UTC sample time is converted to local time and placed in front.
            TextRenderer.DrawText(g, (SampledAtUtc == DateTime.MinValue ? "" : SampledAtUtc.ToLocalTime().ToString("HH:mm:ss") + " · ") + Device, label, new Rectangle(pad, U(71), w, U(19)), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }
}
