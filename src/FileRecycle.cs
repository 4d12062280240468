using System;
using System.IO;
using System.Runtime.InteropServices;

// Manda arquivos para a Lixeira do Windows (dá para recuperar até ela ser esvaziada) e escreve
// tamanhos para a tela.
internal static class FileRecycle
{
    /// <summary>
    /// The one size formatter of the app lives in SystemTelemetry.Format; this is the same text.
    /// </summary>
    internal static string SizeText(long bytes) { return SystemTelemetry.Format(bytes); }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileOperation
    {
        public IntPtr Window;
        public uint Function;
        public string From;
        public string To;
        public ushort Flags;
        public bool Aborted;
        public IntPtr NameMappings;
        public string ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref FileOperation operation);

    private const uint Delete = 3;
    // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI: sem janela nem pergunta; o
    // ALLOWUNDO é o que manda para a Lixeira em vez de apagar de vez.
    private const ushort Quiet = 0x0004 | 0x0010 | 0x0040 | 0x0400;

    /// <summary>
    /// Sends one file or folder to the Recycle Bin, or throws. A file in use comes back as an
    /// IOException with the sharing-violation code, like File.Delete.
    /// </summary>
    internal static void Send(string path)
    {
        if (!App.IsWindows) throw new PlatformNotSupportedException("A Lixeira só existe no Windows.");
        string full = Path.GetFullPath(path);
        // The list of names ends with two nulls: the marshaller adds one, this "\0" is the other.
        FileOperation op = new FileOperation { Function = Delete, From = full + "\0", Flags = Quiet };
        int code = SHFileOperation(ref op);
        if (op.Aborted) throw new OperationCanceledException("O Windows cancelou o envio para a Lixeira: " + full);
        if (code == 32 || code == 33) throw new IOException("Arquivo em uso por outro programa: " + full, unchecked((int)0x80070000) | code);
        if (code == 5) throw new UnauthorizedAccessException("Sem permissão para mandar para a Lixeira: " + full);
        if (code != 0) throw new IOException("O Windows não mandou para a Lixeira (código " + code + "): " + full);
    }
}
