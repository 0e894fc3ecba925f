using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SydaFen.Services.Appearance;

/// <summary>
/// WCAG contrast maths for text on glass, and a pass that lifts unreadable text in a visual tree
/// to a readable ink for the surface behind it.
/// </summary>
internal static class GlassReadability
{
    // What translucent glass looks like behind text, when nothing more exact is known.
    private static readonly Color DarkGlass = Color.FromRgb(0x1E, 0x22, 0x2A);
    private static readonly Color LightGlass = Color.FromRgb(0xF2, 0xF4, 0xF7);

    private static readonly DependencyProperty CheckedProperty = DependencyProperty.RegisterAttached(
        "Checked", typeof(bool), typeof(GlassReadability), new PropertyMetadata(false));

    /// <summary>WCAG relative luminance of an sRGB colour, 0 for black to 1 for white.</summary>
    public static double Luminance(Color c)
        => 0.2126 * Linearize(c.R) + 0.7152 * Linearize(c.G) + 0.0722 * Linearize(c.B);

    private static double Linearize(byte v)
    {
        var value = v / 255.0;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    /// <summary>Contrast ratio from 1 to 21 (white on black is 21).</summary>
    public static double Contrast(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// The ink keeping its hue but moved toward black or white (whichever the surface favours)
    /// until it reaches <paramref name="minContrast"/> against the surface.
    /// </summary>
    public static Color InkAgainst(Color ink, Color surface, double minContrast = 4.5)
    {
        var opaque = Color.FromRgb(ink.R, ink.G, ink.B);
        if (Contrast(opaque, surface) >= minContrast) return Color.FromArgb(ink.A == 0 ? (byte)255 : ink.A, ink.R, ink.G, ink.B);
        var target = Luminance(surface) > 0.18 ? Colors.Black : Colors.White;
        var result = opaque;
        for (int step = 1; step <= 20 && Contrast(result, surface) < minContrast; step++)
        {
            double t = step / 20.0;
            result = Color.FromRgb(
                (byte)Math.Round(opaque.R + (target.R - opaque.R) * t),
                (byte)Math.Round(opaque.G + (target.G - opaque.G) * t),
                (byte)Math.Round(opaque.B + (target.B - opaque.B) * t));
        }
        return result;
    }

    /// <summary>A frozen brush of the text colour made readable on dark or light glass.</summary>
    public static Brush InkBrush(Color text, bool dark)
    {
        var brush = new SolidColorBrush(InkAgainst(text, dark ? DarkGlass : LightGlass));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Walks the visual tree under <paramref name="root"/> and gives every text element whose
    /// ink is too faint for the surface a readable ink. The surface is the root's own opaque
    /// background when it has one, else dark or light glass as <paramref name="dark"/> says
    /// (light when unknown). Without <paramref name="force"/>, elements checked before are skipped.
    /// Data-bound foregrounds are left alone.
    /// </summary>
    public static void Apply(DependencyObject root, bool force = true, bool? dark = null)
    {
        if (root == null) return;
        var surface = dark is { } d ? (d ? DarkGlass : LightGlass) : SurfaceOf(root) ?? LightGlass;
        Walk(root, surface, force);
    }

    private static void Walk(DependencyObject node, Color surface, bool force)
    {
        if (node is TextBlock tb) Fix(tb, TextBlock.ForegroundProperty, surface, force);
        else if (node is Control c) Fix(c, Control.ForegroundProperty, surface, force);

        int count = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(node) : 0;
        for (int i = 0; i < count; i++) Walk(VisualTreeHelper.GetChild(node, i), surface, force);
    }

    private static void Fix(DependencyObject element, DependencyProperty foreground, Color surface, bool force)
    {
        if (!force && (bool)element.GetValue(CheckedProperty)) return;
        element.SetValue(CheckedProperty, true);
        if (BindingOperations.IsDataBound(element, foreground)) return;
        if (element.GetValue(foreground) is not SolidColorBrush { Color: var ink } || ink.A < 0x40) return;
        if (Contrast(Color.FromRgb(ink.R, ink.G, ink.B), surface) >= 4.5) return;
        var brush = new SolidColorBrush(InkAgainst(ink, surface));
        brush.Freeze();
        element.SetCurrentValue(foreground, brush);
    }

    private static Color? SurfaceOf(DependencyObject root)
    {
        var background = root switch
        {
            Border b => b.Background,
            Panel p => p.Background,
            Control c => c.Background,
            _ => null
        };
        return background is SolidColorBrush { Color: var c2 } && c2.A >= 0xC0 ? Color.FromRgb(c2.R, c2.G, c2.B) : null;
    }
}
