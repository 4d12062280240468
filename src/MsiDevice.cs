using Microsoft.Win32;

/// <summary>Um dispositivo com interrupções configuradas (MSI ou prioridade), do registro ou dos arquivos salvos.</summary>
internal class MsiDevice
{
    /// <summary>
    /// All four fields are plain strings with no validation here.
    /// </summary>
    public string Instance, Name, Kind, Value;
}
