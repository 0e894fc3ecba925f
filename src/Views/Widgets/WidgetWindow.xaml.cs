/*
 * Hosts one desktop widget's content in a borderless tool window, sized from one of three presets
 * and kept inside the screen work area. The window reads and writes its WidgetInstance: it stores
 * the size preset when one is chosen and the position after moves, then saves settings through
 * App.CurrentApp. It listens to appearance, theme and edit-mode events from shared services,
 * reposts them to its own dispatcher, and detaches those handlers on close before disposing the
 * hosted content. A left-drag on any non-interactive spot moves the window, and a right-click
 * builds a context menu with content-supplied items, an edit-mode toggle, size presets and
 * removal.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using SydaFen.Services.Appearance;
using SydaFen.Services.Widgets;
using SydaFen.Services.Win32;

namespace SydaFen.Views.Widgets;

public partial class WidgetWindow : Window
{
    /// <summary>
    /// Width and height pairs indexed by SizePreset 0, 1 and 2. SizeFor uses a different table for
    /// type "shixu".
    /// </summary>
    public static readonly (int W, int H)[] Presets = { (160, 160), (340, 160), (340, 340) };

    /// <summary>
    /// Frozen brushes are immutable, so one instance can be shared by every window as a static
    /// field.
    /// </summary>
    private static readonly Brush ActivePresetBrush = FreezeBrush(Color.FromRgb(10, 132, 255));
    private static readonly Brush InactivePresetBrush = FreezeBrush(Color.FromArgb(51, 255, 255, 255));
    /// <summary>
    /// Set once the inspector entry has been attached, so later Loaded events do not attach it a
    /// second time.
    /// </summary>
    private bool _inspectorEntryReady;
    private readonly Models.WidgetInstance _instance;
    private readonly System.Windows.Threading.DispatcherTimer _saveTimer;

    private void OnProcessInspectorLoaded(object sender, RoutedEventArgs e)
    {
        // Attaches only when the hosted content is a SystemMonitorWidget whose Content is a Grid.
        // Any other content leaves the flag unset.
        if (_inspectorEntryReady
            || Host.Content is not SystemMonitorWidget monitor
            || monitor.Content is not Grid root)
        {
            return;
        }

        _inspectorEntryReady = true;
        Host.Margin = new Thickness(0);
        SystemMonitorLayout.Attach(root, ProcessInspectorWindow.Open);
    }

    private void OnBrowseProcesses(object sender, RoutedEventArgs e) => ProcessInspectorWindow.Open();

    /// <summary>
    /// Out-of-range presets are clamped. For example, preset 5 becomes 2, which gives (340, 340)
    /// normally or (600, 380) for "shixu"; preset -1 becomes 0.
    /// </summary>
    public static (int W, int H) SizeFor(string type, int preset) => type == "shixu"
        ? new[] { (220, 220), (440, 300), (600, 380) }[Math.Clamp(preset, 0, 2)]
        : Presets[Math.Clamp(preset, 0, 2)];
    public string WidgetType => _instance.Type;

    public WidgetWindow(Models.WidgetInstance instance, string title, FrameworkElement content)
    {
        _instance = instance;

        InitializeComponent();

        Title = title;
        Host.Content = content;
        Host.Margin = new Thickness(0);
        Host.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Host.VerticalContentAlignment = VerticalAlignment.Stretch;
        Glass.Margin = new Thickness(0);
        Glass.BorderThickness = new Thickness(0);
        Glass.BorderBrush = Brushes.Transparent;

        // Size and button states are set before the content is told about the preset, in the same
        // order that SetPreset uses.
        ApplyPresetSize(instance.SizePreset);
        UpdatePresetButtonStates();

        if (content is IWidgetSizeAware sizeAware)
            sizeAware.OnSizeChanged(instance.SizePreset);

        // The saved position is restored only when both Left and Top were stored. Otherwise the
        // window keeps its initial position.
        if (instance.Left is double left && instance.Top is double top)
        {
            Left = left;
            Top = top;
        }

        // Window-handle work waits for SourceInitialized, because the native handle exists only
        // from that point on.
        SourceInitialized += (_, _) =>
        {
            WindowChromeService.ApplyToolWindow(this);
            WindowChromeService.PlaceOnDesktop(this);
            BackdropService.DisableDwmBackdrop(this);
        };

        // Clamping runs once the window has loaded, so a stored position outside the current work
        // area is pulled back inside.
        Loaded += (_, _) => ConstrainPosition();

        AppearanceService.Changed += OnAppearanceChanged;
        ThemeService.ThemeChanged += OnAppearanceChanged;
        // Called directly once so the current appearance applies before any change event fires.
        OnAppearanceChanged();

        App.CurrentApp.Widgets.EditModeChanged += OnEditModeChanged;
        OnEditModeChanged(App.CurrentApp.Widgets.IsEditMode);
        // A debounce timer at background priority. It writes the position into the instance and
        // saves settings only after movement stops.
        _saveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            _instance.Left = Left;
            _instance.Top = Top;
            App.CurrentApp.SaveSettings();
        };
        // Each move restarts the 600 ms timer, so a drag produces one save after the window has
        // been still for 600 ms, rather than one save per LocationChanged.
        LocationChanged += (_, _) =>
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        };
        // Static events would otherwise keep the closed window reachable and keep invoking it. The
        // content is disposed if it implements IDisposable, then detached.
        Closed += (_, _) =>
        {
            _saveTimer.Stop();
            AppearanceService.Changed -= OnAppearanceChanged;
            ThemeService.ThemeChanged -= OnAppearanceChanged;
            App.CurrentApp.Widgets.EditModeChanged -= OnEditModeChanged;
            (Host.Content as IDisposable)?.Dispose();
            Host.Content = null;
        };
    }

    private static Brush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public void ConstrainPosition()
    {
        var area = SystemParameters.WorkArea;
        // When widgets are active and the file zone is visible, never
        // let a widget overlap the file zone on the right.
        var rightReserve = App.CurrentApp.Settings.ShowFileZone && !App.CurrentApp.Settings.FileZoneCollapsed
            ? App.CurrentApp.Settings.FileZoneWidth + 24
            : 16;
        // Math.Max keeps the upper bound at or above the lower bound, because Math.Clamp throws
        // when min exceeds max. For example, with a work area right edge of 1920, Width 340 and a
        // visible 300 px file zone, the reserve is 324, so Left is capped at 1256.
        var left = Math.Clamp(Left, area.Left + 8, Math.Max(area.Left + 8, area.Right - Width - rightReserve));
        // The bottom edge keeps 70 px clear, and the same Math.Max guard applies for windows
        // taller than the area.
        var top = Math.Clamp(Top, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - Height - 70));
        // Left and Top are assigned only when either is off by more than a pixel, which avoids a
        // LocationChanged event, and therefore a save, for sub-pixel rounding.
        if (Math.Abs(Left - left) > 1 || Math.Abs(Top - top) > 1)
        {
            Left = left;
            Top = top;
        }
    }

    private void OnAppearanceChanged()
    {
        // These events may be raised off the UI thread. In that case the handler reposts itself to
        // the window's dispatcher instead of touching elements directly.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)OnAppearanceChanged);
            return;
        }

        Glass.Background = ClearGlassService.Background(AppearanceService.WidgetBrush(), "OnAppearanceChanged:Glass.Background:AppearanceService.WidgetBrush()");
        Glass.BorderThickness = new Thickness(0);
        Glass.BorderBrush = Brushes.Transparent;
    }

    private void OnEditModeChanged(bool edit)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnEditModeChanged(edit));
            return;
        }

        // The edit overlay is visible only in edit mode. Entering edit mode also re-clamps the
        // position, clears the hover ring and refreshes the preset buttons.
        EditOverlay.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        if (edit)
        {
            // Even if the widget drifted above the wallpaper earlier in
            // this session, pop it back onto the desktop plane.
            WindowChromeService.BringToDesktopTop(this);
            ConstrainPosition();
            HoverRing.BorderBrush = Brushes.Transparent;
            UpdatePresetButtonStates();
        }
    }

    private void UpdatePresetButtonStates()
    {
        // The button whose index matches SizePreset gets the active brush, and the other two get
        // the inactive brush.
        PresetBtnSmall.Background = ClearGlassService.Background(_instance.SizePreset == 0 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnSmall.Background:_instance.SizePreset == 0 ? ActivePresetBrush : InactivePresetBrush");
        PresetBtnMed.Background = ClearGlassService.Background(_instance.SizePreset == 1 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnMed.Background:_instance.SizePreset == 1 ? ActivePresetBrush : InactivePresetBrush");
        PresetBtnLarge.Background = ClearGlassService.Background(_instance.SizePreset == 2 ? ActivePresetBrush : InactivePresetBrush, "UpdatePresetButtonStates:PresetBtnLarge.Background:_instance.SizePreset == 2 ? ActivePresetBrush : InactivePresetBrush");
    }

    private void ApplyPresetSize(int preset)
    {
        var (w, h) = SizeFor(_instance.Type, preset);
        Width = w;
        Height = h;
    }

    /// <summary>
    /// The preset is clamped, then the window is resized, the buttons refreshed and the position
    /// re-clamped, because a larger size can push past the work-area edge. The content is notified
    /// last, and then settings are saved.
    /// </summary>
    private void SetPreset(int preset)
    {
        _instance.SizePreset = Math.Clamp(preset, 0, 2);
        ApplyPresetSize(_instance.SizePreset);
        UpdatePresetButtonStates();
        ConstrainPosition();
        
        if (Host.Content is IWidgetSizeAware sizeAware)
            sizeAware.OnSizeChanged(_instance.SizePreset);
            
        App.CurrentApp.SaveSettings();
    }

    private void OnDragHandleDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        e.Handled = true;
        WindowChromeService.BringToDesktopTop(this);
        // DragMove returns only after the mouse button is released, so ConstrainPosition runs on
        // the final drop position.
        DragMove();
        ConstrainPosition();
    }

    private void OnRemoveWidget(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Widgets.Remove(_instance.Type);
    }

    private void OnSelectPresetSmall(object sender, RoutedEventArgs e) => SetPreset(0);
    private void OnSelectPresetMedium(object sender, RoutedEventArgs e) => SetPreset(1);
    private void OnSelectPresetLarge(object sender, RoutedEventArgs e) => SetPreset(2);

    /// <summary>
    /// Walks from the clicked element up to the root and reports true if any ancestor is one of the
    /// listed control kinds.
    /// </summary>
    internal static bool IsInteractiveSource(DependencyObject? node)
    {
        while (node is not null)
        {
            // Controls that handle the mouse themselves must not start a
            // window drag.
            if (node is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.Primitives.Selector
                or System.Windows.Controls.Primitives.ScrollBar
                or System.Windows.Controls.Primitives.Thumb
                or System.Windows.Controls.DatePicker)
            {
                return true;
            }

            // Nodes that are not Visuals are followed through their logical parent, because
            // VisualTreeHelper.GetParent accepts only visuals.
            node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private void OnSurfaceDrag(object sender, MouseButtonEventArgs e)
    {
        // A surface drag starts only for the left button, and only when the click did not land
        // inside an interactive control.
        if (e.ChangedButton != MouseButton.Left || IsInteractiveSource(e.OriginalSource as DependencyObject))
        {
            return;
        }
        e.Handled = true;
        WindowChromeService.BringToDesktopTop(this);
        DragMove();
        ConstrainPosition();
    }

    /// Right-click anywhere on a widget opens the context menu with the
    /// edit-mode toggle, size presets and removal.
    private void OnSurfaceRightClick(object sender, MouseButtonEventArgs e)
    {
        // Only a right-click whose original source is itself a TextBox is left alone. Other
        // controls, including buttons, still open the widget menu.
        if (IsInteractiveSource(e.OriginalSource as DependencyObject) && e.OriginalSource is TextBox)
            return;

        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = Glass };

        // Items supplied by the content come first, above the edit toggle, presets and removal.
        if (Host.Content is IWidgetMenuProvider menuProvider)
        {
            menuProvider.AddMenuItems(menu);
        }

        var editToggle = new MenuItem
        {
            Header = App.CurrentApp.Widgets.IsEditMode ? "退出编辑模式" : "进入编辑模式",
            FontWeight = FontWeights.SemiBold
        };
        editToggle.Click += (_, _) => App.CurrentApp.Widgets.ToggleEditMode();
        menu.Items.Add(editToggle);
        menu.Items.Add(new Separator());

        (int Preset, string Name)[] items = { (0, "小 160×160"), (1, "中 340×160"), (2, "大 340×340") };
        for (var i = 0; i < items.Length; i++)
        {
            // Deconstruction creates a fresh preset local on each pass, so each Click closure
            // captures its own value.
            var (preset, name) = items[i];
            // Headers come from the "shixu" size table when that type is hosted. IsChecked marks
            // the current preset.
            var item = new MenuItem
            {
                Header = _instance.Type == "shixu"
                    ? new[] { "小 220×220", "中 440×300", "大 600×380" }[preset]
                    : name,
                IsChecked = _instance.SizePreset == preset
            };
            item.Click += (_, _) => SetPreset(preset);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "移除小组件" };
        // Removal is by widget type, the same call that OnRemoveWidget makes.
        remove.Click += (_, _) => App.CurrentApp.Widgets.Remove(_instance.Type);
        menu.Items.Add(remove);
        menu.IsOpen = true;
    }
}
