using System;
using System.Collections.Generic;
using System.Linq;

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
    /// Summary of valid frame times in ms (GameBench.Capture already rejected the invalid ones).
    /// No frames give all zeros.
    /// </summary>
    internal static FrameSummary Of(IEnumerable<double> frames)
    {
        var sorted = (frames ?? new double[0]).ToList();
        sorted.Sort();
        var s = new FrameSummary { Count = sorted.Count };
        if (sorted.Count == 0) return s;
        double total = sorted.Sum();
        s.Seconds = total / 1000.0;
        s.AverageFps = sorted.Count * 1000.0 / total;
        s.P99 = Percentile(sorted, 0.99);
        s.Low1 = 1000.0 / s.P99;
        s.Low01 = 1000.0 / Percentile(sorted, 0.999);
        double threshold = Math.Max(Percentile(sorted, 0.5) * 2.5, 33.4);
        s.Stutters = sorted.Count(f => f > threshold);
        return s;
    }

    // Nearest rank: with 1000 frames, p = 0.99 is the 990th smallest frame time.
    static double Percentile(List<double> sorted, double p)
    {
        int rank = (int)Math.Max(1, Math.Ceiling(sorted.Count * p));
        return sorted[Math.Min(rank, sorted.Count) - 1];
    }
}
