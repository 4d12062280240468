using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Text.RegularExpressions;

public static class AppLanguage {
  private sealed class TextState {
    internal string Source;
    internal string Rendered;
    internal bool Updating;
  }
  private sealed class ControlState {
    internal TextState Text = new TextState();
    internal TextState Name = new TextState();
    internal TextState Description = new TextState();
  }
  private static readonly ConditionalWeakTable<Control, ControlState> tracked = new ConditionalWeakTable<Control, ControlState>();
  private static readonly ConditionalWeakTable<Control, TextState> tips = new ConditionalWeakTable<Control, TextState>();
  private static readonly ConditionalWeakTable<ColumnHeader, TextState> columns = new ConditionalWeakTable<ColumnHeader, TextState>();
  private static readonly ConditionalWeakTable<ListViewItem.ListViewSubItem, TextState> cells = new ConditionalWeakTable<ListViewItem.ListViewSubItem, TextState>();
  private static readonly List<WeakReference> roots = new List<WeakReference>();
  private static readonly object englishGate = new object();
  private static readonly Dictionary<string, string> registered = new Dictionary<string, string>(StringComparer.Ordinal);
  private static readonly Regex protectedText = new Regex(@"https?://[^\s]+|(?:[A-Za-z]:\\|\\\\|HKEY_[A-Z_]+\\|HK(?:LM|CU)\\)[^\r\n\t]*", RegexOptions.Compiled);
  public sealed class LanguageInfo {
    public string Code;
    public string Name;
  }
  public static readonly LanguageInfo[] Available = new LanguageInfo[]{
    new LanguageInfo{Code="pt-BR", Name="Português (Brasil)"},
    new LanguageInfo{Code="en", Name="English"},
    new LanguageInfo{Code="es", Name="Español"},
    new LanguageInfo{Code="fr", Name="Français"},
    new LanguageInfo{Code="de", Name="Deutsch"},
    new LanguageInfo{Code="ru", Name="Русский"}};
  private static string current = "pt-BR";
  // English translations are read from the embedded Localization en.json
  // resource on first need. The Portuguese interface never loads them.
  private static Dictionary<string, string> english;
  public static event EventHandler Changed;
  private static Dictionary<string, string> English {
    get {
      lock (englishGate) {
        if (english == null) {
          Dictionary<string, string> loaded = ReadResource("en");
          // Source strings added since the pack was generated are registered
          // and become their own translation. Merging them in, and only then
          // handing the table out, keeps readers from seeing a half filled one.
          foreach (KeyValuePair<string, string> pair in registered)
            if (!loaded.ContainsKey(pair.Key)) loaded[pair.Key] = pair.Value;
          registered.Clear();
          english = loaded;
        }
        return english;
      }
    }
  }
  // The load and the publication happen together, under the packs lock, so a
  // reader sees either the whole pack or none of it.
  private static Pack PackFor(string code) {
    lock (packs) {
      Pack pack;
      if (!packs.TryGetValue(code, out pack)) { pack = new Pack(ReadResource(code)); packs[code] = pack; }
      return pack;
    }
  }
  public static string Current { get { return current; } }
  public static bool Foreign { get { return current != "pt-BR"; } }

