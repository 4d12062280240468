using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Downloads, verifies and starts the published release of the app.
///
/// Trust model (FAIL-CLOSED): nothing is downloaded or run unless the release is signed and has an https URL
/// and a published SHA-256; the downloaded bytes must match that digest, carry the announced file version
/// and pass Integrity.Check. The update folder is locked down to administrators and SYSTEM before anything
/// is written to it, and Launch re-checks the recorded digest right before starting the file.
/// </summary>
internal static class AppUpdater
{
    /// <summary>
    /// Both the declared Content-Length and the running byte count are held to this 300 MiB cap,
    /// and zip entries over it are ignored.
    /// </summary>
    internal const long MaxBytes = 300L * 1024 * 1024; // nothing legitimate is past this
    static readonly object DownloadGate = new object();
    /// <summary>
    /// Keyed by full path, case-insensitive, so Launch finds the entry however the caller spelled
    /// the path.
    /// </summary>
    static readonly Dictionary<string, string> Verified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // exe path -> digest checked after download
    internal static volatile bool Downloading;
    /// <summary>
    /// Written by DownloadCore and read by Cleanup, which spares this file until the process exits.
    /// </summary>
    internal static volatile string Keep;

    /// <summary>
    /// Access rules may carry generic bits instead of the specific rights, so OthersCanWrite must
    /// test these too.
    /// </summary>
    const FileSystemRights GenericAll = (FileSystemRights)0x10000000; // generic bits an access rule may still carry
    const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;

    internal static string Folder { get { return Path.Combine(AppInstall.InstallDir, "atualizacao"); } }

    // Older builds kept their downloaded updates under the data folder.
    internal static string LegacyFolder { get { return Path.Combine(App.DataRoot, "atualizacao"); } }

    static string T(string s) { return AppLanguage.T(s); }

    internal static bool ValidUrl(string url)
    {
        Uri u;
        // Only absolute https URLs without user info in the authority are accepted.
        return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
    }

    /// <summary>
    /// Lowercase hex only, exactly 64 characters; the later comparison ignores case but a published
    /// uppercase digest is refused here.
    /// </summary>
    internal static bool ValidSha(string sha) { return sha != null && Regex.IsMatch(sha, "^[0-9a-f]{64}$"); }
    internal static bool ValidVersion(string v) { return v != null && Regex.IsMatch(v, "^[0-9]{1,4}(\\.[0-9]{1,4}){1,3}$"); }

    private const bool RequireFileVersion = true;

    /// <summary>
    /// Automatic download needs every one of these; if any is missing the user is sent to the
    /// official link instead.
    /// </summary>
    internal static bool CanAuto(ReleaseInfo r) { return r != null && r.Signed && ValidVersion(r.Version) && ValidUrl(r.Url) && ValidSha(r.Sha256); }

    /// <summary>Downloads and verifies the new BelmeLix. Throws InvalidDataException (bad bytes) or
    /// InvalidOperationException (nothing published) — the caller shows Exception.Message.</summary>
    internal static string Download(ReleaseInfo r, Action<string> progress)
    {
        // Serialises downloads with Cleanup, which takes the same lock, so files are never deleted
        // mid-download.
        lock (DownloadGate)
        {
            Downloading = true;
            try { return DownloadCore(r, progress); }
            finally { Downloading = false; }
        }
    }

