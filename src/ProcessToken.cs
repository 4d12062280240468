// Um processo dentro de um ProcessGroup ("Apps e RAM"): o id para fechá-lo, a memória e o
// processador que usa.
public class ProcessToken
{
    public int Id { get; set; }
    public double MemoryMB { get; set; }
    public double CpuPercent { get; set; }
    /// <summary>
    /// Why the process must not be closed (system, driver, antivirus...); null or empty means it
    /// can be closed.
    /// </summary>
    public string Protection { get; set; }
}
