using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// A change that the window hands to the app's own elevated copy (--admin-work &lt;id&gt;) when it
/// runs on Windows without the administrator: the window writes it to
/// App.DataRoot\work-requests\&lt;id&gt;.json, the copy reads it back and checks it again (same
/// account, at most 10 minutes old, a known work whose payload the work's own parser accepts),
/// does it with the classes the window uses, and saves its history record under the request id,
/// which the window then reads.
/// </summary>
public class WorkRequest
{
    public string Id { get; set; }
    public string Sid { get; set; }
    public string Created { get; set; }
    public string Work { get; set; }
    public string Title { get; set; }
    public string Payload { get; set; }

    /// <summary>Throws for anything but a 32-digit "N" GUID, which is also the file name.</summary>
    internal static string PathFor(string id)
    {
        App.RecordPath(id);
        return Path.Combine(App.DataRoot, "work-requests", id + ".json");
    }

    /// <summary>Writes the request for the copy; its id (id, or a new one when null).</summary>
    internal static string Save(string work, string title, string payload, string id)
    {
        WorkRequest request = new WorkRequest { Id = id ?? Guid.NewGuid().ToString("N"), Sid = App.Sid, Created = DateTime.UtcNow.ToString("o"), Work = work, Title = title, Payload = payload };
        AtomicStore.Write(PathFor(request.Id), App.Json.Serialize(request));
        return request.Id;
    }

    /// <summary>
    /// The record of the work done by the elevated copy, or null when the work runs here: off
    /// Windows, already elevated, or work that does not need the administrator. While the copy
    /// runs, its progress shows in the window's notice.
    /// </summary>
    internal static Record InCopy(bool admin, string work, string title, string payload, string id)
    {
        if (!App.IsWindows || !admin || Elevation.Elevated()) return null;
        id = Save(work, title, payload, id);
        // A note left by an earlier run must not show as this run's progress.
        App.WriteProgress(0, title, title);
        MainForm window = App.MainWindow;
        Action tick = delegate
        {
            ProgressNote note = App.ReadProgress();
            if (note != null) window.Toast(note.Percent + "% · " + AppLanguage.T(note.Message), true);
        };
        if (window != null) window.LiveTick += tick;
        try { return Result(id, Elevation.RunSelfAsync("--admin-work " + id).GetAwaiter().GetResult()); }
        finally { if (window != null) window.LiveTick -= tick; }
    }

    /// <summary>
    /// The record the copy saved under the request id. A refused prompt (-1) throws
    /// OperationCanceledException, and a copy that saved nothing InvalidOperationException, in
    /// TotalRun's words.
    /// </summary>
    internal static Record Result(string id, int code)
    {
        bool en = AppLanguage.Foreign;
        if (code == -1)
        {
            // The copy never read it: a refused request does not stay runnable.
            try { File.Delete(PathFor(id)); } catch { }
            throw new OperationCanceledException(TotalOptimization.Refused(en));
        }
        Record record = App.HistoryView().FirstOrDefault(r => r.Id == id);
        if (record == null) throw new InvalidOperationException(TotalOptimization.NotRun(en));
        return record;
    }

    /// <summary>
    /// The elevated copy: reads the request back (once: the file goes as it is read), checks it
    /// again and does it; ExecutionControl.LastExitCode is 2 when a step did not apply and 1 when
    /// the work failed. A request that is missing, altered, expired or names an unknown work
    /// throws ArgumentException before anything is written.
    /// </summary>
    internal static void Carry(string id)
    {
        Func<Record> job;
        try
        {
            string path = PathFor(id);
            WorkRequest r = App.Json.Deserialize<WorkRequest>(AtomicStore.Read(path));
            File.Delete(path);
            DateTime created;
            if (r == null || r.Id != id || r.Sid != App.Sid || r.Title == null || r.Payload == null ||
                !DateTime.TryParse(r.Created, null, DateTimeStyles.RoundtripKind, out created) ||
                DateTime.UtcNow - created.ToUniversalTime() > TimeSpan.FromMinutes(10) || created.ToUniversalTime() > DateTime.UtcNow.AddMinutes(1))
                throw new ArgumentException();
            job = Job(r);
        }
        catch (Exception ex) { throw new ArgumentException("Pedido inválido, expirado ou sem confirmação.", ex); }
        Record record = job();
        App.WriteProgress(100, record.Status, record.Message);
        ExecutionControl.LastExitCode = !new[] { "aplicado", "sem alterações", "concluído" }.Contains(record.Status) ? 1
            : record.Steps.Any(s => s.Status != "aplicado" && s.Status != "já configurado") ? 2 : 0;
    }

