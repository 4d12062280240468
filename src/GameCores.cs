/*
 * Splits the CPU between a game and common background apps by setting process affinity masks. Read
 * walks the Windows logical-processor records into one CoreUnit per single-group physical core,
 * tagged with the L3 cache it shares. Plan turns those units into a CorePlan of two disjoint
 * masks, and Current computes that plan once and keeps it. Apply moves matching processes onto the
 * plan's masks and records each original affinity in a shared dictionary, and Restore puts those
 * back. Apply and Restore hold the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

internal static class GameCores
{
    // Quantas threads mínimas o jogo recebe (4 núcleos com Hyper-Threading)
    internal const int MinGameThreads = 8;

    /// <summary>
    /// Set by the first Current call and never reset, so the topology is read once per process and
    /// a failed read stays as an empty plan.
    /// </summary>
    private static CorePlan cached;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref int length);

    /// <summary>
    /// Counts set bits by clearing the lowest one on each pass: 0b1011 becomes 0b1010, then 0b1000,
    /// then 0, which gives 3. Plan uses it to count logical threads in a mask.
    /// </summary>
    internal static int CountBits(ulong mask)
    {
        int count = 0;
        while (mask != 0) { mask &= mask - 1; count++; }
        return count;
    }

    // Decide a separação. Puro (testável): quem recebe cada máscara de CPU.
    internal static CorePlan Plan(IList<CoreUnit> cores)
    {
        // Every rejection returns this plan. Each accepted plan gives the game at least
        // MinGameThreads threads and the rest at least two, and the two masks never overlap
        // because Background is always all minus Game. Fewer than four cores is rejected at once.
        CorePlan none = new CorePlan();
        if (cores == null || cores.Count < 4) return none;
        ulong all = 0;
        foreach (CoreUnit c in cores) all |= c.Mask;

        // More than one efficiency value means a hybrid CPU. Example: eight cores at efficiency 1
        // with two threads each (mask 0xFFFF) and eight at 0 with one thread each (mask 0xFF0000)
        // give Game 0xFFFF with 16 threads and Background 0xFF0000 with 8.
        List<byte> levels = cores.Select(c => c.Efficiency).Distinct().ToList();
        if (levels.Count > 1)
        {
            // Híbrido: o nível mais alto são os P-cores
            byte best = levels.Max();
            ulong pcores = 0;
            foreach (CoreUnit c in cores.Where(c => c.Efficiency == best)) pcores |= c.Mask;
            if (CountBits(pcores) < MinGameThreads || CountBits(all & ~pcores) < 2) return none;
            return new CorePlan { Game = pcores, Background = all & ~pcores, Kind = "hybrid" };
        }

        // Homogêneo com CCX/CCD diferentes: X3D tem o cache extra num só
        var groups = cores.Where(c => c.Cache >= 0).GroupBy(c => c.Cache).ToList();
        // Units whose Cache is negative are left out of the groups but still end up in Background
        // through all. Every group needs at least two cores. Example: two groups of eight
        // two-thread cores, one with a larger L3, give that group's 16 threads to the game with
        // Kind "x3d". With equal sizes, the group holding the lowest mask wins and Kind is "ccd".
        if (groups.Count >= 2 && groups.All(g => g.Count() >= 2))
        {
            long biggest = groups.Max(g => g.First().CacheSize);
            bool asymmetric = groups.Any(g => g.First().CacheSize < biggest);
            var pick = asymmetric
                ? groups.First(g => g.First().CacheSize == biggest)
                : groups.OrderBy(g => g.Min(c => c.Mask)).First();
            ulong gameMask = 0; foreach (CoreUnit c in pick) gameMask |= c.Mask;
            if (CountBits(gameMask) < MinGameThreads || CountBits(all & ~gameMask) < 2) return none;
            return new CorePlan { Game = gameMask, Background = all & ~gameMask, Kind = asymmetric ? "x3d" : "ccd" };
        }
        return none;
    }

    /// <summary>
    /// Builds the user-facing sentence from the plan's Kind and fills in the thread counts of both
    /// masks. Any Kind other than "hybrid" or "x3d" gets the CCD wording.
    /// </summary>
    internal static string Text(CorePlan plan, bool en)
    {
        if (plan == null || plan.Kind == "none")
            return AppLanguage.Pick(en,
                "Seu processador tem todos os núcleos iguais: não há o que separar, então esta opção não muda nada aqui.",
                "Your processor has all cores alike: there is nothing to separate, so this option does nothing here.");
        int g = CountBits(plan.Game), b = CountBits(plan.Background);
        if (plan.Kind == "hybrid")
            return AppLanguage.Format(en,
                "Processador híbrido: o jogo fica nas {0} threads de desempenho (P-cores) e Discord, navegador e outros apps vão para as {1} threads eficientes (E-cores).",
                "Hybrid processor: the game runs on the {0} performance threads (P-cores) and Discord, browsers and other apps go to the {1} efficient threads (E-cores).", g, b);
        if (plan.Kind == "x3d")
            return AppLanguage.Format(en,
                "Processador com 3D V-Cache: o jogo fica nas {0} threads com o cache extra e os outros apps vão para as outras {1}.",
                "Processor with 3D V-Cache: the game runs on the {0} threads with the extra cache and other apps go to the other {1}.", g, b);
        return AppLanguage.Format(en,
            "Processador com dois grupos de núcleos (CCDs): o jogo fica no primeiro grupo ({0} threads) e os outros apps no segundo ({1}), sem se cruzarem.",
            "Processor with two core groups (CCDs): the game stays on the first group ({0} threads) and other apps go to the second ({1}), so they do not cross.", g, b);
    }

    // Topologia real lida do sistema (cache por núcleo físico)
    internal static CorePlan Current()
    {
        if (cached == null)
        {
            // Any exception from the native read or from Plan becomes a default CorePlan, the same
            // value Plan returns when it rejects the topology.
            try { cached = Plan(Read()); }
            catch { cached = new CorePlan(); }
        }
        return cached;
    }

    private static List<CoreUnit> Read()
    {
        var units = new List<CoreUnit>();
        if (Environment.ProcessorCount > 64) return units; // máscara é de 64 bits
        const int RelationProcessorCore = 0, RelationCache = 2;
        int len = 0;
        // The first call passes no buffer and only fills len with the size that all records need.
        // The second call uses the same relation value so that the buffer fits.
        GetLogicalProcessorInformationEx(0xFFFF, IntPtr.Zero, ref len);
        if (len <= 0) return units;
        IntPtr raw = Marshal.AllocHGlobal(len);
        try
        {
            if (!GetLogicalProcessorInformationEx(0xFFFF, raw, ref len)) return units;
            var caches = new List<Tuple<ulong, long>>();
            int offset = 0;
            // Records have variable length. Each begins with a 4-byte relationship and a 4-byte
            // size, the payload starts at offset 8, and the loop advances by size. A size of zero
            // or less stops the walk instead of looping forever.
            while (offset < len)
            {
                IntPtr p = new IntPtr(raw.ToInt64() + offset);
                int relation = Marshal.ReadInt32(p, 0);
                int size = Marshal.ReadInt32(p, 4);
                if (size <= 0) break;
                IntPtr d = new IntPtr(p.ToInt64() + 8);
                if (relation == RelationProcessorCore)
                {
                    // EfficiencyClass, GroupCount e GroupMask: um núcleo single-group
                    if (Marshal.ReadInt16(d, 22) == 1 && Marshal.ReadInt16(d, 32) == 0)
                        units.Add(new CoreUnit { Efficiency = Marshal.ReadByte(d, 1), Mask = (ulong)Marshal.ReadInt64(d, 24) });
                }
                else if (relation == RelationCache)
                {
                    // Cache L3 do grupo de processadores 0
                    if (Marshal.ReadByte(d, 0) == 3 && Marshal.ReadInt16(d, 40) == 0)
                        caches.Add(Tuple.Create((ulong)Marshal.ReadInt64(d, 32), (long)(uint)Marshal.ReadInt32(d, 4)));
                }
                offset += size;
            }
            // Each core takes the index of the first L3 whose mask covers all of its bits, so
            // cores that share an L3 share a Cache value. A core that no L3 covers keeps its
            // default Cache and CacheSize.
            foreach (CoreUnit u in units)
                for (int i = 0; i < caches.Count; i++)
                    if ((caches[i].Item1 & u.Mask) == u.Mask)
                    {
                        u.Cache = i; u.CacheSize = caches[i].Item2;
                        break;
                    }
        }
        finally { Marshal.FreeHGlobal(raw); }
        return units;
    }

    // Apps de segundo plano típicos que às vezes nem estão abertos: lista fixa.
    internal static readonly string[] BackgroundApps = new string[]
    {
        "discord", "chrome", "msedge", "firefox", "opera", "opera_gx", "brave",
        "steamwebhelper", "epicwebhelper", "spotify", "obs64", "whatsapp",
        "telegram", "teams", "ms-teams", "slack", "onedrive", "dropbox",
        "googledrivesync", "medal", "overwolf", "msedgewebview2", "nvcontainer",
        "nvidia share", "razer synapse service", "icue", "lghub", "lghub_agent",
        "wallpaper64", "wallpaper32", "everything", "searchapp", "widgets"
    };

    // Aplica: o jogo na máscara do jogo, os apps de segundo plano na outra. Guarda
    // a máscara anterior de cada um para restaurar. Retorna quantos processos trocou.
    internal static int Apply(CorePlan plan, ICollection<string> gameExes)
    {
        // A plan with Kind "none" moves nothing and takes no lock.
        if (plan == null || plan.Kind == "none") return 0;
        // A restauração não pode correr no meio: os dois mexem em `changed` e em
        // afinidade de processo
        lock (Gate) return ApplyLocked(plan, gameExes);
    }

    private static int ApplyLocked(CorePlan plan, ICollection<string> gameExes)
    {
        // Game names pass through ProcessTimes.Short, and both sets ignore case when matched
        // against Process.ProcessName, which carries no extension. A name found in both sets is
        // treated as a game.
        var game = new HashSet<string>((gameExes ?? new string[0]).Select(ProcessTimes.Short), StringComparer.OrdinalIgnoreCase);
        var back = new HashSet<string>(BackgroundApps, StringComparer.OrdinalIgnoreCase);
        int moved = 0;
        foreach (Process p in Process.GetProcesses())
        {
          // Um processo negado (ou que morreu no meio) é pulado e a lista segue;
          // o identificador é sempre fechado
          using (p)
          try
          {
            long want;
            if (game.Contains(p.ProcessName)) want = (long)plan.Game;
            else if (back.Contains(p.ProcessName)) want = (long)plan.Background;
            else continue;
            // A process already in changed keeps its first recorded original affinity, so calling
            // Apply twice never records the applied mask as the original.
            if (changed.ContainsKey(p.Id)) continue; // já separado: não empilha
            long cur = p.ProcessorAffinity.ToInt64();
            // Processes already on the wanted mask are neither recorded nor counted, so Restore
            // never touches them.
            if (cur == want) continue;
            p.ProcessorAffinity = new IntPtr(want);
            changed[p.Id] = Tuple.Create(cur, want);
            moved++;
          }
          catch { }
        }
        return moved;
    }

    internal static bool Active
    {
        get
        {
            lock (Gate) return changed.Count > 0;
        }
    }

    internal static void Restore()
    {
        lock (Gate)
        {
          // Iterates over a copy of the entries. An entry is put back only if the process still
          // has the mask Apply set, so a mask that something else has changed since is left alone.
          // Processes that exited or deny access are skipped, and every entry is dropped afterward
          // either way.
          foreach (KeyValuePair<int, Tuple<long, long>> pair in changed.ToList())
          {
            try
            {
                using (Process p = Process.GetProcessById(pair.Key))
                    if (p.ProcessorAffinity.ToInt64() == pair.Value.Item2)
                        p.ProcessorAffinity = new IntPtr(pair.Value.Item1);
            }
            catch { }
          }
          changed.Clear();
        }
    }
    private static readonly Dictionary<int, Tuple<long, long>> changed = new Dictionary<int, Tuple<long, long>>();

    // Trava entre aplicar e restaurar: os dois mexem em `changed` e em afinidade
    // de processo
    private static readonly object Gate = new object();
}
