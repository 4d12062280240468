using System.Management;

/// <summary>Uma leitura por ventilador: RPM ou percentual, quando o hardware os expõe.</summary>
public class FanReading { public string Name { get; set; } public string Device { get; set; } public double? Rpm { get; set; } public double? Percent { get; set; } public string Source { get; set; } }
