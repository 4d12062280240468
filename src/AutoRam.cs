/*
 * Decides whether automatic freeing of idle memory may run and builds the message shown
 * afterwards. ShouldRun needs usage at or above Threshold, no game running and CooldownMinutes
 * elapsed since lastRun.
 */
using System;

internal static class AutoRam
{
  internal const int Threshold = 85;
  internal const int CooldownMinutes = 30;

  internal static bool ShouldRun(double usedPercent, bool gameRunning, DateTime lastRun, DateTime now)
  {
    if (usedPercent < Threshold || gameRunning) return false;
    return (now - lastRun).TotalMinutes >= CooldownMinutes;
  }

  internal static string Text(long freedBytes, bool en)
  {
    var formatted = SystemTelemetry.Format(Math.Max(0, freedBytes));
    return AppLanguage.Format(en, "A memória passou de {0}%: {1} de memória parada liberados.", "Memory was above {0}%: {1} of idle memory freed.", new object[] { Threshold, formatted });
  }
}
