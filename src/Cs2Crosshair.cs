/*
 * Turns a pasted Counter-Strike crosshair share code into a settings object, console commands and
 * a readable summary. Decode finds the first code in the text with Extract and converts its
 * base-57 characters to a fixed number of bytes with ToBytes. It then checks the byte checksum and
 * picks one of three byte layouts by format and version byte: Current, Pixels or LegacyV1. Each
 * layout fills a Cs2Crosshair whose Format string steers Commands and Describe, which emit outline
 * color and scope dot settings only for current codes and no commands for the version 1 layout.
 * Failures come back as a short problem key that ProblemText turns into a Portuguese or English
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

/* Counter-Strike crosshair share codes.
 *
 *   - Alphabet of 57 characters: "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefhijkmnopqrstuvwxyz23456789"
 *   - Current code: CS followed by 32 bytes: a checksum, version 1, a
 *     little-endian screen height, then the settings.
 *   - Legacy code: CSGO- followed by 18 bytes: a checksum, the version
 *     (1, 3 or 4), then the settings. */
internal sealed class Cs2Crosshair
{
    /// <summary>
    /// Set by the decoder to "cs2-v1", "legacy-v1", "legacy-v3" or "legacy-v4"; Current and Old
    /// below test it, so v3 and v4 codes count as neither.
    /// </summary>
    public string Format;
    public int Style;                  // 0 dynamic cross, 1 dynamic circle, 2 dynamic
                                       // old, 3 static circle, 4 static cross,
                                       // 5 static reactive, 6 dot only, 7 dynamic
                                       // quad, 8 static square, 9 static quad.
    public int OutlineMode;            // 0 none, 1 full, 2 half.
    /// <summary>
    /// Each channel comes straight from one byte, so it lies in 0..255.
    /// </summary>
    public int Red, Green, Blue, Alpha;
    /// <summary>
    /// Only the current layout fills the outline color; Describe and Commands read it only then.
    /// </summary>
    public int OutlineRed, OutlineGreen, OutlineBlue, OutlineAlpha;
    public int Gap;                    // -3840..3840 pixels.
    public int Length, Thickness;      // pixels.
    public bool FollowRecoil;
    public bool CenterDot;
    public bool TStyle;
    public int SpreadLimit;            // pixels.
    public int SplitDistance;          // pixels.
    public double InnerSplitAlpha;     // 0..1.00, in 0.01 steps.
    public double OuterSplitAlpha;     // 0.30..1.00, in 0.01 steps.
    public double SplitSizeRatio;      // 0..1.00, in 0.01 steps.
    public int ScreenHeight;
    public double ScopeDotScale;       // 0.10..2.00, in 0.01 steps.
    public bool ScopeDotUseColor;

    // Legacy v1 fields, in the game's old units.
    public double OldGap, OldLength, OldThickness, OldOutline, OldFixedGap;
    /// <summary>
    /// A three-bit index 0..7; OldColorName names 0..4, and the others fall back to the RGB line.
    /// </summary>
    public int OldColor;
    public bool OldAlphaEnabled, OldWeaponGap;

    /// <summary>
    /// Gates the outline color and scope dot output in Commands and Describe.
    /// </summary>
    internal bool Current { get { return Format == "cs2-v1"; } }
    /// <summary>
    /// True only for the version 1 legacy layout; v3 and v4 codes are neither Old nor Current.
    /// </summary>
    internal bool Old { get { return Format == "legacy-v1"; } }
}

internal static class CrosshairCode
{
    /// <summary>
    /// A character's position in this string is its digit value in base 57 as read by ToBytes, so
    /// the order matters.
    /// </summary>
    internal const string Alphabet = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefhijkmnopqrstuvwxyz23456789";

    const int Cs2Chars = 44;       // ceil(32 * 8 / log2(57)) — the size of every current code after CS.
    /// <summary>
    /// The layouts read up to b[22] of the 32 current bytes and up to b[15] of the 18 legacy bytes.
    /// </summary>
    const int Cs2Bytes = 32;
    const int LegacyChars = 25;
    const int LegacyBytes = 18;

