/*
 * Turns a finished match summary into a 1080×1080 shareable image, moves the user's preferences
 * and profiles to and from a versioned JSON file, and shows native Windows notifications.
 * MatchCard.Render builds the image from its small formatting helpers, giving a date header, a
 * title line, a subtitle and a 2×2 grid of metric tiles. AppSettingsFile.Export writes only the
 * whitelisted Keys. Import checks the whole file against a copy of the preferences before copying
 * anything to the live object. NativeToast.Notify registers the app id once, then builds toast XML
 * and passes it to Show, which calls the WinRT notification classes through hand-declared COM
 * interfaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using IO = System.IO;
/// <summary>
/// Every coordinate in Render is a fixed pixel position on a Side×Side canvas, so changing Side
/// alone would misplace the layout.
/// </summary>
static class MatchCard {
    internal const int Side = 1080;
    /// <summary>
    /// Missing values show an em dash. Rounding uses Math.Round's default to-even rule, so 59.5
    /// gives "60" and 60.5 also gives "60".
    /// </summary>
    internal static string Number(double? v) { return v.HasValue ? Math.Round(v.Value).ToString("0", CultureInfo.InvariantCulture) : "—"; }
    /// <summary>
    /// Seconds are rounded to whole minutes first, so 125 s gives "2 min" and 3725 s gives 62 min,
    /// which is "1 h 02 min". Anything under 30 s gives "0 min".
    /// </summary>
    internal static string Duration(int seconds) { int m = (int)Math.Round(seconds / 60.0); return m < 60 ? m + " min" : (m / 60) + " h " + (m % 60).ToString("00") + " min"; }
    /// <summary>
    /// Returns the larger of the CPU and GPU maxima, whichever of them are present. It returns null
    /// when the summary is null or both readings are missing.
    /// </summary>
    internal static double? MaxTemp(MatchSummary s) { if (s == null) return null; double[] v = new double?[] { s.MaxCpuTemp, s.MaxGpuTemp }.Where(x => x.HasValue).Select(x => x.Value).ToArray(); return v.Length == 0 ? (double?)null : v.Max(); }
    /// <summary>
    /// Joins only the readings that are present, so the result is empty when neither temperature
    /// exists.
    /// </summary>
    internal static string TempDetail(MatchSummary s) { List<string> parts = new List<string>(); if (s.MaxCpuTemp.HasValue) parts.Add("CPU " + Number(s.MaxCpuTemp) + "°"); if (s.MaxGpuTemp.HasValue) parts.Add("GPU " + Number(s.MaxGpuTemp) + "°"); return string.Join(" · ", parts.ToArray()); }
    internal static string Stutters(int count) { return count == 0 ? AppLanguage.T("Sem engasgos") : count + " " + AppLanguage.T(count == 1 ? "engasgo" : "engasgos"); }
    /// <summary>
    /// The caller owns the returned bitmap and must dispose it. All drawing happens on one Graphics
    /// that is released before returning.
    /// </summary>
    internal static Bitmap Render(MatchSummary s, DateTime when) {
        Bitmap bmp = new Bitmap(Side, Side, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Color accent = ShareCard.ExportAccent;
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, Side, Side), ShareCard.ExportBackgroundTop, ShareCard.ExportBackgroundBottom, LinearGradientMode.Vertical)) g.FillRectangle(bg, 0, 0, Side, Side);
            // A translucent circle centred partly off the top-right edge, so only its lower-left
            // part shows as a glow.
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(40, accent))) g.FillEllipse(glow, 560, -280, 760, 760);
            // Any failure while drawing the logo is swallowed, so the card still renders without
            // it.
            try { BrandAssets.Draw(g, new RectangleF(70, 56, 460, 92), false); } catch { }
            // Left-aligned text stays on one line and ends in an ellipsis when too long.
            // Right-aligned text stays on one line but is not trimmed.
            StringFormat left = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            StringFormat right = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap };
            using (SolidBrush white = new SolidBrush(Color.White))
            using (SolidBrush muted = new SolidBrush(Color.FromArgb(181, 166, 204)))
            using (SolidBrush accentBrush = new SolidBrush(accent))
            using (SolidBrush tileBrush = new SolidBrush(ShareCard.ExportTile)) {
                // Short date pattern in the app's culture, right-aligned in the header opposite
                // the logo.
                using (var small = new System.Drawing.Font("Segoe UI", 28, FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString(when.ToString("d", AppLanguage.Culture), small, muted, new RectangleF(680, 84, 330, 40), right);
                // A null game name draws an empty title rather than throwing in DrawString.
                using (var title = new System.Drawing.Font("Segoe UI", 66, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString(s.Game ?? "", title, white, new RectangleF(66, 182, 948, 92), left);
                using (var sub = new System.Drawing.Font("Segoe UI", 30, FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString(AppLanguage.T("Placar da partida") + " · " + Duration(s.Seconds) + " · " + Stutters(s.Stutters), sub, muted, new RectangleF(70, 278, 940, 44), left);
                double? maxTemp = MaxTemp(s);
                // Each row holds label, value, unit and detail. An average FPS of zero or less
                // shows as a dash. Temperature and ping drop their unit when the value is missing,
                // while the two FPS tiles always show "FPS".
                string[][] tiles = new string[][] {
                    new string[] { AppLanguage.T("FPS médio"), Number(s.AvgFps > 0 ? (double?)s.AvgFps : null), "FPS", "" },
                    new string[] { "1% low", Number(s.Low1), "FPS", AppLanguage.T("os piores momentos") },
                    new string[] { AppLanguage.T("Temperatura máxima"), Number(maxTemp), maxTemp.HasValue ? "°C" : "", TempDetail(s) },
                    new string[] { "Ping", Number(s.Ping), s.Ping.HasValue ? "ms" : "", AppLanguage.T("até a internet") }
                };
                using (var label = new System.Drawing.Font("Segoe UI", 30, FontStyle.Regular, GraphicsUnit.Pixel))
                using (var big = new System.Drawing.Font("Segoe UI", 116, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var unit = new System.Drawing.Font("Segoe UI", 36, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var detail = new System.Drawing.Font("Segoe UI", 24, FontStyle.Regular, GraphicsUnit.Pixel)) {
                    // i % 2 picks the column and i / 2 the row. For i = 3 that gives column 1, row
                    // 1 and the rectangle (550, 640, 460, 256), which ends at y = 896, above the
                    // footer at 952.
                    for (int i = 0; i < 4; i++) {
                        int col = i % 2, row = i / 2;
                        Rectangle rc = new Rectangle(70 + col * 480, 360 + row * 280, 460, 256);
                        using (System.Drawing.Drawing2D.GraphicsPath path = Theme.Round(rc, 30)) g.FillPath(tileBrush, path);
                        g.DrawString(tiles[i][0], label, muted, new RectangleF(rc.X + 32, rc.Y + 24, rc.Width - 64, 40), left);
                        // The number's measured width places the unit right after it. The value is
                        // drawn at X + 22 and the unit at X + 44 + width, leaving roughly a 22 px
                        // gap.
                        float valueWidth = g.MeasureString(tiles[i][1], big, 1000, StringFormat.GenericTypographic).Width;
                        // Only the first tile, average FPS, uses the accent colour for its number.
                        g.DrawString(tiles[i][1], big, i == 0 ? accentBrush : white, new PointF(rc.X + 22, rc.Y + 56));
                        g.DrawString(tiles[i][2], unit, muted, new PointF(rc.X + 44 + valueWidth, rc.Y + 138));
                        // The detail line is empty for the average-FPS tile.
                        g.DrawString(tiles[i][3], detail, muted, new RectangleF(rc.X + 32, rc.Y + 206, rc.Width - 64, 34), left);
                    }
                }
                using (var foot = new System.Drawing.Font("Segoe UI", 34, FontStyle.Bold, GraphicsUnit.Pixel)) g.DrawString(AppLanguage.T("Otimizado com BelmeLix"), foot, accentBrush, new RectangleF(70, 952, 940, 48), left);
                using (var site = new System.Drawing.Font("Segoe UI", 26, FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString("gamebooster.example · " + AppLanguage.T("medido neste PC"), site, muted, new RectangleF(70, 1004, 940, 40), left);
            }
        }
        return bmp;
    }
}
/// <summary>
/// Only property names listed in Keys cross the file boundary in either direction. Anything else in
/// the file is ignored, and anything else on the preferences object is never written out.
/// </summary>
static class AppSettingsFile {
    internal const string Format = "dalbedex-config";
    internal const string Extension = ".dalbedex";
    internal const int Version = 1;
    // nada do usuário é maior que isso: arquivo de 200 MB não vira texto.
    internal const int MaxBytes = 256 * 1024;
    /// <summary>
    /// Upper limit on the length of each imported string value.
    /// </summary>
    internal const int MaxText = 4000;
    internal static readonly string[] Keys = new string[] {
        "ThemeMode", "LightTheme", "AccentName", "FontName", "Corners", "FontScale", "Compact", "PanelBackground",
        "UserName", "Sounds", "Animations", "TrayIconMode", "TrayOnClose", "MinimizeToTray", "PinnedPages", "HiddenPages",
        "SidebarCollapsed", "PanelHiddenCards", "QuickHidden", "QuickOrder", "Hotkeys", "HotkeyBindings", "AutomationRules",
        "HungryAlert", "HungryGb", "HealthAlerts", "AlertCpu", "AlertGpu", "NightMode", "NightStart", "NightEnd",
        "CrosshairShape", "CrosshairColor", "CrosshairSize", "CrosshairThickness", "CrosshairGap", "CrosshairOutline", "StreamerMode", "DiscordPresence",
        "NativeToasts", "Goal", "MatchReport", "WeeklySummary", "HzWatch"
    };

    /// <summary>
    /// Looks up a public instance property by name. The result is null when ProductPreferences has
    /// no such property, and both Export and Import then skip that key.
    /// </summary>
    static PropertyInfo Property(string name) { return typeof(ProductPreferences).GetProperty(name, BindingFlags.Public | BindingFlags.Instance); }

    // Todo o aspecto, as automações e os gatilhos, os perfis e o idioma, num arquivo JSON simples e editável.
    internal static string Export(ProductPreferences p, string language, string appVersion) {
        Dictionary<string, object> ps = new Dictionary<string, object>();
        // Keys with no matching property or with a null value are left out of the output entirely.
        foreach (string k in Keys) {
            PropertyInfo pr = Property(k);
            if (pr == null) continue;
            object v = pr.GetValue(p, null);
            if (v == null) continue;
            if (k == "PanelBackground" && v as string == "image") v = "gradient"; // nunca exporta caminho de arquivo
            ps[k] = v;
        }
        Dictionary<string, object> doc = new Dictionary<string, object>();
        doc["formato"] = Format;
        doc["versao"] = Version;
        doc["app"] = appVersion;
        doc["idioma"] = language;
        // A null profile map is exported as an empty object, so the file always has "perfis".
        doc["perfis"] = p.Profiles ?? new Dictionary<string, string[]>();
        doc["preferencias"] = ps;
        return App.Json.Serialize(doc);
    }

    // Retorna a mensagem de erro, null se der certo. target recebe os valores; language recebe o idioma, se veio um válido.
    internal static string Import(string json, ProductPreferences target, out string language, out int applied) {
        // Both out values are set before any check, so every early error return leaves language
        // null and applied 0.
        applied = 0;
        language = null;
        Func<string, string> T = AppLanguage.T;
        if (string.IsNullOrWhiteSpace(json)) return T("Arquivo vazio.");
        // The size is measured in UTF-8 bytes before parsing. Anything over 262144 bytes is
        // refused without deserializing.
        if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return T("Arquivo grande demais para ser um arquivo de configurações.");
        Dictionary<string, object> doc;
        // Any parse exception is reported the same way as a file with the wrong format tag.
        try { doc = App.Json.Deserialize<Dictionary<string, object>>(json); }
        catch { return T("Este não é um arquivo de configurações do BelmeLix."); }
        object fmt, rawPrefs;
        // The file must carry the exact format tag and a "preferencias" entry, or it is treated as
        // foreign.
        if (doc == null || !doc.TryGetValue("formato", out fmt) || (fmt as string) != Format || !doc.TryGetValue("preferencias", out rawPrefs)) return T("Este não é um arquivo de configurações do BelmeLix.");
        object ver;
        // A missing or non-integer version, or one above Version, is refused with the same "newer
        // version" message. Lower versions are accepted.
        if (!doc.TryGetValue("versao", out ver) || !(ver is int) || (int)ver > Version) return T("Arquivo de uma versão mais nova do app. Atualize o BelmeLix e tente de novo.");
        Dictionary<string, object> ps = rawPrefs as Dictionary<string, object>;
        if (ps == null) return T("Este não é um arquivo de configurações do BelmeLix.");
        // Monta o resultado num rascunho: nada toca o app antes de tudo passar na validação.
        ProductPreferences draft = App.Json.Deserialize<ProductPreferences>(App.Json.Serialize(target));
        // count adds one for each accepted preference key and one for each profile stored. It
        // becomes applied only on success.
        int count = 0;
        foreach (string k in Keys) {
            object v;
            // Keys missing from the file, or null there, keep whatever value the draft copied from
            // target.
            if (!ps.TryGetValue(k, out v) || v == null) continue;
            PropertyInfo pr = Property(k);
            if (pr == null) continue;
            // One bad value aborts the whole import, and the message ends with the key's name.
            // Strings longer than MaxText or containing any control character are rejected.
            if (pr.PropertyType == typeof(string)) {
                string s = v as string;
                if (s == null || s.Length > MaxText || s.Any(char.IsControl)) return T("Arquivo alterado: um dos valores não é válido.") + " (" + k + ")";
                pr.SetValue(draft, s, null);
            } else if (pr.PropertyType == typeof(bool)) {
                if (!(v is bool)) return T("Arquivo alterado: um dos valores não é válido.") + " (" + k + ")";
                pr.SetValue(draft, (bool)v, null);
            } else if (pr.PropertyType == typeof(int)) {
                // Integers must arrive as int and lie within ±100000.
                if (!(v is int) || (int)v < -100000 || (int)v > 100000) return T("Arquivo alterado: um dos valores não é válido.") + " (" + k + ")";
                pr.SetValue(draft, (int)v, null);
            } else continue;
            count++;
        }
        object rawProfiles;
        if (doc.TryGetValue("perfis", out rawProfiles) && rawProfiles != null) {
            Dictionary<string, string[]> profs;
            // A profile section that cannot be converted aborts the import, even though the
            // preferences were already valid.
            try { profs = App.Json.ConvertToType<Dictionary<string, string[]>>(rawProfiles); }
            catch { return T("Arquivo alterado: os perfis não são válidos."); }
            if (profs != null) {
                foreach (KeyValuePair<string, string[]> kv in profs) {
                    // Caps the draft at 50 profiles. Names already present can still be
                    // overwritten, but the first new name after the cap stops the loop, and later
                    // entries are dropped even if they already exist.
                    if (draft.Profiles.Count >= 50 && !draft.Profiles.ContainsKey(kv.Key)) break;
                    // A profile whose value is null becomes an empty list.
                    draft.Profiles[kv.Key] = kv.Value ?? new string[0];
                    count++;
                }
            }
        }
        // Valores que não são válidos caem no padrão em vez de derrubar o import inteiro.
        if (draft.PanelBackground == "image" && string.IsNullOrEmpty(draft.PanelImage)) draft.PanelBackground = "gradient"; // arquivo exportado como "image" não traz a imagem
        // CleanUserName's output replaces the imported user name.
        if (draft.UserName != null) draft.UserName = MainForm.CleanUserName(draft.UserName);
        // Only 2, 3, 4, 6 and 8 are kept. Any other value, for example 5, falls back to 3.
        if (Array.IndexOf(new int[] { 2, 3, 4, 6, 8 }, draft.HungryGb) < 0) draft.HungryGb = 3;
        // A font scale that is not in Theme.Scales becomes 100.
        if (new List<int>(Theme.Scales).IndexOf(draft.FontScale) < 0) draft.FontScale = 100;
        // If Validate throws, the import fails and target has not been touched yet.
        try { draft.Validate(); }
        catch { return T("Arquivo alterado: um dos valores não é válido."); }
        // Copies back only whitelisted, writable properties. Properties outside Keys, such as the
        // panel image path, keep target's own value.
        foreach (string k in Keys) {
            PropertyInfo pr = Property(k);
            if (pr == null || !pr.CanWrite) continue;
            pr.SetValue(target, pr.GetValue(draft, null), null);
        }
        target.Profiles = draft.Profiles;
        object lang;
        // The language is reported only when it matches a code in AppLanguage.Available. Otherwise
        // the out value stays null.
        if (doc.TryGetValue("idioma", out lang) && lang is string && AppLanguage.Available.Any(a => a.Code == (string)lang)) language = (string)lang;
        applied = count;
        return null;
    }
}
// Notificação push do Windows (Action Center): o som, o card e os botões aparecem
// na barra de notificação do Windows, nativa do sistema.
static partial class NativeToast {
    /// <summary>
    /// The same id names the registry entry in Register and the notifier that Show creates.
    /// </summary>
    internal const string AppId = "BelmeLix.App";
    /// <summary>
    /// registered is set once per process after the first registration attempt. broken is never
    /// reset, so one failure disables toasts for the rest of the run.
    /// </summary>
    static bool registered;
    static bool broken;

    // Handlers e documentos têm de ficar vivos enquanto o Windows reaproveitar o card:
    // se o .NET os coleta, o clique do botão some em silêncio.
    static readonly List<object> alive = new List<object>();

    /// <summary>
    /// COM-visible object passed to add_Activated. Invoke swallows exceptions from both reading the
    /// arguments and running the callback, so nothing is thrown back into the Windows caller.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)] sealed class Handler : IActivatedHandler {
        readonly Action<string> callback;
        internal Handler(Action<string> callback) { this.callback = callback; }
        public void Invoke(object sender, object args) {
            string a = "";
            // When args is not a toast activation, or reading it fails, the callback receives an
            // empty string.
            try { IToastActivatedEventArgs e = args as IToastActivatedEventArgs; if (e != null) a = e.get_Arguments() ?? ""; } catch { }
            try { if (callback != null) callback(a); } catch { }
        }
    }

    /// <summary>
    /// Both imports return an HRESULT. Show treats any negative value as failure.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    static extern int RoGetActivationFactory([MarshalAs(UnmanagedType.HString)] string classId, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    static extern int RoActivateInstance([MarshalAs(UnmanagedType.HString)] string classId, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

    internal static bool Broken { get { return broken; } }

    /// <summary>
    /// Builds ToastGeneric XML with the title as the first text element. It keeps at most 3
    /// non-empty body lines and 3 buttons. For example, "a\r\n\r\nb" becomes two text elements, "a"
    /// and "b".
    /// </summary>
    internal static string Xml(string title, string text, string launch, string[][] buttons) {
        // Control characters except newline are removed, then SecurityElement.Escape turns <, >,
        // &, " and ' into entities so values are safe inside attributes and text.
        Func<string, string> esc = (s) => System.Security.SecurityElement.Escape(new string((s ?? "").Where(c => c == '\n' || !char.IsControl(c)).ToArray())) ?? "";
        string[] lines = (text ?? "").Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        string texts = string.Join("", lines.Take(3).Select(l => "<text>" + esc(l) + "</text>").ToArray());
        string actions = buttons == null || buttons.Length == 0 ? "" :
            "<actions>" + string.Join("", buttons.Take(3).Select(b => "<action content=\"" + esc(b[0]) + "\" arguments=\"" + esc(b[1]) + "\"/>").ToArray()) + "</actions>";
        return "<toast launch=\"" + esc(launch) + "\"><visual><binding template=\"ToastGeneric\"><text>" + esc(title) + "</text>" + texts + "</binding></visual>" + actions + "</toast>";
    }

    /// <summary>
    /// Writes the display name under the per-user AppUserModelId key. The icon path is stored only
    /// if that file exists.
    /// </summary>
    internal static void Register(string appId, string name, string icon) {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + appId)) {
            if (k == null) return;
            k.SetValue("DisplayName", name);
            if (!string.IsNullOrEmpty(icon) && IO.File.Exists(icon)) k.SetValue("IconUri", icon);
        }
    }

    /// <summary>
    /// Returns false when a WinRT class cannot be activated. Other exceptions, such as rejected
    /// XML, propagate to Notify, which marks toasts broken.
    /// </summary>
    internal static bool Show(string appId, string xml, Action<string> activated) {
        object docObj, factObj, mgrObj;
        Guid factIid = typeof(IToastNotificationFactory).GUID, mgrIid = typeof(IToastNotificationManagerStatics).GUID;
        if (RoActivateInstance("Windows.Data.Xml.Dom.XmlDocument", out docObj) < 0 || docObj == null) return false;
        ((IXmlDocumentIO)docObj).LoadXml(xml);
        if (RoGetActivationFactory("Windows.UI.Notifications.ToastNotification", ref factIid, out factObj) < 0 || factObj == null) return false;
        IToastNotification note = ((IToastNotificationFactory)factObj).CreateToastNotification((IXmlDocument)docObj);
        Handler handler = new Handler(activated);
        // The registration token is discarded, so this handler is never removed from the
        // notification.
        note.add_Activated(handler);
        if (RoGetActivationFactory("Windows.UI.Notifications.ToastNotificationManager", ref mgrIid, out mgrObj) < 0 || mgrObj == null) return false;
        IToastNotifier notifier = ((IToastNotificationManagerStatics)mgrObj).CreateToastNotifierWithId(appId);
        notifier.Show(note);
        // Keeps the 40 most recent objects, which is 20 notification and handler pairs. The oldest
        // pair is dropped first.
        lock (alive) { alive.Add(note); alive.Add(handler); while (alive.Count > 40) alive.RemoveAt(0); }
        return true;
    }

    internal static bool Notify(string title, string text, string launch, string[][] buttons, Action<string> activated) {
        // Requires Windows with a major version of 10 or higher.
        if (broken || !App.IsWindows || Environment.OSVersion.Version.Major < 10) return false;
        try {
            // On the first call, the embedded symbol resource is copied to the data folder as the
            // toast icon. Failures there are ignored, and Register simply omits a missing icon.
            if (!registered) {
                string icon = System.IO.Path.Combine(App.DataRoot, "icone-aviso.png");
                try {
                    if (!System.IO.File.Exists(icon)) {
                        IO.Directory.CreateDirectory(App.DataRoot);
                        using (Stream s = typeof(NativeToast).Assembly.GetManifestResourceStream("BelmeLix.Brand.Symbol"))
                        if (s != null) using (FileStream f = IO.File.Create(icon)) s.CopyTo(f);
                    }
                } catch { }
                Register(AppId, "BelmeLix", icon);
                registered = true;
            }
            return Show(AppId, Xml(title, text, launch, buttons), activated);
        } catch {
            broken = true; // nunca tenta de novo
            return false;
        }
    }

    // ---- WinRT sobre COM, declarado na mão ----

    [ComImport, Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IXmlDocumentIO {
        void LoadXml([MarshalAs(UnmanagedType.HString)] string xml);
    }

    [ComImport, Guid("04124B20-82C6-4229-B109-FD9ED4662B53"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IToastNotificationFactory {
        IToastNotification CreateToastNotification(IXmlDocument content);
    }

    [ComImport, Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IToastNotifier {
        void Show(IToastNotification notification);
        void Hide(IToastNotification notification);
        int get_Setting();
    }

    [ComImport, Guid("997E2675-059E-4E60-8B06-1760917C8B80"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IToastNotification {
        [return: MarshalAs(UnmanagedType.IUnknown)] object get_Content();
        /// <summary>
        /// These placeholder signatures keep add_Activated in its correct vtable slot. They are not
        /// called.
        /// </summary>
        void put_ExpirationTime(IntPtr value);
        IntPtr get_ExpirationTime();
        long add_Dismissed(IntPtr handler);
        void remove_Dismissed(long token);
        long add_Activated(IActivatedHandler handler);
        void remove_Activated(long token);
    }

    [ComImport, Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IToastNotificationManagerStatics {
        IToastNotifier CreateToastNotifier();
        IToastNotifier CreateToastNotifierWithId([MarshalAs(UnmanagedType.HString)] string applicationId);
    }

    [ComImport, Guid("E3BF92F3-C197-436F-8265-0625824F8DAC"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IToastActivatedEventArgs {
        [return: MarshalAs(UnmanagedType.HString)] string get_Arguments();
    }

    /// <summary>
    /// A plain IUnknown event-handler interface whose Invoke receives the notification and its
    /// activation arguments.
    /// </summary>
    [ComImport, Guid("AB54DE2D-97D9-5528-B6AD-105AFE156530"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivatedHandler {
        void Invoke([MarshalAs(UnmanagedType.IUnknown)] object sender, [MarshalAs(UnmanagedType.IUnknown)] object args);
    }
}
