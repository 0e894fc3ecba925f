/*
 * Supplies the colours, alphas and tiled grain brush for the glass surfaces, with most values
 * chosen by a light or dark flag. LiquidFace builds an HSL colour with Hsl, then blends it with
 * Mix toward a near-black or white base. PureFrostedTint takes its density from
 * GlassMaterialPolicy.Strength. The grain brush is built once per theme and then reused from a
 * static cache. GlassBackgroundExtension turns a XAML State word into a dynamic resource lookup
 * for one of five Glass.* keys.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Appearance;

/// <summary>Shared colour maths and Pure Frosted grain.</summary>
internal static class FrostMaterial
{
    // The glossy sheen extends to 34 % of block height.
    internal const double SheenHeight = 0.34;
    /// <summary>
    /// Per-theme grain cache: null until PureFrostedGrainBrush first runs for that theme.
    /// </summary>
    private static ImageBrush? _pureGrainLight, _pureGrainDark;

    internal static double Blur(double configured)
    {
        // A non-finite value falls back to 36, and finite values are held to 0..80, so 120 becomes
        // 80.
        if (!double.IsFinite(configured)) return 36;
        return Math.Clamp(configured, 0, 80);
    }

    internal static double BackdropSaturation(bool dark) => dark ? 1.10 : 1.16;
    internal static double BackdropGain(bool dark) => dark ? 0.98 : 1.06;

    /// <summary>Tuned opaque face colour for the given hue and saturation.</summary>
    internal static Color LiquidFace(double hue, double saturation, bool dark)
    {
        saturation = double.IsFinite(saturation) ? Math.Clamp(saturation, 0, 1) : .35;
        if (!double.IsFinite(hue)) hue = 214;
        // Wraps any hue into 0..360, negatives included: -30 gives (-30 + 360) % 360 = 330.
        hue = (hue % 360 + 360) % 360;
        // Dark scales saturation by 0.82 within 0.22..0.55, and light scales it by 0.72 within
        // 0.14..0.40; for example, 0.35 gives 0.287 dark and 0.252 light.
        var colouredSaturation = dark ? Math.Clamp(saturation * 0.82, 0.22, 0.55) : Math.Clamp(saturation * 0.72, 0.14, 0.40);
        var lightness = dark ? 0.19 : 0.918;
        // The tuned colour is then pulled 24 % toward a dark slate when dark, or 22 % toward white
        // when light.
        return Mix(Hsl(hue, colouredSaturation, lightness), dark ? Color.FromRgb(26, 31, 38) : Colors.White, dark ? .24 : .22);
    }

    internal static Color Hsl(double hue, double saturation, double lightness)
    {
        static byte Byte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
        hue = (hue % 360 + 360) % 360; saturation = Math.Clamp(saturation, 0, 1); lightness = Math.Clamp(lightness, 0, 1);
        // c is chroma, x is the second-largest channel, and m lifts all channels to the lightness;
        // Hsl(0, 1, 0.5) gives c=1, x=0, m=0, so (255, 0, 0).
        var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = lightness - c / 2;
        var (r, g, b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : hue < 180 ? (0.0, c, x) : hue < 240 ? (0.0, x, c) : hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
        return Color.FromRgb(Byte(r + m), Byte(g + m), Byte(b + m));
    }

    internal static Color Mix(Color a, Color b, double amount)
    {
        // A non-finite amount returns a unchanged, and 0.5 between R=0 and R=200 gives 100; alpha
        // is not mixed, so the result is opaque.
        amount = double.IsFinite(amount) ? Math.Clamp(amount, 0, 1) : 0;
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * amount),
            (byte)Math.Round(a.G + (b.G - a.G) * amount),
            (byte)Math.Round(a.B + (b.B - a.B) * amount));
    }

    internal static byte TopHighlight(bool dark) => dark ? (byte)62 : (byte)138;

    internal static byte EdgeAlpha(bool dark) => dark ? (byte)52 : (byte)120;

    internal static byte SheenAlpha(bool dark) => dark ? (byte)30 : (byte)66;

    /// <summary>
    /// The dark flag is ignored, so the frosted backdrop is always fully desaturated.
    /// </summary>
    internal static double PureFrostedSaturation(bool dark) => 0;

    internal static double PureFrostedGain(bool dark) => dark ? 1.12 : 1.20;

    /// <summary>Near-white tint laid over the backdrop; strength sets its density.</summary>
    internal static Color PureFrostedTint(bool dark, double strength)
    {
        // Strength is held to 0.05..0.95; the default 0.18 gives a dark alpha of round(118 +
        // 12.96) = 131.
        var w = GlassMaterialPolicy.Strength(strength);
        return dark
            ? Color.FromArgb((byte)Math.Clamp(Math.Round(118 + 72 * w), 114, 192), 244, 247, 252)
            : Color.FromArgb((byte)Math.Clamp(Math.Round(136 + 74 * w), 132, 212), 248, 250, 255);
    }

    /// <summary>Subtle noise microtexture. Values are neutral and at most nine percent alpha.</summary>
    internal static ImageBrush PureFrostedGrainBrush(bool dark)
    {
        // Returns the cached frozen brush when this theme already has one.
        if ((dark ? _pureGrainDark : _pureGrainLight) is { } cached) return cached;
        var pixels = new byte[64 * 64 * 4];
        // Fixed seeds give the same pattern each run, and light and dark get different patterns.
        uint state = dark ? 0x6a09e667u : 0xbb67ae85u;
        for (var i = 0; i < 64 * 64; i++)
        {
            // The 13/17/5 shift-and-xor steps form a 32-bit xorshift generator.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // The low bit picks white or light grey.
            var neutral = (state & 1) == 0 ? (byte)255 : (byte)215;
            // Alpha spans 8..16 out of 255.
            var alpha = (byte)(8 + (state >> 8) % 9);
            var o = i * 4;
            // Bgra32 byte order, with equal blue, green and red for a neutral grey.
            pixels[o] = pixels[o + 1] = pixels[o + 2] = neutral;
            pixels[o + 3] = alpha;
        }
        var bitmap = BitmapSource.Create(64, 64, 96, 96, PixelFormats.Bgra32, null, pixels, 64 * 4);
        // Frozen objects can be shared from the static cache across threads.
        bitmap.Freeze();
        // An absolute 64-pixel viewport with no stretch tiles the bitmap at its own size.
        var brush = new ImageBrush(bitmap) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 64, 64), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
        brush.Freeze();
        if (dark) _pureGrainDark = brush; else _pureGrainLight = brush;
        return brush;
    }
}

[System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
public sealed class GlassBackgroundExtension : System.Windows.Markup.MarkupExtension
{
    public string State { get; set; } = "Inset";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Any unrecognised state, null included, falls back to Glass.Inset.
        var key = State switch
        {
            "Readable" => "Glass.Readable",
            "Hover" => "Glass.Hover",
            "Pressed" => "Glass.Pressed",
            "Selected" => "Glass.Selected",
            _ => "Glass.Inset",
        };

        // A dynamic resource lookup lets the brush follow later resource changes, such as a theme
        // switch.
        return new DynamicResourceExtension(key).ProvideValue(serviceProvider);
    }
}
