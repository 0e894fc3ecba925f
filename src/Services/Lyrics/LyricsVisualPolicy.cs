using System;

namespace SydaFen.Services.Lyrics
{
    /// <summary>Stable value bounds for the desktop lyrics window. Raw settings remain unchanged.</summary>
    internal static class LyricsVisualPolicy
    {
        /// <summary>
        /// NaN and infinities fall back to the defaults; finite values are clamped.
        /// </summary>
        internal static double BackgroundOpacity(double value) => double.IsFinite(value) ? Math.Clamp(value, 0.2, 1) : 0.95;
        internal static double Scale(double value) => double.IsFinite(value) ? Math.Clamp(value, 0.8, 1.2) : 1;
    }
}
