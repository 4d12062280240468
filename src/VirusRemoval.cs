/*
 * Wraps the Microsoft Defender command-line scanner and its PowerShell cmdlets to read protection
 * state, run scans, list and remove detected threats, read the quarantine and start an offline
 * scan. It also checks the registry and the hosts file for common persistence hijacks. Scans go
 * through RunMpCmd, which finds the executable with MpCmdRun, takes arguments from ScanArguments,
 * and returns an exit code that ScanVerdict turns into text. State and threats come from
 * PowerShell scripts that print compact JSON, which ReadState and ReadThreats map onto
 * DefenderState and ThreatEntry. The class keeps no state between calls, so every call reads the
 * system again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>
/// One detection row, filled by JSON deserialization in ReadThreats; the property names match the
/// keys the threat script emits.
/// </summary>
public class ThreatEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Holds the SeverityID that SeverityText maps; 0 means the detection had no matching threat
    /// record.
    /// </summary>
    public int Severity { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// Holds the ThreatStatusID that StatusText and NeedsAction interpret.
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// All affected resources joined into one string with " | ".
    /// </summary>
    public string Resources { get; set; }
    /// <summary>
    /// UTC round-trip ("o") timestamp kept as text, or empty when Defender gave no detection time.
    /// </summary>
    public string Detected { get; set; }
    public string Process { get; set; }
}

// Verificadores de confiança e o que cada um cobre, recomendados como
// segunda opinião ao lado do Defender.
public class SecondOpinionTool
{
    public string Name;
    public string Note;     // o que cobre, em uma frase
    /// <summary>
    /// Only the first entry built by SecondOpinion sets this; every other entry leaves it null.
    /// </summary>
    public string WingetId; // quando existe e vale instalar
    public string Url;      // página oficial de download
}

// Estado do Microsoft Defender: o que responde por trás da aba do módulo.
public class DefenderState
{
    /// <summary>
    /// False when the status script failed; Error then holds the message and every other field
    /// keeps its default.
    /// </summary>
    public bool Available;
    public string Error;
    /// <summary>
    /// Stays -1 when ReadState cannot recognise the mode text.
    /// </summary>
    public int RunningMode = -1; // 0 normal, 1 passivo (outro AV manda), 2 EDR
    /// <summary>
    /// The nullable flags stay null when the JSON value is missing or does not parse as a boolean.
    /// </summary>
    public bool? RealTime;
    public bool? Antivirus;
    public string Signature;
    /// <summary>
    /// Converted to local time by ReadState.
    /// </summary>
    public DateTime? SignatureUpdated;
    public int? QuickScanAge;  // dias desde a última verificação rápida
    public int? FullScanAge;
    /// <summary>
    /// Comma-joined display names of non-Defender products; empty when there are none or the
    /// Security Center query failed.
    /// </summary>
    public string OtherAntivirus;
}

// Remoção de vírus: o verificador do Microsoft Defender (MpCmdRun) é a
// base — detecta e remove de fato e vem com o Windows. Em volta dele:
// estado do Defender ao vivo, ameaças das verificações (com remoção),
// quarentena, verificação offline e caça-sequestros (IFEO/hosts/proxy).
internal static class VirusRemoval
{
    internal const string Page = "Remoção de vírus";

    // Escopos de verificação do MpCmdRun.
    internal const string Quick = "rapida";
    /// <summary>
    /// ScanArguments compares the kind against these exact values and throws for anything else.
    /// </summary>
    internal const string Full = "completa";
    internal const string Folder = "pasta";

    /// <summary>
    /// Fills one hashtable and prints it as a single compact JSON object for ReadState.
    /// Get-MpComputerStatus uses -ErrorAction Stop, so a missing Defender fails the whole script
    /// instead of producing partial data. The SecurityCenter2 query has its own try/catch, so a
    /// failure there only blanks Other. The signature date is written as UTC in "o" format so it
    /// parses back the same way under any locale.
    /// </summary>
    internal const string StatusScript =
        "$o=@{}; $s=Get-MpComputerStatus -ErrorAction Stop; $o['Mode']=[string]$s.AMRunningMode; "
        + "$o['RealTime']=[bool]$s.RealTimeProtectionEnabled; $o['Antivirus']=[bool]$s.AntivirusEnabled; "
        + "$o['Signature']=[string]$s.AntivirusSignatureVersion; "
        + "$o['Updated']=if($s.AntivirusSignatureLastUpdated){([datetime]$s.AntivirusSignatureLastUpdated).ToUniversalTime().ToString('o')}else{''}; "
        + "$o['QuickAge']=[int]$s.QuickScanAge; $o['FullAge']=[int]$s.FullScanAge; "
        + "try{$o['Other']=(@(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction Stop"
        + " | Where-Object {$_.displayName -notmatch 'Windows Defender|Microsoft Defender'} | ForEach-Object {$_.displayName}) -join ', ')}"
        + "catch{$o['Other']=''}; $o | ConvertTo-Json -Compress";

    private static string T(string s)
    {
        // Routes every user-visible string in this class through AppLanguage.T, including the raw
        // error message in StateText.
        return AppLanguage.T(s);
    }

    // MpCmdRun mora na pasta de plataforma mais recente; sem ela, vale o
    // caminho clássico em Arquivos de Programas. Sem nenhum dos dois, null.
    internal static string MpCmdRun()
    {
        try
        {
            string plat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft\\Windows Defender\\Platform");
            if (Directory.Exists(plat))
            {
                // Folders whose names are not versions are dropped. Ordering by Version is
                // numeric, so 4.18.10 ranks above 4.18.9, unlike plain string ordering.
                var best = Directory.GetDirectories(plat)
                    .Select(d => new { Dir = d, Ver = ParseVersion(Path.GetFileName(d)) })
                    .Where(x => x.Ver != null && File.Exists(Path.Combine(x.Dir, "MpCmdRun.exe")))
                    .OrderByDescending(x => x.Ver)
                    .FirstOrDefault();
                if (best != null) return Path.Combine(best.Dir, "MpCmdRun.exe");
            }
        }
        catch { }
        // Reached when the Platform folder is missing, has no usable candidate, or listing it
        // throws.
        string classic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                      "Windows Defender\\MpCmdRun.exe");
        return File.Exists(classic) ? classic : null;
    }

    private static Version ParseVersion(string text)
    {
        string core = (text ?? "").Split('-')[0];
        Version version;
        return Version.TryParse(core, out version) ? version : null;
    }

    // Argumentos do MpCmdRun por tipo de verificação. Pasta exige caminho
    // validado (anti-injeção): unidade local ou SMB, sem aspas.
    internal static string ScanArguments(string kind, string folder)
    {
        if (kind == Quick) return "-Scan -ScanType 1";
        if (kind == Full) return "-Scan -ScanType 2";
        if (kind == Folder)
        {
            // Rejects blank paths and any double quote, because a quote would close the quoted
            // -File argument early. The path must also start with a drive root such as "C:\" or a
            // UNC prefix such as "\\server\", so relative paths and "C:folder" fail.
            if (string.IsNullOrWhiteSpace(folder) || folder.IndexOf('"') >= 0
                || !Regex.IsMatch(folder, @"^([A-Za-z]:\\|\\\\[^\\]+\\)"))
                throw new ArgumentException(T("Pasta inválida."));
            // Trailing backslashes are stripped, because a backslash right before the closing
            // quote would escape it: "C:\Temp\" becomes "C:\Temp".
            string f = folder.TrimEnd('\\');
            // A bare root "D:\" trims to "D:" and becomes "D:\\". Two backslashes before a quote
            // parse as one literal backslash, so the argument reads back as D:\.
            if (f.EndsWith(":")) f += "\\\\"; // raiz de unidade
            return "-Scan -ScanType 3 -File \"" + f + "\"";
        }
        throw new ArgumentException(T("Tipo de verificação desconhecido."));
    }

    // Veredito do código de saída do MpCmdRun -Scan.
    internal static string ScanVerdict(int exitCode)
    {
        if (exitCode == 0) return T("Nenhuma ameaça encontrada.");
        if (exitCode == 2) return T("Ameaças encontradas — veja a lista abaixo e clique em Remover ameaças.");
        // Any other code is shown in decimal and 8-digit hex; exit code 1 prints "1 (0x00000001)".
        return T("A verificação terminou com o código") + " " + exitCode + " (0x" + exitCode.ToString("X8")
               + "). " + T("Confira se o Defender está ativo e atualizado.");
    }

    // Roda o MpCmdRun com cancelamento que consegue MATAR o processo e lê a
    // saída em background, para o pipe cheio não travar o processo.
    internal static int RunMpCmd(string arguments, CancellationToken token, Action<string> line)
    {
        // The executable is looked up again on every run; a missing Defender becomes
        // FileNotFoundException before anything starts.
        string exe = MpCmdRun();
        if (exe == null) throw new FileNotFoundException(
            T("O Microsoft Defender (MpCmdRun.exe) não foi encontrado neste Windows."));
        // Output is redirected only when a line callback is given; without one, nothing is read
        // back.
        ProcessStartInfo psi = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = line != null,
            RedirectStandardError = line != null
        };
        using (Process p = new Process { StartInfo = psi })
        {
            p.Start();
            Task<byte[]> outTask = null, errTask = null;
            if (line != null)
            {
                // A saída vai DRENADA em paralelo: se ninguém ler, o processo
                // trava com o pipe cheio.
                outTask = ReadAll(p.StandardOutput.BaseStream);
                errTask = ReadAll(p.StandardError.BaseStream);
            }
            // Polls every 500 ms, so a cancellation is noticed within about half a second.
            while (!p.WaitForExit(500))
            {
                if (token.IsCancellationRequested)
                {
                    // Only scan commands get a separate "-Scan -Cancel" request, which has up to
                    // 15 s to finish. The main process then gets 5 s to exit before it is killed.
                    // Failures in either step are swallowed, and cancellation always ends in
                    // OperationCanceledException.
                    if (arguments.StartsWith("-Scan"))
                    {
                        // Pede ao Defender para parar a verificação antes de
                        // matar o processo.
                        try
                        {
                            using (Process cancel = Process.Start(new ProcessStartInfo(exe, "-Scan -Cancel")
                            { UseShellExecute = false, CreateNoWindow = true }))
                                cancel.WaitForExit(15000);
                        }
                        catch { }
                    }
                    try { if (!p.WaitForExit(5000)) p.Kill(); }
                    catch { }
                    throw new OperationCanceledException(token);
                }
            }
            p.WaitForExit(); // filas assíncronas do .NET
            // outTask and errTask are set exactly when line is non-null. All stdout lines are
            // delivered before any stderr lines, not interleaved. Each line is trimmed, which also
            // drops the '\r' of CRLF, and blank lines are skipped.
            if (line != null)
                foreach (byte[] l in new[] { outTask.Result, errTask.Result })
                {
                    string text = DecodeConsole(l);
                    foreach (string ln in text.Split('\n'))
                        if (!string.IsNullOrWhiteSpace(ln)) line(ln.Trim());
                }
            return p.ExitCode;
        }
    }

    private static Task<byte[]> ReadAll(Stream stream)
    {
        // Copies the whole stream on a thread-pool task; it completes only when the child process
        // closes that pipe.
        return Task.Run(() =>
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        });
    }

    internal static string DecodeConsole(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return "";
        // A UTF-16LE byte-order mark is decoded as Unicode, skipping the two mark bytes.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        // A saída pode vir em UTF-16 ou no texto do console. A heurística
        // só mexe quando sobram NULs (ASCII em UTF-16 emparelhado) — assim
        // saída normal em português (acentos) não vira lixo chinês.
        int nuls = 0;
        // Samples up to 200 byte pairs and counts zero high bytes. "OK" in UTF-16 is 4F 00 4B 00:
        // sample 2, nuls 2, and 4 > 2 selects Unicode. A one-byte input gives sample 0 and falls
        // through to the OEM page.
        int sample = Math.Min(bytes.Length / 2, 200);
        for (int i = 0; i < sample; i++)
            if (bytes[2 * i + 1] == 0) nuls++;
        if (sample > 0 && nuls * 2 > sample) return Encoding.Unicode.GetString(bytes);
        Encoding enc;
        // Uses the current culture's OEM code page, which console tools commonly write in; 850 is
        // the fallback if that page cannot be loaded.
        try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        catch { enc = Encoding.GetEncoding(850); }
        return enc.GetString(bytes);
    }

    private const string Winlogon = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";
    private const string Ifeo = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options";

    // Roda um script PowerShell; código de saída diferente de zero vira
    // exceção com a saída resumida.
    private static string PowerShell(string script, int timeout)
    {
        // The timeout is in milliseconds and is passed straight through. On failure the output is
        // compacted to 300 characters, and a null output on success becomes "".
        CommandResult r = AppRemoval.PowerShell(script, timeout);
        if (r.ExitCode != 0) throw new InvalidOperationException(PowerShellOutput.Compact(r.Output, 300));
        return r.Output ?? "";
    }

    // Estado do Defender lido via Get-MpComputerStatus, em JSON.
    internal static DefenderState ReadState()
    {
        DefenderState s = new DefenderState();
        try
        {
            // Any failure here, in the script or in the JSON parse, lands in the catch and marks
            // Defender unavailable.
            string raw = PowerShell(StatusScript, 60000).Trim();
            var d = App.Json.Deserialize<Dictionary<string, object>>(raw);
            // Missing or null keys give null, so the TryParse calls below fail and the matching
            // nullable fields stay null.
            Func<string, string> get = k => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : null;
            s.Available = true;
            string mode = get("Mode") ?? "";
            // Checks run in order. Text containing "Normal" gives 0, "Passive" or "SxS" gives 1,
            // "EDR" gives 2, and anything else gives -1. For example, "SxS Passive Mode" maps to
            // 1.
            s.RunningMode = mode.IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
                          : mode.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0
                            || mode.IndexOf("SxS", StringComparison.OrdinalIgnoreCase) >= 0 ? 1
                          : mode.IndexOf("EDR", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : -1;
            bool b;
            if (bool.TryParse(get("RealTime"), out b)) s.RealTime = b;
            if (bool.TryParse(get("Antivirus"), out b)) s.Antivirus = b;
            s.Signature = get("Signature");
            DateTime dt;
            // RoundtripKind keeps the UTC kind from the "o" string, so ToLocalTime shifts it
            // correctly. An empty string fails to parse and leaves the date null.
            if (DateTime.TryParse(get("Updated"), null, DateTimeStyles.RoundtripKind, out dt))
                s.SignatureUpdated = dt.ToLocalTime();
            int n;
            if (int.TryParse(get("QuickAge"), out n)) s.QuickScanAge = n;
            if (int.TryParse(get("FullAge"), out n)) s.FullScanAge = n;
            s.OtherAntivirus = get("Other");
        }
        catch (Exception e)
        {
            s.Available = false;
            s.Error = e.Message;
        }
        return s;
    }

    private static string Age(int? days)
    {
        // Null, negative and values of 65535 or more all read as "never". 0 gives today, 1
        // yesterday, and 5 gives "há 5 dias".
        if (days == null || days < 0 || days >= 65535) return T("nunca");
        if (days == 0) return T("hoje");
        if (days == 1) return T("ontem");
        return T("há") + " " + days + " " + T("dias");
    }

    // Frase do estado de proteção na tela.
    internal static string StateText(DefenderState s, DateTime now)
    {
        // A null state means the read has not finished yet.
        if (s == null) return T("Lendo o Microsoft Defender…");
        if (!s.Available) return T("O Microsoft Defender não respondeu:") + " " + T(s.Error ?? "");
        StringBuilder sb = new StringBuilder();
        // Priority: passive mode first, then antivirus off, then real-time off. A null flag counts
        // as on, because only an explicit false is reported.
        sb.Append(s.RunningMode == 1
            ? T("Defender em modo passivo — outro antivírus está no comando")
            : (s.Antivirus == false ? T("Antivírus do Defender DESLIGADO")
               : (s.RealTime == false ? T("Proteção em tempo real DESLIGADA")
                  : T("Protegido pelo Microsoft Defender"))));
        if (!string.IsNullOrWhiteSpace(s.OtherAntivirus))
            sb.Append(" · " + T("também instalado:") + " " + s.OtherAntivirus);
        // Definitions under an hour old read "agora há pouco". Older ones pass truncated whole
        // days to Age, so 30 hours becomes 1 day, "ontem". A future timestamp gives negative hours
        // and also reads "agora há pouco".
        sb.Append("\r\n" + T("Definições") + " " + (s.Signature ?? "?") + " · "
                  + (s.SignatureUpdated == null ? T("sem data")
                     : T("atualizadas") + " " + ((now - s.SignatureUpdated.Value).TotalHours < 1
                       ? T("agora há pouco") : Age((int)(now - s.SignatureUpdated.Value).TotalDays))));
        sb.Append(" · " + T("rápida:") + " " + Age(s.QuickScanAge) + " · " + T("completa:") + " " + Age(s.FullScanAge));
        return sb.ToString();
    }

    // Vira amarelo quando as definições estão velhas (3+ dias) — verificação
    // com definições velhas é verificação fraca.
    internal static bool Outdated(DefenderState s, DateTime now)
    {
        // Null or unavailable state is never flagged. An available state with no date is flagged,
        // and so is one 3 days old or more; 71 hours is 2.96 days and is not flagged.
        return s != null && s.Available && (s.SignatureUpdated == null
               || (now - s.SignatureUpdated.Value).TotalDays >= 3);
    }

    // Ameaças: o que o Defender detectou, com nome, gravidade, status, os
    // recursos afetados e o processo. Teto de 200 (das mais recentes) para
    // não explodir a tela.
    internal const string ThreatScript =
        "$t=@{}; foreach($x in @(Get-MpThreat -ErrorAction SilentlyContinue)){$t[[string]$x.ThreatID]=$x}; "
        + "$out=@(Get-MpThreatDetection -ErrorAction SilentlyContinue | Sort-Object InitialDetectionTime -Descending"
        + " | Select-Object -First 200 | ForEach-Object { $th=$t[[string]$_.ThreatID];"
        + " [pscustomobject]@{Id=[string]$_.ThreatID; Name=$(if($th){[string]$th.ThreatName}else{''});"
        + " Severity=$(if($th){[int]$th.SeverityID}else{0}); Active=$(if($th){[bool]$th.IsActive}else{$false});"
        + " Status=[int]$_.ThreatStatusID; Resources=((@($_.Resources) | ForEach-Object {[string]$_}) -join ' | ');"
        + " Detected=$(if($_.InitialDetectionTime){([datetime]$_.InitialDetectionTime).ToUniversalTime().ToString('o')}else{''});"
        + " Process=[string]$_.ProcessName} }); ConvertTo-Json -InputObject $out -Depth 3 -Compress";

    internal static List<ThreatEntry> ReadThreats()
    {
        // Runs ThreatScript with a 90 s timeout. The script joins each detection to its threat by
        // ThreatID, so detections without a threat record get an empty name, severity 0 and Active
        // false. Results are sorted newest first and capped at 200. Cmdlet errors are silenced, so
        // a failure there yields an empty list rather than an exception.
        string raw = PowerShell(ThreatScript, 90000).Trim();
        // No output or a JSON null means no detections.
        if (raw.Length == 0 || raw == "null") return new List<ThreatEntry>();
        if (raw.StartsWith("{")) raw = "[" + raw + "]"; // 1 detecção vem sem array
        // A null deserialization result and null elements are both turned into an empty list or
        // filtered out, so callers never see a null entry.
        return (App.Json.Deserialize<List<ThreatEntry>>(raw) ?? new List<ThreatEntry>())
               .Where(t => t != null).ToList();
    }

    internal static string SeverityText(int id)
    {
        // Only IDs 1, 2, 4 and 5 have names; 0, which ReadThreats uses when there is no threat
        // record, and 3 fall to unknown.
        switch (id)
        {
            case 1: return T("Baixa");
            case 2: return T("Moderada");
            case 4: return T("Alta");
            case 5: return T("Grave");
            default: return T("Desconhecida");
        }
    }

    internal static string StatusText(int id)
    {
        switch (id)
        {
            case 1: return T("Detectada");
            case 2: return T("Limpa");
            case 3: return T("Em quarentena");
            case 4: return T("Removida");
            case 5: return T("Permitida");
            case 6: return T("Bloqueada");
            case 102: return T("Falha na quarentena");
            case 103: return T("Falha na remoção");
            case 104: return T("Falha ao permitir");
            case 105: return T("Abandonada");
            case 107: return T("Falha ao bloquear");
            default: return T("Desconhecido");
        }
    }

    internal static bool NeedsAction(ThreatEntry t)
    {
        // True for active threats, plain detections (1) and the failed quarantine, removal and
        // block statuses (102, 103, 107). Quarantined (3) or removed (4) entries need nothing
        // unless still active.
        return t.Active || t.Status == 1 || t.Status == 102 || t.Status == 103 || t.Status == 107;
    }

    // Remove as ameaças ativas detectadas.
    internal static void RemoveActive()
    {
        // Allows up to ten minutes; any failure surfaces as InvalidOperationException from the
        // PowerShell helper.
        PowerShell("Remove-MpThreat -ErrorAction Stop", 600000);
    }

    // Inicia a verificação offline do Microsoft Defender (fora do Windows).
    internal static void StartOffline()
    {
        // Allows two minutes for the cmdlet to return; failure throws like RemoveActive.
        PowerShell("Start-MpWDOScan -ErrorAction Stop", 120000);
    }

    internal static string QuarantineList()
    {
        StringBuilder output = new StringBuilder();
        // Runs without cancellation. The captured text includes stderr lines, since RunMpCmd
        // delivers both streams.
        int code = RunMpCmd("-Restore -ListAll", CancellationToken.None, l => output.AppendLine(l));
        string listed = output.ToString().Trim();
        // Any listed text is returned even with a nonzero exit code; only empty output plus a
        // nonzero code is reported as a failure.
        if (listed.Length > 0) return listed;
        if (code != 0) return T("Não foi possível ler a quarentena. Código") + " " + code;
        return T("A quarentena está vazia.");
    }

    // O que um antivírus às vezes não vê e o Defender pode nem registrar.
    internal static List<SecondOpinionTool> SecondOpinion()
    {
        // Builds a new list of eight tools on every call, so the notes are translated in the
        // language current at call time.
        return new List<SecondOpinionTool>
        {
            new SecondOpinionTool { Name = "Malwarebytes Free",
                Note = T("Scanner forte contra trojans, ransomware e PUPs. Convive com o Defender (a versão grátis não fica residente depois do teste)."),
                WingetId = "Malwarebytes.Malwarebytes", Url = "https://www.malwarebytes.com/mwb-download" },
            new SecondOpinionTool { Name = "Malwarebytes AdwCleaner",
                Note = T("Especialista em adware, barras de ferramentas, sequestro de navegador e programas indesejados. Portátil."),
                Url = "https://www.malwarebytes.com/adwcleaner" },
            new SecondOpinionTool { Name = "Kaspersky Virus Removal Tool (KVRT)",
                Note = T("Motor da Kaspersky, portátil, sem instalar. Muito bom contra rootkits e trojans."),
                Url = "https://www.kaspersky.com/downloads/free-virus-removal-tool" },
            new SecondOpinionTool { Name = "ESET Online Scanner",
                Note = T("Motor da ESET, verificação completa sob demanda e remoção. Portátil."),
                Url = "https://www.eset.com/int/home/online-scanner/" },
            new SecondOpinionTool { Name = "Emsisoft Emergency Kit",
                Note = T("Dois motores (Emsisoft + Bitdefender) num scanner portátil."),
                Url = "https://www.emsisoft.com/en/home/emergencykit/" },
            new SecondOpinionTool { Name = "Norton Power Eraser",
                Note = T("Agressivo: procura ameaças que antivírus comuns deixam passar. Revise antes de remover."),
                Url = "https://www.norton.com/products/norton-power-eraser" },
            new SecondOpinionTool { Name = "Microsoft Safety Scanner",
                Note = T("Scanner portátil da Microsoft, atualizado diariamente (vale 10 dias após baixar)."),
                Url = "https://learn.microsoft.com/defender-endpoint/safety-scanner-download" },
            new SecondOpinionTool { Name = "Kaspersky Rescue Disk",
                Note = T("Último recurso: pendrive de boot que limpa o PC sem o Windows ligado (para infecções que não saem)."),
                Url = "https://www.kaspersky.com/downloads/free-rescue-disk" }
        };
    }

    // Caminho da ferramenta de remoção de software mal-intencionado (MRT)
    // da Microsoft, quando existe.
    internal static string MrtPath()
    {
        // Null when MRT.exe is not present at the system path App.SystemExe returns.
        string mrt = App.SystemExe("MRT.exe");
        return File.Exists(mrt) ? mrt : null;
    }

    // Sequestros de persistência que um antivírus às vezes deixa passar.
    internal static List<string> HijackFindings()
    {
        List<string> found = new List<string>();
        // A missing value is treated as explorer.exe so absence is not flagged. Any other trimmed
        // value, such as "explorer.exe, other.exe", is reported.
        string shell = Convert.ToString(Reg(RegistryHive.LocalMachine, Winlogon, "Shell") ?? "explorer.exe").Trim();
        if (!string.Equals(shell, "explorer.exe", StringComparison.OrdinalIgnoreCase))
            found.Add(T("Winlogon Shell alterado:") + " " + shell + " — " + T("o normal é explorer.exe."));
        string userinit = Convert.ToString(Reg(RegistryHive.LocalMachine, Winlogon, "Userinit") ?? "")
            .Trim().TrimEnd(',');
        if (userinit.Length > 0
            && (!userinit.EndsWith("userinit.exe", StringComparison.OrdinalIgnoreCase) || userinit.Contains(",")))
            found.Add(T("Winlogon Userinit alterado:") + " " + userinit + " — " + T("o normal é só userinit.exe."));

        // Desvio de programa (IFEO): qualquer Debugger é suspeito, exceto o
        // Just-In-Time do Visual Studio (vsjitdebugger).
        foreach (string imageName in SubKeys(Ifeo))
        {
            // Each subkey is read separately. The "as string" cast means a non-string Debugger
            // value is ignored like a missing one.
            string dbg = Reg(RegistryHive.LocalMachine,
                Ifeo + "\\" + imageName, "Debugger") as string;
            if (!string.IsNullOrWhiteSpace(dbg) &&
                dbg.IndexOf("vsjitdebugger", StringComparison.OrdinalIgnoreCase) < 0)
            {
                found.Add(T("Programa desviado (IFEO):") + " " + imageName + " → " + dbg);
            }
        }

        // Only a DWORD equal to 1 is flagged. ProxyServer is printed as read, and Convert.ToString
        // turns a missing value into "".
        object proxyOn = Reg(RegistryHive.CurrentUser,
            "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyEnable");
        if (proxyOn is int && (int)proxyOn == 1)
            found.Add(T("Proxy da internet ligado:") + " " + Convert.ToString(Reg(RegistryHive.CurrentUser,
                "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer")) + " — "
                + T("se você não configurou, pode ser sequestro de navegação."));

        string hosts = HostsText();
        // An unreadable hosts file returns null and this check is skipped.
        if (hosts != null)
        {
            // Drops everything after '#', trims, and keeps non-blank lines.
            var lines = hosts.Split('\n').Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0).ToList();
            var extra = lines.Where(l =>
            {
                string[] f = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                return f.Length >= 2 && f[0] != "127.0.0.1" && f[0] != "0.0.0.0" && f[0] != "::1";
            }).ToList();
            // Shows at most five redirects plus "(+N)" for the rest. Without redirects, more than
            // 50 blocking lines get an informational note instead.
            if (extra.Count > 0)
                found.Add(T("Arquivo hosts redireciona sites para outro IP:") + " "
                    + string.Join("; ", extra.Take(5)) + (extra.Count > 5 ? " (+" + (extra.Count - 5) + ")" : ""));
            else if (lines.Count > 50)
                found.Add(T("Arquivo hosts com") + " " + lines.Count + " " + T("bloqueios (normal se você usa bloqueador de anúncios)."));
        }
        return found;
    }

    private static object Reg(RegistryHive hive, string key, string name)
    {
        try
        {
            // Always opens the 64-bit view, so a 32-bit process reads the native keys instead of
            // the redirected WOW6432Node copies. Any exception returns null, which callers cannot
            // tell apart from a missing value.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey k = baseKey.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }
        catch { return null; }
    }

    private static string[] SubKeys(string key)
    {
        try
        {
            // Always reads under HKEY_LOCAL_MACHINE; a missing key or any error gives an empty
            // array, so the IFEO loop simply finds nothing.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = baseKey.OpenSubKey(key))
                return k == null ? new string[0] : k.GetSubKeyNames();
        }
        catch { return new string[0]; }
    }

    private static string HostsText()
    {
        // Caminho absoluto do Sistema: hosts mora em System32\drivers\etc.
        string path = App.SystemExe("drivers\\etc\\hosts");
        // Any read failure returns null, which HijackFindings treats as nothing to check.
        try { return File.ReadAllText(path); }
        catch { return null; }
    }
}
