using System;

/// <summary>Carimbos e textos do histórico de mudanças.</summary>
internal static class ChangeAudit
{
    /// <summary>UTC in the round-trip "o" format, so records sort by time as plain text.</summary>
    internal static string Now() { return DateTime.UtcNow.ToString("o"); }

    /// <summary>The value as a person reads it: "(ausente)" for a missing value, text in quotes.</summary>
    internal static string Value(RegOp op)
    {
        if (op == null || op.Delete) return "(ausente)";
        if (op.Kind == "DWord" || op.Kind == "QWord") return op.Data;
        return "\"" + op.Data + "\"";
    }
}
