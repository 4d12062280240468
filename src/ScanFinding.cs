using System;

/// <summary>Um achado do scan unificado: uma linha do radar com a página que resolve.</summary>
class ScanFinding {
    public string Title;
    public string Detail;
    /// <summary>Página que o botão "Abrir" mostra; null esconde o botão.</summary>
    public string Page;
    /// <summary>"checkup", "optimize" ou "score".</summary>
    public string Kind;
    /// <summary>2 = vermelho, 1 = amarelo.</summary>
    public int Severity;
}
