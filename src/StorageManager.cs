using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// Limpeza de temporários e caches: cada categoria é um conjunto de pastas do Windows (temporários do
// usuário, miniaturas, relatórios de erro...). Primeiro Scan lista o que há e quanto ocupa, sem
// apagar nada; depois Execute apaga (ou manda para a Lixeira) só o que a análise listou. Arquivo em
// uso fica e é informado. As pastas vêm das variáveis do Windows (TEMP, LOCALAPPDATA, SystemRoot...):
// onde elas não existem, a categoria simplesmente não acha nada.
internal static class StorageManager
{
    internal const string Deleted = "apagado";
    internal const string Recycled = "na Lixeira";
    internal const string InUse = "ignorado";
    internal const string Failed = "falhou";

    /// <summary>A file that stayed: in use or refused (what CleanupResult.Left counts).</summary>
    internal static bool Stayed(ActionOutcome a) { return a.State == InUse || a.State == Failed; }

    sealed class Place
    {
        internal string Variable;
        internal string[] Parts;
        internal string Pattern = "*";
        internal bool Recursive = true;
    }

    sealed class Category
    {
        internal string Id;
        internal string Name;
        internal Place[] Places;
    }

    static Place At(string variable, params string[] parts) { return new Place { Variable = variable, Parts = parts }; }
    static Place Files(string pattern, string variable, params string[] parts) { return new Place { Variable = variable, Parts = parts, Pattern = pattern, Recursive = false }; }

    static readonly Category[] Categories = new[] {
        new Category { Id = "user-temp", Name = "Temporários do usuário", Places = new[] { At("TEMP") } },
        // Só os bancos de miniaturas e ícones; o resto da pasta do Explorer fica.
        new Category { Id = "thumbnails", Name = "Miniaturas do Explorer", Places = new[] {
            Files("thumbcache_*.db", "LOCALAPPDATA", "Microsoft", "Windows", "Explorer"),
            Files("iconcache_*.db", "LOCALAPPDATA", "Microsoft", "Windows", "Explorer") } },
        new Category { Id = "wer", Name = "Relatórios de erro do Windows", Places = new[] {
            At("LOCALAPPDATA", "Microsoft", "Windows", "WER"),
            At("ProgramData", "Microsoft", "Windows", "WER", "ReportArchive"),
            At("ProgramData", "Microsoft", "Windows", "WER", "ReportQueue"),
            At("ProgramData", "Microsoft", "Windows", "WER", "Temp") } },
        new Category { Id = "inet-cache", Name = "Cache de internet do Windows", Places = new[] { At("LOCALAPPDATA", "Microsoft", "Windows", "INetCache") } },
        new Category { Id = "legacy-temp", Name = "Temporários do Windows (Windows\\Temp)", Places = new[] { At("SystemRoot", "Temp") } },
        new Category { Id = "dumps", Name = "Despejos de travamentos", Places = new[] {
            Files("*.dmp", "LOCALAPPDATA", "CrashDumps"),
            Files("*.dmp", "SystemRoot", "Minidump"),
            new Place { Variable = "SystemRoot", Parts = new[] { "LiveKernelReports" }, Pattern = "*.dmp" } } },
        new Category { Id = "rdp-cache", Name = "Cache da Área de Trabalho Remota", Places = new[] { At("LOCALAPPDATA", "Microsoft", "Terminal Server Client", "Cache") } },
        new Category { Id = "shaders", Name = "Cache de shaders do DirectX", Places = new[] { At("LOCALAPPDATA", "D3DSCache") } },
        new Category { Id = "gpu-shader-cache", Name = "Cache de shaders do driver de vídeo", Places = new[] {
            At("LOCALAPPDATA", "NVIDIA", "DXCache"), At("LOCALAPPDATA", "NVIDIA", "GLCache"),
            At("LOCALAPPDATA", "AMD", "DxCache"), At("LOCALAPPDATA", "AMD", "DxcCache"),
            At("LOCALAPPDATA", "AMD", "GLCache"), At("LOCALAPPDATA", "AMD", "VkCache"),
            At("USERPROFILE", "AppData", "LocalLow", "Intel", "ShaderCache") } }
    };

    static Category Find(string id)
    {
        Category c = Categories.FirstOrDefault(x => x.Id == id);
        if (c == null) throw new ArgumentException("Categoria de limpeza desconhecida: " + id);
        return c;
    }