  public static string Pick(bool inEnglish, string pt, string english) {
    if (!inEnglish) return pt;
    if (current == "pt-BR" || current == "en" || String.IsNullOrEmpty(pt)) return english;
    string core = pt.Trim();
    if (core.Length == 0) return english;
    // Leading and trailing whitespace is cut off before the lookup and put back afterwards. For
    // example, "  Salvar " keeps its two leading spaces and one trailing space around the
    // translated core.
    string leading = pt.Substring(0, pt.Length - pt.TrimStart().Length);
    string trailing = pt.Substring(pt.TrimEnd().Length);
    Pack pack = PackFor(current);
    lock (pack) {
      string exact;
      // If the Portuguese text is missing from the pack, the English text is tried as a key,
      // because packs may be keyed by either.
      if (pack.Map.TryGetValue(core, out exact)
          || (english != null && english.Trim().Length > 0 && pack.Map.TryGetValue(english.Trim(), out exact)))
        return leading + exact.Trim() + trailing;
    }
    return english;
  }
  internal static bool Knows(string text) {
    if (String.IsNullOrEmpty(text)) return false;
    // Portuguese is the source language, so every text counts as known.
    if (current == "pt-BR") return true;
    // Both the trimmed and the raw text are tried, since English keys are not trimmed the way pack
    // keys are.
    if (current == "en") { lock (englishGate) { Dictionary<string, string> d = English; return d.ContainsKey(text.Trim()) || d.ContainsKey(text); } }
    Pack pack = PackFor(current);
    lock (pack) { return pack.Map.ContainsKey(text.Trim()); }
  }
  public static string Format(bool inEnglish, string pt, string english, params object[] args) {
    string pattern = Pick(inEnglish, pt, english);
    // A translated pattern may carry placeholders that do not match args.
    try { return String.Format(pattern, args); }
    catch (FormatException) {
      // The fallback has to match the pair it came from. Returning it unformatted
      // left "{0}" placeholders on screen whenever a pack translation was broken.
      try { return String.Format(inEnglish ? english : pt, args); }
      catch (FormatException) { return inEnglish ? english : pt; }
    }
  }
  // Culture follows the interface language, not the Windows one.
  public static CultureInfo Culture {
    get {
      // Any code without a mapping falls back to pt-BR.
      string name = current == "en" ? "en-US" : current == "es" ? "es-ES" : current == "fr" ? "fr-FR" : current == "de" ? "de-DE" : current == "ru" ? "ru-RU" : "pt-BR";
      try { return CultureInfo.GetCultureInfo(name); }
      catch { return CultureInfo.InvariantCulture; }
    }
  }
  public static string HtmlCode { get { return current; } }

  // A short "day Month" stamp that follows the interface language.
  public static string ShortDate(DateTime when, bool inEnglish) {
    if (!inEnglish) return when.ToString("d 'de' MMM", CultureInfo.GetCultureInfo("pt-BR"));
    // Portuguese with inEnglish set, and English, both use the US month-first form, for example
    // "Mar 5".
    if (current == "en" || current == "pt-BR") return when.ToString("MMM d", CultureInfo.GetCultureInfo("en-US"));
    CultureInfo culture = Culture;
    // German puts a period after the day, as in "5. März". The other languages use "5 mars".
    return when.ToString(current == "de" ? "d. MMM" : "d MMM", culture);
  }
  public static int IndexOf(string code) {
    for (int i = 0; i < Available.Length; i++) if (Available[i].Code == code) return i;
    // An unknown code maps to index 0, which is pt-BR.
    return 0;
  }
  public static string PreferencePath { get { return Path.Combine(App.DataRoot, "language.json"); } }

