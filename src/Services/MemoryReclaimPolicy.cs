/*
 * Sizes a memory-reclaim plan (process cap, minimum working set, byte target, time budget) from
 * physical memory totals, then can tighten it when the disk is unknown.
 */
using System;

namespace SydaFen.Services;

internal readonly record struct MemoryReclaimPlan(
    int MaxProcesses,
    long MinimumWorkingSet,
    long TargetBytes,
    int TimeBudgetMs);

internal static class MemoryReclaimPolicy
{
    internal static MemoryReclaimPlan Create(bool automatic, ulong totalPhysical, ulong availablePhysical, int threshold = 85)
    {
        bool critical = MemoryAutoCleanPolicy.Critical(totalPhysical > 0
            ? 100d * (1d - availablePhysical / (double)totalPhysical) : 0, totalPhysical, availablePhysical);
        // Manual runs aim at 18% of total minus what is free, clamped to 512–1536 MiB; 16 GiB
        // total with 1 GiB free gives about 1.88 GiB, clamped to 1536 MiB.
        if (!automatic) return new(8, 128L << 20, Math.Clamp((long)(totalPhysical * 0.18 - availablePhysical), 512L << 20, 1536L << 20), 5000);
        // Targets use of threshold minus 2 percent: at 85 with 16 GiB total and 1 GiB free, 16 ×
        // 0.17 − 1 ≈ 1.72 GiB.
        var target = (long)Math.Clamp(totalPhysical * (1 - (Math.Clamp(threshold, 70, 95) - 2) / 100.0) - availablePhysical,
            critical ? 1024L << 20 : 512L << 20, critical ? 3072L << 20 : 2048L << 20);
        return critical ? new(12, 64L << 20, target, 6000) : new(8, 96L << 20, target, 4000);
    }
    /// <summary>
    /// Only tightens: each field takes the stricter of the plan's value and the cap.
    /// </summary>
    internal static MemoryReclaimPlan LimitForUnknownDisk(MemoryReclaimPlan plan, bool critical) =>
        new(Math.Min(plan.MaxProcesses, critical ? 4 : 2), Math.Max(plan.MinimumWorkingSet, 128L << 20),
            Math.Min(plan.TargetBytes, (critical ? 768L : 256L) << 20), Math.Min(plan.TimeBudgetMs, critical ? 3000 : 1500));
}
