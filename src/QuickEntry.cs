/*
 * Plain data holder for one quick-entry item; its public fields carry no logic or validation.
 */
using System.Drawing;
using System.Windows.Forms;

// Um item da entrada rápida.
internal class QuickEntry
{
    public string Kind;
    public string Key;
    public string Title;
    public string Detail;
    public string Words;
    public object Tag;
    public DalbedexIcon Icon;
}
