/*
 * Decides what the app does at startup with a published release (nothing, a background download,
 * or an announcement) and builds the matching notice. Next filters the release first. Only a
 * release that AppUpdater.CanAuto accepts, with background on, is downloaded. Text words the
 * notice to match.
 */
using System;

/// <summary>
/// O que fazer, ao abrir, com a versão publicada: nada, baixar em segundo plano ou anunciar.
/// </summary>
internal static class OpenUpdatePlan
{
    internal static OpenUpdateStep Next(ReleaseInfo release, string current, string announced,
        string skipped, bool background, string downloaded)
    {
        // Announced and skipped versions are compared by exact string equality, so "9.1" and
        // "9.1.0" count as different versions.
        if (release == null || string.IsNullOrEmpty(release.Version) || !UpdateCheck.IsNewer(release.Version, current) || release.Version == announced) return OpenUpdateStep.Nothing;
        if (release.Version == skipped) return OpenUpdateStep.Nothing;
        // Versão já baixada e conferida: não baixa de novo, só anuncia.
        if (background && AppUpdater.CanAuto(release) && release.Version != downloaded) return OpenUpdateStep.Download;
        // For example, with current "9.0.0", a signed 9.1.0 and downloaded "9.1.0", the result is
        // Announce, not a second download.
        return OpenUpdateStep.Announce;
    }

    internal static string Text(bool en, ReleaseInfo release, string current, bool ready)
    {
        // Ready is checked first and overrides CanAuto. Its message does not use current.
        if (ready) return AppLanguage.Format(en,
            "Versão {0} baixada e conferida. Ela se instala quando você sair do BelmeLix, ou agora em Atualizações → Atualizar agora.",
            "Version {0} downloaded and checked. It installs when you exit BelmeLix, or now in Updates → Update now.", release.Version);
        if (AppUpdater.CanAuto(release)) return AppLanguage.Format(en,
            "Versão {0} disponível (você tem {1}). Em Atualizações → Atualizar agora, o app baixa, confere e reabre atualizado.",
            "Version {0} available (you have {1}). In Updates → Update now, the app downloads, checks it and reopens updated.", release.Version, current);
        return AppLanguage.Format(en,
            "Versão {0} disponível (você tem {1}). Baixe pelo link oficial em Atualizações.",
            "Version {0} available (you have {1}). Download it from the official link in Updates.", release.Version, current);
    }
}
