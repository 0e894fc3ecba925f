using System;

namespace SydaFen.Services.Wallpaper
{
    /// <summary>
    /// 跨进程 IPC 固定使用这组全局数值，不使用 WPF Stretch.UniformToFill 的 ABI。
    /// </summary>
    internal enum WallpaperFitMode
    {
        /// <summary>
        /// These are wire values shared across processes. Never renumber them, and note that
        /// Stretch is 2, not 1.
        /// </summary>
        Center = 0,
        Stretch = 2,
        Fit = 6,
        Fill = 10,
        Span = 22
    }
}
