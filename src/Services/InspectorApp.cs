/*
 * Describes one application as a group of processes with totals, an assessment and formatted
 * display strings. The computed properties turn the raw counts into text and decide whether ending
 * or closing the group is allowed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SydaFen.Services;

internal sealed record InspectorApp(
    string Key,
    string Name,
    string? ImagePath,
    IReadOnlyList<InspectorProcess> Members,
    long RamBytes,
    double? CpuPercent,
    bool CpuPartial,
    string Assessment,
    string Reason,
    string Impact)
{
    public ImageSource? Icon { get; init; }
    public string Initial => Name.Length > 0
        ? Name.Substring(0, 1).ToUpperInvariant()
        : "?";
    public int Count => Members.Count;
    public string ProcessesText => $"{Count} 个进程";
    /// <summary>
    /// A null CPU value shows a sampling placeholder; CpuPartial adds a "≥ " prefix, marking the
    /// figure as a lower bound.
    /// </summary>
    public string CpuText => CpuPercent is { } percent
        ? $"{(CpuPartial ? "≥ " : "")}{percent:0.0}%"
        : "采样中";
    /// <summary>
    /// 1_073_741_824 is 1 GiB; for example, 524_288_000 bytes shows "500.0 MB" and 2_147_483_648
    /// shows "2.00 GB".
    /// </summary>
    public string RamText => RamBytes < 1_073_741_824
        ? $"{RamBytes / 1_048_576.0:0.0} MB"
        : $"{RamBytes / 1_073_741_824.0:0.00} GB";
    public string Subtitle => $"{ProcessesText} · {Assessment}";
    /// <summary>
    /// With no members, All is true and Any is false, so an empty group counts as endable.
    /// </summary>
    public bool CanInspectEnd => Members.All(m => m.CanEnd) && !Members.Any(m => m.IsForeground);
    /// <summary>
    /// Closing also requires a known image path and at least one member with a visible window.
    /// </summary>
    public bool CanRequestClose => ImagePath is not null &&
                                   CanInspectEnd &&
                                   Members.Any(m => m.HasVisibleWindow) &&
                                   !Members.Any(m => m.IsForeground);
    public string Metrics => $"CPU {CpuText}   ·   工作集合计 {RamText}";
}
