/*
 * Bindable card for one window on a horizontal strip, holding the window's identity, its icon and
 * precomputed layout sizes and positions. Only Thumbnail can change after creation, and only it
 * notifies; every other property is init-only, so a new layout needs a new item.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace SydaFen.Models;

/// <summary>窗口级小卡片模型，承载预览图、应用图标与排版信息</summary>
public sealed class WindowSwitcherItem : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;

    public nint Hwnd { get; init; }
    public uint Pid { get; init; }
    public string Title { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public ImageSource? Icon { get; init; }

    /// <summary>缩略图，尚未获取时为 null</summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Assigning the same image instance again returns early and raises nothing; any other
            // value notifies both Thumbnail and the derived HasThumbnail.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasThumbnail)));
        }
    }

    /// <summary>窗口是否已最小化</summary>
    public bool IsMinimized { get; init; }

    public bool HasThumbnail => _thumbnail != null;

    /// <summary>卡片内层渲染高度</summary>
    public double PreviewHeight { get; init; }

    /// <summary>卡片外层占位宽度</summary>
    public double CardWidth { get; init; }

    /// <summary>卡片外层占位高度</summary>
    public double CardHeight { get; init; }

    /// <summary>预览区纵横比（宽/高）</summary>
    public double AspectRatio { get; init; }

    /// <summary>卡片左边缘在长条带中的绝对 X</summary>
    public double TrackLeft { get; init; }

    /// <summary>卡片水平中心在长条带中的绝对 X</summary>
    public double CenterX { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
