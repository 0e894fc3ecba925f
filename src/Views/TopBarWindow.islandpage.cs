/*
 * Renders the top bar's dynamic island in three surfaces: a compact lyric pill, a toast card and
 * an expanded card that hosts one page at a time, plus an island-hosted clipboard history page.
 * The render methods take a surfaceChanged flag: window geometry, panel visibility and the reveal
 * run only when it is true, while page content is refreshed on every call. Fields such as
 * _lastAppliedState, _lastRenderedPage and _lastCompactLyric hold what was last shown, and
 * entrance animations are decided by comparing against them. The clipboard page binds a filtered
 * ListCollectionView over the history items and subscribes to history events once. Those handlers
 * queue view updates on the dispatcher, and CloseClipboardInIsland later restores the page that
 * was showing before the clipboard opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// Fills the compact pill with cover art or a note glyph, a lyric or track label, an optional
    /// pomodoro countdown chip, and a meta line of the clock plus battery; a null lyrics service
    /// falls through to the placeholder label.
    /// </summary>
    private void UpdateCompactLyricMode(
        DesktopLyricsService? lyrics,
        PomodoroService? activePomo,
        SystemInfoService? sysInfo,
        bool hasBattery)
    {
        var cover = lyrics?.CoverArt;
        var showCover = cover is not null;
        // Assigns the image source only when the cover instance differs, so an unchanged cover is
        // not set again on every tick.
        if (!ReferenceEquals(IslandCompactCoverImage.Source, cover))
            IslandCompactCoverImage.Source = cover;

        IslandCompactCoverImage.Visibility = showCover ? Visibility.Visible : Visibility.Collapsed;
        IslandCompactNoteGlyph.Visibility = showCover ? Visibility.Collapsed : Visibility.Visible;

        var current = lyrics?.CurrentLine ?? "";
        string lyric;
        // A blank line, or one containing this marker text, is not shown as a lyric. The title is
        // used instead: Title "A" with Artist "B" gives "A · B" cut to 24 characters, and a title
        // with no artist is cut to 22.
        if (!string.IsNullOrWhiteSpace(current) && !current.Contains("播放器", StringComparison.Ordinal))
            lyric = DynamicIslandPolicy.TruncateLabel(current, 24);
        else if (lyrics is not null && !string.IsNullOrWhiteSpace(lyrics.Title))
            lyric = string.IsNullOrWhiteSpace(lyrics.Artist)
                ? DynamicIslandPolicy.TruncateLabel(lyrics.Title, 22)
                : DynamicIslandPolicy.TruncateLabel(lyrics.Title + " · " + lyrics.Artist, 24);
        else
            lyric = "正在播放";

        // Text is written only when the label actually changes, so the entrance animation below
        // cannot replay for the same line.
        if (!string.Equals(_lastCompactLyric, lyric, StringComparison.Ordinal))
        {
            // Animates only when a previous label existed and the island is already in the compact
            // pill; the first fill and a pill just appearing do not slide. Reduced motion turns it
            // off.
            var shouldAnimate = _lastCompactLyric.Length > 0
                && _lastAppliedState == DynamicIslandState.CompactPill
                && !ClearGlassService.ReducedMotion;
            // Stored before the animation starts, so the next call compares against the new label.
            _lastCompactLyric = lyric;
            IslandCompactLyricText.Text = lyric;
            if (shouldAnimate)
                AnimateLyricEntrance(IslandCompactLyricText, IslandCompactLyricShift, 9);
        }

        if (activePomo is not null)
        {
            // Focus phase shows the tomato icon and focus brush; any other phase shows the break
            // dot and break brush.
            var isFocus = activePomo.Phase == PomodoroPhase.Focus;
            IslandCompactLyricTomatoIcon.Visibility = isFocus ? Visibility.Visible : Visibility.Collapsed;
            IslandCompactLyricBreakDot.Visibility = isFocus ? Visibility.Collapsed : Visibility.Visible;
            IslandCompactLyricPomoText.Foreground = isFocus
                ? CompactPomoFocusBrush
                : CompactPomoBreakBrush;
            IslandCompactLyricPomoText.Text = PomodoroService.Format(activePomo.Remaining);
            IslandCompactLyricPomo.Visibility = Visibility.Visible;
        }
        else
        {
            IslandCompactLyricPomo.Visibility = Visibility.Collapsed;
        }

        // The meta line starts from the bar clock's current text, so it follows whatever the clock
        // last rendered.
        var meta = ClockText.Text;
        if (hasBattery && sysInfo is not null)
        {
            // A negative percent shows only the bolt; charging or AC power gives e.g. "⚡85%",
            // battery power gives "85%". The result reads like "14:05 · ⚡85%".
            var battery = sysInfo.BatteryPercent < 0
                ? "⚡"
                : sysInfo.IsCharging || sysInfo.OnAcPower
                    ? $"⚡{sysInfo.BatteryPercent}%"
                    : $"{sysInfo.BatteryPercent}%";
            IslandCompactLyricMetaText.Text = meta + " · " + battery;
        }
        else
        {
            IslandCompactLyricMetaText.Text = meta;
        }
    }

    /// <summary>
    /// Updates toast text on every call; geometry, panel switching and the reveal run only when
    /// surfaceChanged is true.
    /// </summary>
    private void RenderToast(bool animate, bool surfaceChanged)
    {
        IslandToastGlyph.Text = _toastGlyph;
        IslandToastTitle.Text = DynamicIslandPolicy.TruncateLabel(_toastTitle, MaxShelfItems);
        if (string.IsNullOrWhiteSpace(_toastSubtitle))
        {
            IslandToastSubtitle.Visibility = Visibility.Collapsed;
        }
        else
        {
            IslandToastSubtitle.Text = DynamicIslandPolicy.TruncateLabel(_toastSubtitle, 30);
            IslandToastSubtitle.Visibility = Visibility.Visible;
        }

        // Returning here lets repeated toast updates change text without moving the window or
        // restarting the reveal.
        if (!surfaceChanged)
            return;

        IslandToastPanel.Visibility = Visibility.Visible;
        IslandCompactPanel.Visibility = Visibility.Collapsed;
        IslandExpandedPanel.Visibility = Visibility.Collapsed;

        // Sizes the card as a pill that holds only the toast, with every other pill feature off.
        var cardWidth = DynamicIslandPolicy.CompactPillWidth(hasWeather: false, hasPomodoro: false, hasMedia: false,
            hasToast: true, availableScreenDip: _screenWidthDip, hasBattery: false);
        // The window is 8 DIP wider than the card to fit the bar's 4+4 side margins, and the
        // height 34 equals bar height 30 plus margins 2+2. Centering example: screen width 1920
        // and Width 308 give Left = screen left + 806.
        Width = cardWidth + 8;
        Height = 34;
        Left = _screenLeftDip + (_screenWidthDip - Width) / 2;
        Top = _screenTopDip;
        Bar.Height = 30;
        Bar.CornerRadius = new CornerRadius(15);
        Bar.Margin = new Thickness(4, 2, 4, 2);
        Bar.Padding = new Thickness(12, 0, 12, 0);
        IsHitTestVisible = true;

        RevealSurface(0, animate);
        ApplyPillBackground();
    }

    /// <summary>
    /// Shows the expanded card: header, pager and the active page, or the clipboard overlay.
    /// Battery indicators refresh first, whenever a battery exists.
    /// </summary>
    private void RenderExpandedCard(App app, bool mediaPlaying, bool hasBattery, bool animate, bool surfaceChanged)
    {
        if (hasBattery && app?.SystemInfo is not null)
        {
            UpdateBatteryIndicators(app.SystemInfo);
        }

        // Switching the clipboard overlay on or off counts as a page change as well.
        var pageChanged = _lastRenderedPage != _currentPage || _lastRenderedClipboardOpen != _clipboardOpen;
        // Slides the stage only for a page switch inside an already-shown expanded card. It is
        // skipped if the clipboard overlay is involved on either side, if no page was rendered
        // before, or under reduced motion.
        var animatePageChange = !surfaceChanged
            && pageChanged
            && !_clipboardOpen
            && _lastRenderedClipboardOpen != true
            && _lastRenderedPage is not null
            && !ClearGlassService.ReducedMotion;
        // The requested slide direction is used once and then reset to 0, so later renders default
        // to the positive offset.
        var slideDirection = _lastPageSlideDirection;
        _lastPageSlideDirection = 0;

        if (surfaceChanged)
        {
            IslandExpandedPanel.Visibility = Visibility.Visible;
            IslandCompactPanel.Visibility = Visibility.Collapsed;
            IslandToastPanel.Visibility = Visibility.Collapsed;
            IslandHeaderBattery.Visibility = hasBattery ? Visibility.Visible : Visibility.Collapsed;

            // The playlist only affects height on the Music page outside the clipboard overlay.
            var playlistOpen = !_clipboardOpen && _currentPage == DynamicIslandPage.Music && _musicPlaylistOpen;
            var cardWidth = DynamicIslandPolicy.ExpandedWidth(_screenWidthDip, _currentPage, _clipboardOpen);
            var cardHeight = DynamicIslandPolicy.ExpandedHeight(_screenWidthDip, _currentPage, _clipboardOpen, playlistOpen);
            Width = cardWidth + 8;
            Left = _screenLeftDip + (_screenWidthDip - Width) / 2;
            Top = _screenTopDip;

            // 歌单收纳芯片随槽位宽度伸缩
            IslandPlaylistBtnLabel.Visibility = cardWidth >= 400 ? Visibility.Visible : Visibility.Collapsed;
            // The playlist chip label needs a card at least 400 wide; narrower cards show just the
            // icon with tighter padding.
            IslandPlaylistBtn.Padding = cardWidth >= 400
                ? new Thickness(6, 0, 6, 0)
                : new Thickness(5, 0, 5, 0);

            // Height animates only when the card was already expanded; entering from another state
            // passes false.
            ApplyExpandedCardHeight(cardHeight, animate && _lastAppliedState == DynamicIslandState.Expanded);

            Bar.CornerRadius = new CornerRadius(22);
            Bar.Margin = new Thickness(4, 2, 4, 4);
            Bar.Padding = new Thickness(14, 8, 14, 8);
        }

        if (surfaceChanged || pageChanged)
        {
            // The overlay collapses both 28px side columns to 0 and hides the arrows, dots and
            // every page except the clipboard.
            if (_clipboardOpen)
            {
                IslandPageTitle.Text = "剪切板";
                IslandPageTitle.Foreground = PageTitleClipboardBrush;
                IslandPageActionBtn.Content = "← 返回";
                IslandPageActionBtn.Visibility = Visibility.Visible;
                IslandHealthModePill.Visibility = Visibility.Collapsed;
                IslandStageLeftCol.Width = new GridLength(0);
                IslandStageRightCol.Width = new GridLength(0);
                IslandPrevPageBtn.Visibility = Visibility.Collapsed;
                IslandNextPageBtn.Visibility = Visibility.Collapsed;
                IslandPagerDots.Visibility = Visibility.Collapsed;
                PageMusic.Visibility = Visibility.Collapsed;
                PagePomodoro.Visibility = Visibility.Collapsed;
                PageTodo.Visibility = Visibility.Collapsed;
                PageHealth.Visibility = Visibility.Collapsed;
                PageShelf.Visibility = Visibility.Collapsed;
                PageSystemMonitor.Visibility = Visibility.Collapsed;
                PageClipboard.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateModulePill(_currentPage);
                var healthView = _currentPage == DynamicIslandPage.Health;
                var shelfView = _currentPage == DynamicIslandPage.Shelf;

                // Arrows and dots appear only when more than one page is enabled.
                var pageControlsVisibility = _enabledPages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                // The action button is hidden on Health, and on Shelf when it holds no files.
                IslandPageActionBtn.Visibility = healthView || (shelfView && _shelfFiles.Count == 0)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                IslandHealthModePill.Visibility = healthView ? Visibility.Visible : Visibility.Collapsed;

                // The Shelf label carries the file count, e.g. "清空 (3)" for three files.
                IslandPageActionBtn.Content = _currentPage switch
                {
                    DynamicIslandPage.Music => "歌词设置",
                    DynamicIslandPage.Pomodoro => "工作台",
                    DynamicIslandPage.Todo => "日程",
                    DynamicIslandPage.Shelf => $"清空 ({_shelfFiles.Count})",
                    DynamicIslandPage.Clipboard => "完整视图 ↗",
                    DynamicIslandPage.SystemMonitor => "资源详情 ↗",
                    _ => "控制中心",
                };
                // 左右 28px 槽位只在多模块时留出，否则 Grid 列宽为 0 且箭头按钮隐藏，切换区整条塌掉
                IslandStageLeftCol.Width = new GridLength(pageControlsVisibility == Visibility.Visible ? 28 : 0);
                IslandStageRightCol.Width = new GridLength(pageControlsVisibility == Visibility.Visible ? 28 : 0);
                IslandPrevPageBtn.Visibility = pageControlsVisibility;
                IslandNextPageBtn.Visibility = pageControlsVisibility;
                IslandPagerDots.Visibility = pageControlsVisibility;

                PageMusic.Visibility = _currentPage == DynamicIslandPage.Music ? Visibility.Visible : Visibility.Collapsed;
                PagePomodoro.Visibility = _currentPage == DynamicIslandPage.Pomodoro ? Visibility.Visible : Visibility.Collapsed;
                PageTodo.Visibility = _currentPage == DynamicIslandPage.Todo ? Visibility.Visible : Visibility.Collapsed;
                PageHealth.Visibility = healthView ? Visibility.Visible : Visibility.Collapsed;
                PageShelf.Visibility = _currentPage == DynamicIslandPage.Shelf ? Visibility.Visible : Visibility.Collapsed;
                PageClipboard.Visibility = _currentPage == DynamicIslandPage.Clipboard ? Visibility.Visible : Visibility.Collapsed;
                PageSystemMonitor.Visibility = _currentPage == DynamicIslandPage.SystemMonitor ? Visibility.Visible : Visibility.Collapsed;

                // Leaving the clipboard page drops the preview image and resets the preview cache.
                if (_currentPage != DynamicIslandPage.Clipboard)
                {
                    DetachIslandClipboardPreview();
                }
            }

            // The rendered page and overlay flag are recorded here; the next call compares against
            // them to compute pageChanged.
            UpdatePagerDots();
            _lastRenderedPage = _currentPage;
            _lastRenderedClipboardOpen = _clipboardOpen;
            if (animatePageChange)
            {
                // A direction of zero or more enters from +22 DIP; a negative direction enters
                // from -22.
                AnimateStageEntrance(slideDirection >= 0 ? 22 : -22);
            }
        }

        if (surfaceChanged)
        {
            IsHitTestVisible = true;
            RevealSurface(0, animate);

            // Fades the panel in over 140 ms only when entering the expanded state from another
            // state.
            if (animate && _lastAppliedState != DynamicIslandState.Expanded && !ClearGlassService.ReducedMotion)
            {
                var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                IslandExpandedPanel.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(140),
                    EasingFunction = ease
                });
            }
            else
            {
                // Passing null removes any running opacity animation; without that, an animated
                // value would override the local Opacity of 1 set next.
                IslandExpandedPanel.BeginAnimation(UIElement.OpacityProperty, null);
                IslandExpandedPanel.Opacity = 1;
            }

            ApplyPillBackground();
        }

        // The header dot uses the pomodoro brush while a pomodoro runs, otherwise the accent
        // brush.
        IslandHeaderDot.Fill = app?.Pomodoro.Running == true ? PomodoroDotBrush : AccentDotBrush;
        IslandHeaderEq.Visibility = (CurrentLyricsService()?.HasActiveSession == true && mediaPlaying)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdatePinVisual();

        // Both the clipboard overlay and the clipboard page return here, skipping the page refresh
        // switch. Attach can run on every render because it builds the view and subscribes only
        // once.
        if (_clipboardOpen || _currentPage == DynamicIslandPage.Clipboard)
        {
            AttachIslandClipboard();
            if (surfaceChanged || pageChanged)
            {
                UpdateClipboardViewState();
            }
            return;
        }

        switch (_currentPage)
        {
            case DynamicIslandPage.Music:
                RefreshMusicPage(CurrentLyricsService());
                break;
            case DynamicIslandPage.Pomodoro:
                RefreshPomodoroPage(app?.Pomodoro);
                break;
            case DynamicIslandPage.Todo:
                if (surfaceChanged || pageChanged)
                    RefreshTodoPage();
                break;
            case DynamicIslandPage.Health:
                RefreshHealthPage(CurrentHealthService());
                break;
            case DynamicIslandPage.Shelf:
                if (surfaceChanged || pageChanged)
                    RefreshShelfPage();
                break;
            case DynamicIslandPage.SystemMonitor:
                RefreshSystemMonitorPage(CurrentSystemMonitorService(true));
                break;
        }
    }

    /// <summary>
    /// Slides the page stage from offsetX to 0 over 160 ms while fading it from 0.45 to 1 over 150
    /// ms, both with cubic ease-out.
    /// </summary>
    private void AnimateStageEntrance(double offsetX)
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        IslandPageStageShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = offsetX,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = ease
        });
        IslandPageStage.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0.45,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = ease
        });
    }

    /// <summary>
    /// Drops the lyric text from offsetY to 0 over 175 ms and fades it from 0.25 to 1 over 165 ms.
    /// </summary>
    private static void AnimateLyricEntrance(UIElement target, System.Windows.Media.TranslateTransform shift, double offsetY)
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        shift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = offsetY,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(175),
            EasingFunction = ease
        });
        target.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0.25,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(165),
            EasingFunction = ease
        });
    }

    /// <summary>
    /// Maps the tier from FormatBatteryBadge to a fill brush: critical is red, low amber, ac the AC
    /// brush, anything else green.
    /// </summary>
    private void UpdateBatteryIndicators(SystemInfoService info)
    {
        var (batteryText, batteryLevel, charging, tier) = DynamicIslandPolicy.FormatBatteryBadge(
            info.BatteryPercent, info.OnAcPower, info.IsCharging);
        Brush fillBrush = tier switch
        {
            "critical" => BatteryRedBrush,
            "low" => BatteryAmberBrush,
            "ac" => BatteryAcBrush,
            _ => BatteryGreenBrush
        };

        IslandBatteryText.Text = batteryText;
        // Fill width is 10 times the level with a floor of 1.5 DIP: a level of 0.42 gives 4.2, and
        // 0 still shows a 1.5 sliver.
        IslandBatteryFill.Width = Math.Max(1.5, 10 * batteryLevel);
        IslandBatteryFill.Background = fillBrush;
        IslandBatteryBolt.Visibility = charging ? Visibility.Visible : Visibility.Collapsed;
        // A negative percent means no built-in battery, so the tooltip reports AC supply instead
        // of a level.
        IslandCompactBattery.ToolTip = info.BatteryPercent >= 0
            ? $"当前电量 {info.BatteryPercent}%{(info.OnAcPower ? " · 已接通电源" : " · 使用电池")}"
            : "交流电源供电（无内置电池）";

        IslandHeaderBatteryText.Text = info.BatteryPercent < 0
            ? "⚡供电"
            : (charging ? "⚡" + batteryText : batteryText);
        // The header text takes the tier colour only for critical or low; otherwise it uses the
        // secondary text resource.
        IslandHeaderBatteryText.Foreground = tier is "critical" or "low" ? fillBrush : (Brush)FindResource("Text.Secondary");
        IslandHeaderBattery.ToolTip = IslandCompactBattery.ToolTip;
    }

    #region 剪切板模块 (灵动岛集成)

    /// <summary>
    /// 解析当前显示的实例应使用的剪切板历史服务。
    /// </summary>
    private ClipboardHistoryService? CurrentClipboardHistory()
    {
        // A per-instance override takes precedence over the app-wide history service.
        return _clipboardHistoryOverride ?? App.CurrentApp?.ClipboardHistory;
    }

    /// <summary>
    /// 从实例历史查看器或灵动岛剪切板页面打开剪切板。
    /// </summary>
    internal void OpenClipboardInIsland(ClipboardHistoryService? historyOverride = null)
    {
        // On a switch to a different history, detach runs while the old override is still current,
        // so unsubscribing targets the old service. The view is then dropped so it is rebuilt over
        // the new items.
        if (historyOverride is not null && !ReferenceEquals(_clipboardHistoryOverride, historyOverride))
        {
            DetachIslandClipboard();
            _clipCollectionView = null;
            _clipboardHistoryOverride = historyOverride;
        }

        // Return to the current page only if the card is already expanded on a non-clipboard page;
        // otherwise return to Shelf.
        _clipboardReturnPage = _lastAppliedState == DynamicIslandState.Expanded && _currentPage != DynamicIslandPage.Clipboard
            ? _currentPage
            : DynamicIslandPage.Shelf;

        // Opens the clipboard as a regular page rather than as the overlay.
        _clipboardOpen = false;
        _currentPage = DynamicIslandPage.Clipboard;

        // 将历史数据附加至 UI
        AttachIslandClipboard();

        // A hidden island is revealed; an already revealed one just reapplies its state.
        if (!_revealed)
        {
            Reveal();
        }
        else
        {
            ApplyIslandState(false);
        }

        UpdateClipboardViewState();
    }

    /// <summary>
    /// 在不离开实例窗口的情况下关闭灵动岛剪切板页面。
    /// </summary>
    internal void CloseClipboardInIsland()
    {
        // No-op when neither the overlay nor the clipboard page is showing.
        if (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard)
            return;

        _clipboardOpen = false;
        // Clears focus from the search box before restoring the window without activation.
        if (IslandClipSearch.IsKeyboardFocusWithin)
            Keyboard.ClearFocus();

        WindowChromeService.RestoreNoActivate(this);
        DetachIslandClipboardPreview();
        // The saved return page may no longer be enabled, so it is coerced against the enabled
        // pages, with Shelf as the fallback.
        _currentPage = DynamicIslandPolicy.CoerceActivePage(
            _clipboardReturnPage ?? DynamicIslandPage.Shelf, _enabledPages);
        _clipboardReturnPage = null;

        ApplyIslandState(false);
    }

    private void AttachIslandClipboard()
    {
        var history = CurrentClipboardHistory();
        if (history is null) return;

        if (_clipCollectionView is null)
        {
            _clipCollectionView = new System.Windows.Data.ListCollectionView(history.Items);
            // An empty kind filter matches all kinds. A keyword matches case-insensitively in Text
            // or SummaryLine, and non-entry items never pass. The search text is read on each
            // evaluation, so a Refresh is needed after it changes.
            _clipCollectionView.Filter = value =>
            {
                if (value is not ClipboardHistoryEntry entry) return false;
                // 筛选类型
                if (_clipKindFilter.Length > 0 && entry.Kind != _clipKindFilter) return false;
                // 搜索内容
                var keyword = IslandClipSearch.Text ?? string.Empty;
                if (keyword.Length == 0) return true;
                return entry.Text.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || entry.SummaryLine.Contains(keyword, StringComparison.OrdinalIgnoreCase);
            };

            IslandClipList.ItemsSource = _clipCollectionView;
        }

        // The flag prevents duplicate handlers when attach runs on every render.
        if (!_clipboardSubscribed)
        {
            _clipboardSubscribed = true;
            history.StatusChanged += OnIslandClipboardChanged;
            history.Items.CollectionChanged += OnIslandClipboardCollectionChanged;
        }
    }

    /// <summary>
    /// Unsubscribes from the currently resolved history, then resets the flag even when no history
    /// resolves.
    /// </summary>
    private void DetachIslandClipboard()
    {
        var history = CurrentClipboardHistory();
        if (_clipboardSubscribed && history is not null)
        {
            history.StatusChanged -= OnIslandClipboardChanged;
            history.Items.CollectionChanged -= OnIslandClipboardCollectionChanged;
        }
        _clipboardSubscribed = false;
        DetachIslandClipboardPreview();
    }

    private void DetachIslandClipboardPreview()
    {
        if (IslandClipPreviewImage is not null)
            IslandClipPreviewImage.Source = null;
        // Resetting the initialized flag makes the next UpdateClipboardPreview render again, even
        // for the same entry.
        _clipPreviewed = null;
        _clipPreviewInitialized = false;
    }

    private void OnIslandClipboardCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Updates are ignored during dispatcher shutdown and while the clipboard is not showing.
        // Others are queued at Background priority so they run after the collection change
        // completes.
        if (Dispatcher.HasShutdownStarted) return;
        if (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard)
            return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(UpdateClipboardViewState));
    }

    private void OnIslandClipboardChanged()
    {
        if (Dispatcher.HasShutdownStarted) return;
        if (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard)
            return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(UpdateClipboardStatusStrip));
    }

    private void OnIslandClipFilterChecked(object sender, RoutedEventArgs e)
    {
        // The radio button's string Tag is the kind filter; the view refreshes only if it has
        // already been built.
        if (sender is RadioButton { Tag: string kind })
        {
            _clipKindFilter = kind;
            if (_clipCollectionView is not null)
            {
                _clipCollectionView.Refresh();
                UpdateClipboardViewState();
            }
        }
    }

    private void UpdateClipboardViewState()
    {
        // Count is the filtered count, so an active filter with no matches shows the empty state.
        var total = _clipCollectionView?.Count ?? 0;

        IslandClipEmpty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 自动选中第一条
        if (IslandClipList.SelectedItem is null && total > 0)
        {
            // Selects the first record when nothing is selected, so the preview has content.
            IslandClipList.SelectedIndex = 0;
        }

        UpdateClipboardStatusStrip();
        UpdateClipboardPreview();
    }

    private void UpdateClipboardStatusStrip()
    {
        var history = CurrentClipboardHistory();
        if (history is null)
        {
            // Without a history service, only this message is shown and the pause controls are
            // left as they are.
            IslandClipPreviewMeta.Text = "剪贴板监听不可用";
            return;
        }

        var isPaused = history.Paused;
        IslandClipPauseGlyph.Text = isPaused ? "\uE768" : "\uE769";
        IslandClipPauseBtn.Background = isPaused ? PausedAmberBg : Brushes.Transparent;
        IslandClipPauseBtn.Foreground = isPaused
            ? BatteryAmberBrush
            : (Brush)FindResource("Text.Secondary");
        IslandClipPauseBtn.ToolTip = isPaused ? "恢复剪贴板记录" : "暂停剪贴板记录";
    }

    private void UpdateClipboardPreview()
    {
        var history = CurrentClipboardHistory();
        var entry = IslandClipList.SelectedItem as ClipboardHistoryEntry;
        // Skips the rebuild when this entry is already previewed. The initialized flag lets the
        // first call render even when the selection is null.
        if (_clipPreviewInitialized && ReferenceEquals(entry, _clipPreviewed))
            return;

        _clipPreviewInitialized = true;
        _clipPreviewed = entry;

        IslandClipCopyBtn.IsEnabled = entry is not null;
        IslandClipDeleteBtn.IsEnabled = entry is not null;

        if (entry is null)
        {
            IslandClipPreviewMeta.Text = "选择一条记录预览";
            IslandClipPreviewImageWrap.Visibility = Visibility.Collapsed;
            IslandClipPreviewImage.Source = null;
            IslandClipPreviewText.Visibility = Visibility.Visible;
            IslandClipPreviewText.Text = "复制文本、图片或文件后将自动保存在此处。";
            return;
        }

        // Size is shown in KB with at most one decimal: 1536 bytes gives "1.5 KB", 1024 gives "1
        // KB".
        IslandClipPreviewMeta.Text = $"{entry.CapturedAtDisplay} · {(entry.Bytes / 1024.0):0.#} KB";
        var displayImage = ClipboardImagePreviewConverter.ForDisplay(history?.GetPreviewImage(entry));
        // An image record with no preview image gets a note and a disabled copy button.
        var missingImageBytes = entry.Kind == "图片" && displayImage is null;
        if (missingImageBytes)
        {
            IslandClipPreviewMeta.Text += " · 无本地缓存";
            IslandClipCopyBtn.IsEnabled = false;
        }

        if (displayImage is not null)
        {
            IslandClipPreviewImage.Source = displayImage;
            IslandClipPreviewImageWrap.Visibility = Visibility.Visible;
            IslandClipPreviewText.Visibility = Visibility.Collapsed;
            IslandClipPreviewText.Text = string.Empty;
        }
        else
        {
            IslandClipPreviewImage.Source = null;
            IslandClipPreviewImageWrap.Visibility = Visibility.Collapsed;
            IslandClipPreviewText.Visibility = Visibility.Visible;
            var previewText = missingImageBytes
                ? entry.Text + "\n\n该历史图片未保存在本地缓存中，无法预览或复制原图。"
                : entry.Text;
            // Previews longer than 4000 characters are cut: a 5000-character text shows its first
            // 4000 followed by the note.
            IslandClipPreviewText.Text = previewText.Length > 4000
                ? previewText[..4000] + "\n\n[预览已精简；点击复制仍会复制完整内容]"
                : previewText;
        }
    }

    #endregion
}
