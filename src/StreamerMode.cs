using System;
using System.Text.RegularExpressions;

/// <summary>
/// Modo streamer: while on, personal data (account and PC names, the user's folder, the name
/// the user gave the app and IP addresses) is hidden in every text the app renders.
/// </summary>
internal static class StreamerMode
{
    internal static bool Active;
    /// <summary>The name the user gave in the preferences, hidden too.</summary>
    internal static string UserName;
    const string Hidden = "•••";
    static readonly Regex Address = new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);

    internal static string Mask(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string result = Address.Replace(text, Hidden);
        foreach (string secret in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName, Environment.MachineName, UserName })
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 3)
                result = Regex.Replace(result, Regex.Escape(secret), Hidden, RegexOptions.IgnoreCase);
        return result;
    }
}
