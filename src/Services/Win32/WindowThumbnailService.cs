/*
 * Makes small frozen WPF thumbnails of other top-level windows: each window is rendered into an
 * offscreen GDI bitmap and its visible region is scaled down, with two per-window caches in front
 * of that work. Capture first checks the hot cache, which serves only frames younger than HotTtl.
 * It then relies on the cold cache, which keeps each window's last good frame at any age and is
 * what minimized windows and failed captures get. CaptureCore does the GDI work under one lock,
 * while the concurrent caches are read without it.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CDrawing = System.Drawing;

namespace SydaFen.Services.Win32
{
    public static class WindowThumbnailService
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
            IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out NativeMethods.RECT pvAttribute, int cbAttribute);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr ho);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr hdc, int mode);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr lppt);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest,
            IntPtr hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool GdiFlush();

        /// <summary>
        /// PrintWindow flag asking for the full rendered content; CaptureCore retries with no flags
        /// if this call fails.
        /// </summary>
        private const uint PW_RENDERFULLCONTENT = 0x00000002;
        /// <summary>
        /// Attribute index for the window's visible frame bounds, which can be smaller than
        /// GetWindowRect's rectangle; used for both the aspect ratio and the crop.
        /// </summary>
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const uint SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Recent frames with their capture time; Capture serves an entry only while it is younger
        /// than HotTtl, but PeekCached returns it at any age.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, (ImageSource Frame, DateTime At)> _hot = new();
        /// <summary>
        /// Last successful frame per window with no timestamp; it outlives the hot TTL and is what
        /// minimized windows and failed captures return.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, ImageSource> _cold = new();
        /// <summary>
        /// Serializes CaptureCore so only one offscreen GDI capture runs at a time; the cache
        /// dictionaries are not guarded by it.
        /// </summary>
        private static readonly object _captureLock = new();
        /// <summary>
        /// Limits enforced by TrimStale, which runs only after a successful capture pushes a cache
        /// past them.
        /// </summary>
        private const int MaxHotEntries = 12;
        private const int MaxColdEntries = 16;

        /// <summary>
        /// With the 900 ms default, repeated Capture calls for the same window within that span
        /// reuse one frame instead of printing the window again.
        /// </summary>
        public static TimeSpan HotTtl { get; set; } = TimeSpan.FromMilliseconds(900);

        /// <summary>
        /// Returns any cached frame without capturing or checking its age, preferring the hot frame
        /// over the cold one; a zero handle gives null.
        /// </summary>
        public static ImageSource? PeekCached(nint hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }

            if (_hot.TryGetValue(hwnd, out var hot))
            {
                return hot.Frame;
            }

            return _cold.TryGetValue(hwnd, out var cold) ? cold : null;
        }

        /// <summary>
        /// Takes width over height from the first source whose sides both exceed 10 pixels: the DWM
        /// visible bounds, then the outer window rectangle, or for a minimized window its restored
        /// size from the placement. A zero, destroyed or too-small window falls back to the cached
        /// thumbnail's size and finally to 1.6. For example, visible bounds of 1280 by 800 give
        /// 1.6.
        /// </summary>
        public static double GetWindowAspectRatio(nint hwnd)
        {
            if (hwnd != IntPtr.Zero && NativeMethods.IsWindow(hwnd))
            {
                if (!NativeMethods.IsIconic(hwnd))
                {
                    NativeMethods.RECT visible;
                    if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out visible, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>()) == 0 &&
                        visible.Width > 10 && visible.Height > 10)
                    {
                        return visible.Width / (double)visible.Height;
                    }

                    NativeMethods.RECT outer;
                    if (NativeMethods.GetWindowRect(hwnd, out outer) && outer.Width > 10 && outer.Height > 10)
                    {
                        return outer.Width / (double)outer.Height;
                    }
                }
                else
                {
                    // length must hold the struct size before GetWindowPlacement fills it.
                    var placement = new WINDOWPLACEMENT
                    {
                        length = System.Runtime.InteropServices.Marshal.SizeOf<WINDOWPLACEMENT>()
                    };
                    if (GetWindowPlacement(hwnd, ref placement))
                    {
                        int width = placement.rcNormalPosition.Width;
                        int height = placement.rcNormalPosition.Height;
                        if (width > 10 && height > 10)
                        {
                            return width / (double)height;
                        }
                    }
                }
            }

            var cached = PeekCached(hwnd);
            // The cached frame's WPF size is used, so this ratio reflects the last thumbnail's
            // cropped and scaled shape.
            if (cached != null && cached.Width > 1 && cached.Height > 1)
            {
                return cached.Width / cached.Height;
            }

            return 1.6;
        }

        /// <summary>
        /// Returns a thumbnail no larger than 1.5 times the target, or null when the handle is zero
        /// or not a window. After that check, every failure, including exceptions, returns the cold
        /// frame through Fallback.
        /// </summary>
        public static ImageSource? Capture(nint hwnd, int targetWidth = 232, int targetHeight = 140)
        {
            if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd))
            {
                return null;
            }

            // DateTime.Now is compared with the stored capture time; with the default TTL a frame
            // taken 500 ms ago is returned as is.
            if (_hot.TryGetValue(hwnd, out var hot) && DateTime.Now - hot.At < HotTtl)
            {
                return hot.Frame;
            }

            // No capture is attempted for a minimized window; only its last cold frame, if any, is
            // returned.
            if (NativeMethods.IsIconic(hwnd))
            {
                return _cold.TryGetValue(hwnd, out var minimized) ? minimized : null;
            }

            try
            {
                NativeMethods.RECT outer;
                if (!NativeMethods.GetWindowRect(hwnd, out outer))
                {
                    return Fallback(hwnd);
                }

                int width = outer.Width;
                int height = outer.Height;
                if (width <= 10 || height <= 10)
                {
                    return Fallback(hwnd);
                }

                // The crop starts as the whole window bitmap and is narrowed below when DWM
                // reports usable visible bounds.
                var crop = new Rectangle(0, 0, width, height);
                NativeMethods.RECT vis;
                if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out vis, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.RECT>()) == 0 &&
                    vis.Width > 10 && vis.Height > 10)
                {
                    // Visible bounds become offsets inside the window rectangle, clamped to it.
                    // Example: an outer rectangle at (100,50) sized 1000 by 700 and visible bounds
                    // (107,50)-(1093,743) give left 7, top 0, right 993, bottom 693, so the crop
                    // is 986 by 693 starting at (7,0).
                    int left = Math.Max(0, vis.Left - outer.Left);
                    int top = Math.Max(0, vis.Top - outer.Top);
                    int right = Math.Min(width, vis.Right - outer.Left);
                    int bottom = Math.Min(height, vis.Bottom - outer.Top);
                    // A crop of 10 pixels or less on either side is discarded and the full window
                    // is kept.
                    if (right - left > 10 && bottom - top > 10)
                    {
                        crop = new Rectangle(left, top, right - left, bottom - top);
                    }
                }

                ImageSource? thumb;
                lock (_captureLock)
                {
                    thumb = CaptureCore(hwnd, width, height, crop, targetWidth, targetHeight);
                }

                if (thumb == null)
                {
                    return Fallback(hwnd);
                }

                // Both caches get the same frame; the hot entry also carries the time used for the
                // TTL and for age-based trimming.
                _hot[hwnd] = (thumb, DateTime.Now);
                _cold[hwnd] = thumb;
                TrimCaches();
                return thumb;
            }
            catch
            {
                return Fallback(hwnd);
            }
        }

        /// <summary>
        /// Same as Capture, under another name.
        /// </summary>
        public static ImageSource? GetWindowThumbnail(nint hwnd, int targetWidth = 232, int targetHeight = 140) =>
            Capture(hwnd, targetWidth, targetHeight);

        /// <summary>
        /// Drops both cached frames for one window so later calls cannot return them.
        /// </summary>
        public static void Forget(nint hwnd)
        {
            _hot.TryRemove(hwnd, out _);
            _cold.TryRemove(hwnd, out _);
        }

        public static void Clear()
        {
            _hot.Clear();
            _cold.Clear();
        }

        /// <summary>
        /// Returns the cold frame or null; Capture uses it on each failure path after the handle
        /// check.
        /// </summary>
        private static ImageSource? Fallback(nint hwnd) =>
            _cold.TryGetValue(hwnd, out var cold) ? cold : null;

        /// <summary>
        /// Creates a memory DC with a 32-bit DIB section selected into it. It returns the DC, the
        /// DIB, the previously selected bitmap (needed to restore it before deletion) and the pixel
        /// pointer. On failure it frees what it made and returns an all-zero tuple, so callers test
        /// Dc.
        /// </summary>
        private static (IntPtr Dc, IntPtr Bitmap, IntPtr OldBitmap, IntPtr Pixels) CreateTopDownDib(IntPtr refDc, int width, int height)
        {
            // The negative height makes the DIB top-down, so memory starts with the top row, the
            // row order BitmapSource.Create reads.
            var bmi = new BITMAPINFO
            {
                biSize = System.Runtime.InteropServices.Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0
            };

            IntPtr dc = CreateCompatibleDC(refDc);
            if (dc == IntPtr.Zero)
            {
                return default;
            }

            IntPtr bitmap = CreateDIBSection(refDc, ref bmi, 0, out var pixels, IntPtr.Zero, 0);
            if (bitmap == IntPtr.Zero || pixels == IntPtr.Zero)
            {
                if (bitmap != IntPtr.Zero)
                {
                    DeleteObject(bitmap);
                }

                DeleteDC(dc);
                return default;
            }

            IntPtr old = SelectObject(dc, bitmap);
            return (dc, bitmap, old, pixels);
        }

        /// <summary>
        /// Selects the original bitmap back into the DC before deleting the DC, so the DIB is no
        /// longer selected when DeleteObject runs. Zero handles are skipped, so the all-zero tuple
        /// from a failed create passes through harmlessly.
        /// </summary>
        private static void FreeTopDownDib((IntPtr Dc, IntPtr Bitmap, IntPtr OldBitmap, IntPtr Pixels) dib)
        {
            if (dib.Dc != IntPtr.Zero)
            {
                if (dib.OldBitmap != IntPtr.Zero)
                {
                    SelectObject(dib.Dc, dib.OldBitmap);
                }

                DeleteDC(dib.Dc);
            }

            if (dib.Bitmap != IntPtr.Zero)
            {
                DeleteObject(dib.Bitmap);
            }
        }

        /// <summary>
        /// Renders the window into a full-size DIB, scales the crop region into a smaller DIB and
        /// wraps those pixels as a frozen BitmapSource, returning null on any GDI failure. The
        /// outer finally frees the full DIB and the screen DC on every path; the inner one frees
        /// the small DIB.
        /// </summary>
        private static ImageSource? CaptureCore(
            IntPtr hwnd,
            int winWidth,
            int winHeight,
            Rectangle cropRect,
            int targetWidth,
            int targetHeight)
        {
            // The screen DC only serves as the reference for creating compatible DCs and DIB
            // sections.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
            {
                return null;
            }

            var full = CreateTopDownDib(screenDc, winWidth, winHeight);
            if (full.Dc == IntPtr.Zero)
            {
                // Released here because the try whose finally would release it has not been
                // entered yet.
                ReleaseDC(IntPtr.Zero, screenDc);
                return null;
            }

            try
            {
                // Three attempts, each only if the previous failed: PrintWindow with full content,
                // plain PrintWindow, then a BitBlt copy from the window DC.
                bool ok = PrintWindow(hwnd, full.Dc, PW_RENDERFULLCONTENT);
                if (!ok)
                {
                    ok = PrintWindow(hwnd, full.Dc, 0);
                }

                if (!ok)
                {
                    IntPtr windowDc = GetWindowDC(hwnd);
                    if (windowDc != IntPtr.Zero)
                    {
                        ok = BitBlt(full.Dc, 0, 0, winWidth, winHeight, windowDc, 0, 0, SRCCOPY);
                        ReleaseDC(hwnd, windowDc);
                    }
                }

                if (!ok)
                {
                    return null;
                }

                // The output fits within 1.5 times the target, capped at 360 by 220, and keeps the
                // crop's aspect. Defaults give a 348 by 210 box; a 986 by 693 crop first gets
                // width 348 and height 245, which exceeds 210, so height becomes 210 and width
                // round(986 * 210 / 693) = 299.
                int outMaxW = Math.Min((int)Math.Round(targetWidth * 1.5), 360);
                int outMaxH = Math.Min((int)Math.Round(targetHeight * 1.5), 220);
                int outW = outMaxW;
                int outH = (int)Math.Round(cropRect.Height * (double)outW / cropRect.Width);
                if (outH > outMaxH)
                {
                    outH = outMaxH;
                    outW = (int)Math.Round(cropRect.Width * (double)outH / cropRect.Height);
                }

                // Neither side goes below 16, so very thin crops can come out with a slightly
                // different aspect.
                outW = Math.Max(16, outW);
                outH = Math.Max(16, outH);

                var small = CreateTopDownDib(screenDc, outW, outH);
                if (small.Dc == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    // Sets the stretch mode and brush origin on the destination DC before
                    // StretchBlt scales the crop down.
                    SetStretchBltMode(small.Dc, 4);
                    SetBrushOrgEx(small.Dc, 0, 0, IntPtr.Zero);
                    if (!StretchBlt(small.Dc, 0, 0, outW, outH,
                        full.Dc, cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height, SRCCOPY))
                    {
                        return null;
                    }

                    // Completes queued GDI drawing so the StretchBlt result is in the DIB memory
                    // before its pixels are read.
                    GdiFlush();

                    // Four bytes per pixel with no row padding, matching the 32-bit DIB; Bgr32
                    // ignores the fourth byte.
                    int stride = outW * 4;
                    var bitmap = BitmapSource.Create(
                        outW,
                        outH,
                        96,
                        96,
                        System.Windows.Media.PixelFormats.Bgr32,
                        null,
                        small.Pixels,
                        stride * outH,
                        stride);
                    // Frozen so threads other than the creating one can use the image, including
                    // callers that read it from the caches.
                    bitmap.Freeze();
                    return bitmap;
                }
                finally
                {
                    FreeTopDownDib(small);
                }
            }
            finally
            {
                FreeTopDownDib(full);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        /// <summary>
        /// Removes hot entries whose window is gone or that are older than two minutes, then the
        /// oldest by capture time beyond 12. It then removes cold entries whose window is gone,
        /// then enough others to get down to 16.
        /// </summary>
        public static void TrimStale()
        {
            var now = DateTime.Now;
            foreach (var entry in _hot)
            {
                if (!NativeMethods.IsWindow(entry.Key) || now - entry.Value.At > TimeSpan.FromMinutes(2))
                {
                    _hot.TryRemove(entry.Key, out _);
                }
            }

            if (_hot.Count > MaxHotEntries)
            {
                // For example, with 15 hot entries the 3 with the earliest timestamps are removed.
                var excess = _hot.OrderBy(x => x.Value.At).Take(_hot.Count - MaxHotEntries);
                foreach (var item in excess)
                {
                    _hot.TryRemove(item.Key, out _);
                }
            }

            foreach (var key in _cold.Keys)
            {
                if (!NativeMethods.IsWindow(key))
                {
                    _cold.TryRemove(key, out _);
                }
            }

            if (_cold.Count > MaxColdEntries)
            {
                int extra = _cold.Count - MaxColdEntries;
                // Cold entries have no timestamp, so the extras are the first keys in the
                // dictionary's enumeration order, not the oldest; ToList fixes that set before
                // removal starts.
                foreach (var key in _cold.Keys.Take(extra).ToList())
                {
                    _cold.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Runs the full trim only when a cache is over its limit, so most captures skip the
        /// IsWindow checks.
        /// </summary>
        private static void TrimCaches()
        {
            if (_hot.Count > MaxHotEntries || _cold.Count > MaxColdEntries)
            {
                TrimStale();
            }
        }

        /// <summary>
        /// Header fields followed by one color-table slot; biSize is set from BITMAPINFOHEADER, the
        /// header alone.
        /// </summary>
        private struct BITMAPINFO
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
            public uint bmiColors;
        }

        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        /// <summary>
        /// Buffer for GetWindowPlacement; only rcNormalPosition is read, as the restored size of a
        /// minimized window.
        /// </summary>
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public NativeMethods.POINT ptMinPosition;
            public NativeMethods.POINT ptMaxPosition;
            public NativeMethods.RECT rcNormalPosition;
        }

    }
}
