// 赛博驾驶舱 2.3 — CPU/RAM "非常清楚"：
//   ①【状态抬头】CPU / RAM 独立数字卡片 + CPU 调度徽章
//   ②【实时波形】CPU（主色）+ RAM（副色）双折线 + 半透明面积，描述历史
//   ③【➖/➕ 可拉伸】small 纯数字 · medium 双折线细切 · large 下追加 TOP 后台进程
//   ④【赛博优化按钮】发光胶囊：内存与缓存整理
//   ⑤【状态细节】自动清理开关 / 阈值 / 历史会话保持在配置底抽屉（⚙）
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Hardware;

namespace SydaFen.Views.Widgets;

/// <summary>
/// A WPF widget that shows live CPU and RAM usage as two stat cards and a 60-sample dual line
/// chart, and exposes the CPU scheduler, memory optimizer and cache cleaner from the app. Every
/// service event handler marshals itself onto the UI thread before touching controls. Events are
/// attached in the constructor, detached by Dispose on Unloaded and re-attached on Loaded, with
/// _eventsAttached preventing a double subscription.
/// </summary>
public sealed class SystemMonitorWidget : UserControl, IDisposable, IWidgetSizeAware
{
    // —— 深空暗夜"无框驾驶舱"色彩系统 ——
    
    private static bool IsGlassDarkOrLiquid => ThemeService.IsDark || ClearGlassService.MaterialStyle == "liquid";
    /// <summary>
    /// These color properties are evaluated on every access rather than cached, so a theme or
    /// material change is picked up the next time a brush is built; dark or "liquid" styles get the
    /// bright variants, light styles get darker ones that stay readable.
    /// </summary>
    private static Color CpuCyan => IsGlassDarkOrLiquid ? Color.FromRgb(0x00, 0xF5, 0xFF) : Color.FromRgb(0x00, 0x5A, 0x70);
    private static Color RamEmerald => IsGlassDarkOrLiquid ? Color.FromRgb(0x00, 0xFF, 0x9D) : Color.FromRgb(0x00, 0x69, 0x41);
    private static Color TurboAmber => IsGlassDarkOrLiquid ? Color.FromRgb(0xFF, 0xB8, 0x00) : Color.FromRgb(0x7D, 0x44, 0x00);          // 极速模式 / 高负载警示态

