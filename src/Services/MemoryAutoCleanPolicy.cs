/*
 * Pure decision rules for automatic memory cleaning: pressure, criticality, confirmation and
 * cooldown lengths, and the wait before the next try. User thresholds are clamped to 70 to 95
 * percent.
 */
namespace SydaFen.Services;

internal static class MemoryAutoCleanPolicy
{
    internal const int ConfirmationSeconds = 30;
    internal const int CriticalConfirmationSeconds = 10;
    internal const int CooldownSeconds = 180;
    internal const int CriticalCooldownSeconds = 90;
    internal const int RetrySeconds = 30;

    internal static bool UnderPressure(bool available, double ram, ulong total, ulong free, int threshold)
        => available && total > 0 && free <= total && double.IsFinite(ram)
           && ram >= Math.Clamp(threshold, 70, 95) && ram <= 100;

    /// <summary>
    /// Critical at 95 percent or when free memory is below the larger of 256 MiB and 2 percent of
    /// total. For 32 GiB, 2 percent is about 655 MiB, which wins.
    /// </summary>
    internal static bool Critical(double ram, ulong total, ulong free)
        => total > 0 && free <= total && (ram >= 95 || free < Math.Max(256.0 * 1024 * 1024, total * .02));

    internal static bool FastConfirmation(double ram, int threshold, bool critical)
        => critical || (double.IsFinite(ram) && ram >= Math.Clamp(threshold, 70, 95) + CriticalConfirmationSeconds);

    internal static int Confirmation(bool critical) => critical ? CriticalConfirmationSeconds : ConfirmationSeconds;

    internal static int Cooldown(bool critical) => critical ? CriticalCooldownSeconds : CooldownSeconds;

    /// <summary>
    /// The larger of the remaining 30 s retry gap and the remaining cooldown, where 0 means never.
    /// Example: now 100000 and lastAttempt 90000 give 20000.
    /// </summary>
    internal static long WaitMilliseconds(long now, long lastAttempt, long lastAction, bool critical)
        => Math.Max(lastAttempt == 0 ? 0 : Math.Max(0, 30_000 - (now - lastAttempt)),
            lastAction == 0 ? 0 : Math.Max(0, Cooldown(critical) * 1_000L - (now - lastAction)));

    internal static bool SameConfiguration(bool oldEnabled, int oldThreshold, bool enabled, int threshold)
        => oldEnabled == enabled && oldThreshold == Math.Clamp(threshold, 70, 95);
}
