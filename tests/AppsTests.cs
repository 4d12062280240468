/*
 * Tests for the program-management pages. They register entries under the current user's Uninstall
 * key in Mono's registry, open pages in a TestUi window, click named controls and compare the
 * resulting texts, rows and saved preferences. Static parsers and planners are checked directly
 * with table cases: uninstall commands, signed update manifests, package tables, scan arguments
 * and process classification. Keys, files and processes that a test creates are removed in its
 * finally block. The update test that sets UpdateCheck.TestConfig clears it there as well, so no
 * test's state reaches the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;
using Microsoft.Win32;
using Xunit;

/// <summary>Installed programs, winget, components, Windows features, drivers, Defender, suspicious programs, updates and release notes.</summary>
public class AppsTests
{
    /// <summary>
    /// Relative path of the per-program uninstall entries; Register, Unregister and the uninstall
    /// test append a key name to it under the current user's hive.
    /// </summary>
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>Registers a sample program for this account in Mono's registry; returns its key name.</summary>
    static string Register(string name, string uninstall, Action<RegistryKey> more = null)
    {
        // A fresh GUID in the key name keeps each call's entry apart from real programs and from
        // other tests, and gives Unregister an exact name to delete.
        string key = "belmelix-test-" + Guid.NewGuid().ToString("N");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall + key))
        {
            k.SetValue("DisplayName", name);
            k.SetValue("UninstallString", uninstall);
            // The optional callback adds extra values while the key is still open, before the
            // using block disposes it.
            if (more != null) more(k);
        }
        return key;
    }

    /// <summary>
    /// Deletes each key with its whole subtree; false as the second argument makes a key that is
    /// already gone, such as one an uninstaller removed itself, no error, so cleanup in finally
    /// still reaches every key.
    /// </summary>
    static void Unregister(params string[] keys)
    {
        foreach (string key in keys) Registry.CurrentUser.DeleteSubKeyTree(Uninstall + key, false);
    }

    /// <summary>
    /// Returns the first row whose first column equals the text, or null when none does, which lets
    /// tests assert that a program left the list or never appeared.
    /// </summary>
    static ListViewItem Row(CatalogList list, string first) { return list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == first); }

    // ---- Programas instalados ---------------------------------------------------------------

    [Fact]
    public void InstalledProgramsListSampleKeysWithPublisherSizeAndDateAndSearch()
    {
        // Publisher, version, size and install date fill the row's other columns; the expected row
        // runs the same 2048 through Uninstallers.SizeText and the yyyyMMdd value through the
        // culture's short date format.
        string shown = Register("Programa de Teste Zeta", "/bin/true", k =>
        {
            k.SetValue("Publisher", "Editora Teste");
            k.SetValue("DisplayVersion", "1.2.3");
            k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            k.SetValue("InstallDate", "20240131");
        });
        // SystemComponent stored as the DWORD 1 keeps this entry off the list, which the
        // Assert.Null below checks.
        string hidden = Register("Componente Oculto Zeta", "/bin/true", k => k.SetValue("SystemComponent", 1, RegistryValueKind.DWord));
        try
        {
            using (TestUi ui = new TestUi())
            {
                Control page = ui.Open("Programas instalados");
                // Wait lets the page finish reading the registry before the list is searched.
                ui.Wait();
                CatalogList list = TestUi.Find<CatalogList>(page, "programs-list");
                ListViewItem row = Row(list, "Programa de Teste Zeta");
                Assert.NotNull(row);
                // Columns are compared in order: name, publisher, version, formatted size, and
                // short date in AppLanguage.Culture.
                Assert.Equal(new[] { "Programa de Teste Zeta", "Editora Teste", "1.2.3", Uninstallers.SizeText(2048), new DateTime(2024, 1, 31).ToString("d", AppLanguage.Culture) },
                    row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
                Assert.Null(Row(list, "Componente Oculto Zeta"));

                // The two search words come from different columns, zeta from the name and editora
                // from the publisher, and differ in case from them, yet the row still matches and
                // the status counts one result.
                TestUi.Find<DalbedexTextBox>(page, "programs-search").Text = "zeta editora";
                Assert.Equal(new[] { "Programa de Teste Zeta" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                Assert.Contains("1 na busca", TestUi.Find<PageText>(page, "programs-status").Text);
            }
        }
        finally { Unregister(shown, hidden); }
    }

    [Fact]
    public void UninstallRunsTheProgramsOwnCommandAndReadsTheListAgain()
    {
        // The marker file is created only when the registered command really runs, so its
        // existence proves the uninstaller was launched.
        string marker = Path.Combine(Path.GetTempPath(), "belmelix-uninstalled-" + Guid.NewGuid().ToString("N"));
        string key = "belmelix-test-" + Guid.NewGuid().ToString("N");
        // The sample uninstaller leaves a mark and removes its own entry, as a real one does
        // (Mono keeps each registry key as a folder, with lowercased names).
        string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono", "registry", "CurrentUser", (Uninstall + key).ToLowerInvariant().Replace('\\', '/'));
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall + key))
        {
            k.SetValue("DisplayName", "Programa Desinstalavel Zeta");
            // Running through /bin/sh lets one UninstallString both touch the marker and delete
            // the key's folder, so the list read afterwards no longer has the entry.
            k.SetValue("UninstallString", "/bin/sh -c \"touch " + marker + "; rm -rf " + folder + "\"");
        }
        try
        {
            // Confirms the derived folder path is right before the test relies on its deletion.
            Assert.True(Directory.Exists(folder));
            using (TestUi ui = new TestUi())
            {
                Control page = ui.Open("Programas instalados");
                ui.Wait();
                CatalogList list = TestUi.Find<CatalogList>(page, "programs-list");
                Row(list, "Programa Desinstalavel Zeta").Selected = true;
                ui.Click("programs-uninstall");
                // The confirmation names the program before anything runs; only confirm-ok
                // launches the command.
                Assert.Contains("Programa Desinstalavel Zeta", ui.Find<Control>("confirm-text").Text);
                ui.Click("confirm-ok");
                Assert.True(File.Exists(marker));
                Assert.Equal("Programa desinstalado.", ui.ToastText());
                // The list is read again after uninstalling, so the entry whose registry folder
                // was removed is gone.
                Assert.Null(Row(list, "Programa Desinstalavel Zeta"));
            }
        }
        finally { Unregister(key); File.Delete(marker); }
    }

    [Fact]
    public void TheAppItselfIsNotUninstalledFromItsOwnListUnderEitherBrandName()
    {
        string marker = Path.Combine(Path.GetTempPath(), "belmelix-self-" + Guid.NewGuid().ToString("N"));
        // Two names the app itself can carry; each registered command would create the marker if
        // it were run.
        string[] names = { "BelmeLix 9", "Dalbedex Otimizador 8" };
        string[] keys = names.Select(n => Register(n, "/bin/sh -c \"touch " + marker + "\"")).ToArray();
        try
        {
            using (TestUi ui = new TestUi())
            {
                Control page = ui.Open("Programas instalados");
                ui.Wait();
                CatalogList list = TestUi.Find<CatalogList>(page, "programs-list");
                foreach (string name in names)
                {
                    // Clearing the selection first makes each click act on one name alone.
                    list.SelectedItems.Clear();
                    Row(list, name).Selected = true;
                    ui.Click("programs-uninstall");
                    Assert.Equal("O BelmeLix não se desinstala pela própria lista: use Aplicativos instalados do Windows.", ui.ToastText());
                    // No confirmation overlay opens for the app's own entries, and the marker
                    // check after the loop shows that neither command ran.
                    Assert.Empty(ui.Form.Controls.Find("confirm-overlay", true));
                }
                Assert.False(File.Exists(marker));
            }
        }
        finally { Unregister(keys); }
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", "C:\\Program Files\\App\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\App\\uninstall.exe --remove", "C:\\Program Files\\App\\uninstall.exe", "--remove")]
    [InlineData("MsiExec.exe /I{12345678-1234-1234-1234-123456789ABC}", "msiexec.exe", "/X{12345678-1234-1234-1234-123456789ABC}")]
    [InlineData("msiexec.exe /X{nao-e-guid}", null, null)]
    [InlineData("\"C:\\sem fim\\app.exe", null, null)]
    public void CommandSplitsTheRegisteredUninstaller(string registered, string exe, string args)
    {
        // Command returns the executable and its arguments as a pair, or null when the string is
        // refused. The cases expect a quoted path to lose its quotes and an unquoted path with
        // spaces to split after .exe. An msiexec /I call should come back as lower-case
        // msiexec.exe with /X, while an msiexec call without a GUID or a string with an unclosed
        // quote is refused.
        Tuple<string, string> command = Uninstallers.Command(registered);
        Assert.Equal(exe, command == null ? null : command.Item1);
        Assert.Equal(args, command == null ? null : command.Item2);
    }

    [Theory]
    [InlineData("SystemComponent", 1, false)]
    [InlineData("SystemComponent", "1", true)]
    [InlineData("ParentKeyName", "Office", false)]
    [InlineData("ReleaseType", "Security Update", false)]
    [InlineData("UninstallString", " ", false)]
    public void FromValuesLeavesOutWhatIsNotAProgram(string name, object value, bool listed)
    {
        // Starts from values that make a listed program, then each case overrides or adds one
        // value; the lookup handed to FromValues returns null for names absent from the
        // dictionary.
        Dictionary<string, object> values = new Dictionary<string, object> { { "DisplayName", "App" }, { "UninstallString", "app.exe /u" } };
        values[name] = value;
        InstalledProgram p = Uninstallers.FromValues("app", "conta atual", true, n => values.ContainsKey(n) ? values[n] : null);
        // SystemComponent hides the entry only as the number 1, not as the string "1"; a
        // ParentKeyName, a Security Update release type or a blank uninstall command each keep it
        // off the list.
        Assert.Equal(listed, p != null);
    }

    [Theory]
    [InlineData(-1, true, "Cancelado: o pedido de permissão do Windows foi recusado.")]
    [InlineData(1602, false, "Programa desinstalado.")]
    [InlineData(1602, true, "Cancelado no desinstalador.")]
    [InlineData(3010, true, "Desinstalado; o Windows pede reiniciar para terminar.")]
    public void ResultTextLetsTheListDecideBeforeTheExitCode(int code, bool stillThere, string text)
    {
        // The list state is weighed before the code: 1602 with the program gone still reads as
        // uninstalled, 1602 with it still present as cancelled, -1 as a refused permission prompt,
        // and 3010 as done but needing a restart.
        Assert.Equal(text, Uninstallers.ResultText(code, stillThere));
    }

    // ---- Atualizações ---------------------------------------------------------------------

    static string Manifest(RSA key, string version, string url, string sha, bool tamper = false)
    {
        // Builds a manifest the way UpdateCheck.Parse expects. The JSON fields are signed with
        // RSA, SHA-256 and PKCS#1 v1.5 padding. The signed bytes and the signature are then both
        // base64url-encoded into an outer object with the format tag.
        string data = App.Json.Serialize(new Dictionary<string, object> { { "versao", version }, { "url", url }, { "sha256", sha }, { "notas", "Notas da versão" } });
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping the lowest bit of the first signature byte makes verification fail while the
        // data stays readable.
        if (tamper) signature[0] ^= 1;
        return App.Json.Serialize(new Dictionary<string, object> { { "formato", UpdateCheck.Format }, { "dados", SignedPayload.ToBase64Url(bytes) }, { "assinatura", SignedPayload.ToBase64Url(signature) } });
    }

    /// <summary>
    /// Sixty-four hex digits, the length of a SHA-256 digest written in hex, so the sha256 field
    /// has the expected form.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void WithoutAnUpdateConfigTheCheckIsOff()
    {
        using (TestUi ui = new TestUi())
        {
            // With no update settings, Configured is false and Latest gives null; the page shows
            // the check as switched off with both buttons disabled.
            Assert.False(UpdateCheck.Configured);
            Assert.Null(UpdateCheck.Latest());
            Control page = ui.Open("Atualizações");
            Assert.Contains("desligada", TestUi.Find<PageText>(page, "updates-state").Text);
            Assert.False(TestUi.Find<Button>(page, "updates-check").Enabled);
            Assert.False(TestUi.Find<Button>(page, "updates-install").Enabled);
        }
    }

    [Fact]
    public void SignedManifestDecidesNewerOrNotNewer()
    {
        using (RSA key = new RSACryptoServiceProvider(2048))
        {
            // Parse receives only the public half of the key, as XML, to verify the signature.
            string pub = key.ToXmlString(false);
            ReleaseInfo newer = UpdateCheck.Parse(Manifest(key, "9.1.0", "https://example.com/BelmeLix.exe", Sha), pub);
            Assert.Equal("9.1.0", newer.Version);
            Assert.True(newer.Signed);
            // Next announces a newer release unless the fifth argument is true, which makes it
            // download. The same version passed as the sixth argument turns the download back into
            // an announcement. Passed as the third or fourth argument, it stops any action.
            Assert.Equal(OpenUpdateStep.Announce, OpenUpdatePlan.Next(newer, "9.0.0", null, null, false, null));
            Assert.Equal(OpenUpdateStep.Download, OpenUpdatePlan.Next(newer, "9.0.0", null, null, true, null));
            Assert.Equal(OpenUpdateStep.Announce, OpenUpdatePlan.Next(newer, "9.0.0", null, null, true, "9.1.0"));
            Assert.Equal(OpenUpdateStep.Nothing, OpenUpdatePlan.Next(newer, "9.0.0", "9.1.0", null, true, null));
            Assert.Equal(OpenUpdateStep.Nothing, OpenUpdatePlan.Next(newer, "9.0.0", null, "9.1.0", true, null));
            Assert.Contains("Versão 9.1.0 disponível (você tem 9.0.0)", OpenUpdatePlan.Text(false, newer, "9.0.0", false));

            ReleaseInfo same = UpdateCheck.Parse(Manifest(key, "9.0.0", "https://example.com/BelmeLix.exe", Sha), pub);
            // A release equal to the current version leads to nothing. IsNewer treats 9.0 as equal
            // to 9.0.0, while a leading v and a -beta suffix do not stop 9.0.1 from counting as
            // newer.
            Assert.Equal(OpenUpdateStep.Nothing, OpenUpdatePlan.Next(same, "9.0.0", null, null, true, null));
            Assert.False(UpdateCheck.IsNewer("9.0", "9.0.0"));
            Assert.True(UpdateCheck.IsNewer("v9.0.1-beta", "9.0.0"));
        }
    }

    [Theory]
    [InlineData(2048, "9.1.0", "https://example.com/BelmeLix.exe", true, "assinatura válida")]
    [InlineData(1024, "9.1.0", "https://example.com/BelmeLix.exe", false, "assinatura válida")]
    [InlineData(2048, "9.1.0", "http://example.com/BelmeLix.exe", false, "incompleto")]
    [InlineData(2048, "9.1.x", "https://example.com/BelmeLix.exe", false, "incompleto")]
    [InlineData(2048, "9.1.0", "https://user@example.com/BelmeLix.exe", false, "incompleto")]
    public void BadKeySignatureUrlOrVersionIsRefused(int bits, string version, string url, bool tamper, string problem)
    {
        using (RSA key = new RSACryptoServiceProvider(bits))
        {
            // Parse returns null in every case and leaves the reason in LastProblem. A 1024-bit
            // key fails the signature check just like a tampered signature. A plain-http link, a
            // non-numeric version or a link with user info make the manifest incomplete.
            Assert.Null(UpdateCheck.Parse(Manifest(key, version, url, Sha, tamper), key.ToXmlString(false)));
            Assert.Contains(problem, UpdateCheck.LastProblem);
        }
    }

    [Fact]
    public void UpdatesPageRefusesAManifestServedWithoutHttps()
    {
        int port;
        // Binding to port 0 lets the system pick a free port; the probe stops at once so
        // HttpListener can take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using (RSA key = new RSACryptoServiceProvider(2048))
        using (HttpListener server = new HttpListener())
        {
            string manifest = Manifest(key, "9.1.0", "https://example.com/BelmeLix.exe", Sha);
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Serves one request on a pool thread with the signed manifest as the body; exceptions
            // are swallowed because disposing the listener at the end makes a pending GetContext
            // throw.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    HttpListenerContext c = server.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(manifest);
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
                catch { }
            });
            using (TestUi ui = new TestUi())
            {
                try
                {
                    // Points the check at the local http address with a valid signing key, so the
                    // refusal can come only from the address scheme; the finally clears TestConfig
                    // for later tests.
                    UpdateCheck.TestConfig = new UpdateCheck.Settings { Manifesto = "http://127.0.0.1:" + port + "/versoes.json", ChavePublica = key.ToXmlString(false) };
                    Control page = ui.Open("Atualizações");
                    ui.Click("updates-check");
                    // The page reports the address without https and keeps install disabled.
                    Assert.Equal("Não foi possível procurar versão nova: O arquivo de versões foi redirecionado para um endereço sem https.",
                        TestUi.Find<PageText>(page, "updates-state").Text);
                    Assert.False(TestUi.Find<Button>(page, "updates-install").Enabled);
                }
                finally { UpdateCheck.TestConfig = null; }
            }
        }
    }

    // ---- Novidades --------------------------------------------------------------------------

    [Theory]
    [InlineData(null, false)]
    [InlineData("9.0.0", false)]
    [InlineData("8.11.0", true)]
    [InlineData("9.0", true)]
    public void PendingNotesAreThoseOfTheCurrentVersionOnceAfterAnotherWasSeen(string lastSeen, bool shown)
    {
        // Pending returns the current version's notes only after a different version was seen.
        // Null, meaning nothing seen yet, and 9.0.0 itself give null. 8.11.0 brings the notes, and
        // so does 9.0, even though IsNewer treats 9.0 as equal to 9.0.0.
        string[] notes = WhatsNew.Pending(lastSeen, "9.0.0", false);
        Assert.Equal(shown ? WhatsNew.For("9.0.0", false) : null, notes);
    }

    [Fact]
    public void StartAfterAnUpdateShowsTheNotesOnceAndAboutListsEveryVersion()
    {
        using (TestUi ui = new TestUi(false))
        {
            // Stores an older last-seen version before the window opens, as after an update.
            ProductPreferences old = new ProductPreferences { LastVersionSeen = "8.11.0" };
            old.Save();
            ui.Show(ProductPreferences.Load());
            // The start toast leads with the first note of the new version, and the stored
            // last-seen version moves to 9.0.0, so Pending gives nothing on the next start.
            Assert.StartsWith("Atualizado para a versão 9.0.0. " + WhatsNew.Notes["9.0.0"][0], ui.ToastText());
            Assert.Equal("9.0.0", ProductPreferences.Load().LastVersionSeen);

            Control page = ui.Form.OpenPage("Sobre");
            Assert.StartsWith("• " + WhatsNew.Notes["9.0.0"][0], TestUi.Find<DalbedexTextBox>(page, "about-notes").Text);
            string history = TestUi.Find<DalbedexTextBox>(page, "about-history").Text;
            // The history lists versions newest first, checked by the positions of three headings.
            Assert.True(history.IndexOf("Versão 8.11.0") < history.IndexOf("Versão 8.2.0") && history.IndexOf("Versão 8.2.0") < history.IndexOf("Versão 7.9.0"));
        }
    }

    // ---- WinGet ---------------------------------------------------------------------------

    [Fact]
    public void UpgradeAppsShowsWingetsOwnAnswer()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Atualizar apps");
            ui.Wait();
            // Without the package tool on this machine, the page shows its install hint and
            // disables upgrading everything.
            Assert.Equal("WinGet não encontrado. Instale ou atualize o Instalador de Aplicativos pela Microsoft Store.", TestUi.Find<PageText>(page, "winget-upgrade-state").Text);
            Assert.False(TestUi.Find<Button>(page, "winget-upgrade-everything").Enabled);
        }
    }

    [Fact]
    public void InstallAppsRunsTheCheckedOnesThroughWingetAndRecordsTheRun()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Instalar apps");
            // Checks one catalog row, applies and confirms; the report line starts with that
            // package's tool-not-found error.
            Row(TestUi.Find<CatalogList>(page, "winget-catalog"), "Google Chrome").Checked = true;
            ui.Click("winget-install-apply");
            ui.Click("confirm-ok");
            Assert.StartsWith("Google Chrome: Ferramenta do Windows não encontrada: ", TestUi.Find<DalbedexTextBox>(page, "winget-install-report").Text);
            // The run is logged once as completed even though its only package failed: the failure
            // lives in the report, not in the run's status.
            Record run = App.History().Single(r => r.Name == "Instalar apps (WinGet)");
            Assert.Equal("concluída", run.Status);
        }
    }

    [Fact]
    public void ParseUpgradesReadsTheTableByItsColumns()
    {
        // Spinner frames separated by bare carriage returns come before the header, and a summary
        // line comes last; neither becomes a package.
        string output = "   -\r   \\\rName                    Id                  Version   Available  Source\r\n"
            + "--------------------------------------------------------------------------\r\n"
            + "Google Chrome           Google.Chrome       120.0.1   121.0.2    winget\r\n"
            + "Visual C++ 2015  Microsoft.VCRedist.2015+.x64  < 14.0  14.38.33130.0  winget\r\n"
            + "2 upgrades available.\r\n";
        List<WingetPackage> packages = WingetManager.ParseUpgrades(output);
        // The second row does not line up under the header's columns, yet each field comes out
        // whole, including the version "< 14.0" with its space and the id with a plus sign.
        Assert.Equal(new[] { "Google Chrome|Google.Chrome|120.0.1|121.0.2|winget", "Visual C++ 2015|Microsoft.VCRedist.2015+.x64|< 14.0|14.38.33130.0|winget" },
            packages.Select(p => p.Name + "|" + p.Id + "|" + p.Current + "|" + p.Available + "|" + p.Source).ToArray());
    }

    // ---- Componentes ----------------------------------------------------------------------

    [Fact]
    public void ComponentsShowDetectedStatesAndInstallNeedsWindows()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Componentes");
            ui.Wait();
            CatalogList list = TestUi.Find<CatalogList>(page, "runtimes-list");
            // Every known runtime gets a row, and each row's Tag carries its RuntimeComponent.
            Assert.Equal(Runtimes.All.Count, list.Items.Count);
            ListViewItem vc = list.Items.Cast<ListViewItem>().Single(i => ((RuntimeComponent)i.Tag).Id == "vc14-x64");
            // A missing runtime shows Runtimes.Missing in the third column and starts checked,
            // while netfx48 starts unchecked.
            Assert.Equal(Runtimes.Missing, vc.SubItems[2].Text);
            Assert.True(vc.Checked);
            Assert.False(list.Items.Cast<ListViewItem>().Single(i => ((RuntimeComponent)i.Tag).Id == "netfx48").Checked);
            ui.Click("runtimes-install");
            // Installing off Windows writes only the platform refusal to the log.
            Assert.Equal("Disponível só no Windows.", TestUi.Find<DalbedexTextBox>(page, "runtimes-log").Text);
        }
    }

    [Theory]
    [InlineData(0, "instalado", true)]
    [InlineData(3010, "instalado · reinicie o PC para concluir", true)]
    [InlineData(1638, "já tinha versão igual ou mais nova", true)]
    [InlineData(1602, "cancelado", false)]
    [InlineData(5, "falhou (código 5)", false)]
    public void RuntimeExitCodesAreExplained(int code, string outcome, bool success)
    {
        // Outcome turns an installer exit code into text, and Succeeded decides success. 0, 3010
        // and 1638 count as success, 1602 as a cancel, and another code such as 5 as a failure
        // that shows its number.
        Assert.Equal(outcome, Runtimes.Outcome(code));
        Assert.Equal(success, Runtimes.Succeeded(code));
    }

    [Fact]
    public void RuntimeSelectionFollowsTheListAndRefusesWhatIsNotInstallable()
    {
        // ParseIds accepts a comma list with spaces and returns it in catalog order, so directx9,
        // given first, comes second; a repeated id, netfx48 or an id in the wrong case each throw
        // ArgumentException.
        Assert.Equal(new[] { "vc14-x64", "directx9" }, Runtimes.ParseIds("directx9, vc14-x64"));
        Assert.Throws<ArgumentException>(() => Runtimes.ParseIds("vc14-x64,vc14-x64"));
        Assert.Throws<ArgumentException>(() => Runtimes.ParseIds("netfx48"));
        Assert.Throws<ArgumentException>(() => Runtimes.ParseIds("VC14-x64"));
    }

    // ---- Recursos do Windows --------------------------------------------------------------

    [Fact]
    public void WindowsFeaturesIsTheCataloguePanelOfItsFeatures()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Recursos do Windows");
            ui.Wait();
            // Only catalog features whose Category is this panel's are expected, and each row's
            // status must begin with that feature's own detected label.
            List<FeatureDefinition> features = FeatureCatalog.All().Where(f => f.Category == WindowsFeatures.Panel).ToList();
            Assert.True(features.Count >= 19);
            foreach (FeatureDefinition f in features)
                Assert.StartsWith(f.Detect().Label, TestUi.Find<DalbedexSettingRow>(page, "features-setting-" + f.FeatureId).StatusText);
            Assert.Equal(features.Count + " ajuste(s) lidos neste PC.", TestUi.Find<PageText>(page, "features-status").Text);
            // Availability for a feature entry gives the Windows-only text off Windows.
            Assert.Equal("Disponível só no Windows.", WindowsFeatures.Availability("feature|NetFx3"));
        }
    }

    // ---- Drivers --------------------------------------------------------------------------

    [Fact]
    public void DriversShowTheReadingsAndTheWeeklyCheckIsSwitchedOnThere()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Drivers");
            ui.Wait();
            // Off Windows, the video driver reading fails with a no-adapter message, and the
            // vendor driver reading with the Windows-only text.
            string gpu = TestUi.Find<DalbedexTextBox>(page, "drivers-gpu").Text;
            Assert.StartsWith("Não foi possível ler o driver de vídeo: ", gpu);
            Assert.EndsWith("Nenhuma placa de vídeo foi identificada.", gpu);
            Assert.StartsWith("Não foi possível ler os drivers do Windows: Este recurso só funciona no Windows.", TestUi.Find<PageText>(page, "drivers-vendor-state").Text);

            Assert.False(ui.Form.Prefs.DriverCheck);
            // Choosing the second chip turns the weekly check on and saves it; the last-check time
            // saved with it is recent enough that Due reports nothing pending right away.
            TestUi.Find<ChoiceChips>(page, "drivers-watch").Selected = 1;
            ui.Wait();
            ProductPreferences saved = ProductPreferences.Load();
            Assert.True(saved.DriverCheck);
            Assert.False(DriverWatch.Due(saved.DriverWatchLast, DateTime.UtcNow));
        }
    }

    [Theory]
    [InlineData(179, false)]
    [InlineData(180, true)]
    public void OldGraphicsDriverIsWorthCheckingFrom180Days(int days, bool stale)
    {
        // A fixed now makes the age exact. At 179 days no finding carries the vendor's official
        // download link, and at 180 days one does. In both cases the first finding names the
        // adapter and driver version.
        DateTime now = new DateTime(2025, 6, 1);
        GpuDriverReport report = new GpuDriverReport();
        report.Adapters.Add(new GpuDriverInfo { Name = "NVIDIA GeForce RTX 3060", Version = "31.0.15.3623", Date = now.AddDays(-days), Vendor = "NVIDIA" });
        List<string> findings = GpuDriver.Findings(report, now, false);
        Assert.StartsWith("NVIDIA GeForce RTX 3060 · driver 31.0.15.3623 · ", findings[0]);
        Assert.Equal(stale, findings.Any(f => f.Contains(GpuDriver.OfficialUrl("NVIDIA"))));
        // Day 31 of month 02 does not exist, so ParseWmiDate returns null.
        Assert.Null(GpuDriver.ParseWmiDate("20230231000000.000000-000"));
    }

    // ---- Remoção de vírus -----------------------------------------------------------------

    [Fact]
    public void VirusRemovalShowsDefendersOwnAnswers()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Remoção de vírus");
            ui.Wait();
            // Without the antivirus command-line tool, the status and threat readings start with
            // their failure prefixes, a quick scan logs that the tool is absent, and a Unix folder
            // path is rejected as invalid.
            Assert.StartsWith("O Microsoft Defender não respondeu: ", TestUi.Find<PageText>(page, "virus-state").Text);
            Assert.StartsWith("Não foi possível ler as ameaças: ", TestUi.Find<PageText>(page, "virus-threats-state").Text);
            ui.Click("virus-quick");
            Assert.Equal("O Microsoft Defender (MpCmdRun.exe) não foi encontrado neste Windows.", TestUi.Find<DalbedexTextBox>(page, "virus-log").Text);
            TestUi.Find<DalbedexTextBox>(page, "virus-folder-path").Text = "/tmp";
            ui.Click("virus-folder");
            Assert.Equal("Pasta inválida.", ui.ToastText());
            // The virus-second list holds eight rows.
            Assert.Equal(8, TestUi.Find<CatalogList>(page, "virus-second").Items.Count);
        }
    }

    [Theory]
    [InlineData("rapida", null, "-Scan -ScanType 1")]
    [InlineData("completa", null, "-Scan -ScanType 2")]
    [InlineData("pasta", "D:\\Jogos\\", "-Scan -ScanType 3 -File \"D:\\Jogos\"")]
    [InlineData("pasta", "C:\\", "-Scan -ScanType 3 -File \"C:\\\\\"")]
    [InlineData("pasta", "\\\\servidor\\pasta", "-Scan -ScanType 3 -File \"\\\\servidor\\pasta\"")]
    [InlineData("pasta", "Jogos", null)]
    [InlineData("pasta", "C:\\a\" -x", null)]
    public void ScanArgumentsAcceptOnlyCheckedFolders(string kind, string folder, string arguments)
    {
        // ScanArguments maps quick, full and folder scans to ScanType 1, 2 and 3. A folder loses
        // its trailing backslash, except a drive root, whose backslash is doubled so it does not
        // escape the closing quote. Network paths pass, while a relative path or one containing a
        // quote throws ArgumentException.
        if (arguments == null) Assert.Throws<ArgumentException>(() => VirusRemoval.ScanArguments(kind, folder));
        else Assert.Equal(arguments, VirusRemoval.ScanArguments(kind, folder));
    }

    // ---- Programas suspeitos --------------------------------------------------------------

    [Fact]
    public void SuspectScanFlagsSampleFileAndProcessByItsRules()
    {
        // A file in the temp folder with a cheat word in its name and a running copy of sleep
        // named as a booster give one item from each of the scan's two sources.
        string file = Path.Combine(Path.GetTempPath(), "aimbot-teste-" + Guid.NewGuid().ToString("N") + ".exe");
        string folder = Path.Combine(Path.GetTempPath(), "belmelix-suspect-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(file, "x");
        Directory.CreateDirectory(folder);
        Process booster = TestUi.StartSleep(Path.Combine(folder, "fpsbooster"), 60);
        try
        {
            using (TestUi ui = new TestUi())
            {
                Control page = ui.Open("Programas suspeitos");
                ui.Click("suspect-scan");
                CatalogList list = TestUi.Find<CatalogList>(page, "suspect-list");
                ListViewItem cheat = Row(list, Path.GetFileName(file));
                // The file rule gives level 2 with a text naming the word and the folder, while
                // the unsigned running booster gets level 1.
                Assert.Equal("O nome parece de cheat/hack (\"aimbot\") na pasta Temp. É o jeito mais comum de pegar vírus e banimento de conta.", cheat.SubItems[1].Text);
                Assert.Equal(2, ((SuspectItem)cheat.Tag).Level);
                ListViewItem running = Row(list, "fpsbooster");
                Assert.StartsWith("\"Otimizador/booster\" sem assinatura digital (\"fpsboost\"), aberto agora:", running.SubItems[1].Text);
                Assert.Equal(1, ((SuspectItem)running.Tag).Level);
            }
        }
        finally
        {
            // The process is stopped before its folder is deleted.
            TestUi.Stop(booster);
            File.Delete(file);
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData("aimbot.exe", "C:\\Users\\a\\Downloads\\aimbot.exe", "downloads", true, 2)]
    [InlineData("Cheat Engine", "C:\\Program Files\\Cheat Engine\\cheatengine.exe", "startup", true, 1)]
    [InlineData("nvidia booster.exe", "C:\\Users\\a\\AppData\\nvidia booster.exe", "appdata", false, 2)]
    [InlineData("Razer Cortex Game Booster", "C:\\Program Files\\Razer\\cortex.exe", "running", true, 0)]
    [InlineData("X Optimizer Addon", null, "programs", false, 0)]
    [InlineData("BelmeLix", "C:\\Users\\a\\Downloads\\BelmeLix-optimizer.exe", "downloads", false, 0)]
    [InlineData("especial.exe", "C:\\Users\\a\\Desktop\\especial.exe", "desktop", false, 0)]
    public void ClassifyWeighsNamesFoldersAndSignatures(string name, string path, string where, bool signed, int level)
    {
        // Classify returns null when nothing is suspect, counted here as level 0. A cheat name in
        // Downloads reaches 2 even when signed, a known cheat tool in startup is 1 when signed,
        // and an unsigned booster in AppData is 2. A signed booster that is running, a program
        // entry with no path, the app's own name and a harmless name give nothing.
        SuspectItem s = SuspectScan.Classify(name, path, where, signed);
        Assert.Equal(level, s == null ? 0 : s.Level);
    }

    [Fact]
    public void HiddenBusyProcessIsToldOnceAfterThreePassesInARow()
    {
        Dictionary<string, int> strikes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SuspectProcess miner = new SuspectProcess { Name = "svchost32", Path = "C:\\Users\\a\\AppData\\Roaming\\svchost32.exe", Cpu = 60 };
        SuspectProcess[] others = {
            new SuspectProcess { Name = "game", Path = "C:\\Users\\a\\AppData\\Roaming\\game.exe", Cpu = 90, HasWindow = true },
            new SuspectProcess { Name = "steamwebhelper", Path = "C:\\Users\\a\\AppData\\Roaming\\steamwebhelper.exe", Cpu = 90 },
            new SuspectProcess { Name = "tool", Path = "C:\\Program Files\\Tool\\tool.exe", Cpu = 90 } };
        // Each call is one pass over the processes seen now; strikes and warned carry over between
        // passes, and both ignore case in their keys.
        Func<SuspectProcess[], int> pass = now => Suspicious.Track(strikes, warned, now).Count;
        Assert.Equal(0, pass(others.Concat(new[] { miner }).ToArray()));
        Assert.Equal(0, pass(new[] { miner }));
        // The empty pass breaks the run, so after two strikes the hidden process starts over and
        // needs passes four, five and six to reach three in a row.
        Assert.Equal(0, pass(new SuspectProcess[0]));
        Assert.Equal(0, pass(new[] { miner }));
        Assert.Equal(0, pass(new[] { miner }));
        // The third pass in a row warns exactly once; the other processes appear only in passes
        // one and six, never three in a row.
        Assert.Equal(1, pass(others.Concat(new[] { miner }).ToArray()));
        // Once a process is in warned, it is not reported again.
        Assert.Equal(0, pass(new[] { miner }));
    }

    [Fact]
    public void SuspiciousWatchIsSwitchedOnFromItsPageAndKeepsTheStartupBaseline()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Programas suspeitos");
            // No startup baseline exists until the watch is switched on.
            Assert.False(File.Exists(Suspicious.StartupPath));
            TestUi.Find<ChoiceChips>(page, "suspect-watch").Selected = 1;
            ui.Wait();
            Assert.True(ProductPreferences.Load().SuspiciousAlerts);
            Assert.True(File.Exists(Suspicious.StartupPath));
            // Comparing the saved baseline with itself finds no new startup entries.
            Assert.Empty(Suspicious.NewStartup(File.ReadAllLines(Suspicious.StartupPath), File.ReadAllLines(Suspicious.StartupPath)));
        }
    }
}
