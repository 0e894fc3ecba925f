namespace SydaFen.Services.Win32;

/// <summary>
/// None is 0, the default, and is neither AutoHide nor FullyHide.
/// </summary>
internal enum TaskbarHideMode
{
    None,
    /// <summary>The taskbar is left as it is (the same as None).</summary>
    NoChange = None,
    AutoHide,
    FullyHide
}
