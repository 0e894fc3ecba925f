/*
 * Samples CPU, memory, commit and power status on a two-second dispatcher timer. The native calls
 * run on a thread-pool worker; the dispatcher thread then publishes an immutable snapshot and the
 * flat properties and raises Updated. An interlocked flag keeps at most one sample in flight, so
 * ticks that arrive during a sample are dropped. Each published sample may also start a Bluetooth
 * refresh, limited to one every 15 seconds with its own busy flag. A separate static, lock-guarded
 * cache serves the disk queue length. Dispose stops the timer, clears subscribers and cancels the
 * shared token so late results are discarded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.Services.Hardware;
using SydaFen.Services.Win32;
using NM = SydaFen.Services.Win32.NativeMethods;

namespace SydaFen.Services;

/// <summary>
/// Data cache for the CPU/RAM/battery indicators and for the battery icon.
/// Reading is asynchronous and must never block startup or the UI thread.
/// Updates fire <see cref="Updated"/> on the UI thread.
/// </summary>
public sealed class SystemInfoService : IDisposable
{
    public double CpuPercent { get; private set; }
    public bool CpuAvailable { get; private set; }
    public double RamPercent { get; private set; }
    public int BatteryPercent { get; private set; } = -1;   // -1 => no battery / unknown (desktop)
    public bool OnAcPower { get; private set; } = true;
    public bool IsCharging { get; private set; }
    /// <summary>
    /// Power readings with BatteryLifePercent above 100 are stored as -1, so this also turns false
    /// for an unknown charge level.
    /// </summary>
    public bool HasBattery => BatteryPercent >= 0;

    /// <summary>
    /// The sampler keeps state between samples and is touched only inside the worker lambda, which
    /// the _sampling flag runs one at a time.
    /// </summary>
    private readonly CpuUsageSampler _sampler = new(0.4, 1_000_000);
    public IReadOnlyList<BluetoothDeviceInfo> BluetoothDevices { get; private set; } = Array.Empty<BluetoothDeviceInfo>();
    public SystemMonitorSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public event Action? Updated;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Null until the first sample is published. It is written on the dispatcher thread and read
    /// from the worker through Snapshot, which is why the worker uses prior?.
    /// </summary>
    private SystemMonitorSnapshot _snapshot;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// _lastCpuTick is used only by the worker for gap detection. _lastBluetoothTick is used only
    /// on the dispatcher thread.
    /// </summary>
    private long _lastCpuTick, _lastBluetoothTick;
    /// <summary>
    /// The busy flags hold 0 or 1, are claimed with CompareExchange and are always released in the
    /// finally blocks.
    /// </summary>
    private int _sampling, _bluetoothBusy; private volatile bool _disposed;
    /// <summary>
    /// Starts at the enum default, so the first log line appears only once the sampler reports a
    /// different status.
    /// </summary>
    private CpuSampleStatus _loggedStatus;

    public SystemInfoService() : this(true) { }
    public SystemInfoService(bool start)
    {
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Ticks run on the dispatcher captured from the constructing thread, at Background
        // priority so they never preempt input or rendering.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _dispatcher)
        { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += OnTick;
        // When start is false, no timer runs and no sample is taken by the constructor.
        if (start) { _timer.Start(); Sample(); }
    }
    private void OnTick(object? sender, EventArgs e) => Sample();

    /// <summary>Sampling: the accounting and power calls run off the UI thread.
    /// The UI dispatcher receives an immutable, atomically replaced snapshot.</summary>
    private void Sample()
    {
        // Ticks that arrive while a sample is still running are dropped instead of queued.
        if (_disposed || Interlocked.CompareExchange(ref _sampling, 1, 0) != 0) return;
        _ = SampleAsync();
    }

    private async Task SampleAsync()
    {
        var token = _stop.Token;
        try
        {
            // Captured before the worker starts, so any reading that fails falls back to the last
            // published value.
            var prior = Snapshot;
            var result = await Task.Run(() =>
            {
                var tick = Environment.TickCount64;
                const long maximumContinuousCpuGapMs = 10_000;
                // Mark the sequence source as broken after long machine sleep/clock discontinuity.
                // That prevents the delayed baseline's artificial total drain from looking idle.
                if (_lastCpuTick != 0 && tick - _lastCpuTick > maximumContinuousCpuGapMs) _sampler.MarkSourceFailure();
                _lastCpuTick = tick;
                double? cpu;
                if (NM.GetSystemTimes(out var idle, out var kernel, out var user))
                    cpu = _sampler.Push(new CpuTimesSnapshot(
                        NM.FILETIME.ToLong(idle), NM.FILETIME.ToLong(kernel), NM.FILETIME.ToLong(user)));
                else
                {
                    _sampler.MarkSourceFailure();
                    cpu = _sampler.Percent;
                }

                var mem = new NM.MEMORYSTATUSEX();
                mem.dwLength = (uint)Marshal.SizeOf<NM.MEMORYSTATUSEX>();
                bool ramOk = NM.GlobalMemoryStatusEx(ref mem);
                bool memoryCountersOk = CommitPressureProbe.TryRead(out ulong committedBytes, out ulong commitLimitBytes);

                var pwr = new NM.SYSTEM_POWER_STATUS();
                bool pwrOk = NM.GetSystemPowerStatus(ref pwr);

                // CpuAvailable is true only when the status is Valid, a percentage came back and
                // no invalid samples are pending. Otherwise the previous percentage, or 0, is
                // carried forward.
                var next = new SystemMonitorSnapshot(
                    tick,
                    cpu ?? prior?.CpuPercent ?? 0,
                    _sampler.LastInstant,
                    _sampler.LastStatus == CpuSampleStatus.Valid && cpu is not null && _sampler.ConsecutiveInvalidSamples == 0,
                    ramOk ? mem.dwMemoryLoad : prior?.RamPercent ?? 0,
                    ramOk, ramOk ? mem.ullAvailPhys : 0, ramOk ? mem.ullTotalPhys : 0,
                    memoryCountersOk ? committedBytes : 0, memoryCountersOk ? commitLimitBytes : 0);
                return (next, pwr, pwrOk, _sampler.LastStatus);
            }, token).ConfigureAwait(false);

            // Checked before marshaling, so no dispatcher work is queued after disposal or
            // shutdown.
            if (_disposed || token.IsCancellationRequested || _dispatcher.HasShutdownStarted) return;
            await _dispatcher.InvokeAsync(() =>
            {
                // Checked again because Dispose can run while this delegate waits in the
                // dispatcher queue.
                if (_disposed || token.IsCancellationRequested) return;
                var (snapshot, pwr, pwrOk, cpuStatus) = result;
                // The snapshot is replaced before the flat properties, so handlers of Updated see
                // both in agreement.
                Volatile.Write(ref _snapshot, snapshot);
                CpuPercent = snapshot.CpuPercent;
                CpuAvailable = snapshot.CpuAvailable;
                RamPercent = snapshot.RamPercent;
                if (pwrOk)
                {
                    // If GetSystemPowerStatus failed, the previous battery and AC values are kept.
                    OnAcPower = pwr.ACLineStatus == 1;
                    BatteryPercent = pwr.BatteryLifePercent <= 100 ? pwr.BatteryLifePercent : -1;
                    // Bit 8 of BatteryFlag is the Win32 charging flag.
                    IsCharging = (pwr.BatteryFlag & 8) != 0;
                }
                if (cpuStatus != _loggedStatus)
                {
                    _loggedStatus = cpuStatus;     // log on transition only, never per sample
                    App.Log($"(monitor) CPU sample state: {cpuStatus}");
                }
                // Bluetooth refreshes are started only after a successful publish, so failed
                // samples also pause them.
                MaybeRefreshBluetooth();
                Updated?.Invoke();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed && !_dispatcher.HasShutdownStarted) { await _dispatcher.InvokeAsync(() => { if (_disposed) return; CpuAvailable = false; var current = Snapshot; if (current is not null) Volatile.Write(ref _snapshot, current with { CpuAvailable = false }); }); App.Log("(monitor) sample unavailable: " + ex.GetType().Name); } }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    // Bluetooth work is independently slow; deliberately throttle it without delaying CPU,
    // memory, or battery, and drop results that arrive after disposal.
    private void MaybeRefreshBluetooth()
    {
        var now = Environment.TickCount64;
        const long intervalMs = 15000;
        // The first call runs at once. If the last refresh started at 20000 and now is 30000, the
        // 10000 ms gap is under 15000 and the call is skipped.
        if (_disposed || (_lastBluetoothTick != 0 && now - _lastBluetoothTick < intervalMs)
            || Interlocked.CompareExchange(ref _bluetoothBusy, 1, 0) != 0) return;
        // Stamped before the refresh starts, so a failed refresh still waits the full interval.
        _lastBluetoothTick = now;
        _ = RefreshBluetoothAsync();
    }

    private async Task RefreshBluetoothAsync()
    {
        var token = _stop.Token;
        try
        {
            var devices = await Task.Run(() =>
                BluetoothBatteryService.GetConnectedBluetoothDevicesAsync(token), token)
                .ConfigureAwait(false);
            if (_disposed || token.IsCancellationRequested || _dispatcher.HasShutdownStarted) return;
            await _dispatcher.InvokeAsync(() =>
            {
                if (_disposed || token.IsCancellationRequested) return;
                // The results are copied into a new array, and Updated fires a second time,
                // separately from the sample update.
                BluetoothDevices = devices.ToArray(); Updated?.Invoke();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed) App.Log("(monitor) Bluetooth unavailable: " + ex.GetType().Name); }
        finally { Interlocked.Exchange(ref _bluetoothBusy, 0); }
    }

    // ------------------------------------------------------------------
    // Disk queue needs its own sampling window: unlike CPU/RAM it has no GetSystemTimes
    // equivalent and PhysicalDisk counters are noticeably slower. Cached here so the
    // Performance Indicator can read it every few seconds without blocking.
    private static readonly object DiskGate = new();
    /// <summary>
    /// These static fields are shared by all instances and guarded by DiskGate. The exception is
    /// _diskErrorTick, which uses Interlocked.
    /// </summary>
    private static long _diskAttemptTick, _diskSuccessTick, _diskErrorTick;
    private static double _diskQueue = -1;     // -1 = unavailable
    private static bool _diskBusy;

    /// <summary>Returns the last known physical-disk queue length. Reading remains
    /// nonblocking: counter construction and NextValue are on a thread-pool worker.</summary>
    public static double GetDiskQueueLengthCached()
    {
        lock (DiskGate)
        {
            var now = Environment.TickCount64;
            // A new read starts only when none is running and at least 15000 ms have passed since
            // the last attempt. Failed attempts count too.
            if (!_diskBusy && (_diskAttemptTick == 0 || now - _diskAttemptTick >= 15_000))
            {
                _diskBusy = true; _diskAttemptTick = now;
                _ = Task.Run(() =>
                {
                    double value = -1;
                    try
                    {
                        using var counter = new System.Diagnostics.PerformanceCounter(
                            "PhysicalDisk", "Current Disk Queue Length", "_Total", readOnly: true);
                        double next = counter.NextValue();
                        // NaN, infinite or negative readings leave the value at -1.
                        if (double.IsFinite(next) && next >= 0) value = next;
                    }
                    catch (Exception ex)
                    {
                        var errorTick = Environment.TickCount64;
                        // Error logging is limited to one entry every 300000 ms, five minutes.
                        if (errorTick - Interlocked.Read(ref _diskErrorTick) >= 300_000)
                        {
                            Interlocked.Exchange(ref _diskErrorTick, errorTick);
                            App.Log("(monitor) disk queue unavailable: " + ex.GetType().Name);
                        }
                    }
                    finally
                    {
                        // A failed read sets the success tick to 0, so callers get -1 immediately
                        // rather than an old value.
                        lock (DiskGate) { _diskQueue = value; _diskSuccessTick = value >= 0 ? Environment.TickCount64 : 0; _diskBusy = false; }
                    }
                });
            }
            // The first call returns -1 because its read has only just started. If the last good
            // read was at 100000, a call at 125000 returns it, but a call at 131000 returns -1.
            return _diskSuccessTick == 0 || now - _diskSuccessTick > 30_000 ? -1 : _diskQueue;
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        // Clearing Updated drops all subscribers, so results already on their way raise nothing.
        _disposed = true; _timer.Stop(); _timer.Tick -= OnTick; Updated = null;
        // Cancels the token shared by both sampling paths, so running workers stop and queued
        // delegates return early.
        _stop.Cancel();
    }
}
