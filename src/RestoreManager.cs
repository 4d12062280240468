/*
 * Reads and explains the state of Windows System Restore, creates a new restore point, and builds
 * checked requests to undo the app's own recorded changes. Snapshot and Create each run a single
 * PowerShell script through SecuritySettings.PowerShell and deserialize the compressed JSON it
 * prints. Both scripts append the shared DiagnosisScript fragment. ClassifyCreation turns a
 * creation result into a verified outcome or a rate-limit outcome, or throws a
 * PowerShellCommandException. Undo requests come from Prepare, PrepareSince or PrepareRecords,
 * each ending in Validate; Save validates again, demands a critical confirmation where needed, and
 * writes the request under App.DataRoot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

internal static class RestoreManager
{
    /// <summary>
    /// The fragment leaves a hashtable in $dalbedexDiag, and the scripts that append it read that
    /// variable afterwards. Each probe runs in its own try, so a failed read keeps its default: -1
    /// for both service Start values and for free bytes, false for the policy, and the initial
    /// protection text. The system drive counts as protected when a value under the SPP clients key
    /// contains the drive in parentheses with its colon escaped, so "C:" is searched as "(C%3A)".
    /// </summary>
    internal const string DiagnosisScript =
        "$dalbedexDrive=[string]$env:SystemDrive; $dalbedexProtection='DESCONHECIDA'; " +
        "try{$dalbedexSpp='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SPP\\Clients'; " +
        "if(Test-Path -LiteralPath $dalbedexSpp){$dalbedexVols=@((Get-ItemProperty -LiteralPath $dalbedexSpp -ErrorAction Stop).'{09F7EDC5-294E-4180-AF6A-FB0E6A0E9513}'); " +
        "$dalbedexTag='('+$dalbedexDrive.Replace(':','%3A')+')'; " +
        "if(@($dalbedexVols | Where-Object {([string]$_).Contains($dalbedexTag)}).Count -gt 0){$dalbedexProtection='LIGADA'}else{$dalbedexProtection='DESLIGADA'}}else{$dalbedexProtection='DESLIGADA'}}catch{}; " +
        "$dalbedexVss=-1; $dalbedexSwprv=-1; " +
        "try{$dalbedexVss=[int](Get-ItemProperty -LiteralPath 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\VSS' -Name Start -ErrorAction Stop).Start}catch{}; " +
        "try{$dalbedexSwprv=[int](Get-ItemProperty -LiteralPath 'HKLM:\\SYSTEM\\CurrentControlSet\\Services\\swprv' -Name Start -ErrorAction Stop).Start}catch{}; " +
        "$dalbedexFree=[long]-1; try{$dalbedexFree=[long](Get-PSDrive -Name $dalbedexDrive.TrimEnd(':') -ErrorAction Stop).Free}catch{}; " +
        "$dalbedexSR=$false; try{$dalbedexSR=((Get-ItemProperty -LiteralPath 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\SystemRestore' -Name DisableSR -ErrorAction Stop).DisableSR -eq 1)}catch{}; " +
        "$dalbedexDiag=@{Drive=$dalbedexDrive; DriveProtection=$dalbedexProtection; VssStart=$dalbedexVss; SwprvStart=$dalbedexSwprv; FreeBytes=$dalbedexFree; PolicyDisabled=$dalbedexSR; EnableError=''}; ";
    /// <summary>
    /// True only when Created parses and lies between 24 hours before now and 2 minutes after it,
    /// so a timestamp slightly ahead of now still counts. A null point or an unparsable date gives
    /// false.
    /// </summary>
    internal static bool IsRecent(RestorePointEntry point, DateTime now)
    {
        DateTime created;
        return point != null &&
            DateTime.TryParse(point.Created, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out created) &&
            created.ToUniversalTime() <= now.AddMinutes(2) &&
            created.ToUniversalTime() >= now.AddHours(-24);
    }
    internal static RestoreSnapshot Snapshot()
    {
        // The defaults hold unless parsing succeeds, so any failure still returns a usable
        // snapshot, with Error set to the exception message by the catch below.
        RestoreSnapshot result = new RestoreSnapshot
        {
            Protection = "DESCONHECIDA",
            Detail = "Confira o estado por unidade em Configurar proteção. A existência de pontos antigos não comprova proteção ativa.",
            Points = new List<RestorePointEntry>()
        };
        try
        {
            // DisableSR is checked in both the policy key and the ordinary SystemRestore key, and
            // a value of 1 in either marks protection as disabled by configuration. Creation times
            // are converted from WMI format to UTC round-trip text. A failure to list points is
            // stored in Error instead of stopping the script, so the diagnosis is still appended
            // and printed.
            const string script =
                "$o=@{Protection='DESCONHECIDA'; Points=@(); Error=''}; " +
                "foreach($k in @('HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\SystemRestore','HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore')){if(Test-Path $k){$v=Get-ItemProperty -LiteralPath $k; if($v.DisableSR -eq 1){$o.Protection='DESATIVADA POR CONFIGURAÇÃO'}}}; " +
                "try{$o.Points=@(Get-ComputerRestorePoint -ErrorAction Stop | ForEach-Object {@{Sequence=[int]$_.SequenceNumber; Description=[string]$_.Description; Created=[Management.ManagementDateTimeConverter]::ToDateTime($_.CreationTime).ToUniversalTime().ToString('o')}})}catch{$o.Error=$_.Exception.Message}; " +
                RestoreManager.DiagnosisScript +
                "$o.Diagnosis=$dalbedexDiag; $o | ConvertTo-Json -Depth 5 -Compress";
            string json = SecuritySettings.PowerShell(script, 45);
            RestoreSnapshot parsed = App.Json.Deserialize<RestoreSnapshot>(json);
            // Null points and null protection from the JSON are replaced, so callers can iterate
            // Points and print Protection without checking for null.
            result.Points = parsed.Points ?? new List<RestorePointEntry>();
            result.Diagnosis = parsed.Diagnosis;
            result.Protection = parsed.Protection ?? "DESCONHECIDA";
            result.Error = parsed.Error;
            if (!string.IsNullOrEmpty(result.Error))
            {
                // Both the Portuguese and the English wording of an access error are replaced with
                // advice to run as administrator. Every other error text is kept as Windows sent
                // it.
                if (result.Error.IndexOf("acesso negado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    result.Error.IndexOf("access denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    result.Error = "O Windows exige permissão para consultar os pontos. Abra o app como administrador e atualize o estado.";
                }
            }
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }
    /// <summary>
    /// Formats the creation time as local day/month/year and hours:minutes using the pt-BR culture,
    /// then a middle dot, then the description compacted to 100 characters. A null point and an
    /// unparsable date each have their own fixed fallback text.
    /// </summary>
    internal static string PointLabel(RestorePointEntry point)
    {
        if (point == null) return "nenhum ponto disponível";
        DateTime created;
        string date = DateTime.TryParse(point.Created, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out created)
            ? created.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("pt-BR"))
            : "data indisponível";
        return date + " · " + PowerShellOutput.Compact(point.Description, 100);
    }
    /// <summary>
    /// Builds the multi-line status for display. The state must not be null. Latest and
    /// LatestDalbedex may be null, because PointLabel handles null, and the error line is added
    /// only when Error is set.
    /// </summary>
    internal static string StatusText(RestoreSnapshot state)
    {
        return "Proteção do Sistema: " + state.Protection + "\r\n" +
               "Último ponto disponível: " + PointLabel(state.Latest) + "\r\n" +
               "Último ponto do BelmeLix: " + PointLabel(state.LatestDalbedex) + "\r\n" +
               state.Detail +
               DiagnosisText(state.Diagnosis) +
               (string.IsNullOrEmpty(state.Error) ? ""
                    : "\r\nLeitura indisponível: " +
                      PowerShellOutput.Compact(state.Error, 180));
    }
    /// <summary>
    /// Maps a service Start registry value to a label. -1 is the default DiagnosisScript keeps when
    /// the key could not be read, and any value other than 2, 3, 4 or -1 is shown with its number.
    /// </summary>
    internal static string StartText(int start)
    {
        switch (start)
        {
            case 2: return "Automático";
            case 3: return "Manual";
            case 4: return "DESATIVADO";
            case -1: return "não lido";
            default: return "início " + start;
        }
    }
    /// <summary>
    /// Divides by 1 GiB and prints one decimal with the pt-BR comma, so 1610612736 bytes gives "1,5
    /// GB". A negative value means the script could not read free space.
    /// </summary>
    internal static string Size(long bytes)
    {
        return bytes < 0
            ? "não lido"
            : (bytes / 1073741824.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " GB";
    }
    /// <summary>
    /// Lists the likely blockers in a fixed order: policy, VSS disabled, swprv disabled, a refused
    /// enable, then low space. A null diagnosis gives an empty list, and a Start value of 4 counts
    /// as disabled.
    /// </summary>
    internal static List<string> Causes(RestoreDiagnosis d)
    {
        List<string> causes = new List<string>();
        if (d == null) return causes;
        string drive = string.IsNullOrEmpty(d.Drive)
            ? "a unidade do sistema"
            : d.Drive;
        if (d.PolicyDisabled)
            causes.Add("A Restauração do Sistema está desligada por uma política (DisableSR). O app não mexe em políticas: peça ao administrador do PC ou remova a política.");
        if (d.VssStart == 4)
            causes.Add("O serviço Cópias de Sombra de Volume (VSS) está DESATIVADO. Sem ele o Windows não cria pontos de restauração. Use \"Reativar cópias de sombra\" (volta ao padrão do Windows, Manual).");
        if (d.SwprvStart == 4)
            causes.Add("O serviço Provedor de Cópias de Sombra de Software da Microsoft (swprv) está DESATIVADO; a criação de pontos costuma falhar sem ele. Use \"Reativar cópias de sombra\".");
        if (!string.IsNullOrEmpty(d.EnableError))
            causes.Add("O Windows recusou ligar a proteção de " + drive + ": " + PowerShellOutput.Compact(d.EnableError, 200));
        // Space is judged only when it was read, so the -1 default never adds a cause. The
        // threshold is 1 GiB: 900 MiB free adds the warning, and 2 GiB does not.
        if (d.FreeBytes >= 0 && d.FreeBytes < 1024L * 1024 * 1024)
            causes.Add("Pouco espaço livre em " + drive + " (" + Size(d.FreeBytes) + "). O Windows precisa de espaço para a cópia de sombra; libere pelo menos 1 GB.");
        return causes;
    }
    /// <summary>
    /// Adds one line of readings, then one "ATENÇÃO" line per cause from Causes. A null diagnosis
    /// adds nothing, so StatusText can call this without checking first.
    /// </summary>
    static string DiagnosisText(RestoreDiagnosis d)
    {
        if (d == null) return "";
        string text = "\r\nUnidade do sistema: " + (string.IsNullOrEmpty(d.Drive) ? "não lida" : d.Drive) +
            " · proteção da unidade: " + (d.DriveProtection ?? "DESCONHECIDA") +
            " · Cópias de Sombra (VSS): " + StartText(d.VssStart) +
            " · provedor (swprv): " + StartText(d.SwprvStart) +
            " · espaço livre: " + Size(d.FreeBytes);
        List<string> causes = Causes(d);
        if (causes.Count > 0) text += "\r\nATENÇÃO: " + string.Join("\r\nATENÇÃO: ", causes);
        return text;
    }
    internal static bool ShadowServicesDisabled(RestoreDiagnosis d)
    {
        // Either service alone being set to 4 is enough. A null diagnosis reports false.
        return d != null && (d.VssStart == 4 || d.SwprvStart == 4);
    }
    /// <summary>
    /// Translates the raw HRESULT / English message into an actionable cause, or null
    /// when nothing helps.
    /// </summary>
    internal static string ExplainError(string error)
    {
        // Lowercasing lets both hex codes and words match regardless of case. The checks run in
        // order and the first match wins, so a text holding both "timed out" and "access denied"
        // is explained as a timeout. The stems "desativad" and "desligad" cover both gendered
        // Portuguese forms.
        string text = (error ?? "").ToLowerInvariant();
        if (text.Length == 0) return null;
        if (text.Contains("0x80070422") || text.Contains("service cannot be started") ||
            text.Contains("serviço não pode ser iniciado") || text.Contains("servico nao pode ser iniciado"))
            return "Um serviço necessário (Cópias de Sombra de Volume ou o provedor de cópias de sombra) está desativado.";
        if (text.Contains("0x81000101") || text.Contains("timed out") || text.Contains("tempo limite"))
            return "O Windows esgotou o tempo criando a cópia de sombra (disco muito ocupado, antivírus ou VSS travado). Tente de novo com o PC ocioso.";
        if (text.Contains("0x80042316") || text.Contains("already in progress"))
            return "Outra cópia de sombra já estava sendo criada (backup ou outro programa). Espere terminar e tente de novo.";
        if (text.Contains("0x8004231f") || text.Contains("insufficient storage") || text.Contains("armazenamento insuficiente"))
            return "Não há espaço reservado suficiente para pontos de restauração. Aumente o uso máximo em Configurar proteção ou libere espaço.";
        if (text.Contains("0x80042306") || text.Contains("0x8004230f") || text.Contains("0x80042302") || text.Contains("provider"))
            return "O serviço de cópias de sombra (VSS) falhou ou foi recusado por um provedor (ferramenta de backup, antivírus ou erro do VSS). O Visualizador de Eventos, log Aplicativo, fonte VSS, tem o detalhe.";
        if (text.Contains("0x80070005") || text.Contains("access denied") || text.Contains("acesso negado"))
            return "O Windows negou o acesso: a criação exige administrador.";
        if (text.Contains("0x8004100e") || text.Contains("0x80041010") || text.Contains("invalid namespace") || text.Contains("invalid class"))
            return "O WMI do Windows não encontrou o componente de Restauração do Sistema (repositório WMI danificado ou recurso removido).";
        if (text.Contains("0x800706ba") || text.Contains("rpc server"))
            return "O Windows não respondeu pelo WMI (servidor RPC indisponível).";
        if (text.Contains("turned off") || text.Contains("is disabled") || text.Contains("desativad") || text.Contains("desligad"))
            return "A proteção do sistema está desligada nesta unidade.";
        return null;
    }
    internal static bool IsRateLimit(string value)
    {
        // The text is compacted to at most 16000 characters and lowercased before matching. It
        // counts as the creation-frequency limit when it names the registry value, contains the
        // English sentence, or contains "1440" beside a restore word in English, Portuguese or
        // German.
        string text = PowerShellOutput.Compact(value, 16000).ToLowerInvariant();
        return text.Contains("systemrestorepointcreationfrequency") ||
            (text.Contains("1440") && (text.Contains("restore") || text.Contains("restaura") || text.Contains("wiederherstellung"))) ||
            text.Contains("cannot create more than one system restore point each day");
    }
    /// <summary>
    /// A null or blocked result throws, and so does a result that cannot be confirmed. A confirmed
    /// point returns with Code "VERIFIED", and a refusal by the frequency limit returns with Code
    /// "RATE_LIMIT" and Point cleared.
    /// </summary>
    internal static RestoreCreationResult ClassifyCreation(RestoreCreationResult result,
        string description, DateTime requested)
    {
        if (result == null) throw new InvalidOperationException("O Windows não retornou o resultado da criação.");
        // Blocked is set by the creation script when a policy or a disabled VSS service made it
        // stop before Checkpoint-Computer. The message gives the causes, or a generic blocked
        // text, followed by the newest existing point.
        if (result.Blocked)
        {
            List<string> causes = Causes(result.Diagnosis);
            throw new PowerShellCommandException(
                "Nenhum ponto foi criado. " + (causes.Count > 0 ? string.Join(" ", causes) : "O Windows está com a Restauração do Sistema bloqueada.") +
                " Último ponto disponível: " + PointLabel(result.Latest) + ".",
                string.Join("\r\n", causes));
        }
        DateTime created;
        RestorePointEntry point = result.Point;
        // A point is confirmed only when all of these hold: no error, a positive sequence, the
        // exact random description that was sent, and a time from 2 minutes before the request to
        // 2 minutes after now. For a request at 10:00:00 UTC, a point stamped 09:59:00 passes and
        // one stamped 09:57:30 fails.
        if (string.IsNullOrEmpty(result.Error) && point != null && point.Sequence > 0 &&
            point.Description == description && DateTime.TryParse(point.Created,
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) &&
            created.ToUniversalTime() >= requested.AddMinutes(-2) &&
            created.ToUniversalTime() <= DateTime.UtcNow.AddMinutes(2))
        {
            string drive = result.Diagnosis != null && !string.IsNullOrEmpty(result.Diagnosis.Drive)
                ? result.Diagnosis.Drive : "unidade do sistema";
            result.Code = "VERIFIED";
            result.Message = "Ponto criado e confirmado no Windows: " + PointLabel(point) + " · sequência " + point.Sequence + " · unidade " + drive + " · nome \"" + point.Description + "\".";
            return result;
        }
        string warnings = string.Join("\r\n", result.Warnings ?? new string[0]);
        // Warnings count toward the limit only when there is no error, and the error is tested on
        // its own, so limit text in either place returns RATE_LIMIT instead of throwing.
        if ((string.IsNullOrEmpty(result.Error) && IsRateLimit(warnings)) || IsRateLimit(result.Error))
        {
            result.Code = "RATE_LIMIT";
            result.Point = null;
            result.Message = "Nenhum novo ponto foi criado. O Windows recusou a criação pelo limite de 24 horas entre pontos mesmo com a liberação temporária (política de empresa ou serviço de Restauração do Sistema indisponível). Último ponto disponível: " + PointLabel(result.Latest) + ". Abra o app como administrador e tente novamente.";
            return result;
        }
        // The error is preferred as the detail, with the joined warnings as the fallback. The
        // ExplainError cause goes first, followed by the diagnosis causes not already listed.
        string detail = string.IsNullOrEmpty(result.Error) ? warnings : result.Error;
        List<string> causesList = new List<string>();
        string explanation = ExplainError(detail);
        if (explanation != null) causesList.Add("Causa provável: " + explanation);
        foreach (string cause in Causes(result.Diagnosis))
            if (!causesList.Contains(cause)) causesList.Add(cause);
        string why = causesList.Count > 0
            ? string.Join(" ", causesList) + " "
            : "";
        // The raw detail travels as the exception's second argument. The message adds the
        // compacted Windows text, or a generic hint only when there is neither detail nor any
        // cause.
        throw new PowerShellCommandException(
            "Não foi possível confirmar um novo ponto de restauração. " + why +
            (string.IsNullOrWhiteSpace(detail)
                ? (causesList.Count > 0 ? "" : "Confira Configurar proteção e tente novamente.")
                : "Mensagem do Windows: " + PowerShellOutput.Compact(detail, 260)),
            detail);
    }
    internal static RestoreCreationResult Create()
    {
        // A fresh 32-hex-digit GUID makes the description unique. This lets the polling loop and
        // ClassifyCreation tell the new point apart from older ones, and it contains no quote that
        // could break the single-quoted PowerShell string.
        string description = "BelmeLix " + Guid.NewGuid().ToString("N");
        DateTime requested = DateTime.UtcNow;
        // The script saves SystemRestorePointCreationFrequency, sets it to 0, and tries to enable
        // protection unless a policy forbids it. It then diagnoses, and returns Blocked early on a
        // policy or a disabled VSS service. Otherwise it records the existing sequence numbers,
        // calls Checkpoint-Computer, and polls every 2 seconds for up to 45 seconds for a new
        // point with this description, stopping early on an error or warning. The finally block
        // restores the old frequency value, or removes it if there was none, also after the early
        // return.
        string script =
            "function DalbedexPoint($p){if($null -eq $p){return $null}; @{Sequence=[int]$p.SequenceNumber; Description=[string]$p.Description; Created=[Management.ManagementDateTimeConverter]::ToDateTime($p.CreationTime).ToUniversalTime().ToString('o')}}; " +
            "$dalbedexKey='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore'; " +
            "$dalbedexHad=$false; $dalbedexOld=$null; " +
            "try{$dalbedexOld=(Get-ItemProperty -LiteralPath $dalbedexKey -Name SystemRestorePointCreationFrequency -ErrorAction Stop).SystemRestorePointCreationFrequency; $dalbedexHad=$true}catch{}; " +
            "try{Set-ItemProperty -LiteralPath $dalbedexKey -Name SystemRestorePointCreationFrequency -Value 0 -Type DWord -ErrorAction Stop}catch{}; " +
            "$dalbedexEnable=''; " +
            "$dalbedexPolicy=$false; try{$dalbedexPolicy=((Get-ItemProperty -LiteralPath 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\SystemRestore' -Name DisableSR -ErrorAction Stop).DisableSR -eq 1)}catch{}; " +
            "if(-not $dalbedexPolicy){try{Enable-ComputerRestore -Drive ($env:SystemDrive+'\\') -ErrorAction Stop}catch{$dalbedexEnable=$_.Exception.Message}}; " +
            RestoreManager.DiagnosisScript +
            "$dalbedexDiag.EnableError=[string]$dalbedexEnable; " +
            "try{ " +
            "if($dalbedexPolicy -or $dalbedexVss -eq 4){$latest=$null; try{$dalbedexAll=@(Get-ComputerRestorePoint -ErrorAction Stop | Sort-Object SequenceNumber -Descending); if($dalbedexAll.Count -gt 0){$latest=DalbedexPoint $dalbedexAll[0]}}catch{}; " +
            "@{Blocked=$true; Latest=$latest; Diagnosis=$dalbedexDiag} | ConvertTo-Json -Depth 5 -Compress; return}; " +
            "$before=@(Get-ComputerRestorePoint -ErrorAction Stop | ForEach-Object {[int]$_.SequenceNumber}); " +
            "$warnings=@(); $errorText=''; " +
            "try {Checkpoint-Computer -Description '" + description + "' -RestorePointType MODIFY_SETTINGS -WarningVariable warnings -WarningAction SilentlyContinue -ErrorAction Stop}catch{$dalbedexEx=$_.Exception; $dalbedexCode=$dalbedexEx.HResult; if($null -ne $dalbedexEx.InnerException){$dalbedexCode=$dalbedexEx.InnerException.HResult}; $errorText=$dalbedexEx.Message+' (0x'+('{0:X8}' -f $dalbedexCode)+')'}; " +
            "$deadline=[DateTime]::UtcNow.AddSeconds(45); $point=$null; $points=@(); do {$points=@(Get-ComputerRestorePoint -ErrorAction Stop | Sort-Object SequenceNumber -Descending); $found=@($points | Where-Object {$_.Description -eq '" + description + "' -and $before -notcontains [int]$_.SequenceNumber}); if($found.Count -gt 0){$point=DalbedexPoint $found[0]; break}; if($errorText -or $warnings.Count -gt 0){break}; Start-Sleep -Seconds 2}while([DateTime]::UtcNow -lt $deadline); " +
            "$latest=$null;if($points.Count -gt 0){$latest=DalbedexPoint $points[0]}; " +
            "@{Point=$point; Latest=$latest; Error=$errorText; Warnings=@($warnings | ForEach-Object {[string]$_}); Diagnosis=$dalbedexDiag} | ConvertTo-Json -Depth 5 -Compress " +
            "} finally { if($dalbedexHad){try{Set-ItemProperty -LiteralPath $dalbedexKey -Name SystemRestorePointCreationFrequency -Value $dalbedexOld -Type DWord -ErrorAction Stop}catch{}} else {try{Remove-ItemProperty -LiteralPath $dalbedexKey -Name SystemRestorePointCreationFrequency -ErrorAction Stop}catch{}} }";
        string json = SecuritySettings.PowerShell(script, 240);
        // The same description and request time used to build the script are passed on for
        // confirmation. A null deserialized result is rejected by ClassifyCreation.
        return ClassifyCreation(App.Json.Deserialize<RestoreCreationResult>(json), description, requested);
    }
    internal static string PathFor(string id)
    {
        Guid parsed;
        // Only a 32-hex-digit GUID in "N" form is accepted, so the id can hold no path separator.
        // The file is DataRoot/restore-requests/<id>.json.
        if (!Guid.TryParseExact(id, "N", out parsed))
            throw new ArgumentException("Pedido de restauração inválido.");
        return Path.Combine(App.DataRoot, "restore-requests", id + ".json");
    }
    /// <summary>A confirmed request of this user, made now, that names nothing yet.</summary>
    static RestoreScopeRequest NewRequest(string scope, string value)
    {
        // Every id array starts empty and Confirmed starts true. Each caller fills the arrays for
        // its scope, and Validate rejects the request if all of them stay empty.
        return new RestoreScopeRequest
        {
            Id = Guid.NewGuid().ToString("N"), Sid = App.Sid,
            Created = DateTime.UtcNow.ToString("o"), SessionStart = SessionStarted.ToString("o"),
            Scope = scope, Value = value ?? "", Confirmed = true,
            FeatureIds = new string[0], SecurityIds = new string[0], RecordIds = new string[0]
        };
    }
    internal static RestoreScopeRequest Prepare(string scope, string value)
    {
        RestoreScopeRequest request = NewRequest(scope, value);
        // A record that only undid another is left out: undoing it would bring back what was undone.
        Record[] history = App.History().Where(x => x.UserSid == App.Sid && App.CanUndo(x) && x.UndoOf == null).ToArray();
        // "last" takes the first history entry. "session" uses TakeWhile with an ordinal
        // comparison of round-trip UTC text, which sorts chronologically, so it keeps records up
        // to the first one stamped before SessionStarted and ignores everything after that one.
        if (scope == "last")
            request.RecordIds = history.Take(1).Select(x => x.Id).ToArray();
        else if (scope == "session")
            request.RecordIds = history.TakeWhile(x => string.CompareOrdinal(x.Time, SessionStarted.ToString("o")) >= 0).Select(x => x.Id).ToArray();
        else if (scope == "all")
            request.RecordIds = history.Select(x => x.Id).ToArray();
        else if (scope == "profile")
        {
            // For a profile, value must be the id of an undoable record whose Kind is "Perfil".
            Record found = history.FirstOrDefault(x => x.Id == value && x.Kind == "Perfil");
            if (found == null) throw new InvalidOperationException("Selecione um perfil com backup recuperável.");
            request.RecordIds = new[] { found.Id };
        }
        else if (scope == "feature" || scope == "category")
        {
            // "feature" matches value against the ids, and "category" matches it against the
            // feature category and the security group. Only entries with a stored original value
            // are kept, so a scope with no backups leaves the arrays empty and Validate throws.
            FeatureDefinition[] features = FeatureCatalog.All()
                .Where(f => scope == "feature" ? f.FeatureId == value : f.Category == value).ToArray();
            SecuritySetting[] security = SecuritySettings.All
                .Where(f => scope == "feature" ? f.Id == value : f.Group == value).ToArray();
            request.FeatureIds = features.Where(f => FeatureOriginalStore.Read(f.FeatureId) != null).Select(f => f.FeatureId).ToArray();
            request.SecurityIds = security.Where(f => SecuritySettings.Original(f) != null).Select(f => f.Id).ToArray();
        }
        else throw new ArgumentException("Escopo de restauração desconhecido.");
        Validate(request);
        return request;
    }
    internal static RestoreScopeRequest PrepareSince(DateTime since)
    {
        // Prepare("all") throws first when nothing at all can be undone. The request is then
        // turned into a session scope starting one second before since, so a record stamped in the
        // same second as since is still included.
        RestoreScopeRequest request = Prepare("all", "");
        DateTime start = since.ToUniversalTime().AddSeconds(-1);
        request.Scope = "session";
        request.SessionStart = start.ToString("o");
        request.RecordIds = App.History().Where(x => x.UserSid == App.Sid && App.CanUndo(x) && x.UndoOf == null &&
            string.CompareOrdinal(x.Time, start.ToString("o")) >= 0).Select(x => x.Id).ToArray();
        Validate(request);
        return request;
    }
    internal static RestoreScopeRequest PrepareRecords(IEnumerable<string> recordIds)
    {
        // The request names just the records of these ids that can still be undone, newest first,
        // a record that undid another included: the chosen rows alone decide, not what "all" keeps.
        RestoreScopeRequest request = NewRequest("all", "");
        request.RecordIds = OptimizationReports.UndoRecords(App.History(), recordIds).Select(x => x.Id).ToArray();
        Validate(request);
        return request;
    }
    /// <summary>
    /// Malformed, foreign, unconfirmed or expired requests throw ArgumentException, and an empty
    /// one throws InvalidOperationException. Created must be at most 10 minutes old and at most 1
    /// minute in the future, so a request that sits longer than that before running is refused.
    /// </summary>
    internal static void Validate(RestoreScopeRequest r)
    {
        DateTime created;
        DateTime now = DateTime.UtcNow;
        if (r == null || r.Sid != App.Sid || !r.Confirmed ||
            !DateTime.TryParse(r.Created, null, DateTimeStyles.RoundtripKind, out created) ||
            now - created.ToUniversalTime() > TimeSpan.FromMinutes(10) ||
            created.ToUniversalTime() > now.AddMinutes(1) ||
            !new[] { "last", "session", "all", "feature", "category", "profile" }.Contains(r.Scope) ||
            r.RecordIds == null || r.FeatureIds == null || r.SecurityIds == null)
            throw new ArgumentException("Pedido inválido, expirado ou sem confirmação.");
        // Called only for its format check on Id; the returned path is discarded.
        PathFor(r.Id);
        if (r.RecordIds.Length + r.FeatureIds.Length + r.SecurityIds.Length == 0)
            throw new InvalidOperationException("Não há backup recuperável neste escopo.");
        // These caps bound the request size: 4096 records, 512 features, and no more security ids
        // than the catalog holds.
        if (r.RecordIds.Length > 4096 || r.FeatureIds.Length > 512 ||
            r.SecurityIds.Length > SecuritySettings.All.Count)
            throw new ArgumentException("Pedido excede o catálogo.");
        if (r.RecordIds.Distinct().Count() != r.RecordIds.Length ||
            r.FeatureIds.Distinct().Count() != r.FeatureIds.Length ||
            r.SecurityIds.Distinct().Count() != r.SecurityIds.Length)
            throw new ArgumentException("Alvos duplicados no pedido.");
        // The return values are discarded; these calls are made only for the checks they perform
        // on each id.
        foreach (string id in r.RecordIds) App.RecordPath(id);
        foreach (string id in r.FeatureIds) FeatureCatalog.Resolve(id);
        foreach (string id in r.SecurityIds) SecuritySettings.Resolve(id);
        if (r.Scope == "feature")
        {
            // A feature request carries no records, and every feature or security id must equal
            // Value.
            if (r.RecordIds.Length > 0 || r.FeatureIds.Concat(r.SecurityIds).Any(x => x != r.Value))
                throw new ArgumentException("Feature fora do escopo solicitado.");
        }
        if (r.Scope == "category")
        {
            if (r.RecordIds.Length > 0 ||
                r.FeatureIds.Any(x => FeatureCatalog.Resolve(x).Category != r.Value) ||
                r.SecurityIds.Any(x => SecuritySettings.Resolve(x).Group != r.Value))
                throw new ArgumentException("Categoria fora do escopo solicitado.");
        }
        // Record scopes carry no feature or security ids. "last" needs exactly one record, and
        // "profile" needs exactly the record named by Value.
        if (new[] { "last", "session", "all", "profile" }.Contains(r.Scope))
        {
            if (r.FeatureIds.Length + r.SecurityIds.Length > 0 ||
                (r.Scope == "last" && r.RecordIds.Length != 1) ||
                (r.Scope == "profile" && (r.RecordIds.Length != 1 || r.RecordIds[0] != r.Value)))
                throw new ArgumentException("Registros fora do escopo solicitado.");
        }
        if (r.Scope == "session")
        {
            DateTime start;
            // The session start must parse and must not be later than Created. A listed record
            // whose time sorts before the start rejects the request, while ids missing from
            // History trigger nothing here.
            if (!DateTime.TryParse(r.SessionStart, null, DateTimeStyles.RoundtripKind, out start) ||
                start.ToUniversalTime() > created.ToUniversalTime())
                throw new ArgumentException("Início da sessão inválido.");
            HashSet<string> ids = new HashSet<string>(r.RecordIds);
            if (App.History().Any(x => ids.Contains(x.Id) &&
                string.CompareOrdinal(x.Time, start.ToUniversalTime().ToString("o")) < 0))
                throw new ArgumentException("Registro anterior à sessão.");
        }
    }
    internal static bool RequiresCriticalConfirmation(RestoreScopeRequest request)
    {
        // Matches the risk words case-insensitively, accepting "critico" with or without the
        // accent. A null text counts as not risky.
        Func<string, bool> risky = value =>
        {
            string text = (value ?? "").ToLowerInvariant();
            return text.Contains("segurança") || text.Contains("crítico") || text.Contains("critico");
        };
        // Returns true on the first target whose undo could lower protection: a risky feature, a
        // security original that ReducesProtection flags, or anything inside the listed records
        // below.
        if (request.FeatureIds.Any(id => risky(FeatureCatalog.Resolve(id).Risk))) return true;
        foreach (string id in request.SecurityIds)
        {
            SecuritySetting item = SecuritySettings.Resolve(id);
            string original = SecuritySettings.Original(item);
            if (original != null && SecuritySettings.ReducesProtection(new SecurityChange
            {
                Id = id,
                Desired = original
            })) return true;
        }
        IEnumerable<Record> records = App.History().Where(r => request.RecordIds.Contains(r.Id));
        foreach (Record r in records)
        {
            foreach (NativeSaved n in r.NativeValues ?? new List<NativeSaved>())
            {
                // Native values are matched to a catalog setting by Code, and settings with a null
                // Code are never matched.
                SecuritySetting item = SecuritySettings.All.FirstOrDefault(x => x.Code == n.Code && x.Code != null);
                if (item != null && SecuritySettings.ReducesProtection(new SecurityChange { Id = item.Id, Desired = n.Before }))
                    return true;
            }
            foreach (SavedValue value in r.Values ?? new List<SavedValue>())
            {
                // Registry values are matched through App.SameTarget, and the saved Before value
                // is serialized to JSON to serve as the desired state.
                SecuritySetting item = SecuritySettings.All.FirstOrDefault(x =>
                    x.Registry != null && App.SameTarget(x.Registry, value.Before));
                if (item != null && SecuritySettings.ReducesProtection(new SecurityChange
                {
                    Id = item.Id,
                    Desired = App.Json.Serialize(value.Before)
                })) return true;
            }
            foreach (string id in r.ItemIds ?? new string[0])
            {
                FeatureDefinition item = FeatureCatalog.ForCatalogId(id);
                if (item != null && risky(item.Risk)) return true;
            }
        }
        return false;
    }
    internal static string Save(RestoreScopeRequest request)
    {
        // Validation runs again here because the request may have been edited or may have expired
        // since it was prepared. Saving without CriticalConfirmed fails whenever
        // RequiresCriticalConfirmation is true.
        Validate(request);
        if (RequiresCriticalConfirmation(request) && !request.CriticalConfirmed)
            throw new InvalidOperationException("A restauração pode reduzir proteções e exige confirmação crítica.");
        string path = PathFor(request.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The returned id is the one PathFor maps back to this file.
        AtomicStore.Write(path, App.Json.Serialize(request));
        return request.Id;
    }
    internal static string Summary(RestoreScopeRequest r)
    {
        Dictionary<string, string> names = App.History().ToDictionary(x => x.Id, x => x.Name);
        // Gives one line per target: record names from History, falling back to the raw id, then
        // feature display names, then security setting names.
        return string.Join("\r\n", r.RecordIds.Select(x => names.ContainsKey(x) ? names[x] : x)
            .Concat(r.FeatureIds.Select(x => FeatureCatalog.Resolve(x).DisplayName))
            .Concat(r.SecurityIds.Select(x => SecuritySettings.Resolve(x).Name)));
    }
    /// <summary>
    /// Set once, when the type's static fields are initialized, and never changed afterwards. It is
    /// the lower bound of the "session" scope in Prepare and is stored as SessionStart on each new
    /// request.
    /// </summary>
    internal static readonly DateTime SessionStarted = DateTime.UtcNow;
}
