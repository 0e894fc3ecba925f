/*
 * Reclaims memory by emptying the working sets of long-idle background processes, either
 * automatically under sustained memory pressure or on demand. Each SystemInfoService update goes
 * through OnSystemUpdated to EvaluateAutoTrigger, which needs a fresh sample, sustained pressure
 * and an elapsed cooldown before it calls OptimizeAsync; manual callers call OptimizeAsync
 * directly. OptimizeAsync allows one run at a time through the _running flag and the shared Gate.
 * It applies the load, disk, fullscreen and daily-quota guards, then trims the largest qualifying
 * processes until the plan's count, byte or time budget is reached. Changing settings bumps a
 * generation counter that aborts a loop already in progress, and every run ends by recording
 * history and status and raising Optimized.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Text.Json;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using SydaFen.Services.Win32;
using Microsoft.Win32.SafeHandles;
using static SydaFen.Services.Win32.NativeMethods;

namespace SydaFen.Services
{
    public sealed class MemoryOptimizerService : IDisposable
    {
        /// <summary>
        /// Daily cap compared with the Used count from LoadQuota; once Used reaches 48, automatic
        /// runs stop for the day.
        /// </summary>
        public const int DailyAutoCleanLimit = 48;
        public const long EarlyStopFreedBytes = 512L * 1024 * 1024;
        public const int TrimIntervalMs = 100;
        public const double ThresholdTolerance = 2.0;
        public const long MinTrimWorkingSetBytes = 96L * 1024 * 1024;
        public const int MaxTrimProcessCount = 8;
        public const long BrowserGroupSkipBytes = 1536L * 1024 * 1024;
        public const int BrowserGroupMaxTrim = 0;
        public static readonly TimeSpan AutoCooldown = TimeSpan.FromSeconds(180);
        public static readonly TimeSpan SustainedDuration = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Matched case-insensitively, so "Chrome" and "chrome" are the same entry.
        /// </summary>
        public static readonly HashSet<string> BrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc"
        };

        private readonly SystemInfoService _sys;
        private readonly MemoryCleanupOperations _operations;
        /// <summary>
        /// Captured from the thread that constructs the service; when no Publish hook is set,
        /// Optimized is raised on this dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private readonly CancellationTokenSource _stop = new();
        private readonly Queue<CleanHistoryEntry> _history = new();
        private readonly object _historyLock = new();
        private int _threshold = 85;
        private volatile bool _autoEnabled, _requested;
        private volatile bool _disposed;
        /// <summary>
        /// _running and _observing are 0/1 flags changed with Interlocked; _generation only grows
        /// and marks each settings change; _manualObservers counts open manual observation scopes.
        /// </summary>
        private int _running, _generation, _observing, _manualObservers;
        /// <summary>
        /// Tick values from Now(); 0 means unset, and EvaluateAutoTrigger restarts the pressure
        /// timer from 0.
        /// </summary>
        private long _highSinceTicks, _lastAutoTicks, _lastAutoAttemptTicks;
        /// <summary>
        /// Keyed by pid plus process start ticks, so a reused pid counts as a new process; the
        /// value is the Now() time of the last trim.
        /// </summary>
        private readonly Dictionary<(uint Pid, long StartTicks), long> _recentTrims = new();
        private DateTime _lastAutoRun;
        private string _status = "自动清理：关";
        private string _lastDecision = "";
        public long LastFreedBytes { get; private set; }
        public DateTime LastRunTime { get; private set; } = DateTime.MinValue;
        public DateTime LastAutoRunTime => _lastAutoRun;
        public event Action<MemoryOptimizeResult>? Optimized;
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while runs keep adding
        /// entries.
        /// </summary>
        public IReadOnlyList<CleanHistoryEntry> History { get { lock (_historyLock) return _history.ToArray(); } }
        public bool IsAutoCleanEnabled => _autoEnabled;
        public bool IsAutoCleanRequested => _requested;
        public int AutoThreshold => _threshold;
        public double RamPercent => _sys.RamPercent;

        public MemoryOptimizerService(SystemInfoService sys) : this(sys, new MemoryCleanupOperations(sys)) { }

        internal MemoryOptimizerService(SystemInfoService sys, MemoryCleanupOperations operations)
        {
            _sys = sys;
            _operations = operations;
            _sys.Updated += OnSystemUpdated;
        }

        /// <summary>
        /// Calls must be paired with EndManualObservation; while the count is above zero, idle
        /// observation runs even with auto-clean off.
        /// </summary>
        internal void BeginManualObservation() => Interlocked.Increment(ref _manualObservers);
        internal void EndManualObservation() => Interlocked.Decrement(ref _manualObservers);

        /// <summary>
        /// _requested keeps the caller's wish, but the effective flag is forced off in safe mode.
        /// An unchanged configuration only refreshes the status text, so the generation is not
        /// bumped and a running loop is not aborted.
        /// </summary>
        public void SetAutoClean(bool enabled, int threshold)
        {
            _requested = enabled;
            enabled = enabled && !_operations.InSafeMode();
            if (MemoryAutoCleanPolicy.SameConfiguration(_autoEnabled, _threshold, enabled, threshold))
            {
                if (!enabled)
                    _status = _requested ? "安全模式：已请求自动清理，但本次会话禁止内存干预" : "自动清理：关";
                return;
            }
            // The threshold is clamped to 70–95; for example, 60 becomes 70 and 99 becomes 95.
            _threshold = Math.Clamp(threshold, 70, 95);
            _autoEnabled = enabled;
            // A running OptimizeAsync compares its saved generation on every iteration and stops
            // once this changes.
            Interlocked.Increment(ref _generation);
            _highSinceTicks = 0;
            if (!_autoEnabled)
            {
                Cancel();
                _status = _requested ? "安全模式：已请求自动清理，但本次会话禁止内存干预" : "自动清理：关";
            }
            else
                _status = $"自动清理：已开启，阈值 {_threshold}%，等待持续采样";
        }

        /// <summary>
        /// The linked source can be disposed by OptimizeAsync's using block between this read and
        /// Cancel, so ObjectDisposedException is swallowed.
        /// </summary>
        public void Cancel() { try { Volatile.Read(ref _active)?.Cancel(); } catch (ObjectDisposedException) { } }

        public string GetAutoStatusText() => _status + (_lastDecision.Length == 0 ? "" : "\n最近一次：" + _lastDecision);

        /// <summary>
        /// Non-finite RAM or CPU values are written as null, because JsonSerializer rejects NaN and
        /// infinity by default.
        /// </summary>
        public string GetDiagnosticText() => JsonSerializer.Serialize(new
        {
            version = 1,
            requested = _requested,
            effective = _autoEnabled,
            threshold = _threshold,
            measuredPercent = _operations.Snapshot()?.RamPercent is double v && double.IsFinite(v) ? v : (double?)null,
            cpuPercent = _operations.Snapshot()?.CpuPercent is double c && double.IsFinite(c) ? c : (double?)null,
            safeMode = _operations.InSafeMode(),
            loadGuard = ExplainLoadGuard(),
            status = GetAutoStatusText(),
            historyCount = History.Count,
            note = "历史仅保留本次会话最近10次；跳过不代表执行了清理"
        });

        internal static bool HasRealPressure(SystemMonitorSnapshot snapshot, int threshold) =>
            MemoryAutoCleanPolicy.UnderPressure(snapshot.MemoryAvailable, snapshot.RamPercent,
                snapshot.TotalPhysicalBytes, snapshot.AvailablePhysicalBytes, threshold);

        /// <summary>
        /// Starts at most one idle observer at a time, guarded by the _observing flag. The snapshot
        /// is always forwarded, and EvaluateAutoTrigger decides whether to act.
        /// </summary>
        private void OnSystemUpdated()
        {
            if (_disposed) return;
            if ((_autoEnabled || Volatile.Read(ref _manualObservers) > 0) &&
                Interlocked.CompareExchange(ref _observing, 1, 0) == 0) _ = ObserveIdleAsync();
            _ = ProcessAutomaticSnapshotAsync(_operations.Snapshot(), _operations.Now(), _operations.SafeLoad());
        }

        internal async Task ProcessAutomaticSnapshotAsync(SystemMonitorSnapshot? snapshot, long now, bool safeLoad)
        {
            if (EvaluateAutoTrigger(snapshot, now, safeLoad)) await OptimizeAsync("auto").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only when auto-clean is on, the sample is at most 6,000 ticks old, pressure
        /// is real, no run is active, the retry wait is over and the confirmation window has
        /// elapsed.
        /// </summary>
        internal bool EvaluateAutoTrigger(SystemMonitorSnapshot? snapshot, long now, bool safeLoad)
        {
            if (!_autoEnabled || _disposed) return false;
            if (snapshot is null || !snapshot.MemoryAvailable || now - snapshot.Timestamp is < 0 or > 6_000)
            {
                _highSinceTicks = 0;
                _status = "自动清理：内存采样未就绪或已过期";
                return false;
            }
            if (!HasRealPressure(snapshot, _threshold))
            {
                // Hysteresis: with a threshold of 85, a reading of 84 keeps the running pressure
                // timer, while 82.9 or an invalid sample resets it.
                if (!double.IsFinite(snapshot.RamPercent) || snapshot.RamPercent > 100 ||
                    snapshot.TotalPhysicalBytes == 0 || snapshot.AvailablePhysicalBytes > snapshot.TotalPhysicalBytes ||
                    snapshot.RamPercent < _threshold - 2) _highSinceTicks = 0;
                _status = $"自动清理：监测中，当前 {snapshot.RamPercent:0.#}% / 阈值 {_threshold}%";
                return false;
            }
            // The timer starts at the first pressured sample and is not reset by the cooldown or
            // running checks below.
            if (_highSinceTicks == 0) _highSinceTicks = now;
            if (Volatile.Read(ref _running) != 0) { _status = "自动清理：正在执行限额回收"; return false; }
            bool critical = MemoryAutoCleanPolicy.Critical(
                snapshot.RamPercent, snapshot.TotalPhysicalBytes, snapshot.AvailablePhysicalBytes);
            long retryDelay = MemoryAutoCleanPolicy.WaitMilliseconds(
                now, _lastAutoAttemptTicks, _lastAutoTicks, critical);
            if (retryDelay > 0)
            {
                _status = $"自动清理：冷却/重试等待 {Math.Ceiling(retryDelay / 1000.0):0}s";
                return false;
            }
            // Confirmation seconds minus the seconds spent under pressure. If Confirmation gives
            // 30 and pressure began 12,000 ticks ago, remaining is 18.
            double remaining = Math.Max(0,
                MemoryAutoCleanPolicy.Confirmation(
                    MemoryAutoCleanPolicy.FastConfirmation(snapshot.RamPercent, _threshold, critical))
                - (now - _highSinceTicks) / 1000.0);
            _status = $"已达内存阈值 {_threshold}%，持续确认 {remaining:0}s";
            if (remaining > 0)
            {
                // The load-guard explanation is appended only when load is unsafe; the method
                // returns false here either way.
                if (!safeLoad) _status += "；" + ExplainLoadGuard(); return false;
            }
            // Recorded before the run starts, so WaitMilliseconds delays the next attempt even if
            // this one trims nothing.
            _lastAutoAttemptTicks = now;
            return true;
        }

        /// <summary>
        /// Records the foreground pid and captures process activity; the capture feeds the
        /// BackgroundSince and CpuPercent values that OptimizeAsync filters on. Resetting
        /// _observing in finally lets the next update start a new observer.
        /// </summary>
        private async Task ObserveIdleAsync()
        {
            try
            {
                ProcessInterventionRuntime.ObserveForeground(ProcessInterventionRuntime.ForegroundPid());
                _ = await ProcessInterventionRuntime.CaptureAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            finally { Interlocked.Exchange(ref _observing, 0); }
        }

        private CancellationTokenSource? _active;

        /// <summary>
        /// Returns the bytes freed; returns 0 without a history entry when disposed or when another
        /// run holds _running.
        /// </summary>
        public async Task<long> OptimizeAsync(string trigger)
        {
            if (_disposed || Interlocked.CompareExchange(ref _running, 1, 0) != 0) return 0;
            // Linked to _stop, so both Cancel (this run only) and Dispose cancel the trims.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            Volatile.Write(ref _active, linked);
            bool automatic = trigger == "auto", locked = false, skippedForDisk = false, reserved = false;
            int attempted = 0, generation = Volatile.Read(ref _generation);
            long freed = 0; string? stopReason = null;
            double diskQueue = 0;
            MemoryReclaimPlan plan = default;
            try
            {
                // Zero timeout: if another policy holds the shared Gate, the run stops at once
                // instead of waiting.
                locked = await _operations.Gate.WaitAsync(0, linked.Token).ConfigureAwait(false);
                if (!locked) stopReason = "其他系统策略正在执行";
                else if (!_operations.SafeLoad() || _operations.InSafeMode()) stopReason = ExplainLoadGuard();
                else if (ShouldSkipForDisk(diskQueue = _operations.Disk()) ||
                         (skippedForDisk = diskQueue < 0 || !double.IsFinite(diskQueue)) && !automatic)
                    stopReason = skippedForDisk ? "手动清理等待有效磁盘采样" : "磁盘繁忙，未执行裁剪";
                else if (_operations.Fullscreen()) stopReason = "前台全屏，未执行裁剪";
                else if (automatic && (!_autoEnabled ||
                        _operations.Snapshot() is not { } pressure ||
                        !HasRealPressure(pressure, _threshold))) stopReason = "压力已解除或自动清理已关闭";
                else if (automatic && await Task.Run(() => _operations.LoadQuota(), linked.Token).ConfigureAwait(false) is var quota &&
                         (!quota.Known || quota.Used >= DailyAutoCleanLimit))
                    stopReason = quota.Known ? "已达每日自动清理上限" : "每日配额不可读取，保守停止";
                else
                {
                    var capture = await _operations.Capture(linked.Token).ConfigureAwait(false);
                    if (!capture.Complete) stopReason = "进程采样未完整完成，未执行裁剪";
                    else
                    {
                        var snapshot = _operations.Snapshot();
                        plan = MemoryReclaimPolicy.Create(automatic, snapshot?.TotalPhysicalBytes ?? 0,
                            snapshot?.AvailablePhysicalBytes ?? 0, _threshold);
                        bool critical = snapshot != null && MemoryAutoCleanPolicy.Critical(
                            snapshot.RamPercent, snapshot.TotalPhysicalBytes, snapshot.AvailablePhysicalBytes);
                        if (skippedForDisk) plan = MemoryReclaimPolicy.LimitForUnknownDisk(plan, critical);
                        long capturedAt = _operations.Now();
                        // Removes trim records at least 300,000 Now() units old, so a process can
                        // be trimmed again after that.
                        foreach (var key in _recentTrims.Where(pair => capturedAt - pair.Value >= 5 * 60_000)
                                     .Select(pair => pair.Key).ToArray()) _recentTrims.Remove(key);
                        // Candidates use at most 0.2% CPU, have been in the background for at
                        // least 120,000 Now() units, have no visible window, meet the plan's
                        // minimum working set and were not trimmed recently. The 64 largest are
                        // kept.
                        var userCandidates = capture.Processes
                            .Where(p => p.CpuPercent is >= 0 and <= 0.2
                                && _operations.Now() - p.BackgroundSince >= 2 * 60_000
                                && !p.HasVisibleWindow
                                && p.WorkingSet >= plan.MinimumWorkingSet
                                && !_recentTrims.ContainsKey((p.Pid, p.StartUtcTicks)))
                            .OrderByDescending(p => p.WorkingSet).Take(64).ToArray();
                        var stopwatch = Stopwatch.StartNew();
                        foreach (var process in userCandidates)
                        {
                            linked.Token.ThrowIfCancellationRequested();
                            // Stops when the service is disposed, the settings generation changes,
                            // or auto-clean is turned off during an automatic run.
                            if (_disposed || generation != Volatile.Read(ref _generation) || automatic && !_autoEnabled)
                            { stopReason = "设置已改变，剩余动作已取消"; break; }
                            if (attempted >= plan.MaxProcesses || freed >= plan.TargetBytes ||
                                stopwatch.ElapsedMilliseconds >= plan.TimeBudgetMs) break;
                            // Load, fullscreen and eligibility are checked per process, because
                            // conditions may change between trims.
                            if (!_operations.SafeLoad() || _operations.Fullscreen() ||
                                !_operations.Eligible(process)) continue;
                            if (automatic && (_operations.Snapshot() is not { } current ||
                                    !HasRealPressure(current, _threshold))) break;
                            // The daily quota is reserved once per run, just before the first real
                            // trim, so runs that trim nothing do not use quota.
                            if (automatic && !reserved)
                            {
                                if (!await Task.Run(() => _operations.ReserveQuota(), linked.Token).ConfigureAwait(false))
                                { stopReason = "无法保存每日配额，未执行裁剪"; break; }
                                reserved = true;
                            }
                            if (ShouldSkipForDisk(_operations.Disk())) { stopReason = "磁盘变忙，本轮停止"; break; }
                            long bytes = await Task.Run(() => _operations.Trim(process), linked.Token).ConfigureAwait(false);
                            // TrimOne returns -1 when it refuses, so only completed trims count
                            // toward attempted and the recent-trim map.
                            if (bytes >= 0)
                            {
                                attempted++; freed += bytes;
                                _recentTrims[(process.Pid, process.StartUtcTicks)] = _operations.Now();
                            }
                            await _operations.Delay(linked.Token).ConfigureAwait(false);
                        }
                        if (attempted == 0 && stopReason == null)
                            stopReason = "无符合持续空闲条件的后台应用（首次观察需至少约 2 分钟）；前台和受保护应用不会清理";
                    }
                }
            }
            catch (OperationCanceledException) { stopReason = "已取消；尚未执行的进程保持原状"; }
            catch (Exception ex) { stopReason = "本轮停止：" + ex.GetType().Name; App.Log("(memory) operation unavailable: " + ex.GetType().Name); }
            finally
            {
                // _lastAutoTicks moves only when bytes were actually freed, while the attempt time
                // always moves; this lets the cooldown and retry waits in WaitMilliseconds differ.
                if (automatic)
                {
                    _lastAutoAttemptTicks = _operations.Now();
                    if (attempted > 0)
                    {
                        if (freed > 0) _lastAutoTicks = _lastAutoAttemptTicks;
                        _lastAutoRun = DateTime.Now; _highSinceTicks = 0;
                    }
                }
                // The Gate is released only if this run acquired it, so another policy's hold is
                // never released here.
                if (locked) _operations.Gate.Release();
                Volatile.Write(ref _active, null);
                // Both are cleared before Optimized is published, so a handler can start a new run
                // or call Cancel without hitting this one.
                Interlocked.Exchange(ref _running, 0);
                var result = new MemoryOptimizeResult(freed, attempted, DateTime.Now);
                LastRunTime = result.Time; LastFreedBytes = freed;
                lock (_historyLock)
                {
                    _history.Enqueue(new CleanHistoryEntry(result.Time, trigger, attempted, freed, stopReason));
                    while (_history.Count > 10) _history.Dequeue();
                }
                _status = stopReason ?? (
                    (skippedForDisk ? "磁盘计数器不可用，已使用限额模式；" : "") +
                    $"已裁剪 {attempted} 个长期空闲应用的工作集；观测驻留量减少 {freed / 1048576.0:0.#} MB（不等于系统新增空闲量）");
                _lastDecision = $"{result.Time:HH:mm:ss} · " + _status;
                // _disposed is checked again inside the delegate, because Dispose may run while
                // the call waits to be marshalled.
                if (!_disposed)
                {
                    var invoke = new Action(() => { if (!_disposed) Optimized?.Invoke(result); });
                    if (_operations.Publish != null) await _operations.Publish(invoke).ConfigureAwait(false);
                    else if (!_dispatcher.HasShutdownStarted) await _dispatcher.InvokeAsync(invoke);
                }
            }
            return freed;
        }

        private string ExplainLoadGuard()
        {
            if (_operations.InSafeMode()) return "安全模式：内存干预已禁用";
            if (_operations.SafeLoad()) return "无负载保护阻塞";
            if (SystemBootGracePeriod.IsActive()) return "系统启动保护期（8 分钟）；缓存清理与内存裁剪分开统计";
            var snapshot = _sys.Snapshot;
            if (snapshot is null || !snapshot.CpuAvailable || !snapshot.MemoryAvailable || Environment.TickCount64 - snapshot.Timestamp > 6_000)
                return "系统采样尚未就绪或已过期；保留原内存";
            if (_sys.HasBattery && !_sys.OnAcPower && _sys.BatteryPercent < 20) return "电池低于 20%，暂停内存干预";
            return $"CPU 当前负载 {snapshot.CpuPercent:0}%（瞬时 {snapshot.InstantCpuPercent ?? snapshot.CpuPercent:0}%），等待低于 60% 再整理";
        }

        /// <summary>
        /// Returns -1 when the process is no longer eligible, cannot be opened and verified, or has
        /// a start time that no longer matches, which catches pid reuse. Otherwise returns the
        /// working-set drop, clamped at 0 because the set can grow again.
        /// </summary>
        internal static long TrimOne(ProcessActivity process)
        {
            if (!ProcessInterventionRuntime.StillEligible(process)) return -1;
            using var handle = ProcessInterventionRuntime.OpenVerified(
                process.Pid, process.StartUtcTicks, 0x0400u | 0x0100u); // PROCESS_QUERY_INFORMATION | PROCESS_SET_QUOTA
            if (handle is null) return -1;
            using var current = Process.GetProcessById(unchecked((int)process.Pid));
            if (current.StartTime.ToUniversalTime().Ticks != process.StartUtcTicks) return -1;
            long before = current.WorkingSet64;
            if (!EmptyWorkingSet(handle.DangerousGetHandle())) return -1;
            current.Refresh(); return Math.Max(0, before - current.WorkingSet64);
        }

        /// <summary>
        /// Reads the foreground window's rectangle, monitor bounds, class name and whether the
        /// WS_CAPTION bits of GWL_STYLE (index -16) are set, and lets MemoryForegroundPolicy
        /// decide. No foreground window or a failed rectangle read counts as not blocking.
        /// </summary>
        internal static bool IsFullscreenForeground()
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var r)) return false;
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd).Bounds;
            var cls = new StringBuilder(128); GetClassName(hwnd, cls, cls.Capacity);
            bool caption = (GetWindowLong(hwnd, -16) & 0x00C00000) != 0;
            return MemoryForegroundPolicy.BlocksReclamation(cls.ToString(), IsWindowVisible(hwnd), IsIconic(hwnd),
                r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, screen.Left, screen.Top, screen.Width, screen.Height,
                caption);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr hwnd,int index);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder text, int length);
        /// <summary>
        /// Starts or keeps the pressure start time while RAM is finite and at least threshold−2,
        /// and returns MinValue otherwise. With threshold 85, 83.0 keeps it and 82.9 clears it.
        /// </summary>
        public static DateTime UpdateHighSince(double ram, int threshold, DateTime highSince, DateTime now) =>
            double.IsFinite(ram) && ram >= threshold - 2 ? (highSince == DateTime.MinValue ? now : highSince) : DateTime.MinValue;
        /// <summary>
        /// True only when enabled, RAM is at least the threshold, pressure has lasted at least 30
        /// seconds, 180 seconds have passed since the last auto run, and quota is available.
        /// </summary>
        public static bool ShouldAutoClean(bool enabled, double ram, int threshold, DateTime highSince, DateTime lastAutoRun, DateTime now, bool dailyQuotaAvailable = true) =>
            enabled && double.IsFinite(ram) && ram >= threshold && highSince != DateTime.MinValue &&
            now - highSince >= SustainedDuration && now - lastAutoRun >= AutoCooldown && dailyQuotaAvailable;
        /// <summary>
        /// A negative battery percent is treated as unknown and never causes a skip.
        /// </summary>
        public static bool ShouldSkipForBattery(int batteryPercent, bool onAcPower) => batteryPercent >= 0 && batteryPercent < 20 && !onAcPower;
        /// <summary>
        /// Strictly greater than 2.0, so 2.0 itself and NaN do not skip.
        /// </summary>
        public static bool ShouldSkipForDisk(double diskQueueLength) => diskQueueLength > 2.0;
        public static bool IsForegroundLikelyFullscreenExclusive(double windowWidth, double windowHeight,
            double workAreaWidth, double workAreaHeight, bool hasCaption) =>
            !hasCaption && windowWidth >= workAreaWidth && windowHeight >= workAreaHeight;
        public static bool ShouldTrimProcess(bool isSelf, bool isForeground, bool isProtected) =>
            !isSelf && !isForeground && !isProtected;

        internal static List<uint> SelectBrowserTargets(IReadOnlyDictionary<string, List<(uint Pid, long WorkingSet, DateTime LastForeground)>> browserGroups)
            => new();

        /// <summary>
        /// Runs only once. It unsubscribes first so no new runs start, cancels _stop to end the
        /// observer and any run, and clears Optimized handlers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            _sys.Updated -= OnSystemUpdated;
            _stop.Cancel(); Cancel(); Optimized = null;
        }
    }
}
