/*
 * Builds the main window's Windows-settings pages and a dashboard section, doing every slow read
 * or change inside Run (work off the UI thread, then a callback on it, sometimes with an error
 * callback). Panel pages and the Otimizações list read catalogue features into SettingLine objects
 * through ReadSetting. Each panel page keeps one list of lines that its read, mark and apply
 * buttons all share and update in place. A line must get its row from SettingRow before
 * ShowSetting, MarkRecommended or ApplySettings touch it. Changes that need the administrator go
 * through WorkRequest.InCopy, and the history page and the startup drift check undo or reapply
 * them through records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas dos ajustes do Windows: a lista de todos (Otimizações), uma página por painel do
/// catálogo com o estado lido, a recomendação, a chave ATIVAR/DESATIVAR e Aplicar; os campos
/// manuais de alto impacto, a Central de desempenho, os atalhos de aparência, o histórico com
/// desfazer e o card de impacto do Painel.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>One setting of a page: what was read off the UI thread and the row that shows it.</summary>
    internal sealed class SettingLine
    {
        /// <summary>
        /// The catalogue definition of the setting; ReadPanel compares it with == to match a fresh
        /// reading to the line already on the page.
        /// </summary>
        internal FeatureDefinition Feature;
        /// <summary>
        /// Replaced on every reread, apply and restore; ShowSetting takes the state, label, detail
        /// and current switch position from it.
        /// </summary>
        internal FeatureReading Reading;
        // Blocked: why it cannot be applied on this PC; Missing: its own availability reason;
        // Result: the outcome of the last apply or restore.
        internal string Blocked, Missing, Result;
        /// <summary>
        /// Set by SettingRow and null before that; ShowSetting, MarkRecommended and ApplySettings
        /// all dereference it.
        /// </summary>
        internal DalbedexSettingRow Row;
        /// <summary>
        /// Only boolean features get a switch, so it stays null for the others and MarkRecommended
        /// and ApplySettings skip those lines.
        /// </summary>
        internal DalbedexSegmentedControl Switch;
    }

    /// <summary>The catalogue panels that have a page, with the prefix of their control names.</summary>
    static readonly Dictionary<string, string> SettingPanels = new Dictionary<string, string>
    {
        { "Desempenho máximo", "perf" }, { "Jogos", "games" }, { "Privacidade", "privacy" },
        { "Personalizar Windows", "custom" }, { "Serviços", "services" }, { WindowsFeatures.Panel, "features" },
    };

    /// <summary>
    /// Registers the pages in menu order; the panel lambdas pass a name that BuildPanelPage looks
    /// up in SettingPanels, so each name must be a key there or the lookup throws
    /// KeyNotFoundException.
    /// </summary>
    partial void AddSettingsPages()
    {
        AddPage("Otimizações", DalbedexIcon.Catalog, BuildOptimizationsPage);
        AddPage("Desempenho máximo", DalbedexIcon.Rocket, page => BuildPanelPage(page, "Desempenho máximo"));
        AddPage("Jogos", DalbedexIcon.Gamepad, page => BuildPanelPage(page, "Jogos"));
        AddPage("Privacidade", DalbedexIcon.Detective, page => BuildPanelPage(page, "Privacidade"));
        AddPage("Personalizar Windows", DalbedexIcon.WindowsLogo, page => BuildPanelPage(page, "Personalizar Windows"));
        AddPage("Serviços", DalbedexIcon.Circuitry, page => BuildPanelPage(page, "Serviços"));
        AddPage("Avançado / Alto Impacto", DalbedexIcon.Bolt, BuildAdvancedPage);
        AddPage("Central de desempenho", DalbedexIcon.Gauge, BuildLibraryPage);
        AddPage("Temas e aparência", DalbedexIcon.Palette, BuildThemesPage);
        AddPage("O que o app mudou", DalbedexIcon.Restore, BuildChangesPage);
        // The impact card goes on the dashboard and not on a page of its own.
        AddDashboardSection(BuildImpactSection);
    }

    // ---- leitura de um ajuste (fora da thread da tela) ----

    static SettingLine ReadSetting(FeatureDefinition f, Machine machine)
    {
        // Runs on the worker thread with a hardware scan shared by the whole read; a null
        // Compatibility result is what the Otimizações filter treats as compatible.
        var line = new SettingLine { Feature = f, Reading = f.Detect(), Blocked = f.Compatibility(machine) };
        // Availability is optional. A throw becomes the reason text, so one failing check cannot
        // abort the read of the whole list, and any non-null Missing hides a service row.
        if (f.Setting.Availability != null)
            try { line.Missing = f.Setting.Availability(); } catch (Exception ex) { line.Missing = ex.Message; }
        return line;
    }

    /// <summary>
    /// Maps a read state to its status colour; any state not listed here falls to amber.
    /// </summary>
    static Color StateColor(FeatureState state)
    {
        switch (state)
        {
            case FeatureState.Enabled: return Theme.Green;
            case FeatureState.Disabled: return Theme.Muted;
            case FeatureState.WindowsDefault: return Theme.Accent;
            default: return Theme.Amber;
        }
    }

    // ---- uma página por painel ----

    void BuildPanelPage(DalbedexStackPanel page, string panel)
    {
        // The prefix names every control of the page, and the lines list is captured by the three
        // buttons and ReadPanel, so all of them work on the same SettingLine objects.
        string p = SettingPanels[panel];
        var lines = new List<SettingLine>();
        PageText how = Note(p + "-how", "");
        PageText status = Note(p + "-status", "Lendo o estado atual de cada ajuste…");
        FlowLayoutPanel bottom = Row(p + "-actions");
        // Right-to-left flow puts the first button added at the far right, which is why Aplicar is
        // added first: the page text points to it "embaixo, à direita".
        bottom.FlowDirection = FlowDirection.RightToLeft;
        ActionButton recommended = Button(p + "-recommended", "Marcar recomendados", false, () => MarkRecommended(lines));
        bottom.Controls.Add(Button(p + "-apply", "Aplicar", true, () => ApplySettings(lines)));
        bottom.Controls.Add(recommended);
        // Rereading passes the same list, so existing lines are refreshed and no rows are
        // duplicated.
        bottom.Controls.Add(Button(p + "-refresh", "Ler de novo", false, () => ReadPanel(page, panel, lines, status, bottom, how, recommended)));
        page.Controls.Add(how);
        page.Controls.Add(status);
        page.Controls.Add(bottom);
        // The first read; rows only appear when its callback runs.
        ReadPanel(page, panel, lines, status, bottom, how, recommended);
    }

    /// <summary>
    /// Reads every setting of the panel off the UI thread (the catalogue is built there too), then
    /// adds or refreshes its rows above the buttons; "Marcar recomendados" shows only where the
    /// panel has recommendations.
    /// </summary>
    void ReadPanel(DalbedexStackPanel page, string panel, List<SettingLine> lines, PageText status, Control bottom, PageText how, Control recommended)
    {
        // Reset before each read, so "Ler de novo" shows progress again until the callback
        // replaces the text.
        status.Text = AppLanguage.T("Lendo o estado atual de cada ajuste…");
        Run(() =>
        {
            // One hardware scan per read, passed to every feature's compatibility check; filtering
            // by Category keeps only this panel's features.
            Machine machine = App.ScanHardware();
            return FeatureCatalog.All().Where(f => f.Category == panel).Select(f => ReadSetting(f, machine)).ToList();
        }, read =>
        {
            page.SuspendLayout();
            foreach (SettingLine fresh in read)
            {
                // A feature seen before keeps its line and row and only takes the new fields;
                // Result is cleared so the outcome of an older apply no longer shows.
                SettingLine line = lines.FirstOrDefault(l => l.Feature == fresh.Feature);
                if (line == null)
                {
                    line = fresh;
                    lines.Add(line);
                    // New rows are appended after the note, status and button row, which is why
                    // the button row is moved back to the end below.
                    page.Controls.Add(SettingRow(SettingPanels[panel], line));
                }
                else { line.Reading = fresh.Reading; line.Blocked = fresh.Blocked; line.Missing = fresh.Missing; line.Result = null; }
                ShowSetting(line);
            }
            // Moves the button row to the last index so it stays under every setting, including
            // rows added by a later reread.
            page.Controls.SetChildIndex(bottom, page.Controls.Count - 1);
            // An empty Recommended string means the feature has no recommendation; the button is
            // shown only when at least one line has one.
            bool recommends = lines.Any(l => l.Feature.Setting.Recommended.Length > 0);
            recommended.Visible = recommends;
            how.Text = AppLanguage.T(panel == "Serviços"
                ? "Ligue ou desligue cada serviço e clique em Aplicar (embaixo, à direita). Desativar para o serviço e impede que ele volte; serviços que não existem neste PC ficam ocultos."
                : recommends ? "Ligue ou desligue cada item, ou use Marcar recomendados, e clique em Aplicar (embaixo, à direita). Tudo tem backup e pode ser desfeito."
                : "Ligue ou desligue cada item e clique em Aplicar (embaixo, à direita) para confirmar. Tudo tem backup e pode ser desfeito no Histórico.");
            // Resume then PerformLayout lays out all added rows in one pass instead of once per
            // row.
            page.ResumeLayout();
            page.PerformLayout();
            bool en = AppLanguage.Foreign;
            // Counts rows not Included, which on the services page are the ones ShowSetting
            // filtered out; with 12 services and 3 missing the text reads "9 serviço(s) lidos
            // neste PC; 3 não existem aqui".
            int hidden = lines.Count(l => !l.Row.Included);
            status.Text = panel == "Serviços"
                ? AppLanguage.Format(en, "{0} serviço(s) lidos neste PC; {1} não existem aqui e ficam ocultos.", "{0} service(s) read on this PC; {1} do not exist here and are hidden.", lines.Count - hidden, hidden)
                : AppLanguage.Format(en, "{0} ajuste(s) lidos neste PC.", "{0} setting(s) read on this PC.", lines.Count);
        });
    }

    DalbedexSettingRow SettingRow(string prefix, SettingLine line)
    {
        FeatureDefinition f = line.Feature;
        // Control names join the panel prefix and FeatureId, so each row, switch and info button
        // can be found by name, for example "games-switch-" plus the id.
        var row = new DalbedexSettingRow { Name = prefix + "-setting-" + f.FeatureId, SettingId = f.FeatureId, Title = f.DisplayName };
        line.Row = row;
        // Only boolean features get the ATIVAR/DESATIVAR switch as the row's main control; the
        // others show just their status and the info button.
        if (f.IsBoolean)
        {
            line.Switch = new DalbedexSegmentedControl { Name = prefix + "-switch-" + f.FeatureId, EnableDescription = f.EnableDescription, DisableDescription = f.DisableDescription };
            row.Main = line.Switch;
            row.Controls.Add(line.Switch);
        }
        ActionButton info = new ActionButton { Name = prefix + "-info-" + f.FeatureId, VectorIcon = DalbedexIcon.Info, AccessibleName = AppLanguage.T("Detalhes e restaurar original") };
        // The handler captures the line, so the dialog always uses that line's latest fields.
        info.Click += delegate { ShowSettingInfo(line); };
        row.Info = info;
        row.Controls.Add(info);
        return row;
    }

    /// <summary>The row shows the state read, the recommendation, and the last result or why it cannot be applied here.</summary>
    static void ShowSetting(SettingLine line)
    {
        FeatureDefinition f = line.Feature;
        FeatureReading r = line.Reading;
        bool en = AppLanguage.Foreign;
        // The services page hides services that do not exist on this PC.
        line.Row.FilteredOut = f.Category == "Serviços" && line.Missing != null;
        string recommended = f.Setting.Recommended;
        // The status joins the read label and the recommendation, for example label "ligado" with
        // recommendation "desligado" gives "ligado · recomendado: desligado", coloured by
        // StateColor.
        line.Row.SetStatus(AppLanguage.T(r.Label) + (recommended.Length > 0 ? " · " + AppLanguage.Format(en, "recomendado: {0}", "recommended: {0}", AppLanguage.T(recommended)) : ""), StateColor(r.State));
        // The note shown before the description takes the last result first, then the blocked
        // reason, then the reading's detail; an empty detail means no note.
        string note = line.Result ?? line.Blocked ?? (r.Detail.Length > 0 ? r.Detail : null);
        line.Row.SetSummary((note == null ? "" : AppLanguage.T(note) + " ") + AppLanguage.T(f.Description));
        // Shows where Windows is now; the user's pending choice is kept apart in DesiredState and
        // is cleared only after an apply.
        if (line.Switch != null) { line.Switch.CurrentState = r.CurrentState; line.Switch.StateLabel = r.Label; }
    }

    /// <summary>"Marcar recomendados": chooses the recommended side of every switch the plan would take on this PC.</summary>
    void MarkRecommended(List<SettingLine> lines)
    {
        // Scans the hardware again on the UI thread, so RecommendationApplies judges against the
        // current machine.
        Machine machine = App.ScanHardware();
        int marked = 0;
        // Only boolean, included rows whose recommendation applies on this machine are touched.
        foreach (SettingLine l in lines.Where(x => x.Switch != null && x.Row.Included && RecommendationApplies(x.Feature, machine)))
        {
            // Any recommendation other than "ligado" counts as the off side.
            bool wanted = l.Feature.Setting.Recommended == "ligado";
            // A switch already on the recommended side is left alone and not counted; if every
            // candidate already matches, the toast says there is nothing to change.
            if (l.Reading.CurrentState == wanted) continue;
            l.Switch.DesiredState = wanted;
            marked++;
        }
        if (marked == 0) Toast("Nenhum item recomendado para mudar neste PC.", false);
        else Toast(AppLanguage.Format(AppLanguage.Foreign, "{0} item(ns) marcados. Confira e clique em Aplicar.", "{0} item(s) marked. Review them and click Apply.", marked), true);
    }

    /// <summary>Applies every switch the user changed, one feature at a time (apply, then read back), and shows each result on its row.</summary>
    void ApplySettings(List<SettingLine> lines)
    {
        // Only pending switches on included rows are applied, so hidden services are never
        // changed.
        List<SettingLine> chosen = lines.Where(l => l.Switch != null && l.Switch.Pending && l.Row.Included).ToList();
        if (chosen.Count == 0) { Toast("Nenhuma mudança escolhida: ligue ou desligue um item antes de aplicar.", false); return; }
        // The wanted sides are copied on the UI thread before Run, because the worker must not
        // read the switch controls; wanted[i] belongs to chosen[i].
        bool[] wanted = chosen.Select(l => l.Switch.DesiredState.Value).ToArray();
        Run(() =>
        {
            Machine machine = App.ScanHardware();
            // On Windows without the administrator, when one needs it, the elevated copy applies
            // them (each on its own, as here) and its record holds each one's outcome.
            Record copy = WorkRequest.InCopy(FeatureCatalog.NeedsAdmin(string.Join(",", chosen.Select(l => l.Feature.FeatureId))), "Ajustes",
                string.Join(", ", chosen.Select(l => l.Feature.DisplayName)), string.Join(",", chosen.Select((l, i) => l.Feature.FeatureId + "=" + (wanted[i] ? "1" : "0"))), null);
            // Collects, in the order of chosen, each fresh reading with its error text, or null on
            // success.
            var results = new List<Tuple<SettingLine, string>>();
            for (int i = 0; i < chosen.Count; i++)
            {
                string error = null;
                // With an elevated copy each feature's outcome comes from the copy's record;
                // otherwise this process applies it. Either way an error is stored and the loop
                // goes on to the next feature.
                if (copy != null) error = CopyError(copy, chosen[i].Feature.FeatureId);
                else try { if (wanted[i]) chosen[i].Feature.Enable(); else chosen[i].Feature.Disable(); }
                catch (Exception ex) { error = ex.Message; }
                // Every feature is read back after its attempt, even a failed one, so the row
                // shows what Windows really holds.
                SettingLine fresh = ReadSetting(chosen[i].Feature, machine);
                fresh.Result = error == null ? "Aplicado e conferido no Windows." : AppLanguage.T("Não aplicado:") + " " + error;
                results.Add(Tuple.Create(fresh, error));
            }
            return results;
        }, results =>
        {
            // Results line up with chosen by index because the worker added them in the same
            // order.
            for (int i = 0; i < chosen.Count; i++)
            {
                SettingLine l = chosen[i], fresh = results[i].Item1;
                l.Reading = fresh.Reading; l.Blocked = fresh.Blocked; l.Missing = fresh.Missing; l.Result = fresh.Result;
                // Clearing DesiredState ends the pending choice, so the next Aplicar skips this
                // row unless it is changed again.
                l.Switch.DesiredState = null;
                ShowSetting(l);
            }
            // The toast names only the first error; with 5 chosen and 2 failures it reads "3
            // aplicado(s), 2 não aplicado(s):" followed by that error. The other errors stay on
            // their own rows.
            int failed = results.Count(x => x.Item2 != null);
            Toast(failed == 0 ? AppLanguage.Format(AppLanguage.Foreign, "{0} ajuste(s) aplicados e conferidos.", "{0} setting(s) applied and verified.", results.Count)
                : AppLanguage.Format(AppLanguage.Foreign, "{0} aplicado(s), {1} não aplicado(s): {2}", "{0} applied, {1} not applied: {2}", results.Count - failed, failed, results.First(x => x.Item2 != null).Item2), failed == 0);
        });
    }

    /// <summary>The (i) of a row: what the setting does and writes, with "Restaurar original" (the first value the app saw).</summary>
    void ShowSettingInfo(SettingLine line)
    {
        FeatureDefinition f = line.Feature;
        bool en = AppLanguage.Foreign;
        // The dialog text is the description, the technical note, the risk, a restart line only
        // when required, and a source line only when one is set.
        string text = AppLanguage.T(f.Description) + "\n\n" + f.Setting.Technical
            + "\n" + AppLanguage.Format(en, "Risco: {0}", "Risk: {0}", AppLanguage.T(f.Risk))
            + (f.RequiresRestart ? "\n" + AppLanguage.T("Exige reiniciar o PC.") : "")
            + (f.Setting.Source.Length > 0 ? "\n" + AppLanguage.Format(en, "Fonte: {0}", "Source: {0}", f.Setting.Source) : "");
        // Restoring runs only when the user picks "Restaurar original"; the work restores and then
        // reads the feature back.
        Confirm(f.DisplayName, text, "Restaurar original", () => Run(() =>
        {
            f.RestoreOriginal();
            return ReadSetting(f, App.ScanHardware());
        }, fresh =>
        {
            // The row keeps its line and switch and takes only the fresh reading and the result
            // text.
            line.Reading = fresh.Reading; line.Blocked = fresh.Blocked; line.Result = "Valor original restaurado e conferido.";
            ShowSetting(line);
            Toast("Valor original restaurado e conferido.", true);
        }, ex =>
        {
            // A failed restore shows its message both on the row and in the toast.
            line.Result = AppLanguage.T("Não restaurado:") + " " + ex.Message;
            ShowSetting(line);
            Toast(line.Result, false);
        }));
    }

    // ---- Otimizações: todos os ajustes numa lista ----

    void BuildOptimizationsPage(DalbedexStackPanel page)
    {
        // Holds every catalogue feature after the first read; fill only filters this list.
        var lines = new List<SettingLine>();
        DalbedexTextBox search = new DalbedexTextBox { Name = "optimizations-search", Placeholder = "Pesquisar pelo nome", Width = 320 };
        ChoiceChips advanced = new ChoiceChips("Sem avançados", "Com avançados") { Name = "optimizations-advanced" };
        ChoiceChips compatible = new ChoiceChips("Todos", "Só compatíveis") { Name = "optimizations-compatible" };
        PageText count = Note("optimizations-count", "Lendo o estado atual de cada ajuste…");
        CatalogList list = Table("optimizations-list", 440, "Ajuste", "Página", "Estado", "Neste PC");
        // Rebuilds the list from lines on every filter change.
        Action fill = delegate
        {
            // Before the first read completes the filters have nothing to show, so they do
            // nothing.
            if (lines.Count == 0) return;
            // The scan is passed to FeatureCatalog.Visible together with the search text and the
            // advanced flag.
            Machine machine = App.ScanHardware();
            // Compatibility was read with each line ("Neste PC"); each keystroke only filters.
            List<SettingLine> shown = lines.Where(l => (compatible.Selected == 0 || l.Blocked == null) && FeatureCatalog.Visible(l.Feature, search.Text, advanced.Selected == 1, true, machine)).ToList();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (SettingLine l in shown)
                list.Items.Add(new ListViewItem(new[] { AppLanguage.T(l.Feature.DisplayName), AppLanguage.T(l.Feature.Category), AppLanguage.T(l.Reading.Label), AppLanguage.T(l.Blocked ?? "compatível") }) { Tag = l });
            list.EndUpdate();
            // For example 12 of 80 gives "12 de 80 ajustes.".
            count.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} de {1} ajustes.", "{0} of {1} settings.", shown.Count, lines.Count);
        };
        Action read = delegate
        {
            // The loading state is cleared on both success and failure.
            list.Loading = true;
            Run(() =>
            {
                Machine machine = App.ScanHardware();
                return FeatureCatalog.All().Select(f => ReadSetting(f, machine)).ToList();
            }, fresh =>
            {
                list.Loading = false;
                // A reread replaces all lines and then refills with the current filters.
                lines.Clear();
                lines.AddRange(fresh);
                fill();
            }, ex => { list.Loading = false; count.Text = ErrorHelp.Text(ex); });
        };
        Action open = delegate
        {
            if (list.SelectedItems.Count == 0) { Toast("Escolha um ajuste na lista.", false); return; }
            FeatureDefinition f = ((SettingLine)list.SelectedItems[0].Tag).Feature;
            // OpenPage returns null when no page carries that category name, and the toast says
            // so.
            if (OpenPage(f.Category) == null) Toast(AppLanguage.Format(AppLanguage.Foreign, "A página \"{0}\" não está neste app.", "The page \"{0}\" is not in this app.", AppLanguage.T(f.Category)), false);
        };
        search.TextChanged += delegate { fill(); };
        advanced.SelectedChanged += delegate { fill(); };
        compatible.SelectedChanged += delegate { fill(); };
        list.ItemActivate += delegate { open(); };
        page.Controls.Add(Row("optimizations-filters", search, advanced, compatible));
        page.Controls.Add(count);
        page.Controls.Add(list);
        page.Controls.Add(Row("optimizations-actions", Button("optimizations-open", "Abrir a página", true, open), Button("optimizations-refresh", "Ler de novo", false, read)));
        // The catalogue is read once when the page is built; after that only "Ler de novo" reads
        // it again.
        read();
    }

    // ---- Avançado / Alto Impacto ----

    void BuildAdvancedPage(DalbedexStackPanel page)
    {
        page.Controls.Add(Heading("Campos manuais do registro"));
        // The accepted ranges stated here are for the user only; checking them is left to
        // ExtraSettings.Manual.
        page.Controls.Add(Note("advanced-manual-how", "SystemResponsiveness aceita de 0 a 100 e Win32PrioritySeparation de 0 a 63. Deixe em branco o campo que não quer mudar. O valor de antes fica no histórico e pode ser desfeito em O que o app mudou."));
        CatalogList current = Table("advanced-current", 120, "Campo", "Valor atual");
        DalbedexTextBox responsiveness = new DalbedexTextBox { Name = "advanced-responsiveness", Placeholder = "0–100", Width = 120 };
        DalbedexTextBox priority = new DalbedexTextBox { Name = "advanced-priority", Placeholder = "0–63", Width = 120 };
        PageText result = Note("advanced-result", "");
        Action readCurrent = delegate
        {
            // ManualRows returns newline-separated rows of tab-separated fields; field 1 is
            // resolved through Target for the name and field 3 is the value shown.
            Run(() => ExtraSettings.ManualRows(), rows =>
            {
                current.Items.Clear();
                foreach (string row in rows.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fields = row.Split('\t');
                    current.Items.Add(new ListViewItem(new[] { ExtraSettings.Target(fields[1]).Name, AppLanguage.T(fields[3]) }));
                }
            });
        };
        // The payload ExtraSettings.Manual reads: "responsiveness=20,priority=38", only the fields filled in.
        Func<string> entered = () => string.Join(",", new[] { Tuple.Create("responsiveness", responsiveness.Text), Tuple.Create("priority", priority.Text) }
            .Where(t => !string.IsNullOrWhiteSpace(t.Item2)).Select(t => t.Item1 + "=" + t.Item2.Trim()));
        // Builds the change items from the filled fields, for example "20" in the first field with
        // the second blank gives the payload "responsiveness=20"; bad input surfaces as an
        // exception that simulate and apply show as text.
        Func<List<Item>> manual = () => ExtraSettings.Manual(entered());
        Action simulate = delegate
        {
            // Simulate only builds the items and lists their titles; nothing is written.
            try { result.Text = AppLanguage.T("Mudaria, sem aplicar nada:") + " " + string.Join(", ", manual().Select(i => i.ReviewTitle)); }
            catch (Exception ex) { result.Text = AppLanguage.T(ex.Message); }
        };
        Action apply = delegate
        {
            List<Item> items;
            // An input error stops here and nothing is applied or sent to the elevated copy.
            try { items = manual(); }
            catch (Exception ex) { result.Text = AppLanguage.T(ex.Message); return; }
            string title = AppLanguage.T("Ajuste manual:") + " " + string.Join(", ", items.Select(i => i.ReviewTitle));
            // The payload is rebuilt from the fields as they are at click time, the same text
            // manual() just checked.
            string payload = entered();
            result.Text = AppLanguage.T("Aplicando…");
            // Both fields are HKEY_LOCAL_MACHINE: on Windows without the administrator the elevated copy applies them.
            Run(() => WorkRequest.InCopy(true, "Ajuste manual", title, payload, null) ?? App.ApplyTransaction(items, "Ajuste", title, null, null, null, null), record =>
            {
                // The record comes either from the elevated copy or from the local transaction;
                // the current values are then reread so the table matches Windows.
                result.Text = RecordText(record);
                readCurrent();
            }, ex => result.Text = ErrorHelp.Text(ex));
        };
        page.Controls.Add(current);
        page.Controls.Add(Row("advanced-fields", new Label { Text = "SystemResponsiveness", AutoSize = true, Margin = new Padding(0, 8, 6, 0) }, responsiveness,
            new Label { Text = "Win32PrioritySeparation", AutoSize = true, Margin = new Padding(16, 8, 6, 0) }, priority));
        page.Controls.Add(Row("advanced-manual-actions", Button("advanced-simulate", "Simular", false, simulate), Button("advanced-apply", "Aplicar", true, apply)));
        page.Controls.Add(result);

        // The memory-compression A/B switch: applied as one undoable change, read through MMAgent.
        Item compression = ExtraSettings.Items()[0];
        // The compression section shows the first item of ExtraSettings.Items().
        page.Controls.Add(Heading(compression.Name));
        page.Controls.Add(Note("advanced-compression-about", string.Join(" ", compression.Review)));
        PageText state = Note("advanced-compression-state", "");
        Action readCompression = delegate
        {
            state.Text = AppLanguage.T("Lendo o estado da compressão de memória…");
            // Read returns a string, and only "1" counts as on; any other value shows as off.
            Run(() => NativeSettings.Read(ExtraSettings.Compression),
                v => state.Text = AppLanguage.T(v == "1" ? "Compressão de memória: ligada." : "Compressão de memória: desligada."),
                ex => state.Text = AppLanguage.T("Não foi possível ler:") + " " + ex.Message);
        };
        page.Controls.Add(state);
        // The elevated copy gets the item's Id as its payload, while the local path applies the
        // whole ExtraSettings.Items() list as one transaction.
        page.Controls.Add(Row("advanced-compression-actions",
            Button("advanced-compression-apply", "Desativar compressão", true, delegate
            {
                // MMAgent needs the administrator: on Windows without it the elevated copy applies it.
                Run(() => WorkRequest.InCopy(true, "Ajuste", compression.Name, compression.Id, null) ?? App.ApplyTransaction(ExtraSettings.Items(), "Ajuste", compression.Name, null, null, null, null), record =>
                {
                    // Shows the record's outcome and does not read the state again; "Ler de novo"
                    // does that.
                    state.Text = RecordText(record);
                });
            }),
            Button("advanced-compression-read", "Ler de novo", false, readCompression)));
        // Both sections read their current state when the page is built.
        readCurrent();
        readCompression();
    }

    /// <summary>Why the elevated copy's "Ajustes" record did not apply this setting, or null when it did.</summary>
    static string CopyError(Record copy, string featureId)
    {
        // The step is found by feature id. Without a step the record's overall message is
        // returned, "aplicado" means success (null), and any other status returns the step's own
        // message.
        StepResult step = copy.Steps.FirstOrDefault(s => s.Id == featureId);
        return step == null ? copy.Message : step.Status == "aplicado" ? null : step.Message;
    }

    /// <summary>A record's outcome in one line: its state, its message and the message of each step that did not apply.</summary>
    static string RecordText(Record record)
    {
        // Steps with status "aplicado" or "já configurado" are left out, so only the steps that
        // did not apply add their name and message after the record's status and message.
        return AppLanguage.T(record.Status) + ": " + AppLanguage.T(record.Message)
            + string.Concat(record.Steps.Where(s => s.Status != "aplicado" && s.Status != "já configurado").Select(s => " " + s.Name + ": " + AppLanguage.T(s.Message)));
    }

    // ---- Central de desempenho ----

    void BuildLibraryPage(DalbedexStackPanel page)
    {
        // The library entries plus one entry from ExtraSettings, appended last.
        List<PerformanceEntry> entries = ExpandedWindowsSettings.Library();
        entries.Add(ExtraSettings.Library());
        CatalogList list = Table("library-list", 300, "Dica", "Categoria", "Modo");
        foreach (PerformanceEntry e in entries)
            list.Items.Add(new ListViewItem(new[] { AppLanguage.T(e.Title), AppLanguage.T(e.Category), AppLanguage.T(e.Mode) }) { Tag = e });
        DalbedexTextBox detail = Report("library-detail", 170);
        list.SelectedIndexChanged += delegate
        {
            if (list.SelectedItems.Count == 0) return;
            PerformanceEntry e = (PerformanceEntry)list.SelectedItems[0].Tag;
            bool en = AppLanguage.Foreign;
            // The detail has four blank-line-separated sections: effect, trade-off, steps and
            // source.
            detail.Text = AppLanguage.Format(en, "O que faz: {0}", "What it does: {0}", AppLanguage.T(e.Effect)) + "\r\n\r\n"
                + AppLanguage.Format(en, "Custo: {0}", "Trade-off: {0}", AppLanguage.T(e.Tradeoff)) + "\r\n\r\n"
                + AppLanguage.Format(en, "Como fazer: {0}", "How: {0}", AppLanguage.T(e.Steps)) + "\r\n\r\n"
                + AppLanguage.Format(en, "Fonte oficial: {0}", "Official source: {0}", e.Source);
        };
        Action open = delegate
        {
            if (list.SelectedItems.Count == 0) { Toast("Escolha uma dica na lista.", false); return; }
            PerformanceEntry e = (PerformanceEntry)list.SelectedItems[0].Tag;
            // "native" entries are the catalogue's own change, applied on the high-impact page.
            if (e.Action == "native") { OpenPage("Avançado / Alto Impacto"); return; }
            OpenTarget(e.Action == "settings" ? e.Target : e.Source);
        };
        list.ItemActivate += delegate { open(); };
        page.Controls.Add(list);
        page.Controls.Add(Row("library-actions", Button("library-open", "Abrir", true, open)));
        page.Controls.Add(detail);
    }

    /// <summary>Opens an address or a Windows settings page; a failure shows ShellOpen's own text.</summary>
    void OpenTarget(string target)
    {
        // No success callback; only a failure gives a toast.
        Run(() => { ShellOpen.Open(target); return target; }, null, ex => Toast(ShellOpen.FailureText(target, ex), false));
    }

    // ---- Temas e aparência ----

    void BuildThemesPage(DalbedexStackPanel page)
    {
        CatalogList list = Table("themes-list", 460, "Atalho", "O que abre");
        // One row per tool, and its Tag keeps the tool so open can read its Target.
        foreach (WindowsTool t in ExpandedWindowsSettings.Tools())
            list.Items.Add(new ListViewItem(new[] { AppLanguage.T(t.Name), AppLanguage.T(t.Description) }) { Tag = t });
        Action open = delegate
        {
            if (list.SelectedItems.Count == 0) { Toast("Escolha um atalho na lista.", false); return; }
            OpenTarget(((WindowsTool)list.SelectedItems[0].Tag).Target);
        };
        list.ItemActivate += delegate { open(); };
        page.Controls.Add(list);
        page.Controls.Add(Row("themes-actions", Button("themes-open", "Abrir no Windows", true, open)));
    }

    // ---- O que o app mudou ----

    void BuildChangesPage(DalbedexStackPanel page)
    {
        PageText status = Note("changes-status", "Lendo o histórico…");
        CatalogList list = Table("changes-list", 380, "Quando", "O quê", "Tipo", "Situação", "Resultado");
        list.EmptyText = "Nada mudado pelo app ainda";
        Action load = delegate
        {
            Run(() => App.HistoryView().ToList(), records =>
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (Record r in records)
                {
                    DateTime when;
                    // Time is parsed as an invariant round-trip stamp and shown in local short
                    // date-time form; a time that does not parse is shown as stored.
                    string time = DateTime.TryParse(r.Time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when) ? when.ToLocalTime().ToString("g") : r.Time;
                    list.Items.Add(new ListViewItem(new[] { time, AppLanguage.T(r.Name), AppLanguage.T(r.Kind), AppLanguage.T(r.Status) + (r.Undone ? " · " + AppLanguage.T("desfeito depois") : ""), AppLanguage.T(r.Message) }) { Tag = r });
                }
                list.EndUpdate();
                // The second figure counts the records App.CanUndo accepts, which can be fewer
                // than the history total.
                status.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} mudança(s) no histórico; {1} pode(m) ser desfeita(s).", "{0} change(s) in the history; {1} can be undone.", records.Count, records.Count(App.CanUndo));
            });
        };
        Func<Record> selected = () => SelectedTag<Record>(list);
        page.Controls.Add(status);
        page.Controls.Add(list);
        page.Controls.Add(Row("changes-actions",
            Button("changes-undo-since", "Desfazer a partir desta", false, delegate
            {
                Record from = selected();
                if (from == null) { Toast("Escolha uma linha do histórico.", false); return; }
                // The selected record's Time is parsed back the same way, and everything from that
                // moment on is prepared for undo; UndoScope gets the toast and the reload as
                // callbacks.
                UndoScope(() => RestoreManager.PrepareSince(DateTime.Parse(from.Time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)), Toast, load);
            }),
            Button("changes-undo-one", "Desfazer só esta", false, delegate
            {
                Record one = selected();
                if (one == null) { Toast("Escolha uma linha do histórico.", false); return; }
                // Only the selected record's Id is prepared for undo.
                UndoScope(() => RestoreManager.PrepareRecords(new[] { one.Id }), Toast, load);
            }),
            Button("changes-undo-all", "Desfazer tudo", false, () => UndoScope(() => RestoreManager.Prepare("all", ""), Toast, load)),
            Button("changes-refresh", "Atualizar lista", false, load)));
        // The list is read each time the page is shown, so changes made on other pages appear.
        list.VisibleChanged += delegate { if (list.Visible) load(); };
    }

    // ---- Ao abrir: ajustes desfeitos fora do app ----

    /// <summary>
    /// The settings SettingsDrift found undone outside the app: asked once (the list is cleared
    /// when read) and, on yes, each goes back to the side the app had set.
    /// </summary>
    partial void StartSettings()
    {
        Run(() =>
        {
            // No drift file means nothing was undone outside the app, so nothing is asked.
            if (!File.Exists(SettingsDrift.FilePath)) return new List<SettingsDrift.Entry>();
            SettingsDrift.Report report = App.Json.Deserialize<SettingsDrift.Report>(AtomicStore.Read(SettingsDrift.FilePath));
            // The file is deleted right after it is read and before the question, so the list is
            // offered only once even if the user declines.
            File.Delete(SettingsDrift.FilePath);
            // A null report or a null list counts as empty.
            return report == null || report.Settings == null ? new List<SettingsDrift.Entry>() : report.Settings;
        }, drifted =>
        {
            // The question appears only when at least one setting drifted.
            if (drifted.Count == 0) return;
            bool en = AppLanguage.Foreign;
            Confirm("Reaplicar ajustes?", AppLanguage.Pick(en, "Estes ajustes que o app aplicou foram desfeitos fora dele (pelo Windows ou por outra pessoa):", "These settings the app applied were undone outside it (by Windows or someone else):")
                + "\r\n" + string.Join("\r\n", drifted.Select(e => "• " + AppLanguage.T(e.Name))), "Reaplicar", () => Run(() =>
            {
                // On Windows without the administrator, when one needs it, the elevated copy reapplies them, as settings Aplicar does.
                Record copy = WorkRequest.InCopy(FeatureCatalog.NeedsAdmin(string.Join(",", drifted.Select(e => e.FeatureId))), "Ajustes", "Reaplicar ajustes",
                    string.Join(",", drifted.Select(e => e.FeatureId + "=" + (e.Target ? "1" : "0"))), null);
                // Holds one "name: error" text for each setting that was not reapplied.
                var failed = new List<string>();
                foreach (SettingsDrift.Entry e in drifted)
                {
                    // The elevated copy's record gives each outcome; without a copy each setting
                    // is applied here, and a throw becomes its error while the loop continues.
                    string error = copy == null ? null : CopyError(copy, e.FeatureId);
                    if (copy == null) try { FeatureCatalog.Apply(e.FeatureId, e.Target); } catch (Exception ex) { error = ex.Message; }
                    if (error != null) failed.Add(AppLanguage.T(e.Name) + ": " + AppLanguage.T(error));
                }
                // With 4 drifted and 1 failure the toast reads "1 de 4 não reaplicado(s):"
                // followed by that failure; otherwise it reports all reapplied.
                return failed;
            }, failed => Toast(failed.Count == 0 ? AppLanguage.Format(en, "{0} ajuste(s) reaplicados e conferidos.", "{0} setting(s) reapplied and verified.", drifted.Count)
                : AppLanguage.Format(en, "{0} de {1} não reaplicado(s): {2}", "{0} of {1} not reapplied: {2}", failed.Count, drifted.Count, string.Join(" · ", failed)), failed.Count == 0)));
        });
    }

    // ---- Painel: o que o app fez por você ----

    void BuildImpactSection(DalbedexStackPanel page)
    {
        ImpactChart chart = new ImpactChart { Dock = DockStyle.None };
        PageText text = Note("dashboard-impact-text", "");
        Action load = delegate
        {
            bool en = AppLanguage.Foreign;
            // The period and the language are read on the UI thread before the worker starts.
            int period = chart.Period;
            // The summary text comes from the app history, the impact log and the benchmark
            // history, and the chart's days are the daily impact window for the chosen period
            // ending now.
            Run(() => Tuple.Create(ImpactSummary.Text(ImpactSummary.Build(App.History(), ImpactLog.Load(), Benchmark.History(), en), en),
                DailyImpact.Window(DailyImpact.Load(), DateTime.Now, period)), impact =>
            {
                text.Text = impact.Item1;
                chart.Days = impact.Item2;
                // Invalidate repaints the chart with the new days.
                chart.Invalidate();
            });
        };
        // Changing the period reloads both the text and the chart.
        chart.PeriodChanged += delegate { load(); };
        // Read each time the Painel is shown: the figures follow what was done on other pages.
        chart.VisibleChanged += delegate { if (chart.Visible) load(); };
        page.Controls.Add(chart);
        page.Controls.Add(text);
    }
}
