/*
 * Reads Windows' physical memory lists and runs memory-purge steps named by string ids. Run reads
 * the lists once through Read. Then, for each requested id, RunStep enables the privilege that
 * step needs and issues the native command, and Run reads the lists again and writes a
 * before/after line into a StepResult. Title and Explain supply the texts for each id. Parse turns
 * raw page counts into byte totals, and Failure converts native status codes into exceptions whose
 * messages end up in the results.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

// Memória do sistema de verdade: lê as listas internas que o próprio Windows gerencia (zerada, livre, modificada, em espera por prioridade) e executa os comandos de limpeza por NtSetSystemInformation. Exige privilégios de administrador. Executa uma etapa por vez, lendo antes e depois, para o laudo funcionar.
internal static class MemoryDeep
{
    /// <summary>
    /// Step ids shared by Title, Explain, RunStep and Run; any other string makes those methods
    /// throw ArgumentException.
    /// </summary>
    internal const string WorkingSets = "working-sets";
    internal const string FileCache = "file-cache";
    internal const string ModifiedList = "modified";
    internal const string Standby = "standby";
    internal const string StandbyLow = "standby-low";
    internal const string Combine = "combine";

    // Recomendado: tudo menos esvaziar a memória de trabalho e a limpeza só de baixa prioridade.
    internal static readonly string[] Recommended = new string[] { FileCache, ModifiedList, Standby, Combine };
    /// <summary>
    /// Lists all six ids, but Run executes steps in the order of the array it is given, not this
    /// one.
    /// </summary>
    internal static readonly string[] Order = new string[] { WorkingSets, FileCache, ModifiedList, Standby, StandbyLow, Combine };

    /// <summary>
    /// Information classes passed to the ntdll query and set calls. The memory-list class serves
    /// both the read in Read and the commands sent by MemoryCommand.
    /// </summary>
    private const int SystemMemoryListInformation = 80;
    private const int SystemCombinePhysicalMemoryInformation = 130;

    /// <summary>
    /// Sequential layout filled by GlobalMemoryStatusEx; Length must hold the struct size before
    /// the call, which Read sets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPage;
        public ulong AvailablePage;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong Extended;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int kind, IntPtr buffer, int length, out int returned);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int kind, IntPtr buffer, int length);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemFileCacheSize(IntPtr minimum, IntPtr maximum, int flags);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);

    /// <summary>
    /// Pack 4 places Luid right after Count with no padding. This gives a 16-byte block holding one
    /// privilege entry, the shape AdjustTokenPrivileges reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public int Count;
        public long Luid;
        public int Attributes;
    }

    // Explicado em linguagem simples: o que cada ponto libera e o risco de usar aberto.
    internal static string Title(string step)
    {
        switch (step)
        {
            case WorkingSets: return "Esvaziar a memória de trabalho de todos os processos";
            case FileCache: return "Reduzir o cache de arquivos do sistema";
            case ModifiedList: return "Gravar no disco as páginas modificadas";
            case Standby: return "Limpar a lista de espera (standby) inteira";
            case StandbyLow: return "Limpar só a lista de espera de baixa prioridade";
            case Combine: return "Combinar páginas de memória idênticas";
        }
        throw new ArgumentException("Etapa de memória desconhecida: " + step);
    }
    internal static string Explain(string step)
    {
        switch (step)
        {
            case WorkingSets: return "Tira da RAM a memória de todos os programas abertos e dos serviços do Windows. Libera MUITA RAM, mas boa parte vai para o arquivo de paginação no disco: ao voltar para um programa, ele fica lento por alguns segundos. Use só antes de um jogo pesado com a RAM quase cheia.";
            case FileCache: return "Encolhe o cache de arquivos do próprio Windows (metadados e arquivos lidos recentemente). O Windows volta a montá-lo conforme o uso.";
            case ModifiedList: return "Grava no disco as páginas alteradas que aguardavam gravação, para que possam ser liberadas.";
            case Standby: return "Libera toda a memória em espera (cache de arquivos e programas fechados). É o que mais aumenta a RAM livre; os próximos arquivos abertos são lidos do disco de novo.";
            case StandbyLow: return "Libera só a parte menos útil da memória em espera (prioridade baixa). Mais suave; ignorada quando a limpeza completa do standby está marcada.";
            case Combine: return "Procura páginas de memória com conteúdo idêntico e mantém uma cópia só (Windows 10 ou mais novo).";
        }
        throw new ArgumentException("Etapa de memória desconhecida: " + step);
    }

    // long[0] zerada, [1] livre, [2] modificada, [3] modificada sem gravação, [5..12] em espera por prioridade (0 a 7). Cada contagem vem em páginas.
    internal static MemoryLists Parse(long[] words, long pageSize, long total, long available)
    {
        // Needs at least 13 words because the last standby priority sits at index 12; word 4 is
        // never read. Each count is multiplied by the page size, so 1000 free pages at 4096 bytes
        // give Free = 4,096,000.
        if (words == null || words.Length < 13) throw new ArgumentException("Resposta de memória incompleta do Windows.");
        if (pageSize <= 0) throw new ArgumentException("Tamanho de página inválido.");
        MemoryLists m = new MemoryLists();
        m.Total = total;
        m.Available = available;
        m.Zero = words[0] * pageSize;
        m.Free = words[1] * pageSize;
        m.Modified = words[2] * pageSize;
        m.ModifiedNoWrite = words[3] * pageSize;
        m.StandbyByPriority = new long[8];
        for (int i = 0; i < 8; i++) m.StandbyByPriority[i] = words[5 + i] * pageSize;
        // Standby is the sum of the eight priority buckets read from indices 5 to 12.
        m.Standby = m.StandbyByPriority.Sum();
        return m;
    }

    // Lê as listas sem alterar nada. Se o sistema recusar por falta de privilégio, lança na hora: medir sem alterar nunca finge medir.
    internal static MemoryLists Read()
    {
        MemoryStatus status = new MemoryStatus();
        status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
        long total = 0;
        long available = 0;
        // If GlobalMemoryStatusEx fails, Total and Available stay zero while the list counts are
        // still read.
        if (GlobalMemoryStatusEx(ref status))
        {
            total = (long)status.TotalPhysical;
            available = (long)status.AvailablePhysical;
        }
        // The list query uses a fixed 512-byte buffer. Any non-zero status becomes an exception
        // through Failure, so a caller without the privilege gets an error instead of empty
        // numbers.
        IntPtr buffer = Marshal.AllocHGlobal(512);
        try
        {
            int returned;
            int status2 = NtQuerySystemInformation(SystemMemoryListInformation, buffer, 512, out returned);
            if (status2 != 0) throw Failure(status2, "Leitura das listas de memória");
            // The array is padded to at least 13 words so Parse's length check passes even if
            // fewer bytes came back; the padding stays zero.
            long[] words = new long[Math.Max(13, returned / 8)];
            Marshal.Copy(buffer, words, 0, Math.Min(words.Length, returned / 8));
            return Parse(words, Environment.SystemPageSize, total, available);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Two specific status codes become UnauthorizedAccessException with an administrator hint. Any
    /// other status is translated to a Windows error code and wrapped in Win32Exception with that
    /// code's text and the status in hex.
    /// </summary>
    private static Exception Failure(int status, string what)
    {
        int dos = RtlNtStatusToDosError(status);
        if (status == unchecked((int)0xC0000061) || status == unchecked((int)0xC0000022))
            return new UnauthorizedAccessException(what + ": o Windows exige o app aberto como administrador.");
        return new Win32Exception(dos, what + ": " + new Win32Exception(dos).Message + " (NTSTATUS 0x" + status.ToString("X8") + ").");
    }

    /// <summary>
    /// Opens this process's token with query and adjust-privileges access, looks up the named
    /// privilege and enables it. The token handle is closed in finally even when a step throws.
    /// </summary>
    private static void EnablePrivilege(string name)
    {
        IntPtr token;
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            long luid;
            if (!LookupPrivilegeValue(null, name, out luid)) throw new Win32Exception(Marshal.GetLastWin32Error());
            TokenPrivilege state = new TokenPrivilege();
            state.Count = 1;
            state.Luid = luid;
            state.Attributes = 0x00000002;
            if (!AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // AdjustTokenPrivileges can return true without granting the privilege. That case
            // leaves last error 1300, which this line reports as needing administrator rights.
            if (Marshal.GetLastWin32Error() == 1300) throw new UnauthorizedAccessException("O privilégio " + name + " exige o app aberto como administrador.");
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Sends one memory-list command as a 4-byte integer through the set call; RunStep picks the
    /// number for each step.
    /// </summary>
    private static void MemoryCommand(int command, string what)
    {
        IntPtr buffer = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(buffer, command);
            int status = NtSetSystemInformation(SystemMemoryListInformation, buffer, 4);
            if (status != 0) throw Failure(status, what);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Passes a zeroed 24-byte block for page combining. On success it reads the 64-bit value at
    /// offset 8 back as the number of pages combined.
    /// </summary>
    private static long CombinePages()
    {
        IntPtr buffer = Marshal.AllocHGlobal(24);
        try
        {
            for (int i = 0; i < 24; i += 4) Marshal.WriteInt32(buffer, i, 0);
            int status = NtSetSystemInformation(SystemCombinePhysicalMemoryInformation, buffer, 24);
            if (status != 0) throw Failure(status, "Combinação de páginas");
            return Marshal.ReadInt64(buffer, 8);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Enables the privilege each step needs, runs the step and returns extra text for the report,
    /// which is empty except for Combine. For example, 500 combined pages at 4096 bytes are
    /// reported as 500 pages plus SystemTelemetry.Format(2,048,000).
    /// </summary>
    private static string RunStep(string step)
    {
        switch (step)
        {
            case WorkingSets: EnablePrivilege("SeProfileSingleProcessPrivilege"); MemoryCommand(2, "Esvaziar memória de trabalho"); return "";
            case ModifiedList: EnablePrivilege("SeProfileSingleProcessPrivilege"); MemoryCommand(3, "Gravar lista modificada"); return "";
            case Standby: EnablePrivilege("SeProfileSingleProcessPrivilege"); MemoryCommand(4, "Limpar lista de espera"); return "";
            case StandbyLow: EnablePrivilege("SeProfileSingleProcessPrivilege"); MemoryCommand(5, "Limpar lista de espera de baixa prioridade"); return "";
            case FileCache:
                // SetSystemFileCacheSize(-1, -1, 0) esvazia o cache de arquivos do sistema. Pede SeIncreaseQuotaPrivilege.
                EnablePrivilege("SeIncreaseQuotaPrivilege");
                // A false result becomes Win32Exception built from the last Windows error, with
                // its text added to the message.
                if (!SetSystemFileCacheSize(new IntPtr(-1), new IntPtr(-1), 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Reduzir o cache de arquivos: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                return "";
            case Combine:
                EnablePrivilege("SeProfileSingleProcessPrivilege");
                long saved = CombinePages();
                return saved + " página(s) combinada(s) (" + SystemTelemetry.Format(saved * Environment.SystemPageSize) + ").";
        }
        throw new ArgumentException("Etapa de memória desconhecida: " + step);
    }

    internal static string Describe(MemoryLists m)
    {
        return "livre " + SystemTelemetry.Format(m.FreeTotal) + " · em espera " + SystemTelemetry.Format(m.Standby) + " · modificada " + SystemTelemetry.Format(m.Modified) + " · disponível " + SystemTelemetry.Format(m.Available);
    }

    internal static string Delta(MemoryLists before, MemoryLists after)
    {
        // Compares FreeTotal after against before. Going from 2 GB to 2.5 GB gives "+" and the
        // formatted 0.5 GB; a drop gives the minus sign with the absolute value.
        long diff = after.FreeTotal - before.FreeTotal;
        return (diff >= 0 ? "+" : "−") + SystemTelemetry.Format(Math.Abs(diff)) + " de RAM livre";
    }

    // Executa as etapas uma de cada vez, na ordem em que vieram, lendo as listas antes e depois de cada uma. A limpeza de baixa prioridade é pulada quando a limpeza completa da lista de espera também foi pedida.
    internal static List<StepResult> Run(string[] steps, Action<string> progress, out MemoryLists first, out MemoryLists last)
    {
        List<StepResult> results = new List<StepResult>();
        // The first Read runs before any step, so if the list query is refused, Run throws and no
        // step is attempted.
        first = Read();
        MemoryLists before = first;
        foreach (string step in steps)
        {
            // The row is added before the step runs, so a skipped step keeps the status
            // "ignorado". Title is called outside the try, so an unknown id throws out of Run
            // instead of being recorded as a failure.
            StepResult row = new StepResult { Id = step, Name = Title(step), Status = "ignorado", Message = "" };
            results.Add(row);
            // The low-priority clear is skipped whenever the full standby clear is also in the
            // list, in whatever order they appear.
            if (step == StandbyLow && steps.Contains(Standby))
            {
                row.Message = "Coberta pela limpeza completa da lista de espera.";
                continue;
            }
            if (progress != null) progress(Title(step));
            try
            {
                string info = RunStep(step);
                MemoryLists after = Read();
                row.Status = "aplicado";
                row.Message = Delta(before, after) + ". Antes: " + Describe(before) + ". Depois: " + Describe(after) + "." + (info.Length > 0 ? " " + info : "");
                // Only a successful step moves the baseline, so after a failure the next step's
                // delta is measured from the last good read.
                before = after;
            }
            catch (Exception error)
            {
                // Any exception from the step, or from the read after it, marks the row as failed
                // with ErrorHelp's text, and the loop goes on to the next step.
                row.Status = "falhou";
                row.Message = ErrorHelp.Text(error);
            }
        }
        // last is the last successful read, or first when no step succeeded.
        last = before;
        return results;
    }
}
