using System;
using System.Collections.Generic;
using System.Linq;

// Regras automáticas do usuário, guardadas em ProductPreferences.AutomationRules
// (JSON). O aviso "O que está ativo" conta as ligadas e desliga todas.
internal static class Automation
{
    public class Rule
    {
        public bool On { get; set; }
        // The rule's other fields as saved (rules come in through imports); written back as they were.
        internal Dictionary<string, object> Fields = new Dictionary<string, object>();
    }

    internal static string Serialize(List<Rule> rules)
    {
        return App.Json.Serialize((rules ?? new List<Rule>()).Select(r =>
        {
            Dictionary<string, object> d = r.Fields.Where(f => !string.Equals(f.Key, "On", StringComparison.OrdinalIgnoreCase)).ToDictionary(f => f.Key, f => f.Value);
            d["On"] = r.On;
            return d;
        }).ToList());
    }

    // Texto gravado vazio ou ilegível dá lista vazia.
    internal static List<Rule> Parse(string saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return new List<Rule>();
        try
        {
            return (App.Json.Deserialize<List<Dictionary<string, object>>>(saved) ?? new List<Dictionary<string, object>>())
                .Select(d => { Rule r = App.Json.ConvertToType<Rule>(d); r.Fields = d; return r; }).ToList();
        }
        catch { return new List<Rule>(); }
    }
}
