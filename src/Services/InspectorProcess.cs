/*
 * Immutable snapshot of one process, identified by PID plus start ticks, with ready-made display
 * strings. An empty Protection text is the only case in which CanEnd is true.
 */
using System.Windows.Media;

namespace SydaFen.Services;

internal sealed record InspectorProcess(int Pid, string Name, long StartUtcTicks, long RamBytes, double? CpuPercent, string Protection)
{
    public string? ImagePath { get; init; }
    public ImageSource? Icon { get; init; }
    public bool HasVisibleWindow { get; init; }
    public bool IsForeground { get; init; }
    public bool CanEnd => Protection.Length == 0;
    public string CpuText => CpuPercent is { } value ? $"{value:0.0}%" : "采样中";
    public string RamText => $"{RamBytes / 1048576d:0.0} MB";
    public string SafetyText => CanEnd ? "可操作，不代表建议结束" : Protection;
}
