using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;

/// <summary>
/// Weekly automatic maintenance.
/// </summary>
internal static class ScheduledMaintenance
{
    internal const string TaskName = "BelmeLix-ManutencaoSemanal";

    /// <summary>
    /// These are the only categories the unattended run cleans. The scan is given 7 alongside them.
    /// </summary>
    internal static readonly string[] SafeCategories = new[] { "user-temp", "thumbnails", "wer", "inet-cache", "legacy-temp", "dumps", "rdp-cache" };

    /// <summary>
    /// Resolving schtasks.exe by absolute path keeps a same-named program elsewhere on the search
    /// path from running.
    /// </summary>
    static string SchTasks { get { return App.SystemExe("schtasks.exe"); } } // an absolute System32 path, so another program's schtasks.exe is never run

    // The day and hour live INSIDE the scheduled-task string, so changing either
    // means recreating the task — ScheduledMaintenance.EnableFor does exactly
    // that, re-reading the preferences every time it is called.
    internal static readonly string[] Days = new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
    /// <summary>
    /// Index-aligned with Days: 0 is Sunday in all three arrays.
    /// </summary>
    internal static readonly string[] DayNames = new[] { "domingo", "segunda-feira", "terça-feira", "quarta-feira", "quinta-feira", "sexta-feira", "sábado" };
    internal static readonly string[] DayNamesEn = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
    internal static readonly int[] Hours = new[] { 9, 12, 15, 18, 21 };

    /// <summary>
    /// Out-of-range values fall back to Sunday instead of throwing, so stale preferences still
    /// produce a task.
    /// </summary>
    internal static int ValidDay(int day) { return day >= 0 && day < 7 ? day : 0; }
    /// <summary>
    /// Only the listed hours are allowed. Any other value becomes 12.
    /// </summary>
    internal static int ValidHour(int hour) { return Hours.Contains(hour) ? hour : 12; }

    internal static string When(int day, int hour, bool en) { return (en ? DayNamesEn : DayNames)[ValidDay(day)] + ", " + ValidHour(hour).ToString("00") + ":00"; }

    internal static string CreateArgs(string exePath) { return CreateArgs(exePath, 0, 12); }

    internal static string CreateArgs(string exePath, int day, int hour)
    {
        // The inner \" quotes the exe path inside the /tr value, so a path with spaces survives.
        // /rl LIMITED runs the task without elevation, and /f replaces an existing task.
        return "/create /tn \"" + TaskName + "\" /tr \"\\\"" + exePath + "\\\" --maintenance\" /sc WEEKLY /d " + Days[ValidDay(day)] + " /st " + ValidHour(hour).ToString("00") + ":00 /rl LIMITED /f";
    }

    internal static string DeleteArgs() { return "/delete /tn \"" + TaskName + "\" /f"; }
    internal static string QueryArgs() { return "/query /tn \"" + TaskName + "\""; }

    internal static bool Exists()
    {
        try { return AppRemoval.Run(SchTasks, QueryArgs(), 20000).ExitCode == 0; }
        catch { return false; }
    }

    internal static void Enable()
    {
        EnableFor(Application.ExecutablePath);
    }

    internal static void EnableFor(string exePath)
    {
        int day = 0, hour = 12;
        // Unreadable preferences fall back to Sunday 12:00.
        try { ProductPreferences prefs = ProductPreferences.Load(); day = prefs.MaintenanceDay; hour = prefs.MaintenanceHour; } catch { }
        CommandResult r = AppRemoval.Run(SchTasks, CreateArgs(exePath, day, hour), 30000);
        if (r.ExitCode != 0) throw new Exception("O Windows não criou a tarefa (código " + r.ExitCode + "): " + r.Output);
    }

    internal static void Disable()
    {
        CommandResult r = AppRemoval.Run(SchTasks, DeleteArgs(), 30000);
        // A failed delete is only an error if the task still exists, so deleting an absent task
        // succeeds.
        if (r.ExitCode != 0 && Exists()) throw new Exception("O Windows não removeu a tarefa (código " + r.ExitCode + "): " + r.Output);
    }

    /// <summary>The restore point is reported honestly: if the OS refuses it the report
    /// says so, and never says a point was created when it was not.</summary>
    internal static string RestoreStep(bool wanted, System.Func<RestorePointEntry> create)
    {
        if (!wanted) return "Ponto de restauração semanal desligado.";
        // The create delegate's return value is ignored. Only an exception counts as not created.
        try { create(); return "Ponto de restauração semanal criado."; }
        catch (Exception ex) { return "Ponto de restauração semanal não criado: " + ex.Message; }
    }

    internal static void Run()
    {
        Record rec = new Record { Id = Guid.NewGuid().ToString("N"), UserSid = App.Sid, Name = "Manutenção semanal automática", Kind = "Manutenção agendada", Time = ChangeAudit.Now(), Status = "executando", Message = "" };
        // Saved before the work starts, so an interrupted run leaves an "executando" record. The
        // same record is saved again at the end; a history that cannot be written now does not
        // stop the cleanup.
        try { App.Save(rec); } catch { }
        try
        {
            CleanupPreview preview = StorageManager.Scan(SafeCategories, 7, System.Threading.CancellationToken.None);
            rec.Result = StorageManager.Execute(preview, false, System.Threading.CancellationToken.None, delegate(int done, int total) { });
            // Items both "falhou" and "ignorado" count as leftovers (CleanupResult.Left). A null result counts as zero.
            int failures = rec.Result == null ? 0 : rec.Result.Left;
            rec.Status = failures > 0 ? "concluída com avisos" : "concluída";
            rec.Message = failures > 0
                ? "Limpeza automática de temporários concluída; " + failures + " item(ns) ficaram (em uso ou sem permissão)."
                : "Limpeza automática de temporários concluída.";
            bool doRestore = true;
            try { doRestore = ProductPreferences.Load().WeeklyRestorePoint; } catch { }
            // The task runs with /rl LIMITED, so when not elevated the restore point is reported
            // as not created without being attempted.
            rec.Message = rec.Message + " " + (doRestore && !Elevation.Elevated()
                ? "Ponto de restauração semanal não criado: o Windows exige administrador, e a tarefa roda sem elevação. Crie pontos em Restaurar."
                : RestoreStep(doRestore, delegate() { return App.CreateVerifiedRestorePoint(); }));
            // Settings undone outside the app are only counted here; the app asks
            // about reapplying them the next time it opens.
            int drift = 0;
            // An error in drift checking is swallowed so it cannot mark an otherwise finished
            // cleanup as failed.
            try { drift = SettingsDrift.Check(DateTime.Now); } catch { }
            if (drift > 0) rec.Message += " " + drift + " ajuste(s) desfeito(s) fora do app: o BelmeLix pergunta se quer reaplicar na próxima vez que abrir.";
        }
        catch (Exception ex) { rec.Status = "falhou"; rec.Message = "Falha na manutenção automática: " + ex.Message; }
        App.Save(rec);
    }
}
