using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// Sequentially deletes checked clean-scan results. It never recurses a whole
/// directory: every file is re-validated against its allowed scan root (canonical
/// prefix + reparse-point check), deleted individually, and afterwards the
/// subdirectories of touched roots are removed one by one with a non-recursive
/// delete, which only succeeds for directories that are empty.
/// </summary>
public static class CleanExecutor
{
    public static Task<CleanOutcome> ExecuteAsync(IReadOnlyList<CleanScanItem> selected,
        IProgress<double> progress = null, CancellationToken ct = default)
    {
        // The list is copied before Task.Run, so caller changes after the call do not affect the
        // run.
        var items = selected.ToList();
        // If ct is already cancelled, the task is cancelled without running, and awaiting it
        // throws instead of returning a CleanOutcome.
        return Task.Run(() => ExecuteCore(items, progress, ct), ct);
    }

    private static CleanOutcome ExecuteCore(List<CleanScanItem> selected,
        IProgress<double> progress, CancellationToken ct)
    {
        long freedTotal = 0;
        int deletedTotal = 0, skippedTotal = 0;
        var perRule = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Recycle-bin items count as one progress unit and other items as one unit per file.
        // Max(1) avoids dividing by zero. For example, the bin plus 99 files gives 100 units.
        int totalUnits = Math.Max(1, selected.Sum(s => s.Rule.IsRecycleBin ? 1 : s.FileCount));
        int processedUnits = 0;
        bool cancelled = false;
        // One timestamp for the whole run, so every streamed root is filtered by the same age
        // cutoff.
        var identityNow = DateTime.UtcNow;
        progress?.Report(0);
        foreach (var item in selected)
        {
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            long ruleFreed = 0;
            if (item.Rule.IsRecycleBin)
            {
                try
                {
                    var hr = SydaFen.Services.Win32.NativeMethods.SHEmptyRecycleBin(IntPtr.Zero, null,
                        SydaFen.Services.Win32.ShellRecycle.SHERB_NOCONFIRMATION |
                        SydaFen.Services.Win32.ShellRecycle.SHERB_NOPROGRESSUI |
                        SydaFen.Services.Win32.ShellRecycle.SHERB_NOSOUND);
                    // Emptying reports only success, so the freed size is the scan estimate and at
                    // least one deletion is counted.
                    if (hr == 0) { ruleFreed = item.Bytes; freedTotal += item.Bytes; deletedTotal += Math.Max(1, item.FileCount); }
                    else skippedTotal++;
                }
                catch { skippedTotal++; }
                perRule[item.Rule.Id] = ruleFreed;
                processedUnits++;
                progress?.Report((double)processedUnits / totalUnits);
                continue;
            }
            var touchedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (item.IsStreaming)
            {
                foreach (var root in item.MatchedRoots)
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    // Streaming items are enumerated again at delete time instead of keeping a
                    // file list. The count can then differ from FileCount, hence the Clamp.
                    foreach (var file in CleanScanner.EnumerateMatchingEntries(root.FullRoot, root.Target, identityNow, ct))
                    {
                        if (ct.IsCancellationRequested) { cancelled = true; break; }
                        TryDeleteFile(root.FullRoot, file.FullPath, file.Length, ref freedTotal, ref ruleFreed, ref deletedTotal, ref skippedTotal, touchedRoots);
                        processedUnits++;
                        // Reporting every 50 files limits progress callbacks.
                        if (processedUnits % 50 == 0 || processedUnits == totalUnits) progress?.Report(Math.Clamp((double)processedUnits / totalUnits, 0, 1));
                    }
                    if (cancelled) break;
                }
            }
            else
            {
                foreach (var f in item.Files)
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    TryDeleteFile(f.Root, f.Path, f.Bytes, ref freedTotal, ref ruleFreed, ref deletedTotal, ref skippedTotal, touchedRoots);
                    processedUnits++;
                    if (processedUnits % 50 == 0 || processedUnits == totalUnits) progress?.Report(Math.Clamp((double)processedUnits / totalUnits, 0, 1));
                }
            }
            // Only roots where a delete actually succeeded get the empty-directory sweep.
            foreach (var root in touchedRoots)
            {
                if (ct.IsCancellationRequested) break;
                RemoveEmptySubdirectories(root);
            }
            // Recorded even when cancelled mid-item, so partial frees still show per rule.
            perRule[item.Rule.Id] = ruleFreed;
            if (cancelled) break;
        }
        // Reported even after cancellation, so the bar always ends full.
        progress?.Report(1);
        return new CleanOutcome(freedTotal, deletedTotal, skippedTotal, perRule, cancelled);
    }

    /// <summary>
    /// Re-validates the entry against its known allowed root immediately before the
    /// delete: the path must canonicalize under the root prefix (no traversal), must
    /// NOT be a reparse point/symlink, and is removed with File.Delete only (never
    /// recursive). Read-only attribute is cleared just for the delete itself.
    /// </summary>
    private static void TryDeleteFile(string root, string path, long knownBytes, ref long freedTotal,
        ref long ruleFreed, ref int deletedTotal, ref int skippedTotal, HashSet<string> touchedRoots)
    {
        try
        {
            if (!SafeCacheCleaner.UnderRoot(root, path)) { skippedTotal++; return; }
            // A file that vanished since the scan counts as neither deleted nor skipped.
            if (!File.Exists(path)) return;
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReparsePoint) != 0) { skippedTotal++; return; }
            long size = knownBytes;
            // A known size of 0 or less is treated as unknown and measured. If measuring fails,
            // the known value is kept.
            if (size <= 0) { try { size = new FileInfo(path).Length; } catch { size = knownBytes; } }
            // A failure here is ignored. The delete then throws and the file is counted as
            // skipped.
            if ((attrs & FileAttributes.ReadOnly) != 0) { try { File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly); } catch { } }
            File.Delete(path);
            freedTotal += size;
            ruleFreed += size;
            deletedTotal++;
            touchedRoots.Add(root);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        { skippedTotal++; }
        catch { skippedTotal++; }
    }

    /// <summary>
    /// After file deletions inside an allowed root, drop directories that are now
    /// empty. Enumerates the subdirectories below the root (skipping reparse points),
    /// processes them deepest first and removes each with a non-recursive delete, so a
    /// non-empty directory stays in place and the allowed root itself is never removed.
    /// </summary>
    private static void RemoveEmptySubdirectories(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            var rootFull = Path.GetFullPath(root).TrimEnd('\\', '/');
            // Children are listed before parents are deleted, and linked directories are not
            // descended. Ordering by length puts children first, so a parent emptied in the same
            // pass can also go.
            var dirs = Directory.EnumerateDirectories(rootFull, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint });
            // Deepest directories first: remove each one only if it is now empty,
            // never the allowed root itself (guarded by the equality check).
            foreach (var d in dirs.OrderByDescending(d => d.Length).ToList())
            {
                if (string.Equals(d.TrimEnd('\\', '/'), rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // A directory that is now a symlink/reparse point must not be
                    // followed for deletion.
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                    // A non-recursive delete throws on a non-empty directory, and the catch leaves
                    // that directory in place.
                    Directory.Delete(d, false);
                }
                catch { /* non-empty or locked, leave it */ }
            }
        }
        catch { /* empty-directory cleanup is best-effort */ }
    }
}
