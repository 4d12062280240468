using System;
using System.Collections.Generic;
using System.Management;

// Drivers de chipset, áudio, rede, Wi-Fi e Bluetooth, lidos do Windows (WMI), com o fabricante
// normalizado para VendorDrivers escolher o link oficial. Só leitura: nada é baixado aqui.
internal static class DriverCenter
{
    /// <summary>
    /// One normalised vendor name from the driver provider, else from the device name: "Intel",
    /// "Realtek", "MediaTek" (Ralink), "Qualcomm" (Atheros), "Broadcom", "AMD", "NVIDIA", or "".
    /// </summary>
    internal static string VendorKey(string provider, string device)
    {
        foreach (string text in new[] { provider, device })
        {
            string up = (text ?? "").ToUpperInvariant();
            if (up.Contains("INTEL")) return "Intel";
            if (up.Contains("REALTEK")) return "Realtek";
            if (up.Contains("MEDIATEK") || up.Contains("RALINK")) return "MediaTek";
            if (up.Contains("QUALCOMM") || up.Contains("ATHEROS")) return "Qualcomm";
            if (up.Contains("BROADCOM")) return "Broadcom";
            if (up.Contains("ADVANCED MICRO DEVICES") || up.Contains("AMD")) return "AMD";
            if (up.Contains("NVIDIA")) return "NVIDIA";
        }
        return "";
    }

    /// <summary>
    /// The category of VendorDrivers.Categories for a Windows device class, or null for other
    /// classes. Network adapters split into Wi-Fi and wired by their name.
    /// </summary>
    internal static string CategoryOf(string deviceClass, string device)
    {
        string d = (device ?? "").ToUpperInvariant();
        switch ((deviceClass ?? "").ToUpperInvariant())
        {
            case "SYSTEM": return "Chipset e sistema";
            case "MEDIA": return "Áudio";
            case "BLUETOOTH": return "Bluetooth";
            case "NET":
                return d.Contains("WI-FI") || d.Contains("WIFI") || d.Contains("WIRELESS") || d.Contains("WLAN") || d.Contains("802.11") ? "Wi-Fi" : "Rede cabeada";
        }
        return null;
    }

    /// <summary>
    /// Drivers of the five categories from Win32_PnPSignedDriver (10 s limit). Drivers that
    /// Microsoft ships with Windows are left out: their dates (often 2006) say nothing about the
    /// maker's driver. Throws when WMI cannot be read (always off Windows).
    /// </summary>
    internal static List<DeviceDriverInfo> Read()
    {
        List<DeviceDriverInfo> list = new List<DeviceDriverInfo>();
        using (ManagementObjectSearcher s = new ManagementObjectSearcher("\\\\.\\root\\cimv2",
            "SELECT DeviceClass,DeviceName,DriverProviderName,DriverDate FROM Win32_PnPSignedDriver"))
        {
            s.Options.Timeout = TimeSpan.FromSeconds(10);
            using (ManagementObjectCollection col = s.Get())
                foreach (ManagementObject o in col)
                    using (o)
                    {
                        string device = Convert.ToString(o["DeviceName"]), provider = Convert.ToString(o["DriverProviderName"]);
                        string category = CategoryOf(Convert.ToString(o["DeviceClass"]), device);
                        if (category == null || string.IsNullOrEmpty(device) || provider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                        list.Add(new DeviceDriverInfo { Category = category, Device = device.Trim(), Provider = provider, Date = GpuDriver.ParseWmiDate(Convert.ToString(o["DriverDate"])) });
                    }
        }
        return list;
    }
}
