/*
 * Exercises the cleaning, disk-analysis and system-tweak services against real files in a
 * temporary folder. Each test gets its own folder, because xUnit creates a new instance of the
 * class per test, and Dispose deletes it. Write creates zero-filled files of a chosen size and can
 * back-date their last write time, which the age-based rules depend on. Most tests trace exact
 * byte and file counts through a scan or delete, and several feed hand-built rules, tickets or
 * byte buffers to static helpers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SydaFen.Services.Elevated;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Maintenance.Clean;
using SydaFen.Services.SystemTweak;

namespace SydaFen.Tests;

public sealed class CleanTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("clean-tests-").FullName;

    public void Dispose()
    {
        // Errors while deleting, such as a file that is still locked, are ignored so that cleanup
        // never fails a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Creates any missing folders on the relative path. With daysOld, the UTC last write time is
    /// set that many days back, so scans with a minimum age see the file as old.
    /// </summary>
    private string Write(string relative, int bytes = 4, int daysOld = 0)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (daysOld > 0) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void ShippedRulesLoadWithEverySafetyLevelAndTheRecycleBin()
    {
        // The rules come from the resource embedded in the assembly, so the test checks the rules
        // that actually ship. It expects at least ten rules with unique ids, a recycle-bin rule
        // with no targets, at least one Suggested rule, and targets on every other rule.
        using var stream = typeof(CleanRuleCatalog).Assembly.GetManifestResourceStream("SydaFen.Resources.clean_rules.json");
        Assert.NotNull(stream);
        var json = new StreamReader(stream!).ReadToEnd();

        var rules = CleanRuleCatalog.LoadFromJson(json);

        Assert.True(rules.Count >= 10);
        Assert.Equal(rules.Count, rules.Select(r => r.Id).Distinct().Count());
        Assert.Contains(rules, r => r.IsRecycleBin && r.Targets.Count == 0);
        Assert.Contains(rules, r => r.Safety == CleanSafety.Suggested);
        Assert.All(rules.Where(r => !r.IsRecycleBin), r => Assert.NotEmpty(r.Targets));
    }

    [Fact]
    public void RuleJsonDropsUnsafeTargetsAndClampsDefaults()
    {
        // Rule root names only the Windows folder and a System32 path, and is expected to vanish
        // entirely, since Single finds one rule. In rule ok, the lowercase caution is expected to
        // become Caution, minAgeHours -5 to become 0 and a parent depth of 0 to become 1.
        // Recursive is expected to default to true.
        var rules = CleanRuleCatalog.LoadFromJson("""
            [ { "id": "root", "name": "r", "targets": [ { "pattern": "%WINDIR%" }, { "pattern": "C:\\Windows\\System32\\x" } ] },
              { "id": "ok", "name": "o", "safety": "caution", "targets": [ { "pattern": "%TEMP%\\x", "minAgeHours": -5, "requireSiblingParentDepth": 0 } ] } ]
            """);

        var rule = Assert.Single(rules);
        Assert.Equal(CleanSafety.Caution, rule.Safety);
        Assert.Equal(0, rule.Targets[0].MinAgeHours);
        Assert.Equal(1, rule.Targets[0].RequireSiblingParentDepth);
        Assert.True(rule.Targets[0].Recursive);
    }

    [Fact]
    public void PathTokensExpandKnownTokensAndRejectUnknownOnes()
    {
        // The override answers only LOCALAPPDATA and gives null for any other token. The finally
        // block removes it so that other tests see real values.
        PathTokens.TokenOverride = t => t == "LOCALAPPDATA" ? @"D:\Users\a\AppData\Local\" : null;
        try
        {
            // The lowercase token is expected to match, and the value's trailing backslash must
            // not double up with the separator. An unknown token and a blank pattern both give
            // null.
            Assert.Equal(@"D:\Users\a\AppData\Local\Cache", PathTokens.Expand(@"%localappdata%\Cache"));
            Assert.Null(PathTokens.Expand(@"%NOPE%\Cache"));
            Assert.Null(PathTokens.Expand("  "));
        }
        finally { PathTokens.TokenOverride = null; }
    }

    [Fact]
    public void ScannerKeepsDatabasesRecentFilesAndExclusions()
    {
        Write("cache/old.tmp", daysOld: 3);
        Write("cache/sub/old.bin", daysOld: 3);
        Write("cache/index.db", daysOld: 3);
        Write("cache/new.tmp");
        Write("cache/keep.lock", daysOld: 3);
        var root = Path.Combine(_dir, "cache");
        // MinAgeHours 24 is expected to skip new.tmp, which was just written. KEEP.lock must match
        // keep.lock regardless of case. index.db is old and not excluded, yet it is expected to be
        // skipped without explicit globs. sub/old.bin is expected to be found because targets are
        // recursive by default.
        var target = new CleanTarget(root, MinAgeHours: 24, ExcludeFileNames: new[] { "KEEP.lock" });

        var names = CleanScanner.EnumerateMatchingEntries(root, target, DateTime.UtcNow, default).Select(e => e.Name).OrderBy(n => n).ToArray();

        Assert.Equal(new[] { "old.bin", "old.tmp" }, names);
        // With explicit globs a rule may name its own database files.
        var globbed = CleanScanner.EnumerateMatchingEntries(root, new CleanTarget(root, FileGlobs: new[] { "*.db" }), DateTime.UtcNow, default);
        Assert.Equal("index.db", Assert.Single(globbed).Name);
    }

    [Fact]
    public void SiblingMarkerIsLookedUpAtTheGivenParentDepth()
    {
        Write("profile/Preferences");
        var cache = Path.Combine(_dir, "profile", "Cache", "Data");
        Directory.CreateDirectory(cache);

        // The marker sits in profile, which is two levels above Data (Data, then Cache, then
        // profile). Depth 1 stops at Cache, which has no Preferences.
        Assert.True(CleanScanner.HasRequiredSibling(cache, new[] { "Preferences" }, 2));
        Assert.False(CleanScanner.HasRequiredSibling(cache, new[] { "Preferences" }, 1));
    }

    [Fact]
    public async Task ExecutorDeletesScannedFilesKeepsDatabaseAndRemovesEmptyFolders()
    {
        Write("cache/a.tmp", 10);
        Write("cache/deep/b.tmp", 20);
        var db = Write("cache/index.db");
        var root = Path.Combine(_dir, "cache");
        var target = new CleanTarget(root);
        var files = CleanScanner.EnumerateMatchingEntries(root, target, DateTime.UtcNow, default)
            .Select(e => new CleanFile(root, e.FullPath, e.Length)).ToList();
        var rule = new CleanRule("r1", "g", "n", "d", CleanSafety.Safe, new[] { target });
        var item = new CleanScanItem(rule, files, files.Sum(f => f.Bytes), files.Count, true, false);

        // The scan finds a.tmp (10 bytes) and deep/b.tmp (20 bytes) but not index.db. Deleting
        // them frees 10 + 20 = 30 bytes. The emptied deep folder is expected to be removed while
        // the target root stays.
        var outcome = await CleanExecutor.ExecuteAsync(new[] { item });

        Assert.Equal(30, outcome.FreedBytes);
        Assert.Equal(2, outcome.Deleted);
        Assert.Equal(30, outcome.PerRule["r1"]);
        Assert.True(File.Exists(db));
        Assert.False(Directory.Exists(Path.Combine(root, "deep")));
        Assert.True(Directory.Exists(root));
    }

    [Fact]
    public void ManagedSourceListsDirectChildrenAndRefusesLinks()
    {
        Write("tree/f.bin", 6);
        Directory.CreateDirectory(Path.Combine(_dir, "tree", "sub"));
        Write("tree/sub/inner.bin", 100);
        using var source = new ManagedDiskDirectorySource();

        // Only direct children are expected: f.bin with 6 bytes and sub with 0 bytes, whose
        // 100-byte inner file is not counted. Reading through a symbolic link to a directory is
        // expected to throw IOException.
        var entries = source.Read(Path.Combine(_dir, "tree"), default).ToDictionary(e => Path.GetFileName(e.Path));

        Assert.Equal(2, entries.Count);
        Assert.Equal(6, entries["f.bin"].Bytes);
        Assert.Equal(0, entries["sub"].Bytes);
        var link = Path.Combine(_dir, "link");
        Directory.CreateSymbolicLink(link, Path.Combine(_dir, "tree"));
        Assert.Throws<IOException>(() => source.Read(link, default).ToList());
    }

    [Fact]
    public void DiskAnalysisSumsSubtreesAndCategories()
    {
        Write("vol/a/x.bin", 10);
        Write("vol/a/b/y.bin", 20);
        Write("vol/z.bin", 5);
        var root = Path.Combine(_dir, "vol");
        var volume = new DiskVolume(root, "", 1000, 500, false);
        using var source = new ManagedDiskDirectorySource();

        // The threshold of 15 makes only y.bin (20 bytes) a large file; x.bin (10) and z.bin (5)
        // fall below it. Folder a holds 10 + 20 = 30 bytes, of which 10 sit directly in it. The
        // whole volume holds 35 bytes, and the categories must account for all of them.
        var result = DiskAnalysisService.Analyze(volume, source, new DiskScanOptions(LargeFileThreshold: 15), null, default);

        Assert.True(result.Complete);
        Assert.Equal(35, result.ScannedBytes);
        Assert.Equal(3, result.Files);
        var a = Assert.Single(result.Root.Children, c => c.Name == "a");
        Assert.Equal(30, a.Bytes);
        Assert.Equal(10, a.DirectFileBytes);
        Assert.Equal("y.bin", Path.GetFileName(Assert.Single(result.LargeFiles).Path));
        Assert.Equal(35, result.Categories.Values.Sum());
    }

    [Fact]
    public void ContextMenuKeyNamesToggleIdempotently()
    {
        // The _Disabled_ prefix is expected to be added only once. Removing it must ignore case,
        // and a name without the prefix must come back unchanged.
        var disabled = ContextMenuRules.ToDisabledKeyName("Foo");
        Assert.Equal("_Disabled_Foo", disabled);
        Assert.Equal(disabled, ContextMenuRules.ToDisabledKeyName(disabled));
        Assert.Equal("Foo", ContextMenuRules.ToEnabledKeyName("_disabled_Foo"));
        Assert.Equal("Foo", ContextMenuRules.ToEnabledKeyName("Foo"));
    }

    [Fact]
    public void ResidencyEndsAnAppOnlyAfterAnUnbrokenWindowlessSpell()
    {
        // The window is 2000 in the units of the last argument. The spell starts at 0, and the
        // call at 1500 with the third argument true breaks it. The spell restarts at 2500, so 4500
        // is the first call a full 2000 later and ends the app. Pruning with an empty set forgets
        // the app, so 9000 starts a new spell.
        var o = new ResidencyObservation(2000);
        Assert.False(o.ShouldEndApp("a", true, false, 0));
        Assert.False(o.ShouldEndApp("a", true, true, 1500));
        Assert.False(o.ShouldEndApp("a", true, false, 2500));
        Assert.True(o.ShouldEndApp("a", true, false, 4500));
        o.PruneApps(new HashSet<string>());
        Assert.False(o.ShouldEndApp("a", true, false, 9000));
    }

    [Fact]
    public void PopupGuardSwitchPersistsForTheNextStart()
    {
        var file = Path.Combine(_dir, "popup", "popup-permissions.json");
        // With no file, the guard is expected to be on. The popup folder does not exist
        // beforehand, so saving the switch has to create it, and a new instance must read the
        // saved value.
        Assert.True(new PopupPermissionService(file).GuardEnabled);
        Assert.True(new PopupPermissionService(file).SetGuardEnabled(false, out _));
        Assert.False(new PopupPermissionService(file).GuardEnabled);
    }

    [Fact]
    public void TrayButtonPointersFollowTheTargetBitness()
    {
        // BitConverter writes the value as eight bytes in little-endian order on this platform. A
        // 64-bit target reads all eight bytes. A 32-bit target reads only the low four, which give
        // 0xFFFF_FFF0.
        var bytes = BitConverter.GetBytes(0x1_FFFF_FFF0L);
        Assert.Equal(new IntPtr(0x1_FFFF_FFF0L), TrayIconService.ReadPointer(bytes, 0, target64: true));
        Assert.Equal(new IntPtr(0xFFFF_FFF0L), TrayIconService.ReadPointer(bytes, 0, target64: false));
    }

    [Fact]
    public void ElevatedTicketRoundTripRunsOnlyAnUntamperedTicket()
    {
        var source = Write("move/src.txt");
        var dest = Path.Combine(_dir, "move", "out", "dest.txt");
        // The file name embeds the ticket id and the uppercase SHA-256 hex of the serialized
        // ticket. When tampered, the file holds a ticket with a different DestPath while the name
        // keeps the original hash, so the two no longer agree. Both calls produce the same name,
        // so the untampered write overwrites the tampered file.
        string WriteTicket(ElevatedTaskTicket t, bool tamper)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(t);
            var path = Path.Combine(_dir, $"ticket_{t.Id}_{Convert.ToHexString(SHA256.HashData(bytes))}.json");
            if (tamper) bytes = JsonSerializer.SerializeToUtf8Bytes(new ElevatedTaskTicket { Id = t.Id, ActionType = t.ActionType, SourcePath = t.SourcePath, DestPath = dest + ".evil" });
            File.WriteAllBytes(path, bytes);
            return path;
        }
        var ticket = new ElevatedTaskTicket { ActionType = ElevatedActionType.MoveFile, SourcePath = source, DestPath = dest };

        // The tampered ticket is expected to be refused with exit code 2 and to leave the source
        // in place. The good ticket returns 0, moves the file into a new out folder and writes
        // result_{Id}.json beside the ticket.
        Assert.Equal(2, ElevatedActionDispatcher.RunWorker(WriteTicket(ticket, tamper: true)));
        Assert.True(File.Exists(source));

        Assert.Equal(0, ElevatedActionDispatcher.RunWorker(WriteTicket(ticket, tamper: false)));
        Assert.True(File.Exists(dest));
        var result = JsonSerializer.Deserialize<ElevatedTaskResult>(File.ReadAllText(Path.Combine(_dir, $"result_{ticket.Id}.json")));
        Assert.True(result!.Success);
    }

    [Fact]
    public void SystemCleanDeletesOnlyOldMatchingFiles()
    {
        Write("logs/old.log", 8, daysOld: 10);
        Write("logs/CBS.log", 8, daysOld: 10);
        Write("logs/new.log", 8);
        Write("logs/old.txt", 8, daysOld: 10);

        // All four files are 8 bytes. Only old.log is deleted: CBS.log is excluded by a name that
        // must match regardless of case, new.log is younger than 7 days, and old.txt does not
        // match *.log. The ordinal sort puts the uppercase CBS.log first.
        var (bytes, deleted, _) = SystemCleanWorker.DeleteMatching(Path.Combine(_dir, "logs"), TimeSpan.FromDays(7), new[] { "cbs.log" }, new[] { "*.log" });

        Assert.Equal((8L, 1), (bytes, deleted));
        Assert.Equal(new[] { "CBS.log", "new.log", "old.txt" }, Directory.GetFiles(Path.Combine(_dir, "logs")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
    }

    [Fact]
    public void StartupCommandKeepsAnUnquotedExePathWithSpaces()
    {
        // The executable is created on disk, and its folder name contains a space. The unquoted
        // path is expected to come back whole, both with an argument after it and on its own.
        var exe = Write(Path.Combine("My Apps", "tool.exe"));

        Assert.Equal(exe, StartupAppService.ParseCommand($"{exe} --autostart").ExePath);
        Assert.Equal(exe, StartupAppService.ParseCommand(exe).ExePath);
    }
}
