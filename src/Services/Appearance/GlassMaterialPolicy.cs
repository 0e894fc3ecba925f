using System;
using System.Collections.Concurrent;

namespace SydaFen.Services.Appearance;

/// <summary>Small, testable policy that keeps native and legacy glass paths separate.</summary>
internal static class GlassMaterialPolicy
{
    /// <summary>
    /// Visibility of the panel background; it rises with blur and is full from a blur of 36.
    /// </summary>
    internal static double BackgroundVisibility(double blur, string style = "liquid") => double.IsFinite(blur) ? Math.Clamp(blur / 36, 0, 1) : 1;

    /// <summary>
    /// A static panel sample is used only when no video is playing and blur is active.
    /// </summary>
    internal static bool UseStaticPanelSample(bool videoActive, double blur) => !videoActive && blur > 0 && double.IsFinite(blur);

    /// <summary>
    /// Every alpha helper below goes through this, so strength stays within .05-.95 and non-finite
    /// input becomes .18.
    /// </summary>
    internal static double Strength(double value)
        => double.IsFinite(value) ? Math.Clamp(value, .05, .95) : .18;

    // A gentle linear curve; low strength never becomes opaque.
    internal static byte MainAlpha(double strength) => (byte)Math.Round((.04 + .38 * Strength(strength)) * 255);

    /// <summary>
    /// MainAlpha spans 15-102, so this band limits it to 26-64; strength .18 gives 28.
    /// </summary>
    internal static byte LayeredFallbackAlpha(double strength) => Math.Clamp(MainAlpha(strength), (byte)26, (byte)64);

    /// <summary>
    /// The match ignores case, and null is never a liquid preset.
    /// </summary>
    internal static bool IsLiquidPreset(string? id)
        => id?.ToLowerInvariant() is "clear_white" or "lens_ice" or "liquid" or "palette";

    internal static byte TuningAlpha(double strength)
    {
        // Strength is normalised over its 5-95 % range and eased slightly.
        var normalized = (Strength(strength) - .05) / .90;
        // Example: .05 gives 8 and .95 gives 166.
        return (byte)Math.Round((.03 + .62 * Math.Pow(normalized, .85)) * 255);
    }

    /// <summary>
    /// The result always lies between 220 and 244.
    /// </summary>
    internal static byte WorkspaceAlpha(double strength)
        => (byte)Math.Round(220d + 24d * (Strength(strength) - .05) / .90);

    internal static byte ReadableAlpha => 184;
    internal static byte PopupAlpha => 140;
    internal static string MaterialStyle(string? value) => "liquid";

    /// <summary>
    /// Null or unknown ids get the default preset.
    /// </summary>
    internal static (string Style, double Strength, double Blur) AppearancePreset(string? id)
        => id?.ToLowerInvariant() switch
        {
            "clear_white" => ("liquid", .76, 40),
            "lens_ice" => ("liquid", .64, 42),
            "palette" => ("liquid", .18, 36),
            _ => ("liquid", .18, 36),
        };

    internal enum Path { AccessibleSolid, Native, Wallpaper, LayeredTint, OpaqueFallback }

    /// <summary>
    /// Order matters. Disabled effects override everything, native needs a non-layered window, and
    /// wallpaper wins over layered tint.
    /// </summary>
    internal static Path Select(bool effects, bool layered, bool native, bool wallpaper)
        => !effects ? Path.AccessibleSolid
         : native && !layered ? Path.Native
         : wallpaper ? Path.Wallpaper
         : layered ? Path.LayeredTint
         : Path.OpaqueFallback;
}
