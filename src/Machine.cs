// O que App.ScanHardware leu do PC. Ram "—" = não lida.
public class Machine {
    public bool Windows { get; set; }
    public int Build { get; set; }
    public string OS { get; set; }
    public string Edition { get; set; }
    public string Cpu { get; set; }
    public string Gpu { get; set; }
    public string Ram { get; set; }
    public Machine() { OS = ""; Edition = ""; Cpu = ""; Gpu = ""; Ram = "—"; }
}
