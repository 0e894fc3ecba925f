namespace SydaFen.Services.Wallpaper;

/// <summary>
/// Result of the optimization probe: ReadyPath is a finished cached copy to play now, CachePath the
/// transcode target when NeedsOptimize is set.
/// </summary>
internal sealed record WallpaperOptimizationProbe(bool NeedsOptimize, string? ReadyPath, string? CachePath, int TargetWidth, int TargetHeight, int TargetFps);
