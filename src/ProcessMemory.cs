/*
 * Builds a map from process id to private memory bytes out of a single system process snapshot
 * taken with NtQuerySystemInformation. When the query fails it returns an empty map instead of
 * throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;

// Memória privada por processo em uma leitura só: um NtQuerySystemInformation com a lista de processos do sistema.
internal static class ProcessMemory
{
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int kind, IntPtr buffer, int length, out int returned);

    internal static Dictionary<int, long> PrivateBytes()
    {
        Dictionary<int, long> result = new Dictionary<int, long>();
        // Starts at 1 MiB and tries up to six times. On the too-small status, the size becomes the
        // larger of double the size and the reported need plus 64 KiB; for example, returned
        // 3,000,000 gives 3,065,536. After six such results the map comes back empty.
        int size = 1024 * 1024;
        for (int attempt = 0; attempt < 6; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int returned;
                int status = NtQuerySystemInformation(5, buffer, size, out returned);
                if (status == unchecked((int)0xC0000004)) { size = Math.Max(size * 2, returned + 65536); continue; }
                if (status != 0) return result;
                // Entries are chained by the offset stored at their start. Each entry is read
                // before its offset is checked, so the last entry, whose offset is 0, is included.
                // A repeated pid overwrites the earlier value.
                long position = 0;
                while (true)
                {
                    IntPtr entry = new IntPtr(buffer.ToInt64() + position);
                    int offset = Marshal.ReadInt32(entry, 0);
                    long privateBytes = Marshal.ReadInt64(entry, 8);
                    int pid = (int)Marshal.ReadIntPtr(entry, 80).ToInt64();
                    result[pid] = privateBytes;
                    if (offset == 0) break;
                    position += offset;
                }
                return result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return result;
    }
}
