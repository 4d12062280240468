using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Núcleo puro da "Otimização total": a seleção fixa dos 14 ajustes de
// fluidez e a classificação do que cada um terminou como, caso a caso, a
// partir do que o Histórico registrou de verdade.
//
// Aqui mora:
//   - o conjunto: 3 de jogos, 9 de tarefas em segundo plano e 2 de
//     privacidade;
//   - a classificação em texto humano: cada ajuste termina como Aplicado e
//     verificado, Já estava configurado, Não aplicável, Ignorado por
//     escolha, Permissão negada, Falha, Resultado parcial, Aguardando
//     reinicialização ou Não foi possível verificar, cada um com o motivo;
//   - os textos da tela de confirmação, do resultado e do "não faz",
//     citando os ajustes pelo nome humano do catálogo.
//
// Este arquivo não conhece a automação, o registro nem a execução em si:
// o "resolver", o "ler o estado" e a "releitura" chegam por delegate.
internal static class TotalOptimization
{
    internal const string Page = "Otimização total";

    internal const string Games = "Jogos e fluidez";
    internal const string Background = "Tarefas em segundo plano";
    internal const string Privacy = "Privacidade";

    // grupos da tela de confirmação, na ordem em que aparecem
    internal static readonly string[] Groups = new[] { Games, Background, Privacy };

    // os 14 ajustes, na ordem em que aparecem na tela de confirmação.
    private static TotalPick P(string id, string group, bool target) { return new TotalPick { Id = id, Group = group, Target = target }; }
    internal static readonly TotalPick[] Picks = new[]
    {
        P("feature-game-mode", Games, true),
        P("set-gaming-windowed-optimizations", Games, true),
        P("set-gaming-gamebar-startup", Games, false),
        P("set-tasks-ceip", Background, false),
        P("set-tasks-feedback", Background, false),
        P("set-tasks-device-census", Background, false),
        P("set-tasks-energy-diagnostics", Background, false),
        P("set-tasks-network-info", Background, false),
        P("set-tasks-office-telemetry", Background, false),
        P("set-tasks-sqm", Background, false),
        P("set-tasks-winsat", Background, false),
        P("set-tasks-maps", Background, false),
        P("set-privacy-tailored", Privacy, false),
        P("set-nvidia-improvement", Privacy, false)
    };

    // O que montar lê do catálogo, sem adivinhar.
    internal static List<TotalStep> Plan(Func<string, FeatureDefinition> resolve, Func<FeatureDefinition, string> compatibility, Func<FeatureDefinition, FeatureReading> read, Func<TotalStep, bool> admin)
    {
        var steps = new List<TotalStep>();
        foreach (var pick in Picks)
        {
            var step = new TotalStep { Pick = pick };
            steps.Add(step);
            // A resolver that throws is treated the same as one returning null. Only boolean
            // features are kept, because each pick has a single on/off Target.
            try { step.Feature = resolve(pick.Id); }
            catch { step.Feature = null; }
            if (step.Feature == null || !step.Feature.IsBoolean)
            {
                step.Feature = null;
                step.NotApplicable = "Este ajuste não existe nesta versão do app.";
                continue;
            }
            string why;
            // A non-null string means the feature does not apply and holds the reason shown to the
            // user; null means it is compatible. An exception's message is used as that reason.
            try { why = compatibility(step.Feature); }
            catch (Exception error) { why = error.Message; }
            if (why != null) { step.NotApplicable = why; continue; }
            try
            {
                var reading = read(step.Feature);
                // A null reading and a reading without a state both leave Current as null. Only
                // the second case records Detail as the read error.
                step.Current = reading == null ? null : reading.CurrentState;
                if (reading != null && !reading.CurrentState.HasValue) step.ReadError = reading.Detail;
            }
            catch (Exception error)
            {
                step.Current = null;
                step.ReadError = error.Message;
            }
            // If the admin check throws, the step is assumed to need administrator rights, so the
            // confirmation screen still warns about elevation.
            try { step.Admin = admin(step); }
            catch { step.Admin = true; }
        }
        return steps;
    }

    // --- Classificação: cada ajuste, no que de fato terminou ---------------

