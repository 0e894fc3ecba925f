/*
 * Supplies the titles and colors used to draw each of the four task priority quadrants. Each
 * quadrant has a dark and a light theme, held as static records. Of picks one of them by priority
 * and by whether the desktop's dark glass tint is active at the moment of the call. The record
 * exposes its colors as raw Color values and, through its brush properties, as frozen WPF brushes
 * built on demand.
 */
using System.Windows.Media;

using SydaFen.Models;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Hub;

/// <summary>
/// Focus quadrant theme: titles and colors for one task priority quadrant.
/// </summary>
internal sealed record FocusQuadrantTheme(
    TaskPriority Priority,
    string ShortTitle,
    string FullTitle,
    string Subtitle,
    Color AccentColor,
    Color CardFillColor,
    Color HeaderFillColor,
    Color BorderColor,
    Color BadgeFillColor,
    Color BadgeTextColor)
{
    /// <summary>
    /// Each brush property builds a new frozen brush on every read, so two reads return separate
    /// objects; callers that need one shared instance should keep the result. Record equality
    /// compares only the positional fields, not these computed brushes.
    /// </summary>
    internal SolidColorBrush AccentBrush => Freeze(AccentColor);
    internal SolidColorBrush CardFillBrush => Freeze(CardFillColor);
    internal SolidColorBrush HeaderFillBrush => Freeze(HeaderFillColor);
    internal SolidColorBrush BorderBrush => Freeze(BorderColor);
    internal SolidColorBrush BadgeFillBrush => Freeze(BadgeFillColor);
    internal SolidColorBrush BadgeTextBrush => Freeze(BadgeTextColor);

    /// <summary>
    /// A frozen brush cannot be modified, which lets WPF skip change tracking and lets the brush be
    /// used from threads other than the one that created it.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        SolidColorBrush b = new(c);
        b.Freeze();
        return b;
    }
}

/// <summary>
/// The dark themes reuse each accent's RGB at low alpha for the fills. For example, Q1's card fill
/// alpha of 0x24 is 36/255, about 14% opacity, so the surface beneath shows through.
/// </summary>
internal static class FocusQuadrantPalette
{
    // Q1: accent #EF4444
    private static readonly FocusQuadrantTheme Q1 = new(
        TaskPriority.UrgentImportant,
        "重要紧急",
        "重要且紧急",
        "立即执行",
        AccentColor: Color.FromRgb(0xEF, 0x44, 0x44),
        CardFillColor: Color.FromArgb(0x24, 0xEF, 0x44, 0x44),
        HeaderFillColor: Color.FromArgb(0x3A, 0xEF, 0x44, 0x44),
        BorderColor: Color.FromArgb(0x84, 0xF8, 0x71, 0x71),
        BadgeFillColor: Color.FromArgb(0x3E, 0xEF, 0x44, 0x44),
        BadgeTextColor: Color.FromRgb(0xFE, 0xCA, 0xCA));

    // Q2: accent #38BDF8
    private static readonly FocusQuadrantTheme Q2 = new(
        TaskPriority.Important,
        "重要规划",
        "重要不紧急",
        "重点规划",
        AccentColor: Color.FromRgb(0x38, 0xBD, 0xF8),
        CardFillColor: Color.FromArgb(0x22, 0x38, 0xBD, 0xF8),
        HeaderFillColor: Color.FromArgb(0x38, 0x38, 0xBD, 0xF8),
        BorderColor: Color.FromArgb(0x84, 0x60, 0xA5, 0xFA),
        BadgeFillColor: Color.FromArgb(0x3C, 0x38, 0xBD, 0xF8),
        BadgeTextColor: Color.FromRgb(0xBA, 0xE6, 0xFD));

    // Q3: accent #F59E0B
    private static readonly FocusQuadrantTheme Q3 = new(
        TaskPriority.Urgent,
        "紧急处理",
        "紧急不重要",
        "快速处理",
        AccentColor: Color.FromRgb(0xF5, 0x9E, 0x0B),
        CardFillColor: Color.FromArgb(0x22, 0xF5, 0x9E, 0x0B),
        HeaderFillColor: Color.FromArgb(0x38, 0xF5, 0x9E, 0x0B),
        BorderColor: Color.FromArgb(0x84, 0xFB, 0xBF, 0x24),
        BadgeFillColor: Color.FromArgb(0x3C, 0xF5, 0x9E, 0x0B),
        BadgeTextColor: Color.FromRgb(0xFD, 0xE6, 0x8A));

