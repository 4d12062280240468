/*
 * Plain data for the benchmark: a session holds machine details plus the metric and note lists
 * that the run methods fill and that go to and from JSON. A stress sample carries one telemetry
 * reading.
 */
using System.Collections.Generic;
using System.Windows.Forms;

public class BenchmarkMetric      { public string Id { get; set; } public string Name { get; set; } public string Unit { get; set; } public double Value { get; set; } public bool HigherIsBetter { get; set; } }
public class BenchmarkSession
{
    public string Id { get; set; }
    public string Created { get; set; }
    public string AppVersion { get; set; }
    public string Windows { get; set; }
    public string Cpu { get; set; }
    public string Gpu { get; set; }
    public string Ram { get; set; }
    public string Profile { get; set; }
    public bool Reference { get; set; }
    public List<BenchmarkMetric> Metrics { get; set; }
    public List<string> Notes { get; set; }
    /// <summary>
    /// The lists start empty so the run methods can call Add without null checks.
    /// </summary>
    public BenchmarkSession() { Metrics = new List<BenchmarkMetric>(); Notes = new List<string>(); }
}
public class StressSample  { public double ElapsedSeconds; public double? ClockMhz, TemperatureC; }