    static string DownloadCore(ReleaseInfo r, Action<string> progress)
    {
        if (!CanAuto(r)) throw new InvalidOperationException(T("Esta versão não tem link https e SHA256 publicados. Baixe pelo site."));
        if (progress == null) progress = delegate(string x) { };
        // The ACL is set and verified before the first byte lands, so nothing is ever written into
        // a folder others can write.
        PrepareFolder(); // before anything is downloaded: the folder must be locked down first
        string stage = Path.Combine(Folder, "BelmeLix-" + r.Version + ".download");
        try
        {
            progress(T("Baixando a versão") + " " + r.Version + "…");
            Fetch(r.Url, stage, progress);

            // An HTML page served instead of the file is fetched again with a growing pause;
            // the SHA-256 check stays FAIL-CLOSED: wrong bytes are rejected.
            progress(T("Conferindo o arquivo (SHA256)…"));
            string digest = App.Digest(stage);
            // Retries only while the digest is wrong AND the file starts like HTML. Waits are 5 s,
            // 10 s, 15 s, so there are at most 4 fetches. Any other wrong bytes fail at once.
            for (int attempt = 1; attempt <= 3 && !string.Equals(digest, r.Sha256, StringComparison.OrdinalIgnoreCase) && LooksLikePage(stage); attempt++)
            {
                progress(T("O site pediu um instante; tentando o download de novo…"));
                Wait(5000 * attempt);
                Fetch(r.Url, stage, progress);
                digest = App.Digest(stage);
            }
            if (!string.Equals(digest, r.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(T("O arquivo baixado não é o publicado (SHA256 diferente). Nada foi instalado."));

            string exe = Path.Combine(Folder, "BelmeLix-" + r.Version + ".exe");
            // A stale exe of the same name is removed first, or File.Move would throw.
            if (File.Exists(exe)) File.Delete(exe);
            // The zip local-file signature starts with "PK" and a PE image with "MZ". Anything
            // else is refused.
            if (StartsWith(stage, new byte[] { 0x50, 0x4B, 0x03, 0x04 }))
            {
                ExtractExe(stage, exe);
            }
            else if (StartsWith(stage, new byte[] { 0x4D, 0x5A }))
            {
                File.Move(stage, exe);
            }
            else
            {
                throw new InvalidDataException(T("O arquivo publicado não é um .exe nem um .zip com o .exe."));
            }
            // Re-checked because ExtractExe only matches on the name, not on the content.
            if (!StartsWith(exe, new byte[] { 0x4D, 0x5A })) throw new InvalidDataException(T("O .zip não tem um executável válido."));

            // The digest proves which bytes were published; Integrity.Check must pass as well.
            string problem = Integrity.Check(exe);
            if (problem != null) { try { File.Delete(exe); } catch { } throw new InvalidDataException(problem); }

            // The exe's own stamped version must be the announced one and newer than this build.
            string actualVersion = FileVersionOf(exe);
            // The file's stamped version must equal the announced one exactly and still be newer
            // than the running build, so an older signed build cannot be replayed.
            if (actualVersion == null || UpdateCheck.Compare(actualVersion, r.Version) != 0 || !UpdateCheck.IsNewer(actualVersion, "9.0.0"))
            {
                try { File.Delete(exe); } catch { }
                throw new InvalidDataException(T("O arquivo publicado não é da versão anunciada.") + " (" + (actualVersion ?? "?") + ")");
            }

            // Recorded so Launch can confirm the file on disk is still these bytes.
            lock (Verified) Verified[Path.GetFullPath(exe)] = App.Digest(exe);
            Keep = exe; // kept by Cleanup() until the app actually exits
            progress(T("Versão") + " " + r.Version + " " + T("baixada e conferida."));
            return exe;
        }
        finally { try { if (File.Exists(stage)) File.Delete(stage); } catch { } }
    }

    static void PrepareFolder()
    {
        Directory.CreateDirectory(Folder);
        if (!App.IsWindows) return; // the ACL API is a Windows concept
        try { ProtectFolder(Folder); }
        catch (Exception ex) { throw new InvalidOperationException(T("Não consegui proteger a pasta da atualização. Nada foi baixado; baixe pelo site.") + " (" + ex.Message + ")"); }
        if (OthersCanWrite(Folder))
            throw new InvalidOperationException(T("A pasta da atualização aceita gravação de outros usuários. Nada foi baixado; baixe pelo site."));
    }

    internal static void ProtectFolder(string dir)
    {
        DirectorySecurity sec = new DirectorySecurity();
        InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        // The owner can rewrite the ACL, so it is set to Administrators.
        sec.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)); // owner is what the elevated run trusts: never a standard user
        // true disables inheritance and false drops the inherited rules instead of copying them.
        sec.SetAccessRuleProtection(true, false); // isolated from the parent ACL: a write right users got on the parent must not reach this
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        // Users may read and run the files but not write them.
        sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.SetAccessControl(dir, sec);
    }

