/*
 * Sizes the desktop launcher panel and its grid, clamping every input so that non-finite values
 * fall back to defaults and results stay within fixed ranges.
 */
namespace SydaFen.Services.Appearance;

internal static class DesktopPanelMetrics
{
    internal static double IconSize(double configured)
        => Math.Clamp((double.IsFinite(configured) ? configured / 2.0 : 56.0), 32.0, 72.0);

    internal static (int Columns, int Rows) LauncherGrid(double width, double height, double icon)
    {
        width = double.IsFinite(width) ? Math.Max(1.0, width) : 820.0;
        height = double.IsFinite(height) ? Math.Max(1.0, height) : 500.0;
        icon = double.IsFinite(icon) ? Math.Clamp(icon, 32.0, 72.0) : 56.0;
        // Each cell needs icon + 28 across and icon + 40 down after fixed insets, so 820 × 500
        // with icon 56 gives 756 / 84 = 9, capped at 7 columns, and 392 / 96 = 4.08, floored to 4
        // rows.
        return (
            Math.Clamp((int)Math.Floor(Math.Max(1.0, width - 64.0) / (icon + 28.0)), 1, 7),
            Math.Clamp((int)Math.Floor(Math.Max(1.0, height - 108.0) / (icon + 40.0)), 1, 4));
    }

    internal static int CardColumns(double width)
        => width >= 660 ? 3 : width >= 420 ? 2 : 1;

    internal static bool CompactNavigation(double width) => width < 800;

    internal static (double Left, double Top, double Width, double Height) LauncherBounds(
        double left, double top, double width, double height, double scale)
    {
        width = double.IsFinite(width) ? Math.Max(1.0, width) : 820.0;
        height = double.IsFinite(height) ? Math.Max(1.0, height) : 500.0;
        scale = double.IsFinite(scale) ? Math.Clamp(scale, 0.5, 4.0) : 1.0;
        left = double.IsFinite(left) ? left : 0.0;
        top = double.IsFinite(top) ? top : 0.0;
        // On 1920 × 1080 at scale 1, the margin is 16 and the panel is 820 × 500; it sits at left
        // + 550 and top + 500, which centres it horizontally and lifts it 80 × scale above the
        // bottom edge.
        var margin = Math.Min(16.0 * scale, Math.Min(width, height) / 8.0);
        var panelWidth = Math.Min(820.0 * scale, width - 2.0 * margin);
        var panelHeight = Math.Min(500.0 * scale, height - 2.0 * margin);
        return (left + (width - panelWidth) / 2.0,
                top + Math.Max(margin, height - panelHeight - 80.0 * scale),
                panelWidth, panelHeight);
    }
}
