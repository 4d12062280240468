/*
 * Turns machine, disk, history, restart and checkup state into two-line status texts for the home
 * screen, and lists, labels and switches off the app's automations. Each HomeStatus method returns
 * a two-element array, headline first and detail second, with each text picked in Portuguese or
 * English by the en flag. Null or unreadable input yields an "unavailable", "none yet" or "not
 * analyzed" pair instead of throwing. AutomationNotice works from preference flags plus two
 * parameters, for scheduled maintenance and rule count. Label turns the keys ActiveIds returns
 * into sentences, and TurnOff clears the same flags on the objects passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
//  A SAÚDE DO PC em texto. HomeStatus traduz o snapshot em cartão SEM tocar
//  um Label real: a lógica decide e o controle desenha.
// ---------------------------------------------------------------------------
internal static class HomeStatus
{
    internal static string[] Windows(Machine m, bool en)
    {
        // A null machine, a non-Windows machine or an unread build (0 or less) gives the
        // unavailable pair.
        if (m == null || !m.Windows || m.Build <= 0)
            return new[] { AppLanguage.Pick(en, "Indisponível", "Unavailable"),
                           AppLanguage.Pick(en, "o PC ainda não foi lido", "the PC has not been read yet") };
        // Builds from 22000 up are named Windows 11, lower ones Windows 10. Example: build 22631
        // gives Windows 11 with a detail such as "Pro · build 22631 · 16 GB".
        string ver = m.Build >= 22000 ? "Windows 11" : "Windows 10";
        var data = new List<string>();
        if (!string.IsNullOrEmpty(m.Edition)) data.Add(m.Edition);
        data.Add("build " + m.Build);
        // An empty RAM text or the dash placeholder is left out of the detail.
        if (!string.IsNullOrEmpty(m.Ram) && m.Ram != "—") data.Add(AppLanguage.T(m.Ram));
        return new[] { ver, string.Join(" · ", data) };
    }
    internal static string[] Disk(long free, long total, string drive, bool en)
    {
        // Zero free space is valid; only negative free space or a non-positive total count as
        // unreadable.
        if (free < 0 || total <= 0)
            return new[] { AppLanguage.Pick(en, "Indisponível", "Unavailable"),
                           AppLanguage.Pick(en, "não foi possível ler o disco do sistema",
                                                 "the system disk could not be read") };
        return new[] {
            AppLanguage.Format(en, "{0} livres", "{0} free", QuickActions.Size(free)),
            AppLanguage.Format(en, "de {0} no disco {1}", "of {0} on drive {1}", QuickActions.Size(total), drive)
        };
    }
    internal static string[] LastChange(IEnumerable<Record> history, bool en)
    {
        // Takes the first record in the given order with ChangesStarted; a null history and null
        // records are skipped.
        var last = (history ?? Enumerable.Empty<Record>()).FirstOrDefault(r => r != null && r.ChangesStarted);
        if (last == null)
            return new[] { AppLanguage.Pick(en, "Nenhuma ainda", "None yet"),
                           AppLanguage.Pick(en, "o app ainda não mudou nada neste PC", "the app has not changed anything on this PC yet") };
        // Sem horário legível, mostra a data bruta.
        DateTime when;
        // Parsed as invariant round-trip text; if parsing fails, the raw string becomes the
        // headline.
        if (!DateTime.TryParse(last.Time, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.RoundtripKind, out when))
            return new[] { last.Time,
                           AppLanguage.T(last.Name ?? "") + " · " + AppLanguage.T(last.Status ?? "") };
        // Converted to local time and shown as a short date plus 24-hour time.
        string date = AppLanguage.ShortDate(when.ToLocalTime(), en) + " " + when.ToLocalTime().ToString("HH:mm");
        return new[] { date, AppLanguage.T(last.Name ?? "") + " · " + AppLanguage.T(last.Status ?? "") };
    }
    internal static string[] Restart(bool? pending, bool en)
    {
        // Null means the state could not be read, which differs from false.
        if (pending == null)
            return new[] { AppLanguage.Pick(en, "Indisponível", "Unavailable"),
                           AppLanguage.Pick(en, "não foi possível ler", "could not be read") };
        if (pending == false)
            return new[] { AppLanguage.Pick(en, "Não", "No"),
                           AppLanguage.Pick(en, "nada esperando reinício", "nothing waiting for a restart") };
        return new[] { AppLanguage.Pick(en, "Sim", "Yes"),
                       AppLanguage.Pick(en, "o Windows espera reiniciar para terminar", "Windows is waiting for a restart to finish") };
    }
    internal static string[] Warnings(CheckupSnapshot c, bool en)
    {
        if (c == null)
            return new[] { AppLanguage.Pick(en, "Sem análise", "Not analyzed"),
                           AppLanguage.Pick(en, "use Analisar computador", "use Analyze computer") };
        // Problems outrank warnings; Top is the detail for either.
        if (c.Bad > 0)
            return new[] { AppLanguage.Format(en, "{0} problema(s)", "{0} problem(s)", c.Bad), AppLanguage.T(c.Top ?? "") };
        if (c.Warn > 0)
            return new[] { AppLanguage.Format(en, "{0} ponto(s) a ver", "{0} point(s) to check", c.Warn), AppLanguage.T(c.Top ?? "") };
        // Reached with a checkup that found zero problems and zero warnings.
        return new[] { AppLanguage.Pick(en, "Nenhum", "None"),
                       AppLanguage.Pick(en, "na última análise", "in the last analysis") };
    }
}

// ---------------------------------------------------------------------------
//  O AVISO "O QUE ESTÁ ATIVO": lista as automações ligadas, dá o texto de
//  cada uma e desliga todas de uma vez.
// ---------------------------------------------------------------------------
internal static class AutomationNotice
{
    // Chaves das automações. A manutenção agendada e as regras entram à
    // parte, porque chegam como parâmetros, não como sim/não das preferências.
    internal static readonly string[] Ids =
        { "tray", "autoram", "suspicious", "bgupdate", "drivers", "gamemode", "streamer",
          "hotkeys", "discord", "weekly", "maintenance", "rules" };

    /// <summary>
    /// Keys are added in the same order as Ids, so the list always displays in that order.
    /// </summary>
    internal static List<string> ActiveIds(ProductPreferences p, int rulesOn, bool maintenanceTask)
    {
        var on = new List<string>();
        // Without preferences nothing is listed, even if maintenance or rules are on.
        if (p == null) return on;
        if (p.TrayOnClose) on.Add("tray");
        if (p.AutoRam) on.Add("autoram");
        if (p.SuspiciousAlerts) on.Add("suspicious");
        if (p.BackgroundUpdate) on.Add("bgupdate");
        if (p.DriverCheck) on.Add("drivers");
        if (p.AutoGameMode) on.Add("gamemode");
        if (p.StreamerMode) on.Add("streamer");
        if (p.Hotkeys) on.Add("hotkeys");
        if (p.DiscordPresence) on.Add("discord");
        if (p.WeeklySummary) on.Add("weekly");
        if (maintenanceTask) on.Add("maintenance");
        // Rules appear only when at least one is on; Label shows the count.
        if (rulesOn > 0) on.Add("rules");
        return on;
    }

    internal static string Label(string id, int rulesOn, bool en)
    {
        // Each key from ActiveIds has a sentence here; rules is the only one that uses rulesOn.
        switch (id)
        {
            case "tray": return AppLanguage.Pick(en, "Fechar a janela deixa o app rodando na bandeja",
                                                      "Closing the window keeps the app running in the tray");
            case "autoram": return AppLanguage.Pick(en, "Liberar RAM sozinho quando a memória enche",
                                                        "Free RAM by itself when memory fills up");
            case "suspicious": return AppLanguage.Pick(en, "Vigiar programas escondidos e programas novos na inicialização",
                                                           "Watch for hidden programs and new startup programs");
            case "bgupdate": return AppLanguage.Pick(en, "Baixar atualizações do app em segundo plano",
                                                         "Download app updates in the background");
            case "drivers": return AppLanguage.Pick(en, "Procurar drivers novos sozinho",
                                                        "Look for new drivers by itself");
            case "gamemode": return AppLanguage.Pick(en, "Modo jogo automático (prepara o PC quando um jogo abre)",
                                                         "Automatic Game Mode (prepares the PC when a game opens)");
            case "streamer": return AppLanguage.Pick(en, "Modo streamer automático",
                                                         "Automatic streamer mode");
            case "hotkeys": return AppLanguage.Pick(en, "Atalhos de teclado globais", "Global keyboard shortcuts");
            case "discord": return AppLanguage.Pick(en, "Mostrar o jogo no status do Discord",
                                                        "Show the game in your Discord status");
            case "weekly": return AppLanguage.Pick(en, "Resumo semanal na bandeja", "Weekly summary in the tray");
            case "maintenance": return AppLanguage.Pick(en, "Manutenção semanal agendada no Windows",
                                                            "Weekly maintenance scheduled in Windows");
            case "rules": return AppLanguage.Format(en, "{0} regra(s) automática(s) ligada(s)",
                                                        "{0} automatic rule(s) on", rulesOn);
        }
        // Unknown keys come back unchanged as their own label.
        return id;
    }

    // Desliga tudo. As regras são guardadas desligadas em AutomationRules.
    internal static void TurnOff(ProductPreferences p, List<Automation.Rule> rules)
    {
        // With null preferences nothing changes, rules included.
        if (p == null) return;
        p.TrayOnClose = false;
        p.AutoRam = false;
        p.SuspiciousAlerts = false;
        p.BackgroundUpdate = false;
        p.DriverCheck = false;
        p.AutoGameMode = false;
        p.StreamerMode = false;
        p.Hotkeys = false;
        p.DiscordPresence = false;
        p.WeeklySummary = false;
        // Clears the weekly maintenance preference. The maintenanceTask flag that ActiveIds
        // receives comes from the caller and is not changed here.
        p.WeeklyMaintenance = false;
        // Rules are switched off in the given list and written back to AutomationRules; a null
        // list leaves the stored rules text as it was.
        if (rules != null) { foreach (var r in rules) r.On = false; p.AutomationRules = Automation.Serialize(rules); }
    }
}
