/*
 * Tests the launchpad's pure logic: search ranking and disk-search filters, and shortcut
 * classification with name cleanup. It also covers the folder layout model and its JSON store,
 * paging and folder-grid geometry, the dismissal rule, and app catalogue comparison. The last test
 * checks the byte layout of EverythingIpcClient query and reply packets. xUnit creates a new
 * instance of the class for every test, so the constructor makes a fresh temp folder each time and
 * Dispose deletes it.
 */
using System.Text;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Search;
using SydaFen.Views;

namespace SydaFen.Tests;

public sealed class LaunchpadTests : IDisposable
{
    /// <summary>
    /// The folder is unique per instance, so tests running side by side never share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fenrinor-launchpad-" + Guid.NewGuid().ToString("N"));

    public LaunchpadTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void RankerOrdersPrefixWordPrefixAcronymAndFuzzyHits()
    {
        // A name prefix scores highest here. A word prefix inside a longer name scores less,
        // written as 780 − 19, where 19 is the length of the name.
        Assert.Equal(895, AppSearchRanker.Score("Notes", null, "no"));
        Assert.Equal(780 - 19, AppSearchRanker.Score("Microsoft Word 2016", null, "word"));
        // The initials of the words match "vsc".
        Assert.Equal(720, AppSearchRanker.Score("Visual Studio Code", null, "vsc"));
        // "psp" appears only as scattered letters in order, the weakest kind of hit.
        Assert.Equal(200, AppSearchRanker.Score("Photoshop", null, "psp"));
        // The second argument supplies extra keywords, so a name in another script still matches a
        // Latin-letter query.
        Assert.Equal(560, AppSearchRanker.Score("微信", "wechat weixin", "weixin"));
        Assert.Equal(0, AppSearchRanker.Score("Calculator", null, "z"));

        // Rank keeps only names that score and puts the best first; Calculator has no hit and is
        // dropped.
        var ranked = AppSearchRanker.Rank(new[] { "Notepad++ Portable", "Calculator", "Notes" }, "no", n => n);
        Assert.Equal(new[] { "Notes", "Notepad++ Portable" }, ranked);
    }

    [Fact]
    public void DiskSearchPolicyFiltersExecutablesFoldersAndTerms()
    {
        // Executables named like installers, such as setup64.exe, are refused, and so are
        // non-executables.
        Assert.True(ApplicationSearchPolicy.IsExecutable(Path.Combine("apps", "Code.exe")));
        Assert.False(ApplicationSearchPolicy.IsExecutable(Path.Combine("apps", "setup64.exe")));
        Assert.False(ApplicationSearchPolicy.IsExecutable(Path.Combine("apps", "readme.txt")));
        Assert.True(ApplicationSearchPolicy.SkipDirectory("node_modules"));
        Assert.False(ApplicationSearchPolicy.SkipDirectory("temp2"));
        // Every term must appear in the name or the path: "studio" is in the name and "tools" in
        // the path. One missing term, or a blank query, fails the match.
        Assert.True(ApplicationSearchPolicy.Matches("Visual Studio Code", "d:/tools/code.exe", "studio tools"));
        Assert.False(ApplicationSearchPolicy.Matches("Code", "code.exe", "code missing"));
        Assert.False(ApplicationSearchPolicy.Matches("Code", "code.exe", "   "));
        // The query is trimmed, quotes are stripped from each term, each term is quoted again, and
        // an extension filter is put in front.
        Assert.Equal("ext:exe;lnk;appref-ms \"my\" \"app\"", ApplicationSearchPolicy.EverythingQuery(" my \"app\" "));
    }

