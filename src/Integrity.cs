using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Confere se um executável baixado é mesmo uma versão deste app, além do SHA256 do aviso: tem que ser um
/// assembly .NET com o mesmo nome e a mesma chave deste, e, quando este app é assinado, assinado pelo mesmo
/// editor. Devolve o problema em texto, ou null quando o arquivo passa.
/// </summary>
internal static class Integrity
{
    internal static string Check(string exePath)
    {
        Assembly self = typeof(Integrity).Assembly;
        AssemblyName mine = self.GetName(), other;
        try { other = AssemblyName.GetAssemblyName(exePath); }
        catch { return AppLanguage.T("O arquivo baixado não é um programa .NET válido. Nada foi instalado."); }
        // The name and the strong-name key must both be this app's, so another program, even one
        // published with a valid digest, is refused.
        if (!string.Equals(other.Name, mine.Name, StringComparison.OrdinalIgnoreCase) || !(other.GetPublicKeyToken() ?? new byte[0]).SequenceEqual(mine.GetPublicKeyToken() ?? new byte[0]))
            return AppLanguage.T("O arquivo baixado não é o BelmeLix. Nada foi instalado.");
        string signer = Signer(self.Location);
        // An unsigned build has no publisher to compare; a signed one only accepts files from the
        // same publisher.
        if (signer != null && !string.Equals(Signer(exePath), signer, StringComparison.Ordinal))
            return AppLanguage.T("O arquivo baixado não tem a assinatura digital do BelmeLix. Nada foi instalado.");
        return null;
    }

    // Subject of the file's Authenticode certificate, or null when it has none.
    static string Signer(string path)
    {
        try { using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) return cert.Subject; }
        catch { return null; }
    }
}
