/// <summary>
/// Resultado de uma série de pings do benchmark de rede. Média, mínimo, máximo e jitter (ms) só
/// valem quando Received é maior que zero; sem resposta ficam em 0.
/// </summary>
public class NetworkResult
{
    public int Sent { get; set; }
    public int Received { get; set; }
    public double Average { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Jitter { get; set; }
}
