/*
 * Turns checkup items, PC score items and an optimization plan into one ScanSummary: counts of bad
 * and warn checks, the score total, recommended and pending optimization counts, and a list of
 * findings ordered by severity. Summarize covers the score plus the Complete plan; SummarizeTotal
 * covers the Total plan with no score and marks the report ScoreFree. Headline then reads a
 * finished summary to build its short title. A null input list is read as empty, and PlanKnown
 * keeps whether a plan was passed at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Resumo do scan unificado: estrago do checkup, pontos da nota do PC e a otimização pendente, em um
/// único radar. Função pura (sem UI) feita para os testes cobrirem as três fontes sem precisar renderizar o Dalbedex.</summary>
internal static class SmartScan {
    /// <summary>Junta as três fontes num relatório. label mapeia o grupo da otimização (ex. "Usuário") no
    /// rótulo da interface; null usa o próprio nome.</summary>
    internal static ScanSummary Summarize(List<CheckItem> checkup, List<ScoreItem> score, List<OptimizationStep> plan, bool en, Func<string, string> label = null) {
        var r = new ScanSummary();

        var ck = checkup ?? new List<CheckItem>();
        // Status is compared exactly with "bad" and "warn"; any other status lands in neither
        // count.
        r.Bad = ck.Count(i => i.Status == "bad");
        r.Warn = ck.Count(i => i.Status == "warn");

        // With a null or empty score list, Score is not assigned, which Headline reads as a score
        // that could not be measured.
        if (score != null && score.Count > 0) r.Score = PcScore.Total(score);

        // A missing plan and an empty plan both give zero counts; only PlanKnown tells them apart.
        r.PlanKnown = plan != null;
        r.Plan = plan ?? new List<OptimizationStep>();
        // Total counts the plan's "Recomendada" steps, and Pending counts those that are also
        // included and not already correct, e.g. 5 recommended, 2 already correct, 1 excluded
        // gives Total 5 and Pending 2.
        r.Total = r.Plan.Count(p => CompleteOptimization.InLevel(p.Feature, "Recomendada"));
        r.Pending = r.Plan.Count(p => CompleteOptimization.InLevel(p.Feature, "Recomendada") && p.Included && !p.AlreadyCorrect);

        // Findings are appended as bad checks, then the optimization summary, then score gaps,
        // then warnings; the final sort keeps this order within each severity.
        foreach (var i in ck.Where(i => i.Status == "bad"))
            r.Findings.Add(new ScanFinding {
                Title = i.Title, Detail = i.Detail, Page = "Checkup do PC", Kind = "checkup", Severity = 2
            });

        if (r.Pending > 0) {
            // Grouping takes every included, not-yet-correct step, without the level filter used
            // for Pending, and keeps the three categories with most steps; equal counts keep
            // first-seen order.
            var groups = r.Plan.Where(p => p.Included && !p.AlreadyCorrect)
                .GroupBy(p => p.Feature.Category)
                .OrderByDescending(g => g.Count())
                .Take(3)
                .Select(g => label != null ? label(g.Key) : g.Key)
                .ToArray();
            // Severity rises to 2 at ten or more pending steps: 12 pending gives 2, 9 gives 1.
            r.Findings.Add(new ScanFinding {
                Title = AppLanguage.Format(en, "{0} otimizações recomendadas ainda não aplicadas", "{0} recommended optimizations not applied yet", r.Pending),
                Detail = string.Join(" · ", groups),
                Page = "Otimização Completa", Kind = "optimize", Severity = r.Pending >= 10 ? 2 : 1
            });
        }

        // A score item becomes a finding only when known and at least 5 points short of its max,
        // largest gap first; e.g. 3 of 10 qualifies with severity 1, 0 of 10 with severity 2.
        var score2 = score ?? new List<ScoreItem>();
        // Melhoria pequena (sobra alcançável de até 4) não compõe "pendências".
        foreach (var i in score2.Where(i => !i.Unknown && i.Points < i.Max && i.Max - i.Points >= 5).OrderByDescending(i => i.Max - i.Points))
            r.Findings.Add(new ScanFinding {
                Title = i.Name, Detail = i.Fix, Page = i.Page, Kind = "score", Severity = i.Points == 0 ? 2 : 1
            });

        foreach (var i in ck.Where(i => i.Status == "warn"))
            r.Findings.Add(new ScanFinding {
                Title = i.Title, Detail = i.Detail, Page = "Checkup do PC", Kind = "checkup", Severity = 1
            });

        // Sorts by severity, highest first, then by the index each finding was added at, so equal
        // severities keep insertion order.
        var ordered = r.Findings.Select((f, n) => new { f, n }).OrderByDescending(x => x.f.Severity).ThenBy(x => x.n).Select(x => x.f).ToList();
        r.Findings.Clear();
        r.Findings.AddRange(ordered);
        return r;
    }

    /// <summary>Mesmo relatório sem pontuação, com a otimização Total no lugar da Completa.</summary>
    internal static ScanSummary SummarizeTotal(List<CheckItem> checkup, List<TotalStep> total, bool en) {
        // TotalPlan stores the list passed in, which may be null even though counting below uses
        // an empty list.
        var r = new ScanSummary { ScoreFree = true, TotalPlan = total };

        var ck = checkup ?? new List<CheckItem>();
        r.Bad = ck.Count(i => i.Status == "bad");
        r.Warn = ck.Count(i => i.Status == "warn");

        r.PlanKnown = total != null;
        var list = total ?? new List<TotalStep>();
        // Total counts steps with no NotApplicable value; Pending counts steps marked Planned.
        r.Total = list.Count(p => p.NotApplicable == null);
        r.Pending = list.Count(p => p.Planned);

        foreach (var i in ck.Where(i => i.Status == "bad"))
            r.Findings.Add(new ScanFinding {
                Title = i.Title, Detail = i.Detail, Page = "Checkup do PC", Kind = "checkup", Severity = 2
            });

        if (r.Pending > 0) {
            // Unlike Summarize, every group is listed, not just the top three, and this finding
            // always has severity 1.
            var groups = list.Where(p => p.Planned)
                .GroupBy(p => p.Pick.Group)
                .OrderByDescending(g => g.Count())
                .Select(g => TotalOptimization.GroupLabel(g.Key, en))
                .ToArray();
            r.Findings.Add(new ScanFinding {
                Title = AppLanguage.Format(en, "{0} ajuste(s) da Otimização total ainda não aplicado(s)", "{0} Total optimization setting(s) not applied yet", r.Pending),
                Detail = string.Join(" · ", groups),
                Page = "Otimização total", Kind = "optimize", Severity = 1
            });
        }

        foreach (var i in ck.Where(i => i.Status == "warn"))
            r.Findings.Add(new ScanFinding {
                Title = i.Title, Detail = i.Detail, Page = "Checkup do PC", Kind = "checkup", Severity = 1
            });

        var ordered = r.Findings.Select((f, n) => new { f, n }).OrderByDescending(x => x.f.Severity).ThenBy(x => x.n).Select(x => x.f).ToList();
        r.Findings.Clear();
        r.Findings.AddRange(ordered);
        return r;
    }

    /// <summary>Título do resultado (curto): o que o Dalbedex achou ou que o PC está no ponto.</summary>
    internal static string Headline(ScanSummary s, bool en) {
        // Score-free reports get their own wording, since there is no score to call the PC ready
        // by.
        if (s.AllGood && s.ScoreFree) return AppLanguage.Pick(en, "Nada a corrigir agora: o checkup não achou problemas e a Otimização total já está aplicada.", "Nothing to fix right now: the checkup found no problems and Total optimization is already applied.");
        if (s.AllGood) return AppLanguage.Pick(en, "Tudo em dia: o PC está no ponto para jogar.", "All set: the PC is ready to play.");
        var parts = new List<string>();
        if (s.Bad > 0) parts.Add(AppLanguage.Format(en, "{0} problema(s) no checkup", "{0} checkup problem(s)", s.Bad));
        if (s.Pending > 0) parts.Add(AppLanguage.Format(en, "{0} otimização(ões) pendente(s)", "{0} pending optimization(s)", s.Pending));
        if (s.Warn > 0) parts.Add(AppLanguage.Format(en, "{0} aviso(s)", "{0} warning(s)", s.Warn));
        // With no counts to report, a score-free report either read a plan with nothing for this PC
        // or could not read it.
        if (parts.Count == 0 && s.ScoreFree) parts.Add(s.PlanKnown ? AppLanguage.Pick(en, "nenhum ajuste da Otimização total se aplica a este PC", "no Total optimization setting applies to this PC") : AppLanguage.Pick(en, "não foi possível ler as otimizações", "the optimizations could not be read"));
        // A score-based report with nothing counted says it could not measure when the score or
        // plan is missing; otherwise only score gaps can remain.
        if (parts.Count == 0) parts.Add(s.Score == null || !s.PlanKnown ? AppLanguage.Pick(en, "Não foi possível medir", "Could not be measured") : AppLanguage.Pick(en, "alguns pontos da Nota do PC para melhorar", "a few PC score points to improve"));
        return AppLanguage.Pick(en, "Encontrado: ", "Found: ") + string.Join(" · ", parts.ToArray()) + ".";
    }
}
