using System.Windows.Forms;

/*
 * A section that a DalbedexStackPanel can place and filter out. Its height in
 * the stack is its own current height.
 */
internal class DalbedexCardSection : DalbedexSection, IStackRow
{
    internal bool FilteredOut;
    public bool Included { get { return !FilteredOut; } }

    /// <summary>
    /// A card section sets its own height, so the width is ignored here.
    /// </summary>
    public int HeightFor(int width)
    {
        return Height;
    }
}