    internal const string Applied = "Aplicado e verificado";
    internal const string Already = "Já estava configurado";
    internal const string NotApplicable = "Não aplicável";
    internal const string Deselected = "Ignorado por escolha";
    internal const string Denied = "Permissão negada";
    internal const string Failed = "Falha";
    internal const string Partial = "Resultado parcial";
    internal const string Restart = "Aguardando reinicialização";
    internal const string Unverified = "Não foi possível verificar";

    /// <summary>
    /// Order used when listing outcomes: problems first, then successes, then the neutral cases.
    /// </summary>
    internal static readonly string[] Outcomes = new[] { Failed, Partial, Unverified, Denied, Restart, Applied, Already, NotApplicable, Deselected };

    /// <summary>The reason of a refused administrator prompt; the other callers of the elevated copy say the same.</summary>
    internal static string Refused(bool en) { return AppLanguage.Pick(en, "O Windows não recebeu permissão de administrador (o pedido foi cancelado ou negado). Nada foi gravado.", "Windows did not get administrator permission (the prompt was cancelled or denied). Nothing was written."); }

    /// <summary>The reason of a run that did not start.</summary>
    internal static string NotRun(bool en) { return AppLanguage.Pick(en, "A execução não começou; nada foi gravado.", "The run did not start; nothing was written."); }

