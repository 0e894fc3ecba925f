/*
 * Keeps a library of single-image wallpapers, listed in a JSON manifest, and applies them to the
 * Windows desktop. Library images are built-in resources written to disk, files imported from
 * elsewhere, or the current system wallpaper re-encoded as PNG, and each entry stores a SHA-256
 * hash, pixel size and an accent colour. The manifest is loaded lazily on first use, and in the
 * shown code every read or change of it happens under one lock and is saved after each change.
 * Imports, preview decoding and the Win32 call run on the thread pool. The live system wallpaper
 * is read back and matched to entries by content hash first, then by path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Wallpaper;

/// <summary>
/// 静态（单张图片）壁纸的图库与系统应用层。
///
/// Windows 静态壁纸的本质就是把图片路径写进系统：把图片拷贝到图库目录，配置项写入
/// 注册表（WallpaperStyle + TileWallpaper），再调用 SystemParametersInfo(SPI_SETDESKWALLPAPER)
/// 让资源管理器立刻应用。所有图片解码/文件 IO/哈希等重活都在线程池上执行，调用方只做
/// UI 呈现；磁盘 manifest 所有状态访问均线程安全。
/// </summary>
internal sealed partial class StaticWallpaperService
{
    /// <summary>
    /// 64 MiB (67,108,864 bytes); larger or empty files are neither hashed for matching nor decoded
    /// for previews.
    /// </summary>
    internal const long MaxImageBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Win32 SystemParametersInfo action code and flags: UPDATEINIFILE persists the setting to the
    /// user profile, and SENDCHANGE broadcasts the change so the desktop repaints at once.
    /// </summary>
    private const uint SPI_SETDESKWALLPAPER = 0x0014;
    private const uint SPIF_UPDATEINIFILE = 0x0001;
    private const uint SPIF_SENDCHANGE = 0x0002;

    /// <summary>
    /// The Unicode entry point, so the path is marshaled as UTF-16; the call returns true on
    /// success.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDesktopWallpaper(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

    /// <summary>
    /// The lookup ignores case, so ".JPG" passes. Only the extension is checked, never the file
    /// content.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".jfif", ".tif", ".tiff",
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _libraryDir;
    private readonly string _manifestPath;
    /// <summary>
    /// Guards _manifest and _loaded; in the shown code EnsureLoaded and every method suffixed
    /// Locked run only while it is held.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>随二进制打包的内置壁纸：(图库 Id, 显示名, 清单资源名, 落盘文件名)。</summary>
    private static readonly (string Id, string Name, string Resource, string FileName)[] BuiltInWallpapers =
    {
        ("builtin-sys-1", "系统壁纸1", "SydaFen.Resources.Wallpapers.system_wallpaper_1.jpg", "builtin_system_wallpaper_1.jpg"),
        ("builtin-sys-2", "系统壁纸2", "SydaFen.Resources.Wallpapers.system_wallpaper_2.jpg", "builtin_system_wallpaper_2.jpg"),
    };

    /// <summary>
    /// Matches the Id of the first BuiltInWallpapers row; EnsureDefaultWallpaperAppliedAsync looks
    /// this Id up.
    /// </summary>
    internal const string DefaultBuiltInWallpaperId = "builtin-sys-1";
    /// <summary>
    /// When these delegates are null, the real registry and SystemParametersInfo paths are used;
    /// the parameterless constructor passes null for all three.
    /// </summary>
    private readonly Func<string, WallpaperFitMode, bool> _systemApplier;
    private readonly Func<string> _systemPathReader;
    private readonly Func<WallpaperFitMode> _systemFitReader;
    private readonly bool _seedBuiltInWallpapers;
    /// <summary>
    /// Set once by EnsureLoaded and never reset, so the disk is read at most once per instance.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Both the library folder and the manifest live under the roaming ApplicationData folder, and
    /// built-in seeding is turned on.
    /// </summary>
    internal StaticWallpaperService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "Wallpapers"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "static-wallpapers.json"),
               null, null, null, true)
    {
    }

    internal StaticWallpaperService(
        string libraryDir,
        string manifestPath,
        Func<string, WallpaperFitMode, bool>? systemApplier = null,
        Func<string>? systemPathReader = null,
        Func<WallpaperFitMode>? systemFitReader = null,
        bool seedBuiltInWallpapers = false)
    {
        // Normalized once so the prefix comparison in IsInsideLibrary and the stored FilePath
        // values use the same form.
        _libraryDir = Path.GetFullPath(libraryDir);
        _manifestPath = Path.GetFullPath(manifestPath);
        _systemApplier = systemApplier;
        _systemPathReader = systemPathReader;
        _systemFitReader = systemFitReader;
        _seedBuiltInWallpapers = seedBuiltInWallpapers;
    }

    /// <summary>
    /// Empty placeholder with Fill mode and no active entry, used until EnsureLoaded replaces it
    /// and used again after a corrupt load.
    /// </summary>
    private StaticWallpaperManifest _manifest = new(new List<StaticWallpaperEntry>(), null, WallpaperFitMode.Fill, false, false, false);

    internal string LibraryDirectory => _libraryDir;

    /// <summary>
    /// Path.GetExtension returns the extension with its leading dot, matching the set entries; null
    /// or blank input gives false.
    /// </summary>
    internal static bool IsSupportedImageExtension(string? path) =>
        !string.IsNullOrWhiteSpace(path) && SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Maps a fit mode to the WallpaperStyle and TileWallpaper registry strings; tiling is always
    /// off, and unknown modes fall back to Fill's "10". Example: Span gives ("22", "0").
    /// </summary>
    internal static (string Style, string Tile) ToRegistryValues(WallpaperFitMode mode) => mode switch
    {
        WallpaperFitMode.Fit => ("6", "0"),
        WallpaperFitMode.Stretch => ("2", "0"),
        WallpaperFitMode.Center => ("0", "0"),
        WallpaperFitMode.Span => ("22", "0"),
        _ => ("10", "0"), // 填充
    };

    /// <summary>
    /// TileWallpaper "1" wins over any style and maps to Center. Otherwise the style is trimmed and
    /// matched, and null or unrecognized values give Fill. Example: (" 6 ", "0") gives Fit.
    /// </summary>
    internal static WallpaperFitMode FromRegistryValues(string? style, string? tile)
    {
        if (string.Equals(tile, "1", StringComparison.Ordinal))
        {
            return WallpaperFitMode.Center;
        }

        return (style ?? "").Trim() switch
        {
            "6" => WallpaperFitMode.Fit,
            "2" => WallpaperFitMode.Stretch,
            "0" => WallpaperFitMode.Center,
            "22" => WallpaperFitMode.Span,
            _ => WallpaperFitMode.Fill,
        };
    }

    /// <summary>适应模式分中文显示名。</summary>
    internal static string FitModeLabel(WallpaperFitMode mode) => mode switch
    {
        WallpaperFitMode.Fill => "填充",
        WallpaperFitMode.Fit => "适应",
        WallpaperFitMode.Stretch => "拉伸",
        WallpaperFitMode.Center => "居中",
        WallpaperFitMode.Span => "跨区",
        _ => "填充",
    };

    /// <summary>
    /// Uses binary units with up to one decimal for KB and two for MB. Example: 1536 gives 1.5 →
    /// "1.5 KB", and 5,242,880 gives 5120 KB → "5 MB". Zero or negative sizes show a dash.
    /// </summary>
    internal static string FormatFileSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "—";
        }

        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kb = bytes / 1024d;
        if (kb < 1024)
        {
            return $"{kb:0.#} KB";
        }

        return $"{kb / 1024d:0.##} MB";
    }

    /// <summary>
    /// A tier applies when either side reaches it, so 3840×1600 is tagged 4K and 2560×1080 is
    /// tagged 2K. A non-positive side gives an empty string.
    /// </summary>
    internal static string FormatResolutionTag(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return "";
        }

        if (width >= 3840 || height >= 2160)
        {
            return $"4K · {width}×{height}";
        }

        if (width >= 2560 || height >= 1440)
        {
            return $"2K · {width}×{height}";
        }

        if (width >= 1920 || height >= 1080)
        {
            return $"FHD · {width}×{height}";
        }

        return $"{width}×{height}";
    }

    /// <summary>
    /// Each call drops entries whose files are gone, which can rewrite the manifest. Only the Items
    /// list is copied, so callers cannot change the internal list, but the entry objects are
    /// shared.
    /// </summary>
    internal StaticWallpaperManifest GetSnapshot()
    {
        lock (_gate)
        {
            EnsureLoaded();
            PruneMissingFilesLocked();
            return _manifest with { Items = _manifest.Items.ToList() };
        }
    }

    /// <summary>
    /// Returns without saving when the value is unchanged, avoiding a needless disk write.
    /// </summary>
    internal void SetSingleClickApply(bool enabled)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (_manifest.SingleClickApply == enabled)
            {
                return;
            }

            _manifest = _manifest with { SingleClickApply = enabled };
            SaveLocked();
        }
    }

    /// <summary>
    /// Same no-op-when-equal rule as SetSingleClickApply; ApplyWallpaperAsync also overwrites this
    /// value.
    /// </summary>
    internal void SetFitModePreference(WallpaperFitMode mode)
    {
        lock (_gate)
        {
            EnsureLoaded();
            if (_manifest.FitMode == mode)
            {
                return;
            }

            _manifest = _manifest with { FitMode = mode };
            SaveLocked();
        }
    }

    /// <summary>读取当前系统真实壁纸状态（共享缓存副本是天然的“系统源图”持久引用）。</summary>
    internal SystemWallpaperSnapshot GetCurrentSystemSnapshot()
    {
        // Injected readers replace the real system reads.
        var path = _systemPathReader != null ? _systemPathReader() : ReadSystemWallpaperPath();
        var fit = _systemFitReader != null ? _systemFitReader() : ReadSystemFitMode();
        // Falls back to the full file name when there is no stem. Example: the extensionless
        // TranscodedWallpaper keeps its own name, and ".jpg" yields ".jpg".
        var name = string.IsNullOrWhiteSpace(path) ? "未检测到系统壁纸" : Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(path))
        {
            name = Path.GetFileName(path);
        }

        // Hashing runs before the lock on the calling thread, so slow disk reads do not block
        // other manifest users; unreadable, empty or oversized files leave hash null, and matching
        // then uses the path only.
        string? hash = null;
        string? matched = null;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Length > 0 && info.Length <= MaxImageBytes)
                {
                    hash = ComputeFileHash(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 读文件失败时不做匹配
            }
        }

        lock (_gate)
        {
            EnsureLoaded();
            // 优先按内容哈希匹配（可能是普通副本）
            if (!string.IsNullOrEmpty(hash))
            {
                // Content match first, so a copy of a library image stored elsewhere is still
                // recognized. The comparison ignores case because stored hashes are hex strings.
                matched = _manifest.Items.FirstOrDefault(i => string.Equals(i.ContentHash, hash, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            // Path fallback for files that could not be hashed.
            if (matched == null && !string.IsNullOrWhiteSpace(path))
            {
                matched = _manifest.Items.FirstOrDefault(i => string.Equals(i.FilePath, path, StringComparison.OrdinalIgnoreCase))?.Id;
            }
        }

        return new SystemWallpaperSnapshot(path, name, fit, hash, matched);
    }

    /// <summary>将外部图片文件复制进图库。后台线程执行。</summary>
    internal Task<StaticWallpaperImportResult> ImportFilesAsync(IEnumerable<string> sourcePaths, CancellationToken token = default) =>
        Task.Run(() => ImportFilesCore(sourcePaths, token), token);

    /// <summary>把“当前系统壁纸”绑定进图库。</summary>
    internal async Task<StaticWallpaperEntry?> ImportCurrentSystemWallpaperAsync(CancellationToken token = default)
    {
        // The snapshot, including its hash, is computed synchronously on the caller's thread
        // before any await.
        var snap = GetCurrentSystemSnapshot();
        if (string.IsNullOrWhiteSpace(snap.Path) || !File.Exists(snap.Path))
        {
            return null;
        }

        // 已能命中图库（哈希或原始路径）：直接返回
        if (!string.IsNullOrEmpty(snap.MatchedLibraryId))
        {
            // Looks the entry up again under the lock, because it may have been pruned since the
            // snapshot was taken.
            lock (_gate)
            {
                EnsureLoaded();
                var existing = _manifest.Items.FirstOrDefault(i => i.Id == snap.MatchedLibraryId);
                if (existing != null)
                {
                    return existing;
                }
            }
        }

        // 普通图片文件：直接作为静态壁纸导入
        return await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            // Files with a known extension go through the normal import. Anything else, such as
            // the extensionless TranscodedWallpaper cache, is decoded and re-encoded as PNG below.
            if (IsSupportedImageExtension(snap.Path))
            {
                // 复用 ImportFilesCore（单文件）
                var res = ImportFilesCore(new[] { snap.Path }, token);
                return res.AddedOrExisting.FirstOrDefault();
            }

            try
            {
                // Rejects files that decode to no frames or whose size CanDecodeSource refuses.
                if (!TryReadImageMetadata(snap.Path, out var width, out var height, out var accent))
                {
                    return null;
                }
                Directory.CreateDirectory(_libraryDir);
                // Stores the hash of the source file, not the PNG, so a later
                // GetCurrentSystemSnapshot on the same system file matches this entry by hash.
                var hash = ComputeFileHash(snap.Path);
                lock (_gate)
                {
                    EnsureLoaded();
                    // Counts a duplicate only while its file still exists.
                    var dup = _manifest.Items.FirstOrDefault(i =>
                        string.Equals(i.ContentHash, hash, StringComparison.OrdinalIgnoreCase) && File.Exists(i.FilePath));
                    if (dup != null)
                    {
                        return dup;
                    }
                }

                // The first 12 of the 32 hex digits of a new GUID, used as both the entry Id and
                // the file-name prefix.
                var entryId = Guid.NewGuid().ToString("N")[..12];
                var destPath = Path.Combine(_libraryDir, entryId + "_desktop_wallpaper.png");
                ConvertToPngFile(snap.Path, destPath);
                var destInfo = new FileInfo(destPath);
                var entry = new StaticWallpaperEntry(
                    entryId, "当前桌面壁纸", destPath, hash, width, height,
                    destInfo.Length, DateTime.UtcNow, accent, true);
                lock (_gate)
                {
                    EnsureLoaded();
                    // Inserted at the front so the newest import lists first.
                    _manifest.Items.Insert(0, entry);
                    SaveLocked();
                }
                return entry;
            }
            catch
            {
                // Any failure in decoding, conversion or saving gives null instead of an
                // exception.
                return null;
            }
        }, token).ConfigureAwait(false);
    }

    /// <summary>把图片设为系统桌面壁纸。提权不足时返回明确原因，不假装成功。</summary>
    internal async Task<(bool Success, string Message)> ApplyWallpaperAsync(string filePath, WallpaperFitMode fitMode, string? entryId = null, Func<Task>? stopDynamicWallpaper = null)
    {
        // A blank or missing path fails before anything is stopped or written.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return (false, "壁纸文件不存在，可能已被移动或删除。");
        }

        // The same full path is applied and then matched against entry FilePath values.
        var fullPath = Path.GetFullPath(filePath);

        // 与动态/视频上演逻辑互斥：用户明确选静态壁纸（含双击生效）时，
        // 先停掉已启用的动态壁纸引擎，避免“双引擎”覆盖刚写入的系统壁纸。
        bool stoppedDynamic = false;
        // The dynamic engine is stopped before the static image is applied, so it cannot cover the
        // new wallpaper. A failure to stop is only logged, and the apply continues.
        if (stopDynamicWallpaper != null)
        {
            try
            {
                await stopDynamicWallpaper().ConfigureAwait(false);
                stoppedDynamic = true;
            }
            catch (Exception ex)
            {
                App.Log("(static wallpaper) stop dynamic failed: " + ex.GetType().Name);
            }
        }

        // The registry write and SystemParametersInfo run on the thread pool.
        var ok = await Task.Run(() => _systemApplier != null
            ? _systemApplier(fullPath, fitMode)
            : ApplyToWindowsDesktop(fullPath, fitMode)).ConfigureAwait(false);
        if (!ok)
        {
            return (false, "未能设置系统桌面壁纸，请检查图片格式或系统权限。");
        }

        lock (_gate)
        {
            EnsureLoaded();
            // Without an explicit entryId the entry is found by path; with no match, ActiveId
            // becomes null. The used fit mode also becomes the stored preference.
            var id = entryId ?? _manifest.Items.FirstOrDefault(i => string.Equals(i.FilePath, fullPath, StringComparison.OrdinalIgnoreCase))?.Id;
            _manifest = _manifest with { ActiveId = id, FitMode = fitMode };
            SaveLocked();
        }

        // 玻璃效果按系统壁纸缓存，换壁纸后失效以便重算
        WallpaperGlassService.Invalidate();
        return (true, stoppedDynamic
            ? $"已切换静态壁纸（{FitModeLabel(fitMode)}），并自动停止动态视频壁纸。"
            : $"已应用静态壁纸（{FitModeLabel(fitMode)}）。");
    }

    /// <summary>后台解码预览用的低分辨率位图。</summary>
    internal static Task<BitmapSource?> LoadBitmapAsync(string filePath, int decodePixelWidth, CancellationToken token = default) =>
        Task.Run(() => LoadBitmapCore(filePath, decodePixelWidth), token);

    /// <summary>
    /// The file is copied into memory and decoded with OnLoad, so no file handle stays open. The
    /// width is clamped to 64..1920 (4000 becomes 1920), and the frozen bitmap can be used from the
    /// UI thread. Any failure returns null.
    /// </summary>
    internal static BitmapSource? LoadBitmapCore(string filePath, int decodePixelWidth)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(filePath);
            if (info.Length <= 0 || info.Length > MaxImageBytes)
            {
                return null;
            }

            // Opening with share flags that allow other writers and deleters lets files held by
            // other processes still be read.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            ms.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.DecodePixelWidth = Math.Clamp(decodePixelWidth, 64, 1920);
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A separator is appended to the root so that a sibling such as "...\Wallpapers2\x.jpg" does
    /// not pass as inside "...\Wallpapers". Paths GetFullPath rejects give false.
    /// </summary>
    private bool IsInsideLibrary(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = _libraryDir.EndsWith(Path.DirectorySeparatorChar) ? _libraryDir : _libraryDir + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// _loaded is set before reading, so a failed load is not retried on this instance. Manifests
    /// over 2 MiB (2,097,152 bytes) are ignored, leaving the empty default, and null Items becomes
    /// an empty list.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            if (File.Exists(_manifestPath) && new FileInfo(_manifestPath).Length <= 2_097_152)
            {
                var loaded = JsonSerializer.Deserialize<StaticWallpaperManifest>(File.ReadAllText(_manifestPath));
                if (loaded != null)
                {
                    _manifest = loaded with { Items = loaded.Items ?? new List<StaticWallpaperEntry>() };
                    PruneMissingFilesLocked();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // 损坏的 manifest：回退到空状态
            _manifest = new StaticWallpaperManifest(new List<StaticWallpaperEntry>(), null, WallpaperFitMode.Fill, false, false, false);
        }

        // 未登记过内置壁纸时播种随二进制打包的内置壁纸
        if (_seedBuiltInWallpapers && !_manifest.BuiltInSeeded)
        {
            // Runs after both a normal load and a corrupt-file reset, as long as the loaded
            // manifest has not recorded seeding.
            SeedBuiltInWallpapersLocked();
        }
    }

    /// <summary>把打包的内置壁纸资源落盘到图库并登记为可选项。调用方持有 _gate。</summary>
    private void SeedBuiltInWallpapersLocked()
    {
        try
        {
            // Built-in files are rewritten with FileMode.Create on every seeding run, even when
            // their entries already exist.
            Directory.CreateDirectory(_libraryDir);
            var asm = typeof(StaticWallpaperService).Assembly;
            var added = new List<StaticWallpaperEntry>();
            foreach (var spec in BuiltInWallpapers)
            {
                // Resources missing from the assembly are skipped.
                using var res = asm.GetManifestResourceStream(spec.Resource);
                if (res == null)
                {
                    continue;
                }

                var destPath = Path.Combine(_libraryDir, spec.FileName);
                using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    res.CopyTo(fs);
                }

                var info = new FileInfo(destPath);
                // Files that are empty or fail metadata reading are not listed.
                if (info.Length <= 0 || !TryReadImageMetadata(destPath, out var width, out var height, out var accent))
                {
                    continue;
                }

                // Skips registration when an entry has this Id, or an existing file has the same
                // content, so a user's copy of a built-in image is not listed twice.
                var hash = ComputeFileHash(destPath);
                // 已存在同 Id 或同内容的项：覆盖落盘的文件即可，不重复登记
                if (_manifest.Items.Any(i => string.Equals(i.Id, spec.Id, StringComparison.OrdinalIgnoreCase)
                    || (string.Equals(i.ContentHash, hash, StringComparison.OrdinalIgnoreCase) && File.Exists(i.FilePath))))
                {
                    continue;
                }

                added.Add(new StaticWallpaperEntry(spec.Id, spec.Name, destPath, hash, width, height, info.Length, DateTime.UtcNow, accent, true));
            }

            if (added.Count > 0)
            {
                _manifest.Items.AddRange(added);
            }

            // Marked seeded even when nothing was added, so seeding happens once per manifest. On
            // a caught exception the flag stays unset, and the next instance that loads tries
            // again.
            _manifest = _manifest with { BuiltInSeeded = true };
            SaveLocked();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            App.Log("(static wallpaper) seed built-in failed: " + ex.GetType().Name);
        }
    }

    /// <summary>首次启动无壁纸偏好时，把默认内置壁纸设成系统桌面壁纸（仅一次）。</summary>
    internal async Task<bool> EnsureDefaultWallpaperAppliedAsync()
    {
        // The target and fit mode are read under the lock, and the apply happens after it is
        // released, because ApplyWallpaperAsync awaits and takes the same lock itself.
        StaticWallpaperEntry? target;
        WallpaperFitMode fit;
        lock (_gate)
        {
            EnsureLoaded();
            // Skipped once the default has been applied, or when the user already has an active
            // wallpaper.
            if (_manifest.DefaultApplied || !string.IsNullOrWhiteSpace(_manifest.ActiveId))
            {
                return false;
            }

            target = _manifest.Items.FirstOrDefault(i =>
                string.Equals(i.Id, DefaultBuiltInWallpaperId, StringComparison.OrdinalIgnoreCase) && File.Exists(i.FilePath));
            if (target == null)
            {
                return false;
            }

            fit = _manifest.FitMode;
        }

        // ApplyWallpaperAsync records target.Id as ActiveId. DefaultApplied is set only on
        // success, so a failed attempt is retried on a later call.
        var applied = (await ApplyWallpaperAsync(target.FilePath, fit, target.Id).ConfigureAwait(false)).Success;
        if (applied)
        {
            lock (_gate)
            {
                _manifest = _manifest with { DefaultApplied = true };
                SaveLocked();
            }
        }

        return applied;
    }

    private void PruneMissingFilesLocked()
    {
        // Removes entries with a blank path or a missing file, and saves only when something was
        // removed.
        var removed = _manifest.Items.RemoveAll(i => string.IsNullOrWhiteSpace(i.FilePath) || !File.Exists(i.FilePath));
        if (removed > 0)
        {
            SaveLocked();
        }
    }

    /// <summary>
    /// Writes to a .tmp file, then moves it over the manifest, so the real file is replaced whole.
    /// A failure is logged rather than thrown, so memory and disk can differ until the next
    /// successful save; finally removes any leftover temp file.
    /// </summary>
    private void SaveLocked()
    {
        var tmp = _manifestPath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_manifestPath)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(_manifest, JsonOptions));
            File.Move(tmp, _manifestPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("(static wallpaper) save manifest failed: " + ex.GetType().Name);
        }
        finally
        {
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>读取图片尺寸与自然主题色（缩略同一解码：小图取色）。</summary>
    private static bool TryReadImageMetadata(string path, out int width, out int height, out string? accentHex)
    {
        // Outputs are zeroed first so that early false returns leave 0 and null.
        width = 0;
        height = 0;
        accentHex = null;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Decoding errors here are not caught and reach the caller.
        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            return false;
        }

        var meta = decoder.Frames[0];
        width = meta.PixelWidth;
        height = meta.PixelHeight;
        if (!WallpaperGlassService.CanDecodeSource(width, height))
        {
            return false;
        }

        try
        {
            // 小缩略图仅用于取色，DecodePixelWidth 下采样避免对数百 MB 位图逐像素计算
            fs.Position = 0;
            // Rewinds the same stream for a second, 48-pixel-wide decode used only for colour.
            var scaled = new BitmapImage();
            scaled.BeginInit();
            scaled.CacheOption = BitmapCacheOption.OnLoad;
            scaled.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            scaled.DecodePixelWidth = 48;
            scaled.StreamSource = fs;
            scaled.EndInit();
            // Bgra32 gives four bytes per pixel in B, G, R, A order, the layout
            // ExtractDominantAccentHex reads. A failure here clears only the accent; the size is
            // still returned.
            var pixelSource = new FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var w = pixelSource.PixelWidth;
            var h = pixelSource.PixelHeight;
            // Stride is w*4 bytes, so the buffer holds exactly w*h pixels.
            var pixels = new byte[w * h * 4];
            pixelSource.CopyPixels(pixels, w * 4, 0);
            accentHex = ExtractDominantAccentHex(pixels);
        }
        catch
        {
            accentHex = null;
        }

        return true;
    }

    /// <summary>
    /// 从 Bgra32 缩略像素里抽取“自然主题色”：按色彩饱和度
    /// 加权平均，使高饱和区域主导结果，近灰/近白背景几乎不贡献颜色。
    /// </summary>
    private static string? ExtractDominantAccentHex(byte[] pixels)
    {
        // Fewer than four pixels gives no colour.
        if (pixels.Length < 16)
        {
            return null;
        }

        double r = 0;
        double g = 0;
        double b = 0;
        double totalWeight = 0;
        for (int i = 0; i + 3 < pixels.Length; i += 4)
        {
            double blue = pixels[i];
            double green = pixels[i + 1];
            double red = pixels[i + 2];
            double mx = Math.Max(red, Math.Max(green, blue));
            double mn = Math.Min(red, Math.Min(green, blue));
            double chroma = mx > 0 ? (mx - mn) / mx : 0;
            // Chroma runs from 0 for greys to 1 for pure hues, so the weight runs from 0.2 to 2.2:
            // a saturated pixel counts 11 times as much as a grey one. Alpha is ignored.
            double weight = 0.2 + chroma * chroma * 2.0;
            r += red * weight;
            g += green * weight;
            b += blue * weight;
            totalWeight += weight;
        }

        if (totalWeight <= 0)
        {
            return null;
        }

        // Example: one pure red pixel (weight 2.2) and three white ones (0.2 each) give R = 255, G
        // = B = 255·0.6/2.8 ≈ 54.6 → 55, hence "#FF3737".
        var rr = (byte)Math.Clamp((int)Math.Round(r / totalWeight), 0, 255);
        var gg = (byte)Math.Clamp((int)Math.Round(g / totalWeight), 0, 255);
        var bb = (byte)Math.Clamp((int)Math.Round(b / totalWeight), 0, 255);
        return $"#{rr:X2}{gg:X2}{bb:X2}";
    }

    /// <summary>
    /// Decodes the whole image at full size, then writes it as a PNG, replacing any file already at
    /// the destination.
    /// </summary>
    private static void ConvertToPngFile(string sourcePath, string destPngPath)
    {
        using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.StreamSource = fs;
        bitmap.EndInit();
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var outFs = new FileStream(destPngPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(outFs);
    }

    /// <summary>
    /// SHA-256 of the whole file as 64 uppercase hex characters, the form stored in ContentHash.
    /// </summary>
    private static string ComputeFileHash(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>
    /// Keeps at most the first 40 characters, turns invalid file-name characters and whitespace
    /// into '_', and trims leading and trailing underscores. Example on Windows: "My Photo?.jpg"
    /// gives "My_Photo_.jpg"; a blank or all-underscore result becomes "wallpaper".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "wallpaper";
        }

        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(Math.Min(name.Length, 40));
        foreach (var ch in name)
        {
            if (sb.Length >= 40)
            {
                break;
            }

            sb.Append(invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch);
        }

        var result = sb.ToString().Trim('_');
        return string.IsNullOrEmpty(result) ? "wallpaper" : result;
    }

    /// <summary>读取 Windows 当前系统壁纸路径（立即生效的权威来源）。</summary>
    private static string ReadSystemWallpaperPath()
    {
        // The Win32 action code for reading the wallpaper path; the buffer holds 32,768
        // characters, enough for long paths.
        const uint SPI_GETDESKWALLPAPER = 0x0073;
        try
        {
            var sb = new StringBuilder(32768);
            var result = NativeMethods.SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0);
            var path = result ? sb.ToString() : "";
            // When the reported path is missing, the TranscodedWallpaper cache copy under the
            // Themes folder is tried. Empty is returned if neither exists.
            if (!File.Exists(path))
            {
                // 动态壁纸上演时路径可能不可用，回退 TranscodedWallpaper
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft", "Windows", "Themes", "TranscodedWallpaper");
            }

            return File.Exists(path) ? path : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A missing key or missing values reach FromRegistryValues as null and give Fill, and so does
    /// any exception.
    /// </summary>
    private static WallpaperFitMode ReadSystemFitMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            return FromRegistryValues(key?.GetValue("WallpaperStyle")?.ToString(), key?.GetValue("TileWallpaper")?.ToString());
        }
        catch
        {
            return WallpaperFitMode.Fill;
        }
    }

    /// <summary>
    /// Style and tile are written before the SystemParametersInfo call, so the broadcast change
    /// uses them. If the key cannot be opened, those writes are skipped but the image is still
    /// applied; exceptions give false.
    /// </summary>
    private static bool ApplyToWindowsDesktop(string fullPath, WallpaperFitMode fitMode)
    {
        try
        {
            var (style, tile) = ToRegistryValues(fitMode);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", writable: true))
            {
                key?.SetValue("WallpaperStyle", style, RegistryValueKind.String);
                key?.SetValue("TileWallpaper", tile, RegistryValueKind.String);
            }

            return SetDesktopWallpaper(SPI_SETDESKWALLPAPER, 0, fullPath,
                SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
        catch
        {
            return false;
        }
    }
}
