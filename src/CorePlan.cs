/// <summary>
/// Which CPU threads the game gets and which the background apps get (GameCores.Plan).
/// A new plan is the "none" plan: nothing to separate.
/// </summary>
public class CorePlan
{
    /// <summary>Affinity mask for the game.</summary>
    public ulong Game { get; set; }
    /// <summary>Affinity mask for the background apps.</summary>
    public ulong Background { get; set; }
    /// <summary>"hybrid", "x3d", "ccd" or "none".</summary>
    public string Kind { get; set; } = "none";
}
