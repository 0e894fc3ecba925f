namespace SydaFen.Models;

/// <summary>
/// 窗口被收起前的位置与状态快照，用于还原。
/// </summary>
public sealed record StageWindowSnapshot(
    long HwndValue,
    int Left,
    int Top,
    int Width,
    int Height,
    bool WasMaximized,
    int ShowCmd,
    string MonitorKey = "PRIMARY");
