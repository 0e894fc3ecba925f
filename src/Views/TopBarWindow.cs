using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Win32;
using SydaFen.Services.Lyrics;

namespace SydaFen.Views;

public partial class TopBarWindow : Window, System.Windows.Markup.IComponentConnector
{
    private void OnAttentionPopSwitchToggled(object sender, RoutedEventArgs e)
    {
        // Returns early while _attentionSwitchSuppress is set, so IsChecked changes made in that
        // window are neither saved nor logged.
        if (_attentionSwitchSuppress || _attentionPopSwitch == null) return;
        // IsChecked is a nullable bool, so comparing with true turns an indeterminate (null) state
        // into false.
        App.CurrentApp.Settings.DockAttentionPopEnabled = _attentionPopSwitch.IsChecked == true;
        App.CurrentApp.SaveSettings();
        App.Log("新消息图标弹出提醒: " + (App.CurrentApp.Settings.DockAttentionPopEnabled ? "开启" : "关闭"));
    }


    /// <summary>
    /// Guarded by _compactInitialized, so a second call does nothing and handlers are never
    /// attached twice.
    /// </summary>
    internal void InitializeCompactLayout()
    {
        if (_compactInitialized) return;
        _compactInitialized = true;

        // Sizes from the primary work area; ApplyTopBarMetrics changes Width only when the last
        // applied state is Expanded.
        ApplyTopBarMetrics(SystemParameters.WorkArea.Width);

        // ---- PreviewKeyDown: 弹窗失交/弹窗内键盘 ----
        PreviewKeyDown += TopBarKeyDown;
        // The same key handler is attached to each popup's content, so keys pressed inside the
        // popups also reach TopBarKeyDown. There the sender is the popup child, not the window, so
        // arrow-key paging does not fire from inside a popup.
        foreach (Popup popup in new[] { ControlCenterPopup, ThemingCenterPopup })
        {
            if (popup.Child is FrameworkElement fe)
                fe.PreviewKeyDown += TopBarKeyDown;
        }

        // ---- 控制中心打开时同步高度到最新 ----
        ControlCenterPopup.Opened += (_, _) =>
        {
            // Recomputes the control center height every time it opens, not only once at startup.
            FitControlCenterHeight();
        };

        // ---- 窗口关闭时清理定时器 ----
        Closed += (_, _) =>
        {
            _hideTimer.Stop();
            // _ccSaveTimer may not have been created yet, hence the null-conditional stop.
            _ccSaveTimer?.Stop();
        };
    }

    private void ApplyTopBarMetrics(double availableWidth)
    {
        // In any state other than Expanded the call is ignored, so collapsed widths set elsewhere
        // are left untouched.
        if (_lastAppliedState != DynamicIslandState.Expanded) return;
        Width = DynamicIslandPolicy.ExpandedWidth(availableWidth);
    }

    /// <summary>
    /// Returns the work area, in device-independent units, of the monitor that holds this window;
    /// before the window has a handle it falls back to the primary work area.
    /// </summary>
    private Size CurrentWorkArea()
    {
        IntPtr handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
            return new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

        System.Drawing.Rectangle rect = SydaFen.Services.Win32.DisplayScreen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Pixels are divided by the DPI scale; for example, a 2560×1400 px work area at 150%
        // scaling gives about 1706.7×933.3.
        return new Size(rect.Width / dpi.DpiScaleX, rect.Height / dpi.DpiScaleY);
    }

