/*
 * Finds which processes hold network sockets and measures overall traffic. Read pulls the TCP and
 * UDP tables for IPv4 and IPv6 through Table. It keeps TCP rows whose state is 5, each tagged with
 * whether its remote address is External. It hands those rows and every UDP owner PID to
 * Aggregate, which groups them by PID, names each process and ranks the results. Throughput works
 * separately: it compares interface byte counters one second apart and blocks the caller for that
 * second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

public class NetUser
{
  public string Name { get; set; }
  public int Pid { get; set; }
  public int Tcp { get; set; }
  public int Udp { get; set; }
  public string Note { get; set; }
  public NetUser() { }
}

internal static class NetUsers
{
  /// <summary>
  /// Keys are process names without extension, matched ignoring case against the name Aggregate
  /// resolves.
  /// </summary>
  internal static readonly Dictionary<string, string> Heavy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
  {
    {"steam", "Steam (downloads e atualizações)"}, {"steamwebhelper", "Steam"}, {"EpicGamesLauncher", "Epic Games (downloads)"}, {"OneDrive", "OneDrive (sincronização)"}, {"chrome", "Navegador"}, {"msedge", "Navegador"}, {"firefox", "Navegador"}, {"opera", "Navegador"}, {"brave", "Navegador"}, {"qbittorrent", "Torrent"}, {"utorrent", "Torrent"}, {"BitTorrent", "Torrent"}, {"Dropbox", "Dropbox (sincronização)"}, {"GoogleDriveFS", "Google Drive (sincronização)"}, {"Battle.net", "Battle.net (downloads)"}, {"RiotClientServices", "Riot Client (atualizações)"}, {"Discord", "Discord"}, {"Spotify", "Spotify"}, {"obs64", "OBS (transmissão)"}, {"MsMpEng", "Windows Defender (atualizações)"}
  };

  // Endereço externo (internet).
  // Rede local e loopback não contam: é tráfego local, não internet.
  internal static bool External(IPAddress a)
  {
    if (a == null || IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any)) return false;
    var b = a.GetAddressBytes();
    if (b.Length == 4)
      return !(b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || b[0] == 0);
    // For IPv6, link-local, site-local and fc00::/7 addresses are local; masking the low bit
    // catches both 0xFC and 0xFD first bytes.
    return !(a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC);
  }

  internal static List<NetUser> Aggregate(IEnumerable<Tuple<int, bool>> tcpExternal, IEnumerable<int> udpPids, Func<int, string> nameOf)
  {
    var map = new Dictionary<int, NetUser>();
    // get creates one NetUser per PID. A throwing or null name lookup falls back to "PID n", and
    // Note is looked up under that name.
    Func<int, NetUser> get = delegate (int pid) {
      NetUser u;
      if (!map.TryGetValue(pid, out u))
      {
        string n = null;
        try { n = nameOf(pid); } catch { }
        u = new NetUser { Pid = pid, Name = n ?? ("PID " + pid) };
        string why;
        u.Note = Heavy.TryGetValue(u.Name, out why) ? why : "";
        map[pid] = u;
      }
      return u;
    };
    foreach (var t in tcpExternal ?? new Tuple<int, bool>[0])
      if (t.Item2 && t.Item1 > 4) get(t.Item1).Tcp += 1;
    foreach (var pid in udpPids ?? new int[0])
      if (pid > 4) get(pid).Udp += 1;
    // Ranks by Tcp*3 + Udp, so 2 TCP and 1 UDP (7) comes before 6 UDP (6); ties sort by name
    // ignoring case.
    return map.Values.Where(delegate (NetUser u) { return u.Tcp > 0 || u.Udp > 0; }).OrderByDescending(delegate (NetUser u) { return u.Tcp * 3 + u.Udp; }).ThenBy(delegate (NetUser u) { return u.Name; }, StringComparer.OrdinalIgnoreCase).ToList();
  }

  [DllImport("iphlpapi.dll")]
  static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);
  [DllImport("iphlpapi.dll")]
  static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

  // Leitura bruta das tabelas do TCP/IP (iphlpapi.dll): PID em cada conexão,
  // sem abrir conexão alguma.
  static IntPtr Table(bool tcp, int af, out int count)
  {
    // The first call with a null buffer only reports the size needed, and 4096 spare bytes leave
    // room for rows added before the second call. The buffer's first int is the row count, and
    // rows start at offset 4. Failure returns IntPtr.Zero with count 0; otherwise the caller must
    // release the block with FreeHGlobal.
    int size = 0; count = 0;
    // Read's row offsets depend on these table classes, so changing one changes the row layout.
    int cls = tcp ? 5 : 1;
    if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, cls, 0);
    else GetExtendedUdpTable(IntPtr.Zero, ref size, false, af, cls, 0);
    if (size <= 0) return IntPtr.Zero;
    size += 4096;
    var p = Marshal.AllocHGlobal(size);
    uint r = tcp ? GetExtendedTcpTable(p, ref size, false, af, cls, 0) : GetExtendedUdpTable(p, ref size, false, af, cls, 0);
    if (r != 0) { Marshal.FreeHGlobal(p); return IntPtr.Zero; }
    count = Marshal.ReadInt32(p);
    return p;
  }

  internal static List<NetUser> Read()
  {
    var tcp = new List<Tuple<int, bool>>();
    var udp = new List<int>();
    int n;
    // TCP IPv4: fila 24 bytes, estado em 0, IP remoto em 12, PID em 20
    var p = Table(true, 2, out n);
    if (p != IntPtr.Zero)
      try
      {
        for (int i = 0; i < n; i++)
        {
          int o = 4 + i * 24;
          int state = Marshal.ReadInt32(p, o);
          var ip = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(p, o + 12)));
          int pid = Marshal.ReadInt32(p, o + 20);
          // Only rows with state 5 are kept, and External is decided here so Aggregate sees just a
          // flag.
          if (state == 5) tcp.Add(Tuple.Create(pid, External(ip)));
        }
      }
      finally { Marshal.FreeHGlobal(p); }
    // UDP IPv4: fila 12 bytes, PID em 8
    p = Table(false, 2, out n);
    if (p != IntPtr.Zero)
      try { for (int i = 0; i < n; i++) udp.Add(Marshal.ReadInt32(p, 4 + i * 12 + 8)); } finally { Marshal.FreeHGlobal(p); }
    // TCP IPv6: fila 56 bytes, remoto em 24, estado em 48, PID em 52
    p = Table(true, 23, out n);
    if (p != IntPtr.Zero)
      try
      {
        for (int i = 0; i < n; i++)
        {
          int o = 4 + i * 56;
          var ip = new byte[16];
          // The 16 address bytes are copied through pointer arithmetic, because ReadInt32 reads
          // only four.
          Marshal.Copy(new IntPtr(p.ToInt64() + o + 24), ip, 0, 16);
          int state = Marshal.ReadInt32(p, o + 48);
          int pid = Marshal.ReadInt32(p, o + 52);
          if (state == 5) tcp.Add(Tuple.Create(pid, External(new IPAddress(ip))));
        }
      }
      finally { Marshal.FreeHGlobal(p); }
    // UDP IPv6: fila 28 bytes, PID em 24
    p = Table(false, 23, out n);
    if (p != IntPtr.Zero)
      try { for (int i = 0; i < n; i++) udp.Add(Marshal.ReadInt32(p, 4 + i * 28 + 24)); } finally { Marshal.FreeHGlobal(p); }
    // A lookup that throws, such as for a process that has already exited, is caught inside
    // Aggregate's get.
    return Aggregate(tcp, udp, delegate (int pid) { using (var q = Process.GetProcessById(pid)) return q.ProcessName; });
  }

  // Taxa real da rede, somando todas as interfaces ativas.
  internal static Tuple<double, double> Throughput()
  {
    // snap sums IPv4 byte counters of interfaces that are up, skipping loopback and tunnel
    // interfaces; an interface that throws is left out.
    Func<long[]> snap = delegate () {
      long rx = 0, tx = 0;
      foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
        try { var s = ni.GetIPv4Statistics(); rx += s.BytesReceived; tx += s.BytesSent; } catch { }
      }
      return new long[] { rx, tx };
    };
    var a = snap();
    var w = Stopwatch.StartNew();
    Thread.Sleep(1000);
    var b = snap();
    // dt is floored at 0.2 s. Example: 12,500,000 bytes received in 1.0 s gives 100 Mbps, and a
    // negative delta is clamped to 0.
    var dt = Math.Max(0.2, w.Elapsed.TotalSeconds);
    // bytes -> Mbps (megabit/s, como a operadora vende)
    return Tuple.Create(Math.Max(0, (b[0] - a[0]) * 8.0 / 1000000.0 / dt), Math.Max(0, (b[1] - a[1]) * 8.0 / 1000000.0 / dt));
  }
}
