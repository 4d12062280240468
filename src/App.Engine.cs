using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

/// <summary>
/// O motor dos ajustes: lê o PC, captura o valor de cada alvo antes de mudar, aplica um lote como
/// uma transação só (grava, confere relendo e, se algo falhar, volta tudo), guarda cada lote no
/// histórico (App.DataRoot\historico) e desfaz um lote gravando de volta os valores de antes.
/// </summary>
static partial class App
{
    static readonly object TransactionGate = new object();
    static Machine machine;

    // ---- o PC ----

    /// <summary>
    /// Read once per process. On Windows the build, edition and CPU come from the registry (the
    /// OS version API reports 6.2 to unmanifested programs) and the GPU from WMI; off Windows the
    /// machine reads as not Windows, with build 0.
    /// </summary>
    internal static Machine ScanHardware()
    {
        if (machine != null) return machine;
        var m = new Machine { OS = Environment.OSVersion.ToString() };
        long kb;
        if (long.TryParse(SystemTuning.RamThresholdKb(), out kb)) m.Ram = Math.Round(kb / 1048576.0) + " GB";
        if (IsWindows)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                        if (k != null)
                        {
                            int build;
                            if (int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build)) m.Build = build;
                            m.Edition = Convert.ToString(k.GetValue("EditionID")) ?? "";
                            string display = Convert.ToString(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId")) ?? "";
                            m.OS = (m.Build >= 22000 ? "Windows 11" : "Windows 10") + (m.Edition.Length > 0 ? " " + m.Edition : "") + (display.Length > 0 ? " " + display : "") + " (build " + m.Build + ")";
                        }
                    using (RegistryKey k = root.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false))
                        if (k != null) m.Cpu = (Convert.ToString(k.GetValue("ProcessorNameString")) ?? "").Trim();
                }
            }
            catch { }
            m.Windows = m.Build > 0;
            GpuDriverInfo gpu = GpuDriver.Read().Adapters.FirstOrDefault();
            if (gpu != null) m.Gpu = gpu.Name;
        }
        return machine = m;
    }

    internal static string GpuVendorOf(string gpuName) { return GpuDriver.VendorOf(gpuName); }

    internal static string CpuVendorOf(string cpuName)
    {
        string up = (cpuName ?? "").ToUpperInvariant();
        if (up.Contains("INTEL")) return "Intel";
        if (up.Contains("AMD") || up.Contains("RYZEN")) return "AMD";
        return "";
    }

    // ---- registro ----

    static RegistryKey Hive(string hive)
    {
        if (hive == "HKEY_LOCAL_MACHINE") return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (hive == "HKEY_CURRENT_USER") return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        throw new ArgumentException("Ramo do registro não suportado: " + hive);
    }

    /// <summary>
    /// The current value of the target as an operation that would write it back: a missing key or
    /// value comes back with Delete; a DWORD as its unsigned decimal text.
    /// </summary>
    internal static SavedValue Capture(RegOp op)
    {
        var before = new RegOp { Hive = op.Hive, Key = op.Key, Name = op.Name, Data = "", Kind = op.Kind, Delete = true };
        using (RegistryKey root = Hive(op.Hive))
        using (RegistryKey k = root.OpenSubKey(op.Key, false))
        {
            object value = k == null ? null : k.GetValue(op.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value != null)
            {
                before.Delete = false;
                if (value is int) { before.Kind = "DWord"; before.Data = unchecked((uint)(int)value).ToString(); }
                else if (value is long) { before.Kind = "QWord"; before.Data = unchecked((ulong)(long)value).ToString(); }
                else if (value is string[]) { before.Kind = "MultiString"; before.Data = string.Join("\n", (string[])value); }
                else if (value is byte[]) { before.Kind = "Binary"; before.Data = BitConverter.ToString((byte[])value).Replace("-", ""); }
                else
                {
                    RegistryValueKind kind = RegistryValueKind.String;
                    try { kind = k.GetValueKind(op.Name); } catch { }
                    before.Kind = kind == RegistryValueKind.ExpandString ? "ExpandString" : "String";
                    before.Data = Convert.ToString(value);
                }
            }
        }
        return new SavedValue { Before = before };
    }

    static void Write(RegOp op)
    {
        using (RegistryKey root = Hive(op.Hive))
        {
            if (op.Delete)
            {
                using (RegistryKey k = root.OpenSubKey(op.Key, true)) if (k != null) k.DeleteValue(op.Name, false);
                return;
            }
            using (RegistryKey k = root.CreateSubKey(op.Key))
            {
                if (k == null) throw new InvalidOperationException("Não foi possível abrir " + op.Hive + "\\" + op.Key);
                string data = op.Data ?? "";
                switch (op.Kind)
                {
                    case "DWord": k.SetValue(op.Name, unchecked((int)uint.Parse(data)), RegistryValueKind.DWord); break;
                    case "QWord": k.SetValue(op.Name, unchecked((long)ulong.Parse(data)), RegistryValueKind.QWord); break;
                    case "MultiString": k.SetValue(op.Name, data.Split('\n'), RegistryValueKind.MultiString); break;
                    case "Binary": k.SetValue(op.Name, Enumerable.Range(0, data.Length / 2).Select(i => Convert.ToByte(data.Substring(i * 2, 2), 16)).ToArray(), RegistryValueKind.Binary); break;
                    case "ExpandString": k.SetValue(op.Name, data, RegistryValueKind.ExpandString); break;
                    default: k.SetValue(op.Name, data, RegistryValueKind.String); break;
                }
            }
        }
    }

    internal static bool SameTarget(RegOp a, RegOp b) { return a != null && b != null && FeatureCatalog.Target(a) == FeatureCatalog.Target(b); }

    internal static bool IsPolicy(RegOp op) { return op != null && (op.Key ?? "").StartsWith(@"SOFTWARE\Policies\", StringComparison.OrdinalIgnoreCase); }

    static IEnumerable<RegOp> AllOps(WindowsSetting s)
    {
        return s.Choices.SelectMany(c => c.Ops).Concat(WindowsSettings.OpsFor(s, true)).Concat(WindowsSettings.OpsFor(s, false));
    }

    internal static bool WritesPolicy(WindowsSetting s) { return AllOps(s).Any(IsPolicy); }

    /// <summary>HKCU values and the per-user preferences (SystemParametersInfo, DirectX) belong to one account.</summary>
    internal static bool PerUser(WindowsSetting s)
    {
        return AllOps(s).Any(o => o.Hive == "HKEY_CURRENT_USER")
            || s.NativeOn.Concat(s.NativeOff).Any(n => ExpandedNativeSettings.IsCode(n.Code) || DirectXGlobal.IsCode(n.Code));
    }

    /// <summary>Services of the catalogue marked "avançado": switching them off stops something the PC relies on.</summary>
    internal static HashSet<string> ProtectedServices
    {
        get
        {
            return new HashSet<string>(SystemTuning.ServiceNames(WindowsSettings.All().Where(s => s.Risk == "avançado")), StringComparer.OrdinalIgnoreCase);
        }
    }

    // ---- catálogo ----

    internal static Item ById(string id)
    {
        Item item;
        return id != null && WindowsSettings.Items().TryGetValue(id, out item) ? item : null;
    }

    /// <summary>Applies catalogue items as one transaction; throws with the reason when it did not apply.</summary>
    internal static void ApplyMany(string[] itemIds)
    {
        var items = new List<Item>();
        foreach (string id in itemIds)
        {
            Item item = ById(id);
            if (item == null) throw new ArgumentException("Ajuste desconhecido: " + id);
            items.Add(item);
        }
        ThrowIfNotApplied(ApplyTransaction(items, "Ajuste", string.Join(", ", items.Select(i => i.Name)), null, null, null, null));
    }

    class Planned { internal Item Item; internal StepResult Step; internal RegOp[] Ops; internal NativeSaved[] Natives; }

    static string Reason(Exception ex)
    {
        if (ex is UnauthorizedAccessException || ex is SecurityException)
            return "Sem permissão para gravar no Windows: abra o app como administrador. (" + ex.Message + ")";
        return ex.Message;
    }

    /// <summary>
    /// One undoable transaction. Each item is checked first (and its feature's first original kept):
    /// cancelled, unavailable, changed since it was planned (Expected) or already in place is
    /// skipped. Then every value about to change
    /// is captured into the record, which is saved as "executando" before the first write (an
    /// interrupted run stays visible); everything is written and read back, and any failure writes
    /// the captured values back ("falhou e foi desfeito", or "restauração pendente" when that fails
    /// too). kind goes into Record.Kind ("Perfil" for profiles); recordId, when given, names the
    /// record; steps, when given, receives each item's step by item id.
    /// </summary>
    internal static Record ApplyTransaction(List<Item> items, string kind, string title, string recordId, Action<int, string> progress, Func<bool> cancelled, Dictionary<string, StepResult> steps)
    {
        lock (TransactionGate)
        {
            Record record = NewRecord(title, null, kind ?? "Ajuste");
            if (recordId != null) { RecordPath(recordId); record.Id = recordId; }
            record.ItemIds = items.Select(i => i.Id).ToArray();
            var plan = new List<Planned>();
            int n = 0;
            foreach (Item item in items)
            {
                var step = new StepResult { Id = item.Id, Name = item.Name ?? item.Id, Status = "", Message = "" };
                record.Steps.Add(step);
                if (steps != null) steps[item.Id] = step;
                if (progress != null) progress(30 * n++ / Math.Max(1, items.Count), "Conferindo: " + step.Name);
                if (cancelled != null && cancelled()) { step.Status = "ignorado"; step.Message = "Cancelado ou limite de tempo antes deste ajuste; nada foi gravado."; continue; }
                try
                {
                    if (!item.Available || !string.IsNullOrEmpty(item.Blocked))
                    {
                        step.Status = "ignorado"; step.Message = string.IsNullOrEmpty(item.Blocked) ? "Indisponível neste PC." : item.Blocked;
                        continue;
                    }
                    // The feature's first original is kept before anything of it changes, so
                    // "Restaurar original" has it; an item whose original cannot be read fails alone.
                    FeatureOriginalStore.CaptureBefore(new[] { item });
                    if (item.Expected != null && item.Expected.Any(o => !FeatureCatalog.Same(Capture(o).Before, o)))
                    {
                        step.Status = "ignorado"; step.Message = "O valor mudou desde a leitura; nada foi gravado para não apagar outra mudança.";
                        continue;
                    }
                    RegOp[] all = WindowsSettings.OperationsOf(item);
                    NativeSaved[] natives = item.DesiredNative ?? item.RestoreNative
                        ?? (item.ActionCode == ExtraSettings.Compression ? new[] { new NativeSaved { Code = ExtraSettings.Compression, After = "0" } } : new NativeSaved[0]);
                    if (all.Length == 0 && natives.Length == 0) { step.Status = "ignorado"; step.Message = "Este ajuste não tem o que gravar neste catálogo."; continue; }
                    RegOp[] ops = all.Where(o => !FeatureCatalog.Same(Capture(o).Before, o)).ToArray();
                    NativeSaved[] pending = natives.Select(v => new NativeSaved { Code = v.Code, Before = NativeSettings.Read(v.Code), After = v.After })
                        .Where(v => v.Before != v.After).ToArray();
                    if (ops.Length == 0 && pending.Length == 0) { step.Status = "já configurado"; step.Message = "O Windows já estava assim."; continue; }
                    plan.Add(new Planned { Item = item, Step = step, Ops = ops, Natives = pending });
                }
                catch (Exception ex) { step.Status = "falhou"; step.Message = Reason(ex); }
            }
            if (plan.Count == 0)
            {
                record.Status = record.Steps.Any(s => s.Status == "falhou") ? "falhou" : record.Steps.All(s => s.Status == "já configurado") ? "sem alterações" : "não executado";
                record.Message = record.Status == "sem alterações" ? record.Steps.Count + " já estava(m) como pedido; nada foi gravado." : "Nada foi gravado.";
                Save(record);
                return record;
            }
            foreach (Planned p in plan)
            {
                foreach (RegOp op in p.Ops)
                    if (!record.Values.Any(v => SameTarget(v.Before, op))) record.Values.Add(Capture(op));
                foreach (NativeSaved v in p.Natives)
                    if (!record.NativeValues.Any(x => x.Code == v.Code)) record.NativeValues.Add(v);
            }
            record.ItemIds = plan.Select(p => p.Item.Id).ToArray();
            record.ChangesStarted = true;
            record.Status = "executando";
            Save(record);
            Planned current = null;
            try
            {
                n = 0;
                foreach (Planned p in plan)
                {
                    current = p;
                    if (progress != null) progress(30 + 60 * n++ / plan.Count, "Aplicando: " + p.Step.Name);
                    foreach (RegOp op in p.Ops) Write(op);
                    foreach (NativeSaved v in p.Natives) NativeSettings.Write(v.Code, v.After);
                }
                current = null;
                foreach (Planned p in plan)
                {
                    current = p;
                    foreach (RegOp op in p.Ops)
                        if (!FeatureCatalog.Same(Capture(op).Before, op)) throw new InvalidOperationException("A releitura não confirmou " + op.Name + ".");
                    foreach (NativeSaved v in p.Natives)
                        if (NativeSettings.Read(v.Code) != v.After) throw new InvalidOperationException("A releitura não confirmou " + v.Code + ".");
                    p.Step.Status = "aplicado"; p.Step.Message = "Gravado e conferido no Windows.";
                }
                record.Status = "aplicado";
                record.Message = plan.Count + " ajuste(s) aplicado(s) e conferido(s) no Windows.";
                DailyImpact.Add(0, 0, plan.Count);
            }
            catch (Exception ex)
            {
                string reason = Reason(ex);
                string rollback = WriteBack(record);
                string status = rollback == null ? "falhou e foi desfeito" : "restauração pendente";
                foreach (Planned p in plan)
                {
                    p.Step.Status = status;
                    p.Step.Message = p == current ? reason : "Desfeito porque outro ajuste do mesmo lote falhou: " + (current == null ? reason : current.Step.Name) + ".";
                    if (rollback != null) p.Step.Message += " Valores de antes não voltaram: " + rollback;
                }
                record.Status = status;
                record.Message = reason + (rollback == null ? " Os valores de antes foram restaurados." : " A volta automática não terminou: use Desfazer no Histórico. " + rollback);
            }
            if (progress != null) progress(100, record.Status);
            Save(record);
            return record;
        }
    }

    /// <summary>Throws with the reason of the first step that did not apply (the record is already saved).</summary>
    internal static Record ThrowIfNotApplied(Record record)
    {
        StepResult bad = record.Steps.FirstOrDefault(s => s.Status != "aplicado" && s.Status != "já configurado");
        if (bad != null) throw new InvalidOperationException(bad.Message);
        return record;
    }

    /// <summary>Writes every captured "before" back, newest first; returns what failed, or null.</summary>
    static string WriteBack(Record record)
    {
        var errors = new List<string>();
        foreach (SavedValue v in Enumerable.Reverse(record.Values ?? new List<SavedValue>()))
            try { Write(v.Before); if (!FeatureCatalog.Same(Capture(v.Before).Before, v.Before)) errors.Add(v.Before.Name); }
            catch (Exception ex) { errors.Add(v.Before.Name + " (" + Reason(ex) + ")"); }
        foreach (NativeSaved v in Enumerable.Reverse(record.NativeValues ?? new List<NativeSaved>()))
            try { if (v.Before != null && NativeSettings.Read(v.Code) != v.Before) NativeSettings.Write(v.Code, v.Before); }
            catch (Exception ex) { errors.Add(v.Code + " (" + Reason(ex) + ")"); }
        return errors.Count == 0 ? null : string.Join(", ", errors);
    }

    // ---- histórico ----

    static string HistoryFolder { get { return Path.Combine(DataRoot, "historico"); } }

    /// <summary>Throws for anything but a 32-digit "N" GUID, which is also the file name.</summary>
    internal static string RecordPath(string id)
    {
        Guid parsed;
        if (!Guid.TryParseExact(id ?? "", "N", out parsed)) throw new ArgumentException("Registro do histórico inválido.");
        return Path.Combine(HistoryFolder, id + ".json");
    }

    internal static Record NewRecord(string name, string actionId, string kind)
    {
        return new Record
        {
            Id = Guid.NewGuid().ToString("N"), UserSid = Sid, Name = name ?? "", Kind = kind ?? "", Time = ChangeAudit.Now(),
            Status = "", Message = "", ItemIds = actionId == null ? new string[0] : new[] { actionId },
            Values = new List<SavedValue>(), NativeValues = new List<NativeSaved>(), Steps = new List<StepResult>()
        };
    }

    internal static void Save(Record record) { AtomicStore.Write(RecordPath(record.Id), Json.Serialize(record)); }

    /// <summary>Every record on disk, newest first; unreadable files are left out.</summary>
    internal static IEnumerable<Record> History()
    {
        var list = new List<Record>();
        if (!Directory.Exists(HistoryFolder)) return list;
        foreach (string file in Directory.GetFiles(HistoryFolder, "*.json"))
        {
            try { Record r = Json.Deserialize<Record>(AtomicStore.Read(file)); if (r != null && r.Id != null) list.Add(r); }
            catch { }
        }
        return list.OrderByDescending(r => r.Time ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>This account's records, newest first.</summary>
    internal static IEnumerable<Record> HistoryView() { return History().Where(r => r.UserSid == Sid).ToList(); }

    /// <summary>
    /// A record can be undone when it changed something it kept the "before" of, has not been
    /// undone yet and did not already roll itself back.
    /// </summary>
    internal static bool CanUndo(Record r)
    {
        return r != null && r.ChangesStarted && !r.Undone && r.Status != "falhou e foi desfeito"
            && ((r.Values != null && r.Values.Count > 0) || (r.NativeValues != null && r.NativeValues.Count > 0));
    }

    /// <summary>
    /// Writes the record's "before" values back as a new transaction (itself undoable) and marks
    /// the record undone. Refuses when a newer undoable record changed the same targets, naming it;
    /// a newer undo of another record does not count (what it wrote back is older than this one).
    /// </summary>
    internal static Record Undo(string recordId)
    {
        lock (TransactionGate)
        {
            List<Record> history = History().ToList();
            Record r = history.FirstOrDefault(x => x.Id == recordId);
            if (r == null || !CanUndo(r)) throw new InvalidOperationException("Este registro não pode ser desfeito.");
            var values = r.Values ?? new List<SavedValue>();
            var natives = r.NativeValues ?? new List<NativeSaved>();
            Record newer = history.FirstOrDefault(x => x.Id != r.Id && CanUndo(x) && x.UndoOf == null && string.CompareOrdinal(x.Time, r.Time) > 0
                && ((x.Values ?? new List<SavedValue>()).Any(v => values.Any(w => SameTarget(v.Before, w.Before)))
                    || (x.NativeValues ?? new List<NativeSaved>()).Any(v => natives.Any(w => w.Code == v.Code))));
            if (newer != null) throw new InvalidOperationException("Um lote mais novo mudou os mesmos ajustes: " + newer.Name + " (" + newer.Time + "). Desfaça esse antes.");
            var item = new Item
            {
                Id = "undo-" + r.Id, Name = "Desfazer: " + r.Name, ReviewTitle = "Desfazer: " + r.Name, ActionCode = "undo", Available = true,
                Operations = values.Select(v => FeatureCatalog.Copy(v.Before)).ToArray(),
                RestoreNative = natives.Where(v => v.Before != null).Select(v => new NativeSaved { Code = v.Code, After = v.Before }).ToArray()
            };
            Record undo = ApplyTransaction(new List<Item> { item }, "Desfazer", "Desfazer: " + r.Name, null, null, null, null);
            if (undo.Status == "aplicado" || undo.Status == "sem alterações")
            {
                undo.UndoOf = r.Id;
                undo.Status = "desfeito";
                undo.Message = "Valores de antes de \"" + r.Name + "\" gravados de volta e conferidos.";
                Save(undo);
                r.Undone = true;
                Save(r);
            }
            return undo;
        }
    }
}
