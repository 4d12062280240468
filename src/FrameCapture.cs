using System.Collections.Generic;

/// <summary>
/// Uma medição de quadros: o nome mostrado e os fluxos de tempos de quadro (GameBench.Capture
/// monta um fluxo por processo).
/// </summary>
public class FrameCapture
{
    /// <summary>What the capture is shown as ("CS2 — 2024-01-02 13.04").</summary>
    public string Label { get; set; }
    public List<FrameStream> Streams { get; set; } = new List<FrameStream>();
}
