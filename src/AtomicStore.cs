using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Files the app keeps: written to a temporary file and then swapped in, so a crash never leaves
/// a half-written file; Acquire serialises work on one file between threads and processes.
/// </summary>
internal static class AtomicStore
{
    internal static string Read(string path) { return File.ReadAllText(path, Encoding.UTF8); }

    internal static void Write(string path, string text)
    {
        string full = Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text ?? "", new UTF8Encoding(false));
            if (File.Exists(full)) File.Replace(temp, full, null);
            else File.Move(temp, full);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Holds an exclusive lock file until disposed; another holder waits up to 30 seconds and then
    /// gets a TimeoutException.
    /// </summary>
    internal static IDisposable Acquire(string lockPath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(lockPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        DateTime limit = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException)
            {
                if (DateTime.UtcNow > limit) throw new TimeoutException("Arquivo ocupado por outra operação: " + lockPath);
                Thread.Sleep(50);
            }
        }
    }
}
