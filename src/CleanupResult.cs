using System.Collections.Generic;

// O que uma limpeza de temporários fez de fato (StorageManager.Execute); fica no histórico em
// Record.Result.
public class CleanupResult
{
    public List<ActionOutcome> Actions { get; set; }
    /// <summary>
    /// Bytes deleted for good, and bytes sent to the Recycle Bin (they come back only when the bin
    /// is emptied). Files counts both.
    /// </summary>
    public long BytesFreed { get; set; }
    public long BytesRecycled { get; set; }
    public int Files { get; set; }
    /// <summary>
    /// Files that stayed (in use, no permission or failed); the same as the "ignorado" and
    /// "falhou" lines in Actions.
    /// </summary>
    public int Left { get; set; }
    /// <summary>
    /// Cancelled: the run stopped early; the files not reached were not touched and are not in Left.
    /// </summary>
    public bool Cancelled { get; set; }
    public CleanupResult() { Actions = new List<ActionOutcome>(); }
}
