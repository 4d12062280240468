// Uma entrada da Central de desempenho: orientação ou ajuste, o efeito, o custo e como aplicar.
// Action: "link" (abre Source; Target fica vazio), "settings" (abre a página ms-settings de Target)
// ou "native" (o item do catálogo Target).
public class PerformanceEntry {
    public string Id, Title, Category, Mode, Effect, Tradeoff, Steps, Source, Action, Target;
}
