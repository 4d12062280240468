using System;
using System.Collections.Generic;

/// <summary>
/// Arquivo de backup do BelmeLix. Invólucro do dicionário que o
/// <see cref="SettingsProfile.Backup"/> monta: identifica o app, marca a
/// versão do formato (para acusar backups de uma versão mais nova do que a
/// do app, em vez de ler errado) e embrulha o conteúdo.
///
/// Só monta e lê o texto; gravar em disco e confirmar antes de sobrescrever
/// é tarefa da interface, porque é onde dá para perguntar ao usuário.
/// </summary>
internal static class BackupFile
{
    /// <summary>Identificador gravado dentro do arquivo (não o nome; o nome é do usuário).</summary>
    internal const string Format = "dalbedex-backup";
    /// <summary>Extensão do arquivo.</summary>
    internal const string Extension = ".lukebackup";
    /// <summary>Versão do formato. Subir isto só quando o dicionário de backup mudar de forma.</summary>
    internal const int Version = 1;
    /// <summary>
    /// Tamanho máximo aceito na leitura (2 MiB). Bem acima do que um backup
    /// real ocupa (perfis + todos os ajustes + preferências). Evita carregar
    /// texto enorme só para dizer que "este não é um backup".
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Monta o arquivo. <paramref name="now"/> é parâmetro para a data gravada.
    /// </summary>
    internal static string Write(Dictionary<string, object> backup, string appVersion, DateTime now)
    {
        // The backup dictionary is nested under "backup"; Read rejects any file whose "backup" is
        // not an object.
        return App.Json.Serialize(new Dictionary<string, object>
        {
            { "formato", Format },
            { "versao", Version },
            { "app", appVersion },
            { "criado", now.ToString("yyyy-MM-dd HH:mm") },
            { "backup", backup },
        });
    }

    /// <summary>
    /// Lê e valida. Não toca disco: nada do que vem de fora mexe no registro
    /// antes desta função confirmar que o arquivo é coerente.
    /// </summary>
    /// <returns>Mensagem de erro pronta para a tela, ou <c>null</c> se deu certo.</returns>
    internal static string Read(string json, out Dictionary<string, object> backup, out string created)
    {
        backup = null;
        created = null;
        var L = new Func<string, string>(AppLanguage.T);
        if (string.IsNullOrWhiteSpace(json))
            return L("Arquivo vazio ou grande demais para ser um backup do BelmeLix.");
        // Counts UTF-8 bytes, not characters, so accented text is measured against 2 MiB as it
        // would be stored.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
            return L("Arquivo vazio ou grande demais para ser um backup do BelmeLix.");
        Dictionary<string, object> doc;
        try { doc = App.Json.Deserialize<Dictionary<string, object>>(json); } catch { doc = null; }
        object format, ver, bk;
        if (doc == null
            || !doc.TryGetValue("formato", out format) || (format as string) != Format
            || !doc.TryGetValue("backup", out bk) || !(bk is Dictionary<string, object>))
            return L("Este não é um arquivo de backup do BelmeLix.");
        // The version must come back as an int; a version above Version gets the "newer app"
        // message rather than a misread.
        if (!doc.TryGetValue("versao", out ver) || !(ver is int) || (int)ver < 1 || (int)ver > Version)
            return L("Backup de uma versão mais nova do app. Atualize o BelmeLix e tente de novo.");
        var b = (Dictionary<string, object>)bk;
        object list;
        // A missing "ajustes" list is accepted; only a list that is present is checked row by row.
        if (b.TryGetValue("ajustes", out list))
        {
            // ICollection is needed for the count check; a list of more than 3000 rows fails
            // before any row is read.
            var coll = list as System.Collections.ICollection;
            if (coll == null) return L("Backup alterado: a lista de ajustes não é válida.");
            if (coll.Count > SettingsProfile.MaxEntries) return L("Backup grande demais.");
            foreach (var it in coll)
            {
                var d = it as Dictionary<string, object>;
                object id, on;
                if (d == null || !d.TryGetValue("id", out id) || !(id is string) || ((string)id).Length == 0
                    || ((string)id).Length > 120 || !d.TryGetValue("ligado", out on) || !(on is bool))
                    return L("Backup alterado: um dos ajustes não é válido.");
            }
        }
        object prof;
        if (b.TryGetValue("perfis", out prof))
        {
            var pd = prof as Dictionary<string, object>;
            if (pd == null || pd.Count > 50) return L("Backup alterado: os perfis não são válidos.");
        }
        backup = b;
        object c;
        created = doc.TryGetValue("criado", out c) ? c as string : null;
        // The creation text is cut to 20 characters, as it is shown on screen and comes from
        // outside.
        if (created != null && created.Length > 20) created = created.Substring(0, 20);
        return null;
    }
}
