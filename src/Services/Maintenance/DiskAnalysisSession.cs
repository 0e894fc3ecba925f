using System.Diagnostics;

namespace SydaFen.Services.Maintenance;

/// <summary>What a page polls from the running or last disk analysis.</summary>
public sealed record DiskAnalysisSnapshot(long Id, bool Running, bool Cancelling, DiskVolume? Volume,
    DiskAnalysisResult? Result, DiskScanProgress? Progress, TimeSpan Elapsed, string? Error);

/// <summary>
/// Owns one disk analysis at a time. App holds it, so a scan keeps running when the page that
/// started it is hidden or closed; pages only poll <see cref="Read"/>.
/// </summary>
public sealed class DiskAnalysisSession
{
    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private long _id;
    private bool _running;
    private CancellationTokenSource? _cts;
    private DiskProgressMailbox? _progress;
    private DiskVolume? _volume;
    private DiskAnalysisResult? _result;
    private string? _error;

    public DiskAnalysisSnapshot Read()
    {
        lock (_gate)
            return new DiskAnalysisSnapshot(_id, _running, _running && _cts?.IsCancellationRequested == true, _volume,
                _result, _progress?.Latest, _clock.Elapsed, _error);
    }

    /// <summary>Starts a scan of <paramref name="volume"/>; false while another scan runs.</summary>
    public bool Start(DiskVolume volume)
    {
        CancellationTokenSource cts;
        DiskProgressMailbox mailbox;
        long id;
        lock (_gate)
        {
            if (_running) return false;
            id = ++_id;
            _running = true;
            _volume = volume;
            _result = null;
            _error = null;
            _cts = cts = new CancellationTokenSource();
            _progress = mailbox = new DiskProgressMailbox();
            _clock.Restart();
        }
        _ = Task.Run(() =>
        {
            DiskAnalysisResult? result = null;
            string? error = null;
            try
            {
                using var source = new DiskDirectoryWorker(volume.Root);
                result = DiskAnalysisService.Analyze(volume, source, new DiskScanOptions(), mailbox, cts.Token);
            }
            catch (Exception ex)
            {
                error = "分析失败：" + ex.Message;
                App.Log("(disk analysis) " + ex.GetType().Name + ": " + ex.Message);
            }
            lock (_gate)
            {
                if (_id != id) return;
                _result = result;
                _error = error;
                _running = false;
                _clock.Stop();
                _cts = null;
            }
            cts.Dispose();
        });
        return true;
    }

    public void Cancel()
    {
        lock (_gate)
        {
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Drops a finished result once the disk has changed (after a cleanup).</summary>
    public void InvalidateCompletedResult()
    {
        lock (_gate)
        {
            if (_running) return;
            _result = null;
            _progress = null;
        }
    }
}