    [Fact]
    public void FilterClassifiesShortcutsAndCleansNames()
    {
        // The display name, target file and arguments all count. An uninstall word in the name or
        // an unins target marks an uninstaller, but an Update.exe target launched with
        // --processStart stays a normal app.
        Assert.Equal(LaunchpadItemKind.NormalApp, LaunchpadFilter.Classify("Notes", "notes.exe", ""));
        Assert.Equal(LaunchpadItemKind.Uninstaller, LaunchpadFilter.Classify("Uninstall Notes", "notes.exe", ""));
        Assert.Equal(LaunchpadItemKind.Uninstaller, LaunchpadFilter.Classify("Notes", "unins000.exe", ""));
        Assert.Equal(LaunchpadItemKind.NormalApp, LaunchpadFilter.Classify("Discord", "Update.exe", "--processStart Discord.exe"));
        Assert.Equal(LaunchpadItemKind.Documentation, LaunchpadFilter.Classify("Readme", "notes.exe", ""));
        Assert.Equal(LaunchpadItemKind.DeveloperTool, LaunchpadFilter.Classify("Developer Command Prompt", "cmd.exe", ""));
        Assert.Equal(LaunchpadItemKind.SystemUtility, LaunchpadFilter.Classify("Services", "services.msc", ""));
        Assert.Equal(LaunchpadItemKind.AuxiliaryFile, LaunchpadFilter.Classify("Site", "site.url", ""));
        // Developer tools show along with system tools, while system utilities are hidden by
        // default.
        Assert.True(LaunchpadFilter.ShowWithSystemTools(LaunchpadItemKind.DeveloperTool));
        Assert.False(LaunchpadFilter.ShowByDefault(LaunchpadItemKind.SystemUtility));

        // Copy and shortcut suffixes and the .lnk extension are removed, but a tag such as (x64)
        // stays in the display name.
        Assert.Equal("App", LaunchpadFilter.CleanDisplayName("App - Copy (2).lnk"));
        Assert.Equal("App (x64)", LaunchpadFilter.CleanDisplayName("App (x64) - Shortcut"));
        // NameKey also lowercases the name and drops the (x64) tag, so variants of one app share a
        // key.
        Assert.Equal("app", LaunchpadFilter.NameKey("App (x64) - Shortcut"));
        // Only entries with an application part after "!" pass, and the VCLibs package is refused.
        Assert.True(LaunchpadFilter.IsAppsFolderEntryAllowed("Contoso.Notes_8wekyb!App", "Notes"));
        Assert.False(LaunchpadFilter.IsAppsFolderEntryAllowed("Microsoft.VCLibs.140_8wekyb!App", "VCLibs"));
        Assert.False(LaunchpadFilter.IsAppsFolderEntryAllowed("Contoso.Notes_8wekyb", "Notes"));
    }

    [Fact]
    public void LayoutKeepsEachAppInOneFolderAndDissolvesToRoot()
    {
        // A deliberately messy layout: folder ids differing only in case, a blank root entry, an
        // app in two folders, a blank folder name, and duplicate or nameless pins.
        var layout = new LaunchpadLayout
        {
            RootOrder = new List<string> { "a", "b", "A", " ", "folder:f1" },
            Folders = new List<LaunchpadFolder>
            {
                new() { Id = "f1", Name = "  ", AppIds = new List<string> { "b", "c" } },
                new() { Id = "f2", AppIds = new List<string> { "c", "d" } },
                new() { Id = "F1", AppIds = new List<string> { "e" } },
            },
            PinnedApps = new List<LaunchpadPinnedApp> { new() { Name = "X", TargetPath = "x.exe" }, new() { Name = "X", TargetPath = "x.exe" }, new() { Name = "", TargetPath = "y.exe" } },
        };

        // Normalize repairs the layout in place.
        layout.Normalize();

        // b is dropped from the root because f1 holds it, "A" repeats "a" ignoring case, and the
        // blank entry goes.
        Assert.Equal(new[] { "a", "folder:f1" }, layout.RootOrder);
        // F1 repeats f1 ignoring case, so the later folder is dropped and "e" goes with it.
        Assert.Equal(new[] { "f1", "f2" }, layout.Folders.Select(f => f.Id));
        // A blank folder name gets the default name.
        Assert.Equal("文件夹", layout.Folders[0].Name);
        // c already belongs to f1, so f2 keeps only d; each app lives in one folder at most.
        Assert.Equal(new[] { "d" }, layout.Folders[1].AppIds);
        // The duplicate X pin and the nameless pin are removed.
        Assert.Single(layout.PinnedApps);

        // Moving an app into a folder removes it from the root.
        layout.MoveToFolder("a", "f2");
        Assert.Equal(new[] { "folder:f1" }, layout.RootOrder);
        // Dissolving puts the folder's apps into the root where the folder entry stood, then
        // deletes the folder.
        layout.Dissolve("f1");
        Assert.Equal(new[] { "b", "c" }, layout.RootOrder);
        Assert.Equal(new[] { "f2" }, layout.Folders.Select(f => f.Id));
    }

