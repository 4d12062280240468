/*
 * Reads fan speeds for display only, from WMI namespaces filled by a hardware monitor and from the
 * CSV output of nvidia-smi. Read walks the monitor namespaces and turns each one's Hardware and
 * Sensor rows into readings through FromSensors. It stops at the first namespace that yields any
 * readings, then appends GPU fan percentages parsed by FromNvidia. Failures other than
 * cancellation are absorbed, so one failing source does not drop readings already gathered.
 * TestNvidia lets the nvidia-smi call be swapped out, and Status summarises the combined list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// Ventoinhas (RPM e %) lidas dos sensores que o LibreHardwareMonitor/OpenHardwareMonitor
/// publicam no WMI e, para GPUs NVIDIA, do nvidia-smi.exe do driver. Só leitura: nada é
/// escrito no controlador das ventoinhas.
/// </summary>
static class FanMonitor
{
    internal const string Page = "Fans";

    internal const string ControlText =
        "Controle de ventoinha: pela curva da BIOS/UEFI (mais segura, vale sem nenhum programa " +
        "aberto) ou pelo software oficial do fabricante da placa-mãe/notebook. O BelmeLix " +
        "não escreve no controlador das ventoinhas: não há API do Windows para isso e escrever " +
        "em chip desconhecido pode parar a ventoinha.";

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Asks nvidia-smi for one line per GPU with three comma-separated fields and no header or
    /// units, which is the exact shape FromNvidia accepts.
    /// </summary>
    internal const string NvidiaArguments = "--query-gpu=index,name,fan.speed --format=csv,noheader,nounits";

    /// <summary>
    /// Cada ventoinha é o sensor Fan do mesmo Hardware cujo nome tem os mesmos dígitos de um
    /// sensor Control. Cada Control só casa uma vez, e o Fan que sobrar fica sem porcentagem
    /// em vez de exibir a porcentagem errada. Controls sem Fan entram só com a porcentagem.
    /// </summary>
    internal static List<FanReading> FromSensors(
        List<Dictionary<string, object>> hardware,
        List<Dictionary<string, object>> sensors,
        string source)
    {
        var result = new List<FanReading>();
        foreach (var h in hardware)
        {
            var id = Text(h, "Identifier");
            var device = Text(h, "Name");
            // Sensors are tied to their hardware by the Parent field matching the hardware
            // Identifier, so a sensor whose parent matches no hardware row is never reported.
            var local = sensors.Where(s => Text(s, "Parent") == id).ToList();
            var controls = local.Where(s => Text(s, "SensorType") == "Control").ToList();
            var used = new HashSet<Dictionary<string, object>>();
            foreach (var f in local.Where(s => Text(s, "SensorType") == "Fan"))
            {
                var label = Text(f, "Name");
                // Pairing is by digits only: "Fan #2" and "Control #2" both reduce to "2" and
                // match, while a fan named without digits reduces to "" and is refused by the
                // length check, so it keeps its RPM with no percentage.
                var control = controls.FirstOrDefault(c => !used.Contains(c) &&
                    Digits(Text(c, "Name")) == Digits(label) && Digits(label).Length > 0);
                if (control != null) used.Add(control);
                result.Add(new FanReading
                {
                    Name = label,
                    Device = device,
                    Rpm = HardwareTelemetry.Number(Val(f, "Value")),
                    Percent = control == null ? null : Pct(HardwareTelemetry.Number(Val(control, "Value"))),
                    Source = source,
                });
            }
            // Controls left unpaired become readings that have a percentage and no RPM.
            foreach (var c in controls.Where(c => !used.Contains(c)))
                result.Add(new FanReading
                {
                    Name = Text(c, "Name"),
                    Device = device,
                    Percent = Pct(HardwareTelemetry.Number(Val(c, "Value"))),
                    Source = source,
                });
        }
        return result;
    }

    static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Caps readings above 100, so 112.5 is shown as 100, and null stays null.
    /// </summary>
    static double? Pct(double? v) => v == null ? null : (double?)Math.Min(100, v.Value);

    /// <summary>
    /// Linhas "índice, nome, fan.speed" do nvidia-smi, com fan.speed em %. Linha sem
    /// porcentagem válida ("[N/A]" ou vazia) é ignorada, nunca vira zero falso.
    /// </summary>
    internal static List<FanReading> FromNvidia(string csv)
    {
        var result = new List<FanReading>();
        // Nvidia returns null when the tool is absent or fails, so null and blank input both yield
        // an empty list.
        if (string.IsNullOrWhiteSpace(csv)) return result;
        foreach (var line in csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var f = HardwareTelemetry.Csv(line);
            int index;
            double pct;
            // Every condition must hold or the line is skipped: exactly three fields, an integer
            // index, a non-blank name and a percentage parsed with invariant culture between 0 and
            // 100; a fan.speed of "[N/A]" fails to parse and drops that GPU.
            if (f.Count != 3 || !int.TryParse(f[0], out index) || string.IsNullOrWhiteSpace(f[1])
                || !double.TryParse(f[2], System.Globalization.NumberStyles.Float, Inv, out pct)
                || pct < 0 || pct > 100) continue;
            result.Add(new FanReading
            {
                Name = "Ventoinha da GPU " + index,
                Device = f[1],
                Percent = pct,
                Source = "nvidia-smi (driver NVIDIA)",
            });
        }
        return result;
    }

    internal static object Val(Dictionary<string, object> row, string key)
    {
        object v;
        return row.TryGetValue(key, out v) ? v : null;
    }

    /// <summary>
    /// Formatting uses invariant culture, and a missing key ends up as an empty string.
    /// </summary>
    internal static string Text(Dictionary<string, object> row, string key) =>
        Convert.ToString(Val(row, key), Inv) ?? "";

    internal static List<FanReading> Read(CancellationToken token, List<string> notes)
    {
        var fans = new List<FanReading>();
        foreach (var ns in HardwareTelemetry.MonitorNamespaces)
        {
            try
            {
                var hardware = HardwareTelemetry.Query(ns, "SELECT Identifier,Name,HardwareType FROM Hardware", token);
                if (hardware.Count == 0) continue;
                var readings = FromSensors(hardware,
                    HardwareTelemetry.Query(ns, "SELECT Parent,Name,SensorType,Value FROM Sensor", token),
                    ns.Substring(5));
                fans.AddRange(readings);
                // Once a namespace produces readings, the remaining namespaces are not queried, so
                // monitor readings come from at most one namespace.
                if (readings.Count > 0) break;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        // Checked before GPU readings are appended, so only monitor readings count; when there are
        // none, the caller's notes receive a hint about running the monitor as administrator.
        if (!fans.Any(f => f.Source.IndexOf("HardwareMonitor", StringComparison.OrdinalIgnoreCase) >= 0))
            notes.Add(AppLanguage.T(
                "Ventoinhas da placa-mãe: o Windows não publica RPM. Com o LibreHardwareMonitor (código aberto) " +
                "aberto como administrador, ele publica os sensores no WMI e as leituras aparecem aqui."));
        string nvidia;
        try
        {
            // When the test hook is set, it replaces the real nvidia-smi run; in either case a
            // null result adds no GPU readings.
            nvidia = TestNvidia != null ? TestNvidia(token) : Nvidia(token);
            fans.AddRange(FromNvidia(nvidia));
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return fans;
    }

    internal static Func<CancellationToken, string> TestNvidia;

    internal static string NvidiaSmi()
    {
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
        }.FirstOrDefault(File.Exists);
    }

    static string Nvidia(CancellationToken token)
    {
        if (!App.IsWindows) return null;
        var exe = NvidiaSmi();
        if (exe == null) return null;
        var r = ManagedCommand.Run(exe, NvidiaArguments, 3, token, System.Text.Encoding.UTF8, 16384);
        // A timeout or a non-zero exit is treated as no output, so error text is never parsed as
        // readings.
        return r.TimedOut || r.ExitCode != 0 ? null : r.Output;
    }

    internal static string Status(List<FanReading> fans)
    {
        if (fans.Count == 0)
            return AppLanguage.T("Nenhuma ventoinha com leitura disponível neste PC.");
        // Example: three fans from two sources give "3", the translated label, then both source
        // labels, each listed once.
        return fans.Count + " " + AppLanguage.T("ventoinha(s) com leitura") +
            " · " + string.Join(", ", fans.Select(f => f.Source).Distinct());
    }
}
