using System.Text.Json;

namespace SydaFen.Services.Wallpaper;

/// <summary>
/// Persisted wallpaper state: video file, preferred display, mute, display set,
/// and whether to restore on startup.
/// </summary>
internal sealed record WallpaperPreferences(
    string? Path = null,
    string? Display = null,
    bool Muted = true,
    string[]? Displays = null,
    bool RestoreOnStartup = true);
