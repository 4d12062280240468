/*
 * Plain data holders with no logic: one adapter's details, a reading that gathers adapters with a
 * running flag and usage figures, and a verdict with status text and two display flags.
 */
using System;
using System.Collections.Generic;

public class GpuAdapter
{
    public string Name { get; set; }
    public uint Vendor { get; set; }
    public long VramMb { get; set; }
    public string Luid { get; set; }
    public int Outputs { get; set; }
    public bool Integrated { get; set; }
}

public class GpuReading
{
    public bool Running;
    public int? Preference;
    public List<GpuAdapter> Adapters = new List<GpuAdapter>();
    /// <summary>
    /// Keys compare ordinally ignoring case, so keys differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, double> Usage = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
}

internal class GpuVerdict
{
    public string Status;
    public string Text;
    public bool SuggestPreference;
    public bool ShowGuide;
}
