using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Xml.XPath;


/// <summary>
/// Avisos de saúde do dia a dia: temperatura em nível crítico e disco ficando
/// sem espaço.
///
/// Três critérios:
///  - Calor SUSTENTADO: passa do limite em duas verificações seguidas. Um
///    instante de 95 °C ao abrir um jogo é normal e não deve gerar aviso.
///  - Disco pouco: menos de 10 GiB ou 5% livres numa unidade.
///  - Saúde do disco: disco marcado como crítico vira aviso; SSD com 80% ou
///    mais de desgaste também.
///
/// Cada aviso tem calma própria (30 min / 12 h / 3 dias): tray aberto por
/// dias não vira inundação de balão.
/// </summary>
internal static class HealthAlerts
{
    /// <summary>
    /// Each pause is measured from the last time the same key was shown, so a new alert for another
    /// sensor or drive does not reset it.
    /// </summary>
    internal static readonly TimeSpan HeatPause = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan DiskPause = TimeSpan.FromHours(12);
    internal static readonly TimeSpan WearPause = TimeSpan.FromDays(3);
    /// <summary>
    /// 10 GiB as bytes; the L suffix keeps the product in long, since 10 * 1024^3 overflows int.
    /// </summary>
    internal const long LowBytes = 10L * 1024 * 1024 * 1024;
    internal const double LowShare = 0.05;

    static bool En { get { return AppLanguage.Foreign; } }
    static string L(string pt, string en) { return En ? en : pt; }

    /// <summary>
    /// A key never shown is always due; otherwise it is due once the full pause has passed, so
    /// exactly 30 minutes later counts.
    /// </summary>
    static bool Due(AlertState s, string key, TimeSpan pause, DateTime now)
    {
        DateTime last;
        return !s.Shown.TryGetValue(key, out last) || now - last >= pause;
    }

    /// <summary>
    /// Updates the streak before answering: a missing reading or one below the limit resets it to
    /// zero, so only two hot readings in a row return true.
    /// </summary>
    static bool Hot(AlertState s, string key, double? value, int limit)
    {
        int run; s.Streak.TryGetValue(key, out run);
        // Example: readings 96, 97 with limit 95 give runs 1 and 2, and the second fires; 96,
        // null, 97 never reaches 2.
        run = (value.HasValue && value.Value >= limit) ? run + 1 : 0;
        s.Streak[key] = run;
        return run >= 2;
    }

    internal static List<HealthAlert> Check(AlertReading r, int cpuLimit,
                                            int gpuLimit, AlertState s, DateTime now)
    {
        var fresh = new List<HealthAlert>();

        // Cada sensor tem a própria fita e a própria calma: avisos de
        // sensores diferentes não se suprimem uns aos outros.
        if (Hot(s, "cpu", r.Cpu, cpuLimit) && Due(s, "cpu", HeatPause, now))
            fresh.Add(new HealthAlert { Key = "cpu", Page = "Painel",
                Title = L("Processador quente: ", "Hot processor: ") + Math.Round(r.Cpu.Value) + " °C",
                Text = L("Acima de " + cpuLimit + " °C há mais de um minuto. Confira a ventilação e a poeira; se for notebook, use em superfície dura.",
                         "Above " + cpuLimit + " °C for over a minute. Check airflow and dust; on a laptop, use a hard surface.") });

        // Each GPU keys its streak and pause by name, so two cards with the same name share one
        // streak and one pause.
        foreach (var gpu in r.Gpus)
        {
            var key = "gpu:" + gpu.Item1;
            if (Hot(s, key, gpu.Item2, gpuLimit) && Due(s, key, HeatPause, now))
                fresh.Add(new HealthAlert { Key = key, Page = "Painel",
                    Title = L("Placa de vídeo quente: ", "Hot graphics card: ") + Math.Round(gpu.Item2) + " °C",
                    Text = gpu.Item1 + L(" passou de " + gpuLimit + " °C há mais de um minuto. Confira as ventoinhas e o fluxo de ar do gabinete.",
                                        " went over " + gpuLimit + " °C for over a minute. Check the fans and case airflow.") });
        }

        foreach (var d in r.Drives)
        {
            // A drive reporting zero or negative total size is skipped, which also keeps the
            // division below from dividing by zero.
            if (d.Item3 <= 0) continue;
            // Either test alone flags the drive: 50 GiB free of 2 TiB is under 5%, and 8 GiB free
            // of 100 GiB is under 10 GiB.
            var low = d.Item2 < LowBytes || (double)d.Item2 / d.Item3 < LowShare;
            var key = "disk:" + d.Item1;
            if (low && Due(s, key, DiskPause, now))
                fresh.Add(new HealthAlert { Key = key, Page = "O que ocupa espaço",
                    Title = L("Disco ", "Disk ") + d.Item1 + L(" quase cheio", " almost full"),
                    Text = L("Restam ", "Only ") + FileRecycle.SizeText(d.Item2)
                         + L(" livres. Com pouco espaço o Windows fica lento e atualizações falham. Clique para ver o que ocupa espaço.",
                             " free. With little space Windows slows down and updates fail. Click to see what takes up space.") });
        }

        // Saúde/desgaste do disco: o Windows marca crítico cedo; se o
        // firmware repassa a porcentagem de vida (SSD), o aviso ganha número.
        if (r.Disks != null)
        {
            foreach (var disk in r.Disks)
            {
                var key = "wear:" + disk.Name;
                // Checked before the health tests, so a failing disk and a worn SSD share the one
                // three-day pause under the same key.
                if (!Due(s, key, WearPause, now)) continue;
                // A critical mark wins over wear; the same disk never yields both alerts in one
                // pass.
                if (disk.Health == 2)
                    fresh.Add(new HealthAlert { Key = key, Page = "Saúde do disco",
                        Title = L("Disco com falha: ", "Failing disk: ") + disk.Name,
                        Text = L("O Windows marcou este disco como crítico. Faça backup dos seus arquivos agora.",
                                 "Windows marked this disk as critical. Back up your files now.") });
                else if (disk.MediaType == "SSD" && disk.WearPercent.HasValue
                         && disk.WearPercent.Value >= 80)
                    fresh.Add(new HealthAlert { Key = key, Page = "Saúde do disco",
                        Title = "SSD " + (En ? "at " : "com ") + disk.WearPercent.Value
                              + (En ? "% wear" : "% de desgaste"),
                        Text = disk.Name + (En
                            ? " is near the end of its life. Plan a replacement and keep a backup."
                            : " está perto do fim da vida útil. Planeje a troca e mantenha backup.") });
            }
        }

        // The times are stamped only after every alert is built, and only for alerts actually
        // returned.
        foreach (var a in fresh) s.Shown[a.Key] = now;
        return fresh;
    }
}
