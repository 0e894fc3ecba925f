using System.Windows.Media;

namespace SydaFen.Views.Hub;

/// <summary>
/// Slice colours of the focus charts: ten colours, one per slice index (the pie shows at most ten
/// slices); indices past the end wrap around.
/// </summary>
internal static class FocusChartPalette
{
    private static readonly Color[] Colors =
    {
        Color.FromRgb(0x38, 0xBD, 0xF8),
        Color.FromRgb(0xA7, 0x8B, 0xFA),
        Color.FromRgb(0x34, 0xD3, 0x99),
        Color.FromRgb(0xFB, 0xBF, 0x24),
        Color.FromRgb(0xF8, 0x71, 0x71),
        Color.FromRgb(0xF4, 0x72, 0xB6),
        Color.FromRgb(0x2D, 0xD4, 0xBF),
        Color.FromRgb(0xFB, 0x92, 0x3C),
        Color.FromRgb(0x81, 0x8C, 0xF8),
        Color.FromRgb(0x94, 0xA3, 0xB8),
    };

    private static readonly SolidColorBrush[] Brushes = Colors.Select(c =>
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }).ToArray();

    internal static Color ColorAt(int index) => Colors[Wrap(index)];

    internal static SolidColorBrush BrushAt(int index) => Brushes[Wrap(index)];

    /// <summary>True when dark text reads better on the colour (relative luminance above 0.6).</summary>
    internal static bool IsLightColor(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0 > 0.6;

    private static int Wrap(int index) => ((index % Colors.Length) + Colors.Length) % Colors.Length;
}
