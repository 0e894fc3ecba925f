using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
using SydaFen.Models;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Rectangle = System.Drawing.Rectangle;

namespace SydaFen.Services;

public static partial class WallpaperGlassService
{
    /// <summary>
    /// Record value equality is what makes Failed lookups and the _pending and _current comparisons
    /// work. Generation is part of the key, so an Invalidate makes earlier entries unequal.
    /// </summary>
    private sealed record Request(int Generation, int Width, int Height, int PhysicalWidth,
        int PhysicalHeight, double Radius, bool Desaturated);
    private sealed record Entry(Request Key, BitmapSource Bitmap, long Bytes);
    /// <summary>
    /// 8 MiB. Example: one 1280x1280 frame is 6,553,600 bytes, and a 640x360 frame is 921,600.
    /// </summary>
    public const long CacheBudgetBytes = 8L * 1024 * 1024;
    // Decoder work must be bounded in dimensions and pixel count together; a valid
    // image can otherwise request a multi-gigabyte RGBA conversion.
    public const long SourcePixelLimit = 32768L * 4096L;
    private static readonly object Gate = new();
    private static readonly LinkedList<Entry> Cache = new();
    private static readonly HashSet<Request> Failed = new();
    private static Request? _pending, _current;
    /// <summary>
    /// While _generationFailed is set, GetOrRequest returns null for every request until Invalidate
    /// clears it.
    /// </summary>
    private static bool _running, _generationFailed;
    private static int _generation;
    private static long _cacheBytes;
    /// <summary>
    /// When set, it overrides the radius callers pass to GetFullScreenBlurred.
    /// </summary>
    private static double? _launcherRadius;

    /// <summary>
    /// Each side must be 1..32768 and the product within the limit. Example: 16384x8192 passes,
    /// 32768x4097 fails.
    /// </summary>
    internal static bool CanDecodeSource(int width, int height) =>
        width is > 0 and <= 32768 && height is > 0 and <= 32768 &&
        (long)width * height <= SourcePixelLimit;
    private static int _notifyPending;
    public static string LastStatus { get; private set; } = "cold";
    public static event Action? Updated;
    public static double? FullScreenBlurRadius
    {
        get { lock (Gate) return _launcherRadius; }
        set { lock (Gate) _launcherRadius = value; }
    }
    public static long CachedBytes { get { lock (Gate) return _cacheBytes; } }

    public static void Invalidate()
    {
        WallpaperAmbience.Reset();
        DynamicWallpaperGlassService.Invalidate();
        lock (Gate)
        {
            // Bumping the generation makes every cached frame miss the exact lookup, but
            // GetOrRequest can still return one as a fallback. An in-flight render is not stopped.
            _generation++;
            Failed.Clear();
            _pending = null;
            _generationFailed = false;
            // -1 never equals a generation, which only counts up from 0, so the next
            // TryGetBackdrop reloads.
            _backdropGeneration = -1;
            _backdropFailed = false;
        }
    }
    public static void TrimCache()
    {
        lock (Gate)
        {
            // Keep the full-screen exposure cache plus one custom radius. Shared
            // popup brushes retain their immutable frames independently.
            int keep = _backdrop != null ? 1 : 2;
            // Removal from the back drops the least recently used entries, and _cacheBytes is
            // lowered to match.
            while (Cache.Count > keep && Cache.Last is not null)
            {
                _cacheBytes -= Cache.Last.Value.Bytes;
                Cache.RemoveLast();
            }
            Failed.Clear();
        }
    }

    /// <summary>
    /// Kick off the full-screen wallpaper decode early so the first blurred frame
    /// is ready when a consumer asks for it. No-op once cached.
    /// </summary>
    internal static void WarmUpForBlur(double blurRadius, double? dpiOverride = null)
    {
        // Best-effort prefetch: any failure is swallowed and simply leaves the cache cold.
        try
        {
            var bounds = GlassScreenGeometry.PrimaryBounds();
            if (bounds.Width < 4 || bounds.Height < 4 || bounds.X != 0 || bounds.Y != 0) return;
            if (DisplayScreen.PrimaryScreen is { } dynamicScreen && DynamicWallpaperGlassService.IsVideo(dynamicScreen))
                return;
            // An override is accepted only in (0, 4]; anything else derives the DPI below.
            double dpi = dpiOverride is > 0 and <= 4 ? dpiOverride.Value : 0d;
            if (dpi <= 0d)
            {
                // No visual context: a width of physical-pixel counts would
                // mismatch GetFullScreenBlurred's DIP width and decode a bigger
                // canvas than any consumer asks for. Only derive DPI when a
                // visual is cheaply available.
                try
                {
                    var app = System.Windows.Application.Current;
                    System.Windows.Media.Visual? visual = app?.MainWindow;
                    if (visual is null)
                        visual = app?.Windows.Cast<System.Windows.Window>().FirstOrDefault(w => w.IsVisible);
                    if (visual is null)
                        visual = app?.Windows.Cast<System.Windows.Window>().FirstOrDefault();
                    if (visual is not null)
                    {
                        var source = System.Windows.PresentationSource.FromVisual(visual);
                        if (source?.CompositionTarget is not null)
                            dpi = Math.Max(1d, source.CompositionTarget.TransformToDevice.M11);
                        else
                            dpi = Math.Max(1d, System.Windows.Media.VisualTreeHelper.GetDpi(visual).DpiScaleX);
                    }
                }
                catch { }
            }
            if (dpi <= 0d) dpi = 1d;
            var request = Geometry(bounds.Width, bounds.Height,
                GlassBlurResponse.EffectiveRadius(blurRadius) * dpi);
            if (request != null) GetOrRequest(request);
        }
        catch { }
    }

