using System;

// Uma bateria do relatório do Windows (powercfg /batteryreport /xml), lida por
// BatteryHealth.Parse. Capacidades em mWh, como o powercfg entrega.
public class BatteryInfo
{
    public string Name { get; set; }
    public long Design { get; set; }
    public long Full { get; set; }
    public int? Cycles { get; set; }
    /// <summary>Autonomia estimada com a carga cheia de hoje.</summary>
    public TimeSpan? Runtime { get; set; }
    /// <summary>Autonomia estimada com a carga de fábrica.</summary>
    public TimeSpan? DesignRuntime { get; set; }
}
