namespace SydaFen.Services;

/// <summary>
/// One immutable sample published by SystemInfoService. Timestamp is Environment.TickCount64 at
/// capture; InstantCpuPercent is the unsmoothed reading of the last valid interval (null when that
/// interval was invalid). Byte counts are 0 when their source could not be read.
/// </summary>
public sealed record SystemMonitorSnapshot(
    long Timestamp,
    double CpuPercent,
    double? InstantCpuPercent,
    bool CpuAvailable,
    double RamPercent,
    bool MemoryAvailable,
    ulong AvailablePhysicalBytes,
    ulong TotalPhysicalBytes,
    ulong CommitTotalBytes,
    ulong CommitLimitBytes);
