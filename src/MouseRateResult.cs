/// <summary>
/// Holds four public result fields and has no behavior of its own.
/// </summary>
internal class MouseRateResult
{
    public int Hz, Measured, Events;
    public double SkipPercent;
}
