using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>One setting as Complete Optimisation would treat it.</summary>
sealed class OptimizationStep
{
    internal FeatureDefinition Feature;
    /// <summary>
    /// Null when the setting could not be read; such a step is never AlreadyCorrect, so it is
    /// planned whenever its level takes it.
    /// </summary>
    internal bool? Current;
    internal bool Target;
    /// <summary>In the chosen level and not already at its target value.</summary>
    internal bool Included;

    internal bool AlreadyCorrect { get { return Current.HasValue && Current.Value == Target; } }
    internal bool NeedsRestart { get { return Feature.Setting.Restart || Feature.Setting.SignOut; } }
}

sealed class OptimizationResult
{
    internal readonly List<OptimizationStep> Applied = new List<OptimizationStep>();
    internal readonly List<OptimizationStep> Failed = new List<OptimizationStep>();
    internal readonly List<OptimizationStep> Skipped = new List<OptimizationStep>();
    internal readonly List<OptimizationStep> AlreadyCorrect = new List<OptimizationStep>();
    internal readonly List<OptimizationStep> NeedRestart = new List<OptimizationStep>();
    /// <summary>What every verified setting reads now, for the final catalogue refresh.</summary>
    internal Dictionary<OptimizationStep, bool?> FinalReadings;
}

/// <summary>
/// The planning and classification behind Complete Optimisation, kept free of the
/// interface so the rules are testable without a running app or a Windows PC.
/// </summary>
static class CompleteOptimization
{
    internal const string Page = "Otimização Completa";

    // The levels, in order.
    internal const string Basic = "Básica";
    internal const string Recommended = "Recomendada";
    internal const string Aggressive = "Agressiva";
    internal const string Custom = "Personalizada";
    internal static readonly string[] Levels = { Basic, Recommended, Aggressive, Custom };

    /// <summary>
    /// Whether a setting is kept out of the Basic level: it needs Windows to restart or
    /// the session to end, or it belongs to the services or Windows Update pages.
    /// </summary>
    static bool Heavy(WindowsSetting s)
    {
        // Pages are matched by their exact names, so a renamed panel would quietly drop out of
        // this test.
        return s.Restart || s.SignOut || s.Panel == "Serviços"
            || s.Panel == "Windows Update";
    }

    /// <summary>
    /// What each level brings in. Basic leaves out advanced settings and heavy ones.
    /// Aggressive takes every setting. Recommended and Custom leave out advanced settings.
    /// </summary>
    internal static bool InLevel(FeatureDefinition f, string level)
    {
        WindowsSetting s = f.Setting;
        bool advanced = s.Risk == "avançado";
        if (level == Basic)
        {
            return !advanced && !Heavy(s);
        }
        if (level == Aggressive)
        {
            return true;
        }
        // Recommended and Custom share this rule; Custom is told apart only by what the user picks
        // later.
        return !advanced;
    }

    /// <summary>Every setting that applies to this PC, with the current value and the
    /// value the level would give it. Read-only: nothing here changes the machine.</summary>
    internal static List<OptimizationStep> Plan(IEnumerable<FeatureDefinition> all, Machine machine, string level, Func<FeatureDefinition, FeatureReading> read)
    {
        // An unknown level throws before any setting is read, so the reads run only for a valid
        // level.
        if (Array.IndexOf(Levels, level) < 0)
        {
            throw new ArgumentException("Nível desconhecido: " + level);
        }
        List<OptimizationStep> steps = new List<OptimizationStep>();
        // Ordinal sorting by category then name keeps the plan order the same on every culture.
        foreach (FeatureDefinition f in all.Where(x => MainForm.RecommendationApplies(x, machine))
            .OrderBy(x => x.Category, StringComparer.Ordinal).ThenBy(x => x.DisplayName, StringComparer.Ordinal))
        {
            FeatureReading reading;
            try
            {
                reading = read(f);
            }
            catch (Exception error)
            {
                // A read that throws becomes an unknown reading with its message, so one bad
                // setting does not stop the whole plan.
                reading = new FeatureReading { State = FeatureState.Unknown, Detail = error.Message };
            }
            OptimizationStep step = new OptimizationStep
            {
                Feature = f,
                Current = reading == null ? (bool?)null : reading.CurrentState,
                Target = f.Setting.Recommended == "ligado",
            };
            // Included implies not already correct, so the Included && !AlreadyCorrect test in
            // ReviewText keeps the same set of steps.
            step.Included = InLevel(f, level) && !step.AlreadyCorrect;
            steps.Add(step);
        }
        return steps;
    }

    static string State(bool? value)
    {
        return value == true ? "ATIVADO" : value == false ? "DESATIVADO" : "DESCONHECIDO";
    }

    static string Line(OptimizationStep s)
    {
        return s.Feature.DisplayName + " (" + s.Feature.Category + ") · " + State(s.Current) + " → "
             + State(s.Target) + " · risco " + s.Feature.Risk
             + (s.Feature.Setting.Restart ? " · reinicia o Windows" : s.Feature.Setting.SignOut ? " · nova sessão" : "");
    }

