// Uma etapa de um registro do histórico: o item, o status ("aplicado", "falhou", "ignorado"...) e a
// mensagem mostrada no Histórico.
public class StepResult {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
}