    [Fact]
    public void LayoutStoreRoundTripsAndRefusesToOverwriteAFileItCouldNotRead()
    {
        var path = Path.Combine(_dir, "layout.json");
        // Loading a file that does not exist gives an empty layout that can be filled and saved.
        var store = new LaunchpadLayoutStore(path);
        var layout = store.Load();
        layout.Folders.Add(new LaunchpadFolder { Id = "f", Name = "工具", AppIds = new List<string> { "x" } });
        layout.RootOrder.Add("folder:f");
        Assert.True(store.Save(layout));

        var loaded = new LaunchpadLayoutStore(path).Load();
        Assert.Equal("工具", loaded.Folders.Single().Name);
        Assert.Equal(new[] { "folder:f" }, loaded.RootOrder);

        // An unreadable file loads as empty, but the store then refuses to save, so the broken
        // file is left as it was instead of being overwritten by the empty layout.
        File.WriteAllText(path, "{ not json");
        var broken = new LaunchpadLayoutStore(path);
        Assert.Empty(broken.Load().Folders);
        Assert.False(broken.Save(new LaunchpadLayout()));
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void PagingCommitsPastThresholdOrOnFlickAndStopsAtTheEdges()
    {
        // With a page width of 1000, a drag of 419 stays put and 420 turns the page, a 42%
        // threshold.
        Assert.Equal(0, LaunchpadPagingMath.PageDelta(-419, 0, 1, 3, 1000));
        Assert.Equal(1, LaunchpadPagingMath.PageDelta(-420, 0, 1, 3, 1000));
        // A small drag of 20 with velocity 400 toward the previous page counts as a flick.
        Assert.Equal(-1, LaunchpadPagingMath.PageDelta(20, 400, 1, 3, 1000));
        // Page 2 is the last of three, so even a long, fast drag further on does not move.
        Assert.Equal(0, LaunchpadPagingMath.PageDelta(-900, -900, 2, 3, 1000));
        // Page n sits at −n × width.
        Assert.Equal(-1000, LaunchpadPagingMath.TargetOffset(1, 1000));
        // Dragging before the first page is damped: 300 of drag moves less than 300 but more than
        // 0.
        double band = LaunchpadPagingMath.DragOffset(300, 0, 3, 1000);
        Assert.InRange(band, 1, 299);
        // A drag longer than a page is held to one page width.
        Assert.Equal(-1000, LaunchpadPagingMath.DragOffset(-1500, 1, 3, 1000));
    }

    [Fact]
    public void FolderGridGrowsAsASquareWithinTheAvailableWidth()
    {
        // Five apps need a 3-wide square, which leaves 2 rows of 104 cells.
        Assert.Equal(new FolderGridLayout(3, 2, 104, 64), FolderGridLayout.Create(5, 1000));
        // At width 250 only two 104 cells fit side by side, so nine apps take 5 rows.
        Assert.Equal(new FolderGridLayout(2, 5, 104, 64), FolderGridLayout.Create(9, 250));
        // Zero apps still give a 1x1 grid, and a width of 60 shrinks the cell to 60.
        Assert.Equal(new FolderGridLayout(1, 1, 60, 20), FolderGridLayout.Create(0, 60));
        // A NaN width falls back to the full 104 cell.
        Assert.Equal(104, FolderGridLayout.Create(4, double.NaN).CellSize);
    }

    [Fact]
    public void DeactivationDismissesOnlyTheCurrentSettledShowAfterTheGrace()
    {
        // Only the captured show id, the settled flag and the current time vary; the current show
        // id is fixed at 2.
        bool Dismiss(int captured, bool settled, long now) => LaunchpadDismissalPolicy.ShouldDismissOnDeactivated(
            captured, 2, true, false, false, false, false, false, settled, 1000, 0, now);

        // At 1500 the show is dismissed, while 1300 is still too soon. A stale show (1) or an
        // unsettled one is never dismissed.
        Assert.True(Dismiss(2, true, 1500));
        Assert.False(Dismiss(2, true, 1300));
        Assert.False(Dismiss(1, true, 1500));
        Assert.False(Dismiss(2, false, 1500));
        Assert.True(LaunchpadDismissalPolicy.IsWithinStartupGrace(0, 2000, 2100));
    }

    [Fact]
    public void AppCacheComparesCataloguesInOrderWithCaseInsensitivePaths()
    {
        var a = new AppItem { Name = "Code", TargetPath = "C:/Apps/Code.exe" };
        var b = new AppItem { Name = "Notes", TargetPath = "notes.exe", Arguments = "-x" };

        // Same order, with paths and arguments compared without regard to case.
        Assert.True(LaunchpadAppCache.SameApps(new[] { a, b },
            new[] { new AppItem { Name = "Code", TargetPath = "c:/apps/code.EXE" }, new AppItem { Name = "Notes", TargetPath = "NOTES.exe", Arguments = "-X" } }));
        // Order matters, so the same apps reversed are not the same catalogue.
        Assert.False(LaunchpadAppCache.SameApps(new[] { a, b }, new[] { b, a }));
        // Names are compared with case: "code" differs from "Code".
        Assert.False(LaunchpadAppCache.SameApps(new[] { a }, new[] { new AppItem { Name = "code", TargetPath = a.TargetPath } }));
    }

    [Fact]
    public void EverythingQueryPacketAndReplyFollowTheIpcLayout()
    {
        // The packet is 20 header bytes, plus "ab" in UTF-16 (4 bytes), plus a 2-byte terminator,
        // 26 bytes in all. The window handle sits at offset 0 and the id 7 at offset 4, and the −5
        // argument comes out as 0 at offset 16.
        var packet = EverythingIpcClient.BuildQueryPacket((nint)0x1234, 7, "ab", -5);
        Assert.Equal(26, packet.Length);
        Assert.Equal(0x1234u, BitConverter.ToUInt32(packet, 0));
        Assert.Equal(7u, BitConverter.ToUInt32(packet, 4));
        Assert.Equal(0u, BitConverter.ToUInt32(packet, 16));
        Assert.Equal("ab", Encoding.Unicode.GetString(packet, 20, 4));
        Assert.Equal(0, BitConverter.ToInt16(packet, 24));

        // Header of seven uint32 (the sixth is the count), two 12-byte items, then the strings.
        var reply = new List<byte>();
        void U(uint v) => reply.AddRange(BitConverter.GetBytes(v));
        byte[] S(string s) => Encoding.Unicode.GetBytes(s + "\0");
        // Strings begin after the 28-byte header and two 12-byte items, at offset 52.
        int strings = 28 + 2 * 12;
        byte[] name0 = S("a.txt"), path0 = S("docs"), name1 = S("proj");
        // The sixth header field is the result count, 2.
        foreach (var v in new uint[] { 0, 0, 0, 0, 0, 2, 0 }) U(v);
        // Item 0: flags 0, then the name offset, then a path offset just after the name.
        U(0); U((uint)strings); U((uint)(strings + name0.Length));
        // Item 1: flag 1 marks a folder, and its path offset of 9999 lies outside the packet.
        U(1); U((uint)(strings + name0.Length + path0.Length)); U(9999);
        reply.AddRange(name0); reply.AddRange(path0); reply.AddRange(name1);

        // Item 0's path joins folder and name; item 1, with its path offset out of range, uses the
        // name alone.
        var items = EverythingIpcClient.ParseReplyPacket(reply.ToArray());
        Assert.Equal(2, items.Count);
        Assert.Equal(new EverythingResultItem("a.txt", Path.Combine("docs", "a.txt"), 0, false), items[0]);
        Assert.Equal(new EverythingResultItem("proj", "proj", 0, true), items[1]);
        // 27 bytes is shorter than the 28-byte header, so nothing is parsed.
        Assert.Empty(EverythingIpcClient.ParseReplyPacket(new byte[27]));
    }
}
