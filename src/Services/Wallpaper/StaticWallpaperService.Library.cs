using System.IO;

namespace SydaFen.Services.Wallpaper;

internal sealed partial class StaticWallpaperService
{
    /// <summary>
    /// Copies the images into the library. Same content (by hash) as an entry already listed is a
    /// duplicate and returns that entry; missing, oversized, unsupported or undecodable files are
    /// rejected. New entries go to the front.
    /// </summary>
    private StaticWallpaperImportResult ImportFilesCore(IEnumerable<string> sourcePaths, CancellationToken token)
    {
        var result = new List<StaticWallpaperEntry>();
        int added = 0, duplicates = 0, rejected = 0;
        foreach (var source in sourcePaths)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var full = Path.GetFullPath(source);
                var info = new FileInfo(full);
                if (!IsSupportedImageExtension(full) || !info.Exists || info.Length <= 0 || info.Length > MaxImageBytes)
                {
                    rejected++;
                    continue;
                }

                var hash = ComputeFileHash(full);
                if (FindByHash(hash) is { } existing)
                {
                    duplicates++;
                    if (!result.Contains(existing)) result.Add(existing);
                    continue;
                }

                if (!TryReadImageMetadata(full, out var width, out var height, out var accent))
                {
                    rejected++;
                    continue;
                }

                var id = Guid.NewGuid().ToString("N")[..12];
                var dest = full;
                var managed = !IsInsideLibrary(full);
                if (managed)
                {
                    Directory.CreateDirectory(_libraryDir);
                    dest = Path.Combine(_libraryDir, id + "_" + SanitizeFileName(Path.GetFileNameWithoutExtension(full)) + Path.GetExtension(full).ToLowerInvariant());
                    File.Copy(full, dest, overwrite: false);
                }

                var entry = new StaticWallpaperEntry(id, Path.GetFileNameWithoutExtension(full), dest, hash, width, height,
                    new FileInfo(dest).Length, DateTime.UtcNow, accent, managed);
                lock (_gate)
                {
                    EnsureLoaded();
                    _manifest.Items.Insert(0, entry);
                }
                result.Add(entry);
                added++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
            {
                rejected++;
            }
        }

        if (added > 0)
        {
            lock (_gate) { SaveLocked(); }
        }

        return new StaticWallpaperImportResult(result, added, duplicates, rejected);
    }

    private StaticWallpaperEntry? FindByHash(string hash)
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _manifest.Items.FirstOrDefault(i =>
                string.Equals(i.ContentHash, hash, StringComparison.OrdinalIgnoreCase) && File.Exists(i.FilePath));
        }
    }

    /// <summary>
    /// Drops the entry from the library (and its copied file from the library folder); false when
    /// no such entry exists.
    /// </summary>
    internal bool RemoveEntry(string id)
    {
        StaticWallpaperEntry? entry;
        lock (_gate)
        {
            EnsureLoaded();
            entry = _manifest.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                return false;
            }

            _manifest.Items.Remove(entry);
            if (string.Equals(_manifest.ActiveId, entry.Id, StringComparison.OrdinalIgnoreCase))
            {
                _manifest = _manifest with { ActiveId = null };
            }
            SaveLocked();
        }

        if (entry.IsManagedCopy && IsInsideLibrary(entry.FilePath))
        {
            try { File.Delete(entry.FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.Log("(static wallpaper) remove file failed: " + ex.GetType().Name);
            }
        }

        return true;
    }
}