    /// <summary>
    /// Anchored checks that tell which kind of code Extract found: CS followed by exactly 44
    /// alphabet characters.
    /// </summary>
    static readonly Regex Cs2Code = new Regex("^CS[" + Alphabet + "]{" + Cs2Chars + "}$");
    /// <summary>
    /// CSGO followed by five groups of five characters, each group optionally preceded by a dash,
    /// so dashed and dashless forms both match.
    /// </summary>
    static readonly Regex LegacyCode = new Regex("^CSGO(-?[" + Alphabet + "]{5}){5}$");
    // A code not touching other letters or digits.
    static readonly Regex InText = new Regex(
        "(?<![A-Za-z0-9])(?:CSGO(?:-?[" + Alphabet + "]{5}){5}|CS[" + Alphabet + "]{" + Cs2Chars + "})(?![A-Za-z0-9])");

    /* The first code found in the pasted text. */
    internal static string Extract(string text)
    {
        // Null, empty and whitespace-only text give null, which Decode reports as "not-code".
        if (string.IsNullOrWhiteSpace(text)) return null;
        Match m = InText.Match(text.Trim());
        // Only the first match is returned; any later code in the text is ignored.
        return m.Success ? m.Value : null;
    }

    /* Fixed-width decode: Horner's rule over bytes, from the last character
     * to the first, in base 57. */
    static byte[] ToBytes(string chars, int length)
    {
        // The result is big-endian: bytes[0] is the most significant byte and bytes[length-1] the
        // least.
        var bytes = new byte[length];
        // Walking from the last character down makes it the most significant base-57 digit; each
        // step multiplies the whole byte array by 57 and adds the next digit.
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            // The digit enters as the carry into the least significant byte; a character outside
            // the alphabet fails the decode with null.
            int carry = Alphabet.IndexOf(chars[i]);
            if (carry < 0) return null;
            for (int j = length - 1; j >= 0; j--)
            {
                // For example, byte 200 with carry 5 gives 200 * 57 + 5 = 11405, which stores 0x8D
                // and carries 44 into the next byte.
                int value = bytes[j] * 57 + carry;
                bytes[j] = (byte)(value & 0xFF);
                carry = value >> 8;
            }
            if (carry != 0) return null; // Overflow: does not fit the byte count.
        }
        return bytes;
    }

    /* Returns the code and null, or null and the problem's name (see ProblemText). */
    internal static Cs2Crosshair Decode(string text, out string problem)
    {
        // The problem starts at the broadest failure and is narrowed as each check passes; every
        // early null return keeps the value set so far.
        problem = "not-code";
        string code = Extract(text);
        if (code == null) return null;
        bool current = Cs2Code.IsMatch(code);
        if (!current && !LegacyCode.IsMatch(code)) return null;
        // Current data starts after "CS"; legacy data starts after "CSGO" with its dashes removed,
        // which leaves 25 characters.
        byte[] b = current
            ? ToBytes(code.Substring(2), Cs2Bytes)
            : ToBytes(code.Substring(4).Replace("-", ""), LegacyBytes);
        // A decode that overflows the byte count still reports "not-code".
        if (b == null) return null;

        // The checksum byte b[0] must equal the low 8 bits of the sum of all other bytes: bytes
        // summing to 300 need b[0] = 44.
        int sum = 0;
        for (int i = 1; i < b.Length; i++) sum += b[i];
        if (b[0] != (sum & 0xFF)) { problem = "checksum"; return null; }

        // From here on, a failed check reports "version" unless it is changed.
        problem = "version";
        if (current)
        {
            if (b[1] != 1) return null;                          // Not a version the model knows.
            // The height is little-endian in bytes 2 and 3: 0x38 then 0x04 gives 1080.
            int height = b[2] | b[3] << 8;
            if (height == 0) { problem = "height"; return null; } // CS2 rejects a code whose height is zero.
            problem = null; return Current(b, height);
        }

        // Version byte 1 uses the old-unit layout, 3 and 4 share the pixel layout, and any other
        // value stays a "version" problem.
        if (b[1] == 1) { problem = null; return LegacyV1(b); }
        if (b[1] == 3 || b[1] == 4) { problem = null; return Pixels(b, b[1]); }
        return null;
    }

    static Cs2Crosshair Current(byte[] b, int height)
    {
        // Bytes 18..21 form a little-endian 32-bit word packing the seven-bit split fields and, at
        // bit 28, the scope dot color flag.
        uint flags = (uint)(b[18] | b[19] << 8 | b[20] << 16 | b[21] << 24);
        // Byte 4 packs the style in its low five bits, capped at 9, with three flags above. Byte
        // 13 holds the outline mode in its top two bits and the thickness, capped at 32, in its
        // low six. The gap is a signed little-endian 16-bit value: 0xFE then 0xFF gives -2. Fields
        // read as hundredths: an outer raw value of 20 gives (20 + 30) / 100 = 0.50, and scope
        // byte 90 gives 1.00. Height is raised to at least 240.
        return new Cs2Crosshair
        {
            Format = "cs2-v1",
            Style = Math.Min(b[4] & 0x1F, 9),
            FollowRecoil = (b[4] & 0x20) != 0,
            CenterDot = (b[4] & 0x40) != 0,
            TStyle = (b[4] & 0x80) != 0,
            OutlineMode = Math.Min(b[13] >> 6, 2),
            Red = b[5], Green = b[6], Blue = b[7], Alpha = b[8],
            OutlineRed = b[9], OutlineGreen = b[10], OutlineBlue = b[11], OutlineAlpha = b[12],
            Gap = Math.Max(-3840, Math.Min(3840, (int)(short)(b[14] | b[15] << 8))),
            Thickness = Math.Min(b[13] & 0x3F, 32),
            Length = b[16],
            SpreadLimit = b[17],
            SplitDistance = (int)(flags & 0x7F),
            InnerSplitAlpha = Math.Min((flags >> 7 & 0x7F), 100) / 100.0,
            OuterSplitAlpha = (Math.Min(flags >> 14 & 0x7F, 70) + 30) / 100.0,
            SplitSizeRatio = Math.Min(flags >> 21 & 0x7F, 100) / 100.0,
            ScreenHeight = Math.Max(height, 240),
            ScopeDotScale = Math.Min((b[22] + 10) / 100.0, 2.0),
            ScopeDotUseColor = ((flags >> 28) & 1) == 1
        };
    }

    // The pixel-based layout (v3 and v4).
    static Cs2Crosshair Pixels(byte[] b, int version)
    {
        // Byte 13 is the top byte of this word and is also read alone for the v4 outline mode, in
        // its bits 4..5, above the thickness bits 23..27.
        uint flags = (uint)(b[10] | b[11] << 8 | b[12] << 16 | b[13] << 24);
        // Nothing here is clamped. The style takes four bits, 0..15, and the gap is a signed byte.
        // The split alphas are in twentieths: an outer raw value of 14 gives (14 + 6) / 20 = 1.00,
        // and an inner raw value of 31 gives 1.55. A v3 outline is one bit, so 0 or 1. The screen
        // height is taken as it is, zero included.
        return new Cs2Crosshair
        {
            Format = "legacy-v" + version,
            Style = b[2] & 0x0F,
            FollowRecoil = (b[2] & 0x10) != 0,
            CenterDot = (b[2] & 0x40) != 0,
            TStyle = (b[2] & 0x80) != 0,
            OutlineMode = version == 3 ? ((b[2] & 0x20) != 0 ? 1 : 0) : (b[13] >> 4) & 3,
            Red = b[3], Green = b[4], Blue = b[5], Alpha = b[6],
            Gap = (sbyte)b[7],
            Length = b[8],
            SpreadLimit = b[9],
            SplitDistance = (int)(flags & 0x7F),
            InnerSplitAlpha = ((flags >> 7) & 0x1F) / 20.0,
            OuterSplitAlpha = (((flags >> 12) & 0x0F) + 6) / 20.0,
            SplitSizeRatio = ((flags >> 16) & 0x7F) / 100.0,
            Thickness = (int)(flags >> 23) & 0x1F,
            ScreenHeight = b[14] | b[15] << 8
        };
    }

    // The version 1 layout.
    static Cs2Crosshair LegacyV1(byte[] b)
    {
        // Sizes are in tenths: a gap byte of 0xF6 reads as signed -10 and becomes -1.0. The style
        // is bits 1..3 of byte 13, so 0..7, the split distance only three bits, and the outline
        // mode 0 or 1. The pixel fields Length, Thickness and Gap stay at zero.
        return new Cs2Crosshair
        {
            Format = "legacy-v1",
            OldGap = (sbyte)b[2] / 10.0,
            OldOutline = b[3] / 2.0,
            Red = b[4], Green = b[5], Blue = b[6], Alpha = b[7],
            SplitDistance = b[8] & 0x07,
            FollowRecoil = (b[8] & 0x80) != 0,
            OldFixedGap = (sbyte)b[9] / 10.0,
            OldColor = b[10] & 0x07,
            OutlineMode = (b[10] & 0x08) == 0 ? 0 : 1,
            InnerSplitAlpha = (b[10] >> 4) / 10.0,
            OuterSplitAlpha = (b[11] & 0x0F) / 10.0,
            SplitSizeRatio = (b[11] >> 4) / 10.0,
            OldThickness = b[12] / 10.0,
            CenterDot = (b[13] & 0x10) != 0,
            OldWeaponGap = (b[13] & 0x20) != 0,
            OldAlphaEnabled = (b[13] & 0x40) != 0,
            TStyle = (b[13] & 0x80) != 0,
            Style = (b[13] & 0x0F) >> 1,
            OldLength = b[14] / 10.0
        };
    }

    /// <summary>
    /// Invariant culture with at most two decimals: 1080 prints "1080" and 0.5 prints "0.5".
    /// </summary>
    static string Num(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    static string Flag(bool v) { return v ? "1" : "0"; }

    /* The convars a cfg sets to reproduce the code. The version 1 layout
     * gets none. */
    internal static List<string> Commands(Cs2Crosshair c)
    {
        var lines = new List<string>();
        // Null and version 1 crosshairs give an empty list, which also makes Describe skip its
        // commands section.
        if (c == null || c.Old) return lines;
        // Each line reads as name "value", for example cl_crosshair_gap "-2".
        Action<string, string> add = (name, value) => lines.Add(name + " \"" + value + "\"");
        // Lines run in alphabetical order of convar name, with the current-only entries in their
        // sorted places.
        add("cl_crosshair_drawoutline", c.OutlineMode.ToString(CultureInfo.InvariantCulture));
        add("cl_crosshair_dynamic_maxdist_splitratio", Num(c.SplitSizeRatio));
        add("cl_crosshair_dynamic_splitalpha_innermod", Num(c.InnerSplitAlpha));
        add("cl_crosshair_dynamic_splitalpha_outermod", Num(c.OuterSplitAlpha));
        add("cl_crosshair_dynamic_splitdist", Num(c.SplitDistance));
        add("cl_crosshair_dynamic_spread_limit", Num(c.SpreadLimit));
        add("cl_crosshair_gap", Num(c.Gap));
        add("cl_crosshair_length", Num(c.Length));
        add("cl_crosshair_recoil", Flag(c.FollowRecoil));
        add("cl_crosshair_screen_height", Num(c.ScreenHeight));
        add("cl_crosshair_t", Flag(c.TStyle));
        add("cl_crosshair_thickness", Num(c.Thickness));
        add("cl_crosshaircolor_a", Num(c.Alpha));
        add("cl_crosshaircolor_b", Num(c.Blue));
        add("cl_crosshaircolor_g", Num(c.Green));
        add("cl_crosshaircolor_r", Num(c.Red));
        add("cl_crosshairdot", Flag(c.CenterDot));
        // Only the current layout carries an outline color, so v3 and v4 codes leave these lines
        // out.
        if (c.Current)
        {
            add("cl_crosshairoutline_a", Num(c.OutlineAlpha));
            add("cl_crosshairoutline_b", Num(c.OutlineBlue));
            add("cl_crosshairoutline_g", Num(c.OutlineGreen));
            add("cl_crosshairoutline_r", Num(c.OutlineRed));
        }
        add("cl_crosshairstyle", Num(c.Style));
        // These come only from byte 22 and flag bit 28 of the current layout.
        if (c.Current)
        {
            add("cl_ironsight_dot_scale", Num(c.ScopeDotScale));
            add("cl_ironsight_usecrosshaircolor", Flag(c.ScopeDotUseColor));
        }
        return lines;
    }

    /* The tab's message when what was typed is not a readable code. */
    internal static string ProblemText(string problem, bool en)
    {
        // Keys come from Decode; "not-code", null and any other value fall through to the default
        // prompt.
        switch (problem)
        {
            case "checksum":
                return AppLanguage.Pick(en,
                    "O código está incompleto ou com alguma letra trocada. Copie de novo.",
                    "The code is incomplete or has a wrong letter. Copy it again.");
            case "version":
                return AppLanguage.Pick(en,
                    "Este código é de uma versão do CS2 que o app ainda não conhece.",
                    "This code is from a CS2 version the app doesn't know yet.");
            case "height":
                return AppLanguage.Pick(en,
                    "O código diz que a tela tem altura zero; o CS2 também recusa esse código.",
                    "The code says the screen height is zero; CS2 rejects this code too.");
            default:
                return AppLanguage.Pick(en,
                    "Cole um código de mira do CS2: começa com CS (o atual) ou CSGO- (o antigo).",
                    "Paste a CS2 crosshair code: it starts with CS (current) or CSGO- (old).");
        }
    }

    internal static string StyleName(int style, bool en)
    {
        // Current styles are capped at 9, but v3 and v4 styles can reach 15, so the default gives
        // the static quad name to every value from 9 up.
        switch (style)
        {
            case 0: return AppLanguage.Pick(en, "Cruz dinâmica", "Dynamic cross");
            case 1: return AppLanguage.Pick(en, "Círculo dinâmico", "Dynamic circle");
            case 2: return AppLanguage.Pick(en, "Cruz dinâmica (antiga)", "Dynamic cross (legacy)");
            case 3: return AppLanguage.Pick(en, "Círculo estático", "Static circle");
            case 4: return AppLanguage.Pick(en, "Cruz estática", "Static cross");
            case 5: return AppLanguage.Pick(en, "Cruz estática (reage ao tiro)", "Static cross (shot feedback)");
            case 6: return AppLanguage.Pick(en, "Só o ponto", "Dot only");
            case 7: return AppLanguage.Pick(en, "Quad dinâmico", "Dynamic quad");
            case 8: return AppLanguage.Pick(en, "Quadrado estático", "Static square");
            default: return AppLanguage.Pick(en, "Quad estático", "Static quad");
        }
    }

    static string YesNo(bool v, bool en) { return v ? AppLanguage.Pick(en, "sim", "yes") : AppLanguage.Pick(en, "não", "no"); }

    static string OldColorName(int color, bool en)
    {
        switch (color)
        {
            case 0: return AppLanguage.Pick(en, "vermelho", "red");
            case 1: return AppLanguage.Pick(en, "verde", "green");
            case 2: return AppLanguage.Pick(en, "amarelo", "yellow");
            case 3: return AppLanguage.Pick(en, "azul", "blue");
            case 4: return AppLanguage.Pick(en, "ciano", "cyan");
            // Indices 5 to 7 give null, so Describe shows the RGB line instead.
            default: return null;   // custom color: the RGB line says it
        }
    }

    internal static string Describe(Cs2Crosshair c, bool en)
    {
        var lines = new List<string>();
        // There are three intros: current codes, v3 and v4 codes (neither Current nor Old), and
        // version 1 codes.
        if (c.Current)
        {
            lines.Add(AppLanguage.Pick(en,
                "Código atual do CS2: dá para importar no jogo ou usar os comandos abaixo.",
                "Current CS2 code: you can import it in the game or use the commands below."));
        }
        else if (!c.Old)
        {
            lines.Add(AppLanguage.Pick(en,
                "Código CSGO- do fim de setembro de 2026: o CS2 não importa mais esse formato, mas os comandos abaixo funcionam.",
                "CSGO- code from late September 2026: CS2 no longer imports this format, but the commands below work."));
        }
        else
        {
            lines.Add(AppLanguage.Pick(en,
                "Código antigo (de antes de 23/09/2026): o CS2 não importa mais e os comandos de mira mudaram. Use estes valores como referência para montar a mira de novo nas configurações do jogo.",
                "Old code (from before 23/09/2026): CS2 no longer imports it and the crosshair commands changed. Use these values as a reference to rebuild the crosshair in the game settings."));
        }
        lines.Add("");

        // Used as the color line for codes other than version 1 and as the fallback when a version
        // 1 color index has no name.
        string rgb = AppLanguage.Format(en, "Cor: R {0}, G {1}, B {2}, opacidade {3}",
            "Color: R {0}, G {1}, B {2}, opacity {3}", c.Red, c.Green, c.Blue, c.Alpha);
        if (c.Old)
        {
            // A version 1 style is shown as its raw number and is not run through StyleName.
            lines.Add(AppLanguage.Format(en, "Estilo: {0}", "Style: {0}", c.Style));
            string oldColor = OldColorName(c.OldColor, en);
            lines.Add(oldColor == null ? rgb : AppLanguage.Format(en, "Cor: {0}", "Color: {0}", oldColor));
            lines.Add(AppLanguage.Format(en, "Tamanho {0} · espessura {1} · distância {2} (medidas antigas)",
                "Length {0} · thickness {1} · gap {2} (old units)", Num(c.OldLength), Num(c.OldThickness), Num(c.OldGap)));
            // Version 1 outline is on or off, so its thickness is shown only when OutlineMode is
            // 1.
            lines.Add(AppLanguage.Format(en, "Contorno: {0}",
                "Outline: {0}", c.OutlineMode == 1 ? Num(c.OldOutline) : AppLanguage.Pick(en, "nenhum", "none")));
        }
        else
        {
            lines.Add(AppLanguage.Format(en, "Estilo: {0}", "Style: {0}", StyleName(c.Style, en)));
            lines.Add(rgb);
            lines.Add(AppLanguage.Format(en, "Tamanho {0} · espessura {1} · distância {2} (pixels numa tela de {3} de altura)",
                "Length {0} · thickness {1} · gap {2} (pixels on a screen {3} tall)", c.Length, c.Thickness, c.Gap, c.ScreenHeight));
            string mode = c.OutlineMode == 1 ? AppLanguage.Pick(en, "completo", "full")
                        : c.OutlineMode == 2 ? AppLanguage.Pick(en, "metade", "half")
                        : AppLanguage.Pick(en, "nenhum", "none");
            // The outline color appears only for current codes with an outline, since the other
            // layouts leave those fields at zero.
            lines.Add(c.Current && c.OutlineMode > 0
                ? AppLanguage.Format(en, "Contorno: {0} (cor R {1}, G {2}, B {3}, opacidade {4})",
                    "Outline: {0} (color R {1}, G {2}, B {3}, opacity {4})", mode, c.OutlineRed, c.OutlineGreen, c.OutlineBlue, c.OutlineAlpha)
                : AppLanguage.Format(en, "Contorno: {0}", "Outline: {0}", mode));
        }
        lines.Add(AppLanguage.Format(en, "Ponto no meio: {0} · estilo T: {1} · segue o recuo: {2}",
            "Center dot: {0} · T style: {1} · follows recoil: {2}", YesNo(c.CenterDot, en), YesNo(c.TStyle, en), YesNo(c.FollowRecoil, en)));

        // The list is non-empty for every format except version 1.
        List<string> commands = Commands(c);
        if (commands.Count > 0)
        {
            lines.Add("");
            lines.Add(AppLanguage.Pick(en, "COMANDOS PARA O CONSOLE OU O AUTOEXEC", "COMMANDS FOR THE CONSOLE OR THE AUTOEXEC"));
            lines.AddRange(commands);
        }
        return string.Join("\r\n", lines.ToArray());
    }
}