    private void TopBarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (IslandTodoInputRow.Visibility == Visibility.Visible)
                CloseInlineTodoInput();
            else if (IslandClipSearch.IsKeyboardFocusWithin)
                Keyboard.ClearFocus();
            else if (_clipboardOpen)
                CloseClipboardInIsland();
            else if (ControlCenterPopup.IsOpen || ThemingCenterPopup.IsOpen)
                ClosePopups();
            else if (_revealed)
            {
                // Escape on a revealed island also drops the pin, because RetractFromPointer
                // refuses to retract while pinned.
                _islandPinnedOpen = false;
                UpdatePinVisual();
                RetractFromPointer();
            }
            // Escape is marked handled even when nothing was open to close.
            e.Handled = true;
        }
        else if (sender == this && _revealed
                 && !IslandTodoInput.IsKeyboardFocusWithin
                 && !IslandClipSearch.IsKeyboardFocusWithin
                 && !_clipboardOpen)
        {
            // Arrow keys page the island only when the window itself raised the event and no text
            // box or clipboard view is active, so arrows still move the caret while typing.
            if (e.Key == Key.Left) { StepIslandPage(-1); e.Handled = true; }
            else if (e.Key == Key.Right) { StepIslandPage(1); e.Handled = true; }
        }
    }

    private void UpdateExpandedButtons()
    {
        // Only the pin button's look is refreshed here.
        UpdatePinVisual();
    }

    /// <summary>
    /// 关闭弹窗并直接打开主题编辑器。
    /// </summary>
    internal void OpenThemeEditor()
    {
        // Popups are closed before the theming center opens.
        ClosePopups();
        OnOpenThemingCenter(this, new RoutedEventArgs());
    }

    internal void OpenToolboxFromLaunchpad()
    {
        // Passes null as the argument to OpenUtilityHub.
        OpenUtilityHub(null);
    }

    internal void RetractFromPointer()
    {
        if (HasTopBarAnchoredPopupOpen || _islandPinnedOpen || IslandTodoInput.IsKeyboardFocusWithin || IslandClipSearch.IsKeyboardFocusWithin)
            return;
        // Stops the hide timer so a pending tick cannot run after the island has already
        // retracted.
        _hideTimer.Stop();
        _revealed = false;
        ApplyIslandState(true);
    }

    private static SolidColorBrush CreateFrozen(byte a, byte r, byte g, byte b)
    {
        SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // A frozen brush is read-only, so it can be shared and used from any thread without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A control center opened from the dock does not count as anchored to the top bar, so it does
    /// not block retraction.
    /// </summary>
    internal bool HasTopBarAnchoredPopupOpen
        => ThemingCenterPopup.IsOpen
           || (ControlCenterPopup.IsOpen && !_controlCenterFromDock);

    /// <summary>
    /// App.CurrentApp may be null; in that case null is passed to NormalizeMode.
    /// </summary>
    internal string CurrentTopBarMode => DynamicIslandPolicy.NormalizeMode(App.CurrentApp?.Settings.TopBarMode);

    internal void InitIsland()
    {
        // One-time initialization guarded by _islandInited.
        if (_islandInited) return;
        _islandInited = true;

        _screenLeftDip = 0;
        _screenTopDip = 0;
        // Falls back to 1280 when the primary screen width is not positive.
        _screenWidthDip = SystemParameters.PrimaryScreenWidth > 0 ? SystemParameters.PrimaryScreenWidth : 1280;
        _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(App.CurrentApp?.Settings.TopIslandEnabledPages);
        // The saved page is normalized and then coerced into the enabled set, so the island starts
        // on an enabled page.
        _currentPage = DynamicIslandPolicy.CoerceActivePage(DynamicIslandPolicy.NormalizePage(App.CurrentApp?.Settings.TopIslandLastPage ?? 0), _enabledPages);

        WireIslandInteractions();

        // A toast stays for 2600 ms; the tick clears _hasToast and reapplies the island state.
        _toastTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(2600) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            _hasToast = false;
            ApplyIslandState(true);
        };

        // Created and hooked up here but not started; the equalizer tick runs every 300 ms once
        // something starts it.
        _eqTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
        _eqTimer.Tick += OnEqualizerTick;

        AttachLiveDataSources();

        Closed += (_, _) => CleanupIsland();

        // The first state is applied only after the handlers and live data sources are in place.
        ApplyIslandState(false);
    }


    /// <summary>
    /// Every hookup here uses +=, so this must run only once, as InitIsland's guard ensures; a
    /// second call would double every handler.
    /// </summary>
    private void WireIslandInteractions()
    {
        IslandPrevPageBtn.Click += (_, _) => StepIslandPage(-1);
        IslandNextPageBtn.Click += (_, _) => StepIslandPage(1);
        DotBtn0.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Music);
        DotBtn1.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Pomodoro);
        DotBtn2.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Todo);
        DotBtn3.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Health);
        DotBtn4.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Shelf);
        DotBtn5.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Clipboard);
        DotBtn6.Click += (_, _) => SelectIslandPage(DynamicIslandPage.SystemMonitor);
        IslandSysCpuCard.MouseLeftButtonUp += (_, _) =>
        {
            // The pin is dropped before the process inspector opens, so the island can retract
            // afterward.
            _islandPinnedOpen = false;
            ProcessInspectorWindow.Open();
        };
        IslandPageActionBtn.Click += (_, _) => OnPageHeaderAction();
        IslandPinBtn.Click += (_, _) => ToggleIslandPin();
        IslandSettingsBtn.Click += (_, _) =>
        {
            _islandPinnedOpen = false;
            App.CurrentApp?.ShowSettings();
        };

        // ---- 胶囊点击 ----
        Bar.MouseLeftButtonUp += OnBarCompactClick;
        Bar.MouseRightButtonUp += OnBarCompactRightClick;

        // ---- 胶囊上的滚轮 ----
        Bar.PreviewMouseWheel += OnBarPreviewMouseWheel;
        // The cached wheel hit rectangles depend on the bar's size and the window's position, so
        // both changes refresh them.
        Bar.SizeChanged += (_, _) => RefreshCachedWheelHitRects();
        LocationChanged += (_, _) => RefreshCachedWheelHitRects();

        // ---- 拖拽文件到胶囊 ----
        Bar.DragEnter += OnBarDragEnter;
        Bar.DragOver += OnBarDragOver;
        Bar.Drop += OnBarDrop;

        // When no lyrics service exists the click does nothing; the async control task is not
        // awaited.
        IslandPrevBtn.Click += (_, _) => CurrentLyricsService()?.ControlAsync("previous");
        IslandPlayBtn.Click += (_, _) =>
        {
            DesktopLyricsService? lyrics = CurrentLyricsService();
            // IsPlaying is read at click time, so the same button sends "pause" while playing and
            // "play" otherwise.
            lyrics?.ControlAsync(lyrics.IsPlaying ? "pause" : "play");
        };
        IslandNextBtn.Click += (_, _) => CurrentLyricsService()?.ControlAsync("next");
        IslandPlayModeBtn.Click += (_, _) => CurrentLyricsService()?.CyclePlayModeAsync();
        WirePlaylistInteractions();
        IslandDesktopLyricsBtn.Click += (_, _) =>
        {
            App app = App.CurrentApp;
            if (app == null) return;
            // Each time the overlay is turned on, style 1 and scale 0.8 are applied first.
            if (!app.LyricsVisible)
            {
                app.SetLyricsStyle(1);
                app.SetLyricsScale(0.8);
            }
            // LyricsVisible is read before the toggle, so the overlay flips to the opposite state.
            app.SetLyricsOverlay(!app.LyricsVisible);
            RefreshMusicPage(app.Lyrics);
        };
        IslandInlineLyricsToggleBtn.Click += (_, _) => ToggleInlineLyrics();
        IslandLyricsSettingsBtn.Click += (_, _) =>
        {
            _islandPinnedOpen = false;
            App.CurrentApp?.ShowLyricsSettings();
        };

        IslandMediaSliderHost.PreviewMouseLeftButtonDown += OnMediaSliderHostMouseDown;
        IslandMediaSlider.PreviewMouseLeftButtonDown += OnMediaSliderMouseDown;
        IslandMediaSlider.PreviewMouseMove += OnMediaSliderMouseMove;
        // The drag finishes on both button release and capture loss, so a drag interrupted by
        // losing capture is still committed.
        IslandMediaSlider.PreviewMouseLeftButtonUp += (_, _) => FinishSliderDrag(true);
        IslandMediaSlider.LostMouseCapture += (_, _) => FinishSliderDrag(true);
        IslandMediaSlider.ValueChanged += (_, _) =>
        {
            // While the user is dragging, the elapsed label follows the slider, whose value is in
            // seconds.
            if (_seekingSlider)
                IslandMediaElapsed.Text = DynamicIslandPolicy.FormatMinutesSeconds(TimeSpan.FromSeconds(IslandMediaSlider.Value));
        };

        IslandPomoResetBtn.Click += (_, _) => App.CurrentApp?.Pomodoro.Reset();
        IslandPomoToggleBtn.Click += (_, _) => App.CurrentApp?.Pomodoro.ToggleRunning();
        IslandPomoFocusBtn.Click += (_, _) =>
        {
            PomodoroService? pomo = App.CurrentApp?.Pomodoro;
            // Each phase button calls Skip only when the phase differs from the one it selects:
            // Focus skips when not in focus, Break skips when in focus.
            if (pomo != null && pomo.Phase != PomodoroPhase.Focus)
                pomo.Skip();
        };
        IslandPomoBreakBtn.Click += (_, _) =>
        {
            PomodoroService? pomo = App.CurrentApp?.Pomodoro;
            if (pomo != null && pomo.Phase == PomodoroPhase.Focus)
                pomo.Skip();
        };

        IslandTodoAddBtn.Click += (_, _) => ToggleInlineTodoInput();

        // ---- 岛上今日任务入口：打开 Schedule 窗口，显示待办 ----
        IslandTodoOpenHubBtn.Click += (_, _) => OpenScheduleFromIsland();
        IslandTodoSubmitBtn.Click += (_, _) => SubmitInlineTodo();
        IslandTodoInput.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                SubmitInlineTodo();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseInlineTodoInput();
                e.Handled = true;
            }
        };

        IslandHealthWaterTabBtn.Click += (_, _) =>
        {
            // Switching tabs also closes the health settings panel.
            _healthStandMode = false;
            _healthSettingsOpen = false;
            RefreshHealthPage(CurrentHealthService());
        };
        IslandHealthStandTabBtn.Click += (_, _) =>
        {
            _healthStandMode = true;
            _healthSettingsOpen = false;
            RefreshHealthPage(CurrentHealthService());
        };
        IslandHealthBellBtn.Click += (_, _) =>
        {
            HealthReminderService? h = CurrentHealthService();
            if (h == null) return;
            // The bell toggles reminders for whichever mode the tab selects, standing or water.
            if (_healthStandMode) h.ToggleStandEnabled(); else h.ToggleWaterEnabled();
            RefreshHealthPage(h);
        };
        IslandHealthPrimaryBtn.Click += (_, _) =>
        {
            HealthReminderService? h = CurrentHealthService();
            if (h == null) return;
            if (_healthStandMode) h.RecordStandUp();
            else h.DrinkWater();
            RefreshHealthPage(h);
        };
        IslandHealthSecondaryBtn.Click += (_, _) =>
        {
            HealthReminderService? h = CurrentHealthService();
            if (h == null) return;
            if (_healthStandMode) h.ResetStandTimer();
            else h.UndoLastDrink();
            RefreshHealthPage(h);
        };
        IslandHealthConfigBtn.Click += (_, _) =>
        {
            _healthSettingsOpen = true;
            RefreshHealthPage(CurrentHealthService());
        };
        IslandHealthCfgDoneBtn.Click += (_, _) =>
        {
            // Saves the edited text, clears keyboard focus, then calls
            // WindowChromeService.RestoreNoActivate before redrawing the page.
            SaveHealthNotificationTextFromUi();
            _healthSettingsOpen = false;
            if (IsKeyboardFocusWithin) Keyboard.ClearFocus();
            WindowChromeService.RestoreNoActivate(this);
            RefreshHealthPage(CurrentHealthService());
        };
        IslandHealthCfgResetMsgBtn.Click += (_, _) =>
        {
            HealthReminderService? h = CurrentHealthService();
            if (h == null) return;
            h.ResetNotificationTemplates();
            SyncHealthNotificationInputs(h, true);
            RefreshHealthPage(h);
        };
        IslandHealthCfgPreviewBtn.Click += (_, _) =>
        {
            SaveHealthNotificationTextFromUi();
            HealthReminderService? h = CurrentHealthService();
            if (h == null) return;
            // The preview closes settings, fires the service's preview notification, collapses the
            // island and shows the same formatted text as a 4200 ms island toast.
            _healthSettingsOpen = false;
            if (IsKeyboardFocusWithin) Keyboard.ClearFocus();
            WindowChromeService.RestoreNoActivate(this);
            h.TriggerPreviewNotification(_healthStandMode);
            (string title, string message, string symbol) = h.FormatNotification(_healthStandMode);
            _islandPinnedOpen = false;
            _revealed = false;
            ApplyIslandState(false);
            ShowIslandToast(title, message, symbol, 4200);
        };
        // The four template boxes save on focus loss and on Enter; Enter also clears focus.
        foreach (TextBox box in new[] { IslandHealthWaterTitleBox, IslandHealthWaterMsgBox, IslandHealthStandTitleBox, IslandHealthStandMsgBox })
        {
            box.PreviewMouseLeftButtonDown += (_, _) => ImeActivationHelper.FocusInput(box);
            box.LostKeyboardFocus += (_, _) => SaveHealthNotificationTextFromUi();
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                SaveHealthNotificationTextFromUi();
                Keyboard.ClearFocus();
                e.Handled = true;
            };
        }
        // Steps are ±250 for the daily goal, ±50 for the cup size and ±15 for each reminder
        // interval.
        IslandHealthGoalMinusBtn.Click += (_, _) => AdjustHealthConfig(-250, 0, 0, 0);
        IslandHealthGoalPlusBtn.Click += (_, _) => AdjustHealthConfig(250, 0, 0, 0);
        IslandHealthCupMinusBtn.Click += (_, _) => AdjustHealthConfig(0, -50, 0, 0);
        IslandHealthCupPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 50, 0, 0);
        IslandHealthWaterIntMinusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, -15, 0);
        IslandHealthWaterIntPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 15, 0);
        IslandHealthStandIntMinusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 0, -15);
        IslandHealthStandIntPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 0, 15);

        IslandClipSearch.PreviewMouseLeftButtonDown += (_, _) => ImeActivationHelper.FocusInput(IslandClipSearch);
        IslandClipSearch.TextChanged += (_, _) =>
        {
            // The hint and clear button are always shown in opposite states, and the collection
            // view is refreshed so the filter reapplies on each keystroke.
            bool empty = string.IsNullOrEmpty(IslandClipSearch.Text);
            IslandClipSearchHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            IslandClipSearchClearBtn.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            _clipCollectionView?.Refresh();
            UpdateClipboardViewState();
        };
        IslandClipSearchClearBtn.Click += (_, _) =>
        {
            IslandClipSearch.Text = string.Empty;
            // Clearing puts focus back in the search box so the user can type again right away.
            IslandClipSearch.Focus();
        };
        IslandClipFilterAll.Checked += OnIslandClipFilterChecked;
        IslandClipFilterText.Checked += OnIslandClipFilterChecked;
        IslandClipFilterImg.Checked += OnIslandClipFilterChecked;
        IslandClipFilterFile.Checked += OnIslandClipFilterChecked;
        IslandClipPauseBtn.Click += (_, _) =>
        {
            ClipboardHistoryService? svc = CurrentClipboardHistory();
            if (svc == null) return;
            // Flips the service's Paused flag and redraws the view state.
            svc.Paused = !svc.Paused;
            UpdateClipboardViewState();
        };
        IslandClipClearBtn.Click += (_, _) =>
        {
            ClipboardHistoryService? svc = CurrentClipboardHistory();
            if (svc == null) return;
            svc.Clear();
            UpdateClipboardViewState();
        };
        IslandClipList.SelectionChanged += (_, _) => UpdateClipboardPreview();
        IslandClipList.MouseDoubleClick += (_, _) => CopySelectedIslandClipboardItem();
        IslandClipList.PreviewKeyDown += (_, e) =>
        {
            // Copies on Enter, or on Ctrl+C when Control is the only modifier held.
            if (e.Key == Key.Enter || (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C))
            {
                CopySelectedIslandClipboardItem();
                e.Handled = true;
            }
        };
        IslandClipCopyBtn.Click += (_, _) => CopySelectedIslandClipboardItem();
        IslandClipDeleteBtn.Click += (_, _) =>
        {
            // Deletes only when the selected item is a ClipboardHistoryEntry; with no selection
            // nothing happens.
            if (IslandClipList.SelectedItem is SydaFen.Services.ClipboardHistoryEntry entry)
            {
                CurrentClipboardHistory()?.Remove(entry);
                UpdateClipboardViewState();
            }
        };
    }
}
