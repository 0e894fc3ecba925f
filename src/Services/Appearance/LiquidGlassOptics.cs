/*
 * Computes the rim optics for liquid glass panels: how wide the refracting edge band is, how much
 * each of its bands magnifies, and the alpha bytes for popover, specular and shade layers. All
 * inputs are clamped, and NaN or infinite values are replaced with fallbacks.
 */
using System;

namespace SydaFen.Services.Appearance;

internal static class LiquidGlassOptics
{
    internal const int Bands = 8;

    static double Finite(double v, double min, double max, double fallback = 0)
        => double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;

    /// <summary>
    /// Depth 2 and refraction 0.5 give 1.5 + 3.4 + 1.0 = 5.9; on a 200×100 panel the 14-pixel cap
    /// leaves 5.9.
    /// </summary>
    internal static double BandWidth(double width, double height, double depth, double refraction)
    {
        double reference = Math.Min(Finite(width, 0, 32768), Finite(height, 0, 32768));
        depth = Finite(depth, 0, 12);
        refraction = Finite(refraction, 0, 2);
        if (depth <= 0 || refraction <= 0) return 0;
        // A subtle edge: the rim is capped relative to the panel size so it
        // never overwhelms the icons.
        return Math.Min(reference * 0.14, 1.5 + depth * 1.7 + refraction * 2.0);
    }

    internal static double Magnification(int band, double depth, double refraction, double width, double height)
    {
        depth = Finite(depth, 0, 12);
        refraction = Finite(refraction, 0, 2);
        if (depth <= 0 || refraction <= 0) return 1.0;
        double reference = Math.Max(2, Math.Min(Finite(width, 2, 32768, 2), Finite(height, 2, 32768, 2)));
        // Band 0 gives d = 1 and the full curve; band 7 gives d = 0 and no magnification.
        double d = 1 - Math.Clamp(band, 0, Bands - 1) / 7.0;
        // The magnitude stays conservative to avoid zooming too early.
        double amount = Math.Min(8.0, depth * 0.7 + refraction * 2.0);
        double curve = 1 - Math.Sqrt(Math.Max(0, 1 - d * d));
        // Depth 2 and refraction 0.5 give amount 2.4; with a 100-pixel reference, band 0 yields 1
        // + 2.4/100·2 = 1.048.
        return 1 + (amount / reference * 2 * curve);
    }

    internal static byte PopoverAlpha(double strength)
        => (byte)Math.Round(184 + 50 * (GlassMaterialPolicy.Strength(strength) - .05) / .9);

    internal static byte SpecularAlpha(double shine)
        => (byte)Math.Round(112 * Finite(shine, 0, 2));

    internal static byte ShadeAlpha(double refraction)
        => (byte)Math.Round(30 * Finite(refraction, 0, 2));
}
