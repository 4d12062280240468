using System;
using System.Linq;
using Microsoft.Win32;

/* HKCU\Software\Microsoft\DirectX\UserGpuPreferences, valor DirectXUserGlobalSettings: uma unica
   string onde "flag=valor;" se mistura com outros conteudos de driver. Aqui so as duas flags
   documentadas da Microsoft (SwapEffectUpgradeEnable: jogos em janela no modo flip, HDR automatico
   e VRR nesses jogos; VRROptimizeEnable: VRR em jogos DX11 sem suporte proprio). Ausente significa
   "deixa o padrao do hardware"; o Windows nao documenta se esse padrao e ligado ou desligado, entao
   "restaurar" aqui e apagar a marca. Tudo o mais da string, incluindo pares desconhecidos de outras
   ferramentas de driver, e preservado. */
internal static class DirectXGlobal {
    /// <summary>
    /// Every setting code of this helper starts with this prefix; Flag strips it, so
    /// "dxglobal|VRROptimizeEnable" yields the registry flag "VRROptimizeEnable".
    /// </summary>
    internal const string Prefix = "dxglobal|";
    internal const string WindowedGames = "dxglobal|SwapEffectUpgradeEnable";
    internal const string VariableRefresh = "dxglobal|VRROptimizeEnable";
    const string Key = @"Software\Microsoft\DirectX\UserGpuPreferences";
    const string Value = "DirectXUserGlobalSettings";
    /// <summary>
    /// Sentinel state for "flag not present in the string"; Write turns it into deleting the flag
    /// rather than writing a value.
    /// </summary>
    internal const string Absent = "absent";

    internal static bool IsCode(string code) { return code == WindowedGames || code == VariableRefresh; }
    static string Flag(string code) { return code.Substring(Prefix.Length); }

    static string ReadRaw() {
        using (var k = Registry.CurrentUser.OpenSubKey(Key, false)) {
            return k == null ? null : k.GetValue(Value) as string;
        }
    }

    internal static string RawText() {
        return ReadRaw() ?? "(ausente)";
    }

    /// <summary>
    /// A null raw string removes the whole registry value instead of writing an empty one; Set
    /// returns null once the last flag is gone.
    /// </summary>
    static void WriteRaw(string raw) {
        if (raw == null) {
            using (var k = Registry.CurrentUser.OpenSubKey(Key, true)) {
                if (k != null) k.DeleteValue(Value, false);
            }
            return;
        }
        using (var k = Registry.CurrentUser.CreateSubKey(Key)) {
            if (k == null) throw new InvalidOperationException("Não foi possível abrir as preferências de gráficos do Windows.");
            k.SetValue(Value, raw, RegistryValueKind.String);
        }
    }

    /* Valor de uma marca dentro da string; null se a marca nao existir. */
    internal static string Get(string raw, string flag) {
        // Pieces without "=" or with the "=" first are skipped, so stray text from other tools
        // never matches. The name compare ignores case and surrounding spaces.
        var parts = (raw ?? "").Split(';');
        for (int i = 0; i < parts.Length; i++) {
            var p = parts[i];
            int e = p.IndexOf('=');
            if (e > 0 && string.Equals(p.Substring(0, e).Trim(), flag, StringComparison.OrdinalIgnoreCase))
                return p.Substring(e + 1).Trim();
        }
        return null;
    }

    /* Reescreve so a marca escolhida. value null apaga a marca; a ordem e o resto sao intactos. */
    internal static string Set(string raw, string flag, string value) {
        // Empty pieces and spaces are dropped, so "a=1;;b=2" comes back as "a=1;b=2;": the order
        // is kept but the exact spacing is not.
        var tokens = (raw ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        int found = tokens.FindIndex(p => {
            int e = p.IndexOf('=');
            return e > 0 && string.Equals(p.Substring(0, e).Trim(), flag, StringComparison.OrdinalIgnoreCase);
        });
        // Only the first matching flag is changed or removed; any later duplicate of the same name
        // stays in the string.
        if (value == null) { if (found >= 0) tokens.RemoveAt(found); }
        else if (found >= 0) tokens[found] = flag + "=" + value;
        else tokens.Add(flag + "=" + value);
        // An empty list yields null so WriteRaw deletes the value; otherwise a trailing ";" is
        // appended, giving "SwapEffectUpgradeEnable=1;".
        if (tokens.Count == 0) return null;
        return string.Join(";", tokens) + ";";
    }

    internal static string Read(string code) {
        return Get(ReadRaw(), Flag(code)) ?? Absent;
    }

    internal static void Write(string code, string value) {
        // Only "0", "1" and Absent are accepted, which keeps Set from writing arbitrary text into
        // the shared string.
        if (value != "0" && value != "1" && value != Absent)
            throw new ArgumentException("Estado inválido para " + code + ": " + value);
        WriteRaw(Set(ReadRaw(), Flag(code), value == Absent ? null : value));
        // The value is read back after writing, so a state Windows did not keep surfaces as an
        // error instead of a silent success.
        if (Read(code) != value) throw new InvalidOperationException("O Windows não manteve a preferência de gráficos " + Flag(code) + ".");
    }
}
