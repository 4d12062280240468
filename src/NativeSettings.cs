using System;

/// <summary>
/// Leva cada código nativo à classe dona dele. Read devolve o texto do estado ("1"/"0" ou o próprio
/// do código); Write grava e a classe dona confere. Um código de nenhuma classe é recusado.
/// </summary>
internal static class NativeSettings
{
    internal static string Read(string code)
    {
        if (DirectXGlobal.IsCode(code)) return DirectXGlobal.Read(code);
        if (ExpandedNativeSettings.IsCode(code)) return ExpandedNativeSettings.Read(code);
        if (ReservedStorage.IsCode(code)) return ReservedStorage.Read();
        if (NicModeration.IsCode(code)) return NicModeration.Read();
        if (MsiMode.IsCode(code)) return MsiMode.Read();
        if (WindowsFeatures.IsCode(code)) return WindowsFeatures.Read(code);
        if (code == ExtraSettings.Compression) return ExtraSettings.Read();
        if (SystemTuning.IsCode(code)) return SystemTuning.Read(code);
        throw new ArgumentException("Código nativo desconhecido: " + code);
    }

    internal static void Write(string code, string value)
    {
        if (DirectXGlobal.IsCode(code)) DirectXGlobal.Write(code, value);
        else if (ExpandedNativeSettings.IsCode(code)) ExpandedNativeSettings.Write(code, value);
        else if (ReservedStorage.IsCode(code)) ReservedStorage.Write(value);
        else if (NicModeration.IsCode(code)) NicModeration.Write(value);
        else if (MsiMode.IsCode(code)) MsiMode.Write(value);
        else if (WindowsFeatures.IsCode(code)) WindowsFeatures.Write(code, value);
        else if (code == ExtraSettings.Compression) ExtraSettings.Write(value);
        else if (SystemTuning.IsCode(code)) SystemTuning.Write(code, value);
        else throw new ArgumentException("Código nativo desconhecido: " + code);
    }
}
