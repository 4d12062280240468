/*
 * Drives the network pages through the test UI against loopback services, and checks the pure
 * decision helpers behind them with hand-built inputs. Page tests open a page by its title, click
 * named controls and read named result controls. Helper tests build DnsSpeed, PingResult,
 * LongPingReport or connection lists and assert how the verdict text starts. The DNS responder
 * exists only for the second benchmark run. The phone tests stop PhoneServer in a finally block,
 * so a failed assertion never leaves the port held for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelmeLix;
using Microsoft.Win32;
using Xunit;

/// <summary>The network pages (DNS test, game ping, long test, who uses the internet, phone monitor) on 127.0.0.1.</summary>
public class NetworkTests
{
    // ---- Rede: DNS ---------------------------------------------------------------------

    /// <summary>A DNS server on 127.0.0.1:53 that answers every query with NOERROR.</summary>
    sealed class DnsResponder : IDisposable
    {
        /// <summary>
        /// Bound to loopback port 53 for the object's lifetime; Dispose closes it, which also ends
        /// the reply thread.
        /// </summary>
        readonly UdpClient udp;

        internal DnsResponder()
        {
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53)); }
            catch (SocketException ex) { throw new InvalidOperationException("The DNS test needs UDP 127.0.0.1:53: the port is taken by another program or binding it needs root (" + ex.Message + ").", ex); }
            // A background thread, so a responder that is never disposed cannot keep the test
            // process alive.
            new Thread(() =>
            {
                try
                {
                    // Loops until Receive throws, which happens once Dispose closes the socket;
                    // the empty catch then lets the thread end quietly.
                    while (true)
                    {
                        // Receive fills this with the sender's endpoint, so each reply goes back
                        // to whichever port the benchmark queried from.
                        IPEndPoint from = null;
                        byte[] q = udp.Receive(ref from);
                        // Flips the query into a reply using the standard DNS header bits: the top
                        // bit of byte 2 marks a response and keeps the opcode and
                        // recursion-desired bits; byte 3 set to 0x80 sets recursion-available and
                        // zeroes the response code, which means NOERROR. The question is echoed
                        // with its answer count untouched.
                        q[2] |= 0x80; q[3] = 0x80;
                        udp.Send(q, q.Length, from);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { udp.Close(); }
    }

    [Fact]
    public void DnsTestSaysWhenNoServerAnswersAndRanksAndRecommendsWhenTheyDo()
    {
        using (TestUi ui = new TestUi())
        {
            // The first benchmark runs with nothing on port 53, so every server must be reported
            // as not answering.
            Control page = ui.Open("Rede");
            ui.Wait();
            ui.Click("dns-test");
            Assert.StartsWith("Nenhum servidor DNS respondeu.", TestUi.Find<PageText>(page, "dns-summary").Text);
            Assert.Contains("sem resposta", TestUi.Find<TextBox>(page, "dns-report").Text);

            // The responder lives only around this click, so only this second run sees replies.
            using (new DnsResponder()) ui.Click("dns-test");
            List<DnsSpeed> targets = DnsBenchmark.Targets(DnsManager.Current());
            string report = TestUi.Find<TextBox>(page, "dns-report").Text;
            foreach (DnsSpeed t in targets) Assert.Contains(t.Name + " (" + t.Server + ") — ", report);
            // Every target line must show 32 of 32 replies. Counting the lines proves that no
            // server lost a single query.
            Assert.Equal(targets.Count, report.Split('\n').Count(l => l.Contains(" · 32/32 respostas")));
            string summary = TestUi.Find<PageText>(page, "dns-summary").Text;
            if (targets.Any(t => t.Current))
                // Every server is this machine, so the one in use is as fast as the best: it stays.
                Assert.StartsWith("Seu DNS atual", summary);
            else
            {
                Assert.EndsWith("Já ficou selecionado — clique em Aplicar DNS para trocar.", summary);
                // The first word of the provider combo's text must appear in the summary, which
                // ties the summary to the entry the page preselected.
                Assert.Contains(TestUi.Find<ComboBox>(page, "dns-provider").Text.Split(' ')[0], summary);
            }
        }
    }

    [Fact]
    public void ApplyingDnsIsRefusedOffWindows()
    {
        // On Windows the test returns at once and counts as passed, because there the button would
        // really change the DNS.
        if (App.IsWindows) return;
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Rede");
            ui.Click("dns-apply");
            Assert.Equal("Trocar o DNS exige o Windows.", TestUi.Find<PageText>(page, "dns-apply-status").Text);
        }
    }

    /// <summary>
    /// Builds a ten-sample result: the first `answered` samples hold ms and the rest are null,
    /// counted as lost. For example, Speed(x, true, 10, 5) gives five 10.0 values and then five
    /// nulls. The current server gets a different address from the others.
    /// </summary>
    static DnsSpeed Speed(string id, bool current, double ms, int answered)
    {
        DnsSpeed s = new DnsSpeed { Server = "10.0.0." + (current ? 1 : 2), Name = id, ProviderId = id, Current = current };
        for (int i = 0; i < 10; i++) s.Samples.Add(i < answered ? ms : (double?)null);
        return s;
    }

    [Theory]
    [InlineData(20, 10, null)]               // within 3 ms of the best: keep
    [InlineData(30, 10, "dns-cloudflare")]    // slower than the margin: the fastest suggestible one
    [InlineData(10, 5, "dns-cloudflare")]     // fast but answering half: never kept
    [InlineData(10, 10, null)]               // the current one is the fastest
    public void RecommendKeepsTheCurrentWithinTheMarginAndNeverSuggestsTheAdBlocker(double currentMs, int currentAnswered, string expected)
    {
        // The current entry has no provider id. The two alternatives are one at 18 ms and a faster
        // one at 5 ms that the test expects never to be suggested. With the current at 30 ms the
        // expected pick is therefore the 18 ms one, not the 5 ms one.
        List<DnsSpeed> results = new List<DnsSpeed> { Speed(null, true, currentMs, currentAnswered), Speed("dns-cloudflare", false, 18, 10), Speed("dns-adguard", false, 5, 10) };
        DnsVerdict v = DnsBenchmark.Recommend(results);
        Assert.Equal(expected == null, v.KeepCurrent);
        Assert.Equal(expected, v.ProviderId);
    }

    // ---- Ping dos jogos ----------------------------------------------------------------

    static string[] Row(CatalogList table, string target)
    {
        // First throws if no row has this target in its first column, which fails the test with
        // that exception rather than an assertion.
        ListViewItem item = table.Items.Cast<ListViewItem>().First(i => i.SubItems[0].Text == target);
        return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
    }

    [Fact]
    public void GamePingMeasuresTheTargetsAndReadsAnUnreachableOneAsLoss()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Ping dos jogos");
            ui.Click("ping-run");
            CatalogList table = TestUi.Find<CatalogList>(page, "ping-results");
            // Columns 2 and 4 hold millisecond figures, column 5 the loss percentage, and column 6
            // replies over samples.
            string[] internet = Row(table, "Internet · Cloudflare");
            Assert.EndsWith(" ms", internet[2]);
            Assert.EndsWith(" ms", internet[4]);
            Assert.Equal("0%", internet[5]);
            Assert.Equal("20/20", internet[6]);
            // Nothing listens on 127.0.0.1:443, so the TCP target never answers.
            string[] aws = Row(table, "AWS · São Paulo");
            // An unanswered target shows a dash instead of a time, and 100% loss rather than an
            // error.
            Assert.Equal("—", aws[2]);
            Assert.Equal("100%", aws[5]);
            Assert.StartsWith("Conexão boa para jogar", TestUi.Find<PageText>(page, "ping-verdict").Text);
        }
    }

    [Fact]
    public void StoppingThePingEndsEveryTargetEarly()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Ping dos jogos");
            CatalogList table = TestUi.Find<CatalogList>(page, "ping-results");
            // Clicked directly and then polled until rows exist, so the stop lands while targets
            // are still being measured.
            ui.Find<Button>("ping-run").PerformClick();
            TestUi.WaitFor(() => table.Items.Count > 0);
            ui.Click("ping-stop");
            Assert.NotEmpty(table.Items);
            // The number after the slash must stay below GamePing.Samples for every row, proving
            // that each target stopped before its full count.
            foreach (ListViewItem item in table.Items) Assert.True(int.Parse(item.SubItems[6].Text.Split('/')[1]) < GamePing.Samples, item.SubItems[6].Text);
        }
    }

    /// <summary>
    /// Twenty identical samples; a null ms stands for a target that never answered.
    /// </summary>
    static PingResult Ping(string id, bool local, int? ms)
    {
        PingResult r = new PingResult { Target = new PingTarget { Id = id, Name = id, Local = local } };
        for (int i = 0; i < 20; i++) r.Samples.Add(ms);
        return r;
    }

    [Theory]
    [InlineData(30, 10, 20, "Problema na rede de casa")]
    [InlineData(null, 10, 20, "Conexão boa para jogar")]    // a router that never answers is not blamed
    [InlineData(1, 80, 20, "Problema na operadora")]
    [InlineData(1, null, 20, "A internet não respondeu")]
    [InlineData(1, 10, 100, "Casa e internet estão boas, mas a rota até riot")]
    [InlineData(1, 10, null, "Conexão boa para jogar")]     // a game server that never answers is left out
    public void PingVerdictNamesTheFirstBadStageFromTheRouterOut(int? router, int? internet, int? game, string expected)
    {
        // Both internet targets share one value and the last game target is fixed at 20 ms. For
        // example, (1, 80, 20) leaves the router fine and the internet slow, so the provider is
        // blamed. (1, 10, 100) leaves only the route to the first game server slow.
        List<PingResult> results = new List<PingResult> { Ping("gateway", true, router), Ping("cloudflare", false, internet), Ping("google", false, internet), Ping("riot", false, game), Ping("valve", false, 20) };
        Assert.StartsWith(expected, GamePing.Verdict(results, false));
    }

    // ---- Rede para jogos ---------------------------------------------------------------

    [Fact]
    public void LongTestBuildsItsReportFromTheSamplesTaken()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Rede para jogos");
            PageText status = TestUi.Find<PageText>(page, "net-long-status");
            ui.Find<Button>("net-long-start").PerformClick();
            // Waits up to 20 seconds for the third second of the 600-second run, so at least a few
            // samples exist before the stop.
            TestUi.WaitFor(() => status.Text.StartsWith("Medindo: 3 de 600 segundos"), 20000);
            ui.Click("net-long-stop");
            string report = TestUi.Find<TextBox>(page, "net-long-report").Text;
            Assert.Contains("Internet (127.0.0.1): perda 0.0% · média ", report);
            // The router line is checked only when the machine has a gateway; without one the
            // report omits it.
            if (GamePing.Gateway() != null) Assert.Contains("Roteador (rede de casa): perda 0.0%", report);
            Assert.Contains("Resultado: Conexão estável durante todo o teste.", report);
            // At least one timeline line must read minutes:seconds, 0% loss and a millisecond
            // average.
            Assert.Matches(@"\n\d\d:\d\d  0%  \d+ ms", report);
        }
    }

    /// <summary>
    /// The first `lost` samples are null, the next `spikes` samples are spikeMs, and the rest are
    /// 10. For example, Series(60, 0, 3, 200) gives three 200s and then fifty-seven 10s. Series(60,
    /// 1, 0, 0) gives one null and then fifty-nine 10s.
    /// </summary>
    static List<int?> Series(int count, int lost, int spikes, int spikeMs)
    {
        return Enumerable.Range(0, count).Select(i => i < lost ? (int?)null : i < lost + spikes ? spikeMs : 10).ToList();
    }

    [Theory]
    [InlineData(1, 0, 0, "Problema na rede de casa")]      // 1 lost of 60 to the router
    [InlineData(0, 3, 0, "Problema na operadora")]          // 3 internet spikes over 150 ms
    [InlineData(0, 2, 0, "Conexão estável")]
    [InlineData(-1, 0, 2, "Problema na operadora")]         // no router: the internet loss alone
    public void LongTestVerdictBlamesTheRouterBeforeTheProvider(int routerLost, int internetSpikes, int internetLost, string expected)
    {
        // Parameters map as Series(60, internetLost, internetSpikes, 200). The cases place the
        // line between two spikes, still stable, and three spikes, which blame the provider.
        LongPingReport r = new LongPingReport { Target = "127.0.0.1", Minutes = 10, Start = DateTime.Now, Internet = Series(60, internetLost, internetSpikes, 200) };
        // A negative routerLost leaves Gateway unset, which stands for a machine without a router
        // reading.
        if (routerLost >= 0) r.Gateway = Series(60, routerLost, 0, 0);
        Assert.StartsWith(expected, LongPing.Verdict(r, false));
    }

    [Fact]
    public void WhoUsesTheInternetShowsTheSpeedAndTheConnectionsOrTheWindowsOnlyMessage()
    {
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Rede para jogos");
            ui.Click("net-users-read");
            // The pattern expects a comma as the decimal separator, as the page formats speeds.
            Assert.Matches(@"^Agora: \d+,\d Mbps recebendo · \d+,\d Mbps enviando$", TestUi.Find<PageText>(page, "net-users-speed").Text);
            CatalogList users = TestUi.Find<CatalogList>(page, "net-users");
            // The owner of each connection comes from iphlpapi.dll, which only Windows has.
            if (!App.IsWindows) Assert.StartsWith("Este recurso só funciona no Windows. ", TestUi.Find<PageText>(page, "net-users-status").Text);
            else Assert.Equal(NetUsers.Read().Count > 0, users.Items.Count > 0);
        }
    }

    [Fact]
    public void NetUsersCountsExternalTcpThreeTimesUdpAndSkipsSystemPids()
    {
        // Each tuple pairs a pid with whether the connection is external. If external TCP weighs
        // three and UDP one, pid 100 scores 6, pid 300 scores 4 and pid 200 scores 3, which gives
        // the expected order.
        Tuple<int, bool>[] tcp = { Tuple.Create(100, true), Tuple.Create(100, true), Tuple.Create(100, false), Tuple.Create(4, true), Tuple.Create(200, true) };
        Dictionary<int, string> names = new Dictionary<int, string> { { 100, "steam" }, { 200, "chrome" }, { 300, "game" } };
        // The name lookup has no entry for pids 4 and 0, so it would throw if Aggregate asked for
        // them. Passing proves that they are dropped before naming.
        List<NetUser> users = NetUsers.Aggregate(tcp, new[] { 300, 300, 300, 300, 0 }, pid => names[pid]);
        Assert.Equal(new[] { "steam", "game", "chrome" }, users.Select(u => u.Name));
        Assert.Equal("Steam (downloads e atualizações)", users[0].Note);
        // Private IPv4 and unique-local IPv6 addresses are not external; a public address is.
        Assert.False(NetUsers.External(IPAddress.Parse("192.168.0.10")));
        Assert.False(NetUsers.External(IPAddress.Parse("fd00::1")));
        Assert.True(NetUsers.External(IPAddress.Parse("8.8.8.8")));
    }

    [Fact]
    public void NetworkPriorityAndWifiGamerModeRefuseOffWindowsAndStayOff()
    {
        if (App.IsWindows) return;
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Rede para jogos");
            foreach (string name in new[] { "net-qos", "net-wifi" })
            {
                ChoiceChips chips = TestUi.Find<ChoiceChips>(page, name);
                // Picking the second chip must bounce back to the first off Windows, leaving the
                // status text as the only effect.
                chips.Selected = 1;
                Assert.Equal(0, chips.Selected);
                Assert.Equal("Este recurso só funciona no Windows.", TestUi.Find<PageText>(page, name + "-status").Text);
            }
            Assert.False(ui.Form.Prefs.NetQos || ui.Form.Prefs.WifiGamer);
        }
    }

    [Fact]
    public void NetQosCountsAndRemovesItsPoliciesWhateverTheCaseOfTheKeyNames()
    {
        // The test records what existed before, so the finally block removes only keys and values
        // this run created.
        const string nla = @"SYSTEM\CurrentControlSet\Services\Tcpip\QoS";
        bool hadNla, hadNlaKey, hadRoot;
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(nla)) { hadNlaKey = k != null; hadNla = k != null && k.GetValue("Do not use NLA") != null; }
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(NetQos.Root)) hadRoot = k != null;
        try
        {
            // The mixed-case process name here is matched against the lowercase one used in
            // cleanup. Count and Remove are expected to find the one policy either way.
            Assert.Equal(1, NetQos.Apply(new[] { "Cs2.exe" }));
            Assert.Equal(1, NetQos.Count());
            Assert.Equal(1, NetQos.Remove());
            Assert.Equal(0, NetQos.Count());
        }
        finally
        {
            // Passing false avoids an exception when Remove already deleted the policy key.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(NetQos.Root, true)) if (k != null) k.DeleteSubKeyTree(NetQos.PolicyName("cs2.exe"), false);
            // The NLA value is deleted only if it was absent before the test, so a machine's own
            // setting survives.
            if (!hadNla) using (RegistryKey k = Registry.LocalMachine.OpenSubKey(nla, true)) if (k != null) k.DeleteValue("Do not use NLA", false);
            // The keys this test created, now empty, go too.
            if (!hadRoot) Registry.LocalMachine.DeleteSubKey(NetQos.Root, false);
            if (!hadNlaKey) Registry.LocalMachine.DeleteSubKey(nla, false);
        }
    }

    // ---- PC no celular -----------------------------------------------------------------

    /// <summary>One plain HTTP GET to the phone page on this machine: the status code and the body.</summary>
    static Tuple<int, string> Get(string path)
    {
        // One raw HTTP/1.1 request with no keep-alive handling. ReadToEnd returns only when the
        // server closes the connection.
        using (TcpClient client = new TcpClient("127.0.0.1", PhoneServer.Port))
        {
            NetworkStream stream = client.GetStream();
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            stream.Write(request, 0, request.Length);
            string reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            int split = reply.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // The status code is the second space-separated token of the status line, so "HTTP/1.1
            // 200 OK" gives 200. The body is everything after the first blank line.
            return Tuple.Create(int.Parse(reply.Split(' ')[1]), reply.Substring(split + 4));
        }
    }

    [Fact]
    public void PhoneMonitorServesItsPageAndDataWithTheKeyAndRefusesWithoutIt()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                Control page = ui.Open("PC no celular");
                ui.Click("phone-start");
                Assert.True(PhoneServer.Running);
                // The key is generated on start and must also be saved, so the page and the stored
                // preferences agree.
                string key = ui.Form.Prefs.PhoneKey;
                Assert.Equal(8, key.Length);
                ProductPreferences saved = ProductPreferences.Load();
                Assert.True(saved.PhoneMonitor);
                Assert.Equal(key, saved.PhoneKey);
                // The address line is checked only when the machine reports a local address to
                // show.
                if (PhoneServer.LocalAddresses().Count > 0) Assert.Contains(":" + PhoneServer.Port + "/" + key, TestUi.Find<PageText>(page, "phone-address").Text);

                Assert.Contains("<title>BelmeLix</title>", Get("/" + key).Item2);
                // The live tick feeds the readings of this PC.
                TestUi.WaitFor(() => Get("/" + key + "/dados").Item2.Contains("\"ram\":"), 15000);
                Assert.Equal(200, Get("/" + key + "/dados").Item1);
                // Paths without the key get 404, the same as unknown paths.
                Assert.Equal(404, Get("/dados").Item1);
                Assert.Equal(404, Get("/").Item1);

                // A new key must invalidate the old URL at once, and the new one still works with
                // a trailing slash.
                ui.Click("phone-newkey");
                Assert.NotEqual(key, ui.Form.Prefs.PhoneKey);
                Assert.Equal(404, Get("/" + key).Item1);
                Assert.Equal(200, Get("/" + ui.Form.Prefs.PhoneKey + "/").Item1);

                // Stopping also clears the saved flag, so the monitor does not come back on the
                // next start.
                ui.Click("phone-stop");
                Assert.False(PhoneServer.Running);
                Assert.False(ProductPreferences.Load().PhoneMonitor);
            }
            finally { PhoneServer.Stop(); }
        }
    }

    [Fact]
    public void MonitorAndPhoneCarryThePingOfTheChoiceAndNoneWhenOff()
    {
        using (TestUi ui = new TestUi())
        {
            try
            {
                ui.Open("PC no celular");
                ui.Click("phone-start");
                string data = "/" + ui.Form.Prefs.PhoneKey + "/dados";
                Control page = ui.Open("Monitor na tela");
                ui.Wait();
                // "cloudflare": 1.1.1.1, which is 127.0.0.1 here.
                ComboBox ping = TestUi.Find<ComboBox>(page, "osd-ping");
                // Index 0 is off, as the later reset shows.
                ping.SelectedIndex = 1;
                ui.Click("osd-on");
                Label text = TestUi.Find<Label>(Application.OpenForms["osd-window"], "osd-text");
                // The ping sits on its own line between other readings, preceded by a newline and
                // ending in a carriage return.
                Assert.Matches(@"\nPing \d+ ms\r", text.Text);
                Assert.Matches("\"ping\":\"Ping \\d+ ms\"", Get(data).Item2);
                // Turning the ping off must reach both outputs: the overlay drops the line within
                // 15 seconds and the JSON reports null.
                ping.SelectedIndex = 0;
                TestUi.WaitFor(() => !text.Text.Contains("Ping"), 15000);
                Assert.Contains("\"ping\":null", Get(data).Item2);
                // The second click turns the overlay off again.
                ui.Click("osd-on");
            }
            finally { PhoneServer.Stop(); }
        }
    }

    [Fact]
    public void PhoneMonitorStartsWithTheWindowWhenThePreferencesKeepItOn()
    {
        using (TestUi ui = new TestUi(false))
        {
            try
            {
                // Only the saved preference asks for the monitor; no button is clicked, so the
                // server must start with the window. A key must also be created and saved on the
                // way.
                ui.Show(new ProductPreferences { PhoneMonitor = true });
                TestUi.WaitFor(() => PhoneServer.Running, 10000);
                Assert.False(string.IsNullOrEmpty(ProductPreferences.Load().PhoneKey));
            }
            finally { PhoneServer.Stop(); }
        }
    }
}
