/*
 * Builds the summary of an optimization batch and picks, from the history, what that batch's Undo
 * can still revert. OptimizationReport holds display-name lists by outcome, before and after
 * percentages, and record ids. FromComplete and FromStaged fill it from two kinds of run, and
 * Lines and Sentence turn it into long and short text. UndoRecords and BatchRan match history
 * records to the batch ids with ordinal comparison and treat null inputs as empty; UndoItemCount
 * counts what the chosen records would revert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// O RELATÓRIO da Otimização Completa e a escolha, pelo histórico,
// do que o DESFAZER de um lote ainda pode desfazer.

sealed class OptimizationReport
{
    internal string Title;
    internal readonly List<string> Applied = new List<string>();
    internal readonly List<string> Failed = new List<string>();
    internal readonly List<string> Skipped = new List<string>();
    internal readonly List<string> Restart = new List<string>();
    /// <summary>
    /// Before and After are percentages from Percent; AlreadyCorrect is a count of features.
    /// </summary>
    internal int Before, After, AlreadyCorrect;
    internal DateTime Started;
    /// <summary>
    /// Record ids that UndoRecords and BatchRan match against the history.
    /// </summary>
    internal readonly List<string> RecordIds = new List<string>();
}

static class OptimizationReports
{
    // Os registros que valem desfazer de um lote pelo histórico: os que
    // têm um dos ids do lote e ainda podem ser desfeitos.
    // Sempre em ordem reversa cronológica (o primeiro é o mais novo), que
    // é a ordem segura de desfazer.
    internal static List<Record> UndoRecords(IEnumerable<Record> history, IEnumerable<string> recordIds)
    {
        HashSet<string> ids = new HashSet<string>(recordIds ?? new string[0], StringComparer.Ordinal);
        // Null records, ids outside the batch and records App.CanUndo rejects are all dropped.
        // Time is compared as ordinal text, not parsed as a date.
        return (history ?? new Record[0]).Where(r => r != null && ids.Contains(r.Id) && App.CanUndo(r))
            .OrderByDescending(r => r.Time, StringComparer.Ordinal).ToList();
    }

    // O lote apareceu no histórico de verdade (algum registro com um id
    // dele). É o teste para o Desfazer continuar carregado entre sessões.
    internal static bool BatchRan(IEnumerable<Record> history, IEnumerable<string> recordIds)
    {
        HashSet<string> ids = new HashSet<string>(recordIds ?? new string[0], StringComparer.Ordinal);
        // An empty id set answers false without reading the history. Unlike UndoRecords, this does
        // not consult App.CanUndo, so a batch whose records can no longer be undone still counts
        // as having run.
        return ids.Count > 0 && (history ?? new Record[0]).Any(r => r != null && ids.Contains(r.Id));
    }

    // Quantas alterações o Desfazer do lote desfaz: soma dos campos de
    // cada registro de Otimização Completa.
    internal static int UndoItemCount(IEnumerable<Record> batch)
    {
        // A record with isolated steps contributes only the steps App.CanUndo accepts, possibly
        // zero; a record without steps counts as one. Two records, one with three steps of which
        // two are undoable and one with none, give 3.
        return batch.Sum(r => r.IsolatedSteps != null && r.IsolatedSteps.Count > 0
            ? r.IsolatedSteps.Count(App.CanUndo) : 1);
    }

    /// <summary>
    /// Part is clamped into 0..total and rounded: Percent(7, 9) is 78, Percent(12, 9) is 100, and a
    /// total of 0 reads as 100.
    /// </summary>
    internal static int Percent(int part, int total) { return total > 0 ? (int)Math.Round(100.0 * Math.Max(0, Math.Min(part, total)) / total) : 100; }

    internal static OptimizationReport FromComplete(OptimizationResult r, List<OptimizationStep> plan, DateTime started, bool en)
    {
        OptimizationReport rep = new OptimizationReport { Title = AppLanguage.Pick(en, "Otimização Completa concluída", "Complete Optimization done"), Started = started, AlreadyCorrect = r.AlreadyCorrect.Count };
        rep.Applied.AddRange(r.Applied.Select(s => s.Feature.DisplayName));
        rep.Failed.AddRange(r.Failed.Select(s => s.Feature.DisplayName));
        rep.Skipped.AddRange(r.Skipped.Select(s => s.Feature.DisplayName));
        rep.Restart.AddRange(r.NeedRestart.Select(s => s.Feature.DisplayName));
        // Percentages cover only plan steps at the Recommended level; a null plan yields no steps,
        // so both come out as 100.
        List<OptimizationStep> rec = (plan ?? new List<OptimizationStep>()).Where(s => CompleteOptimization.InLevel(s.Feature, CompleteOptimization.Recommended)).ToList();
        int ok = rec.Count(s => s.AlreadyCorrect);
        // After uses the final readings when present, counting a step whose reread value equals
        // its Target; without readings it adds the applied steps to the already-correct ones. With
        // 10 recommended, 4 correct, 3 applied and no readings, Before is 40 and After is 70.
        int final = r.FinalReadings != null ? rec.Count(s => { bool? b; return r.FinalReadings.TryGetValue(s, out b) && b == s.Target; }) : ok + rec.Count(s => r.Applied.Contains(s));
        rep.Before = Percent(ok, rec.Count);
        rep.After = Percent(final, rec.Count);
        return rep;
    }

    // Os lotes escalonados: só o que relê como o perfil é contado como
    // aplicado.
    internal static OptimizationReport FromStaged(string title, IList<KeyValuePair<FeatureDefinition, string>> staged, int beforeOk, int afterOk, int total, Func<FeatureDefinition, string, bool> matches, DateTime started)
    {
        OptimizationReport rep = new OptimizationReport { Title = title, Started = started, Before = Percent(beforeOk, total), After = Percent(afterOk, total) };
        foreach (KeyValuePair<FeatureDefinition, string> kv in staged)
        {
            FeatureDefinition f = kv.Key;
            bool ok;
            // An exception from matches counts as a failure, so each staged entry lands in Applied
            // or Failed; Skipped stays empty here.
            try { ok = matches(f, kv.Value); } catch { ok = false; }
            if (ok)
            {
                rep.Applied.Add(f.DisplayName);
                // Restart collects applied features that need a restart or a sign-out.
                if (f.RequiresRestart || f.Setting.SignOut) rep.Restart.Add(f.DisplayName);
            }
            else rep.Failed.Add(f.DisplayName);
        }
        // A negative beforeOk becomes 0.
        rep.AlreadyCorrect = Math.Max(0, beforeOk);
        return rep;
    }

    internal static string Lines(OptimizationReport r, bool en)
    {
        StringBuilder b = new StringBuilder();
        Action<string, List<string>> part = (head, names) =>
        {
            // Empty lists print no section; sections after the first are separated by a blank
            // line, and names are translated with AppLanguage.T and indented three spaces. A name
            // in Restart also appears under Applied.
            if (names.Count == 0) return;
            if (b.Length > 0) b.AppendLine();
            b.AppendLine(head);
            foreach (string n in names) b.AppendLine("   " + AppLanguage.T(n));
        };
        part(AppLanguage.Format(en, "✓ APLICADAS E CONFERIDAS NO WINDOWS ({0})", "✓ APPLIED AND VERIFIED IN WINDOWS ({0})", r.Applied.Count), r.Applied);
        part(AppLanguage.Format(en, "✗ NÃO FICARAM COMO PEDIDO ({0}) — o motivo está no Histórico", "✗ DID NOT END UP AS REQUESTED ({0}) — the reason is in History", r.Failed.Count), r.Failed);
        part(AppLanguage.Format(en, "– IGNORADAS, NÃO COMPATÍVEIS NA HORA ({0})", "– SKIPPED, NOT COMPATIBLE AT THE TIME ({0})", r.Skipped.Count), r.Skipped);
        part(AppLanguage.Format(en, "↻ VALEM DEPOIS DE REINICIAR ({0})", "↻ TAKE EFFECT AFTER A RESTART ({0})", r.Restart.Count), r.Restart);
        // The fallback line appears only when all four lists are empty; TrimEnd drops the final
        // line break.
        if (b.Length == 0) b.AppendLine(AppLanguage.Pick(en, "Nada mudou: tudo o que foi pedido já estava no lugar.", "Nothing changed: everything requested was already in place."));
        return b.ToString().TrimEnd();
    }

    internal static string Sentence(OptimizationReport r, bool en)
    {
        string head = r.Applied.Count == 0 ? AppLanguage.Pick(en, "Nenhuma alteração ficou gravada.", "No change was kept.") : AppLanguage.Format(en, "{0} otimização(ões) aplicada(s) e conferida(s) no Windows.", "{0} optimization(s) applied and verified in Windows.", r.Applied.Count);
        // The short form pairs the applied count with the Before and After percentages.
        return head + " " + AppLanguage.Format(en, "Recomendadas em dia: {0}% antes, {1}% agora.", "Recommended ones up to date: {0}% before, {1}% now.", r.Before, r.After);
    }
}
