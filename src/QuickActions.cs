// Ações rápidas do Painel. O tamanho em texto é o mesmo do resto do app.
internal static class QuickActions
{
    internal static string Size(long bytes) { return SystemTelemetry.Format(bytes); }
}
