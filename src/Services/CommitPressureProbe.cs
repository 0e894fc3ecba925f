/*
 * Reads system-wide commit figures through the psapi GetPerformanceInfo call and converts them
 * from pages to bytes. TryRead fills a sized struct and multiplies the commit total and limit by
 * the reported page size. It returns false instead of a wrapped or meaningless value.
 */
using System;
using System.Runtime.InteropServices;

namespace SydaFen.Services;

/// <summary>
/// Reads the machine commit charge and commit limit in bytes.
/// GetPerformanceInfo has no filesystem or registry side effect.
/// </summary>
internal static class CommitPressureProbe
{
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(
        ref PerformanceInformation information,
        uint size);

    internal static bool TryRead(out ulong committedBytes, out ulong limitBytes)
    {
        // Both outputs are zeroed first, so every false return leaves them at 0.
        committedBytes = limitBytes = 0;

        // The struct's Size field and the size argument both carry its marshalled size.
        var info = new PerformanceInformation
        {
            Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<PerformanceInformation>()
        };

        if (!GetPerformanceInfo(ref info, info.Size)) {
            return false;
        }

        ulong pageSize = info.PageSize.ToUInt64();
        ulong commit = info.CommitTotal.ToUInt64();
        ulong limit = info.CommitLimit.ToUInt64();

        // Dividing MaxValue by the page size tests for overflow before multiplying. For example,
        // with 4096-byte pages any count above 2^52 - 1 is rejected. A zero page size or limit is
        // treated as unreadable.
        if (pageSize == 0 || commit > ulong.MaxValue / pageSize ||
            limit > ulong.MaxValue / pageSize || limit == 0) {
            return false;
        }

        committedBytes = commit * pageSize;
        limitBytes = limit * pageSize;
        return true;
    }

    /// <summary>
    /// Field order and types follow the native layout, and the nuint fields track pointer width.
    /// </summary>
    private struct PerformanceInformation
    {
        public uint Size;
        public nuint CommitTotal;
        public nuint CommitLimit;
        public nuint CommitPeak;
        public nuint PhysicalTotal;
        public nuint PhysicalAvailable;
        public nuint SystemCache;
        public nuint KernelTotal;
        public nuint KernelPaged;
        public nuint KernelNonpaged;
        public nuint PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }
}
