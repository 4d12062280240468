/*
 * Lists third-party scheduled tasks and switches them on or off. Scan late-binds to the
 * Schedule.Service COM object, and Walk recurses through its folders under a depth cap and a task
 * cap. Read turns each task into a ProgramTask with a stable Id, its enabled triggers, its first
 * command, writability taken from its DACL, and a telemetry or updater kind. COM objects are
 * released in finally blocks, and a failure on one item is swallowed so the rest of the listing
 * continues. Apply validates a JSON list of TaskChange, rescans to map ids back to paths, and
 * passes the result to App.ApplyTransaction as one history record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

// Scheduled tasks outside Windows' own folders, read through the Task Scheduler's COM objects and
// classified as telemetry or updater by their path and command.

public class ProgramTask {
    /// <summary>
    /// Derived from Path by IdFor, so it stays the same across rescans.
    /// </summary>
    public string Id { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public bool Running { get; set; }
    public bool Writable { get; set; }
    public string Command { get; set; }
    public string Author { get; set; }
    /// <summary>
    /// Type numbers of enabled triggers only, as Read collects them; TriggerLabel names them.
    /// </summary>
    public int[] Triggers { get; set; }
    /// <summary>
    /// Telemetry, Updater or empty, as returned by Classify.
    /// </summary>
    public string Kind { get; set; }
    /// <summary>
    /// Null when the task has never run.
    /// </summary>
    public DateTime? LastRun { get; set; }
    public override string ToString() { return Name; }
}

public class TaskChange {
    public string Id { get; set; }
    /// <summary>
    /// True turns the task on; false turns it off.
    /// </summary>
    public bool Enable { get; set; }
}

internal static class ScheduledTasks {
    internal const string Page = "Tarefas agendadas";
    internal const string Telemetry = "telemetry";
    internal const string Updater = "updater";
    /// <summary>
    /// Upper bound on the tasks one scan collects; Walk stops reading once the list reaches it.
    /// </summary>
    internal const int MaxTasks = 2000;

    /// <summary>
    /// True for tasks kept off this page: empty paths, the two Microsoft folders, paths containing
    /// BelmeLix, and tasks a Windows setting already drives.
    /// </summary>
    internal static bool Skipped(string path) {
        if (string.IsNullOrEmpty(path)) return true;
        if (path.StartsWith("\\Microsoft\\Windows\\", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("\\Microsoft\\XblGameSave\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.IndexOf("BelmeLix", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return SettingTasks().Contains(path);
    }

    static HashSet<string> settingTasks;
    /// <summary>
    /// Built on first use and then kept for the process lifetime: the paths behind every "task|"
    /// native code in the settings catalog, compared ignoring case; Substring(5) strips the prefix.
    /// </summary>
    static HashSet<string> SettingTasks() {
        if (settingTasks != null) return settingTasks;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in WindowsSettings.All())
            foreach (NativeSaved ns in s.NativeOn.Concat(s.NativeOff))
                if (ns.Code != null && ns.Code.StartsWith("task|", StringComparison.Ordinal)) set.Add(ns.Code.Substring(5));
        return settingTasks = set;
    }

    // Stable between scans so bulk entries, changes and search results can refer to a task after a
    // refresh has replaced every byte of the objects they were built from.
    internal static string IdFor(string path) {
        // 32-bit FNV-1a kept explicit rather than String.GetHashCode, whose value Microsoft is free to
        // change between releases, which would quietly forget every choice made in an older version.
        uint h = 2166136261;
        // Lower-casing first makes paths that differ only in case share one id.
        string p = (path ?? "").ToLowerInvariant();
        foreach (char c in p) { h ^= c; h *= 16777619; }
        // Always "t" plus eight lowercase hex digits, the nine-character shape that Validate
        // checks.
        return "t" + h.ToString("x8");
    }

    // Telemetry first, then updating, both matched on the task's path and command.
    internal static string Classify(string path, string command) {
        // Matching is by plain substring over the path and command joined with a space, so
        // telemetry wins over updater: a task \Vendor\Update whose command is crashreport.exe is
        // classified as telemetry.
        string joint = ((path ?? "") + " " + (command ?? "")).ToLowerInvariant();
        string[] telemetry = { "telemetry", "telemetria", "crashreport", "nvtmrep", "nvtmmon", "census", "ceip", "sqm",
                               "analytics", "usagereport", "reporting task", "feedback" } ;
        foreach (string h in telemetry) if (joint.Contains(h)) return ScheduledTasks.Telemetry;
        string[] updater = { "update", "updater", "upgrade", "autoupdate", "atualiza" };
        foreach (string h in updater)
            if (joint.Contains(h)) return ScheduledTasks.Updater;
        return "";
    }

    internal static string TriggerLabel(int type) {
        switch (type) {
            case 0: return "Por evento";
            case 1: return "Em um horário";
            case 2: return "Todo dia";
            case 3: return "Toda semana";
            // Types 4 and 5 share the monthly label; 10 and any unlisted number fall to the
            // default.
            case 4: case 5: return "Todo mês";
            case 6: return "Com o PC parado";
            case 7: return "Ao ser criada";
            case 8: return "Ao ligar o PC";
            case 9: return "Ao entrar na conta";
            case 11: return "Ao bloquear ou desbloquear";
            default: return "Outro gatilho";
        }
    }

    internal static string When(ProgramTask task) {
        if (task.Triggers == null || task.Triggers.Length == 0) return "Só quando chamada";
        return string.Join(", ", task.Triggers.Select(TriggerLabel).Distinct().ToArray());
    }

    internal static string Program(ProgramTask task) {
        if (!string.IsNullOrEmpty(task.Command)) {
            string p = task.Command.Trim().Trim('"');
            int cut = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
            if (cut >= 0) p = p.Substring(cut + 1);
            if (p.Length > 0) return p;
        }
        if (!string.IsNullOrEmpty(task.Author)) return task.Author;
        return "—";
    }

    // Late binding to the Task Scheduler's own COM objects rather than referencing taskschd.dll, whose
    // interop assembly this machine is not guaranteed to have on disk.
    internal static object Call(object target, string member, System.Reflection.BindingFlags kind, params object[] args) {
        // Unwraps reflection's TargetInvocationException so callers' catch blocks see the COM
        // exception itself.
        try { return target.GetType().InvokeMember(member, kind, null, target, args); }
        catch (System.Reflection.TargetInvocationException tie) { throw tie.InnerException ?? tie; }
    }

    internal static object Get(object target, string member) { return Call(target, member, System.Reflection.BindingFlags.GetProperty); }

    internal static void Release(object com) {
        // FinalReleaseComObject drops every runtime reference to the object at once; errors are
        // ignored because this runs inside finally blocks.
        try { if (com != null && System.Runtime.InteropServices.Marshal.IsComObject(com)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com); }
        catch { }
    }

    internal static List<ProgramTask> Scan() {
        var found = new List<ProgramTask>();
        // Off Windows, or without the Schedule.Service ProgID, the result is simply an empty list.
        if (!App.IsWindows) return found;
        Type type = Type.GetTypeFromProgID("Schedule.Service");
        if (type == null) return found;
        object service = null;
        try {
            service = Activator.CreateInstance(type);
            // Connect with no arguments attaches to the local scheduler and has to run before
            // GetFolder.
            Call(service, "Connect", System.Reflection.BindingFlags.InvokeMethod);
            object root = Call(service, "GetFolder", System.Reflection.BindingFlags.InvokeMethod, @"\");
            // The root folder is released even if walking throws; the service is released in the
            // outer finally.
            try { Walk(root, found, 0); } finally { Release(root); }
        } finally { Release(service); }
        // Telemetry comes first, updaters next and the rest last, each group sorted by name
        // ignoring case.
        return found.OrderBy(t => t.Kind == Telemetry ? 0 : t.Kind == Updater ? 1 : 2)
                    .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static void Walk(object folder, List<ProgramTask> list, int depth) {
        // Descent stops past depth 12 or once the list is full; the same cap also ends the task
        // loop below.
        if (depth > 12 || list.Count >= MaxTasks) return;
        string path = Convert.ToString(Get(folder, "Path"));
        // Returning here skips the whole \Microsoft\Windows subtree before any of its tasks or
        // subfolders are read.
        if (path.Equals(@"\Microsoft\Windows", StringComparison.OrdinalIgnoreCase)) return;
        object tasks = null;
        try {
            // COM collections are 1-based, hence i runs from 1 to Count inclusive.
            tasks = Call(folder, "GetTasks", System.Reflection.BindingFlags.InvokeMethod, 1);
            int n = Convert.ToInt32(Get(tasks, "Count"));
            for (int i = 1; i <= n && list.Count < MaxTasks; i++) {
                object task = null;
                try {
                    task = Call(tasks, "Item", System.Reflection.BindingFlags.GetProperty, i);
                    ProgramTask t = Read(task);
                    // A task that throws while being read is dropped on its own, and the loop
                    // moves on.
                    if (t != null && !Skipped(t.Path)) list.Add(t);
                } catch { } finally { Release(task); }
            }
        } catch { } finally { Release(tasks); }
        object subs = null;
        try {
            subs = Call(folder, "GetFolders", System.Reflection.BindingFlags.InvokeMethod, 0);
            int n = Convert.ToInt32(Get(subs, "Count"));
            for (int i = 1; i <= n; i++) {
                object sub = null;
                try {
                    sub = Call(subs, "Item", System.Reflection.BindingFlags.GetProperty, i);
                    // This loop has no cap check of its own; each recursive call returns at once
                    // when the list is already full.
                    Walk(sub, list, depth + 1);
                } catch { } finally { Release(sub); }
            }
        } catch { } finally { Release(subs); }
    }

    static ProgramTask Read(object task) {
        string path = Convert.ToString(Get(task, "Path"));
        if (string.IsNullOrEmpty(path)) return null;
        // Writable starts true and stays true if the security descriptor cannot be read.
        var t = new ProgramTask { Id = IdFor(path), Path = path, Name = Convert.ToString(Get(task, "Name")),
                                  Enabled = Convert.ToBoolean(Get(task, "Enabled")), Writable = true };
        try { t.Running = Convert.ToInt32(Get(task, "State")) == 4; } catch { }
        try {
            // Task Scheduler reports "never run" as 1899-12-30, which casting to Nullable<DateTime> does not turn into null.
            DateTime last = Convert.ToDateTime(Get(task, "LastRunTime"));
            // Any date in 2000 or earlier counts as never run and leaves LastRun null.
            if (last.Year > 2000) t.LastRun = last;
        } catch { }
        // The task's DACL as SDDL (4 = DACL_SECURITY_INFORMATION).
        try {
            string sddl = Convert.ToString(Call(task, "GetSecurityDescriptor", System.Reflection.BindingFlags.InvokeMethod, 4));
            // Writable when SystemTuning.AdminsCanWrite accepts the SDDL or the current user's SID
            // has a write-like allow ACE without a write-like deny.
            t.Writable = SystemTuning.AdminsCanWrite(sddl) || UserCanWrite(sddl, App.Sid);
        } catch { }
        object definition = null;
        try {
            definition = Get(task, "Definition");
            object info = null;
            try { info = Get(definition, "RegistrationInfo"); t.Author = Convert.ToString(Get(info, "Author")); } catch { } finally { Release(info); }
            object triggers = null;
            var types = new List<int>();
            try {
                triggers = Get(definition, "Triggers");
                int n = Convert.ToInt32(Get(triggers, "Count"));
                for (int i = 1; i <= n; i++) {
                    object trig = null;
                    try {
                        trig = Call(triggers, "Item", System.Reflection.BindingFlags.GetProperty, i);
                        // Disabled triggers are left out, so a task whose triggers are all
                        // disabled gets the on-demand label from When.
                        if (Convert.ToBoolean(Get(trig, "Enabled"))) types.Add(Convert.ToInt32(Get(trig, "Type")));
                    } catch { } finally { Release(trig); }
                }
            } catch { } finally { Release(triggers); }
            // Assigned even when reading the triggers failed, so once the definition is read
            // Triggers is empty rather than null.
            t.Triggers = types.ToArray();
            object actions = null;
            try {
                actions = Get(definition, "Actions");
                int n = Convert.ToInt32(Get(actions, "Count"));
                // Takes the first action whose Type is 0 and stops there; a task with no such
                // action keeps a null Command.
                for (int i = 1; i <= n && t.Command == null; i++) {
                    object action = null;
                    try {
                        action = Call(actions, "Item", System.Reflection.BindingFlags.GetProperty, i);
                        if (Convert.ToInt32(Get(action, "Type")) == 0) t.Command = Convert.ToString(Get(action, "Path"));
                    } catch { } finally { Release(action); }
                }
            } catch { } finally { Release(actions); }
        } catch { } finally { Release(definition); }
        // Classified after the command is read, so a task whose definition could not be read is
        // classified by its path alone.
        t.Kind = Classify(path, t.Command);
        return t;
    }

    // Writable when an ACE for the user's SID grants write or full access; a matching deny ACE
    // answers no at once.
    internal static bool UserCanWrite(string sddl, string sid) {
        if (string.IsNullOrEmpty(sddl) || string.IsNullOrEmpty(sid)) return false;
        bool allow = false;
        // Matches each ACE string of the form (type;flags;rights;object;inherited object;sid)
        // whose type is A or D and whose trustee is exactly the given SID, escaped so it matches
        // literally.
        foreach (Match m in Regex.Matches(sddl, @"\(([AD]);[^;]*;([^;]*);[^;]*;[^;]*;" + Regex.Escape(sid) + @"\)")) {
            string rights = m.Groups[2].Value;
            uint bits;
            // Rights are either hex, tested against the mask 0x50000002, or letter codes, where
            // FA, GA, GW or FW count as write; "(A;;FA;;;<sid>)" allows, but a following
            // "(D;;GW;;;<sid>)" still makes the answer false.
            bool writeLike = rights.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(rights.Substring(2), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out bits)
                    && (bits & 0x50000002u) != 0
                : (rights.Contains("FA") || rights.Contains("GA") || rights.Contains("GW") || rights.Contains("FW"));
            if (!writeLike) continue;
            // A write-like deny returns false immediately, even after an allow; ACEs that are not
            // write-like are ignored whatever their type.
            if (m.Groups[1].Value == "D") return false;
            allow = true;
        }
        return allow;
    }

    // Caps the size of a change request, refuses duplicates and checks every id has IdFor's shape.
    internal static List<TaskChange> Validate(List<TaskChange> changes) {
        // Rejects a null or empty list, more than 300 changes, or any id that appears twice.
        if (changes == null || changes.Count == 0 || changes.Count > 300 ||
            changes.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != changes.Count)
            throw new ArgumentException("Seleção de tarefas agendadas inválida.");
        // Each id must be nine characters long: "t" followed by hex digits.
        foreach (var change in changes)
            if (change.Id == null || change.Id.Length != 9 || change.Id[0] != 't' || !change.Id.Substring(1).All(Uri.IsHexDigit))
                throw new ArgumentException("Tarefa agendada inválida.");
        return changes;
    }

    // Turns the chosen tasks off or on as one undoable change of the history: each task's "task|<path>"
    // code, which SystemTuning sets through the Task Scheduler's Enabled. The payload is the TaskChange
    // list as JSON (what the elevated copy gets); a task Scan no longer finds is skipped.
    internal static Record Apply(string payload, string recordId) {
        // Validation runs before the platform check, so a malformed payload is refused on any
        // system.
        List<TaskChange> changes = Validate(App.Json.Deserialize<List<TaskChange>>(payload ?? ""));
        // Scan lists nothing off Windows, where every task would read as gone.
        if (!App.IsWindows) throw new PlatformNotSupportedException("Ajuste disponível no Windows.");
        // A fresh scan maps ids back to current paths and names. After is "1" to enable and "0" to
        // disable, with no registry operations; an unknown id keeps only Id and Name, with the id
        // standing in as the name.
        Dictionary<string, ProgramTask> tasks = Scan().ToDictionary(t => t.Id);
        List<Item> items = changes.Select(c => tasks.ContainsKey(c.Id)
            ? new Item { Id = c.Id, Name = tasks[c.Id].Name, Available = true, Operations = new RegOp[0],
                         DesiredNative = new[] { new NativeSaved { Code = SystemTuning.TaskCode(tasks[c.Id].Path), After = c.Enable ? "1" : "0" } } }
            : new Item { Id = c.Id, Name = c.Id }).ToList();
        // The record title lists every item name, including the ids of tasks that were no longer
        // found.
        return App.ApplyTransaction(items, Page, Page + ": " + string.Join(", ", items.Select(i => i.Name).ToArray()), recordId, null, null, null);
    }
}
