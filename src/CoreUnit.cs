/// <summary>
/// One physical core as read from the processor topology (GameCores.Read).
/// </summary>
public class CoreUnit
{
    /// <summary>Logical processors of the core (group 0).</summary>
    public ulong Mask { get; set; }
    /// <summary>EfficiencyClass: higher is faster (P-cores on a hybrid chip).</summary>
    public byte Efficiency { get; set; }
    /// <summary>Index of the L3 cache the core shares; below zero when no L3 matched.</summary>
    public int Cache { get; set; } = -1;
    /// <summary>Size of that L3 cache in bytes.</summary>
    public long CacheSize { get; set; }
}
