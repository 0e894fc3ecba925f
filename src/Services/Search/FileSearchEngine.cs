/*
 * Finds files and folders whose names match a query and returns at most maxResults hits.
 * SearchAsync uses the shared IPC client from the running app when that client reports its indexer
 * running, and relabels its hits. Otherwise it runs a breadth-first walk of the desktop and
 * documents folders on the thread pool. One folder budget is shared by both roots, and the walk
 * stops at the result cap, the budget or cancellation. Cancellation reaches the caller as an empty
 * list, not as an exception.
 */
using System.IO;

namespace SydaFen.Services.Search;

/// <summary>One file or folder found by <see cref="FileSearchEngine"/>.</summary>
internal sealed record FileSearchHit(string FileName, string FullPath, bool IsDirectory, long FileSize, string Source);

/// <summary>
/// The launchpad's file search: the whole disk through the Everything program while it runs,
/// otherwise the desktop and documents folders.
/// </summary>
internal static class FileSearchEngine
{
    /// <summary>Folders the fallback walk visits at most per search.</summary>
    private const int FallbackFolderBudget = 2000;

    public static async Task<IReadOnlyList<FileSearchHit>> SearchAsync(string query, int maxResults, CancellationToken cancellation)
    {
        // A blank query or a non-positive cap returns at once, without touching the client or the
        // disk.
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0) return Array.Empty<FileSearchHit>();
        try
        {
            EverythingIpcClient? client = App.CurrentApp?.EverythingClient;
            // A missing client or one that reports no indexer running sends the search to the
            // folder walk instead.
            if (client != null && client.IsEverythingRunning(forceRefresh: false))
            {
                var hits = await client.SearchAsync(query, maxResults, cancellation).ConfigureAwait(false);
                return hits.Select(hit => new FileSearchHit(hit.FileName, hit.FullPath, hit.IsDirectory, hit.FileSize, "Everything"))
                    .ToList();
            }
            // The walk does blocking I/O, so it runs on the thread pool; the token can stop it
            // before it starts and is also checked once per folder inside.
            return await Task.Run(() => SearchUserFolders(query, maxResults, cancellation), cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either path ends here as an empty list, including a cancelled
            // Task.Run; every other exception reaches the caller.
            return Array.Empty<FileSearchHit>();
        }
    }

    private static List<FileSearchHit> SearchUserFolders(string query, int maxResults, CancellationToken cancellation)
    {
        var results = new List<FileSearchHit>();
        // A queue gives breadth-first order, so shallow folders are read before deep ones while
        // the budget lasts; each entry carries its root's label into its hits.
        var pending = new Queue<(string Folder, string Source)>();
        pending.Enqueue((Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "桌面"));
        pending.Enqueue((Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "文档"));
        int budget = FallbackFolderBudget;
        // Because && short-circuits, budget is decremented only when a folder is about to be
        // dequeued. With 2000, at most 2000 folders are taken, the two roots included.
        while (pending.Count > 0 && results.Count < maxResults && budget-- > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (folder, source) = pending.Dequeue();
            // GetFolderPath can give an empty string for a missing special folder; that entry is
            // skipped but has already used one unit of budget.
            if (string.IsNullOrEmpty(folder)) continue;
            try
            {
                foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                {
                    // Reparse points are skipped, so junctions and links cannot lead the walk into
                    // loops; hidden and system entries are neither listed nor entered.
                    if ((entry.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    bool isDirectory = entry is DirectoryInfo;
                    // Subfolders are queued before the name test, so a non-matching folder is
                    // still searched inside unless the policy skips it by name.
                    if (isDirectory && !ApplicationSearchPolicy.SkipDirectory(entry.Name)) pending.Enqueue((entry.FullName, source));
                    if (!ApplicationSearchPolicy.Matches(entry.Name, entry.Name, query)) continue;
                    results.Add(new FileSearchHit(entry.Name, entry.FullName, isDirectory,
                        entry is FileInfo file ? file.Length : 0, source));
                    // break leaves only the inner loop; the while condition then sees the cap
                    // reached and ends the walk.
                    if (results.Count >= maxResults) break;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // An unreadable folder is skipped.
            }
        }
        return results;
    }
}
