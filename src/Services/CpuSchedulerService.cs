/*
 * Runs a background round, started every two seconds by a timer or on demand, that reads the
 * foreground process, takes a process snapshot under the shared action gate, and then either
 * raises the foreground process to AboveNormal priority (Turbo) or turns on EcoQoS execution-speed
 * throttling for busy hidden background processes (Smart, Eco). Each change is kept as a lease in
 * _owned, holding an open verified handle plus the original and written state, so it is undone
 * only while the process still shows what was written. Mode and boost changes, Off, safe mode, the
 * load guard and Dispose all restore leases under the _state lock. They also bump _generation, so
 * a round whose snapshot predates the change makes no new leases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Win32;

namespace SydaFen.Services;

/// <summary>由一个后台串行轮次评估前台关系与后台 CPU 占用。</summary>
public sealed class CpuSchedulerService : IDisposable
{
    public CpuScheduleMode Mode => _mode; // 当前模式
    // 按 PID 与记录的启动时间判定是否仍为同一进程
    internal static bool IsSameProcess(uint pid, DateTime recordedStartTime)
    {
        // A MinValue start time means none was recorded, so it can never match a live process.
        if (recordedStartTime == DateTime.MinValue) return false;
        try
        {
            // Comparing start times catches a PID that now belongs to a different process; lookup
            // or access failures count as not the same.
            using var p = Process.GetProcessById((int)pid);
            return p.StartTime == recordedStartTime;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return false; }
    }
    /// <summary>
    /// Captured when the service is constructed, so ForegroundChanged is raised on the thread that
    /// created the service.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Built with only a callback, so no round fires until InitFromSettings or SetMode sets the
    /// two-second period.
    /// </summary>
    private readonly Timer _timer;
    private readonly CancellationTokenSource _stop = new();        // 实例停机；Cancel 时信号终止所有进行中的轮次
    /// <summary>
    /// Keyed by PID, so there is at most one lease per process; Eco admission stops once four
    /// leases are held.
    /// </summary>
    private readonly Dictionary<uint, Lease> _owned = new();       // 仅调度服务自身的可回滚租约
    private readonly object _state = new();
    private volatile CpuScheduleMode _mode;
    private volatile bool _disposed;
    private volatile bool _boostEnabled = true;
    private int _busy;                                             // 1 = 轮次在工作；Interlocked 保证一次只跑一轮
    /// <summary>
    /// Incremented under _state on every mode or boost change and in Dispose; a round reads it
    /// before its awaits and stops at the lock if it has changed.
    /// </summary>
    private int _generation;
    private uint _foreground;
    /// <summary>
    /// TickCount64 at the last observed foreground switch; Turbo waits 1500 ms after it before
    /// boosting.
    /// </summary>
    private long _foregroundSince;
    public bool IsBoostEnabled => _boostEnabled;                   // 前台 AboveNormal 提权开关
    public uint ForegroundPid => _foreground;                      // UI 读的前台 PID

    public string CurrentBoostBadge => _mode switch
    {
        CpuScheduleMode.Smart => "智能 · 持续后台负载",
        CpuScheduleMode.Turbo => "极速 · 前台响应",
        CpuScheduleMode.Eco => "节能 · 保守能效",
        _ => "默认调度",
    };
    /// <summary>
    /// Set only in Smart or Eco rounds that reach candidate selection; it counts snapshot processes
    /// that failed ShouldThrottle or the working-set floor.
    /// </summary>
    public int ProtectedHits { get; private set; }  // 本轮未列为候选的进程数
    public string ForegroundAppName { get; private set; } = "等待前台应用";
    public string LastAction { get; private set; } = "无";
    public event Action? ModeChanged;
    public event Action? ForegroundChanged;
    public static bool SupportsEcoQoS => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299, 0); // RS3 起支持
    public CpuSchedulerService() => _timer = new Timer(_ => RequestRound());
    public void InitFromSettings(AppSettings settings)
    {
        // Parsing ignores case; IsDefined rejects numeric strings that parse to an undeclared
        // value, so "42" falls back to Off.
        _mode = Enum.TryParse<CpuScheduleMode>(settings.CpuSchedulerMode, true, out var m) && Enum.IsDefined(m)
            ? m
            : CpuScheduleMode.Off;
        // 安全模式默认关闭,不触碰进程;用户改模式走 SetMode,建立的租约可正常回滚
        if (SafeMode.Active) _mode = CpuScheduleMode.Off;
        _boostEnabled = settings.CpuForegroundBoostEnabled;
        // The first round runs two seconds after settings load, then one every two seconds.
        _timer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }
    public void SetMode(CpuScheduleMode mode)
    {
        if (_disposed) return;
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // 安全模式下无视请求,回退 Off;否则 UI 切 Eco/Turbo 会绕过 InitFromSettings 的安全模式覆盖
        if (SafeMode.Active) mode = CpuScheduleMode.Off;
        // Leases from the old mode are restored, or left pending retry, before any round under the
        // new mode can add leases.
        lock (_state) { _mode = mode; _generation++; RestoreAllLocked(); }
        // A zero due time asks for a round at once; if a round is already running, the request is
        // dropped and the next tick sees the new mode.
        _timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));
        ModeChanged?.Invoke();
    }
    public void SetBoostEnabled(bool enabled)         // UI 关前台提权时立即释放自有前台租约
    {
        if (_disposed) return;
        lock (_state)
        {
            _boostEnabled = enabled;
            _generation++;
            RestoreAllLocked();
        }
        ModeChanged?.Invoke();
        RequestRound();
    }
    public void OptimizeNow() => RequestRound(); // 手动刷新
    internal void RunThrottleRound(bool ecoTimerTriggered) => RequestRound(); // 参数保持兼容
    private void RequestRound()
    {
        // CompareExchange moves _busy from 0 to 1 for only one caller; ticks or button presses
        // during a running round are dropped, not queued.
        if (_disposed || Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        // The round runs on the thread pool, and RoundAsync's finally resets _busy to 0.
        _ = Task.Run(RoundAsync);
    }
    private async Task RoundAsync()
    {
        var acquired = false;
        try
        {
            var foreground = ProcessInterventionRuntime.ForegroundPid();
            ProcessInterventionRuntime.ObserveForeground(foreground);
            // The foreground is tracked on every round, even in Off mode, so the UI name stays
            // current; _foregroundSince resets only on an actual change.
            if (_foreground != foreground)
            {
                _foreground = foreground;
                _foregroundSince = Environment.TickCount64;
                PublishForeground(foreground);
            }
            // Generation and mode are read before the gate and snapshot awaits, so a SetMode that
            // lands during those waits ends the round at the lock check.
            var generation = Volatile.Read(ref _generation);
            var mode = _mode;
            if (_disposed) return;
            // A zero timeout skips the round when another intervention holds the shared gate;
            // acquired tells finally whether to release it.
            acquired = await ProcessInterventionRuntime.ActionGate.WaitAsync(0, _stop.Token).ConfigureAwait(false);
            if (!acquired) return;
            if (mode == CpuScheduleMode.Off || SafeMode.Active)
            {
                lock (_state) RestoreAllLocked();
                return;
            }
            // When the load guard fails, existing leases are rolled back and no new ones are made.
            if (!ProcessInterventionRuntime.SafeSystemLoad(App.CurrentApp?.SystemInfo))
            {
                lock (_state)
                {
                    RestoreAllLocked();
                    LastAction = _owned.Count == 0 ? "负载、采样或静默期护栏：本轮不干预" : "恢复待重试；没有新增干预";
                }
                return;
            }
            var snapshot = await ProcessInterventionRuntime.CaptureAsync(_stop.Token).ConfigureAwait(false);
            // A snapshot that is incomplete or older than 15 s is discarded and no leases are
            // touched.
            if (!snapshot.Complete || Environment.TickCount64 - snapshot.Timestamp > 15000) return;
            lock (_state)
            {
                if (_disposed || generation != _generation) return;
                var now = Environment.TickCount64;
                // 完整高优先租约先复核；前台切换、关闭开关或条件失效都立即恢复。
                var owned = _owned.ToArray();
                for (var i = 0; i < owned.Length; i++)
                {
                    var pair = owned[i];
                    var p = snapshot.Processes.FirstOrDefault(q => q.Pid == pair.Key);
                    // A priority lease stays only while its PID is still foreground in Turbo with
                    // boost on. An Eco lease stays only while its process is in the snapshot, not
                    // foreground, still eligible and still meets ShouldThrottle, so a Smart lease
                    // whose process drops to 2% CPU is restored because Smart needs 3%.
                    if (p == null || (pair.Value.PriorityChange
                        ? pair.Key != foreground || mode != CpuScheduleMode.Turbo || !_boostEnabled
                        : pair.Key == foreground || !ProcessInterventionRuntime.StillEligible(p) || !ShouldThrottle(mode, p.CpuPercent, now - p.BackgroundSince, p.HasVisibleWindow)))
                        RestoreOneLocked(pair.Key);
                }
                // Turbo returns here whether or not it boosted, so no Eco candidates are chosen in
                // Turbo with boost on.
                if (mode == CpuScheduleMode.Turbo && _boostEnabled && now - _foregroundSince >= 1500)
                {
                    var front = snapshot.Processes.FirstOrDefault(p => p.Pid == foreground);
                    // Turbo 只临时提前台；不与 EcoQoS 混用。
                    if (front != null && !_owned.ContainsKey(foreground) && !ProcessInterventionRuntime.IsProtected(front.Name))
                        ApplyPriority(front);
                    return;
                }
                // EcoQoS needs build 16299 or later; on older builds Smart and Eco only recheck
                // existing leases.
                if (mode is not (CpuScheduleMode.Smart or CpuScheduleMode.Eco) || !SupportsEcoQoS) return;
                // Candidates are ordered busiest first; the working-set floor is 80 MiB in Eco and
                // 300 MiB in Smart.
                var candidates = snapshot.Processes
                    .Where(p => ShouldThrottle(mode, p.CpuPercent, now - p.BackgroundSince, p.HasVisibleWindow)
                        && p.WorkingSet >= ThrottleThresholdBytes(mode))
                    .OrderByDescending(p => p.CpuPercent).ToArray();
                var applied = 0;
                ProtectedHits = snapshot.Processes.Count - candidates.Length;
                foreach (var p in candidates)
                {
                    // At most two new Eco leases per round and four in total; with three already
                    // held, one more is applied and the loop stops.
                    if (_owned.Count >= 4 || applied >= 2 || _disposed || generation != _generation) break;
                    if (!_owned.ContainsKey(p.Pid) && ProcessInterventionRuntime.StillEligible(p) && ApplyEco(p)) applied++;
                }
                // Set only when nothing was applied, because a successful ApplyEco writes its own
                // message.
                if (applied == 0) LastAction = _owned.Count == 0 ? "无满足持续负载与后台条件的进程" : $"保留 {_owned.Count} 个可回滚能效租约";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // 失败只进入无副作用决策；已保存的恢复租约留到关闭/恢复按钮，绝不让回滚语义变成“尽力而为”。
            LastAction = "调度不可用：" + ex.GetType().Name;
            // Leases are kept on failure, so they are rolled back later by a mode change, Off or
            // Dispose.
            App.Log("(scheduler) round unavailable: " + ex.GetType().Name);
        }
        finally { if (acquired) ProcessInterventionRuntime.ActionGate.Release(); Interlocked.Exchange(ref _busy, 0); }
    }
    // 不可见且 CPU 读数有效、达到阈值并持续在后台（Eco 60s、Smart 120s）才算候选。
    internal static bool ShouldThrottle(CpuScheduleMode mode, double? cpu, long backgroundMs, bool visible)
        => !visible && cpu is { } value && double.IsFinite(value)
            && value >= (mode == CpuScheduleMode.Eco ? 1 : 3)
            && backgroundMs >= (mode == CpuScheduleMode.Eco ? 60_000 : 120_000)
            && (mode is CpuScheduleMode.Smart or CpuScheduleMode.Eco);
    /// <summary>
    /// 80 MiB is 83,886,080 bytes and 300 MiB is 314,572,800 bytes.
    /// </summary>
    internal static long ThrottleThresholdBytes(CpuScheduleMode mode) => mode == CpuScheduleMode.Eco ? 80L * 1024 * 1024 : 300L * 1024 * 1024;
    private void ApplyPriority(ProcessActivity process)
    {
        // PROCESS_QUERY_INFORMATION | PROCESS_SET_INFORMATION、ActionGate 与最后 PID/创建时间复核构成 OpenVerified 的 TOCTOU 边界。
        if (process.Pid != ProcessInterventionRuntime.ForegroundPid()) return;
        // The handle opens only if the PID and start ticks still match; it stays open inside the
        // lease, so a later restore acts on the same process object.
        var handle = ProcessInterventionRuntime.OpenVerified(process.Pid, process.StartUtcTicks, 0x0400u | 0x0200u);
        if (handle == null) return;
        var original = NativeMethods.GetPriorityClass(handle.DangerousGetHandle());
        // Only a process at Normal is raised, so a restore always returns it to Normal; a failed
        // set closes the handle and takes no lease.
        if (original != NativeMethods.NORMAL_PRIORITY_CLASS || !NativeMethods.SetPriorityClass(handle.DangerousGetHandle(), NativeMethods.ABOVE_NORMAL_PRIORITY_CLASS))
        {
            handle.Dispose();
            return;
        }
        // The power states stay at default because a priority lease never writes EcoQoS.
        _owned[process.Pid] = new Lease(handle, true, original, default, default);
        LastAction = "前台响应：" + process.Name + " → AboveNormal（可恢复）";
    }
    private bool ApplyEco(ProcessActivity process)
    {
        if (!ProcessInterventionRuntime.StillEligible(process)) return false;
        var handle = ProcessInterventionRuntime.OpenVerified(process.Pid, process.StartUtcTicks, 0x0400u | 0x0200u);
        if (handle == null) return false;
        // A process already throttled for execution speed is skipped, so the service never takes
        // over state it did not set.
        if (!ReadPower(handle, out var original) || ((original.StateMask & 0x1u) != 0)) { handle.Dispose(); return false; }
        // Only bit 0x1 is added to both masks and other bits are kept, so Control 0x4, State 0x0
        // becomes Control 0x5, State 0x1.
        var next = original; next.ControlMask |= 0x1u; next.StateMask |= 0x1u;
        // 只认 EXECUTION_SPEED EcoQoS；原状态已是 Eco 则只观察不接管，租约恢复恒写原始状态。
        if (!WritePower(handle, next)) { handle.Dispose(); return false; }
        _owned[process.Pid] = new Lease(handle, false, 0, original, next);
        LastAction = "持续后台负载：" + process.Name + " → EcoQoS（可恢复）"; return true;
    }
    private void RestoreOneLocked(uint pid)
    {
        if (!_owned.TryGetValue(pid, out var l)) return;
        // An exit code other than 259 (STILL_ACTIVE) means the process has exited, so the lease is
        // released without writing.
        if (GetExitCodeProcess(l.Handle, out var exit) && exit != 259) { ReleaseLease(pid, l); return; }
        var ok = false;
        if (l.PriorityChange)
        {
            var current = NativeMethods.GetPriorityClass(l.Handle.DangerousGetHandle());
            // Priority is restored only if it is still AboveNormal; another class is left as is
            // and counts as done, while a zero result means the query failed.
            ok = current != 0 && (current != NativeMethods.ABOVE_NORMAL_PRIORITY_CLASS
                || NativeMethods.SetPriorityClass(l.Handle.DangerousGetHandle(), l.OriginalPriority));
        }
        else
        {
            // 只有仍是本次写入的 ExecutionSpeed/EcoQoS 状态才按原始值一次恢复;不存在轮询覆盖。
            ok = ReadPower(l.Handle, out var current)
                && (current.ControlMask != l.Written.ControlMask || current.StateMask != l.Written.StateMask || WritePower(l.Handle, l.Original));
        }
        // If the power masks differ from what was written, the lease is released without writing;
        // on failure the lease keeps its handle for the next restore attempt.
        if (ok) ReleaseLease(pid, l);
        else { LastAction = "存在待重试的恢复操作"; App.Log("(scheduler) owned-state restore pending"); }
    }
    private void ReleaseLease(uint pid, Lease lease) { _owned.Remove(pid); lease.Handle.Dispose(); }
    /// <summary>
    /// LastAction reports whether any lease is still pending after one pass.
    /// </summary>
    private void RestoreAllLocked() { foreach (var pid in _owned.Keys.ToArray()) RestoreOneLocked(pid); LastAction = _owned.Count == 0 ? "已解除全部限频" : "恢复待重试"; }
    private void PublishForeground(uint pid)
    {
        try { using var process = Process.GetProcessById((int)pid); ForegroundAppName = process.ProcessName; }
        catch (ArgumentException) { ForegroundAppName = "无可读取的前台应用"; }
        catch (InvalidOperationException) { ForegroundAppName = "无可读取的前台应用"; }
        catch (Win32Exception) { ForegroundAppName = "无可读取的前台应用"; }
        // ForegroundAppName is set on the round thread, and the event is posted to the dispatcher
        // and skipped if the service was disposed by then.
        if (!_dispatcher.HasShutdownStarted) _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) ForegroundChanged?.Invoke(); }));
    }
    // ---- Win32 ----
    [StructLayout(LayoutKind.Sequential)] private struct PowerState { public uint Version; public uint ControlMask; public uint StateMask; }
    /// <summary>
    /// Three sequential uints match the PROCESS_POWER_THROTTLING_STATE layout that
    /// Get/SetProcessInformation expect.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessInformation(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, int infoClass, ref PowerState state, uint size);
    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)] private static extern bool SetPowerInformation(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, int infoClass, ref PowerState state, uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, out uint exitCode);
    /// <summary>
    /// Version is set before the call because the API checks it on input.
    /// </summary>
    private static bool ReadPower(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, out PowerState state)
    { state = new PowerState { Version = NativeMethods.PROCESS_POWER_THROTTLING_CURRENT_VERSION }; return GetProcessInformation(handle, NativeMethods.ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PowerState>()); }
    private static bool WritePower(Microsoft.Win32.SafeHandles.SafeProcessHandle handle, PowerState state)
    { return SetPowerInformation(handle, NativeMethods.ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<PowerState>()); }
    /// <summary>
    /// A standalone helper on a raw handle that takes no lease; enable false sets the control bit
    /// with the state bit clear, which opts out of throttling rather than returning it to defaults.
    /// </summary>
    public static bool SetEcoQoS(nint hProcess, bool enable)
    {
        if (!SupportsEcoQoS) return false;
        var state = new NativeMethods.PROCESS_POWER_THROTTLING_STATE { Version = 1, ControlMask = 0x1, StateMask = enable ? 0x1u : 0 };
        return NativeMethods.SetProcessInformation(hProcess, NativeMethods.ProcessPowerThrottling, ref state, (uint)Marshal.SizeOf<NativeMethods.PROCESS_POWER_THROTTLING_STATE>());
    }
    private sealed record Lease(Microsoft.Win32.SafeHandles.SafeProcessHandle Handle, bool PriorityChange, uint OriginalPriority, PowerState Original, PowerState Written); // 含原始/写入 PowerState 用于幂等恢复
    public void Dispose()
    {
        if (_disposed) return; // 简单 bool + 同步回滚
        lock (_state)
        {
            _disposed = true;
            _generation++;        // 让进行中的 Round 的快照/Turbo 兑现都失效
            _stop.Cancel();       // 信号中止每个等待中的瞬时 snapshot 读取 (ProcessInterventionRuntime.CaptureAsync)
            RestoreAllLocked();
            // 二轮所有权复核：仍未恢复的租约再尝试一次，而不是泄漏成 PID 复用时的误改写
            if (_owned.Count > 0) RestoreAllLocked();
            foreach (var pair in _owned.ToArray()) ReleaseLease(pair.Key, pair.Value);  // 仅关句柄,不动优先级
        }
        // The timer is disposed after _disposed is set, so a tick that arrives meanwhile returns
        // in RequestRound.
        _timer.Dispose();
        ModeChanged = null; ForegroundChanged = null;
    }
}