    private static readonly Color GridLineColor = Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF);   // 12% 白极细网格线
    /// <summary>
    /// Each read returns a new frozen brush from the current accent color, so RefreshReadability
    /// can reassign strokes after a theme change and get the updated palette.
    /// </summary>
    private static Brush CpuBrush => Freeze(CpuCyan);                                              // 主色 · CPU 线/面 ＋ HUD 圆点
    private static Brush RamBrush => Freeze(RamEmerald);                                              // 副色 · RAM 线/面
    private static Brush TurboBrush => Freeze(TurboAmber);                                              // 极速模式 / 高负载警示态
    /// <summary>
    /// Text brushes pick between a fixed light ink for dark/liquid styles, the stable glass ink
    /// when ClearGlassService reports stable light content, and otherwise a readability-adjusted
    /// theme brush.
    /// </summary>
    private static Brush DimTextBrush => IsGlassDarkOrLiquid ? Freeze(Color.FromArgb(0xDD, 191, 212, 234)) : ClearGlassService.StableLightContent ? StableGlassInk.Secondary : GlassReadability.InkBrush(ThemeService.TextSecondary, ThemeService.IsDark);
    private static Brush PrimaryInk => IsGlassDarkOrLiquid ? Brushes.White : ClearGlassService.StableLightContent ? StableGlassInk.Primary : GlassReadability.InkBrush(ThemeService.TextPrimary, ThemeService.IsDark);

    private static readonly Brush SubtleBorderBrush = Freeze(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// Rolling sample buffers for the chart, oldest first; OnSystemInfoUpdated trims each to
    /// History entries. The two can differ in length because CPU samples are only recorded while
    /// the CPU reading is available.
    /// </summary>
    private readonly Queue<double> _cpuHist = new();
    private readonly Queue<double> _ramHist = new();
    /// <summary>
    /// Maximum samples kept per series and also the fixed number of x slots across the chart width
    /// (History - 1 gaps), so a partly filled buffer draws only on the left part of the canvas.
    /// </summary>
    private const int History = 60;
    
    // 圆角无框卡片状态的组件
    private readonly Canvas _plotCanvas;
    /// <summary>
    /// Two dashed horizontal guides that Redraw places at one third and two thirds of the canvas
    /// height.
    /// </summary>
    private readonly Line _gridLine1, _gridLine2;
    private readonly Polygon _cpuArea;
    private readonly Polygon _ramArea;
    private readonly Polyline _cpuLine;
    private readonly Polyline _ramLine;
    private readonly TextBlock _hudDot, _hudTitle;
    private readonly TextBlock _hudTopDetail;
    private readonly Border _cpuSchedulerBadge;
    private readonly TextBlock _cpuSchedulerBadgeText;
    private readonly Grid _statCardsGrid;
    private readonly Border _cpuCardBorder, _ramCardBorder;
    private readonly TextBlock _cpuDigitText, _ramDigitText;
    private readonly TextBlock _cpuSubText, _ramSubText;
    private readonly DockPanel _bottomBar;
    private readonly StackPanel _schedulerPillGroup;
    private readonly Button _btnSmart, _btnTurbo, _btnEco;
    private readonly Button _optimizeBtn;
    private readonly Button _gearBtn;
    private readonly StackPanel _configDrawer;
    private readonly CheckBox _emergencyStopCheck;
    private readonly CheckBox _cacheAutoCheck;
    private readonly CheckBox _autoCleanCheck;
    private readonly Slider _thresholdSlider;
    private readonly TextBlock _thresholdValue;
    private readonly TextBlock _statusDetailText;
    private readonly TextBlock _cpuBoostInfoText;
    private readonly StackPanel _largeProcessList;
    private readonly DispatcherTimer _resetBtnTimer;
    private DispatcherTimer? _saveTimer;

    /// <summary>
    /// Clamped size preset driving which rows and texts are visible; also read by the label-reset
    /// timer and the async process-list refresh.
    /// </summary>
    private int _currentPreset = 1; // 0 small, 1 medium, 2 large
    /// <summary>
    /// Tracks whether BeginManualObservation is currently active so Begin/End calls on the memory
    /// optimizer stay paired.
    /// </summary>
    private bool _observingMemory;
    /// <summary>
    /// Set by AttachEvents and cleared by Dispose; Loaded checks it so the service events are not
    /// subscribed twice after the constructor already attached them.
    /// </summary>
    private bool _eventsAttached;

    /// <summary>
    /// Builds the whole visual tree in code as a six-row grid, wires the controls to the app
    /// services, then applies the saved size preset and pulls the first scheduler and sample
    /// readings so nothing starts blank.
    /// </summary>
    public SystemMonitorWidget(WidgetInstance instance)
    {
        // ——— 主容器：圆角无框驾驶舱 ———
        var panel = new Grid { Margin = new Thickness(10, 8, 10, 8) };
        // Only the chart row is star-sized, so it absorbs whatever height the auto-sized header,
        // cards, process list, bottom bar and drawer leave over.
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row0: HUD 标题头
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row1: 独立数字圆角卡片
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // row2: 双折线图表
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row3: TOP 进程清单
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row4: 底部状态与操控栏
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row5: 配置底抽屉

        // ———— row0: 监视器 HUD 标题头 + 路线徽章 ————
        var headDock = new DockPanel { Margin = new Thickness(2, 0, 2, 4) };
        // hudLeft is added first without a dock, so DockPanel puts it on the left; the badge and
        // core count are docked right after it.
        var hudLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _hudDot = new TextBlock
        {
            Text = "●", FontSize = 9, Foreground = CpuBrush, // 青色心跳灯
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
        };
        _hudTitle = new TextBlock
        {
            Text = "SYS // TELEMETRY", FontSize = 10, FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas, Cascadia Code, Segoe UI Variable Display, sans-serif"),
            VerticalAlignment = VerticalAlignment.Center
        };
        _hudTitle.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        hudLeft.Children.Add(_hudDot);
        hudLeft.Children.Add(_hudTitle);
        headDock.Children.Add(hudLeft);

        // 调度器控制台徽章
        _cpuSchedulerBadge = new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = ClearGlassService.Background(Freeze(Color.FromArgb(0x28, 0x00, 0xF5, 0xFF)), "SystemMonitorWidget:Background:Freeze(Color.FromArgb(0x28, 0x00, 0xF5, 0xFF))"),
            BorderBrush = Freeze(Color.FromArgb(0x40, 0x00, 0xF5, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 2, 7, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "点击快速轮换 CPU 调度策略（智能 -> 极速 -> 节能 -> 默认）"
        };
        // The badge is a Border, not a Button, so it reacts to MouseLeftButtonUp rather than
        // Click.
        _cpuSchedulerBadge.MouseLeftButtonUp += OnBadgeCycleMode;
        _cpuSchedulerBadgeText = new TextBlock
        {
            Text = "⚡ 智能调度", FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = CpuBrush, VerticalAlignment = VerticalAlignment.Center
        };
        _cpuSchedulerBadge.Child = _cpuSchedulerBadgeText;
        // Right-docked children fill inward from the right edge in add order: the badge sits at
        // the far right and the core count is placed just left of it.
        DockPanel.SetDock(_cpuSchedulerBadge, Dock.Right);
        headDock.Children.Add(_cpuSchedulerBadge);

        // The logical processor count is read once here and never refreshed; it is hidden in the
        // small preset.
        _hudTopDetail = new TextBlock
        {
            Text = $"{Environment.ProcessorCount} Cores",
            FontSize = 10, Foreground = DimTextBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(_hudTopDetail, Dock.Right);
        headDock.Children.Add(_hudTopDetail);
        Grid.SetRow(headDock, 0);
        panel.Children.Add(headDock);

        // ———— row1: CPU / RAM 独立数字圆角卡片 ————
        _statCardsGrid = new Grid { Margin = new Thickness(0, 2, 0, 4) };
        _statCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // An 8-pixel fixed spacer column separates the two equal star-width cards.
        _statCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _statCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // MakeStatCard hands back the digit and sub-line TextBlocks through out parameters so
        // later updates can write them directly without searching the card tree.
        _cpuCardBorder = MakeStatCard(out _cpuDigitText, out _cpuSubText, 
            "CPU", CpuCyan, "⚡ 正在加速前台");
        Grid.SetColumn(_cpuCardBorder, 0);
        _statCardsGrid.Children.Add(_cpuCardBorder);

        _ramCardBorder = MakeStatCard(out _ramDigitText, out _ramSubText, 
            "RAM", RamEmerald, "已用计算中…");
        Grid.SetColumn(_ramCardBorder, 2);
        _statCardsGrid.Children.Add(_ramCardBorder);

        Grid.SetRow(_statCardsGrid, 1);
        panel.Children.Add(_statCardsGrid);

        // ———— row2: 实时波形图表（CPU 主色 + RAM 副色 双折线 + 半透明面积）————
        _plotCanvas = new Canvas { ClipToBounds = true, MinHeight = 36 };

        // Both grid lines share the same dashed stroke; their coordinates are left unset until
        // Redraw knows the canvas size.
        _gridLine1 = new Line
        {
            Stroke = Freeze(GridLineColor), StrokeThickness = 0.8,
            StrokeDashArray = new DoubleCollection { 2, 4 }
        };
        _gridLine2 = new Line
        {
            Stroke = Freeze(GridLineColor), StrokeThickness = 0.8,
            StrokeDashArray = new DoubleCollection { 2, 4 }
        };
        _plotCanvas.Children.Add(_gridLine1);
        _plotCanvas.Children.Add(_gridLine2);

        // Area polygons use a vertical fade from CreateAreaBrush so the filled region under each
        // line gets lighter toward the bottom.
        _cpuArea = new Polygon { Fill = CreateAreaBrush(CpuCyan) };
        _ramArea = new Polygon { Fill = CreateAreaBrush(RamEmerald) };
        // Canvas children render in add order, so RAM fill goes first, then CPU fill, then both
        // lines, which keeps both strokes above both fills and CPU above RAM.
        _plotCanvas.Children.Add(_ramArea);
        _plotCanvas.Children.Add(_cpuArea);

        // Round joins and caps keep the sharp corners between sample points from spiking at small
        // sizes.
        _ramLine = new Polyline { Stroke = RamBrush, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        _cpuLine = new Polyline { Stroke = CpuBrush, StrokeThickness = 2.0, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        _plotCanvas.Children.Add(_ramLine);
        _plotCanvas.Children.Add(_cpuLine);

        // Redraw depends on ActualWidth/ActualHeight, so every resize of the canvas recomputes all
        // point positions.
        _plotCanvas.SizeChanged += (_, _) => Redraw();
        Grid.SetRow(_plotCanvas, 2);
        panel.Children.Add(_plotCanvas);

        // ———— row3: TOP 后台占用（large preset 专属）————
        _largeProcessList = new StackPanel { Margin = new Thickness(0, 6, 0, 6), Visibility = Visibility.Collapsed };
        // The process list is collapsed by default; ApplySize makes it visible only in the large
        // preset.
        Grid.SetRow(_largeProcessList, 3);
        panel.Children.Add(_largeProcessList);

        // ———— row4: 底部赛博优化按钮 & CPU 调度策略胶囊（均为圆角发光胶囊）————
        _bottomBar = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = true };

        // The gear is docked right first so it is the outermost right element, with the optimize
        // button placed to its left.
        _gearBtn = MakeCyberPill("⚙", Freeze(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)), 24); // 齿轮胶囊底 16% 白
        _gearBtn.Click += OnGearClick;
        _gearBtn.ToolTip = "展开/收起 监控与调度设置抽屉";
        DockPanel.SetDock(_gearBtn, Dock.Right);
        _bottomBar.Children.Add(_gearBtn);

        // The 78 minimum width matches the medium/large label; ApplySize drops it to 28 when the
        // label becomes a single symbol in the small preset.
        _optimizeBtn = MakeCyberPill("内存与缓存", Freeze(Color.FromArgb(0x38, 0x00, 0xF5, 0xFF)), 78);
        _optimizeBtn.Margin = new Thickness(0, 0, 6, 0);
        _optimizeBtn.Click += OnOptimizeClick;
        _optimizeBtn.ToolTip = "智能平滑裁剪大内存吃紧进程，受护栏保护地整理长期空闲后台工作集；可能重新载入，不清空系统缓存";
        DockPanel.SetDock(_optimizeBtn, Dock.Right);
        _bottomBar.Children.Add(_optimizeBtn);

        // CPU 调度策略胶囊（发光胶囊文字胶囊分段选择器）
        _schedulerPillGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each segment pill calls SetCpuMode with its mode, which also updates settings, refreshes
        // the display and schedules a save.
        _btnSmart = MakeSegmentPill("⚡智能", () => SetCpuMode(CpuScheduleMode.Smart));
        _btnTurbo = MakeSegmentPill("🚀极速", () => SetCpuMode(CpuScheduleMode.Turbo));
        _btnEco = MakeSegmentPill("🍃节能", () => SetCpuMode(CpuScheduleMode.Eco));
        _schedulerPillGroup.Children.Add(_btnSmart);
        _schedulerPillGroup.Children.Add(_btnTurbo);
        _schedulerPillGroup.Children.Add(_btnEco);
        // Added last with LastChildFill on, so the pill group takes the remaining width to the
        // left of the two right-docked buttons.
        _bottomBar.Children.Add(_schedulerPillGroup);
        Grid.SetRow(_bottomBar, 4);
        panel.Children.Add(_bottomBar);

        // ———— row5: 底部配置底抽屉（调度 / 内存 / 清理）————
        _configDrawer = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        // The drawer content sits inside a rounded border; the drawer itself is toggled by the
        // gear and also forced open when an optimize run frees nothing or fails.
        var drawerBox = new Border
        {
            Background = ClearGlassService.Background(Freeze(Color.FromArgb(0x18, 0x00, 0xF5, 0xFF)), "SystemMonitorWidget:drawerBox"),
            CornerRadius = new CornerRadius(10),
            BorderBrush = SubtleBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 8, 10, 8)
        };
        var drawerStack = new StackPanel();

        var drawerTitle = new TextBlock
        {
            Text = "调度与内存引擎控制台",
            FontSize = 11, FontWeight = FontWeights.Bold, Foreground = CpuBrush, // 青色控制台标题
            Margin = new Thickness(0, 0, 0, 4)
        };
        drawerStack.Children.Add(drawerTitle);

        // IsChecked is set in the initializer before the Checked/Unchecked handlers are attached,
        // so restoring the saved state does not run the emergency stop at startup.
        _emergencyStopCheck = new CheckBox
        {
            Content = "🛑 应急停止全部系统干预（调度 Off + 清理关 + 限频停）",
            FontSize = 10.5,
            Foreground = Freeze(Color.FromArgb(0xFF, 0xFF, 0x8A, 0x65)),
            Margin = new Thickness(0, 2, 0, 6),
            FontWeight = FontWeights.Bold,
            IsChecked = IsInterventionsStopped()
        };
        // Both Checked and Unchecked go to one handler, which branches on IsChecked.
        _emergencyStopCheck.Checked += OnEmergencyStopToggled;
        _emergencyStopCheck.Unchecked += OnEmergencyStopToggled;
        drawerStack.Children.Add(_emergencyStopCheck);

        _cpuBoostInfoText = new TextBlock
        {
            Text = "⚡ 前台提权：已激活 · 正在保障游戏与应用优先执行",
            FontSize = 10, Foreground = DimTextBrush,
            Margin = new Thickness(0, 2, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };
        drawerStack.Children.Add(_cpuBoostInfoText);

        // Initial state comes from settings before handlers attach, so opening the widget does not
        // push SetAutoClean or trigger a save.
        _autoCleanCheck = new CheckBox
        {
            Content = "真实压力持续时整理长期空闲后台（保守模式）",
            FontSize = 10.5, Foreground = PrimaryInk,
            Margin = new Thickness(0, 2, 0, 4),
            IsChecked = App.CurrentApp.Settings.MemoryAutoCleanEnabled
        };
        _autoCleanCheck.Checked += OnAutoToggled;
        _autoCleanCheck.Unchecked += OnAutoToggled;
        drawerStack.Children.Add(_autoCleanCheck);

        // Attaching the handlers after setting IsChecked also keeps the consent dialog in
        // OnCacheAutoToggled from appearing on load.
        _cacheAutoCheck = new CheckBox
        {
            Content = "自动清理安全临时文件（7 天前 .tmp/.temp，每 4 小时）",
            FontSize = 10.5, Foreground = PrimaryInk,
            IsChecked = App.CurrentApp.Settings.CacheAutoCleanEnabled,
            Margin = new Thickness(0, 4, 0, 4)
        };
        _cacheAutoCheck.Checked += OnCacheAutoToggled;
        _cacheAutoCheck.Unchecked += OnCacheAutoToggled;
        drawerStack.Children.Add(_cacheAutoCheck);

        var thresholdGrid = new Grid { Margin = new Thickness(0, 2, 0, 4) };
        thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        thresholdGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var thresholdLabel = new TextBlock
        {
            Text = "阈值", FontSize = 10, Foreground = DimTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(thresholdLabel, 0);
        thresholdGrid.Children.Add(thresholdLabel);
        // The saved threshold is clamped into the slider range before display, for example a
        // stored 60 shows as 70 and a stored 99 shows as 95.
        _thresholdSlider = new Slider
        {
            Minimum = 70, Maximum = 95, SmallChange = 1, LargeChange = 5,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Value = Math.Clamp(App.CurrentApp.Settings.MemoryAutoCleanThreshold, 70, 95)
        };
        // ValueChanged is subscribed after the initial Value is set, so loading the saved
        // threshold does not write settings or start a save.
        _thresholdSlider.ValueChanged += OnThresholdChanged;
        Grid.SetColumn(_thresholdSlider, 1);
        thresholdGrid.Children.Add(_thresholdSlider);
        // The initial label includes the recommended-value hint; OnThresholdChanged replaces it
        // with the bare percentage once the slider moves.
        _thresholdValue = new TextBlock
        {
            Text = $"{(int)_thresholdSlider.Value}%（推荐 85%）", FontSize = 9.5,
            FontWeight = FontWeights.Bold, Foreground = RamBrush, MinWidth = 52,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_thresholdValue, 2);
        thresholdGrid.Children.Add(_thresholdValue);
        drawerStack.Children.Add(thresholdGrid);

        var historyBtn = new Button
        {
            Content = "📜 清理历史（最近 10 次）",
            FontSize = 10,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 2, 0, 4),
            Background = ClearGlassService.Background(Brushes.Transparent, "SystemMonitorWidget:Background:Brushes.Transparent"),
            BorderBrush = Freeze(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)),
            Foreground = DimTextBrush
        };
        historyBtn.Click += OnHistoryClick;
        drawerStack.Children.Add(historyBtn);

        _statusDetailText = new TextBlock
        {
            FontSize = 9.5, Foreground = DimTextBrush,
            Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        drawerStack.Children.Add(_statusDetailText);

        var safetyText = new TextBlock
        {
            Text = "✓ 已启用安全避让：统一受保护名单（反作弊/虚拟化/音频宿主）、启动 8 分钟静默期、电池<20%/全屏/磁盘忙跳过、浏览器/前台/受保护进程不裁剪、自动每轮最多 8 个，危急压力最多 12 个；手动最多 8 个，按真实压力设定驻留整理预算；不清空系统缓存。",
            FontSize = 9, Foreground = Freeze(Color.FromArgb(0x80, 0x30, 0xD1, 0x58)), // 半透明信任绿
            Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        drawerStack.Children.Add(safetyText);

        drawerBox.Child = drawerStack;
        _configDrawer.Children.Add(drawerBox);

        Grid.SetRow(_configDrawer, 5);
        panel.Children.Add(_configDrawer);

        Content = panel;
        // Restores the optimize button's idle label three seconds after a manual run so the result
        // text is only shown briefly.
        _resetBtnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // Stops itself on the first tick so it acts as a one-shot; the label depends on the preset
        // at tick time, so a resize during the wait is respected.
        _resetBtnTimer.Tick += (_, _) =>
        {
            _resetBtnTimer.Stop();
            _optimizeBtn.Content = _currentPreset == 0 ? "⚡" : "内存与缓存";
        };
        // These service events are detached in Dispose, and Dispose runs on Unloaded; Loaded
        // attaches them again.
        AttachEvents();
        // Runs on first load and on every reload after Unloaded; re-attaches events only when
        // Dispose cleared the flag, syncs memory observation to visibility and reapplies
        // readability.
        Loaded += (_, _) =>
        {
            // Without this guard the constructor's AttachEvents plus the first Loaded would
            // subscribe every handler twice.
            if (!_eventsAttached) AttachEvents();
            SetMemoryObservation(IsVisible);
            RefreshReadability();
        };
        // Memory observation follows visibility so a hidden widget ends its manual observation and
        // a shown one begins it again.
        IsVisibleChanged += (_, _) => SetMemoryObservation(IsVisible);
        // Unloaded disposes, which detaches all service events and stops both timers; Loaded can
        // later reverse the event part.
        Unloaded += (_, _) => Dispose();
        // Sizing is applied before the first data pass so the sub texts, pill group and process
        // list are already shown or hidden correctly.
        ApplySize(instance.SizePreset);
        RefreshCpuSchedulerDisplay();
        // Called directly once to seed the first sample and fill the digits instead of showing
        // "--%" until the next service update.
        OnSystemInfoUpdated();
    }

    /// <summary>
    /// Subscribes to the system sampler, memory optimizer, CPU scheduler and theme events; Dispose
    /// removes each of the same subscriptions.
    /// </summary>
    private void AttachEvents()
    {
        // Set before subscribing so the Loaded check sees the attached state even if a handler
        // fires during attachment.
        _eventsAttached = true;
        App.CurrentApp.SystemInfo.Updated += OnSystemInfoUpdated;
        App.CurrentApp.MemoryOptimizer.Optimized += OnMemoryOptimized;
        App.CurrentApp.CpuScheduler.ModeChanged += RefreshCpuSchedulerDisplay;
        App.CurrentApp.CpuScheduler.ForegroundChanged += RefreshCpuSchedulerDisplay;
        ThemeService.ThemeChanged += RefreshReadability;
    }

    // ——— 状态抬头标题卡 · 工厂（label · 登场色｜大数字 18px 粗体｜底部常驻一行次要信息）———
    private static Border MakeStatCard(out TextBlock digitText, out TextBlock subText, string label, Color themeColor, string initialSub)
    {
        // The card fill and border are the accent color at low alpha (0x18 fill, 0x35 border), so
        // each card is tinted by its metric's color.
        var card = new Border
        {
            Background = ClearGlassService.Background(Freeze(Color.FromArgb(0x18, themeColor.R, themeColor.G, themeColor.B)), "MakeStatCard:Background:Freeze(Color.FromArgb(0x18, themeColor.R, themeColor.G, themeColor.B))"),
            BorderBrush = Freeze(Color.FromArgb(0x35, themeColor.R, themeColor.G, themeColor.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 4, 8, 4)
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // 顶部：标题 + 数字
        var topRow = new DockPanel();
        var cardLabel = new TextBlock
        {
            Text = label, FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = Freeze(themeColor),
            VerticalAlignment = VerticalAlignment.Center
        };
        topRow.Children.Add(cardLabel);

        // Starts as a placeholder percentage that OnSystemInfoUpdated overwrites on the first
        // sample.
        digitText = new TextBlock
        {
            Text = "--%",
            FontSize = 18, FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI Variable Display, Bahnschrift, DIN Alternate, Segoe UI, sans-serif"),
            Foreground = PrimaryInk,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // digitText is the last child of a DockPanel with LastChildFill on, so it takes the
        // remaining width and its right alignment pushes the number against the card edge.
        DockPanel.SetDock(digitText, Dock.Right);
        topRow.Children.Add(digitText);

        Grid.SetRow(topRow, 0);
        grid.Children.Add(topRow);

        // 底部：次要状态行
        subText = new TextBlock
        {
            Text = initialSub,
            FontSize = 9.5, Foreground = DimTextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetRow(subText, 1);
        grid.Children.Add(subText);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Builds a top-to-bottom fade of the given color: alpha 0x30 at the line, 0x06 at 75% down,
    /// fully transparent at the bottom.
    /// </summary>
    private static Brush CreateAreaBrush(Color c)
    {
        // Start (0,0) and end (0,1) are relative to the polygon's bounding box, so the fade always
        // spans the filled shape's own height.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        brush.GradientStops = new GradientStopCollection(new List<GradientStop>
        {
            new(Color.FromArgb(0x30, c.R, c.G, c.B), 0.0),
            new(Color.FromArgb(0x06, c.R, c.G, c.B), 0.75),
            new(Color.FromArgb(0x00, c.R, c.G, c.B), 1.0),
        });
        return brush;
    }

    // —— 发光胶囊按钮工厂 ——
    private static Button MakeCyberPill(string text, Brush bg, double minWidth)
    {
        // Focusable is off so clicking a pill does not steal keyboard focus from the host.
        var b = new Button
        {
            Content = text,
            FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = PrimaryInk,
            Background = ClearGlassService.Background(bg, "MakeCyberPill:Background:bg"), BorderThickness = new Thickness(0), MinWidth = minWidth,
            Height = 26,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        // 胶囊常态静止，仅悬停时降低不透明度
        var tpl = new ControlTemplate(typeof(Button));
        // The custom template replaces the default button chrome entirely, so the only visuals are
        // this rounded border and its content.
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "bd";
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // The Background is template-bound, so later assignments to the button's Background still
        // reach the border.
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.BorderBrushProperty, Freeze(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)));
        bd.SetValue(Border.PaddingProperty, new Thickness(8, 2, 8, 2));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        tpl.VisualTree = bd;
        // The only interactive feedback is dimming to 85% opacity on hover; there is no pressed or
        // disabled styling in this template.
        var trig = new Trigger { Property = IsMouseOverProperty, Value = true };
        trig.Setters.Add(new Setter(OpacityProperty, 0.85));
        tpl.Triggers.Add(trig);
        b.Template = tpl;
        return b;
    }

    // —— 底栏 CPU 模式胶囊段（微缩发光胶囊胶囊分段选择器）工厂 ——
    private static Button MakeSegmentPill(string text, Action onClick)
    {
        // Segment pills start in the inactive look; HighlightSegment changes their background,
        // foreground and weight to mark the current mode.
        var b = new Button
        {
            Content = text,
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = DimTextBrush,
            Background = ClearGlassService.Background(Brushes.Transparent, "MakeSegmentPill:Background:Brushes.Transparent"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2),
            Height = 22,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The supplied action runs on Click, letting the caller bind each pill to a scheduler mode
        // without separate handlers.
        b.Click += (_, _) => onClick();

        var tpl = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "bd";
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // Background and Padding are both template-bound, which is what lets HighlightSegment's
        // background swap show up on the border.
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        tpl.VisualTree = bd;
        b.Template = tpl;
        return b;
    }

    // ——— 调度模式切换 ———
    private void SetCpuMode(CpuScheduleMode mode)
    {
        // Applies the mode to the live scheduler first, then records it in settings; the setting
        // is stored as the enum name, which IsInterventionsStopped compares against "Off".
        App.CurrentApp.CpuScheduler.SetMode(mode);
        App.CurrentApp.Settings.CpuSchedulerMode = mode.ToString();
        RefreshCpuSchedulerDisplay();
        // The setting change is persisted through the debounce, so rapid clicks on the pills or
        // badge produce one save.
        DebounceSave();
    }

    /// <summary>
    /// The badge cycle goes through all four modes, including Off, which the three segment pills
    /// cannot select.
    /// </summary>
    private void OnBadgeCycleMode(object sender, MouseButtonEventArgs e)
    {
        // Smart → Turbo → Eco → Off → Smart ...
        var current = App.CurrentApp.CpuScheduler.Mode;
        // Any mode not listed, including Off, wraps to Smart, so the sequence is Smart, Turbo,
        // Eco, Off, then Smart again.
        var next = current switch
        {
            CpuScheduleMode.Smart => CpuScheduleMode.Turbo,
            CpuScheduleMode.Turbo => CpuScheduleMode.Eco,
            CpuScheduleMode.Eco => CpuScheduleMode.Off,
            _ => CpuScheduleMode.Smart
        };
        SetCpuMode(next);
    }

    /// <summary>
    /// Called from UI clicks and from scheduler events that may arrive on another thread, so it
    /// first re-posts itself to the dispatcher when needed.
    /// </summary>
    private void RefreshCpuSchedulerDisplay()
    {
        // BeginInvoke queues the call and returns at once, so the control is only touched on the
        // UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshCpuSchedulerDisplay);
            return;
        }
        var sched = App.CurrentApp.CpuScheduler;
        var mode = sched.Mode;

        // Badge text and tooltip come straight from the scheduler's current state, so they reflect
        // its last action and protected-process count at refresh time.
        _cpuSchedulerBadgeText.Text = sched.CurrentBoostBadge;
        _cpuSchedulerBadgeText.ToolTip = $"当前模式: {mode}\n最近动作: {sched.LastAction}\n受保护进程命中: {sched.ProtectedHits} 个/轮";
        // Badge color follows the mode: amber for Turbo, green for Eco, cyan for Smart, and the
        // dim text brush for Off or any other value.
        _cpuSchedulerBadgeText.Foreground = mode switch
        {
            CpuScheduleMode.Turbo => TurboBrush,
            CpuScheduleMode.Eco => RamBrush,
            CpuScheduleMode.Smart => CpuBrush,
            _ => DimTextBrush
        };

        // At most one pill is highlighted; in Off mode none of the three matches, so all show the
        // inactive look.
        HighlightSegment(_btnSmart, mode == CpuScheduleMode.Smart, CpuCyan);
        HighlightSegment(_btnTurbo, mode == CpuScheduleMode.Turbo, TurboAmber);
        HighlightSegment(_btnEco, mode == CpuScheduleMode.Eco, RamEmerald);

        // The foreground app name is read once and reused in both the CPU card sub-line and the
        // drawer explanation.
        var fgName = sched.ForegroundAppName;
        _cpuSubText.Text = mode switch
        {
            CpuScheduleMode.Turbo => "🚀 极速锁定: " + fgName,
            CpuScheduleMode.Smart => "⚡ 提权加速: " + fgName,
            CpuScheduleMode.Eco => "🍃 能效优化: " + fgName,
            _ => "默认调度: " + fgName
        };

        // The drawer text describes what each mode means for foreground and background processes,
        // falling back to the Windows-default description for Off.
        _cpuBoostInfoText.Text = mode switch
        {
            CpuScheduleMode.Turbo => "🚀 极速性能模式：前台进程（" + fgName + "）提权至 AboveNormal（前台最高档），最大化算力响应。",
            CpuScheduleMode.Smart => "⚡ 智能自适应模式：前台（" + fgName + "）实时提升 AboveNormal 优先级，后台进程应用 EcoQoS 降频。",
            CpuScheduleMode.Eco => "🍃 节能静音模式：后台进程深度启用能效核心调度 (EcoQoS)，有效降低发热和风扇转速。",
            _ => "原生模式：完全遵循 Windows 默认线程与能效调度策略。"
        };
    }

    /// <summary>
    /// Toggles one segment pill between the active look (color-tinted background at alpha 0x38,
    /// colored bold text) and the inactive look (transparent, dim, normal weight).
    /// </summary>
    private static void HighlightSegment(Button btn, bool active, Color color)
    {
        if (active)
        {
            // A new frozen brush is built on every call, so the tint always matches the color
            // passed in for the current theme.
            btn.Background = ClearGlassService.Background(Freeze(Color.FromArgb(0x38, color.R, color.G, color.B)), "HighlightSegment:btn.Background:Freeze(Color.FromArgb(0x38, color.R, color.G, color.B))");
            btn.Foreground = Freeze(color);
            btn.FontWeight = FontWeights.Bold;
        }
        else
        {
            btn.Background = ClearGlassService.Background(Brushes.Transparent, "HighlightSegment:btn.Background:Brushes.Transparent");
            btn.Foreground = DimTextBrush;
            btn.FontWeight = FontWeights.Normal;
        }
    }

    // ——— 手动触发内存优化 ———
    private async void OnOptimizeClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second run from starting while the awaits below are still
        // in progress.
        _optimizeBtn.IsEnabled = false;
        _optimizeBtn.Content = "释放中…";
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the label and
            // drawer updates after each await require. The cache clean runs before the memory
            // optimization.
            var cache = await App.CurrentApp.CacheCleaner.RunAsync().ConfigureAwait(true);
            // The "manual" tag is passed as the trigger name; the returned value is the reduction
            // in bytes used for the label below.
            long freed = await App.CurrentApp.MemoryOptimizer.OptimizeAsync("manual").ConfigureAwait(true);
            // A zero result opens the drawer so the user can see the status text explaining why
            // nothing was freed.
            if (freed == 0)
            {
                _configDrawer.Visibility = Visibility.Visible;
            }
            _statusDetailText.Text = App.CurrentApp.MemoryOptimizer.GetAutoStatusText() + "\n" + cache.Status;
            // Label precedence: memory freed wins, else bytes from deleted cache files, else a
            // prompt to look at the results. For example freed = 0 and 3 files deleting 2,097,152
            // bytes shows "缓存↓ 2 MB".
            _optimizeBtn.Content = freed > 0 ? "驻留↓ " + FormatBytes(freed) : cache.Deleted > 0 ? "缓存↓ " + FormatBytes(cache.Bytes) : "查看清理结果";
            _optimizeBtn.ToolTip = _statusDetailText.Text;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged and shown.
            App.Log("(monitor-clean) " + ex.GetType().Name);
            _statusDetailText.Text = "清理停止：" + ex.GetType().Name;
            _configDrawer.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and failure alike, re-enabling the button and restarting the
            // three-second reset; Stop then Start restarts the interval even if the timer was
            // already running.
            _optimizeBtn.IsEnabled = true;
            _resetBtnTimer.Stop();
            _resetBtnTimer.Start();
        }
    }

    /// <summary>
    /// Writes the cache auto-clean setting from the checkbox, asking for consent only on a real
    /// off-to-on transition.
    /// </summary>
    private void OnCacheAutoToggled(object sender, RoutedEventArgs e)
    {
        var enabled = _cacheAutoCheck.IsChecked == true;
        // The setting check means the dialog appears only when the saved value is still off, not
        // when the checkbox is re-synced to an already enabled setting.
        if (enabled && !App.CurrentApp.Settings.CacheAutoCleanEnabled)
        {
            var consented = MessageBox.Show(
                "开启自动清理？仅移除当前用户 Temp 中创建、修改、访问均已超过 7 天且未占用的 .tmp/.temp 文件；不清空回收站，不动聊天、下载、更新或浏览器数据。",
                "安全缓存自动清理", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            // Declining unchecks the box, which raises Unchecked and re-enters this handler with
            // enabled false, so the setting is written as off and the cleaner is cancelled there
            // before this call returns.
            if (consented != MessageBoxResult.Yes) { _cacheAutoCheck.IsChecked = false; return; }
        }
        App.CurrentApp.Settings.CacheAutoCleanEnabled = enabled;
        // Turning the option off cancels the cache cleaner rather than only changing the setting.
        if (!enabled) App.CurrentApp.CacheCleaner.Cancel();
        DebounceSave();
    }

    // ——— 展开/收起 配置面板 ———
    private void OnGearClick(object sender, RoutedEventArgs e)
    {
        // Plain toggle between Visible and Collapsed; other code can also open the drawer, and the
        // next gear click then closes it.
        _configDrawer.Visibility = _configDrawer.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    // ——— 自动内存整理勾选开关 ———
    private void OnAutoToggled(object sender, RoutedEventArgs e)
    {
        // The slider value is truncated to int here, while OnThresholdChanged rounds; inside 70–95
        // both paths use the same whole number once the slider has moved.
        bool enabled = _autoCleanCheck.IsChecked == true;
        App.CurrentApp.Settings.MemoryAutoCleanEnabled = enabled;
        // The current threshold is passed even when disabling, so the optimizer always gets a full
        // (enabled, threshold) pair.
        App.CurrentApp.MemoryOptimizer.SetAutoClean(enabled, (int)_thresholdSlider.Value);

        // 勾选状态实时同步到应急停止 checkbox
        _emergencyStopCheck.Checked -= OnEmergencyStopToggled;
        // The emergency handlers are detached while re-syncing, so setting IsChecked here does not
        // run the emergency stop or its dialog.
        _emergencyStopCheck.Unchecked -= OnEmergencyStopToggled;
        // The emergency box is checked only when the CPU mode is Off and both auto-clean settings
        // are off; enabling auto-clean therefore always unchecks it.
        _emergencyStopCheck.IsChecked = IsInterventionsStopped();
        _emergencyStopCheck.Checked += OnEmergencyStopToggled;
        _emergencyStopCheck.Unchecked += OnEmergencyStopToggled;

        UpdateStatusText();
        DebounceSave();
    }

    /// <summary>
    /// True only when all three interventions are off at once: scheduler setting "Off", memory
    /// auto-clean off and cache auto-clean off.
    /// </summary>
    private static bool IsInterventionsStopped()
        => App.CurrentApp.Settings.CpuSchedulerMode == "Off"
           && !App.CurrentApp.Settings.MemoryAutoCleanEnabled
           && !App.CurrentApp.Settings.CacheAutoCleanEnabled;

    // ——— 应急停止：一键停所有系统干预 ———
    private void OnEmergencyStopToggled(object sender, RoutedEventArgs e)
    {
        // Unchecking does not re-enable anything; the else path just refreshes the status text and
        // saves the current state.
        if (_emergencyStopCheck.IsChecked == true)
        {
            // CPU mode is set to Off first so that, when the checkbox updates below re-enter their
            // own handlers, IsInterventionsStopped already sees the Off setting.
            SetCpuMode(CpuScheduleMode.Off);
            App.CurrentApp.Settings.MemoryAutoCleanEnabled = false;
            App.CurrentApp.MemoryOptimizer.SetAutoClean(false, (int)_thresholdSlider.Value);
            App.CurrentApp.Settings.CacheAutoCleanEnabled = false;
            // Unchecking the auto-clean box fires OnAutoToggled, which re-syncs this emergency box
            // with its handlers detached; because both settings are already false by then, it
            // stays checked.
            _autoCleanCheck.IsChecked = false;
            App.CurrentApp.CacheCleaner.Cancel();
            // Unchecking this box runs OnCacheAutoToggled with enabled false, which writes the
            // setting and cancels the cleaner once more.
            _cacheAutoCheck.IsChecked = false;
            App.Log("系统监视小组件: 用户触发应急停止——CPU 调度已置 Off、自动清理已关闭、限频计时器已停止");
            MessageBox.Show("已应急停止全部系统干预：\n· CPU 调度 → 系统原生 (Off)\n· 自动内存清理 → 关闭\n· 后台限频计时器 → 停止\n\n需要时可重新开启。",
                "已应急停止", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshCpuSchedulerDisplay();
        }
        // Shared by both branches, so the status line and the saved settings match the checkbox
        // whichever way it was toggled.
        UpdateStatusText();
        DebounceSave();
    }

    // ——— 查看清理历史 ———
    private void OnHistoryClick(object sender, RoutedEventArgs e)
    {
        // History is shown newest first by reversing it; each entry is either a trim result or a
        // skip with its reason.
        IReadOnlyList<CleanHistoryEntry> history = App.CurrentApp.MemoryOptimizer.History;
        // An empty history gets a fixed hint instead of an empty list.
        string text = history.Count == 0
            ? "本次会话尚无清理尝试。请查看下方开关、阈值及保护原因。"
            : string.Join("\n", System.Linq.Enumerable.Select(System.Linq.Enumerable.Reverse(history), h =>
                h.SkipReason == null
                    ? $"{h.Time:HH:mm:ss}  [{h.Trigger}]  裁剪 {h.Trimmed} 个进程，释放 {FormatBytes(h.FreedBytes)}"
                    : $"{h.Time:HH:mm:ss}  [{h.Trigger}]  跳过：{h.SkipReason}"));
        // The dialog combines the history, the current auto status and the diagnostic text in one
        // message box.
        MessageBox.Show($"最近 {history.Count} 次清理尝试（含跳过；重启后清空）：\n\n{text}\n\n当前状态：\n{App.CurrentApp.MemoryOptimizer.GetAutoStatusText()}\n\n诊断（可复制）：\n{App.CurrentApp.MemoryOptimizer.GetDiagnosticText()}",
            "清理历史", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ——— 阈值滑块变化 ———
    private void OnThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Rounds the slider value for display and storage; the 70–95 slider range keeps it inside
        // that span.
        int val = (int)Math.Round(e.NewValue);
        _thresholdValue.Text = $"{val}%";
        App.CurrentApp.Settings.MemoryAutoCleanThreshold = val;
        // The new threshold reaches the optimizer only while auto-clean is on; otherwise it is
        // just stored for the next enable.
        if (_autoCleanCheck.IsChecked == true)
        {
            App.CurrentApp.MemoryOptimizer.SetAutoClean(true, val);
        }
        UpdateStatusText();
        DebounceSave();
    }

    /// <summary>
    /// Coalesces setting changes into one save: each call restarts a 600 ms countdown, so three
    /// changes 200 ms apart cause a single save 600 ms after the last.
    /// </summary>
    private void DebounceSave()
    {
        // The timer is created lazily on the first change, so a widget whose settings are never
        // touched never allocates it.
        _saveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Removing before adding keeps exactly one Tick subscription no matter how many times this
        // runs.
        _saveTimer.Tick -= OnSaveTimerTick;
        _saveTimer.Tick += OnSaveTimerTick;
        // Stop then Start resets the countdown instead of letting an earlier start fire early.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Stops the timer first so each debounce burst produces one save, then persists all app
    /// settings.
    /// </summary>
    private void OnSaveTimerTick(object? sender, EventArgs e)
    {
        _saveTimer?.Stop();
        App.CurrentApp.SaveSettings();
    }

    /// <summary>
    /// Handles the optimizer's completion event, which may arrive off the UI thread, by re-posting
    /// itself with the same result.
    /// </summary>
    private void OnMemoryOptimized(MemoryOptimizeResult result)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnMemoryOptimized(result));
            return;
        }
        UpdateStatusText();
        // A run that freed nothing is labelled as protected with a pointer to the results rather
        // than showing a zero amount.
        _optimizeBtn.Content = result.FreedBytes > 0 ? "驻留↓ " + FormatBytes(result.FreedBytes) : "内存保护 · 查看结果";
        _optimizeBtn.ToolTip = App.CurrentApp.MemoryOptimizer.GetAutoStatusText();
    }

    /// <summary>
    /// Builds the drawer status line from the optimizer's auto status, the last run time and
    /// amount, and the cache cleaner's last status.
    /// </summary>
    private void UpdateStatusText()
    {
        var opt = App.CurrentApp.MemoryOptimizer;
        // DateTime.MinValue marks that no run has happened yet, which selects the "not yet run"
        // text instead of a time.
        var last = opt.LastRunTime == DateTime.MinValue ? "尚未执行清理" : $"上次尝试 {opt.LastRunTime:HH:mm} · 驻留量减少 {FormatBytes(opt.LastFreedBytes)}";
        _statusDetailText.Text = $"{opt.GetAutoStatusText()} · {last}\n{App.CurrentApp.CacheCleaner.LastResult.Status}";
    }

    /// <summary>
    /// Formats a byte count: under 1 MiB as whole KB, otherwise MB with at most one decimal. For
    /// example 512,000 gives "500 KB" and 1,572,864 gives "1.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Integer division floors to whole KB, and Math.Max turns any negative input into "0 KB".
        if (bytes < 1024 * 1024) return $"{Math.Max(0, bytes / 1024)} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }

    // ——— 由 WidgetHost 调用，当用户点击 ➖/➕ 时 ———
    public void OnSizeChanged(int preset) => ApplySize(preset);

    /// <summary>
    /// Applies a size preset by showing or hiding rows and shrinking text, then redraws the chart
    /// for the new space.
    /// </summary>
    private void ApplySize(int preset)
    {
        // Out-of-range presets are clamped, so -1 acts as small and 5 acts as large.
        _currentPreset = Math.Clamp(preset, 0, 2);
        bool isSmall = _currentPreset == 0;
        bool isLarge = _currentPreset == 2;

        // The small preset hides the core count, the mode pills and the card sub-lines and
        // shortens the optimize label to one symbol.
        _hudTopDetail.Visibility = isSmall ? Visibility.Collapsed : Visibility.Visible;
        _schedulerPillGroup.Visibility = isSmall ? Visibility.Collapsed : Visibility.Visible;
        _optimizeBtn.Content = isSmall ? "⚡" : "内存与缓存";
        _optimizeBtn.MinWidth = isSmall ? 28 : 78;

        // 小号收缩字体
        _cpuDigitText.FontSize = isSmall ? 15 : 18;
        // Both digits shrink from 18 to 15 in the small preset so the two cards fit the narrower
        // layout.
        _ramDigitText.FontSize = isSmall ? 15 : 18;
        _cpuSubText.Visibility = isSmall ? Visibility.Collapsed : Visibility.Visible;
        _ramSubText.Visibility = isSmall ? Visibility.Collapsed : Visibility.Visible;

        // The process list is only shown, and only refreshed, in the large preset.
        _largeProcessList.Visibility = isLarge ? Visibility.Visible : Visibility.Collapsed;
        if (isLarge) UpdateLargeProcessList();
        Redraw();
    }

    // ——— large 模式：TOP 后台进程刷新 ———
    private void UpdateLargeProcessList()
    {
        // Guards both the direct call here and the per-sample call, so no process work is done
        // outside the large preset.
        if (_currentPreset != 2) return;

        var provider = App.CurrentApp.ProcessSnapshots;
        // Renders the cached snapshot when it is fresh, or when it is empty so the "collecting"
        // placeholder appears; a stale non-empty snapshot leaves the current list on screen.
        if (provider.IsFresh || provider.Cached.IsEmpty)
        {
            RenderLargeProcessList(provider.Cached);
        }
        if (!provider.IsFresh)
        {
            // A stale snapshot starts a background fetch whose task is discarded; its result is
            // rendered when it arrives and failures are handled inside that method.
            _ = RefreshLargeProcessListAsync(provider);
        }
    }

    /// <summary>
    /// Fetches a new process snapshot and renders it, keeping the previous list on any failure.
    /// </summary>
    private async Task RefreshLargeProcessListAsync(ProcessSnapshotProvider provider)
    {
        try
        {
            var snapshot = await provider.GetAsync().ConfigureAwait(true);
            // The preset is checked again after the await because the user may have left the large
            // size while the fetch was running.
            if (_currentPreset == 2)
            {
                RenderLargeProcessList(snapshot);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Cancellation is ignored silently; any other failure is logged and the last rendered
            // list stays visible.
            App.Log("(monitor) 进程快照刷新失败，保留上次列表 - " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Rebuilds the whole list on each call: a title, then either a placeholder line or one row per
    /// process returned for the working-set filter.
    /// </summary>
    private void RenderLargeProcessList(ProcessSnapshot snapshot)
    {
        // 30 MiB, that is 31,457,280 bytes, passed as the minimum working set along with a limit
        // of 4.
        const long minWorkingSet = 30L * 1024 * 1024;
        _largeProcessList.Children.Clear();

        var title = new TextBlock
        {
            Text = "TOP 内存重载后台进程",
            FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = DimTextBrush,
            Margin = new Thickness(2, 4, 0, 4)
        };
        _largeProcessList.Children.Add(title);

        // SelectTopByWorkingSet receives the snapshot, the 30 MiB floor and the count of 4.
        var entries = ProcessSnapshotProvider.SelectTopByWorkingSet(snapshot, minWorkingSet, 4);
        // The empty message tells apart a snapshot that has no data yet from one where nothing
        // reached the 30 MiB floor.
        if (entries.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = snapshot.IsEmpty ? "进程数据采集中…" : "暂无占用超过 30 MB 的后台进程",
                FontSize = 10, Foreground = DimTextBrush,
                Margin = new Thickness(2, 2, 0, 2)
            };
            _largeProcessList.Children.Add(empty);
            return;
        }

        // Each row docks the MB figure to the right and lets the name fill the rest, trimmed with
        // an ellipsis past 180 pixels.
        foreach (var entry in entries)
        {
            var row = new DockPanel { Margin = new Thickness(2, 2, 2, 2) };
            var nameTxt = new TextBlock
            {
                Text = entry.ProcessName, FontSize = 10, Foreground = PrimaryInk,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 180
            };
            row.Children.Add(nameTxt);

            // Shown as whole MB; for example 157,286,400 bytes displays as "150 MB".
            var mbTxt = new TextBlock
            {
                Text = $"{entry.WorkingSetBytes / 1024.0 / 1024.0:0} MB",
                FontSize = 10, FontWeight = FontWeights.Bold, Foreground = RamBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            DockPanel.SetDock(mbTxt, Dock.Right);
            row.Children.Add(mbTxt);
            _largeProcessList.Children.Add(row);
        }
    }

    // ——— 采样回调 ———
    private void OnSystemInfoUpdated()
    {
        // The sampler may raise Updated on a worker thread, so the update is re-posted to the
        // dispatcher before any control is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnSystemInfoUpdated);
            return;
        }

        // Each update appends one sample per series, refreshes digits and warning colors, the RAM
        // sub-line, the status text and, in the large preset, the process list, and then redraws.
        var sys = App.CurrentApp.SystemInfo;
        // CPU samples are skipped while the CPU reading is unavailable, so that series can be
        // shorter than RAM and the digit shows a dash.
        if (sys.CpuAvailable)
        {
            _cpuHist.Enqueue(sys.CpuPercent);
            while (_cpuHist.Count > History) _cpuHist.Dequeue();
        }
        // RAM is always sampled; once 60 samples are held, the 61st enqueue is followed by one
        // dequeue of the oldest.
        _ramHist.Enqueue(sys.RamPercent);
        while (_ramHist.Count > History) _ramHist.Dequeue();

        // 刷新数字
        _cpuDigitText.Text = sys.CpuAvailable ? $"{sys.CpuPercent:0}%" : "—";
        // Both digits round to whole percent with the "0" format.
        _ramDigitText.Text = $"{sys.RamPercent:0}%";

        // 高负载警示色：CPU > 80%，RAM > 85%
        _cpuDigitText.Foreground = (sys.CpuAvailable && sys.CpuPercent > 80) ? TurboBrush : PrimaryInk;
        // Warnings compare the raw value with a strict greater-than, so CPU 80.4 shows "80%" in
        // the normal ink while 80.6 shows "81%" in amber; RAM switches above 85.
        _ramDigitText.Foreground = (sys.RamPercent > 85) ? TurboBrush : PrimaryInk;

        // RAM 副状态行：自动清理状态首行
        var mem = App.CurrentApp.MemoryOptimizer;
        // With auto-clean active the sub-line shows only the first line of the status text; when
        // it was requested but is not active it shows paused, otherwise off.
        _ramSubText.Text = mem.IsAutoCleanEnabled
            ? mem.GetAutoStatusText().Split('\n')[0]
            : (mem.IsAutoCleanRequested ? "安全模式 · 已暂停" : "自动清理：关");
        _ramSubText.ToolTip = mem.GetAutoStatusText();
        _ramDigitText.ToolTip = mem.GetAutoStatusText();

        // The drawer status is refreshed on every sample, even while the drawer is collapsed.
        UpdateStatusText();
        // The large-preset refresh runs on every sample, and UpdateLargeProcessList decides from
        // snapshot freshness whether to render now or fetch.
        if (_currentPreset == 2) UpdateLargeProcessList();

        // Redraw runs last so the chart includes the sample just added.
        Redraw();
    }

    // ——— 波形折线渲染 ———
    private void Redraw()
    {
        // Uses laid-out sizes, which are zero before the first layout pass, so nothing is drawn
        // until the canvas has real dimensions.
        double width = _plotCanvas.ActualWidth;
        double height = _plotCanvas.ActualHeight;
        // Sizes under 10 pixels skip drawing and leave the previous points in place; the
        // SizeChanged hook redraws once space is available.
        if (width < 10 || height < 10) return;

        // Guide lines span the full width at 33% and 66% of the height, for example y = 13.2 and
        // 26.4 on a 40-pixel canvas.
        _gridLine1.X1 = 0; _gridLine1.Y1 = height * 0.33; _gridLine1.X2 = width; _gridLine1.Y2 = height * 0.33;
        _gridLine2.X1 = 0; _gridLine2.Y1 = height * 0.66; _gridLine2.X2 = width; _gridLine2.Y2 = height * 0.66;

        // Both series use the same width and height, so the two lines share one x scale and one
        // 0–100% y scale.
        var cpuPts = BuildLinePoints(_cpuHist, width, height);
        var ramPts = BuildLinePoints(_ramHist, width, height);

        _cpuLine.Points = cpuPts;
        _ramLine.Points = ramPts;
        // Fill polygons are built from the same line points, closed down to the bottom edge.
        _cpuArea.Points = BuildAreaPoints(cpuPts, width, height);
        _ramArea.Points = BuildAreaPoints(ramPts, width, height);
    }

    /// <summary>
    /// Maps a sample buffer to canvas points: x by sample index over History - 1 gaps, y with 100%
    /// at the top and 0% at the bottom.
    /// </summary>
    private static PointCollection BuildLinePoints(Queue<double> hist, double w, double h)
    {
        var pts = new PointCollection();
        var arr = hist.ToArray();
        for (int i = 0; i < arr.Length; i++)
        {
            // Spacing is fixed by History rather than the current count; on a 295-pixel canvas
            // each step is 5 pixels, so 10 samples reach only x = 45.
            double x = (w * i / (History - 1));
            // Values are clamped to 0–100 first; for example 50 on a 40-pixel canvas gives y = 20,
            // and 130 is drawn as 100 at y = 0.
            double y = h - (h * Math.Clamp(arr[i], 0, 100) / 100.0);
            pts.Add(new Point(x, y));
        }
        return pts;
    }

    /// <summary>
    /// Closes a line into a polygon: bottom-left corner, the line points, then bottom-right corner.
    /// </summary>
    private static PointCollection BuildAreaPoints(PointCollection linePts, double w, double h)
    {
        // With an empty line only the two bottom corners remain, so the fill has no area and
        // nothing shows.
        var pts = new PointCollection { new Point(0, h) };
        foreach (var p in linePts) pts.Add(p);
        // The closing point is at the full canvas width, so a line that ends before the right edge
        // is joined to the bottom-right corner by a sloped edge.
        pts.Add(new Point(w, h));
        return pts;
    }

    /// <summary>
    /// Builds a solid brush and freezes it, making it read-only so it can be shared and reused
    /// across the many brush assignments in this control.
    /// </summary>
    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // —— 可见时开始手动观察内存，隐藏时结束
    private void SetMemoryObservation(bool active)
    {
        // Calls only on an actual change, so repeated visibility events or a Dispose after hiding
        // do not send an extra Begin or End.
        if (active == _observingMemory) return;
        _observingMemory = active;
        // Visible widgets begin manual observation on the memory optimizer and hidden ones end it.
        if (active) App.CurrentApp.MemoryOptimizer.BeginManualObservation();
        else App.CurrentApp.MemoryOptimizer.EndManualObservation();
    }

    /// <summary>
    /// Reapplies theme-dependent visuals; it is raised by ThemeChanged, possibly off the UI thread,
    /// and called from Loaded.
    /// </summary>
    private void RefreshReadability()
    {
        // Re-posts itself to the dispatcher when called from another thread, as the other event
        // handlers do.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RefreshReadability); return; }
        // GlassReadability.Apply is called on the whole control, followed by explicit reassignment
        // of the brushes created in code.
        GlassReadability.Apply(this, true);
        // Reading the computed brush properties again yields the colors for the current theme,
        // since they are not cached.
        _cpuLine.Stroke = CpuBrush;
        _ramLine.Stroke = RamBrush;
        _cpuArea.Fill = CreateAreaBrush(CpuCyan);
        _ramArea.Fill = CreateAreaBrush(RamEmerald);
        RefreshCpuSchedulerDisplay();
    }

    /// <summary>
    /// This also runs on Unloaded, so a widget that is unloaded stops receiving service events. If
    /// it is loaded again, Loaded re-attaches them.
    /// </summary>
    public void Dispose()
    {
        // Cleared first so the next Loaded knows the service events must be attached again.
        _eventsAttached = false;
        // Ends any active manual observation so the optimizer is not left observing for an
        // unloaded widget.
        SetMemoryObservation(false);
        ThemeService.ThemeChanged -= RefreshReadability;
        // 停止状态重置与保存计时器
        _resetBtnTimer.Stop();
        // A save already pending is dropped when the save timer stops here.
        _saveTimer?.Stop();
        // Detaches exactly the handlers that AttachEvents added.
        App.CurrentApp.SystemInfo.Updated -= OnSystemInfoUpdated;
        App.CurrentApp.MemoryOptimizer.Optimized -= OnMemoryOptimized;
        App.CurrentApp.CpuScheduler.ModeChanged -= RefreshCpuSchedulerDisplay;
        App.CurrentApp.CpuScheduler.ForegroundChanged -= RefreshCpuSchedulerDisplay;
    }
}
