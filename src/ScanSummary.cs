using System;
using System.Collections.Generic;

/// <summary>Resultado do scan unificado (SmartScan.Summarize / SummarizeTotal).</summary>
class ScanSummary {
    public int Bad;
    public int Warn;
    /// <summary>Passos do nível "Recomendada" (ou da Otimização total que se aplicam).</summary>
    public int Total;
    public int Pending;
    /// <summary>Nota do PC; null quando não foi medida.</summary>
    public int? Score;
    /// <summary>Se o plano foi lido (um plano vazio também conta).</summary>
    public bool PlanKnown;
    /// <summary>Relatório da Otimização total, sem nota.</summary>
    public bool ScoreFree;
    public List<OptimizationStep> Plan;
    public List<TotalStep> TotalPlan;
    public readonly List<ScanFinding> Findings = new List<ScanFinding>();

    /// <summary>Nada a corrigir: sem achados (checkup, otimização ou nota) e tudo medido; a Otimização total só conta como aplicada quando algum passo dela se aplica.</summary>
    public bool AllGood {
        get { return Bad == 0 && Warn == 0 && Pending == 0 && Findings.Count == 0 && PlanKnown && (ScoreFree ? Total > 0 : Score != null); }
    }
}
