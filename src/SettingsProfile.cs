/*
 * Turns this machine's on/off feature settings into a shareable text code and back, and builds and
 * reads the dictionary that BackupFile wraps. Customized reads which portable settings differ from
 * the Windows default. ToCode turns them into JSON, compresses it and encodes it behind a prefix,
 * and FromCode reverses each step while validating. Plan sorts the decoded entries against a
 * resolver, a compatibility check and a reader, and changes nothing. Backup and Preferences build
 * the backup dictionary. BackupEntries, BackupProfiles and BackupPreferences read it back after
 * BackupFile.Read has accepted it, and ApplyPreferences writes only whitelisted preferences, and
 * only values within range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Text;


/// <summary>Um ajuste gravado num código de perfil: a Id do recurso mais o valor.</summary>
public class ProfileEntry
{
    /// <summary>
    /// These names match the "id" and "ligado" keys that Backup writes and that BackupEntries and
    /// BackupFile.Read check for.
    /// </summary>
    public string id { get; set; }
    public bool ligado { get; set; }
}

/// <summary>Resultado de uma importação: o que pegou, o que já estava igual e o que foi pulado.</summary>
internal class ProfileImport
{
    /// <summary>
    /// Plan fills these counters. Each entry lands in exactly one of them or in Stage.
    /// </summary>
    public int Already;
    public int Unknown;
    public int Incompatible;
    /// <summary>
    /// Each staged item is a feature paired with the value it should be switched to.
    /// </summary>
    public List<Tuple<FeatureDefinition, bool>> Stage = new List<Tuple<FeatureDefinition, bool>>();
}

/// <summary>
/// Perfis de configuração: montar um perfil e compartilhar com outros.
/// Testadores e suporte podem trocar a configuração toda por um código de
/// texto, sem arquivo.
///
/// Só entram no código os recursos ligar/desligar, fora da categoria
/// "Recursos do Windows", que estejam ajustados e divergindo do padrão do
/// Windows.
/// </summary>
internal static class SettingsProfile
{
    /// <summary>
    /// FromCode compares this prefix ordinally after stripping whitespace, and the trailing "1"
    /// goes with the "f": 1 field inside the payload.
    /// </summary>
    internal const string CodePrefix = "DALBEDEX1.";
    /// <summary>
    /// Caps the whole code, prefix included, after whitespace is removed.
    /// </summary>
    internal const int MaxCode = 65536;
    /// <summary>
    /// One cap shared by code entries, the backup's "ajustes" count checked in BackupFile.Read, and
    /// each saved profile's id list.
    /// </summary>
    internal const int MaxEntries = 3000;

    /// <summary>
    /// A whitelist looked up by reflection on ProductPreferences. A name with no matching property
    /// is skipped, not reported.
    /// </summary>
    internal static readonly string[] PreferenceKeys = new[]
    {
        "AutoGameMode", "GameBoostPower", "GameBoostServices", "GameBoostTimer",
        "HealthAlerts", "AlertCpu", "AlertGpu", "Compact", "CleanupAgeDays",
        "MemoryIntervalMinutes", "TrayOnClose", "MinimizeToTray", "MatchReport",
        "WeeklyMaintenance", "MaintenanceDay", "MaintenanceHour", "WeeklyRestorePoint",
        "QuietMode", "LightTheme", "FontScale", "StreamMode", "Hotkeys", "TrayTemps",
        "WifiGamer", "AutoRam", "SuspiciousAlerts", "Widget", "GameCores",
        "BackgroundUpdate", "DriverCheck",
    };

    /// <summary>Portátil = ligar/desligar fora da categoria "Recursos do Windows".</summary>
    internal static bool Portable(FeatureDefinition f)
    {
        return f.IsBoolean && f.Category != "Recursos do Windows";
    }

    /// <summary>
    /// Lê, na máquina e como estão AGORA, quais ajustes portáteis divergem do
    /// padrão do Windows.
    /// </summary>
    internal static List<ProfileEntry> Customized(IEnumerable<FeatureDefinition> features, Func<FeatureDefinition, FeatureReading> read)
    {
        var found = new List<ProfileEntry>();
        // Features that cannot be read are skipped rather than stopping the export.
        foreach (var f in features.Where(Portable))
        {
            FeatureReading r;
            try { r = read(f); } catch { continue; }
            if (r == null || r.CurrentState == null) continue;
            // Only settings the reader reports as definitely customized count. Default, unknown
            // and partial states are left out.
            if (r.State == FeatureState.WindowsDefault || r.State == FeatureState.Unknown || r.State == FeatureState.Partial) continue;
            // A setting already at the Windows default adds nothing. If DefaultOn is true and the
            // setting is currently on, it is skipped.
            if (r.CurrentState.Value == f.Setting.DefaultOn) continue;
            found.Add(new ProfileEntry { id = f.FeatureId, ligado = r.CurrentState.Value });
        }
        // Sorting ordinally means the same set of settings always produces the same code.
        return found.OrderBy(e => e.id, StringComparer.Ordinal).ToList();
    }

    internal static string ToCode(List<ProfileEntry> entries)
    {
        var payload = new Dictionary<string, object>
        {
            { "f", 1 },
            { "a", entries.Select(e => new object[] { e.id, e.ligado ? 1 : 0 }).ToArray() },
        };
        var raw = System.Text.Encoding.UTF8.GetBytes(App.Json.Serialize(payload));
        using (var ms = new System.IO.MemoryStream())
        {
            // leaveOpen keeps ms usable once ds is disposed. Disposing ds flushes the last
            // compressed block, and that must happen before ToArray.
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            {
                ds.Write(raw, 0, raw.Length);
            }
            // Padding is dropped and '+' and '/' are swapped for '-' and '_', so after the prefix
            // the code holds only letters, digits, '-' and '_'.
            return CodePrefix + Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>Decodifica um código. Lança FormatException em português do Brasil se não for um código válido.</summary>
    internal static List<ProfileEntry> FromCode(string code)
    {
        // All whitespace is removed, so a code that was wrapped or indented when pasted still
        // decodes.
        var clean = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!clean.StartsWith(CodePrefix, StringComparison.Ordinal))
            throw new FormatException("Este não é um código de perfil do BelmeLix (começa com DALBEDEX1.).");
        if (clean.Length > MaxCode) throw new FormatException("Código grande demais.");
        var b64 = clean.Substring(CodePrefix.Length).Replace('-', '+').Replace('_', '/');
        // Restores the padding dropped by ToCode. A length of 10 gets (4 - 2) % 4 = 2 '=' and
        // becomes 12, and a length of 12 gets none.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        byte[] raw;
        try { raw = Convert.FromBase64String(b64); } catch { throw new FormatException("Código incompleto ou alterado: copie de novo, inteiro."); }
        string json;
        try
        {
            using (var ds = new System.IO.Compression.DeflateStream(new System.IO.MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress))
            using (var outMs = new System.IO.MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    outMs.Write(buf, 0, n);
                    // Checked after each 8 KiB chunk, so decompression stops just past 1 MiB of
                    // output instead of inflating a tiny code without limit.
                    if (outMs.Length > 1048576) throw new FormatException("Código grande demais.");
                }
                json = System.Text.Encoding.UTF8.GetString(outMs.ToArray());
            }
        }
        catch (FormatException) { throw; }
        catch { throw new FormatException("Código incompleto ou alterado: copie de novo, inteiro."); }
        Dictionary<string, object> d;
        try { d = App.Json.Deserialize<Dictionary<string, object>>(json); } catch { d = null; }
        object fv, av;
        // Comparing the text form accepts the version whether the JSON reader returns it as a
        // number or a string.
        if (d == null || !d.TryGetValue("f", out fv) || Convert.ToString(fv) != "1"
            || !d.TryGetValue("a", out av) || !(av is System.Collections.IEnumerable))
            throw new FormatException("Código de uma versão do app que esta não entende.");
        var list = new List<ProfileEntry>();
        foreach (var it in (System.Collections.IEnumerable)av)
        {
            var row = it as System.Collections.IList;
            if (row == null || row.Count != 2 || !(row[0] is string))
                throw new FormatException("Código alterado: um dos ajustes não é válido.");
            var id = (string)row[0];
            // Through its text form, a numeric 1 or 0 passes, while a boolean true becomes "True"
            // and is rejected.
            var val = Convert.ToString(row[1]);
            if (id.Length == 0 || id.Length > 120 || (val != "0" && val != "1"))
                throw new FormatException("Código alterado: um dos ajustes não é válido.");
            // Only distinct ids count toward the cap, because duplicates are never added.
            if (list.Count >= MaxEntries) throw new FormatException("Código grande demais.");
            // When an id repeats, the first value wins.
            if (!list.Any(e => e.id == id)) list.Add(new ProfileEntry { id = id, ligado = val == "1" });
        }
        return list;
    }

    /// <summary>
    /// Classifica cada ajuste do código: já igual, fora da versão, não serve
    /// aqui, ou o que de fato vai ser aplicado. Não altera nada.
    /// </summary>
    internal static ProfileImport Plan(IEnumerable<ProfileEntry> entries, Func<string, FeatureDefinition> resolve, Func<FeatureDefinition, string> incompatible, Func<FeatureDefinition, FeatureReading> read)
    {
        var imp = new ProfileImport();
        foreach (var e in entries)
        {
            FeatureDefinition f = null;
            try { f = resolve(e.id); } catch { }
            // The resolved feature must carry exactly this id and still be portable. Otherwise the
            // entry counts as unknown.
            if (f == null || !Portable(f) || f.FeatureId != e.id)
            {
                imp.Unknown++;
                continue;
            }
            // Any non-null text from the check marks the feature as unusable on this machine.
            if (incompatible(f) != null)
            {
                imp.Incompatible++;
                continue;
            }
            FeatureReading r = null;
            try { r = read(f); } catch { }
            // If reading fails or the state is unknown, the entry is staged instead of being
            // counted as already applied.
            if (r != null && r.CurrentState != null && r.CurrentState.Value == e.ligado)
            {
                imp.Already++;
                continue;
            }
            imp.Stage.Add(Tuple.Create(f, e.ligado));
        }
        return imp;
    }

    /// <summary>
    /// Only bool and int values are copied, so any other property type on a listed key is left out
    /// of the backup.
    /// </summary>
    internal static Dictionary<string, object> Preferences(ProductPreferences p)
    {
        var d = new Dictionary<string, object>();
        foreach (var key in PreferenceKeys)
        {
            var pi = typeof(ProductPreferences).GetProperty(key);
            if (pi == null) continue;
            var v = pi.GetValue(p, null);
            if (v is bool || v is int) d[key] = v;
        }
        return d;
    }

    /// <summary>Aplica as preferências. Devolve quantas pegaram; chaves fora da lista branca e valores fora da faixa são ignorados.</summary>
    internal static int ApplyPreferences(ProductPreferences p, Dictionary<string, object> values)
    {
        var done = 0;
        if (values == null) return 0;
        foreach (var key in PreferenceKeys)
        {
            object raw;
            // A missing or null key leaves that preference unchanged and uncounted.
            if (!values.TryGetValue(key, out raw) || raw == null) continue;
            var pi = typeof(ProductPreferences).GetProperty(key);
            if (pi == null) continue;
            // A type mismatch, such as the string "true" for a bool property, is ignored silently.
            if (pi.PropertyType == typeof(bool) && raw is bool)
            {
                pi.SetValue(p, raw, null);
                done++;
            }
            else if (pi.PropertyType == typeof(int) && (raw is int || raw is long))
            {
                var n = Convert.ToInt32(raw);
                var rng = Range(key);
                // AlertCpu = 90 is applied and counted, while 80 falls below 85, so it is skipped
                // and does not raise the count.
                if (n >= rng[0] && n <= rng[1])
                {
                    pi.SetValue(p, n, null);
                    done++;
                }
            }
        }
        return done;
    }

    static int[] Range(string key)
    {
        switch (key)
        {
            case "AlertCpu": return new[] { 85, 100 };
            case "AlertGpu": return new[] { 75, 90 };
            case "CleanupAgeDays": return new[] { 1, 365 };
            case "MemoryIntervalMinutes": return new[] { 1, 240 };
            case "MaintenanceDay": return new[] { 0, 6 };
            case "MaintenanceHour": return new[] { 0, 23 };
            // Keys without a listed range accept any int.
            default: return new[] { int.MinValue, int.MaxValue };
        }
    }

    // BACKUP COMPLETO: exportar as configurações e importar depois, tal
    // como está. Diferente do código de perfil, que existe pra compartilhar um
    // conjunto pronto, o backup leva também os perfis salvos e as preferências.
    //
    // Formato: dicionário simples, aninhado no JSON.
    //   { "formato": 1, "app": "9.0.0", "ajustes": [ { "id", "ligado" } ],
    //     "perfis": { "Nome": ["Id", ...] }, "preferencias": { chave: valor } }

    internal static Dictionary<string, object> Backup(List<ProfileEntry> entries, ProductPreferences p)
    {
        // Up to 50 profiles with up to MaxEntries ids each, matching the limits BackupFile.Read
        // enforces. A null id list is saved as an empty array.
        var profiles = new Dictionary<string, object>();
        if (p.Profiles != null)
            foreach (var kv in p.Profiles.Take(50))
                profiles[kv.Key] = (kv.Value ?? new string[0]).Take(MaxEntries).ToArray();
        return new Dictionary<string, object>
        {
            { "formato", 1 },
            { "app", "9.0.0" },
            { "ajustes", entries.Select(e => new Dictionary<string, object>
                { { "id", e.id }, { "ligado", e.ligado } }).ToArray() },
            { "perfis", profiles },
            { "preferencias", Preferences(p) },
        };
    }

    /// <summary>Lista de ajustes de um backup já lido; ignora o que não faz sentido.</summary>
    internal static List<ProfileEntry> BackupEntries(Dictionary<string, object> backup)
    {
        var list = new List<ProfileEntry>();
        object raw;
        // A missing or non-list "ajustes" gives an empty list. Malformed items below are dropped
        // one by one instead of rejecting the backup.
        if (backup == null || !backup.TryGetValue("ajustes", out raw) || !(raw is System.Collections.IEnumerable))
            return list;
        foreach (var o in (System.Collections.IEnumerable)raw)
        {
            var d = o as Dictionary<string, object>;
            object id, val;
            if (d != null && d.TryGetValue("id", out id) && id is string && d.TryGetValue("ligado", out val) && val is bool)
                list.Add(new ProfileEntry { id = (string)id, ligado = (bool)val });
        }
        return list;
    }

    internal static Dictionary<string, string[]> BackupProfiles(Dictionary<string, object> backup)
    {
        var dict = new Dictionary<string, string[]>();
        object raw;
        if (backup == null || !backup.TryGetValue("perfis", out raw) || !(raw is Dictionary<string, object>)) return dict;
        foreach (var kv in (Dictionary<string, object>)raw)
        {
            var col = kv.Value as System.Collections.IEnumerable;
            // Profile names that are empty or longer than 60 characters are skipped, and
            // non-string ids inside a list are dropped.
            if (col == null || kv.Key.Length == 0 || kv.Key.Length > 60) continue;
            dict[kv.Key] = col.Cast<object>().OfType<string>().Take(MaxEntries).ToArray();
        }
        return dict;
    }

    internal static Dictionary<string, object> BackupPreferences(Dictionary<string, object> backup)
    {
        object raw;
        // Returns null when the key is missing or not a dictionary, and ApplyPreferences then
        // applies nothing and returns 0.
        if (backup == null || !backup.TryGetValue("preferencias", out raw)) return null;
        return raw as Dictionary<string, object>;
    }
}
