/*
 * Bundles each outside dependency of a memory cleanup as a replaceable delegate. The defaults call
 * the safe-mode, system-info, process-intervention, optimizer and daily-quota services. The
 * constructor binds the snapshot and load checks to one SystemInfoService and leaves Publish
 * unset.
 */
using System.Windows;

namespace SydaFen.Services;

internal sealed class MemoryCleanupOperations
{
    internal Func<SystemMonitorSnapshot> Snapshot;
    internal Func<bool> SafeLoad;
    internal Func<bool> InSafeMode = () => SafeMode.Active;
    internal Func<bool> Fullscreen = MemoryOptimizerService.IsFullscreenForeground;
    internal Func<double> Disk = SystemInfoService.GetDiskQueueLengthCached;
    internal Func<CancellationToken, Task<ActivitySnapshot>> Capture = ProcessInterventionRuntime.CaptureAsync;
    internal Func<ProcessActivity, bool> Eligible = ProcessInterventionRuntime.StillEligible;
    internal Func<ProcessActivity, long> Trim = MemoryOptimizerService.TrimOne;
    internal Func<(bool Known, int Used)> LoadQuota = () => DailyCleanCountStore.TryLoad(DateTime.Today);
    internal Func<bool> ReserveQuota = () => DailyCleanCountStore.TryIncrement(DateTime.Today);
    /// <summary>
    /// TickCount64 is a monotonic millisecond clock, which matches the millisecond timestamps that
    /// WaitMilliseconds compares.
    /// </summary>
    internal Func<long> Now = () => Environment.TickCount64;
    internal Func<CancellationToken, Task> Delay = token => Task.Delay(100, token);
    internal Func<Action, Task> Publish;
    internal SemaphoreSlim Gate = ProcessInterventionRuntime.ActionGate;

    internal MemoryCleanupOperations(SystemInfoService system)
    {
        Snapshot = () => system.Snapshot;
        SafeLoad = () => ProcessInterventionRuntime.SafeSystemLoad(system);
    }
}
