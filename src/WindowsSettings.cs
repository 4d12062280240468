using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// O catálogo de ajustes do Windows: monta uma vez a lista com o que cada arquivo contribui, dá os
/// ids de catálogo de cada lado (ligar/desligar ou escolha), os itens que o motor aplica e a
/// leitura do estado atual de cada ajuste.
/// </summary>
internal static class WindowsSettings
{
    static readonly object Gate = new object();
    static List<WindowsSetting> all;
    static Dictionary<string, WindowsSetting> byCatalogId;
    static Dictionary<string, Item> items;

    /// <summary>
    /// Built once. The game-priority and Windows-features settings go in before
    /// PerformanceSettings, whose recommendation loop only fills items already in the list and
    /// whose id check only looks at what is there; ExpandedWindowsSettings.Append throws when called
    /// twice, which the cache prevents.
    /// </summary>
    internal static List<WindowsSetting> All()
    {
        lock (Gate)
        {
            if (all != null) return all;
            var list = new List<WindowsSetting>();
            GamePriority.Append(list);
            WindowsFeatures.Append(list);
            MoreSettings.Append(list);
            PerformanceSettings.Append(list);
            ExpandedWindowsSettings.Append(list);
            var map = new Dictionary<string, WindowsSetting>(StringComparer.Ordinal);
            foreach (var s in list)
                foreach (string id in new FeatureDefinition { Setting = s }.CatalogIds)
                    if (!map.ContainsKey(id)) map[id] = s;
            byCatalogId = map;
            return all = list;
        }
    }

    /// <summary>
    /// The side that the owner item produces answers with the owner's id (OwnerOn tells which side
    /// that is); every other side is the setting id with "-on" or "-off".
    /// </summary>
    internal static string CatalogId(WindowsSetting s, bool on)
    {
        if (s.ItemId.Length > 0 && on == s.OwnerOn) return s.ItemId;
        return s.Id + (on ? "-on" : "-off");
    }

    internal static string ChoiceId(WindowsSetting s, int index) { return s.Id + "-choice-" + index; }

    internal static WindowsSetting ForCatalogId(string id)
    {
        All();
        WindowsSetting s;
        return id != null && byCatalogId.TryGetValue(id, out s) ? s : null;
    }