    // FAIL-CLOSED: the elevated runs trust this folder, so an owner outside the trusted set, or a
    // write or control right for anyone outside it, refuses.
    internal static bool OthersCanWrite(string dir)
    {
        var trusted = new[] {
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") // NT SERVICE\TrustedInstaller
        };
        DirectorySecurity sec = Directory.GetAccessControl(dir);
        SecurityIdentifier owner = sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // A null or untrusted owner could grant itself write access, so it counts as writable.
        if (owner == null || !trusted.Contains(owner)) return true; // owner unknown or not administrator/system: refuse
        foreach (FileSystemAccessRule rule in sec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            // Inherit-only rules do not apply to the folder itself, only to its children.
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            if ((rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                FileSystemRights.CreateDirectories | FileSystemRights.Write | FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | GenericWrite | GenericAll)) == 0) continue;
            SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
            // An allow rule with any write, delete or ACL right for an identity outside the
            // trusted set refuses the folder. A SID that cannot be resolved also refuses.
            if (sid == null || !trusted.Contains(sid)) return true;
        }
        return false;
    }

    static string FileVersionOf(string exe) // stamped by the build
    {
        try { string v = FileVersionInfo.GetVersionInfo(exe).FileVersion; return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }
        catch { return null; }
    }

    static bool LooksLikePage(string file)
    {
        using (FileStream fs = File.OpenRead(file))
        {
            byte[] head = new byte[64];
            int read = fs.Read(head, 0, head.Length);
            // Only the first 64 bytes are inspected, with leading whitespace ignored and case
            // folded.
            string s = System.Text.Encoding.ASCII.GetString(head, 0, read).TrimStart().ToLowerInvariant();
            return s.StartsWith("<!doctype html") || s.StartsWith("<html");
        }
    }

    static void Wait(int milliseconds) { Thread.Sleep(milliseconds); }

    static bool StartsWith(string file, byte[] magic)
    {
        using (FileStream fs = File.OpenRead(file))
        { byte[] head = new byte[magic.Length]; return fs.Read(head, 0, head.Length) == head.Length && head.SequenceEqual(magic); }
    }

    static void Fetch(string url, string target, Action<string> progress)
    {
        // The flag is OR-ed in so protocols that are already enabled stay enabled.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } // older .NET Fx default to TLS 1.0/1.1, which a TLS-1.2-only host rejects
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "BelmeLix/9.0.0";
        req.Timeout = 60000;
        req.ReadWriteTimeout = 60000;
        req.AllowAutoRedirect = true;
        req.MaximumAutomaticRedirections = 5;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
            // Only a final https URL may serve the update.
            if (resp.ResponseUri == null || resp.ResponseUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException(T("O download foi redirecionado para um endereço sem https."));
            long length = resp.ContentLength;
            // A length of -1 means unknown, which passes here. The loop below enforces the cap
            // instead.
            if (length > MaxBytes) throw new InvalidDataException(T("Arquivo grande demais para ser o BelmeLix."));
            using (Stream input = resp.GetResponseStream())
            using (FileStream output = File.Create(target))
            {
                byte[] buf = new byte[81920];
                long total = 0;
                int read;
                int lastShown = -1;
                while ((read = input.Read(buf, 0, buf.Length)) > 0)
                {
                    total += read;
                    if (total > MaxBytes) throw new InvalidDataException(T("Arquivo grande demais para ser o BelmeLix."));
                    output.Write(buf, 0, read);
                    if (length > 0)
                    {
                        // Integer percent with 100-byte steps from total; progress is reported
                        // only on multiples of 5, each shown once, e.g. 0, 5, 10.
                        int pct = (int)(total * 100 / length);
                        if (pct != lastShown && pct % 5 == 0) { lastShown = pct; progress(T("Baixando…") + " " + pct + "% (" + (total / 1048576.0).ToString("0.0") + " MB)"); }
                    }
                }
            }
        }
    }

    static void ExtractExe(string zip, string exe)
    {
        using (ZipArchive archive = ZipFile.OpenRead(zip))
        {
            // Entries with ".." are skipped so a crafted path cannot leave the folder. Empty
            // entries and entries over the cap are skipped too.
            var entries = archive.Entries.Where(delegate(ZipArchiveEntry e) { return e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains("..") && e.Length > 0 && e.Length <= MaxBytes; }).ToList();
            ZipArchiveEntry pick = entries.FirstOrDefault(delegate(ZipArchiveEntry e) { return e.Name.IndexOf("BelmeLix", StringComparison.OrdinalIgnoreCase) >= 0; });
            // An exe whose name lacks the product name is taken only when it is the sole
            // candidate.
            if (pick == null && entries.Count == 1) pick = entries[0];
            if (pick == null) throw new InvalidDataException(T("O .zip não tem um executável do BelmeLix."));
            pick.ExtractToFile(exe, true);
        }
    }

    /// <summary>Starts the downloaded exe in its install mode, but ONLY from the exact bytes that were
    /// verified right after download: App.Digest(exe) must still equal the digest recorded for this path,
    /// and Integrity.Check passes. Anything else refuses. waitPid, when given, is the process the install
    /// waits for instead of the current one.</summary>
    internal static void Launch(string exe, bool reopen = true, int waitPid = 0)
    {
        // The installer waits on waitPid if one is given, otherwise on this process, before
        // replacing files.
        string args = "--update-install " + (waitPid > 0 ? waitPid : Process.GetCurrentProcess().Id) + (reopen ? "" : " --no-reopen");
        // The recorded digest is read under the same lock the recording write takes.
        string verified, problem;
        lock (Verified)
        {
            Verified.TryGetValue(Path.GetFullPath(exe), out verified);
        }
        // Without a digest recorded by DownloadCore in this process, Launch always refuses.
        if (verified == null || !string.Equals(App.Digest(exe), verified, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(T("O arquivo da atualização mudou depois de conferido. Nada foi instalado."));
        problem = Integrity.Check(exe);
        if (problem != null) throw new InvalidDataException(problem);
        // The working directory is the update folder, which is locked down, rather than the
        // caller's current directory.
        Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    // --update-elevated <version> <pid>: re-checks the published release, downloads it
    // and starts its install, waiting on the given pid.
    internal static int RunElevatedUpdate(string version, string pidText)
    {
        if (!App.IsWindows) return 1;
        AppLanguage.Load();
        int pid;
        // Both arguments come from the command line and are validated before any network use.
        if (!ValidVersion(version) || !int.TryParse(pidText, out pid) || pid <= 0) return 1;
        try
        {
            ReleaseInfo release = UpdateCheck.Latest();
            // The release is fetched again rather than trusted from the caller. A version change
            // since the prompt aborts.
            if (release == null || release.Version != version || !CanAuto(release))
                throw new InvalidDataException(UpdateCheck.LastProblem ?? T("A versão anunciada mudou ou não pôde ser conferida agora. Tente de novo em Atualizações."));
            Launch(Download(release, null), true, pid);
            return 0;
        }
        catch (Exception ex)
        {
            // Windowless: keep a trace outside the update folder rather than failing silently.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "BelmeLix-update.log"), DateTime.UtcNow.ToString("o") + "\r\n" + ex); } catch { }
            // Exit code 1 means bad arguments or not Windows. Exit code 2 means the check,
            // download or launch failed.
            return 2;
        }
    }

    /// <summary>--update-install <pid> [--no-reopen]. Waits for the given process to exit, then
    /// installs, retrying for a while. After a successful install it reopens the INSTALLED copy as the
    /// interactive user; a FAILED install shows a message instead of reopening. Returns the exit code.</summary>
    internal static int RunInstallVerb(string pidText, bool reopen = true)
    {
        if (!App.IsWindows) return 1;
        AppLanguage.Load();
        int pid;
        // If the pid is unparsable or is our own, the install starts without waiting.
        if (int.TryParse(pidText, out pid) && pid != Process.GetCurrentProcess().Id)
        {
            try { using (Process parent = Process.GetProcessById(pid)) parent.WaitForExit(90000); }
            catch { } // already gone, or unreachable: install on
        }
        {
            Exception last = null;
            // Up to 20 attempts, 1.5 s apart, about 30 s in all, while the old exe may still be
            // locked.
            for (int i = 0; i < 20; i++)
            {
                try { AppInstall.Install(); last = null; }
                catch (Exception ex) { last = ex; Thread.Sleep(1500); continue; }
                break;
            }
            if (last != null)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "BelmeLix-update.log"), DateTime.UtcNow.ToString("o") + "\r\n" + last); } catch { }
                MessageBox.Show(T("Não consegui instalar a atualização:") + " " + last.Message + "\r\n\r\n" + T("A versão nova está em") + " " + AppInstall.CurrentExe + ". " + T("Feche o BelmeLix e abra esse arquivo para atualizar."), "BelmeLix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            if (!reopen) return 0;
            try { ShellOpen.RunAsUser(AppInstall.InstalledExe); }
            catch (Exception ex)
            {
                MessageBox.Show(T("Atualizado. Abra o BelmeLix pelo menu Iniciar.") + "\r\n" + ex.Message, "BelmeLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            return 0;
        }
    }

    /// <summary>Run at startup: deletes leftover update files from the update folder and the legacy
    /// folder. A download in progress is left alone.</summary>
    internal static void Cleanup()
    {
        lock (DownloadGate)
        {
            try
            {
                // Checked under the same lock Download holds, so this returns before touching a
                // folder being written to.
                if (Downloading) return;
                foreach (string dir in new[] { Folder, LegacyFolder }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // The exe that is running right now is not stale.
                        if (AppInstall.SamePath(file, AppInstall.CurrentExe)) continue;
                        if (Keep != null && AppInstall.SamePath(file, Keep)) continue; // a verified download not installed yet, kept until the app actually exits
                        try { File.Delete(file); } catch { }
                    }
                }
                // The legacy folder is removed only when it is empty and is not the same folder as
                // the current one.
                if (!AppInstall.SamePath(LegacyFolder, Folder) && Directory.Exists(LegacyFolder) && !Directory.EnumerateFileSystemEntries(LegacyFolder).Any())
                    try { Directory.Delete(LegacyFolder); } catch { }
            }
            catch { }
        }
    }
}
