/*
 * Plain data holders with no behavior: a rule pairs descriptive text with lists of process and
 * service names, a finding repeats the rule's text fields and adds measured CPU, I/O rate, private
 * memory and a count of matched names, a sample keeps raw per-process counters, and a report
 * gathers findings with overall timing and CPU totals.
 */
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;

public class HunterRule
{
    public string Key { get; set; }
    public string Kind { get; set; }
    public string Title { get; set; }
    public string Explain { get; set; }
    public string Feature { get; set; }
    public string FixPage { get; set; }
    public string FixQuery { get; set; }
    public string[] Processes { get; set; }
    public string[] Services { get; set; }
}

public class HunterFinding
{
    public string Key { get; set; }
    public string Kind { get; set; }
    public string Title { get; set; }
    public string Explain { get; set; }
    public string Feature { get; set; }
    public string FixPage { get; set; }
    public string FixQuery { get; set; }
    public double Cpu { get; set; }
    public double IoPerSecond { get; set; }
    public long PrivateBytes { get; set; }
    public int Count { get; set; }
    public List<string> Names { get; set; }
    public bool Known { get; set; }
    /// <summary>
    /// Names starts as an empty list, so names can be added without a null check.
    /// </summary>
    public HunterFinding() { Names = new List<string>(); }
}

public class HunterSample
{
    public string Name;
    public long Created;
    public long Cpu;
    public long Io;
    public long Private;
}

public class HunterReport
{
    public List<HunterFinding> Findings { get; set; }
    public double Seconds { get; set; }
    public double TotalCpu { get; set; }
    public double BackgroundCpu { get; set; }
    public int Processes { get; set; }
    /// <summary>
    /// Findings starts empty rather than null, so a report with nothing found can still be looped
    /// over.
    /// </summary>
    public HunterReport() { Findings = new List<HunterFinding>(); }
}
