using System.Linq;

/// <summary>
/// Linhas de texto entre o processo de trabalho e a tela: campos separados por tabulação, cada linha
/// terminada por "\n" (por isso várias linhas se juntam com +=). Barra, tabulação e quebras dentro
/// de um campo são escapadas.
/// </summary>
internal static class TabSeparated
{
    internal static string Row(string[] fields)
    {
        return string.Join("\t", (fields ?? new string[0]).Select(f => (f ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"))) + "\n";
    }
}
