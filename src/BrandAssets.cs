/*
 * Supplies the application's brand art and title-bar styling. The wordmark and symbol bitmaps are
 * read from embedded resources once, when the class is first used. Draw scales either bitmap into
 * a caller's rectangle and keeps its proportions. ApplyWindowBrand and SetCaptionColor send Theme
 * colours to a top-level window through DwmSetWindowAttribute. BrandHeader is a fill-docked
 * control that paints through Draw: it uses the symbol when Collapsed and the wordmark otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

/// <summary>
/// Brand images are loaded once when this class is first touched; a missing resource gives a
/// blank placeholder, so a build packaged without the art still starts.
/// </summary>
static class BrandAssets
{
    internal const string WordmarkResource = "BelmeLix.Brand.Wordmark";
    internal const string SymbolResource = "BelmeLix.Brand.Symbol";
    internal const string IconResource = "BelmeLix.Brand.Icon";
    /// <summary>
    /// Source rectangles in image pixels that Draw crops to, so each must lie inside its loaded
    /// bitmap. The wordmark reaches x 1350 and y 240, and the symbol reaches 480 by 480, so both
    /// fit the 1366 by 512 placeholder.
    /// </summary>
    internal static readonly Rectangle WordmarkBounds = new Rectangle(16, 16, 1334, 224);
    internal static readonly Rectangle SymbolBounds = new Rectangle(32, 32, 448, 448);
    internal static readonly Rectangle WordmarkLayoutBounds = WordmarkBounds;
    internal static readonly Rectangle SymbolLayoutBounds = SymbolBounds;
    static readonly Bitmap wordmark = Load(WordmarkResource), symbol = Load(SymbolResource);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);

    static Bitmap Load(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            // Transparent and large enough for both source rectangles below.
            if (stream == null) return new Bitmap(1366, 512);
            // The copy is needed because a GDI+ bitmap built from a stream keeps reading that
            // stream, and the using blocks close it on return.
            using (Bitmap bitmap = new Bitmap(stream)) return new Bitmap(bitmap);
        }
    }
    internal static Icon CreateIcon()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
        {
            // Unlike Load, a missing icon stops the caller with an exception rather than a
            // placeholder. The clone stays usable after the stream and the first Icon are
            // disposed.
            if (stream == null) throw new InvalidOperationException("Ícone do aplicativo ausente.");
            using (Icon icon = new Icon(stream)) return (Icon)icon.Clone();
        }
    }
    internal static void ApplyWindowBrand(Form form)
    {
        // Child forms, forms without a window handle yet, and high-contrast mode are skipped, so
        // nothing is applied until the form has its own handle.
        if (form == null || !form.IsHandleCreated || SystemInformation.HighContrast || form.Parent != null) return;
        try
        {
            int darkMode = Theme.Light ? 0 : 1;
            // A nonzero result for attribute 20 leads to one retry with attribute 19 and the same
            // dark-mode value.
            int result = DwmSetWindowAttribute(form.Handle, 20, ref darkMode, sizeof(int));
            if (result != 0) DwmSetWindowAttribute(form.Handle, 19, ref darkMode, sizeof(int));
            int rounded = 2; DwmSetWindowAttribute(form.Handle, 33, ref rounded, sizeof(int));
            // Colours are packed as a Win32 COLORREF with red in the low byte: R 0x20, G 0x40, B
            // 0x60 gives 0x604020.
            int caption = Theme.Side.R | (Theme.Side.G << 8) | (Theme.Side.B << 16);
            DwmSetWindowAttribute(form.Handle, 35, ref caption, sizeof(int));
            int title = Theme.Text.R | (Theme.Text.G << 8) | (Theme.Text.B << 16);
            DwmSetWindowAttribute(form.Handle, 36, ref title, sizeof(int));
            int border = Theme.Accent.R | (Theme.Accent.G << 8) | (Theme.Accent.B << 16);
            DwmSetWindowAttribute(form.Handle, 34, ref border, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
    /// <summary>
    /// Sends only the caption value, attribute 35, which ApplyWindowBrand fills from Theme.Side. It
    /// keeps the same guards and the same silent handling of a missing dwmapi entry point.
    /// </summary>
    internal static void SetCaptionColor(Form form, Color color)
    {
        if (form == null || !form.IsHandleCreated || SystemInformation.HighContrast || form.Parent != null) return;
        try
        {
            int caption = color.R | (color.G << 8) | (color.B << 16);
            DwmSetWindowAttribute(form.Handle, 35, ref caption, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
    internal static void Draw(Graphics graphics, RectangleF destination, bool compact)
    {
        // A rectangle under one pixel in either direction draws nothing, which also keeps the
        // scale below from reaching zero.
        if (destination.Width < 1f || destination.Height < 1f) return;
        // Saving and restoring the state keeps the quality settings below from leaking into the
        // caller's later drawing.
        GraphicsState state = graphics.Save();
        try
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            Rectangle source = compact ? SymbolLayoutBounds : WordmarkLayoutBounds;
            // The smaller ratio fits the art inside the destination, and the spare space is split
            // evenly on both sides. For a 200 by 40 destination and the 1334 by 224 wordmark,
            // scale is min(0.150, 0.179) = 0.150, giving about 200 by 33.6, placed 3.2 below the
            // top.
            float scale = Math.Min(destination.Width / source.Width, destination.Height / source.Height);
            float width = source.Width * scale, height = source.Height * scale;
            RectangleF target = new RectangleF(destination.X + (destination.Width - width) / 2f,
                                               destination.Y + (destination.Height - height) / 2f, width, height);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                // Mirrored wrapping keeps bicubic sampling near the image edges from blending in
                // transparent pixels beyond them.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(compact ? symbol : wordmark, Rectangle.Round(target), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
        }
        finally { graphics.Restore(state); }
    }
}
/// <summary>
/// Header control that shows the brand art on the Theme.Side background. It draws an optional
/// light-theme shadow, then the symbol or the wordmark, with sizes scaled from 96-DPI units.
/// </summary>
sealed class BrandHeader : Control
{
    bool collapsed;
    internal bool Collapsed
    {
        get { return collapsed; }
        // Repaints only when the value actually changes.
        set { if (collapsed != value) { collapsed = value; Invalidate(); } }
    }
    internal BrandHeader()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Dock = DockStyle.Fill; Margin = Padding.Empty; BackColor = Theme.Side;
        AccessibleName = "BelmeLix"; AccessibleRole = AccessibleRole.Graphic; TabStop = false;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // When MicaSurface.Backdrop returns false, the header falls back to a plain BackColor
        // fill.
        if (!MicaSurface.Backdrop(e.Graphics, this)) e.Graphics.Clear(BackColor);
        float scale = e.Graphics.DpiX / 96f;
        if (Theme.Light)
        {
            e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            // In the light theme, a faint rounded shadow inset 2 pixels left and 4 top sits under
            // the art. The Math.Max floors keep the path at least 4 by 4 on tiny controls.
            using (Drawing2D.GraphicsPath shadow = Theme.Round(new Rectangle(2, 4, Math.Max(4, Width - 8), Math.Max(4, Height - 8)), Theme.Radius))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(20, 20, 13, 36))) e.Graphics.FillPath(brush, shadow);
        }
        if (collapsed)
        {
            // The symbol square is at most 40 design units and keeps a 2-unit margin each side. At
            // 96 DPI a 60-pixel-wide header gives min(56, 40) = 40, centred at x 10.
            float side = Math.Min(Width - 4f * scale, 40f * scale);
            BrandAssets.Draw(e.Graphics, new RectangleF((Width - side) / 2f, (Height - side) / 2f, side, side), true);
        }
        else
        {
            // The wordmark box starts 2 units from the left, is at most 36 units tall, and spans
            // the width minus 12 units. Draw centres the fitted art within this box.
            float side = Math.Min(Height - 8f * scale, 36f * scale), limit = Width - 12f * scale;
            BrandAssets.Draw(e.Graphics, new RectangleF(2f * scale, (Height - side) / 2f, Math.Max(1f, limit), side), false);
        }
    }
}
