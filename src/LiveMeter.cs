/*
 * Custom-drawn WinForms pieces share the colours, fonts and rounded paths from Theme: a meter with
 * an animated value and sparkline, a splash window, an in-window modal card and a themed menu
 * renderer. LiveMeter.Set records each new reading and hands start, end, duration and a callback
 * to Motion.Animate; the callbacks store the in-between values and repaint, and OnPaint only draws
 * what was stored. SplashScreen.ShowNow runs the splash on its own STA thread, and RequestClose
 * reaches it through a volatile flag plus BeginInvoke, so a close that arrives before the window
 * is shown still takes effect. ModalOverlay paints a dimmed snapshot of its owner, centres a card,
 * and moves every control added to it into that card.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Meter whose Set call stores the value text, percent, note and tone; painting draws a sparkline
/// of recent percents, three stacked text lines and a thin progress track at the bottom.
/// </summary>
internal class LiveMeter : Control
{
    /// <summary>
    /// Latest percent passed to Set; null means the bar is not filled and no history sample is
    /// added.
    /// </summary>
    internal Double? Percent;
    internal Color Tone;
    /// <summary>
    /// shown is the animated bar percent that OnPaint reads, and numberShown is the animated
    /// counter value.
    /// </summary>
    private double shown, numberShown;
    private string numberSuffix;
    /// <summary>
    /// True only while the current Value was accepted by SplitNumber; otherwise ShownValue falls
    /// back to the raw Value text.
    /// </summary>
    private bool numberValid;

    // The counter animates when the value starts with whole digits ("42 °C",
    // "3 despertadas"); text values ("Ativo", "Frio") and decimals skip it.
    internal static bool SplitNumber(string text, out int number, out string suffix)
    {
        // Both outputs are set before any early return, so callers always get defined values.
        number = 0;
        suffix = "";
        if (string.IsNullOrEmpty(text)) return false;
        int digits = 0;
        while (digits < text.Length && char.IsDigit(text[digits])) digits++;
        // The six-digit cap keeps int.Parse in range (999999 at most). Examples: "42 °C" gives
        // digits 2, then a space, so 42 with suffix " °C"; "3.5 GB" stops at '.' and is rejected;
        // "Ativo" has no leading digit and is rejected.
        if (digits == 0 || digits > 6 ||
            (digits < text.Length && (text[digits] == '.' || text[digits] == ','))) return false;
        number = int.Parse(text.Substring(0, digits), CultureInfo.InvariantCulture);
        suffix = text.Substring(digits);
        return true;
    }

    internal string ShownValue
    {
        // Rounds the animated counter and adds back the suffix, e.g. numberShown 41.6 with " °C"
        // shows "42 °C".
        get { return numberValid ? ((int)Math.Round(numberShown)).ToString(CultureInfo.InvariantCulture) + numberSuffix : Value; }
    }
    private void ApplyNumber(double v) { numberShown = v; Invalidate(); }

    /// <summary>
    /// Number of sparkline samples, from 0 to 60.
    /// </summary>
    internal int HistoryCount { get { return history.Count; } }
    internal String Title = "", Value = "—", Note = "";

    public LiveMeter()
    {
        // Full owner-draw with double buffering; transparent background support lets the parent
        // show through.
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Tone = Theme.Accent;
    }

    /// <summary>
    /// Rolling window of clamped 0–100 percents, oldest first, capped at 60 samples to match the 59
    /// gaps used when painting.
    /// </summary>
    readonly Queue<double> history = new Queue<double>();

    internal void Set(String value, Double? percent, String note, Color tone)
    {
        // A sample is added on every call that carries a percent, even an unchanged one, so the
        // sparkline keeps moving over time.
        if (percent != null)
        {
            history.Enqueue(Math.Max(0, Math.Min(100, percent.Value)));
            while (history.Count > 60) history.Dequeue();
        }
        // With identical inputs no animation is restarted, but the control still repaints so the
        // new sample shows.
        if (Value == value && Percent == percent && Note == note && Tone == tone)
        {
            if (percent != null) Invalidate();
            return;
        }
        Value = value; Percent = percent; Note = note ?? ""; Tone = tone;
        // The bar animates from the currently drawn position rather than the old Percent, so an
        // interrupted animation carries on from where it is over 450 ms.
        if (percent != null) Motion.Animate(this, shown, Math.Max(0, Math.Min(100, percent.Value)), 450, ApplyShown);
        else { shown = 0; Invalidate(); }
        int n; string suffix;
        if (SplitNumber(value, out n, out suffix))
        {
            // With the same suffix as before the counter runs on from the displayed number in 350
            // ms, e.g. "40 °C" then "42 °C" goes 40 to 42; a different suffix, or a displayed 0,
            // starts from 0 and takes 650 ms.
            double from = numberValid && numberSuffix == suffix ? numberShown : 0;
            numberSuffix = suffix; numberValid = true;
            Motion.Animate(this, from, n, from == 0 ? 650 : 350, ApplyNumber);
        }
        else numberValid = false;
    }
    private void ApplyShown(double v) { shown = v; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // 12 px are kept free at the right edge for every element.
        int inner = Width - 12;
        // The sparkline needs at least two points to draw lines and more than 120 px of width.
        if (history.Count >= 2 && inner > 120)
        {
            // The sparkline takes the right 55% of the width, starts at y 6 and is at least 10 px
            // tall.
            RectangleF area = new RectangleF(inner * 0.45f, 6, inner * 0.55f, Math.Max(10, Height - 18));
            double[] values = history.ToArray();
            PointF[] points = new PointF[values.Length];
            // The newest sample sits at the right edge and each older one is area.Width/59 further
            // left; a full 60 samples spans the whole area, fewer fill only its right part. A
            // value of 100 reaches the top and 0 the bottom.
            for (int i = 0; i < values.Length; i++)
                points[i] = new PointF(area.Right - (values.Length - 1 - i) * (area.Width / 59f),
                    area.Bottom - (float)(values[i] / 100.0) * area.Height);
            using (GraphicsPath fill = new GraphicsPath())
            {
                // The line is closed along the bottom back to the first point's x, forming the
                // area under the curve.
                fill.AddLines(points);
                fill.AddLine(points[points.Length - 1].X, area.Bottom, points[0].X, area.Bottom);
                fill.CloseFigure();
                // Vertical gradient from a faint Tone at the top to fully transparent at the
                // bottom, slightly stronger on the dark theme.
                using (LinearGradientBrush glow = new LinearGradientBrush(
                    new RectangleF(area.X, area.Y - 1, area.Width, area.Height + 2),
                    Color.FromArgb(Theme.Light ? 50 : 70, Tone), Color.FromArgb(0, Tone), LinearGradientMode.Vertical))
                    g.FillPath(glow, fill);
            }
            using (Pen line = new Pen(Color.FromArgb(190, Tone), 1.6f) { LineJoin = LineJoin.Round }) g.DrawLines(line, points);
        }
        using (Font caption = Theme.Font(8.5f, true), number = Theme.Display(16f), small = Theme.Font(8.5F, false))
        {
            // Heights are measured on "Ag" to cover ascenders and descenders; title, value and
            // note are stacked from the top.
            int titleH = TextRenderer.MeasureText("Ag", caption).Height,
                valueH = TextRenderer.MeasureText("Ag", number).Height,
                noteH = TextRenderer.MeasureText("Ag", small).Height;
            TextRenderer.DrawText(g, AppLanguage.T(Title), caption, new Rectangle(0, 0, inner, titleH), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The value uses Text colour once there is a percent or a value other than the "—"
            // placeholder.
            TextRenderer.DrawText(g, ShownValue, number, new Rectangle(0, titleH, inner, valueH), Percent != null || Value != "—" ? Theme.Text : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The note sits under the value but moves up if needed so it ends 10 px above the
            // bottom, clear of the track.
            TextRenderer.DrawText(g, AppLanguage.T(Note), small, new Rectangle(0, Math.Min(titleH + valueH, Height - 10 - noteH), inner, noteH), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
        // A 4 px track 6 px above the bottom edge, always drawn even without a percent.
        Rectangle track = new Rectangle(0, Height - 6, inner, 4);
        using (GraphicsPath trackPath = Theme.Round(track, 2))
            using (SolidBrush trackBrush = new SolidBrush(Theme.Mix(Theme.Disabled, Theme.Bg, 0.2f))) g.FillPath(trackBrush, trackPath);
        if (Percent != null)
        {
            // Fill width comes from the animated value, e.g. inner 200 and shown 37.5 give 75 px.
            int width = (int)Math.Round(inner * Math.Max(0, Math.Min(100, shown)) / 100.0);
            // Fills under 4 px are skipped, since the bar's corner radius is 2 px.
            if (width >= 4)
            {
                Rectangle bar = new Rectangle(0, Height - 6, width, 4);
                // Soft glow (dark theme only) under a single-color gradient that
                // brightens toward the right edge (no per-level color change).
                if (!Theme.Light)
                    using (GraphicsPath glowPath = Theme.Round(new Rectangle(0, Height - 8, width, 8), 4))
                        using (SolidBrush glowBrush = new SolidBrush(Color.FromArgb(40, Tone))) g.FillPath(glowBrush, glowPath);
                using (GraphicsPath barPath = Theme.Round(bar, 2))
                    using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(bar.X - 1, bar.Y, bar.Width + 2, bar.Height),
                        Theme.Mix(Tone, Theme.Bg, Theme.Light ? 0.0f : 0.15f),
                        Theme.Mix(Tone, Color.White, Theme.Light ? 0.0f : 0.25f),
                        LinearGradientMode.Horizontal)) g.FillPath(bg, barPath);
            }
        }
    }
}

// Borderless splash with glows, a dot grid and a sliding progress dash.
// It runs on its own STA thread, so the setup work keeps going in parallel.
internal sealed class SplashScreen : Form
{
    /// <summary>
    /// The brand bitmap is owned by the form and disposed in OnFormClosed; if construction fails,
    /// ShowNow's thread disposes it instead.
    /// </summary>
    private readonly Bitmap brand;
    private readonly string caption, version;
    private readonly System.Windows.Forms.Timer timer;
    private readonly Color bg, trackColor, text, muted, accent, accentEnd;
    /// <summary>
    /// Animation position from 0 to 1, advanced by 0.011 each tick, so one back-and-forth cycle
    /// takes about 91 ticks.
    /// </summary>
    private float phase;

    private SplashScreen(Bitmap brand, string caption)
    {
        this.brand = brand; this.caption = caption; this.version = "v9.0.0";
        // The text colours below are fixed light tones, so on the light theme the background is a
        // fixed dark colour too.
        bg = Theme.Light ? Color.FromArgb(13, 9, 23) : Theme.Bg;
        trackColor = Color.FromArgb(34, 24, 48);
        text = Color.FromArgb(181, 166, 204);
        muted = Color.FromArgb(171, 145, 190);
        accent = Theme.Accent;
        accentEnd = Theme.AccentEnd;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Size = new Size(480, 250);
        BackColor = bg;
        DoubleBuffered = true;
        Text = "BelmeLix";
        try { Icon = BrandAssets.CreateIcon(); } catch { }
        timer = new System.Windows.Forms.Timer { Interval = 16 };
        // Each tick repaints only the track area plus 2 px, not the glows and grid.
        timer.Tick += delegate { phase = (phase + 0.011f) % 1f; Invalidate(TrackArea(2)); };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The timer runs only when animations are on and not under UI test; otherwise OnPaint
        // draws a fixed bar.
        if (Motion.On && !App.IsUiTest()) timer.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try { BrandAssets.ApplyWindowBrand(this); }
        catch { }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer is stopped first so no tick repaints after the brand bitmap is gone.
        timer.Stop(); timer.Dispose(); brand.Dispose();
        base.OnFormClosed(e);
    }

    private Rectangle TrackArea(int pad)
    {
        // A 180×4 track centred horizontally at 76% of the height; for the 480×250 form that is x
        // 150, y 190, before padding.
        return new Rectangle(Width / 2 - 90 - pad, (int)(Height * 0.76f) - pad, 180 + 2 * pad, 4 + 2 * pad);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paint errors are swallowed so drawing cannot end the splash thread's message loop.
        try
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(bg);
            Glow(g, new RectangleF(Width * 0.12f, -Height * 0.55f, Width * 0.76f, Height * 1.35f), Color.FromArgb(70, accent));
            Glow(g, new RectangleF(Width * 0.55f, Height * 0.45f, Width * 0.7f, Height * 1.1f), Color.FromArgb(34, Theme.Contrast));
            // Very faint 2 px dots on an 18 px grid, each odd row shifted 9 px.
            using (SolidBrush spark = new SolidBrush(Color.FromArgb(8, 255, 255, 255)))
                for (int y = 12; y < Height; y += 18)
                    for (int x = 12 + (y / 18 % 2) * 9; x < Width; x += 18)
                        g.FillEllipse(spark, x, y, 2, 2);
            using (LinearGradientBrush line = new LinearGradientBrush(new Rectangle(0, -1, Width, Height + 2),
                Theme.Mix(bg, accent, 0.55f), Theme.Mix(bg, accent, 0.15f), LinearGradientMode.Vertical))
            using (Pen border = new Pen(line)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            g.DrawImage(brand, (Width - brand.Width) / 2, (int)(Height * 0.3f));
            using (Font small = Theme.Font(9.5f, false))
                TextRenderer.DrawText(g, caption, small, new Rectangle(0, (int)(Height * 0.62f), Width, 24),
                    text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            Rectangle area = TrackArea(0);
            using (GraphicsPath track = Theme.Round(area, 2))
                using (SolidBrush back = new SolidBrush(trackColor)) g.FillPath(back, track);
            // Triangle wave (phase 0 to 0.5 maps t 0 to 1, then back) smoothed with smoothstep, so
            // the 64 px dash slides left and right easing at both ends. Phase 0.25 gives t 0.5,
            // eased 0.5, offset (180 − 64) × 0.5 = 58 px.
            float t = phase < 0.5f ? phase * 2f : (1f - phase) * 2f;
            float eased = t * t * (3f - 2f * t);
            int dash = 64;
            Rectangle bar = new Rectangle(area.X + (int)((area.Width - dash) * eased), area.Y, dash, area.Height);
            // Without the timer the dash is replaced by a still bar two thirds of the track wide.
            if (!timer.Enabled) bar = new Rectangle(area.X, area.Y, area.Width * 2 / 3, area.Height);
            using (GraphicsPath barPath = Theme.Round(bar, 2))
                using (LinearGradientBrush gradient = new LinearGradientBrush(new Rectangle(bar.X - 1, bar.Y, bar.Width + 2, bar.Height), accent, accentEnd, LinearGradientMode.Horizontal))
                    g.FillPath(gradient, barPath);
            using (Font small = Theme.Font(8f, false))
                TextRenderer.DrawText(g, version, small, new Rectangle(0, Height - 26, Width - 14, 18), muted, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
        }
        catch { }
    }

    private static void Glow(Graphics g, RectangleF area, Color center)
    {
        // Too small an ellipse is skipped before a gradient brush is built on it.
        if (area.Width < 2 || area.Height < 2) return;
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(area);
            using (PathGradientBrush brush = new PathGradientBrush(path))
            {
                brush.CenterColor = center;
                // The centre colour fades to fully transparent at the ellipse edge.
                brush.SurroundColors = new[] { Color.FromArgb(0, center) };
                g.FillPath(brush, path);
            }
        }
    }

    /// <summary>
    /// Written by the caller's thread and read on the splash thread, hence volatile.
    /// </summary>
    private static volatile bool closeRequested;
    /// <summary>
    /// Set on the splash thread once the form exists; RequestClose reads it from other threads.
    /// </summary>
    private static SplashScreen current;

    // Starts on a background thread and waits (up to 1.5 s) until it is
    // shown, so it is on screen before the caller does any work. Returns
    // null on any failure.
    internal static SplashHandle ShowNow()
    {
        try
        {
            // The brand art is drawn on the calling thread before the splash thread starts, into a
            // 298×60 bitmap (297.6 and 59.52 rounded up).
            float side = 297.6f, height = side * 0.2f;
            Bitmap art = new Bitmap((int)Math.Ceiling(side), (int)Math.Ceiling(height));
            using (Graphics g = Graphics.FromImage(art))
            {
                g.Clear(Color.Transparent);
                BrandAssets.Draw(g, new RectangleF(0, 0, side, height), false);
            }
            string caption = AppLanguage.T("Preparando suas otimizações…");
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    SplashScreen splash = new SplashScreen(art, caption);
                    current = splash;
                    // Signals the waiting caller, then closes right away if a close was requested
                    // before the form could receive it.
                    splash.Shown += delegate { shown.Set(); if (closeRequested) splash.Close(); };
                    Application.Run(splash);
                }
                catch { try { art.Dispose(); } catch { } }
                finally { shown.Set(); }
            }) { IsBackground = true, Name = "BelmeLix splash" };
            // The WinForms message loop on the new thread needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The wait is bounded; a handle is returned even if the splash has not appeared yet.
            shown.WaitOne(1500);
            return new SplashHandle();
        }
        catch { return null; }
    }

    // Closes the splash on its own thread; if it is not shown yet, it
    // closes as soon as it is.
    internal static void RequestClose()
    {
        // The flag goes first so that a form not shown yet closes from its Shown handler.
        closeRequested = true;
        SplashScreen s = current;
        // BeginInvoke queues the close on the splash thread without blocking the caller.
        try { if (s != null && !s.IsDisposed && s.IsHandleCreated) s.BeginInvoke(new Action(delegate { try { s.Close(); } catch { } })); }
        catch { }
    }
}

/// <summary>
/// Lets callers close the splash without touching SplashScreen; it holds no state.
/// </summary>
internal sealed class SplashHandle
{
    internal void CloseSoon() { SplashScreen.RequestClose(); }
}

// Themed modal dialog drawn INSIDE the owner window: the backdrop is a
// dimmed snapshot of that window, so the dimming never affects the taskbar,
// neighbours, or z-order, and there is no second top-level window to
// activate (nothing can flicker in and out).
internal sealed class ModalOverlay : Panel
{
    /// <summary>
    /// Content card; every control added to the overlay ends up inside it.
    /// </summary>
    private readonly Surface card;
    private Bitmap backdrop;
    /// <summary>
    /// Keeps OnControlAdded from acting on the card itself and on controls while they are being
    /// moved.
    /// </summary>
    private bool moving;
    /// <summary>
    /// Called on a left click outside the card; while null, backdrop clicks do nothing.
    /// </summary>
    internal Action Dismiss;

    internal Panel Card { get { return card; } }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (Dismiss != null && e.Button == MouseButtons.Left && !card.Bounds.Contains(e.Location))
            Dismiss();
    }
    /// <summary>
    /// Preferred card size; OnLayout clamps it to the window.
    /// </summary>
    internal int CardWidth = 680, CardHeight = 440;

    internal ModalOverlay(Form owner)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        card = new Surface();
        card.Padding = new Padding(24, 20, 24, 18);
        card.Margin = Padding.Empty;
        card.Name = "modal-card";
        card.BackColor = Theme.Card;
        moving = true;
        Controls.Add(card);
        moving = false;
        // The snapshot is taken once here and is never refreshed, even on resize.
        backdrop = Snapshot(owner);
    }

    private static Bitmap Snapshot(Form owner)
    {
        try
        {
            // Any of these cases returns null, and OnPaintBackground then uses a flat dark fill.
            if (owner == null || !owner.Visible || owner.WindowState == FormWindowState.Minimized || !owner.IsHandleCreated) return null;
            Size sz = owner.ClientSize;
            if (sz.Width < 50 || sz.Height < 50) return null;
            Bitmap shot = new Bitmap(sz.Width, sz.Height);
            using (Graphics g = Graphics.FromImage(shot))
                g.CopyFromScreen(owner.PointToScreen(Point.Empty), Point.Empty, sz);
            return shot;
        }
        catch { return null; }
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (moving || e.Control == card) return;
        // Modal pages are single controls; wrap any other one into the card.
        moving = true;
        // try/finally resets moving even if adding to the card throws.
        try { Controls.Remove(e.Control); card.Controls.Add(e.Control); }
        finally { moving = false; }
        Solid(e.Control);
    }

    // Layout containers that are transparent or carry the page colour are
    // repainted to the card colour, so they match the card they sit on.
    // Controls added later get the same treatment.
    private static void Solid(Control c)
    {
        // Only the exact Panel type is matched, not subclasses such as Surface.
        if ((c is TableLayoutPanel || c is FlowLayoutPanel || c.GetType() == typeof(Panel)) &&
            (c.BackColor == Color.Transparent || c.BackColor == Theme.Bg))
            c.BackColor = Theme.Card;
        foreach (Control child in c.Controls) Solid(child);
        // Unsubscribing first keeps a single Added handler when Solid runs again on the same
        // control.
        c.ControlAdded -= Added;
        c.ControlAdded += Added;
    }

    private static void Added(object s, ControlEventArgs e) { Solid(e.Control); }

    protected override void OnPaddingChanged(EventArgs e)
    {
        base.OnPaddingChanged(e);
        // Clearing Padding below re-enters this handler; this return ends that second pass.
        if (Padding == Padding.Empty) return;
        // Any padding applied to the overlay is moved (capped) to the card
        // and cleared here, so the overlay itself keeps no border.
        Padding p = Padding;
        // Caps per side, e.g. an overlay padding of 40 on every side gives the card 28, 24, 28,
        // 20.
        card.Padding = new Padding(Math.Min(p.Left, 28), Math.Min(p.Top, 24), Math.Min(p.Right, 28), Math.Min(p.Bottom, 20));
        Padding = Padding.Empty;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Card size is clamped to the client size minus a 32 px margin each side, but never below
        // 320×220. A 600×400 client gives 536×336.
        int w = Math.Max(320, Math.Min(CardWidth, ClientSize.Width - 64));
        int h = Math.Max(220, Math.Min(CardHeight, ClientSize.Height - 64));
        Rectangle r = new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
        // The shadow around the card is drawn in the background, so a move needs a full repaint.
        if (card.Bounds != r)
        {
            card.Bounds = r;
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        if (backdrop != null)
        {
            g.DrawImageUnscaled(backdrop, 0, 0); // snapshot of the window behind
            // The backdrop is darkened with black at alpha 120 on the light theme and 170 on the
            // dark one.
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(Theme.Light ? 120 : 170, 0, 0, 0)))
                g.FillRectangle(shade, ClientRectangle);
        }
        else
            g.Clear(Theme.Light ? Theme.Mix(Theme.Bg, Color.Black, 0.35f) : Theme.Mix(Theme.Bg, Color.Black, 0.4f));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Cast a light shadow under the card so it detaches from the page.
        Rectangle c = card.Bounds;
        // Twelve rings around the card, offset 4 px down, each 1 px wider with a larger radius,
        // alpha falling from 24 to 2.
        for (int i = 1; i <= 12; i++)
        {
            using (GraphicsPath p = Theme.Round(new Rectangle(c.X - i, c.Y - i + 4, c.Width + i * 2, c.Height + i * 2), Theme.Radius + 2 + i))
            using (Pen pen = new Pen(Color.FromArgb(Math.Max(0, 26 - i * 2), 0, 0, 0), 2))
                g.DrawPath(pen, p);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The snapshot bitmap is released with the overlay.
        if (disposing && backdrop != null) { backdrop.Dispose(); backdrop = null; }
        base.Dispose(disposing);
    }
}

// Dropdown menus share one themed look instead of the raw WinForms grey.
internal sealed class DalbedexMenuColors : ProfessionalColorTable
{
    /// <summary>
    /// Menu backgrounds and margins use Card, borders and separators Line, and hover, press and
    /// check states Selection.
    /// </summary>
    public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
    public override Color MenuBorder { get { return Theme.Line; } }
    public override Color MenuItemBorder { get { return Theme.Selection; } }
    public override Color MenuItemSelected { get { return Theme.Selection; } }
    public override Color MenuItemSelectedGradientBegin { get { return Theme.Selection; } }
    public override Color MenuItemSelectedGradientEnd { get { return Theme.Selection; } }
    public override Color MenuItemPressedGradientBegin { get { return Theme.Selection; } }
    public override Color MenuItemPressedGradientEnd { get { return Theme.Selection; } }
    public override Color SeparatorDark { get { return Theme.Line; } }
    public override Color SeparatorLight { get { return Theme.Card; } }
    public override Color CheckBackground { get { return Theme.Selection; } }
    public override Color CheckSelectedBackground { get { return Theme.Selection; } }
    public override Color CheckPressedBackground { get { return Theme.Selection; } }
}

internal sealed class DalbedexMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Square menu corners instead of the default rounded ones.
    /// </summary>
    internal DalbedexMenuRenderer() : base(new DalbedexMenuColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in Muted, enabled ones in Text.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// The base method is not called, so the default check glyph is never drawn.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // Draw the theme's own check mark instead of the default glyph.
        Theme.DrawCheck(e.Graphics, e.ImageRectangle, true, e.Item.Enabled);
    }

    /// <summary>
    /// Null strips are ignored; existing items get padding now, and items added later get it
    /// through ItemAdded.
    /// </summary>
    internal static void Apply(ToolStrip strip)
    {
        if (strip == null) return;
        strip.Renderer = new DalbedexMenuRenderer();
        strip.BackColor = Theme.Card;
        strip.ForeColor = Theme.Text;
        strip.Font = Theme.Font(9.5f, false);
        foreach (ToolStripItem item in strip.Items) Roomy(item);
        strip.ItemAdded += delegate (object s, ToolStripItemEventArgs e) { Roomy(e.Item); };
    }

    private static void Roomy(ToolStripItem item)
    {
        // Separators keep their default padding so they stay thin.
        if (!(item is ToolStripSeparator)) item.Padding = new Padding(4, 5, 4, 5);
    }
}
