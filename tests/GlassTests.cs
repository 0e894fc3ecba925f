/*
 * Covers the wallpaper and glass-appearance logic. WallpaperProtocol frames requests as a
 * little-endian length followed by JSON, and it ranks pause reasons. WallpaperHistoryStore
 * persists recent videos in a JSON file. DesktopTopology picks the window that will host the video
 * from a snapshot of desktop windows. GlassMaterialPolicy clamps strength and chooses a rendering
 * path, and ThemeTokens round-trips through JSON. All the tests feed plain data, so no real
 * windows are needed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using SydaFen.Models;
using SydaFen.Services.Appearance;
using SydaFen.Services.Wallpaper;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Tests;

public class GlassTests
{
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "glass-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task ProtocolFramesLengthPrefixedJsonAndRefusesOversizeFrames()
    {
        // The frame is written to memory so its bytes can be checked directly.
        using var stream = new MemoryStream();
        await WallpaperProtocol.WriteAsync(stream, new WallpaperRequest("Load", "C:\\v.mp4", Muted: false));
        // The first 4 bytes hold the body length, so the stream length minus 4 must equal it.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.ToArray()));
        stream.Position = 0;
        var back = await WallpaperProtocol.ReadAsync<WallpaperRequest>(stream);
        Assert.Equal(new WallpaperRequest("Load", "C:\\v.mp4", Muted: false), back);

        // A body of MaxFrame characters plus JSON overhead exceeds the limit, so writing throws
        // instead of emitting the frame.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            WallpaperProtocol.WriteAsync(new MemoryStream(), new WallpaperRequest("Load", new string('x', WallpaperProtocol.MaxFrame))));
        var header = new byte[4];
        // A header claiming MaxFrame + 1 bytes, with no body behind it, must fail on the length
        // check alone.
        BinaryPrimitives.WriteInt32LittleEndian(header, WallpaperProtocol.MaxFrame + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => WallpaperProtocol.ReadAsync<WallpaperReply>(new MemoryStream(header)));
    }

    [Fact]
    public void PauseReasonPutsUserBeforeLockBeforeFullscreen()
    {
        // The three flags are ranked: the first wins over the second, the second over the third,
        // and none set gives an empty string.
        Assert.Equal("User", WallpaperProtocol.PauseReason(true, true, true));
        Assert.Equal("Session", WallpaperProtocol.PauseReason(false, true, true));
        Assert.Equal("Fullscreen", WallpaperProtocol.PauseReason(false, false, true));
        Assert.Equal("", WallpaperProtocol.PauseReason(false, false, false));
    }

    [Fact]
    public void HistoryStoreKeepsRecentVideosNewestFirstAcrossInstances()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "history.json");
        var a = Path.Combine(dir, "a.mp4");
        var b = Path.Combine(dir, "b.wmv");
        File.WriteAllText(a, "");
        File.WriteAllText(b, "");
        var store = new WallpaperHistoryStore(file);

        // a appears twice and c.txt is not a video, so two are added, one is a duplicate, and
        // c.txt adds nothing.
        var result = store.AddVideos(new[] { a, b, a, Path.Combine(dir, "c.txt") });
        Assert.Equal(2, result.NewlyAddedCount);
        Assert.Equal(1, result.DuplicateCount);
        Assert.Equal(new[] { a, b }, result.AddedOrExisting.Select(i => i.Path));

        // Record marks a as used; a fresh store on the same file must read back the same order,
        // newest first.
        store.Record(a);
        var reopened = new WallpaperHistoryStore(file);
        Assert.Equal(new[] { a, b }, reopened.GetRecent().Select(i => i.Path));
        // Removal is written to the file too, so a third instance sees only b.
        reopened.Remove(a);
        Assert.Equal(b, Assert.Single(new WallpaperHistoryStore(file).GetRecent()).Path);
    }

    [Fact]
    public void TopologyPicksTheWallpaperParentBehindTheIcons()
    {
        // The shell's process id; only nodes owned by it qualify.
        const uint shell = 7;
        // Classic desktop: Progman holds the icons, an empty WorkerW behind it takes the video.
        var classic = new List<DesktopNode>
        {
            new(10, 0, shell, "Progman", true, 0, 0),
            new(11, 10, shell, "SHELLDLL_DefView", true, 0, 1),
            new(20, 0, shell, "WorkerW", true, 0, 2),
        };
        // In the classic case the empty top-level WorkerW 20 hosts the wallpaper, behind the icon
        // view 11 inside Progman 10.
        var legacy = DesktopTopology.Select(classic, shell);
        Assert.Equal(new DesktopPlan(DesktopMode.LegacyWorker, 20, 11, 10, shell), legacy);

        // Raised desktop: unredirected Progman, layered icon view, wallpaper WorkerW inside Progman.
        var raised = new List<DesktopNode>
        {
            new(10, 0, shell, "Progman", true, DesktopTopology.NoRedirection, 0),
            new(11, 10, shell, "SHELLDLL_DefView", true, DesktopTopology.Layered, 1),
            new(12, 10, shell, "WorkerW", true, 0, 2),
        };
        // With Progman unredirected and the icon view layered, the WorkerW inside Progman is
        // chosen and the mode switches.
        Assert.Equal(DesktopMode.RaisedDesktop, DesktopTopology.Select(raised, shell)!.Mode);

        // Process id 0 matches no node, and without the WorkerW no host exists; both cases give
        // null instead of a partial plan.
        Assert.Null(DesktopTopology.Select(classic, 0));
        Assert.Null(DesktopTopology.Select(classic.Take(2).ToList(), shell));
        // The report is JSON whose Selected property names the chosen mode.
        using var report = JsonDocument.Parse(DesktopTopology.Report(classic, shell, legacy, "ReadOnly", 0));
        Assert.Equal("LegacyWorker", report.RootElement.GetProperty("Selected").GetString());
    }

    [Fact]
    public void MaterialPolicyClampsStrengthAndPicksTheGlassPath()
    {
        // A NaN strength falls back to the 0.18 default.
        Assert.Equal(.18, GlassMaterialPolicy.Strength(double.NaN));
        // Strength is capped at 0.95, so an input of 5 gives the same alpha.
        Assert.Equal(GlassMaterialPolicy.MainAlpha(.95), GlassMaterialPolicy.MainAlpha(5));
        Assert.InRange(GlassMaterialPolicy.LayeredFallbackAlpha(.95), 26, 64);
        // A false first flag forces the accessible solid path even with every other flag set. The
        // remaining cases step through Native, Wallpaper and LayeredTint.
        Assert.Equal(GlassMaterialPolicy.Path.AccessibleSolid, GlassMaterialPolicy.Select(false, false, true, true));
        Assert.Equal(GlassMaterialPolicy.Path.Native, GlassMaterialPolicy.Select(true, false, true, true));
        Assert.Equal(GlassMaterialPolicy.Path.Wallpaper, GlassMaterialPolicy.Select(true, true, true, true));
        Assert.Equal(GlassMaterialPolicy.Path.LayeredTint, GlassMaterialPolicy.Select(true, true, false, false));
        // Preset matching accepts "Lens_Ice" but not "glacier".
        Assert.True(GlassMaterialPolicy.IsLiquidPreset("Lens_Ice"));
        Assert.False(GlassMaterialPolicy.IsLiquidPreset("glacier"));
    }

    [Fact]
    public void ThemeJsonExportImportRoundTrips()
    {
        // The accent is changed before export, so the round trip carries a non-default value.
        var theme = ThemeTokens.LiquidDroplet(true);
        theme.Accent.Main = "#FF3366";
        var back = ThemeTokens.FromJson(theme.ToJson());
        Assert.NotNull(back);
        // Comparing the re-exported JSON checks every token at once.
        Assert.Equal(theme.ToJson(), back!.ToJson());
        // Malformed JSON yields null rather than an exception.
        Assert.Null(ThemeTokens.FromJson("{ not json"));
    }
}
