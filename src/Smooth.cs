using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/*
 * Freeze and Thaw turn a control's redrawing off and on (WM_SETREDRAW).
 * Thaw repaints the whole subtree. A control without a handle, or one that
 * is not visible, is not frozen.
 *
 * T translates texts through a cache of lookups for the current language.
 */
internal static class Smooth
{
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    internal static bool Freeze(Control control)
    {
        if (control == null || !control.IsHandleCreated || !control.Visible)
        {
            return false;
        }
        // With wParam 0, redrawing is turned off. Only a control that is visible and has a handle
        // is frozen, and the return value tells Thaw whether to undo it.
        SendMessage(control.Handle, 0x000B, IntPtr.Zero, IntPtr.Zero);
        return true;
    }

    internal static void Thaw(Control control, bool frozen)
    {
        if (!frozen || control == null || control.IsDisposed || !control.IsHandleCreated)
        {
            return;
        }
        SendMessage(control.Handle, 0x000B, (IntPtr)1, IntPtr.Zero);
        // Windows does not repaint on its own when redrawing is turned back on, so the whole
        // subtree is invalidated.
        control.Invalidate(true);
    }

    private static readonly Dictionary<string, string> translated =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static string cacheLanguage;

    /// <summary>
    /// Translates a pt-BR source text into the current language. The
    /// source text is returned as it is for pt-BR. Results are cached.
    /// The cache is cleared when the language changes or when it holds
    /// more than 6000 entries.
    /// </summary>
    internal static string T(string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return source ?? "";
        }
        string language = AppLanguage.Current;
        if (language == "pt-BR")
        {
            return source;
        }
        if (cacheLanguage != language)
        {
            translated.Clear();
            cacheLanguage = language;
        }
        string text;
        if (!translated.TryGetValue(source, out text))
        {
            text = AppLanguage.T(source);
            // When the cache is full it is emptied before the new entry is added, so it holds at
            // most 6001 entries.
            if (translated.Count > 6000)
            {
                translated.Clear();
            }
            translated[source] = text;
        }
        return text;
    }
}
