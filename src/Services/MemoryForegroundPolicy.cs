/*
 * Decides whether the foreground window should stop memory reclamation. Only a visible,
 * non-minimized window without a caption that covers the whole screen blocks it. Desktop and
 * taskbar windows never do.
 */
namespace SydaFen.Services;

internal static class MemoryForegroundPolicy
{
    internal static bool BlocksReclamation(
        string windowClass, bool visible, bool minimized,
        double left, double top, double width, double height,
        double screenLeft, double screenTop, double screenWidth, double screenHeight, bool caption)
    {
        if (!visible || minimized)
            return false;
        if (windowClass is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            return false;
        return !caption && double.IsFinite(width) && double.IsFinite(height)
            && width >= screenWidth && height >= screenHeight
            && left <= screenLeft && top <= screenTop;
    }
}
