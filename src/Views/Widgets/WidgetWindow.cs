/*
 * Hosts one widget's content in a borderless desktop window whose size comes from a per-type
 * preset table and whose position is kept inside the work area. A preset change goes through
 * SetPreset, which resizes the window, repaints the preset buttons, re-clamps the position,
 * notifies IWidgetSizeAware content and saves settings. Moves are saved by a debounced timer. A
 * left press on the surface drags the window unless IsInteractiveSource finds a control above the
 * pressed element. A right click builds a menu with the content's own items, the edit toggle, the
 * size presets and removal. Appearance, theme and edit-mode events are subscribed in the
 * constructor and dropped on Closed.
 */
using SydaFen.Services.Appearance;
using System.Windows.Threading;
using SydaFen.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Win32 = SydaFen.Services.Win32;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 小组件宿主窗口 — 独立桌面透明小窗口。
/// 点击交互控件不触发拖拽；在小组件空白处按住拖动即可移动小组件。
/// 编辑模式下显示删除按钮；右键菜单统一列出尺寸预设（小/中/大）。
/// 编辑模式下顶部中心显示拖动条。
/// </summary>
public partial class WidgetWindow : Window
{
    /// <summary>
    /// Set once the process-inspector entry has been attached, so a repeated Loaded does not attach
    /// it a second time.
    /// </summary>
    private bool _inspectorEntryReady;
    private readonly WidgetInstance _instance;
    private readonly DispatcherTimer _saveTimer;

    private void OnProcessInspectorLoaded(object sender, RoutedEventArgs e)
    {
        // Proceeds only when the hosted content is a SystemMonitorWidget whose Content is a Grid;
        // any other content leaves the handler with no effect.
        if (_inspectorEntryReady
            || Host.Content is not SystemMonitorWidget { Content: Grid body })
        {
            return;
        }

        _inspectorEntryReady = true;
        Host.Margin = new Thickness(0);
        SystemMonitorLayout.Attach(body, SydaFen.Views.ProcessInspectorWindow.Open);
    }

    private void OnBrowseProcesses(object sender, RoutedEventArgs e)
        => SydaFen.Views.ProcessInspectorWindow.Open();

    /// <summary>尺寸预设表：0=小，1=中，2=大。</summary>
    public static readonly (int w, int h)[] Presets = { (160, 160), (340, 160), (340, 340) };

    /// <summary>统一窗口尺寸来源。</summary>
    public static (int w, int h) SizeFor(string type, int preset) => type switch
    {
        "shixu"     => new[] { (220,220), (440,300), (600,380) }[Math.Clamp(preset,0,2)],
        "weather"   => new[] { (340,160), (480,220), (560,260) }[Math.Clamp(preset,0,2)],
        _           => Presets[Math.Clamp(preset,0,2)]
    };

    /// <summary>
    /// Attached flag marking an element as interactive, so a press on it or any of its descendants
    /// is not turned into a window drag; it defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsInteractiveSurfaceProperty =
        DependencyProperty.RegisterAttached(
            "IsInteractiveSurface", typeof(bool), typeof(WidgetWindow), new PropertyMetadata(false));

    public static bool GetIsInteractiveSurface(DependencyObject obj) => (bool)obj.GetValue(IsInteractiveSurfaceProperty);
    public static void SetIsInteractiveSurface(DependencyObject obj, bool value) => obj.SetValue(IsInteractiveSurfaceProperty, value);

    // 预设块高亮：冻结画刷
    private static readonly Brush ActivePresetBrush = FreezeBrush(Color.FromRgb(0x0A,0x84,0xFF));
    private static readonly Brush InactivePresetBrush = FreezeBrush(Color.FromArgb(0x33,0xFF,0xFF,0xFF));

    public string WidgetType => _instance.Type;

