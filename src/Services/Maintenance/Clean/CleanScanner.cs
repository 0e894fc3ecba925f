/*
 * Measures, without deleting anything, what each cleanup rule would remove. ScanAsync copies the
 * rules and runs ScanCore on a worker thread. For each rule, ScanCore either asks the shell for
 * recycle bin totals, or expands every target pattern through PathTokens into root directories,
 * checks them for sibling markers, and streams matching files from EnumerateMatchingEntries. That
 * method's predicate applies MatchesAnyGlob and MatchesTargetFilters. Roots are deduplicated
 * across the whole scan, so the first rule to claim a directory owns it. Each matched rule yields
 * one CleanScanItem with byte and file totals, a possibly truncated file list and a
 * running-process flag, and progress is reported after every rule.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Maintenance.Clean;

public static class CleanScanner
{
    // Memory valve: how many concrete file records (CleanFile.Path strings) a
    // single rule may materialize. The whole-rule byte total and file count
    // still cover EVERY match — this only bounds how many paths we keep.
    internal const int DefaultMaxMaterializedFiles = 2000;

    /// <summary>Runs the read-only scan off the UI thread.</summary>
    public static Task<List<CleanScanItem>> ScanAsync(
        IEnumerable<CleanRule> rules,
        IProgress<CleanScanProgress>? progress = null,
        CancellationToken ct = default)
        => ScanAsync(rules, DefaultMaxMaterializedFiles, progress, ct);

    internal static Task<List<CleanScanItem>> ScanAsync(
        IEnumerable<CleanRule> rules,
        int maxMaterializedFiles,
        IProgress<CleanScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Copying the rules on the calling thread fixes their set and order before the worker
        // starts, so Count stays stable for progress reports.
        var list = rules.ToList();
        // A cap below 1 is raised to 1, so 0 or -5 both become 1.
        int cap = Math.Max(1, maxMaterializedFiles);
        // Because the token is also passed to Task.Run, an already cancelled token yields a
        // cancelled task without ever running ScanCore.
        return Task.Run(() => ScanCore(list, cap, progress, ct), ct);
    }

    private static List<CleanScanItem> ScanCore(
        List<CleanRule> rules, int maxMaterializedFiles, IProgress<CleanScanProgress>? progress, CancellationToken ct)
    {
        var results = new List<CleanScanItem>();
        // This set is shared by all rules, so a root already claimed by an earlier rule is skipped
        // by later ones and its bytes are never counted twice; it ignores case, as Windows paths
        // do.
        var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        // One "now" per scan so every rule's %TEMP% age gate sees the same
        // clock (UTC) and the hot loop never calls DateTime.Now.
        var nowUtc = DateTime.UtcNow;

        for (int i = 0; i < rules.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var rule = rules[i];

            // Recycle bin rules take their size from the shell query, keep no file list and are
            // never marked as blocked by a running process.
            if (rule.IsRecycleBin)
            {
                var (bytes, count) = QueryRecycleBin();
                total += bytes;
                results.Add(new CleanScanItem(rule, new List<CleanFile>(), bytes, count, rule.Safety == CleanSafety.Safe, false));
                progress?.Report(new CleanScanProgress(rule.Name, i + 1, rules.Count, total));
                continue;
            }

            var files = new List<CleanFile>();
            var roots = new List<CleanMatchedRoot>();
            long bytesTotal = 0;
            int countTotal = 0;
            bool truncated = false;
            // Becomes true once any root survives deduplication, even one holding no matching
            // files, so an existing but empty root still produces an item with zero totals.
            bool matched = false;

            foreach (var t in rule.Targets)
            {
                ct.ThrowIfCancellationRequested();

                var expanded = PathTokens.Expand(t.Pattern);
                // Null means some token was unknown or unresolvable, so the target is dropped
                // rather than scanned with an unexpanded path.
                if (string.IsNullOrWhiteSpace(expanded)) continue;

                foreach (var root in PathTokens.ExpandWildcards(expanded))
                {
                    ct.ThrowIfCancellationRequested();

                    // Roots that fail the marker test never reach seenRoots, so a later rule may
                    // still claim them.
                    if (!HasRequiredSibling(root, t.RequireSiblingAny, t.RequireSiblingParentDepth)) continue;

                    string fullRoot;
                    // Normalizing and trimming the trailing separator makes different spellings of
                    // one directory compare equal in seenRoots; a path that GetFullPath rejects is
                    // skipped.
                    try { fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/'); }
                    catch { continue; }

                    if (!seenRoots.Add(fullRoot)) continue;

                    matched = true;
                    roots.Add(new CleanMatchedRoot(fullRoot, t));

                    foreach (var entry in EnumerateMatchingEntries(fullRoot, t, nowUtc, ct))
                    {
                        // The totals run across all roots of the rule, so the cap applies to the
                        // rule as a whole rather than to each root.
                        countTotal++;
                        bytesTotal += entry.Length;
                        if (!truncated)
                        {
                            // With the default cap of 2000, entries 1 to 2000 are kept; entry 2001
                            // sets truncated and empties the list, and every later entry only adds
                            // to the totals. A truncated item therefore carries no paths at all.
                            if (countTotal > maxMaterializedFiles)
                            {
                                // Valve: stop materializing, free what we kept —
                                // the totals below still reflect the full match.
                                truncated = true;
                                files.Clear();
                                files.TrimExcess();
                            }
                            else
                            {
                                files.Add(new CleanFile(fullRoot, entry.FullPath, entry.Length));
                            }
                        }
                    }
                }
            }

            // Rules with no surviving root are left out of the results, though progress is still
            // reported for them.
            if (matched)
            {
                total += bytesTotal;
                bool running = IsAnyProcessRunning(rule.ProcessNames);
                results.Add(new CleanScanItem(rule, files, bytesTotal, countTotal,
                    rule.Safety == CleanSafety.Safe, running, roots, truncated));
            }

            progress?.Report(new CleanScanProgress(rule.Name, i + 1, rules.Count, total));
        }

        return results;
    }

    // The parent dir N levels above `root` must contain at least ONE of the
    // sibling markers, or this root is treated as a false positive and skipped.
    internal static bool HasRequiredSibling(string root, string[]? requireSiblingAny, int parentDepth = 1)
    {
        // No markers means no requirement, so every root passes.
        if (requireSiblingAny == null || requireSiblingAny.Length == 0) return true;
        try
        {
            var parent = root.TrimEnd('\\', '/');
            // The depth is at least 1. For root C:\Games\App\Cache, depth 1 checks C:\Games\App
            // and depth 2 checks C:\Games; climbing past the drive root fails the test.
            for (int i = Math.Max(1, parentDepth); i > 0; i--)
            {
                if (string.IsNullOrEmpty(parent)) return false;
                parent = Path.GetDirectoryName(parent) ?? string.Empty;
            }
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return false;
            foreach (var sib in requireSiblingAny)
            {
                var candidate = Path.Combine(parent, sib);
                // A marker counts whether it is a file or a directory, and the first one found is
                // enough.
                if (File.Exists(candidate) || Directory.Exists(candidate)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    internal static IEnumerable<CleanEntry> EnumerateMatchingEntries(
        string root,
        CleanTarget target,
        DateTime nowUtc,
        CancellationToken ct)
    {
        if (!Directory.Exists(root)) yield break;

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = target.Recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
            BufferSize = 64 * 1024,
        };

        bool hasGlobs = target.FileGlobs != null && target.FileGlobs.Length > 0;
        string[]? patterns = hasGlobs ? target.FileGlobs : null;
        // With MinAgeHours 24 and a scan time of 12:00 UTC, the cutoff is 12:00 UTC the day
        // before. A value of zero or less disables the age gate.
        DateTime? cutoffUtc = target.MinAgeHours > 0 ? nowUtc.AddHours(-target.MinAgeHours) : null;
        FileSystemEnumerable<CleanEntry> enumerable;
        try
        {
            // The transform runs only for entries the predicate accepts, so strings are built just
            // for matches; a negative length is stored as 0.
            enumerable = new FileSystemEnumerable<CleanEntry>(root, static (ref FileSystemEntry e) =>
            {
                string fullPath = e.ToFullPath();
                string fileName = e.FileName.ToString();
                string extension = Path.GetExtension(fileName);
                return new CleanEntry(fullPath, fileName, extension,
                    Math.Max(0, e.Length), e.LastWriteTimeUtc.UtcDateTime, e.Attributes);
            }, options)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) =>
                {
                    // Directories are never returned; only the files inside them are, when
                    // recursion is on.
                    if (e.IsDirectory || (e.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    if (patterns != null)
                    {
                        var fileSpan = e.FileName;
                        if (!MatchesAnyGlob(patterns, fileSpan)) return false;
                    }
                    return MatchesTargetFilters(
                        e.FileName,
                        Path.GetExtension(e.FileName),
                        e.LastWriteTimeUtc.UtcDateTime,
                        e.Attributes,
                        hasGlobs,
                        target.ExcludeFileNames,
                        cutoffUtc);
                },
            };
        }
        catch { yield break; }

        // C# forbids yield return inside a try block that has a catch, so the enumerator is driven
        // by hand: MoveNext sits inside the try and the yield sits outside it.
        using var entries = enumerable.GetEnumerator();
        while (true)
        {
            // This check sits outside the try, so cancellation propagates to the scan instead of
            // being swallowed as an enumeration failure.
            ct.ThrowIfCancellationRequested();
            CleanEntry entry;
            try
            {
                if (!entries.MoveNext()) break;
                entry = entries.Current;
            }
            // Roots can disappear or lose permissions mid-enumeration; IgnoreInaccessible
            // covers most, this guards the rest.
            catch { break; }
            yield return entry;
        }
    }

    internal static bool MatchesAnyGlob(string[] patterns, ReadOnlySpan<char> fileName)
    {
        foreach (var pattern in patterns)
        {
            // An empty pattern or a bare "*" matches every name without calling the matcher.
            if (string.IsNullOrEmpty(pattern) || pattern == "*") return true;
            // This call ignores case by default, so "*.log" matches "Trace.LOG".
            if (FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), fileName)) return true;
        }
        return false;
    }

    // Database/config suffixes that are never matched unless the rule names its own file globs.
    private static readonly HashSet<string> ProtectedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".db", ".db-wal", ".db-shm", ".sqlite", ".ini", ".key",
    };

    // Returns false for reparse points, files matching an exclusion name, protected
    // extensions (when the rule has no globs), or files newer than the age gate.
    internal static bool MatchesTargetFilters(
        ReadOnlySpan<char> fileName,
        ReadOnlySpan<char> extension,
        DateTime lastWriteUtc,
        FileAttributes attributes,
        bool hasGlobs,
        string[]? excludeFileNames,
        DateTime? cutoffUtc)
    {
        // The enumeration predicate already rejects reparse points; checking again here gives
        // direct callers the same rule.
        if ((attributes & FileAttributes.ReparsePoint) != 0) return false;

        if (excludeFileNames != null && excludeFileNames.Length > 0)
        {
            foreach (var excluded in excludeFileNames)
            {
                // Exclusions compare whole names, ignoring case, and are not patterns: "cache.db"
                // does not exclude "cache.db-wal".
                if (fileName.Equals(excluded.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        // Without rule globs every file matches, so common database/config
        // suffixes stay protected.
        if (!hasGlobs)
        {
            // The extension includes its dot, so "state.sqlite" gives ".sqlite" and is rejected; a
            // name with no extension passes.
            if (extension.Length > 0 && ProtectedExtensions.Contains(extension.ToString())) return false;
        }

        // Only files written strictly after the cutoff are rejected; a file written exactly at the
        // cutoff passes.
        if (cutoffUtc.HasValue && lastWriteUtc > cutoffUtc.Value) return false;

        return true;
    }

    private static (long bytes, int count) QueryRecycleBin()
    {
        try
        {
            var info = new NativeMethods.SHQUERYRBINFO { cbSize = Marshal.SizeOf<NativeMethods.SHQUERYRBINFO>() };
            // A null root path asks for the combined totals of all recycle bins, and zero is S_OK.
            int hr = NativeMethods.SHQueryRecycleBin(null, ref info);
            if (hr == 0)
            {
                long bytes = Math.Max(0, info.i64Size);
                int count = (int)Math.Clamp(info.i64NumItems, 0, int.MaxValue);
                return (bytes, count);
            }
        }
        catch { /* non-fatal */ }
        // Any failure reports an empty bin rather than failing the scan.
        return (0, 0);
    }

    internal static bool IsAnyProcessRunning(string[]? processNames)
    {
        if (processNames == null || processNames.Length == 0) return false;
        foreach (var name in processNames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            System.Diagnostics.Process[]? procs = null;
            // The first name with any running instance returns true. The finally block disposes
            // every Process object returned, including on that early return, and an error for a
            // name counts as not running.
            try { procs = System.Diagnostics.Process.GetProcessesByName(name); if (procs.Length > 0) return true; }
            catch { /* ignore */ }
            finally { if (procs != null) foreach (var p in procs) { try { p.Dispose(); } catch { } } }
        }
        return false;
    }
}
