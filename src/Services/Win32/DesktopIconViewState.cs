namespace SydaFen.Services.Win32;

/// <summary>The desktop list view's view mode and icon size, saved so they can be restored.</summary>
internal readonly record struct DesktopIconViewState(int ViewMode, int IconSize);
