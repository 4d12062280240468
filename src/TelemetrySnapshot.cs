using System;

// Uma leitura ao vivo do PC (SystemTelemetry.ReadLive): uso de CPU na janela
// desde a leitura anterior, memória e o que HardwareTelemetry leu (temperatura,
// clock, placas de vídeo, discos). Campo que não foi lido fica null.
public class TelemetrySnapshot
{
    public DateTime SampledAtUtc { get; set; }
    /// <summary>Null na primeira leitura (ela só marca a base) ou quando a CPU não foi lida.</summary>
    public double? CpuPercent { get; set; }
    public MemoryTelemetry Memory { get; set; }
    public HardwareTelemetrySnapshot Hardware { get; set; }
}

public class MemoryTelemetry
{
    public long UsedBytes { get; set; }
    public long TotalBytes { get; set; }
    public int Processes { get; set; }
    public long Handles { get; set; }
}