    private static Request? Geometry(double width, double height, double radius, bool? desaturatedOverride = null)
    {
        // Snap to bounded bins so overlapping toolbar/background/menu consumers retain
        // a graded readable blur while nearly every resize reuses one frame.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 4 || height < 4) return null;
        // Wallpaper pixels + glass are taken relative to the primary screen; a
        // window on another monitor would composite against the wrong texture.
        var bounds = GlassScreenGeometry.PrimaryBounds();
        if (bounds.Width < 4 || bounds.Height < 4 || bounds.X != 0 || bounds.Y != 0) return null;
        // Long side capped at 640 with the aspect ratio kept. 1920x1080 and 1280x720 DIP both give
        // 640x360, so DIP and physical callers meet on one cache key. Anything below 640 keeps its
        // size.
        double previewScale = Math.Min(1d, 640d / Math.Max(width, height));
        // Radius rounded to 0.1 and clamped to 0..576; non-finite falls back to 40.
        double exact = double.IsFinite(radius) ? Math.Clamp(Math.Round(radius, 1), 0d, 576d) : 40d;
        bool desaturated = desaturatedOverride ?? ClearGlassService.MaterialStyle == "purefrosted";
        // The generation is read under the lock, so the request carries the generation that was
        // current when it was made.
        lock (Gate)
        {
            return new Request(_generation, Math.Max(4, (int)Math.Round(width * previewScale)),
                Math.Max(4, (int)Math.Round(height * previewScale)),
                bounds.Width, bounds.Height, exact, desaturated);
        }
    }

    public static BitmapSource? GetFullScreenBlurred(double widthDip, double heightDip, double blurRadius = 40.0)
    {
        double effective;
        lock (Gate)
            effective = _launcherRadius ?? blurRadius;
        var bounds = GlassScreenGeometry.PrimaryBounds();
        // Physical width per DIP. Example: 2880 / 1920 = 1.5. A non-positive DIP width falls back
        // to 1.
        double dpi = widthDip > 0 ? bounds.Width / widthDip : 1d;
        // Dynamic wallpapers are rendered in CSS pixels: coordinates, blur radius,
        // filters, and the resulting ImageBrush all stay in WPF DIP space.
        if (DisplayScreen.PrimaryScreen is { } dynamicScreen && DynamicWallpaperGlassService.IsVideo(dynamicScreen))
            return DynamicWallpaperGlassService.GetFrame(dynamicScreen, effective, dpi,
                System.Windows.Application.Current?.Windows.Cast<Window>().FirstOrDefault(w => w.IsVisible), null);
        var request = Geometry(widthDip, heightDip,
            GlassBlurResponse.EffectiveRadius(effective) * dpi);
        return request == null ? null : GetOrRequest(request);
    }

    private static BitmapSource? GetOrRequest(Request request)
    {
        lock (Gate)
        {
            // Exact hit allows radii within 0.5 of each other. The node moves to the front, so the
            // list stays in most-recently-used order, and TrimCache drops the least recent from
            // the back.
            for (var node = Cache.First; node != null; node = node.Next)
                if (node.Value.Key.Generation == request.Generation && node.Value.Key.Width == request.Width && node.Value.Key.Height == request.Height &&
                    node.Value.Key.PhysicalWidth == request.PhysicalWidth && node.Value.Key.PhysicalHeight == request.PhysicalHeight && node.Value.Key.Desaturated == request.Desaturated && Math.Abs(node.Value.Key.Radius - request.Radius) < 0.5)
                {
                    Cache.Remove(node); Cache.AddFirst(node);
                    return node.Value.Bitmap;
                }
            // Fallback when no radius matches: first a frame of the same geometry and current
            // generation at any radius, then one from any generation. A stale or differently
            // blurred frame is shown while the exact one renders, instead of no glass at all.
            var usable = Cache.FirstOrDefault(e => e.Key.Generation == request.Generation && e.Key.Width == request.Width && e.Key.Height == request.Height &&
                e.Key.PhysicalWidth == request.PhysicalWidth && e.Key.PhysicalHeight == request.PhysicalHeight && e.Key.Desaturated == request.Desaturated)?.Bitmap
                ?? Cache.FirstOrDefault(e => e.Key.Width == request.Width && e.Key.Height == request.Height &&
                    e.Key.PhysicalWidth == request.PhysicalWidth && e.Key.PhysicalHeight == request.PhysicalHeight && e.Key.Desaturated == request.Desaturated)?.Bitmap;
            // A failed generation or an exactly matching failed request returns null even when a
            // usable fallback exists. Failed compares the exact radius, while the cache lookup
            // above tolerates 0.5.
            if (_generationFailed || Failed.Contains(request)) return null;
            if (_current == request || _pending == request) return usable;
            // Only the newest request is queued; an earlier pending request that has not started
            // is dropped here.
            _pending = request; LastStatus = "updating";
            // A worker is started only while none is marked running, so renders never run
            // concurrently.
            if (!_running) { _running = true; Task.Run(Work); }
            return usable;
        }
    }

