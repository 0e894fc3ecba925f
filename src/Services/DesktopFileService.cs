/*
 * Watches the user and common desktop folders, builds the file and folder lists shown by the UI,
 * and, when the OrganizeDesktopFiles setting is on, moves loose files into per-category subfolders
 * of the user's desktop. Watcher events from any thread go through QueueRefresh onto the
 * dispatcher, where an 800 ms debounce timer turns a burst into one tick that may call Organize
 * and then raises Changed. Organize works from ListFiles, and each move it makes is recorded in
 * _lastMoves so UndoLastOrganize can reverse the latest run. _isOrganizing and _lastMoves are
 * static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SydaFen.Services.Win32;

namespace SydaFen.Services;

/// <summary>
/// 桌面文件夹服务：文件分类、整理（按类型归入 图片/文档/压缩包/快捷方式/其他 子文件夹）、
/// 撤销整理。整理只在用户在设置中明确开启后执行 —— 桌面是用户的个人数据，绝不擅自移动。
/// </summary>
public sealed class DesktopFileService : IDisposable
{
    /// <summary>
    /// Restarted by every watcher event, so it fires only after 800 ms with no further event.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    public event Action? Changed;
    public static string DesktopPath =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    private readonly List<FileSystemWatcher> _watchers = [];
    private static bool _isOrganizing;
    private bool _disposed;

    public DesktopFileService()
    {
        _debounce = new(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(800) };
        // Organizing moves files, which raises watcher events and a second tick; that pass finds
        // the files already in their category folders and moves nothing.
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            if (System.Windows.Application.Current is App app && app.Settings.OrganizeDesktopFiles && !_isOrganizing)
                Organize();
            Changed?.Invoke();
        };
        // One watcher per existing desktop directory; a directory whose watcher cannot be created
        // is logged and skipped while the others keep running.
        foreach (var dir in DesktopDirectories())
        {
            try
            {
                // Subdirectories are included so changes inside the category folders refresh too;
                // a buffer overflow raises Error, which is also treated as a refresh request.
                var watcher = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += (_, _) => QueueRefresh();
                watcher.Deleted += (_, _) => QueueRefresh();
                watcher.Renamed += (_, _) => QueueRefresh();
                watcher.Changed += (_, _) => QueueRefresh();
                watcher.Error += (_, _) => QueueRefresh();
                _watchers.Add(watcher);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) { App.Log("桌面目录监视不可用: " + ex.GetType().Name); }
        }
    }

    private void QueueRefresh()
    {
        if (_disposed || _debounce.Dispatcher.HasShutdownStarted) return;
        // Watcher events arrive on thread-pool threads and the timer belongs to its dispatcher, so
        // the restart is posted there.
        _debounce.Dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            // Stop then Start resets the interval, so the tick comes 800 ms after the last event.
            _debounce.Stop();
            _debounce.Start();
        });
    }

    /// <summary>
    /// Blank or missing paths are dropped, and a common desktop that resolves to the user's path is
    /// listed once.
    /// </summary>
    internal static IEnumerable<string> DesktopDirectories() =>
        new[]
        {
            DesktopPath,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
        }.Where(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase);

    private static System.Windows.Media.ImageSource? TryIcon(string path)
    {
        // An icon failure leaves the item without an icon instead of dropping it.
        try { return IconService.GetIconSource(path); } catch { return null; }
    }

    // ── 分类 ──
    private static readonly Dictionary<FileCategory, string[]> CategoryExtensions = new()
    {
        [FileCategory.Image] = [".png", ".jpg", ".jpeg", ".jfif", ".gif", ".bmp", ".webp", ".svg", ".ico", ".cur", ".tiff", ".tif", ".heic", ".heif", ".avif", ".jxl", ".apng", ".psd", ".ai", ".eps", ".raw", ".cr2", ".nef", ".arw", ".dng", ".orf", ".rw2", ".tga", ".emf", ".wmf"],
        [FileCategory.Document] = [".txt", ".md", ".doc", ".docx", ".docm", ".dotx", ".pdf", ".xls", ".xlsx", ".xlsm", ".xlsb", ".ppt", ".pptx", ".pptm", ".potx", ".ppsx", ".rtf", ".csv", ".tsv", ".odt", ".ods", ".odp", ".wps", ".et", ".dps", ".ofd", ".caj", ".ceb", ".epub", ".mobi", ".azw3", ".fb2", ".djvu", ".xps", ".oxps", ".pages", ".numbers", ".key", ".tex", ".log", ".html", ".htm", ".mht", ".mhtml", ".json", ".xml", ".yaml", ".yml", ".ini", ".toml", ".sql", ".srt", ".ass", ".vtt"],
        [FileCategory.Archive] = [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".zst", ".lz4", ".lzma", ".cab", ".iso", ".img", ".wim", ".dmg"],
        [FileCategory.Shortcut] = [".lnk", ".url", ".website", ".appref-ms"]
    };

    /// <summary>
    /// These names are both the folders Organize creates and the subfolders ListFiles scans.
    /// </summary>
    private static readonly Dictionary<FileCategory, string> FolderNames = new()
    {
        [FileCategory.Image] = "图片",
        [FileCategory.Document] = "文档",
        [FileCategory.Archive] = "压缩包",
        [FileCategory.Shortcut] = "快捷方式",
        [FileCategory.Other] = "其他"
    };

    public static FileCategory Categorize(string path)
    {
        // Lower-cased so matching ignores case: "Photo.JPG" gives ".jpg" and Image, and a name
        // without an extension gives "" and falls through to Other.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        foreach (var (cat, exts) in CategoryExtensions)
            if (exts.Contains(ext)) return cat;
        return FileCategory.Other;
    }

    private static IEnumerable<string> EnumerateFilesSafe(string dir)
    {
        // ToList runs the enumeration inside the try, so a listing error yields an empty result
        // instead of throwing in the caller's loop.
        try { return Directory.EnumerateFiles(dir).ToList(); }
        catch { return []; }
    }

    private static bool IsTemporaryFileName(string name)
    {
        // Lock files starting with "~$" and partial-download extensions are treated as temporary.
        if (name.StartsWith("~$", StringComparison.Ordinal)) return true;
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".tmp" or ".crdownload" or ".part" or ".partial" or ".download" or ".opdownload";
    }

    private static bool IsIgnoredSystemMetadataFile(string name) =>
        name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase);

    private static string ResolveLnkTargetSafe(string lnkPath)
    {
        // Only .lnk files are resolved; .url, .website and .appref-ms give "", which makes
        // BuildItem drop them.
        if (!lnkPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return "";
        try { return AppScanService.ResolveShortcut(lnkPath).target; }
        catch { return ""; }
    }

    private static DesktopFileItem? BuildItem(string file)
    {
        try
        {
            var info = new FileInfo(file);
            // Hidden files, desktop.ini and thumbs.db are never listed.
            if (info.Attributes.HasFlag(FileAttributes.Hidden)) return null;
            if (IsIgnoredSystemMetadataFile(info.Name)) return null;
            var category = Categorize(file);
            bool isLnk = category == FileCategory.Shortcut;
            string? targetPath = null;
            // A .lnk stays only when it points to an existing Image, Document or Archive file, and
            // it takes the target's category; shortcuts to folders belong to ListFolders.
            if (isLnk)
            {
                targetPath = ResolveLnkTargetSafe(file);
                if (string.IsNullOrWhiteSpace(targetPath) ||
                    Directory.Exists(targetPath) ||
                    !File.Exists(targetPath))
                    return null;
                var targetCategory = Categorize(targetPath);
                if (targetCategory is not (FileCategory.Image or FileCategory.Document or FileCategory.Archive))
                    return null;
                category = targetCategory;
            }
            // A shortcut loses its .lnk suffix in Name while FullPath stays the .lnk:
            // "Budget.xlsx.lnk" shows as "Budget.xlsx" with category Document.
            return new DesktopFileItem
            {
                Name = isLnk ? Path.GetFileNameWithoutExtension(info.Name) : info.Name,
                FullPath = file,
                Category = category,
                IsShortcut = isLnk,
                Icon = TryIcon(file)
            };
        }
        catch { return null; }
    }

    public static List<DesktopFileItem> ListFiles()
    {
        return ListFiles(DesktopDirectories());
    }

    internal static List<DesktopFileItem> ListFiles(IEnumerable<string> desktops)
    {
        var desktopArray = new List<string>(desktops.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase)).ToArray();
        var items = new List<DesktopFileItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var desktop in desktopArray)
        {
            foreach (var file in EnumerateFilesSafe(desktop))
            {
                // Full paths compared case-insensitively, so a file reached twice is listed once.
                if (!seen.Add(Path.GetFullPath(file))) continue;
                var item = BuildItem(file);
                if (item != null) items.Add(item);
            }
        }

        foreach (var (cat, folderName) in FolderNames)
        {
            // The shortcut folder is not scanned, so files placed there stay out of the list.
            if (cat == FileCategory.Shortcut) continue;
            foreach (var desktop in desktopArray)
            {
                var dir = Path.Combine(desktop, folderName);
                if (!Directory.Exists(dir)) continue;
                foreach (var file in EnumerateFilesSafe(dir))
                {
                    if (!seen.Add(Path.GetFullPath(file))) continue;
                    var item = BuildItem(file);
                    if (item != null) items.Add(item);
                }
            }
        }
        return items.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>桌面上的文件夹及文件夹型快捷方式（归"文件夹"分区，点击打开）。</summary>
    public static List<DesktopFileItem> ListFolders()
    {
        return ListFolders(DesktopDirectories());
    }

    internal static List<DesktopFileItem> ListFolders(IEnumerable<string> desktops)
    {
        var folders = new List<DesktopFileItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each desktop contributes its visible subfolders, including the category folders Organize
        // creates, then its .lnk files that point to directories.
        foreach (var desktop in desktops.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(desktop).ToList(); }
            catch { dirs = []; }
        foreach (var dir in dirs)
        {
            try
            {
                var info = new DirectoryInfo(dir);
                if (info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                if (!seen.Add(Path.GetFullPath(dir))) continue;
                folders.Add(new()
                {
                    Name = info.Name,
                    FullPath = dir,
                    Category = FileCategory.Other,
                    Icon = TryIcon(dir)
                });
            }
            catch { }
        }
        foreach (var file in EnumerateFilesSafe(desktop).Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var info = new FileInfo(file);
                if (info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                var target = ResolveLnkTargetSafe(file);
                if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target)) continue;
                // Normalized and stripped of a trailing separator to match the keys of plain
                // folders, so a shortcut to a folder already listed is skipped.
                var full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                if (!seen.Add(full)) continue;
                // FullPath is the target directory, not the .lnk; the icon comes from the .lnk and
                // falls back to the target's.
                folders.Add(new()
                {
                    Name = Path.GetFileNameWithoutExtension(info.Name),
                    FullPath = target,
                    Category = FileCategory.Other,
                    IsShortcut = true,
                    Icon = TryIcon(file) ?? TryIcon(target)
                });
            }
            catch { }
        }
        }
        return folders.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ── 整理 ──
    public static string GetSafeDestPath(string folder, string fileName)
    {
        var dest = Path.Combine(folder, fileName);
        if (!File.Exists(dest) && !Directory.Exists(dest)) return dest;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Counts up until a name is free: with "a.png" and "a (1).png" taken, the result is "a
        // (2).png".
        int i = 1;
        while (true)
        {
            dest = Path.Combine(folder, $"{baseName} ({i}){ext}");
            if (!File.Exists(dest) && !Directory.Exists(dest)) return dest;
            i++;
        }
    }

    /// <summary>
    /// Pairs of (original path, new path) in move order for the latest run that moved anything;
    /// static, so it outlives Dispose.
    /// </summary>
    private static readonly List<(string Source, string Dest)> _lastMoves = [];

    /// <summary>用户在设置中开启后，桌面上的零散文件会按类型归入子文件夹。</summary>
    public static void Organize()
    {
        // Does nothing unless running inside App with OrganizeDesktopFiles on; files from every
        // desktop go to folders on the user's desktop.
        if (System.Windows.Application.Current is not App app || !app.Settings.OrganizeDesktopFiles) return;
        OrganizeDirectories(DesktopDirectories(), DesktopPath);
    }

    internal static int OrganizeDirectories(IEnumerable<string> desktops, string primaryDesktop)
    {
        // A run already in progress makes this call return 0.
        if (_isOrganizing) return 0;
        _isOrganizing = true;
        int moved = 0;
        int skipped = 0;

        try
        {
            var files = ListFiles(desktops);
            foreach (var f in files)
            {
                // Shortcuts, including .lnk files that took their target's category, are never
                // moved.
                if (f.Category != FileCategory.Shortcut && !f.IsShortcut)
                {
                    if (IsTemporaryFileName(f.Name)) continue;
                    try
                    {
                        var folder = Path.Combine(primaryDesktop, FolderNames[f.Category]);
                        // Files already in the matching folder of the primary desktop stay; a
                        // same-named folder on another desktop does not match, so its files move
                        // to the primary one.
                        if (Path.GetDirectoryName(f.FullPath)?.Equals(folder, StringComparison.OrdinalIgnoreCase) == true)
                            continue;
                        Directory.CreateDirectory(folder);
                        // A numbered free name plus File.Move without overwrite keeps existing
                        // files from being replaced.
                        var dest = GetSafeDestPath(folder, Path.GetFileName(f.FullPath));
                        File.Move(f.FullPath, dest);
                        // Only the latest run that moved something can be undone; its first move
                        // drops the previous undo list, so a run that moves nothing keeps it.
                        if (moved == 0) _lastMoves.Clear();
                        _lastMoves.Add((f.FullPath, dest));
                        moved++;
                    }
                    catch (Exception ex)
                    {
                        App.Log($"桌面整理跳过 {f.Name}: {ex.Message}");
                        skipped++;
                        continue;
                    }
                }
            }
            App.Log($"桌面整理完成: 移动 {moved} 个，跳过 {skipped} 个");
            return moved;
        }
		catch (Exception ex)
		{
			// Errors outside the per-file handler, such as while listing, end the run and return
			// the count moved so far.
			App.Log($"桌面整理失败: {ex.Message}");
			return moved;
		}
		finally
		{
			// Cleared in finally so an exception cannot leave organizing blocked.
			_isOrganizing = false;
		}
	}

    /// <summary>撤销上次整理（把文件移回桌面）。</summary>
    public static bool UndoLastOrganize()
    {
        if (_lastMoves.Count == 0) return false;
        int restored = 0;
        // Walks backwards so files return in reverse move order.
        for (int i = _lastMoves.Count - 1; i >= 0; i--)
        {
            var (source, dest) = _lastMoves[i];
            try
            {
                if (!File.Exists(dest)) continue;
                // If something now occupies the original path, the file comes back beside it under
                // a numbered name.
                var target = File.Exists(source) ? GetSafeDestPath(Path.GetDirectoryName(source)!, Path.GetFileName(source)) : source;
                File.Move(dest, target);
                restored++;
            }
            catch { }
        }
        App.Log($"撤销整理: 还原 {restored}/{_lastMoves.Count} 个文件");
        // Cleared even when some moves failed, so a second undo does nothing; the result is true
        // when at least one file came back.
        _lastMoves.Clear();
        return restored > 0;
    }

    public void Dispose()
    {
        _debounce.Stop();
        // Posted QueueRefresh callbacks check this flag and then leave the timer alone.
        _disposed = true;
        foreach (var w in _watchers)
            w.Dispose();
        _watchers.Clear();
    }
}

/// <summary>
/// Identity is FullPath compared case-insensitively; name, category and icon play no part.
/// </summary>
public class DesktopFileItem : IEquatable<DesktopFileItem>
{
    public string Name { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public FileCategory Category { get; init; }
    public bool IsShortcut { get; init; }
    public System.Windows.Media.ImageSource? Icon { get; init; }

    public bool Equals(DesktopFileItem? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return string.Equals(FullPath, other.FullPath, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object? obj) => Equals(obj as DesktopFileItem);
    /// <summary>
    /// Uses the same case-insensitive comparer as Equals, so equal items hash alike in sets and
    /// dictionaries.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);
}
