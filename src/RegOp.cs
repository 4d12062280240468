using System;

// Uma operação de registro do catálogo: grava Data (Kind "DWord" ou "String") em Hive\Key\Name, ou
// apaga o valor quando Delete. Vai e volta pelo App.Json (histórico e originais das features).
public class RegOp {
    public string Hive { get; set; }
    public string Key { get; set; }
    public string Name { get; set; }
    public string Data { get; set; }
    public string Kind { get; set; }
    public bool Delete { get; set; }
}

// O valor que um alvo tinha antes de uma mudança (Before.Delete = o valor não existia).
public class SavedValue {
    public RegOp Before { get; set; }
}

// Um código nativo (serviço, tarefa, plano, SPI...) com o valor antes e o valor pedido ("1"/"0" ou o
// texto próprio do código).
public class NativeSaved {
    public string Code { get; set; }
    public string Before { get; set; }
    public string After { get; set; }
}

// Uma escolha de um ajuste com várias opções: as operações que a aplicam.
public class SettingChoice {
    public RegOp[] Ops = new RegOp[0];
}
