/// <summary>
/// A row of a DalbedexStackPanel: a row that is not Included gets no slot, and HeightFor gives
/// the row's height at a width (it may be called before the row has that width).
/// </summary>
internal interface IStackRow
{
    bool Included { get; }
    int HeightFor(int width);
}
