using System.IO;
using System.Windows.Media;
using Microsoft.Win32;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Rectangle = System.Drawing.Rectangle;

namespace SydaFen.Services;

public static partial class WallpaperGlassService
{
    /// <summary>
    /// Long side of the crisp popup backdrop, matching the 960-pixel decode of
    /// BuildBackdropFromStream.
    /// </summary>
    private const int BackdropLongSide = 960;

    /// <summary>
    /// The render loop: takes the newest pending request, renders it off the UI thread and puts the
    /// frame at the front of the cache (evicting from the back past CacheBudgetBytes), until no
    /// request is pending. A null render marks that request failed; an exception marks the whole
    /// generation failed until Invalidate.
    /// </summary>
    private static void Work()
    {
        while (true)
        {
            Request request;
            lock (Gate)
            {
                if (_pending is null) { _running = false; _current = null; return; }
                request = _pending;
                _pending = null;
                _current = request;
            }
            BitmapSourceResult result;
            try { result = new(ReadAndRender(request), false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                or InvalidOperationException or ArgumentException or OverflowException or OutOfMemoryException
                or System.Runtime.InteropServices.ExternalException)
            {
                result = new(null, true);
            }
            lock (Gate)
            {
                _current = null;
                if (result.Bitmap is { } bitmap)
                {
                    long bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
                    Cache.AddFirst(new Entry(request, bitmap, bytes));
                    _cacheBytes += bytes;
                    while (_cacheBytes > CacheBudgetBytes && Cache.Count > 1 && Cache.Last is not null)
                    {
                        _cacheBytes -= Cache.Last.Value.Bytes;
                        Cache.RemoveLast();
                    }
                    LastStatus = "ready";
                }
                else if (request.Generation == _generation)
                {
                    if (result.Threw) _generationFailed = true;
                    else Failed.Add(request);
                    if (LastStatus != "source-dimensions-unsupported") LastStatus = "unavailable";
                }
            }
            if (result.Bitmap is not null) Notify();
        }
    }

    private readonly record struct BitmapSourceResult(System.Windows.Media.Imaging.BitmapSource? Bitmap, bool Threw);

    /// <summary>
    /// Decodes the current system wallpaper into the crisp backdrop for the given primary-screen
    /// bounds. A result from an older generation is still kept as the fallback TryGetBackdrop
    /// serves while it reloads; a failure of the current generation is not retried until
    /// Invalidate.
    /// </summary>
    private static void LoadBackdropWorker(int generation, Rectangle bounds)
    {
        AtriumBackdrop? backdrop = null;
        try { backdrop = ReadBackdrop(bounds); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
            or InvalidOperationException or ArgumentException or OverflowException or OutOfMemoryException
            or System.Runtime.InteropServices.ExternalException)
        {
            backdrop = null;
        }
        lock (Gate)
        {
            _backdropLoading = false;
            if (backdrop is null)
            {
                if (generation == _generation) _backdropFailed = true;
            }
            else
            {
                _backdrop = backdrop;
                _backdropScreenBounds = bounds;
                _backdropGeneration = generation;
            }
        }
        if (backdrop is not null) Notify();
    }

    private static AtriumBackdrop? ReadBackdrop(Rectangle bounds)
    {
        string? path = ReadWallpaperSource(out int style, out Color bg);
        if (path is null) return null;
        double scale = Math.Min(1d, BackdropLongSide / (double)Math.Max(bounds.Width, bounds.Height));
        int width = Math.Max(4, (int)Math.Round(bounds.Width * scale));
        int height = Math.Max(4, (int)Math.Round(bounds.Height * scale));
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var virtualScreen = style == 22 ? GlassScreenGeometry.VirtualBounds() : (Rectangle?)null;
        var primaryScreen = style == 22 ? bounds : (Rectangle?)null;
        return BuildBackdropFromStream(file, style, width, height, bounds.Width, bounds.Height, bg, virtualScreen, primaryScreen);
    }
}
