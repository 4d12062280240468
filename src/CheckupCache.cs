/*
 * Summarizes a list of checkup items into a small snapshot and stores it as JSON under the app's
 * data folder, so it can be read back later. From counts the Bad and Warn items and picks one to
 * headline. Save writes the snapshot and Load reads it back; both swallow errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class CheckupCache
{
    static string FilePath { get { return Path.Combine(App.DataRoot, "ultimo-checkup.json"); } }
    internal static CheckupSnapshot From(List<CheckItem> items)
    {
        // The first Bad item wins. A Warn item is used only when no item is Bad, and Top and
        // TopFix stay null when neither exists.
        CheckItem top = items.FirstOrDefault(i => i.Status == CheckupLogic.Bad) ?? items.FirstOrDefault(i => i.Status == CheckupLogic.Warn);
        return new CheckupSnapshot { When = DateTime.UtcNow.ToString("o"),
            Bad = items.Count(i => i.Status == CheckupLogic.Bad), Warn = items.Count(i => i.Status == CheckupLogic.Warn),
            Top = top == null ? null : top.Title, TopFix = top == null ? null : top.Fix };
    }
    internal static void Save(CheckupSnapshot s)
    {
        try { Directory.CreateDirectory(App.DataRoot); AtomicStore.Write(FilePath, App.Json.Serialize(s)); } catch { }
    }
    internal static CheckupSnapshot Load()
    {
        // A missing, unreadable or malformed file yields null rather than an exception.
        try { return File.Exists(FilePath) ? App.Json.Deserialize<CheckupSnapshot>(File.ReadAllText(FilePath)) : null; } catch { return null; }
    }
}
