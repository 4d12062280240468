using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

internal static class TimerBoost
{
    /// <summary>0,5 ms em unidades de 100 ns; o padrão do Windows é 15,6 ms.</summary>
    internal const int Target = 5000;
    private static int requested;

    // NtSetTimerResolution / NtQueryTimerResolution: APIs do ntdll; unidade de 100 ns.
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(int desired, [MarshalAs(UnmanagedType.U1)] bool set, out int current);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out int coarsest, out int finest, out int current);

    // Controle de economia de energia do processo.
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottling
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottling info, int size);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    internal static bool Active { get { return requested > 0; } }

    /// <summary>Leitura pura do registro (sem shell nem WMI): é a base do mapa de limitações.</summary>
    internal static int Build()
    {
        try
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                // 0 also stands for a missing or non-numeric value, and Limitation then returns
                // null for it.
                return key != null && int.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out build) ? build : 0;
            }
        }
        catch { return 0; }                      // sem leitura, trata como build desconhecido (mapa sem Windows 11)
    }

    /// <summary>
    /// Política do Windows 11 (build 22000+): por padrão um timer elevado só vale para o próprio
    /// processo que o pediu — definir a chave global exige reinicialização.
    /// </summary>
    internal static bool GlobalRequests()
    {
        try
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\kernel"))
                return key != null && key.GetValue("GlobalTimerResolutionRequests") is int && (int)key.GetValue("GlobalTimerResolutionRequests") == 1;
        }
        catch { return false; }
    }

    /// <summary>Aviso do que o Windows limita em cada versão; null quando não há limitação.</summary>
    internal static string Limitation(int build, bool global)
    {
        // Build 22000 and later: with the global key set there is nothing to warn about; without
        // it the user is told to turn it on.
        if (build >= 22000) return global
            ? null
            : "No Windows 11 o timer só vale para o jogo com \"Resolução de timer global (Windows 11)\" ligada em Desempenho (pede reiniciar).";
        // Builds 19041 to 21999 warn unconditionally; older builds have no limitation.
        if (build >= 19041) return "Nesta versão do Windows 10 um programa não muda o timer de outro: a opção fica sem efeito neste PC.";
        return null;
    }

    /// <summary>
    /// Sobe o timer do processo do optimizer. Devolve o resolution atual (100 ns) ou -1 se falhar.
    /// Enquanto esta referência viver no processo, o timer elevado vale para o app inteiro.
    /// </summary>
    internal static int Begin()
    {
        // A second Begin does not stack another request; it only reports the current resolution.
        if (requested > 0) return Current();
        // ntdll exists only on Windows: elsewhere the request fails like a refused one.
        if (!App.IsWindows) return -1;
        int coarsest, finest, current;
        var query = NtQueryTimerResolution(out coarsest, out finest, out current);
        var value = Target;
        // The finest value is the smallest period the system allows, which is a larger number. If
        // finest is 10000 (1 ms), the request becomes 10000 instead of 5000.
        if (query == 0 && finest > value) value = finest;               // pediu mais do que a CPU entrega: usa o mínimo real
        try
        {
            // ControlMask 0x4 with StateMask 0 turns off power throttling of the timer resolution
            // for this process, so Windows does not ignore the request.
            var throttling = new PowerThrottling { Version = 1, ControlMask = 0x4, StateMask = 0 };
            SetProcessInformation(GetCurrentProcess(), 4 /* ProcessPowerThrottling */, ref throttling, Marshal.SizeOf(typeof(PowerThrottling)));
        }
        catch { }                                                       // o pedido abaixo é a parte que importa
        if (NtSetTimerResolution(value, true, out current) != 0) return -1;
        // The requested value is stored so that End can release exactly the same request.
        requested = value;
        return current;
    }

    internal static void End()
    {
        if (requested == 0) return;
        int current;
        try { NtSetTimerResolution(requested, false, out current); } catch { }
        // requested is cleared even when the release fails, so Active turns false either way.
        requested = 0;
    }

    /// <summary>Resolução atual do timer do sistema (100 ns), ou -1 se a leitura falhar.</summary>
    internal static int Current()
    {
        int coarsest, finest, current;
        if (!App.IsWindows) return -1;
        return NtQueryTimerResolution(out coarsest, out finest, out current) == 0 ? current : -1;
    }

    internal static string Text(int value)
    {
        // 5000 units of 100 ns show as 0.50 ms, or 0,50 ms depending on the current culture.
        return value > 0 ? (value / 10000.0).ToString("0.00", CultureInfo.CurrentCulture) + " ms" : "—";
    }
}
