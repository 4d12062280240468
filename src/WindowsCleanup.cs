/*
 * Runs the Windows Disk Cleanup tool for a chosen set of VolumeCaches handlers and reports how
 * much space was freed. Scan reads which handlers this Windows has and estimates each present
 * item's size. It does this by walking known folders or, for drivers, by summing every DriverStore
 * folder except the newest of each family, each item against its own 20-second clock. Run
 * validates the selected ids and records the run. It then clears every StateFlags8800 value, sets
 * it only on the chosen handlers present here, and starts cleanmgr with /sagerun:8800, clearing
 * the flags again in a finally block. The freed space is the change in free space on the system
 * drive.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

// Faxina do Windows: a "Limpeza de Disco" do próprio Windows (cleanmgr) usada de propósito.
// Ela apaga o que o Windows separou por conta própria: a pasta Windows.old, os registradores
// de "VolumeCaches", as versões antigas dos drivers no DriverStore e os pacotes de idioma
// que ninguém usa.
//
// Ela usa o conjunto de opções 8800 com /sagerun.
internal static class WindowsCleanup
{
    internal const string Page = "Faxina do Windows";
    /// <summary>
    /// Profile and Flag must carry the same number: cleanmgr /sagerun:N processes the handlers
    /// whose StateFlags value has that number.
    /// </summary>
    internal const int Profile = 8800;
    internal const string Flag = "StateFlags8800";
    internal const string CachesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches";
    /// <summary>
    /// Time budget for one Measure call, shared by all folders of that item. Once it is exceeded,
    /// the result is flagged partial.
    /// </summary>
    const int MeasureSeconds = 20;
    /// <summary>
    /// How long Run waits for cleanmgr before throwing a TimeoutException. The cleanmgr process
    /// itself keeps running.
    /// </summary>
    internal const int TimeoutMinutes = 120;

    // título, detalhe e consequência em português por registrador. O que o Windows escreve em
    // inglês em VolumeCaches vai daqui, nunca na tela.
    internal static readonly WindowsCleanupItem[] Items = new[] {
        new WindowsCleanupItem {
            // Handler must match a VolumeCaches subkey name, compared ignoring case by Handlers.
            // An item whose handler is absent shows as not present and is skipped by Run. Id is
            // the key that payloads, Find and Folders use.
            Id = "previous-installations", Handler = "Previous Installations",
            Name = "Instalação anterior do Windows (Windows.old)",
            Detail = "Cópia do Windows de antes da última atualização de versão ou reinstalação. Costuma ocupar de 15 a 30 GB.",
            Cost = "Depois disso não dá mais para voltar à versão anterior em Configurações → Recuperação." },
        new WindowsCleanupItem {
            Id = "setup-temp", Handler = "Temporary Setup Files", Suggested = true,
            Name = "Arquivos temporários da instalação do Windows",
            Detail = "Pastas $WINDOWS.~BT e $WINDOWS.~WS que a atualização de versão deixa na raiz do disco.",
            Cost = "Se uma versão nova do Windows estiver baixada esperando para instalar, ela é baixada de novo." },
        new WindowsCleanupItem {
            Id = "upgrade-discarded", Handler = "Upgrade Discarded Files", Suggested = true,
            Name = "Arquivos descartados da atualização de versão",
            Detail = "Arquivos que a atualização de versão separou e não usou.",
            Cost = "Nada: o Windows não usa mais estes arquivos." },
        new WindowsCleanupItem {
            Id = "upgrade-logs", Handler = "Windows Upgrade Log Files", Suggested = true,
            Name = "Registros da atualização de versão",
            Detail = "Registros que só servem para investigar uma atualização de versão que deu errado.",
            Cost = "Fica mais difícil descobrir por que uma atualização antiga falhou." },
        new WindowsCleanupItem {
            Id = "setup-logs", Handler = "Setup Log Files", Suggested = true,
            Name = "Registros da instalação do Windows",
            Detail = "Registros gerados quando o Windows foi instalado.",
            Cost = "Fica mais difícil descobrir por que uma instalação antiga falhou." },
        new WindowsCleanupItem {
            Id = "driver-packages", Handler = "Device Driver Packages",
            Name = "Versões antigas de drivers",
            Detail = "Cópias de drivers antigos que o Windows guarda a cada atualização (a placa de vídeo deixa cerca de 1 GB por versão). Os drivers em uso ficam.",
            Cost = "Reverter driver, no Gerenciador de Dispositivos, não volta mais para essas versões." },
        new WindowsCleanupItem {
            Id = "esd", Handler = "Windows ESD installation files",
            Name = "Arquivos de instalação do Windows (ESD)",
            Detail = "Imagem do Windows que algumas atualizações guardam no disco.",
            Cost = "Restaurar o PC, em Configurações → Recuperação, passa a baixar o Windows da internet." },
        new WindowsCleanupItem {
            Id = "language-pack", Handler = "Language Pack",
            Name = "Recursos de idioma que não estão em uso",
            Detail = "Arquivos de idiomas e teclados que o Windows instalou e ninguém usa neste PC.",
            Cost = "Para usar um desses idiomas depois, o Windows baixa de novo." },
        new WindowsCleanupItem {
            Id = "chkdsk", Handler = "Old ChkDsk Files", Suggested = true,
            Name = "Fragmentos antigos do Chkdsk",
            Detail = "Pedaços de arquivos recuperados pelo Chkdsk (pastas FOUND.000 na raiz do disco).",
            Cost = "Nada, a menos que você ainda queira recuperar algo deles." },
        new WindowsCleanupItem {
            Id = "defender", Handler = "Windows Defender", Suggested = true,
            Name = "Arquivos temporários do Microsoft Defender",
            Detail = "Arquivos não essenciais que o Microsoft Defender guarda.",
            Cost = "Nada: a proteção continua ligada." },
        new WindowsCleanupItem {
            Id = "retail-demo", Handler = "RetailDemo Offline Content", Suggested = true,
            Name = "Conteúdo do modo de demonstração das lojas",
            Detail = "Vídeos e apps de demonstração que alguns PCs trazem de fábrica.",
            Cost = "Nada fora de uma loja." },
        new WindowsCleanupItem {
            Id = "feedback-hub", Handler = "Feedback Hub Archive log files", Suggested = true,
            Name = "Registros arquivados do Hub de Feedback",
            Detail = "Registros de diagnóstico guardados pelo Hub de Feedback.",
            Cost = "Nada." },
        new WindowsCleanupItem {
            Id = "diagnostic-viewer", Handler = "Diagnostic Data Viewer database files", Suggested = true,
            Name = "Banco do Visualizador de Dados de Diagnóstico",
            Detail = "Cópia local dos dados de diagnóstico enviados à Microsoft.",
            Cost = "Nada: ela volta a ser montada se o visualizador estiver ligado." },
        new WindowsCleanupItem {
            Id = "branchcache", Handler = "BranchCache", Suggested = true,
            Name = "Cache do BranchCache",
            Detail = "Conteúdo guardado para outros PCs de uma rede de empresa.",
            Cost = "Nada em PC de casa." }
    };

    // Olha os registradores de fato desta versão do Windows (cada compilação traz uns diferentes)
    // e diz se há cada item, com o tamanho do que o cleanmgr removeria.
    internal static List<WindowsCleanupState> Scan()
    {
        // Reads the handler set once, then walks the catalogue in order. For each item it records
        // presence and, only when present, a size estimate. Absent items keep Bytes null and
        // Partial false.
        var active = Handlers();
        var result = new List<WindowsCleanupState>();
        foreach (var item in Items)
        {
            var found = new WindowsCleanupState { Id = item.Id, Present = active.Contains(item.Handler) };
            if (found.Present)
            {
                bool partial;
                found.Bytes = Measure(item.Id, out partial);
                found.Partial = partial;
            }
            result.Add(found);
        }
        return result;
    }

    internal static WindowsCleanupItem Find(string id)
    {
        // Ids are matched exactly and case-sensitively, and an unknown id throws.
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item == null) throw new ArgumentException("Item da Faxina do Windows desconhecido: " + id);
        return item;
    }

    internal static string[] ParseIds(string payload)
    {
        // Example: " a, b ,,c" gives a, b and c. Empty pieces are removed before trimming, so a
        // piece of only spaces survives as an empty id and then fails Find.
        var clean = (payload ?? "")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .ToArray();
        // Rejects an empty selection, duplicates, or more ids than the catalogue holds. The loop
        // below then requires every id to exist, so a payload that passes is a set of known ids.
        if (clean.Length == 0 || clean.Length > Items.Length || clean.Distinct(StringComparer.Ordinal).Count() != clean.Length)
            throw new ArgumentException("Seleção da Faxina do Windows inválida.");
        foreach (var id in clean) Find(id);
        return clean;
    }

    // só o que este Windows realmente tem: um registrador ausente é pulado, não inventado.
    internal static HashSet<string> Handlers()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Off Windows the set is empty, so every item reads as absent.
        if (!App.IsWindows) return set;
        try
        {
            // The 64-bit registry view is used so a 32-bit process sees the same handler keys. Any
            // error while opening or listing yields an empty set.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var root = baseKey.OpenSubKey(CachesKey))
            {
                if (root == null) return set;
                foreach (var name in root.GetSubKeyNames()) set.Add(name);
            }
        }
        catch { }
        return set;
    }

    internal static string SystemDrive()
    {
        string root = null;
        try { root = Path.GetPathRoot(Environment.SystemDirectory); } catch { }
        // Falls back to C:\ when the root of the system directory cannot be determined.
        return string.IsNullOrEmpty(root) ? "C:\\" : root;
    }

    internal static long FreeBytes()
    {
        // Returns -1 when the free space cannot be read. Run then reports gained as -1 and shows
        // its generic message.
        try { return new DriveInfo(SystemDrive()).AvailableFreeSpace; }
        catch { return -1; }
    }

    // as pastas de cada item. null = a medição depende do próprio cleanmgr, não de uma pasta.
    internal static string[] Folders(string id, string drive)
    {
        // Paths are built on the given drive root. For chkdsk, the glob FOUND.??? is narrowed to
        // names with exactly three digits, so FOUND.ABC is dropped, and a listing error gives an
        // empty array, which measures as 0.
        switch (id)
        {
            case "previous-installations": return new[] { Path.Combine(drive, "Windows.old") };
            case "setup-temp": return new[] { Path.Combine(drive, "$WINDOWS.~BT"), Path.Combine(drive, "$WINDOWS.~WS") };
            case "esd": return new[] { Path.Combine(drive, "ESD") };
            case "chkdsk":
                try { return Directory.GetDirectories(drive, "FOUND.???")
                            .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^FOUND\.\d{3}$", RegexOptions.IgnoreCase))
                            .ToArray(); }
                catch { return new string[0]; }
            default: return null;
        }
    }

    /// <summary>
    /// Returns null when no estimate is possible: off Windows, for items without a folder mapping,
    /// or when the DriverStore cannot be listed. Otherwise it returns a byte total that may be
    /// short when partial is set.
    /// </summary>
    static long? Measure(string id, out bool partial)
    {
        partial = false;
        if (!App.IsWindows) return null;
        var clock = Stopwatch.StartNew();

        if (id == "driver-packages") return OldDriverBytes(clock, out partial);

        var folders = Folders(id, SystemDrive());
        if (folders == null) return null;
        long total = 0;
        // All folders share the same clock, so a slow first folder can leave later ones with no
        // time. Those folders then return 0 and mark the result partial.
        foreach (var folder in folders)
        {
            bool p;
            total += FolderBytes(folder, clock, out p);
            partial = partial || p;
        }
        return total;
    }

    // soma a pasta, parando a conta depois do tempo combinado.
    internal static long FolderBytes(string root, Stopwatch clock, out bool partial)
    {
        // Walks the tree depth-first with an explicit stack instead of recursion. A missing folder
        // counts as 0 and is not partial.
        partial = false;
        long total = 0;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
        var stack = new Stack<DirectoryInfo>();
        stack.Push(new DirectoryInfo(root));
        while (stack.Count > 0)
        {
            // The clock is checked once per directory, not per file, so enumerating one very large
            // directory can run past the limit.
            if (clock.Elapsed.TotalSeconds > MeasureSeconds) { partial = true; break; }
            var dir = stack.Pop();
            try
            {
                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    // Reparse points such as junctions and symbolic links are skipped, so their
                    // targets are not followed or counted.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var file = entry as FileInfo;
                    if (file != null) total += file.Length;
                    else if (entry is DirectoryInfo d) stack.Push(d);
                }
            }
            catch { partial = true; }
        }
        return total;
    }

    // "amd_display.inf_amd64_deaef11aa2c95168" e "amd_display.inf_amd64_077d64e665f620a9" são
    // o mesmo driver. A família é o trecho antes do hash. null = esta pasta não é um driver.
    internal static string DriverFamily(string folder)
    {
        // For a path ending in xyz.inf_amd64_0123456789abcdef\, the trailing backslash is trimmed
        // and the last segment is taken. The 16 hex characters after the last underscore are then
        // confirmed, giving xyz.inf_amd64. Names with a different suffix length, a non-hex suffix,
        // or an underscore at index 0 return null, and the family is lowercased so grouping
        // ignores case.
        var name = (folder ?? "").TrimEnd('\\');
        name = name.Substring(name.LastIndexOf('\\') + 1);
        int underscore = name.LastIndexOf('_');
        if (underscore <= 0 || name.Length - underscore - 1 != 16
            || !name.Substring(underscore + 1).All(Uri.IsHexDigit)) return null;
        return name.Substring(0, underscore).ToLowerInvariant();
    }

    // versões que o cleanmgr apaga: de cada família, a mais nova fica e o resto é antigo.
    internal static List<string> OlderDriverFolders(IEnumerable<Tuple<string, DateTime>> folders)
    {
        var list = new List<string>();
        // Each family's folders are sorted newest first by the supplied time, and all but the
        // first are listed, so a family with one folder contributes nothing. Equal times keep
        // their input order, because OrderByDescending is stable.
        foreach (var group in folders.Where(f => DriverFamily(f.Item1) != null)
                                     .GroupBy(f => DriverFamily(f.Item1)))
            list.AddRange(group.OrderByDescending(f => f.Item2).Skip(1).Select(f => f.Item1));
        return list;
    }

    static long? OldDriverBytes(Stopwatch clock, out bool partial)
    {
        partial = false;
        // The driver store under the system directory. If it is missing, the result is null,
        // meaning unknown rather than zero.
        var store = Path.Combine(Environment.SystemDirectory, "DriverStore\\FileRepository");
        if (!Directory.Exists(store)) return null;
        List<Tuple<string, DateTime>> folders;
        try
        {
            // Each folder's last write time is used as its age when picking the newest of a
            // family.
            folders = Directory.GetDirectories(store)
                               .Select(d => Tuple.Create(d, Directory.GetLastWriteTimeUtc(d))).ToList();
        }
        catch { return null; }

        long total = 0;
        foreach (var folder in OlderDriverFolders(folders))
        {
            bool p;
            total += FolderBytes(folder, clock, out p);
            // Stops at the first partial folder, so the total covers the folders summed before it
            // plus that folder's partial count.
            if (p) { partial = true; break; }
        }
        return total;
    }

    /// <summary>
    /// Turning a flag on writes DWORD 2 under the handler's key, which needs write access to HKLM.
    /// Turning it off deletes the value and does not complain if it is absent. A missing handler
    /// key throws, and Run turns that into a failed run.
    /// </summary>
    static void SetFlag(string handler, bool on)
    {
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = baseKey.OpenSubKey(CachesKey + "\\" + handler, true))
        {
            if (key == null)
                throw new InvalidOperationException("O Windows não tem o item " + handler + " na Limpeza de Disco.");
            if (on) key.SetValue(Flag, 2, RegistryValueKind.DWord);
            else key.DeleteValue(Flag, false);
        }
    }

    /// <summary>
    /// Removes StateFlags8800 from every handler under VolumeCaches, not only the catalogue's, so
    /// no handler outside the current selection stays in the profile. Each key's errors are
    /// ignored, so one locked key does not stop the rest.
    /// </summary>
    internal static void ClearFlags()
    {
        try
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var root = baseKey.OpenSubKey(CachesKey))
            {
                if (root == null) return;
                foreach (var name in root.GetSubKeyNames())
                {
                    try
                    {
                        using (var key = root.OpenSubKey(name, true))
                            if (key != null && key.GetValue(Flag) != null) key.DeleteValue(Flag, false);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    // confere se a pasta Windows.old ainda está no disco depois da limpeza.
    internal static bool OldInstallationLeft()
    {
        // Any error while checking counts as the folder being gone.
        try { return Directory.Exists(Path.Combine(SystemDrive(), "Windows.old")); }
        catch { return false; }
    }

    static int RunCleanmgr()
    {
        var psi = new ProcessStartInfo(App.SystemExe("cleanmgr.exe"), "/sagerun:" + Profile)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory
        };
        using (var process = Process.Start(psi))
        {
            // Não dá para garantir o fim: ela é uma ferramenta do Windows e pode demorar.
            if (!process.WaitForExit(TimeoutMinutes * 60 * 1000))
                throw new TimeoutException("A Limpeza de Disco do Windows ainda está rodando depois de "
                    + TimeoutMinutes + " minutos. Ela continua sozinha; confira o espaço livre quando a janela dela fechar.");
            // A non-zero exit code goes back to Run, which marks every prepared step as partial.
            return process.ExitCode;
        }
    }

    internal static void Run(string payload)
    {
        // ParseIds runs before the record is created and outside the try, so a bad payload throws
        // without leaving any record.
        var ids = ParseIds(payload);
        var record = App.NewRecord(Page, "windows-cleanup", Page);
        record.RequestedAdmin = true;
        record.Status = "executando";
        // The record is saved once with the running status here and again at the end with the
        // outcome.
        App.Save(record);
        long before = FreeBytes();
        try
        {
            var active = Handlers();
            var todo = new List<WindowsCleanupItem>();
            // Steps follow payload order. A selected item whose handler is missing is recorded as
            // ignored and is not passed to cleanmgr.
            foreach (var id in ids)
            {
                var item = Find(id);
                bool has = active.Contains(item.Handler);
                record.Steps.Add(new StepResult { Id = item.Id, Name = item.Name,
                    Status = has ? "preparando" : "ignorado",
                    Message = has ? "" : "Este Windows não tem este item na Limpeza de Disco." });
                if (has) todo.Add(item);
            }
            // When nothing selected exists here, cleanmgr is not started and the exit code is left
            // unchanged.
            if (todo.Count == 0)
            {
                record.Status = "sem alterações";
                record.Message = "Nenhum item escolhido existe neste Windows.";
            }
            else
            {
                App.WriteProgress(5, Page, "Marcando os itens na Limpeza de Disco do Windows");
                // Clearing first makes the profile hold only the chosen handlers. The finally
                // block clears again, so no flag is left set whether cleanmgr succeeds, times out,
                // or SetFlag throws.
                ClearFlags();
                try
                {
                    foreach (var item in todo) SetFlag(item.Handler, true);
                    App.WriteProgress(15, Page,
                        "A Limpeza de Disco do Windows está apagando. Com Windows.old ou drivers antigos, leva vários minutos.");
                    int exit = RunCleanmgr();
                    // cleanmgr reports one code for the whole run, so that code is applied to
                    // every prepared step alike.
                    foreach (var step in record.Steps.Where(s => s.Status == "preparando"))
                    {
                        step.Status = exit == 0 ? "executado" : "ficou em parte";
                        step.Message = exit == 0
                            ? "Entregue à Limpeza de Disco do Windows."
                            : "A Limpeza de Disco terminou com o código " + exit + ".";
                    }
                }
                finally { ClearFlags(); }

                // Windows.old can survive a cleanmgr exit code of 0, so an existing folder
                // downgrades that one step to partial.
                var old = record.Steps.FirstOrDefault(s => s.Id == "previous-installations" && s.Status == "executado");
                if (old != null && OldInstallationLeft())
                {
                    old.Status = "ficou em parte";
                    old.Message = "O Windows não apagou toda a pasta Windows.old. Reinicie o PC e rode a Faxina de novo.";
                }

                long after = FreeBytes();
                // Example: 40 GB free before and 55 GB after gives 15 GB. A drop in free space is
                // floored to 0, and -1 on either side gives -1 and the generic message.
                long gained = before >= 0 && after >= 0 ? Math.Max(0, after - before) : -1;
                bool partial = record.Steps.Any(s => s.Status == "ficou em parte");
                record.Status = partial ? "concluído com avisos" : "concluído";
                record.Message = (gained >= 0 ? "Liberado no disco do Windows: " + FileRecycle.SizeText(gained) + " (espaço livre antes e depois)." : "Limpeza concluída.")
                    + " O que foi apagado não tem desfazer.";
                // Exit code 2 marks a run with warnings and 1 a failure. A clean run leaves
                // LastExitCode unchanged.
                if (partial) ExecutionControl.LastExitCode = 2;
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a missing handler key, fails the run and every
            // step still preparing. Ignored steps keep their status.
            record.Status = "falhou";
            record.Message = ErrorHelp.For(ex).FriendlyError + " " + ex.Message;
            foreach (var step in record.Steps.Where(s => s.Status == "preparando")) { step.Status = "falhou"; step.Message = ex.Message; }
            ExecutionControl.LastExitCode = 1;
        }
        // Reached on every path after ParseIds, so the final record is always saved and progress
        // ends at 100.
        App.Save(record);
        App.WriteProgress(100, record.Status, record.Message);
    }
}
