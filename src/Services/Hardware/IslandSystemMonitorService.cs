/*
 * Produces system-monitor snapshots on a timer that runs only while the page is active. Each tick
 * samples total CPU from GetSystemTimes, memory, network rates, the system disk, power state, an
 * ACPI temperature and the top processes by CPU and by memory. Rates are differences from the
 * previous tick, so the service keeps the last counters, timestamps and per-process CPU times
 * between ticks. An interlocked flag stops callbacks from overlapping. Each snapshot is published
 * through Latest and the Updated event.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using static SydaFen.Services.Win32.NativeMethods;

namespace SydaFen.Services.Hardware;

/// <summary>
/// Readings for the island's system monitor page: CPU (total and temperature), RAM, network
/// up/down, system disk, power and the top processes. It samples every 2 s only while a page is
/// active (SetActive(true)); Updated is raised on a worker thread with each new snapshot.
/// GPU readings and per-core loads are not sampled and stay null/empty.
/// </summary>
public sealed class IslandSystemMonitorService : IDisposable
{
    /// <summary>
    /// Thirty samples two seconds apart give one minute of chart history.
    /// </summary>
    private const int HistoryLength = 30;
    private const int TopCount = 5;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly object _gate = new();
    private readonly Timer _timer;
    private readonly CpuUsageSampler _cpu = new();
    private readonly Queue<double> _cpuHistory = new(), _downHistory = new(), _upHistory = new();
    /// <summary>
    /// CPU time and start time of each PID at the previous sample. The start time tells a reused
    /// PID apart from the earlier process.
    /// </summary>
    private Dictionary<int, (long Cpu, long Start)> _processCpu = new();
    /// <summary>
    /// -1 means no previous network reading yet; a timestamp of 0 means no previous sample.
    /// </summary>
    private long _lastNetBytesDown = -1, _lastNetBytesUp = -1, _lastSampleTime, _lastProcessTime;
    private bool _active, _disposed, _temperatureUnavailable;
    /// <summary>
    /// A 0/1 flag claimed through CompareExchange, so a timer callback that overlaps a running
    /// sample returns at once instead of running Capture concurrently.
    /// </summary>
    private int _sampling;
    /// <summary>
    /// Volatile so readers of Latest on other threads see the newest snapshot reference.
    /// </summary>
    private volatile IslandSystemMonitorSnapshot? _latest;

    public IslandSystemMonitorSnapshot? Latest => _latest;
    public event Action<IslandSystemMonitorSnapshot>? Updated;

    /// <summary>
    /// The timer is created with no due time, so nothing runs until SetActive(true).
    /// </summary>
    public IslandSystemMonitorService() => _timer = new Timer(_ => Sample());

    public void SetActive(bool active)
    {
        lock (_gate)
        {
            // No-op when disposed or when the state does not change. Passing false sets both times
            // to infinite, which stops further callbacks.
            if (_disposed || _active == active) return;
            _active = active;
            // Starting samples at once so the page fills without waiting a full interval.
            _timer.Change(active ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, active ? Interval : Timeout.InfiniteTimeSpan);
        }
    }

    private void Sample()
    {
        if (_disposed || !_active || Interlocked.CompareExchange(ref _sampling, 1, 0) != 0) return;
        try
        {
            var snapshot = Capture();
            // Checked again after Capture, so a snapshot taken while the page was deactivated or
            // the service disposed is dropped instead of published.
            if (_disposed || !_active) return;
            _latest = snapshot;
            Updated?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. The previous Latest stays in place.
            App.Log("(monitor) island sample unavailable: " + ex.GetType().Name);
        }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    private IslandSystemMonitorSnapshot Capture()
    {
        long now = Stopwatch.GetTimestamp();
        // The first sample gets 0 seconds, which makes its rates read 0. Two samples 2 000 000
        // ticks apart at a Frequency of 1 000 000 give 2.0 seconds.
        double seconds = _lastSampleTime == 0 ? 0 : (now - _lastSampleTime) / (double)Stopwatch.Frequency;
        _lastSampleTime = now;

        if (GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user))
            _cpu.Push(new CpuTimesSnapshot(FILETIME.ToLong(in idle), FILETIME.ToLong(in kernel), FILETIME.ToLong(in user)));
        else
            _cpu.MarkSourceFailure();
        // If the sampler has no percentage yet, 0 is shown and recorded in the history.
        double cpu = _cpu.Percent ?? 0;
        Push(_cpuHistory, cpu);

        // dwLength must hold the struct size before GlobalMemoryStatusEx is called. If the call
        // fails, all memory values read 0.
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        bool memOk = GlobalMemoryStatusEx(ref mem);
        long ramTotal = memOk ? (long)mem.ullTotalPhys : 0;
        long ramUsed = memOk ? (long)(mem.ullTotalPhys - mem.ullAvailPhys) : 0;

        var (down, up) = NetworkRates(seconds);
        Push(_downHistory, down);
        Push(_upHistory, up);

        var power = default(SYSTEM_POWER_STATUS);
        bool powerOk = GetSystemPowerStatus(ref power);
        // Values above 100 (Windows uses 255 for unknown) become -1. If the call fails, the device
        // counts as on AC power. Bit 8 of BatteryFlag marks charging.
        int battery = powerOk && power.BatteryLifePercent <= 100 ? power.BatteryLifePercent : -1;
        bool onAc = !powerOk || power.ACLineStatus == 1;
        bool charging = powerOk && (power.BatteryFlag & 8) != 0;
        string powerText = charging ? "正在充电" : onAc ? "交流电源" : "电池供电";

        string diskName = "";
        long diskTotal = 0, diskUsed = 0;
        int diskCount = 0;
        try
        {
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToArray();
            diskCount = drives.Length;
            // Picks the fixed drive whose root matches the system directory's root, such as "C:\",
            // and falls back to the first ready fixed drive. The name drops its trailing backslash
            // and becomes "C:".
            var system = drives.FirstOrDefault(d => string.Equals(d.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
                         ?? drives.FirstOrDefault();
            if (system != null)
            {
                diskName = system.Name.TrimEnd('\\');
                diskTotal = system.TotalSize;
                diskUsed = system.TotalSize - system.TotalFreeSpace;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var (topCpu, topMemory) = TopProcesses(ramTotal);

        return new IslandSystemMonitorSnapshot(
            cpu, CpuTemperature(), Array.Empty<double>(), _cpuHistory.ToArray(),
            null, null, Array.Empty<double>(),
            ramUsed, ramTotal, memOk ? mem.dwMemoryLoad : 0,
            down, up, _downHistory.ToArray(), _upHistory.ToArray(),
            diskName, diskCount, diskUsed, diskTotal, null,
            battery, onAc, charging, null, null, powerText, Array.Empty<double>(),
            topCpu, topMemory);
    }

    /// <summary>
    /// Keeps only the newest 30 values, dropping the oldest first.
    /// </summary>
    private static void Push(Queue<double> history, double value)
    {
        history.Enqueue(value);
        while (history.Count > HistoryLength) history.Dequeue();
    }

    /// <summary>Bytes per second over all active physical adapters (loopback and tunnels excluded).</summary>
    private (double Down, double Up) NetworkRates(double seconds)
    {
        // Counters are summed over adapters that are up, excluding loopback and tunnels. Each rate
        // is the change since the last call divided by the elapsed seconds: 3 000 000 more bytes
        // over 2 s gives 1 500 000 B/s. On an exception the rates are 0 and the stored baseline is
        // kept.
        long received = 0, sent = 0;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var stats = nic.GetIPStatistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
            }
        }
        catch (NetworkInformationException) { return (0, 0); }
        double down = 0, up = 0;
        // Counters that went backwards (an adapter went away) read as 0 for one interval.
        if (seconds > 0 && _lastNetBytesDown >= 0)
        {
            down = Math.Max(0, received - _lastNetBytesDown) / seconds;
            up = Math.Max(0, sent - _lastNetBytesUp) / seconds;
        }
        _lastNetBytesDown = received;
        _lastNetBytesUp = sent;
        return (down, up);
    }

    /// <summary>ACPI thermal zone in °C; null where the firmware or rights don't offer it (asked once).</summary>
    private double? CpuTemperature()
    {
        // Once no valid zone has been found, WMI is not queried again for the life of this object.
        if (_temperatureUnavailable) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            double? max = null;
            foreach (ManagementObject zone in searcher.Get())
            {
                // Tenths of a kelvin.
                double celsius = Convert.ToDouble(zone["CurrentTemperature"]) / 10.0 - 273.15;
                // Readings outside 0–150 °C are ignored, and the hottest zone is kept. A raw value
                // of 3132 gives 313.2 − 273.15 = 40.05 °C.
                if (celsius is > 0 and < 150) max = Math.Max(max ?? celsius, celsius);
            }
            if (max is null) _temperatureUnavailable = true;
            return max;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException or InvalidCastException or FormatException)
        {
            _temperatureUnavailable = true;
            return null;
        }
    }

    private (IReadOnlyList<IslandProcessUsageItem> Cpu, IReadOnlyList<IslandProcessUsageItem> Memory) TopProcesses(long ramTotal)
    {
        // Per-process CPU is the change in processor time (100 ns ticks, so divided by 10 000 000
        // to get seconds), divided by elapsed seconds and by the core count. Half a second over 2
        // s on 4 cores gives 0.5 / 2 / 4 × 100 = 6.25 %.
        long now = Stopwatch.GetTimestamp();
        double seconds = _lastProcessTime == 0 ? 0 : (now - _lastProcessTime) / (double)Stopwatch.Frequency;
        _lastProcessTime = now;
        var next = new Dictionary<int, (long Cpu, long Start)>();
        var rows = new List<(Process Process, double Cpu, long WorkingSet)>();
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                try
                {
                    // PIDs up to 4 are skipped; this covers the Idle and System processes.
                    if (p.Id <= 4) continue;
                    long start = p.StartTime.Ticks;
                    long cpuTicks = p.TotalProcessorTime.Ticks;
                    next[p.Id] = (cpuTicks, start);
                    double cpu = 0;
                    // CPU counts only when the same PID has the same start time and its CPU time
                    // did not go down. Otherwise it reads 0 for this round.
                    if (seconds > 0 && _processCpu.TryGetValue(p.Id, out var old) && old.Start == start && cpuTicks >= old.Cpu)
                        cpu = Math.Clamp((cpuTicks - old.Cpu) / 10_000_000d / seconds / Environment.ProcessorCount * 100, 0, 100);
                    rows.Add((p, cpu, Math.Max(0, p.WorkingSet64)));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
            // Replaced with only the processes seen this round, so exited PIDs drop out.
            _processCpu = next;
            // The image path is read only for the rows shown.
            IslandProcessUsageItem Item((Process Process, double Cpu, long WorkingSet) r)
            {
                string path = "";
                try { path = r.Process.MainModule?.FileName ?? ""; }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
                return new IslandProcessUsageItem(r.Process.ProcessName + ":" + r.Process.Id, r.Process.ProcessName, path,
                    r.Cpu, r.WorkingSet, ramTotal > 0 ? r.WorkingSet * 100.0 / ramTotal : 0);
            }
            // Two top-five lists, ties broken by PID. Item reads MainModule only for these rows,
            // at most ten, and keys each item as "name:pid".
            return (rows.OrderByDescending(r => r.Cpu).ThenBy(r => r.Process.Id).Take(TopCount).Select(Item).ToArray(),
                    rows.OrderByDescending(r => r.WorkingSet).ThenBy(r => r.Process.Id).Take(TopCount).Select(Item).ToArray());
        }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    public void Dispose()
    {
        // The flags are set under the same lock as SetActive, so the service cannot be
        // reactivated. The timer is disposed and Updated cleared outside the lock.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _active = false;
        }
        _timer.Dispose();
        Updated = null;
    }
}
