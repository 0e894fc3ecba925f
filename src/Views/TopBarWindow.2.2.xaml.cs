/*
 * Wires the top-bar dynamic island: keyboard handling, page switching, and the click, wheel and
 * drag handlers for every island page. Esc closes the innermost open layer first. Arrow keys
 * change pages only in narrow conditions. InitIsland runs at most once. It sets the screen
 * geometry, picks the enabled pages and the starting page from settings, wires the controls,
 * creates the timers, subscribes to app data sources, and then renders without animation.
 * Window-level state such as _revealed, _islandPinnedOpen, _clipboardOpen and _currentPage is
 * changed by these handlers and drawn by ApplyIslandState. Most handlers that reach App.CurrentApp
 * or a service do nothing when it is null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Win32;
using SydaFen.Models;

namespace SydaFen.Views
{
    /// <summary>
    /// 顶部动态岛窗体 —— 悬浮面板常驻屏幕顶部。
    ///
    /// 交互：
    ///   • 圆点按钮 / 左右箭头按钮 / 滚轮 / 方向键切页
    ///   • Esc 逐层关闭弹层与输入态；右键快捷菜单
    /// </summary>
    public partial class TopBarWindow
    {
        /// <summary>
        /// Esc and the arrow keys take separate paths. Esc runs through a priority chain, and only
        /// the first matching branch acts on each press. For example, with the clipboard panel open
        /// and its search box focused, the first Esc clears focus and a second Esc closes the
        /// panel.
        /// </summary>
        private void TopBarKeyDown(object sender, KeyEventArgs e)
        {
            // ---- Esc：层级关闭 -------------------------------------
            if (e.Key == Key.Escape)
            {
                if (TopMaterialCombo.IsDropDownOpen)
                {
                    TopMaterialCombo.IsDropDownOpen = false;
                }
                else if (IslandTodoInputRow.Visibility == Visibility.Visible)
                {
                    CloseInlineTodoInput();
                }
                else if (IslandClipSearch.IsKeyboardFocusWithin)
                {
                    Keyboard.ClearFocus();
                }
                else if (_clipboardOpen)
                {
                    CloseClipboardInIsland();
                }
                else if (ControlCenterPopup.IsOpen || ThemingCenterPopup.IsOpen)
                {
                    ClosePopups();
                }
                else if (_revealed)
                {
                    // 用户按了 ESC 但岛处于 pinned 状态：解除 pin 后再收缩即可
                    _islandPinnedOpen = false;
                    // _islandPinnedOpen is cleared before RetractFromPointer runs, because that
                    // method refuses to collapse a pinned island.
                    UpdatePinVisual();
                    RetractFromPointer();
                }
                // Esc is marked handled even when no branch matched, so it never travels further
                // from this handler.
                e.Handled = true;
                return;
            }

            // ---- 左右方向键：岛面板内切页 --------------------------
            // 必须只在岛 key window 时响应，否则会拦截应用侧（如 PowerPoint 翻页）的方向键
            if (sender != this)
            {
                // Arrow keys are handled only when the event was raised with this window itself as
                // sender. Other senders return here without handling.
                return;
            }
            // Arrows are ignored while the island is collapsed, while either text input has focus
            // so the caret can still move, and while the clipboard panel is open.
            if (!_revealed
                || IslandTodoInput.IsKeyboardFocusWithin
                || IslandClipSearch.IsKeyboardFocusWithin
                || _clipboardOpen)
            {
                return;
            }
            if (e.Key == Key.Left)
            {
                // Left steps back one page and Right steps forward one page, through
                // StepIslandPage.
                StepIslandPage(-1);
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                StepIslandPage(1);
                e.Handled = true;
            }
        }

        #region 顶部动态岛交互

        private void UpdateExpandedButtons()
        {
            // Only refreshes the pin button visual.
            UpdatePinVisual();
        }

        internal void OpenThemeEditor()
        {
            // Any open control or theming popup is closed before the theming center handler runs,
            // with a fresh RoutedEventArgs.
            ClosePopups();
            OnOpenThemingCenter(this, new RoutedEventArgs());
        }

        internal void OpenToolboxFromLaunchpad()
        {
            OpenUtilityHub(null);
        }

        /// <summary>外部请求岛回到“非 pinned 收缩态”。</summary>
        internal void RetractFromPointer()
        {
            if (HasTopBarAnchoredPopupOpen || _islandPinnedOpen
                || IslandTodoInput.IsKeyboardFocusWithin
                || IslandClipSearch.IsKeyboardFocusWithin)
            {
                // 用户正在交互 / 锚定弹层，不收起
                return;
            }
            // _hideTimer is stopped before _revealed is cleared, so a pending hide tick does not
            // fire after this collapse.
            _hideTimer.Stop();
            _revealed = false;
            ApplyIslandState(animate: true);
        }

        /// <summary>
        /// Frozen brushes cannot be modified and can be shared across threads in WPF. For example,
        /// CreateFrozen(255, 0, 0, 0) gives an opaque black brush.
        /// </summary>
        private static SolidColorBrush CreateFrozen(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        internal bool HasTopBarAnchoredPopupOpen
        {
            // The theming popup always counts as anchored here. The control center counts only
            // when it was not opened from the dock.
            get { return ThemingCenterPopup.IsOpen || (ControlCenterPopup.IsOpen && !_controlCenterFromDock); }
        }

        internal string CurrentTopBarMode
        {
            get
            {
                // When there is no app, null goes to NormalizeMode. The normalized result is
                // compared with "off" when lyrics are subscribed.
                return DynamicIslandPolicy.NormalizeMode(App.CurrentApp?.Settings.TopBarMode);
            }
        }

        #endregion

        #region Dynamic Island (Page/Nav/State/Interaction)

        // 动态岛的 UI 层：管理岛内多页体系。
        internal void InitIsland()
        {
            // This guard makes repeated calls return early, so no control gets its handlers
            // attached twice.
            if (_islandInited) return;
            _islandInited = true;

            // 顶部栏固定放置在屏幕左上角，不随 Dock 位置变化。
            _screenLeftDip = 0;
            _screenTopDip = 0;
            // Falls back to 1280 DIPs when the primary screen width reports zero or less.
            _screenWidthDip = SystemParameters.PrimaryScreenWidth > 0 ? SystemParameters.PrimaryScreenWidth : 1280.0;

            _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(App.CurrentApp?.Settings.TopIslandEnabledPages);
            // The saved page index defaults to 0 without an app. It is normalized, then coerced
            // into the enabled set, so a page that is now disabled is never shown.
            _currentPage = DynamicIslandPolicy.CoerceActivePage(
                DynamicIslandPolicy.NormalizePage(App.CurrentApp?.Settings.TopIslandLastPage ?? 0),
                _enabledPages);

            WireIslandInteractions();

            // The toast timer is one-shot because its tick stops it. After 2600 ms it clears
            // _hasToast and re-renders with animation.
            _toastTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(2600) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                _hasToast = false;
                ApplyIslandState(animate: true);
            };

            // The equalizer timer ticks every 220 ms. It is created here but not started.
            _eqTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(220) };
            _eqTimer.Tick += OnEqualizerTick;

            // Subscriptions are attached after both timers exist.
            AttachLiveDataSources();

            // CleanupIsland runs when the window closes.
            Closed += (_, _) => CleanupIsland();

            // The first render skips animation, so the island appears directly in its resolved
            // state.
            ApplyIslandState(animate: false);
        }

        /// <summary>
        /// This is called once from InitIsland. The handlers are lambdas with no stored reference,
        /// so they cannot be detached individually.
        /// </summary>
        private void WireIslandInteractions()
        {
            // 页码
            IslandPrevPageBtn.Click += (_, _) => StepIslandPage(-1);
            IslandNextPageBtn.Click += (_, _) => StepIslandPage(1);

            // 圆点跳页
            DotBtn0.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Music);
            DotBtn1.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Pomodoro);
            DotBtn2.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Todo);
            DotBtn3.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Health);
            DotBtn4.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Shelf);
            DotBtn5.Click += (_, _) => SelectIslandPage(DynamicIslandPage.Clipboard);
            DotBtn6.Click += (_, _) => SelectIslandPage(DynamicIslandPage.SystemMonitor);
            // 系统监控页排序切换
            IslandSysSortCpuBtn.Click += (_, _) => { _sysMonSortByMem = false; UpdateSystemMonitorSortVisual(); RefreshSystemMonitorPage(CurrentSystemMonitorService(false)); };
            IslandSysSortMemBtn.Click += (_, _) => { _sysMonSortByMem = true; UpdateSystemMonitorSortVisual(); RefreshSystemMonitorPage(CurrentSystemMonitorService(false)); };

            // 视图操作（打开主窗口 / Pin）
            IslandPageActionBtn.Click += (_, _) => OnPageHeaderAction();
            IslandPinBtn.Click += (_, _) => ToggleIslandPin();

            // 设置
            IslandSettingsBtn.Click += (_, _) => { _islandPinnedOpen = false; App.CurrentApp?.ShowSettings(); };

            Bar.MouseLeftButtonUp += OnBarCompactClick;

            // 右键菜单
            Bar.MouseRightButtonUp += OnBarCompactRightClick;

            // 只要鼠标位于岛的有效像素上，滚轮切换岛内页面。
            Bar.PreviewMouseWheel += OnBarPreviewMouseWheel;
            Bar.SizeChanged += (_, _) => RefreshCachedWheelHitRects();
            LocationChanged += (_, _) => RefreshCachedWheelHitRects();
            Bar.DragEnter += OnBarDragEnter;
            Bar.DragOver += OnBarDragOver;
            Bar.Drop += OnBarDrop;

            // 音乐页控制
            IslandPrevBtn.Click += (_, _) => App.CurrentApp?.Lyrics.ControlAsync("previous");
            // Play or pause is chosen from the current IsPlaying value. None of the returned tasks
            // are awaited.
            IslandPlayBtn.Click += (_, _) => { var m = App.CurrentApp?.Lyrics; if (m != null) m.ControlAsync(m.IsPlaying ? "pause" : "play"); };
            IslandNextBtn.Click += (_, _) => App.CurrentApp?.Lyrics.ControlAsync("next");
            IslandPlayModeBtn.Click += (_, _) => App.CurrentApp?.Lyrics.CyclePlayModeAsync();
            IslandDesktopLyricsBtn.Click += (_, _) =>
            {
                var app = App.CurrentApp;
                if (app is null) return;
                // The desktop lyrics overlay is flipped, then the music page is re-rendered so its
                // button shows the new state.
                app.SetLyricsOverlay(!app.LyricsVisible);
                RefreshMusicPage(app.Lyrics);
            };
            IslandInlineLyricsToggleBtn.Click += (_, _) => ToggleInlineLyrics();
            IslandLyricsSettingsBtn.Click += (_, _) => { _islandPinnedOpen = false; App.CurrentApp?.ShowLyricsSettings(); };
            // Pressing the slider sets _seekingSlider. The seek is committed on button release and
            // also on lost mouse capture, so a drag that ends elsewhere still commits.
            IslandMediaSlider.PreviewMouseLeftButtonDown += (_, _) => _seekingSlider = true;
            IslandMediaSlider.PreviewMouseLeftButtonUp += (_, _) => CommitSliderSeek();
            IslandMediaSlider.LostMouseCapture += (_, _) => CommitSliderSeek();

            // 番茄钟
            IslandPomoResetBtn.Click += (_, _) => App.CurrentApp?.Pomodoro.Reset();
            IslandPomoToggleBtn.Click += (_, _) => App.CurrentApp?.Pomodoro.ToggleRunning();
            // Focus skips only when the phase is not Focus, and Break skips only when it is.
            // Clicking the phase that is already active does nothing.
            IslandPomoFocusBtn.Click += (_, _) => { var pomo = App.CurrentApp?.Pomodoro; if (pomo != null && pomo.Phase != PomodoroPhase.Focus) pomo.Skip(); };
            IslandPomoBreakBtn.Click += (_, _) => { var pomo = App.CurrentApp?.Pomodoro; if (pomo != null && pomo.Phase == PomodoroPhase.Focus) pomo.Skip(); };

            // 待办页：岛内本身已经是任务管理面板。添加动作在岛内切成输入态，不再跳转到外部待办页。
            IslandTodoAddBtn.Click += (_, _) => ToggleInlineTodoInput();
            IslandTodoOpenHubBtn.Click += (_, _) => OpenScheduleFromIsland();
            IslandTodoSubmitBtn.Click += (_, _) => SubmitInlineTodo();
            IslandTodoInput.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    SubmitInlineTodo();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Escape)
                {
                    CloseInlineTodoInput();
                    e.Handled = true;
                }
            };

            // 健康页
            IslandHealthWaterTabBtn.Click += (_, _) => { _healthStandMode = false; _healthSettingsOpen = false; RefreshHealthPage(CurrentHealthService()); };
            IslandHealthStandTabBtn.Click += (_, _) => { _healthStandMode = true; _healthSettingsOpen = false; RefreshHealthPage(CurrentHealthService()); };
            // The bell toggles the reminder for whichever mode is selected. Primary records a
            // stand-up or a drink. Secondary resets the stand timer or undoes the last drink.
            IslandHealthBellBtn.Click += (_, _) =>
                                   {
                                       var service = CurrentHealthService();
                                       if (service == null)
                                       {
                                           return;
                                       }
                                       if (_healthStandMode)
                                       {
                                           service.ToggleStandEnabled();
                                       }
                                       else
                                       {
                                           service.ToggleWaterEnabled();
                                       }
                                       RefreshHealthPage(service);
                                   };
            IslandHealthPrimaryBtn.Click += (_, _) =>
                                       {
                                           var service = CurrentHealthService();
                                           if (service == null)
                                           {
                                               return;
                                           }
                                           if (_healthStandMode)
                                           {
                                               service.RecordStandUp();
                                           }
                                           else
                                           {
                                               service.DrinkWater();
                                           }
                                           RefreshHealthPage(service);
                                       };
            IslandHealthSecondaryBtn.Click += (_, _) =>
                                         {
                                             var service = CurrentHealthService();
                                             if (service == null)
                                             {
                                                 return;
                                             }
                                             if (_healthStandMode)
                                             {
                                                 service.ResetStandTimer();
                                             }
                                             else
                                             {
                                                 service.UndoLastDrink();
                                             }
                                             RefreshHealthPage(service);
                                         };
            IslandHealthConfigBtn.Click += (_, _) => { _healthSettingsOpen = true; RefreshHealthPage(CurrentHealthService()); };
            // Edited text is saved before the settings view closes. Keyboard focus is cleared only
            // if it is inside this window. RestoreNoActivate is then applied to the window before
            // re-rendering.
            IslandHealthCfgDoneBtn.Click += (_, _) =>
                                           {
                                               SaveHealthNotificationTextFromUi();
                                               _healthSettingsOpen = false;
                                               if (IsKeyboardFocusWithin) Keyboard.ClearFocus();
                                               WindowChromeService.RestoreNoActivate(this);
                                               RefreshHealthPage(CurrentHealthService());
                                           };
            IslandHealthCfgResetMsgBtn.Click += (_, _) =>
                                            {
                                                var service = CurrentHealthService();
                                                if (service == null) return;
                                                // Templates are reset, then the inputs are synced
                                                // with force, so the boxes show the reset text
                                                // instead of the old edits.
                                                service.ResetNotificationTemplates();
                                                SyncHealthNotificationInputs(service, force: true);
                                                RefreshHealthPage(service);
                                            };
            IslandHealthCfgPreviewBtn.Click += (_, _) =>
                                            {
                                                // Text is saved first so the preview uses the edits.
                                                // If the service is null, it returns after saving
                                                // and the settings view stays open.
                                                SaveHealthNotificationTextFromUi();
                                                var service = CurrentHealthService();
                                                if (service == null) return;
                                                _healthSettingsOpen = false;
                                                if (IsKeyboardFocusWithin) Keyboard.ClearFocus();
                                                WindowChromeService.RestoreNoActivate(this);
                                                service.TriggerPreviewNotification(_healthStandMode);
                                                var (heroText, title, message) = service.FormatNotification(_healthStandMode);
                                                // The island is unpinned and collapsed without
                                                // animation. The formatted notification is then
                                                // shown as a 4200 ms toast.
                                                _islandPinnedOpen = false; _revealed = false;
                                                ApplyIslandState(animate: false);
                                                ShowIslandToast(heroText, title, message, 4200);
                                            };
            // All four template boxes share the same handlers. Each takes focus through
            // ImeActivationHelper on press and saves on lost focus or Enter.
            foreach (var box in new[] { IslandHealthWaterTitleBox, IslandHealthWaterMsgBox, IslandHealthStandTitleBox, IslandHealthStandMsgBox })
            {
                box.PreviewMouseLeftButtonDown += (_, _) => ImeActivationHelper.FocusInput(box);
                box.LostKeyboardFocus += (_, _) => SaveHealthNotificationTextFromUi();
                box.KeyDown += (_, e) =>
                               {
                                   if (e.Key == Key.Enter)
                                   {
                                       SaveHealthNotificationTextFromUi();
                                       Keyboard.ClearFocus();
                                       e.Handled = true;
                                   }
                               };
            }
            // AdjustHealthConfig takes positional deltas: the first is the goal step (±250), the
            // second the cup step (±50), the third the water interval (±15), and the fourth the
            // stand interval (±15).
            IslandHealthGoalMinusBtn.Click += (_, _) => AdjustHealthConfig(-250);
            IslandHealthGoalPlusBtn.Click += (_, _) => AdjustHealthConfig(250);
            IslandHealthCupMinusBtn.Click += (_, _) => AdjustHealthConfig(0, -50);
            IslandHealthCupPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 50);
            IslandHealthWaterIntMinusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, -15);
            IslandHealthWaterIntPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 15);
            IslandHealthStandIntMinusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 0, -15);
            IslandHealthStandIntPlusBtn.Click += (_, _) => AdjustHealthConfig(0, 0, 0, 15);

            // 剪切板页
            IslandClipSearch.PreviewMouseLeftButtonDown += (_, _) => ImeActivationHelper.FocusInput(IslandClipSearch);
            // An empty query shows the hint and hides the clear button. Any change refreshes the
            // collection view filter, if one exists, and then the view state.
            IslandClipSearch.TextChanged += (_, _) =>
            {
                bool empty = string.IsNullOrEmpty(IslandClipSearch.Text);
                IslandClipSearchHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                IslandClipSearchClearBtn.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                _clipCollectionView?.Refresh();
                UpdateClipboardViewState();
            };
            // Setting the text to empty raises TextChanged, which resets the hint and filter.
            // Focus then returns to the search box.
            IslandClipSearchClearBtn.Click += (_, _) => { IslandClipSearch.Text = string.Empty; IslandClipSearch.Focus(); };
            // All four filter radio buttons share one Checked handler.
            IslandClipFilterAll.Checked += OnIslandClipFilterChecked;
            IslandClipFilterText.Checked += OnIslandClipFilterChecked;
            IslandClipFilterImg.Checked += OnIslandClipFilterChecked;
            IslandClipFilterFile.Checked += OnIslandClipFilterChecked;
            IslandClipPauseBtn.Click += (_, _) =>
            {
                var history = CurrentClipboardHistory();
                if (history == null) return;
                // Pause is a toggle on the history object. Nothing happens when there is no
                // history.
                history.Paused = !history.Paused;
                UpdateClipboardViewState();
            };
            IslandClipClearBtn.Click += (_, _) =>
            {
                var history = CurrentClipboardHistory();
                if (history == null) return;
                history.Clear();
                UpdateClipboardViewState();
            };
            IslandClipList.SelectionChanged += (_, _) => UpdateClipboardPreview();
            IslandClipList.MouseDoubleClick += (_, _) => CopySelectedIslandClipboardItem();
            IslandClipList.PreviewKeyDown += (_, e) =>
            {
                // Copies on Enter, or on Ctrl+C only when Control is the sole modifier, since
                // Ctrl+Shift+C does not match.
                if (e.Key == Key.Enter || (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C))
                {
                    CopySelectedIslandClipboardItem();
                    e.Handled = true;
                }
            };
            IslandClipCopyBtn.Click += (_, _) => CopySelectedIslandClipboardItem();
            IslandClipDeleteBtn.Click += (_, _) =>
            {
                // Delete does nothing when nothing is selected or the selection is not a
                // ClipboardHistoryEntry.
                var item = IslandClipList.SelectedItem as ClipboardHistoryEntry;
                if (item is null) return;
                CurrentClipboardHistory()?.Remove(item);
                UpdateClipboardViewState();
            };
        }

        // 启用页面变化后调用，重新计算页码与岛状态
        internal void RefreshEnabledPages(IEnumerable<string>? overrideKeys = null)
        {
            // Calls from other threads are re-posted to the dispatcher with the same keys, so all
            // state changes below run on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => RefreshEnabledPages(overrideKeys));
                return;
            }

            // overrideKeys take precedence over the saved settings when they are given.
            _enabledPages = DynamicIslandPolicy.ResolveEnabledPages(overrideKeys ?? App.CurrentApp?.Settings.TopIslandEnabledPages);
            // The current page is coerced again, so removing the active page moves the island to
            // one that is still enabled.
            _currentPage = DynamicIslandPolicy.CoerceActivePage(_currentPage, _enabledPages);
            // The cached compact context menu is discarded so it is not reused with the old page
            // set.
            _compactContextMenu = null;
            var settings = App.CurrentApp?.Settings;
            if (settings != null)
            {
                // The possibly changed page is persisted as its integer value.
                settings.TopIslandLastPage = (int)_currentPage;
            }

            UpdatePagerDots();
            ApplyIslandState(animate: false);
        }

        /// <summary>
        /// Each source has its own flag, so repeated calls add no duplicate handlers. Any source
        /// that did not subscribe earlier can still subscribe on a later call.
        /// </summary>
        private void AttachLiveDataSources()
        {
            var app = App.CurrentApp;
            if (app is null) return;

            if (!_pomodoroSubscribed)
            {
                app.Pomodoro.Changed += OnIslandPomodoroChanged;
                _pomodoroSubscribed = true;
            }
            if (!_weatherSubscribed)
            {
                app.Weather.Updated += OnIslandLiveSourceChanged;
                _weatherSubscribed = true;
            }
            if (!_tasksSubscribed)
            {
                app.TaskStore.Changed += OnIslandTasksChanged;
                _tasksSubscribed = true;
            }
            if (!_healthSubscribed)
            {
                app.HealthReminders.Changed += OnIslandHealthChanged;
                _healthSubscribed = true;
            }
            if (!_systemInfoSubscribed)
            {
                app.SystemInfo.Updated += OnIslandSystemInfoUpdated;
                _systemInfoSubscribed = true;
                var info = app.SystemInfo;
                // A baseline battery signature is captured at subscribe time: whether a snapshot
                // exists, the percent, AC power, and charging state.
                _lastBatterySignature = (info.Snapshot != null, info.BatteryPercent, info.OnAcPower, info.IsCharging);
            }
            // 灵动岛是顶部栏内嵌组件，顶部栏开启且允许显示媒体时接管歌词的实时通知。
            if (!_lyricsSubscribed && CurrentTopBarMode != "off" && app.Settings.TopIslandShowMedia)
            {
                app.Lyrics.Changed += OnIslandLiveSourceChanged;
                // The metadata monitor is started once, together with the subscription.
                app.Lyrics.StartMetadataMonitor();
                _lyricsSubscribed = true;
            }
            if (!_fileDragSubscribed)
            {
                // FileDragMonitor.DragStateChanged is subscribed through the type, not through the
                // app instance.
                FileDragMonitor.DragStateChanged += OnFileDragStateChanged;
                _fileDragSubscribed = true;
            }
            if (!_sysMonSubscribed)
            {
                // 灵动岛系统监控页订阅岛专用的采样器
                app.IslandMonitor.Updated += OnIslandSystemMonitorUpdated;
                _sysMonSubscribed = true;
            }
        }
        #endregion
    }
}