    /// <summary>What the copy does for a request, once the work's own parser took its payload (it throws on anything else).</summary>
    static Func<Record> Job(WorkRequest r)
    {
        Action<int, string> progress = (percent, message) => App.WriteProgress(percent, r.Title, message);
        switch (r.Work)
        {
            case "Ajuste manual":
                List<Item> manual = ExtraSettings.Manual(r.Payload);
                return () => App.ApplyTransaction(manual, "Ajuste", r.Title, r.Id, progress, null, null);
            case TotalOptimization.Page:
            case CompleteOptimization.Page:
            case "Perfil":
            case "Ajuste":
                List<Item> items = r.Payload.Split(',').Select(App.ById).ToList();
                if (items.Contains(null)) throw new ArgumentException(r.Payload);
                return () => App.ApplyTransaction(items, r.Work, r.Title, r.Id, progress, null, null);
            case "Ajustes":
                // "id=1" turns a setting on and "id=0" off; each applies on its own, as on the page.
                Dictionary<FeatureDefinition, bool> wanted = r.Payload.Split(',').Select(p => p.Split('=')).ToDictionary(p => FeatureCatalog.Resolve(p[0]), p => p[1] == "1");
                return () => Session(r, record =>
                {
                    foreach (KeyValuePair<FeatureDefinition, bool> w in wanted)
                    {
                        string error = null;
                        try { FeatureCatalog.Apply(w.Key.FeatureId, w.Value); } catch (Exception ex) { error = ex.Message; }
                        record.Steps.Add(new StepResult { Id = w.Key.FeatureId, Name = w.Key.DisplayName, Status = error == null ? "aplicado" : "falhou", Message = error ?? "" });
                    }
                });
            case "Restaurar original":
            case "Restaurar padrão":
                FeatureCatalog.ResolveMany(r.Payload);
                return () => Session(r, record => { if (r.Work == "Restaurar padrão") FeatureCatalog.RestoreWindowsDefault(r.Payload); else FeatureCatalog.RestoreOriginal(r.Payload); });
            case "Restaurar":
                RestoreScopeRequest undo = App.Json.Deserialize<RestoreScopeRequest>(AtomicStore.Read(RestoreManager.PathFor(r.Payload)));
                RestoreManager.Validate(undo);
                return () => Session(r, record =>
                {
                    Tuple<string, bool> done = MainForm.CarryOutRestore(undo);
                    record.Message = done.Item1;
                    if (!done.Item2) throw new InvalidOperationException(done.Item1);
                });
            case "Ponto de restauração":
                return () => Session(r, record => { record.Message = RestoreManager.PointLabel(App.CreateVerifiedRestorePoint()); });
            case "DNS":
                DnsProvider provider = DnsManager.Providers().Single(p => p.Id == r.Payload);
                return () => Session(r, record => DnsManager.Apply(DnsManager.Current(), provider));
            case ScheduledTasks.Page:
                ScheduledTasks.Validate(App.Json.Deserialize<List<TaskChange>>(r.Payload));
                // Apply saves its own record under the request id; one that throws before it ends in this session's.
                return () => { try { return ScheduledTasks.Apply(r.Payload, r.Id); } catch (Exception ex) { return Session(r, record => { throw ex; }); } };
            case "Pausar serviços":
            case "Retomar serviços":
                ServicePause.ParseNames(r.Payload);
                return () => Session(r, record => ServicePause.Change(r.Payload, r.Work == "Pausar serviços"));
            case "Ligar prioridade de rede":
            case "Desligar prioridade de rede":
                bool on = r.Work == "Ligar prioridade de rede";
                List<string> exes = App.Json.Deserialize<List<string>>(r.Payload);
                if (!NetQos.Exes(exes, null).SequenceEqual(exes)) throw new ArgumentException(r.Payload);
                return () => Session(r, record => { record.Message = MainForm.NetQosText(on, on ? NetQos.Apply(exes) : NetQos.Remove()); });
            case "Componentes":
                string[] ids = Runtimes.ParseIds(r.Payload);
                return () => Session(r, record => { record.Message = MainForm.InstallRuntimes(ids, line => progress(50, line)); });
        }
        throw new ArgumentException(r.Work);
    }

    /// <summary>
    /// A work whose own records (if any) take ids of their own: this session's record, under the
    /// request id, tells how it ended; a work that threw ends "falhou" with a step giving its reason,
    /// and one with a step that failed "falhou" with the reason of each.
    /// </summary>
    static Record Session(WorkRequest r, Action<Record> work)
    {
        Record record = App.NewRecord(r.Title, null, r.Work);
        record.Id = r.Id;
        record.RequestedAdmin = true;
        try
        {
            work(record);
            List<StepResult> failed = record.Steps.Where(s => s.Status == "falhou").ToList();
            record.Status = failed.Count == 0 ? "concluído" : "falhou";
            if (failed.Count > 0) record.Message = string.Join(" · ", failed.Select(s => s.Name + ": " + s.Message));
        }
        catch (Exception ex)
        {
            record.Status = "falhou";
            record.Message = ex.Message;
            record.Steps.Add(new StepResult { Id = r.Work, Name = r.Title, Status = "falhou", Message = ex.Message });
        }
        App.Save(record);
        return record;
    }
}
