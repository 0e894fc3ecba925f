/*
 * Renders the expanded card of the top-bar island and runs the clipboard browser that lives inside
 * it. RenderExpandedCard is called on every refresh: it resizes and positions the window only when
 * the surface changes, and it rebuilds page visibility only when the page or the clipboard-open
 * flag differs from the last render. Otherwise it just updates properties and hands off to the
 * current page's refresh routine. The clipboard methods share several pieces of state: the lazily
 * built filtered view, a subscription flag, the last previewed entry and a remembered return page.
 * History events are marshalled through the Dispatcher into the view-state and status-strip
 * updaters.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Helpers;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Forms = System.Windows.Forms;

namespace SydaFen.Views
{
    public partial class TopBarWindow : Window
    {
        /// <summary>
        /// Runs in three stages, always in this order: surface layout (only when surfaceChanged),
        /// page rebuild (only when the page or the clipboard-open flag changed), then a light
        /// refresh on every call. The animate flag is passed on to RevealSurface only.
        /// </summary>
        private void RenderExpandedCard(
            App? app,
            bool mediaPlaying,
            bool hasBattery,
            bool animate,
            bool surfaceChanged)
        {
            // Battery badges are updated on every call, not only on a rebuild, so charge changes
            // appear while a page is showing.
            if (hasBattery && app?.SystemInfo is not null)
            {
                UpdateBatteryIndicators(app.SystemInfo);
            }

            // 为什么区分 changed：歌词 2 秒一跳，番茄钟秒秒都变——每次刷新都重排整张
            // 灵动岛（Visibility、页面分支、COLLAPSED↔EXPANDED 硬赋值）会打断切页动效。
            // 真正页面/形态切换时才重排，intra-page 刷新只动元素属性（文字、色值）。
            bool pageChanged = _lastRenderedPage != _currentPage ||
                _lastRenderedClipboardOpen != _clipboardOpen;
            // A surface change also counts as a rebuild, because the panels were just made visible
            // and their page contents have to be set.
            bool pageRebuilt = surfaceChanged || pageChanged;

            // 一次性捕获方向；surfaceChanged 时不附带滑动。
            bool slideEnabled = pageRebuilt && !surfaceChanged &&
                !_clipboardOpen && !_lastRenderedClipboardOpen.GetValueOrDefault() &&
                _lastRenderedPage is not null && !ClearGlassService.ReducedMotion;
            // The pending direction is read once and then cleared, so a slide happens only on the
            // render right after a page step. A later intra-page refresh finds zero, and
            // pageRebuilt stays false for it anyway. Sliding is also skipped on a surface change,
            // when the clipboard is involved on either side, on the very first render, and under
            // reduced motion.
            int slideDirection = _lastPageSlideDirection;
            _lastPageSlideDirection = 0;

            if (surfaceChanged)
            {
                IslandExpandedPanel.Visibility = Visibility.Visible;
                IslandCompactPanel.Visibility = Visibility.Collapsed;
                IslandToastPanel.Visibility = Visibility.Collapsed;
                IslandHeaderBattery.Visibility = hasBattery ? Visibility.Visible : Visibility.Collapsed;
                // Width and height come from the policy for the current page and the clipboard
                // flag, so each page can have its own card size.
                double pageWidth = DynamicIslandPolicy.ExpandedWidth(_screenWidthDip, _currentPage, _clipboardOpen);
                double pageHeight = DynamicIslandPolicy.ExpandedHeight(_screenWidthDip, _currentPage, _clipboardOpen);
                // 留 8px 阴影余量；水平居中对齐档位槽。
                Width = pageWidth + 8;
                // The extra 8 across and 6 down match Bar.Margin below (4+4 horizontally, 2+4
                // vertically). For example, a page 360 wide by 120 high gives a window of 368 by
                // 126.
                Height = pageHeight + 6;
                // Left has to be computed after Width is assigned, because it centres the new
                // Width. On a 1920-wide screen at left 0 with Width 368, Left is (1920-368)/2 =
                // 776.
                Left = _screenLeftDip + (_screenWidthDip - Width) / 2.0;
                Top = _screenTopDip;
                // 形态真正切换时整卡尺寸一次到位。
                Bar.Height = pageHeight;
                Bar.CornerRadius = new CornerRadius(22);
                Bar.Margin = new Thickness(4, 2, 4, 4);
                Bar.Padding = new Thickness(14, 8, 14, 8);
            }

            if (pageRebuilt)
            {
                // The clipboard-open overlay hides every page, the pager and both 22-wide stage
                // columns. Only PageClipboard is shown, and the action button becomes a back
                // button.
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
                    IslandPageTitle.Text = DynamicIslandPolicy.PageTitle(_currentPage);
                    // The Clipboard page uses the clipboard title brush here too, so it looks the
                    // same whether it is reached as a page or as the overlay.
                    IslandPageTitle.Foreground = _currentPage == DynamicIslandPage.Clipboard
                        ? PageTitleClipboardBrush
                        : PageTitleDefaultBrush;
                    bool isHealthPage = _currentPage == DynamicIslandPage.Health;
                    bool isShelfPage = _currentPage == DynamicIslandPage.Shelf;
                    bool canPage = _enabledPages.Count > 1;
                    // The action button is hidden on Health and on an empty Shelf, where the Shelf
                    // button's clear action would have nothing to clear.
                    IslandPageActionBtn.Visibility = isHealthPage || (isShelfPage && _shelfFiles.Count == 0)
                        ? Visibility.Collapsed : Visibility.Visible;
                    IslandHealthModePill.Visibility = isHealthPage ? Visibility.Visible : Visibility.Collapsed;
                    IslandPageActionBtn.Content = _currentPage switch
                    {
                        DynamicIslandPage.Music => "歌词设置",
                        DynamicIslandPage.Pomodoro => "工作台",
                        DynamicIslandPage.Todo => "日程",
                        DynamicIslandPage.Shelf => $"清空 ({_shelfFiles.Count})",
                        DynamicIslandPage.Clipboard => "完整视图 ↗",
                        DynamicIslandPage.SystemMonitor => "资源详情 ↗",
                        _ => "控制中心"
                    };
                    // The side columns and the pager controls only take up space when more than
                    // one page is enabled. With a single page the stage spans the full width.
                    IslandStageLeftCol.Width = new GridLength(canPage ? 22 : 0);
                    IslandStageRightCol.Width = new GridLength(canPage ? 22 : 0);
                    IslandPrevPageBtn.Visibility = canPage ? Visibility.Visible : Visibility.Collapsed;
                    IslandNextPageBtn.Visibility = canPage ? Visibility.Visible : Visibility.Collapsed;
                    IslandPagerDots.Visibility = canPage ? Visibility.Visible : Visibility.Collapsed;

                    PageMusic.Visibility = _currentPage == DynamicIslandPage.Music
                        ? Visibility.Visible : Visibility.Collapsed;
                    PagePomodoro.Visibility = _currentPage == DynamicIslandPage.Pomodoro
                        ? Visibility.Visible : Visibility.Collapsed;
                    PageTodo.Visibility = _currentPage == DynamicIslandPage.Todo
                        ? Visibility.Visible : Visibility.Collapsed;
                    PageHealth.Visibility = isHealthPage ? Visibility.Visible : Visibility.Collapsed;
                    PageShelf.Visibility = _currentPage == DynamicIslandPage.Shelf
                        ? Visibility.Visible : Visibility.Collapsed;
                    PageClipboard.Visibility = _currentPage == DynamicIslandPage.Clipboard
                        ? Visibility.Visible : Visibility.Collapsed;
                    PageSystemMonitor.Visibility = _currentPage == DynamicIslandPage.SystemMonitor
                        ? Visibility.Visible : Visibility.Collapsed;
                    // Leaving the Clipboard page drops the preview image and resets the preview
                    // cache, so the next visit renders its preview again.
                    if (_currentPage != DynamicIslandPage.Clipboard)
                    {
                        DetachIslandClipboardPreview();
                    }
                }

                UpdatePagerDots();
                // The rendered page and flag are recorded here, and the next call compares against
                // them. A call with the same values therefore skips this whole block.
                _lastRenderedPage = _currentPage;
                _lastRenderedClipboardOpen = _clipboardOpen;

                // 进入动效：只把当前页横向轻推入位。
                if (slideEnabled)
                {
                    // A non-negative direction pushes the stage in from +22, a negative one from
                    // -22. The stored direction of zero also maps to +22.
                    AnimateStageEntrance(slideDirection >= 0 ? 22 : -22);
                }
            }

            if (surfaceChanged)
            {
                // The window becomes clickable and is revealed only after size, position and page
                // content are set, so the first visible frame is already laid out.
                IsHitTestVisible = true;
                RevealSurface(0, animate);
                ApplyPillBackground();
            }

            // 轻状态刷新（2Hz/1Hz 都走这条，只改属性不重排）。
            IslandHeaderDot.Fill = app?.Pomodoro.Running == true
                ? PomodoroDotBrush
                : AccentDotBrush;
            // The equaliser indicator needs both an active lyrics session and the mediaPlaying
            // flag passed in by the caller.
            IslandHeaderEq.Visibility = app?.Lyrics.HasActiveSession == true && mediaPlaying ? Visibility.Visible : Visibility.Collapsed;

            UpdatePinVisual();

            // 剪贴板历史刷新（1Hz）
            bool clipboardActive = _clipboardOpen || _currentPage == DynamicIslandPage.Clipboard;
            // While the clipboard is shown, the method returns before the page switch. The full
            // view-state update runs only on a rebuild, because later list changes arrive through
            // the collection event handlers.
            if (clipboardActive)
            {
                AttachIslandClipboard();
                if (pageRebuilt)
                {
                    UpdateClipboardViewState();
                }
                return;
            }

            switch (_currentPage)
            {
                case DynamicIslandPage.Music:
                    RefreshMusicPage(app?.Lyrics);
                    break;
                case DynamicIslandPage.Pomodoro:
                    RefreshPomodoroPage(app?.Pomodoro);
                    break;
                case DynamicIslandPage.Todo:
                    if (pageRebuilt) RefreshTodoPage();
                    break;
                case DynamicIslandPage.Health:
                    RefreshHealthPage(CurrentHealthService());
                    break;
                case DynamicIslandPage.Shelf:
                    if (pageRebuilt) RefreshShelfPage();
                    break;
                case DynamicIslandPage.SystemMonitor:
                    RefreshSystemMonitorPage(CurrentSystemMonitorService(true));
                    break;
            }
        }

        // 纵向轻推入位；透明度用显式 From 起始。
        private static void AnimateLyricEntrance(UIElement target, TranslateTransform shift, double offsetY)
        {
            // Y moves from offsetY to 0 over 175 ms while opacity rises from 0.25 to 1 over 165
            // ms, both easing out. BeginAnimation replaces any animation already running on the
            // same property, so rapid calls restart the effect.
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(175)) { EasingFunction = easing });
            target.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(165)) { EasingFunction = easing });
        }

        /// <summary>
        /// Same pattern as the lyric entrance, but horizontal. X moves from offsetX (±22 here) to 0
        /// over 160 ms, and the stage fades from 0.45 to 1 over 150 ms.
        /// </summary>
        private void AnimateStageEntrance(double offsetX)
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            IslandPageStageShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(offsetX, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = easing });
            IslandPageStage.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = easing });
        }

        /// <summary>
        /// Feeds one battery reading into both the compact badge and the expanded header badge. The
        /// policy supplies text, fill ratio, bolt flag and a tone string.
        /// </summary>
        private void UpdateBatteryIndicators(SystemInfoService info)
        {
            var (badgeText, fillRatio, showBolt, tone) = DynamicIslandPolicy.FormatBatteryBadge(
                info.BatteryPercent, info.OnAcPower, info.IsCharging);
            // Tone strings the switch does not list fall through to green.
            Brush toneBrush = tone switch
            {
                "critical" => BatteryRedBrush,
                "low" => BatteryAmberBrush,
                "ac" => BatteryAcBrush,
                _ => BatteryGreenBrush
            };

            IslandBatteryText.Text = badgeText;
            // The fill is 10 units at a full ratio, with a floor of 1.5 so a nearly empty battery
            // still shows a sliver. A ratio of 0.05 gives 0.5, clamped to 1.5, and 0.6 gives 6.
            IslandBatteryFill.Width = Math.Max(1.5, 10.0 * fillRatio);
            IslandBatteryFill.Background = toneBrush;
            IslandBatteryBolt.Visibility = showBolt ? Visibility.Visible : Visibility.Collapsed;
            (IslandCompactBattery as FrameworkElement)!.ToolTip = info.BatteryPercent < 0
                ? "交流电源供电（无内置电池）"
                : $"当前电量 {info.BatteryPercent}%{(info.OnAcPower ? " · 已接通电源" : " · 使用电池")}";

            // A negative percent is the no-battery case, on both the tooltip and the header text.
            IslandHeaderBatteryText.Text = info.BatteryPercent < 0 ? "⚡供电" : (showBolt ? "⚡" + badgeText : badgeText);
            // The header text is tinted only for critical or low; any other tone uses the
            // secondary text resource.
            IslandHeaderBatteryText.Foreground = tone is "critical" or "low" ? toneBrush : (Brush)FindResource("Text.Secondary");
            // Copies the compact tooltip, so it must run after that tooltip is assigned above.
            IslandHeaderBattery.ToolTip = IslandCompactBattery.ToolTip;
        }

        private ClipboardHistoryService? CurrentClipboardHistory()
        {
            // An override passed to OpenClipboardInIsland takes precedence over the application's
            // own history.
            return _clipboardHistoryOverride ?? SydaFen.App.CurrentApp?.ClipboardHistory;
        }

        /// <summary>
        /// Shows the clipboard as the regular Clipboard page (_clipboardOpen is set false) and
        /// remembers the page to go back to.
        /// </summary>
        internal void OpenClipboardInIsland(ClipboardHistoryService? historyOverride = null)
        {
            if (historyOverride is not null && !ReferenceEquals(_clipboardHistoryOverride, historyOverride))
            {
                // Detaching has to happen before the override is replaced, because
                // DetachIslandClipboard finds the history to unsubscribe from through
                // CurrentClipboardHistory. Clearing the view forces it to be rebuilt over the new
                // history's items.
                DetachIslandClipboard();
                _clipCollectionView = null;
                _clipboardHistoryOverride = historyOverride;
            }

            // The return page is the current page only if the card was already expanded on a
            // non-clipboard page. Otherwise it is Shelf.
            _clipboardReturnPage = _lastAppliedState == DynamicIslandState.Expanded && _currentPage != DynamicIslandPage.Clipboard
                ? _currentPage
                : DynamicIslandPage.Shelf;
            _clipboardOpen = false;
            _currentPage = DynamicIslandPage.Clipboard;
            AttachIslandClipboard();
            // A hidden island is revealed; a visible one just reapplies its state without
            // animation.
            if (!_revealed)
            {
                Reveal();
            }
            else
            {
                ApplyIslandState(animate: false);
            }
            UpdateClipboardViewState();
        }

        internal void CloseClipboardInIsland()
        {
            // Does nothing unless the clipboard is showing in either form.
            if (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard) return;
            _clipboardOpen = false;
            // Focus is taken away from the search box before the window is restored to its
            // no-activate state.
            if (IslandClipSearch.IsKeyboardFocusWithin)
            {
                System.Windows.Input.Keyboard.ClearFocus();
            }
            WindowChromeService.RestoreNoActivate(this);
            DetachIslandClipboardPreview();
            // The remembered page is coerced against the enabled pages, so a page that has since
            // been disabled is not restored.
            _currentPage = DynamicIslandPolicy.CoerceActivePage(_clipboardReturnPage ?? DynamicIslandPage.Shelf, _enabledPages);
            _clipboardReturnPage = null;
            ApplyIslandState(animate: false);
        }

        /// <summary>
        /// Idempotent: the view is built once and events are subscribed once, so it can be called
        /// on every render without adding handlers again.
        /// </summary>
        private void AttachIslandClipboard()
        {
            var history = CurrentClipboardHistory();
            if (history is null) return;

            if (_clipCollectionView is null)
            {
                _clipCollectionView = new ListCollectionView(history.Items);
                // An empty kind filter passes every kind. The search text matches Text or
                // SummaryLine, ignoring case. The filter reads the current search text each time
                // it runs.
                _clipCollectionView.Filter = value =>
                {
                    if (value is not ClipboardHistoryEntry item) return false;
                    if (_clipKindFilter.Length > 0 && item.Kind != _clipKindFilter) return false;
                    return string.IsNullOrEmpty(IslandClipSearch.Text) ||
                        item.Text.Contains(IslandClipSearch.Text, StringComparison.OrdinalIgnoreCase) ||
                        item.SummaryLine.Contains(IslandClipSearch.Text, StringComparison.OrdinalIgnoreCase);
                };
                IslandClipList.ItemsSource = _clipCollectionView;
            }

            if (!_clipboardSubscribed)
            {
                _clipboardSubscribed = true;
                history.StatusChanged += OnIslandClipboardChanged;
                history.Items.CollectionChanged += OnIslandClipboardCollectionChanged;
            }
        }

        /// <summary>
        /// The flag is reset even when there is no history to unsubscribe from, so a later attach
        /// subscribes again.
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

        /// <summary>
        /// Clearing _clipPreviewInitialized makes the next UpdateClipboardPreview render even if
        /// the same entry is still selected.
        /// </summary>
        private void DetachIslandClipboardPreview()
        {
            if (IslandClipPreviewImage is not null)
            {
                IslandClipPreviewImage.Source = null;
            }
            _clipPreviewed = null;
            _clipPreviewInitialized = false;
        }

        private void OnIslandClipboardCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Ignored during shutdown or while the clipboard is not shown. The update is queued at
            // Background priority and is not run inline.
            if (Dispatcher.HasShutdownStarted || (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard)) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, UpdateClipboardViewState);
        }

        private void OnIslandClipboardChanged()
        {
            // A status change only affects the pause controls, so only the status strip is queued.
            if (Dispatcher.HasShutdownStarted || (!_clipboardOpen && _currentPage != DynamicIslandPage.Clipboard)) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, UpdateClipboardStatusStrip);
        }

        private void OnIslandClipFilterChecked(object sender, RoutedEventArgs e)
        {
            // The radio button's Tag becomes the kind filter, and Refresh runs the filter again
            // over all items.
            if (sender is RadioButton { Tag: string tag })
            {
                _clipKindFilter = tag;
                if (_clipCollectionView is not null)
                {
                    _clipCollectionView.Refresh();
                    UpdateClipboardViewState();
                }
            }
        }

        private void UpdateClipboardViewState()
        {
            int count = _clipCollectionView?.Count ?? 0;
            IslandClipEmpty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Selects the first visible entry when nothing is selected, so the preview is not left
            // empty while the list has items.
            if (IslandClipList.SelectedItem is null && count > 0)
            {
                IslandClipList.SelectedIndex = 0;
            }

            UpdateClipboardStatusStrip();
            UpdateClipboardPreview();
        }

        private void UpdateClipboardStatusStrip()
        {
            var history = CurrentClipboardHistory();
            // Without a history, the meta line shows an unavailable message and the pause controls
            // are left unchanged.
            if (history is null)
            {
                IslandClipPreviewMeta.Text = "剪贴板监听不可用";
                return;
            }

            // 暂停态换琥珀底+播放图标——暂停是易丢的全局状态，必须高可见。
            bool paused = history.Paused;
            IslandClipPauseGlyph.Text = paused ? "\uE768" : "\uE769";
            IslandClipPauseBtn.Background = paused ? PausedAmberBg : Brushes.Transparent;
            IslandClipPauseBtn.Foreground = paused ? BatteryAmberBrush : (Brush)FindResource("Text.Secondary");
            IslandClipPauseBtn.ToolTip = paused ? "恢复剪贴板记录" : "暂停剪贴板记录";
        }

        private void UpdateClipboardPreview()
        {
            var history = CurrentClipboardHistory();
            var item = IslandClipList.SelectedItem as ClipboardHistoryEntry;
            // Returns early when this exact entry is already rendered. The initialized flag lets a
            // first call with no selection still draw the empty state.
            if (_clipPreviewInitialized && ReferenceEquals(item, _clipPreviewed)) return;
            _clipPreviewInitialized = true;
            _clipPreviewed = item;
            IslandClipCopyBtn.IsEnabled = item is not null;
            IslandClipDeleteBtn.IsEnabled = item is not null;

            if (item is null)
            {
                IslandClipPreviewMeta.Text = "选择一条记录预览";
                IslandClipPreviewImageWrap.Visibility = Visibility.Collapsed;
                IslandClipPreviewImage.Source = null;
                IslandClipPreviewText.Visibility = Visibility.Visible;
                IslandClipPreviewText.Text = "复制文本、图片或文件后将自动保存在此处。";
                return;
            }

            // Sizes appear in KB with at most one decimal: 2560 bytes shows as 2.5 KB and 2048 as
            // 2 KB.
            IslandClipPreviewMeta.Text = $"{item.CapturedAtDisplay} · {item.Bytes / 1024.0:0.#} KB";

            var image = ClipboardImagePreviewConverter.ForDisplay(history?.GetPreviewImage(item));
            // An image-kind entry that has no cached preview is flagged as missing.
            bool missingImage = item.Kind == "图片" && image is null;
            if (missingImage)
            {
                // 显式标记缺失状态——否则点复制只会看到"已复制"，粘贴时才发现是空的。
                IslandClipPreviewMeta.Text += " · 无本地缓存";
                IslandClipCopyBtn.IsEnabled = false;
            }
            if (image is not null)
            {
                IslandClipPreviewImage.Source = image;
                IslandClipPreviewImageWrap.Visibility = Visibility.Visible;
                IslandClipPreviewText.Visibility = Visibility.Collapsed;
                IslandClipPreviewText.Text = string.Empty;
                return;
            }

            IslandClipPreviewImage.Source = null;
            IslandClipPreviewImageWrap.Visibility = Visibility.Collapsed;
            IslandClipPreviewText.Visibility = Visibility.Visible;
            string previewBody = missingImage
                ? item.Text + "\n\n该历史图片未保存在本地缓存中，无法预览或复制原图。"
                : item.Text;
            // 长文本会把预览面板无限撑开，按钮行被挤出面板。所以这里把预览精简到上限，
            // 复制动作依然复制完整内容，只有显示侧做裁剪。
            IslandClipPreviewText.Text = previewBody.Length > 4000
                ? previewBody[..4000] + "\n\n[预览已精简；点击复制仍会复制完整内容]"
                : previewBody;
        }

        private void CopySelectedIslandClipboardItem()
        {
            var history = CurrentClipboardHistory();
            if (history is null || IslandClipList.SelectedItem is not ClipboardHistoryEntry item) return;
            // On failure, the history's Status text is shown in place of the confirmation.
            if (history.Copy(item))
            {
                IslandClipCopyBtnText.Text = "✓ 已复制";
                // The timer is created once. The handler is removed and re-added so it is attached
                // exactly once, and Stop then Start restarts the 1300 ms wait, so repeated copies
                // extend the confirmation.
                _clipCopyResetTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
                _clipCopyResetTimer.Tick -= OnClipCopyResetTick;
                _clipCopyResetTimer.Tick += OnClipCopyResetTick;
                _clipCopyResetTimer.Stop();
                _clipCopyResetTimer.Start();
            }
            else
            {
                IslandClipPreviewMeta.Text = history.Status;
            }
        }

        private void OnClipCopyResetTick(object? sender, EventArgs e)
        {
            // Stopping first makes the reset a one-shot. The status strip is refreshed only if the
            // clipboard is still showing.
            _clipCopyResetTimer?.Stop();
            IslandClipCopyBtnText.Text = "复制内容";
            if (_clipboardOpen || _currentPage == DynamicIslandPage.Clipboard)
            {
                UpdateClipboardStatusStrip();
            }
        }

        private void UpdatePagerDots()
        {
            // Seven buttons and dots are paired by index, and index i is cast to a page value.
            // Slot 3 therefore stands for whichever page has the enum value 3.
            Button[] buttons = { DotBtn0, DotBtn1, DotBtn2, DotBtn3, DotBtn4, DotBtn5, DotBtn6 };
            Border[] dots = { Dot0, Dot1, Dot2, Dot3, Dot4, Dot5, Dot6 };
            for (int i = 0; i < dots.Length; i++)
            {
                var page = (DynamicIslandPage)i;
                bool active = _enabledPages.Contains(page);
                buttons[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                bool current = page == _currentPage;
                // The current page's dot widens to 16 with the active brush; every other dot is 5
                // wide.
                dots[i].Width = current ? 16 : 5;
                dots[i].Background = current ? ActiveDotBrush : InactiveDotBrush;
            }
        }
    }
}
