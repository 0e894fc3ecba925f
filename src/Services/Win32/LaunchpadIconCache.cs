/*
 * Keeps launchpad icons across page rebuilds and restarts in three tiers keyed by a 12-hex-digit
 * hash of the app's identity: a capped set of strong references, weak references to every pinned
 * icon, and PNG files on disk. TryGet walks the tiers in that order and pins whatever it finds
 * back into the hot set. Store pins first, then writes a normalized PNG if the key has no file
 * yet. PinHot and the trim methods update HotMemory and HotOrder together, and Decoding serializes
 * disk decodes per key.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Models;

namespace SydaFen.Services.Win32;

/// <summary>
/// 启动台应用图标缓存。
/// <para>
/// <B>动机</B>：启动台翻页重建图标格子时，避免重复解析每个目标路径的图标。
/// </para>
/// <para>
/// <B>缓存内容</B>：
/// 图标统一成最长边不超过 128px 的 Pbgra32 PNG，写到 %AppData%\MomiDesk\launchpad-icons，
/// 再在新进程里读出来作为 WPF 缓存图源。解码时忽略颜色配置并一次性读入内存。
/// </para>
/// <para>
/// <B>命中顺序</B>：强引用热表 → 内存弱引用 → 磁盘图标缓存（PNG 文件）。
/// </para>
/// </summary>
internal static class LaunchpadIconCache
{
    /// <summary>
    /// Longest side, in pixels, of the images Normalize writes to disk.
    /// </summary>
    private const int StoredPixelWidth = 128;
    /// <summary>
    /// Cap on strong references in HotMemory; past it, the earliest-added keys are evicted.
    /// </summary>
    private const int MaxHotEntries = 160;

    /// <summary>
    /// Weak references to every pinned icon; an evicted hot entry can still be returned from here
    /// while the image is alive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<ImageSource>> Memory =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, ImageSource> HotMemory =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys in the order they first entered HotMemory; eviction dequeues from the front.
    /// </summary>
    private static readonly ConcurrentQueue<string> HotOrder = new();

    /// <summary>
    /// One lock object per key, serializing disk decodes of that key in TryGet.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Decoding = new(StringComparer.OrdinalIgnoreCase);

    internal static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FenriNor",
        "launchpad-icons");

    private static string FileOf(string key) => Path.Combine(DirectoryPath, key + ".png");

    /// <summary>
    /// Hashes the stable id as UTF-8 with SHA-1 and keeps the first 6 bytes as 12 lowercase hex
    /// digits; an empty stable id or any exception gives an empty key, which makes TryGet and Store
    /// do nothing.
    /// </summary>
    public static string KeyOf(AppItem app)
    {
        try
        {
            var stableId = LaunchpadFilter.StableId(app.TargetPath, app.Arguments, app.Name);
            if (stableId.Length == 0)
            {
                return string.Empty;
            }

            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(stableId));
            return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A new key is queued and, while the count is over 160, the oldest queued keys lose their
    /// strong reference; re-pinning an existing key swaps the value but keeps its queue position,
    /// so eviction follows first insertion, not recent use.
    /// </summary>
    private static void PinHot(string key, ImageSource icon)
    {
        Memory[key] = new WeakReference<ImageSource>(icon);

        if (HotMemory.TryAdd(key, icon))
        {
            HotOrder.Enqueue(key);
            while (HotMemory.Count > MaxHotEntries && HotOrder.TryDequeue(out var oldest))
            {
                HotMemory.TryRemove(oldest, out _);
            }

            return;
        }

        HotMemory[key] = icon;
    }

    public static bool TryGetMemory(string key, out ImageSource? icon)
    {
        icon = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        if (HotMemory.TryGetValue(key, out icon))
        {
            return true;
        }

        // A weak hit is pinned hot again, so it survives later collections.
        if (Memory.TryGetValue(key, out var wr) && wr.TryGetTarget(out var cached))
        {
            icon = cached;
            PinHot(key, cached);
            return true;
        }

        return false;
    }

    public static bool TryGet(string key, out ImageSource? icon)
    {
        icon = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        if (TryGetMemory(key, out icon))
        {
            return true;
        }

        var path = FileOf(key);
        if (!File.Exists(path))
        {
            return false;
        }

        // Memory is checked again inside the per-key lock, so when two threads miss together only
        // the first decodes the file and the second gets its result from memory.
        var decodeLock = Decoding.GetOrAdd(key, _ => new object());
        lock (decodeLock)
        {
            if (TryGetMemory(key, out icon))
            {
                return true;
            }

            icon = DecodeFile(path);
            if (icon != null)
            {
                PinHot(key, icon);
            }
        }

        return icon != null;
    }

    /// <summary>
    /// Only BitmapSource icons are accepted, and they are pinned in memory even when the disk write
    /// is skipped or fails.
    /// </summary>
    public static void Store(string key, ImageSource? icon)
    {
        if (string.IsNullOrEmpty(key) || icon is not BitmapSource src)
        {
            return;
        }

        if (icon != null)
        {
            PinHot(key, icon);
        }

        try
        {
            var path = FileOf(key);
            // An existing file is kept, so the first image stored for a key stays on disk.
            if (File.Exists(path))
            {
                return;
            }

            var normalized = Normalize(src);
            Directory.CreateDirectory(DirectoryPath);
            // The PNG is written to a .tmp file and then moved over the final name, so a
            // half-written file never appears under that name.
            var tempPath = path + ".tmp";
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(normalized));
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            App.Log("启动台图标缓存写入失败: " + ex.Message);
        }
    }

    /// <summary>切后台时释放托管侧图标引用，清掉强引用容器后交给 GC 回收。</summary>
    public static void TrimMemory()
    {
        HotMemory.Clear();
        while (HotOrder.TryDequeue(out _))
        {
        }

        Memory.Clear();
        // Decoding locks are dropped as well; TryGet creates new ones on demand.
        Decoding.Clear();
    }

    /// <summary>空闲时只留最近放入的 <paramref name="keep"/> 个强引用，其余仍可经弱引用表取回。</summary>
    public static void TrimHotCache(int keep)
    {
        // A keep below zero counts as 0; e.g. keep = 40 with 160 entries strips the strong
        // reference from the 120 earliest-added keys.
        while (HotMemory.Count > Math.Max(0, keep) && HotOrder.TryDequeue(out var oldest))
        {
            HotMemory.TryRemove(oldest, out _);
        }
    }

    private static ImageSource? DecodeFile(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the using block can close the file
            // right after; Freeze makes the image usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>控制尺寸 + 统一像素格式，让缓存体积和命中速度一致。</summary>
    private static BitmapSource Normalize(BitmapSource source)
    {
        var w = source.PixelWidth;
        var h = source.PixelHeight;
        if (w <= 0 || h <= 0)
        {
            return source;
        }

        BitmapSource scaled = source;
        // Images are only scaled down: 256x256 gives scale 0.5 and 128x128, 300x150 gives 0.4267
        // and 128x64, and 100x40 keeps scale 1 and skips the transform.
        var scale = Math.Min(1.0, (double)StoredPixelWidth / Math.Max(w, h));
        if (scale < 0.999)
        {
            var transform = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            transform.Freeze();
            scaled = transform;
        }

        var converted = new FormatConvertedBitmap(scaled, PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        return converted;
    }
}
