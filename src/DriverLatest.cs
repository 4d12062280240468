/*
 * Two plain data holders with only settable string properties and no logic: one for a driver
 * version with a link and a date, and one for a titled notice with text and a link.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

// ---------- versões de driver ----------

public class DriverLatest
{
    public string Version { get; set; }
    public string Url { get; set; }
    /// <summary>
    /// Kept as a string, so no date format is checked or parsed here.
    /// </summary>
    public string Date { get; set; }
}

// Aviso sobre um driver; Key identifica o aviso.
public class DriverNotice
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string Text { get; set; }
    public string Url { get; set; }
}
