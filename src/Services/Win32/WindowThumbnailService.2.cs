using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Win32;

/// <summary>
/// Captures live window thumbnails for cmd+tab switcher.
///
/// Each capture synchronously renders + decodes + **freezes** a fresh
/// BitmapImage. Because the captured bitmap is frozen and immutable,
/// WPF can safely reference the same instance across multiple Image
/// elements without rebinding.
///
/// Snapshots are cached briefly so live repaint does not have to rebuild
/// PNG streams on every frame. A small cold cache remains for minimized
/// windows, whose last visible thumbnail is still useful.
/// </summary>
public static class WindowThumbnailService
{
    // PW_RENDERFULLCONTENT captures DWM-composited content (improves thumbnails
    // of GPU-accelerated apps).
    private const uint PW_RENDERFULLCONTENT = 0x00000002;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint SRCCOPY = 0x00CC0020;

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindowDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
        IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute,
        out NativeMethods.RECT pvAttribute, int cbAttribute);

    private static readonly ConcurrentDictionary<IntPtr, (ImageSource Image, DateTime CapturedAt)> _hot = new();
    private static readonly ConcurrentDictionary<IntPtr, ImageSource> _cold = new();
    private static readonly object _captureLock = new();
    public static TimeSpan HotTtl { get; set; } = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// Cached-only lookup; cross-thread safe. Returns null if the window
    /// hasn't been captured yet — caller can kick a fresh capture.
    /// </summary>
    public static ImageSource? PeekCached(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        if (_hot.TryGetValue(hwnd, out var hot)) return hot.Image;
        return _cold.TryGetValue(hwnd, out var cold) ? cold : null;
    }

    /// <summary>
    /// Blocking capture on the calling thread (must be UI thread because
    /// the returned BitmapImage has UI thread affinity until Freeze()).
    /// Falls back to the last cached image when the live render fails
    /// (e.g. minimized window).
    /// </summary>
    public static ImageSource? Capture(IntPtr hwnd, int targetWidth = 232, int targetHeight = 140)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return null;
        // Within HotTtl (900 ms by default) the same frozen image is returned, so repeated
        // repaints do not re-render the window.
        if (_hot.TryGetValue(hwnd, out var hot) && DateTime.Now - hot.CapturedAt < HotTtl)
        {
            return hot.Image;
        }

        // Minimized windows cannot be live-rendered. Keep their last good
        // pictorial thumbnail instead of falling back to app.ico.
        if (NativeMethods.IsIconic(hwnd))
            return _cold.TryGetValue(hwnd, out var cold) ? cold : null;

        try
        {
            // Prefer the DWM extended frame bounds so we don't include invisible
            // resize borders. Fall back to GetWindowRect when DWM is unavailable.
            NativeMethods.RECT rect;
            var hr = DwmGetWindowAttribute(
                hwnd,
                DWMWA_EXTENDED_FRAME_BOUNDS,
                out rect,
                Marshal.SizeOf<NativeMethods.RECT>());
            // Sizes of 10 px or less from DWM are treated as unusable and the plain window rect is
            // tried instead.
            if (hr != 0 || (rect.Right - rect.Left) <= 10)
            {
                if (!NativeMethods.GetWindowRect(hwnd, out rect)) return Fallback(hwnd);
            }

            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            if (width <= 10 || height <= 10) return Fallback(hwnd);

            ImageSource? result;
            // One capture at a time; concurrent callers wait rather than rendering in parallel.
            lock (_captureLock)
            {
                result = CaptureCore(hwnd, width, height, targetWidth, targetHeight);
            }
            if (result is null) return Fallback(hwnd);
            // A good capture updates both caches, so the cold copy is always the latest successful
            // image for minimized-window fallback.
            _hot[hwnd] = (result, DateTime.Now);
            _cold[hwnd] = result;
            TrimCaches();
            return result;
        }
        catch
        {
            return Fallback(hwnd);
        }
    }

    public static ImageSource? GetWindowThumbnail(IntPtr hwnd, int targetWidth = 232, int targetHeight = 140)
        => Capture(hwnd, targetWidth, targetHeight);

    public static void Forget(IntPtr hwnd)
    {
        _hot.TryRemove(hwnd, out _);
        _cold.TryRemove(hwnd, out _);
    }

    public static void Clear()
    {
        _hot.Clear();
        _cold.Clear();
    }

    private static ImageSource? Fallback(IntPtr hwnd)
    {
        return _cold.TryGetValue(hwnd, out var cold) ? cold : null;
    }

    private static ImageSource? CaptureCore(IntPtr hwnd, int width, int height, int targetWidth, int targetHeight)
    {
        using var fullSize = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(fullSize))
        {
            var hdc = g.GetHdc();
            bool ok;
            try
            {
                // Full-content rendering is tried first, then plain PrintWindow, then a BitBlt
                // from the window DC.
                ok = PrintWindow(hwnd, hdc, PW_RENDERFULLCONTENT);
                if (!ok)
                    ok = PrintWindow(hwnd, hdc, 0);
                if (!ok)
                {
                    var winDc = GetWindowDC(hwnd);
                    if (winDc != IntPtr.Zero)
                    {
                        ok = BitBlt(hdc, 0, 0, width, height, winDc, 0, 0, SRCCOPY);
                        ReleaseDC(hwnd, winDc);
                    }
                }
            }
            finally
            {
                g.ReleaseHdc(hdc);
            }

            if (!ok) return null;
        }

        // Downscale to a thumbnail size preserving aspect ratio.
        var maxW = Math.Min(targetWidth * 2, 640);
        // Thumbnails are rendered at twice the target size, capped at 640x400. Example 1920x1080
        // at defaults: width 464, height round(1080*464/1920)=261, within 280, so 464x261.
        var maxH = Math.Min(targetHeight * 2, 400);
        var thumbW = maxW;
        var thumbH = (int)Math.Round(height * (double)maxW / width);
        if (thumbH > maxH)
        {
            thumbH = maxH;
            thumbW = (int)Math.Round(width * (double)maxH / height);
        }
        // A floor of 16 px keeps very thin windows from producing a zero-sized bitmap.
        thumbW = Math.Max(16, thumbW);
        thumbH = Math.Max(16, thumbH);

        using var thumb = new System.Drawing.Bitmap(thumbW, thumbH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = System.Drawing.Graphics.FromImage(thumb))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(fullSize, 0, 0, thumbW, thumbH);
        }

        using var ms = new MemoryStream();
        thumb.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the PNG fully in EndInit, so the memory stream can be disposed when this
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        // Freeze so the same instance can be safely bound to multiple
        // Image elements without WPF tracking it for change events.
        bitmap.Freeze();
        return bitmap;
    }

    private static void TrimCaches()
    {
        // Trimming only starts past 64 hot or 96 cold entries; hot entries go when the window is
        // gone or older than two minutes, cold ones only when the window is gone.
        if (_hot.Count > 64)
        {
            foreach (var pair in _hot)
            {
                if (!NativeMethods.IsWindow(pair.Key) || DateTime.Now - pair.Value.CapturedAt > TimeSpan.FromMinutes(2))
                    _hot.TryRemove(pair.Key, out _);
            }
        }
        if (_cold.Count > 96)
        {
            foreach (var pair in _cold)
            {
                if (!NativeMethods.IsWindow(pair.Key))
                    _cold.TryRemove(pair.Key, out _);
            }
        }
    }
}
