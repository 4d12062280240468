using System.Collections.Generic;

// Um registro do histórico (App.DataRoot\historico\<Id>.json): o que foi feito, quando (Time em ISO
// "o", UTC), por qual conta, os valores de antes (Values/NativeValues) para desfazer, e as etapas.
public class Record {
    public string Id { get; set; }
    public string UserSid { get; set; }
    public string Name { get; set; }
    public string Kind { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public string Time { get; set; }
    public bool ChangesStarted { get; set; }
    public bool RequestedAdmin { get; set; }
    // Registro que desfaz outro: o Id do registro desfeito.
    public string UndoOf { get; set; }
    public bool Undone { get; set; }
    public string[] ItemIds { get; set; }
    public List<SavedValue> Values { get; set; }
    public List<NativeSaved> NativeValues { get; set; }
    public List<StepResult> Steps { get; set; }
    public List<Record> IsolatedSteps { get; set; }
    public List<StepResult> Removals { get; set; }
    public CleanupResult Result { get; set; }
}
