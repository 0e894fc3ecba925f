/*
 * Defines the contract for on-demand utility services and a host that starts them lazily and shuts
 * them down after they sit idle. RunAsync looks up a service and, for exclusive services, first
 * takes a host-wide gate. It then takes the service's own lock, initializes the service if it is
 * Unloaded or Suspended, runs the caller's work and stamps the activity time. A timer fires once
 * per idle timeout. For each Ready service untouched at least that long, it tries the service lock
 * without waiting, then calls OnIdle and TeardownOrSuspendAsync. Dispose stops the timer and tears
 * every registered service down synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Abstractions;

/// <summary>
/// 效用服务接口
/// 所有效用服务必须实现此接口，通过 UtilityServiceHost 统一调度
/// </summary>
public interface IUtilityService
{
    /// <summary>服务唯一标识符，如 "clipboard-screenshot"</summary>
    string ServiceId { get; }

    /// <summary>用于日志和 UI 显示的可读名称</summary>
    string DisplayName { get; }

    /// <summary>服务当前状态</summary>
    UtilityServiceState State { get; }

    /// <summary>
    /// 初始化服务，加载必要资源（如剪切板监听器）
    /// UtilityServiceHost 在服务未初始化或已挂起时调用
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// 拆除或挂起服务，释放持有资源
    /// UtilityServiceHost 在服务空闲超时后调用
    /// </summary>
    Task TeardownOrSuspendAsync();

    /// <summary>
    /// 可选的空闲回调钩子，用于服务内部状态维护
    /// 默认空实现，实现类可按需覆盖
    /// </summary>
    void OnIdle(TimeSpan idleFor) { }
}

/// <summary>
/// 效用服务宿主：统一注册、懒加载、空闲生命周期管理
/// 调用方仅通过 RunAsync 触发服务加载与工作，避免常驻资源池
/// </summary>
public sealed class UtilityServiceHost : IDisposable
{
    /// <summary>
    /// Keys compare ignoring case, so "OCR" and "ocr" address the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServiceEntry> _services = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _idleTimer;
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// All exclusive services share this gate, so only one exclusive RunAsync runs at a time across
    /// the host. Non-exclusive calls never touch it.
    /// </summary>
    private readonly SemaphoreSlim _exclusiveGate = new(1, 1);
    private bool _disposed;

    /// <param name="idleTimeout">
    /// 服务空闲超时时长，默认 30 秒
    /// 超时后 TeardownOrSuspendAsync 将被调用
    /// </param>
    public UtilityServiceHost(TimeSpan? idleTimeout = null)
    {
        _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(30);
        // The first scan runs one timeout after construction and then repeats at that period. For
        // example, with 30 s and a service last used at 1 s, the 30 s scan sees 29 s idle and
        // skips it, and teardown happens at 60 s.
        _idleTimer = new System.Threading.Timer(OnIdleScan, null, _idleTimeout, _idleTimeout);
    }

    /// <summary>
    /// 注册一个效用服务到宿主
    /// </summary>
    /// <param name="service">服务实例</param>
    /// <param name="exclusive">
    /// 是否为互斥服务。互斥服务在执行 RunAsync 期间持有全局锁，
    /// 防止多个资源密集型服务（如 OCR）并行导致资源争抢
    /// </param>
    public void Register(IUtilityService service, bool exclusive = false)
    {
        ArgumentNullException.ThrowIfNull(service);
        // This overwrites any entry with the same id. The replaced service is not torn down here.
        _services[service.ServiceId] = new ServiceEntry { Service = service, IsExclusive = exclusive };
    }

    /// <summary>
    /// 获取已注册的服务实例，不存在时返回 null
    /// 用于调用方直接访问服务的内部方法（如含内部锁的初始化流程）
    /// </summary>
    public IUtilityService? GetService(string serviceId)
    {
        _services.TryGetValue(serviceId, out var entry);
        return entry?.Service;
    }

    /// <summary>
    /// 运行指定服务的工作闭包
    /// 若服务当前未初始化或已被挂起，将先触发 InitializeAsync
    /// </summary>
    /// <typeparam name="T">工作闭包返回值类型</typeparam>
    /// <param name="serviceId">目标服务 ID</param>
    /// <param name="work">服务工作闭包</param>
    /// <param name="ct">取消令牌</param>
    /// <exception cref="KeyNotFoundException">服务未注册时抛出</exception>
    public async Task<T> RunAsync<T>(string serviceId, Func<IUtilityService, Task<T>> work, CancellationToken ct = default)
    {
        if (!_services.TryGetValue(serviceId, out var entry))
        {
            throw new KeyNotFoundException($"UtilityService '{serviceId}' is not registered.");
        }

        bool acquiredExclusive = false;
        if (entry.IsExclusive)
        {
            // The gate is taken before the per-service lock and released last, in the outer
            // finally. If cancellation happens while waiting, the call throws before anything is
            // held.
            await _exclusiveGate.WaitAsync(ct).ConfigureAwait(false);
            acquiredExclusive = true;
        }

        try
        {
            await entry.Lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                entry.LastActiveUtc = DateTime.UtcNow;

                // Initialization runs under the service lock, so concurrent callers cannot
                // initialize twice and the idle scan cannot tear the service down mid-work.
                if (entry.Service.State is UtilityServiceState.Unloaded or UtilityServiceState.Suspended)
                {
                    await entry.Service.InitializeAsync(ct).ConfigureAwait(false);
                }

                var result = await work(entry.Service).ConfigureAwait(false);
                // The time is stamped again after the work so a long job counts as activity ending
                // now, not when it started.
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

    /// <summary>
    /// This runs on a thread-pool timer thread. Because it returns at its first await, a scan can
    /// overlap the next tick if teardown is slow.
    /// </summary>
    private async void OnIdleScan(object? state)
    {
        if (_disposed)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var (id, entry) in _services)
        {
            if (entry.Service.State != UtilityServiceState.Ready)
            {
                continue;
            }

            // These are unlocked pre-checks. Both are repeated under the lock because a RunAsync
            // may start or finish in between.
            if (now - entry.LastActiveUtc < _idleTimeout)
            {
                continue;
            }

            // WaitAsync(0) returns false at once if a RunAsync holds the lock, so a busy service
            // is skipped until the next tick instead of blocking the scan.
            if (!await entry.Lock.WaitAsync(0).ConfigureAwait(false))
            {
                continue;
            }

            try
            {
                if (entry.Service.State != UtilityServiceState.Ready)
                {
                    continue;
                }

                if (now - entry.LastActiveUtc < _idleTimeout)
                {
                    continue;
                }

                // This receives the measured idle span; a service last active 45 s before the scan
                // gets 45 s.
                entry.Service.OnIdle(now - entry.LastActiveUtc);
                await entry.Service.TeardownOrSuspendAsync().ConfigureAwait(false);
                App.Log($"UtilityServiceHost: 服务 '{id}' 已空闲挂起释放");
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
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _idleTimer.Dispose();

        foreach (var (_, entry) in _services)
        {
            try
            {
                // This is called for every entry whatever its state, blocking until the task
                // finishes. Failures are swallowed so one service cannot stop the others from
                // being torn down.
                entry.Service.TeardownOrSuspendAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // 服务可能从未初始化或异常，此处吞掉以防进程退出被阻塞
            }

            entry.Lock.Dispose();
        }

        _exclusiveGate.Dispose();
        _services.Clear();
    }

    private sealed class ServiceEntry
    {
        public required IUtilityService Service { get; init; }
        public bool IsExclusive { get; init; }
        /// <summary>
        /// The default is the registration time, so idle time is counted from registration until
        /// the first RunAsync.
        /// </summary>
        public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public bool TeardownPending { get; set; }
    }
}
