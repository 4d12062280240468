// Um aviso de saúde pronto para o balão da bandeja: chave da calma, página que
// o clique abre, título e texto.
internal class HealthAlert
{
    internal string Key;
    internal string Page;
    internal string Title;
    internal string Text;
}
