/// <summary>
/// Windows cleanup items the player can tick.
/// </summary>
public class WindowsCleanupItem
{
    public string Id { get; set; }
    public string Handler { get; set; }
    public string Name { get; set; }
    public string Detail { get; set; }
    public string Cost { get; set; }
    public bool Suggested { get; set; }
}

public class WindowsCleanupState
{
    public string Id { get; set; }
    public bool Present { get; set; }
    /// <summary>
    /// Null when no size estimate is possible. Partial means the number is a lower bound, cut short
    /// by the time limit or by unreadable folders.
    /// </summary>
    public long? Bytes { get; set; }
    public bool Partial { get; set; }
}
