namespace SydaFen.Services.Tray;

/// <summary>Rules shared by the tray host and the dock's tray popup.</summary>
internal static class TrayProtocol
{
    /// <summary>The popup grid is at most five icons wide.</summary>
    public const int MaxGridColumns = 5;

    /// <summary>
    /// Columns of the popup's icon grid: one per icon up to five. Zero icons still get one column.
    /// Example: 3 icons give 3, 12 icons give 5.
    /// </summary>
    public static int ComputeGridColumns(int iconCount) => Math.Clamp(iconCount, 1, MaxGridColumns);

    /// <summary>
    /// Tells a flashing icon from a plain update: apps flash a tray icon by hiding and showing it
    /// (or swapping its image) again and again. Two or more toggles within the window count as
    /// flashing.
    /// </summary>
    public sealed class IconFlashTracker
    {
        public const long WindowMs = 1500;
        private long _prevToggleMs = long.MinValue / 2;
        private long _lastToggleMs = long.MinValue / 2;
        private bool _lastHidden;

        /// <summary>Records the icon's hidden state at <paramref name="nowMs"/>; true while it flashes.</summary>
        public bool Observe(bool hidden, long nowMs)
        {
            if (hidden != _lastHidden)
            {
                _lastHidden = hidden;
                _prevToggleMs = _lastToggleMs;
                _lastToggleMs = nowMs;
            }
            return IsFlashing(nowMs);
        }

        /// <summary>The last two toggles lie within the window, and the last one is recent.</summary>
        public bool IsFlashing(long nowMs) =>
            _lastToggleMs - _prevToggleMs <= WindowMs && nowMs - _lastToggleMs <= WindowMs;
    }
}
