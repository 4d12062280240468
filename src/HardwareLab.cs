using System.Threading;
using System.Threading.Tasks;

/// <summary>Medições de laboratório usadas pelo benchmark.</summary>
internal static class HardwareLab
{
    /// <summary>
    /// <paramref name="count"/> pings ICMP ao host pela mesma sonda do teste de ping dos jogos
    /// (GamePing.Measure: 1 s de espera, um a cada 250 ms). Cancelar encerra a série mais cedo,
    /// com menos pings enviados.
    /// </summary>
    internal static Task<NetworkResult> PingHost(string host, CancellationToken token, int count)
    {
        return Task.Run(delegate ()
        {
            PingResult r = GamePing.Measure(new PingTarget { Id = host, Name = host, Host = host }, count, token, null);
            var result = new NetworkResult { Sent = r.Sent, Received = r.Received };
            if (r.Received > 0)
            {
                result.Average = r.Average.Value;
                result.Min = r.Min.Value;
                result.Max = r.Max.Value;
                // With a single reply there is no variation to measure, so jitter reads 0.
                result.Jitter = r.Jitter ?? 0;
            }
            return result;
        });
    }
}
