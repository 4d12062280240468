using System;
using System.Drawing;
using Microsoft.Win32;

/// <summary>The Windows accent colour (for the "windows" accent) and the WCAG contrast ratio.</summary>
internal static class WindowsAccent
{
    /// <summary>The system accent colour, or null off Windows or when it cannot be read.</summary>
    internal static Color? Color
    {
        get
        {
            if (!App.IsWindows) return null;
            try
            {
                object value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\DWM", "AccentColor", null);
                if (!(value is int)) return null;
                int abgr = (int)value; // stored as 0xAABBGGRR
                return System.Drawing.Color.FromArgb(abgr & 0xFF, (abgr >> 8) & 0xFF, (abgr >> 16) & 0xFF);
            }
            catch { return null; }
        }
    }

    /// <summary>WCAG 2 contrast ratio between two colours, from 1 (same) to 21 (black on white).</summary>
    internal static double Ratio(Color fg, Color bg)
    {
        double a = Luminance(fg), b = Luminance(bg);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    static double Luminance(Color c)
    {
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    static double Channel(byte value)
    {
        double v = value / 255.0;
        return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }
}
