using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/* The CS2 autoexec.cfg with a reversible backup. CS2 loads the file when the
   game opens (the launch options carry +exec autoexec; Cs2.Advise flags
   configs that never run it).

   Before a file is touched, its previous state is copied: the saved
   index keeps where it was and whether it existed, and undo copies back the
   earliest before-state so in-between resaves do not win.
   Everything still runs while the game is open, changes load at the next
   launch, and the game is never stopped.

   Static class: no state, nothing loaded until a call. */

public class AutoexecBackup
{
    /// <summary>
    /// Compared ignoring case, so two spellings of the same path share one history.
    /// </summary>
    public string File { get; set; }      // where it was
    public string Copy { get; set; }      // copy kept by the app (null when it did not exist)
    public bool Existed { get; set; }     // the file existed before the save
    /// <summary>
    /// Round-trip UTC text; ordinal order on it is time order, and Restore and SaveIndex rely on
    /// that.
    /// </summary>
    public string When { get; set; }      // when the backup was made
}

internal static class Cs2Autoexec
{
    /// <summary>
    /// Problem checks against this number; its message says 60 thousand, so keep the two in step.
    /// </summary>
    internal const int MaxChars = 60000;
    internal const int KeepCopies = 30;

    internal static string Dir { get { return Path.Combine(App.DataRoot, "cs2"); } }
    private static string IndexPath { get { return Path.Combine(Dir, "autoexec-copias.json"); } }
    /// <summary>
    /// Save and Restore both take this lock, so their index read-modify-write steps never overlap
    /// in this process.
    /// </summary>
    private static readonly object gate = new object();

    // Where CS2 keeps the file, or null when the folder is unknown
    internal static string FileIn(string cfg)
    {
        return string.IsNullOrEmpty(cfg) ? null : Path.Combine(cfg, "autoexec.cfg");
    }

    // Backups currently on file (empty when none or when the file is unreadable)
    internal static List<AutoexecBackup> Backups()
    {
        lock (gate) return ReadBackups();
    }
    private static List<AutoexecBackup> ReadBackups()
    {
        // A corrupt or unreadable index reads as empty, which means undo then has nothing to
        // restore.
        try { if (File.Exists(IndexPath)) return App.Json.Deserialize<List<AutoexecBackup>>(File.ReadAllText(IndexPath)) ?? new List<AutoexecBackup>(); }
        catch { }
        return new List<AutoexecBackup>();
    }

    // True when the program has a backup it can restore
    internal static bool Changed { get { return Backups().Count > 0; } }

    // Why a text will not be accepted, or null when it can be saved
    internal static string Problem(string text, bool en)
    {
        if (text == null) return AppLanguage.Pick(en, "Nada para gravar.", "Nothing to save.");
        if (text.Length > MaxChars) return AppLanguage.Pick(en, "O autoexec passou de 60 mil caracteres. Divida em outro .cfg e use exec.", "The autoexec is over 60 thousand characters. Split it into another .cfg and use exec.");
        if (text.IndexOf('\0') >= 0) return AppLanguage.Pick(en, "O texto tem caracteres inválidos.", "The text has invalid characters.");
        return null;
    }

    // File content, empty when missing or unreadable
    internal static string Read(string file)
    {
        try { return file != null && File.Exists(file) ? File.ReadAllText(file) : ""; }
        catch { return ""; }
    }

    // Writes the text; returns a message, or throws with the reason
    internal static string Save(string cfg, string text, bool en)
    {
        lock (gate) return SaveLocked(cfg, text, en);
    }

