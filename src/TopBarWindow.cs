/*
 * A partial WPF window class for a top-of-screen pill that shows on hover, hides after a delay,
 * and hosts control-center and theming popups. Mouse enter and move call Reveal, mouse leave calls
 * ArmHide, and the 180 ms hide timer calls HidePill; each path ends in ApplyIslandState. Before
 * hiding, the code checks whether the cursor is over the pill, whether a popup is open and whether
 * the window has keyboard focus. While a popup is open, a global low-level mouse hook closes the
 * popups on clicks outside the window's own surfaces. Quick sliders write volume directly and
 * throttle brightness. A window procedure reacts to taskbar restarts and setting changes.
 */
using SydaFen.Services; using SydaFen.Services.Appearance; using SydaFen.Services.Snip; using SydaFen.Services.Win32; using SydaFen.Models; using System; using System.Collections.Generic; using System.Threading.Tasks; using System.Runtime.InteropServices; using System.Diagnostics; using System.IO; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Input; using System.Windows.Threading; namespace SydaFen.Views { public partial class TopBarWindow : Window {
 /// <summary>
 /// Closes the popup first, then queues the cast call at Background priority on a thread-pool task,
 /// so the popup's close is processed before the system cast UI opens.
 /// </summary>
 private void TriggerScreenCast(bool wirelessCast) { ControlCenterPopup.IsOpen=false; Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,new Action(()=>{ if(wirelessCast)Task.Run(ScreenCastService.OpenWirelessCast); else Task.Run(ScreenCastService.OpenProjectFlyout); })); }
 /// <summary>
 /// Ignored while _quickSuppress is set or the popup is closed, so values set from code don't write
 /// back to the system. The value is rounded, for example 42.6 becomes 43. Any value above zero
 /// also clears an active mute.
 /// </summary>
 private void OnQuickVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if(_quickSuppress||!ControlCenterPopup.IsOpen)return; int percent=(int)Math.Round(e.NewValue); AudioService.SetVolumePercent(percent); if(AudioService.GetMuted()==1&&percent>0)AudioService.SetMuted(false); if(_valueVolume!=null)_valueVolume.Text=$"{percent}%"; if(_muteGlyph!=null)_muteGlyph.Text="\uE767"; if(_muteChip!=null)_muteChip.Background=ClearGlassService.Background(ChipOn, "OnQuickVolumeChanged:_muteChip.Background:ChipOn"); }
 /// <summary>
 /// Debounce: each change stores the latest percent and restarts a 75 ms timer, so a drag with 10
 /// ms steps sends one Set call 75 ms after the drag pauses. The label still updates on every step.
 /// Removing the Tick handler before adding it keeps exactly one handler attached.
 /// </summary>
 private void OnQuickBrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if(_quickSuppress||!ControlCenterPopup.IsOpen)return; int percent=(int)Math.Round(e.NewValue); if(_valueBrightness!=null)_valueBrightness.Text=$"{percent}%"; _pendingBrightness=percent; if(_brightnessThrottle==null)_brightnessThrottle=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(75)}; _brightnessThrottle.Tick-=OnBrightnessThrottleTick; _brightnessThrottle.Tick+=OnBrightnessThrottleTick; _brightnessThrottle.Stop(); _brightnessThrottle.Start(); }
 /// <summary>
 /// Sends the pending value at once. If nothing is pending (-1), it falls back to the slider's
 /// current value. It resets the sentinel before the background Set call, so a later timer tick
 /// won't send the value again.
 /// </summary>
 private void FlushBrightnessNow() { _brightnessThrottle?.Stop(); int value=_pendingBrightness; if(value<0&&_sliderBrightness!=null)value=(int)Math.Round(_sliderBrightness.Value); if(value<0)return; _pendingBrightness=-1; Task.Run(()=>BrightnessService.Set(value));}
 /// <summary>
 /// Timer path: the timer stops after one tick and sends the pending value only if one exists.
 /// </summary>
 private void OnBrightnessThrottleTick(object sender, EventArgs e) { _brightnessThrottle?.Stop(); int value=_pendingBrightness; if(value<0)return; _pendingBrightness=-1; Task.Run(()=>BrightnessService.Set(value)); }
 /// <summary>
 /// _pendingBrightness uses -1 as "nothing pending". _screenWidthDip holds 1920 until Reposition or
 /// a RevealOn call sets the real width. The health-bar arrays have a fixed size of 12 and the
 /// x-labels a fixed size of 4. The HashSet and the icon cache compare keys case-insensitively.
 /// </summary>
 public bool IsRevealed => _revealed; private string _toastGlyph = "\uE73E"; private string _toastTitle = string.Empty; private double _screenWidthDip = 1920; private DynamicIslandState _lastAppliedState = (DynamicIslandState)(-1); private double _lastRingRatio = -1; private string _lastTodoSignature = string.Empty; private bool _shelfDirty = true; private string _lastCompactLyric = string.Empty; private string _lastExpandedLyric = string.Empty; private (bool present,int pct,bool charging,bool low) _lastBatterySignature = (false,-2,false,false); private readonly RowDefinition[] _healthBarEmptyRows=new RowDefinition[12]; private readonly RowDefinition[] _healthBarFillRows=new RowDefinition[12]; private readonly Border[] _healthBarFills=new Border[12]; private readonly Border[] _healthBarTracks=new Border[12]; private readonly TextBlock[] _healthXLabels=new TextBlock[4]; private string _clipKindFilter = string.Empty; IReadOnlyList<DynamicIslandPage> _enabledPages=DynamicIslandPolicy.ResolveEnabledPages(null); private readonly HashSet<string> _lowBatteryAlertedDevices=new(StringComparer.OrdinalIgnoreCase); private readonly List<Border> _sysCoreFills=new List<Border>(); private readonly List<(Grid root,Image icon,Border fill,TextBlock name,TextBlock pct,TextBlock mem)> _sysProcRows=new List<(Grid root,Image icon,Border fill,TextBlock name,TextBlock pct,TextBlock mem)>(); private readonly Dictionary<string, ImageSource> _sysProcIconCache=new(StringComparer.OrdinalIgnoreCase); private readonly List<string> _shelfFiles = new List<string>(); int _countdownMinutes=30; int _targetHour=23; private int _pendingBrightness = -1; readonly TranslateTransform _pillShift = new TranslateTransform();
 /// <summary>
 /// Zero means no hook is installed; install and uninstall both check this before acting.
 /// </summary>
 nint _mouseHook = IntPtr.Zero;
 public TopBarWindow() : this(null) { }
 /// <summary>
 /// Host resources are merged before InitializeComponent so the XAML can resolve them. The pill
 /// starts 56 DIP above the screen and fully transparent. Each hide-timer tick checks the
 /// conditions again and stops only once the cursor, popups and focus are all gone. The WndProc
 /// hook and backdrop calls wait for SourceInitialized, because the window handle exists only then.
 /// While the control center is open from the dock, mouse events outside the pill are ignored.
 /// Closed detaches the static event subscriptions, which would otherwise keep this window
 /// referenced.
 /// </summary>
 internal TopBarWindow(ResourceDictionary? hostResources) { if(hostResources!=null)Resources.MergedDictionaries.Add(hostResources); InitializeComponent(); SnipEntryPoints.Register(QuickSnipButton); _taskbarCreatedMsg = NativeMethods.RegisterWindowMessage("TaskbarCreated"); _pillShift.Y = -56; Bar.RenderTransform = _pillShift; Bar.Opacity = 0; _revealed = false; _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) }; _hideTimer.Tick += (_, _) => { if (IsCursorOverPill() || HasTopBarAnchoredPopupOpen || IsKeyboardFocusWithin) return; _hideTimer.Stop(); HidePill(); }; InitializeCompactLayout(); Reposition(); InitIsland(); SourceInitialized += (_, _) => { WindowChromeService.ApplyNoActivate(this); HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc); BackdropService.DisableDwmBackdrop(this); }; Deactivated += (_,_) => { if (IsKeyboardFocusWithin) Keyboard.ClearFocus(); WindowChromeService.RestoreNoActivate(this); }; Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnTopDisplaysChanged; ThemeService.ThemeChanged += OnTopAppearanceChanged; AppearanceService.Changed += OnTopAppearanceChanged; Bar.MouseEnter += (_, _) => { if (_controlCenterFromDock && !IsCursorOverPill()) return; _hideTimer.Stop(); SyncWheelHook(true); Reveal(); }; Bar.MouseMove += (_, _) => { if (_controlCenterFromDock && !IsCursorOverPill()) return; _hideTimer.Stop(); Reveal(); }; Bar.MouseLeave += (_, _) => { if (!_revealed) SyncWheelHook(false); ArmHide(); }; Closed += (_, _) => { _clockTimer?.Stop(); UninstallOutsideClickHook(); UninstallWheelHook(); Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnTopDisplaysChanged; ThemeService.ThemeChanged -= OnTopAppearanceChanged; AppearanceService.Changed -= OnTopAppearanceChanged; }; _clockTimer = new DispatcherTimer(DispatcherPriority.Background); _clockTimer.Tick += (_, _) => { UpdateClock(); ScheduleNextClockTick(); }; UpdateClock(); ScheduleNextClockTick(); }
 /// <summary>
 /// These events can arrive off the UI thread, so the work is queued on the dispatcher and skipped
 /// once shutdown has begun.
 /// </summary>
 private void OnTopDisplaysChanged(object? sender, EventArgs e) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(Reposition);} private void OnTopAppearanceChanged() { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() => { ApplyPillBackground(); UpdatePopupGlass(); }); }
 /// <summary>
 /// A zero primary width falls back to 1280. Once the island is initialized, ApplyIslandState
 /// places the window. Otherwise the bar is centered: width 1920 with Width 400 gives Left 760.
 /// </summary>
 private void Reposition() { double width = SystemParameters.PrimaryScreenWidth>0 ? SystemParameters.PrimaryScreenWidth : 1280; _screenLeftDip = 0; _screenTopDip = 0; _screenWidthDip = width; if(_islandInited){ApplyIslandState(false);return;} ApplyTopBarMetrics(width); Left = (width - Width) / 2; Top = 0; }
 /// <summary>
 /// Aligns ticks to minute boundaries with an 80 ms margin. At 12:00:45.300 the interval is
 /// (60−45)·1000 − 300 + 80 = 14780 ms. The floor is 1 s.
 /// </summary>
 private void ScheduleNextClockTick() { if (_clockTimer == null) return; int ms = Math.Max(1000, (60 - DateTime.Now.Second) * 1000 - DateTime.Now.Millisecond + 80); _clockTimer.Stop(); _clockTimer.Interval = TimeSpan.FromMilliseconds(ms); _clockTimer.Start();}
 /// <summary>
 /// GetCursorPos returns physical pixels. A visible, non-transparent bar is tested directly with a
 /// 12 px margin. Otherwise the point is divided by the monitor's effective DPI scale (144 dpi
 /// gives 1.5, so 1500 becomes 1000 DIP) and compared with the window bounds, widened 12 DIP on
 /// each side and 2 DIP above.
 /// </summary>
 private bool IsCursorOverPill() { if (!NativeMethods.GetCursorPos(out NativeMethods.POINT pt)) return false; if (Bar.IsVisible && Bar.Opacity > 0.05 && Bar.ActualWidth > 0 && Bar.ActualHeight > 0) return ContainsPhysical(Bar, pt, 12); double scale = 1.0; IntPtr monitor = NativeMethods.MonitorFromPoint(pt, 2); if (monitor != IntPtr.Zero && NativeMethods.GetDpiForMonitor(monitor, 0, out uint dx, out _) == 0 && dx > 0) scale = dx / 96.0; double x = pt.X / scale, y = pt.Y / scale; return x >= Left - 12 && x <= Left + Width + 12 && y >= Top - 2 && y <= Top + Height; }
 /// <summary>
 /// WeekNames is indexed by DayOfWeek, where Sunday is 0.
 /// </summary>
 private void UpdateClock() { DateTime now = DateTime.Now; ClockText.Text = now.ToString("HH:mm"); IslandHeaderClock.Text = ClockText.Text; DateText.Text = $"{now.Month}月{now.Day}日 {WeekNames[(int)now.DayOfWeek]}"; if (_islandInited) ApplyIslandState(false); }
 /// <summary>
 /// Marshals to the UI thread. Does nothing when the mode is off, fullscreen suppresses the bar, or
 /// it is already revealed. Revealing clears any pending toast.
 /// </summary>
 public void Reveal() { if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(Reveal);return;} _hideTimer.Stop(); if(CurrentTopBarMode=="off" || _fullscreenSuppressed)return; if(_revealed)return; _revealed=true; _hasToast=false; _toastTimer?.Stop(); ApplyIslandState(true); }
 /// <summary>
 /// Converts physical bounds to DIP, for example 3840 px at scale 2 gives 1920. Reveal returns
 /// early when the pill is already revealed, so a move of more than 0.5 DIP gets its own
 /// ApplyIslandState call to re-place it.
 /// </summary>
 public void RevealOnScreen(double boundsLeft, double boundsTop, double boundsWidth, double scale) { if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(()=>RevealOnScreen(boundsLeft,boundsTop,boundsWidth,scale));return;} if(scale<=0)scale=1; double newLeft=boundsLeft/scale, newTop=boundsTop/scale, newWidth=boundsWidth/scale; bool moved=Math.Abs(_screenLeftDip-newLeft)>0.5 || Math.Abs(_screenTopDip-newTop)>0.5 || Math.Abs(_screenWidthDip-newWidth)>0.5; _screenLeftDip=newLeft; _screenTopDip=newTop; _screenWidthDip=newWidth; Reveal(); if(moved)ApplyIslandState(false); }
 /// <summary>
 /// Same as RevealOnScreen, with the primary screen at origin 0,0 and the same 1280 width fallback.
 /// </summary>
 public void RevealOnPrimary() { if(!Dispatcher.CheckAccess()){Dispatcher.BeginInvoke(RevealOnPrimary);return;} double width=SystemParameters.PrimaryScreenWidth>0?SystemParameters.PrimaryScreenWidth:1280; bool moved=Math.Abs(_screenLeftDip)>0.5 || Math.Abs(_screenTopDip)>0.5 || Math.Abs(_screenWidthDip-width)>0.5; _screenLeftDip=0; _screenTopDip=0; _screenWidthDip=width; Reveal(); if(moved)ApplyIslandState(false); }
 /// <summary>
 /// Hiding is blocked during snipping and while a popup is open, the cursor is over the pill, or
 /// focus is inside.
 /// </summary>
 private void HidePill() { if (SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true) return; if (!_revealed || HasTopBarAnchoredPopupOpen || IsCursorOverPill() || IsKeyboardFocusWithin) return; _revealed = false; ApplyIslandState(true); }
 /// <summary>
 /// Starts the timer only if it is idle, so repeated mouse leaves don't push the hide further back.
 /// </summary>
 private void ArmHide() { if (SnipDismissalGuard.IsSuppressed || App.CurrentApp?.Snip.IsSnipping == true) return; if (HasTopBarAnchoredPopupOpen || IsCursorOverPill() || IsKeyboardFocusWithin) return; if(!_hideTimer.IsEnabled) _hideTimer.Start(); }
 public void NotifyPopupOpen(){_hideTimer.Stop();} public void NotifyPopupClosed(){ArmHide();} private void ApplyPillBackground() => Bar.Background = ClearGlassService.Background(AppearanceService.ToolbarBrush(), "ApplyPillBackground:Bar.Background:AppearanceService.ToolbarBrush()");
 /// <summary>
 /// A negative BatteryPercent is shown as a desktop without a battery.
 /// </summary>
 private void SyncSystemInfo() { SystemInfoService? si = App.CurrentApp?.SystemInfo; if (si == null) return; CpuText.Text = si.CpuAvailable ? $"CPU {si.CpuPercent:0}%" : "CPU —"; RamText.Text = $"内存 {si.RamPercent:0}%"; BattText.Text = si.BatteryPercent >= 0 ? $"电池 {si.BatteryPercent}%{(si.OnAcPower ? "（充电中）" : "")}" : "台式机（无电池）"; }
 /// <summary>
 /// TaskbarCreated is broadcast when the shell restarts, so the taskbar and desktop icons are
 /// hidden again if they had been hidden. handled is never set, so every message still reaches
 /// default processing.
 /// </summary>
 private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) { if (msg == _taskbarCreatedMsg) { if (TaskbarService.HiddenByUs) Dispatcher.BeginInvoke(new Action(() => TaskbarService.Hide())); Dispatcher.BeginInvoke(new Action(DesktopIconsService.RehideIfHidden)); } else if (msg == NativeMethods.WM_SETTINGCHANGE) { Dispatcher.BeginInvoke(new Action(ThemeService.OnSettingChange)); if (IsWallpaperOrThemeSettingChange(wParam, lParam)) Dispatcher.BeginInvoke(new Action(App.CurrentApp.RefreshGlassSurfaces)); } return IntPtr.Zero; }
 /// <summary>
 /// Wallpaper changes come through wParam. Other changes name their settings area as a Unicode
 /// string in lParam, which is compared case-insensitively.
 /// </summary>
 private static bool IsWallpaperOrThemeSettingChange(IntPtr wParam, IntPtr lParam) { if(wParam==(IntPtr)NativeMethods.SPI_SETDESKWALLPAPER)return true; if(lParam==IntPtr.Zero)return false; string area=Marshal.PtrToStringUni(lParam); if(string.IsNullOrEmpty(area))return false; return area.Equals("Desktop",StringComparison.OrdinalIgnoreCase)||area.Equals("Wallpaper",StringComparison.OrdinalIgnoreCase)||area.Equals("ImmersiveColorSet",StringComparison.OrdinalIgnoreCase)||area.Equals("WindowsThemeElement",StringComparison.OrdinalIgnoreCase)||area.Equals("Personalize",StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// The control center opened from the dock doesn't stop the hide timer. Running animations are
 /// removed by passing null, then Y and opacity are set to their final values so a reduced-motion
 /// open still ends fully visible.
 /// </summary>
 private void OnPopupOpened(object sender, EventArgs e) { UpdateExpandedButtons(); if (!ReferenceEquals(sender, ControlCenterPopup) || !_controlCenterFromDock) NotifyPopupOpen(); InstallOutsideClickHook(); if (sender is not Popup popup || popup.Child is not Border border) return; if (PresentationSource.FromVisual(border) is HwndSource source) { if (source.CompositionTarget is { } target) target.BackgroundColor = System.Windows.Media.Colors.Transparent; BackdropService.ClearPopupBackdrop(source.Handle); } border.Background=ClearGlassService.Enabled ? ClearGlassService.PanelBrush(border) : AppearanceService.PopupBrush(); var shift = border.RenderTransform as System.Windows.Media.TranslateTransform ?? new System.Windows.Media.TranslateTransform(); border.RenderTransform = shift; shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null); border.BeginAnimation(UIElement.OpacityProperty, null); shift.Y = 0; border.Opacity=1;
 // Slides up from 8 DIP when opened from the dock and down from −6 otherwise, over 180 ms.
 if (!ClearGlassService.ReducedMotion) shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(ReferenceEquals(popup, ControlCenterPopup) && _controlCenterFromDock ? 8 : -6, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
 // UpdateLayout runs first so GlassReadability works on a layout that is up to date.
 border.UpdateLayout();GlassReadability.Apply(border);
 if (ReferenceEquals(popup, ControlCenterPopup)) { SyncSystemInfo(); SyncWidgetTextSlider(); SyncIconSizeSliders(); }
}
 /// <summary>
 /// Detaches the handler while setting Value so the sync doesn't trigger OnCcWidgetTextChanged. An
 /// opacity of 0.85 shows as 85%.
 /// </summary>
 private void SyncWidgetTextSlider() {int percent=(int)System.Math.Round(AppearanceService.WidgetTextOpacity*100);CcWidgetTextSlider.ValueChanged-=OnCcWidgetTextChanged;CcWidgetTextSlider.Value=percent;CcWidgetTextSlider.ValueChanged+=OnCcWidgetTextChanged;CcWidgetTextValue.Text=$"{percent}%";}
 /// <summary>
 /// Same detach pattern for both sliders. A DockIconScale of 1.2 shows as 120%.
 /// </summary>
 private void SyncIconSizeSliders() { AppSettings? s=App.CurrentApp?.Settings; if(s==null)return; CcDockSizeSlider.ValueChanged-=OnCcDockSizeChanged; CcDockSizeSlider.Value=System.Math.Round(s.DockIconScale*100); CcDockSizeSlider.ValueChanged+=OnCcDockSizeChanged; CcDockSizeValue.Text=$"{s.DockIconScale*100:0}%"; CcLaunchpadSizeSlider.ValueChanged-=OnCcLaunchpadSizeChanged; CcLaunchpadSizeSlider.Value=s.LaunchpadIconSize; CcLaunchpadSizeSlider.ValueChanged+=OnCcLaunchpadSizeChanged; CcLaunchpadSizeValue.Text=$"{s.LaunchpadIconSize}px";}
 /// <summary>
 /// Closing the control center clears the dock anchor state. The mouse hook is removed only when
 /// both popups are closed.
 /// </summary>
 private void OnPopupClosed(object sender, EventArgs e) { if(ReferenceEquals(sender,ControlCenterPopup)){_controlCenterFromDock=false;_dockControlCenterAnchor=null;RestoreTopBarPopupPlacement();} UpdateExpandedButtons(); if(!ControlCenterPopup.IsOpen&&!ThemingCenterPopup.IsOpen)UninstallOutsideClickHook(); ArmHide(); if (!HasTopBarAnchoredPopupOpen && !IsCursorOverPill()) { ApplyIslandState(true); } }
 /// <summary>
 /// The delegate is kept in _mouseHookProc so it isn't garbage-collected while native code still
 /// calls it. Thread id 0 makes the hook global.
 /// </summary>
 private void InstallOutsideClickHook() { if(_mouseHook!=IntPtr.Zero)return; _mouseHookProc=OnLowLevelMouse; _mouseHook=NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL,_mouseHookProc,NativeMethods.GetModuleHandle(null),0); if(_mouseHook==IntPtr.Zero) App.Log($"弹层外部点击钩子安装失败: Win32 错误 {Marshal.GetLastWin32Error()}"); }
 private void UninstallOutsideClickHook() { if(_mouseHook==IntPtr.Zero)return; NativeMethods.UnhookWindowsHookEx(_mouseHook); _mouseHook=IntPtr.Zero; _mouseHookProc=null; }
 /// <summary>
 /// Acts only on button-down messages while a popup is open and snipping isn't active. Points
 /// protected by the snip entry points pass through unchanged. Closing is posted to the dispatcher
 /// with the guard's version, so a guard change between the click and dispatch cancels it.
 /// Exceptions are swallowed. The click is always passed to CallNextHookEx and never consumed.
 /// </summary>
 private nint OnLowLevelMouse(int nCode,nint wParam,nint lParam) { try { if(nCode>=0 && (ControlCenterPopup.IsOpen||ThemingCenterPopup.IsOpen) && IsButtonDownMessage((int)wParam) && !SnipDismissalGuard.IsSuppressed && App.CurrentApp?.Snip.IsSnipping != true) { NativeMethods.MSLLHOOKSTRUCT hook=Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam); if (SnipEntryPoints.ProtectMouseDown(hook.pt.X,hook.pt.Y)) return NativeMethods.CallNextHookEx(_mouseHook,nCode,wParam,lParam); if (!TopMaterialCombo.IsDropDownOpen && !IsInsideOurSurfaces(hook.pt)) { long dismissVersion=SnipDismissalGuard.Version; Dispatcher.BeginInvoke(new Action(()=>{ if(!SnipDismissalGuard.CanDismiss(dismissVersion)) return; if(App.CurrentApp?.Snip.IsSnipping == true) return; ClosePopups(); })); }}} catch{} return NativeMethods.CallNextHookEx(_mouseHook,nCode,wParam,lParam); }
 /// <summary>
 /// Non-client and client left, right and middle button-down messages.
 /// </summary>
 private static bool IsButtonDownMessage(int msg)=>msg==0x00A1||msg==0x00A4||msg==0x00A7||msg==0x0201||msg==0x0204||msg==0x0207;
 /// <summary>
 /// Window rectangles exclude their right and bottom edges. With a dock-opened control center,
 /// clicks on its anchor, including a 4 px margin, also count as inside.
 /// </summary>
 private bool IsInsideOurSurfaces(NativeMethods.POINT pt) { foreach(nint hwnd in VisibleSurfaceHandles()) if(NativeMethods.GetWindowRect(hwnd,out NativeMethods.RECT rect)&&pt.X>=rect.Left&&pt.X<rect.Right&&pt.Y>=rect.Top&&pt.Y<rect.Bottom) return true; if(_controlCenterFromDock&&ControlCenterPopup.IsOpen&&_dockControlCenterAnchor!=null&&ContainsPhysical(_dockControlCenterAnchor,pt,4)) return true; return false; }
 /// <summary>
 /// Yields this window's handle if it is visible, then the handle of each open popup whose child
 /// has one.
 /// </summary>
 private System.Collections.Generic.IEnumerable<nint> VisibleSurfaceHandles() { nint own=new WindowInteropHelper(this).Handle; if(own!=IntPtr.Zero&&IsVisible)yield return own; foreach(Popup popup in new[]{ControlCenterPopup,ThemingCenterPopup}) if(popup.IsOpen&&popup.Child!=null&&PresentationSource.FromVisual(popup.Child)is HwndSource source&&source.Handle!=IntPtr.Zero) yield return source.Handle; }
 /// <summary>
 /// Each launcher closes the popups first. The gallery and settings also close the utility hub and
 /// any visible launchpad.
 /// </summary>
 private void OnOpenLaunchpad(object s, RoutedEventArgs e) { ClosePopups(); App.CurrentApp.ToggleLaunchpad(); } private void OnOpenWidgetGallery(object s, RoutedEventArgs e) { ClosePopups(); CloseUtilityHub(); if (App.CurrentApp.Launchpad?.IsVisible == true) App.CurrentApp.Launchpad.HideLaunchpad(); App.CurrentApp.ShowWidgetGallery(); } private void OnOpenSettings(object s, RoutedEventArgs e) { ClosePopups(); CloseUtilityHub(); if (App.CurrentApp.Launchpad?.IsVisible == true) App.CurrentApp.Launchpad.HideLaunchpad(); App.CurrentApp.ShowSettings(); } private void OnSnip(object s, RoutedEventArgs e) => App.CurrentApp.StartSnip();
 /// <summary>
 /// Saves the flipped setting before applying visibility.
 /// </summary>
 private void OnToggleFileZone(object s, RoutedEventArgs e) { App.CurrentApp.Settings.ShowFileZone = !App.CurrentApp.Settings.ShowFileZone; App.CurrentApp.SaveSettings(); App.CurrentApp.ApplyFileZoneVisibility(); }
} }
