/*
 * Lazily loads vector icon shapes once from an embedded text resource and draws them scaled into
 * any rectangle. Each resource line holds a name, a layer marker and a path command string, and
 * lines with the same name add to one Shape. Drawing fills the background layer with a faded
 * accent, fills the foreground with ink, and at small sizes also strokes the foreground. The lock
 * used while loading is also held while drawing the shared GraphicsPath objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
internal static class DalbedexIcons
{
    /// <summary>
    /// Scales the accent's alpha for the background layer: 255 becomes 64, and 128 becomes 32.
    /// </summary>
    internal const int BackAlpha = 64; private static readonly object gate = new object();
    private static Dictionary<string, Shape> shapes;
    internal static int Count { get { return Shapes().Count; } }
    /// <summary>
    /// The enum's ToString must match the resource name exactly (ordinal), and the icon counts only
    /// if it has a foreground layer.
    /// </summary>
    internal static bool Has(DalbedexIcon icon) { Shape shape; return Shapes().TryGetValue(icon.ToString(), out shape) && shape.Fore != null; }
    private static Dictionary<string, Shape> Shapes()
    {
        // Double-checked: the unlocked read serves later calls, and the second check inside the
        // lock stops two threads from both loading.
        if (shapes != null) return shapes;
        lock (gate)
        {
            if (shapes != null) return shapes;
            Dictionary<string, Shape> map = new Dictionary<string, Shape>(StringComparer.Ordinal);
            try
            {
                using (Stream data = typeof(DalbedexIcons).Assembly.GetManifestResourceStream("BelmeLix.Icons.txt"))
                if (data != null) using (StreamReader reader = new StreamReader(data, Encoding.UTF8)) Read(reader, map);
            }
            catch { }
            // The map is cached even when empty or partial, so a missing resource or a read error
            // is never retried.
            return shapes = map;
        }
    }
    internal sealed class Shape { internal GraphicsPath Back; internal GraphicsPath Fore; }
    internal static void Read(System.IO.TextReader reader, Dictionary<string, Shape> map)
    {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Blank lines, '#' lines and lines without exactly three tab-separated fields are
            // ignored. Layer "B" is the background, and any other marker goes to the foreground.
            if (line.Length == 0 || line[0] == '#') continue;
            string[] parts = line.Split('\t');
            if (parts.Length != 3) continue;
            // The name is registered before parsing, so a line whose path fails still creates an
            // entry, which Has reports as absent if it has no foreground.
            Shape shape; if (!map.TryGetValue(parts[0], out shape)) map[parts[0]] = shape = new Shape();
            GraphicsPath path = Parse(parts[2]);
            if (path != null) { if (parts[1] == "B") Append(ref shape.Back, path); else Append(ref shape.Fore, path); }
        }
    }
    /// <summary>
    /// The first path becomes the layer, and later ones are merged into it and disposed.
    /// </summary>
    private static void Append(ref GraphicsPath target, GraphicsPath path)
    { if (target == null) target = path; else { target.AddPath(path, false); path.Dispose(); } }
    /// <summary>
    /// Space-separated commands: M x y moves and starts a figure, L x y adds a line, C takes six
    /// numbers for a Bezier, and Z closes the figure. Empty words are skipped. An unknown word, a
    /// missing operand or a bad number disposes the path and returns null. "M 0 0 L 10 0 L 10 10 Z"
    /// gives a closed triangle.
    /// </summary>
    internal static GraphicsPath Parse(string commands)
    {
        GraphicsPath path = new GraphicsPath(FillMode.Winding); string[] words = commands.Split(' '); int cursor = 0; PointF point = PointF.Empty;
        try
        {
            while (cursor < words.Length)
            {
                string word = words[cursor++];
                if (word == "M") { point = new PointF(F(words[cursor]), F(words[cursor + 1])); cursor += 2; path.StartFigure(); }
                else if (word == "L") { PointF p = new PointF(F(words[cursor]), F(words[cursor + 1])); cursor += 2; path.AddLine(point, p); point = p; }
                else if (word == "C") { PointF a = new PointF(F(words[cursor]), F(words[cursor + 1])), b = new PointF(F(words[cursor + 2]), F(words[cursor + 3])), e = new PointF(F(words[cursor + 4]), F(words[cursor + 5])); cursor += 6; path.AddBezier(point, a, b, e); point = e; }
                else if (word == "Z") path.CloseFigure();
                else if (word.Length > 0) throw new FormatException("comando de ícone desconhecido: " + word);
            }
        }
        catch { path.Dispose(); return null; }
        return path;
    }
    /// <summary>
    /// The invariant culture makes "1.5" parse the same under any locale.
    /// </summary>
    private static float F(string s) { return float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture); }
    internal static void Draw(Graphics g, DalbedexIcon icon, RectangleF bounds, Color ink, Color accent)
    {
        if (icon == DalbedexIcon.None || bounds.Width <= 0 || bounds.Height <= 0) return;
        Shape shape; if (!Shapes().TryGetValue(icon.ToString(), out shape) || shape.Fore == null) return;
        GraphicsState state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Path coordinates span 0..256, so a 24×24 rectangle scales them by 0.09375.
            g.TranslateTransform(bounds.X, bounds.Y); g.ScaleTransform(bounds.Width / 256f, bounds.Height / 256f);
            lock (gate)
            {
                if (shape.Back != null && accent.A > 0) using (SolidBrush u = new SolidBrush(Color.FromArgb(accent.A * BackAlpha / 255, accent))) g.FillPath(u, shape.Back);
                using (SolidBrush b = new SolidBrush(ink)) g.FillPath(b, shape.Fore);
                // The device-pixel size picks a stroke width in 256-unit path space. At 16 px and
                // 96 DPI, width 5 draws about 5×16/256 ≈ 0.31 px. Sizes of 20 and 28 px give 3.5
                // and 2, and above 32 px nothing is stroked.
                float size = Math.Min(bounds.Width, bounds.Height) * Math.Max(g.DpiX, 96f) / 96f;
                float width = size <= 18 ? 5f : size <= 24 ? 3.5f : size <= 32 ? 2f : 0f;
                if (width > 0) using (Pen p = new Pen(ink, width) { LineJoin = LineJoin.Round }) g.DrawPath(p, shape.Fore);
            }
        } finally { g.Restore(state); }
    }
}
