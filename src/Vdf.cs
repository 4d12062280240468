using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Leitor dos arquivos de texto chave-valor da Steam (KeyValues: libraryfolders.vdf,
/// loginusers.vdf, localconfig.vdf, appmanifest_*.acf). Só lê: "chave" "valor" ou
/// "chave" { ... }, aspas opcionais, escapes \\ \" \n \t, comentários // e condições [$WIN32].
/// Texto nulo, vazio ou quebrado nunca lança: o que não se entende fica de fora.
/// </summary>
internal static class Vdf
{
    /// <summary>
    /// The whole file as a root block whose children are the top-level keys, so
    /// Parse(text).Find("users") is the "users" block of loginusers.vdf.
    /// </summary>
    internal static VdfNode Parse(string text)
    {
        var root = new VdfNode { Key = "", Block = true };
        var stack = new Stack<VdfNode>();
        stack.Push(root);
        string pending = null;
        int i = 0;
        string s = text ?? "";
        while (true)
        {
            bool quoted;
            string token = Next(s, ref i, out quoted);
            if (token == null) break;
            var current = stack.Peek();
            if (!quoted && token == "{")
            {
                // "{" without a key before it gets an empty key, so its contents are not lost.
                var block = new VdfNode { Key = pending ?? "", Block = true };
                current.Children.Add(block);
                stack.Push(block);
                pending = null;
            }
            else if (!quoted && token == "}")
            {
                // A stray "}" at the top level is ignored; an unclosed block ends with the text.
                pending = null;
                if (stack.Count > 1) stack.Pop();
            }
            else if (!quoted && token.StartsWith("[", StringComparison.Ordinal) && token.EndsWith("]", StringComparison.Ordinal))
            {
                // Platform condition after a value ("[$WIN32]"): not a key or a value.
            }
            else if (pending == null) pending = token;
            else
            {
                current.Children.Add(new VdfNode { Key = pending, Value = token });
                pending = null;
            }
        }
        return root;
    }

    // The next token, or null at the end. Braces are tokens of their own.
    private static string Next(string s, ref int i, out bool quoted)
    {
        quoted = false;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            break;
        }
        if (i >= s.Length) return null;
        if (s[i] == '{' || s[i] == '}') return s[i++].ToString();
        var sb = new StringBuilder();
        if (s[i] == '"')
        {
            quoted = true;
            i++;
            // An unclosed quote runs to the end of the text.
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i];
                    if (e == '\\' || e == '"') { sb.Append(e); i++; continue; }
                    if (e == 'n') { sb.Append('\n'); i++; continue; }
                    if (e == 't') { sb.Append('\t'); i++; continue; }
                }
                sb.Append(c);
            }
            i++;
            return sb.ToString();
        }
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '"' && s[i] != '{' && s[i] != '}') sb.Append(s[i++]);
        return sb.ToString();
    }
}

/// <summary>
/// One key of a KeyValues file: a value ("PersonaName" "Ana") or a block of keys. Keys match
/// without case ("apps" and "Apps"); with a repeated key the first one counts.
/// </summary>
internal sealed class VdfNode
{
    internal string Key;
    /// <summary>The text value; null for a block.</summary>
    internal string Value;
    internal bool Block;
    readonly List<VdfNode> children = new List<VdfNode>();
    internal List<VdfNode> Children { get { return children; } }

    /// <summary>The direct child with this key, or null.</summary>
    internal VdfNode Child(string key)
    {
        return children.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Follows keys separated by "/" ("AppState/installdir"); null when the path is not there.
    /// When a key repeats, every block with it is tried, the first in the file first.
    /// </summary>
    internal VdfNode Find(string path)
    {
        return Find((path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), 0);
    }

    private VdfNode Find(string[] keys, int index)
    {
        if (index == keys.Length) return this;
        foreach (var c in children)
        {
            if (!string.Equals(c.Key, keys[index], StringComparison.OrdinalIgnoreCase)) continue;
            var found = c.Find(keys, index + 1);
            if (found != null) return found;
        }
        return null;
    }
}
