/*
 * Pipe request: an operation name with optional path, displays and mute flag, muted by default.
 */
namespace SydaFen.WallpaperRuntime;

internal sealed record WallpaperRequest(string Operation, string? Path = null, string? Display = null, bool Muted = true, string[]? Displays = null);
