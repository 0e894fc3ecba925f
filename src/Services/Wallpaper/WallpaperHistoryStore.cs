using System.IO;
using System.Text.Json;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper;

/// <summary>One video in the dynamic wallpaper library, newest use first.</summary>
internal sealed record DynamicWallpaperRecentItem(string Path, string Name, DateTime LastUsedUtc);

/// <summary>DuplicateCount counts inputs already in the library; inputs that are no local video are skipped.</summary>
internal sealed record WallpaperHistoryImportResult(IReadOnlyList<DynamicWallpaperRecentItem> AddedOrExisting, int NewlyAddedCount, int DuplicateCount);

/// <summary>
/// The recent / imported video wallpapers, kept as JSON beside wallpaper.json. Paths are compared
/// case-insensitively as full paths; only local MP4/WMV/AVI files are taken.
/// </summary>
internal sealed class WallpaperHistoryStore
{
    internal const int MaxItems = 48;
    private readonly string _file;

    internal WallpaperHistoryStore() : this(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "MomiDesk", "wallpaper-history.json"))
    { }

    internal WallpaperHistoryStore(string file) => _file = file;

    internal IReadOnlyList<DynamicWallpaperRecentItem> GetRecent() =>
        Load().Where(i => File.Exists(i.Path)).ToList();

    /// <summary>Moves (or adds) the path to the front as the latest used video.</summary>
    internal void Record(string path)
    {
        var full = Normalize(path);
        if (full is null) return;
        var items = Load();
        items.RemoveAll(i => Same(i.Path, full));
        items.Insert(0, new DynamicWallpaperRecentItem(full, Path.GetFileNameWithoutExtension(full), DateTime.UtcNow));
        Save(items);
    }

    internal void Remove(string path)
    {
        var full = Normalize(path) ?? path;
        var items = Load();
        if (items.RemoveAll(i => Same(i.Path, full)) > 0) Save(items);
    }

    internal WallpaperHistoryImportResult AddVideos(IEnumerable<string> paths)
    {
        var items = Load();
        var result = new List<DynamicWallpaperRecentItem>();
        int added = 0, duplicates = 0;
        foreach (var path in paths)
        {
            var full = Normalize(path);
            if (full is null || !File.Exists(full)) continue;
            var existing = items.FirstOrDefault(i => Same(i.Path, full));
            if (existing is not null)
            {
                duplicates++;
                if (!result.Contains(existing)) result.Add(existing);
                continue;
            }
            var item = new DynamicWallpaperRecentItem(full, Path.GetFileNameWithoutExtension(full), DateTime.UtcNow);
            items.Insert(0, item);
            result.Add(item);
            added++;
        }
        if (added > 0) Save(items);
        return new WallpaperHistoryImportResult(result, added, duplicates);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            return WallpaperProtocol.IsLocalVideo(full) ? full : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private List<DynamicWallpaperRecentItem> Load()
    {
        try
        {
            if (File.Exists(_file) && new FileInfo(_file).Length <= 256 * 1024)
                return JsonSerializer.Deserialize<List<DynamicWallpaperRecentItem>>(File.ReadAllText(_file)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    private void Save(List<DynamicWallpaperRecentItem> items)
    {
        string temp = _file + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(items.Take(MaxItems).ToList()));
            File.Move(temp, _file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
