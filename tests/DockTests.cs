/*
 * Exercises the dock and desktop helpers through their static entry points. DockMergeService
 * builds and refreshes the dock list and decides what a tile click does to an app's windows.
 * MagnificationPhysics and DockHoverWave drive the hover animation, and FileZoneEdgePolicy places
 * the file panel. DesktopFileService sorts and moves desktop files, and TrayProtocol sizes the
 * tray grid. Merge works on a list that EnsureAnchoredUtilities has already prepared, so the tests
 * call them in that order. File tests run in a fresh temp folder that is deleted in finally, even
 * when an assertion fails.
 */
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tray;
using SydaFen.Views;

namespace SydaFen.Tests;

public class DockTests
{
    /// <summary>
    /// Builds a running-process record whose AppKey and ExePath are both the exe path. Backslashes
    /// become slashes before the name is taken because Path.GetFileNameWithoutExtension treats
    /// backslash as a separator only on Windows; with the swap, "C:\Apps\b.exe" yields "b" on every
    /// platform.
    /// </summary>
    private static RunningAppInfo Running(string exe, uint pid, params nint[] windows) => new()
    {
        Pid = pid,
        AppKey = exe,
        ExePath = exe,
        ProcessName = Path.GetFileNameWithoutExtension(exe.Replace('\\', '/')),
        Windows = windows.ToList()
    };

    /// <summary>
    /// Flattens the dock into a comparable string. Special tiles show their key and other tiles
    /// their name, with "~" marking an ephemeral tile, so "~b" is a tile that exists only while b
    /// runs.
    /// </summary>
    private static string Keys(IEnumerable<DockItem> items) =>
        string.Join(",", items.Select(i => i.IsSpecial ? i.SpecialKey : (i.IsEphemeral ? "~" : "") + i.Name));

    [Fact]
    public void MergeAnchorsUtilitiesAndPutsRunningAppsBeforeTheRightGroup()
    {
        // Starts with one pinned app and one special tile; the anchoring call must place the fixed
        // utilities around them.
        var items = new List<DockItem>
        {
            new() { Name = "a", TargetPath = @"C:\Apps\a.exe" },
            DockItem.Special("controlcenter", "控制中心"),
        };
        // Anchoring puts workbench and launchpad at the front, and add and trash just before the
        // existing controlcenter tile, keeping the pinned app between them.
        DockMergeService.EnsureAnchoredUtilities(items);
        Assert.Equal("workbench,launchpad,a,add,trash,controlcenter", Keys(items));

        // The pinned path is lower case and the running one is "A.EXE", so the match must ignore
        // case. b has no pinned tile, so it gets an ephemeral tile behind a separator, ahead of
        // the right-hand group.
        DockMergeService.Merge(items, new[] { Running(@"C:\Apps\A.EXE", 1, 10), Running(@"C:\Apps\b.exe", 2, 20) });
        Assert.Equal("workbench,launchpad,a,separator,~b,add,trash,controlcenter", Keys(items));
        // Index 2 is the pinned a tile, which takes the running state and only its own window
        // handle 10.
        Assert.True(items[2].IsRunning);
        Assert.Equal(new nint[] { 10 }, items[2].Windows);

        // b quits and a closes: the ephemeral and its separator go, a keeps its place.
        DockMergeService.Merge(items, Array.Empty<RunningAppInfo>());
        // An empty process list removes ephemerals and the separator but never pinned tiles.
        Assert.Equal("workbench,launchpad,a,add,trash,controlcenter", Keys(items));
        Assert.False(items[2].IsRunning);
        Assert.Empty(items[2].Windows);
    }

