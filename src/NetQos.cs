/*
 * Manages machine-wide per-program QoS policies under the Windows policy key in the local machine
 * registry. Exes builds a deduplicated list of executable names, and Apply writes one policy
 * subkey per name. Remove deletes every subkey whose name starts with Prefix, and Count reports
 * how many such subkeys exist. Apply and Remove both end with Refresh, which forces a computer
 * policy update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

internal static class NetQos
{
  internal const string Root = @"SOFTWARE\Policies\Microsoft\Windows\QoS";
  internal const string Prefix = "BelmeLix ";
  internal const string Dscp = "46";

  internal static string PolicyName(string exe)
  {
    return Prefix + (exe ?? "").ToLowerInvariant();
  }

  internal static Dictionary<string, string> PolicyValues(string exe)
  {
    // Every match field except Application Name is a wildcard, so the policy covers all traffic of
    // that program.
    return new Dictionary<string, string>
    {
      {"Version", "1.0"},
      {"Application Name", exe},
      {"Protocol", "*"},
      {"Local Port", "*"},
      {"Local IP", "*"},
      {"Local IP Prefix Length", "*"},
      {"Remote Port", "*"},
      {"Remote IP", "*"},
      {"Remote IP Prefix Length", "*"},
      {"DSCP Value", Dscp},
      {"Throttle Rate", "-1"}
    };
  }

  internal static List<string> Exes(IEnumerable<string> known, IEnumerable<string> installedPaths)
  {
    var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    // A path contributes only its file name after the last backslash or slash, so C:\Games\Foo.exe
    // gives Foo.exe. With no separator, both LastIndexOf calls return -1 and the whole string is
    // kept.
    foreach (var e in (known ?? new string[0]).Concat((installedPaths ?? new string[0]).Select(delegate (string p) { return p == null ? null : p.Substring(Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/')) + 1); })))
    {
      // Names end up as registry subkey names and values. Anything not ending in .exe, longer than
      // 80 characters, or holding a separator, quote or wildcard is skipped.
      if (string.IsNullOrEmpty(e) || !e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || e.Length > 80) continue;
      if (e.IndexOfAny(new char[] { '\\', '/', '"', '*', '?' }) >= 0) continue;
      set.Add(e.ToLowerInvariant());
    }
    // The set sorts and dedupes ignoring case, so the cap keeps the first 300 names
    // alphabetically.
    return set.Take(300).ToList();
  }

  internal static int Apply(IEnumerable<string> exes)
  {
    var n = 0;
    foreach (var e in exes)
    {
      Write(PolicyName(e), PolicyValues(e)); n++;
    }
    Refresh();
    return n;
  }

  internal static int Remove()
  {
    var n = 0;
    using (var key = Registry.LocalMachine.OpenSubKey(Root, true))
    {
      if (key == null) return 0;
      foreach (var name in key.GetSubKeyNames().Where(delegate (string k) { return k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase); }))
      {
        // A subkey that fails to delete is skipped and not counted.
        try { key.DeleteSubKeyTree(name, false); n++; } catch { }
      }
    }
    Refresh();
    return n;
  }

  internal static int Count()
  {
    try
    {
      using (var key = Registry.LocalMachine.OpenSubKey(Root))
      {
        return key == null ? 0 : key.GetSubKeyNames().Count(delegate (string k) { return k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase); });
      }
    }
    catch { return 0; }
  }

  static void Write(string name, Dictionary<string, string> values)
  {
    using (var key = Registry.LocalMachine.CreateSubKey(Root + "\\" + name))
    {
      foreach (var pair in values) key.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
    }
  }

  static void Refresh()
  {
    try
    {
      // The flag is written only when absent, so an existing value is left untouched.
      using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS"))
        if (key.GetValue("Do not use NLA") == null) key.SetValue("Do not use NLA", "1", RegistryValueKind.String);
    }
    catch { }
    try
    {
      // Waits up to 60 seconds. Every failure in Refresh is swallowed, so Apply and Remove still
      // return their counts.
      var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.SystemExe("gpupdate.exe"), "/target:computer /force") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
      if (p != null) { p.WaitForExit(60000); p.Dispose(); }
    }
    catch { }
  }
}
