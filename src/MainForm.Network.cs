/*
 * Builds the network area of the main window: it registers four pages and wires their buttons and
 * switches to background work started through Run, which takes the work, a success callback that
 * fills the controls and, where given, a failure callback. The DNS test, the ping run and the long
 * test each keep a CancellationTokenSource field that also marks a run in progress: a start click
 * returns while it is non-null, "Parar" cancels it, and both callbacks set it back to null. The
 * two switches save their preference only after the work succeeds and are put back through
 * NetSwitchBack when it fails. The phone server is started from the preferences, receives live
 * readings through a LiveReading subscription tracked by phoneFeeding, and is stopped when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelmeLix;

/// <summary>
/// As páginas de rede: Rede (teste e troca do DNS), Rede para jogos (teste longo, quem usa a
/// internet, prioridade de rede, Modo Wi-Fi gamer), Ping dos jogos e PC no celular.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Each page is registered with its title, an icon and the method that builds its controls into
    /// the page panel.
    /// </summary>
    partial void AddNetworkPages()
    {
        AddPage("Rede", DalbedexIcon.Gauge, BuildDnsPage);
        AddPage("Rede para jogos", DalbedexIcon.Wifi, BuildGameNetworkPage);
        AddPage(GamePing.Page, DalbedexIcon.Signal, BuildPingPage);
        AddPage("PC no celular", DalbedexIcon.Monitor, BuildPhonePage);
    }

    /// <summary>
    /// The phone page when the preferences keep it on, and the Wi-Fi gamer mode when they ask for
    /// it (both end with the window; a run that ends without that is undone by Program.Main).
    /// </summary>
    partial void StartNetwork()
    {
        // The handler is attached before anything starts, so a server or Wi-Fi mode started below
        // is ended with the window; a failure of WifiGamer.End is logged so the rest of the close
        // goes on.
        FormClosed += delegate
        {
            PhoneServer.Stop();
            try { WifiGamer.End(); } catch (Exception ex) { Log(ex); }
        };
        if (Prefs.PhoneMonitor)
        {
            // StartPhone returns null on success, otherwise the error text, which is shown as a
            // toast.
            string error = StartPhone();
            if (error != null) Toast(error, false);
        }
        // Wi-Fi gamer mode is begun only on Windows, and with no success callback its returned
        // count is ignored here.
        if (Prefs.WifiGamer && App.IsWindows) Run(() => WifiGamer.Begin(), null);
    }

    // ---- Rede: teste de velocidade do DNS e troca do servidor ---------------------------

    /// <summary>The DNS test in progress (null when none); "Parar" stops it.</summary>
    CancellationTokenSource dnsCancel;

    /// <summary>
    /// The picker items are added in the order of providers, so a picker index is also an index
    /// into providers; the test, the apply button and the first adapter read all rely on that
    /// match.
    /// </summary>
    void BuildDnsPage(DalbedexStackPanel page)
    {
        List<DnsProvider> providers = DnsManager.Providers();
        PageText adapterText = Note("dns-adapter", AppLanguage.T("Lendo o adaptador de rede…"));
        PageText summary = Note("dns-summary", "");
        DalbedexTextBox report = Report("dns-report", 300);
        PageText applied = Note("dns-apply-status", "");
        DalbedexDropdown picker = new DalbedexDropdown { Name = "dns-provider", DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, Margin = new Padding(0, 0, 10, 0) };
        // An item is the translated provider name, followed by its primary IPv4 server in
        // parentheses when V4Primary is not empty.
        foreach (DnsProvider p in providers) picker.Items.Add(AppLanguage.T(p.Name) + (p.V4Primary.Length > 0 ? " (" + p.V4Primary + ")" : ""));
        // Index 0 is selected so "Aplicar DNS" has a provider even before the adapter is read;
        // this needs at least one provider in the list.
        picker.SelectedIndex = 0;

        page.Controls.Add(Heading("Teste de velocidade do DNS"));
        page.Controls.Add(Row("dns-test-row",
            Button("dns-test", "Testar DNS", true, delegate
            {
                // A second click while a test runs does nothing.
                if (dnsCancel != null) return;
                dnsCancel = new CancellationTokenSource();
                // The token is taken now, so the background work keeps it even after the field is
                // cleared.
                CancellationToken token = dnsCancel.Token;
                summary.Text = AppLanguage.T("Testando os servidores DNS… leva até um minuto.");
                Run(() =>
                {
                    DnsAdapter adapter = DnsManager.Current();
                    List<DnsSpeed> targets = DnsBenchmark.Targets(adapter);
                    // Measure fills the same targets list that is returned and then read by
                    // Recommend and Report.
                    DnsBenchmark.Measure(targets, token);
                    return Tuple.Create(adapter, targets);
                }, r =>
                {
                    // Cleared first so another test can start even if the code below throws.
                    dnsCancel = null;
                    bool en = AppLanguage.Foreign;
                    DnsVerdict v = DnsBenchmark.Recommend(r.Item2);
                    summary.Text = DnsBenchmark.Summary(v, en);
                    report.Text = DnsBenchmark.Report(r.Item2, v, r.Item1 == null ? null : r.Item1.Name, en);
                    // The summary says the winner is already selected, ready for "Aplicar DNS".
                    int pick = v.KeepCurrent ? -1 : providers.FindIndex(p => p.Id == v.ProviderId);
                    if (pick >= 0) picker.SelectedIndex = pick;
                }, ex => { dnsCancel = null; summary.Text = NetError(ex); });
            }),
            Button("dns-stop", "Parar", false, delegate { if (dnsCancel != null) dnsCancel.Cancel(); })));
        page.Controls.Add(summary);
        page.Controls.Add(report);

        page.Controls.Add(Heading("Trocar o DNS"));
        page.Controls.Add(adapterText);
        page.Controls.Add(Row("dns-apply-row", picker,
            Button("dns-apply", "Aplicar DNS", true, delegate
            {
                // With no selection (-1) Math.Max falls back to the first provider.
                DnsProvider chosen = providers[Math.Max(0, picker.SelectedIndex)];
                // The adapter is read again after Apply so the note shows the servers it now uses,
                // not the ones read before the change.
                Run(() => { DnsManager.Apply(DnsManager.Current(), chosen); return DnsManager.Current(); }, adapter =>
                {
                    applied.Text = AppLanguage.Format(AppLanguage.Foreign, "DNS trocado para {0}. Dá para desfazer em O que o app mudou.", "DNS switched to {0}. You can undo it in What the app changed.", AppLanguage.T(chosen.Name));
                    ShowDnsAdapter(adapterText, adapter);
                }, ex => applied.Text = NetError(ex));
            })));
        page.Controls.Add(applied);

        // On opening, the adapter is read in the background to fill the note and preselect the
        // provider it uses.
        Run(() => DnsManager.Current(), adapter =>
        {
            ShowDnsAdapter(adapterText, adapter);
            // Until a test picks a winner, the picker shows what the adapter uses now.
            DnsSpeed now = DnsBenchmark.Targets(adapter).FirstOrDefault(t => t.Current);
            int index = now == null ? -1 : providers.FindIndex(p => p.Id == now.ProviderId);
            if (index >= 0) picker.SelectedIndex = index;
        });
    }

    /// <summary>
    /// A null adapter means none is connected; otherwise the IPv4 servers are joined with ", " (two
    /// servers a and b give "a, b"), a dash stands in when there are none, and an automatic adapter
    /// gets the router remark appended.
    /// </summary>
    static void ShowDnsAdapter(PageText note, DnsAdapter adapter)
    {
        bool en = AppLanguage.Foreign;
        if (adapter == null) { note.Text = AppLanguage.T("Nenhum adaptador de rede conectado."); return; }
        string servers = adapter.V4Servers.Any() ? string.Join(", ", adapter.V4Servers.ToArray()) : "—";
        note.Text = AppLanguage.Format(en, "Adaptador {0} · DNS em uso: {1}", "Adapter {0} · DNS in use: {1}", adapter.Name, servers)
            + (adapter.V4Automatic ? AppLanguage.Pick(en, " (automático, do roteador)", " (automatic, from the router)") : "");
    }

    // ---- Ping dos jogos ----------------------------------------------------------------

    /// <summary>The ping run in progress (null when none); "Parar" stops it.</summary>
    CancellationTokenSource pingCancel;

    /// <summary>
    /// Both measure buttons share the table and the verdict note; the valve flag of RunPing decides
    /// which targets are measured.
    /// </summary>
    void BuildPingPage(DalbedexStackPanel page)
    {
        CatalogList table = Table("ping-results", 300, "Destino", "Para que serve", "Média", "Mín / máx", "Variação", "Perda", "Respostas");
        table.EmptyText = "Clique em Medir o ping";
        PageText verdict = Note("ping-verdict", "");
        page.Controls.Add(Row("ping-row",
            Button("ping-run", "Medir o ping", true, delegate { RunPing(table, verdict, false); }),
            Button("ping-valve", "Todas as regiões da Valve", false, delegate { RunPing(table, verdict, true); }),
            Button("ping-stop", "Parar", false, delegate { if (pingCancel != null) pingCancel.Cancel(); })));
        page.Controls.Add(verdict);
        page.Controls.Add(table);
    }

    /// <summary>
    /// Measures every target at once (router, internet and game servers, or every Valve region),
    /// fills its row as the samples come and ends with the diagnosis of where the problem is.
    /// </summary>
    void RunPing(CatalogList table, PageText verdict, bool valve)
    {
        // Only one run at a time; the field is cleared in both callbacks.
        if (pingCancel != null) return;
        pingCancel = new CancellationTokenSource();
        CancellationToken token = pingCancel.Token;
        verdict.ForeColor = Theme.Muted;
        verdict.Text = AppLanguage.T(valve ? "Medindo o ping até cada região da Valve…" : "Medindo o ping… leva uns 5 segundos.");
        table.Items.Clear();
        // The loading state is shown until the target list is ready.
        table.Loading = true;
        Run(() =>
        {
            // The list of targets is built inside the background work; for Valve it comes from the
            // loaded regions.
            List<PingTarget> targets = valve ? GamePing.ValveTargets(GamePing.LoadValveRegions()) : GamePing.Targets();
            // One placeholder row per target is added on the UI thread in target order, so row i
            // belongs to target i when the progress updates arrive.
            OnUi(delegate
            {
                table.Loading = false;
                foreach (PingTarget t in targets) table.Items.Add(new ListViewItem(PingCells(new PingResult { Target = t })));
            });
            // Each target gets its own long-running task so all of them are measured at the same
            // time; the progress callback of target i replaces row i with its latest cells.
            Task<PingResult>[] runs = targets.Select((t, i) => Task.Factory.StartNew(() => GamePing.Measure(t, GamePing.Samples, token, r =>
            {
                // The cells are read here, on the thread that adds the samples.
                string[] cells = PingCells(r);
                // The bounds check skips an update for a row that is no longer there, such as
                // after the table was cleared.
                OnUi(delegate { if (i < table.Items.Count) table.Items[i] = new ListViewItem(cells); });
            }), TaskCreationOptions.LongRunning)).ToArray();
            // This blocks the background thread until every measurement ends; if a task throws,
            // WaitAll throws an AggregateException, which reaches the failure callback.
            Task.WaitAll(runs);
            // Results keep target order; the second item says whether the PC is on Wi-Fi, which
            // both verdicts take.
            return Tuple.Create(runs.Select(t => t.Result).ToList(), GamePing.OnWifi());
        }, r =>
        {
            pingCancel = null;
            table.Loading = false;
            List<PingResult> results = r.Item1;
            // Valve regions are sorted by average, fastest first; a region with no average is
            // placed last through double.MaxValue, so averages 30, none and 12 become 12, 30,
            // none.
            if (valve) results = results.OrderBy(x => x.Average ?? double.MaxValue).ToList();
            table.Items.Clear();
            // The rows are rebuilt from the results because the Valve order may no longer match
            // the placeholder rows.
            foreach (PingResult x in results) table.Items.Add(new ListViewItem(PingCells(x)));
            string text = valve ? GamePing.ValveVerdict(results, r.Item2, AppLanguage.Foreign) : GamePing.Verdict(results, r.Item2);
            // For Valve the colour comes from the results; otherwise it is judged from the verdict
            // text itself.
            bool good = valve ? GamePing.ValveGood(results) : GamePing.Good(text);
            verdict.ForeColor = good ? Theme.Green : Theme.Amber;
            verdict.Text = text;
        }, ex => { pingCancel = null; table.Loading = false; verdict.Text = NetError(ex); });
    }

    /// <summary>
    /// Returns the seven cells in the column order of the table: milliseconds are rounded to whole
    /// numbers with the invariant culture (23.6 gives "24 ms"), min and max are shown as they are,
    /// loss is a rounded percent, and answers read as received over sent, such as "9/10"; a dash
    /// stands for a missing value or, for loss, when nothing was sent.
    /// </summary>
    static string[] PingCells(PingResult r)
    {
        Func<double?, string> ms = v => v == null ? "—" : Math.Round(v.Value).ToString("0", CultureInfo.InvariantCulture) + " ms";
        return new[] {
            AppLanguage.T(r.Target.Name), AppLanguage.T(r.Target.Purpose ?? ""), ms(r.Average),
            r.Min == null ? "—" : r.Min + " / " + r.Max + " ms", ms(r.Jitter),
            r.Sent == 0 ? "—" : Math.Round(r.Loss).ToString("0", CultureInfo.InvariantCulture) + "%", r.Received + "/" + r.Sent };
    }

    // ---- Rede para jogos ---------------------------------------------------------------

    /// <summary>The long connection test in progress (null when none); "Parar" ends it with the samples taken.</summary>
    CancellationTokenSource longCancel;

    /// <summary>
    /// Builds four independent sections: the long loss test, the list of programs using the
    /// internet, network priority and Wi-Fi gamer mode.
    /// </summary>
    void BuildGameNetworkPage(DalbedexStackPanel page)
    {
        string windowsOnly = AppLanguage.T("Este recurso só funciona no Windows.");

        // Teste longo de perda: um ping por segundo até o roteador e até a internet.
        ChoiceChips minutes = new ChoiceChips(LongPing.Durations.Select(m => m + " min").ToArray()) { Name = "net-long-minutes" };
        PageText longStatus = Note("net-long-status", "");
        DalbedexTextBox longReport = Report("net-long-report", 300);
        page.Controls.Add(Heading("Teste longo de conexão"));
        page.Controls.Add(Row("net-long-row", minutes,
            Button("net-long-start", "Começar o teste", true, delegate
            {
                if (longCancel != null) return;
                longCancel = new CancellationTokenSource();
                CancellationToken token = longCancel.Token;
                // The duration is in minutes; the progress line counts seconds against length *
                // 60, so 5 minutes gives 300.
                int length = LongPing.Durations[minutes.Selected];
                longStatus.Text = AppLanguage.T("Começando…");
                // The progress callback runs on the measuring thread, so the line is built there
                // and only its assignment is posted to the UI thread.
                Run(() => LongPing.Measure(length, token, r =>
                {
                    // The number of internet samples stands for the elapsed seconds, as the test
                    // takes one sample per second.
                    string line = AppLanguage.Format(AppLanguage.Foreign, "Medindo: {0} de {1} segundos · perda até agora {2}%", "Measuring: {0} of {1} seconds · loss so far {2}%",
                        r.Internet.Count, length * 60, LongPing.Loss(r.Internet).ToString("0.0", CultureInfo.InvariantCulture));
                    OnUi(delegate { longStatus.Text = line; });
                }), r =>
                {
                    longCancel = null;
                    // The status line is cleared and the report shows the result, also when the
                    // test was stopped early.
                    longStatus.Text = "";
                    longReport.Text = LongPing.Text(r, AppLanguage.Foreign);
                }, ex => { longCancel = null; longStatus.Text = NetError(ex); });
            }),
            Button("net-long-stop", "Parar", false, delegate { if (longCancel != null) longCancel.Cancel(); })));
        page.Controls.Add(longStatus);
        page.Controls.Add(longReport);

        // Quem está usando a internet agora, e quanto.
        PageText speed = Note("net-users-speed", ""), usersStatus = Note("net-users-status", "");
        CatalogList users = Table("net-users", 240, "Programa", "PID", "Conexões TCP", "UDP", "O que é");
        const string noUsers = "Nenhum programa usando a internet agora";
        users.EmptyText = noUsers;
        page.Controls.Add(Heading("Quem está usando a internet"));
        page.Controls.Add(Row("net-users-row", Button("net-users-read", "Ver quem usa a internet", false, delegate
        {
            speed.Text = AppLanguage.T("Medindo…");
            // An error of an earlier read must not stay as the text of an empty list.
            users.EmptyText = noUsers;
            usersStatus.Text = "";
            users.Items.Clear();
            users.Loading = true;
            // The throughput and the program list are read by two separate background runs, so
            // either may finish first.
            Run(() => NetUsers.Throughput(), t => speed.Text = AppLanguage.Format(AppLanguage.Foreign, "Agora: {0} Mbps recebendo · {1} Mbps enviando", "Now: {0} Mbps down · {1} Mbps up",
                t.Item1.ToString("0.0", AppLanguage.Culture), t.Item2.ToString("0.0", AppLanguage.Culture)));
            Run(() => NetUsers.Read(), list =>
            {
                users.Loading = false;
                foreach (NetUser u in list)
                    users.Items.Add(new ListViewItem(new[] { u.Name, u.Pid.ToString(CultureInfo.InvariantCulture), u.Tcp.ToString(CultureInfo.InvariantCulture), u.Udp.ToString(CultureInfo.InvariantCulture), AppLanguage.T(u.Note) }));
            }, ex => { users.Loading = false; users.EmptyText = usersStatus.Text = NetError(ex); users.Invalidate(); });
        })));
        page.Controls.Add(speed);
        page.Controls.Add(usersStatus);
        page.Controls.Add(users);

        // Prioridade de rede (QoS) para os jogos: regras do Windows por executável.
        ChoiceChips qos = new ChoiceChips("Desligada", "Ligada") { Name = "net-qos", Selected = Prefs.NetQos ? 1 : 0 };
        PageText qosStatus = Note("net-qos-status", App.IsWindows ? "" : windowsOnly);
        qos.SelectedChanged += delegate
        {
            // A non-null Tag means NetSwitchBack is moving the switch, so this change is not acted
            // on again.
            if (qos.Tag != null) return;
            bool on = qos.Selected == 1;
            // Outside Windows the switch is put back to its previous position and the note
            // explains why.
            if (!App.IsWindows) { NetSwitchBack(qos, !on); qosStatus.Text = windowsOnly; return; }
            qosStatus.Text = AppLanguage.T(on ? "Criando as regras de prioridade…" : "Removendo as regras de prioridade…");
            Run(() =>
            {
                // When turning on, the executables come from the known game priority list plus
                // each installed game's executables and main path, with a null Exes taken as
                // empty; turning off passes an empty list.
                List<string> exes = on ? NetQos.Exes(GamePriority.Games.SelectMany(g => g.Exes), InstalledGames.Cached().SelectMany(g => (g.Exes ?? new string[0]).Concat(new[] { g.MainPath }))) : new List<string>();
                // The rules are machine policies: on Windows without the administrator the elevated copy writes or removes them.
                Record copy = WorkRequest.InCopy(true, on ? "Ligar prioridade de rede" : "Desligar prioridade de rede", "Prioridade de rede", App.Json.Serialize(exes), null);
                // A null copy means the rules are handled in this process; a copy whose status is
                // not "concluído" is turned into an exception so the failure callback puts the
                // switch back.
                if (copy != null && copy.Status != "concluído") throw new InvalidOperationException(copy.Message);
                // The copy's message is shown when one ran; otherwise the rules are applied or
                // removed here and the returned count goes into NetQosText.
                return copy != null ? copy.Message : NetQosText(on, on ? NetQos.Apply(exes) : NetQos.Remove());
            }, text =>
            {
                // The preference is saved only after the rules were written or removed.
                Prefs.NetQos = on;
                SavePreferences();
                qosStatus.Text = text;
            }, ex => { NetSwitchBack(qos, !on); qosStatus.Text = NetError(ex); });
        };
        page.Controls.Add(Heading("Prioridade de rede para os jogos"));
        page.Controls.Add(Row("net-qos-row", qos));
        page.Controls.Add(qosStatus);
        // On Windows the existing rules are counted once at build time; the note changes only when
        // there is at least one.
        if (App.IsWindows) Run(() => NetQos.Count(), n => { if (n > 0) qosStatus.Text = AppLanguage.Format(AppLanguage.Foreign, "{0} programas com prioridade de rede.", "{0} programs with network priority.", n); });

        // Modo Wi-Fi gamer: sem a busca de redes em segundo plano, que causa os picos de ping.
        ChoiceChips wifi = new ChoiceChips("Desligado", "Ligado") { Name = "net-wifi", Selected = Prefs.WifiGamer ? 1 : 0 };
        PageText wifiStatus = Note("net-wifi-status", App.IsWindows ? "" : windowsOnly);
        wifi.SelectedChanged += delegate
        {
            if (wifi.Tag != null) return;
            bool on = wifi.Selected == 1;
            if (!App.IsWindows) { NetSwitchBack(wifi, !on); wifiStatus.Text = windowsOnly; return; }
            // Begin returns the number of adapters changed; the off path returns 0 so both paths
            // give the success callback an int.
            Run(() => { if (on) return WifiGamer.Begin(); WifiGamer.End(); return 0; }, n =>
            {
                Prefs.WifiGamer = on;
                SavePreferences();
                // Off gives the restored text; on with at least one adapter gives the count; on
                // with zero says the mode applies when the app opens on Wi-Fi.
                wifiStatus.Text = !on ? AppLanguage.T("Modo Wi-Fi gamer desligado: o Wi-Fi voltou ao normal.")
                    : n > 0 ? AppLanguage.Format(AppLanguage.Foreign, "Modo Wi-Fi gamer ligado em {0} adaptador(es) até fechar o app.", "Wi-Fi gamer mode on for {0} adapter(s) until the app closes.", n)
                    : AppLanguage.T("Nenhum Wi-Fi conectado mudou: o modo liga quando o app abrir no Wi-Fi.");
            }, ex => { NetSwitchBack(wifi, !on); wifiStatus.Text = NetError(ex); });
        };
        page.Controls.Add(Heading("Modo Wi-Fi gamer"));
        page.Controls.Add(Row("net-wifi-row", wifi));
        page.Controls.Add(wifiStatus);
    }

    /// <summary>Puts a switch back without running its change again.</summary>
    static void NetSwitchBack(ChoiceChips chips, bool on)
    {
        // The Tag is set before Selected changes so the switch handlers return early, and finally
        // clears it even if the setter throws.
        chips.Tag = "back";
        try { chips.Selected = on ? 1 : 0; } finally { chips.Tag = null; }
    }

    // ---- PC no celular -----------------------------------------------------------------

    bool phoneFeeding;

    void BuildPhonePage(DalbedexStackPanel page)
    {
        PageText status = Note("phone-status", "");
        PageText address = Note("phone-address", "");
        // Refreshes both notes from the server state; the addresses are read in the background and
        // each becomes a link made of the address, the port and the key, joined with a dot
        // separator.
        Action show = delegate
        {
            if (!PhoneServer.Running) { status.Text = AppLanguage.T("Desligado."); address.Text = ""; return; }
            status.Text = AppLanguage.T("Ligado: a página mostra as leituras do PC enquanto o app estiver aberto.");
            // The key and port are read on the UI thread before the background read, so the links
            // carry the values in force at this moment.
            string key = Prefs.PhoneKey;
            int port = PhoneServer.Port;
            Run(() => PhoneServer.LocalAddresses(), list => address.Text = list.Count == 0
                ? AppLanguage.T("Conecte o PC ao Wi-Fi ou ao cabo da sua casa para ter o endereço.")
                : AppLanguage.T("Abra no celular:") + " " + string.Join("  ·  ", list.Select(ip => "http://" + ip + ":" + port + "/" + key).ToArray()));
        };
        page.Controls.Add(Row("phone-row",
            Button("phone-start", "Ligar", true, delegate
            {
                // The preference to keep the phone page on is saved only when the server started.
                string error = StartPhone();
                if (error != null) Toast(error, false);
                else { Prefs.PhoneMonitor = true; SavePreferences(); }
                show();
            }),
            Button("phone-stop", "Desligar", false, delegate
            {
                // The preference is turned off and saved before the server stops.
                Prefs.PhoneMonitor = false;
                SavePreferences();
                StopPhone();
                show();
            }),
            Button("phone-newkey", "Trocar a senha", false, delegate
            {
                // The new key is saved first; a running server is started again so it uses it, and
                // phoneFeeding keeps that restart from subscribing FeedPhone a second time.
                Prefs.PhoneKey = PhoneServer.NewKey();
                SavePreferences();
                if (PhoneServer.Running) { string error = StartPhone(); if (error != null) Toast(error, false); }
                show();
            })));
        page.Controls.Add(status);
        page.Controls.Add(address);
        page.Controls.Add(Note("phone-note", "O celular precisa estar na mesma rede do PC. O endereço leva uma senha: quem não tem o link não vê nada."));
        show();
    }

    /// <summary>Starts the phone page on the key of the preferences (a new one, saved, when there is none); null or the error text.</summary>
    string StartPhone()
    {
        // An empty key is replaced with a new one and saved before the server starts, so the links
        // and the server use the same key.
        if (string.IsNullOrEmpty(Prefs.PhoneKey)) { Prefs.PhoneKey = PhoneServer.NewKey(); SavePreferences(); }
        string error = PhoneServer.Start(Prefs.PhoneKey);
        // Subscribes only after a successful start and only once.
        if (error == null && !phoneFeeding) { phoneFeeding = true; LiveReading += FeedPhone; }
        return error;
    }

    void StopPhone()
    {
        PhoneServer.Stop();
        // The unsubscribe happens only when the flag shows a subscription, so extra calls are
        // harmless.
        if (phoneFeeding) { phoneFeeding = false; LiveReading -= FeedPhone; }
    }

    /// <summary>Each shared live reading also goes to the phone page while its server runs.</summary>
    void FeedPhone(TelemetrySnapshot t)
    {
        // Readings that come while the server is stopped are dropped.
        if (!PhoneServer.Running) return;
        HardwareTelemetrySnapshot h = t.Hardware;
        // Each missing part, whether hardware data, GPU or FPS, is passed on as null rather than
        // stopping the update.
        GpuTelemetry gpu = BusiestGpu(h);
        PhoneServer.Update(PhoneServer.Json(h == null ? null : h.CpuTemperatureCelsius, t.CpuPercent, gpu == null ? null : gpu.TemperatureCelsius,
            gpu == null ? null : gpu.UsagePercent, RamPercent(t.Memory), livePing, liveFps == null ? (double?)null : liveFps.Fps, liveGame));
    }

    // ---- Page parts of this area -------------------------------------------------------

    /// <summary>What the network priority switch says once its rules were written (on) or removed (off).</summary>
    internal static string NetQosText(bool on, int n)
    {
        // Both texts take the count: programs given priority when on, rules removed when off.
        return on ? AppLanguage.Format(AppLanguage.Foreign, "Prioridade de rede ligada para {0} programas.", "Network priority on for {0} programs.", n)
            : AppLanguage.Format(AppLanguage.Foreign, "Prioridade de rede desligada ({0} regras removidas).", "Network priority off ({0} rules removed).", n);
    }

    /// <summary>The text of a failure: a Windows-only refusal says it all; anything else gets the plain hint first.</summary>
    static string NetError(Exception ex)
    {
        // A PlatformNotSupportedException is shown with its own message alone; any other exception
        // goes through ErrorHelp.Text.
        return ex is PlatformNotSupportedException ? ex.Message : ErrorHelp.Text(ex);
    }
}
