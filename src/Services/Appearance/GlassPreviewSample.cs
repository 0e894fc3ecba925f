/*
 * Builds the textures for the Appearance preview tile. It draws one of three fixed gradient scenes
 * into a DrawingGroup, blurs it with a WPF BlurEffect, rasterizes it and crops a 320×88 window,
 * with optional per-pixel desaturation; the wallpaper style uses the blurred screen from
 * WallpaperGlassService instead. GetBackdropObject rasterizes the unblurred scene from GetBackdrop
 * into raw BGRA bytes, and RenderMagnifiedCorner crops a 2.2× glass panel render. Preset results
 * are kept in two static dictionaries until Clear empties them. The code creates WPF elements, so
 * it must run on a thread that can create them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Appearance;

/// <summary>Static gradient + real calibrated blur for the Appearance preview tile.</summary>
internal static class GlassPreviewSample
{
    /// <summary>
    /// The key is the normalized style, the even-rounded blur, the desaturation flag and the theme.
    /// Wallpaper brushes return before this lookup and are never stored.
    /// </summary>
    private static readonly Dictionary<(string, int, bool, bool), ImageBrush> Cache = new();
    /// <summary>
    /// Only preset names are stored here, because a wallpaper backdrop returns early or falls back
    /// to aurora.
    /// </summary>
    private static readonly Dictionary<string, AtriumBackdrop> BackdropCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Empties both caches, so the next call renders every preset again.
    /// </summary>
    internal static void Clear()
    {
        Cache.Clear();
        BackdropCache.Clear();
    }

    internal static ImageBrush Get(double blur, bool desaturated = false) => GetBackdrop("aurora", blur, desaturated);

    /// <summary>Unblurred 480×200 backdrop of a preset style, rendered from the same gradient as the
    /// preview. The wallpaper style uses <see cref="WallpaperGlassService.TryGetBackdrop"/> when it is
    /// available and falls back to aurora otherwise.</summary>
    internal static AtriumBackdrop GetBackdropObject(string style)
    {
        var s = (style ?? "aurora").Trim().ToLowerInvariant();
        // Null, unknown or padded names fold to a preset, for example " Night " becomes "night"
        // and "foo" becomes "aurora".
        s = s switch { "sky" => "sky", "night" => "night", "wallpaper" => "wallpaper", _ => "aurora" };
        if (s == "wallpaper")
        {
            // A wallpaper backdrop is returned without caching; a failed capture continues as
            // aurora.
            if (WallpaperGlassService.TryGetBackdrop(out var wallBackdrop, out _) && wallBackdrop != null)
                return wallBackdrop;
            s = "aurora";
        }

        if (BackdropCache.TryGetValue(s, out var cached)) return cached;

        const int w = 480, h = 200;
        // With blur 0 this is the cached 320×88 crop for the current theme, not desaturated, and
        // Stretch.Fill spreads it over the 480×200 border.
        var brush = GetBackdrop(s, 0);                      // no blur
        var border = new Border { Width = 480, Height = 200, Background = brush };
        // The border is never in a visual tree, so it must be measured and arranged by hand or it
        // renders with no size.
        border.Measure(new System.Windows.Size(480, 200)); border.Arrange(new Rect(0, 0, 480, 200));
        border.UpdateLayout();
        var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(border);
        rtb.Freeze();
        // Converts premultiplied Pbgra32 to straight-alpha Bgra32 before the bytes reach FromBgra.
        var conv = new FormatConvertedBitmap(rtb, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        conv.Freeze();
        // The stride is 480 × 4 = 1920 bytes per row, so the buffer holds 384000 bytes.
        var px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
        var tex = AtriumBackdrop.FromBgra(px, w, h, false);
        BackdropCache[s] = tex;
        return tex;
    }

    /// <summary>Blurred 320×88 preview brush for a preset style (aurora, sky, night) or the blurred
    /// wallpaper, optionally desaturated; cached per style, blur, desaturation and theme.</summary>
    internal static ImageBrush GetBackdrop(string style, double blur, bool desaturated = false)
    {
        var s = (style ?? "aurora").Trim().ToLowerInvariant();
        if (s is not ("aurora" or "sky" or "night" or "wallpaper")) s = "aurora";
        if (s == "wallpaper")
        {
            // Same blurred wallpaper the dock shows behind its glass panel.
            var tile = WallpaperGlassService.GetFullScreenBlurred(360, 160, blur);
            if (tile is not null)
            {
                var live = new ImageBrush(tile) { Stretch = Stretch.UniformToFill };
                // Freeze throws on an object that cannot be frozen, so the brush is frozen only
                // when its image already is.
                if (tile.IsFrozen) live.Freeze();
                return live;
            }
            s = "aurora"; // capture failure → fall back to aurora
        }

        // Halving, rounding and doubling snaps blur to an even integer, which keeps the number of
        // cache keys down. Math.Round rounds halves to even, so 37 gives 18.5, then 18, then 36,
        // while 39 gives 40.
        int intBlur = (int)Math.Round(GlassParameters.Finite(blur, 0, 80, 36) / 2) * 2;
        bool dark = ThemeService.IsDark;
        var key = (s, intBlur, desaturated, dark); // Dark is part of the inputs (theme-dependent tint)
        if (Cache.TryGetValue(key, out var cachedBrush)) return cachedBrush;

        // Each scene is 500×268 and the crop at (90,90,320,88) leaves a 90 DIP margin on every
        // side. A blur radius below that pulls no transparent edge into the crop.
        var group = new DrawingGroup();
        using (var ctx = group.Open())
        {
            if (s == "sky") // static preset gradient, not animated — same pixels every run
            {
                var a = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(18, 108, 186), System.Windows.Media.Color.FromRgb(86, 184, 232), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                ctx.DrawRectangle(a, null, new Rect(0, 0, 500, 268));
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(220, 255, 240, 190), System.Windows.Media.Color.FromArgb(0, 255, 240, 190)), null, new System.Windows.Point(160, 116), 110, 80);
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(200, 38, 174, 128), System.Windows.Media.Color.FromArgb(0, 38, 174, 128)), null, new System.Windows.Point(320, 156), 120, 86);
                // Eighteen thin stripes, every 28 DIP from 0 to 476, give sharp detail that shows
                // how strong the blur is.
                for (int i = 0; i < 500; i += 28) ctx.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 255, 255, 255)), null, new Rect(i, 0, 3, 268));
            }
            else if (s == "night") // static preset gradient, not animated — same pixels every run
            {
                var a = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(10, 14, 28), System.Windows.Media.Color.FromRgb(32, 24, 62), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                ctx.DrawRectangle(a, null, new Rect(0, 0, 500, 268));
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(215, 99, 102, 241), System.Windows.Media.Color.FromArgb(0, 99, 102, 241)), null, new System.Windows.Point(175, 132), 115, 85);
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(195, 236, 72, 153), System.Windows.Media.Color.FromArgb(0, 236, 72, 153)), null, new System.Windows.Point(325, 146), 105, 80);
                // Stripes every 24 DIP, 2 DIP wide, in a pale blue.
                for (int i = 0; i < 500; i += 24) ctx.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(75, 190, 210, 255)), null, new Rect(i, 0, 2, 268));
            }
            else  // aurora — deep blue base with cyan, orange and pink glows
            {
                var a = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(16, 30, 56), System.Windows.Media.Color.FromRgb(30, 56, 94), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
                ctx.DrawRectangle(a, null, new Rect(0, 0, 500, 268));
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(230, 28, 198, 236), System.Windows.Media.Color.FromArgb(0, 28, 198, 236)), null, new System.Windows.Point(154, 124), 108, 86);
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(235, 250, 148, 82), System.Windows.Media.Color.FromArgb(0, 250, 148, 82)), null, new System.Windows.Point(334, 154), 102, 88);
                ctx.DrawEllipse(new RadialGradientBrush(System.Windows.Media.Color.FromArgb(185, 224, 92, 186), System.Windows.Media.Color.FromArgb(0, 224, 92, 186)), null, new System.Windows.Point(252, 110), 82, 64);

                // Wider and more opaque stripes, every 22 DIP and 4 DIP wide.
                for (int i = 0; i < 500; i += 22) ctx.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(155, 246, 250, 255)), null, new Rect(i, 0, 4, 268));
            }
        }
        group.Freeze();

        // The border matches the drawing size, so Fill maps the scene one to one before the blur.
        var gradBorder = new Border { Width = 500, Height = 268, Background = new DrawingBrush(group) { Stretch = Stretch.Fill }, Effect = new BlurEffect { Radius = intBlur, RenderingBias = RenderingBias.Quality } };
        gradBorder.Measure(new System.Windows.Size(gradBorder.Width, gradBorder.Height)); gradBorder.Arrange(new Rect(0, 0, gradBorder.Width, gradBorder.Height));
        gradBorder.UpdateLayout();
        // At 96 DPI one DIP is one pixel, so the crop rectangle below is in the same units as the
        // scene.
        var rtb = new RenderTargetBitmap((int)gradBorder.Width, (int)gradBorder.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(gradBorder);
        rtb.Freeze();
        BitmapSource cropped = new CroppedBitmap(rtb, new System.Windows.Int32Rect(90, 90, 320, 88));
        if (desaturated)
        {
            // Frosted desaturation around the pixel's luma, then gain; the capture already holds
            // the blur, so no second blur is applied here.
            var conv = new FormatConvertedBitmap(cropped, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // 320 × 88 × 4 = 112640 bytes in BGRA order.
            var px = new byte[320 * 88 * 4];
            conv.CopyPixels(px, 320 * 4, 0);
            double sat = FrostMaterial.PureFrostedSaturation(dark), gain = FrostMaterial.PureFrostedGain(dark);
            for (int i = 0; i < px.Length; i += 4)
            {
                double bb = px[i], gg = px[i + 1], rr = px[i + 2];
                // Rec. 709 luma weights, applied with blue first because of the byte order. Alpha
                // at i + 3 is left as it is.
                double luma = 0.0722 * bb + 0.7152 * gg + 0.2126 * rr;
                // Each channel moves toward luma by sat, then scales by gain. For b=200, g=100,
                // r=50 the luma is about 96.59; with sat 0.5 and gain 1, blue becomes 96.59 + 51.7
                // = 148.3 and is stored as 148.
                px[i] = cso((luma + (bb - luma) * sat) * gain); px[i + 1] = cso((luma + (gg - luma) * sat) * gain); px[i + 2] = cso((luma + (rr - luma) * sat) * gain);
            }
            // CroppedBitmap cannot be written to, so the edited bytes become a new bitmap.
            cropped = System.Windows.Media.Imaging.BitmapSource.Create(320, 88, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, 320 * 4);
        }
        cropped.Freeze();
        var texture = new ImageBrush(cropped) { Stretch = Stretch.Fill };
        texture.Freeze();
        // The brush is frozen, so one instance can be shared by every caller that asks for the
        // same key.
        Cache[key] = texture;
        return texture;
    }

    /// <summary>Renders the full glass panel at 2.2× scale (edge and refraction scaled with it) and
    /// crops its top-left corner: a third of the width and 85% of the height.</summary>
    internal static ImageBrush RenderMagnifiedCorner(AtriumBackdrop backdrop, Rect normRect,
        System.Windows.Size panelDip, double cornerRadius, AtriumFullGlassSpec spec)
    {
        // The with expression copies the spec; the caller's Edge and Refract stay unchanged.
        var scaled = spec with { Edge = spec.Edge * 2.2f, Refract = spec.Refract * 2.2f }; // edge and refraction grow with the panel
        var src = AtriumGlassRenderer.RenderFullGlassPanel(backdrop, normRect,
            new System.Windows.Size(panelDip.Width * 2.2, panelDip.Height * 2.2),
            cornerRadius * 2.2, scaled, out _, 768);
        // A failed render yields a brush with no image, which draws nothing.
        if (src == null)
        {
            var stretchOnly = new ImageBrush { Stretch = Stretch.Fill };
            return stretchOnly;
        }
        // The floors of 32 and 24 pixels keep tiny renders usable, and Min cuts back to the real
        // size. A 900×300 render gives a 300×255 crop.
        int third = Math.Max(32, src.PixelWidth / 3);
        int loupeH = Math.Max(24, (int)(src.PixelHeight * 0.85));
        var cropped = new CroppedBitmap(src, new System.Windows.Int32Rect(0, 0,
            Math.Min(third, src.PixelWidth), Math.Min(loupeH, src.PixelHeight)));
        cropped.Freeze();
        var texture = new ImageBrush(cropped) { Stretch = Stretch.Fill };
        texture.Freeze();
        return texture;
    }

    /// <summary>
    /// Rounds, then clamps to a byte, for example 148.3 to 148, -3 to 0 and 300 to 255; halves
    /// round to even, so 2.5 gives 2.
    /// </summary>
    internal static byte cso(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
}
