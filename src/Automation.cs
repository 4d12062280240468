using System.Collections.Generic;

// Regras automáticas do usuário, guardadas em ProductPreferences.AutomationRules
// (JSON). O aviso "O que está ativo" conta as ligadas e desliga todas.
internal static class Automation
{
    public class Rule
    {
        public bool On { get; set; }
    }

    internal static string Serialize(List<Rule> rules)
    {
        return App.Json.Serialize(rules ?? new List<Rule>());
    }

    // Texto gravado vazio ou ilegível dá lista vazia.
    internal static List<Rule> Parse(string saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return new List<Rule>();
        try { return App.Json.Deserialize<List<Rule>>(saved) ?? new List<Rule>(); }
        catch { return new List<Rule>(); }
    }
}
