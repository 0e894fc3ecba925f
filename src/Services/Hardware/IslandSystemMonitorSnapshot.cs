/*
 * Bundles one reading of CPU, GPU, memory, network, disk, battery and power figures, with per-core
 * loads, history series and two process lists, into a single immutable value.
 */
using System.Collections.Generic;

namespace SydaFen.Services.Hardware
{
    /// <summary>
    /// Record equality compares each member, but the lists compare by reference, not contents, so
    /// two snapshots with equal but separate lists are unequal. Nullable members can hold null; the
    /// others cannot.
    /// </summary>
    public sealed record IslandSystemMonitorSnapshot(
        double CpuPercent,
        double? CpuTempC,
        IReadOnlyList<double> PerCoreLoads,
        IReadOnlyList<double> CpuHistory,
        double? GpuPercent,
        double? GpuTempC,
        IReadOnlyList<double> GpuHistory,
        long RamUsedBytes,
        long RamTotalBytes,
        double RamPercent,
        double NetDownBytesPerSec,
        double NetUpBytesPerSec,
        IReadOnlyList<double> NetDownHistory,
        IReadOnlyList<double> NetUpHistory,
        string DiskPrimaryName,
        int DiskCount,
        long DiskUsedBytes,
        long DiskTotalBytes,
        double? DiskTempC,
        int BatteryPercent,
        bool OnAcPower,
        bool IsCharging,
        double? PowerWatts,
        double? AvgPowerWatts,
        string PowerStatusText,
        IReadOnlyList<double> PowerHistory,
        IReadOnlyList<IslandProcessUsageItem> TopCpuProcesses,
        IReadOnlyList<IslandProcessUsageItem> TopMemoryProcesses);
}
