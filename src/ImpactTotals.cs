using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Xml.XPath;


/// <summary>
/// Totais da home: bytes liberados e reciclados, programas desinstalados e
/// desde quando se conta.
/// </summary>
public class ImpactTotals
{
    /// <summary>
    /// Long totals hold freed and recycled byte counts past 2 GiB.
    /// </summary>
    public long BytesFreed { get; set; }
    public long BytesRecycled { get; set; }
    public int ProgramsUninstalled { get; set; }
    public string Since { get; set; }
}

internal class ImpactView
{
    public int Settings;
    public int Apps;
    public int Programs;
    public long Freed;
    public long Recycled;
    public string Since;
    public List<string> Gains = new List<string>();
}
