using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

internal static class MsiMode
{
    internal const string Code = "msi|interrupts";
    // Classe: onde o driver guarda o modo daquele dispositivo (uma vez por placa instalada)
    private const string EnumPci = @"SYSTEM\CurrentControlSet\Enum\PCI";
    private const string Properties = @"Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
    // Backup: o valor original de cada dispositivo, um texto por instância
    private const string BackupKey = @"SOFTWARE\BelmeLix\Backup\msi";
    internal const string Missing = "-";
    // Classes de dispositivo consideradas: vídeo, rede e áudio
    private static readonly Dictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        { "{4d36e968-e325-11ce-bfc1-08002be10318}", "vídeo" },
        { "{4d36e972-e325-11ce-bfc1-08002be10318}", "rede" },
        { "{4d36e96c-e325-11ce-bfc1-08002be10318}", "áudio" },
    };

    internal static bool IsCode(string code)
    {
        return code == Code;
    }

    // O nome que o próprio Windows cola diante do fabricante ("003;NVIDIA GeForce RTX 3060")
    internal static string CleanName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        int cut = raw.LastIndexOf(';');
        // Keeps the text after the last ';', so "003;NVIDIA GeForce RTX 3060" gives "NVIDIA
        // GeForce RTX 3060". Null or empty input gives "".
        return (cut >= 0 ? raw.Substring(cut + 1) : raw).Trim();
    }

    // Vídeo, rede ou áudio (GUID da classe) ou áudio (serviço HDAudBus); todo o resto não conta
    internal static string KindOf(string classGuid, string service)
    {
        string name;
        // The GUID is trimmed and matched ignoring case. A device outside these classes still
        // counts as audio when its service is HDAudBus.
        if (classGuid != null && Classes.TryGetValue(classGuid.Trim(), out name)) return name;
        if (string.Equals(service, "HDAudBus", StringComparison.OrdinalIgnoreCase)) return "áudio";
        return null;
    }

    // Todos os dispositivos do PC com driver que oferece o toggle
    internal static List<MsiDevice> Devices()
    {
        var devices = new List<MsiDevice>();
        // The 64-bit view makes a 32-bit process see the same Enum and backup keys as the system.
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var pci = root.OpenSubKey(EnumPci))
        {
            if (pci == null) return devices;
            // Each vendor and instance has its own try, so one unreadable or locked key drops only
            // that entry, not the whole list.
            foreach (string vendor in pci.GetSubKeyNames())
                try { using (var dev = pci.OpenSubKey(vendor))
                {
                    if (dev == null) continue;
                    foreach (string instance in dev.GetSubKeyNames())
                        try { using (var key = dev.OpenSubKey(instance))
                        {
                            if (key == null) continue;
                            string kind = KindOf(key.GetValue("ClassGUID") as string, key.GetValue("Service") as string);
                            if (kind == null) continue;
                            using (var props = key.OpenSubKey(Properties))
                            {
                                if (props == null) continue;           // driver sem o toggle: fica quieto
                                object msi = props.GetValue("MSISupported");
                                // DWORD 1 = ligado, qualquer outro DWORD = desligado; sem valor
                                // (ou de outro tipo) vira "-"
                                devices.Add(new MsiDevice {
                                    Instance = "PCI\\" + vendor + "\\" + instance,
                                    Name = CleanName((key.GetValue("FriendlyName") as string)
                                        ?? (key.GetValue("DeviceDesc") as string)),
                                    Kind = kind,
                                    Value = msi is int ? ((int)msi == 1 ? "1" : "0") : Missing,
                                });
                            }
                        } } catch { }
                } } catch { }
        }
        return devices;
    }

    // O que o Windows traz de fábrica (antes do Dalbedex): o backup guarda por dispositivo
    private static string Saved(string id)
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.OpenSubKey(BackupKey))
            return key == null ? null : key.GetValue(id) as string;
    }

    // Guarda no backup o valor original do dispositivo
    private static void Save(string id, string value)
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.CreateSubKey(BackupKey))
        {
            if (key == null) throw new InvalidOperationException("Não foi possível guardar o backup do modo MSI.");
            // Stored as text so "-" (no value originally) can be kept next to "0" and "1".
            key.SetValue(id, value, RegistryValueKind.String);
        }
    }

    private static void Forget(string id)
    {
        try { using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.OpenSubKey(BackupKey, true)) if (key != null) key.DeleteValue(id, false); }
        catch { }
    }

    private static void Set(string instance, string value)
    {
        // The instance must be exactly PCI\vendor\instance (three parts, no ".."), the shape
        // Devices builds. This keeps the path under Enum\PCI.
        if (!instance.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) || instance.Contains("..")
            || instance.Split('\\').Length != 3)
            throw new ArgumentException("Dispositivo inválido: " + instance);
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + instance + "\\" + Properties, true))
        {
            if (key == null) throw new InvalidOperationException(
                "O driver deste dispositivo não oferece mais o modo MSI: " + instance);
            // Any value other than "1" or Missing is written as DWORD 0.
            if (value == Missing) key.DeleteValue("MSISupported", false);
            else key.SetValue("MSISupported", value == "1" ? 1 : 0, RegistryValueKind.DWord);
        }
    }

    // Calcula os dispositivos que PRECISAM ser escritos — e NADA que já cumpra o pedido.
    // "1" liga quem ainda não está no MSI; "0" restaura o que foi salvo no backup.
    internal static Dictionary<string, string> Plan(List<MsiDevice> devices, string value, Func<string, string> saved)
    {
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (value == "1")
        {
            foreach (var d in devices)
                if (d.Value != "1") targets[d.Instance] = "1";          // quem já estiver no MSI: não toca
            return targets;
        }
        // When any device has a backup, only backed-up devices are restored and the others are
        // left alone. The blanket "turn off" below runs only when there is no backup at all.
        var backedUp = new List<MsiDevice>(System.Linq.Enumerable.Where(devices, d => saved(d.Instance) != null));
        if (backedUp.Count > 0)
        {
            foreach (var d in backedUp)
            {
                string orig = saved(d.Instance);
                // A saved "-" reaches Set as Missing, which deletes MSISupported instead of
                // writing a DWORD.
                if (orig != d.Value) targets[d.Instance] = orig;        // restaura o valor salvo
            }
            return targets;
        }
        // Sem backup: desliga quem estiver com o MSI ligado
        foreach (var d in devices)
            if (d.Value == "1") targets[d.Instance] = "0";
        return targets;
    }

    // Motivo de indisponibilidade (cache de 30 s)
    private static string unavailable;
    private static DateTime unavailableAt = DateTime.MinValue;
    internal static string Unavailable()
    {
        // MinValue means never checked. Otherwise a result less than 30 s old is returned without
        // rescanning, including a cached null, which means available.
        if (unavailableAt != DateTime.MinValue && (DateTime.UtcNow - unavailableAt).TotalSeconds < 30) return unavailable;
        try { unavailable = Devices().Count == 0 ? "Nenhuma placa de vídeo, rede ou áudio deste PC tem driver com modo MSI configurável." : null; }
        catch (Exception ex) { unavailable = "Não foi possível consultar os dispositivos: " + ex.Message; }
        unavailableAt = DateTime.UtcNow;
        return unavailable;
    }

    // O estado em bloco "msi": "1" só se todos os dispositivos estiverem com o MSI ligado
    internal static string Read()
    {
        var devices = Devices();
        if (devices.Count == 0) throw new InvalidOperationException(
            "Nenhum dispositivo com modo MSI configurável.");
        // A single device that is off or missing gives "0". An empty list throws instead of
        // reporting a state.
        return devices.TrueForAll(x => x.Value == "1") ? "1" : "0";
    }

    // Liga/desliga em TODOS os dispositivos juntos: "Plan" decide o conjunto, "1" guarda o
    // original no backup antes, "0" apaga o backup depois; no fim confere o que o Windows gravou.
    internal static void Write(string value)
    {
        // Only "0" and "1" are accepted. Missing is never a valid request here, only a value that
        // can be restored.
        if (value != "0" && value != "1") throw new ArgumentException("Estado inválido para o modo MSI: " + value);
        var devices = Devices();
        // With no devices there is nothing to plan or verify, so this fails early.
        if (devices.Count == 0) throw new InvalidOperationException("Nenhum dispositivo com modo MSI configurável.");
        Dictionary<string, string> targets = Plan(devices, value, Saved);
        // Backup goes in before any write and only when none exists yet, so a second "1" cannot
        // overwrite the true original with "1". If a later Set throws, the saved originals are
        // still there for "0".
        if (value == "1")
            foreach (var x in devices) if (targets.ContainsKey(x.Instance) && Saved(x.Instance) == null)
                Save(x.Instance, x.Value);
        foreach (var t in targets) Set(t.Key, t.Value);
        // The backup is cleared only after every Set has succeeded. An exception above leaves it
        // in place, so a later "0" can retry the restore.
        if (value == "0") foreach (var x in devices) Forget(x.Instance);
        // Re-reads the registry to verify the writes. A target that no longer shows up among the
        // devices counts as unconfirmed, just like one holding a different value.
        var now = Devices().ToDictionary(d => d.Instance, d => d.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var t in targets)
            if (!now.TryGetValue(t.Key, out string final) || final != t.Value) throw new InvalidOperationException(
                "O Windows não confirmou o modo MSI de " + t.Key + ".");
    }

    // O resumo do antes/depois: uma linha por dispositivo
    internal static string Describe(List<MsiDevice> devices)
    {
        return string.Join("\r\n", System.Linq.Enumerable.Select(devices, d => "• " + (d.Name.Length > 0 ? d.Name : d.Instance)
            + " (" + d.Kind + "): " + (d.Value == "1" ? "MSI ligado" : "MSI desligado")));
    }
}

