using SydaFen.Models;

namespace SydaFen.Services;

/// <summary>
/// The app index that search ranks over: everything the scanner finds with its index options
/// (system tools, store apps, desktop and taskbar shortcuts). It is scanned once and shared;
/// callers that arrive during a scan await the same scan.
/// </summary>
internal static class AppIndexService
{
    private static readonly object Gate = new();
    private static Task<List<AppItem>>? _index;

    /// <summary>
    /// A forced refresh rescans once the previous scan has finished; a failed scan is retried.
    /// </summary>
    public static Task<List<AppItem>> GetIndexAsync(bool forceRefresh)
    {
        lock (Gate)
        {
            if (_index == null || _index.IsFaulted || _index.IsCanceled || (forceRefresh && _index.IsCompleted))
                _index = AppScanService.ScanAsync(AppScanService.ScanOptions.ForIndex());
            return _index;
        }
    }
}
