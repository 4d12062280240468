/*
 * Wraps a WindowsSetting as a feature. It exposes derived names and ids, reads the current state
 * into a FeatureReading, decides whether this machine may change it, and forwards enable, disable
 * and restore to FeatureCatalog. Detect maps the setting's state words to FeatureState, then
 * reports WindowsDefault when every documented default operation matches what App.Capture reads.
 * Verify reruns Detect after an apply.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;

/// <summary>
/// Choice stays −1 unless the reading supplies one; Label falls back to "DESCONHECIDO" for any
/// state not listed.
/// </summary>
public sealed class FeatureReading
{
    public FeatureState State;
    public bool? CurrentState;
    public int Choice = -1;
    public string Detail = "";
    public string Label
    {
        get
        {
            switch (State)
            {
                case FeatureState.Enabled: return "ATIVADO";
                case FeatureState.Disabled: return "DESATIVADO";
                case FeatureState.Partial: return "PARCIAL";
                case FeatureState.WindowsDefault: return "PADRÃO WINDOWS";
                case FeatureState.Choice: return "CONFIGURADO";
                default: return "DESCONHECIDO";
            }
        }
    }
}

public sealed class FeatureDefinition
{
    public WindowsSetting Setting { get; internal set; }
    public string FeatureId { get { return Setting.Id; } }
    /// <summary>
    /// Falls back to the setting's own id when it has no ItemId.
    /// </summary>
    public string OwnerId { get { return Setting.ItemId.Length > 0 ? Setting.ItemId : Setting.Id; } }
    public string DisplayName { get { return Setting.Name; } }
    public string Description { get { return Setting.Summary; } }
    public string EnableDescription { get { return "ATIVAR aplica a função: " + DisplayName + ". " + Description; } }
    public string DisableDescription { get { return "DESATIVAR aplica o comportamento oposto da função: " + DisplayName + ". Não restaura o backup original nem presume um padrão."; } }
    /// <summary>
    /// Combines the setting's aliases, every catalog id and the owner id, without duplicates;
    /// search in FeatureCatalog.Visible relies on this list.
    /// </summary>
    public string[] Aliases { get { return Setting.Aliases.Concat(CatalogIds).Concat(new[] { OwnerId }).Distinct().ToArray(); } }
    /// <summary>
    /// Switches yield the enabled id first, then the disabled one, so CatalogIds[0] is always the
    /// enabled variant.
    /// </summary>
    public string[] CatalogIds { get { return Setting.IsChoice ? Enumerable.Range(0, Setting.Choices.Length).Select(n => WindowsSettings.ChoiceId(Setting, n)).ToArray() : new[] { WindowsSettings.CatalogId(Setting, true), WindowsSettings.CatalogId(Setting, false) }; } }
    public string Risk { get { return Setting.Risk; } }
    public string Category { get { return Setting.Panel; } }
    public bool RequiresRestart { get { return Setting.Restart; } }
    public bool RequiresExplorerRestart { get { return Setting.ExplorerRestart; } }
    public bool RequiresSignOut { get { return Setting.SignOut; } }
    public bool IsBoolean { get { return Setting.IsSwitch; } }
    /// <summary>
    /// Needs both at least one default operation and a non-empty source.
    /// </summary>
    public bool HasWindowsDefault { get { return Setting.WindowsDefault.Length > 0 && !String.IsNullOrEmpty(Setting.WindowsDefaultSource); } }

    public FeatureReading Detect()
    {
        SettingReading current = WindowsSettings.Read(Setting);
        var reading = new FeatureReading
        {
            CurrentState = current.CurrentState,
            Choice = current.Choice,
            Detail = current.Detail,
            State = current.State == "ligado" ? FeatureState.Enabled
                : current.State == "desligado" ? FeatureState.Disabled
                : current.State == "misto" ? FeatureState.Partial
                : current.State == "escolha" ? FeatureState.Choice
                : FeatureState.Unknown
        };
        try
        {
            // WindowsDefault overrides the mapped state only when all default operations match.
            // CurrentState then becomes the setting's WindowsDefaultEnabled.
            if (HasWindowsDefault && Setting.WindowsDefault.All(o => FeatureCatalog.Same(App.Capture(o).Before, o)))
            {
                reading.State = FeatureState.WindowsDefault;
                reading.CurrentState = Setting.WindowsDefaultEnabled;
                reading.Detail = Setting.WindowsDefaultDescription;
            }
        }
        catch (Exception exception)
        {
            // Any failure while reading turns the whole reading into Unknown, with the exception
            // message as detail.
            reading.State = FeatureState.Unknown;
            reading.CurrentState = null;
            reading.Detail = exception.Message;
        }
        return reading;
    }

    public string DesiredItemId(bool enabled)
    {
        // Choice settings have no on/off item, so asking for one throws.
        if (!IsBoolean) throw new InvalidOperationException("Esta função exige uma escolha, não ATIVAR/DESATIVAR.");
        return WindowsSettings.CatalogId(Setting, enabled);
    }
    public string Compatibility(Machine machine)
    {
        // Checks run in order and the first failing one returns its message; null means
        // compatible. A missing machine, a non-Windows machine or a build below 10240 fails first.
        if (machine == null || !machine.Windows || machine.Build < 10240) return "Não foi possível confirmar um Windows compatível.";
        if (Setting.MinBuild > 0 && machine.Build < Setting.MinBuild) return "Exige Windows build " + Setting.MinBuild + " ou posterior.";
        if (App.PerUser(Setting)) { string blocked = Elevation.PerUserBlock(); if (blocked != null) return blocked; }
        if (App.WritesPolicy(Setting)) { string managed = ManagedPc.PolicyBlock(); if (managed != null) return managed; }
        if (Setting.Vendor.Length > 0)
        {
            string gpu = App.GpuVendorOf(machine.Gpu ?? "");
            // A GPU-specific setting is blocked when the vendor cannot be determined, not just
            // when it differs.
            if (gpu.Length == 0) return "GPU não identificada; confirme o hardware antes de alterar esta função.";
            if (!String.Equals(gpu, Setting.Vendor, StringComparison.OrdinalIgnoreCase)) return "Exige GPU " + Setting.Vendor + ".";
        }
        // Microsoft documents this GameDVR policy for Windows 10 desktop; it
        // no longer matches the Windows 11 current-user app preference.
        if (FeatureId == "set-gaming-dvr-policy" && machine.Build >= 22000)
            return "A Microsoft documenta esta política apenas para Windows 10 desktop; no Windows 11 use a preferência por usuário.";
        if (Setting.Availability != null)
        {
            string reason;
            // An exception from Availability becomes a blocking reason instead of propagating.
            try { reason = Setting.Availability(); } catch (Exception exception) { reason = "Não foi possível consultar: " + exception.Message; }
            if (reason != null) return reason;
        }
        if (Setting.ItemId.Length > 0)
        {
            Item owner = App.ById(Setting.ItemId);
            if (owner != null)
            {
                // ImportedOptions is consulted only when V5Options reports no reason.
                string ownerReason = V5Options.Compatibility(owner, machine) ?? ImportedOptions.Compatibility(owner, machine);
                if (ownerReason != null) return ownerReason;
            }
        }
        return null;
    }
    /// <summary>
    /// A null CurrentState never equals enabled, so an unknown reading fails verification.
    /// </summary>
    public bool Verify(bool enabled) { return Detect().CurrentState == enabled; }
    public void Enable() { FeatureCatalog.Apply(FeatureId, true); }
    public void Disable() { FeatureCatalog.Apply(FeatureId, false); }
    public void RestoreOriginal() { FeatureCatalog.RestoreOriginal(FeatureId); }
    public void RestoreWindowsDefault() { FeatureCatalog.RestoreWindowsDefault(FeatureId); }
}
