/*
 * Fetches a JSON update manifest over HTTPS, checks an RSA-SHA256 signature over its payload
 * against a configured public key, and turns the signed fields into a ReleaseInfo. Config lazily
 * loads and validates the settings from an embedded resource once. Latest uses those settings to
 * download at most one character past the size cap, then hands the text to Parse. Parse unwraps
 * the envelope, calls SignedPayload.Open and then checks the version, link and hash. Parse clears
 * LastProblem on entry and sets it on each rejection, so the reason always describes the latest
 * parse. Compare and IsNewer order dotted version strings numerically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

public class ReleaseInfo
{
    public string Version { get; set; }
    public string Url { get; set; }
    public string Notes { get; set; }
    public string Sha256 { get; set; }
    // Aviso assinado pode não trazer esse campo.
    public string Published { get; set; }
    /// <summary>
    /// Parse sets this to true on every object it returns, and Parse only builds one after
    /// SignedPayload.Open has verified the payload.
    /// </summary>
    public bool Signed { get; set; }
}

// O aviso de versão nova só é aceito quando bate com a chave pública embutida -
// assim, interceptar o manifesto não consegue mandar ninguém baixar nada.
// Qualquer falha (manifesto ausente, grande demais, assinatura inválida) deixa
// o motivo em LastProblem e resulta em null.
internal static class UpdateCheck
{
    internal const string Format = "dalbedex-atualizacao";
    internal const int MaxManifest = 262144; // 256 KB, teto de leitura
    /// <summary>
    /// Parse writes this on whatever thread runs it and other code reads it, hence volatile. Null
    /// means the latest parse succeeded or no parse has run. A redirect rejection in Latest throws
    /// instead of setting it.
    /// </summary>
    internal static volatile string LastProblem;

    // Hook de teste: permite verificar offline.
    internal static Settings TestConfig;

    /// <summary>
    /// Cached settings from the embedded resource. They stay null when the resource is missing,
    /// unreadable or rejected by ValidConfig.
    /// </summary>
    static Settings config;
    static bool configRead;

    internal static Settings Config
    {
        get
        {
            // A non-null TestConfig wins on every call and bypasses both the cache and
            // ValidConfig.
            if (TestConfig != null) return TestConfig;
            if (!configRead)
            {
                // The flag is set before the read, so a missing or invalid resource is not retried
                // on later calls and Config keeps returning null.
                configRead = true;
                try
                {
                    using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("BelmeLix.Updates.json"))
                    {
                        if (s != null)
                            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                            {
                                Settings c = App.Json.Deserialize<Settings>(r.ReadToEnd());
                                // An invalid config is stored as null, so Configured reports false
                                // rather than letting later code hit a bad key or address.
                                config = ValidConfig(c) ? c : null;
                            }
                    }
                }
                catch { config = null; }
            }
            return config;
        }
    }

    // Config incompleta ou endereço que não é HTTPS desliga a checagem em vez de virar exceção.
    internal static bool ValidConfig(Settings c)
    {
        // Rejects null, a blank key, or a key string with no Modulus element, which the XML key
        // import in SignedPayload.Open relies on.
        if (c == null || string.IsNullOrWhiteSpace(c.ChavePublica) ||
            !c.ChavePublica.Contains("<Modulus>")) return false;
        Uri u;
        // The address must parse as absolute, use https and carry no user info. A null Manifesto
        // becomes an empty string, which TryCreate rejects.
        return Uri.TryCreate(c.Manifesto ?? "", UriKind.Absolute, out u) &&
               u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
    }

    internal static bool Configured { get { return Config != null; } }

    // Raiz do site que publica o manifesto.
    internal static string ReleasesPage
    {
        get
        {
            Settings c = Config;
            if (c == null) return null;
            // Settings from the resource already passed ValidConfig, so Manifesto parses here. The
            // result keeps the scheme, host and any non-default port, and drops the path and
            // query.
            Uri u = new Uri(c.Manifesto);
            return u.Scheme + "://" + u.Authority + "/";
        }
    }

    // ---- versão: aceita "9.1.0", "9.1" e "v9.1"; ignora sufixos (ex.: "9.2-beta") ----

    internal static int Compare(string left, string right)
    {
        int[] a = Parts(left), b = Parts(right);
        // The shorter part list is padded with zeros. For example, "v9.1" against "9.1.0" compares
        // [9,1,0] with [9,1,0] and returns 0, while "9.10" against "9.9" returns 1 because 10 > 9.
        for (int i = Math.Max(a.Length, b.Length), k = 0; k < i; k++)
        {
            int x = k < a.Length ? a[k] : 0, y = k < b.Length ? b[k] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    static int[] Parts(string version)
    {
        // Null or empty parses to no parts, which compares as all zeros.
        if (string.IsNullOrEmpty(version)) return new int[0];
        version = version.Trim();
        if (version.Length > 0 && (version[0] == 'v' || version[0] == 'V')) version = version.Substring(1);
        List<int> parts = new List<int>();
        foreach (string part in version.Split('.'))
        {
            string digits = new string(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.TakeWhile(part, char.IsDigit)));
            int n;
            // Each part keeps only its leading digits, so "9.2-beta" yields [9,2]. The first part
            // without leading digits ends parsing: "9.x.5" yields [9]. A number too large for int
            // also stops parsing.
            if (digits.Length == 0 || !int.TryParse(digits, out n)) break;
            parts.Add(n);
        }
        return parts.ToArray();
    }

    // Versão candidata é estritamente maior que a atual.
    internal static bool IsNewer(string candidate, string current)
    {
        return Compare(candidate, current) > 0;
    }

    // ---- parsing + verificação, testável offline ----

    // Formato do manifesto assinado:
    //   { "formato":"dalbedex-atualizacao", "dados":"<JSON base64url>", "assinatura":"<base64url>" }
    // Qualquer falha resulta em null.
    internal static ReleaseInfo Parse(string json, string publicKeyXml)
    {
        LastProblem = null;
        // The length is measured in characters. Latest reads one character past MaxManifest, so an
        // oversized download lands in this branch instead of being silently cut.
        if (string.IsNullOrEmpty(json) || json.Length > MaxManifest)
        {
            LastProblem = AppLanguage.T("O arquivo de versões do site veio vazio ou grande demais.");
            return null;
        }
        Dictionary<string, object> doc;
        try { doc = App.Json.Deserialize<Dictionary<string, object>>(json); }
        catch { doc = null; }
        if (doc == null || Str(doc, "formato") != Format)
        {
            LastProblem = AppLanguage.T("O arquivo de versões do site não está no formato esperado.");
            return null;
        }
        // A missing or non-string dados or assinatura makes Str return null, and Open then returns
        // null.
        Dictionary<string, object> d = SignedPayload.Open(Str(doc, "dados"), Str(doc, "assinatura"), publicKeyXml);
        if (d == null)
        {
            LastProblem = AppLanguage.T("O aviso de versão nova não tem assinatura válida e foi ignorado. Nada foi baixado.");
            return null;
        }
        string version = Str(d, "versao"), url = Str(d, "url"),
               sha = (Str(d, "sha256") ?? "").ToLowerInvariant();
        if (!AppUpdater.ValidVersion(version) ||
            !AppUpdater.ValidUrl(url) ||
            !AppUpdater.ValidSha(sha))
        {
            LastProblem = AppLanguage.T("O aviso de versão nova está incompleto (número, link https ou SHA256) e foi ignorado.");
            return null;
        }
        string notes = Str(d, "notas");
        // Notes are cut to 4000 characters rather than rejected.
        if (notes != null && notes.Length > 4000) notes = notes.Substring(0, 4000);
        return new ReleaseInfo
        {
            Version = version,
            Url = url,
            Sha256 = sha,
            Notes = notes,
            Published = Str(d, "publicada"),
            Signed = true
        };
    }

    static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        // A key that is present but holds a non-string value, such as a number, also yields null.
        return d != null && d.TryGetValue(k, out v) ? v as string : null;
    }

    // ---- rede ----

    // Síncrono: o chamador põe isto em thread de segundo plano. Lança em qualquer falha
    // de rede (sem rede, timeout, TLS ruim).
    internal static ReleaseInfo Latest()
    {
        Settings c = Config;
        if (c == null) return null;
        // Adds TLS 1.2 to the enabled protocols without removing any. A failure to set it is
        // ignored and the request proceeds with the existing setting.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(c.Manifesto);
        req.UserAgent = "BelmeLix/9.0.0";
        req.Accept = "application/json";
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.AllowAutoRedirect = true;
        // Up to three redirects are followed; the scheme of the final address is checked below.
        req.MaximumAutomaticRedirections = 3;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
            // Redirecionamento, se ocorrer, precisa seguir em HTTPS.
            if (resp.ResponseUri == null || resp.ResponseUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException(AppLanguage.T("O arquivo de versões foi redirecionado para um endereço sem https."));
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                // One slot beyond MaxManifest lets Parse detect an oversized body by its length.
                // Reading stops when the buffer is full or the stream ends.
                char[] buf = new char[MaxManifest + 1];
                int n = 0, r;
                while (n < buf.Length && (r = sr.Read(buf, n, buf.Length - n)) > 0) n += r;
                return Parse(new string(buf, 0, n), c.ChavePublica);
            }
        }
    }

    /// <summary>
    /// Manifesto is the manifest address and ChavePublica an RSA public key in XML form. Both must
    /// pass ValidConfig before Config returns them.
    /// </summary>
    public class Settings
    {
        public string Manifesto { get; set; }
        public string ChavePublica { get; set; }
    }
}

// Assinatura base64url sobre exatamente o JSON de dados.
internal static class SignedPayload
{
    internal static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding from the remainder. For example, "AQ" (length 2) becomes "AQ==". A
        // remainder of 1 can never come from valid base64.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(s);
    }

    internal static string ToBase64Url(byte[] b)
    {
        // The inverse of FromBase64Url: padding is removed and the two alphabet characters are
        // swapped.
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static Dictionary<string, object> Open(string body, string signature, string publicKeyXml)
    {
        try
        {
            // Any empty input means there is nothing to verify, so the result is null. Every later
            // failure, including decode and key import errors, also returns null through the
            // catch.
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(publicKeyXml))
                return null;
            byte[] data = FromBase64Url(body), sig = FromBase64Url(signature);
            using (RSA rsa = System.Security.Cryptography.RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                // Chave de verificação sempre ≥ 2048 mesmo vindo de XML malicioso.
                if (rsa.KeySize < 2048) return null;
                // The signature covers the decoded payload bytes, and exactly those bytes are
                // parsed below, so the JSON that is read is the JSON that was signed.
                if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return null;
            }
            return App.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
        }
        catch { return null; }
    }
}
