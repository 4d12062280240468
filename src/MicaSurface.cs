using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The shared sidebar backdrop: one soft gradient across the whole window height, so every
/// sidebar control painted over it lines up. Only on Windows 11 with the "Mica" preference; off
/// Windows Backdrop returns false and the caller clears with its own colour.
/// </summary>
internal static class MicaSurface
{
    internal static bool Enabled;

    internal static bool Backdrop(Graphics g, Control c)
    {
        if (!Enabled || !App.IsWindows || Environment.OSVersion.Version.Build < 22000 || c == null) return false;
        Form form = c.FindForm();
        if (form == null) return false;
        Point at = form.PointToClient(c.PointToScreen(Point.Empty));
        Rectangle whole = new Rectangle(-at.X, -at.Y, Math.Max(1, form.ClientSize.Width), Math.Max(1, form.ClientSize.Height));
        using (LinearGradientBrush b = new LinearGradientBrush(whole, Theme.Side, Theme.Mix(Theme.Side, Theme.Accent, Theme.Light ? 0.05f : 0.08f), LinearGradientMode.Vertical))
            g.FillRectangle(b, new Rectangle(0, 0, c.Width, c.Height));
        return true;
    }
}
