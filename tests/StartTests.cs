/*
 * These tests drive the program's own main window through TestUi. Each test gets a new empty data
 * folder, opens pages by clicking their menu buttons, finds controls by name, and then checks
 * titles, texts and the preference files written to that folder. Language and theme live on static
 * types, so tests that change them restore the defaults in a finally block. The tests run one at a
 * time.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelmeLix;
using Xunit;

/// <summary>The start, the menu, the quick search, the language and the preferences.</summary>
public class StartTests
{
    [Fact]
    public void WindowOpensOnPainelAndEveryPageOpensFromTheMenu()
    {
        // The window is built on preferences loaded from the empty folder. Dispose closes it and
        // deletes the folder.
        using (TestUi ui = new TestUi())
        {
            Assert.Equal("Painel", ui.Form.CurrentTitle);
            Assert.Equal("Painel", ui.Form.PageTitles.First());
            // ToList copies the titles before any page opens.
            foreach (string title in ui.Form.PageTitles.ToList())
            {
                // Open clicks the "nav-" button for the title, pumps messages and asserts that the
                // title became current.
                Control page = ui.Open(title);
                Assert.Equal(title, TestUi.Find<PageTitle>(page, "page-title").Text);
                Assert.Equal(PageGuide.Summary(title), TestUi.Find<PageText>(page, "page-summary").Text);
                // Find searches every nested control, so an error control anywhere on the page
                // fails the test.
                Assert.Empty(page.Controls.Find("page-error", true));
            }
        }
    }

    [Fact]
    public void QuickSearchRanksPagesAndOpensThePicked()
    {
        using (TestUi ui = new TestUi())
        {
            // Rank takes the query, the entries and a limit of 8 results.
            Assert.Contains("Ping dos jogos", QuickSearch.Rank("ping", ui.Form.SearchEntries(), 8).Select(e => e.Key));
            // The unaccented "memoria" must still rank "Memória" first.
            Assert.Equal("Memória", QuickSearch.Rank("memoria", ui.Form.SearchEntries(), 8).First().Key);
            // An empty query, or one with only spaces and punctuation, gives no results.
            Assert.Empty(QuickSearch.Rank("", ui.Form.SearchEntries(), 8));
            Assert.Empty(QuickSearch.Rank(" -/.", ui.Form.SearchEntries(), 8));

            ui.Form.OpenSearch();
            TextBox field = ui.Find<TextBox>("search-field");
            field.Text = "memoria";
            Assert.Equal("Memória", ui.Find<ListBox>("search-results").Items[0]);
            // A click on the first result, as the list raises it.
            TestUi.Raise(ui.Find<ListBox>("search-results"), "OnClick", System.EventArgs.Empty);
            // Picking a result opens its page and removes the search overlay.
            Assert.Equal("Memória", ui.Form.CurrentTitle);
            Assert.Empty(ui.Form.Controls.Find("search-overlay", true));
        }
    }

    [Fact]
    public void LanguagePickerSwitchesTextsAndKeepsTheChoice()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                Control page = ui.Open("Configurações");
                ComboBox picker = TestUi.Find<ComboBox>(page, "language-picker");
                // IndexOf turns the language code into the picker's index. Setting SelectedIndex
                // runs the picker's change handler, which switches the language.
                picker.SelectedIndex = AppLanguage.IndexOf("en");
                Assert.Equal("en", AppLanguage.Current);
                Assert.Equal("Language, interface size, saved profiles and tray behavior.", TestUi.Find<PageText>(page, "page-summary").Text);
                Assert.Equal("Game screen", AppLanguage.Pick(AppLanguage.Foreign, "Tela de jogo", "Game screen"));
                // The choice is written to the preference file as the quoted code.
                Assert.Contains("\"en\"", File.ReadAllText(AppLanguage.PreferencePath));

                // With false, the language changes without writing the file, so Load reads "en"
                // back.
                AppLanguage.SetLanguage("pt-BR", false);
                AppLanguage.Load();
                Assert.Equal("en", AppLanguage.Current);
            }
            finally { AppLanguage.SetLanguage("pt-BR", false); }
        }
    }

    [Fact]
    public void PreferencesChangeTheLookAndAreSaved()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                Control page = ui.Open("Configurações");
                // Index 1 of the theme chips is light mode, saved as "light".
                TestUi.Find<ChoiceChips>(page, "theme-mode").Selected = 1;
                Assert.True(Theme.Light);
                ColorSwatches accent = TestUi.Find<ColorSwatches>(page, "theme-accent");
                accent.Selected = System.Array.IndexOf(MainForm.AccentKeys, "verde");
                Assert.Equal(Theme.AccentSample("verde"), Theme.Accent);
                TestUi.Find<ChoiceChips>(page, "sounds").Selected = 1;

                // Each change was saved as it was made, so reading the file back shows all three.
                ProductPreferences saved = ProductPreferences.Load();
                Assert.Equal("light", saved.ThemeMode);
                Assert.Equal("verde", saved.AccentName);
                Assert.True(saved.Sounds);
            }
            finally { Program.ApplyLook(new ProductPreferences()); }
        }
    }

    [Fact]
    public void GameScreenShowsReadingsAndRunsTheQuickActions()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open("Modo jogo automático");
            ui.Click("gamemode-screen");
            // Single fails if the game screen opened zero times or more than once.
            GameScreen screen = Application.OpenForms.OfType<GameScreen>().Single();
            // The RAM reading arrives from background work, so the test pumps messages until it
            // shows a percentage.
            TestUi.WaitFor(() => TestUi.Find<Label>(screen, "game-screen-ram").Text.EndsWith("%"));
            Assert.Equal("Desligado", TestUi.Find<Label>(screen, "game-screen-mode").Text);
            TestUi.Find<Button>(screen, "game-screen-gamemode").PerformClick();
            Assert.True(ui.Form.Prefs.AutoGameMode);
            Assert.Equal("Ligado", TestUi.Find<Label>(screen, "game-screen-mode").Text);
            TestUi.Find<Button>(screen, "game-screen-close").PerformClick();
            // The close is handled only after messages are pumped.
            Application.DoEvents();
            Assert.Empty(Application.OpenForms.OfType<GameScreen>());
        }
    }

    [Fact]
    public void HelpListsEveryPageAndOpensThePicked()
    {
        using (TestUi ui = new TestUi())
        {
            ListView list = TestUi.Find<ListView>(ui.Open("Ajuda"), "help-pages");
            // Each item's Tag holds a page title, and the help list must follow the menu order.
            Assert.Equal(ui.Form.PageTitles, list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag));
            list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == "Temperaturas").Selected = true;
            ui.Click("help-open");
            Assert.Equal("Temperaturas", ui.Form.CurrentTitle);
        }
    }

    [Fact]
    public void BrokenPreferencesFileLoadsAsDefaults()
    {
        // Passing false sets up only the data folder, with no window.
        using (new TestUi(false))
        {
            // A value of 0 days makes Load reject the whole file, so "verde" is dropped and the
            // default "roxo" is used.
            File.WriteAllText(ProductPreferences.FilePath, "{\"CleanupAgeDays\": 0, \"AccentName\": \"verde\"}");
            Assert.Equal("roxo", ProductPreferences.Load().AccentName);
            File.WriteAllText(ProductPreferences.FilePath, "not json");
            // Text that does not parse also loads as defaults, with 7 days.
            Assert.Equal(7, ProductPreferences.Load().CleanupAgeDays);
        }
    }
}
