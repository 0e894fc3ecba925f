/*
 * Samples CPU, memory, commit charge and power state on a thread-pool worker, then publishes the
 * results on the constructing thread's dispatcher and raises Updated. A DispatcherTimer drives
 * Sample, and an interlocked flag drops ticks while a sample is still in flight. Each publish may
 * also start a Bluetooth device refresh, at most once every 90 s. Adding or removing an Updated
 * handler moves the timer between 3 s and 15 s. Disk queue length is a separate static path:
 * callers read a cached value while a background task refreshes one shared performance counter,
 * and Dispose does not release that counter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using SydaFen;
using SydaFen.Services.Hardware;
using SydaFen.Services.Win32;
using static SydaFen.Services.Win32.NativeMethods;

namespace SydaFen.Services;

/// <summary>
/// Samples CPU, memory, power, Bluetooth and disk queue state for the dock's
/// system monitor.
/// </summary>
public sealed class SystemInfoService : IDisposable
{
    /// <summary>
    /// Minimum spacing between disk counter read attempts; calls in between only return the cached
    /// value.
    /// </summary>
    const long DiskTicksTimeoutMs = 15_000;
    /// <summary>
    /// A disk counter failure is logged only if at least 5 minutes have passed since the last
    /// logged one.
    /// </summary>
    const long DiskTicksErrorLogIntervalMs = 300_000;
    /// <summary>
    /// A cached disk value older than 30 s is reported as -1 rather than as a stale reading.
    /// </summary>
    const long DiskValueMaxAgeMs = 30_000;
    /// <summary>
    /// DiskGate guards the cache fields and the busy flag, and DiskCounterLock guards the counter
    /// instance, so a slow counter read never holds the lock that callers wait on.
    /// </summary>
    static readonly object DiskGate = new();
    static readonly object DiskCounterLock = new();
    /// <summary>
    /// -1 means no valid reading is cached.
    /// </summary>
    static double _diskQueue = -1;
    static PerformanceCounter? _diskCounter;
    static long _diskAttemptTick;
    static long _diskSuccessTick;
    static long _diskErrorTick;
    static bool _diskBusy;

    /// <summary>
    /// Published by the dispatcher callback and read through Volatile, so readers on other threads
    /// see a whole snapshot.
    /// </summary>
    SystemMonitorSnapshot? _snapshot;
    readonly Dispatcher _dispatcher;
    readonly DispatcherTimer _timer;
    /// <summary>
    /// Touched only inside the worker lambda, and the _sampling flag allows just one worker at a
    /// time.
    /// </summary>
    long _lastCpuTick;
    long _lastBluetoothTick;
    int _sampling;           // 0 = idle, 1 = in-flight. Skip ticks while busy.
    int _bluetoothBusy;      // 0 = idle, 1 = in-flight.
    volatile bool _disposed;

    // Last CPU sample state written to the log.
    SydaFen.Services.Hardware.CpuSampleStatus _loggedStatus;

    public double CpuPercent { get; private set; }
    public bool CpuAvailable { get; private set; }
    public double RamPercent { get; private set; }
    public bool IsCharging { get; private set; }
    /// <summary>
    /// BatteryPercent stays -1 until a power read reports a value of 100 or below.
    /// </summary>
    public bool HasBattery => BatteryPercent >= 0;

    // Sampled every 3 s while an observer is subscribed, every 15 s otherwise.
    public SystemMonitorSnapshot? Snapshot => System.Threading.Volatile.Read(ref _snapshot);
    /// <summary>
    /// Custom accessors wrap the backing delegate so the timer interval follows whether anyone is
    /// subscribed.
    /// </summary>
    event Action? _updated;
    public event Action? Updated
    {
        add { _updated += value; UpdateTimerCadence(); }
        remove { _updated -= value; UpdateTimerCadence(); }
    }

    public SystemInfoService() : this(start: true) { }

    public int BatteryPercent { get; private set; } = -1;
    public bool OnAcPower { get; private set; } = true;
    public IReadOnlyList<BluetoothDeviceInfo> BluetoothDevices { get; private set; } = Array.Empty<BluetoothDeviceInfo>();

    /// <summary>Test constructor: <paramref name="start"/> false keeps ticks manual.</summary>
    public SystemInfoService(bool start)
    {
        // Results are marshalled back to this dispatcher, so the service must be created on the
        // thread that consumes Updated.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _timer.Tick += OnTick;
        if (start)
        {
            _timer.Start();
            // Takes a first sample at once instead of waiting a full interval for the first tick.
            Sample();
        }
    }

    void UpdateTimerCadence()
    {
        if (_disposed)
        {
            return;
        }
        // With one or more handlers the interval is 3 s; once the last handler is removed,
        // _updated is null and it returns to 15 s.
        TimeSpan wanted = _updated != null
            ? TimeSpan.FromSeconds(3)
            : TimeSpan.FromSeconds(15);
        if (_timer.Interval != wanted)
        {
            _timer.Interval = wanted;
        }
    }
    void OnTick(object? sender, EventArgs e) => Sample();

    readonly CpuUsageSampler _sampler = new(0.4, 1_000_000L);
    readonly CancellationTokenSource _stop = new();

    void Sample()
    {
        // The flag flips from 0 to 1 for exactly one caller, and SampleAsync's finally resets it,
        // so overlapping ticks are dropped instead of queued.
        if (_disposed || Interlocked.CompareExchange(ref _sampling, 1, 0) != 0)
        {
            return;
        }
        // Not awaited; SampleAsync catches its own exceptions, so nothing escapes to the timer.
        _ = SampleAsync();
    }

    async Task SampleAsync()
    {
        CancellationToken token = _stop.Token;
        try
        {
            // The previous snapshot supplies fallback CPU and RAM values when this sample cannot
            // read them.
            SystemMonitorSnapshot? prior = Snapshot;
            (SystemMonitorSnapshot Snapshot, SYSTEM_POWER_STATUS Power, bool PowerOk, CpuSampleStatus CpuStatus) result =
                await Task.Run(() =>
                {
                    long now = Environment.TickCount64;
                    if (_lastCpuTick != 0 &&
                        now - _lastCpuTick > 10_000)
                    {
                        // Suspend or long stall: the next delta must rebase,
                        // not treat the whole gap as one interval.
                        _sampler.MarkSourceFailure();
                    }
                    _lastCpuTick = now;

                    double? p;
                    // When GetSystemTimes fails, the sampler is told to rebase and its last
                    // percent is reused.
                    if (GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user))
                    {
                        p = _sampler.Push(new CpuTimesSnapshot(FILETIME.ToLong(in idle), FILETIME.ToLong(in kernel), FILETIME.ToLong(in user)));
                    }
                    else
                    {
                        _sampler.MarkSourceFailure();
                        p = _sampler.Percent;
                    }

                    // dwLength must hold the structure size before GlobalMemoryStatusEx will fill
                    // it in.
                    var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                    bool memOk = GlobalMemoryStatusEx(ref mem);
                    bool commitOk = CommitPressureProbe.TryRead(out ulong commitTotal, out ulong commitLimit);
                    var power = default(SYSTEM_POWER_STATUS);
                    bool powerOk = GetSystemPowerStatus(ref power);
                    return (
                        // The timestamp is the capture instant on the worker thread.
                        new SystemMonitorSnapshot(
                            Timestamp: now,
                            CpuPercent: p ?? prior?.CpuPercent ?? 0,
                            InstantCpuPercent: _sampler.LastInstant,
                            CpuAvailable: _sampler.LastStatus == CpuSampleStatus.Valid
                                          && p is not null
                                          && _sampler.ConsecutiveInvalidSamples == 0,
                            RamPercent: memOk ? mem.dwMemoryLoad : prior?.RamPercent ?? 0,
                            MemoryAvailable: memOk,
                            AvailablePhysicalBytes: memOk ? mem.ullAvailPhys : 0,
                            TotalPhysicalBytes: memOk ? mem.ullTotalPhys : 0,
                            CommitLimitBytes: commitOk ? commitLimit : 0,
                            CommitTotalBytes: commitOk ? commitTotal : 0),
                        power,
                        powerOk,
                        _sampler.LastStatus);
                }, token).ConfigureAwait(false);

            // Skips marshalling entirely if shutdown began while the worker ran.
            if (_disposed || token.IsCancellationRequested || _dispatcher.HasShutdownStarted)
            {
                return;
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread, because Dispose may have run while this callback
                // sat in the queue.
                if (_disposed || token.IsCancellationRequested)
                {
                    return;
                }
                System.Threading.Volatile.Write(ref _snapshot, result.Snapshot);
                CpuPercent = result.Snapshot.CpuPercent;
                CpuAvailable = result.Snapshot.CpuAvailable;
                RamPercent = result.Snapshot.RamPercent;
                if (result.PowerOk)
                {
                    // Only ACLineStatus 1 counts as AC power; offline and unknown (255) both read
                    // as false.
                    OnAcPower = result.Power.ACLineStatus == 1;
                    // Win32 uses 255 for an unknown battery level, so for example 255 becomes -1
                    // (no battery) while 87 stays 87.
                    BatteryPercent = result.Power.BatteryLifePercent <= 100 ? result.Power.BatteryLifePercent : -1;
                    // Bit value 8 of BatteryFlag is the Win32 charging flag.
                    IsCharging = (result.Power.BatteryFlag & 8) != 0;
                }
                // Transitions only: a dead counter is worth one line, not a
                // line per tick for the life of the process.
                if (result.CpuStatus != _loggedStatus)
                {
                    _loggedStatus = result.CpuStatus;
                    App.Log($"(monitor) CPU sample state: {result.CpuStatus}");
                }
                // The Bluetooth refresh starts only when a sample has been published.
                MaybeRefreshBluetooth();
                _updated?.Invoke();
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            // A subsystem fault must degrade the chrome, not crash the dock.
            if (!_disposed && !_dispatcher.HasShutdownStarted)
            {
                await _dispatcher.InvokeAsync(() =>
                {
                    if (_disposed)
                    {
                        return;
                    }
                    // After a fault the displayed CPU value is marked unavailable, while the last
                    // RAM and power values stay as they were.
                    CpuAvailable = false;
                    if (Snapshot is { } dead)
                    {
                        // Mark the last snapshot's CPU value as unavailable.
                        System.Threading.Volatile.Write(ref _snapshot, dead with { CpuAvailable = false });
                    }
                });
                // Not reached when the service is disposed or the dispatcher is shutting down.
                App.Log($"(monitor) sample unavailable: {ex.GetType().Name}");
            }
        }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    void MaybeRefreshBluetooth()
    {
        long now = Environment.TickCount64;
        const long interval = 90_000;
        // && binds tighter than ||, so this returns when disposed, when under 90 s have passed
        // since the last start, or when a refresh is already running. On the first call the tick
        // is 0 and a refresh starts.
        if (_disposed || _lastBluetoothTick != 0 && now - _lastBluetoothTick < interval ||
            Interlocked.CompareExchange(ref _bluetoothBusy, 1, 0) != 0)
        {
            return;
        }
        // Stamped when the refresh starts, so a failed refresh also waits the full 90 s before the
        // next try.
        _lastBluetoothTick = now;
        _ = RefreshBluetoothAsync();
    }

    async Task RefreshBluetoothAsync()
    {
        CancellationToken token = _stop.Token;
        try
        {
            List<BluetoothDeviceInfo> devices;
            try
            {
                // Task.Run unwraps the async delegate, so the await yields the device list and any
                // exception it throws lands in the catch below.
                devices = await Task.Run(() => BluetoothBatteryService.GetConnectedBluetoothDevicesAsync(token), token).ConfigureAwait(false);
                if (_disposed || token.IsCancellationRequested || _dispatcher.HasShutdownStarted)
                {
                    return;
                }
                await _dispatcher.InvokeAsync(() =>
                {
                    if (!_disposed && !token.IsCancellationRequested)
                    {
                        // Stores a copy as an array, so the exposed list is not the worker's List.
                        BluetoothDevices = devices.ToArray();
                        _updated?.Invoke();
                    }
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!_disposed)
                {
                    App.Log($"(monitor) Bluetooth unavailable: {ex.GetType().Name}");
                }
            }
        }
        finally { Interlocked.Exchange(ref _bluetoothBusy, 0); }
    }

    /// <summary>Static probe path backed by a shared performance counter.</summary>
    public static double GetDiskQueueLengthCached()
    {
        lock (DiskGate)
        {
            long now = Environment.TickCount64;
            // For example, after an attempt at t=0 a call at t=10 000 only reads the cache, and a
            // call at t=15 000 starts a new read unless the earlier one is still busy.
            if (!_diskBusy &&
                (_diskAttemptTick == 0 || now - _diskAttemptTick >= DiskTicksTimeoutMs))
            {
                _diskBusy = true;
                _diskAttemptTick = now;
                _ = Task.Run(() =>
                {
                    double value = -1;
                    try
                    {
                        lock (DiskCounterLock)
                        {
                            // Created on first use; a failure disposes and nulls it, and the next
                            // attempt builds it again.
                            _diskCounter ??= new PerformanceCounter(
                                "PhysicalDisk",
                                "Current Disk Queue Length",
                                "_Total",
                                readOnly: true);
                            double next = _diskCounter.NextValue();
                            // NaN, infinite or negative readings leave value at -1.
                            if (double.IsFinite(next) && next >= 0)
                            {
                                value = next;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (DiskCounterLock)
                        {
                            try { _diskCounter?.Dispose(); } catch { }
                            finally { _diskCounter = null; }
                        }

                        long log = Environment.TickCount64;
                        if (log - Interlocked.Read(ref _diskErrorTick) >= DiskTicksErrorLogIntervalMs)
                        {
                            Interlocked.Exchange(ref _diskErrorTick, log);
                            App.Log($"(monitor) disk queue unavailable: {ex.GetType().Name}");
                        }
                    }
                    finally
                    {
                        lock (DiskGate)
                        {
                            // Runs on success and on failure: a failure stores -1 and clears the
                            // success tick, so callers get -1 at once instead of waiting 30 s.
                            _diskQueue = value;
                            _diskSuccessTick = value >= 0 ? Environment.TickCount64 : 0;
                            _diskBusy = false;
                        }
                    }
                });
            }

            // Returns -1 until a read has succeeded, and also once the last success is more than
            // 30 s old.
            return _diskSuccessTick == 0 || now - _diskSuccessTick > DiskValueMaxAgeMs
                ? -1
                : _diskQueue;
        }
    }

    /// <summary>
    /// Static and shared by all instances, so the instance Dispose does not release it; the owner
    /// calls this separately at shutdown.
    /// </summary>
    public static void DisposeStaticCounters()
    {
        lock (DiskCounterLock)
        {
            try { _diskCounter?.Dispose(); } catch { }
            _diskCounter = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so in-flight samples and queued dispatcher callbacks see it and stop before
        // touching state.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        // Dropping subscribers means no queued callback can raise Updated after disposal.
        _updated = null;
        // Cancels pending Task.Run work and any running Bluetooth query that watches the token.
        _stop.Cancel();
    }
}