    [Fact]
    public void PinnedShortcutTargetTakesOverTheRunningAppsTile()
    {
        // Path.Combine gives a native path, so the pinned target and the running exe compare equal
        // on any platform.
        var exe = Path.Combine("C:", "Apps", "b.exe");
        var items = new List<DockItem> { DockItem.Special("controlcenter", "控制中心") };
        DockMergeService.EnsureAnchoredUtilities(items);
        DockMergeService.Merge(items, new[] { Running(exe, 2, 20) });
        Assert.Equal("workbench,launchpad,separator,~b,add,trash,controlcenter", Keys(items));

        // The add tile pins b.lnk by its resolved target and arguments.
        items.Insert(2, DockItem.FromApp(new AppItem { Name = "b", TargetPath = exe, Arguments = "--x" }));
        // Once a pinned tile points at the running exe, the next merge hands it the process. The
        // ephemeral ~b and its separator disappear, and the pinned tile's "--x" arguments do not
        // stop the match.
        DockMergeService.Merge(items, new[] { Running(exe, 2, 20) });
        Assert.Equal("workbench,launchpad,b,add,trash,controlcenter", Keys(items));
        Assert.True(items[2].IsRunning);
        Assert.Equal(new nint[] { 20 }, items[2].Windows);
    }

    [Fact]
    public void WindowToggleCyclesMinimizesOrActivates()
    {
        // A list holding only the zero handle gives nothing to act on.
        var none = DockMergeService.DetermineWindowToggleAction(new nint[] { 0 }, 5);
        Assert.Equal(WindowToggleActionKind.None, none.Kind);

        // Foreground 3 is the last of 1, 2, 3, so the cycle wraps to the first handle, 1.
        var cycle = DockMergeService.DetermineWindowToggleAction(new nint[] { 1, 2, 3 }, 3);
        Assert.Equal(new WindowToggleResult(WindowToggleActionKind.ActivateWindow, 1), cycle);

        // When the app's only window is already in front, the click minimizes it.
        var minimize = DockMergeService.DetermineWindowToggleAction(new nint[] { 7 }, 7);
        Assert.Equal(new WindowToggleResult(WindowToggleActionKind.MinimizeForeground, 7), minimize);

        // Foreground 9 is none of the app's windows, so the optional predicate picks handle 2 over
        // the first one.
        var restore = DockMergeService.DetermineWindowToggleAction(new nint[] { 1, 2 }, 9, h => h == 2);
        Assert.Equal(new WindowToggleResult(WindowToggleActionKind.ActivateWindow, 2), restore);

        // With the predicate rejecting every handle, the first handle in the list, 1, is
        // activated.
        var mru = DockMergeService.DetermineWindowToggleAction(new nint[] { 1, 2 }, 9, _ => false);
        Assert.Equal(new WindowToggleResult(WindowToggleActionKind.ActivateWindow, 1), mru);
    }

    [Fact]
    public void ScaleSpringAndHoverWaveSettle()
    {
        // 120 steps of 1/60 s simulate two seconds of the spring; the scale must settle on the 1.8
        // target to three decimals.
        double scale = 1, velocity = 0;
        for (var i = 0; i < 120; i++)
            (scale, velocity) = MagnificationPhysics.StepScale(scale, velocity, 1.8, 1 / 60.0);
        Assert.Equal(1.8, scale, 3);

        // Update returns true while the wave is still moving. The 600-step cap keeps a wave that
        // never settles from hanging the test.
        var wave = new DockHoverWave();
        var steps = 0;
        while (wave.Update(true, 100, 2, 130, 1 / 60.0) && steps < 600) steps++;
        Assert.Equal(1, wave.Amount);
        // At the pointer position 100 the scale reaches the maximum 2. At 400, which is 300 away
        // and beyond the 130 passed to Update, icons stay at 1.
        Assert.Equal(2, wave.Scale(100, 44), 1);
        Assert.Equal(1, wave.Scale(400, 44), 6);

        steps = 0;
        while (wave.Update(false, double.NaN, 2, 130, 1 / 60.0) && steps < 600) steps++;
        // Releasing the hover with a NaN position must decay the amount to 0 before the cap is
        // reached.
        Assert.True(steps < 600);
        Assert.Equal(0, wave.Amount);
    }

