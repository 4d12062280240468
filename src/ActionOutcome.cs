// Uma linha do resultado de uma limpeza (StorageManager.Execute). Para cada categoria, uma linha com
// o que saiu ("apagado" ou "na Lixeira", com arquivos e bytes); para cada arquivo que ficou, uma
// linha com o caminho: "ignorado" quando está em uso por outro programa, "falhou" nos outros casos
// (sem permissão, erro de disco). Quem lê o resultado conta "falhou" e "ignorado" como sobras.
public class ActionOutcome
{
    public string Category { get; set; }
    /// <summary>
    /// The file that stayed; null on a category's line of what was removed.
    /// </summary>
    public string Path { get; set; }
    public string State { get; set; }
    public int Files { get; set; }
    public long Bytes { get; set; }
    public string Message { get; set; }
}