    internal static void PublishDynamicFrame()
    {
        LastStatus = "live-video-ready";
        Notify();
    }

    internal static void Notify()
    {
        var app = System.Windows.Application.Current;
        if (app == null || app.Dispatcher.HasShutdownStarted) return;
        // Off-thread publishers (decode worker, video pump) coalesce to one
        // pending invoke: bounded cadence, coalesce-safe handlers.
        if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) != 0) return;
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the handlers run, so a Notify raised during or after a
            // handler schedules one more pass and is not lost.
            Interlocked.Exchange(ref _notifyPending, 0);
            Updated?.Invoke();
        });
    }

    /// <summary>
    /// Reads the system wallpaper's file, style and background colour. Null when the file is
    /// missing or too large, the wallpaper is tiled, or its style is not modelled.
    /// </summary>
    private static string? ReadWallpaperSource(out int style, out Color bg)
    {
        style = 10;
        bg = Colors.Black;
        var sb = new System.Text.StringBuilder(32768);
        string path = NativeMethods.SystemParametersInfo(0x0073, (uint)sb.Capacity, sb, 0) ? sb.ToString() : "";
        // When the system query fails or its path is gone, falls back to the transcoded copy under
        // AppData.
        if (!File.Exists(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
        // Files over 64 MiB are not decoded.
        if (!File.Exists(path) || new FileInfo(path).Length > 64L * 1024 * 1024) return null;
        using RegistryKey? desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
        // Tiled wallpapers are not modelled, so no glass is produced.
        if (desktop?.GetValue("TileWallpaper")?.ToString() == "1") return null;
        // A missing or unparseable style is treated as 10 (Fill).
        if (!int.TryParse(desktop?.GetValue("WallpaperStyle")?.ToString(), out style)) style = 10;
        // Wallpaper styles: 0 Center, 6 Fit, 10 Fill, 2 Stretch, 22 Span (modern
        // Windows "Span" = one image across all monitors).
        if (style != 0 && style != 2 && style != 6 && style != 10 && style != 22) return null;
        // Read the configured wallpaper color. Letterboxed styles never fall back to
        // the old black bars; Win+D desktop glass must keep Windows' background color.
        using (var colors = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors", false))
        {
            // Expects three space-separated byte values; any other shape keeps black.
            var parts = colors?.GetValue("Background")?.ToString()?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts is { Length: 3 } && byte.TryParse(parts[0], out byte rr) && byte.TryParse(parts[1], out byte gg) && byte.TryParse(parts[2], out byte bb))
                bg = Color.FromRgb(rr, gg, bb);
        }
        return path;
    }

    private static BitmapSource? ReadAndRender(Request r)
    {
        string? path = ReadWallpaperSource(out int style, out Color bg);
        if (path is null) return null;
        // Opened with ReadWrite and Delete sharing, so replacing the wallpaper file is not blocked
        // while it is read.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var virtualScreen = style == 22 ? GlassScreenGeometry.VirtualBounds() : (Rectangle?)null;
        var primaryScreen = style == 22 ? GlassScreenGeometry.PrimaryBounds() : (Rectangle?)null;
        double sat = r.Desaturated ? FrostMaterial.PureFrostedSaturation(ThemeService.IsDark) : FrostMaterial.BackdropSaturation(ThemeService.IsDark);
        double gain = r.Desaturated ? FrostMaterial.PureFrostedGain(ThemeService.IsDark) : FrostMaterial.BackdropGain(ThemeService.IsDark);
        return Render(file, style, r.Width, r.Height, r.PhysicalWidth, r.PhysicalHeight, r.Radius, bg, sat, gain, virtualScreen, primaryScreen);
    }

    internal static BitmapSource? Render(Stream stream, int style, int width, int height, int physicalWidth, int physicalHeight, double radius,
        Color background, double saturation = 1.0, double gain = 1.0, Rectangle? virtualScreen = null, Rectangle? primaryScreen = null)
    {
        // Output is capped at 1280 per side; Geometry never asks for more than 640.
        if (width is < 4 or > 1280 || height is < 4 or > 1280 || physicalWidth < 4 || physicalHeight < 4 || style is not (0 or 2 or 6 or 10 or 22)) return null;
        // DelayCreation reads the header dimensions without decoding pixels, so the size check
        // runs before any large allocation.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0) return null;
        var source = decoder.Frames[0];
        int sourceWidth = source.PixelWidth, sourceHeight = source.PixelHeight;
        // Check before the expensive bounded decode and before allocating its
        // compensating full-bitmap conversion.
        if (!CanDecodeSource(sourceWidth, sourceHeight)) { LastStatus = "source-dimensions-unsupported"; return null; }
        // The decoder above read from the stream, so it is rewound for the second decode. The
        // stream must be seekable.
        stream.Position = 0;
        var decoded = new BitmapImage();
        decoded.BeginInit();
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.StreamSource = stream;
        // Decodes the longer side to at most 640 pixels with the aspect ratio kept. The mapping
        // below still uses the original source size, so Center is placed by the real wallpaper
        // size.
        if (sourceWidth >= sourceHeight) decoded.DecodePixelWidth = Math.Min(640, sourceWidth);
        else decoded.DecodePixelHeight = Math.Min(640, sourceHeight);
        decoded.EndInit();
        decoded.Freeze();
        var converted = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        int sw = converted.PixelWidth, sh = converted.PixelHeight;
        var src = new byte[sw * sh * 4];
        converted.CopyPixels(src, sw * 4, 0); // WPF's required native-endian B,G,R,A representation.
        // Model wallpaper mode Center/Fit/Fill/Stretch against the physical canvas.
        var pixels = new byte[width * height * 4];
        // Fit takes the smaller scale and fits inside with bars; Fill, and Center or Span before
        // they are overridden, take the larger one and crop. Example: 1600x1200 into 640x360 with
        // Fit gives a scale of 0.3, so 480x360 with 80-pixel bars left and right.
        double scale = style == 6 ? Math.Min((double)width / sourceWidth, (double)height / sourceHeight) : Math.Max((double)width / sourceWidth, (double)height / sourceHeight);
        double dw = sourceWidth * scale, dh = sourceHeight * scale;
        if (style == 2) { dw = width; dh = height; } // Stretch ignores the source aspect ratio.
        // Center at 1:1 physical pixels, reduced to the preview. Example: a 1000-wide source on a
        // 1920-wide screen rendered at 640 wide is 333.3 preview pixels wide.
        if (style == 0) { dw = sourceWidth * width / (double)physicalWidth; dh = sourceHeight * height / (double)physicalHeight; } // Center is 1:1 physical pixels.
        double left = (width - dw) / 2, top = (height - dh) / 2;
        // Span maps the full virtual desktop (all monitors).
        if (style == 22 && virtualScreen is { Width: > 0, Height: > 0 } && primaryScreen is { Width: > 0, Height: > 0 })
        {
            double toPreview = (double)width / physicalWidth;
            double toPreviewY = (double)height / physicalHeight;
            double virtualW = virtualScreen.Value.Width * toPreview;
            double virtualH = virtualScreen.Value.Height * toPreviewY;
            scale = Math.Max(virtualW / sourceWidth, virtualH / sourceHeight);
            dw = sourceWidth * scale; dh = sourceHeight * scale;
            // Centers the image on the whole virtual desktop, then shifts by the primary screen's
            // offset within it. Example: with a monitor 1920 pixels left of the primary, the image
            // moves left by 1920 * toPreview.
            left = (virtualW - dw) / 2 - (primaryScreen.Value.X - virtualScreen.Value.X) * toPreview;
            top = (virtualH - dh) / 2 - (primaryScreen.Value.Y - virtualScreen.Value.Y) * toPreviewY;
        }
        for (int y = 0; y < height; y++)
        {
            int row = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int o = row + x * 4;
                // PopupRoot can be larger than the wallpaper's aspect mapping; out-of-image
                // pixels get Windows' solid wallpaper color, not the adjacent image edge.
                if (x < left || y < top || x >= left + dw || y >= top + dh) { pixels[o] = background.B; pixels[o + 1] = background.G; pixels[o + 2] = background.R; pixels[o + 3] = 255; continue; }
                // Nearest-neighbour lookup into the downsampled buffer, clamped against rounding
                // at the far edges.
                int sx = Math.Clamp((int)((x - left) / dw * sw), 0, sw - 1), sy = Math.Clamp((int)((y - top) / dh * sh), 0, sh - 1);
                int si = (sy * sw + sx) * 4, alpha = src[si + 3];
                // Composites the source over the wallpaper colour by its alpha, so the output is
                // always fully opaque.
                pixels[o] = (byte)((src[si] * alpha + background.B * (255 - alpha)) / 255);
                pixels[o + 1] = (byte)((src[si + 1] * alpha + background.G * (255 - alpha)) / 255);
                pixels[o + 2] = (byte)((src[si + 2] * alpha + background.R * (255 - alpha)) / 255);
                pixels[o + 3] = 255;
            }
        }
        // Converts physical-pixel radii to preview pixels. Example: radius 60 on a 1920-wide
        // screen with a 640-wide preview gives 60 * (1/3) / 2 = 10 preview pixels.
        double inverseScale = Math.Min((double)width / physicalWidth, (double)height / physicalHeight);
        // Measure the exact decoded, Fit/Fill-mapped source before blurring. The
        // chrome then models this radius's post-blur tint from these true samples.
        WallpaperAmbience.Accept(pixels);
        int radiusPixels = (int)Math.Round(Math.Clamp(double.IsFinite(radius) ? radius : 40, 0, 576) * inverseScale / 2);
        // A radius wider than the image adds nothing, because edge replication already fills the
        // window.
        radiusPixels = Math.Min(radiusPixels, Math.Max(width, height));
        if (radiusPixels > 0)
        {
            var scratch = new byte[pixels.Length];
            // Three sliding-window box passes form the standard separable-Gaussian
            // approximation. Window sums keep edge replication and RGBA channel
            // isolation while costing O(pixels), independent of the exposure radius.
            for (int pass = 0; pass < 3; pass++)
            {
                // Horizontal pass into scratch, vertical pass back into pixels, so after each
                // iteration the result is in pixels again.
                BoxPass(pixels, scratch, width, height, radiusPixels, true);
                BoxPass(scratch, pixels, width, height, radiusPixels, false);
            }
        }
        Tone(pixels, saturation, gain);

        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze(); return bitmap;
    }

    private static void Tone(byte[] pixels, double saturation, double gain)
    {
        saturation = double.IsFinite(saturation) ? Math.Clamp(saturation, 0, 2) : 1;
        gain = double.IsFinite(gain) ? Math.Clamp(gain, .5, 1.6) : 1;
        // Identity settings skip the pass entirely.
        if (Math.Abs(saturation - 1) < .001 && Math.Abs(gain - 1) < .001) return;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            // Luma uses the Rec. 709 weights 0.2126 R, 0.7152 G and 0.0722 B in B,G,R byte order.
            // Saturation scales each channel's distance from luma and gain scales the result.
            // Alpha is left unchanged.
            double luma = .0722 * b + .7152 * g + .2126 * r;
            pixels[i] = ClampByte((luma + (b - luma) * saturation) * gain);
            pixels[i + 1] = ClampByte((luma + (g - luma) * saturation) * gain);
            pixels[i + 2] = ClampByte((luma + (r - luma) * saturation) * gain);
        }
    }

    /// <summary>
    /// Rounds, then clamps. Example: 255.6 becomes 255 and -3 becomes 0.
    /// </summary>
    internal static byte ClampByte(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);

    private static void BoxPass(byte[] input, byte[] output, int width, int height, int radius, bool horizontal)
    {
        int lines = horizontal ? height : width, length = horizontal ? width : height;
        int stride = horizontal ? 4 : width * 4;
        int span = radius * 2 + 1;
        for (int line = 0; line < lines; line++)
            for (int channel = 0; channel < 4; channel++)
            {
                int baseIndex = (horizontal ? line * width * 4 : line * 4) + channel;
                int sum = 0;
                // Seeds the window for i = 0; indices below 0 repeat the first sample, which is
                // what replicates the edge.
                for (int i = -radius; i <= radius; i++)
                    sum += input[baseIndex + Math.Clamp(i, 0, length - 1) * stride];
                // Sliding window: out[i] is the mean of in[i-r..i+r] with edges clamped. Each step
                // adds the sample entering on the right and removes the one leaving on the left.
                // Division truncates. Alpha is blurred like the colour channels.
                for (int i = 0; i < length; i++)
                {
                    output[baseIndex + i * stride] = (byte)(sum / span);
                    sum += input[baseIndex + Math.Clamp(i + radius + 1, 0, length - 1) * stride]
                         - input[baseIndex + Math.Clamp(i - radius, 0, length - 1) * stride];
                }
            }
    }

    /// <summary>
    /// True only for finite values and a rectangle at least 4x4 lying wholly inside the screen.
    /// </summary>
    public static bool Fits(double x, double y, double width, double height, double screenWidth, double screenHeight) =>
        double.IsFinite(screenWidth) && double.IsFinite(screenHeight) &&
        double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(width) && double.IsFinite(height) &&
        x >= 0 && y >= 0 && width >= 4 && height >= 4 && x + width <= screenWidth && y + height <= screenHeight;

    internal static bool TryClipPopupRect(double x, double y, double width, double height,
        double screenWidth, double screenHeight, out double cx, out double cy, out double cw, out double ch)
    {
        cx = cy = cw = ch = 0;
        // Clips to the screen intersection. Both the screen and the visible part must be at least
        // 24 pixels on each side; on false all outputs are zero.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) ||
            !double.IsFinite(screenWidth) || !double.IsFinite(screenHeight) ||
            screenWidth < 24 || screenHeight < 24) return false;
        double rx = Math.Max(0, x), ry = Math.Max(0, y);
        double rr = Math.Min(screenWidth, x + width), rb = Math.Min(screenHeight, y + height);
        cw = rr - rx;
        ch = rb - ry;
        if (cw < 24 || ch < 24) return false;
        cx = rx; cy = ry;
        return Fits(cx, cy, cw, ch, screenWidth, screenHeight);
    }

    /// <summary>
    /// Frosted wallpaper brush aligned to the element, using the configured blur.
    /// Returns null when no brush is available.
    /// </summary>
    public static ImageBrush? GetBrushFor(FrameworkElement element, double blurRadius = 42.0)
    {
        // Passing null makes GetBrushForCore read the configured blur from settings.
        var brush = GetBrushForCore(element, null);
        return brush;
    }

    /// <summary>
    /// Panel-stack frosted brush aligned to the element, using the given blur radius.
    /// </summary>
    public static ImageBrush? GetPanelBrushFor(FrameworkElement element, double blurRadius) =>
        GetBrushForCore(element, blurRadius);

    /// <summary>
    /// trackDynamic false yields a one-off sample without registering the element for live video
    /// frames.
    /// </summary>
    internal static ImageBrush? SamplePanelBrushFor(FrameworkElement element, double blurRadius) =>
        GetBrushForCore(element, blurRadius, false);

    private static ImageBrush? GetBrushForCore(FrameworkElement element, double? panelRadius, bool trackDynamic = true)
    {
        // Must be called on the element's dispatcher thread; VerifyAccess throws otherwise.
        element.Dispatcher.VerifyAccess();
        if (!element.IsVisible || element.ActualWidth < 4 || element.ActualHeight < 4 ||
            PresentationSource.FromVisual(element) is null) return null;
        // Anything not hosted in a Window is treated as a popup, and only popups may be clipped to
        // the visible part of the screen.
        bool popupPresentation = PresentationSource.FromVisual(element)?.RootVisual is not Window;
        try
        {
            double effective = panelRadius ??
                GlassParameters.Read((System.Windows.Application.Current as App)?.Settings ??
                    new AppSettings()).Blur;
            if (!double.IsFinite(effective) || effective < 0) { if (trackDynamic) DynamicWallpaperGlassService.UntrackElement(element); return null; }
            var screen = DynamicWallpaperGlassService.ScreenAt(element);
            if (DynamicWallpaperGlassService.IsVideo(screen))
            {
                // Zero blur on a video screen yields no brush, while the static path continues
                // with a zero radius.
                if (effective <= 0) { if (trackDynamic) DynamicWallpaperGlassService.UntrackElement(element); return null; }
                double dpi = VisualTreeHelper.GetDpi(element).DpiScaleX;
                var window = Window.GetWindow(element);
                var videoFrame = DynamicWallpaperGlassService.GetFrame(screen, effective, dpi, window, trackDynamic ? element : null);
                if (videoFrame == null) return null;
                // Dynamic frames are whole-screen CSS-pixel textures. Project the live
                // window rectangle directly: compositor motion needs no resize request
                // and the screen-relative viewbox is identical across monitors.
                var videoOrigin = element.PointToScreen(default);
                var videoEnd = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
                double vx = videoOrigin.X - screen.Bounds.X, vy = videoOrigin.Y - screen.Bounds.Y;
                double vw = videoEnd.X - videoOrigin.X, vh = videoEnd.Y - videoOrigin.Y;
                if (popupPresentation && !Fits(vx, vy, vw, vh, screen.Bounds.Width, screen.Bounds.Height))
                    TryClipPopupRect(vx, vy, vw, vh, screen.Bounds.Width, screen.Bounds.Height, out vx, out vy, out vw, out vh);
                var videoBrush = AlignedBrush(videoFrame, vx, vy, vw, vh,
                    screen.Bounds.Width, screen.Bounds.Height, freeze: false);
                if (videoBrush != null && trackDynamic) DynamicWallpaperGlassService.TrackBrush(
                    screen, effective, dpi, videoBrush, window, element);
                return videoBrush;
            }
            // The static path untracks the element, so one that was previously on a video screen
            // stops receiving live frames.
            if (trackDynamic) DynamicWallpaperGlassService.UntrackElement(element);
            var bounds = GlassScreenGeometry.PrimaryBounds();
            // A wallpaper spanning multiple monitors makes primary-screen
            // arithmetic wrong here (negative/overflowing crops).
            if (bounds.Width < 4 || bounds.Height < 4 || bounds.X != 0 || bounds.Y != 0) return null;
            var origin = element.PointToScreen(default);
            var end = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            // Top-right corner: on a plain transform it shares origin.Y and end.X. A difference of
            // more than 2 pixels means the transform is transposed.
            var widthPoint = element.PointToScreen(new Point(element.ActualWidth, 0));
            // Frozen Win11 context menus can cross PresentationSource transforms,
            // producing impossible inverse transposes of their top/right edges.
            // Reject only that implausible transform; valid output-scaled DPI is kept.
            if (Math.Abs(widthPoint.Y - origin.Y) > 2 || Math.Abs(widthPoint.X - end.X) > 2) return null;
            double x = origin.X, y = origin.Y, w = end.X - origin.X, h = end.Y - origin.Y;
            // Physical-pixel rounding and grid snapping can overhang a valid window
            // origin by sub-pixel amounts. Make such a view exact instead of
            // falsely discarding its frozen glass background.
            if (x is < 0 and >= -2) { w += x; x = 0; }
            if (y is < 0 and >= -2) { h += y; y = 0; }
            if (x + w > bounds.Width && x + w <= bounds.Width + 2) w = bounds.Width - x;
            if (y + h > bounds.Height && y + h <= bounds.Height + 2) h = bounds.Height - y;
            if (!Fits(x, y, w, h, bounds.Width, bounds.Height))
            {
                // Transient-ownership popups (context menus) can be legitimately
                // positioned off-screen by the shell. Clip just the visible part.
                if (!popupPresentation || !TryClipPopupRect(x, y, w, h, bounds.Width, bounds.Height, out x, out y, out w, out h)) return null;
            }
            double blurR = GlassBlurResponse.EffectiveRadius(
                panelRadius ?? GlassParameters.Read((System.Windows.Application.Current as App)?.Settings ?? new AppSettings()).Blur);
            // Blur kernel radius is in physical pixels; scale the dip blur radius
            // so it is proportional on every dpi (dpi 1.0 is unchanged).
            double dpiScale = VisualTreeHelper.GetDpi(element).DpiScaleX;
            blurR *= dpiScale;
            // Snapped to the same generation the background wash asks for, so the
            // toolbar always finds a cache hit instead of requesting its own
            // private decode variant of a slider value.
            var request = Geometry(bounds.Width, bounds.Height, blurR);
            var bitmap = request == null ? null : GetOrRequest(request);
            if (bitmap == null) return null;

            return AlignedBrush(bitmap, x, y, w, h, bounds.Width, bounds.Height);
        }
        catch (InvalidOperationException) { return null; } // transient composition disconnect
    }

    /// <summary>
    /// Viewbox in fractions of the screen. Example: x 192, width 480 on a 1920-wide screen gives
    /// 0.1 and 0.25.
    /// </summary>
    internal static ImageBrush? AlignedBrush(BitmapSource bitmap, double x, double y, double w, double h,
        double screenWidth, double screenHeight, bool freeze = true)
    {
        // Snap sub-pixel overhangs in the final physical rect (also for dips
        // geometry that skipped the physical snap above) …
        if (x is < 0 and >= -2) { w += x; x = 0; }
        if (y is < 0 and >= -2) { h += y; y = 0; }
        if (x + w > screenWidth && x + w <= screenWidth + 2) w = screenWidth - x;
        if (y + h > screenHeight && y + h <= screenHeight + 2) h = screenHeight - y;
        // … through the SAME validation as every other brush path.
        if (!Fits(x, y, w, h, screenWidth, screenHeight)) return null;
        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new System.Windows.Rect(x / screenWidth, y / screenHeight, w / screenWidth, h / screenHeight)
        };
        if (freeze) brush.Freeze();
        return brush;
    }

    private static AtriumBackdrop? _backdrop;
    private static Rectangle _backdropScreenBounds;
    private static int _backdropGeneration = -1;
    private static bool _backdropLoading, _backdropFailed;

    /// <summary>
    /// Crisp decoded wallpaper (no blur) for the popup backdrop. Returns false while
    /// no decoded backdrop for the current screen bounds is available yet.
    /// </summary>
    internal static bool TryGetBackdrop(out AtriumBackdrop? backdrop, out Rectangle screenBounds)
    {
        // Wallpaper pixels are taken relative to the PRIMARY screen, so an origin
        // on any other monitor would sample the wrong region. Refuse instead of
        // guessing.
        screenBounds = GlassScreenGeometry.PrimaryBounds();
        if (screenBounds.Width < 4 || screenBounds.Height < 4 || screenBounds.X != 0 || screenBounds.Y != 0) { backdrop = null; return false; }
        // Dynamic video wallpapers have no static backdrop.
        if (DisplayScreen.PrimaryScreen is { } dynamicScreen && DynamicWallpaperGlassService.IsVideo(dynamicScreen))
        { backdrop = null; return false; }
        lock (Gate)
        {
            // Fresh hit only when both the generation and the screen bounds match.
            if (_backdrop != null && _backdropGeneration == _generation && _backdropScreenBounds == screenBounds)
            { backdrop = _backdrop; return true; }
            // One loader at a time; a failed load is not retried until Invalidate clears the flag.
            // The generation and bounds are captured so the worker's result can be matched later.
            if (!_backdropFailed && !_backdropLoading)
            {
                _backdropLoading = true;
                int gen = _generation;
                var bounds = screenBounds;
                Task.Run(() => LoadBackdropWorker(gen, bounds));
            }
            // While reloading, a backdrop from an older generation with the same bounds is still
            // served.
            if (_backdrop != null && _backdropScreenBounds == screenBounds)
            { backdrop = _backdrop; return true; }
            backdrop = null;
            return false;
        }
    }

    internal static AtriumBackdrop? BuildBackdropFromStream(Stream stream, int style, int width, int height,
        int physicalWidth, int physicalHeight, Color background, Rectangle? virtualScreen = null, Rectangle? primaryScreen = null)
    {
        if (width is < 4 or > 2048 || height is < 4 or > 2048 || physicalWidth < 4 || physicalHeight < 4 ||
            style is not (0 or 2 or 6 or 10 or 22)) return null;
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0) return null;
        var source = decoder.Frames[0];
        int sw0 = source.PixelWidth, sh0 = source.PixelHeight;
        if (!CanDecodeSource(sw0, sh0)) return null;
        stream.Position = 0;
        var peek = new BitmapImage();
        peek.BeginInit();
        peek.CacheOption = BitmapCacheOption.OnLoad;
        peek.StreamSource = stream;
        // Decoded up to 960 pixels on the long side because this backdrop is not blurred.
        if (sw0 >= sh0) peek.DecodePixelWidth = Math.Min(960, sw0);
        else peek.DecodePixelHeight = Math.Min(960, sh0);
        peek.EndInit();
        peek.Freeze();
        var converted = new FormatConvertedBitmap(peek, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        int sw = converted.PixelWidth, sh = converted.PixelHeight;
        var src = new byte[sw * sh * 4];
        converted.CopyPixels(src, sw * 4, 0);
        var pixels = new byte[width * height * 4];
        // geometry: same as the framed render path
        double scale = style == 6 ? Math.Min((double)width / sw0, (double)height / sh0) : Math.Max((double)width / sw0, (double)height / sh0);
        double dw = sw0 * scale, dh = sh0 * scale;
        if (style == 2) { dw = width; dh = height; }
        if (style == 0) { dw = sw0 * width / (double)physicalWidth; dh = sh0 * height / (double)physicalHeight; }
        double left = (width - dw) / 2, top = (height - dh) / 2;
        if (style == 22 && virtualScreen is { Width: > 0, Height: > 0 } && primaryScreen is { Width: > 0, Height: > 0 })
        {
            double toPreview = (double)width / physicalWidth;
            double toPreviewY = (double)height / physicalHeight;
            double virtualW = virtualScreen.Value.Width * toPreview;
            double virtualH = virtualScreen.Value.Height * toPreviewY;
            scale = Math.Max(virtualW / sw0, virtualH / sh0);
            dw = sw0 * scale; dh = sh0 * scale;
            left = (virtualW - dw) / 2 - (primaryScreen.Value.X - virtualScreen.Value.X) * toPreview;
            top = (virtualH - dh) / 2 - (primaryScreen.Value.Y - virtualScreen.Value.Y) * toPreviewY;
        }
        // parallel crisp composite (background wash + fit mapping)
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            int row = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int o = row + x * 4;
                // PopupRoot can be larger than the wallpaper's aspect mapping; out-of-image
                // pixels get Windows' solid wallpaper color, not the adjacent image edge.
                if (x < left || y < top || x >= left + dw || y >= top + dh) { pixels[o] = background.B; pixels[o + 1] = background.G; pixels[o + 2] = background.R; pixels[o + 3] = 255; continue; }
                int sx = Math.Clamp((int)((x - left) / dw * sw), 0, sw - 1), sy = Math.Clamp((int)((y - top) / dh * sh), 0, sh - 1);
                int si = (sy * sw + sx) * 4, alpha = src[si + 3];
                pixels[o] = (byte)((src[si] * alpha + background.B * (255 - alpha)) / 255);
                pixels[o + 1] = (byte)((src[si + 1] * alpha + background.G * (255 - alpha)) / 255);
                pixels[o + 2] = (byte)((src[si + 2] * alpha + background.R * (255 - alpha)) / 255);
                pixels[o + 3] = 255;
            }
        });
        WallpaperAmbience.Accept(pixels);
        return AtriumBackdrop.FromBgra(pixels, width, height, false);
    }
}
