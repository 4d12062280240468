/*
 * Wraps a PowerShell script so it prints its result as a JSON envelope between two marker lines,
 * then reads a finished command's captured output back. ReadResult flattens CLIXML blocks into
 * plain text, errors and warnings, and deserializes the envelope found between the markers. A
 * timeout, cancellation, non-zero exit code or collected error becomes a
 * PowerShellCommandException with a short message and a longer detail that includes the log path.
 * Compact and Detail reuse the same normalization to turn arbitrary text or exceptions into
 * displayable strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// Shape of the JSON object Wrap prints; the property names match the keys of its hashtable.
/// </summary>
internal sealed class PowerShellEnvelope {
    public bool Ok { get; set; }
    public string Output { get; set; }
    public string Error { get; set; }
    public string ErrorId { get; set; }
    public string[] Warnings { get; set; }
}

internal sealed class PowerShellText {
    internal string Output = "";
    internal readonly List<string> Errors = new List<string>();
    internal readonly List<string> Warnings = new List<string>();
}

internal sealed class PowerShellCommandException : InvalidOperationException {
    internal readonly string TechnicalDetail;
    /// <summary>
    /// The message is normalized and cut to 420 characters, and a null detail falls back to the
    /// uncut message.
    /// </summary>
    internal PowerShellCommandException(string message, string detail) : base(PowerShellOutput.Compact(message, 420)) {
        this.TechnicalDetail = detail ?? message;
    }
}

internal static class PowerShellOutput {
    internal const string Begin = "__DALBEDEX_PS_RESULT_BEGIN__";
    internal const string End = "__DALBEDEX_PS_RESULT_END__";

    /// <summary>
    /// The script is inserted verbatim inside a script block, so it must be valid between braces.
    /// Warnings are merged into output by 3&gt;&amp;1 and split back out by type, and other streams
    /// are silenced. With ErrorActionPreference set to Stop, errors reach the catch. The envelope
    /// is printed between the markers even after a failure, and exit 1 follows.
    /// </summary>
    internal static string Wrap(string script) {
        return "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; $InformationPreference='SilentlyContinue'; $VerbosePreference='SilentlyContinue'; $DebugPreference='SilentlyContinue'; [Console]::OutputEncoding=New-Object Text.UTF8Encoding($false); $dalbedexResult=@{Ok=$true; Output=''; Error=''; ErrorId=''; Warnings=@()}; try { $dalbedexData=@(& { " + script + " } 3>&1); $dalbedexResult.Output=(@($dalbedexData | Where-Object {$_ -isnot [System.Management.Automation.WarningRecord]} | ForEach-Object {[string]$_}) -join [Environment]::NewLine); $dalbedexResult.Warnings=@($dalbedexData | Where-Object {$_ -is [System.Management.Automation.WarningRecord]} | ForEach-Object {[string]$_}) } catch {$dalbedexResult.Ok=$false; $dalbedexResult.Error=$_.Exception.Message; $dalbedexResult.ErrorId=$_.FullyQualifiedErrorId}; [Console]::WriteLine('" + PowerShellOutput.Begin + "'); [Console]::WriteLine(($dalbedexResult | ConvertTo-Json -Depth 6 -Compress)); [Console]::WriteLine('" + PowerShellOutput.End + "'); if(-not $dalbedexResult.Ok){exit 1}";
    }

    internal static string ReadResult(ManagedCommandResult result) {
        PowerShellText textual = Normalize(result.Output);
        string raw = textual.Output;
        int begin = raw.IndexOf(Begin, StringComparison.Ordinal);
        // End is searched for only after Begin. Without both markers, the whole normalized output
        // is the result and the exit code alone decides success.
        int end = begin < 0 ? -1 : raw.IndexOf(End, begin + Begin.Length, StringComparison.Ordinal);
        PowerShellEnvelope envelope = null;
        if (begin >= 0 && end > begin) {
            try {
                envelope = App.Json.Deserialize<PowerShellEnvelope>(raw.Substring(begin + Begin.Length, end - begin - Begin.Length).Trim());
            } catch (Exception error) {
                throw new PowerShellCommandException("A resposta do Windows não pôde ser interpretada. Atualize a leitura.", error.Message + "\r\nLog: " + result.LogPath);
            }
        }
        if (envelope != null) {
            raw = envelope.Output ?? "";
            // Example: Error "Falha" with ErrorId "Id1" adds "Falha (Id1)".
            if (!envelope.Ok) textual.Errors.Add((envelope.Error ?? "Comando não concluído.") + " (" + envelope.ErrorId + ")");
            textual.Warnings.AddRange(envelope.Warnings ?? new string[0]);
        }
        if (result.TimedOut || result.Cancelled || result.ExitCode != 0 || textual.Errors.Count > 0) {
            // The message is chosen by precedence: timeout, then cancellation, then collected
            // errors, then raw output. Example: exit code 1 with empty output and no errors gives
            // the fallback message with "código 1".
            string cleanMessage = result.TimedOut ? "Tempo esgotado ao consultar o Windows." :
                result.Cancelled ? "Operação cancelada." :
                textual.Errors.Count > 0 ? string.Join("\r\n", textual.Errors) : raw;
            if (string.IsNullOrWhiteSpace(cleanMessage)) cleanMessage = "O Windows não concluiu o comando (código " + result.ExitCode + ").";
            throw new PowerShellCommandException(cleanMessage, cleanMessage + "\r\n" + string.Join("\r\n", textual.Warnings) + "\r\nLog: " + result.LogPath);
        }
        return raw.Trim();
    }

    internal static string Decode(string value) {
        // Replaces each _xHHHH_ escape with its character, for example "_x0041_" becomes "A".
        return Regex.Replace(value ?? "", "_x([0-9a-fA-F]{4})_", match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
    }

    internal static PowerShellText Normalize(string raw) {
        PowerShellText result = new PowerShellText();
        string output = (raw ?? "").TrimStart('\uFEFF');
        // Singleline lets the lazy pattern span lines while matching each complete block
        // separately. Parsing prohibits DTDs, uses no resolver and caps the document at 1M
        // characters. Each child's S attribute selects its stream: progress, verbose, debug and
        // information are dropped, error and warning go to their lists, and the rest replace the
        // block as text, preferring a ToString child over the inner text.
        output = Regex.Replace(output, @"<Objs\b[^>]*>.*?</Objs>", delegate(Match match) {
            try {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(match.Value), new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 })) {
                    document.Load(reader);
                }
                List<string> plain = new List<string>();
                foreach (XmlNode child in document.DocumentElement.ChildNodes) {
                    if (child.NodeType != XmlNodeType.Element) continue;
                    string stream = child.Attributes["S"] == null ? "" : child.Attributes["S"].Value.ToLowerInvariant();
                    if (stream == "progress" || stream == "verbose" || stream == "debug" || stream == "information") continue;
                    XmlNode text = child.SelectSingleNode("./*[local-name()='ToString']");
                    string value = Decode(text == null ? child.InnerText : text.InnerText).Trim();
                    if (value.Length == 0) continue;
                    if (stream == "error") result.Errors.Add(value);
                    else if (stream == "warning") result.Warnings.Add(value);
                    else plain.Add(value);
                }
                return string.Join(Environment.NewLine, plain);
            } catch {
                // A block that fails to parse is replaced by nothing and recorded as an error,
                // which makes ReadResult throw.
                result.Errors.Add("A resposta serializada do Windows está incompleta. Consulte o log técnico.");
                return "";
            }
        }, RegexOptions.Singleline);
        output = Regex.Replace(output, @"(?m)^\s*#< CLIXML\s*$", "");
        // Any <Objs left after the replacement had no closing tag, so everything from it on is cut
        // and recorded as an error.
        int incomplete = output.IndexOf("<Objs", StringComparison.Ordinal);
        if (incomplete >= 0) {
            output = output.Substring(0, incomplete);
            result.Errors.Add("A resposta serializada do Windows está incompleta. Consulte o log técnico.");
        }
        result.Output = output.Trim();
        return result;
    }

    internal static string Compact(string value, int length = 240) {
        PowerShellText clean = Normalize(value);
        string result = clean.Errors.Count > 0 ? string.Join(" ", clean.Errors) : clean.Output;
        result = Regex.Replace(result, "\\s+", " ").Trim();
        // Errors take precedence over output. Example: with length 420, a 500-character text
        // becomes 419 characters plus the ellipsis.
        return result.Length > length ? result.Substring(0, Math.Max(0, length - 1)) + "…" : result;
    }

    internal static string Detail(Exception error) {
        PowerShellCommandException typed = error as PowerShellCommandException;
        // For other exceptions, the message is returned with CLIXML flattened, and errors found in
        // it are discarded.
        return typed != null ? typed.TechnicalDetail : Normalize(error.Message).Output;
    }
}
