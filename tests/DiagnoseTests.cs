/*
 * Drives the diagnostic pages through TestUi by page title and control name, then checks what they
 * show against what the benchmark history, the error store and the support folder hold. The first
 * group runs each job end to end on a machine where Windows-only sources answer with their own
 * refusal messages, so those messages are asserted word for word. The second group feeds fixed
 * inputs to the helpers underneath: comparison, disk and RAM sizing, boot findings, repair
 * verdicts, scrubbing, latency verdicts and crash codes. The UI tests expect each new TestUi to
 * start with an empty benchmark history, since several of them use Assert.Single on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>Benchmarks, boot history, crashes, error reports, Windows repair, latency and the support report.</summary>
public class DiagnoseTests
{
    // ---- the jobs, from the pages ----

    [Fact]
    public void CpuRamStabilityAndCpuAgainLandInASavedSessionAndTwoSessionsCompare()
    {
        // Every click before bench-new writes into the same session, so four jobs still yield one
        // saved session.
        using (TestUi ui = new TestUi())
        {
            Control page = ui.Open("Benchmark");
            // One second of CPU and one RAM pass keep the run short; these values only bound the
            // work and are not asserted.
            TestUi.Find<NumericUpDown>(page, "bench-cpu-seconds").Value = 1;
            TestUi.Find<NumericUpDown>(page, "bench-ram-passes").Value = 1;
            ui.Click("bench-cpu");
            ui.Click("bench-ram");
            ui.Click("bench-ram-stability");
            ui.Click("bench-cpu");
            BenchmarkSession first = Assert.Single(Benchmark.History());
            // Comparing the distinct ids with the full list fails if any id appears twice, as
            // cpu-single would if the repeated CPU run added a metric instead of replacing it.
            Assert.Equal(first.Metrics.Select(m => m.Id).Distinct(), first.Metrics.Select(m => m.Id));
            Assert.Contains(first.Metrics, m => m.Id == "cpu-single" && m.Value > 0);
            Assert.Contains(first.Metrics, m => m.Id == "ram-read" && m.Value > 0);
            // Stability adds a note, not a metric, and a run without faults must report zero
            // errors.
            Assert.Contains(first.Notes, n => n.StartsWith("Estabilidade da RAM: 0 erro(s) em "));
            Assert.Contains("CPU — um núcleo:", ui.Find<TextBox>("bench-report").Text);

            // bench-new starts a second session, so the next CPU run lands there and the history
            // list holds two entries.
            ui.Click("bench-new");
            ui.Click("bench-cpu");
            CatalogList history = ui.Find<CatalogList>("bench-history");
            Assert.Equal(2, history.Items.Count);
            // Item 1 must be the earlier session, because the reference flag is then checked on
            // the first session's id.
            history.Items[1].Selected = true;
            ui.Click("bench-reference");
            Assert.True(Benchmark.History().Single(s => s.Id == first.Id).Reference);
            // Only metrics measured in both sessions are compared; ram-read exists only in the
            // first, so it is listed as not compared.
            ui.Click("bench-compare");
            string text = ui.Find<TextBox>("bench-report").Text;
            // Each compared line reads before → after, unit, a signed percentage with one decimal,
            // then a verdict after the middle dot.
            Assert.Matches(@"CPU — um núcleo: [\d.]+ → [\d.]+ Mops/s \([+-]\d+\.\d%\) · ", text);
            Assert.Contains("Não comparadas (medidas em só uma das sessões): ram-read", text);
        }
    }

    [Fact]
    public void NetworkRunsAgainstThisMachineAndDiskGivesItsWindowsRefusal()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open("Benchmark");
            ui.Click("bench-network");
            BenchmarkSession s = Assert.Single(Benchmark.History());
            Assert.Contains(s.Metrics, m => m.Id == "net-loss-127.0.0.1" && m.Value == 0);
            Assert.Contains(s.Metrics, m => m.Id == "net-ping-avg-127.0.0.1");
            Assert.Contains("Rede — latência de DNS: não medida (DALBEDEX_NET_HOST leva os endereços de fora para 127.0.0.1).", s.Notes);

            // Disk refuses before writing on this platform and adds no disk- metric to the
            // existing session.
            ui.Click("bench-disk");
            Assert.Equal("O teste de disco exige Windows.", ui.Find<PageText>("bench-progress").Text);
            Assert.DoesNotContain(Benchmark.History().Single().Metrics, m => m.Id.StartsWith("disk-"));
        }
    }

    [Fact]
    public void WithTheNetworkSettingEveryBenchmarkPingStaysOnThisMachine()
    {
        // TestUi sets NetHost.Host to 127.0.0.1, as DALBEDEX_NET_HOST does; the router of this machine is a target too.
        using (new TestUi(false))
        {
            List<string> lines = new List<string>();
            // Waiting on the task ensures every progress line has been collected before the
            // asserts run.
            Benchmark.RunNetwork(Benchmark.NewSession(), false, System.Threading.CancellationToken.None, lines.Add).Wait();
            List<string> pinged = lines.Where(l => l.StartsWith("Rede: 30 pings para ")).ToList();
            Assert.NotEmpty(pinged);
            // Every ping line must name loopback, the router's included, so no packet leaves the
            // machine.
            Assert.All(pinged, l => Assert.Equal("Rede: 30 pings para 127.0.0.1…", l));
        }
    }

    [Fact]
    public void StressShowsItsSamplesAndCancelStopsIt()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open("Benchmark");
            // The button is clicked directly and the sample polled for up to 15 seconds, so the
            // stress run is still going when cancel is pressed.
            ui.Find<Button>("bench-stress").PerformClick();
            PageText sample = ui.Find<PageText>("bench-stress-sample");
            TestUi.WaitFor(() => sample.Text.Length > 0, 15000);
            // A sample gives elapsed whole seconds and states that clock and temperature are
            // unavailable.
            Assert.Matches(@"^\d+ s · clock não informado · sem sensor de temperatura$", sample.Text);
            ui.Click("bench-cancel");
            Assert.StartsWith("Parado a pedido.", ui.Find<PageText>("bench-progress").Text);
            // Without a temperature sensor, the stop message also warns that no heat cut-off was
            // applied.
            Assert.EndsWith("Sem sensor de temperatura: o teste não teve corte automático por calor.", ui.Find<PageText>("bench-progress").Text);
        }
    }

    [Theory]
    [InlineData("Desempenho de inicialização", "boot-findings", "Não foi possível ler o log de inicialização: Microsoft-Windows-Diagnostics-Performance/Operational: disponível só no Windows.", "O Windows ainda não registrou inicializações medidas.")]
    [InlineData("Travamentos", "crash-findings", "Não foi possível ler o log System, Application: disponível só no Windows.", "Nenhuma tela azul, tela preta ou desligamento inesperado registrado nos últimos 30 dias.")]
    public void WindowsLogPagesShowTheCodesOwnMessageHere(string title, string report, string refusal, string result)
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open(title);
            // Lets the page's background read finish before its report is inspected.
            ui.Wait();
            // Line one holds the read failure, line two the result; the result is checked only as
            // a prefix.
            string[] lines = ui.Find<TextBox>(report).Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(refusal, lines[0]);
            Assert.StartsWith(result, lines[1]);
        }
    }

    [Fact]
    public void WindowsRepairShowsWhyItCouldNotRun()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open("Diagnósticos oficiais");
            // The summary must end with the missing dism.exe, and no step may be listed.
            ui.Click("official-repair-all");
            string summary = ui.Find<PageText>("official-summary").Text;
            Assert.Contains("Ferramenta do Windows não encontrada: ", summary);
            Assert.EndsWith("dism.exe", summary);
            Assert.Empty(ui.Find<CatalogList>("official-steps").Items);
        }
    }

    [Fact]
    public void DiagnosisShowsThisPcAndTheSavedErrorsUntilDiscarded()
    {
        using (TestUi ui = new TestUi())
        {
            // An error saved before the page opens must appear in the page's error box.
            ErrorReports.Capture(new InvalidOperationException("leitura falhou"), false);
            ui.Open("Diagnóstico");
            ui.Wait();
            Assert.Contains(Environment.ProcessorCount + " núcleos lógicos", ui.Find<PageText>("diag-hardware").Text);
            Assert.StartsWith("Windows: ", ui.Find<PageText>("diag-windows").Text);
            Assert.EndsWith("· System.InvalidOperationException: leitura falhou", ui.Find<TextBox>("diag-errors").Text);

            // Discarding empties both the box and ErrorReports.Pending.
            ui.Click("diag-discard");
            ui.Wait();
            Assert.Equal("Nenhum erro do app guardado.", ui.Find<TextBox>("diag-errors").Text);
            Assert.Empty(ErrorReports.Pending());

            // A repair shortcut opens its page.
            ui.Click("diag-disk");
            Assert.Equal("Saúde do disco", ui.Form.CurrentTitle);
        }
    }

    [Fact]
    public void LatencyMeasurementEndsInItsVerdictHere()
    {
        using (TestUi ui = new TestUi())
        {
            ui.Open("Latência do sistema");
            ui.Click("latency-start");
            Assert.Equal("Sem rastreamento do kernel: só a carga média dos contadores foi medida (não diz qual driver).", ui.Find<PageText>("latency-verdict").Text);
            Assert.Contains("Rastreamento do kernel: disponível só no Windows.", ui.Find<TextBox>("latency-report").Text);
        }
    }

    [Fact]
    public void SupportReportHoldsTheMachineAndStartUpReadingsWithNamesAndPathsScrubbed()
    {
        using (TestUi ui = new TestUi())
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The message embeds the real profile path, so the text box and the saved file must
            // carry %USERPROFILE% and never the path itself.
            ErrorReports.Capture(new IOException("sem acesso a " + Path.Combine(profile, "jogos")), false);
            ui.Open("Suporte");
            ui.Click("support-save");
            string report = ui.Find<TextBox>("support-report").Text;
            Assert.Contains("Hardware: " + SupportReport.HardwareText(), report);
            // Start-up produces eight readings, each recorded either as a timing or as a failure.
            Assert.Equal(8, ui.Form.StartTimings.Count + ui.Form.StartFailures.Count);
            Assert.Contains("Leituras da abertura: " + string.Join(" · ", ui.Form.StartTimings), report);
            Assert.Contains("sem acesso a %USERPROFILE%", report);
            Assert.DoesNotContain(profile, report);
            string status = ui.Find<PageText>("support-status").Text;
            Assert.StartsWith("Relatório salvo em ", status);
            // Exactly one file is expected in the support folder, and the status must name its
            // path.
            string saved = Directory.GetFiles(Path.Combine(App.DataRoot, "suporte")).Single();
            Assert.Contains(saved, status);
            Assert.Contains("sem acesso a %USERPROFILE%", File.ReadAllText(saved));
        }
    }

    // ---- the rules underneath ----

    [Theory]
    [InlineData(true, 100, 110, "(+10.0%) · MELHOR")]
    [InlineData(false, 100, 110, "(+10.0%) · PIOR")]
    [InlineData(true, 100, 97.5, "(-2.5%) · igual (dentro do ruído de 3%)")]
    [InlineData(false, 0, 5, "(—) · PIOR")]
    public void CompareFollowsEachMetricsDirectionAndTheNoiseBand(bool higherIsBetter, double before, double after, string expected)
    {
        // Both sessions share the id m, which is what makes their values comparable.
        Func<double, BenchmarkSession> session = v => new BenchmarkSession { Metrics = { new BenchmarkMetric { Id = "m", Name = "M", Unit = "u", Value = v, HigherIsBetter = higherIsBetter } } };
        // 100 to 110 is +10.0%: better when higher is better, worse otherwise. 100 to 97.5 is
        // -2.5%, inside the 3% band, so equal. From 0 no percentage exists, yet 0 to 5 on a
        // lower-is-better metric is still worse.
        Assert.Contains(expected, Benchmark.Compare(session(before), session(after)));
    }

    [Theory]
    [InlineData("c:\\", 1024, 100000, "C:\\BelmeLix-benchmark.tmp")]
    [InlineData("C", 1024, 100000, "Escolha uma unidade (ex.: C:).")]
    [InlineData("D:", 32, 100000, "Tamanho de teste entre 64 MB e 8 GB.")]
    [InlineData("D:", 1024, 3000, "Espaço livre insuficiente: o teste precisa do tamanho escolhido mais 2 GB de folga.")]
    public void DiskTestChecksDriveAndSizeBeforeWriting(string drive, long requestedMb, long freeMb, string expected)
    {
        try
        {
            // "c:\" is upper-cased into the path, while "C" without a colon throws. 32 MB is under
            // the 64 MB floor. 1024 MB plus 2048 MB of headroom is 3072 MB, more than 3000 free.
            // ArgumentException is matched only as a prefix because its message can carry more
            // text.
            string path = Benchmark.TempPath(drive);
            Benchmark.DiskTestBytes(requestedMb * 1048576, freeMb * 1048576);
            // Reached only when both checks pass, so only the valid case compares a path.
            Assert.Equal(expected, path);
        }
        catch (ArgumentException ex) { Assert.StartsWith(expected, ex.Message); }
        catch (InvalidOperationException ex) { Assert.Equal(expected, ex.Message); }
    }

    [Theory]
    [InlineData(6144, 512)]
    [InlineData(300, 64)]
    [InlineData(1000, 112)]
    public void RamBufferIsAnEighthOfFreeMemoryWithinItsBounds(long availableMb, long expectedMb)
    {
        // 6144 MB gives 768 MB, capped at 512. 300 MB gives 37.5 MB, raised to 64. 1000 MB yields
        // 112 MB, below the plain eighth of 125.
        Assert.Equal(expectedMb * 1048576, Benchmark.RamBufferBytes(availableMb * 1048576));
    }

    [Theory]
    [InlineData(true, "caiu de 41 s (média de 2) para 20 s (média de 3)")]
    [InlineData(false, "Tendência: as inicializações recentes estão mais rápidas que as anteriores (20 s contra 41 s).")]
    public void BootFindingsCompareAroundTheLastOptimizationOrShowTheTrend(bool optimized, string expected)
    {
        DateTime now = new DateTime(2025, 3, 10, 12, 0, 0);
        BootHistory h = new BootHistory();
        long[] mainPath = { 20000, 21000, 19000, 40000, 42000 };
        // Sample i is i days old, so the two slow boots are the oldest, and only the oldest is
        // marked degraded. TotalMs runs 5 s above the main path, but the expected figures follow
        // the main path.
        for (int i = 0; i < mainPath.Length; i++) h.Samples.Add(new BootSample { Time = now.AddDays(-i), MainPathMs = mainPath[i], TotalMs = mainPath[i] + 5000, Degraded = i == 4 });
        // A cut-off 2.5 days back splits the boots into 3 after it, averaging 20 s, and 2 before
        // it, averaging 41 s. With no optimization date, the same split is reported as a trend.
        List<string> findings = BootPerformance.Findings(h, optimized ? now.AddDays(-2.5) : (DateTime?)null, false);
        Assert.Contains(findings, f => f.Contains(expected));
        Assert.Contains(findings, f => f.StartsWith("O Windows marcou ao menos uma inicialização como lenta."));
    }

    [Fact]
    public void BootEventFieldsAreReadAsTheEventLogWritesThem()
    {
        // The event log renders an event's XML with single quotes.
        Dictionary<string, long> fields = BootPerformance.Parse("<EventData><Data Name='BootTime'>25000</Data><Data Name='MainPathBootTime'>20000</Data></EventData>");
        // The lowercase key must still find MainPathBootTime, so field lookup ignores case.
        Assert.Equal(25000, fields["BootTime"]);
        Assert.Equal(20000, fields["mainpathboottime"]);
    }

    [Theory]
    [InlineData("sfc", "P\0r\0o\0t\0e\0ç\0ã\0o\0 \0d\0e\0 \0R\0e\0c\0u\0r\0s\0o\0s\0 \0d\0o\0 \0W\0i\0n\0d\0o\0w\0s\0 \0n\0ã\0o\0 \0e\0n\0c\0o\0n\0t\0r\0o\0u\0 \0n\0e\0n\0h\0u\0m\0a\0 \0v\0i\0o\0l\0a\0ç\0ã\0o\0", "ok")]
    [InlineData("sfc", "Windows Resource Protection found corrupt files but was unable to fix some of them.", "bad")]
    [InlineData("dism", "The component store is repairable.\r\nThe operation completed successfully.", "bad")]
    [InlineData("dism", "A operação de restauração foi concluída com êxito.", "fixed")]
    [InlineData("dism", "Error: 740\r\nElevated permissions are required to run DISM.", "error")]
    public void RepairReadsTheToolsVerdictInBothLanguages(string tool, string output, string level)
    {
        // The first sfc case has a null character after every letter and must still read as ok.
        Assert.Equal(level, tool == "sfc" ? WindowsRepair.SfcLevel(output) : WindowsRepair.DismLevel(output));
    }

    [Theory]
    [InlineData("bad,fixed,ok", "REPARADO — reinicie o PC para concluir")]
    [InlineData("ok,bad", "ATENÇÃO — alguns arquivos não puderam ser reparados")]
    [InlineData("ok,ok", "TUDO CERTO — os arquivos do Windows estão íntegros")]
    [InlineData("error,error,error", "CONCLUÍDO — veja cada etapa")]
    public void RepairSummaryComesFromTheWorstStep(string levels, string expected)
    {
        string[] l = levels.Split(',');
        // The last step is named SFC and every earlier one DISM. A fixed step outranks a bad one,
        // and all-error ends in a neutral summary.
        List<RepairStep> steps = l.Select((level, i) => new RepairStep { Name = i == l.Length - 1 ? "SFC" : "DISM", Level = level }).ToList();
        Assert.Equal(expected, WindowsRepair.Summary(steps, false));
    }

    [Theory]
    [InlineData(@"C:\Users\fulano\AppData\x.log", @"%USERPROFILE%\AppData\x.log")]
    [InlineData("conta fulano@mail.com, ip 192.168.0.10", "conta <e-mail>, ip <ip>")]
    [InlineData("versão 1.2.3.4.5 às 10:20:30", "versão 1.2.3.4.5 às 10:20:30")]
    [InlineData("placa 00-1A-2B-3C-4D-5E no PC-DA-SALA", "placa <mac> no <pc>")]
    [InlineData("fulano e fulanos", "<usuário> e fulanos")]
    [InlineData("chave DALBEDEX-AB12-CD34-EF56-GH78", "chave DALBEDEX-••••-••••-••••-GH78")]
    public void ScrubTakesOutWhatIdentifiesThePerson(string text, string expected)
    {
        // The user name is replaced only as a whole word, and a dotted version number or a time
        // must survive untouched. A key keeps only its first and last groups.
        SupportInput input = new SupportInput { Profile = @"C:\Users\fulano\", UserName = "fulano", MachineName = "PC-DA-SALA" };
        Assert.Equal(expected, SupportReport.Scrub(text, input));
    }

    [Theory]
    [InlineData(null, 1000, 10, "PROBLEMA PROVÁVEL")]
    [InlineData(null, 120, 999.9, "ATENÇÃO")]
    [InlineData(null, 499, 20, "BOM")]
    [InlineData("sem admin", 0, 0, "Sem rastreamento do kernel")]
    [InlineData("sem admin", 600, 0, "ATENÇÃO")]
    public void LatencyVerdictFollowsTheWorstRoutine(string traceError, double maxDpc, double maxIsr, string expected)
    {
        // Dpcs is set only when a DPC time exists, so the zero case has no routines. 600 µs still
        // gives a warning despite a trace error, so measured data outranks the error.
        LatencyResult r = new LatencyResult { TraceError = traceError, MaxDpcUs = maxDpc, MaxIsrUs = maxIsr, Dpcs = maxDpc > 0 ? 5 : 0 };
        Assert.StartsWith(expected, LatencyLab.Verdict(r));
    }

    [Theory]
    [InlineData("0x0000009F (0xfffff, 0x2)", 0x9Fu)]
    [InlineData("1a", 0x1Au)]
    [InlineData("0x1FFFFFFFF", null)]
    [InlineData("  ", null)]
    public void CrashCodesParseFromEventText(string text, uint? expected)
    {
        // A leading hex code is read with or without 0x and its parameters ignored. A value over
        // 32 bits or blank text yields null.
        Assert.Equal(expected, CrashReport.ParseCode(text));
    }
}
