using System;

/// <summary>
/// Ponto de restauração que o próprio Windows confirmou (Restaurar e a manutenção semanal).
/// </summary>
static partial class App
{
    /// <summary>
    /// Creates a restore point and returns it only when Windows confirms it (VERIFIED). Every other
    /// outcome throws with the user-facing message, since the callers count any return as "criado";
    /// RATE_LIMIT comes back from ClassifyCreation without a point, so it is turned into an error here.
    /// </summary>
    internal static RestorePointEntry CreateVerifiedRestorePoint()
    {
        RestoreCreationResult result = RestoreManager.Create();
        if (result == null || result.Code != "VERIFIED" || result.Point == null)
            throw new PowerShellCommandException(
                result != null && !string.IsNullOrEmpty(result.Message) ? result.Message : "Não foi possível confirmar um novo ponto de restauração.",
                result == null ? null : result.Error);
        return result.Point;
    }
}
