/*
 * Bindable preview of one window: the handle and icon are fixed at creation, while Title,
 * IsMinimized and Thumbnail raise PropertyChanged on every assignment, even when the value is
 * unchanged.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace SydaFen.Models;

/// <summary>
/// 表示一个窗口预览项。
/// </summary>
public class WindowPreviewItem : INotifyPropertyChanged
{
    public nint        Hwnd        { get; init; }
    public ImageSource? Icon       { get; init; }

    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set { _title = value; Raise(nameof(Title)); }
    }

    /// <summary>窗口是否已最小化。</summary>
    private bool _isMinimized;
    public bool IsMinimized
    {
        get => _isMinimized;
        set { _isMinimized = value; Raise(nameof(IsMinimized)); }
    }

    private ImageSource? _thumbnail;
    /// <summary>窗口缩略图，尚未获取时为 null。</summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        // Also raises HasThumbnail, which is computed from the field and has no setter of its own,
        // so bindings to it refresh when a thumbnail arrives or is cleared.
        set
        {
            _thumbnail = value;
            Raise(nameof(Thumbnail));
            Raise(nameof(HasThumbnail));
        }
    }

    public bool HasThumbnail => _thumbnail != null;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