    // Q4: accent #10B981
    private static readonly FocusQuadrantTheme Q4 = new(
        TaskPriority.Normal,
        "常规备忘",
        "不紧急不重要",
        "稍后备忘",
        AccentColor: Color.FromRgb(0x10, 0xB9, 0x81),
        CardFillColor: Color.FromArgb(0x22, 0x10, 0xB9, 0x81),
        HeaderFillColor: Color.FromArgb(0x38, 0x10, 0xB9, 0x81),
        BorderColor: Color.FromArgb(0x84, 0x34, 0xD3, 0x99),
        BadgeFillColor: Color.FromArgb(0x3C, 0x10, 0xB9, 0x81),
        BadgeTextColor: Color.FromRgb(0xA7, 0xF3, 0xD0));

    // Light theme variants
    private static readonly FocusQuadrantTheme LightQ1 = new(
        TaskPriority.UrgentImportant,
        "重要紧急",
        "重要且紧急",
        "立即执行",
        AccentColor: Color.FromRgb(0xEF, 0x44, 0x44),
        CardFillColor: Color.FromArgb(0xA6, 0xFE, 0xF2, 0xF2),
        HeaderFillColor: Color.FromArgb(0xCC, 0xFD, 0xE2, 0xE2),
        BorderColor: Color.FromArgb(0x8C, 0xF8, 0x71, 0x71),
        BadgeFillColor: Color.FromArgb(0x33, 0xEF, 0x44, 0x44),
        BadgeTextColor: Color.FromRgb(0xB9, 0x1C, 0x1C));

    /// <summary>
    /// Unlike Q1, Q3 and Q4, whose accent is the same in both appearances, Q2 uses a different
    /// accent in the light theme than in the dark one. The light themes also use pale fills at
    /// higher alpha: 0xA6 for cards and 0xCC for headers, about 65% and 80%.
    /// </summary>
    private static readonly FocusQuadrantTheme LightQ2 = new(
        TaskPriority.Important,
        "重要规划",
        "重要不紧急",
        "重点规划",
        AccentColor: Color.FromRgb(0x0E, 0xA5, 0xE9),
        CardFillColor: Color.FromArgb(0xA6, 0xF0, 0xF9, 0xFF),
        HeaderFillColor: Color.FromArgb(0xCC, 0xE0, 0xF2, 0xFE),
        BorderColor: Color.FromArgb(0x8C, 0x38, 0xBD, 0xF8),
        BadgeFillColor: Color.FromArgb(0x33, 0x0E, 0xA5, 0xE9),
        BadgeTextColor: Color.FromRgb(0x03, 0x69, 0xA1));

    private static readonly FocusQuadrantTheme LightQ3 = new(
        TaskPriority.Urgent,
        "紧急处理",
        "紧急不重要",
        "快速处理",
        AccentColor: Color.FromRgb(0xF5, 0x9E, 0x0B),
        CardFillColor: Color.FromArgb(0xA6, 0xFF, 0xFB, 0xEB),
        HeaderFillColor: Color.FromArgb(0xCC, 0xFE, 0xF3, 0xC7),
        BorderColor: Color.FromArgb(0x8C, 0xFB, 0xBF, 0x24),
        BadgeFillColor: Color.FromArgb(0x33, 0xF5, 0x9E, 0x0B),
        BadgeTextColor: Color.FromRgb(0xB4, 0x53, 0x09));

    /// <summary>
    /// Badge text in the light themes is a darker shade of the accent, while the dark themes use a
    /// lighter shade.
    /// </summary>
    private static readonly FocusQuadrantTheme LightQ4 = new(
        TaskPriority.Normal,
        "常规备忘",
        "不紧急不重要",
        "稍后备忘",
        AccentColor: Color.FromRgb(0x10, 0xB9, 0x81),
        CardFillColor: Color.FromArgb(0xA6, 0xEC, 0xFD, 0xF5),
        HeaderFillColor: Color.FromArgb(0xCC, 0xD1, 0xFA, 0xE5),
        BorderColor: Color.FromArgb(0x8C, 0x34, 0xD3, 0x99),
        BadgeFillColor: Color.FromArgb(0x33, 0x10, 0xB9, 0x81),
        BadgeTextColor: Color.FromRgb(0x04, 0x78, 0x57));

    /// <summary>
    /// The tint is read on every call, not cached. A theme returned earlier keeps its old
    /// appearance after the tint changes, so callers must call Of again to follow a switch.
    /// </summary>
    internal static FocusQuadrantTheme Of(TaskPriority priority)
    {
        bool darkTint = DesktopSurfacePalette.IsDarkGlassTintActive();
        // Any value not matched by the first three arms falls to the fourth quadrant, including
        // Normal and any undefined enum value. An unexpected priority therefore still gets a theme
        // instead of throwing.
        return priority switch
        {
            TaskPriority.UrgentImportant => darkTint ? Q1 : LightQ1,
            TaskPriority.Important => darkTint ? Q2 : LightQ2,
            TaskPriority.Urgent => darkTint ? Q3 : LightQ3,
            _ => darkTint ? Q4 : LightQ4,
        };
    }
}
