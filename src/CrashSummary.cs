using System;
using System.Collections.Generic;

// Diagnóstico de confiabilidade: eventos de falha registrados pelo Windows, o relatório de erros do Windows e os despejos de memória gravados quando o sistema reinicia sozinho por erro grave.
public class CrashEvent
{
    public DateTime Time { get; set; }

    // Tipo do evento em texto, por exemplo "Driver de vídeo reiniciado".
    public string Kind { get; set; }

    // Código de parada do Windows, quando o evento traz um.
    public uint? Code { get; set; }

    // Driver ou programa que o Windows culpou, quando o evento traz o nome.
    public string Driver { get; set; }

    // Número do evento do Windows (WHEA) quando houve erro de hardware, ou zero em eventos por software.
    public int WheaId { get; set; }

    public string File { get; set; }

    /// <summary>
    /// True when the stop code is one CrashReport classes as video, or when the event kind is
    /// exactly the video driver restart text. Any other spelling of that text does not count.
    /// </summary>
    public bool Video { get { return (Code != null && CrashReport.IsVideo(Code.Value)) || Kind == "Driver de vídeo reiniciado"; } }
}

/// <summary>
/// One memory dump file found on disk. Code stays null when no stop code was read for it.
/// </summary>
public class CrashDumpFile
{
    public string Path { get; set; }
    public long Bytes { get; set; }
    public DateTime Time { get; set; }
    public uint? Code { get; set; }
}

public class CrashSummary
{
    /// <summary>
    /// The constructor fills all lists, so callers can add to them without null checks.
    /// </summary>
    public List<CrashEvent> Events { get; set; }
    public List<CrashDumpFile> Files { get; set; }

    // False quando a conta usada não pôde ler a pasta de despejos do Windows.
    public bool FilesReadable { get; set; }
    public List<string> Errors { get; set; }
    public string Gpu { get; set; }
    /// <summary>
    /// Length of the look-back window in days that the summary covers.
    /// </summary>
    public int Days { get; set; }

    /// <summary>
    /// Starts with empty lists and an empty GPU name. FilesReadable starts true and is only meant
    /// to drop when the dump folder cannot be read.
    /// </summary>
    public CrashSummary()
    {
        Events = new List<CrashEvent>();
        Files = new List<CrashDumpFile>();
        Errors = new List<string>();
        Gpu = "";
        FilesReadable = true;
    }
}