    /* Backup first, then write: the backup is kept and indexed before the file is
       touched, so a failed write (no space left, folder in use, power out) can
       hand the file back from the copy. A failed save leaves neither
       a stray copy on disk nor an index entry that undo would restore backwards. */
    private static string SaveLocked(string cfg, string text, bool en)
    {
        var problem = Problem(text, en);
        if (problem != null) throw new InvalidOperationException(problem);
        if (string.IsNullOrEmpty(cfg) || !Directory.Exists(cfg))
            throw new InvalidOperationException(AppLanguage.Pick(en, "Pasta cfg do CS2 não encontrada. Abra o jogo uma vez e clique em Ler de novo.", "CS2 cfg folder not found. Open the game once and click Read again."));
        var file = FileIn(cfg);
        var existed = File.Exists(file);
        // An identical text adds no backup, so resaving does not fill the index.
        if (existed && File.ReadAllText(file) == text)
            return AppLanguage.Pick(en, "O autoexec já está assim: nada mudou.", "The autoexec is already like this: nothing changed.");
        var list = Backups();
        // Checked before the new entry is added. It decides between the "created" and "saved"
        // messages.
        bool first = !list.Any(b => String.Equals(b.File, file, StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(Dir);
        // Only an existing file keeps a copy: a file that did not exist is
        // deleted again by undo.
        string copy = null;
        if (existed)
        {
            // The timestamp plus a random suffix keeps two saves in the same second from
            // colliding. Overwrite is false, so an existing name throws rather than replace a
            // copy.
            copy = Path.Combine(Dir, "autoexec-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".cfg");
            File.Copy(file, copy, false);
        }
        var backup = new AutoexecBackup { File = file, Copy = copy, Existed = existed, When = DateTime.UtcNow.ToString("o") };
        list.Add(backup);
        // If the index cannot be written, the fresh copy is deleted so no orphan stays behind.
        try { SaveIndex(list); }   // the index makes the backup reachable before the file moves
        catch { if (copy != null) { try { File.Delete(copy); } catch { } } throw; }
        try
        {
            Write(file, Encoding.UTF8.GetBytes(text));
        }
        catch
        {
            // Drop this backup only when the file is still exactly what it was
            // before the save; otherwise keep it, so undo still reaches the copy.
            if (Unchanged(file, existed, copy))
            {
                try
                {
                    var kept = ReadBackups();
                    // Matched on When, Copy and File together, since a record read back from JSON
                    // is a new object.
                    kept.RemoveAll(b => b.When == backup.When && b.Copy == backup.Copy && String.Equals(b.File, backup.File, StringComparison.OrdinalIgnoreCase));
                    SaveIndex(kept);
                    if (copy != null) { try { File.Delete(copy); } catch { } }
                }
                catch { }
            }
            // The original write error always reaches the caller, whether or not cleanup worked.
            throw;
        }
        if (!first || existed)
            return AppLanguage.Pick(en, "autoexec.cfg gravado. Desfazer volta ao arquivo de antes do app.", "autoexec.cfg saved. Undo goes back to the file from before the app.");
        return AppLanguage.Pick(en, "autoexec.cfg criado. Desfazer apaga o arquivo e deixa tudo como era antes do app.", "autoexec.cfg created. Undo deletes the file and leaves everything as it was before the app.");
    }

    // The file is exactly what this backup says it is: missing when the file
    // did not exist, or equal to its copy when it did. Anything else means
    // another launch or save changed it.
    private static bool Unchanged(string file, bool existed, string copy)
    {
        try
        {
            if (!existed) return !File.Exists(file);
            return copy != null && File.Exists(file) && File.Exists(copy)
                && File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(copy));
        }
        catch { return false; }
    }

    // Persists the index to disk: keeps the first state of each file (undo
    // restores it), keeps the newest entries up to the keep count, and removes
    // the copies that left the index.
    private static void SaveIndex(List<AutoexecBackup> backups)
    {
        // The earliest entry per file is always kept, whatever its age, because Restore goes back
        // to it.
        var first = new HashSet<AutoexecBackup>(backups.GroupBy(b => b.File ?? "", StringComparer.OrdinalIgnoreCase).Select(g => g.OrderBy(b => b.When, StringComparer.Ordinal).First()));
        // Besides those, only the last KeepCopies entries by list position survive. Example: with
        // 35 entries, positions 5 to 34 plus each file's first.
        var keep = backups.Where((b, i) => first.Contains(b) || i >= backups.Count - KeepCopies).ToList();
        Directory.CreateDirectory(Dir);
        // An empty index is deleted, not written, so Changed goes back to false.
        if (keep.Count == 0) { File.Delete(IndexPath); return; }
        AtomicStore.Write(IndexPath, App.Json.Serialize(keep));
        // Relies on reference identity, so it must get the same objects that make up keep.
        foreach (var old in backups.Except(keep))
        {
            try { if (old.Copy != null && File.Exists(old.Copy)) File.Delete(old.Copy); }
            catch { }
        }
    }

    // Replaces the file from bytes through a temp file beside it
    private static void Write(string file, byte[] bytes)
    {
        // Writing the temp file beside the target keeps Replace and Move on one volume. The suffix
        // is fixed, so a leftover temp file is overwritten.
        var temp = file + ".dalbedex-novo";
        File.WriteAllBytes(temp, bytes);
        try
        {
            // File.Replace swaps in the whole file, so a reader never sees a half-written one.
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    // Puts every file back to its earliest backed-up state; backups of files
    // that could not be restored stay in the index
    internal static string Restore(bool en)
    {
        lock (gate) return RestoreLocked(en);
    }
    private static string RestoreLocked(bool en)
    {
        var list = Backups();
        if (list.Count == 0) return AppLanguage.Pick(en, "Nada para desfazer no autoexec.", "Nothing to undo in the autoexec.");
        var errors = new List<string>();
        var failedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in list.Where(b => b.File != null).GroupBy(b => b.File, StringComparer.OrdinalIgnoreCase))
        {
            // The earliest state wins, so later saves never become the restore target.
            var oldest = group.OrderBy(b => b.When, StringComparer.Ordinal).First();
            try
            {
                var folder = Path.GetDirectoryName(oldest.File);
                // A missing cfg folder is never created: it counts as a failure, so its entries and
                // copies stay for a later undo.
                if (folder == null || !Directory.Exists(folder)) throw new DirectoryNotFoundException(AppLanguage.Pick(en, "pasta cfg não encontrada", "cfg folder not found"));
                if (oldest.Existed)
                {
                    if (oldest.Copy == null || !File.Exists(oldest.Copy)) throw new FileNotFoundException(AppLanguage.Pick(en, "cópia guardada não encontrada", "saved copy not found"));
                    Write(oldest.File, File.ReadAllBytes(oldest.Copy));
                }
                else if (File.Exists(oldest.File)) File.Delete(oldest.File);
            }
            catch (Exception e)
            {
                errors.Add(oldest.File + ": " + e.Message);
                failedFiles.Add(oldest.File);
            }
        }
        // Only files that failed keep their history, so a later undo can try them again.
        var kept = list.Where(b => b.File != null && failedFiles.Contains(b.File)).ToList();
        SaveIndex(kept);
        // SaveIndex deletes copies only among the entries it was given, so the copies of restored
        // entries are removed here.
        foreach (var done in list.Except(kept))
        {
            try { if (done.Copy != null && File.Exists(done.Copy)) File.Delete(done.Copy); }
            catch { }
        }
        if (errors.Count > 0) return AppLanguage.Pick(en, "Não deu para desfazer o autoexec: ", "Could not undo the autoexec: ") + string.Join("; ", errors.ToArray());
        return AppLanguage.Pick(en, "autoexec.cfg de volta ao que era antes do app.", "autoexec.cfg is back to what it was before the app.");
    }

    // Default content for a new autoexec.cfg
    internal static string Template(bool en)
    {
        // CRLF line ends, plus a final one.
        return string.Join("\r\n", new[] {
            AppLanguage.Pick(en, "// autoexec.cfg: o CS2 roda este arquivo ao abrir (com +exec autoexec nas opções de inicialização).", "// autoexec.cfg: CS2 runs this file when it opens (with +exec autoexec in the launch options)."),
            AppLanguage.Pick(en, "// Linhas que começam com // são comentários. Mude os valores à vontade.", "// Lines that start with // are comments. Change the values as you like."),
            "",
            AppLanguage.Pick(en, "// FPS sem limite (0). Para limitar, troque pelo número, por exemplo 400.", "// Unlimited FPS (0). To cap it, use a number instead, for example 400."),
            "fps_max \"0\"",
            AppLanguage.Pick(en, "// Mostra na tela o frametime e o ping (0 nunca, 1 quando estiver ruim, 2 sempre).", "// Shows frametime and ping on screen (0 never, 1 when poor, 2 always)."),
            "cl_hud_telemetry_frametime_show \"2\"",
            "cl_hud_telemetry_ping_show \"2\"",
            "",
            "echo \"autoexec OK\""
        }) + "\r\n";
    }
}
