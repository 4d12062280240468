/* =================================================================
   Listas da memoria fisica, so leitura: quanta RAM esta em cada lista. Zero e Free sao "desocupadas";
   Standby e a cache do Windows, que ja e descartada sozinha quando outro programa pede lugar.
   ================================================================= */
public class MemoryLists {
    /// <summary>
    /// The code shows no unit for these counts.
    /// </summary>
    public long Total { get; set; }
    public long Available { get; set; }
    public long Free { get; set; }
    public long Zero { get; set; }
    public long Standby { get; set; }
    public long Modified { get; set; }
    public long ModifiedNoWrite { get; set; }
    /// <summary>
    /// Standby split by page priority; it can be null, since nothing here sets it.
    /// </summary>
    public long[] StandbyByPriority { get; set; }
    /* Folga rapida: Free mais Zero. */
    public long FreeTotal { get { return Free + Zero; } }
}
