/*
 * Shows one of several small desktop widgets, picked by the instance's Type string and drawn from
 * a WidgetDocument parsed from the instance payload. The constructor reads the payload, sets the
 * shared brushes and builds the view; non-preview instances also listen for appearance, theme and
 * data events. While loaded, they also listen to one foreground-window hook that all instances
 * share through a static reference count. Render throws away and rebuilds the whole child tree, so
 * lasting state lives in fields and in _document. Edits go through Change, which saves before the
 * widget re-renders, and Dispose undoes every subscription the constructor and Loaded made.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Models;
using System.Windows.Threading;

namespace SydaFen.Views.Widgets;

/// <summary>简单优雅的小组件集合。</summary>
public sealed partial class SonomaWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    // 系统级焦点环：全局事件钩子（零轮询），供"自动单色"组件响应前台切换实时反色
    static event Action? ForegroundWindowChanged;
    /// <summary>
    /// Handle of the single WinEvent hook shared by all instances; IntPtr.Zero while no instance is
    /// subscribed.
    /// </summary>
    static IntPtr _fgHook;
    /// <summary>
    /// Kept in a static field so the delegate passed to native code stays reachable for as long as
    /// the hook exists.
    /// </summary>
    static NativeMethods.WinEventDelegate? _fgHookProc;
    /// <summary>
    /// Number of instances currently subscribed; the hook is installed when it goes from 0 to 1 and
    /// removed when it returns to 0.
    /// </summary>
    static int _fgSubscribers;
    /// <summary>
    /// Per-instance guard so repeated Loaded/Unloaded/Dispose calls change _fgSubscribers at most
    /// once each way.
    /// </summary>
    bool _fgSubscribed;

    /// <summary>
    /// The first subscriber installs an out-of-context hook that skips this process, so switching
    /// between the app's own windows raises nothing. Out-of-context callbacks arrive on the
    /// installing thread, which here is the UI thread from LoadedWidget.
    /// </summary>
    static void SubscribeForeground(Action handler)
    {
        ForegroundWindowChanged += handler;
        if (++_fgSubscribers == 1 && _fgHook == IntPtr.Zero)
        {
            // All seven native callback arguments are ignored; every foreground change just raises
            // the static event.
            _fgHookProc ??= (_, _, _, _, _, _, _) => ForegroundWindowChanged?.Invoke();
            _fgHook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND,
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _fgHookProc, 0, 0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);
        }
    }

    /// <summary>
    /// The count &gt; 0 check keeps an extra unsubscribe from driving the count negative and
    /// unhooking while others still listen.
    /// </summary>
    static void UnsubscribeForeground(Action handler)
    {
        ForegroundWindowChanged -= handler;
        if (_fgSubscribers > 0 && --_fgSubscribers == 0 && _fgHook != IntPtr.Zero)
        {
            NativeMethods.UnhookWinEvent(_fgHook);
            _fgHook = IntPtr.Zero;
        }
    }
    private readonly WidgetInstance _instance;
    /// <summary>
    /// Preview instances are not hit-testable, subscribe to nothing and never persist, because
    /// Change returns false for them.
    /// </summary>
    private readonly bool _preview;
    private readonly Border _surface = new() { CornerRadius = new CornerRadius(22) };
    /// <summary>
    /// Ticks every second for the clock type and every 60 seconds for all other types.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// First day of the month the calendar shows; Tick moves it forward at day rollover only if it
    /// still shows the old day's month.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Last date seen by Tick, used to notice midnight rollover.
    /// </summary>
    private DateTime _lastDate = DateTime.Today;
    /// <summary>
    /// Parsed payload; Change replaces it with the updated copy after a successful save.
    /// </summary>
    private WidgetDocument _document;
    /// <summary>
    /// False when the payload failed to parse; Change then refuses to write, so the unreadable
    /// original payload is kept untouched.
    /// </summary>
    private readonly bool _readable;
    /// <summary>
    /// Size preset clamped to 0..2: 0 is small, 2 is large.
    /// </summary>
    private int _preset;
    /// <summary>
    /// These brushes are built once and changed in place by ApplyAppearance, so elements already
    /// built pick up new colors without a rebuild.
    /// </summary>
    private readonly SolidColorBrush _ink = new();
    private readonly SolidColorBrush _secondary = new();
    private readonly SolidColorBrush _accent = new();
    private readonly SolidColorBrush _white = new();
    private readonly SolidColorBrush _line = new();
    private readonly SolidColorBrush _track = new();
    private readonly SolidColorBrush _paper = new();
    private readonly LinearGradientBrush _sky = new() { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
    private bool _disposed;
    private bool _monochrome;
    /// <summary>
    /// Set when the daily water reset fails to save, so Tick stops retrying every minute until the
    /// next day.
    /// </summary>
    private bool _waterRolloverBlocked;
    /// <summary>
    /// Render runs on appearance changes only when this flag differs from the current theme value.
    /// </summary>
    private bool _lastClearWhite = ThemeService.IsClearWhite;
    private Window? _editor;
    private TextBlock? _clockHourText;
    private TextBlock? _clockMinuteText;
    private TextBlock? _clockSecondText;
    private TextBlock? _clockDateText;

    private bool Small => _preset == 0;
    private bool Large => _preset == 2;
    public SonomaWidget(WidgetInstance instance, bool preview = false)
    {
        _instance = instance; _preview = preview;
        // An out-of-range preset such as 5 becomes 2, and -1 becomes 0.
        _preset = Math.Clamp(instance.SizePreset, 0, 2);
        _readable = WidgetDocument.TryRead(instance.Payload, out _document);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        UseLayoutRounding = true; SnapsToDevicePixels = true; Content = _surface;
        // The clip is rebuilt at every size change with the same 22 radius as CornerRadius, so
        // child content is cut to the rounded corners.
        _surface.SizeChanged += (_, _) => _surface.Clip = new RectangleGeometry(new Rect(0, 0, _surface.ActualWidth, _surface.ActualHeight), 22, 22);
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = instance.Type == "clock" ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(60) };
        // Brushes are set before the first Render so the first built elements already have colors.
        _timer.Tick += Tick; ApplyAppearance(); Render();
        if (!preview)
        {
            Loaded += LoadedWidget; Unloaded += UnloadedWidget;
            AppearanceService.Changed += AppearanceChanged;
            ThemeService.ThemeChanged += AppearanceChanged;
            if (instance.Type == "weather") App.CurrentApp.Weather.Updated += DataChanged;
            if (instance.Type == "battery") App.CurrentApp.SystemInfo.Updated += DataChanged;
            if (instance.Type == "quote") DailyQuoteService.Instance.Updated += DataChanged;
        }
        else IsHitTestVisible = false;
    }

    /// <summary>
    /// Loaded can fire more than once; _fgSubscribed keeps the hook count from rising twice for one
    /// instance.
    /// </summary>
    private void LoadedWidget(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        ApplyAppearance(); UpdateMonochromeState();
        if (!_fgSubscribed) { _fgSubscribed = true; SubscribeForeground(OnForegroundChanged); }
        _timer.Start();
        if (_instance.Type == "quote") DailyQuoteService.Instance.RefreshAsync();
    }

    /// <summary>
    /// Only the timer and foreground hook stop here; service events stay attached until Dispose.
    /// </summary>
    private void UnloadedWidget(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        if (_fgSubscribed) { _fgSubscribed = false; UnsubscribeForeground(OnForegroundChanged); }
    }

    /// <summary>
    /// Only the Auto style depends on which window is in front.
    /// </summary>
    private void OnForegroundChanged()
    {
        if (_disposed || _document.Style != "Auto") return;
        UpdateMonochromeState();
    }

    /// <summary>
    /// Monochrome always forces single color. Auto goes single color when the foreground process
    /// has a name other than explorer or the two listed app names; an empty name keeps full color.
    /// A rebuild happens only when the result flips.
    /// </summary>
    private void UpdateMonochromeState()
    {
        var mono = _document.Style == "Monochrome";
        if (_document.Style == "Auto")
        {
            var fg = WindowChromeService.GetForegroundProcessName();
            mono = fg.Length > 0 && !fg.Equals("explorer", StringComparison.OrdinalIgnoreCase)
                   && !fg.Equals("FenriNor", StringComparison.OrdinalIgnoreCase)
                   && !fg.Equals("SydaFen", StringComparison.OrdinalIgnoreCase);
        }

        if (mono != _monochrome)
        {
            _monochrome = mono; ApplyAppearance(); Render();
        }
    }

    private void AppearanceChanged()
    {
        if (_disposed) return;
        // Service events may be raised off the UI thread, so the handler re-queues itself onto the
        // dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(AppearanceChanged); return; }
        ApplyAppearance();
        // Most changes are carried by the mutated brushes; only a clear-white flip rebuilds the
        // tree.
        if (_lastClearWhite != ThemeService.IsClearWhite)
        {
            _lastClearWhite = ThemeService.IsClearWhite;
            Render();
        }
    }

    private void DataChanged()
    {
        if (_disposed) return;
        // Same thread marshalling as AppearanceChanged; the data feeds change content, so a full
        // Render follows.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(DataChanged); return; }
        ApplyAppearance(); Render();
    }
    /// <summary>
    /// Picks the global or own opacity and clamps it to 0.05..0.95; e.g. an own value of 1.0 gives
    /// 0.95, and 0 gives 0.05.
    /// </summary>
    internal static double SurfaceOpacity(bool global, double globalValue, double ownValue) => Math.Clamp(global ? globalValue : ownValue, .05, .95);
    private static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    private static SolidColorBrush BrushOf(string hex) => new(ColorOf(hex));
    private void ApplyAppearance()
    {
        var settings = App.CurrentApp.Settings;
        var textLayer = AppearanceService.WidgetTextOpacity;
        var dark = ThemeService.IsDark;
        var clearWhite = ThemeService.IsClearWhite;
        var ink = clearWhite ? Colors.Black : Colors.White;
        var secondary = clearWhite ? Colors.Black : Colors.White;
        var layer = clearWhite ? (byte)0 : (byte)255;
        _ink.Color = ink;
        _ink.Opacity = 1;
        _secondary.Color = secondary;
        _secondary.Opacity = 1;
        _white.Color = ink;
        _white.Opacity = 1;
        // Monochrome reuses the ink color; otherwise calendar, battery and all other types each
        // get their own fixed accent.
        _accent.Color = _monochrome ? _ink.Color : ColorOf(_instance.Type is "calendar" ? "#FF453A" : _instance.Type == "battery" ? "#FFB300" : "#FF9500");
        _accent.Opacity = textLayer;
        _line.Color = Color.FromArgb(53, layer, layer, layer);
        _line.Opacity = textLayer * .6;
        _track.Color = Color.FromArgb(69, layer, layer, layer);
        _track.Opacity = textLayer * .5;
        _paper.Color = ColorOf(dark ? "#252528" : "#F7F7FA");
        _paper.Opacity = SurfaceOpacity(settings.WidgetUseGlobalOpacity, AppearanceService.GlobalOpacity, settings.WidgetOpacityOverride);
        // Previews get a filled paper background; live widgets stay transparent.
        _surface.Background = ClearGlassService.Background(_preview ? new SolidColorBrush(ColorOf(dark ? "#252528" : "#F7F7FA")) : Brushes.Transparent);
        _surface.BorderBrush = Brushes.Transparent;
        _surface.BorderThickness = new Thickness(0);
    }

    private void Tick(object? sender, EventArgs e)
    {
        // Example: _lastDate Jan 31 with _month Jan 1 becomes Feb 1 on Feb 1. If the user had
        // moved to Mar 1, _month stays.
        if (DateTime.Today != _lastDate)
        {
            if (_month.Year == _lastDate.Year && _month.Month == _lastDate.Month) _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _lastDate = DateTime.Today;
            _waterRolloverBlocked = false;
            Render();
        }
        // A stored WaterDate other than today means a new day: intake is zeroed through a quiet
        // Change, so a failure shows no dialog and only sets the block flag.
        if (_instance.Type == "water" && _readable && !_preview && !_waterRolloverBlocked)
        {
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (_document.WaterDate != today && !Change(d => { d.WaterDate = today; d.WaterIntake = 0; }, true))
            {
                _waterRolloverBlocked = true;
            }
        }
        if (_instance.Type == "clock") UpdateClocks();
    }
    /// <summary>
    /// Applies a new size preset from the host, clamped to 0..2, and rebuilds for the new layout.
    /// </summary>
    public void OnSizeChanged(int preset) { _preset = Math.Clamp(preset, 0, 2); Render(); }
    private void Render()
    {
        if (_disposed) return;
        // Monochrome forces true, Color forces false, and Auto keeps whatever
        // UpdateMonochromeState last decided.
        _monochrome = _document.Style == "Monochrome" || (_document.Style == "Auto" && _monochrome);
        // Every call replaces the whole child; an unknown Type shows a placeholder text.
        ApplyAppearance(); _surface.Child = _instance.Type switch
        {
            "weather" => Weather(), "calendar" => Calendar(), "todo" => Reminders(), "clock" => Clock(), "battery" => Battery(), "water" => Water(), "quote" => Quote(), "countdown" => Countdown(), "note" => StickyNote(), _ => Text("组件不可用", 14)
        };
        // Unreadable payloads get a tooltip saying the original is kept and will not be
        // overwritten.
        ToolTip = _readable ? "右键：组件设置、外观与尺寸；按住非按钮区域可直接拖动" : "旧配置无法读取，原文已保留。请备份设置后修复，当前不会覆盖数据。";
    }
    /// <summary>
    /// The StableGlassInk role is chosen by brush identity. Null, _ink and _white get the theme
    /// role, _secondary the secondary role, and any other brush, such as _accent, the semantic
    /// role.
    /// </summary>
    private TextBlock Text(string value, double size = 13, Brush? brush = null, bool bold = false)
    {
        var block = new TextBlock { Text = value, FontSize = size, Foreground = brush ?? _ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (brush is null || ReferenceEquals(brush, _ink) || ReferenceEquals(brush, _white))
            StableGlassInk.SetThemeRole(block);
        else if (ReferenceEquals(brush, _secondary))
            StableGlassInk.SetThemeRole(block, secondary: true);
        else
            StableGlassInk.SetSemanticRole(block);
        return block;
    }
    private TextBlock Center(string value, double size = 13, Brush? brush = null)
    {
        var block = Text(value, size, brush);
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        return block;
    }
    /// <summary>
    /// A negative size makes a star row, zero an auto row, and a positive value a fixed row; e.g.
    /// Rows(36, 20, -1, 48) gives three fixed rows around one row that takes the leftover height.
    /// </summary>
    private static Grid Rows(params double[] sizes)
    {
        var grid = new Grid();
        foreach (var s in sizes) grid.RowDefinitions.Add(new RowDefinition { Height = s < 0 ? new GridLength(1, GridUnitType.Star) : s == 0 ? GridLength.Auto : new GridLength(s) });
        return grid;
    }
    private static void Put(Grid grid, UIElement item, int row = 0, int column = 0) { Grid.SetRow(item, row); Grid.SetColumn(item, column); grid.Children.Add(item); }
    internal static Button ActionButton(object content, string name, Action action)
    {
        // 无感动效：按下/悬停唯一允许的"变化"是极微异色底（Windows 系统按钮语法，几何仍恒定）。
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.Name = "Chrome";
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // A transparent one-pixel border is always there, so the focus border changes only color,
        // never layout.
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.DodgerBlue, "Chrome"));
        template.Triggers.Add(focus);
        var press = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        press.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)), "Chrome"));
        template.Triggers.Add(press);
        var button = new Button { Content = content, MinWidth = 28, MinHeight = 28, Padding = new Thickness(0), Background = ClearGlassService.Background(Brushes.Transparent), Template = template, Cursor = Cursors.Hand, ToolTip = name };
        AutomationProperties.SetName(button, name);
        // Marking Click handled keeps it from bubbling to ancestor Click handlers.
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }
    /// <summary>
    /// TryChange applies the edit and hands the new JSON to the callback. The callback writes it to
    /// the instance and saves the settings, putting the previous payload back if the save fails so
    /// memory matches what is on disk. Only on success is _document replaced and the widget
    /// rebuilt; quiet suppresses the warning dialog.
    /// </summary>
    private bool Change(Action<WidgetDocument> change, bool quiet = false)
    {
        if (_preview || !_readable) return false;
        string? saveError = null;
        if (!WidgetDocument.TryChange(_document, change, json =>
        {
            var previous = _instance.Payload;
            _instance.Payload = json;
            AppearanceService.SyncToSettings();
            if (SettingsService.TrySave(App.CurrentApp.Settings, out saveError)) return true;
            _instance.Payload = previous;
            return false;
        }, out var updated))
        {
            if (!quiet) MessageBox.Show("保存失败：" + (string.IsNullOrWhiteSpace(saveError) ? "未知错误" : saveError) + "\n旧数据及当前输入已保留。如反复出现，请检查 %APPDATA%\\FenriNor 目录权限。", "FenriNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        _document = updated;
        Render();
        return true;
    }
    /// <summary>
    /// Type-specific entries come first, then a style submenu that is disabled for unreadable
    /// payloads and checks the current style, then a trailing separator.
    /// </summary>
    public void AddMenuItems(ContextMenu menu)
    {
        void Add(string header, Action action)
        {
            var entry = new MenuItem { Header = header };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        if (_instance.Type == "todo") Add("管理待办事项…", OpenReminders);
        if (_instance.Type == "countdown") Add("管理倒数日…", OpenCountdownEditor);
        if (_instance.Type == "note") Add("编辑便签内容…", OpenStickyNoteEditor);
        if (_instance.Type == "calendar") Add("管理日程时间线…", OpenCalendar);
        if (_instance.Type == "weather")
        {
            Add("天气城市设置…", () => App.CurrentApp.OpenWorkbenchSettings("general"));
            Add("刷新天气", () => App.CurrentApp.Weather.RefreshAsync());
        }
        if (_instance.Type == "water")
        {
            Add("喝水 +100ml", () => Change(d => { d.WaterIntake += 100; d.WaterDate = DateTime.Today.ToString("yyyy-MM-dd"); }));
            Add("重置今日饮水", () => Change(d => { d.WaterIntake = 0; d.WaterDate = DateTime.Today.ToString("yyyy-MM-dd"); }));
            // Uses the same 500 ml floor as Water(), so the widget then shows 100%.
            Add("设为已达成目标", () => Change(d => { d.WaterIntake = Math.Max(500, d.WaterGoal); d.WaterDate = DateTime.Today.ToString("yyyy-MM-dd"); }));
        }
        if (_instance.Type == "quote")
        {
            Add("联网更新每日一句", () => DailyQuoteService.Instance.RefreshAsync(force: true));
        }
        var style = new MenuItem { Header = "组件外观", IsEnabled = _readable };
        foreach (var pair in new[] { ("Color", "全彩"), ("Monochrome", "单色"), ("Auto", "自动（其他应用前台时单色）") })
        {
            var value = pair.Item1; var item = new MenuItem { Header = pair.Item2, IsChecked = _document.Style == value };
            // value is copied per loop pass so each menu item's lambda sets its own style.
            item.Click += (_, _) => Change(d => d.Style = value); style.Items.Add(item);
        }
        menu.Items.Add(style);
        menu.Items.Add(new Separator());
    }
    /// <summary>
    /// Repeated calls do nothing. It undoes the constructor's and Loaded's subscriptions, including
    /// the shared hook, and closes any open editor.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop(); _timer.Tick -= Tick;
        Loaded -= LoadedWidget; Unloaded -= UnloadedWidget;
        _editor?.Close();
        if (_fgSubscribed) { _fgSubscribed = false; UnsubscribeForeground(OnForegroundChanged); }
        if (!_preview)
        {
            AppearanceService.Changed -= AppearanceChanged;
            ThemeService.ThemeChanged -= AppearanceChanged;
            if (_instance.Type == "weather") App.CurrentApp.Weather.Updated -= DataChanged;
            if (_instance.Type == "battery") App.CurrentApp.SystemInfo.Updated -= DataChanged;
            if (_instance.Type == "quote") DailyQuoteService.Instance.Updated -= DataChanged;
        }
    }
    /// <summary>
    /// There are four rows: header, remaining text, a star-sized progress bar and a bottom row with
    /// the percentage and quick-add button. The goal is floored at 500. Example: intake 750 and
    /// goal 2000 give 1250 remaining and Math.Round(37.5) = 38%. Intake 2500 is clamped to 100% and
    /// shows the goal-reached text.
    /// </summary>
    private UIElement Water()
    {
        var stack = Rows(Small ? 36 : 40, Small ? 20 : 22, -1, Small ? 48 : 52);
        stack.Margin = new Thickness(16, 14, 16, 12);
        var intake = _document.WaterIntake;
        var goal = Math.Max(500, _document.WaterGoal);
        var remaining = Math.Max(0, goal - intake);
        var percent = Math.Clamp((int)Math.Round(intake * 100.0 / goal), 0, 100);
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(new TextBlock { Text = "🥛", FontSize = Small ? 18 : 22, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(new TextBlock { Text = $"{intake:N0}ml", FontSize = Small ? 24 : 28, FontWeight = FontWeights.Bold, Foreground = _white, VerticalAlignment = VerticalAlignment.Center });
        Put(stack, header, 0, 0);
        Put(stack, new TextBlock { Text = remaining > 0 ? $"剩余 {remaining:N0}ml" : "今日目标已达成 🎉", FontSize = Small ? 12 : 13, Foreground = _secondary, VerticalAlignment = VerticalAlignment.Top }, 1, 0);
        var progressContainer = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
        var bg = new Border { Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x35, 255, 255, 255))), CornerRadius = new CornerRadius(3) };
        progressContainer.Children.Add(bg);
        var fillBar = new Border { Background = ClearGlassService.Background(Brushes.White), CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
        // ActualWidth is 0 while the tree is being built, so the fill width is set once the
        // container has a size, using the percent captured here.
        progressContainer.SizeChanged += (_, _) => { fillBar.Width = Math.Max(0, progressContainer.ActualWidth * (percent / 100.0)); };
        progressContainer.Children.Add(fillBar);
        Put(stack, progressContainer, 2, 0);
        var bottomRow = new Grid { VerticalAlignment = VerticalAlignment.Center };
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition());
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var percentText = new TextBlock { Text = $"{percent}%", FontSize = Small ? 32 : 36, FontWeight = FontWeights.Bold, Foreground = _white, VerticalAlignment = VerticalAlignment.Center };
        bottomRow.Children.Add(percentText);
        var quickAddBtn = new Border { Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x38, 255, 255, 255))), CornerRadius = new CornerRadius(16), Padding = new Thickness(10, 6, 10, 6), Cursor = Cursors.Hand, ToolTip = "点击增加 100ml 饮水" };
        var bp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        bp.Children.Add(new TextBlock { Text = "🥛", FontSize = 12, Margin = new Thickness(0, 0, 4, 0) });
        bp.Children.Add(new TextBlock { Text = "100ml", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = _white });
        quickAddBtn.Child = bp;
        // The border is wrapped in ActionButton so the click does not bubble; Change then rebuilds
        // the widget with the new totals.
        var quickBtn = ActionButton(quickAddBtn, "喝水 +100ml", () => Change(d => { d.WaterIntake += 100; d.WaterDate = DateTime.Today.ToString("yyyy-MM-dd"); }));
        Grid.SetColumn(quickBtn, 1);
        bottomRow.Children.Add(quickBtn);
        Put(stack, bottomRow, 3, 0);
        stack.ToolTip = $"今日目标：{goal}ml，已饮水：{intake}ml；右键重置或调整目标";
        return stack;
    }
}
