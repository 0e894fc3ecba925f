/*
 * Works out the desktop surface's colour roles from the theme, the glass settings and the
 * high-contrast mode, and stores each one as a frozen brush in the target's resources under a
 * fixed key. Apply runs in stages: it mixes the base colours, raises text and accent contrast,
 * swaps in system colours under high contrast, applies glass-derived ink in stable-ink mode, and
 * then publishes. Later stages overwrite what earlier ones computed, so the order matters. The
 * WCAG luminance helpers at the end drive the contrast checks.
 */
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Named appearance roles for the desktop surface.
/// </summary>
internal static class DesktopSurfacePalette
{
    internal static void Apply(FrameworkElement target, bool? workspaceOverride = null,
        bool? stableInkOverride = null)
    {
        // Interpolates each RGB channel from c toward t by the weight w and returns an opaque
        // colour, so w = 0.1 moves a tenth of the way.
        static Color Mix(Color c, Color t, double w)
            => Color.FromRgb(
                (byte)Math.Round(c.R + (t.R - c.R) * w),
                (byte)Math.Round(c.G + (t.G - c.G) * w),
                (byte)Math.Round(c.B + (t.B - c.B) * w));
        var dark = ThemeService.IsDark;
        // Without an override, hub is true only when the target's runtime type name is exactly
        // "UtilityHubWindow".
        var hub = workspaceOverride ??
            target.GetType().Name == "UtilityHubWindow";
        // Color is a struct, so setting A here changes only this local copy and leaves the theme
        // value as it was.
        var background = ThemeService.PanelBackground; background.A = 255;
        var card = hub
            ? Mix(background, dark ? Colors.White : Colors.Black, dark ? 0.080 : 0.025)
            : Mix(background, dark ? Color.FromRgb(46, 55, 68) : Colors.White,
                  dark ? 0.86 : 0.92);
        var surface = ClearGlassService.MaterialTint(dark, AppearanceService.GlobalOpacity);
        var primary = Colors.White; var secondary = Color.FromArgb(235, 255, 255, 255);
        primary.A = secondary.A = 255;
        var accent = ThemeService.Accent; accent.A = 255;
        // Picks black or white, whichever has the higher worst-case contrast against both card and
        // surface; this is the fallback ink for the corrections below.
        var contrast = ContrastRatio(Colors.Black, card, surface) > ContrastRatio(Colors.White, card, surface)
            ? Colors.Black : Colors.White;
        // Primary falls back to the contrast colour, and secondary then falls back to primary, so
        // both end up as the same ink whenever both fail.
        if (ContrastRatio(primary, card, surface) < 4.5) primary = contrast;
        if (ContrastRatio(secondary, card, surface) < 4.5) secondary = primary;
        var accentText = accent;
        // Each step blends the accent text 10% toward the contrast colour, for at most 30 steps;
        // after 30 steps only about 0.9^30 ≈ 4% of the original distance remains.
        for (var i = 0; i < 30 && ContrastRatio(accentText, card, surface) < 4.5; i++)
            accentText = Mix(accentText, contrast, 0.10);
        // White text on the action fill needs a 4.5:1 contrast.
        for (var i = 0; i < 20 && 1.05 / (RelativeLuminance(accent) + 0.05) < 4.5; i++)
            accent = Mix(accent, Colors.Black, 0.10);
        var edge = Mix(surface, dark ? Colors.White : Color.FromRgb(90, 110, 135),
                       dark ? 0.21 : 0.24);
        // Under high contrast, every role is replaced with a system colour, and the contrast work
        // above is discarded.
        if (SystemParameters.HighContrast)
        {
            surface = card = SystemColors.WindowColor;
            primary = secondary = SystemColors.WindowTextColor;
            accent = SystemColors.HighlightColor;
            edge = SystemColors.WindowTextColor;
        }
        // The contrast checks above used an opaque card, and only now is the card made translucent
        // at alpha 72.
        if (!SystemParameters.HighContrast)
        {
            surface = ClearGlassService.MaterialTint(dark, AppearanceService.GlobalOpacity);
            card.A = 72;
        }
        // Without an override, stable ink applies to the hub, to any Window, or whenever
        // ClearGlassService reports stable light content.
        var stableInk = stableInkOverride ?? (hub || target is Window
            || ClearGlassService.StableLightContent);
        // Stable ink forces white text and takes the surface and card from the glass face, then
        // recomputes the accent text against the palette's backing at 4.5:1.
        if (stableInk && !SystemParameters.HighContrast)
        {
            primary = Colors.White;
            secondary = Colors.White;
            surface = StableGlassInk.FaceTint(background,
                AppearanceService.GlobalOpacity);
            var face = ThemeGlassPalette.Current.Face;
            card = Color.FromArgb(32, face.R, face.G, face.B);
            // The liquid style uses a thin translucent edge and a slightly stronger card alpha in
            // light mode (38 against 32).
            if (ClearGlassService.MaterialStyle == "liquid")
            {
                edge = dark
                    ? Color.FromArgb(40, 255, 255, 255)
                    : Color.FromArgb(35, 0, 0, 0);
                card = Color.FromArgb(dark ? (byte)32 : (byte)38,
                    face.R, face.G, face.B);
                primary = Colors.White;
                secondary = Colors.White;
            }
            accentText = GlassReadability.InkAgainst(ThemeService.Accent,
                ThemeGlassPalette.Current.Backing, 4.5);
        }
        // Outside high contrast, the workspace canvas is transparent so that the backdrop behind
        // it shows through.
        var canvas = SystemParameters.HighContrast
            ? SystemColors.WindowColor
            : Colors.Transparent;
        Solid("Desktop.WorkspaceContent", canvas);
        Solid("Desktop.Surface", surface);
        Solid("Desktop.Card", card);
        // The sidebar takes a 45% step from the surface toward the card, and its alpha is then
        // forced to 32, or 255 under high contrast.
        var sidebar = Mix(surface, card, 0.45);
        sidebar.A = SystemParameters.HighContrast ? (byte)255 : (byte)32;
        Solid("Desktop.Sidebar", sidebar);
        Solid("Desktop.Border", edge);
        Solid("Desktop.Text", primary);
        Solid("Desktop.Muted", secondary);
        // The readable accent text is used for accent-coloured text, while the darkened accent is
        // used for fills that carry white OnAccent text.
        Solid("Desktop.Accent", SystemParameters.HighContrast ? accent : accentText);
        Solid("Desktop.Action", accent);
        // The soft accent tints the card toward the accent (22% in dark mode, 10% in light) and
        // then becomes translucent at alpha 72.
        var softAccent = Mix(card, accent, dark ? 0.22 : 0.10);
        softAccent.A = 72;
        Solid("Desktop.AccentSoft", SystemParameters.HighContrast
            ? SystemColors.WindowColor : softAccent);
        Solid("Desktop.OnAccent", SystemParameters.HighContrast
            ? SystemColors.HighlightTextColor : Colors.White);
        Solid("Text.Primary", primary); Solid("Text.Secondary", secondary);

        // The field alpha rounds to 36 in dark mode (0.14 × 255 = 35.7) and 42 in light mode
        // (0.165 × 255 = 42.075).
        var scheduleField = SystemParameters.HighContrast
            ? SystemColors.WindowColor
            : Color.FromArgb((byte)Math.Round((dark ? 0.14 : 0.165) * 255), 255, 255, 255);
        // The popup alpha is 0.95 × 255 = 242.25, which rounds to 242.
        var schedulePopup = SystemParameters.HighContrast
            ? SystemColors.WindowColor
            : Color.FromArgb((byte)Math.Round(0.95 * 255), 24, 30, 42);
        Solid("Schedule.Field", scheduleField);
        Solid("Schedule.PopupBackground", schedulePopup);
        // Launchpad.Edge is set directly rather than through Solid because the normal branch
        // stores a gradient; both branches write the same key.
        if (SystemParameters.HighContrast)
        {
            Solid("Launchpad.CellHover", SystemColors.HighlightColor);
            Solid("Launchpad.CellLabel", SystemColors.WindowTextColor);
            Solid("Launchpad.PillFill", SystemColors.WindowColor);
            Solid("Launchpad.PillEdge", SystemColors.WindowTextColor);
            target.Resources["Launchpad.Edge"] = new SolidColorBrush(SystemColors.WindowTextColor);
        }
        else
        {
            Solid("Launchpad.CellHover", dark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(22, 255, 255, 255));
            Solid("Launchpad.CellLabel", Colors.White);
            Solid("Launchpad.PillFill", dark
                ? Color.FromArgb(30, 255, 255, 255)
                : Color.FromArgb(176, 255, 255, 255));
            Solid("Launchpad.PillEdge", dark
                ? Color.FromArgb(40, 255, 255, 255)
                : Color.FromArgb(26, 22, 30, 42));
            // The gradient runs top to bottom, bright at the top edge and faint at the bottom.
            var edgeBrush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(0, 1)
            };
            if (dark)
            {
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(64, 255, 255, 255), 0));
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(22, 255, 255, 255), 0.45));
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(14, 255, 255, 255), 1));
            }
            else
            {
                // The cast truncates 0.59 × 255 = 150.45 to 150.
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(0.59 * 255), 255, 255, 255), 0));
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(60, 255, 255, 255), 0.5));
                edgeBrush.GradientStops.Add(new GradientStop(Color.FromArgb(34, 90, 105, 125), 1));
            }
            // Freezing makes the brush immutable, so WPF can share it and skip change tracking.
            edgeBrush.Freeze();
            target.Resources["Launchpad.Edge"] = edgeBrush;
        }
        // Each call replaces any resource already stored under the key with a new frozen brush; it
        // captures target from Apply.
        void Solid(string key, Color color)
        {
            var brush = new SolidColorBrush(color); brush.Freeze(); target.Resources[key] = brush;
        }
    }

    // WCAG 2.1/sRGB relative luminance and contrast ratio.
    internal static double RelativeLuminance(Color c)
        => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    /// <summary>
    /// Linearises an sRGB byte. For example, 128 gives s ≈ 0.502 and ((0.502 + 0.055) / 1.055)^2.4
    /// ≈ 0.216, while small values use the linear segment.
    /// </summary>
    internal static double Channel(byte v)
    {
        var s = v / 255.0;
        return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
    }
    /// <summary>
    /// The result ranges from 1 to 21, where white against black gives 1.05 / 0.05 = 21, and it is
    /// the same whichever argument comes first.
    /// </summary>
    internal static double ContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a); var lb = RelativeLuminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
    /// <summary>
    /// Returns the weaker of the two ratios, so a colour passes only if it is readable on both the
    /// card and the surface.
    /// </summary>
    static double ContrastRatio(Color c, Color card, Color surface)
        => Math.Min(ContrastRatio(c, card), ContrastRatio(c, surface));
}
