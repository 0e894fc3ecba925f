/*
 * Carries the glass material settings as one value. Read pulls each setting through Finite with
 * its own range and fallback. Apply writes the values back, mirroring them into related theme and
 * global fields. Dispersion is 0 on both paths.
 */
using System;

namespace SydaFen.Services.Appearance;

/// <summary>Glass material parameters, read from settings as finite, clamped values and applied back to them.</summary>
internal readonly record struct GlassParameters(
    double Blur,
    double Opacity,
    double Refraction,
    double Shine,
    double Depth,
    double EdgeWidthPx = 24,
    double RefractionPx = -1,
    double Dispersion = 0,
    double Shadow = .30,
    string TintHex = "")
{
    /// <summary>
    /// NaN or infinity returns the fallback; otherwise the value is clamped, so 90 in 0..80 gives
    /// 80.
    /// </summary>
    internal static double Finite(double v, double min, double max, double fallback) => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>
    /// A null tint becomes an empty string, and Dispersion is fixed at 0.
    /// </summary>
    internal static GlassParameters Read(SydaFen.Models.AppSettings s) => new(
        Finite(s.GlassBlurRadius, 0, 80, 36),
        Finite(s.GlassSurfaceOpacity, .05, .95, .18),
        Finite(s.GlassRefractionStrength, 0, 2, 1.2),
        Finite(s.GlassSpecularShine, 0, 2, 1.3),
        Finite(s.GlassBevelDepth, 0, 12, 2),
        Finite(s.GlassEdgeWidthPx, 4, 48, 24),
        Finite(s.GlassRefractionPx, 0, 60, 30),
        0,
        Finite(s.GlassShadowStrength, 0, 1, .30),
        s.GlassTintHex ?? string.Empty);

    internal void Apply(SydaFen.Models.AppSettings s)
    {
        // Blur and opacity are also copied into the theme and global fields, and AppearanceVersion
        // is raised to at least 1.
        s.GlassBlurRadius = Blur; s.ThemeBlurRadius = Blur;
        s.GlassSurfaceOpacity = Opacity; s.ThemeOpacity = Opacity; s.GlobalSurfaceOpacity = Opacity;
        s.AppearanceVersion = Math.Max(1, s.AppearanceVersion);
        s.GlassRefractionStrength = Refraction;
        s.GlassSpecularShine = Shine; s.GlassHighlightStrength = Shine;
        // Edge width, refraction pixels and shadow are clamped again here, so values set through
        // the constructor or `with` stay in range; the other fields are written as held.
        s.GlassBevelDepth = Depth; s.GlassEdgeWidthPx = Finite(EdgeWidthPx, 4, 48, 24);
        // A negative RefractionPx, such as the default -1, leaves the stored setting unchanged.
        if (RefractionPx >= 0) s.GlassRefractionPx = Finite(RefractionPx, 0, 60, 30);
        s.GlassDispersion = 0; s.GlassShadowStrength = Finite(Shadow, 0, 1, .30);
        s.GlassTintHex = TintHex ?? string.Empty;
    }
}
