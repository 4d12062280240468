/*
 * Reads each physical disk from the Windows storage WMI namespace, then follows an association
 * query from every disk to its reliability counter and copies wear, temperature, hours and error
 * counts into a DiskHealthInfo. Read fills a DiskHealthReport with up to 32 disks plus error
 * messages and does not let exceptions escape: a failed disk query becomes an entry in Errors, and
 * a failed counter query leaves the counter fields empty. Line and Warnings turn one disk into a
 * summary line and alert texts, and Findings joins them per disk after any read errors. The Text,
 * Long and Int helpers turn raw WMI values into empty strings or nulls instead of exceptions, so
 * absent properties read as not reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

/// <summary>
/// Physical disk health from the Windows storage management stack
/// (root\Microsoft\Windows\Storage: MSFT_PhysicalDisk plus its
/// MSFT_StorageReliabilityCounter).
///
/// Wear, temperature and the error counters on these objects are reported by
/// the storage drivers. What is NOT here: a full self test, which needs the
/// vendor tool — the findings say so instead of implying a clean bill of
/// health.
/// </summary>
public class DiskHealthInfo
{
    /// <summary>
    /// Empty string when WMI gave no friendly name; Line then prints a generic disk label instead.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Short bus name from BusTypeText, "barramento N" for an unmapped code, or empty when no code
    /// came back.
    /// </summary>
    public string Bus { get; set; }
    /// <summary>SSD, HDD, SCM or "tipo não informado".</summary>
    public string MediaType { get; set; }
    /// <summary>
    /// Raw byte count, 0 when Size was missing or could not be converted; Line leaves the size out
    /// in that case.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>Windows' HealthStatus: 0 Healthy, 1 Warning, 2 Unhealthy, -1 unknown.</summary>
    public int Health { get; set; }
    /// <summary>
    /// Set once a reliability counter object is read; while false, Line stops after the health text
    /// and the counter fields below stay null.
    /// </summary>
    public bool ReliabilityAvailable { get; set; }
    /// <summary>SSD wear, 0-100 (100 = at the end of its life).</summary>
    public int? WearPercent { get; set; }
    public int? TemperatureC { get; set; }
    public long? PowerOnHours { get; set; }
    /// <summary>
    /// Null when the counter lacks the property or it does not convert; Line and Warnings count a
    /// null as 0 errors.
    /// </summary>
    public long? ReadErrorsUncorrected { get; set; }
    public long? WriteErrorsUncorrected { get; set; }
    public long? StartStopCycles { get; set; }
}

public class DiskHealthReport
{
    public List<DiskHealthInfo> Disks { get; set; }
    public List<string> Errors { get; set; }

    /// <summary>
    /// Both lists start empty, so callers can read Count and iterate without null checks even when
    /// Read fails at once.
    /// </summary>
    public DiskHealthReport()
    {
        Disks = new List<DiskHealthInfo>();
        Errors = new List<string>();
    }
}

internal static class DiskHealth
{
    private static string L(bool en, string pt, string english) { return en ? english : pt; }
    /// <summary>
    /// WMI namespace for the storage classes; it is also put in front of any error message so the
    /// report names the source that failed.
    /// </summary>
    private const string Scope = @"root\Microsoft\Windows\Storage";

    internal static DiskHealthReport Read()
    {
        var report = new DiskHealthReport();

        try
        {
            // Only five properties are requested. The 5 second timeout stops a stalled WMI
            // provider from holding up the read, and an exception from the query or the
            // enumeration ends the loop in the outer catch while keeping the disks already added.
            using (var searcher = new ManagementObjectSearcher(Scope,
                "SELECT FriendlyName,MediaType,BusType,Size,HealthStatus FROM MSFT_PhysicalDisk"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(5);
                using (var disks = searcher.Get())
                foreach (ManagementObject disk in disks)
                {
                    using (disk)
                    {
                        var info = new DiskHealthInfo
                        {
                            Name = Text(disk["FriendlyName"]),
                            MediaType = MediaTypeText(disk["MediaType"]),
                            Bus = BusTypeText(disk["BusType"]),
                            SizeBytes = Long(disk["Size"]) ?? 0,
                            Health = HealthValue(disk["HealthStatus"]),
                        };

                        // Reliability counters hang off the physical disk
                        // through an association class.
                        try
                        {
                            // The disk's relative WMI path identifies it inside the ASSOCIATORS OF
                            // query. Any failure in this block is swallowed so the disk is still
                            // listed; ReliabilityAvailable then stays false unless a counter was
                            // read before the failure.
                            string path = disk.Path.RelativePath;
                            using (var counters = new ManagementObjectSearcher(Scope,
                                "ASSOCIATORS OF {" + path + "} WHERE AssocClass = MSFT_PhysicalDiskToStorageReliabilityCounter"))
                            {
                                counters.Options.Timeout = TimeSpan.FromSeconds(5);
                                using (var results = counters.Get())
                                foreach (ManagementObject counter in results)
                                {
                                    using (counter)
                                    {
                                        // If more than one counter comes back, each one overwrites
                                        // these fields, so the last one read is kept.
                                        info.ReliabilityAvailable = true;
                                        info.WearPercent = Int(counter["Wear"]);
                                        info.TemperatureC = Int(counter["Temperature"]);
                                        info.PowerOnHours = Long(counter["PowerOnHours"]);
                                        info.StartStopCycles = Long(counter["StartStopCycleCount"]);
                                        info.ReadErrorsUncorrected = Long(counter["ReadErrorsUncorrected"]);
                                        info.WriteErrorsUncorrected = Long(counter["WriteErrorsUncorrected"]);
                                    }
                                }
                            }
                        }
                        catch { }

                        report.Disks.Add(info);
                        // Caps the list at 32 disks: the break leaves the enumeration as soon as
                        // the 32nd disk has been added.
                        if (report.Disks.Count >= 32) break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Findings shows these messages before any disk lines.
            report.Errors.Add(Scope + ": " + ex.Message);
        }

        return report;
    }

    private static string Text(object value) { return value == null ? "" : Convert.ToString(value).Trim(); }

    private static long? Long(object value)
    {
        // Convert.ToInt64 throws for text that is not a number or a value out of range; both
        // become null rather than 0, so a bad reading shows as not reported.
        try { return value == null ? (long?)null : Convert.ToInt64(value); } catch { return null; }
    }

    private static int? Int(object value)
    {
        // Same as Long but for 32-bit values, so a counter above int.MaxValue also becomes null.
        try { return value == null ? (int?)null : Convert.ToInt32(value); } catch { return null; }
    }

    internal static string MediaTypeText(object value)
    {
        // A missing or unconvertible code becomes -1 and falls to the default label, which is the
        // same Portuguese text in either language.
        switch (Int(value) ?? -1)
        {
            case 4: return "SSD";
            case 3: return "HDD";
            case 5: return "SCM";
            default: return "tipo não informado";
        }
    }

    internal static string BusTypeText(object value)
    {
        switch (Int(value) ?? -1)
        {
            case 17: return "NVMe";
            case 11: return "SATA";
            case 10: return "SAS";
            case 7: return "USB";
            case 3: return "ATA";
            case 8: return "RAID";
            default:
                // Int is called again to tell a missing code from an unmapped one: missing gives
                // an empty string, so Line adds nothing, while code 9 gives "barramento 9".
                return Int(value) == null ? "" : "barramento " + Int(value);
        }
    }

    private static int HealthValue(object value)
    {
        // -1 marks an unknown status; HealthText reports it as not reported and Warnings adds no
        // alert for it.
        return Int(value) ?? -1;
    }

    internal static string HealthText(int health, bool en)
    {
        switch (health)
        {
            case 0: return L(en, "saúde normal", "health normal");
            case 1: return L(en, "saúde em ALERTA", "health WARNING");
            case 2: return L(en, "saúde CRÍTICA", "health UNHEALTHY");
            default: return L(en, "saúde não informada", "health not reported");
        }
    }

    /// <summary>Human power-on time: "14832 h ligado (~1.7 anos)".</summary>
    internal static string HoursHuman(long hours, bool en)
    {
        if (hours <= 0) return L(en, "tempo ligado não informado", "power-on time not reported");
        // 8760 hours is 365 days. For example 14832 h gives 1.69 years, printed as "1.7" with a
        // dot in both languages because of the invariant culture.
        double years = hours / 8760.0;
        if (years >= 1)
        {
            string y = years.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return hours + " h " + L(en, "ligado (~" + y + " anos)", "powered on (~" + y + " years)");
        }
        // Under a year, 730 hours (8760 / 12) counts as one month: 5000 h is 6.85, rounded to 7
        // months. Anything below 365 h rounds to 0 months.
        long months = (long)Math.Round(hours / 730.0);
        return hours + " h " + L(en, "ligado (~" + months + " meses)", "powered on (~" + months + " months)");
    }

    internal static string Line(DiskHealthInfo disk, bool en)
    {
        var parts = new List<string>();
        // Parts are joined with " · " in this order: name, media type with bus, size, health, then
        // the counter details.
        parts.Add(disk.Name.Length > 0 ? disk.Name : L(en, "Disco", "Disk"));
        parts.Add(disk.MediaType + (disk.Bus.Length > 0 ? " " + disk.Bus : ""));
        // Size is shown in decimal gigabytes rounded to a whole number: 512110190592 bytes prints
        // as "512 GB".
        if (disk.SizeBytes > 0) parts.Add((disk.SizeBytes / 1e9).ToString("0") + " GB");
        parts.Add(HealthText(disk.Health, en));

        // Without a counter the line ends here, so no wear, temperature or error count appears.
        if (!disk.ReliabilityAvailable)
        {
            parts.Add(L(en, "contador de confiabilidade indisponível", "reliability counter unavailable"));
            return string.Join(" · ", parts);
        }

        // Wear is shown only when the media type text is exactly "SSD"; HDD and unknown types
        // never show it.
        if (disk.MediaType == "SSD" && disk.WearPercent != null)
            parts.Add(L(en, disk.WearPercent + "% de desgaste", disk.WearPercent + "% wear"));

        // A temperature of 0 or less is treated as not reported and left out.
        if (disk.TemperatureC != null && disk.TemperatureC > 0)
            parts.Add(disk.TemperatureC + " °C");

        if (disk.PowerOnHours != null && disk.PowerOnHours > 0)
            parts.Add(HoursHuman(disk.PowerOnHours.Value, en));

        // Read and write counts are added with null as 0, and the sum is printed even when it is 0
        // once a counter was read.
        long uncorrected = (disk.ReadErrorsUncorrected ?? 0) + (disk.WriteErrorsUncorrected ?? 0);
        parts.Add(L(en, uncorrected + " erro(s) não corrigido(s)", uncorrected + " uncorrected error(s)"));

        return string.Join(" · ", parts);
    }

    internal static List<string> Warnings(DiskHealthInfo disk, bool en)
    {
        var findings = new List<string>();

        // Health 1 and 2 each give their own alert; 0 and -1 add none.
        if (disk.Health == 1)
            findings.Add(L(en, "O Windows marcou este disco em alerta. Faça backup e rode o diagnóstico do fabricante.",
                "Windows flagged this disk as warning. Back up and run the maker's diagnostic."));
        if (disk.Health == 2)
            findings.Add(L(en, "O Windows marcou este disco como CRÍTICO. Faça backup agora e substitua o disco.",
                "Windows flagged this disk as UNHEALTHY. Back up now and replace the disk."));

        // Alert thresholds: SSD wear of 80 or more, any uncorrected error, and 70 °C or more each
        // add one message.
        if (disk.MediaType == "SSD" && disk.WearPercent != null && disk.WearPercent >= 80)
            findings.Add(L(en, "Desgaste do SSD em " + disk.WearPercent + "%: perto do fim da vida útil. Planeje a troca e mantenha backup.",
                "SSD wear at " + disk.WearPercent + "%: near end of life. Plan a replacement and keep a backup."));

        long uncorrected = (disk.ReadErrorsUncorrected ?? 0) + (disk.WriteErrorsUncorrected ?? 0);
        if (uncorrected > 0)
            findings.Add(L(en, uncorrected + " erro(s) NÃO corrigido(s): o disco perdeu dados que não conseguiu recuperar. Faça backup e teste o disco.",
                uncorrected + " uncorrected error(s): the disk lost data it could not recover. Back up and test the disk."));

        if (disk.TemperatureC != null && disk.TemperatureC >= 70)
            findings.Add(L(en, "Temperatura de " + disk.TemperatureC.Value + " °C: alta para um disco. Melhore o fluxo de ar.",
                "Temperature of " + disk.TemperatureC.Value + " °C: high for a disk. Improve airflow."));

        return findings;
    }

    internal static List<string> Findings(DiskHealthReport report, bool en)
    {
        var findings = new List<string>();

        foreach (string e in report.Errors)
            findings.Add(L(en, "Não foi possível ler a saúde do disco: ", "Could not read disk health: ") + e);

        // With no disks the closing caveat is skipped, so only the error lines and this note
        // remain.
        if (report.Disks.Count == 0)
        {
            findings.Add(L(en, "Nenhum disco físico foi retornado pelo Windows.", "Windows returned no physical disk."));
            return findings;
        }

        foreach (var disk in report.Disks)
        {
            findings.Add(Line(disk, en));
            // Each warning is indented with a bullet under the disk line it belongs to.
            foreach (string w in Warnings(disk, en)) findings.Add("  • " + w);
        }

        findings.Add(L(en, "Saúde \"normal\" e desgaste baixo não substituem backup nem um teste completo do fabricante.",
            "\"Normal\" health and low wear do not replace a backup or a full manufacturer test."));
        return findings;
    }
}
