using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.Models;
using SydaFen.Services.Search;

namespace SydaFen.Services;

internal sealed record ComputerAppSearchResult(
    List<AppItem> Applications,
    string Coverage);

/// <summary>
/// Catalogue of executables on the ready fixed drives, scanned in the
/// background and merged with the optional external index when it runs.
/// </summary>
internal static partial class ComputerApplicationSearch
{
    /// <summary>
    /// Gate guards every static field below; the background scan and callers share them.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Catalogue =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending and Visited persist between runs, so a stopped scan resumes where it left off
    /// instead of restarting.
    /// </summary>
    private static readonly Queue<string> Pending = new();
    private static readonly HashSet<string> Visited =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _initialized;
    private static bool _running;
    private static bool _complete;
    private static bool _partial;
    internal static event Action? Updated;

    internal static void StartCatalogue()
    {
        lock (Gate) {
            // Only one scan runs at a time, and a finished catalogue is never rescanned.
            if (_running || _complete) {
                return;
            }

            // Drive roots are queued once; later calls only resume the existing queue.
            if (!_initialized) {
                _initialized = true;

                try {
                    foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                        if (drive.DriveType != DriveType.Fixed || !drive.IsReady) {
                            continue;
                        }

                        Pending.Enqueue(drive.RootDirectory.FullName);
                    }
                } catch (IOException) {
                    // An enumeration failure keeps the drives already queued and marks coverage as
                    // partial.
                    _partial = true;
                }
            }

            _running = true;
            _ = Task.Run(ScanSlice);
        }
    }

    /// <summary>
    /// Each handler runs separately, so one that throws InvalidOperationException does not stop the
    /// others from being told.
    /// </summary>
    private static void Notify()
    {
        if (Updated is null) {
            return;
        }

        foreach (Action handler in Updated.GetInvocationList()) {
            try {
                handler();
            } catch (InvalidOperationException) {
            }
        }
    }

    internal static ComputerAppSearchResult Cached(string query)
    {
        lock (Gate) {
            // Matches are sorted by display name and capped at 240 entries.
            List<AppItem> applications = Catalogue
                .Where(pair => ApplicationSearchPolicy.Matches(pair.Value, pair.Key, query))
                .OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase)
                .Take(240)
                .Select(pair => new AppItem {
                    Name = pair.Value,
                    TargetPath = pair.Key,
                    IconFallbackPath = pair.Key,
                    Source = "本机磁盘应用",
                    Keywords = pair.Value + " " + pair.Key
                })
                .ToList();
            // The coverage text reflects the scan state: running, stopped before completion,
            // finished with gaps, or fully finished.
            string coverage = _running
                ? "磁盘应用索引构建中，可再次搜索补全"
                : !_complete
                    ? "磁盘索引尚未完成；继续输入可恢复扫描"
                    : _partial
                        ? "可访问磁盘已扫描，部分目录不可读或达到安全上限"
                        : "可访问固定磁盘索引就绪（系统、缓存与受限目录除外）";
            return new ComputerAppSearchResult(applications, coverage);
        }
    }

    internal static async Task<ComputerAppSearchResult>
        SearchAsync(string query, CancellationToken cancellation)
    {
        // Each search resumes the catalogue scan so that repeated queries fill in more results.
        StartCatalogue();
        ComputerAppSearchResult local = Cached(query);

        try {
            List<AppItem> external = await Task.Run(async () => {
                EverythingIpcClient? client = App.CurrentApp?.EverythingClient;
                // The external index is only used if it is already running; it is never started
                // from here.
                if (client is null ||
                    !client.IsEverythingRunning(forceRefresh: false)) {
                    return new List<AppItem>();
                }

                IReadOnlyList<EverythingResultItem> hits = await client
                    .SearchAsync(
                        ApplicationSearchPolicy.EverythingQuery(query),
                        240,
                        cancellation)
                    .ConfigureAwait(false);

                return hits
                    .Where(hit => !hit.IsDirectory &&
                        ApplicationSearchPolicy.IsExecutable(hit.FullPath))
                    .Select(hit => new AppItem {
                        Name = Path.GetFileNameWithoutExtension(hit.FileName),
                        TargetPath = hit.FullPath,
                        IconFallbackPath = hit.FullPath,
                        Source = "Everything 全盘应用",
                        Keywords = hit.FileName
                    })
                    .ToList();
            }, cancellation).ConfigureAwait(false);
            // A cancellation raised after the external query ends still discards the result.
            cancellation.ThrowIfCancellationRequested();

            // The catalogue is read again because the background scan may have added entries while
            // the external query ran.
            local = Cached(query);
            // Local entries come first, so on a duplicate path DistinctBy keeps the local item and
            // drops the external hit.
            return new ComputerAppSearchResult(
                local.Applications
                    .Concat(external)
                    .DistinctBy(
                        app => app.TargetPath,
                        StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                external.Count > 0
                    ? "已合并 Everything 全盘应用；右键可添加到启动台"
                    : local.Coverage);
        } catch (OperationCanceledException) {
            // Cancellation is passed on to the caller and is not turned into a local-only result.
            throw;
        } catch (Exception exception) when (
            exception is InvalidOperationException or IOException
                or Win32Exception) {
            // A missing optional service must degrade this row, not the query.
            App.Log("(app-search) external index unavailable: " +
                exception.GetType().Name);
            // Only these exception types fall back to local results; any other exception
            // propagates.
            return local;
        }
    }
}
