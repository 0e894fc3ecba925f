using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Models;
using SydaFen.Services.Win32;
using Rectangle = System.Drawing.Rectangle;

namespace SydaFen.Services.Appearance;

/// <summary>
/// The glass face of the current theme: Face is the opaque panel colour (palette themes take a
/// little of the accent), Backing what text actually sits on (the face over the theme's base), and
/// Primary/Secondary the theme's ink as frozen brushes.
/// </summary>
internal static class ThemeGlassPalette
{
    internal sealed record Palette(Color Face, Color Backing, SolidColorBrush Primary, SolidColorBrush Secondary);

    private static (ThemeTokens Theme, string Bg, string Accent, string Ink, string Ink2, bool Dark)? _key;
    private static Palette? _current;

    internal static Palette Current
    {
        get
        {
            var theme = ThemeService.CurrentTheme;
            var key = (theme, theme.Surface.Bg, theme.Accent.Main, theme.Typography.Primary, theme.Typography.Secondary, theme.IsDark);
            if (_current is not null && _key == key) return _current;
            Color face = FaceColor(ThemeService.PanelBackground, ThemeService.Accent, theme.IsDark, 1d);
            Color surface = ThemeService.PanelBackground;
            Color baseColor = theme.IsDark ? Color.FromRgb(24, 28, 36) : Colors.White;
            Color backing = Over(surface, baseColor);
            _current = new Palette(face, backing,
                Frozen(ThemeColorHelper.ParseHex(theme.Typography.Primary, theme.IsDark ? Colors.White : Colors.Black)),
                Frozen(ThemeColorHelper.ParseHex(theme.Typography.Secondary, theme.IsDark ? Colors.White : Colors.Black)));
            _key = key;
            return _current;
        }
    }

    /// <summary>
    /// The theme surface colour, tinted 18% toward the accent for the palette theme, with an alpha
    /// that follows the opacity strength (.05 gives 38%, .95 gives 97%).
    /// </summary>
    internal static Color FaceColor(Color theme, Color accent, bool isDark, double strength)
    {
        Color face = Color.FromRgb(theme.R, theme.G, theme.B);
        if (ThemeService.IsPalette)
            face = Mix(face, accent, isDark ? 0.24 : 0.18);
        face.A = (byte)Math.Round(255 * (0.35 + 0.65 * GlassMaterialPolicy.Strength(strength)));
        return face;
    }

    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t), (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));

    private static Color Over(Color top, Color bottom) => Mix(bottom, Color.FromRgb(top.R, top.G, top.B), top.A / 255d);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Soft pastel textures of the wallpaper presets (glacier, lilac, lagoon, aurora): a diagonal
/// gradient between the preset's two colours with a light glow, drawn once per preset.
/// </summary>
internal static class PastelGlassTextures
{
    private static readonly Dictionary<string, (Color From, Color To, Color Glow)> Presets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["glacier"] = (Color.FromRgb(214, 236, 250), Color.FromRgb(176, 210, 238), Color.FromRgb(240, 250, 255)),
        ["lilac"] = (Color.FromRgb(232, 222, 250), Color.FromRgb(206, 190, 240), Color.FromRgb(250, 240, 255)),
        ["lagoon"] = (Color.FromRgb(206, 240, 236), Color.FromRgb(160, 218, 214), Color.FromRgb(236, 255, 250)),
        ["aurora"] = (Color.FromRgb(214, 244, 230), Color.FromRgb(216, 210, 246), Color.FromRgb(255, 236, 246)),
    };
    private static readonly Dictionary<string, ImageBrush> Textures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string, int), ImageBrush> Materials = new();

    internal static bool Contains(string? themeId) => themeId is not null && Presets.ContainsKey(themeId);

    /// <summary>The opaque texture of the preset, or null for themes without one.</summary>
    internal static ImageBrush? Get(string? themeId)
    {
        if (!Contains(themeId)) return null;
        if (Textures.TryGetValue(themeId!, out var cached)) return cached;
        var brush = new ImageBrush(Render(Presets[themeId!])) { Stretch = Stretch.Fill };
        brush.Freeze();
        Textures[themeId!] = brush;
        return brush;
    }

    /// <summary>
    /// The texture as a material laid over the wallpaper: translucent by the opacity strength when
    /// a blurred wallpaper lies under it (blur above 0), near-opaque when nothing does.
    /// </summary>
    internal static ImageBrush Material(string? themeId, double blur, double strength)
    {
        var texture = Get(themeId) ?? Get("glacier")!;
        double opacity = blur > 0 && double.IsFinite(blur) ? 0.45 + 0.45 * GlassMaterialPolicy.Strength(strength) : 0.94;
        var key = (themeId ?? "glacier", (int)Math.Round(opacity * 100));
        if (Materials.TryGetValue(key, out var cached)) return cached;
        var brush = new ImageBrush(texture.ImageSource) { Stretch = Stretch.Fill, Opacity = opacity };
        brush.Freeze();
        Materials[key] = brush;
        return brush;
    }

    private static BitmapSource Render((Color From, Color To, Color Glow) preset)
    {
        const int size = 96;
        var pixels = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                double t = (x + y) / (2.0 * (size - 1));
                // The glow peaks at the upper left third and fades out by half the width.
                double dx = x - size * 0.3, dy = y - size * 0.3;
                double glow = Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy) / (size * 0.5)) * 0.6;
                int o = (y * size + x) * 4;
                pixels[o] = Channel(preset.From.B, preset.To.B, preset.Glow.B, t, glow);
                pixels[o + 1] = Channel(preset.From.G, preset.To.G, preset.Glow.G, t, glow);
                pixels[o + 2] = Channel(preset.From.R, preset.To.R, preset.Glow.R, t, glow);
                pixels[o + 3] = 255;
            }
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, pixels, size * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static byte Channel(byte from, byte to, byte glow, double t, double g)
    {
        double v = from + (to - from) * t;
        return (byte)Math.Clamp(Math.Round(v + (glow - v) * g), 0, 255);
    }
}

/// <summary>Screen rectangles (physical pixels) the wallpaper glass maps against.</summary>
internal static class GlassScreenGeometry
{
    internal static Rectangle PrimaryBounds() => DisplayScreen.PrimaryScreen?.Bounds ?? Rectangle.Empty;

    internal static Rectangle VirtualBounds() => DisplayScreen.VirtualScreen;
}

/// <summary>
/// The wallpaper style WallpaperGlassService.Render takes for a source other than the system
/// wallpaper: a video frame JPEG is already cover-cropped to its screen, so Fill maps it 1:1.
/// </summary>
internal static class GlassSource
{
    internal const int Jpeg = 10;
}