    // Depois do fluxo, a tela chama isto com o resultado por ajuste do
    // Histórico e o que foi feito na hora:
    //
    //   cancelledByUser       você cancelou com este ajuste na fila
    //   reread(feature)       releitura do estado, delegada
    //   compatibility(f)      o motivo humano de um ajuste não se aplicar a
    //                         este PC
    //
    // As regras:
    //   1. já configurado  -> Já estava configurado
    //   2. aplicado, mas só parte ficou como pedido -> Resultado parcial
    //   3. permissão recusada -> Permissão negada, mesmo que o Histórico
    //      rotule como falha
    //   4. seleção desmarcada, Não se aplica e já-configurado nunca viram
    //      sucesso
    //   5. o aplicado é RELIDO neste PC: verificado = tem de bater com o alvo
    internal static void Classify(List<TotalStep> steps, List<TotalRun> runs, bool cancelledByUser, Func<FeatureDefinition, FeatureReading> reread, Func<FeatureDefinition, string> compatibility, bool en)
    {
        foreach (var step in steps)
        {
            // Outcome, Reason and After are cleared first so that a step classified again never
            // keeps a value from an earlier pass.
            step.Outcome = null;
            step.Reason = null;
            step.After = null;
            // The order of these early checks decides precedence: not applicable wins over already
            // configured, which wins over unchecked, so one step never lands in two of these
            // groups.
            if (step.NotApplicable != null)
            {
                step.Outcome = NotApplicable;
                step.Reason = AppLanguage.T(step.NotApplicable);
                continue;
            }
            if (step.AlreadyCorrect)
            {
                step.Outcome = Already;
                step.Reason = AppLanguage.Pick(en, "Já estava assim antes; nada foi gravado.", "It was already like this; nothing was written.");
                continue;
            }
            if (!step.Chosen)
            {
                step.Outcome = Deselected;
                step.Reason = AppLanguage.Pick(en, "Você desmarcou este ajuste; nada foi gravado.", "You unchecked this setting; nothing was written.");
                continue;
            }
            // Only the first run whose ItemIds contains this item counts, so an item listed in two
            // runs is judged by the earlier one in the list. A null runs list behaves like an
            // empty one and the step falls through to the "not sent" branch below.
            var run = (runs ?? new List<TotalRun>()).FirstOrDefault(r => r.ItemIds.Contains(step.ItemId));
            // A run that never started because the user cancelled, without a permission refusal,
            // is treated like a missing run. A refused UAC prompt is excluded here so it reaches
            // the Denied branch next instead of being reported as a cancellation.
            if (run == null || (!run.Started && run.UserCancelled && !run.PermissionDenied))
            {
                step.Outcome = cancelledByUser ? Deselected : Failed;
                step.Reason = cancelledByUser
                    ? AppLanguage.Pick(en, "Cancelado por você antes deste ajuste; nada foi gravado.", "Cancelled by you before this setting; nothing was written.")
                    : AppLanguage.Pick(en, "Não foi enviado ao Windows; nada foi gravado.", "It was not sent to Windows; nothing was written.");
                continue;
            }
            // recusado na tela de UAC antes do primeiro item rodar: segue o caso 3
            if (run.PermissionDenied)
            {
                step.Outcome = Denied;
                step.Reason = run.NotStarted ?? Refused(en);
                continue;
            }
            if (!run.Started)
            {
                step.Outcome = Failed;
                step.Reason = run.NotStarted ?? NotRun(en);
                continue;
            }
            StepResult result = null;
            run.Steps.TryGetValue(step.ItemId, out result);
            // Sem registro no Histórico = não sabe: nunca vira sucesso
            if (result == null)
            {
                step.Outcome = Unverified;
                step.Reason = AppLanguage.Pick(en, "O Histórico não tem o registro deste ajuste. Confira na página dele.", "History has no record of this setting. Check it on its page.");
                continue;
            }
            var status = result.Status ?? "";
            var message = result.Message ?? "";
            // "ignorado" covers several causes told apart only by the message text. The prefix
            // check is ordinal and case-sensitive, while the "permissão" check ignores case, so
            // the wording logged by the Histórico must keep these exact words.
            if (status == "ignorado")
            {
                // 'Cancelado ou limite de tempo': pulou por escolha sua, ou o
                // tempo da execução acabou
                if (message.StartsWith("Cancelado ou limite de tempo", StringComparison.Ordinal))
                {
                    step.Outcome = cancelledByUser ? Deselected : Failed;
                    step.Reason = cancelledByUser
                        ? AppLanguage.Pick(en, "Cancelado por você antes deste ajuste; nada foi gravado.", "Cancelled by you before this setting; nothing was written.")
                        : AppLanguage.Pick(en, "O tempo limite acabou antes deste ajuste; nada foi gravado.", "The time limit ran out before this setting; nothing was written.");
                }
                else if (message.IndexOf("permissão", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    step.Outcome = Denied;
                    step.Reason = AppLanguage.T(message);
                }
                else
                {
                    // compatibility is asked again here because the PC may have become
                    // incompatible after planning; any exception from it is swallowed and the step
                    // falls back to Failed with the Histórico message.
                    string whyNot = null;
                    try { whyNot = compatibility(step.Feature); } catch { }
                    if (whyNot != null)
                    {
                        step.Outcome = NotApplicable;
                        step.Reason = AppLanguage.T(whyNot);
                    }
                    else
                    {
                        step.Outcome = Failed;
                        step.Reason = AppLanguage.T(message);
                    }
                }
                continue;
            }
            // This status is kept apart from the plain failures below because its reason has to
            // send the user to History to undo by hand.
            if (status == "restauração pendente")
            {
                step.Outcome = Failed;
                step.Reason = AppLanguage.Pick(en, "A gravação falhou e a volta automática não terminou. Abra o Histórico e use Desfazer.", "The write failed and the automatic rollback did not finish. Open History and use Undo.") + " " + AppLanguage.T(message);
                continue;
            }
            // These three statuses are split into Denied or Failed only by the message text; see
            // DeniedText.
            if (status == "falhou" || status == "não executado" || status == "falhou e foi desfeito")
            {
                // Rule 3: a permission refusal logged as a failure still ends as Denied.
                step.Outcome = DeniedText(message) ? Denied : Failed;
                step.Reason = AppLanguage.T(message);
                continue;
            }
            // demais status: confira o que o Windows tem de fato agora
            FeatureReading post = null;
            string postError = null;
            try { post = reread(step.Feature); } catch (Exception error) { postError = error.Message; }
            step.After = post == null ? (bool?)null : post.CurrentState;
            // A re-read that throws or returns null both end here as Unverified, never as success,
            // and the exception text is appended to the reason when there is one.
            if (post == null)
            {
                step.Outcome = Unverified;
                step.Reason = AppLanguage.Pick(en, "Gravado, mas a releitura falhou. O valor anterior está no Histórico.", "Written, but reading it back failed. The previous value is in History.") + (postError == null ? "" : " " + postError);
                continue;
            }
            // Partial is checked before comparing with the target, so a mixed state is never
            // reported as Applied or Failed even if CurrentState happens to hold a value.
            if (post.State == FeatureState.Partial)
            {
                step.Outcome = Partial;
                step.Reason = AppLanguage.Pick(en, "Só parte deste ajuste ficou como pedido.", "Only part of this setting ended up as requested.") + " " + AppLanguage.T(post.Detail ?? "");
                continue;
            }
            // Both checks are needed: a null CurrentState compared with a true or false Target is
            // simply unequal, so the HasValue test makes explicit that only a real reading equal
            // to the target counts as verified.
            if (post.CurrentState == step.Pick.Target && post.CurrentState.HasValue)
            {
                // "já configurado" is tested only after the re-read matches the target, so the
                // Histórico label alone never yields Already; a mismatch on re-read still ends as
                // Failed.
                if (status == "já configurado")
                {
                    step.Outcome = Already;
                    step.Reason = AppLanguage.Pick(en, "Já estava assim na hora de aplicar; nada foi gravado.", "It was already like this when applying; nothing was written.");
                }
                else if (step.Restart)
                {
                    step.Outcome = Restart;
                    step.Reason = step.Feature.Setting.SignOut
                        ? AppLanguage.Pick(en, "Gravado e conferido; vale depois de sair e entrar de novo no Windows.", "Written and verified; it takes effect after signing out and back in.")
                        : AppLanguage.Pick(en, "Gravado e conferido; vale depois de reiniciar o PC.", "Written and verified; it takes effect after restarting the PC.");
                }
                else
                {
                    step.Outcome = Applied;
                    step.Reason = AppLanguage.Pick(en, "Gravado e relido no Windows.", "Written and read back from Windows.");
                }
            }
            else if (!post.CurrentState.HasValue)
            {
                step.Outcome = Unverified;
                step.Reason = AppLanguage.Pick(en, "O Windows não informou o estado depois de aplicar.", "Windows did not report the state after applying.") + " " + AppLanguage.T(post.Detail ?? "");
            }
            else
            {
                step.Outcome = Failed;
                step.Reason = AppLanguage.Pick(en, "O Windows não ficou no estado pedido (outro programa ou uma política pode ter mudado de volta).", "Windows did not stay in the requested state (another program or a policy may have changed it back).");
            }
        }
    }

    // Recusa de permissão pelo texto da mensagem do Histórico
    internal static bool DeniedText(string message)
    {
        // A null message becomes an empty string, which matches nothing, so it counts as not
        // denied. Matching is case-insensitive and covers both Portuguese and English wording.
        var m = (message ?? "").ToLowerInvariant();
        return m.Contains("acesso negado") || m.Contains("access is denied")
            || m.Contains("access denied")
            || m.Contains("falta de permissão");
    }

    // Quantos itens o passo encaixa em cada desfecho.
    internal static int Count(IEnumerable<TotalStep> steps, string outcome)
    {
        return steps.Count(s => s.Outcome == outcome);
    }

    // Deu trabalho de verdade: o Windows falhou, ficou parcial, negou
    // permissão ou não pôde confirmar (nunca o "já configurado" nem o não
    // se aplica).
    internal static bool Problem(string outcome)
    {
        // Restart is left out on purpose: the value was written and verified, and only takes
        // effect later.
        return outcome == Failed || outcome == Partial || outcome == Unverified || outcome == Denied;
    }

    internal static bool HasProblems(IEnumerable<TotalStep> steps)
    {
        return steps.Any(s => Problem(s.Outcome));
    }

    // --- A tela de confirmação, antes de qualquer coisa ser gravada --------

    // O ajuste pelo nome humano do catálogo (cai no ID se ninguém o
    // resolveu: aí o motivo diz por quê)
    internal static string Name(TotalStep s)
    {
        return AppLanguage.T(s.Feature == null ? s.Pick.Id : s.Feature.DisplayName);
    }

    // Como cada grupo da tela de confirmação aparece.
    internal static string GroupLabel(string group, bool en)
    {
        // Any group that is neither Games nor Background gets the Privacy label and text,
        // including unknown groups.
        if (group == Games) return AppLanguage.Pick(en, Games, "Games and smoothness");
        if (group == Background) return AppLanguage.Pick(en, Background, "Background tasks");
        return AppLanguage.Pick(en, Privacy, "Privacy");
    }

    // O "por quê" de cada grupo em linguagem da pessoa leiga.
    internal static string GroupWhy(string group, bool en)
    {
        if (group == Games) return AppLanguage.Pick(en, "o Windows prioriza o jogo aberto e para de mostrar avisos durante a partida, sem mexer em gráficos, drivers ou na gravação da Game Bar.", "Windows prioritizes the open game and stops showing notices while you play, without touching graphics, drivers or Game Bar recording.");
        if (group == Background) return AppLanguage.Pick(en, "tarefas agendadas de coleta de dados e diagnóstico param de rodar sozinhas e de usar CPU e disco de vez em quando. Nenhum recurso do Windows depende delas.", "scheduled data collection and diagnostic tasks stop running on their own and using CPU and disk from time to time. No Windows feature depends on them.");
        return AppLanguage.Pick(en, "seus dados de diagnóstico deixam de escolher dicas e anúncios, e o painel da NVIDIA para de enviar dados de uso.", "your diagnostic data no longer picks tips and ads, and the NVIDIA control panel stops sending usage data.");
    }

    // "ativado" / "desativado" / "desconhecido" do estado lido
    internal static string StateWord(bool? state, bool en)
    {
        return state == true ? AppLanguage.Pick(en, "ativado", "on") : (state == false ? AppLanguage.Pick(en, "desativado", "off") : AppLanguage.Pick(en, "desconhecido", "unknown"));
    }

    // O desfecho por item, para as telas.
    internal static string OutcomeLabel(string outcome, bool en)
    {
        switch (outcome)
        {
            case Applied: return AppLanguage.Pick(en, Applied, "Applied and verified");
            case Already: return AppLanguage.Pick(en, Already, "Already set");
            case NotApplicable: return AppLanguage.Pick(en, NotApplicable, "Not applicable");
            case Deselected: return AppLanguage.Pick(en, Deselected, "Skipped by choice");
            case Denied: return AppLanguage.Pick(en, Denied, "Permission denied");
            case Failed: return AppLanguage.Pick(en, Failed, "Failed");
            case Partial: return AppLanguage.Pick(en, Partial, "Partial result");
            case Restart: return AppLanguage.Pick(en, Restart, "Waiting for a restart");
            case Unverified: return AppLanguage.Pick(en, Unverified, "Could not be verified");
            default: return outcome ?? "";
        }
    }

    // O resumo do plano em uma linha.
    internal static string PlanSentence(List<TotalStep> plan, bool en)
    {
        var planned = plan.Count(s => s.Planned);
        var already = plan.Count(s => s.AlreadyCorrect);
        var na = plan.Count(s => s.NotApplicable != null);
        // The same conditions as the desmarcados block in ConfirmText, so the one-line summary and
        // the full screen report the same count.
        var unchosen = plan.Count(s => !s.Chosen && s.NotApplicable == null && !s.AlreadyCorrect);
        var parts = new List<string>();
        parts.Add(planned == 0 ? AppLanguage.Pick(en, "Nada para aplicar", "Nothing to apply") : AppLanguage.Format(en, "{0} ajuste(s) para aplicar", "{0} setting(s) to apply", planned));
        if (already > 0) parts.Add(AppLanguage.Format(en, "{0} já configurado(s)", "{0} already set", already));
        if (unchosen > 0) parts.Add(AppLanguage.Format(en, "{0} desmarcado(s) por você", "{0} unchecked by you", unchosen));
        if (na > 0) parts.Add(AppLanguage.Format(en, "{0} não se aplica(m) a este PC", "{0} do(es) not apply to this PC", na));
        return string.Join(" · ", parts);
    }

    // O título da tela de confirmação, com a contagem que ainda vai aplicar.
    internal static string PlanTitle(List<TotalStep> plan, bool en)
    {
        var p = plan.Count(s => s.Planned);
        // An empty plan means the PC was not read yet, which is different from a plan where
        // nothing is Planned.
        if (plan.Count == 0) return AppLanguage.Pick(en, "Leia o PC para montar o plano", "Read the PC to build the plan");
        return p == 0 ? AppLanguage.Pick(en, "Nada precisa mudar agora", "Nothing needs to change now") : AppLanguage.Format(en, "{0} ajuste(s) prontos para aplicar", "{0} setting(s) ready to apply", p);
    }

    // A frase que abre o topo do resultado. Nunca um único "concluído":
    // cancelado, sem nada para mudar e com falha têm frase própria.
    internal static string Headline(List<TotalStep> steps, bool cancelled, bool en)
    {
        var planned = steps.Where(s => s.Planned).ToList();
        // Restart counts as applied, since it was written and verified. Example: 3 Applied and 1
        // Restart with 5 planned gives "4 de 5".
        var applied = Count(planned, Applied) + Count(planned, Restart);
        // The checks that follow only look at planned steps. The all-Denied test comes before the
        // cancelled test, so a refused UAC prompt is never reported as a cancellation.
        if (planned.Count == 0) return AppLanguage.Pick(en, "Nada precisou mudar", "Nothing needed to change");
        if (planned.All(s => s.Outcome == Denied)) return AppLanguage.Pick(en, "Nada foi alterado: faltou permissão de administrador", "Nothing changed: administrator permission was missing");
        if (cancelled) return AppLanguage.Format(en, "Cancelada: {0} ajuste(s) aplicado(s) antes", "Cancelled: {0} setting(s) applied before", applied);
        if (HasProblems(planned)) return AppLanguage.Format(en, "Terminou com problemas: {0} de {1} aplicado(s)", "Finished with problems: {0} of {1} applied", applied, planned.Count);
        // Planned steps that end only as Already or Deselected give applied = 0, which falls back
        // to the "nothing needed to change" sentence.
        return applied == 0 ? AppLanguage.Pick(en, "Nada precisou mudar", "Nothing needed to change") : AppLanguage.Format(en, "Otimização total concluída: {0} ajuste(s) aplicado(s)", "Total optimization done: {0} setting(s) applied", applied);
    }

    // O que entrou em cada desfecho, em uma linha.
    internal static string ResultSentence(List<TotalStep> steps, bool en)
    {
        var parts = new List<string>();
        var applied = Count(steps, Applied);
        var restart = Count(steps, Restart);
        var already = Count(steps, Already);
        // Every problem outcome is merged into a single count here. For example, 1 Failed and 2
        // Unverified are shown as "3 com problema".
        var failed = steps.Count(s => Problem(s.Outcome));
        var skipped = Count(steps, Deselected);
        var na = Count(steps, NotApplicable);
        if (applied > 0) parts.Add(AppLanguage.Format(en, "{0} aplicado(s) e verificado(s)", "{0} applied and verified", applied));
        if (restart > 0) parts.Add(AppLanguage.Format(en, "{0} vale(m) depois de reiniciar", "{0} take(s) effect after a restart", restart));
        if (failed > 0) parts.Add(AppLanguage.Format(en, "{0} com problema (motivo na lista)", "{0} with a problem (reason in the list)", failed));
        if (already > 0) parts.Add(AppLanguage.Format(en, "{0} já configurado(s)", "{0} already set", already));
        if (skipped > 0) parts.Add(AppLanguage.Format(en, "{0} ignorado(s) por escolha", "{0} skipped by choice", skipped));
        if (na > 0) parts.Add(AppLanguage.Format(en, "{0} não se aplica(m) a este PC", "{0} do(es) not apply to this PC", na));
        // With no parts, only "." is returned, so callers get no empty-sentence guard.
        return string.Join(" · ", parts) + ".";
    }

    // O texto exato da tela de confirmação.
    internal static string ConfirmText(List<TotalStep> plan, bool en)
    {
        var sb = new StringBuilder();
        var planned = plan.Where(s => s.Planned).ToList();
        sb.AppendLine(AppLanguage.Format(en, "O QUE VAI MUDAR ({0})", "WHAT WILL CHANGE ({0})", planned.Count));
        foreach (var group in Groups)
        {
            var items = planned.Where(s => s.Pick.Group == group).ToList();
            if (items.Count == 0) continue;
            sb.AppendLine("  " + GroupLabel(group, en));
            foreach (var s in items)
            {
                // s.Current may be null when the read failed, and StateWord then shows
                // "desconhecido" as the starting state.
                sb.AppendLine("   • " + Name(s) + ": " + StateWord(s.Current, en) + " → " + StateWord(s.Pick.Target, en) + (s.Admin ? " · " + AppLanguage.Pick(en, "pede administrador", "needs administrator") : ""));
            }
        }
        sb.AppendLine().AppendLine(AppLanguage.Pick(en, "POR QUÊ", "WHY"));
        foreach (var group in Groups)
        {
            if (!planned.Any(s => s.Pick.Group == group)) continue;
            sb.AppendLine("  " + GroupLabel(group, en) + ": " + GroupWhy(group, en));
        }
        sb.AppendLine().AppendLine(AppLanguage.Pick(en, "O QUE NÃO MUDA", "WHAT DOES NOT CHANGE"));
        sb.AppendLine("  " + AppLanguage.Pick(en, "Nenhum programa é fechado, nenhum app ou recurso é removido, nada é apagado e nenhuma proteção do Windows é desligada. Serviços, rede, energia, aparência e acessibilidade ficam como estão.", "No program is closed, no app or feature is removed, nothing is deleted and no Windows protection is turned off. Services, network, power, appearance and accessibility stay as they are."));
        var already = plan.Count(s => s.AlreadyCorrect);
        if (already > 0)
        {
            sb.AppendLine().AppendLine(AppLanguage.Format(en, "JÁ ESTÃO CONFIGURADOS ({0}): nada a fazer", "ALREADY SET ({0}): nothing to do", already));
        }
        var skipped = plan.Where(s => !s.Chosen && s.NotApplicable == null && !s.AlreadyCorrect).ToList();
        if (skipped.Count > 0)
        {
            sb.AppendLine().AppendLine(AppLanguage.Format(en, "DESMARCADOS POR VOCÊ ({0}): ficam como estão", "UNCHECKED BY YOU ({0}): they stay as they are", skipped.Count));
            foreach (var s in skipped) sb.AppendLine("   • " + Name(s));
        }
        var na = plan.Where(s => s.NotApplicable != null).ToList();
        if (na.Count > 0)
        {
            sb.AppendLine().AppendLine(AppLanguage.Format(en, "NÃO SE APLICAM A ESTE PC ({0})", "DO NOT APPLY TO THIS PC ({0})", na.Count));
            foreach (var s in na) sb.AppendLine("   • " + Name(s) + ": " + AppLanguage.T(s.NotApplicable));
        }
        // The restart list is built only from planned steps, so skipped or already-set items are
        // never named in it.
        var restarts = planned.Where(s => s.Restart).ToList();
        sb.AppendLine().AppendLine(AppLanguage.Pick(en, "REINÍCIO", "RESTART"));
        sb.AppendLine("  " + (restarts.Count == 0 ? AppLanguage.Pick(en, "Nenhum destes ajustes precisa reiniciar o PC.", "None of these settings needs a PC restart.") : AppLanguage.Format(en, "{0} só vale(m) depois de reiniciar: {1}", "{0} only take(s) effect after a restart: {1}", restarts.Count, string.Join(", ", restarts.Select(Name).ToArray()))));
        sb.AppendLine().AppendLine(AppLanguage.Pick(en, "DESFAZER", "UNDO"));
        sb.AppendLine("  " + AppLanguage.Pick(en, "O valor anterior de cada ajuste é guardado antes de gravar. No fim, “Desfazer esta otimização” volta tudo de uma vez, e o Histórico mostra cada ajuste.", "The previous value of each setting is saved before writing. At the end, “Undo this optimization” reverts everything at once, and History shows each setting."));
        // TrimEnd removes the final newline left by AppendLine.
        return sb.ToString().TrimEnd();
    }

    // O que a Otimização total fica de fora, para a tela de confirmação
    // e o resultado dizerem a mesma frase.
    internal static string NeverText(bool en)
    {
        return AppLanguage.Pick(en, "Nunca entra na Otimização total: serviços, remoção de apps ou recursos, limpeza de arquivos, políticas do Windows, proteções (Defender, Firewall, UAC), Windows Update, rede, energia, aparência e acessibilidade. Cada um continua na sua página, para você escolher.", "Never part of Total optimization: services, removing apps or features, file cleanup, Windows policies, protections (Defender, Firewall, UAC), Windows Update, network, power, appearance and accessibility. Each one stays on its own page for you to choose.");
    }
}
