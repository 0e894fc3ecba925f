/*
 * Home page of the hub with three card groups (quick, all and desktop tools), a date line and a
 * glass blur readout; the user is handed back through a navigate callback. Each tool card is a
 * Tool record whose category text and badge brushes are looked up by id in a static,
 * case-insensitive table of frozen brushes. The constructor fills the three lists, stores both
 * blur values and renders the hero text. A SizeChanged handler then recomputes the column counts
 * and hides the hero summary on narrow widths. SyncSliders later refreshes the blur readout from
 * outside.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Hub;

public partial class WorkbenchHomeView : UserControl
{
    /// <summary>
    /// Card column count for the tool grids, default 3, rewritten on every SizeChanged.
    /// </summary>
    public static readonly DependencyProperty CardColumnsProperty =
        DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(WorkbenchHomeView), new PropertyMetadata(3));

    /// <summary>
    /// Column count for the desktop group, default 2, kept at or below CardColumns.
    /// </summary>
    public static readonly DependencyProperty DesktopColumnsProperty =
        DependencyProperty.Register(nameof(DesktopColumns), typeof(int), typeof(WorkbenchHomeView), new PropertyMetadata(2));

    public int CardColumns
    {
        get => (int)GetValue(CardColumnsProperty);
        set => SetValue(CardColumnsProperty, value);
    }

    public int DesktopColumns
    {
        get => (int)GetValue(DesktopColumnsProperty);
        set => SetValue(DesktopColumnsProperty, value);
    }

    private readonly Action<string> _navigate;
    private double _desktopBlur;
    private double _workbenchBlur;

    /// <summary>
    /// Visual properties are not stored; each getter runs a fresh MetaOf lookup on Id, so an
    /// unknown id shows the default category and colors.
    /// </summary>
    public sealed record Tool(string Id, string Glyph, string Name, string Description)
    {
        public string CategoryTag => MetaOf(Id).Category;
        public System.Windows.Media.LinearGradientBrush BadgeBrush => MetaOf(Id).Badge;
        public System.Windows.Media.SolidColorBrush BadgeSoftBrush => MetaOf(Id).Soft;
        public System.Windows.Media.SolidColorBrush BadgeBorderBrush => MetaOf(Id).Edge;
    }

    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "Launcher" and "launcher" resolve to the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, ToolVisualMeta> ToolVisuals =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["launcher"] = BuildMeta("快速启动", System.Windows.Media.Color.FromRgb(56, 189, 248), System.Windows.Media.Color.FromRgb(37, 99, 235)),
            ["clipboard"] = BuildMeta("剪贴历史", System.Windows.Media.Color.FromRgb(251, 191, 36), System.Windows.Media.Color.FromRgb(234, 88, 12)),
            ["shixu"] = BuildMeta("日程规划", System.Windows.Media.Color.FromRgb(244, 114, 182), System.Windows.Media.Color.FromRgb(225, 29, 72)),
            ["cleaner"] = BuildMeta("空间清理", System.Windows.Media.Color.FromRgb(52, 211, 153), System.Windows.Media.Color.FromRgb(5, 150, 105)),
            ["system"] = BuildMeta("系统调优", System.Windows.Media.Color.FromRgb(167, 139, 250), System.Windows.Media.Color.FromRgb(124, 58, 237)),
            ["settings"] = BuildMeta("全局偏好", System.Windows.Media.Color.FromRgb(96, 165, 250), System.Windows.Media.Color.FromRgb(79, 70, 229)),
            ["island"] = BuildMeta("灵动胶囊", System.Windows.Media.Color.FromRgb(34, 211, 238), System.Windows.Media.Color.FromRgb(2, 132, 199)),
            ["wallpaper"] = BuildMeta("视觉壁纸", System.Windows.Media.Color.FromRgb(232, 121, 249), System.Windows.Media.Color.FromRgb(147, 51, 234)),
            ["widgets"] = BuildMeta("桌面组件", System.Windows.Media.Color.FromRgb(45, 212, 191), System.Windows.Media.Color.FromRgb(13, 148, 136))
        };

    private static readonly ToolVisualMeta DefaultMeta =
        BuildMeta("工作台", System.Windows.Media.Color.FromRgb(56, 189, 248), System.Windows.Media.Color.FromRgb(79, 70, 229));

    private sealed record ToolVisualMeta(
        string Category,
        System.Windows.Media.LinearGradientBrush Badge,
        System.Windows.Media.SolidColorBrush Soft,
        System.Windows.Media.SolidColorBrush Edge);

    /// <summary>
    /// A null id becomes the empty string, which has no entry, so null and unknown ids both get
    /// DefaultMeta.
    /// </summary>
    private static ToolVisualMeta MetaOf(string? id) =>
        ToolVisuals.TryGetValue(id ?? string.Empty, out var meta) ? meta : DefaultMeta;

    /// <summary>
    /// The badge runs diagonally from start to end color, while the soft fill and border reuse only
    /// the start color at alpha 0x2a (42/255) and 0x5f (95/255). All three brushes are frozen: that
    /// makes them read-only and usable from any thread, so the static table can share them.
    /// </summary>
    private static ToolVisualMeta BuildMeta(string category, System.Windows.Media.Color start, System.Windows.Media.Color end)
    {
        var badge = new System.Windows.Media.LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));
        badge.Freeze();
        var soft = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x2a, start.R, start.G, start.B));
        soft.Freeze();
        var edge = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x5f, start.R, start.G, start.B));
        edge.Freeze();
        return new ToolVisualMeta(category, badge, soft, edge);
    }

    public WorkbenchHomeView(
        Action<string> navigate,
        double desktopBlur,
        Action<double> desktopBlurChanged,
        double workbenchBlur = 36.0,
        Action<double>? workbenchBlurChanged = null)
    {
        _navigate = navigate;
        // InitializeComponent must run first, since the named lists and texts below are created by
        // the XAML.
        InitializeComponent();

        QuickTools.ItemsSource = new[]
        {
            new Tool("launcher", "\uE71D", "启动应用", "即搜即开"),
            new Tool("clipboard", "\uE8C8", "剪贴板历史", "文本与图片"),
            new Tool("shixu", "\uE787", "时序日程", "日历与待办")
        };
        AllTools.ItemsSource = new[]
        {
            new Tool("cleaner", "\uE74D", "空间清理", "垃圾与瘦身"),
            new Tool("system", "\uE713", "系统优化", "启动项管理"),
            new Tool("settings", "\uE115", "应用设置", "全局偏好")
        };
        DesktopTools.ItemsSource = new[]
        {
            new Tool("island", "\uE7C1", "momi小岛功能", "胶囊页面"),
            new Tool("wallpaper", "\uE7F4", "壁纸", "静态与动态"),
            new Tool("widgets", "\uECA5", "桌面小组件", "桌面内容")
        };
        // Both blur values pass through GlassParameters.Finite with bounds 0 and 80 and fallback
        // 36 before they are stored and shown.
        _desktopBlur = GlassParameters.Finite(desktopBlur, 0d, 80d, 36d);
        _workbenchBlur = GlassParameters.Finite(workbenchBlur, 0d, 80d, 36d);
        UpdateHeroSummary();
        SizeChanged += (_, _) =>
        {
            // 64 DIP of width is subtracted first and the result is floored at 0, so a zero or
            // very small width never passes a negative value.
            CardColumns = DesktopPanelMetrics.CardColumns(Math.Max(0d, ActualWidth - 64d));
            // With 3 card columns the desktop group gets 2, and with 1 it gets 1.
            DesktopColumns = Math.Min(2, CardColumns);
            if (HeroSummaryColumn is not null && HeroSummaryCard is not null)
            {
                // Width 0 (before layout) still shows the card. At 650 it is collapsed and its
                // column is set to 0 so it takes no space; at 700 or more it shows again.
                var showHeroSummary = ActualWidth <= 0 || ActualWidth >= 700;
                HeroSummaryCard.Visibility = showHeroSummary ? Visibility.Visible : Visibility.Collapsed;
                HeroSummaryColumn.Width = showHeroSummary ? GridLength.Auto : new GridLength(0);
            }
        };
    }

    private void UpdateHeroSummary()
    {
        if (HeroDateText is not null)
        {
            var now = DateTime.Now;
            // DayOfWeek counts from Sunday as 0, which matches the order of this array.
            var weekday = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" }[(int)now.DayOfWeek];
            HeroDateText.Text = $"{now:MM月dd日} · {weekday}";
        }

        UpdateHeroGlassReadout();
    }

    private void UpdateHeroGlassReadout()
    {
        if (HeroGlassInfoText is null)
        {
            return;
        }

        // Both radii are rounded to whole numbers by the "0" format.
        HeroGlassInfoText.Text =
            $"桌面 {GlassBlurResponse.EffectiveRadius(_desktopBlur):0} DIP · 小岛 {GlassBlurResponse.EffectiveRadius(_workbenchBlur):0} DIP";
    }

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string navigates; any other sender or Tag is ignored.
        if (sender is Button { Tag: string id })
        {
            _navigate(id);
        }
    }

    /// <summary>
    /// Only the blur readout is refreshed here; the date text is set once in the constructor.
    /// </summary>
    public void SyncSliders(double desktopBlur, double workbenchBlur)
    {
        _desktopBlur = GlassParameters.Finite(desktopBlur, 0d, 80d, 36d);
        _workbenchBlur = GlassParameters.Finite(workbenchBlur, 0d, 80d, 36d);
        UpdateHeroGlassReadout();
    }
}
