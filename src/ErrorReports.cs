using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Relato de erro passivo: quando o app fecha por erro, uma rotina dele cai
/// ou uma thread em segundo plano morre, guarda na pasta "erros" dos dados do
/// app um JSON pequeno com o tipo, a mensagem e o rastreio, passado pelo
/// saneador do relatório de suporte.
/// </summary>
internal static class ErrorReports
{
    /// <summary>
    /// Máximo de relatórios guardados, para um usuário que apanha em loop não
    /// encher a pasta. O mais antigo sai primeiro.
    /// </summary>
    internal const int MaxPending = 10;

    private static string Folder { get { return Path.Combine(App.DataRoot, "erros"); } }

    private static string Dir() { return Folder; }

    /// <summary>Marcador da página aberta agora, para saber onde o usuário estava.</summary>
    internal static volatile string CurrentPage = "";

    /// <summary>
    /// Linha de stack: captura o método entre "at"/"em" e o " in "/" na "
    /// opcional que traz o arquivo, para a assinatura não depender do caminho.
    /// </summary>
    private static readonly Regex FrameLine = new Regex(
        @"^\s*(?:at|em)\s+(.+?)(?:\s+(?:in|na)\s+.+)?$", RegexOptions.Multiline);

    internal static string Signature(string type, string stack)
    {
        var frames = FrameLine.Matches(stack ?? "").Cast<Match>()
            .Select(m => m.Groups[1].Value.Trim()).Take(5);
        // Hashing the type and at most the first five frames groups repeats of one crash under a
        // single 16-hex-digit signature.
        var basis = (type ?? "") + "|" + string.Join("|", frames);
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(basis)))
                               .Replace("-", "").Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Erro de verdade por trás dos envelopes: o primeiro de uma
    /// AggregateException e o interno de TargetInvocationException e
    /// TypeInitializationException.
    /// </summary>
    internal static Exception Root(Exception e)
    {
        var ag = e as AggregateException;
        if (ag != null && ag.InnerExceptions.Count > 0)
            e = ag.Flatten().InnerExceptions[0];
        while (e != null && e.InnerException != null
                         && (e is System.Reflection.TargetInvocationException
                             || e is TypeInitializationException))
            e = e.InnerException;
        return e;
    }

    internal static Dictionary<string, object> Build(Exception error, string phase, SupportInput privacy)
    {
        var root = Root(error) ?? error;
        var type = root.GetType().FullName;
        // O rastreio do erro de verdade primeiro; se houve envelope, o dele
        // vem depois, separado pelo tipo.
        var stack = root.StackTrace ?? "";
        // The wrapper's trace is appended only when unwrapping changed the exception.
        if (!ReferenceEquals(root, error) && error.StackTrace != null)
            stack += "\n--- " + error.GetType().FullName + " ---\n" + error.StackTrace;
        var msg = SupportReport.Scrub(root.Message ?? "", privacy);
        if (msg.Length > 1000) msg = msg.Substring(0, 1000);
        var st = SupportReport.Scrub(stack, privacy);
        if (st.Length > 8000) st = st.Substring(0, 8000);
        return new Dictionary<string, object>
        {
            { "assinatura", Signature(type, stack) },
            { "versao", "9.0.0" },
            { "tipo", type },
            { "mensagem", msg },
            { "pilha", st },
            { "pagina", CurrentPage ?? "" },
            { "fase", phase },
            { "windows", privacy.Windows ?? "" },
            { "quando", DateTime.UtcNow.ToString("o") },
        };
    }

    private static SupportInput Privacy()
    {
        var p = new SupportInput
        {
            UserName = Environment.UserName,
            MachineName = Environment.MachineName,
            Now = DateTime.Now,
        };
        try { p.Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
        try { p.Windows = SupportReport.WindowsText(); } catch { p.Windows = ""; }
        return p;
    }

    /// <summary>Marca que a interface já abriu; separa erro de abertura de erro de uso.</summary>
    internal static volatile bool UiStarted;

    /// <summary>
    /// Guarda um relatório. Nunca lança: é chamado de dentro do tratamento do
    /// próprio erro. A fase vem do estado no momento da captura.
    /// </summary>
    internal static void Capture(Exception error, bool shuttingDown)
    {
        try
        {
            if (error == null) return;
            // Shutdown takes priority; otherwise UiStarted separates startup failures from
            // failures during use.
            var phase = shuttingDown ? "encerramento" : (UiStarted ? "uso" : "abertura");
            var data = Build(error, phase, Privacy());
            var dir = Dir();
            Directory.CreateDirectory(dir);
            var files = new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            // Keeps the newest nine so the new report makes ten; files that cannot be deleted stay
            // and can push the count past ten.
            foreach (var extra in files.Skip(MaxPending - 1))
            {
                try { extra.Delete(); } catch { }
            }
            // The name is the UTC tick count, so sorting names by text matches their order in
            // time.
            var name = DateTime.UtcNow.Ticks + ".json";
            File.WriteAllText(Path.Combine(dir, name), App.Json.Serialize(data), new UTF8Encoding(false));
        }
        catch { /* relatar erro não pode virar outro erro */ }
    }

    /// <summary>
    /// Relatos guardados, do mais antigo ao mais novo.
    /// </summary>
    internal static List<string> Pending()
    {
        try
        {
            var dir = Dir();
            if (!Directory.Exists(dir)) return new List<string>();
            // Ordering by path sorts the tick names oldest first, as long as the tick counts have
            // the same number of digits.
            return Directory.GetFiles(dir, "*.json").OrderBy(f => f).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Descarta todos os relatos guardados: a pasta é criada de novo no
    /// próximo erro, então limpar não quebra nada.
    /// </summary>
    internal static void Discard()
    {
        foreach (var f in Pending())
        {
            try { File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// Resumos curtos dos relatos guardados (data, versão, fase, página e erro),
    /// do mais novo ao mais antigo. Nunca lança.
    /// </summary>
    internal static List<string> Summaries(int max)
    {
        var list = new List<string>();
        foreach (var f in Pending().OrderByDescending(x => x).Take(max))
        {
            try
            {
                var d = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8));
                Func<string, string> Field = k =>
                {
                    object v;
                    // Missing or null fields read as empty, so an old or partial report still
                    // gives one line.
                    return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
                };
                list.Add(Field("quando") + " · " + Field("versao") + " · " + Field("fase") + " · " + Field("pagina")
                         + " · " + Field("tipo") + ": " + Field("mensagem"));
            }
            catch { /* um arquivo ilegível não derruba a lista */ }
        }
        return list;
    }
}
