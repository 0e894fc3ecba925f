using System;
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Models;

/// <summary>
/// 一个 Windows 窗口的元数据快照。
/// </summary>
public sealed class StageWindowInfo
{
    /// <summary>原始 HWND。</summary>
    public nint Hwnd { get; init; }

    /// <summary>进程 PID（窗口所属进程）。</summary>
    public uint Pid { get; init; }

    /// <summary>归一化应用键，用于区分同一应用的窗口归属。</summary>
    public string AppKey { get; init; } = string.Empty;

    /// <summary>可执行路径（如 "C:\Program Files\App\app.exe"）。</summary>
    public string ExePath { get; init; } = string.Empty;

    /// <summary>进程名（如 WINWORD）。</summary>
    public string ProcessName { get; init; } = string.Empty;

    /// <summary>窗口所属显示器标识（DISPLAY1/DISPLAY2/PRIMARY）。</summary>
    public string MonitorKey { get; set; } = "PRIMARY";

    /// <summary>窗口标题文本。</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>窗口矩形 bound（屏幕坐标）。</summary>
    public Rect Bounds { get; set; } = Rect.Empty;

    /// <summary>应用图标。</summary>
    public ImageSource? Icon { get; set; }

    /// <summary>窗口缩略图。</summary>
    public ImageSource? Thumbnail { get; set; }

    /// <summary>是否以管理员权限运行。</summary>
    public bool IsElevated { get; init; }

    /// <summary>窗口当前是否最大化。</summary>
    public bool IsMaximized { get; set; }

    /// <summary>窗口当前是否最小化。</summary>
    public bool IsMinimized { get; set; }

    /// <summary>是否已被 Stage Manager 收起。</summary>
    public bool IsStashed { get; set; }

    /// <summary>最后活跃时间戳（用于最近激活排序）。</summary>
    public long LastActiveTicks { get; set; }
}
