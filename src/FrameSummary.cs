using System;
using System.Collections.Generic;

/// <summary>
/// Os números de uma medição de quadros, na régua do Histórico de FPS (MatchRecorder): FPS médio,
/// 1% e 0,1% low pelo percentil do tempo de quadro, e engasgos acima de 2,5 vezes a mediana.
/// </summary>
public class FrameSummary
{
    /// <summary>Sum of the frame times, in seconds.</summary>
    public double Seconds { get; set; }
    public int Count { get; set; }
    public double AverageFps { get; set; }
    /// <summary>1% low: 1000 / P99.</summary>
    public double Low1 { get; set; }
    /// <summary>0.1% low: 1000 / the 99.9th percentile frame time.</summary>
    public double Low01 { get; set; }
    /// <summary>99th percentile frame time, in ms.</summary>
    public double P99 { get; set; }
    /// <summary>Frames slower than 2.5 times the median, never below 33.4 ms (as MatchRecorder).</summary>
    public int Stutters { get; set; }

    /// <summary>
    /// Summary of valid frame times in ms (GameBench.Capture already rejected the invalid ones),
    /// counted by MatchRecorder: percentiles to 0.1 ms. No frames give all zeros.
    /// </summary>
    internal static FrameSummary Of(IEnumerable<double> frames)
    {
        var m = new MatchRecorder();
        foreach (double f in frames ?? new double[0]) m.Add(f);
        var s = new FrameSummary { Count = (int)m.Frames };
        if (m.Frames == 0) return s;
        MatchSummary match = m.Finish(null, DateTime.Now, 0);
        s.Seconds = m.TotalMs / 1000.0;
        s.AverageFps = match.AvgFps;
        s.P99 = m.Percentile(0.99);
        s.Low1 = 1000.0 / s.P99;
        s.Low01 = 1000.0 / m.Percentile(0.999);
        s.Stutters = match.Stutters;
        return s;
    }
}
