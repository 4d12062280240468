using System;
using System.Collections.Generic;
using System.Globalization;

/* m_yaw: 0.022 degrees per count. */
static class Sensitivity
{
    internal const double Yaw = 0.022;

    /// <summary>
    /// The eDPI of 800 DPI at sensitivity 1.5 is 1200.
    /// </summary>
    internal static double Edpi(int dpi, double sens) { return dpi * sens; }

    /* Centimetres to cover a 360-degree turn: a full turn is 360 / (Yaw x sens)
     * counts, and dpi counts are one inch (2.54 cm) of mouse travel. */
    internal static double Cm360(int dpi, double sens)
    {
        if (dpi <= 0 || sens <= 0) return 0;
        // For example, 800 DPI at sensitivity 1.5 gives 360 / (0.022 × 1.5 × 800) × 2.54 ≈ 34.6
        // cm.
        return 360.0 / (Yaw * sens * dpi) * 2.54;
    }

    internal static double ForDpi(double sens, int fromDpi, int toDpi)
    {
        // A zero or negative DPI gives 0 rather than a division by zero.
        if (fromDpi <= 0 || toDpi <= 0) return 0;
        // The eDPI is kept: 1.5 at 800 DPI becomes 0.75 at 1600 DPI.
        return Math.Round(sens * fromDpi / toDpi, 4);
    }

    /* What to type in the game's console (or an autoexec line) to reach this value. */
    internal static string Command(double sens)
    {
        // The value always uses a dot decimal, as the game console reads it, whatever the UI
        // language.
        return "sensitivity \"" + sens.ToString("0.####", CultureInfo.InvariantCulture) + "\"";
    }

    internal static CultureInfo Culture(bool en)
    {
        return en ? AppLanguage.Culture : CultureInfo.GetCultureInfo("pt-BR");
    }

    /* eDPI and cm/360 are shown in the language's own number format. */
    internal static string Decimal(double v, string format, bool en)
    {
        return v.ToString(format, Culture(en));
    }

    internal static string Describe(int dpi, double sens, int toDpi, bool en)
    {
        var lines = new List<string>
        {
            AppLanguage.Format(en, "eDPI {0} · {1} cm por volta de 360°", "eDPI {0} · {1} cm per 360° turn",
                Decimal(Edpi(dpi, sens), "0.##", en), Decimal(Cm360(dpi, sens), "0.0", en))
        };
        // A conversion line is shown only for a different, positive target DPI.
        if (toDpi > 0 && toDpi != dpi)
            lines.Add(AppLanguage.Format(en,
                "Com {0} DPI: sensitivity {1} (mesmo eDPI, a mira anda igual).",
                "With {0} DPI: sensitivity {1} (same eDPI, the aim moves the same).",
                toDpi, ForDpi(sens, dpi, toDpi).ToString("0.####", CultureInfo.InvariantCulture)));
        return string.Join("\r\n", lines.ToArray());
    }
}
