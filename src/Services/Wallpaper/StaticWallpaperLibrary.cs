/*
 * Records describing one stored static wallpaper, the persisted library manifest with its active
 * selection and display options, and the tallies returned from an import that may add, match or
 * reject files.
 */
namespace SydaFen.Services.Wallpaper;

internal sealed record StaticWallpaperEntry(string Id, string Name, string FilePath, string ContentHash, int Width, int Height, long FileSizeBytes, DateTime AddedUtc, string? AccentHex = null, bool IsManagedCopy = true);
internal sealed record StaticWallpaperManifest(List<StaticWallpaperEntry> Items, string? ActiveId = null, WallpaperFitMode FitMode = WallpaperFitMode.Fill, bool SingleClickApply = false, bool BuiltInSeeded = false, bool DefaultApplied = false);
internal sealed record StaticWallpaperImportResult(IReadOnlyList<StaticWallpaperEntry> AddedOrExisting, int NewlyAddedCount, int DuplicateCount, int RejectedCount);