// Alvo do teste de ping
internal class PingTarget
{
    public string Id;
    public string Name;
    public string Purpose;
    public string Host;
    public int Port;
    public bool Local;         // endereço de rede local
}

// Região da Valve com os endereços dos seus relays
internal class ValveRegion
{
    public string Code;
    public string Name;
    public List<string> Relays = new List<string>();
}

internal class PingResult
{
    public PingTarget Target;
    public int Sent { get { return Samples.Count; } }
    public List<int?> Samples = new List<int?>();
    public int Received { get { return Samples.Count(s => s.HasValue); } }
    /// <summary>
    /// With nothing sent, loss is 100%. For 4 sent and 3 received: 100 × 1 / 4 = 25.
    /// </summary>
    public double Loss { get { return Sent == 0 ? 100 : 100.0 * (Sent - Received) / Sent; } }
    public double? Average
    {
        get
        {
            var values = Samples.Where(s => s.HasValue).Select(s => s.Value).ToList();
            // Lost pings are ignored. For samples 10, null, 20, the average is 15, and with no
            // replies it is null.
            return values.Count == 0 ? (double?)null : values.Average();
        }
    }

    public int? Min { get { var v = Samples.Where(s => s.HasValue).ToList(); return v.Count == 0 ? (int?)null : v.Min(); } }
    public int? Max { get { var v = Samples.Where(s => s.HasValue).ToList(); return v.Count == 0 ? (int?)null : v.Max(); } }

    // Jitter: média das variações entre pings consecutivos (ms)
    public double? Jitter
    {
        get
        {
            // Lost pings are dropped before differencing, so replies on either side of a loss are
            // compared directly. For 10, null, 14, 11: (|14−10| + |11−14|) / 2 = 3.5.
            var v = Samples.Where(s => s.HasValue).Select(s => s.Value).ToList();
            // Fewer than two replies give no variation to measure, so this returns null.
            if (v.Count < 2) return null;
            double sum = 0;
            for (int i = 1; i < v.Count; i++) sum += Math.Abs(v[i] - v[i - 1]);
            return sum / (v.Count - 1);
        }
    }
}
