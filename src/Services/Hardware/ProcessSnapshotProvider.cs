/*
 * Caches one process list for a short time so that several readers share a single enumeration
 * instead of each scanning the system. GetAsync returns the cached snapshot while it is fresh;
 * otherwise it takes a one-slot semaphore, checks freshness again so that queued callers reuse
 * what the first one produced, and runs Capture on a pool thread. Capture copies each process's
 * id, name and working set into plain records and disposes every Process object. A refresh is kept
 * only when it finished uncancelled, the provider is not disposed and the list is not empty;
 * otherwise the previous snapshot is returned. SelectTopByWorkingSet ranks any snapshot without
 * touching the system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Hardware;

/// <summary>
/// 进程枚举的中心化、TTL 缓存层。所有消费者不再各自调用
/// <see cref="System.Diagnostics.Process.GetProcesses()"/>，而是经由本提供者：
/// TTL 窗口内共享同一份快照。快照只包含 <see cref="ProcessSnapshotEntry"/> 的标量字段，
/// 从不把 <see cref="System.Diagnostics.Process"/> 句柄向外抛出；枚举在后台线程执行。
/// </summary>
public sealed class ProcessSnapshotProvider : IDisposable
{
    /// <summary>默认快照复用时长。</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(4);

    private readonly TimeSpan _ttl;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly CancellationToken _disposeToken;
    /// <summary>
    /// Written with Interlocked.Exchange and read with Interlocked.Read so the 64-bit value is
    /// never seen half-written; 0 keeps IsFresh false until the first successful refresh.
    /// </summary>
    private long _lastRefreshTicks; // Environment.TickCount64; 0 表示从未
    private volatile ProcessSnapshot _cached = ProcessSnapshot.Empty;
    /// <summary>
    /// 0 while alive, 1 after Dispose; an int so Interlocked.Exchange can make disposal happen
    /// once.
    /// </summary>
    private int _disposed;

    /// <param name="ttl">快照复用多久后视为过期。值为空或不合法(零或负数)时回退到
    /// <see cref="DefaultTtl"/>。</param>
    public ProcessSnapshotProvider(TimeSpan? ttl = null)
    {
        // Zero or negative TTLs fall back to the 4-second default, e.g. TimeSpan.Zero gives 4 s.
        _ttl = ttl is { TotalMilliseconds: > 0 } value ? value : DefaultTtl;
        _disposeToken = _disposeCts.Token;
    }

    /// <summary>最近一次已获取的快照，若尚无成功快照则为
    /// <see cref="ProcessSnapshot.Empty"/>。永不阻塞。</summary>
    public ProcessSnapshot Cached => _cached;

    /// <summary>快照是否仍处于 TTL 窗口内。</summary>
    public bool IsFresh =>
        Interlocked.Read(in _lastRefreshTicks) != 0
        && Environment.TickCount64 - Interlocked.Read(in _lastRefreshTicks) < _ttl.TotalMilliseconds;

    /// <summary>
    /// 返回 TTL 窗口内的新鲜快照，必要时在<b>可取消</b>的锁内刷新。多个调用方排队时，
    /// 仅首个调用方真正扫描，后续调用方复用刚产出的快照。取消或失败时返回之前的快照。
    /// </summary>
    public async Task<ProcessSnapshot> GetAsync(CancellationToken cancellationToken = default)
    {
        // 快路径：已释放或快照仍新鲜时直接返回缓存。
        if (Volatile.Read(in _disposed) != 0 || IsFresh)
        {
            // After disposal the last snapshot is still returned, but no new enumeration starts.
            return _cached;
        }

        // Either the caller's token or disposal cancels the wait for the lock and the capture.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeToken);
        var acquired = false;
        try
        {
            await _refreshLock.WaitAsync(linked.Token).ConfigureAwait(false);
            // Recorded only once WaitAsync has succeeded, so the finally releases only a slot this
            // call holds.
            acquired = true;

            // Checked again inside the lock: a caller that queued behind a refresh finds it fresh
            // and returns it without scanning.
            if (IsFresh || Volatile.Read(in _disposed) != 0)
            {
                return _cached;
            }

            // Process.GetProcesses 天生阻塞，通过 Task.Run 移到后台线程执行。
            var snapshot = await Task.Run(
                () => Capture(linked.Token),
                linked.Token).ConfigureAwait(false);

            // An empty capture does not replace the cache or reset the timer, so the next call
            // tries again and readers keep the previous list meanwhile.
            if (!linked.IsCancellationRequested && Volatile.Read(in _disposed) == 0 && !snapshot.IsEmpty)
            {
                _cached = snapshot;
                Interlocked.Exchange(ref _lastRefreshTicks, Environment.TickCount64);
            }

            return _cached;
        }
        catch (OperationCanceledException)
        {
            // 调用方已取消或提供者已释放；仅返回之前的快照。
            return _cached;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the caller still gets the previous
            // snapshot.
            App.Log("(monitor) process snapshot unavailable: " + ex.GetType().Name);
            return _cached;
        }
        finally
        {
            if (acquired)
            {
                _refreshLock.Release();
            }
        }
    }

    /// <summary>单次枚举 <see cref="Process"/>
    /// 并仅提取 <see cref="ProcessSnapshotEntry"/> 需要的标量字段(Pid / 进程
    /// 名 / 工作集),随即释放每个进程的句柄。消费者看不到原始
    /// <see cref="Process"/>。</summary>
    private static ProcessSnapshot Capture(CancellationToken token)
    {
        var list = new List<ProcessSnapshotEntry>(256);
        // Every Process object returned here is disposed in the finally below, including after
        // cancellation midway through the loop.
        var procs = Process.GetProcesses();
        try
        {
            foreach (var proc in procs)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Ids 0 and 4 are skipped; any other process that exits or denies access while
                    // its fields are read is dropped by the catch below.
                    if (proc.Id <= 4) continue; // Idle(0) + System(4)
                    list.Add(new ProcessSnapshotEntry(proc.Id, proc.ProcessName, proc.WorkingSet64));
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // 进程已退出或拿不到句柄 → 跳过该进程,继续快照。
                }
            }
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }

        // The list is copied into an array behind a read-only wrapper, so callers cannot change a
        // snapshot that others share.
        return new ProcessSnapshot(DateTime.Now, Array.AsReadOnly(list.ToArray()));
    }

    /// <summary>从快照中选出工作集大于 <paramref name="minBytes"/> 的条目，
    /// 按工作集降序、并列按 PID 升序排序，取前 <paramref name="take"/> 条。
    /// 纯计算，不做 I/O，不重新枚举进程。</summary>
    public static IReadOnlyList<ProcessSnapshotEntry> SelectTopByWorkingSet(
        ProcessSnapshot snapshot, long minBytes, int take)
    {
        // Strictly greater than minBytes; e.g. entries of 300, 500 and 500 bytes with minBytes 300
        // and take 2 give the two 500-byte entries, lower PID first.
        if (snapshot.IsEmpty || take <= 0) return Array.Empty<ProcessSnapshotEntry>();
        return snapshot.Processes
            .Where(p => p.WorkingSetBytes > minBytes)
            .OrderByDescending(p => p.WorkingSetBytes)
            .ThenBy(p => p.Pid)
            .Take(take)
            .ToArray();
    }

    public void Dispose()
    {
        // Only the first call cancels the token; GetAsync calls already waiting then return the
        // cached snapshot through their cancellation path.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _disposeCts.Cancel();
    }
}
