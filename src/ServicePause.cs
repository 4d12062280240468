using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;

// Um serviço em segundo plano que o app sabe pausar.
public class PausableService
{
    public string Name { get; set; }
    public string Display { get; set; }
    public string Base { get; set; }
    public int Pid { get; set; }
    /// <summary>
    /// PrivateBytes is for the whole host process. When SharedWith is above zero, other running
    /// services share that same figure.
    /// </summary>
    public long PrivateBytes { get; set; }
    public int SharedWith { get; set; }
}

// Pausa individual de serviços já em execução. Só entram serviços conhecidos pelo app, fora da lista de excluídos e fora dos protegidos (com exceção do SysMain). Bluetooth, cartões inteligentes, área de trabalho remota, compartilhamento de rede, impressão, digitalização, sensores, biometria, VPN, câmera e banda larga ficam de fora.
internal static class ServicePause
{
    // Nunca pausados, mesmo quando conhecidos pelo app.
    private static readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "bthserv", "BTAGService", "BluetoothUserService", "XboxGipSvc", "SCardSvr", "ScDeviceEnum", "SCPolicySvc", "TermService",
        "UmRdpService", "SessionEnv", "iphlpsvc", "SharedAccess", "icssvc", "lmhosts", "Spooler", "PrintNotify", "stisvc", "WiaRpc",
        "WbioSrvc", "SensorService", "SensrSvc", "SensorDataService", "BraveVpnService", "BraveVpnWireguardService", "FrameServer", "FrameServerMonitor",
        "WwanSvc", "wlpasvc", "fhsvc", "autotimesvc", "CscService", "Ndu"
    };

    /// <summary>
    /// A name must pass three checks: it is not excluded, it is known to SystemTuning, and it is
    /// not protected. SysMain is the one protected name that is still allowed.
    /// </summary>
    internal static bool Allowed(string baseName)
    {
        if (string.IsNullOrWhiteSpace(baseName) || Excluded.Contains(baseName)) return false;
        if (!SystemTuning.KnownServices().Contains(baseName, StringComparer.OrdinalIgnoreCase)) return false;
        return !App.ProtectedServices.Contains(baseName) || string.Equals(baseName, "SysMain", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips a trailing "_hex" suffix only when the part before it is a known service. For
    /// example, "Foo_1a2b" gives "Foo" if Foo is known. Otherwise the name comes back unchanged.
    /// </summary>
    internal static string BaseName(string serviceName)
    {
        if (string.IsNullOrEmpty(serviceName)) return "";
        int sep = serviceName.LastIndexOf('_');
        if (sep > 0)
        {
            string prefix = serviceName.Substring(0, sep);
            string suffix = serviceName.Substring(sep + 1);
            if (suffix.Length > 0 && suffix.All(Uri.IsHexDigit) && SystemTuning.KnownServices().Contains(prefix, StringComparer.OrdinalIgnoreCase))
                return prefix;
        }
        return serviceName;
    }

    internal static bool ValidName(string name)
    {
        // Length limit of 80 characters. Only letters, digits, '_', '.' and '-' are allowed, so
        // separators and path characters are rejected.
        if (string.IsNullOrEmpty(name) || name.Length > 80) return false;
        return name.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-');
    }

    /// <summary>
    /// Comma-separated input. It throws when the list is empty, has more than 120 names, has
    /// repeats ignoring case, or has any name that is invalid or not allowed. Either every name
    /// passes or none is returned.
    /// </summary>
    internal static string[] ParseNames(string payload)
    {
        string[] raw = (payload ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        string[] names = raw.Select(s => s.Trim()).ToArray();
        if (names.Length == 0 || names.Length > 120 || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new ArgumentException("Seleção de serviços para pausar inválida.");
        foreach (string name in names)
            if (!ValidName(name) || !Allowed(BaseName(name)))
                throw new ArgumentException("Serviço fora da lista que pode ser pausado: " + name);
        return names;
    }

    // Os serviços que o app pausou e ainda não retomou (App.DataRoot\servicos-pausados.json).
    static string PausedPath { get { return Path.Combine(App.DataRoot, "servicos-pausados.json"); } }

    internal static List<string> Paused()
    {
        return File.Exists(PausedPath) ? App.Json.Deserialize<List<string>>(AtomicStore.Read(PausedPath)) : new List<string>();
    }

    /// <summary>
    /// Stops (pause) or starts again (resume) the named services now, without changing how they
    /// start, so a paused one comes back at the next restart. Every name passes ParseNames before the
    /// first one changes; the ones this app stopped are kept in Paused until resumed.
    /// </summary>
    internal static void Change(string payload, bool pause)
    {
        string[] names = ParseNames(payload);
        List<string> paused = Paused();
        foreach (string name in names)
            using (ServiceController controller = new ServiceController(name))
            {
                ServiceControllerStatus target = pause ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                // One already stopped was not paused by this app.
                if (pause && controller.Status == target) continue;
                if (controller.Status != target) { if (pause) controller.Stop(); else controller.Start(); }
                controller.WaitForStatus(target, TimeSpan.FromSeconds(30));
                paused.RemoveAll(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
                if (pause) paused.Add(name);
                AtomicStore.Write(PausedPath, App.Json.Serialize(paused));
            }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(IntPtr manager, int level, int type, int state, IntPtr buffer, int size, out int needed, out int count, ref int resume, string group);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public int Type, State, Controls, Win32Exit, SpecificExit, CheckPoint, WaitHint, Pid, Flags;
    }

    // Pid de cada serviço que está em execução.
    internal static Dictionary<string, int> RunningWithPid()
    {
        Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        IntPtr manager = OpenSCManager(null, null, 4);
        if (manager == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            int needed, services;
            int resume = 0;
            // The first call uses a zero-size buffer only to learn the needed size, so its failure
            // is expected and not checked.
            EnumServicesStatusEx(manager, 0, 0x30, 1, IntPtr.Zero, 0, out needed, out services, ref resume, null);
            // The extra 4096 bytes leave room for services that start between the two calls.
            IntPtr buffer = Marshal.AllocHGlobal(needed + 4096);
            try
            {
                // resume must be reset to 0, or the second call would continue from where the
                // first one stopped.
                resume = 0;
                if (!EnumServicesStatusEx(manager, 0, 0x30, 1, buffer, needed + 4096, out needed, out services, ref resume, null))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Cada entrada tem o ponteiro do nome, o do nome exibido e a estrutura de estado; os textos ficam mais adiante no mesmo bloco.
                int stride = IntPtr.Size * 2 + Marshal.SizeOf(typeof(ServiceStatusProcess));
                stride = (stride + IntPtr.Size - 1) / IntPtr.Size * IntPtr.Size;
                for (int i = 0; i < services; i++)
                {
                    IntPtr record = new IntPtr(buffer.ToInt64() + (long)i * stride);
                    string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(record));
                    ServiceStatusProcess status = (ServiceStatusProcess)Marshal.PtrToStructure(new IntPtr(record.ToInt64() + IntPtr.Size * 2), typeof(ServiceStatusProcess));
                    // State 4 is the running state. Only running services with a name are kept. A
                    // later duplicate name overwrites the earlier one.
                    if (status.State == 4 && !String.IsNullOrEmpty(name)) result[name] = status.Pid;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { CloseServiceHandle(manager); }
        return result;
    }

    // Todos os serviços de segundo plano em execução que o app consegue confirmar como pausáveis.
    internal static List<PausableService> Scan()
    {
        Dictionary<string, int> running = RunningWithPid();
        Dictionary<int, long> memory = ProcessMemory.PrivateBytes();
        // Counts how many running services share each process id, so memory shared by one host
        // process is not assigned to each of them.
        Dictionary<int, int> sharing = running.Values.GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());
        List<PausableService> services = new List<PausableService>();
        foreach (KeyValuePair<string, int> pair in running)
        {
            string baseName = BaseName(pair.Key);
            if (!Allowed(baseName)) continue;
            long bytes;
            // A pid missing from the memory map leaves bytes at 0.
            memory.TryGetValue(pair.Value, out bytes);
            string display = pair.Key;
            try
            {
                using (ServiceController controller = new ServiceController(pair.Key)) { display = controller.DisplayName; }
            }
            catch { }
            services.Add(new PausableService { Name = pair.Key, Base = baseName, Display = display, Pid = pair.Value, PrivateBytes = bytes, SharedWith = sharing[pair.Value] - 1 });
        }
        // Services with their own process are sorted by memory first. Shared hosts sort as 0
        // bytes, then everything is sorted by display name.
        return services.OrderByDescending(s => s.SharedWith == 0 ? s.PrivateBytes : 0L).ThenBy(s => s.Display, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
