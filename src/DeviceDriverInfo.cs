using System;

/// <summary>
/// O driver de um dispositivo: Category é um dos textos de VendorDrivers.Categories; Date é nula quando o
/// Windows não informa a data do driver.
/// </summary>
public class DeviceDriverInfo
{
    public string Category { get; set; }
    public string Device { get; set; }
    public string Provider { get; set; }
    public DateTime? Date { get; set; }
}
