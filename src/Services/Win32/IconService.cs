/*
 * Resolves WPF icon images for file paths, packaged-app entries under the shell apps folder and
 * live windows, and holds the results in a shared, size-limited cache. GetIconSource picks a
 * strategy from the kind of path and falls back to a second path if the first yields nothing.
 * Extract and GetIconForAumid gather several bitmaps from shell image lists, icon resources or
 * associated icons. PickSharpest crops each one to its visible pixels, keeps the largest and
 * scales it down to a 64-pixel edge. Every cache read and write goes through CacheLock, so callers
 * on any thread share one least-recently-used order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Models;

namespace SydaFen.Services.Win32;

internal static class IconService
{
    private static readonly Guid IidImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    // 图标缓存 LRU 上限；TrimCacheTarget 为主动收缩时保留的条目数。
    private const int MaxCachedIconEdge = 64;
    /// <summary>
    /// SetCached evicts from the least-recently-used end once the count passes this limit, so
    /// adding a 73rd key drops the oldest one.
    /// </summary>
    private const int MaxCacheEntries = 72;
    /// <summary>
    /// TrimCache shrinks the cache to this many of the most recently used entries.
    /// </summary>
    private const int TrimCacheTarget = 32;

    private static readonly object CacheLock = new();
    /// <summary>
    /// Maps a case-insensitive key to its LRU node and icon; the node must stay in CacheLru so that
    /// removing the node and removing the key stay paired.
    /// </summary>
    private static readonly Dictionary<string, (LinkedListNode<string> Node, ImageSource Icon)> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Most recently used keys sit at the front and eviction removes from the back; every node here
    /// has exactly one matching Cache entry.
    /// </summary>
    private static readonly LinkedList<string> CacheLru = new();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractAssociatedIconW(IntPtr hInst, System.Text.StringBuilder lpIconPath, ref ushort lpiIcon);

    /// <summary>
    /// Filled lazily by GetFallbackAppIcon; IsFallbackIcon compares against it by reference.
    /// </summary>
    private static ImageSource? _fallbackAppIcon;
    /// <summary>
    /// Filled by the first successful GetUacShieldIcon call; a failed attempt leaves it null, so
    /// the next call tries again.
    /// </summary>
    private static ImageSource? _uacShieldIcon;

    /// <summary>
    /// Extensions whose files carry embedded icon resources; only these are tried with
    /// PrivateExtractIcons in Extract.
    /// </summary>
    private static readonly HashSet<string> IconResourceExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".ico", ".cpl", ".scr", ".ocx", ".msc"
    };

    /// <summary>
    /// Reads the cache without loading anything; a hit still moves the entry to the front of the
    /// LRU order.
    /// </summary>
    internal static bool TryPeekCachedIcon(string path, out ImageSource? icon)
    {
        if (string.IsNullOrEmpty(path))
        {
            icon = null;
            return false;
        }

        return TryGetCached(path, out icon);
    }

    /// <summary>
    /// A stored null, such as the placeholder written by GetIconForAumid, still counts as a hit and
    /// returns true with a null icon.
    /// </summary>
    private static bool TryGetCached(string key, out ImageSource? icon)
    {
        lock (CacheLock)
        {
            if (Cache.TryGetValue(key, out var entry))
            {
                // Moves the hit to the front so that eviction spares recently read icons.
                CacheLru.Remove(entry.Node);
                CacheLru.AddFirst(entry.Node);
                icon = entry.Icon;
                return true;
            }
        }

        icon = null;
        return false;
    }

    private static void SetCached(string key, ImageSource? icon)
    {
        lock (CacheLock)
        {
            if (Cache.TryGetValue(key, out var existing))
            {
                CacheLru.Remove(existing.Node);
                CacheLru.AddFirst(existing.Node);
                // Replaces the icon but reuses the existing node, so the key keeps a single place
                // in the LRU list.
                Cache[key] = (existing.Node, icon!);
                return;
            }

            var node = CacheLru.AddFirst(key);
            Cache[key] = (node, icon!);

            // One insert adds one entry, so at most one victim is removed here unless the limit
            // was crossed some other way.
            while (Cache.Count > MaxCacheEntries)
            {
                var victim = CacheLru.Last;
                if (victim is null)
                {
                    break;
                }

                CacheLru.RemoveLast();
                Cache.Remove(victim.Value);
            }
        }
    }

    /// <summary>主动缩小图标缓存。</summary>
    internal static void TrimCache()
    {
        lock (CacheLock)
        {
            while (Cache.Count > TrimCacheTarget)
            {
                var victim = CacheLru.Last;
                if (victim is null)
                {
                    break;
                }

                CacheLru.RemoveLast();
                Cache.Remove(victim.Value);
            }
        }
    }

    public static ImageSource? GetUacShieldIcon()
    {
        if (_uacShieldIcon is not null)
        {
            return _uacShieldIcon;
        }

        try
        {
            const uint SIID_SHIELD = 77;
            const uint SHGSI_ICON = 0x100;
            // cbSize must hold the managed size of the struct, including the 260-char inline path,
            // or the shell call fails.
            var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
            if (SHGetStockIconInfo(SIID_SHIELD, SHGSI_ICON, ref info) == 0 && info.hIcon != IntPtr.Zero)
            {
                // The stock icon handle belongs to the caller, so it is destroyed once it has been
                // copied into a bitmap.
                var src = FromHIcon(info.hIcon, destroy: true);
                if (src is not null)
                {
                    _uacShieldIcon = DownscaleIfLarge(CropToContent(src) ?? src);
                    return _uacShieldIcon;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    [DllImport("shell32.dll", EntryPoint = "SHGetStockIconInfo")]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetClassLongW")]
    private static extern uint GetClassLong32(IntPtr hWnd, int nIndex);

    private const uint WM_GETICON = 0x007F;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;
    private const int ICON_SMALL2 = 2;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int GCLP_HICON = -14;
    private const int GCLP_HICONSM = -34;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    /// <summary>
    /// Prefix of shell parsing names for apps-folder items; GetIconSource and GetIconForApp route
    /// any path with it to GetIconForAumid.
    /// </summary>
    public const string AppsFolderPrefix = @"shell:AppsFolder\";

    public static ImageSource? GetIconSource(string? path, string? fallbackPath = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.IsNullOrEmpty(fallbackPath) ? null : GetIconSource(fallbackPath);
        }

        // A cached null is not returned here, so a path with no icon is looked up again on the
        // next call.
        if (TryGetCached(path, out var cached) && cached is not null)
        {
            return cached;
        }

        // The consent prompt executable gets the UAC shield icon instead of its own file icon.
        if (path.EndsWith(@"\consent.exe", StringComparison.OrdinalIgnoreCase)
            || path.Equals("consent.exe", StringComparison.OrdinalIgnoreCase))
        {
            var shield = GetUacShieldIcon();
            if (shield is not null)
            {
                SetCached(path, shield);
                return shield;
            }
        }

        ImageSource? source = null;
        // An apps-folder fallback is tried before the primary path, so a packaged app's own icon
        // wins over the executable inside its package.
        if (!string.IsNullOrEmpty(fallbackPath) && fallbackPath.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            source = GetIconForAumid(fallbackPath);
        }

        if (source is null)
        {
            if (path.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                source = GetIconForAumid(path);
            }
            else if (PackagedAppResolver.TryGetSystemAppAumid(path, out var systemAumid))
            {
                // System apps that resolve to an app ID use its apps-folder icon first and their
                // executable icon only when that gives nothing.
                source = GetIconForAumid(AppsFolderPrefix + systemAumid) ?? Extract(path);
            }
            else if (PackagedAppResolver.IsWindowsAppsPath(path))
            {
                // Candidates are tried in the order the resolver returns them, and the first one
                // that yields an image wins.
                foreach (var candidate in PackagedAppResolver.GetIconCandidates(path))
                {
                    source = candidate.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase)
                        ? GetIconForAumid(candidate)
                        : Extract(candidate);
                    if (source is not null)
                    {
                        break;
                    }
                }

                source ??= Extract(path);
            }
            else
            {
                source = Extract(path);
            }
        }

        // The recursive call uses the fallback as its own primary path, so its result is also
        // cached under the fallback key; the equality check stops a path from falling back to
        // itself.
        if (source is null && fallbackPath is not null && !fallbackPath.Equals(path, StringComparison.OrdinalIgnoreCase))
        {
            source = GetIconSource(fallbackPath);
        }

        if (source is not null)
        {
            // Stored under the original path even when the image came from the fallback path, so
            // the next lookup hits the cache directly.
            SetCached(path, source);
        }

        return source;
    }

    /// <summary>当前图标是否为进程兜底图标（非文件关联或已知路径）。</summary>
    public static bool IsFallbackIcon(ImageSource? icon) =>
        icon is not null && ReferenceEquals(icon, _fallbackAppIcon);

    /// <summary>用窗口句柄取图标，不依赖解析到结构化路径。</summary>
    public static ImageSource? GetIconForWindows(IReadOnlyList<IntPtr> windows)
    {
        // Handles are tried in list order, and the first window that yields any icon decides the
        // result.
        if (windows is null)
        {
            return null;
        }

        foreach (var hwnd in windows)
        {
            if (hwnd == IntPtr.Zero)
            {
                continue;
            }

            var icon = GetIconForWindow(hwnd);
            if (icon is not null)
            {
                return icon;
            }
        }

        return null;
    }

    public static ImageSource? GetIconForWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // ICON_BIG 优先，其次 ICON_SMALL2、ICON_SMALL，最后取窗口类图标。
            var hIcon = IntPtr.Zero;
            // Each WM_GETICON request waits at most 120 ms and returns at once if the target
            // window is hung, so an unresponsive window cannot block the caller.
            if (SendMessageTimeout(hwnd, WM_GETICON, ICON_BIG, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var bigIcon) != IntPtr.Zero
                && bigIcon != IntPtr.Zero)
            {
                hIcon = bigIcon;
            }
            else if (SendMessageTimeout(hwnd, WM_GETICON, ICON_SMALL2, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var small2Icon) != IntPtr.Zero
                     && small2Icon != IntPtr.Zero)
            {
                hIcon = small2Icon;
            }
            else if (SendMessageTimeout(hwnd, WM_GETICON, ICON_SMALL, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var smallIcon) != IntPtr.Zero
                     && smallIcon != IntPtr.Zero)
            {
                hIcon = smallIcon;
            }
            else
            {
                // Used only when the window answered no WM_GETICON request; the class small icon
                // is the last resort.
                hIcon = GetClassLongPtrSafe(hwnd, GCLP_HICON);
                if (hIcon == IntPtr.Zero)
                {
                    hIcon = GetClassLongPtrSafe(hwnd, GCLP_HICONSM);
                }
            }

            if (hIcon == IntPtr.Zero)
            {
                return null;
            }

            // Handles from WM_GETICON and the window class belong to the window, so they are
            // copied but not destroyed.
            var src = FromHIcon(hIcon, destroy: false);
            if (src is null)
            {
                return null;
            }

            return DownscaleIfLarge(CropToContent(src) ?? src);
        }
        catch
        {
            return null;
        }
    }

    private static IntPtr GetClassLongPtrSafe(IntPtr hWnd, int nIndex)
    {
        // Picks the entry point by pointer size: the Ptr variant on 64-bit processes,
        // GetClassLongW on 32-bit ones.
        if (IntPtr.Size == 8)
        {
            return GetClassLongPtr64(hWnd, nIndex);
        }

        return new IntPtr(GetClassLong32(hWnd, nIndex));
    }

    /// <summary>
    /// 优先 AUMID/关联路径，不从正在运行进程实时取图标。
    /// </summary>
    public static ImageSource? GetIconForApp(AppItem app)
    {
        ImageSource? source;
        if (app.TargetPath.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            source = GetIconForAumid(app.TargetPath) ?? GetFallbackAppIcon();
        }
        else
        {
            // A target that no longer exists becomes a null path, so GetIconSource goes straight
            // to IconFallbackPath.
            var iconPath = File.Exists(app.TargetPath) || Directory.Exists(app.TargetPath)
                ? app.TargetPath
                : null;
            source = GetIconSource(iconPath, app.IconFallbackPath) ?? GetFallbackAppIcon();
        }

        // The result is also written back into the model, including the process fallback icon when
        // nothing else was found.
        app.Icon = source;
        return source;
    }

    public static ImageSource? GetIconForAumid(string appsFolderItem)
    {
        if (string.IsNullOrEmpty(appsFolderItem))
        {
            return null;
        }

        // The key is prefixed so it cannot collide with a plain path key in the shared cache.
        var cacheKey = @"shell:AppsFolder\icon:" + appsFolderItem;
        // A hit on the null placeholder returns null; a failed lookup is therefore not retried
        // until LRU eviction or TrimCache removes that key.
        if (TryGetCached(cacheKey, out var cached))
        {
            return cached;
        }

        // 占位：避免重复 SHParseDisplayName。
        SetCached(cacheKey, null);

        ImageSource? source = null;
        IntPtr pidl = IntPtr.Zero;
        try
        {
            uint flags = 0;
            var parse = NativeMethods.SHParseDisplayName(appsFolderItem, IntPtr.Zero, out pidl, 0, out flags);
            if (parse == 0 && pidl != IntPtr.Zero)
            {
                var info = new NativeMethods.SHFILEINFO();
                // Asks only for the system image list index, so the bitmap can then be taken at
                // the larger image list sizes.
                if (NativeMethods.SHGetFileInfoPIDL(pidl, 0, ref info, (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(), NativeMethods.SHGFI_PIDL | NativeMethods.SHGFI_SYSICONINDEX) != IntPtr.Zero
                    && info.iIcon >= 0)
                {
                    var candidates = new List<BitmapSource>();
                    if (GetFromImageList(NativeMethods.SHIL_JUMBO, info.iIcon, out var jumbo) && jumbo is not null)
                    {
                        candidates.Add(jumbo);
                    }

                    if (GetFromImageList(NativeMethods.SHIL_EXTRALARGE, info.iIcon, out var extraLarge) && extraLarge is not null)
                    {
                        candidates.Add(extraLarge);
                    }

                    source = PickSharpest(candidates);
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (pidl != IntPtr.Zero)
            {
                // The PIDL from SHParseDisplayName is caller-owned COM memory and is freed even
                // when extraction throws.
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        if (source is not null)
        {
            SetCached(cacheKey, source);
        }

        return source;
    }

    public static ImageSource? GetFallbackAppIcon()
    {
        if (_fallbackAppIcon is not null) return _fallbackAppIcon;
        try
        {
            // Uses the running executable's own icon; with no process path, Extract receives an
            // empty string and returns null.
            _fallbackAppIcon = Extract(Environment.ProcessPath ?? string.Empty);
        }
        catch { }
        return _fallbackAppIcon;
    }

    private static ImageSource? Extract(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            var isFile = File.Exists(path);
            var isDir = !isFile && Directory.Exists(path);
            if (!isFile && !isDir)
            {
                return null;
            }

            var candidates = new List<BitmapSource>();

            var info = new NativeMethods.SHFILEINFO();
            if (NativeMethods.SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(), NativeMethods.SHGFI_SYSICONINDEX) != IntPtr.Zero
                && info.iIcon >= 0)
            {
                if (GetFromImageList(NativeMethods.SHIL_JUMBO, info.iIcon, out var jumbo) && jumbo is not null)
                {
                    candidates.Add(jumbo);
                }

                if (GetFromImageList(NativeMethods.SHIL_EXTRALARGE, info.iIcon, out var extraLarge) && extraLarge is not null)
                {
                    candidates.Add(extraLarge);
                }
            }

            // Resource extraction runs only when the system image list gave nothing, first at 256
            // px and then at 128 px.
            if (candidates.Count == 0 && isFile && IconResourceExts.Contains(Path.GetExtension(path)))
            {
                var snapshot = ExtractFromResources(path, 256) ?? ExtractFromResources(path, 128);
                if (snapshot is not null)
                {
                    candidates.Add(snapshot);
                }
            }

            if (candidates.Count == 0)
            {
                var large = GetLarge(path);
                if (large is not null)
                {
                    candidates.Add(large);
                }
            }

            if (candidates.Count == 0 && isFile)
            {
                // The call can write a resolved icon path back into this buffer, so it is given
                // room for at least 260 characters.
                var builder = new StringBuilder(path, Math.Max(260, path.Length + 16));
                ushort iconIndex = 0;
                var handle = ExtractAssociatedIconW(IntPtr.Zero, builder, ref iconIndex);
                if (handle != IntPtr.Zero)
                {
                    var associated = FromHIcon(handle, destroy: true);
                    if (associated is not null)
                    {
                        candidates.Add(associated);
                    }
                }
            }

            return PickSharpest(candidates);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each candidate is cropped to its visible content before comparing; on equal edges the
    /// earlier candidate stays, so jumbo beats extra-large.
    /// </summary>
    private static ImageSource? PickSharpest(List<BitmapSource> candidates)
    {
        BitmapSource? best = null;
        var bestEdge = 0;
        foreach (var raw in candidates)
        {
            var cropped = CropToContent(raw);
            if (cropped is null)
            {
                continue;
            }

            var edge = Math.Max(cropped.PixelWidth, cropped.PixelHeight);
            if (edge > bestEdge)
            {
                best = cropped;
                bestEdge = edge;
            }
        }

        if (best is null)
        {
            return null;
        }

        return DownscaleIfLarge(best);
    }

    private static BitmapSource DownscaleIfLarge(BitmapSource src, int maxEdge = 64)
    {
        var w = src.PixelWidth;
        var h = src.PixelHeight;
        var srcEdge = Math.Max(w, h);
        // Images already within the limit are only frozen so they can be shared across threads; an
        // empty image is returned unchanged.
        if (srcEdge <= maxEdge || srcEdge <= 0)
        {
            if (src.CanFreeze && !src.IsFrozen)
            {
                src.Freeze();
            }

            return src;
        }

        // Example: a 256x200 source gives scale 64/256 = 0.25 and a 64x50 result.
        var scale = (double)maxEdge / srcEdge;
        var resized = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        resized.Freeze();
        var bgra = new FormatConvertedBitmap(resized, PixelFormats.Pbgra32, null, 0);
        var outW = bgra.PixelWidth;
        var outH = bgra.PixelHeight;
        if (outW > 0 && outH > 0)
        {
            // 复制像素生成独立位图后再冻结。
            var stride = outW * 4;
            // The pixels are copied into a new bitmap so the returned image no longer depends on
            // the transform chain.
            var pixels = new byte[stride * outH];
            bgra.CopyPixels(pixels, stride, 0);
            var copy = BitmapSource.Create(
                outW, outH, 96, 96,
                PixelFormats.Pbgra32, null,
                pixels, stride);
            copy.Freeze();
            return copy;
        }

        bgra.Freeze();
        return bgra;
    }

    private static BitmapSource? CropToContent(BitmapSource src)
    {
        try
        {
            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            bgra.Freeze();
            var w = bgra.PixelWidth;
            var h = bgra.PixelHeight;
            if (w <= 0 || h <= 0)
            {
                return null;
            }

            // Images above this many pixels, such as 600x600 (360000), are returned without a scan
            // to bound the cost of the per-pixel loop.
            if (w * h > 262144)
            {
                return bgra;
            }

            var stride = w * 4;
            var pixels = new byte[stride * h];
            bgra.CopyPixels(pixels, stride, 0);

            var minX = w;
            var minY = h;
            var maxX = -1;
            var maxY = -1;
            // Pixels with alpha at or below this value count as empty when finding the content
            // bounds.
            const byte minAlpha = 12;
            for (var y = 0; y < h; y++)
            {
                var row = y * stride;
                for (var x = 0; x < w; x++)
                {
                    if (pixels[row + x * 4 + 3] <= minAlpha)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // A fully transparent image has no bounds and is returned uncropped.
            if (maxX < 0 || maxY < 0)
            {
                return bgra;
            }

            var cw = maxX - minX + 1;
            var ch = maxY - minY + 1;
            // Content within 2 px of the full size is not worth cropping.
            if (cw >= w - 2 && ch >= h - 2)
            {
                return bgra;
            }

            // Content smaller than 8 px on either side is left alone rather than blown up from a
            // tiny crop.
            if (cw < 8 || ch < 8)
            {
                return bgra;
            }

            const int pad = 1;
            var px = Math.Max(0, minX - pad);
            var py = Math.Max(0, minY - pad);
            // Example: in a 256x256 image with content from x=20 to 235, cw=216, px=19 and
            // pw=min(237, 218)=218.
            var pw = Math.Min(w - px, cw + pad * 2);
            var ph = Math.Min(h - py, ch + pad * 2);
            var cropped = new CroppedBitmap(bgra, new Int32Rect(px, py, pw, ph));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            try
            {
                // If conversion fails, the original is frozen and returned so that callers still
                // get an image.
                if (src.CanFreeze)
                {
                    src.Freeze();
                }

                return src;
            }
            catch
            {
                return null;
            }
        }
    }

    private static BitmapSource? ExtractFromResources(string path, int size)
    {
        try
        {
            var handles = new IntPtr[1];
            var ids = new int[1];
            var count = NativeMethodsEx.PrivateExtractIcons(path, 0, size, size, handles, ids, 1, 0);
            if (count <= 0 || handles[0] == IntPtr.Zero)
            {
                return null;
            }

            return FromHIcon(handles[0], destroy: true);
        }
        catch
        {
            return null;
        }
    }

    private static bool GetFromImageList(int listKind, int index, out BitmapSource? src)
    {
        src = null;
        NativeMethods.IImageList? list = null;
        try
        {
            var iid = IidImageList;
            // A non-zero HRESULT means the requested list size is unavailable, and the caller then
            // simply has one candidate fewer.
            var hr = NativeMethods.SHGetImageList(listKind, ref iid, out var comList);
            if (hr != 0)
            {
                return false;
            }

            list = comList;

            // The icon copied out of the image list belongs to the caller and is destroyed by
            // FromHIcon.
            var hr2 = list.GetIcon(index, 0, out var hIcon);
            if (hr2 != 0 || hIcon == IntPtr.Zero)
            {
                return false;
            }

            src = FromHIcon(hIcon, destroy: true);
            return src is not null;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (list is not null)
            {
                // Releases the COM wrapper at once rather than waiting for finalization.
                Marshal.ReleaseComObject(list);
            }
        }
    }

    private static BitmapSource? GetLarge(string path)
    {
        var info = new NativeMethods.SHFILEINFO();
        var shGfiIcon = 0x000000100;
        // Without the small-icon flag the shell returns its large icon, and the handle must be
        // destroyed by the caller.
        if (NativeMethods.SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(), (uint)shGfiIcon) == IntPtr.Zero
            || info.hIcon == IntPtr.Zero)
        {
            return null;
        }

        return FromHIcon(info.hIcon, destroy: true);
    }

    private static BitmapSource? FromHIcon(IntPtr hIcon, bool destroy)
    {
        try
        {
            return Imaging.CreateBitmapSourceFromHIcon(
                hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
        catch
        {
            return null;
        }
        finally
        {
            if (destroy)
            {
                // Runs in finally, so an owned handle is released even when the conversion fails.
                NativeMethods.DestroyIcon(hIcon);
            }
        }
    }
}
