/*
 * Gathers the glass-material helpers. GlassParameters reads five clamped settings and writes them
 * back to every settings field that mirrors them. FrostMaterial turns blur values, hue and
 * saturation into colours through HSL conversion and linear mixing. The markup extension maps a
 * State name to a dynamic Glass.* resource key. GlassBrushToken keeps a SolidColorBrush bound to
 * its own Color property, so consumers hold one brush that follows colour changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Services.Appearance
{
    /// <summary>
    /// Glass material parameters, clamped to their ranges when read from settings.
    /// </summary>
    internal readonly record struct GlassParameters(
        double Blur, double Opacity, double Refraction, double Shine, double Depth)
    {
        /// <summary>
        /// Non-finite values use the fallback and all others are clamped, so a blur of 120 reads as
        /// 80 and NaN reads as 36.
        /// </summary>
        internal static double Finite(double v, double min, double max, double fallback) =>
            double.IsFinite(v) ? Math.Clamp(v, min, max) : fallback;
        internal static GlassParameters Read(AppSettings s) => new(
            Finite(s.GlassBlurRadius, 0, 80, 36), Finite(s.GlassSurfaceOpacity, 0.05, 0.95, 0.18),
            Finite(s.GlassRefractionStrength, 0, 2, 1.2), Finite(s.GlassSpecularShine, 0, 2, 1.3),
            Finite(s.GlassBevelDepth, 0, 12, 2));
        /// <summary>
        /// Each value goes to every field that mirrors it: Opacity to three fields, Blur and Shine
        /// to two each. AppearanceVersion is raised to at least 1 and is never lowered.
        /// </summary>
        internal void Apply(AppSettings s)
        {
            s.GlassBlurRadius = Blur;
            s.ThemeBlurRadius = Blur;
            s.GlassSurfaceOpacity = Opacity;
            s.ThemeOpacity = Opacity;
            s.GlobalSurfaceOpacity = Opacity;
            s.AppearanceVersion = Math.Max(1, s.AppearanceVersion);
            s.GlassRefractionStrength = Refraction;
            s.GlassSpecularShine = Shine;
            s.GlassHighlightStrength = Shine;
            s.GlassBevelDepth = Depth;
        }
    }

    /// <summary>Frost material policy.</summary>
    internal static class FrostMaterial
    {
        internal const double BlurFloor = 52;
        private const double BlurOff = 8;         // below this, blur is off
        internal const double SheenHeight = 0.34;

        // Values below BlurOff keep their (weak or no) blur; anything else is
        // raised to at least BlurFloor. Non-finite values use the floor.
        internal static double Blur(double configured)
        {
            if (!double.IsFinite(configured)) return BlurFloor;
            var v = Math.Clamp(configured, 0, 80);
            // For example, 20 becomes 52, 60 stays 60, and 5 stays 5.
            return v >= BlurOff ? Math.Max(v, BlurFloor) : v;
        }

        internal static double BackdropSaturation(bool dark) => dark ? 0.88 : 0.96;
        internal static double BackdropGain(bool dark) => dark ? 0.96 : 1.10;

        /// <summary>
        /// Builds the colour at a fixed lightness with chroma derived from saturation, then mixes
        /// it 24% (dark) or 22% (light) toward a neutral. In dark mode, saturation 0.35 gives a
        /// chroma of 0.287.
        /// </summary>
        internal static Color LiquidFace(double hue, double saturation, bool dark)
        {
            saturation = double.IsFinite(saturation) ? Math.Clamp(saturation, 0, 1) : 0.35;
            if (!double.IsFinite(hue)) hue = 214;
            // C#'s % keeps the sign of the dividend, so adding 360 and reducing again maps -30 to
            // 330 and 720 to 0.
            hue = ((hue % 360) + 360) % 360;
            var orthogonalChroma = dark
                ? Math.Clamp(saturation * 0.82, 0.22, 0.55)
                : Math.Clamp(saturation * 0.72, 0.14, 0.40);
            var orthogonalLightness = dark ? 0.19 : 0.918;
            var orthogonal = Hsl(hue, orthogonalChroma, orthogonalLightness);
            var neutral = dark ? Color.FromRgb(26, 31, 38) : Colors.White;
            return Mix(orthogonal, neutral, dark ? 0.24 : 0.22);
        }

        /// <summary>
        /// Converts HSL to RGB using chroma c, the secondary component x and the lightness offset
        /// m, with the 60° sector chosen by the switch. For example, hue 0, saturation 1 and
        /// lightness 0.5 give (255, 0, 0).
        /// </summary>
        internal static Color Hsl(double hue, double saturation, double lightness)
        {
            // Rounds and clamps so that floating-point error cannot wrap the byte cast.
            static byte Byte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
            hue = ((hue % 360) + 360) % 360;
            saturation = Math.Clamp(saturation, 0, 1);
            lightness = Math.Clamp(lightness, 0, 1);
            var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            var x = c * (1 - Math.Abs((hue / 60) % 2 - 1));
            var m = lightness - c / 2;
            var (r, g, b) = hue switch
            {
                < 60 => (c, x, 0d),
                < 120 => (x, c, 0d),
                < 180 => (0d, c, x),
                < 240 => (0d, x, c),
                < 300 => (x, 0d, c),
                _ => (c, 0d, x)
            };
            return Color.FromRgb(Byte(r + m), Byte(g + m), Byte(b + m));
        }

        internal static Color Mix(Color a, Color b, double amount)
        {
            // A non-finite amount counts as 0 and returns a's channels; the result is always
            // opaque.
            amount = double.IsFinite(amount) ? Math.Clamp(amount, 0, 1) : 0;
            return Color.FromRgb(
                (byte)Math.Round(a.R + (b.R - a.R) * amount),
                (byte)Math.Round(a.G + (b.G - a.G) * amount),
                (byte)Math.Round(a.B + (b.B - a.B) * amount));
        }

        internal static byte TopHighlight(bool dark) => dark ? (byte)62 : (byte)138;
        internal static byte EdgeAlpha(bool dark) => dark ? (byte)52 : (byte)120;
        internal static byte SheenAlpha(bool dark) => dark ? (byte)30 : (byte)66;
    }

    /// <summary>{app:GlassBackground State=...} -> DynamicResource Glass.* per-state brush.</summary>
    [System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
    public sealed class GlassBackgroundExtension : MarkupExtension
    {
        /// <summary>
        /// Unknown State names also resolve to Glass.Inset.
        /// </summary>
        public string State { get; set; } = "Inset";
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var key = State switch { "Readable" => "Glass.Readable", "Hover" => "Glass.Hover",
                "Pressed" => "Glass.Pressed", "Selected" => "Glass.Selected", _ => "Glass.Inset" };
            // Delegates to a DynamicResourceExtension, so the target picks up later replacements
            // of the resource.
            return new DynamicResourceExtension(key).ProvideValue(serviceProvider);
        }
    }

    internal static class GlassBlurResponse
    {
        internal static double EffectiveRadius(double raw)
        {
            // The radius grows faster than linearly: 36 becomes 36 × 1.36 = 48.96, 80 becomes 144,
            // and 0 stays 0.
            raw = double.IsFinite(raw) ? Math.Clamp(raw, 0, 80) : 36;
            return raw * (1 + 0.8 * raw / 80);
        }
    }

    internal sealed class GlassBrushToken : DependencyObject
    {
        internal static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(GlassBrushToken));
        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            // After storing the value, the setter refreshes the brush's binding target unless the
            // brush is frozen, and it ignores an InvalidOperationException from that refresh.
            set
            {
                SetValue(ColorProperty, value);
                if (!Brush.IsFrozen)
                {
                    try { System.Windows.Data.BindingOperations.GetBindingExpression(
                             Brush, SolidColorBrush.ColorProperty)?.UpdateTarget(); }
                    catch (System.InvalidOperationException) { }
                }
            }
        }
        public SolidColorBrush Brush { get; }
        /// <summary>
        /// Sets the colour before the binding exists, then binds the brush's Color one-way to this
        /// token, so the brush follows every change to Color.
        /// </summary>
        public GlassBrushToken(Color color)
        {
            SetValue(ColorProperty, color);
            Brush = new SolidColorBrush();
            System.Windows.Data.BindingOperations.SetBinding(
                Brush, SolidColorBrush.ColorProperty,
                new System.Windows.Data.Binding
                {
                    Source = this, Path = new PropertyPath(ColorProperty),
                    Mode = System.Windows.Data.BindingMode.OneWay
                });
        }
    }
}
