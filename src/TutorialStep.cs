using System.Windows.Forms;

// Tutorial: passo a passo escrito de cada página; percorrível por inteiro

public class TutorialStep
{
	public string Title { get; set; }
	public string Text { get; set; }
	/// <summary>
	/// Name of the program page to highlight.
	/// </summary>
	public string Page { get; set; }       // nó da página do programa a destacar
	public string Button { get; set; }     // botão a mostrar e destacar (opcional)
}
