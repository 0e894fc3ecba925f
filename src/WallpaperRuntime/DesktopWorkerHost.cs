/*
 * Wallpaper playback states, and the desktop hosting modes a wallpaper can use.
 */
using System.Text.Json;
using System.Windows.Threading;

namespace SydaFen.WallpaperRuntime;

internal enum WallpaperState
{
    Stopped,
    Opening,
    Playing,
    Paused,
    Failed
}

internal enum DesktopMode
{
    LegacyWorker,
    NestedWorker,
    RaisedDesktop
}
