// Um item do catálogo: o que App.ApplyTransaction aplica. Operations são as gravações de registro;
// Expected, quando preenchido, é o que os alvos devem ter na hora de aplicar (senão o item é
// ignorado); DesiredNative/RestoreNative são os códigos nativos a gravar. Vai e volta pelo App.Json.
public class Item {
    public string Id { get; set; }
    public string Name { get; set; }
    public string ReviewTitle { get; set; }
    public string Category { get; set; }
    public string Path { get; set; }
    public string Mode { get; set; }
    public string Type { get; set; }
    public bool Native { get; set; }
    public string ActionCode { get; set; }
    public bool Available { get; set; }
    public bool ManualAllowed { get; set; }
    public bool MaxEligible { get; set; }
    public bool DefaultSelected { get; set; }
    public string ReviewLevel { get; set; }
    public string[] Review { get; set; }
    public string[] Notes { get; set; }
    public string[] Conflicts { get; set; }
    public string[] SameTargets { get; set; }
    public RegOp[] Operations { get; set; }
    public RegOp[] Expected { get; set; }
    public NativeSaved[] DesiredNative { get; set; }
    public NativeSaved[] RestoreNative { get; set; }
    public string Asset { get; set; }
    public string Hash { get; set; }
    public string Text { get; set; }
    public string Url { get; set; }
    public string Blocked { get; set; }
}
