/*
 * Temporarily turns off automatic configuration on each connected Wi-Fi interface through netsh,
 * and later turns it back on. Begin saves the interface names to a state file under App.DataRoot
 * before changing anything, and the file's existence is what Active reports. End reads the names
 * back, re-enables each one and deletes the file. Begin and End therefore pair up through that
 * file, even across restarts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

internal static class WifiGamer
{
  internal static string StatePath { get { return Path.Combine(App.DataRoot, "wifi-gamer.txt"); } }

  internal static bool ValidName(string name)
  {
    // The name goes inside double quotes on the netsh command line, so quotes and line breaks are
    // refused, along with blank names or names over 128 characters.
    return !string.IsNullOrWhiteSpace(name) && name.Length <= 128 && name.IndexOfAny(new char[] { '"', '\r', '\n' }) < 0;
  }

  internal static string Args(string name, bool enabled)
  {
    if (!ValidName(name)) throw new ArgumentException("Nome de rede inválido.");
    return "wlan set autoconfig enabled=" + (enabled ? "yes" : "no") + " interface=\"" + name + "\"";
  }

  static List<string> Connected()
  {
    var names = new List<string>();
    try
    {
      foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        if (iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && iface.OperationalStatus == OperationalStatus.Up && ValidName(iface.Name))
          names.Add(iface.Name);
    }
    catch { }
    return names;
  }

  static bool Netsh(string args)
  {
    try
    {
      using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.SystemExe("netsh.exe"), args) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden }))
      {
        if (process == null) return false;
        process.WaitForExit(15000);
        return process.ExitCode == 0;
      }
    }
    catch { return false; }
  }

  internal static bool Active { get { try { return File.Exists(StatePath); } catch { return false; } } }

  internal static int Begin()
  {
    // A second Begin while Active does nothing and returns 0, so the saved list is never
    // overwritten.
    if (Active) return 0;
    var names = Connected();
    if (names.Count == 0) return 0;
    try { Directory.CreateDirectory(App.DataRoot); File.WriteAllLines(StatePath, names); } catch { return 0; }
    // done counts the interfaces whose netsh call exited with code 0.
    var done = names.Count(delegate (string n) { return Netsh(Args(n, false)); });
    // Nothing was changed when every call failed, so the file would only make Active read as on.
    if (done == 0) try { File.Delete(StatePath); } catch { }
    return done;
  }

  internal static void End()
  {
    if (!Active) return;
    string[] names;
    try { names = File.ReadAllLines(StatePath); } catch { names = new string[0]; }
    // Lines failing ValidName are skipped, and the file is deleted even when some calls fail.
    foreach (var name in names.Where(ValidName)) Netsh(Args(name, true));
    try { File.Delete(StatePath); } catch { }
  }
}