    [Fact]
    public void FileZoneSnapsOnlyToExposedEdges()
    {
        // Two side-by-side 1920x1080 screens; only edges not shared with another screen are
        // exposed.
        var left = new EdgeBounds(0, 0, 1920, 1080);
        var right = new EdgeBounds(1920, 0, 1920, 1080);
        var screens = new[] { left, right };

        // A panel hanging 200 past the left screen's outer edge snaps left.
        Assert.Equal(FileZoneEdge.Left, FileZoneEdgePolicy.DockSide(new EdgeBounds(-200, 100, 320, 600), left, screens));
        // Past the right edge of the left screen lies the right screen, so no snap.
        Assert.Equal(FileZoneEdge.None, FileZoneEdgePolicy.DockSide(new EdgeBounds(1800, 100, 320, 600), left, screens));
        // The panel's right edge, 3700 + 320 = 4020, passes the right screen's outer edge at 3840,
        // so it snaps right.
        Assert.Equal(FileZoneEdge.Right, FileZoneEdgePolicy.DockSide(new EdgeBounds(3700, 100, 320, 600), right, screens));

        // Placing at the right edge of a 1920x1040 area gives x = 1920 − 320 = 1600. With the NaN
        // height the panel gets 600, and the asserted y fits (1040 − 600) × 0.5 = 220.
        var placed = FileZoneEdgePolicy.Place(new EdgeBounds(0, 0, 1920, 1040), 320, double.NaN, 0, 0.5, FileZoneEdge.Right, false);
        Assert.Equal(new EdgeBounds(1600, 220, 320, 600), placed);
    }

    [Fact]
    public void DesktopFilesAreCategorisedAndMovedToFreeNames()
    {
        // Extensions match regardless of case, and a double extension like .tar.gz counts as an
        // archive; a name without an extension falls to Other.
        Assert.Equal(FileCategory.Image, DesktopFileService.Categorize("photo.JPG"));
        Assert.Equal(FileCategory.Document, DesktopFileService.Categorize("notes.md"));
        Assert.Equal(FileCategory.Archive, DesktopFileService.Categorize("backup.tar.gz"));
        Assert.Equal(FileCategory.Shortcut, DesktopFileService.Categorize("app.lnk"));
        Assert.Equal(FileCategory.Other, DesktopFileService.Categorize("README"));

        // A unique temp folder per run keeps parallel tests from touching each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "fenrinor-desk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // A free name comes back unchanged.
            Assert.Equal(Path.Combine(dir, "a.txt"), DesktopFileService.GetSafeDestPath(dir, "a.txt"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            // A directory named "a (1).txt" blocks that candidate just as a file would, so the
            // next free suffix is (2).
            Directory.CreateDirectory(Path.Combine(dir, "a (1).txt"));
            Assert.Equal(Path.Combine(dir, "a (2).txt"), DesktopFileService.GetSafeDestPath(dir, "a.txt"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void OrganizeSortsLooseFilesIntoFoldersAndUndoPutsThemBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fenrinor-organize-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Four loose files: an image, a text file, one without an extension and one whose name
            // starts with "~$".
            foreach (var name in new[] { "a.png", "b.txt", "c", "~$d.docx" })
                File.WriteAllText(Path.Combine(dir, name), "");

            // Only three move; the "~$" file stays where it is, as a later assertion checks.
            Assert.Equal(3, DesktopFileService.OrganizeDirectories(new[] { dir }, dir));
            // Files go into category folders under the target, and the extensionless file lands in
            // its own category folder.
            Assert.True(File.Exists(Path.Combine(dir, "图片", "a.png")));
            Assert.True(File.Exists(Path.Combine(dir, "其他", "c")));
            Assert.True(File.Exists(Path.Combine(dir, "~$d.docx")));
            // A second run finds everything already in place.
            Assert.Equal(0, DesktopFileService.OrganizeDirectories(new[] { dir }, dir));
            // UndoLastOrganize takes no arguments and reverses the organize that ran last. The
            // second run moved nothing, yet the assertion shows undo still restores a.png from the
            // first run.
            Assert.True(DesktopFileService.UndoLastOrganize());
            Assert.True(File.Exists(Path.Combine(dir, "a.png")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TrayGridIsAtMostFiveWide()
    {
        // Zero items still give one column, three items fit in one row of three, and twelve are
        // capped at five wide.
        Assert.Equal(1, TrayProtocol.ComputeGridColumns(0));
        Assert.Equal(3, TrayProtocol.ComputeGridColumns(3));
        Assert.Equal(5, TrayProtocol.ComputeGridColumns(12));
    }
}