  public static int TranslationCount { get { lock (englishGate) { return English.Count; } } }
  public static string Normalize(string language) {
    string lower = (language ?? "").Trim().ToLowerInvariant();
    foreach (LanguageInfo item in Available)
      if (item.Code != "pt-BR" && (lower == item.Code || lower.StartsWith(item.Code + "-", StringComparison.Ordinal))) return item.Code;
    return "pt-BR";
  }
  public static void Load() {
    try {
      // Only the saved choice is read here; the pack is loaded when a
      // translation is first needed.
      string saved = Saved();
      if (saved != null) SetLanguage(saved, false);
    } catch { current = "pt-BR"; }
  }
  static string Saved() {
    if (!File.Exists(PreferencePath)) return null;
    Dictionary<string, string> settings = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(PreferencePath, Encoding.UTF8));
    string language;
    return settings == null || !settings.TryGetValue("Language", out language) ? null : language;
  }
  // Pulls the pack in on a background thread shortly after start, so the first
  // window that needs a translation does not wait for it. The thread only ever
  // publishes a finished pack; it never builds the forms.
  internal static void WarmUp() {
    string code;
    // No saved file, or a file that cannot be read, gives null, which Normalize turns into pt-BR,
    // and then nothing is loaded.
    try { code = Normalize(Saved()); } catch { return; }
    if (code == "pt-BR") return;
    // The English table and its phrase index are always built, because every other language falls
    // back to English.
    ThreadPool.QueueUserWorkItem(_ => { try { if (code != "en") PackFor(code); lock (englishGate) EnsurePhrases(); } catch { } });
  }
  public static void SetLanguage(string language) {
    SetLanguage(language, true);
  }
  public static void SetLanguage(string language, bool persist) {
    string normalized = Normalize(language);
    if (persist) {
      Directory.CreateDirectory(App.DataRoot);
      // The choice is written before current changes, so a failed write throws and leaves the
      // language as it was.
      AtomicStore.Write(PreferencePath, new JavaScriptSerializer().Serialize(new Dictionary<string, string>{{"Language", normalized}}));
    }
    current = normalized;
    // Iterates a copy, because dead references are removed from roots during the loop.
    foreach (WeakReference reference in roots.ToArray()) {
      Control root = reference.Target as Control;
      if (root == null || root.IsDisposed) { roots.Remove(reference); continue; }
      // A window owned by another thread is updated on that thread, because controls may only be
      // touched from the thread that created them.
      if (root.InvokeRequired) root.BeginInvoke((Action)(()=>Apply(root)));
      else Apply(root);
    }
    if (Changed != null) Changed(null, EventArgs.Empty);
  }

  // The resources are embedded and the manifest stream is checked before
  // anything is read from it. One that is missing or broken comes back empty
  // rather than throwing, so a build packaged without them still starts.
  static Dictionary<string,string> ReadResource(string language) {
    try {
      Assembly assembly = Assembly.GetExecutingAssembly();
      using (Stream stream = assembly.GetManifestResourceStream("BelmeLix.Localization." + language + ".json")) {
        if (stream == null) return new Dictionary<string,string>(StringComparer.Ordinal);
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
          // The size limit is raised above the serializer's default so that large packs can be
          // read.
          Dictionary<string,string> loaded = new JavaScriptSerializer{MaxJsonLength = 4194304}.Deserialize<Dictionary<string,string>>(reader.ReadToEnd());
          return loaded ?? new Dictionary<string,string>(StringComparer.Ordinal);
        }
      }
    } catch { return new Dictionary<string,string>(StringComparer.Ordinal); }
  }
  // Longest first, grouped by the first three characters. Sorting on the way
  // in means matching never rescans more entries than that group holds.
  static Dictionary<string,string[]> BuildPhrases(Dictionary<string,string> map) {
    // Keys shorter than three characters cannot be grouped by a three character prefix, and keys
    // that map to themselves would translate to the same text, so both are left out.
    string[] keys = map.Keys.Where(k => k.Length >= 3 && k != map[k] && !String.IsNullOrWhiteSpace(k)).ToArray();
    return keys.GroupBy(k => k.Substring(0, 3), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
  }
  static void EnsurePhrases() {
    Dictionary<string,string> map = English;
    // Rebuilt when the map grows, since Register adds entries after the first build. Clearing
    // rendered drops results computed without the new phrases.
    if (phrases == null || phraseCount != map.Count) { phrases = BuildPhrases(map); phraseCount = map.Count; rendered.Clear(); }
  }
  static bool WordChar(char c) { return Char.IsLetter(c) || Char.IsNumber(c) || c == '_' || c == '-'; }

  // Whether source already has a translation.
  public static bool HasTranslation(string source) {
    if (source == null) return false;
    lock (englishGate) return English.ContainsKey(source);
  }
  // Adds a translation by source text. Writes into the map once it has been
  // built, and into a separate bag before that (merged in the first time the
  // map is read) so registering never trusts a lazily initialised table.
  internal static void Register(string source, string translated) {
    if (String.IsNullOrEmpty(source) || String.IsNullOrEmpty(translated)) return;
    lock (englishGate) {
      // Before the English table exists, entries go into registered. The English getter merges
      // them in when it first loads. Existing keys are never replaced.
      Dictionary<string, string> map = english ?? registered;
      if (!map.ContainsKey(source)) map[source] = translated;
    }
  }
  internal static bool LooksLikeFileName(string text) {
    // A dot at position 0 does not count, so dotfiles are not treated as file names.
    return text != null && text.IndexOf('.') > 0 && fileName.IsMatch(text.Trim());
  }

  // Translates source into the chosen language. A file name that no
  // translation includes renders as written.
  public static string T(string source) {
    // Portuguese is the source language, so it passes through unchanged.
    if (String.IsNullOrEmpty(source) || current == "pt-BR") return source;
    // A name that is not in a pack stays as written.
    if (LooksLikeFileName(source)) return ExactFileName(source);
    if (current != "en") return TranslateOther(PackFor(current), source);
    return TranslateEnglish(source);
  }
  // The pack to the current language is read under its own lock so several
  // windows can translate at the same time without racing.
  static string TranslateOther(Pack pack, string source) {
    string exact;
    lock (pack) { if (pack.Map.TryGetValue(source, out exact)) return exact; if (pack.Rendered.TryGetValue(source, out exact)) return exact; StringBuilder result = new StringBuilder(source.Length + 16), rest = new StringBuilder(source.Length); int position = 0; bool changed = false;
      foreach (Match match in protectedText.Matches(source)) { changed |= TranslateText(pack.Phrases, pack.Map, source, position, match.Index, result, rest); result.Append(match.Value); position = match.Index + match.Length; }
      changed |= TranslateText(pack.Phrases, pack.Map, source, position, source.Length, result, rest);
      string leftover = rest.ToString();
      // A result is kept only if at least one phrase matched and neither Portuguese nor English
      // words remain in the untranslated text. Otherwise null sends the source to the English
      // pass.
      exact = changed && !portugueseLeft.IsMatch(leftover) && !englishLeft.IsMatch(leftover) ? result.ToString() : null; }
    // English is the fallback here, so anything it cannot do is still put out
    // in English rather than in Portuguese.
    if (exact == null) exact = TranslateEnglish(source);
    // The cache is cleared wholesale once it passes 20000 entries, so it stays bounded at the cost
    // of recomputing.
    lock (pack) { if (pack.Rendered.Count > 20000) pack.Rendered.Clear(); pack.Rendered[source] = exact; }
    return exact;
  }
  static readonly Regex fileName = new Regex(@"^[^\r\n\\/:*?""<>|]{1,200}\.(bat|reg|exe|txt|pow|zip|rar|7z|url|cfg|ini|dll|xml|msi|ps1|cmd|lnk|ico|config|sys|bak|json|md|nip|cab|inf)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
  static string ExactFileName(string source) {
    string translated;
    if (current != "en") { Pack pack = PackFor(current); lock (pack) if (pack.Map.TryGetValue(source, out translated)) return translated; }
    lock (englishGate) if (English.TryGetValue(source, out translated)) return translated;
    return source;
  }
  static string TranslateEnglish(string source) {
    lock (englishGate) {
      string translated;
      if (English.TryGetValue(source, out translated)) return translated;
      EnsurePhrases();
      if (rendered.TryGetValue(source, out translated)) return translated;
      StringBuilder result = new StringBuilder(source.Length + 16);
      int position = 0; bool changed = false, leftover = false;
      // Protected pieces (links, paths, registry keys) go through untouched;
      // only the text between them is translated.
      foreach (Match match in protectedText.Matches(source)) {
        TranslatePiece(source, position, match.Index, result, ref changed, ref leftover);
        result.Append(match.Value);
        position = match.Index + match.Length;
      }
      TranslatePiece(source, position, source.Length, result, ref changed, ref leftover);
      // Falls back to the untranslated source when nothing matched or Portuguese remains, rather
      // than handing out a mixed sentence.
      translated = changed && !leftover ? result.ToString() : source;
      if (rendered.Count > 20000) rendered.Clear();
      rendered[source] = translated;
      return translated;
    }
  }
  // Translates one stretch of text and notes whether Portuguese was left in it.
  static void TranslatePiece(string source, int start, int end, StringBuilder result, ref bool changed, ref bool leftover) {
    int from = result.Length;
    bool done = TranslateText(source, start, end, result);
    changed |= done;
    // Only the text appended for this stretch is checked, so protected paths and URLs never count
    // as leftover Portuguese.
    if (!leftover && portugueseLeft.IsMatch(result.ToString(from, result.Length - from))) leftover = true;
  }
  static bool TranslateText(string source, int start, int end, StringBuilder result) {
    // The English pass tracks leftovers per stretch, so it needs no rest buffer.
    return TranslateText(phrases, english, source, start, end, result, null);
  }
  /// <summary>
  /// Scans source[start, end) and appends the translation to result. A phrase matches only at a
  /// word start and must end at end or before a non-word character, so "Pasta" never matches inside
  /// "Pastas". The first hit in a group is the longest one that fits, so longer phrases win over
  /// their prefixes.
  /// </summary>
  static bool TranslateText(Dictionary<string, string[]> index, Dictionary<string, string> map, string source, int start, int end, StringBuilder result, StringBuilder rest) {
    int position = start; bool translated = false;
    while (position < end) {
      if (position + 3 <= end && (position == start || !WordChar(source[position - 1]))) {
        string[] candidates;
        if (index.TryGetValue(source.Substring(position, 3), out candidates)) {
          string best = null;
          // Candidates run longest first, so breaking on the first full match takes the longest
          // phrase that fits.
          foreach (string candidate in candidates) { int finish = position + candidate.Length; if (finish <= end && String.CompareOrdinal(source, position, candidate, 0, candidate.Length) == 0 && (finish >= end || !WordChar(source[finish]))) { best = candidate; break; } }
          if (best != null) {
            result.Append(map[best]);
            // A translated phrase leaves a single space in rest, so only untranslated text reaches
            // the leftover checks.
            if (rest != null) rest.Append(' ');
            position += best.Length; translated = true; continue;
          }
        }
      }
      result.Append(source[position]);
      if (rest != null) rest.Append(source[position]);
      position++;
    }
    return translated;
  }
  static string Render(TextState state, string value) {
    // A new Source is taken only when the control's text differs from what was last rendered.
    // Re-rendering our own output would otherwise translate a translation, and switching back to
    // Portuguese would lose the original.
    if (state.Source == null || value != state.Rendered) state.Source = value;
    state.Rendered = StreamerMode.Active ? StreamerMode.Mask(T(state.Source)) : T(state.Source);
    return state.Rendered;
  }
  public static void Apply(Control root) {
    if (root == null || root.IsDisposed) return;
    // Only top-level controls are remembered, so SetLanguage can walk each open window once.
    // Children are reached through ApplyTree.
    if (!roots.Any(r => Object.ReferenceEquals(r.Target, root)) && root.Parent == null) roots.Add(new WeakReference(root));
    ApplyTree(root);
  }
  static bool LocalizeText(Control control) {
    TextBoxBase text = control as TextBoxBase;
    if (text != null) return text.ReadOnly;
    ComboBox combo = control as ComboBox;
    if (combo != null) return false;
    ListBox list = control as ListBox;
    if (list != null) return false;
    UpDownBase upDown = control as UpDownBase;
    if (upDown != null) return false;
    UpDownBase inside = control.Parent as UpDownBase;
    if (inside != null) return false;
    return true;
  }
  static void ApplyTree(Control control) {
    if (control.IsDisposed) return;
    ControlState state;
    // Handlers are attached once per control, on first sight, so repeated Apply calls do not stack
    // them.
    if (!tracked.TryGetValue(control, out state)) { state = new ControlState(); tracked.Add(control, state); control.TextChanged += TextChanged; control.ControlAdded += ChildAdded; control.VisibleChanged += VisibleChanged; }
    ApplyOne(control, state);
    foreach (Control child in control.Controls) ApplyTree(child);
  }
  static void TextChanged(object sender, EventArgs args) {
    Control control = sender as Control;
    ControlState state;
    if (control != null && tracked.TryGetValue(control, out state) && !state.Text.Updating) ApplyOne(control, state);
  }
  static void ChildAdded(object sender, ControlEventArgs args) { ApplyTree(args.Control); }
  static void VisibleChanged(object sender, EventArgs args) { Control control = sender as Control; if (control != null && control.Visible) ApplyTree(control); }
  static void ApplyOne(Control control, ControlState state) {
    // Setting control.Text raises TextChanged, which calls back here. The flag stops that from
    // recursing.
    if (state.Text.Updating) return;
    state.Text.Updating = true;
    try {
      // Editable text boxes, combo boxes, list boxes and up-down controls hold user data, so their
      // text is left alone.
      if (LocalizeText(control)) { string value = Render(state.Text, control.Text); if (control.Text != value) control.Text = value; }
      if (control.AccessibleName != null) control.AccessibleName = Render(state.Name, control.AccessibleName);
      if (control.AccessibleDescription != null) control.AccessibleDescription = Render(state.Description, control.AccessibleDescription);
      // Column headers and list cells are not visible children, so a listview never
      // raised a TextChanged and its own titles stayed in Portuguese.
      ListView list = control as ListView;
      if (list != null) {
        // Columns and cells have no TextChanged event, so they are re-rendered on every pass over
        // their ListView.
        foreach (ColumnHeader column in list.Columns) { TextState text = columns.GetOrCreateValue(column); column.Text = Render(text, column.Text); }
        foreach (ListViewItem row in list.Items) foreach (ListViewItem.ListViewSubItem cell in row.SubItems) { TextState text = cells.GetOrCreateValue(cell); cell.Text = Render(text, cell.Text); }
      }
      control.Invalidate();
    } finally { state.Text.Updating = false; }
  }
  public static void ApplyToolTip(ToolTip tooltip, Control control, string original) {
    if (tooltip == null || control == null) return;
    string value = Render(tips.GetOrCreateValue(control), original);
    // The tooltip is set only when its text differs, so re-applying does not reset it needlessly.
    if (tooltip.GetToolTip(control) != value) tooltip.SetToolTip(control, value);
  }
  public static Control CreateLanguagePicker(Action<string> changed) {
    FlowLayoutPanel row = new FlowLayoutPanel{AutoSize=true, WrapContents=false, Name="language-settings", Margin=new Padding(0,8,0,8)};
    Label label = new Label{AutoSize=true, Text="Idioma", Margin=new Padding(0,8,14,0)};
    DalbedexDropdown picker = new DalbedexDropdown{DropDownStyle=ComboBoxStyle.DropDownList, Width=220, Name="language-picker", AccessibleName="Idioma"};
    foreach (LanguageInfo item in Available) picker.Items.Add(item.Name);
    picker.SelectedIndex = IndexOf(current);
    picker.SelectedIndexChanged += delegate {
      if (picker.SelectedIndex < 0) return;
      string code = Available[picker.SelectedIndex].Code;
      // The synchronize handler sets SelectedIndex, which raises this event again. Returning early
      // here stops that from saving and re-applying a second time.
      if (code == Current) return;
      SetLanguage(code);
      if (changed != null) changed(code);
    };
    // Keeps the picker in step when the language is changed anywhere else,
    // such as from another window.
    EventHandler synchronize = delegate { if (!picker.IsDisposed) picker.SelectedIndex = IndexOf(current); };
    Changed += synchronize;
    // Changed is static, so the handler is removed when the row is disposed. Otherwise it would
    // keep the picker alive.
    row.Disposed += delegate { Changed -= synchronize; };
    row.Controls.Add(label); row.Controls.Add(picker);
    // The label and accessible name start in Portuguese and are translated here like any other
    // control.
    Apply(row);
    return row;
  }
  // One language's translations, with its phrase index and a cache of
  // rendered text.
  private sealed class Pack {
    internal readonly Dictionary<string, string> Map;
    internal readonly Dictionary<string, string[]> Phrases;
    internal readonly Dictionary<string, string> Rendered = new Dictionary<string, string>(StringComparer.Ordinal);
    internal Pack(Dictionary<string, string> map) {
      Map = map; Phrases = BuildPhrases(map);
      foreach (string key in map.Keys.ToArray()) {
        string trimmed = key.Trim(), value = map[key];
        // Adds a trimmed copy of each key that has surrounding whitespace, so Pick and Knows,
        // which look up trimmed text, still find it. Existing trimmed keys are never overwritten.
        // Phrases is built before this loop, so the copies never enter the phrase index.
        if (trimmed.Length > 0 && trimmed.Length < key.Length && value != null && !map.ContainsKey(trimmed)) map[trimmed] = value.Trim();
      }
    }
  }
  static readonly Dictionary<string, Pack> packs = new Dictionary<string, Pack>(StringComparer.Ordinal);

  // Catches Portuguese left over after the phrase pass, so a half translated
  // sentence is not handed out as a translation.
  static readonly Regex portugueseLeft = new Regex(@"[ãõçáéíóúâêôàÃÕÇÁÉÍÓÚÂÊÔÀ]|\b(de|da|dos|das|nao|para|com|uma|pelo|pela|sem|quando|que|em|ou|ao|aos|nos|nas|seu|sua|seus|suas|foi)\b|\s(e|o|na|um)\s|\bdo\s+(Windows|PC|sistema|app|jogo|usuário|usuario|disco|Registro|computador|monitor|roteador|Explorer|Defender|perfil|processador|driver|Discord|chip)\b|\b(mostrar|ferramenta|ferramentas|arquivos|originais|auditado|letra|quadros|lentos|desempenho|ligado|desligado|janela|janelas|barra|busca|reduzir|desativar|ativar|abrir|limpar|salvar|marcar|todos|todas|nenhum|nenhuma|ainda|sempre|apenas|cada|outro|outra|deste|desta|este|esta|isso|pasta|pastas|tela|rede|consultado|consultada|conferido|conferidos|aplicado|aplicados|detectado|detectada|encontrado|encontrada|ativado|desativado|alterado|alterados)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  // Catches English left over after a pass in another language; such text
  // falls back to the English translation.
  static readonly Regex englishLeft = new Regex(@"\b(the|and|of|to|is|are|was|were|with|without|for|from|your|you|on|in|at|by|this|that|these|when|not|or|it|its|be|been|has|have|will|can|all|each|more|than|then|after|before|while|only|also|now|off|out|up)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  static Dictionary<string, string[]> phrases;
  // Count of phrases the index was built from. It is keyed on this rather than on
  // a flat flag because registered translations add to the dictionary after the
  // index was first built.
  static int phraseCount = -1;
  static readonly Dictionary<string, string> rendered = new Dictionary<string, string>(StringComparer.Ordinal);
}
