using System;
using System.Collections.Generic;

// Uma leitura para HealthAlerts.Check: temperatura da CPU, temperatura de
// cada placa de vídeo (nome, °C), espaço de cada unidade (nome, livre, total,
// em bytes) e, quando lida, a saúde dos discos físicos.
internal class AlertReading
{
    internal double? Cpu;
    internal List<Tuple<string, double>> Gpus = new List<Tuple<string, double>>();
    internal List<Tuple<string, long, long>> Drives = new List<Tuple<string, long, long>>();
    /// <summary>Null quando a saúde dos discos não foi lida nesta verificação.</summary>
    internal List<DiskHealthInfo> Disks;
}