    /// <summary>
    /// InitializeComponent must run before the named parts Host and Glass are touched. The size is
    /// applied and the content is told its preset before any saved position is restored.
    /// </summary>
    public WidgetWindow(WidgetInstance instance, string title, FrameworkElement content)
    {
        _instance = instance;
        InitializeComponent();
        Title = title;
        Host.Content = content;
        Host.Margin = new Thickness(0);
        // 承载容器撑满，外壳自身控制尺寸
        Host.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        Host.VerticalContentAlignment = VerticalAlignment.Stretch;

        Glass.Margin = new Thickness(0);
        Glass.BorderThickness = new Thickness(0);
        Glass.BorderBrush = System.Windows.Media.Brushes.Transparent;

        ApplyPresetSize(instance.SizePreset);

        UpdatePresetButtonStates();
        if (content is IWidgetSizeAware aware) aware.OnSizeChanged(instance.SizePreset);
        // A saved position is restored only when both Left and Top are set; otherwise the window
        // keeps its default placement.
        if (instance.Left is { } l && instance.Top is { } t) { Left = l; Top = t; }

        // The Win32 styling runs on SourceInitialized because the window handle exists only from
        // that point.
        SourceInitialized += (_, _) =>
        {
            Win32.WindowChromeService.ApplyToolWindow(this);   // WS_EX_TOOLWINDOW → 不被 Alt+Tab 枚举
            Win32.WindowChromeService.PlaceOnDesktop(this);
            Services.Appearance.BackdropService.DisableDwmBackdrop(this);
        };
        Loaded += (_, _) => ConstrainPosition();

        AppearanceService.Changed += OnAppearanceChanged;
        Services.Appearance.ThemeService.ThemeChanged += OnAppearanceChanged;
        // Both handlers are also run once directly, so the glass background and the edit overlay
        // match the current state before any event fires.
        OnAppearanceChanged();
        App.CurrentApp.Widgets.EditModeChanged += OnEditModeChanged;
        OnEditModeChanged(App.CurrentApp.Widgets.IsEditMode);

        // This timer debounces saving. Each LocationChanged restarts the 600 ms timer, so a drag
        // that moves the window many times saves once, 600 ms after the last move. Each tick
        // copies Left and Top into the instance before saving.
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(600) };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            _instance.Left = Left; _instance.Top = Top;
            App.CurrentApp.SaveSettings();
        };
        LocationChanged += (_, _) => { _saveTimer.Stop(); _saveTimer.Start(); };

        Closed += (_, _) =>
        {
            _saveTimer.Stop();
            // Unsubscribing from the application-wide events drops their references to this
            // window, so the handlers stop running after close.
            AppearanceService.Changed -= OnAppearanceChanged;
            ThemeService.ThemeChanged -= OnAppearanceChanged;
            App.CurrentApp.Widgets.EditModeChanged -= OnEditModeChanged;
            (Host.Content as IDisposable)?.Dispose();
            Host.Content = null;
        };
    }

    // ═══════ 视觉 ═══════

    private static Brush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color); brush.Freeze(); return brush;
    }

    /// <summary>夹在工作区内，避免出现孤儿窗口。</summary>
    public void ConstrainPosition()
    {
        // Keeps an 8-pixel inset at the left and top and 70 pixels at the bottom. On the right it
        // reserves the file zone width plus 24 when the zone is shown and expanded, else 16.
        // Example: a work area 1920 wide, Width 340 and the zone hidden give maxLeft = 1920 − 340
        // − 16 = 1564, so Left 1700 becomes 1564.
        var wa = SystemParameters.WorkArea;
        // 左/右夹持需预留「文件管理」面板宽度，避免小组件与文件区重叠
        double zone = App.CurrentApp.Settings.ShowFileZone
                   && !App.CurrentApp.Settings.FileZoneCollapsed
            ? App.CurrentApp.Settings.FileZoneWidth + 24
            : 16;
        var minLeft = wa.Left + 8;
        var minTop = wa.Top + 8;
        // Math.Max keeps each maximum at or above its minimum when the window is larger than the
        // free space, so Clamp gets a valid range.
        var maxLeft = Math.Max(minLeft, wa.Right - Width - zone);
        var maxTop = Math.Max(minTop, wa.Bottom - Height - 70);
        var nl = Math.Clamp(Left, minLeft, maxLeft);
        var nt = Math.Clamp(Top, minTop, maxTop);
        // The position is reassigned only when it shifts by more than one pixel, so tiny rounding
        // differences leave the window where it is.
        if (Math.Abs(Left - nl) > 1 || Math.Abs(Top - nt) > 1) { Left = nl; Top = nt; }
    }

    private void OnAppearanceChanged()
    {
        // The events may be raised off the UI thread, so the handler re-posts itself to the
        // dispatcher before touching any element.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnAppearanceChanged); return; }
        Glass.Background = ClearGlassService.Background(AppearanceService.WidgetBrush(), "OnAppearanceChanged:Glass.Background:AppearanceService.WidgetBrush()");
        Glass.BorderThickness = new System.Windows.Thickness(0);
        Glass.BorderBrush = System.Windows.Media.Brushes.Transparent;
    }

    private void OnEditModeChanged(bool edit)
    {
        // Entering edit mode raises the window among desktop windows, re-clamps it, clears the
        // hover ring and refreshes the preset highlight; leaving edit mode only hides the overlay.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => OnEditModeChanged(edit)); return; }
        EditOverlay.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        if (edit) {
            Win32.WindowChromeService.BringToDesktopTop(this);
            ConstrainPosition();   // 编辑模式下重新夹持在工作区内
            HoverRing.BorderBrush = System.Windows.Media.Brushes.Transparent;
            UpdatePresetButtonStates();
        }
    }

    private void UpdatePresetButtonStates()
    {
        PresetBtnSmall.Background = ClearGlassService.Background(_instance.SizePreset == 0 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnSmall.Background:_instance.SizePreset == 0 ? ActivePresetBrush : InactivePresetBrush");
        PresetBtnMed.Background = ClearGlassService.Background(_instance.SizePreset == 1 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnMed.Background:_instance.SizePreset == 1 ? ActivePresetBrush : InactivePresetBrush");
        PresetBtnLarge.Background = ClearGlassService.Background(_instance.SizePreset == 2 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnLarge.Background:_instance.SizePreset == 2 ? ActivePresetBrush : InactivePresetBrush");
    }

    private void ApplyPresetSize(int preset)
    {
        // SizeFor clamps the preset to 0–2 and picks the table for the type. For example,
        // "weather" with preset 1 gives 480×220, while an unknown type with preset 5 falls back to
        // Presets[2], which is 340×340.
        var (w, h) = SizeFor(_instance.Type, preset);
        Width = w; Height = h;
    }

    private void SetPreset(int preset)
    {
        // Clamping before storing keeps the saved preset a valid index for every table and for the
        // menu labels.
        _instance.SizePreset = Math.Clamp(preset, 0, 2);
        ApplyPresetSize(_instance.SizePreset);
        UpdatePresetButtonStates();
        ConstrainPosition();   // 放大后重新夹持在工作区内
        if (Host.Content is IWidgetSizeAware aware) aware.OnSizeChanged(_instance.SizePreset);
        App.CurrentApp.SaveSettings();
    }

    private void OnDragHandleDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        e.Handled = true;   // 拖动条只拖窗口，不冒泡
        Win32.WindowChromeService.BringToDesktopTop(this);
        // DragMove returns only when the button is released, so the clamp that follows runs on the
        // final position.
        DragMove();
        ConstrainPosition();
    }

    private void OnRemoveWidget(object sender, RoutedEventArgs e)
    {
        // Removal is keyed by the widget type string, not by this window.
        App.CurrentApp.Widgets.Remove(_instance.Type);
    }

    private void OnSelectPresetSmall(object sender, RoutedEventArgs e) => SetPreset(0);
    private void OnSelectPresetMedium(object sender, RoutedEventArgs e) => SetPreset(1);
    private void OnSelectPresetLarge(object sender, RoutedEventArgs e) => SetPreset(2);

    /// <summary>任意非交互面均可拖拽；按钮、输入控件等保留原生点击/编辑。</summary>
    internal static bool IsInteractiveSource(DependencyObject? node)
    {
        while (node is not null)
        {
            if (GetIsInteractiveSurface(node))
            {
                return true;
            }

            // The walk stops at the first node that carries the attached flag or is one of these
            // built-in control kinds.
            if (node is ButtonBase or TextBoxBase or Selector or ScrollBar or Thumb or DatePicker)
            {
                return true;
            }

            // Non-Visual nodes, such as text elements inside a TextBlock, have no visual parent,
            // so the walk switches to the logical tree for them.
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return false;
    }

    private void OnSurfaceDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        if (IsInteractiveSource(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // Marking the event handled stops the press from reaching the content once it has become a
        // drag.
        e.Handled = true;
        Win32.WindowChromeService.BringToDesktopTop(this);
        DragMove();
        ConstrainPosition();
    }

    private void OnSurfaceRightClick(object sender, MouseButtonEventArgs e)
    {
        // 输入框需要保留原生菜单与文字选择；其余透明画布空隙统一使用小组件菜单。
        if (IsInteractiveSource(e.OriginalSource as DependencyObject) && e.OriginalSource is TextBox)
        {
            return;
        }

        e.Handled = true;

        // A new menu is built on each right click, so the checked preset and the edit header
        // reflect the current state.
        var menu = new ContextMenu { PlacementTarget = Glass };
        StableGlassInk.SetEnabled(menu, false);
        // In high contrast the menu uses the system window-text brush, otherwise black. The
        // redefined resource keys make styles inside the menu resolve to the same ink.
        var ink = System.Windows.SystemParameters.HighContrast
            ? System.Windows.SystemColors.WindowTextBrush
            : System.Windows.Media.Brushes.Black;
        menu.Foreground = ink;
        menu.Resources["Glass.Menu.Text"] = ink;
        menu.Resources["Text.Primary"] = ink;
        menu.Resources["Text.Secondary"] = ink;

        // 小组件内容自己的菜单项置顶。
        if (Host.Content is IWidgetMenuProvider provider) provider.AddMenuItems(menu);

        var editItem = new MenuItem
        {
            Header = App.CurrentApp.Widgets.IsEditMode ? "退出编辑模式" : "进入编辑模式",
            FontWeight = FontWeights.SemiBold
        };
        editItem.Click += (_, _) => App.CurrentApp.Widgets.ToggleEditMode();
        menu.Items.Add(editItem);
        menu.Items.Add(new Separator());

        (int preset, string label)[] presets = { (0, "小 160×160"), (1, "中 340×160"), (2, "大 340×340") };
        foreach (var (preset, label) in presets)
        {
            // The labels for "shixu" and "weather" are written out here and mirror the tables in
            // SizeFor. A change to either table needs the matching label change here.
            var displayLabel = _instance.Type switch
            {
                "shixu" => new[] { "小 220×220","中 440×300","大 600×380" }[preset],
                "weather" => new[] { "小 340×160","中 480×220","大 560×260" }[preset],
                _ => label
            };
            var item = new MenuItem { Header = displayLabel, IsChecked = _instance.SizePreset == preset };
            // The foreach variable is fresh on each iteration, so each item's click sets its own
            // preset.
            item.Click += (_, _) => SetPreset(preset);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());

        var removeItem = new MenuItem { Header = "移除小组件" };
        removeItem.Click += (_, _) => App.CurrentApp.Widgets.Remove(_instance.Type);
        menu.Items.Add(removeItem);

        menu.IsOpen = true;
    }
}