    /// <summary>The confirmation summary. Names every change, the ones left as they are,
    /// the risks and that the user can return to the original values.</summary>
    internal static string ReviewText(List<OptimizationStep> steps, string level, bool recentRestorePoint)
    {
        List<OptimizationStep> changes = steps.Where(s => s.Included && !s.AlreadyCorrect).ToList();
        List<OptimizationStep> correct = steps.Where(s => s.AlreadyCorrect).ToList();
        List<OptimizationStep> untouched = steps.Where(s => !s.Included && !s.AlreadyCorrect).ToList();
        StringBuilder text = new StringBuilder();
        text.AppendLine("OTIMIZAÇÃO COMPLETA · nível " + level).AppendLine();
        text.AppendLine("SERÃO ALTERADAS (" + changes.Count + ")");
        foreach (OptimizationStep s in changes)
        {
            text.AppendLine("  • " + Line(s));
        }
        text.AppendLine();
        text.AppendLine("MANTIDAS COMO ESTÃO — não selecionadas (" + untouched.Count + ")");
        foreach (OptimizationStep s in untouched)
        {
            text.AppendLine("  • " + s.Feature.DisplayName + " (" + State(s.Current) + ")");
        }
        text.AppendLine();
        text.AppendLine("JÁ ESTAVAM CORRETAS (" + correct.Count + ")");
        text.AppendLine();
        List<OptimizationStep> advanced = changes.Where(s => s.Feature.Risk == "avançado").ToList();
        text.AppendLine("RISCOS");
        text.AppendLine("  " + changes.Count(s => s.Feature.Risk != "avançado")
            + " de risco opcional/recomendado · " + advanced.Count + " de risco avançado"
            + (advanced.Count > 0 ? ": " + string.Join(", ", advanced.Select(s => s.Feature.DisplayName)) : ""));
        // This line is fixed text; it is not worked out from the steps.
        text.AppendLine("  Nenhuma função crítica ou experimental entra na Otimização Completa.").AppendLine();
        List<OptimizationStep> restart = changes.Where(s => s.NeedsRestart).ToList();
        text.AppendLine("REINICIALIZAÇÃO");
        text.AppendLine(restart.Count == 0
            ? "  Nenhuma alteração exige reiniciar."
            : "  " + restart.Count + " só valem depois de reiniciar ou entrar de novo: "
              + string.Join(", ", restart.Select(s => s.Feature.DisplayName)));
        text.AppendLine();
        text.AppendLine("BACKUP");
        text.AppendLine("  O valor original de cada função é guardado antes de gravar. Tudo fica no Histórico"
            + " com desfazer, e cada função pode ser restaurada na página dela.").AppendLine();
        text.AppendLine("PONTO DE RESTAURAÇÃO");
        text.AppendLine(recentRestorePoint
            ? "  Há um ponto de restauração das últimas 24 horas."
            : "  Nenhum ponto recente encontrado: o app pede para criar um antes de aplicar.");
        return text.ToString();
    }

    /// <summary>
    /// Splits what was asked for into what really applied, what did not, and what was
    /// already right, by reading each setting back.
    /// </summary>
    internal static OptimizationResult Classify(List<OptimizationStep> steps, Func<FeatureDefinition, FeatureReading> reread,
        Func<FeatureDefinition, string> compatibility)
    {
        OptimizationResult result = new OptimizationResult { FinalReadings = new Dictionary<OptimizationStep, bool?>() };
        foreach (OptimizationStep step in steps)
        {
            string blocked = compatibility(step.Feature);
            FeatureReading reading = null;
            // Steps outside the chosen level are still read back when Recommended would take them,
            // so FinalReadings also holds fresh values for those settings.
            if (blocked == null && (step.Included || InLevel(step.Feature, CompleteOptimization.Recommended)))
            {
                try
                {
                    reading = reread(step.Feature);
                }
                catch
                {
                }
            }
            // Every step gets an entry; steps that were blocked, not read, or whose read threw get
            // null.
            result.FinalReadings[step] = reading == null ? (bool?)null : reading.CurrentState;
            // Already-correct steps are counted before the included check, so they show up in the
            // result whatever the level.
            if (step.AlreadyCorrect)
            {
                result.AlreadyCorrect.Add(step);
                continue;
            }
            if (!step.Included)
            {
                continue;
            }
            if (blocked != null)
            {
                // Not compatible now: it is skipped, not claimed as failed.
                result.Skipped.Add(step);
            }
            else if (reading != null && reading.CurrentState == step.Target)
            {
                result.Applied.Add(step);
                // Restart needs are listed only for applied steps, since a failed change has
                // nothing to wait for.
                if (step.NeedsRestart)
                {
                    result.NeedRestart.Add(step);
                }
            }
            else
            {
                result.Failed.Add(step);
            }
        }
        return result;
    }

    internal static string ResultText(OptimizationResult r)
    {
        StringBuilder text = new StringBuilder();
        text.AppendLine("RESULTADO — lido do Windows depois de aplicar").AppendLine();
        text.AppendLine("Aplicadas e conferidas: " + r.Applied.Count);
        foreach (OptimizationStep s in r.Applied)
        {
            text.AppendLine("  ✓ " + s.Feature.DisplayName);
        }
        text.AppendLine("Falharam (o Windows não ficou no estado pedido): " + r.Failed.Count);
        foreach (OptimizationStep s in r.Failed)
        {
            text.AppendLine("  ✗ " + s.Feature.DisplayName + " — veja o motivo no Histórico");
        }
        text.AppendLine("Ignoradas (não compatíveis na hora de aplicar): " + r.Skipped.Count);
        foreach (OptimizationStep s in r.Skipped)
        {
            text.AppendLine("  – " + s.Feature.DisplayName);
        }
        text.AppendLine("Já estavam corretas: " + r.AlreadyCorrect.Count);
        text.AppendLine("Precisam reiniciar ou entrar de novo: " + r.NeedRestart.Count);
        foreach (OptimizationStep s in r.NeedRestart)
        {
            text.AppendLine("  ↻ " + s.Feature.DisplayName);
        }
        text.AppendLine().AppendLine("Nenhum ganho de FPS ou de latência é presumido: meça antes e depois no Benchmark.");
        return text.ToString();
    }
}
