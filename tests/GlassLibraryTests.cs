/*
 * Checks StaticWallpaperService in two ways. Fit modes must survive conversion to the registry's
 * style and tile strings and back. Importing into the library must recognise content duplicates
 * through the SHA-256 hash kept in the manifest. The import test seeds a manifest by hand, then
 * points a service at it and at a separate library folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SydaFen.Services.Wallpaper;

namespace SydaFen.Tests;

public class GlassLibraryTests
{
    /// <summary>
    /// Each call returns a new, unique folder under the system temp path.
    /// </summary>
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "glass-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void FitModesRoundTripThroughTheRegistryValues()
    {
        // Every enum value must come back unchanged from its own registry pair.
        foreach (var mode in Enum.GetValues<WallpaperFitMode>())
        {
            var (style, tile) = StaticWallpaperService.ToRegistryValues(mode);
            Assert.Equal(mode, StaticWallpaperService.FromRegistryValues(style, tile));
        }
        // Pairs the service never writes still map to a mode: this pair reads as Center, and an
        // unparsable style falls back to Fill.
        Assert.Equal(WallpaperFitMode.Center, StaticWallpaperService.FromRegistryValues("10", "1"));
        Assert.Equal(WallpaperFitMode.Fill, StaticWallpaperService.FromRegistryValues("junk", "0"));
    }

    [Fact]
    public async Task LibraryImportFindsDuplicatesByContentAndRejectsOtherFiles()
    {
        var dir = TempDir();
        var original = Path.Combine(dir, "a.png");
        // 256 random bytes give a file whose content no other test file shares; the copy has the
        // same bytes under another name.
        File.WriteAllBytes(original, RandomNumberGenerator.GetBytes(256));
        var copy = Path.Combine(dir, "copy of a.png");
        File.Copy(original, copy);
        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "x");
        // The hex SHA-256 of the content is stored in the manifest entry, so the import can match
        // the copy by hash rather than by name.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original)));
        var manifestPath = Path.Combine(dir, "manifest.json");
        var existing = new StaticWallpaperEntry("abc", "a", original, hash, 10, 10, 256, DateTime.UtcNow);
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new StaticWallpaperManifest(new() { existing })));
        var service = new StaticWallpaperService(Path.Combine(dir, "lib"), manifestPath);

        // The input holds one content duplicate, one non-image file and one path that does not
        // exist.
        var result = await service.ImportFilesAsync(new[] { copy, text, Path.Combine(dir, "missing.jpg") });

        // The copy counts as a duplicate and returns the existing entry "abc"; the text file and
        // the missing path are both rejected.
        Assert.Equal(0, result.NewlyAddedCount);
        Assert.Equal(1, result.DuplicateCount);
        Assert.Equal(2, result.RejectedCount);
        Assert.Equal("abc", Assert.Single(result.AddedOrExisting).Id);
        // Removing drops the manifest entry; a second attempt finds nothing and returns false.
        Assert.True(service.RemoveEntry("abc"));
        Assert.Empty(service.GetSnapshot().Items);
        Assert.True(File.Exists(original)); // not inside the library folder: never deleted
        Assert.False(service.RemoveEntry("abc"));
    }
}
