/*
 * Runs the top-bar pill and its popups: it reveals and hides the bar, keeps the clock in step with
 * the minute, and opens and closes the control-center and theming popups. The constructor wires a
 * 180 ms hide timer, the mouse handlers on Bar, a window-message hook, appearance events and the
 * clock timer. Reveal, HidePill and ArmHide share the _revealed flag and _hideTimer, and they
 * route layout through ApplyIslandState. When a popup opens it gets its own painted surface and a
 * slide-in animation, and a low-level mouse hook closes the popups on any button press outside the
 * bar or popup windows. The hook stays installed until both popups are closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Services.Win32;
using SydaFen.Services.Snip;
using SydaFen.Services.Appearance;

using SydaFen.Services;
using SydaFen.Models;
using MediaBrush = System.Windows.Media.Brush;
using Microsoft.Win32;
using SydaFen.Views.ControlCenter;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace SydaFen.Views;

/// <summary>
/// 灵动岛：系统常驻态是紧凑水滴，媒体/剪贴板/反馈/拉伸才是临时态。
/// </summary>
public partial class TopBarWindow : Window
{
    // ── Dynamic island 灵动岛层 ──
    private string _toastGlyph = "\uE73E";
    private string _toastTitle = string.Empty;
    private double _screenWidthDip = 1920;
    private DynamicIslandState _lastAppliedState = (DynamicIslandState)(-1);
    private double _lastRingRatio = -1;
    private string _lastTodoSignature = string.Empty;
    private bool _shelfDirty = true;
    private string _lastCompactLyric = string.Empty;
    private string _lastExpandedLyric = string.Empty;
    // 电量指示 cluster 的最近一次渲染参数（Present, Percent, Charging, LowBattery）。
    private (bool Present, int Percent, bool Charging, bool LowBattery) _lastBatterySignature = (false, -2, false, false);
    // 系统条：12 格常驻复用，避免反复分配。
    private readonly RowDefinition[] _healthBarEmptyRows = new RowDefinition[12];
    private readonly RowDefinition[] _healthBarFillRows = new RowDefinition[12];
    private readonly Border[] _healthBarFills = new Border[12];
    private readonly Border[] _healthBarTracks = new Border[12];
    // 系统条 X 轴刻度标签。
    private readonly TextBlock[] _healthXLabels = new TextBlock[4];

    // 剪贴板分类筛选
    private string _clipKindFilter = string.Empty;

    // 启用的灵动岛页面
    private IReadOnlyList<DynamicIslandPage> _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(null);

    // 低电量提醒：记录已经提醒过的设备，避免重复提醒。
    private readonly HashSet<string> _lowBatteryAlertedDevices = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<string> _shelfFiles = new();
    private readonly Dictionary<System.Windows.Media.Imaging.BitmapSource, Color> _playlistAccentCache = new();
    private readonly List<PlaylistCardSlot> _playlistCardSlots = new();
    private int _playlistFocusGlobalIndex = -1;
    private int _playlistLastObservedCurrentIndex = -1;
    private int _playlistLastGlintIndex = -1;
    // 上一帧已实际渲染到槽位上的曲目身份签名。
    private string _playlistRenderedSignature = string.Empty;
    // 播放卡片后台色的过渡状态：当前在屏色 + 目标色。
    private Color _playlistStageColorCurrent = DefaultPlaylistAccentColor;
    private Color _playlistStageColorTarget = DefaultPlaylistAccentColor;
    private int _countdownMinutes = 30;
    private int _targetHour = 23;
    private readonly Dictionary<int, Button> _countdownPresetBtns = new();
    private int _pendingBrightness = -1;
    private readonly Dictionary<string, AppRowRefs> _appRows = new(StringComparer.OrdinalIgnoreCase);
    private readonly TranslateTransform _pillShift = new();
    /// <summary>
    /// Keeps, for each popup panel's TranslateTransform, the Changed handler attached during its
    /// slide-in. A reopen or a finished slide can then detach exactly that handler instead of
    /// stacking new ones.
    /// </summary>
    private readonly Dictionary<TranslateTransform, EventHandler> _popupShiftHandlers = new();

    internal TopBarWindow(ResourceDictionary? hostResources)
    {
        if (hostResources != null)
        {
            // The host dictionary is merged before InitializeComponent so resource lookups made
            // while the XAML loads can resolve against it.
            Resources.MergedDictionaries.Add(hostResources);
        }
        InitializeComponent();
        SnipEntryPoints.Register(QuickSnipButton);
        CcDockSizeSlider.ValueChanged += OnCcDockSizeChanged;
        CcLaunchpadSizeSlider.ValueChanged += OnCcLaunchpadSizeChanged;
        CcWidgetBlurSlider.ValueChanged += OnCcWidgetBlurChanged;

        // This message id is compared in WndProc to detect the broadcast sent when the taskbar is
        // recreated.
        _taskbarCreatedMsg = NativeMethods.RegisterWindowMessage("TaskbarCreated");

        // 默认整体上移收起，纯 Y translate
        _pillShift.Y = -56;
        Bar.RenderTransform = _pillShift;
        Bar.Opacity = 0;
        _revealed = false;

        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // The tick does not stop the timer while the cursor is over the pill, a popup is open or
        // focus is inside. It simply checks again every 180 ms and stops only right before it
        // hides.
        _hideTimer.Tick += (_, _) =>
        {
            if (IsCursorOverPill() || HasTopBarAnchoredPopupOpen || IsKeyboardFocusWithin)
            {
                return;
            }

            _hideTimer.Stop();
            HidePill();
        };

        // Reposition runs before InitIsland, so on this first call it centres the window from the
        // top-bar metrics. Later calls go through the island layout once _islandInited is set.
        InitializeCompactLayout();
        Reposition();
        InitIsland();
        // The power capsule shows a scheduled shutdown's countdown before its card is first built.
        AttachPowerPopupLifecycle();

        // The window handle only exists from SourceInitialized on, so the no-activate style, the
        // message hook and the backdrop change are applied here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            WindowChromeService.ApplyNoActivate(this);
            // 把 WndProc 挂进正式消息链 —— 重启 explorer 后靠它重隐藏桌面图标
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source?.AddHook(WndProc);
            BackdropService.DisableDwmBackdrop(this);
        };
        // 任何激活窗口都会顺带清掉非激活工具条的系统焦点。
        // 保持 WS_EX_NOACTIVATE，并把真正的键盘活动留给弹层。
        Deactivated += (_, _) =>
        {
            if (IsKeyboardFocusWithin)
            {
                Keyboard.ClearFocus();
            }

            WindowChromeService.RestoreNoActivate(this);
        };

        // 监听分辨率/缩放变化
        SystemEvents.DisplaySettingsChanged += OnTopDisplaysChanged;
        ThemeService.ThemeChanged += OnTopAppearanceChanged;
        AppearanceService.Changed += OnTopAppearanceChanged;

        // While the control center is open from the dock, enter and move events on Bar are ignored
        // unless the cursor really is over the pill. This stops the bar from revealing itself
        // because of that popup.
        Bar.MouseEnter += (_, _) =>
        {
            if (_controlCenterFromDock && !IsCursorOverPill())
            {
                return;
            }

            _hideTimer.Stop();
            SyncWheelHook(true);
            Reveal();
        };
        Bar.MouseMove += (_, _) =>
        {
            if (_controlCenterFromDock && !IsCursorOverPill())
            {
                return;
            }

            _hideTimer.Stop();
            Reveal();
        };
        // The wheel hook is released on leave only if the bar never revealed. A revealed bar keeps
        // it until it hides.
        Bar.MouseLeave += (_, _) =>
        {
            if (!_revealed)
            {
                SyncWheelHook(false);
            }
            ArmHide();
        };
        // These are static events, so they hold a reference to this window. Unsubscribing on close
        // lets the window be collected and stops handlers from running against a closed window.
        Closed += (_, _) =>
        {
            _clockTimer?.Stop();
            UninstallOutsideClickHook();
            UninstallWheelHook();
            SystemEvents.DisplaySettingsChanged -= OnTopDisplaysChanged;
            ThemeService.ThemeChanged -= OnTopAppearanceChanged;
            AppearanceService.Changed -= OnTopAppearanceChanged;
        };

        // The clock timer runs one shot per minute, as ScheduleNextClockTick shows. The first
        // UpdateClock call fills the text right away instead of waiting for the first tick.
        _clockTimer = new DispatcherTimer(DispatcherPriority.Background);
        _clockTimer.Tick += (_, _) =>
        {
            UpdateClock();
            ScheduleNextClockTick();
        };
        UpdateClock();
        ScheduleNextClockTick();
    }

    private void OnTopDisplaysChanged(object? sender, EventArgs e)
    {
        // The handler is queued onto this window's dispatcher, so Reposition runs on the UI thread
        // whichever thread raised the event. It is skipped once dispatcher shutdown has begun.
        if (!Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(Reposition);
        }
    }

    /// <summary>
    /// This is the same UI-thread hand-off as the display handler: a theme or appearance change
    /// repaints both the pill background and the popup glass.
    /// </summary>
    private void OnTopAppearanceChanged()
    {
        if (!Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyPillBackground();
                UpdatePopupGlass();
            }));
        }
    }

    /// <summary>
    /// Before the island exists, the window is centred from the primary width. For example, lw 1920
    /// and Width 400 give Left 760. After that, the island state owns size and position.
    /// </summary>
    private void Reposition()
    {
        // 锚到主屏：左上角为原点，宽度取主屏宽度，缺省时退回 1280
        var lw = SystemParameters.PrimaryScreenWidth > 0 ? SystemParameters.PrimaryScreenWidth : 1280;

        _screenLeftDip = 0;
        _screenTopDip = 0;
        _screenWidthDip = lw;

        if (_islandInited)
        {
            ApplyIslandState(animate: false);
            return;
        }

        ApplyTopBarMetrics(lw);
        Left = (lw - Width) / 2;
        Top = 0;
    }

    // 时钟跳秒：算出距下一整分钟的毫秒数直接排单次触发。
    // 这样空闲时每分钟只醒 1 次（DispatcherTimer 已是 Background 优先级，不进渲染帧）。
    private void ScheduleNextClockTick()
    {
        if (_clockTimer == null)
        {
            return;
        }
        var now = DateTime.Now;
        // 距下一个整分钟的毫秒数；加 80ms 余量确保跨过整分钟边界后再 UpdateClock
        var msToNextMinute = (60 - now.Second) * 1000 - now.Millisecond + 80;
        // Near the boundary, at 12:00:59.950, the result would be 130 ms. It is raised to 1000,
        // and the next schedule then computes 59000 − 950 + 80 = 58130 ms.
        if (msToNextMinute < 1000)
        {
            // 至少留 1 秒缓冲
            msToNextMinute = 1000;
        }
        _clockTimer.Stop();
        _clockTimer.Interval = TimeSpan.FromMilliseconds(msToNextMinute);
        _clockTimer.Start();
    }

    /// <summary>
    /// This uses two tests. While Bar is drawn, it hit-tests Bar itself with a 12-unit margin.
    /// Otherwise it compares the cursor against the window rectangle in DIPs, with 12 DIP of slack
    /// on each side, 2 DIP above and none below.
    /// </summary>
    private bool IsCursorOverPill()
    {
        if (!NativeMethods.GetCursorPos(out var p))
        {
            return false;
        }
        // 判「鼠标是否在灵动岛/顶栏药丸上」须先看本窗口自己的可见态。
        if (Bar.IsVisible && Bar.Opacity > 0.05 &&
            Bar.ActualWidth > 0 && Bar.ActualHeight > 0)
        {
            return ContainsPhysical(Bar, p, 12);
        }

        double dpiScale = 1.0;
        // GetDpiForMonitor with type 0 asks for the effective DPI and returns 0 on success. For
        // example, 144 DPI gives a scale of 1.5, so a cursor at physical (1500, 3) becomes (1000,
        // 2) in DIPs.
        var hMon = NativeMethods.MonitorFromPoint(p, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (hMon != IntPtr.Zero &&
            NativeMethods.GetDpiForMonitor(hMon, 0, out uint dpiX, out _) == 0 &&
            dpiX > 0)
        {
            dpiScale = dpiX / 96d;
        }
        var dipX = p.X / dpiScale;
        var dipY = p.Y / dpiScale;
        var pillRect = new System.Windows.Rect(
            Left,
            Top,
            Width,
            Height);
        return dipX >= pillRect.Left - 12 && dipX <= pillRect.Right + 12 &&
               dipY >= pillRect.Top - 2 && dipY <= pillRect.Bottom;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm");
        IslandHeaderClock.Text = ClockText.Text;
        // DayOfWeek counts from Sunday = 0, which is how it indexes WeekNames. For example, this
        // prints "3月5日" followed by that day's name.
        DateText.Text = $"{now.Month}月{now.Day}日 {WeekNames[(int)now.DayOfWeek]}";
        if (_islandInited)
        {
            ApplyIslandState(animate: false);
        }
    }

    /// <summary>
    /// Reveal can be called from any thread and is re-posted to the UI thread. Mouse moves call it
    /// over and over, so the _revealed check makes the repeat calls do nothing after the first.
    /// </summary>
    public void Reveal()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Reveal);
            return;
        }
        // 桌面原位锁态：灵动岛静止；不能仅靠窗口 Hide，
        // 鼠标悬停/滚轮仍可能触发 Reveal 在锁态下把岛叠上壁纸
        {
            var app = App.CurrentApp;
            if (app != null && app.IsDesktopShellLocked)
            {
                return;
            }
        }
        // The hide timer is stopped before the off, fullscreen and already-revealed checks. A
        // pending hide is cancelled even when no reveal follows.
        _hideTimer.Stop();
        // 关闭态——永远不 reveal
        if (CurrentTopBarMode == "off")
        {
            return;
        }
        if (_fullscreenSuppressed)
        {
            return;
        }
        if (_revealed)
        {
            return;
        }

        _revealed = true;
        _hasToast = false;  // 紧凑水滴不绘 toast，清状态后下一刻 ApplyIslandState → Compact
        _toastTimer?.Stop();
        ApplyIslandState(animate: true);
    }

    public void RevealOnScreen(double boundsLeft, double boundsTop, double boundsWidth, double scale)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RevealOnScreen(boundsLeft, boundsTop, boundsWidth, scale));
            return;
        }
        // The bounds come in physical pixels and are divided by scale to get DIPs. For example,
        // left 2560, width 2560 and scale 2 become 1280 and 1280. A non-positive scale is treated
        // as 1.
        if (scale <= 0)
        {
            scale = 1.0;
        }
        var dipLeft = boundsLeft / scale;
        var dipTop = boundsTop / scale;
        var dipWidth = boundsWidth / scale;
        // 屏区变化（外接屏 / DPI 切换）→ Reveal 后同步尺寸，避免窗口宽度还停在旧值
        bool screenChanged = Math.Abs(_screenLeftDip - dipLeft) > 0.5 ||
                             Math.Abs(_screenTopDip - dipTop) > 0.5 ||
                             Math.Abs(_screenWidthDip - dipWidth) > 0.5;
        _screenLeftDip = dipLeft;
        _screenTopDip = dipTop;
        _screenWidthDip = dipWidth;
        Reveal();
        // Reveal returns early when the bar is already revealed, so a move to a different screen
        // needs this separate relayout. Differences of 0.5 DIP or less count as the same screen.
        if (screenChanged)
        {
            ApplyIslandState(animate: false);
        }
    }

    public void RevealOnPrimary()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RevealOnPrimary);
            return;
        }
        double dipWidth = SystemParameters.PrimaryScreenWidth > 0 ? SystemParameters.PrimaryScreenWidth : 1280;
        // This is the primary-screen version of RevealOnScreen. The origin is fixed at 0,0 and the
        // width falls back to 1280 when the system reports none.
        bool screenChanged = Math.Abs(_screenLeftDip) > 0.5 || Math.Abs(_screenTopDip) > 0.5 || Math.Abs(_screenWidthDip - dipWidth) > 0.5;
        _screenLeftDip = 0;
        _screenTopDip = 0;
        _screenWidthDip = dipWidth;
        Reveal();
        if (screenChanged)
        {
            ApplyIslandState(animate: false);
        }
    }

    /// <summary>
    /// Hiding is refused while a snip is suppressing dismissal, while an anchored popup is open,
    /// while the cursor is over the pill or while focus is inside. Only then does the island
    /// animate back to its hidden state.
    /// </summary>
    private void HidePill()
    {
        // 全屏截图期间主页不能自动收起；只有摘要 / Pin 的显式关闭动作本身可以收起。
        if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false))
        {
            return;
        }
        if (!_revealed || HasTopBarAnchoredPopupOpen || IsCursorOverPill() || IsKeyboardFocusWithin)
        {
            return;
        }

        _revealed = false;
        ApplyIslandState(animate: true);
    }

    /// <summary>
    /// The timer is started only when it is not already running, so repeated leave events do not
    /// push the hide further out.
    /// </summary>
    private void ArmHide()
    {
        if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false))
        {
            return;
        }
        if (HasTopBarAnchoredPopupOpen || IsCursorOverPill() || IsKeyboardFocusWithin)
        {
            return;
        }
        if (!_hideTimer.IsEnabled)
        {
            _hideTimer.Start();
        }
    }

    public void NotifyPopupOpen() => _hideTimer.Stop();
    public void NotifyPopupClosed() => ArmHide();

    private void ApplyPillBackground()
    {
        // When the clear-glass path repaints the window itself, no brush is assigned. Otherwise
        // the toolbar brush is passed through ClearGlassService.Background along with a tag
        // string.
        if (ClearGlassService.Enabled && !SystemParameters.HighContrast &&
            ClearGlassService.TryRepaintWindow(this))
        {
            return;
        }

        Bar.Background = ClearGlassService.Background(
            AppearanceService.ToolbarBrush(),
            "ApplyPillBackground:Bar.Background:AppearanceService.ToolbarBrush()");
    }

    // ── 自绘打开 / 关闭动画 ──
    // 方案：WPF 在同一个 HWND 里绘制 popup 自己的立体/渐变层，不再额外叠 DWM
    // 效果窗。popup 面板的 RenderTransform.Y 由动画驱动。

    /// <summary>
    /// 把系统信息（CPU / RAM / 电量）推到顶部胶囊，并控制电量的显隐。
    /// </summary>
    private void SyncSystemInfo()
    {
        var info = App.CurrentApp?.SystemInfo;
        if (info == null)
        {
            return;
        }

        CpuText.Text = info.CpuAvailable ? $"CPU {info.CpuPercent:0}%" : "CPU —";
        RamText.Text = $"RAM {info.RamPercent:0}%";
        // A negative BatteryPercent is treated as "no battery", so the whole battery cluster is
        // collapsed instead of showing a number.
        if (info.BatteryPercent < 0)
        {
            CcBattCluster.Visibility = Visibility.Collapsed;
            BattText.Text = string.Empty;
        }
        else
        {
            CcBattCluster.Visibility = Visibility.Visible;
            BattText.Text = $"{info.BatteryPercent}%";
        }
    }

    // Mouse hook for click-outside dismissal
    private nint _mouseHook = IntPtr.Zero;

    /// <summary>
    /// WndProc 消息钩子：监听 TaskbarCreated 重启广播，重隐藏桌面图标。
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == (int)_taskbarCreatedMsg)
        {
            // explorer 重启后任务栏会被恢复成可见；顺手把它隐回去，
            // 否则用户要在专注状态下打开任务栏。
            if (TaskbarService.HiddenByUs)
            {
                Dispatcher.BeginInvoke(() => TaskbarService.Hide());
            }
            Dispatcher.BeginInvoke(DesktopIconsService.RehideIfHidden);
        }
        else if (msg == NativeMethods.WM_SETTINGCHANGE)
        {
            Dispatcher.BeginInvoke(ThemeService.OnSettingChange);
            if (IsWallpaperOrThemeSettingChange(wParam, lParam))
            {
                Dispatcher.BeginInvoke(App.CurrentApp.RefreshGlassSurfaces);
            }
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// WM_SETTINGCHANGE carries either the SPI code in wParam or, in lParam, a pointer to the name
    /// of the changed section. Any of these five names, in any case, counts as a wallpaper or theme
    /// change.
    /// </summary>
    private static bool IsWallpaperOrThemeSettingChange(nint wParam, nint lParam)
    {
        if (wParam == NativeMethods.SPI_SETDESKWALLPAPER)
        {
            return true;
        }

        if (lParam == IntPtr.Zero)
        {
            return false;
        }

        var area = Marshal.PtrToStringUni(lParam);
        if (string.IsNullOrEmpty(area))
        {
            return false;
        }

        return area.Equals("Desktop", StringComparison.OrdinalIgnoreCase) ||
               area.Equals("Wallpaper", StringComparison.OrdinalIgnoreCase) ||
               area.Equals("ImmersiveColorSet", StringComparison.OrdinalIgnoreCase) ||
               area.Equals("WindowsThemeElement", StringComparison.OrdinalIgnoreCase) ||
               area.Equals("Personalize", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The open sequence is: update the buttons, pause hiding, install the outside-click hook, make
    /// the popup HWND transparent, give the panel its surface, then slide it in and re-anchor it.
    /// </summary>
    private void OnPopupOpened(object? sender, EventArgs e)
    {
        UpdateExpandedButtons();
        // 坞栏呼出的控制中心会自己管状态，别让这里把它当成 TopBar 菜单。
        if (sender != ControlCenterPopup || !_controlCenterFromDock)
        {
            // A control center opened from the dock does not stop the top bar's hide timer,
            // because that popup is not treated as a top-bar menu.
            NotifyPopupOpen();
        }
        InstallOutsideClickHook();

        // 面板自己绘制立体层，并滑动打开。
        if (sender is not Popup popup) return;
        if (popup.Child is not Border panel) return;

        if (PresentationSource.FromVisual(panel) is HwndSource popupHwndSrc)
        {
            if (popupHwndSrc.CompositionTarget != null)
            {
                popupHwndSrc.CompositionTarget.BackgroundColor = Colors.Transparent;
            }
            BackdropService.ClearPopupBackdrop(popupHwndSrc.Handle);
        }

        // The panel is laid out before the glass capture so it has a real size to capture.
        panel.UpdateLayout();

        if (SydaFen.Services.Appearance.ClearGlassService.Enabled)
        {
            if (!SydaFen.Services.Appearance.ClearGlassService.CaptureLiveSurfaceNowSync(this, panel, 90))
            {
                SydaFen.Services.Appearance.ClearGlassService.NotifyLiveSurfaceOpened(this, panel);
            }
            panel.Background = SydaFen.Services.Appearance.ClearGlassService.PanelBrush(panel);
        }
        else
        {
            panel.Background = AppearanceService.PopupBrush();
        }

        var shift = panel.RenderTransform as TranslateTransform ?? new TranslateTransform();
        panel.RenderTransform = shift;
        // If a previous slide on this transform has not finished, its frame handler is detached
        // first. This keeps each transform to at most one handler.
        if (_popupShiftHandlers.Remove(shift, out var staleHandler))
        {
            shift.Changed -= staleHandler;
        }
        // Both animations are cleared with null and the values are set to rest (Y 0, opacity 1).
        // With reduced motion the panel is therefore shown in place at once.
        shift.BeginAnimation(TranslateTransform.YProperty, null);
        panel.BeginAnimation(UIElement.OpacityProperty, null);
        shift.Y = 0;
        panel.Opacity = 1;

        if (!SydaFen.Services.Appearance.ClearGlassService.ReducedMotion)
        {
            // A dock-opened control center slides in from 8 below; every other popup drops in from
            // 6 above, over 180 ms with ease-out.
            var shiftFrom = (popup == ControlCenterPopup && _controlCenterFromDock) ? 8.0 : -6.0;
            var dur = TimeSpan.FromMilliseconds(180);
            var slideIn = new DoubleAnimation(shiftFrom, 0, dur)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            EventHandler onShiftChanged = (_, _) =>
            {
                // 每帧前跑实时镜头 Tick
                SydaFen.Services.Appearance.LiveBackdropCaptureService.RequestImmediateCapture();
            };
            _popupShiftHandlers[shift] = onShiftChanged;
            shift.Changed += onShiftChanged;
            // On completion the frame handler is removed and the animation is released so the
            // local Y of 0 holds. The surface is refreshed only if the popup is still open by
            // then.
            slideIn.Completed += (_, _) =>
            {
                if (_popupShiftHandlers.Remove(shift, out var h))
                {
                    shift.Changed -= h;
                }
                shift.BeginAnimation(TranslateTransform.YProperty, null);
                ApplyPopupSurface(popup.IsOpen);
            };
            shift.BeginAnimation(TranslateTransform.YProperty, slideIn);
        }
        panel.UpdateLayout();
        // 弹层宽度可能由上一帧位置反馈改过 Left。动画接管 Y 后立即重新锚定，布局完成后再锚一次。
        Action reanchor = () => UpdatePopupLayoutNow();
        // Re-anchoring runs once now and once more at Loaded priority, after the pending layout
        // pass has settled the panel size.
        reanchor();
        panel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, reanchor);

        SydaFen.Services.Appearance.GlassReadability.Apply(panel, dark: false);
        if (popup == ControlCenterPopup)
        {
            SyncSystemInfo();
            SyncWidgetBlurSlider();
            SyncIconSizeSliders();
        }
    }
    private void SyncWidgetBlurSlider() => CcWidgetBlurSlider.SetValueSilent(Math.Round(SydaFen.Services.Appearance.GlassTuning.Blur));
    private void SyncIconSizeSliders()
    {
        var s = App.CurrentApp?.Settings;
        if (s == null) return;
        // DockIconScale is a fraction, while the slider works in percent. For example, 1.25 shows
        // as 125.
        CcDockSizeSlider.SetValueSilent(Math.Round(s.DockIconScale * 100));
        CcLaunchpadSizeSlider.SetValueSilent(s.LaunchpadIconSize);
    }
    // Once a popup has slid in, its surface gets the current glass or popup brush.
    private void ApplyPopupSurface(bool open)
    {
        if (open) UpdatePopupGlass();
    }
    // Re-anchors the open popups to their current size: the control center is refitted, and
    // nudging the offset makes WPF recompute each popup's placement.
    private void UpdatePopupLayoutNow()
    {
        if (ControlCenterPopup.IsOpen) FitControlCenterHeight();
        foreach (var popup in new[] { ControlCenterPopup, ThemingCenterPopup })
        {
            if (!popup.IsOpen) continue;
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 1;
            popup.HorizontalOffset = offset;
        }
    }
    /// <summary>
    /// Closing the control center also clears the dock origin and anchor, leaves the power view and
    /// restores the normal placement. The next open then starts from the top-bar layout.
    /// </summary>
    private void OnPopupClosed(object? sender, EventArgs e)
    {
        if (sender == ControlCenterPopup)
        {
            _controlCenterFromDock = false;
            _dockControlCenterAnchor = null;
            SetPowerViewOpen(false);
            RestoreTopBarPopupPlacement();
        }
        UpdateExpandedButtons();
        SydaFen.Services.Appearance.ClearGlassService.SyncLiveExcludedWindows();
        // The mouse hook stays as long as either popup is open, and is removed only when both are
        // closed.
        if (!ControlCenterPopup.IsOpen && !ThemingCenterPopup.IsOpen) UninstallOutsideClickHook();
        ArmHide();
        if (!HasTopBarAnchoredPopupOpen && !IsCursorOverPill())
        {
            ApplyIslandState(true);
        }
    }

    private void InstallOutsideClickHook()
    {
        if (_mouseHook != IntPtr.Zero) return;
        // The delegate is kept in a field while the hook is installed. Otherwise the garbage
        // collector could free it while Windows still calls it.
        _mouseHookProc = OnLowLevelMouse;
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseHookProc, NativeMethods.GetModuleHandle(null), 0);
        // A failed install is only logged. Outside clicks then no longer close the popups, but
        // everything else keeps working.
        if (_mouseHook == IntPtr.Zero)
        {
            App.Log($"弹层外部点击钩子安装失败: Win32 错误 {Marshal.GetLastWin32Error()}");
        }
    }

    private void UninstallOutsideClickHook()
    {
        if (_mouseHook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_mouseHook);
        _mouseHook = IntPtr.Zero;
        _mouseHookProc = null;
    }

    /// <summary>
    /// This hook sees every mouse event in the system, so the cheap checks come first: a valid
    /// code, an open popup and a button-down message. Every path still passes the event on with
    /// CallNextHookEx.
    /// </summary>
    private nint OnLowLevelMouse(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0 && (ControlCenterPopup.IsOpen || ThemingCenterPopup.IsOpen) && IsButtonDownMessage((int)wParam))
            {
                if (SnipDismissalGuard.IsSuppressed || (App.CurrentApp?.Snip.IsSnipping ?? false))
                {
                    return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
                }

                var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                if (SnipEntryPoints.ProtectMouseDown(info.pt.X, info.pt.Y))
                {
                    return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
                }
                if (!IsInsideOurSurfaces(info.pt))
                {
                    // The guard version is captured at click time. If a snip raised the guard
                    // before the queued close runs, CanDismiss rejects the stale click.
                    var revision = SnipDismissalGuard.Version;
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (!SnipDismissalGuard.CanDismiss(revision)) return;
                        if (App.CurrentApp?.Snip.IsSnipping ?? false) return;
                        ClosePopups();
                    });
                }
            }
        }
        catch { }
        // Exceptions are caught above, so nothing is thrown back into the native hook chain.
        return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private static bool IsButtonDownMessage(int msg) => msg
        is NativeMethods.WM_LBUTTONDOWN or NativeMethods.WM_RBUTTONDOWN or NativeMethods.WM_MBUTTONDOWN
            or NativeMethods.WM_NCLBUTTONDOWN or NativeMethods.WM_NCRBUTTONDOWN or NativeMethods.WM_NCMBUTTONDOWN;

    /// <summary>
    /// Screen rectangles are treated as half-open, with right and bottom excluded. The dock anchor
    /// of a dock-opened control center also counts as inside, with a 4-unit margin, so clicking it
    /// does not close the popup.
    /// </summary>
    private bool IsInsideOurSurfaces(NativeMethods.POINT pt)
    {
        foreach (var hwnd in VisibleSurfaceHandles())
        {
            if (!NativeMethods.GetWindowRect(hwnd, out var r)) continue;
            if (pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom) return true;
        }

        if (_controlCenterFromDock && ControlCenterPopup.IsOpen &&
            _dockControlCenterAnchor != null &&
            ContainsPhysical(_dockControlCenterAnchor, pt, 4))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// This is a lazy sequence. It yields the bar's handle only while the window is visible, and
    /// the handle of each open popup whose child has an HWND source.
    /// </summary>
    private IEnumerable<nint> VisibleSurfaceHandles()
    {
        var topBarHandle = new WindowInteropHelper(this).Handle;
        if (topBarHandle != IntPtr.Zero && IsVisible)
        {
            yield return topBarHandle;
        }

        foreach (var popup in new[] { ControlCenterPopup, ThemingCenterPopup })
        {
            if (popup.IsOpen && popup.Child != null &&
                PresentationSource.FromVisual(popup.Child) is HwndSource src &&
                src.Handle != IntPtr.Zero)
            {
                yield return src.Handle;
            }
        }
    }

    private void OnOpenLaunchpad(object sender, RoutedEventArgs e)
    {
        ClosePopups();
        App.CurrentApp.ToggleLaunchpad();
    }

    private void OnOpenWidgetGallery(object sender, RoutedEventArgs e)
    {
        ClosePopups();
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
        {
            App.CurrentApp.Launchpad.HideLaunchpad();
        }

        App.CurrentApp.ShowWidgetGallery();
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        ClosePopups();
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
        {
            App.CurrentApp.Launchpad.HideLaunchpad();
        }

        App.CurrentApp.ShowSettings();
    }

    private void OnSnip(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.StartSnip();
    }

    /// <summary>
    /// The setting is flipped, saved and then applied, so the saved value and the visible file zone
    /// agree.
    /// </summary>
    private void OnToggleFileZone(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Settings.ShowFileZone = !App.CurrentApp.Settings.ShowFileZone;
        App.CurrentApp.SaveSettings();
        App.CurrentApp.ApplyFileZoneVisibility();
    }

    private void OnOpenThemingCenter(object sender, RoutedEventArgs e)
    {
        // The open state is read before ClosePopups would close this popup. That makes the button
        // a toggle: it reopens only if the popup was closed.
        var shouldOpen = !ThemingCenterPopup.IsOpen;
        ClosePopups();
        CloseUtilityHub();
        if (App.CurrentApp.Launchpad?.IsVisible == true)
        {
            App.CurrentApp.Launchpad.HideLaunchpad();
        }
        if (shouldOpen)
        {
            SyncThemingCenterControls();
            ThemingCenterPopup.IsOpen = true;
        }
    }
}
