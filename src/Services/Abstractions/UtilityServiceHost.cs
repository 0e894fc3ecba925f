/*
 * Keeps a table of utility services keyed by id, ignoring case, and runs callers' work against
 * them. RunAsync first takes the shared exclusive gate if the entry is exclusive, then the entry's
 * own lock. It initializes a service that is Unloaded or Suspended, runs the work and stamps the
 * last-active time. A timer scans the table once per idle timeout. Each Ready service idle for at
 * least that long is tried with a zero-wait lock, given OnIdle, then torn down or suspended.
 * Dispose stops the timer and synchronously tears down every entry before disposing their locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace SydaFen.Services.Abstractions;

/// <summary>
/// 集中式工具代调度宿主（阶段 B）。
///
/// 职责：
/// 1. 统一管理已注册 IUtilityService 的生命周期：首次访问懒初始化、
///    空闲超时自动释放、外部请求重新拉起。
/// 2. 互斥：「独占」服务（如需要按下 Alt+Tab 才能工作的窗口切换器）
///    在执行期间获取 _exclusiveGate，确保同一时刻只有一个独占服务在跑。
/// 3. 并发安全：同一服务的初始化/拉起由该服务自己的信号量保护。
///
/// 使用示例：
///   host.Register(new WindowSwitcherService(), exclusive: true);
///   await host.RunAsync(WindowSwitcherService.ServiceId, async svc => {
///       await ((WindowSwitcherService)svc).ShowAsync();
///       return true;
///   });
///
/// 线程安全。
/// </summary>
public sealed class UtilityServiceHost : IDisposable
{
    /// <summary>
    /// Ids compare ignoring case, so registering "Foo" after "foo" replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceEntry> _services =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single gate shared by all exclusive services, so two different exclusive services never
    /// run work at the same time. Non-exclusive services skip it.
    /// </summary>
    private readonly SemaphoreSlim _exclusiveGate = new(1, 1);
    private readonly Timer _idleTimer;
    private readonly TimeSpan _idleTimeout;
    private bool _disposed;

    /// <param name="idleTimeout">
    /// 空闲释放超时。传 null 沿用默认 30 秒。
    /// </param>
    public UtilityServiceHost(TimeSpan? idleTimeout = null)
    {
        _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(30);
        // The first scan comes one timeout after construction, then one every timeout. With 30 s,
        // a service last used just after a scan is released at the second scan after that, so it
        // can sit idle for up to about 60 s.
        _idleTimer = new Timer(OnIdleScan, null, _idleTimeout, _idleTimeout);
    }

    /// <summary>注册工具代服务（仅需一次，重复注册将覆盖）。</summary>
    public void Register(IUtilityService service, bool exclusive = false)
    {
        ArgumentNullException.ThrowIfNull(service);
        // Replacing an entry gives it a new lock and a fresh LastActiveUtc. A RunAsync already in
        // progress keeps the old entry object.
        _services[service.ServiceId] = new ServiceEntry
        {
            Service = service,
            IsExclusive = exclusive
        };
    }

    /// <summary>
    /// 执行一次工作请求。懒加载 + 超时拉起 + 独占互斥由本方法统一承担。
    /// </summary>
    /// <param name="serviceId">目标服务 ID。</param>
    /// <param name="work">实际操作。若为独占服务，执行期间会持有 _exclusiveGate 直到结束。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>工作执行结果。</returns>
    public async Task<T> RunAsync<T>(
        string serviceId,
        Func<IUtilityService, Task<T>> work,
        CancellationToken ct = default)
    {
        if (!_services.TryGetValue(serviceId, out ServiceEntry? entry))
            throw new KeyNotFoundException($"UtilityService '{serviceId}' is not registered.");

        bool acquiredExclusive = false;
        if (entry.IsExclusive)
        {
            // If ct cancels while waiting, the exception leaves before the try, so the gate is not
            // released without having been taken.
            await _exclusiveGate.WaitAsync(ct).ConfigureAwait(false);
            acquiredExclusive = true;
        }

        try
        {
            // The gate is always taken before the entry lock, so lock order stays consistent. If
            // this wait is cancelled, the outer finally still releases the gate.
            await entry.Lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                entry.LastActiveUtc = DateTime.UtcNow;
                // Only Unloaded and Suspended trigger initialization; a service in any other state is
                // passed straight to the work.
                if (entry.Service.State == UtilityServiceState.Unloaded ||
                    entry.Service.State == UtilityServiceState.Suspended)
                {
                    // If initialization throws, the work is not run and both finally blocks
                    // release their locks.
                    await entry.Service.InitializeAsync(ct).ConfigureAwait(false);
                }

                var result = await work(entry.Service).ConfigureAwait(false);
                // Stamping again after the work measures idle time from when it finished, so a
                // long job does not count as idle. If the work throws, only the earlier stamp
                // remains.
                entry.LastActiveUtc = DateTime.UtcNow;
                return result;
            }
            finally
            {
                entry.Lock.Release();
            }
        }
        finally
        {
            if (acquiredExclusive)
                _exclusiveGate.Release();
        }
    }

    /// <summary>获取当前已注册的服务实例。</summary>
    public IUtilityService? GetService(string serviceId)
        => _services.TryGetValue(serviceId, out var e) ? e.Service : null;

    /// <summary>
    /// Runs on a thread-pool timer thread. Enumerating the concurrent dictionary tolerates Register
    /// calls made at the same time, and `now` is read once for the whole pass.
    /// </summary>
    private async void OnIdleScan(object? state)
    {
        if (_disposed) return;
        var now = DateTime.UtcNow;
        foreach (var (id, entry) in _services)
        {
            if (entry.Service.State != UtilityServiceState.Ready) continue;
            if (now - entry.LastActiveUtc < _idleTimeout) continue;
            // 尝试非阻塞获取锁：正在运行的操作不会被中断。
            if (!await entry.Lock.WaitAsync(0).ConfigureAwait(false)) continue;
            try
            {
                // Checked again under the lock because a RunAsync may have finished and updated
                // LastActiveUtc between the first check and acquiring the lock.
                if (entry.Service.State == UtilityServiceState.Ready
                    && now - entry.LastActiveUtc >= _idleTimeout)
                {
                    // Receives how long the service was idle, for example 45 s with a 30 s
                    // timeout.
                    entry.Service.OnIdle(now - entry.LastActiveUtc);
                    await entry.Service.TeardownOrSuspendAsync().ConfigureAwait(false);
                    App.Log($"UtilityServiceHost: 服务 '{id}' 已空闲挂起释放");
                }
            }
            catch (Exception ex)
            {
                App.Log($"UtilityServiceHost: 服务 '{id}' 释放时发生异常: {ex.Message}");
            }
            finally
            {
                entry.Lock.Release();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _idleTimer.Dispose();
        foreach (var (_, entry) in _services)
        {
            try
            {
                // Each teardown is awaited synchronously, one service at a time, and is called
                // whatever the service's state.
                entry.Service.TeardownOrSuspendAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // 退出阶段不再向外抛出异常。
            }
            entry.Lock.Dispose();
        }
        _exclusiveGate.Dispose();
        _services.Clear();
    }

    /// <summary>
    /// LastActiveUtc starts at registration time, so a registered but never-used service still
    /// counts as active from then.
    /// </summary>
    private sealed class ServiceEntry
    {
        public required IUtilityService Service { get; init; }
        public bool IsExclusive { get; init; }
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;
        public bool TeardownPending { get; set; }
    }
}
