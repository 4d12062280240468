using System.Drawing;

/// <summary>
/// Cores da imagem de compartilhar (MatchCard.Render). Fixas: a imagem sai igual no tema claro ou
/// escuro e com qualquer cor de destaque, porque quem a recebe não tem o app.
/// </summary>
internal static class ShareCard
{
    /// <summary>FPS médio e rodapé: o roxo da marca.</summary>
    internal static readonly Color ExportAccent = Color.FromArgb(124, 92, 255);
    /// <summary>Fundo, em degradê de cima para baixo.</summary>
    internal static readonly Color ExportBackgroundTop = Color.FromArgb(40, 24, 74);
    internal static readonly Color ExportBackgroundBottom = Color.FromArgb(14, 10, 28);
    /// <summary>Os quatro quadros de números: branco translúcido sobre o fundo.</summary>
    internal static readonly Color ExportTile = Color.FromArgb(22, 255, 255, 255);
}