    /// <summary>
    /// An empty search matches everything; otherwise the id, name (also translated), summary,
    /// group, panel and technical text are searched, ignoring case.
    /// </summary>
    internal static bool Matches(WindowsSetting s, string search)
    {
        string q = (search ?? "").Trim();
        if (q.Length == 0) return true;
        return new[] { s.Id, s.Name, AppLanguage.T(s.Name), s.Summary, s.Group, s.Panel, s.Technical }
            .Any(t => t != null && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// The registry writes of one side. On the owner's side they are the owner item's operations;
    /// on the other side of an OppositeIsWindowsDefault setting they are the same targets deleted,
    /// which is the Windows default ("apagar = padrão").
    /// </summary>
    internal static IEnumerable<RegOp> OpsFor(WindowsSetting s, bool on)
    {
        RegOp[] own = on ? s.On : s.Off;
        if (own.Length > 0 || s.ItemId.Length == 0) return own;
        Item owner = App.ById(s.ItemId);
        RegOp[] ownerOps = owner == null || owner.Operations == null ? new RegOp[0] : owner.Operations;
        if (on == s.OwnerOn) return ownerOps;
        if (s.OppositeIsWindowsDefault)
            return ownerOps.Select(o => new RegOp { Hive = o.Hive, Key = o.Key, Name = o.Name, Data = "", Kind = o.Kind, Delete = true });
        return own;
    }

    static NativeSaved[] NativesFor(WindowsSetting s, bool on) { return on ? s.NativeOn : s.NativeOff; }

    /// <summary>
    /// One item per catalogue id (owner ids belong to their own catalogue and are not made here),
    /// plus the owner items of PerformanceSettings and the items of ExtraSettings.
    /// </summary>
    internal static Dictionary<string, Item> Items()
    {
        var list = All();
        lock (Gate)
        {
            if (items != null) return items;
            var map = new Dictionary<string, Item>(StringComparer.Ordinal);
            foreach (var s in list)
            {
                if (s.IsChoice)
                {
                    for (int n = 0; n < s.Choices.Length; n++)
                        Add(map, s, ChoiceId(s, n), s.Name + " (" + (n + 1) + ")", s.Choices[n].Ops, new NativeSaved[0]);
                    continue;
                }
                foreach (bool on in new[] { true, false })
                {
                    string id = CatalogId(s, on);
                    if (id == s.ItemId) continue;
                    Add(map, s, id, (on ? "Ativar: " : "Desativar: ") + s.Name, null, NativesFor(s, on));
                    map[id].Conflicts = new[] { CatalogId(s, !on) };
                }
            }
            foreach (Item extra in PerformanceSettings.Owners().Concat(ExtraSettings.Items())) if (!map.ContainsKey(extra.Id)) map[extra.Id] = extra;
            return items = map;
        }
    }

    static void Add(Dictionary<string, Item> map, WindowsSetting s, string id, string title, RegOp[] ops, NativeSaved[] natives)
    {
        if (map.ContainsKey(id)) return;
        bool native = natives.Length > 0;
        map[id] = new Item
        {
            Id = id, Name = title, ReviewTitle = title, Category = s.Panel, Path = s.Group,
            Mode = native ? "Nativo" : "Registro", Type = native ? "Nativo" : "Registro", Native = native,
            ActionCode = "feature", Available = true, ManualAllowed = true, MaxEligible = s.Recommended.Length > 0,
            DefaultSelected = false, ReviewLevel = s.Risk, Review = new[] { s.Summary, s.Technical },
            Notes = new string[0], Conflicts = new string[0], SameTargets = new string[0],
            // Operations of the owner side are resolved when the item is applied, so a switch
            // keeps null here and the engine asks OpsFor.
            Operations = ops, DesiredNative = natives.Select(v => new NativeSaved { Code = v.Code, After = v.After }).ToArray(),
            Asset = "", Hash = "", Text = "", Url = s.Source, Blocked = ""
        };
    }

    /// <summary>
    /// The registry writes of a catalogue item: its own operations, or those of the side it stands
    /// for.
    /// </summary>
    internal static RegOp[] OperationsOf(Item item)
    {
        if (item.Operations != null) return item.Operations;
        WindowsSetting s = ForCatalogId(item.Id);
        if (s == null || s.IsChoice) return new RegOp[0];
        return OpsFor(s, item.Id == CatalogId(s, true)).ToArray();
    }

    /// <summary>
    /// Reads every registry target and native code of the setting. A side counts only when every
    /// one of its values is in place; a registry setting whose values are all absent, and that neither
    /// side describes as absent, is read as the Windows default (DefaultOn), marked Guessed. Any failure
    /// (Mono's registry, a Windows-only native code) gives an empty State with the reason in
    /// Detail, so one setting never stops a page.
    /// </summary>
    internal static SettingReading Read(WindowsSetting s)
    {
        var reading = new SettingReading();
        try
        {
            if (s.IsChoice)
            {
                for (int n = 0; n < s.Choices.Length; n++)
                    if (s.Choices[n].Ops.Length > 0 && s.Choices[n].Ops.All(o => FeatureCatalog.Same(App.Capture(o).Before, o)))
                    {
                        reading.State = "escolha"; reading.Choice = n; reading.Detail = "Escolha " + (n + 1) + " em uso.";
                        return reading;
                    }
                reading.Detail = "O valor atual não corresponde a nenhuma das escolhas.";
                return reading;
            }
            RegOp[] on = OpsFor(s, true).ToArray(), off = OpsFor(s, false).ToArray();
            if (on.Length + off.Length + s.NativeOn.Length + s.NativeOff.Length == 0)
            {
                reading.Detail = s.ItemId.Length > 0 ? "O item de origem deste ajuste não está no catálogo." : "Nada para ler neste ajuste.";
                return reading;
            }
            var current = new Dictionary<string, RegOp>(StringComparer.Ordinal);
            foreach (var o in on.Concat(off))
            {
                string key = FeatureCatalog.Target(o);
                if (!current.ContainsKey(key)) current[key] = App.Capture(o).Before;
            }
            var native = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var n in s.NativeOn.Concat(s.NativeOff))
                if (!native.ContainsKey(n.Code)) native[n.Code] = NativeSettings.Read(n.Code);
            Func<RegOp[], NativeSaved[], int> matched = (ops, natives) =>
                ops.Count(o => FeatureCatalog.Same(current[FeatureCatalog.Target(o)], o)) + natives.Count(n => native[n.Code] == n.After);
            int onHits = matched(on, s.NativeOn), offHits = matched(off, s.NativeOff);
            bool allOn = onHits == on.Length + s.NativeOn.Length && onHits > 0;
            bool allOff = offHits == off.Length + s.NativeOff.Length && offHits > 0;
            if (allOn && !allOff) { reading.On = true; reading.State = "ligado"; }
            else if (allOff && !allOn) { reading.On = false; reading.State = "desligado"; }
            else if (native.Count == 0 && current.Values.All(v => v.Delete))
            {
                reading.On = s.DefaultOn; reading.Guessed = true; reading.State = s.DefaultOn ? "ligado" : "desligado";
                reading.Detail = "Valor ausente: vale o padrão do Windows.";
            }
            else if (onHits + offHits > 0) { reading.State = "misto"; reading.Detail = "Parte dos valores está em cada estado."; }
            else reading.Detail = "O valor atual não corresponde a nenhum dos dois estados.";
        }
        catch (Exception ex)
        {
            reading.State = "";
            reading.Detail = ex.Message;
        }
        return reading;
    }
}
