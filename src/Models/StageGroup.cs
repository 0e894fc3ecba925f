using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SydaFen.Models;

/// <summary>
/// 一个 Stage Manager 分组（侧边栏条目 + 若干窗口）。
/// 一个分组可包含同一应用的多个窗口。
/// </summary>
public sealed class StageGroup
{
    /// <summary>分组唯一 ID。</summary>
    public string GroupId { get; init; } = string.Empty;

    /// <summary>分组主 AppKey。</summary>
    public string PrimaryAppKey { get; set; } = string.Empty;

    /// <summary>归属显示器键。</summary>
    public string MonitorKey { get; set; } = "PRIMARY";

    /// <summary>分组显示名称。</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>代表应用图标。</summary>
    public ImageSource? AppIcon { get; set; }

    /// <summary>分组中的窗口列表（按显示顺序）。</summary>
    public List<StageWindowInfo> Windows { get; } = new();

    /// <summary>主窗口（首个窗口）。</summary>
    public StageWindowInfo? PrimaryWindow => Windows.FirstOrDefault();

    /// <summary>最后活跃时间戳（用于排序）。</summary>
    public long LastUsedTicks { get; set; }

    /// <summary>该分组是否为空（无任何窗口）。</summary>
    public bool IsEmpty => Windows.Count == 0;

    /// <summary>该分组是否为用户手动合并产生。</summary>
    public bool IsCustomMerged { get; set; }
}
