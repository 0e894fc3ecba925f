/*
 * Defines an immutable record holding one process's identity, CPU share and memory use.
 */
using System.Management;

namespace SydaFen.Services.Hardware;

public sealed record IslandProcessUsageItem(
    string ProcessKey,
    string DisplayName,
    string ExePath,
    double CpuPercent,
    long WorkingSetBytes,
    double MemoryPercent);
