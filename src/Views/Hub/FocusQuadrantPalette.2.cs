/*
 * Maps a task priority to a fixed set of titles and colours for one of the four Focus quadrants,
 * and exposes those colours as WPF brushes. FocusQuadrantPalette builds four theme records once,
 * and Of picks one by priority. Callers then read brush properties from the returned record.
 */
using System.Windows.Media;
using SydaFen.Models;

namespace SydaFen.Views.Hub;

/// <summary>
/// Focus 四象限装饰主题：一行描述一个象限的强调色与配套表面色。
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
    /// Each read builds a new brush instead of caching one, so repeated reads return distinct but
    /// equal instances.
    /// </summary>
    internal SolidColorBrush AccentBrush => Freeze(AccentColor);
    internal SolidColorBrush CardFillBrush => Freeze(CardFillColor);
    internal SolidColorBrush HeaderFillBrush => Freeze(HeaderFillColor);
    internal SolidColorBrush BorderBrush => Freeze(BorderColor);
    internal SolidColorBrush BadgeFillBrush => Freeze(BadgeFillColor);
    internal SolidColorBrush BadgeTextBrush => Freeze(BadgeTextColor);

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it across threads without tracking
    /// changes; later attempts to modify it throw.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}

/// <summary>
/// 各优先级（象限）的装饰主题。
/// </summary>
internal static class FocusQuadrantPalette
{
    /// <summary>
    /// The card, header and badge fills reuse the accent RGB and change only alpha. For example,
    /// the card uses 0x24 (36/255) and the header 0x3a (58/255), so the header draws stronger than
    /// the card. The border uses a separate RGB at alpha 0x84.
    /// </summary>
    private static readonly FocusQuadrantTheme Q1 = new(
        TaskPriority.UrgentImportant, ShortTitle: "重要紧急", FullTitle: "重要且紧急", Subtitle: "立即执行",
        AccentColor: Color.FromRgb(0xef, 0x44, 0x44),
        CardFillColor: Color.FromArgb(0x24, 0xef, 0x44, 0x44),
        HeaderFillColor: Color.FromArgb(0x3a, 0xef, 0x44, 0x44),
        BorderColor: Color.FromArgb(0x84, 0xf8, 0x71, 0x71),
        BadgeFillColor: Color.FromArgb(0x3e, 0xef, 0x44, 0x44),
        BadgeTextColor: Color.FromRgb(0xfe, 0xca, 0xca));

    /// <summary>
    /// Q2 to Q4 share the alphas 0x22, 0x38, 0x84 and 0x3c for card, header, border and badge, and
    /// differ only in RGB.
    /// </summary>
    private static readonly FocusQuadrantTheme Q2 = new(
        TaskPriority.Important, ShortTitle: "重要规划", FullTitle: "重要不紧急", Subtitle: "重点规划",
        AccentColor: Color.FromRgb(0x38, 0xbd, 0xf8),
        CardFillColor: Color.FromArgb(0x22, 0x38, 0xbd, 0xf8),
        HeaderFillColor: Color.FromArgb(0x38, 0x38, 0xbd, 0xf8),
        BorderColor: Color.FromArgb(0x84, 0x60, 0xa5, 0xfa),
        BadgeFillColor: Color.FromArgb(0x3c, 0x38, 0xbd, 0xf8),
        BadgeTextColor: Color.FromRgb(0xba, 0xe6, 0xfd));

    private static readonly FocusQuadrantTheme Q3 = new(
        TaskPriority.Urgent, ShortTitle: "紧急处理", FullTitle: "紧急不重要", Subtitle: "快速处理",
        AccentColor: Color.FromRgb(0xf5, 0x9e, 0x0b),
        CardFillColor: Color.FromArgb(0x22, 0xf5, 0x9e, 0x0b),
        HeaderFillColor: Color.FromArgb(0x38, 0xf5, 0x9e, 0x0b),
        BorderColor: Color.FromArgb(0x84, 0xfb, 0xbf, 0x24),
        BadgeFillColor: Color.FromArgb(0x3c, 0xf5, 0x9e, 0x0b),
        BadgeTextColor: Color.FromRgb(0xfd, 0xe6, 0x8a));

    private static readonly FocusQuadrantTheme Q4 = new(
        TaskPriority.Normal, ShortTitle: "常规备忘", FullTitle: "不紧急不重要", Subtitle: "稍后备忘",
        AccentColor: Color.FromRgb(0x10, 0xb9, 0x81),
        CardFillColor: Color.FromArgb(0x22, 0x10, 0xb9, 0x81),
        HeaderFillColor: Color.FromArgb(0x38, 0x10, 0xb9, 0x81),
        BorderColor: Color.FromArgb(0x84, 0x34, 0xd3, 0x99),
        BadgeFillColor: Color.FromArgb(0x3c, 0x10, 0xb9, 0x81),
        BadgeTextColor: Color.FromRgb(0xa7, 0xf3, 0xd0));

    /// <summary>
    /// Only three priorities are matched explicitly; Normal and any other value, including
    /// undefined enum numbers, fall through to Q4, so this never throws.
    /// </summary>
    internal static FocusQuadrantTheme Of(TaskPriority priority) => priority switch
    {
        TaskPriority.UrgentImportant => Q1,
        TaskPriority.Important => Q2,
        TaskPriority.Urgent => Q3,
        _ => Q4,
    };
}
