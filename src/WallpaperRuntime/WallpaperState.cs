/*
 * Eight wallpaper states. Stopped has value zero, so it is the default.
 */
namespace SydaFen.WallpaperRuntime
{
    internal enum WallpaperState
    {
        Stopped,
        Opening,
        Playing,
        Paused,
        Failed,
        Idle,
        Interacting,
        SourceUnavailable
    }
}
