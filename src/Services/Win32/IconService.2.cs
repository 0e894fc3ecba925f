/*
 * Turns a file path, an AppsFolder item or a window handle into a WPF icon image, caching results
 * in one case-insensitive dictionary. GetIconSource sends each path to the AppsFolder shell
 * lookup, the packaged-app resolver or file extraction, and retries once with a fallback path when
 * nothing is found. GetIconForAumid and Extract both pull the 256px jumbo and 48px extra-large
 * icons from the system image lists, and Extract can also fall back to icon resources,
 * SHGetFileInfo and associated icons. PickSharpest crops each candidate's transparent margin and
 * keeps the largest. Each extracted native icon handle is destroyed once its pixels are copied
 * into a BitmapSource.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using SydaFen.Models;
using WpfApp = System.Windows.Application;

namespace SydaFen.Services.Win32;

/// <summary>
/// 抓取应用真实图标并缓存（按目标路径去重）。
/// <list type="bullet">
/// <item>程序图标无独立文件时，优先取 HICON，并统一裁透明边后返回 <see cref="BitmapSource"/>。</item>
/// <item>图标文件需 Freeze 后才能由 UI 线程持有。</item>
/// </list>
/// </summary>
internal static class IconService
{
    /// <summary>
    /// Win32 message, icon-type, timeout-flag and class-index constants used by GetIconForWindow
    /// and GetClassLongPtrSafe.
    /// </summary>
    private const uint WM_GETICON = 0x007F;
    private const int ICON_SMALL = 0, ICON_BIG = 1, ICON_SMALL2 = 2;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int GCLP_HICON = -14;
    private const int GCLP_HICONSM = -34;

    /// <summary>
    /// A zero return means the call failed or timed out, and lpdwResult then holds no icon.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "SendMessageTimeout")]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam, uint fuFlags, uint uTimeout, out nint lpdwResult);

    /// <summary>
    /// Both entry points are declared because 32-bit user32 exports only GetClassLongW;
    /// GetClassLongPtrSafe picks one by pointer size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern nint GetClassLongPtr64(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetClassLongW")]
    private static extern uint GetClassLong32(nint hWnd, int nIndex);

    public const string AppsFolderPrefix = "shell:AppsFolder\\";
    /// <summary>
    /// Interface ID of IImageList, passed to SHGetImageList in GetFromImageList.
    /// </summary>
    private static readonly Guid IidImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");
    /// <summary>
    /// Shared by GetIconSource, keyed by plain path, and GetIconForAumid, keyed with a
    /// 'shell:AppsFolder\icon:' prefix, so the two never collide; 'C:\App.exe' and 'c:\app.exe'
    /// share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Extensions whose files can carry icon resources; they gate the PrivateExtractIcons step in
    /// Extract.
    /// </summary>
    private static readonly HashSet<string> IconResourceExts = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".ico", ".cpl", ".scr", ".ocx", ".msc" };
    /// <summary>
    /// Filled lazily by GetFallbackAppIcon; IsFallbackIcon compares icons against this exact
    /// instance.
    /// </summary>
    private static ImageSource? _fallbackAppIcon;

    /// <summary>
    /// Only non-null results are cached, so a path that failed is tried again on the next call;
    /// with an empty path only the fallback is resolved, e.g. (null, 'C:\x.exe') becomes
    /// GetIconSource('C:\x.exe').
    /// </summary>
    public static ImageSource? GetIconSource(string? path, string? fallbackPath = null)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.IsNullOrEmpty(fallbackPath) ? null : GetIconSource(fallbackPath);
        }

        if (Cache.TryGetValue(path, out var cached) && cached != null)
        {
            return cached;
        }

        ImageSource? result = null;

        // 兜底路径优先——和应用身份完全一致的图标最准确。
        if (!string.IsNullOrEmpty(fallbackPath) && fallbackPath.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            result = GetIconForAumid(fallbackPath);
        }

        if (result == null)
        {
            if (path.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                result = GetIconForAumid(path);
            }
            else if (PackagedAppResolver.TryGetSystemAppAumid(path, out var systemAumid))
            {
                // System apps the resolver maps to an AUMID get their shell icon first, with the
                // executable's file icon as the fallback.
                result = GetIconForAumid(AppsFolderPrefix + systemAumid) ?? Extract(path);
            }
            else if (PackagedAppResolver.IsWindowsAppsPath(path))
            {
                // Candidates arrive in the resolver's order and mix AppsFolder items with file
                // paths; the first one that yields an icon wins.
                foreach (var candidate in PackagedAppResolver.GetIconCandidates(path))
                {
                    result = candidate.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase)
                        ? GetIconForAumid(candidate)
                        : Extract(candidate);

                    if (result != null)
                    {
                        break;
                    }
                }

                result ??= Extract(path); // 先试 AUMID 品牌图，再试文件图标。
            }
            else
            {
                result = Extract(path);
            }
        }

        // The inequality check keeps the method from recursing on the same string; the recursive
        // call gets no fallback of its own, so it goes only one level deeper. An AppsFolder
        // fallback already tried above is answered from the AUMID cache entry.
        if (result == null && fallbackPath != null && !fallbackPath.Equals(path, StringComparison.OrdinalIgnoreCase))
        {
            result = GetIconSource(fallbackPath);
        }

        if (result != null)
        {
            Cache[path] = result;
        }

        return result;
    }

    /// <summary>
    /// True only for the shared instance from GetFallbackAppIcon, so callers can tell a placeholder
    /// from a resolved icon.
    /// </summary>
    public static bool IsFallbackIcon(ImageSource? icon) => icon != null && ReferenceEquals(icon, _fallbackAppIcon);

    /// <summary>
    /// Returns the icon of the first non-zero handle, in list order, that yields one; a null list
    /// or one with no usable window gives null.
    /// </summary>
    public static ImageSource? GetIconForWindows(IReadOnlyList<nint> windows)
    {
        if (windows == null)
        {
            return null;
        }

        foreach (var window in windows)
        {
            if (window == IntPtr.Zero)
            {
                continue;
            }

            var icon = GetIconForWindow(window);
            if (icon != null)
            {
                return icon;
            }
        }

        return null;
    }

    /// <summary>
    /// 直接取窗口自带图标（普通 Win32 应用的真实大图标）。
    /// 先带超时依次询问窗口的大/小图标，再退回类图标。
    /// </summary>
    public static ImageSource? GetIconForWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var hIcon = IntPtr.Zero;
            // Each query waits at most 120 ms and is abandoned at once if the window is hung;
            // success needs both a non-zero return and a non-zero handle, tried as big, then
            // ICON_SMALL2, then small.
            if (SendMessageTimeout(hwnd, WM_GETICON, ICON_BIG, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var big) != IntPtr.Zero && big != IntPtr.Zero)
            {
                hIcon = big;
            }
            else if (SendMessageTimeout(hwnd, WM_GETICON, ICON_SMALL2, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var small2) != IntPtr.Zero && small2 != IntPtr.Zero)
            {
                hIcon = small2;
            }
            else if (SendMessageTimeout(hwnd, WM_GETICON, ICON_SMALL, IntPtr.Zero, SMTO_ABORTIFHUNG, 120, out var small) != IntPtr.Zero && small != IntPtr.Zero)
            {
                hIcon = small;
            }
            else
            {
                // With no per-window icon, the class icon is read, then the small class icon.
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

            // Handles from WM_GETICON and the window class belong to the window, so FromHIcon is
            // called without destroyAfter.
            var source = FromHIcon(hIcon);
            if (source == null)
            {
                return null;
            }

            // If cropping yields nothing, the uncropped copy is returned.
            return CropToContent(source) ?? source;
        }
        catch
        {
            return null;
        }
    }

    private static IntPtr GetClassLongPtrSafe(IntPtr hWnd, int nIndex)
    {
        // A 64-bit process gets the full pointer from GetClassLongPtrW; a 32-bit process widens
        // the value from GetClassLongW into an IntPtr.
        if (IntPtr.Size == 8)
        {
            return GetClassLongPtr64(hWnd, nIndex);
        }

        return new IntPtr(GetClassLong32(hWnd, nIndex));
    }

    /// <summary>
    /// Assigns the result to app.Icon and ends with GetFallbackAppIcon, which may itself be null; a
    /// TargetPath missing from disk is passed as null, so GetIconSource goes straight to
    /// IconFallbackPath.
    /// </summary>
    public static ImageSource? GetIconForApp(AppItem app)
    {
        ImageSource? icon = app.TargetPath.StartsWith(AppsFolderPrefix, StringComparison.OrdinalIgnoreCase)
            ? GetIconForAumid(app.TargetPath) ?? GetFallbackAppIcon()
            : GetIconSource(
                File.Exists(app.TargetPath) || Directory.Exists(app.TargetPath) ? app.TargetPath : null,
                app.IconFallbackPath) ?? GetFallbackAppIcon();

        app.Icon = icon;
        return icon;
    }

    /// <summary>依据 AppsFolder 条目获取外壳图标；失败时为 null，由调用方继续兜底。</summary>
    public static ImageSource? GetIconForAumid(string appsFolderItem)
    {
        if (string.IsNullOrEmpty(appsFolderItem))
        {
            return null;
        }

        const string iconPrefix = AppsFolderPrefix + "icon:";
        var cacheKey = iconPrefix + appsFolderItem;
        // Unlike GetIconSource, a cached null counts as a hit here, so this method does not look
        // up a failed AppsFolder item again.
        if (Cache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        // The null placeholder is written before the shell calls and stays when they fail or
        // throw.
        Cache[cacheKey] = null;
        ImageSource? icon = null;
        var pidl = IntPtr.Zero;
        try
        {
            // SHParseDisplayName turns 'shell:AppsFolder\<AUMID>' into an item ID list; a non-zero
            // HRESULT or a null pidl skips straight to the finally block.
            if (NativeMethods.SHParseDisplayName(appsFolderItem, IntPtr.Zero, out pidl, 0, out _) == 0 && pidl != IntPtr.Zero)
            {
                var shInfo = new NativeMethods.SHFILEINFO();
                // With SHGFI_SYSICONINDEX only the item's index in the system image list comes
                // back; the pixels are then read from the jumbo and extra-large lists at that
                // index.
                if (NativeMethods.SHGetFileInfoPIDL(
                        pidl,
                        0,
                        ref shInfo,
                        (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(),
                        NativeMethods.SHGFI_PIDL | NativeMethods.SHGFI_SYSICONINDEX) != IntPtr.Zero
                    && shInfo.iIcon >= 0)
                {
                    var candidates = new List<BitmapSource>();
                    if (GetFromImageList(NativeMethods.SHIL_JUMBO, shInfo.iIcon, out var jumbo) && jumbo != null)
                    {
                        candidates.Add(jumbo);
                    }

                    if (GetFromImageList(NativeMethods.SHIL_EXTRALARGE, shInfo.iIcon, out var xl) && xl != null)
                    {
                        candidates.Add(xl);
                    }

                    icon = PickSharpest(candidates);
                }
            }
        }
        catch
        {
            // 失败时返回 null，由调用方继续兜底。
        }
        finally
        {
            if (pidl != IntPtr.Zero)
            {
                // The pidl comes from the shell allocator and is freed here even after an
                // exception.
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        if (icon != null)
        {
            Cache[cacheKey] = icon;
        }

        return icon;
    }

    /// <summary>
    /// Extracts the running executable's icon once it succeeds; a null ProcessPath or a failed
    /// extraction leaves the field null, so later calls try again.
    /// </summary>
    public static ImageSource? GetFallbackAppIcon()
    {
        if (_fallbackAppIcon != null)
        {
            return _fallbackAppIcon;
        }

        try
        {
            _fallbackAppIcon = Extract(Environment.ProcessPath ?? string.Empty);
        }
        catch
        {
        }

        return _fallbackAppIcon;
    }

    /// <summary>
    /// Returns null for a path that is neither a file nor a directory, and on any exception. Each
    /// later source runs only when every earlier one produced nothing, and only files reach the
    /// resource and associated-icon steps.
    /// </summary>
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

            // 先取系统图像列表里的大图标。
            var shInfo = new NativeMethods.SHFILEINFO();
            // The system image list index covers folders as well as files, so this is the only
            // step that can give directories an icon besides GetLarge.
            if (NativeMethods.SHGetFileInfo(
                    path,
                    0,
                    ref shInfo,
                    (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(),
                    NativeMethods.SHGFI_SYSICONINDEX) != IntPtr.Zero
                && shInfo.iIcon >= 0)
            {
                if (GetFromImageList(NativeMethods.SHIL_JUMBO, shInfo.iIcon, out var jumbo) && jumbo != null)
                {
                    candidates.Add(jumbo);
                }

                if (GetFromImageList(NativeMethods.SHIL_EXTRALARGE, shInfo.iIcon, out var xl) && xl != null)
                {
                    candidates.Add(xl);
                }
            }

            // 真实可执行文件：资源表里常带 256px PNG，比缩小后的小 HICON 更清楚。
            if (candidates.Count == 0 && isFile && IconResourceExts.Contains(Path.GetExtension(path)))
            {
                // Asks for a 256px icon from the first icon group, then for 128px when that fails.
                var fromRes = ExtractFromResources(path, 256) ?? ExtractFromResources(path, 128);
                if (fromRes != null)
                {
                    candidates.Add(fromRes);
                }
            }

            // 再退回 SHGetFileInfo 的大图标。
            if (candidates.Count == 0)
            {
                var large = GetLarge(path);
                if (large != null)
                {
                    candidates.Add(large);
                }
            }

            // 最后兜底：文件关联图标。
            if (candidates.Count == 0 && isFile)
            {
                // The Icon object owns its handle and disposes it when this block ends, after
                // FromHIcon has copied the pixels.
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (ico != null)
                {
                    var fromFile = FromHIcon(ico.Handle);
                    if (fromFile != null)
                    {
                        candidates.Add(fromFile);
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
    /// Crops every candidate and keeps the one with the longest side after cropping; ties keep the
    /// earlier, jumbo candidate. Example: a 256x256 jumbo image holding a 32x32 icon in its corner
    /// crops to 34x34 (score 34), while a full 48x48 extra-large icon stays 48, so the 48px one
    /// wins. An empty list gives null.
    /// </summary>
    private static ImageSource? PickSharpest(List<BitmapSource> candidates)
    {
        BitmapSource? best = null;
        var bestScore = 0;
        foreach (var candidate in candidates)
        {
            var cropped = CropToContent(candidate);
            if (cropped == null)
            {
                continue;
            }

            var score = Math.Max(cropped.PixelWidth, cropped.PixelHeight);
            if (score <= bestScore)
            {
                continue;
            }

            best = cropped;
            bestScore = score;
        }

        return best;
    }

    /// <summary>
    /// 裁去透明/近透明外边距（含「小图塞在 512 大透明底」的形状）。
    /// 内容未顶满画布就视为已裁；尺寸无效时返回 null。
    /// </summary>
    private static BitmapSource? CropToContent(BitmapSource src)
    {
        try
        {
            // 确保是 32 位 BGRA 才能可靠读 alpha；原图已是该格式则几乎免费。
            var source = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            // Freezing lets the converted bitmap, and crops made from it, be used from any thread.
            source.Freeze();

            var width = source.PixelWidth;
            var height = source.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // 超大图不扫描像素，直接返回转换后的源。
            if ((long)width * height > 512 * 512)
            {
                // e.g. a 768x768 image has 589824 pixels, above the 262144 limit, and comes back
                // unscanned.
                return source;
            }

            var stride = width * 4;
            var pixels = new byte[stride * height];
            source.CopyPixels(pixels, stride, 0);

            // left and top start past the far edge and right and bottom at -1, so the first opaque
            // pixel sets all four bounds; a -1 after the scan means no pixel passed the threshold.
            var left = width;
            var top = height;
            var right = -1;
            var bottom = -1;
            for (var y = 0; y < height; y++)
            {
                // Pixel (x, y) starts at y*stride + x*4, and its alpha is the byte at +3; alpha of
                // 12 or below out of 255 counts as empty.
                var rowOffset = y * stride;
                for (var x = 0; x < width; x++)
                {
                    // 半透明羽化边不算图标内容，阈值略过过淡像素。
                    if (pixels[rowOffset + (x * 4) + 3] <= 12)
                    {
                        continue;
                    }

                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }

            if (right < 0 || bottom < 0)
            {
                // 全透明：返回转换后的源。
                return source;
            }

            var newW = right - left + 1;
            var newH = bottom - top + 1;

            // 几乎顶满画布就别裁。
            if (newW >= width - 2 && newH >= height - 2)
            {
                // e.g. content spanning 254x256 in a 256x256 image lies within the 2px slack and
                // is returned uncropped.
                return source;
            }

            // 内容过小（<8px）也返回原图，避免 24px 小图塞大透明底时被裁成一坨噪点。
            if (newW < 8 || newH < 8)
            {
                return source;
            }

            // Example: a 256x256 image with content at x 40..215 and y 40..215 gives newW = newH =
            // 176 and a crop rect of (39, 39, 178, 178); the Min clamps keep the padded rect
            // inside the image when content touches an edge.
            var pad = 1;
            var cropX = Math.Max(0, left - pad);
            var cropY = Math.Max(0, top - pad);
            var cropW = Math.Min(width - cropX, newW + pad * 2);
            var cropH = Math.Min(height - cropY, newH + pad * 2);

            var cropped = new CroppedBitmap(source, new Int32Rect(cropX, cropY, cropW, cropH));
            cropped.Freeze();
            return cropped;
        }
        catch
        {
            // If conversion or pixel copying throws, the input is returned as is, frozen first
            // when it can be; null comes back only if freezing throws.
            try
            {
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

    /// <summary>
    /// Requests one icon at index 0, scaled to size x size; a non-positive count or a zero handle
    /// gives null.
    /// </summary>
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

            // 资源提取出来的 hicon 需要 DestroyIcon 释放。
            return FromHIcon(handles[0], destroyAfter: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies icon index from one system image list, jumbo or extra-large, and returns false if the
    /// list, the icon or the conversion fails. GetIcon with flags 0 returns a new HICON, which
    /// FromHIcon destroys after copying; the COM list is released in finally on every path.
    /// </summary>
    private static bool GetFromImageList(int listKind, int index, out BitmapSource? src)
    {
        src = null;
        NativeMethods.IImageList? imageList = null;
        try
        {
            var iid = IidImageList;
            if (NativeMethods.SHGetImageList(listKind, ref iid, out var list) != 0)
            {
                return false;
            }

            imageList = list;
            if (imageList.GetIcon(index, 0, out var hIcon) != 0 || hIcon == IntPtr.Zero)
            {
                return false;
            }

            src = FromHIcon(hIcon, destroyAfter: true);
            return src != null;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (imageList != null)
            {
                Marshal.ReleaseComObject(imageList);
            }
        }
    }

    /// <summary>
    /// A zero return or an empty handle gives null; otherwise the handle SHGetFileInfo filled in is
    /// destroyed after conversion.
    /// </summary>
    private static BitmapSource? GetLarge(string path)
    {
        var shInfo = new NativeMethods.SHFILEINFO();
        if (NativeMethods.SHGetFileInfo(
                path,
                0,
                ref shInfo,
                (uint)Marshal.SizeOf<NativeMethods.SHFILEINFO>(),
                NativeMethods.SHGFI_LARGEICON) == IntPtr.Zero || shInfo.hIcon == IntPtr.Zero)
        {
            return null;
        }

        // GetLarge 的 hIcon 由 SHGetFileInfo 分配，需要释放。
        return FromHIcon(shInfo.hIcon, destroyAfter: true);
    }

    /// <summary>
    /// Copies the icon's pixels into a BitmapSource at the icon's own size. With destroyAfter the
    /// handle is destroyed in finally even when conversion threw; in this class true is passed only
    /// for handles from PrivateExtractIcons, the image lists and SHGetFileInfo.
    /// </summary>
    private static BitmapSource? FromHIcon(IntPtr hIcon, bool destroyAfter = false)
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
            if (destroyAfter)
            {
                NativeMethods.DestroyIcon(hIcon);
            }
        }
    }
}
