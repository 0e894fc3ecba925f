using System;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Maps the configured 0-80 blur value to an effective radius that grows
/// faster towards the top of the range.
/// </summary>
internal static class GlassBlurResponse
{
    internal static double EffectiveRadius(double raw)
    {
        // Example: 40 gives 56 and 80 gives 144.
        raw = double.IsFinite(raw) ? Math.Clamp(raw, 0, 80) : 36;
        return raw * (1 + 0.8 * raw / 80);
    }
}
