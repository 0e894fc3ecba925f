/*
 * Holds the top bar window's per-window state for the island pages, the shelf, the music playlist,
 * power scheduling, quick settings and the sound card, and adds a switch to the control center at
 * runtime for the Dock attention pop setting. InitAttentionPopSwitch builds a labelled row with a
 * toggle and inserts it near the top of CcHost. It also hooks the popup's Opened event so the
 * toggle is resynced every time the control center opens. SyncAttentionPopSwitch copies the stored
 * setting into the toggle with a suppress flag raised around the write. Both toggle events are
 * wired to OnAttentionPopSwitchToggled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Hardware;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Tasks;
using SydaFen.Services.Win32;
using SydaFen.Views.Hub;
using SydaFen.Views.ControlCenter;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using Slider = System.Windows.Controls.Slider;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using ToolTip = System.Windows.Controls.ToolTip;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    /// <summary>
    /// Created once by InitAttentionPopSwitch and null until then; SyncAttentionPopSwitch does
    /// nothing while it is null.
    /// </summary>
    private System.Windows.Controls.Primitives.ToggleButton? _attentionPopSwitch;
    /// <summary>
    /// True only while SyncAttentionPopSwitch writes IsChecked. A changed IsChecked raises Checked
    /// or Unchecked synchronously, so the toggle's handler runs while this flag is still set.
    /// </summary>
    private bool _attentionSwitchSuppress;
    private bool _compactInitialized;
    private bool _islandInited;
    private bool _fullscreenSuppressed;
    private bool _hasToast;
    private bool _islandPinnedOpen;
    private string? _toastSubtitle;
    private double _screenLeftDip;
    private double _screenTopDip;
    private DynamicIslandPage _currentPage;
    private DispatcherTimer? _toastTimer;
    private DispatcherTimer? _eqTimer;
    private int _eqStep;
    private bool _lyricsSubscribed;
    private bool _pomodoroSubscribed;
    private bool _weatherSubscribed;
    private bool _tasksSubscribed;
    private bool _healthSubscribed;
    private bool _systemInfoSubscribed;
    private bool _seekingSlider;
    private bool _draggingSliderTrack;
    private ToolTip? _sliderUnsupportedTip;
    private DispatcherTimer? _sliderHintTimer;
    private Point _shelfDragStart;
    private string? _shelfDragPath;
    private string? _activeShelfOutgoingDragPath;
    private bool _shelfAutoOpenedByDrag;
    private bool _shelfDroppedDuringAutoDrag;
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
    /// A delegate handed to native code must stay referenced for as long as the native side may
    /// call it; keeping it in a field holds that reference for the window's lifetime.
    /// </summary>
    private NativeMethods.LowLevelMouseProc? _wheelHookProc;
    private Rect _barPhysRect;
    private Rect _scrollableListPhysRect;
    private Style? _cachedPillBtnStyle;
    private TaskStore? _todoStoreOverride;
    private PomodoroService? _todoPomoOverride;
    private Guid? _activeTodoTimerTaskId;
    private TextBlock? _activeTodoTimerLabel;
    private BitmapSource? _lastAppliedCover;
    private bool _healthStandMode;
    private bool _healthSettingsOpen;
    private HealthReminderService? _healthServiceOverride;
    private bool _healthChartBuilt;
    private bool _clipboardOpen;
    private bool _clipboardSubscribed;
    private ClipboardHistoryService? _clipboardHistoryOverride;
    private ListCollectionView? _clipCollectionView;
    private ClipboardHistoryEntry? _clipPreviewed;
    private bool _clipPreviewInitialized;
    private DispatcherTimer? _clipCopyResetTimer;
    private bool _sysMonSubscribed;
    private IslandSystemMonitorService? _sysMonFallback;
    private DynamicIslandPage? _clipboardReturnPage;

    private const int MaxShelfItems = 20;
    private const double PlaylistSlotWidth = 66d;
    private const int PlaylistWindowSize = 45;
    private const int PlaylistCoverPreloadRadius = 6;
    private const double PlaylistSpringStiffness = 210d;
    private const double PlaylistSpringDamping = 24.5;
    private const double PlaylistSpringSnapEpsilon = 0.12;

    private bool _musicPlaylistOpen;
    private DesktopLyricsService? _musicLyricsOverride;
    private int _playlistWindowStart;
    private bool _playlistPointerDown;
    private bool _playlistDragging;
    private double _playlistDragStartX;
    private double _playlistDragBaseShiftX;
    private double _playlistDragPrevX;
    private long _playlistDragPrevTimestamp;
    private double _playlistDragVelocityX;
    private bool _playlistSpringActive;
    private double _playlistVisualX;
    private double _playlistTargetX;
    private double _playlistVelocityX;
    private long _playlistLastFrameTimestamp;
    private GradientStop? _haloCenterStop;
    private GradientStop? _haloMidStop;
    private GradientStop? _haloOuterStop;
    private GradientStop? _haloEdgeStop;
    private GradientStop? _floorCenterStop;
    private GradientStop? _dividerCenterStop;
    private int _playlistHeightAnimGen;

    private ScheduledShutdownService? _powerOverride;
    private bool _powerInited;
    private bool _powerPanelOpen;
    private ScheduledPowerTarget _selectedTargetAction;
    private ShutdownScheduleMode _selectedScheduleMode;
    private int _targetMinute;
    private SystemPowerAction? _pendingConfirmAction;
    private Border? _powerCard;
    private Border? _powerStatusBadgeBorder;
    private TextBlock? _powerStatusBadge;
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
    private bool _quickInited;
    private bool _quickSuppress;
    private bool _brightnessProbed;
    private QuickTile? _tileWifi;
    private QuickTile? _tileBt;
    private QuickTile? _tileSaver;
    private QuickTile? _tileProject;
    private VerticalPillSlider? _pillBrightness;
    private Slider? _sliderBrightness;
    private TextBlock? _valueBrightness;
    private DispatcherTimer? _quickTimer;
    private DispatcherTimer? _brightnessThrottle;
    private bool _controlCenterFromDock;
    private FrameworkElement? _dockControlCenterAnchor;

    private Border? _ccSoundCard;
    private Button? _ccDeviceRow;
    private TextBlock? _ccDeviceGlyph;
    private TextBlock? _ccDeviceName;
    private TextBlock? _ccDeviceSub;
    private StackPanel? _ccDeviceList;
    private TextBlock? _ccMasterValue;
    private Button? _ccMasterMuteBtn;
    private TextBlock? _ccMasterMuteGlyph;
    private GlassHSlider? _ccMasterSlider;
    private Border? _ccNowPlaying;
    private Image? _ccNpCover;
    private TextBlock? _ccNpTitle;
    private TextBlock? _ccNpArtist;
    private TextBlock? _ccNpPlayGlyph;
    private GlassHSlider? _ccNpProgress;
    private StackPanel? _ccAppMixerHost;
    private Button? _ccShowAllBtn;
    private StackPanel? _ccSoundPrefs;
    private StackPanel? _ccMixerDrawer;
    private Button? _ccToggleMixerBtn;
    private TextBlock? _ccMixerChevron;
    private bool _showAllApps;
    private bool _soundEventsWired;
    private DispatcherTimer? _npTimer;

    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _hideTimer;
    private readonly uint _taskbarCreatedMsg;
    private bool _revealed;
    /// <summary>
    /// Held in a field for the same reason as _wheelHookProc: a local delegate could be collected
    /// while native code still points at it.
    /// </summary>
    private NativeMethods.LowLevelMouseProc? _mouseHookProc;
    private bool _syncingTheming;
    private UtilityHubWindow? _utilityHub;
    private const long UtilityHubToggleDebounceMs = 500L;
    private const long DockClickToggleDebounceMs = 260L;
    private DispatcherTimer? _ccSaveTimer;
    private bool _ccSwitchesSyncing;

    internal void InitAttentionPopSwitch()
    {
        // This guard makes repeated calls return early, so the row is inserted and the Opened
        // handler is subscribed at most once.
        if (_attentionPopSwitch != null) return;
        // Failures are logged, not rethrown. If one happens after the toggle has been stored,
        // later calls stop at the guard above and do not try again.
        try
        {
            var panel = CcHost;
            // The Grid has no row or column definitions, so label, description and toggle share
            // one cell. Their placement comes only from margins and alignment.
            var row = new Grid { Margin = new Thickness(2, 10, 2, 0) };
            var label = new TextBlock
            {
                Text = "新消息图标弹出提醒",
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Top
            };
            // A resource reference rather than a fixed brush lets the text follow a replaced
            // "Text.Primary" resource, such as after a theme switch.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            row.Children.Add(label);

            // The top margin of 20 moves this text below the one-line label. The right margin of
            // 48 keeps the wrapped lines clear of the toggle sitting at the top right of the same
            // cell.
            var desc = new TextBlock
            {
                Text = "开启后：Dock 隐藏时，来消息的应用图标单独弹出跳动一次，点击直达该窗口",
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 20, 48, 0)
            };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            row.Children.Add(desc);

            // The toggle is placed top-right so it lines up with the label's first line.
            var toggle = new System.Windows.Controls.Primitives.ToggleButton
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            // TryFindResource returns null instead of throwing when "MacSwitch" is not found. In
            // that case the toggle keeps the default ToggleButton look.
            if (TryFindResource("MacSwitch") is Style sw) toggle.Style = sw;
            // Checking and unchecking go to the same handler, so it runs for both directions.
            toggle.Checked += OnAttentionPopSwitchToggled;
            toggle.Unchecked += OnAttentionPopSwitchToggled;
            // The toggle is stored before the row is inserted and synced, so the
            // SyncAttentionPopSwitch call below finds a non-null switch.
            _attentionPopSwitch = toggle;
            row.Children.Add(toggle);

            // Math.Min clamps the index to the current count. With zero or one existing children
            // the row is appended at the end; with two or more, for example five, it is inserted
            // at index 2 and becomes the third child.
            panel.Children.Insert(Math.Min(2, panel.Children.Count), row);
            // Resyncing on every open shows changes made to DockAttentionPopEnabled elsewhere
            // while the popup was closed. Because of the guard at the top, this handler is added
            // only once.
            ControlCenterPopup.Opened += (_, _) => SyncAttentionPopSwitch();
            // The initial sync makes the toggle match the setting before the popup has ever
            // opened.
            SyncAttentionPopSwitch();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the stack trace is dropped.
            App.Log("消息弹出开关注入失败: " + ex.Message);
        }
    }

    private void SyncAttentionPopSwitch()
    {
        // The switch is still null if InitAttentionPopSwitch has not run, or if it failed before
        // storing the toggle.
        if (_attentionPopSwitch == null)
        {
            return;
        }

        // Raising the flag before the write lets the Checked/Unchecked handler see that this
        // change came from code, not a click. If the stored value already equals IsChecked, no
        // event fires at all.
        _attentionSwitchSuppress = true;
        _attentionPopSwitch.IsChecked = App.CurrentApp.Settings.DockAttentionPopEnabled;
        // The flag is cleared straight after the assignment, so any later user click reaches the
        // handler with the flag false.
        _attentionSwitchSuppress = false;
    }
}
