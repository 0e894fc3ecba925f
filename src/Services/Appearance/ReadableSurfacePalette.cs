/*
 * Picks a surface color and inks for frosted panels that stay readable whether the translucent
 * surface sits over black or over white. Current scores each ink against both composites and keeps
 * the lower contrast. It shifts the panel face until the stronger ink reaches 7.2, then
 * InkOnSurface pulls each role's theme color toward black or white until it meets its own
 * threshold. Apply calls Current and writes frozen brushes into an element's resources under fixed
 * keys.
 */
using System.Windows;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Single composition rule for untinted frosted surfaces. The OS adds a light,
/// template-color-blind shine over Mica, so every surface ink is selected on
/// the exact worst composite face sampled, never on a configured nominal.
/// </summary>
internal static class ReadableSurfacePalette
{
    internal readonly record struct Palette(
        Color Surface,
        Color Primary,
        Color Secondary,
        Color Accent);

    internal static Color Composite(Color foreground, Color background)
    {
        // Straight alpha-over blend that returns an opaque color; for example, A=240 gives
        // a≈0.941, so the background supplies about 6% of each channel.
        double a = foreground.A / 255d;
        return Color.FromRgb(
            (byte)Math.Round(foreground.R * a + background.R * (1d - a)),
            (byte)Math.Round(foreground.G * a + background.G * (1d - a)),
            (byte)Math.Round(foreground.B * a + background.B * (1d - a)));
    }

    internal static Palette Current(bool opaque = false)
    {
        // The ink is scored against the surface composited over black and over white, and the
        // lower of the two contrasts counts.
        double Worst(Color ink, Color surface)
            => Math.Min(
                GlassReadability.Contrast(ink, Composite(surface, Colors.Black)),
                GlassReadability.Contrast(ink, Composite(surface, Colors.White)));

        if (SystemParameters.HighContrast)
            return new Palette(
                SystemColors.WindowColor,
                SystemColors.WindowTextColor,
                SystemColors.WindowTextColor,
                SystemColors.HighlightColor);

        var face = ThemeService.PanelBackground;
        face.A = 255;
        // Translucent faces use alpha 240; in opaque mode both composites are the same color.
        face.A = (byte)(opaque ? 255 : 240);
        // White or black, whichever has the better worst-case contrast, becomes the target ink,
        // and the face is pushed toward the other extreme (resolvedInk) to widen the gap.
        var inkTarget = Worst(Colors.White, face) > Worst(Colors.Black, face) ? Colors.White : Colors.Black;
        var baseFace = face;
        var resolvedInk = inkTarget == Colors.White ? Colors.Black : Colors.White;
        // Moves the face from baseFace toward resolvedInk in 1% steps and stops once the target
        // ink reaches 7.2. If that never happens, the face ends at resolvedInk with baseFace's
        // alpha.
        for (int step = 0; step <= 100 && Worst(inkTarget, face) < 7.2; step++)
        {
            double amount = step / 100d;
            face = Color.FromArgb(
                baseFace.A,
                (byte)Math.Round(baseFace.R + (resolvedInk.R - baseFace.R) * amount),
                (byte)Math.Round(baseFace.G + (resolvedInk.G - baseFace.G) * amount),
                (byte)Math.Round(baseFace.B + (resolvedInk.B - baseFace.B) * amount));
        }
        // The inks need contrasts of 7.0, 5.5 and 4.5 against the final face.
        return new Palette(
            face,
            InkOnSurface(ThemeService.TextPrimary, face, 7.0),
            InkOnSurface(ThemeService.TextSecondary, face, 5.5),
            InkOnSurface(ThemeService.Accent, face, 4.5));
    }

    internal static Color InkOnSurface(Color desired, Color surface, double minimum = 4.5)
    {
        var black = Composite(surface, Colors.Black);
        var white = Composite(surface, Colors.White);
        static double Worst(Color ink, Color black, Color white)
            => Math.Min(GlassReadability.Contrast(ink, black), GlassReadability.Contrast(ink, white));

        // At step 0 the desired color is returned unchanged if it already passes. Otherwise it is
        // pulled toward the chosen extreme until it meets the minimum, and if nothing passes, the
        // pure extreme is returned. The desired alpha is dropped.
        var target = Worst(Colors.White, black, white) > Worst(Colors.Black, black, white)
            ? Colors.White
            : Colors.Black;
        for (int step = 0; step <= 100; step++)
        {
            double amount = step / 100d;
            var candidate = Color.FromRgb(
                (byte)Math.Round(desired.R + (target.R - desired.R) * amount),
                (byte)Math.Round(desired.G + (target.G - desired.G) * amount),
                (byte)Math.Round(desired.B + (target.B - desired.B) * amount));
            if (Worst(candidate, black, white) >= minimum) return candidate;
        }
        return target;
    }

    internal static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot change and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Written each formula so no caller keeps a stale palette beneath a
    /// changed luminance basis; widget-specific colors are supplied separately.
    /// </summary>
    internal static void Apply(FrameworkElement target, bool opaque = false)
    {
        var palette = Current(opaque);
        // Card and field keys get the face made opaque, while the Surface keys keep the
        // translucent alpha.
        var face = palette.Surface; face.A = 255;
        // Below 0.25 luminance, Blend tints toward white, otherwise toward black; .22 moves the
        // face 22% of the way.
        var dark = GlassReadability.Luminance(face) < 0.25;
        Color Blend(double amount)
            => Color.FromRgb(
                (byte)Math.Round(face.R + ((dark ? 255 : 0) - face.R) * amount),
                (byte)Math.Round(face.G + ((dark ? 255 : 0) - face.G) * amount),
                (byte)Math.Round(face.B + ((dark ? 255 : 0) - face.B) * amount));
        void Set(string key, Color c) => target.Resources[key] = Brush(c);
        Set("Schedule.Field", face);
        Set("Widget.Readable.Surface", palette.Surface);
        Set("Desktop.Surface", palette.Surface);
        Set("Desktop.Card", face);
        Set("Desktop.Border", Blend(.22));
        Set("Desktop.Text", palette.Primary);
        Set("Desktop.Muted", palette.Secondary);
        Set("Desktop.Accent", palette.Accent);
        Set("Desktop.Action", palette.Accent);
        Set("Desktop.AccentSoft", Blend(.10));
        // Starts from white, adjusted by GlassReadability.InkAgainst against the accent with a 4.5
        // threshold.
        Set("Desktop.OnAccent", GlassReadability.InkAgainst(Colors.White, palette.Accent, 4.5));
        Set("Text.Primary", palette.Primary);
        Set("Text.Secondary", palette.Secondary);
        Set("Widget.Text.Primary", palette.Primary);
        Set("Widget.Text.Secondary", palette.Secondary);
    }
}
