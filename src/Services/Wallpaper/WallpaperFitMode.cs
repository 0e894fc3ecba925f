using System;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper;

/// <summary>
/// 壁纸填充模式，对齐 Windows 设置中的壁纸适配选项。
/// Fill = 填充（居中裁剪保持比例）
/// Fit  = 适应（保持比例完整显示，可能留黑边）
/// Stretch = 拉伸（强制铺满，可能变形）
/// Center = 居中（原尺寸显示）
/// Span = 跨越（跨所有显示器）
/// </summary>
internal enum WallpaperFitMode
{
    /// <summary>
    /// Values are fixed and non-sequential. Center is 0, so a default WallpaperFitMode is Center.
    /// </summary>
    Fill = 10,
    Fit = 6,
    Stretch = 2,
    Center = 0,
    Span = 22,
}
