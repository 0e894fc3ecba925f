using System.Collections.Generic;

namespace SydaFen.Services.Maintenance.Clean
{
    /// <summary>
    /// 清理结果。
    /// </summary>
    public sealed record CleanOutcome(
        long FreedBytes,
        int Deleted,
        int Skipped,
        IReadOnlyDictionary<string, long> PerRule,
        bool Cancelled);
}
