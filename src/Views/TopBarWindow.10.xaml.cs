/*
 * Holds the top bar window's state, its one-time compact setup and its screen metrics.
 * InitializeCompactLayout runs its body once: it sizes the bar from the primary work area and
 * attaches keyboard handling to both the window and its popup roots. It also fits the control
 * center height when that popup opens and stops timers when the window closes. The attention-pop
 * switch and the app settings stay in step through a suppress flag: SyncAttentionPopSwitch pushes
 * the saved value into the toggle, and OnAttentionPopSwitchToggled writes user changes back and
 * saves them. CurrentWorkArea converts the hosting monitor's working area into device-independent
 * units.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Diagnostics;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.ViewModels;
using Forms = System.Windows.Forms;

namespace SydaFen.Views;

/// <summary>
/// macOS 风格灵动岛顶部栏。
/// </summary>
public partial class TopBarWindow : Window
{
    private ToggleButton? _attentionPopSwitch;
    /// <summary>
    /// Raised while code assigns the switch's IsChecked, so the toggle handler ignores that change
    /// instead of saving and logging it as a user action.
    /// </summary>
    private bool _attentionSwitchSuppress;
    // ═══ 岛状态 ═══
    private bool _compactInitialized;

    private bool _islandInited;
    private bool _fullscreenSuppressed;
    private bool _hasToast;
    private bool _islandPinnedOpen;

    // ═══ 当前展开页面 ═══
    private DynamicIslandPage _currentPage = DynamicIslandPage.Music;

    // Toast 自动消失
    private DispatcherTimer? _toastTimer;

    // Compact 均衡器动画
    private DispatcherTimer? _eqTimer;
    private int _eqStep;

    private string?              _toastSubtitle;

    // ═══ 多屏 DPI 坐标缓存 ═══
    private double _screenLeftDip;
    private double _screenTopDip;

    // ═══ 订阅标志（按事件分别订阅，互不干扰）═══
    private bool _lyricsSubscribed;
    private bool _pomodoroSubscribed;
    private bool _weatherSubscribed;
    private bool _tasksSubscribed;
    private bool _healthSubscribed;
    private bool _systemInfoSubscribed;

    // ═══ 进度条拖拽状态 ═══
    private bool _seekingSlider;

    // ═══ 隔空投送快捷入口拖拽状态 ═══
    private Point _shelfDragStart;
    private string? _shelfDragPath;
    private string? _activeShelfOutgoingDragPath;
    private bool _shelfAutoOpenedByDrag;
    private bool _shelfDroppedDuringAutoDrag;

    // ═══ 全窗口拖放 ═══
    private bool _fileDragSubscribed;

    private ContextMenu? _compactContextMenu;
    private bool _applyingState;

    private int _refreshQueued;
    private IslandSurfaceSignature? _lastSurfaceSignature;
    private DynamicIslandPage? _lastRenderedPage;
    private bool? _lastRenderedClipboardOpen;
    private int _lastPageSlideDirection;
    private int _wheelDeltaAccum;
    private long _lastWheelEventTick;
    private long _lastWheelStepTick;
    private nint _wheelHook;
    /// <summary>
    /// Keeping the hook callback delegate in a field keeps it reachable for the garbage collector
    /// while native code may still call it through the hook handle.
    /// </summary>
    private SydaFen.Services.Win32.NativeMethods.LowLevelMouseProc? _wheelHookProc;
    private Rect _barPhysRect;
    private Rect _scrollableListPhysRect;
    private Style? _cachedPillBtnStyle;
    private SydaFen.Services.Tasks.TaskStore? _todoStoreOverride;
    private PomodoroService? _todoPomoOverride;
    private Guid? _activeTodoTimerTaskId;
    private TextBlock? _activeTodoTimerLabel;
    private System.Windows.Media.Imaging.BitmapSource? _lastAppliedCover;

    // ── 健康提醒状态 ─────────────────────────────────────────────
    private bool _healthStandMode;
    private bool _healthSettingsOpen;
    private HealthReminderService? _healthServiceOverride;
    private bool _healthChartBuilt;

    // ── 剪贴板状态 ───────────────────────────────────────────────
    private bool _clipboardOpen;
    private bool _clipboardSubscribed;
    private ClipboardHistoryService? _clipboardHistoryOverride;
    private System.Windows.Data.ListCollectionView? _clipCollectionView;
    private ClipboardHistoryEntry? _clipPreviewed;
    private bool _clipPreviewInitialized;
    private DispatcherTimer? _clipCopyResetTimer;

    // ── 系统监测状态 ─────────────────────────────────────────────
    private bool _sysMonSubscribed;
    private bool _sysMonBuilt;
    private bool _sysMonSortByMem;
    private int _sysCoreSlotCount;
    private SydaFen.Services.Hardware.IslandSystemMonitorService? _sysMonFallback;

    // 剪贴板临时展开后要返回的原页面。
    private DynamicIslandPage? _clipboardReturnPage;

    // ── 隔空投送快捷入口状态 ──────────────────────────────────────
    private const int MaxShelfItems = 20;

    // ═══ 定时关机状态 ═══
    private ScheduledShutdownService? _powerOverride;
    private bool _powerInited;
    private bool _powerPanelOpen;
    private ScheduledPowerTarget _selectedTargetAction = ScheduledPowerTarget.Shutdown;
    private ShutdownScheduleMode _selectedScheduleMode = ShutdownScheduleMode.Countdown;
    private int _targetMinute;
    private SydaFen.Services.Win32.SystemPowerAction? _pendingConfirmAction;

    private Border? _powerCard;
    private TextBlock? _powerStatusBadge;
    private TextBlock? _powerTimerTitle;
    private Border? _powerConfirmBar;
    private TextBlock? _powerConfirmText;
    private Button? _powerConfirmExecuteBtn;
    private TextBlock? _powerErrorText;
    private StackPanel? _scheduleSetupHost;
    private StackPanel? _scheduleActiveHost;
    private Button? _actionShutdownBtn;
    private Button? _actionSleepBtn;
    private Button? _modeCountdownBtn;
    private Button? _modeTargetTimeBtn;
    private Button? _startCountdownBtn;
    private Button? _startTargetTimeBtn;
    private StackPanel? _countdownSetupPanel;
    private StackPanel? _targetTimeSetupPanel;
    private TextBlock? _countdownMinutesText;
    private TextBlock? _countdownPreviewText;
    private TextBlock? _targetHourText;
    private TextBlock? _targetMinuteText;
    private TextBlock? _targetTimePreviewText;
    private TextBlock? _activeCountdownText;
    private TextBlock? _activeTargetText;
    private Button? _activeCancelBtn;
    private DispatcherTimer? _powerUiTimer;
    private ScheduledShutdownService? _subscribedPowerService;

    private bool _proximityOwned;

    // ═══ Quick Control 状态 ═══
    private bool _quickInited;
    private bool _quickSuppress;          // 程序化更新滑块值时抑制回写
    private bool _brightnessProbed;
    private QuickTile? _tileWifi, _tileBt, _tileSaver, _tileSystem, _tileCast, _tileProject;
    private Grid? _rowBrightness;
    private Slider? _sliderBrightness, _sliderVolume;
    private TextBlock? _valueBrightness, _valueVolume;
    private Border? _muteChip;
    private TextBlock? _muteGlyph, _quickHint;
    private DispatcherTimer? _quickTimer;
    private DispatcherTimer? _brightnessThrottle;

    // sydaFen 控制中心入口状态
    private bool _controlCenterFromDock;
    private FrameworkElement? _dockControlCenterAnchor;

    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _hideTimer;
    private readonly uint _taskbarCreatedMsg;
    private bool _revealed;
    private SydaFen.Services.Win32.NativeMethods.LowLevelMouseProc? _mouseHookProc;
    private bool _syncingTheming;
    private Hub.UtilityHubWindow? _utilityHub;
    private const long UtilityHubToggleDebounceMs = 500L;
    private const long DockClickToggleDebounceMs = 260L;
    private DispatcherTimer? _ccSaveTimer;

    /// <summary>
    /// Copies the saved DockAttentionPopEnabled value into the switch, and does nothing while the
    /// switch is null. The flag is raised only around the assignment, so any toggle event that the
    /// assignment fires makes OnAttentionPopSwitchToggled return early without saving.
    /// </summary>
    private void SyncAttentionPopSwitch()
    {
        if (_attentionPopSwitch == null) return;
        _attentionSwitchSuppress = true;
        _attentionPopSwitch.IsChecked = App.CurrentApp.Settings.DockAttentionPopEnabled;
        _attentionSwitchSuppress = false;
    }

    private void OnAttentionPopSwitchToggled(object sender, RoutedEventArgs e)
    {
        if (_attentionSwitchSuppress || _attentionPopSwitch == null) return;
        // IsChecked is nullable, so comparing with true turns both false and an indeterminate null
        // into a disabled setting; the save that follows persists each user toggle immediately.
        App.CurrentApp.Settings.DockAttentionPopEnabled = _attentionPopSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.Log("新消息图标弹出提醒: " + (App.CurrentApp.Settings.DockAttentionPopEnabled ? "开启" : "关闭"));
    }

    internal void InitializeCompactLayout()
    {
        // This guard makes the body run only once. Without it, a second call would subscribe
        // TopBarKeyDown and the Opened and Closed lambdas again, and each key or event would then
        // be handled twice.
        if (_compactInitialized) return;
        _compactInitialized = true;
        // SystemParameters.WorkArea is the primary monitor's work area in device-independent
        // units, not the area of the monitor that CurrentWorkArea measures.
        ApplyTopBarMetrics(SystemParameters.WorkArea.Width);

        // Popup 会拦截窗口级按键，须在窗口与弹层根节点都注册
        PreviewKeyDown += TopBarKeyDown;
        foreach (var popup in new[] { ControlCenterPopup, ThemingCenterPopup })
        {
            // Only a popup whose child is a FrameworkElement gets the handler; a null or
            // non-FrameworkElement child is skipped.
            if (popup.Child is FrameworkElement root)
                root.PreviewKeyDown += TopBarKeyDown;
        }

        // 控制中心弹出后再适配高度。
        ControlCenterPopup.Opened += (_, _) => FitControlCenterHeight();

        // 窗口关闭时停止计时器。
        Closed += (_, _) => { _hideTimer.Stop(); _ccSaveTimer?.Stop(); };
    }

    private void ApplyTopBarMetrics(double availableWidth)
    {
        // Width is set only for the expanded state; in any other state the call leaves the current
        // width as it is.
        if (_lastAppliedState == DynamicIslandState.Expanded)
            Width = DynamicIslandPolicy.ExpandedWidth(availableWidth);
    }

    private System.Windows.Size CurrentWorkArea()
    {
        // The handle stays zero until the native window exists, for example before the window is
        // shown. With no handle there is no monitor to ask, so the primary work area, already in
        // device-independent units, is returned.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return new System.Windows.Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        // Screen.WorkingArea gives the working area in physical pixels for the monitor holding the
        // window. Dividing by the DPI scale converts it: a 2560×1400 working area at 150% scaling
        // gives 1706.7×933.3.
        var physical = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
        // GetDpi reports the scale that applies to this visual, so on mixed-DPI setups the
        // window's own factor is used.
        var dpi = VisualTreeHelper.GetDpi(this);
        return new System.Windows.Size(
            physical.Width / dpi.DpiScaleX,
            physical.Height / dpi.DpiScaleY);
    }

}
