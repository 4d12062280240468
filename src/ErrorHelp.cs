using System;
using System.ComponentModel;
using System.IO;

/// <summary>
/// A plain-language hint for an error; callers add the technical message after it (Text gives both).
/// </summary>
internal sealed class ErrorHelp
{
    internal string FriendlyError;

    internal static ErrorHelp For(Exception ex)
    {
        string text;
        if (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            text = "Sem permissão: abra o app como administrador e tente de novo.";
        else if (ex is PlatformNotSupportedException || ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is NotImplementedException || ex is TypeLoadException)
            text = "Este recurso só funciona no Windows.";
        else if (ex is Win32Exception)
            text = "A ferramenta do Windows não foi encontrada ou não abriu.";
        else if (ex is OperationCanceledException || ex is TimeoutException)
            text = "Cancelado ou limite de tempo atingido.";
        else if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is DriveNotFoundException)
            text = "Arquivo ou pasta não encontrado.";
        else if (ex is IOException)
            text = "Arquivo em uso ou disco indisponível: feche o programa que o usa e tente de novo.";
        else
            text = "Algo deu errado.";
        return new ErrorHelp { FriendlyError = AppLanguage.T(text) };
    }

    /// <summary>The text a failure shows: the plain hint, then the technical message.</summary>
    internal static string Text(Exception ex) { return For(ex).FriendlyError + " " + ex.Message; }
}
