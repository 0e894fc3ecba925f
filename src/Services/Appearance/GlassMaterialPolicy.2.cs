/*
 * Maps the glass settings (blur, strength, style and preset id) to background visibility, alpha
 * bytes, presets and a rendering path, using pure functions only. Strength clamps opacity to
 * 0.05..0.95, with 0.18 when non-finite, and every alpha helper works from that clamped value.
 */
namespace SydaFen.Services.Appearance;

/// <summary>Pure blur/strength policy shared by settings, painting and the blurred overlay.</summary>
internal static class GlassMaterialPolicy
{
    internal enum Path { AccessibleSolid, Native, Wallpaper, LayeredTint, OpaqueFallback }

    /// <summary>
    /// The tinted style and non-finite blur both give 1; otherwise the result is blur / 36, so 18
    /// gives 0.5 and 36 or more gives 1.
    /// </summary>
    internal static double BackgroundVisibility(double blur, string style = "liquid")
        => MaterialStyle(style) == "tinted" ? 1 : !double.IsFinite(blur) ? 1 : Math.Clamp(blur / 36, 0, 1);

    internal static bool UseStaticPanelSample(bool videoActive, double blur)
        => !videoActive && blur > 0 && double.IsFinite(blur);

    internal static double Strength(double value)
        => !double.IsFinite(value) ? 0.18 : Math.Clamp(value, 0.05, 0.95);
    /// <summary>
    /// MainAlpha ranges from 15 (strength 0.05) to 102 (strength 0.95), and the default 0.18 gives
    /// 28.
    /// </summary>
    internal static byte MainAlpha(double strength)
        => (byte)Math.Round((0.04 + 0.38 * Strength(strength)) * 255);

    internal static byte LayeredFallbackAlpha(double strength)
        => (byte)Math.Clamp((int)MainAlpha(strength), 26, 64);

    internal static bool IsLiquidPreset(string? id)
        => id?.ToLowerInvariant() is "liquid" or "hyalite" or "palette";

    // The low setting is intentionally faint and the high setting remains well inside readability.
    internal static byte TuningAlpha(double strength)
    {
        // Maps the clamped strength onto 0..1, so the alpha runs from 8 at the minimum to 166 at
        // the maximum.
        var normalised = (Strength(strength) - 0.05) / 0.90;
        return (byte)Math.Round((0.03 + 0.62 * Math.Pow(normalised, 0.85)) * 255);
    }

    /// <summary>
    /// Ranges from 220 at the minimum strength to 244 at the maximum.
    /// </summary>
    internal static byte WorkspaceAlpha(double strength)
        => (byte)Math.Round(220 + 24 * (Strength(strength) - 0.05) / 0.90);

    internal static byte ReadableAlpha => 184;
    internal static byte PopupAlpha => 140;

    /// <summary>
    /// The match is case-sensitive, so any other value, including null, becomes "liquid".
    /// </summary>
    internal static string MaterialStyle(string? value)
        => value is "frosted" or "tinted" ? value : "liquid";

    // Maps a preset id to its material style, refraction and blur.
    internal static (string Style, double Refraction, double Blur) AppearancePreset(string? id)
        => id?.ToLowerInvariant() switch
        {
            "hyalite" => ("liquid", 0.2, 42),
            "palette" or "liquid" => ("liquid", 0.18, 36),
            _ => ("frosted", 0.18, 36)
        };

    /// <summary>
    /// Checks in order of priority: effects off, then native (only when not layered), then
    /// wallpaper, then layered tint, and finally the opaque fallback.
    /// </summary>
    internal static Path Select(bool effects, bool layered, bool native, bool wallpaper)
        => !effects
            ? Path.AccessibleSolid
            : native && !layered
                ? Path.Native
            : wallpaper
                ? Path.Wallpaper
                : layered
                    ? Path.LayeredTint
                    : Path.OpaqueFallback;
}
