/*
 * Lists each video adapter from Win32_VideoController with its driver version and date, then
 * builds finding lines that flag drivers at least StaleDays old and point to the vendor's page.
 * Read fills a GpuDriverReport, skipping nameless and basic display adapters and deriving the
 * vendor from the adapter name. ParseWmiDate, AgeDays and Months turn the raw date into a day
 * count and a rounded month phrase for Findings.
 */
using System;
using System.Collections.Generic;
using System.Management;

// Diagnóstico do driver de vídeo. Escopo deliberadamente defensivo: o app NÃO
// baixa, NÃO instala nem "atualiza" driver de vídeo - aqui só se informa e se
// aponta a página oficial do fabricante, onde o usuário decide. A leitura via
// WMI tem timeout de 5 s; driver com 180 dias ou mais entra em achado.
internal static class GpuDriver
{
    /// <summary>
    /// Findings compares this with AgeDays using &gt;=, so a driver exactly 180 days old is already
    /// flagged.
    /// </summary>
    internal const int StaleDays = 180;

    static string L(bool en, string pt, string english) { return en ? english : pt; }

    // ---- leitura ----

    internal static GpuDriverReport Read()
    {
        GpuDriverReport report = new GpuDriverReport();
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "\\\\.\\root\\cimv2", "SELECT Name,DriverVersion,DriverDate FROM Win32_VideoController"))
            {
                s.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementObject o in col)
                        using (o)
                        {
                            // Convert.ToString gives an empty string for a null Name, so adapters
                            // without a name are skipped.
                            string name = Convert.ToString(o["Name"]);
                            if (string.IsNullOrEmpty(name)) continue;
                            // Adaptador sobressalente (ex.: "Microsoft Basic Display
                            // Adapter") não é driver instalável: ignora.
                            if (name.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;
                            // Version is kept exactly as WMI returned it, and Date is null when
                            // the DMTF text does not parse.
                            report.Adapters.Add(new GpuDriverInfo
                            {
                                Name = name.Trim(),
                                Version = Convert.ToString(o["DriverVersion"]),
                                Date = ParseWmiDate(Convert.ToString(o["DriverDate"])),
                                Vendor = VendorOf(name)
                            });
                        }
            }
        }
        catch (Exception ex)
        {
            // Only the exception text is stored; adapters added before the failure stay in the
            // report.
            report.Errors.Add(ex.Message);
        }
        return report;
    }

    // DMTF: yyyyMMdd seguido do resíduo de hora/fuso. Qualquer coisa que não seja
    // uma data real devolve nulo - dado ruim vira "não informado", nunca achado.
    internal static DateTime? ParseWmiDate(string cim)
    {
        // For example "20230415000000.000000-000" yields 2023, 4, 15. Non-digit text, years
        // outside 1990 to 2100, or an impossible day such as 31 in month 4 all give null, the last
        // through the catch around the DateTime constructor.
        if (string.IsNullOrEmpty(cim) || cim.Length < 8) return null;
        int y, m, d;
        if (!int.TryParse(cim.Substring(0, 4), out y) ||
            !int.TryParse(cim.Substring(4, 2), out m) ||
            !int.TryParse(cim.Substring(6, 2), out d))
            return null;
        if (y < 1990 || y > 2100 || m < 1 || m > 12 || d < 1 || d > 31) return null;
        try { return new DateTime(y, m, d); } catch { return null; }
    }

    // ---- fabricante ----

    internal static string VendorOf(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        string up = name.ToUpperInvariant();
        // Checks run in order, so a name that matches several groups gets the first match: NVIDIA,
        // then AMD, then Intel. No match gives an empty vendor.
        if (up.Contains("NVIDIA") || up.Contains("GEFORCE") || up.Contains("RTX") || up.Contains("GTX"))
            return "NVIDIA";
        if (up.Contains("AMD") || up.Contains("RADEON")) return "AMD";
        if (up.Contains("INTEL") || up.Contains("ARC") || up.Contains("IRIS") || up.Contains("UHD") ||
            up.Contains("HD GRAPHICS")) return "Intel";
        return "";
    }

    internal static string OfficialUrl(string vendor)
    {
        switch (vendor)
        {
            case "NVIDIA": return "https://www.nvidia.com/en-us/drivers/";
            case "AMD": return "https://www.amd.com/en/support/download/drivers.html";
            case "Intel": return "https://www.intel.com/content/www/us/en/support/detect.html";
        }
        // An empty or unknown vendor falls through to the general Windows driver update help page.
        return "https://support.microsoft.com/windows/update-drivers-in-windows-ec62f46c-ff14-c91d-eead-d7126dc1f7b6";
    }

    // ---- idade ----

    // Dias inteiros desde a data do driver. Data do futuro (relógio adiantado)
    // vira 0: nunca vira achado nem número negativo.
    internal static int? AgeDays(DateTime? date, DateTime now)
    {
        if (!date.HasValue) return null;
        // The time of day is dropped before subtracting, so a driver dated 200 days back reads 200
        // whatever the hour.
        return Math.Max(0, (int)(now.Date - date.Value.Date).TotalDays);
    }

    static string Months(int days, bool en)
    {
        // 30.4 days stands for an average month: 200 days gives 6.58, rounded to 7, "about 7
        // months". Anything under 46 days rounds to 1 or 0, and both read as about 1 month.
        int m = (int)Math.Round(days / 30.4);
        if (m > 1) return L(en, "cerca de " + m + " meses", "about " + m + " months");
        return L(en, "cerca de 1 mês", "about 1 month");
    }

    // ---- achados ----

    internal static List<string> Findings(GpuDriverReport report, DateTime now, bool en)
    {
        List<string> f = new List<string>();
        foreach (string e in report.Errors)
            f.Add(L(en, "Não foi possível ler o driver de vídeo: ", "Could not read the graphics driver: ") + e);
        if (report.Adapters.Count == 0)
        {
            f.Add(L(en, "Nenhuma placa de vídeo foi identificada.", "No graphics card was identified."));
            return f;
        }
        foreach (GpuDriverInfo a in report.Adapters)
        {
            int? age = AgeDays(a.Date, now);
            // The date prints as dd/MM/yyyy in both languages, followed by the month phrase when
            // an age exists.
            string date = a.Date == null ? L(en, "data não informada", "date not reported")
                                         : a.Date.Value.ToString("dd/MM/yyyy") +
                                           (age == null ? "" : " (" + Months(age.Value, en) + ")");
            f.Add(a.Name + " · driver " + a.Version + " · " + date);

            // Only a known date can be stale; an unparsed date never produces this advice.
            if (age != null && age.Value >= StaleDays)
                f.Add("  • " + L(en,
                    "O driver tem " + Months(age.Value, en) + ". Vale conferir se há um mais novo em " +
                    OfficialUrl(a.Vendor) + ". Driver novo nem sempre é melhor; se está estável, não há pressa.",
                    "The driver is " + Months(age.Value, en) + " old. Worth checking for a newer one at " +
                    OfficialUrl(a.Vendor) + ". A newer driver is not always better; if it is stable there is no rush."));
        }
        // The closing note is added only when at least one adapter was listed.
        f.Add(L(en,
            "O app não baixa nem instala driver: só abre a página oficial do fabricante.",
            "The app does not download or install drivers: it only opens the maker's official page."));
        return f;
    }
}