    // A pasta de um lugar neste PC, ou null quando a variável não existe ou não é um caminho
    // completo (um caminho relativo apontaria para a pasta atual). Sem TEMP (o Mono não a define),
    // os temporários do usuário são a pasta temporária do processo.
    static string Folder(Place place)
    {
        string root = Environment.GetEnvironmentVariable(place.Variable) ?? (place.Variable == "TEMP" ? Path.GetTempPath() : null);
        if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root)) return null;
        return Path.Combine(new[] { root }.Concat(place.Parts).ToArray());
    }

    // Lista os arquivos das categorias pedidas com pelo menos minAgeDays dias (conta a data mais
    // nova entre criação e última gravação, então um arquivo recém-extraído com data antiga não
    // entra). Nada é apagado aqui.
    internal static CleanupPreview Scan(string[] categoryIds, int minAgeDays, CancellationToken cancel)
    {
        if (categoryIds == null || categoryIds.Length == 0) throw new ArgumentException("Nenhuma categoria de limpeza escolhida.");
        // Unknown ids fail the whole request before any folder is read.
        Category[] chosen = categoryIds.Distinct(StringComparer.Ordinal).Select(Find).ToArray();
        DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, minAgeDays));
        CleanupPreview preview = new CleanupPreview { MinAgeDays = Math.Max(0, minAgeDays) };
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Category category in chosen)
        {
            CleanupCategory found = new CleanupCategory { Id = category.Id, Name = category.Name };
            foreach (Place place in category.Places)
            {
                string folder = Folder(place);
                if (folder == null || !Directory.Exists(folder)) continue;
                if (!found.Roots.Contains(folder, StringComparer.OrdinalIgnoreCase)) found.Roots.Add(folder);
                Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(folder));
                while (stack.Count > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    DirectoryInfo dir = stack.Pop();
                    try
                    {
                        foreach (FileInfo file in dir.EnumerateFiles(place.Pattern))
                        {
                            // Links are skipped, and a file reached by two categories counts once.
                            if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            DateTime newest = file.CreationTimeUtc > file.LastWriteTimeUtc ? file.CreationTimeUtc : file.LastWriteTimeUtc;
                            if (preview.MinAgeDays > 0 && newest > cutoff) continue;
                            if (!seen.Add(file.FullName)) continue;
                            found.Paths.Add(file.FullName);
                            found.Files++;
                            found.Bytes += file.Length;
                        }
                        if (place.Recursive)
                            foreach (DirectoryInfo sub in dir.EnumerateDirectories())
                                if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(sub);
                    }
                    catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException) { found.Partial = true; }
                }
            }
            preview.Categories.Add(found);
        }
        return preview;
    }

    // Um arquivo que outro programa tem aberto: o Windows recusa com violação de compartilhamento
    // (32) ou de bloqueio (33).
    static bool IsInUse(IOException error)
    {
        int code = error.HResult & 0xFFFF;
        return code == 32 || code == 33;
    }

    // Apaga (recycle = false) ou manda para a Lixeira (recycle = true) os arquivos da análise, um por
    // um. O arquivo é aberto antes sem compartilhar nada: se outro programa está com ele aberto, o
    // Windows recusa, e o arquivo fica e é informado como em uso. Pastas que ficaram vazias saem
    // também (nunca a pasta da categoria).
    internal static CleanupResult Execute(CleanupPreview preview, bool recycle, CancellationToken cancel, Action<int, int> progress)
    {
        if (preview == null) throw new ArgumentNullException("preview");
        CleanupResult result = new CleanupResult();
        int total = preview.Files, done = 0;
        foreach (CleanupCategory category in preview.Categories)
        {
            if (result.Cancelled) break;
            int files = 0;
            long bytes = 0;
            HashSet<string> emptied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in category.Paths)
            {
                if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
                long length = 0;
                try
                {
                    FileInfo file = new FileInfo(path);
                    // Gone since the scan: nothing to free and nothing left.
                    if (file.Exists)
                    {
                        length = file.Length;
                        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        if (recycle) FileRecycle.Send(path);
                        else file.Delete();
                        files++;
                        bytes += length;
                        emptied.Add(Path.GetDirectoryName(path));
                    }
                }
                catch (IOException error) when (IsInUse(error))
                {
                    result.Actions.Add(new ActionOutcome { Category = category.Id, Path = path, State = InUse, Files = 1, Bytes = length, Message = "Em uso por outro programa; fica para a próxima limpeza." });
                }
                catch (Exception error)
                {
                    result.Actions.Add(new ActionOutcome { Category = category.Id, Path = path, State = Failed, Files = 1, Bytes = length,
                        Message = error is UnauthorizedAccessException ? "Sem permissão para apagar." : error.Message });
                }
                done++;
                if (progress != null) progress(done, total);
            }
            RemoveEmptyFolders(emptied, category.Roots);
            if (files > 0)
                result.Actions.Add(new ActionOutcome { Category = category.Id, State = recycle ? Recycled : Deleted, Files = files, Bytes = bytes, Message = category.Name });
            result.Files += files;
            if (recycle) result.BytesRecycled += bytes; else result.BytesFreed += bytes;
        }
        result.Left = result.Actions.Count(Stayed);
        long freed = result.BytesFreed, sent = result.BytesRecycled;
        if (freed + sent > 0) ImpactLog.Add(t => { t.BytesFreed += freed; t.BytesRecycled += sent; });
        return result;
    }

    // Tira as pastas que ficaram vazias, de dentro para fora, sem passar da pasta da categoria.
    // Directory.Delete sem recursão só apaga pasta vazia; uma pasta com qualquer coisa fica.
    static void RemoveEmptyFolders(IEnumerable<string> folders, List<string> roots)
    {
        foreach (string start in folders.OrderByDescending(f => f.Length))
        {
            string dir = start;
            while (!string.IsNullOrEmpty(dir) && roots.Any(r => dir.Length > r.Length && dir.StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    Directory.Delete(dir, false);
                }
                catch { break; }
                dir = Path.GetDirectoryName(dir);
            }
        }
    }
}
