namespace SydaFen.Views;

internal static class LaunchpadDismissalPolicy
{
    // Win+D and taskbar minimise-all can briefly deactivate WPF immediately
    // after activation. Keep this conservative: real clicks elsewhere still
    // dismiss once the settle window has passed.
    internal const long StartupActivationGraceMs = 450;
    /// <summary>
    /// A shorter grace period applies after each forced activation.
    /// </summary>
    internal const long ForceActivateGraceMs = 250;

    /// <summary>
    /// A stamp of 0 or less means unset. A "now" earlier than the stamp never counts as within
    /// grace. For example, shown at 1000 and now 1300 is within the 450 ms grace.
    /// </summary>
    internal static bool IsWithinStartupGrace(long shownAtTickMs, long lastForceActivateTickMs, long nowTickMs)
    {
        if (shownAtTickMs > 0 && nowTickMs >= shownAtTickMs && nowTickMs - shownAtTickMs < StartupActivationGraceMs)
            return true;
        if (lastForceActivateTickMs > 0 && nowTickMs >= lastForceActivateTickMs && nowTickMs - lastForceActivateTickMs < ForceActivateGraceMs)
            return true;
        return false;
    }

    internal static bool ShouldDismissOnDeactivated(
        int capturedShowVersion,
        int currentShowVersion,
        bool isVisible,
        bool isActive,
        bool isHiding,
        bool dragDropActive,
        bool contextMenuOpen,
        bool snipSuppressed,
        bool everSettledActive,
        long shownAtTickMs,
        long lastForceActivateTickMs,
        long nowTickMs)
    {
        // A Deactivated captured during an earlier show must never dismiss the current one.
        if (capturedShowVersion != currentShowVersion)
            return false;
        if (!isVisible || isActive || isHiding || dragDropActive || contextMenuOpen || snipSuppressed)
            return false;
        // A deferred Deactivated can arrive after LaunchpadWindow reports
        // active but before its completed-show callback runs. Locks must be
        // observed by the window in WM_ACTIVATE, not inferred from this queue ordering.
        if (!everSettledActive)
            return false;
        if (IsWithinStartupGrace(shownAtTickMs, lastForceActivateTickMs, nowTickMs))
            return false;
        return true;
    }
}
