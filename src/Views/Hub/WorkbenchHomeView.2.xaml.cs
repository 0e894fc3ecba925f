/*
 * Code-behind for a hub home view that fills three lists of tool cards, reports two blur sliders
 * to callbacks, and adjusts its card layout as its width changes. Each card's category text and
 * badge brushes are looked up by tool id in a static, case-insensitive table, with a fallback
 * entry for unknown ids. The constructor seeds the sliders while `_loading` is true, so those
 * first values only refresh labels and are not passed to the callbacks. `SyncSliders` uses the
 * same guard, so values pushed in by the owner are not sent back to it. Label updates also refresh
 * the hero readout, and button clicks forward their string `Tag` to the navigate delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;

namespace SydaFen.Views.Hub
{
    public partial class WorkbenchHomeView : UserControl
    {
        /// <summary>
        /// Starts at 3 and keeps that value until the first `SizeChanged` recomputes it from the
        /// view's width.
        /// </summary>
        public static readonly DependencyProperty CardColumnsProperty =
            DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(WorkbenchHomeView),
                new PropertyMetadata(3));

        /// <summary>
        /// Starts at 2, and the resize handler never sets it above 2.
        /// </summary>
        public static readonly DependencyProperty DesktopColumnsProperty =
            DependencyProperty.Register(nameof(DesktopColumns), typeof(int), typeof(WorkbenchHomeView),
                new PropertyMetadata(2));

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
        /// <summary>
        /// The computed properties call `MetaOf(Id)` on every read instead of storing brushes, so
        /// an id missing from `ToolVisuals` falls back to `DefaultMeta`.
        /// </summary>
        public sealed record Tool(string Id, string Glyph, string Name, string Description)
        {
            public string CategoryTag => MetaOf(Id).Category;
            public LinearGradientBrush BadgeBrush => MetaOf(Id).Badge;
            public SolidColorBrush BadgeSoftBrush => MetaOf(Id).Soft;
            public SolidColorBrush BadgeBorderBrush => MetaOf(Id).Edge;
        }

        private sealed record ToolVisualMeta(
            string Category,
            LinearGradientBrush Badge,
            SolidColorBrush Soft,
            SolidColorBrush Edge);

        /// <summary>
        /// Uses case-insensitive keys, so "Launcher" and "launcher" find the same entry; every
        /// brush is built once when the type is initialized.
        /// </summary>
        private static readonly Dictionary<string, ToolVisualMeta> ToolVisuals =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["launcher"] = BuildMeta("快速启动", Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x25, 0x63, 0xEB)),
                ["clipboard"] = BuildMeta("剪贴历史", Color.FromRgb(0xFB, 0xBF, 0x24), Color.FromRgb(0xEA, 0x58, 0x0C)),
                ["shixu"] = BuildMeta("日程规划", Color.FromRgb(0xF4, 0x72, 0xB6), Color.FromRgb(0xE1, 0x1D, 0x48)),
                ["cleaner"] = BuildMeta("空间清理", Color.FromRgb(0x34, 0xD3, 0x99), Color.FromRgb(0x05, 0x96, 0x69)),
                ["system"] = BuildMeta("系统调优", Color.FromRgb(0xA7, 0x8B, 0xFA), Color.FromRgb(0x7C, 0x3A, 0xED)),
                ["settings"] = BuildMeta("全局偏好", Color.FromRgb(0x60, 0xA5, 0xFA), Color.FromRgb(0x4F, 0x46, 0xE5)),
                ["island"] = BuildMeta("灵动胶囊", Color.FromRgb(0x22, 0xD3, 0xEE), Color.FromRgb(0x02, 0x84, 0xC7)),
                ["wallpaper"] = BuildMeta("视觉壁纸", Color.FromRgb(0xE8, 0x79, 0xF9), Color.FromRgb(0x93, 0x33, 0xEA)),
                ["widgets"] = BuildMeta("桌面组件", Color.FromRgb(0x2D, 0xD4, 0xBF), Color.FromRgb(0x0D, 0x94, 0x88)),
                ["appearance"] = BuildMeta("玻璃材质", Color.FromRgb(0xFB, 0x71, 0x85), Color.FromRgb(0xDB, 0x27, 0x77)),
            };

        private static readonly ToolVisualMeta DefaultMeta =
            BuildMeta("工作台", Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x4F, 0x46, 0xE5));

        /// <summary>
        /// A null id is turned into an empty string because `Dictionary.TryGetValue` throws on a
        /// null key; any id that is not found gets `DefaultMeta`.
        /// </summary>
        private static ToolVisualMeta MetaOf(string? id) =>
            ToolVisuals.TryGetValue(id ?? string.Empty, out var m) ? m : DefaultMeta;

        /// <summary>
        /// The badge gradient runs diagonally from the top-left to the bottom-right corner. The
        /// soft and edge brushes reuse only the start colour's RGB, with alpha 42 and 95 out of
        /// 255; for example, start 0x38,0xBD,0xF8 gives soft ARGB(42,0x38,0xBD,0xF8). Freezing
        /// makes each brush read-only, so every card can share it.
        /// </summary>
        private static ToolVisualMeta BuildMeta(string category, Color start, Color end)
        {
            var badge = new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));
            badge.Freeze();
            var soft = new SolidColorBrush(Color.FromArgb(42, start.R, start.G, start.B));
            soft.Freeze();
            var edge = new SolidColorBrush(Color.FromArgb(95, start.R, start.G, start.B));
            edge.Freeze();
            return new ToolVisualMeta(category, badge, soft, edge);
        }

        private readonly Action<string> _navigate;
        private readonly Action<double> _desktopBlurChanged;
        private readonly Action<double> _workbenchBlurChanged;
        /// <summary>
        /// While this is true, the slider handlers refresh labels but skip the callbacks; it is
        /// true during construction and inside `SyncSliders`.
        /// </summary>
        private bool _loading = true;

        public WorkbenchHomeView(Action<string> navigate, double desktopBlur,
            Action<double> desktopBlurChanged, double workbenchBlur = 36,
            Action<double>? workbenchBlurChanged = null)
        {
            _navigate = navigate;
            _desktopBlurChanged = desktopBlurChanged;
            // If the caller passes no callback, workbench blur changes go straight to
            // `GlassTuning.SetWorkbenchBlur`.
            _workbenchBlurChanged = workbenchBlurChanged ??
                (value => SydaFen.Services.Appearance.GlassTuning.SetWorkbenchBlur(value));
            // Named elements exist only after this call. The slider handlers can run while the
            // markup is loading, before later elements are assigned, which is why they check for
            // null.
            InitializeComponent();

            // Each id must match a key in `ToolVisuals` to get its own colours; the same id is
            // what `OnToolClick` passes on when a button's `Tag` holds it.
            QuickTools.ItemsSource = new[]
            {
                new Tool("launcher", "\uE71D", "启动应用", "紧凑窗口，即搜即开"),
                new Tool("clipboard", "\uE8C8", "剪贴板历史", "查找文本与图片，再次复制"),
                new Tool("shixu", "\uE787", "时序日程", "月历规划、待办与番茄专注"),
            };
            AllTools.ItemsSource = new[]
            {
                new Tool("cleaner", "\uE74D", "空间清理", "扫描缓存，预览后再清理"),
                new Tool("system", "\uE713", "系统优化", "启动项与系统选项管理"),
                new Tool("settings", "\uE115", "应用设置", "Dock、快捷键与应用偏好"),
            };
            DesktopTools.ItemsSource = new[]
            {
                new Tool("island", "\uE7C1", "灵动岛功能", "自由增减并管理顶部灵动岛卡片页面"),
                new Tool("wallpaper", "\uE7F4", "壁纸", "静态壁纸上传预览与本地动态视频"),
                new Tool("widgets", "\uECA5", "桌面小组件", "添加、排列与编辑桌面内容"),
                new Tool("appearance", "\uE790", "外观与材质", "液态玻璃预览与参数调优"),
            };

            // Setting `Value` here raises `OnDesktopBlurChanged`, but `_loading` is still true, so
            // only the labels change.
            DesktopBlurSlider.Value = SydaFen.Services.Appearance.GlassParameters.Finite(desktopBlur, 0, 80, 36);
            WorkbenchBlurSlider.Value = SydaFen.Services.Appearance.GlassParameters.Finite(workbenchBlur, 0, 80, 36);
            UpdateHeroSummary();
            UpdateBlurLabels();
            // From here on, every slider move reaches the matching callback.
            _loading = false;

            // Recompute card columns on resize and collapse the Hero summary card
            // when the view gets narrow.
            SizeChanged += (_, _) =>
            {
                // Subtracts 64 from the width and floors the result at 0 before asking for a
                // column count; for example, a width of 500 passes 436.
                CardColumns = SydaFen.Services.Appearance.DesktopPanelMetrics.CardColumns(Math.Max(0, ActualWidth - 64));
                // The desktop section follows the card count but is capped at two columns, so a
                // card count of 1 gives 1 and a card count of 4 gives 2.
                DesktopColumns = Math.Min(2, CardColumns);
                if (HeroSummaryColumn != null && HeroSummaryCard != null)
                {
                    // A width of 0 (not yet measured) keeps the card visible. At 650 the card
                    // collapses and its column shrinks to zero width, giving the space to the rest
                    // of the layout; at 700 it shows again.
                    var show = ActualWidth <= 0 || ActualWidth >= 700;
                    HeroSummaryCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    HeroSummaryColumn.Width = show ? GridLength.Auto : new GridLength(0);
                }
            };
        }

        private void UpdateHeroSummary()
        {
            if (HeroDateText != null)
            {
                var now = DateTime.Now;
                // Indexed by `DayOfWeek`, where Sunday is 0, so the array must start with Sunday.
                string[] weekdays = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
                HeroDateText.Text = $"{now:MM月dd日} · {weekdays[(int)now.DayOfWeek]}";
            }
            UpdateHeroGlassReadout();
        }

        private void UpdateHeroGlassReadout()
        {
            // Returns early when called during `InitializeComponent`, before the text block or
            // either slider exists.
            if (HeroGlassInfoText == null || DesktopBlurSlider == null || WorkbenchBlurSlider == null) return;
            // Rounds to whole numbers, while the slider labels show up to one decimal place.
            HeroGlassInfoText.Text = $"工作台 {SydaFen.Services.Appearance.GlassBlurResponse.EffectiveRadius(WorkbenchBlurSlider.Value):0} DIP · " +
                                     $"桌面 {SydaFen.Services.Appearance.GlassBlurResponse.EffectiveRadius(DesktopBlurSlider.Value):0} DIP";
        }

        private void OnToolClick(object sender, RoutedEventArgs e)
        {
            // Ignores senders that are not buttons or whose `Tag` is not a string.
            if (sender is Button btn && btn.Tag is string id)
                _navigate(id);
        }

        private void OnDesktopBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // When the label does not exist yet, this returns before the `_loading` check, so the
            // callback is skipped as well.
            if (DesktopBlurValue == null) return;
            UpdateBlurLabels();
            if (!_loading) _desktopBlurChanged(e.NewValue);
        }

        private void OnWorkbenchBlurChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WorkbenchBlurValue == null) return;
            UpdateBlurLabels();
            if (!_loading) _workbenchBlurChanged(e.NewValue);
        }

        /// <summary>
        /// Lets the owner push values in without echoing them back through the callbacks; `finally`
        /// restores `_loading` even if setting a value throws.
        /// </summary>
        public void SyncSliders(double desktopBlur, double workbenchBlur)
        {
            _loading = true;
            try
            {
                if (DesktopBlurSlider != null)
                    DesktopBlurSlider.Value = SydaFen.Services.Appearance.GlassParameters.Finite(desktopBlur, 0, 80, 36);
                if (WorkbenchBlurSlider != null)
                    WorkbenchBlurSlider.Value = SydaFen.Services.Appearance.GlassParameters.Finite(workbenchBlur, 0, 80, 36);
                UpdateBlurLabels();
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Shows each slider's effective radius rather than its raw value, with one optional
        /// decimal: 12 displays as "12" and 12.5 as "12.5".
        /// </summary>
        private void UpdateBlurLabels()
        {
            if (DesktopBlurValue != null && DesktopBlurSlider != null)
                DesktopBlurValue.Text =
                    $"{SydaFen.Services.Appearance.GlassBlurResponse.EffectiveRadius(DesktopBlurSlider.Value):0.#} DIP";
            if (WorkbenchBlurValue != null && WorkbenchBlurSlider != null)
                WorkbenchBlurValue.Text =
                    $"{SydaFen.Services.Appearance.GlassBlurResponse.EffectiveRadius(WorkbenchBlurSlider.Value):0.#} DIP";
            UpdateHeroGlassReadout();
        }

        private void OnAttributionNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Shell execution hands the link's absolute URI to the system's default handler
                // for it.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Logs only the exception type, so a failed launch never escapes the event
                // handler.
                App.Log($"(workbench) attribution open failed: {ex.GetType().Name}");
            }
            // Marked handled whether or not the launch succeeded, so the hyperlink does no
            // navigation of its own.
            e.Handled = true;
        }
    }
}
