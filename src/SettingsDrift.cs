using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Ajustes que o app aplicou e que o Windows (ou outra pessoa) desfez depois. A conferência guarda a
/// lista em App.DataRoot\ajustes-desfeitos.json para o app perguntar, ao abrir, se quer reaplicar.
/// </summary>
internal static class SettingsDrift
{
    internal static string FilePath { get { return Path.Combine(App.DataRoot, "ajustes-desfeitos.json"); } }

    internal sealed class Entry { public string FeatureId { get; set; } public string ItemId { get; set; } public string Name { get; set; } public bool Target { get; set; } }
    internal sealed class Report { public string Checked { get; set; } public List<Entry> Settings { get; set; } }

    /// <summary>
    /// The newest applied, not undone record of each switch decides what it should be; a switch
    /// that now reads the opposite state counts. Unreadable settings do not.
    /// </summary>
    internal static int Check(DateTime now)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var drifted = new List<Entry>();
        foreach (Record r in App.HistoryView().Where(x => x.Status == "aplicado" && App.CanUndo(x)))
            foreach (string id in r.ItemIds ?? new string[0])
            {
                FeatureDefinition f = FeatureCatalog.ForCatalogId(id);
                // A restore ("Nativo") carries the switch's first id whatever it wrote back: it only
                // marks the switch as decided, with no side to expect.
                if (f == null || !f.IsBoolean || !seen.Add(f.FeatureId) || r.Kind == "Nativo") continue;
                bool target = WindowsSettings.CatalogId(f.Setting, true) == id;
                bool? state;
                try { state = f.Detect().CurrentState; } catch { continue; }
                if (state == !target) drifted.Add(new Entry { FeatureId = f.FeatureId, ItemId = id, Name = f.DisplayName, Target = target });
            }
        AtomicStore.Write(FilePath, App.Json.Serialize(new Report { Checked = now.ToUniversalTime().ToString("o"), Settings = drifted }));
        return drifted.Count;
    }
}
