/*
 * Partial-class code for the top-bar island window that fills in the module pill, pager dots and
 * the clipboard, music, pomodoro and health pages from their services. Each Refresh method takes a
 * service that may be null and pushes its current state into named controls, writing placeholder
 * text instead when there is no data. Some fields persist across refreshes so that unchanged
 * values are not redrawn or re-animated: the last cover, the last lyric line and the last ring
 * ratio. The health page builds its bar chart only once, then keeps its rows and borders in arrays
 * so later code can resize them. Frozen brushes and resource references are mixed: fixed accent
 * colors are frozen brushes, while theme colors come from resource keys.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfRect = System.Windows.Rect;


namespace SydaFen.Views
{
    public partial class TopBarWindow
    {
        /// <summary>
        /// Copies the entry selected in the island clipboard list. On success the button shows a
        /// confirmation label and a one-shot timer restores it. On failure the history's Status
        /// text is shown in the preview meta line. Nothing happens when there is no history or no
        /// selection.
        /// </summary>
        private void CopySelectedIslandClipboardItem()
        {
            var h = CurrentClipboardHistory();
            var entry = IslandClipList.SelectedItem as ClipboardHistoryEntry;
            if (h == null || entry == null) return;
            if (h.Copy(entry))
            {
                IslandClipCopyBtnText.Text = "✓ 已复制";
                // The timer is created lazily and reused. The handler is removed before it is
                // added, so repeated copies never attach it twice. Stop followed by Start restarts
                // the full 1300 ms wait, so a second copy extends the confirmation.
                _clipCopyResetTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
                _clipCopyResetTimer.Tick -= OnClipCopyResetTick;
                _clipCopyResetTimer.Tick += OnClipCopyResetTick;
                _clipCopyResetTimer.Stop();
                _clipCopyResetTimer.Start();
            }
            else
            {
                IslandClipPreviewMeta.Text = h.Status;
            }
        }

        private void OnClipCopyResetTick(object sender, EventArgs e)
        {
            // Stopping makes the timer fire once per copy instead of every 1300 ms.
            _clipCopyResetTimer?.Stop();
            IslandClipCopyBtnText.Text = "复制内容";
            // The status strip is refreshed only when the clipboard panel is open or is the
            // current page.
            if (_clipboardOpen || _currentPage == DynamicIslandPage.Clipboard)
                UpdateClipboardStatusStrip();
        }

        /// <summary>
        /// Sets the pill title from DynamicIslandPolicy and picks a glyph, an opaque accent and a
        /// translucent background (alpha 36 or 38 of the same RGB) for each page. Clipboard and
        /// Shelf share one color pair, and any other page falls to the default tuple.
        /// </summary>
        private void UpdateModulePill(DynamicIslandPage page)
        {
            IslandPageTitle.Text = DynamicIslandPolicy.PageTitle(page);
            var (icon, accent, bg) = page switch
            {
                DynamicIslandPage.SystemMonitor => ("\uE9D9", Color.FromRgb(14, 165, 233), Color.FromArgb(36, 14, 165, 233)),
                DynamicIslandPage.Pomodoro => ("\uE916", Color.FromRgb(244, 63, 94), Color.FromArgb(36, 244, 63, 94)),
                DynamicIslandPage.Music => ("\uE8D6", Color.FromRgb(139, 92, 246), Color.FromArgb(36, 139, 92, 246)),
                DynamicIslandPage.Health => ("\uE95E", Color.FromRgb(16, 185, 129), Color.FromArgb(36, 16, 185, 129)),
                DynamicIslandPage.Clipboard => ("\uE8C8", Color.FromRgb(245, 158, 11), Color.FromArgb(38, 245, 158, 11)),
                DynamicIslandPage.Shelf => ("\uE8B7", Color.FromRgb(245, 158, 11), Color.FromArgb(38, 245, 158, 11)),
                _ => ("\uE762", Color.FromRgb(14, 165, 233), Color.FromArgb(36, 14, 165, 233))
            };
            // The brushes are frozen after creation and assigned straight to the controls; the
            // same accent brush colors both the glyph and the title.
            var accentBrush = new SolidColorBrush(accent);
            accentBrush.Freeze();
            var bgBrush = new SolidColorBrush(bg);
            bgBrush.Freeze();
            IslandModulePill.Background = bgBrush;
            IslandModuleGlyph.Text = icon;
            IslandModuleGlyph.Foreground = accentBrush;
            IslandPageTitle.Foreground = accentBrush;
            StableGlassInk.SetSemanticRole(IslandModuleGlyph);
            StableGlassInk.SetSemanticRole(IslandPageTitle);
        }

        /// <summary>
        /// Maps each dot by index to the enum value with the same number, so dot i stands for
        /// (DynamicIslandPage)i. Both arrays must stay in the same order as the first seven enum
        /// values.
        /// </summary>
        private void UpdatePagerDots()
        {
            var btns = new[] { DotBtn0, DotBtn1, DotBtn2, DotBtn3, DotBtn4, DotBtn5, DotBtn6 };
            var dots = new[] { Dot0, Dot1, Dot2, Dot3, Dot4, Dot5, Dot6 };
            for (int i = 0; i < dots.Length; i++)
            {
                var page = (DynamicIslandPage)i;
                bool enabled = _enabledPages.Contains(page);
                // Disabled pages collapse the whole button, not just the dot.
                btns[i].Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                bool active = page == _currentPage;
                // The active dot widens from 5.5 to 20 to form a pill. Its color comes from a
                // dynamic resource, so theme changes update it without another call.
                dots[i].Width = active ? 20 : 5.5;
                dots[i].Height = 5.5;
                dots[i].CornerRadius = new CornerRadius(2.75);
                dots[i].SetResourceReference(Border.BackgroundProperty, active ? "Accent.Brush" : "Track.Background");
            }
        }

        // ── 音乐 ─────────────────────────────────

        private void RefreshMusicPage(DesktopLyricsService lyrics)
        {
            // A session counts only when the service exists and reports an active session, and
            // playing requires both. Inline lyrics default to on and desktop lyrics to off when
            // there is no app instance.
            var app = App.CurrentApp;
            bool has = lyrics != null && lyrics.HasActiveSession;
            bool playing = has && lyrics.IsPlaying;
            bool inlineLyrics = app?.Settings.TopIslandInlineLyrics ?? true;
            bool lyricsVisible = app?.LyricsVisible ?? false;

            IslandPlayGlyph.Text = playing ? "\uE769" : "\uE768";
            IslandPlayBtn.Tag = has ? "active" : null;
            IslandPrevBtn.Opacity = has ? 1 : 0.55;
            IslandNextBtn.Opacity = has ? 1 : 0.55;
            IslandDesktopLyricsBtn.Tag = lyricsVisible ? "expanded" : null;
            IslandInlineLyricsToggleBtn.Background = inlineLyrics ? ActiveChipBg : SoftChipBg;

            // A null service shows the repeat-list state. Only shuffle and repeat-one light the
            // chip, and each tooltip names the mode that a click switches to next.
            var mode = lyrics?.PlayMode ?? PlaybackLoopMode.RepeatList;
            (string glyph, string tip, bool isActive) = mode switch
            {
                PlaybackLoopMode.Shuffle => ("\uE8B1", "随机播放（点击切换单曲循环）", true),
                PlaybackLoopMode.RepeatOne => ("\uE8ED", "单曲循环（点击切换列表循环）", true),
                _ => ("\uE8EE", "列表循环（点击切换随机播放）", false)
            };
            IslandPlayModeGlyph.Text = glyph;
            IslandPlayModeBtn.ToolTip = tip;
            IslandPlayModeBtn.Background = isActive ? ActiveChipBg : SoftChipBg;
            IslandPlayModeBtn.Opacity = has ? 1 : 0.6;
            IslandPlaylistBtn.Background = _musicPlaylistOpen ? ActiveChipBg : SoftChipBg;

            SyncMusicPlaylistVisibilityAndContent(lyrics);

            var cover = has ? lyrics.CoverArt : null;
            // The cover is compared by reference, so the scale and fade animation runs only when a
            // different image object arrives, not on every refresh. Losing the session sets the
            // cover to null and shows the fallback.
            if (!ReferenceEquals(_lastAppliedCover, cover))
            {
                _lastAppliedCover = cover;
                IslandMediaCoverImage.Source = cover;
                bool hasCover = cover != null;
                IslandMediaCoverImage.Visibility = hasCover ? Visibility.Visible : Visibility.Collapsed;
                IslandMediaCoverFallback.Visibility = hasCover ? Visibility.Collapsed : Visibility.Visible;
                // With reduced motion the image just appears: the cover scales from 0.90 to 1.0 in
                // 220 ms and fades from 0.2 to 1.0 in 200 ms.
                if (hasCover && !ClearGlassService.ReducedMotion)
                {
                    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                    IslandMediaCoverScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                        new DoubleAnimation(0.90, 1.0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
                    IslandMediaCoverScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                        new DoubleAnimation(0.90, 1.0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
                    IslandMediaCoverImage.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0.2, 1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
                }
            }

            // Without a session, the drag flags are cleared and every media field goes back to
            // placeholders. Clearing _lastExpandedLyric means the next real lyric is shown without
            // the entrance animation.
            if (!has)
            {
                _seekingSlider = false;
                _draggingSliderTrack = false;
                IslandMediaTitle.Text = "未在播放";
                IslandMediaArtist.Text = string.Empty;
                IslandMediaElapsed.Text = "00:00";
                IslandMediaRemain.Text = "--:--";
                IslandMediaSlider.Maximum = 100;
                IslandMediaSlider.Value = 0;
                IslandMediaSlider.IsEnabled = false;
                IslandMediaSlider.Cursor = Cursors.Arrow;
                IslandMediaSlider.ToolTip = null;
                IslandLyricPrev.Text = string.Empty;
                IslandLyricPrev.Visibility = Visibility.Collapsed;
                _lastExpandedLyric = string.Empty;
                IslandLyricCurrent.Text = string.Empty;
                IslandLyricNext.Text = string.Empty;
                return;
            }

            IslandMediaTitle.Text = DynamicIslandPolicy.TruncateLabel(lyrics.Title, 26);
            // Album is appended only when it differs from the artist. Artist "A" with album "B"
            // gives "A · B", and album "A" gives just "A". An empty result falls back to a playing
            // or paused label.
            var subtitle = string.IsNullOrWhiteSpace(lyrics.Album) || lyrics.Album == lyrics.Artist
                ? lyrics.Artist
                : lyrics.Artist + " · " + lyrics.Album;
            IslandMediaArtist.Text = string.IsNullOrWhiteSpace(subtitle)
                ? (playing ? "正在播放" : "已暂停")
                : DynamicIslandPolicy.TruncateLabel(subtitle, 28);

            // Seeking needs both the CanSeek flag and a positive duration. When seeking is not
            // possible, drag state is cleared. When it becomes possible, the unsupported-seek
            // popup and its timer are closed.
            bool canSeek = lyrics.CanSeek && lyrics.Duration > TimeSpan.Zero;
            if (!canSeek)
            {
                _seekingSlider = false;
                _draggingSliderTrack = false;
            }
            else if (_sliderUnsupportedTip != null)
            {
                _sliderHintTimer?.Stop();
                _sliderUnsupportedTip.IsOpen = false;
            }
            IslandMediaSlider.IsEnabled = canSeek;
            IslandMediaSlider.Cursor = canSeek ? Cursors.Hand : Cursors.Arrow;
            // When seeking is unavailable, the tooltip text depends on whether the source is
            // NetEase, as decided by DesktopLyricsService.IsNetEaseSource.
            string sliderHint = canSeek
                ? "拖动或点击跳转播放进度"
                : (DesktopLyricsService.IsNetEaseSource(lyrics.Source)
                    ? "网易云桌面端未开放外部进度条接口（支持播放/暂停与切歌）"
                    : "当前播放器未开放系统进度跳转接口（支持播放/暂停与切歌）");
            IslandMediaSlider.ToolTip = sliderHint;
            IslandMediaSliderHost.ToolTip = sliderHint;

            IslandMediaRemain.Text = lyrics.Duration > TimeSpan.Zero
                ? DynamicIslandPolicy.FormatMinutesSeconds(lyrics.Duration)
                : "--:--";
            // While the user drags the slider, position updates are skipped so the thumb is not
            // pulled back. A duration of 1 s or less gives a maximum of 100. With 130 s played of
            // 240 s, Maximum is 240 and Value is 130; the value is clamped into range.
            if (!_seekingSlider)
            {
                IslandMediaElapsed.Text = DynamicIslandPolicy.FormatMinutesSeconds(lyrics.Position);
                double maxSec = lyrics.Duration.TotalSeconds > 1 ? lyrics.Duration.TotalSeconds : 100;
                IslandMediaSlider.Maximum = maxSec;
                IslandMediaSlider.Value = Math.Clamp(lyrics.Position.TotalSeconds, 0, maxSec);
            }

            if (inlineLyrics)
            {
                string prev = lyrics.LineMinus1 ?? "";
                IslandLyricPrev.Text = DynamicIslandPolicy.TruncateLabel(prev, 28);
                IslandLyricPrev.Visibility = string.IsNullOrWhiteSpace(prev) ? Visibility.Collapsed : Visibility.Visible;
                // The current line falls back to the truncated title when no lyric is available.
                string curLyric = string.IsNullOrWhiteSpace(lyrics.CurrentLine)
                    ? DynamicIslandPolicy.TruncateLabel(lyrics.Title, 24)
                    : lyrics.CurrentLine;
                // The text is replaced only when it changes (ordinal compare). It animates with an
                // 8-unit shift only if a previous line existed and reduced motion is off.
                if (!string.Equals(_lastExpandedLyric, curLyric, StringComparison.Ordinal))
                {
                    bool animate = _lastExpandedLyric.Length > 0 && !ClearGlassService.ReducedMotion;
                    _lastExpandedLyric = curLyric;
                    IslandLyricCurrent.Text = curLyric;
                    if (animate)
                    {
                        AnimateLyricEntrance(IslandLyricCurrent, IslandLyricCurrentShift, 8);
                    }
                }
                // The next-line slot falls back to the artist, then to a fixed caption.
                IslandLyricNext.Text = string.IsNullOrWhiteSpace(lyrics.NextLine)
                    ? (string.IsNullOrWhiteSpace(lyrics.Artist) ? "实时同步歌词" : lyrics.Artist)
                    : lyrics.NextLine;
            }
            else
            {
                IslandLyricPrev.Visibility = Visibility.Collapsed;
                _lastExpandedLyric = string.Empty;
                IslandLyricCurrent.Text = "岛上歌词已关闭";
                IslandLyricNext.Text = "点击右下角「岛上歌词」恢复实时匹配";
            }
        }

        // ── 番茄钟 ───────────────────────────────

        private void RefreshPomodoroPage(PomodoroService pomo)
        {
            // Focus and break lengths come from settings, defaulting to 25 and 5 minutes and never
            // going below 1. With no service, the timer reads the full focus length, for example 5
            // → "05:00", and the ring is drawn full.
            var settings = App.CurrentApp?.Settings;
            int focusMin = Math.Max(1, settings?.PomodoroFocusMinutes ?? 25);
            int breakMin = Math.Max(1, settings?.PomodoroShortBreakMinutes ?? 5);
            IslandPomoFocusLabel.Text = $"专注 {focusMin}m";
            IslandPomoBreakLabel.Text = $"休息 {breakMin}m";

            if (pomo == null)
            {
                IslandPomoTimerText.Text = $"{focusMin:00}:00";
                IslandPomoSubtitle.Text = "专注时间 · 准备开始";
                IslandPomoModeTag.Text = "专注中";
                IslandPomoToggleLabel.Text = "开始";
                DrawPomodoroRing(1);
                return;
            }

            bool isFocus = pomo.Phase == PomodoroPhase.Focus;
            // Focus uses a rose accent and break a green one; the accent colors the ring arc and
            // its glyph.
            var accent = new SolidColorBrush(isFocus
                ? Color.FromRgb(244, 63, 94)
                : Color.FromRgb(16, 185, 129));
            accent.Freeze();
            IslandPomoRingArc.Stroke = accent;
            IslandPomoRingGlyph.Foreground = accent;
            StableGlassInk.SetSemanticRole(IslandPomoRingGlyph);

            IslandPomoModeTag.Text = isFocus ? "专注中" : "小憩中";
            IslandPomoTimerText.Text = PomodoroService.Format(pomo.Remaining);
            string phaseName = PomodoroService.PhaseName(pomo.Phase);
            // The topic is added only when it is not blank, truncated to 14.
            string topicPart = string.IsNullOrWhiteSpace(pomo.Topic) ? "" : " · " + DynamicIslandPolicy.TruncateLabel(pomo.Topic, 14);
            IslandPomoSubtitle.Text = $"{phaseName}时间 · 今日已完成 {pomo.TodayCount} 轮{topicPart}";

            IslandPomoPlayGlyph.Text = pomo.Running ? "\uE769" : "\uE768";
            IslandPomoToggleLabel.Text = pomo.Running ? "暂停" : "开始";

            // The current phase's button gets a solid fill and white label. The other button
            // reverts to the resource-based inset and secondary text, so switching phase swaps
            // both buttons.
            if (isFocus)
            {
                IslandPomoFocusBtn.SetResourceReference(Control.BackgroundProperty, "Accent.Brush");
                IslandPomoFocusLabel.Foreground = WpfBrushes.White;
                StableGlassInk.SetSemanticRole(IslandPomoFocusLabel);
                IslandPomoBreakBtn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
                IslandPomoBreakLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            }
            else
            {
                IslandPomoFocusBtn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
                IslandPomoFocusLabel.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                var green = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                green.Freeze();
                IslandPomoBreakBtn.Background = green;
                IslandPomoBreakLabel.Foreground = WpfBrushes.White;
                StableGlassInk.SetSemanticRole(IslandPomoBreakLabel);
            }

            // The ring shows remaining time over phase length. For example, 600 s left of 1500 s
            // gives 0.4, or 144°. A zero total draws a full ring.
            double total = pomo.PhaseTotal.TotalSeconds;
            double ratio = total > 0 ? Math.Clamp(pomo.Remaining.TotalSeconds / total, 0, 1) : 1.0;
            DrawPomodoroRing(ratio);
        }

        /// <summary>
        /// Draws the remaining-time arc clockwise from 12 o'clock on a circle centred at (42,42)
        /// with radius 39. Changes under 0.005 from the last drawn ratio are ignored, and near zero
        /// the arc is cleared.
        /// </summary>
        private void DrawPomodoroRing(double ratio)
        {
            // 进度几乎未变时跳过重绘
            if (Math.Abs(ratio - _lastRingRatio) < 0.005) return;
            _lastRingRatio = ratio;
            if (ratio <= 0.001)
            {
                IslandPomoRingArc.Data = Geometry.Empty;
                return;
            }
            const double cx = 42, cy = 42, radius = 39;
            // The ratio is capped at 0.999 because an arc whose end equals its start draws nothing
            // in WPF. As a worked case, 0.25 gives 90°, rad 0 and end point (81,42). A ratio of
            // 0.75 gives 270° and end point (3,42), which sets the large-arc flag.
            double angle = Math.Clamp(ratio, 0, 0.999) * 360;
            double rad = (angle - 90) * Math.PI / 180.0;
            // Zero-size rects serve only to build points; TopLeft and BottomRight are both the
            // given coordinate, so start is (42,3).
            var start = new WpfRect(cx, cy - radius, 0, 0).TopLeft; // 12 点顶端
            var end = new WpfRect(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad), 0, 0).BottomRight;
            bool big = angle > 180;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(start, isFilled: false, isClosed: false);
                ctx.ArcTo(end, new Size(radius, radius), 0, big, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            // The geometry is frozen before it is handed to the path.
            geo.Freeze();
            IslandPomoRingArc.Data = geo;
        }
        /// <summary>
        /// An override passed to OpenHealthInIsland wins over the app's shared health service.
        /// </summary>
        private HealthReminderService CurrentHealthService()
            => _healthServiceOverride ?? App.CurrentApp?.HealthReminders;

        /// <summary>
        /// The override stays set after this call; a later call with null keeps the earlier one.
        /// The page is set before ApplyIslandState or Reveal so that the health page is the one
        /// shown.
        /// </summary>
        internal void OpenHealthInIsland(HealthReminderService healthOverride = null, bool standMode = false)
        {
            if (healthOverride != null)
                _healthServiceOverride = healthOverride;
            _healthStandMode = standMode;
            _healthSettingsOpen = false;
            _currentPage = DynamicIslandPage.Health;
            if (_revealed)
                ApplyIslandState(animate: false);
            else
                Reveal();
            RefreshHealthPage(CurrentHealthService());
        }
        /// <summary>
        /// Text boxes that hold keyboard focus are left alone unless force is set, so a refresh
        /// does not overwrite what the user is typing.
        /// </summary>
        private void SyncHealthNotificationInputs(HealthReminderService health, bool force)
        {
            if (health == null) return;
            if (force || !IslandHealthWaterTitleBox.IsKeyboardFocusWithin)
                IslandHealthWaterTitleBox.Text = health.WaterReminderTitle;
            if (force || !IslandHealthWaterMsgBox.IsKeyboardFocusWithin)
                IslandHealthWaterMsgBox.Text = health.WaterReminderMessage;
            if (force || !IslandHealthStandTitleBox.IsKeyboardFocusWithin)
                IslandHealthStandTitleBox.Text = health.StandReminderTitle;
            if (force || !IslandHealthStandMsgBox.IsKeyboardFocusWithin)
                IslandHealthStandMsgBox.Text = health.StandReminderMessage;
        }

        /// <summary>
        /// All four title and message boxes are sent together, even when only one changed.
        /// </summary>
        private void SaveHealthNotificationTextFromUi()
        {
            var health = CurrentHealthService();
            if (health == null) return;
            health.UpdateConfig(
                waterReminderTitle: IslandHealthWaterTitleBox.Text,
                waterReminderMessage: IslandHealthWaterMsgBox.Text,
                standReminderTitle: IslandHealthStandTitleBox.Text,
                standReminderMessage: IslandHealthStandMsgBox.Text);
        }

        /// <summary>
        /// Each delta is added to the current value. Zero passes null for that setting, so only
        /// non-zero deltas send a new value. For example, goalDeltaMl 250 with a 2000 ml goal sends
        /// 2250. No range check happens here, and the page is redrawn afterwards.
        /// </summary>
        private void AdjustHealthConfig(
            int goalDeltaMl = 0,
            int cupDeltaMl = 0,
            int waterIntDeltaMin = 0,
            int standIntDeltaMin = 0)
        {
            var health = CurrentHealthService();
            if (health == null) return;
            health.UpdateConfig(
                waterGoalMl: goalDeltaMl == 0 ? null : health.WaterGoalMl + goalDeltaMl,
                waterCupMl: cupDeltaMl == 0 ? null : health.WaterCupMl + cupDeltaMl,
                waterIntervalMinutes: waterIntDeltaMin == 0 ? null : health.WaterIntervalMinutes + waterIntDeltaMin,
                standIntervalMinutes: standIntDeltaMin == 0 ? null : health.StandIntervalMinutes + standIntDeltaMin);
            RefreshHealthPage(health);
        }

        /// <summary>
        /// Builds 12 bar columns and 4 axis labels once, guarded by _healthChartBuilt. The arrays
        /// for rows, fills, tracks and labels must have at least 12 and 4 slots.
        /// </summary>
        private void EnsureHealthChartBuilt()
        {
            if (_healthChartBuilt) return;
            _healthChartBuilt = true;
            IslandHealthChartBarsGrid.ColumnDefinitions.Clear();
            IslandHealthChartBarsGrid.Children.Clear();
            for (int i = 0; i < 12; i++)
            {
                IslandHealthChartBarsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Each bar is a two-row star grid. The fill row starts at 0* below a 1* empty row,
                // so bars start empty, and bar height is set by changing the two star weights
                // stored in the arrays.
                var emptyRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
                var fillRow = new RowDefinition { Height = new GridLength(0, GridUnitType.Star) };
                var barGrid = new Grid();
                barGrid.RowDefinitions.Add(emptyRow);
                barGrid.RowDefinitions.Add(fillRow);
                var fill = new Border { CornerRadius = new CornerRadius(3.5), Background = HealthBlueBrush };
                Grid.SetRow(fill, 1);
                barGrid.Children.Add(fill);
                // The track is a 7.5-wide rounded border with a faint white background.
                // ClipToBounds keeps the rounded fill inside it.
                var track = new Border { Width = 7.5, CornerRadius = new CornerRadius(3.75), Background = CreateFrozen(28, 255, 255, 255), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, ClipToBounds = true, Child = barGrid };
                Grid.SetColumn(track, i);
                IslandHealthChartBarsGrid.Children.Add(track);
                _healthBarEmptyRows[i] = emptyRow;
                _healthBarFillRows[i] = fillRow;
                _healthBarFills[i] = fill;
                _healthBarTracks[i] = track;
            }
            IslandHealthXAxisGrid.Children.Clear();
            for (int i = 0; i < 4; i++)
            {
                // Axis labels get only styling here; their text is filled in elsewhere through
                // _healthXLabels.
                var lbl = new TextBlock { FontSize = 9.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(4, 0, 0, 0) };
                lbl.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                _healthXLabels[i] = lbl;
                IslandHealthXAxisGrid.Children.Add(lbl);
            }
        }

    }
}
