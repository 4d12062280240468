/*
 * Data holders filled by GpuDriver.Read: one entry per adapter that is kept, plus read error
 * messages. Both lists start out empty.
 */
using System;
using System.Collections.Generic;

public class GpuDriverInfo
{
    public string Name { get; set; }
    public string Version { get; set; }
    public DateTime? Date { get; set; }
    public string Vendor { get; set; }
}

public class GpuDriverReport
{
    public List<GpuDriverInfo> Adapters { get; set; }
    public List<string> Errors { get; set; }

    public GpuDriverReport()
    {
        Adapters = new List<GpuDriverInfo>();
        Errors = new List<string>();
    }
}
