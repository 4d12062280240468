using System;
using System.Collections.Generic;

// Memória dos avisos de saúde entre uma verificação e outra: quando cada chave
// foi mostrada por último e quantas leituras quentes seguidas cada sensor tem.
// Quem chama HealthAlerts.Check guarda a mesma instância.
internal class AlertState
{
    internal Dictionary<string, DateTime> Shown = new Dictionary<string, DateTime>();
    internal Dictionary<string, int> Streak = new Dictionary<string, int>();
}
