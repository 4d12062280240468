/// <summary>
/// O que Runtimes.Detect achou de um componente: State é um dos textos de Runtimes (instalado, não instalado,
/// desatualizado, parcial, parte do Windows); Missing e Outdated marcam o que o conserto deve instalar.
/// </summary>
internal class RuntimeState {
    public string Id, State, Version;
    public bool Missing, Outdated;
}
