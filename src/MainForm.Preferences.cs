/*
 * Builds the Configurações and Ajuda pages, which AddPreferencePages registers with their builder
 * methods. The preferences builder creates controls from the current Prefs values, and their
 * change handlers write back to Prefs. Theme and accent changes then go through LookChanged to
 * reapply the look and save, while the sounds choice saves directly. Sections added through
 * AddPreferenceSection are appended at the end of the page, so they only show if they were
 * registered before the page is built.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BelmeLix;

/// <summary>A página Configurações: idioma, tema, cor de destaque e sons do app.</summary>
internal sealed partial class MainForm
{
    /// <summary>Accent keys in the order the swatches show them.</summary>
    internal static readonly string[] AccentKeys = { "azul", "roxo", "verde", "vermelho", "laranja", "rosa", "windows" };

    /// <summary>
    /// Builders run in the order they were added, each time the Configurações page is built.
    /// </summary>
    readonly List<Action<DalbedexStackPanel>> preferenceSections = new List<Action<DalbedexStackPanel>>();

    /// <summary>Other areas add their parts of the Configurações page (hotkeys, settings file…) here.</summary>
    internal void AddPreferenceSection(Action<DalbedexStackPanel> build) { preferenceSections.Add(build); }

    partial void AddPreferencePages()
    {
        AddPage("Configurações", DalbedexIcon.Palette, BuildPreferencesPage);
        AddPage("Ajuda", DalbedexIcon.Info, BuildHelpPage);
    }

    /// <summary>Ajuda: every page with its help text, in menu order; "Abrir" goes to the page picked.</summary>
    void BuildHelpPage(DalbedexStackPanel page)
    {
        CatalogList list = Table("help-pages", 520, "Página", "O que faz");
        list.Columns[0].Width = 220;
        list.Columns[1].Width = 760;
        foreach (string title in PageTitles)
            list.Items.Add(new ListViewItem(new[] { title, PageGuide.Summary(title) ?? "" }) { Tag = title });
        // Shared by double-click and the Abrir button, and does nothing when no row is selected.
        Action open = delegate { if (list.SelectedItems.Count > 0) OpenPage((string)list.SelectedItems[0].Tag); };
        list.DoubleClick += delegate { open(); };
        page.Controls.Add(list);
        page.Controls.Add(Row("help-actions", Button("help-open", "Abrir", true, open)));
    }

    void BuildPreferencesPage(DalbedexStackPanel page)
    {
        page.Controls.Add(Heading("Idioma"));
        page.Controls.Add(AppLanguage.CreateLanguagePicker(null));

        page.Controls.Add(Heading("Aparência"));
        ChoiceChips mode = new ChoiceChips("Escuro", "Claro") { Name = "theme-mode" };
        // Any effective mode other than "light" selects the Escuro chip.
        mode.Selected = Prefs.EffectiveThemeMode == "light" ? 1 : 0;
        mode.SelectedChanged += delegate
        {
            Prefs.ThemeMode = mode.Selected == 1 ? "light" : "dark";
            // Both fields are set so that ThemeMode and LightTheme stay in step.
            Prefs.LightTheme = mode.Selected == 1;
            LookChanged();
        };
        page.Controls.Add(Row("theme-mode-row", mode));

        ColorSwatches accent = new ColorSwatches(AccentKeys) { Name = "theme-accent" };
        // An unknown accent name gives an IndexOf of -1, which Math.Max turns into 0, so "azul" is
        // selected.
        accent.Selected = Math.Max(0, Array.IndexOf(AccentKeys, Prefs.AccentName));
        accent.SelectedChanged += delegate
        {
            Prefs.AccentName = AccentKeys[accent.Selected];
            LookChanged();
        };
        page.Controls.Add(Row("theme-accent-row", accent));
        page.Controls.Add(Note("theme-note", "O tema novo já vale para o que for desenhado agora; reinicie o app para aplicar em todas as telas."));
        page.Controls.Add(Row("theme-restart-row", Button("settings-restart", "Reiniciar o app", false, delegate { Application.Restart(); })));

        page.Controls.Add(Heading("Sons"));
        ChoiceChips sounds = new ChoiceChips("Sem som", "Com som") { Name = "sounds" };
        sounds.Selected = Prefs.Sounds ? 1 : 0;
        sounds.SelectedChanged += delegate
        {
            Prefs.Sounds = sounds.Selected == 1;
            SavePreferences();
            // Gets the new value, so switching to Sem som passes false.
            SoftSounds.Play(Prefs.Sounds);
        };
        page.Controls.Add(Row("sounds-row", sounds));

        foreach (Action<DalbedexStackPanel> section in preferenceSections) section(page);
    }

    /// <summary>Applies the look the preferences now hold, repaints and saves.</summary>
    void LookChanged()
    {
        // ApplyLook runs first so that Theme.Bg is read after the update, and Invalidate(true)
        // also repaints child controls.
        Program.ApplyLook(Prefs);
        BackColor = Theme.Bg;
        Invalidate(true);
        SavePreferences();
    }
}
