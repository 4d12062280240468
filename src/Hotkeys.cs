/*
 * Holds the fixed table of global shortcuts with their default bindings and converts user
 * overrides to and from a saved "id=mods:key;…" string. Binding and Conflict re-parse that string
 * on every call, so a saved override always wins over the table default. Valid decides which
 * combinations are acceptable, and Text and KeyName only format bindings for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

static class Hotkeys
{
    /// <summary>
    /// Bit values follow the Win32 RegisterHotKey modifier flags; Mods holds an OR of Alt, Ctrl,
    /// Shift and Win.
    /// </summary>
    internal const uint Alt = 0x0001, Ctrl = 0x0002, Shift = 0x0004, Win = 0x0008, NoRepeat = 0x4000;

    /// <summary>
    /// A default Key of 0 means the shortcut starts off; RegId differs for each entry of All.
    /// </summary>
    internal sealed class Shortcut
    {
        internal string Id, Label;
        internal uint Mods, Key;
        internal int RegId;
    }

    internal static readonly Shortcut[] All = new[]
    {
        new Shortcut { Id = "gamemode", Label = "Ligar ou desligar o Modo jogo",                            Mods = Ctrl|Shift,  Key = (uint)Keys.G, RegId = 0x4C47 },
        new Shortcut { Id = "quiet",   Label = "Ligar ou desligar o Modo silencioso",                        Mods = Ctrl|Shift,  Key = (uint)Keys.Q, RegId = 0x4C51 },
        new Shortcut { Id = "osd",     Label = "Mostrar ou esconder o monitor na tela",                      Mods = Ctrl|Shift,  Key = (uint)Keys.O, RegId = 0x4C4F },
        new Shortcut { Id = "ram",     Label = "Liberar memória RAM",                                       Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C61 },
        new Shortcut { Id = "sweep",   Label = "Fazer a faxina rápida",                                     Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C62 },
        new Shortcut { Id = "open",    Label = "Abrir o BelmeLix",                                     Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C63 },
        new Shortcut { Id = "mini",    Label = "Abrir ou fechar a mini janela",                             Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C64 },
        new Shortcut { Id = "mode",    Label = "Trocar de modo (Jogo, Trabalho, Silencioso, Economia)",     Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C65 },
        new Shortcut { Id = "crosshair",Label = "Mostrar ou esconder a mira",                                Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C66 },
        new Shortcut { Id = "bench",   Label = "Medir o FPS do jogo (benchmark)",                            Mods = Ctrl|Alt,    Key = 0,            RegId = 0x4C67 },
    };

    /// <summary>
    /// Example: "osd=6:79;bad;ram=2:0" yields osd → {6, 79} (Ctrl+Shift+O) and ram → {2, 0}, an
    /// explicit off. "bad" lacks '=' and is dropped, as are unknown Ids and non-numeric parts. A
    /// repeated Id keeps its last value.
    /// </summary>
    internal static Dictionary<string, uint[]> Parse(string saved)
    {
        var map = new Dictionary<string, uint[]>();
        foreach (var part in (saved ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=');
            if (kv.Length != 2) continue;
            var v = kv[1].Split(':');
            uint m, k;
            if (v.Length != 2 || !uint.TryParse(v[0], out m) || !uint.TryParse(v[1], out k)) continue;
            if (!All.Any(a => a.Id == kv[0])) continue;
            // Masking comes first, so mods 0x12 reads as Ctrl. A key of 0 bypasses Valid, so an
            // explicit off survives.
            if ((k & 0xFF) != 0 && !Valid(m & 0xF, k & 0xFF)) continue; // rejeita atalhos perigosos salvos à mão
            map[kv[0]] = new[] { m & 0xF, k & 0xFF };
        }
        return map;
    }

    /// <summary>
    /// Ordinal Id order makes equal maps give identical strings, e.g. "osd=6:79;quiet=6:81", which
    /// Parse reads back; values are written without masking or Valid.
    /// </summary>
    internal static string Serialize(Dictionary<string, uint[]> map)
    {
        return string.Join(";", map.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value[0] + ":" + p.Value[1]).ToArray());
    }

    /// <summary>
    /// An id missing from All makes First throw InvalidOperationException.
    /// </summary>
    internal static uint[] Binding(string saved, string id)
    {
        uint[] saved2;
        if (Parse(saved).TryGetValue(id, out saved2)) return saved2;
        var a = All.First(x => x.Id == id);
        return new[] { a.Mods, a.Key };
    }

    /// <summary>
    /// Modifiers always appear in the order Ctrl, Alt, Shift, Win: mods 6 with key 71 gives
    /// "Ctrl+Shift+G".
    /// </summary>
    internal static string Text(uint mods, uint key)
    {
        if (key == 0) return AppLanguage.T("Desligado");
        var parts = new List<string>();
        if ((mods & Ctrl) != 0) parts.Add("Ctrl");
        if ((mods & Alt) != 0) parts.Add("Alt");
        if ((mods & Shift) != 0) parts.Add("Shift");
        if ((mods & Win) != 0) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join("+", parts.ToArray());
    }

    /// <summary>
    /// D7 becomes "7" and NumPad3 becomes "Num3"; unmatched keys fall back to the Keys enum name.
    /// </summary>
    internal static string KeyName(uint key)
    {
        var k = (Keys)key;
        if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
        if (k >= Keys.A && k <= Keys.Z) return k.ToString();
        if (k >= Keys.F1 && k <= Keys.F24) return k.ToString();
        if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Num" + (k - Keys.NumPad0);
        switch (k)
        {
            case Keys.Home: return "Home"; case Keys.End: return "End"; case Keys.Insert: return "Insert";
            case Keys.Delete: return "Delete"; case Keys.PageUp: return "PageUp"; case Keys.PageDown: return "PageDown";
            case Keys.Pause: return "Pause";
            default: return k.ToString();
        }
    }

    /// <summary>
    /// Shift alone does not qualify: (Shift, A) is false, (0, F5) is true, (Ctrl, Tab) is false and
    /// (Ctrl|Alt, R) is true.
    /// </summary>
    internal static bool Valid(uint mods, uint key)
    {
        var k = (Keys)key;
        if (key == 0) return false;
        if ((mods & (Ctrl | Alt | Win)) == 0 && !(k >= Keys.F1 && k <= Keys.F24)) return false; // tecla solta mataria Enter/Esc/digitação
        return !(k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin
                 || k == Keys.Escape || k == Keys.Tab);
    }

    /// <summary>
    /// Only exact equality of both mods and key counts, so Ctrl+G and Ctrl+Shift+G don't clash, and
    /// off bindings never match. The first clashing entry in All order is the one reported.
    /// </summary>
    internal static string Conflict(string saved, string id, uint mods, uint key)
    {
        foreach (var a in All)
        {
            if (a.Id == id) continue;
            var b = Binding(saved, a.Id);
            if (b[1] != 0 && b[0] == mods && b[1] == key) return a.Id;
        }
        return null;
    }
}
