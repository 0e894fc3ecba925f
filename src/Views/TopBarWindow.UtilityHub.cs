using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace SydaFen.Views
{
    public partial class TopBarWindow
    {
        /// <summary>
        /// Treats a null lyrics service the same as having no active media session, and resets
        /// every music widget to its idle text in that case.
        /// </summary>
        private void RefreshMusicPage(Services.Lyrics.DesktopLyricsService? lyrics)
        {
            var app = App.CurrentApp;
            var hasMedia = lyrics is not null && lyrics.HasActiveSession;
            // playing can only be true when lyrics is non-null, which is what the null-forgiving
            // operator below relies on.
            var playing = hasMedia && lyrics!.IsPlaying;
            // Without an App instance, inline lyrics default to on and the desktop lyrics button
            // defaults to not expanded.
            var lyricsOn = app?.Settings.TopIslandInlineLyrics ?? true;
            var deskVisible = app?.LyricsVisible == true;

            IslandPlayGlyph.Text = playing ? "\uE769" : "\uE768";
            IslandPlayBtn.Tag = hasMedia ? "active" : null;
            // Previous and next buttons are dimmed, not disabled, when there is no session.
            IslandPrevBtn.Opacity = hasMedia ? 1 : 0.55;
            IslandNextBtn.Opacity = hasMedia ? 1 : 0.55;
            IslandDesktopLyricsBtn.Tag = deskVisible ? "expanded" : null;
            IslandInlineLyricsToggleBtn.Background = lyricsOn ? ActiveChipBg : SoftChipBg;

            // A null service falls back to RepeatList, which lands in the default arm. That arm
            // also catches any other mode value and renders it as the inactive list-repeat state.
            var mode = lyrics?.PlayMode ?? Services.Lyrics.PlaybackLoopMode.RepeatList;
            (string glyph, string tip, bool active) = mode switch
            {
                Services.Lyrics.PlaybackLoopMode.Shuffle => ("\uE8B1", "随机播放（点击切换单曲循环）", true),
                Services.Lyrics.PlaybackLoopMode.RepeatOne => ("\uE8ED", "单曲循环（点击切换列表循环）", true),
                _ => ("\uE8EE", "列表循环（点击切换随机播放）", false),
            };
            IslandPlayModeGlyph.Text = glyph;
            IslandPlayModeBtn.ToolTip = tip;
            IslandPlayModeBtn.Background = active ? ActiveChipBg : SoftChipBg;
            IslandPlayModeBtn.Opacity = hasMedia ? 1 : 0.6;

            var newCover = hasMedia ? lyrics!.CoverArt : null;
            // Comparison is by reference, so only a different cover object swaps the image and
            // replays the entrance animation. Losing media assigns null, which hides the image and
            // shows the fallback.
            if (!ReferenceEquals(_lastAppliedCover, newCover))
            {
                _lastAppliedCover = newCover;
                IslandMediaCoverImage.Source = newCover;
                var hasCover = newCover is not null;
                IslandMediaCoverImage.Visibility = hasCover ? Visibility.Visible : Visibility.Collapsed;
                IslandMediaCoverFallback.Visibility = hasCover ? Visibility.Collapsed : Visibility.Visible;
                // Entrance effect: scale from 0.9 to 1 over 220 ms and opacity from 0.2 to 1 over
                // 200 ms, all using one ease-out instance. It is skipped entirely under reduced
                // motion.
                if (hasCover && !Services.Appearance.ClearGlassService.ReducedMotion)
                {
                    var coverEase = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    };
                    IslandMediaCoverScale.BeginAnimation(
                        System.Windows.Media.ScaleTransform.ScaleXProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0.9, 1, System.TimeSpan.FromMilliseconds(220))
                        { EasingFunction = coverEase });
                    IslandMediaCoverScale.BeginAnimation(
                        System.Windows.Media.ScaleTransform.ScaleYProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0.9, 1, System.TimeSpan.FromMilliseconds(220))
                        { EasingFunction = coverEase });
                    IslandMediaCoverImage.BeginAnimation(
                        System.Windows.UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0.2, 1, System.TimeSpan.FromMilliseconds(200))
                        { EasingFunction = coverEase });
                }
            }

            // Clearing _lastExpandedLyric here means the first lyric line shown after media
            // returns appears without the slide animation.
            if (!hasMedia)
            {
                IslandMediaTitle.Text = "未在播放";
                IslandMediaArtist.Text = string.Empty;
                IslandMediaElapsed.Text = "00:00";
                IslandMediaRemain.Text = "--:--";
                IslandMediaSlider.Maximum = 100;
                IslandMediaSlider.Value = 0;
                IslandLyricPrev.Text = string.Empty;
                IslandLyricPrev.Visibility = Visibility.Collapsed;
                _lastExpandedLyric = string.Empty;
                IslandLyricCurrent.Text = string.Empty;
                IslandLyricNext.Text = string.Empty;
                return;
            }

            // The title is capped at 26 characters and the artist line at 28.
            IslandMediaTitle.Text = DynamicIslandPolicy.TruncateLabel(lyrics!.Title, 26);
            // Album is appended only when it is non-blank and differs from the artist. For
            // example, artist "A" with album "A" shows "A", while album "B" shows "A · B".
            var artistLine = string.IsNullOrWhiteSpace(lyrics.Album) || lyrics.Album == lyrics.Artist
                ? lyrics.Artist
                : $"{lyrics.Artist} · {lyrics.Album}";
            // A blank artist line is replaced by a playing or paused status word, chosen from the
            // same playing flag as the play glyph.
            IslandMediaArtist.Text = string.IsNullOrWhiteSpace(artistLine)
                ? (playing ? "正在播放" : "已暂停")
                : DynamicIslandPolicy.TruncateLabel(artistLine, 28);

            IslandMediaElapsed.Text = DynamicIslandPolicy.FormatMinutesSeconds(lyrics.Position);
            // The right-hand label shows the total duration, not a countdown. A zero or negative
            // duration shows the placeholder instead.
            IslandMediaRemain.Text = lyrics.Duration > TimeSpan.Zero
                ? DynamicIslandPolicy.FormatMinutesSeconds(lyrics.Duration)
                : "--:--";
            // While the user drags the slider, the refresh leaves its range and value alone so the
            // thumb is not pulled back mid-drag.
            if (!_seekingSlider)
            {
                // Durations of 1 second or less use 100 as the maximum. The position is clamped
                // into range, so 250 s into a 200 s track shows 200.
                var max = lyrics.Duration.TotalSeconds > 1 ? lyrics.Duration.TotalSeconds : 100.0;
                IslandMediaSlider.Maximum = max;
                IslandMediaSlider.Value = Math.Clamp(lyrics.Position.TotalSeconds, 0, max);
            }

            if (lyricsOn)
            {
                var prev = lyrics.LineMinus1 ?? string.Empty;
                IslandLyricPrev.Text = DynamicIslandPolicy.TruncateLabel(prev, 28);
                IslandLyricPrev.Visibility = string.IsNullOrWhiteSpace(prev) ? Visibility.Collapsed : Visibility.Visible;

                // A blank current line falls back to the title, capped at 24 characters.
                var current = string.IsNullOrWhiteSpace(lyrics.CurrentLine)
                    ? DynamicIslandPolicy.TruncateLabel(lyrics.Title, 24)
                    : lyrics.CurrentLine;
                // The text is set, and possibly animated, only when the line actually changes
                // under ordinal comparison.
                if (!string.Equals(_lastExpandedLyric, current, StringComparison.Ordinal))
                {
                    // The animation runs only when a previous line was showing. The first line
                    // after startup, after idle or after lyrics were off therefore appears in
                    // place, and later changes slide in by 8 units.
                    var animateLine = _lastExpandedLyric.Length > 0
                        && !Services.Appearance.ClearGlassService.ReducedMotion;
                    _lastExpandedLyric = current;
                    IslandLyricCurrent.Text = current;
                    if (animateLine)
                    {
                        AnimateLyricEntrance(IslandLyricCurrent, IslandLyricCurrentShift, 8);
                    }
                }

                // When there is no next line, the artist fills the slot, and a fixed caption is
                // used if the artist is blank too.
                IslandLyricNext.Text = string.IsNullOrWhiteSpace(lyrics.NextLine)
                    ? (string.IsNullOrWhiteSpace(lyrics.Artist) ? "实时同步歌词" : lyrics.Artist)
                    : lyrics.NextLine;
            }
            else
            {
                IslandLyricPrev.Visibility = Visibility.Collapsed;
                // Resetting the remembered line means re-enabling inline lyrics shows its first
                // line without animation.
                _lastExpandedLyric = string.Empty;
                IslandLyricCurrent.Text = "岛上歌词已关闭";
                IslandLyricNext.Text = "点击右下角「岛上歌词」恢复实时匹配";
            }
        }

        private void RefreshPomodoroPage(Services.PomodoroService? pomo)
        {
            // With no pomodoro service, the page shows a default 25-minute focus state and a full
            // ring.
            if (pomo is null)
            {
                IslandPomoTimerText.Text = "25:00";
                IslandPomoSubtitle.Text = "专注时间 · 准备开始";
                DrawPomodoroRing(1);
                return;
            }

            IslandPomoTimerText.Text = Services.PomodoroService.Format(pomo.Remaining);
            var phaseName = Services.PomodoroService.PhaseName(pomo.Phase);
            var topic = string.IsNullOrWhiteSpace(pomo.Topic) ? string.Empty : $" · {DynamicIslandPolicy.TruncateLabel(pomo.Topic, 14)}";
            IslandPomoSubtitle.Text = $"{phaseName}时间 · 今日已完成 {pomo.TodayCount} 个{topic}";
            IslandPomoPlayGlyph.Text = pomo.Running ? "\uE769" : "\uE768";
            IslandPomoToggleBtn.Background = pomo.Running ? CoralBtnBg : SoftChipBg;
            // The focus button is highlighted only in the Focus phase and the break button in
            // every other phase, so exactly one is active.
            IslandPomoFocusBtn.Background = pomo.Phase == Services.PomodoroSessionKind.Focus ? ActiveChipBg : SoftChipBg;
            IslandPomoBreakBtn.Background = pomo.Phase != Services.PomodoroSessionKind.Focus ? ActiveChipBg : SoftChipBg;

            // The ring shows the remaining fraction of the phase. For example, 300 s left of 1500
            // s gives 0.2. A zero-length phase shows a full ring rather than dividing by zero.
            var total = pomo.PhaseTotal.TotalSeconds;
            var ratio = total > 0
                ? Math.Clamp(pomo.Remaining.TotalSeconds / total, 0, 1)
                : 1.0;
            DrawPomodoroRing(ratio);
        }

        /// <summary>
        /// 番茄剩余比例以圆弧绘制在 54x54 的圆环上，从顶部中点起顺时针推进；
        /// 比例变化不足 0.005 时跳过重绘，几何 Freeze 后再赋值。
        /// </summary>
        private void DrawPomodoroRing(double ratio)
        {
            // Changes under 0.005 are ignored. For example, going from 0.500 to 0.503 keeps the
            // old arc, which limits geometry rebuilds during per-second ticks.
            if (Math.Abs(ratio - _lastRingRatio) < 0.005) return;
            _lastRingRatio = ratio;

            // At or below 0.001 the arc is cleared rather than drawn with its end on top of its
            // start.
            if (ratio <= 0.001)
            {
                IslandPomoRingArc.Data = Geometry.Empty;
                return;
            }

            const double center = 27;         // 圆心坐标
            const double radius = 24.75;      // 圆弧半径
            // The sweep is capped at 0.999 because a full 360° would put the end point on the
            // start point, and such an arc draws nothing. A ratio of 1 becomes 359.64°.
            double sweep = Math.Clamp(ratio, 0, 0.999) * 360;
            // Subtracting 90 moves angle zero to the top. Because screen y grows downward,
            // increasing angles run clockwise. A ratio of 0.25 gives a sweep of 90, an angle of 0
            // and an end point of (51.75, 27), at three o'clock.
            double radians = (sweep - 90) * Math.PI / 180;
            var start = new Point(center, center - radius);
            var end = new Point(center + radius * Math.Cos(radians), center + radius * Math.Sin(radians));
            // Past 180° the large-arc flag tells WPF to take the longer of the two possible arcs
            // between the points.
            bool isLargeArc = sweep > 180;

            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                // The figure is neither filled nor closed, so only the stroked arc is drawn.
                ctx.BeginFigure(start, false, false);
                ctx.ArcTo(end, new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, true, false);
            }
            // Freezing makes the geometry read-only before it is handed to the path.
            arc.Freeze();
            IslandPomoRingArc.Data = arc;
        }

        // ---------------- 🏠 健康助手面板 ----------------

        // 传了 override 就优先用 override，否则使用全局 App.HealthReminders。
        private Services.HealthReminderService? CurrentHealthService()
            => _healthServiceOverride ?? App.CurrentApp?.HealthReminders;

        /// <summary>
        /// 应用外部命令（铃铛提醒 / 底栏入口）：记录要命中的健康服务（喝水/站立可能在两个不同实例上），
        /// 跳到「饮水」或「站立」页测量/重置模式，收起任何一张子页，确保胶囊已展开，并立刻按该模式渲染一次。
        /// </summary>
        internal void OpenHealthInIsland(Services.HealthReminderService? healthOverride = null, bool standMode = false)
        {
            // A null argument keeps any earlier override, so once set, the override stays in
            // effect for later calls.
            if (healthOverride is not null) _healthServiceOverride = healthOverride;
            _healthStandMode = standMode;
            _healthSettingsOpen = false;
            _currentPage = DynamicIslandPage.Health;
            // A hidden island is revealed; an already visible one reapplies its state without
            // animation so the page switch takes effect.
            if (!_revealed) Reveal(); else ApplyIslandState(animate: false);
            RefreshHealthPage(CurrentHealthService());
        }

        /// <summary>
        /// 把提醒通知文案同步到二级菜单的 2×2 方格输入框。
        /// <paramref name="force"/>=true 无条件覆盖；否则仅在用户没有正在编辑时覆盖，
        /// 避免周期刷新打断正在输入的文字。
        /// </summary>
        private void SyncHealthNotificationInputs(Services.HealthReminderService? health, bool force)
        {
            // A null service leaves the boxes untouched.
            if (health is null) return;

            // Each box is checked on its own, so a box being edited keeps its text while the other
            // three still update.
            if (force || !IslandHealthWaterTitleBox.IsKeyboardFocusWithin)
                IslandHealthWaterTitleBox.Text = health.WaterReminderTitle;
            if (force || !IslandHealthWaterMsgBox.IsKeyboardFocusWithin)
                IslandHealthWaterMsgBox.Text = health.WaterReminderMessage;
            if (force || !IslandHealthStandTitleBox.IsKeyboardFocusWithin)
                IslandHealthStandTitleBox.Text = health.StandReminderTitle;
            if (force || !IslandHealthStandMsgBox.IsKeyboardFocusWithin)
                IslandHealthStandMsgBox.Text = health.StandReminderMessage;
        }

        /// <summary>把当前 2×2 方格里的文字回写到服务。</summary>
        private void SaveHealthNotificationTextFromUi()
        {
            // All four texts are written back together on every save, including boxes the user did
            // not change.
            var health = CurrentHealthService();
            if (health is null) return;

            health.UpdateConfig(
                waterReminderTitle: IslandHealthWaterTitleBox.Text,
                waterReminderMessage: IslandHealthWaterMsgBox.Text,
                standReminderTitle: IslandHealthStandTitleBox.Text,
                standReminderMessage: IslandHealthStandMsgBox.Text);
        }

        /// <summary>
        /// 二级菜单单参数步进按钮（- / +）的通用处理器：按传入的 delta 调整目标/间隔值，
        /// 通过健康服务的 <c>UpdateConfig</c> 写入并重绘。
        /// 一次只改一个维度，其余参数都传 <c>null</c>——即「沿用旧值」。
        /// </summary>
        private void AdjustHealthConfig(int goalDeltaMl = 0, int cupDeltaMl = 0,
                                        int waterIntDeltaMin = 0, int standIntDeltaMin = 0)
        {
            var health = CurrentHealthService();
            if (health is null) return;

            // Each non-zero delta is added to the current value, and zero deltas become null. For
            // example, a goal of 2000 with a delta of -250 passes 1750. No bounds are applied
            // here; the result goes straight to UpdateConfig.
            int? newGoal = goalDeltaMl != 0 ? health.WaterGoalMl + goalDeltaMl : null;
            int? newCup = cupDeltaMl != 0 ? health.WaterCupMl + cupDeltaMl : null;
            int? newWaterInt = waterIntDeltaMin != 0 ? health.WaterIntervalMinutes + waterIntDeltaMin : null;
            int? newStandInt = standIntDeltaMin != 0 ? health.StandIntervalMinutes + standIntDeltaMin : null;

            health.UpdateConfig(
                waterGoalMl: newGoal,
                waterCupMl: newCup,
                waterIntervalMinutes: newWaterInt,
                standIntervalMinutes: newStandInt);

            // Redraws with the same service instance that was just updated.
            RefreshHealthPage(health);
        }

        /// <summary>
        /// 首次进入「近 12 小时」图表时一次性搭好柱子（12 列，每列上下两行），
        /// 之后每次刷新只改 RowDefinition.Height / 填充色 / 标签，不新建/不销毁元素。
        /// </summary>
        private void EnsureHealthChartBuilt()
        {
            if (_healthChartBuilt) return;
            // The flag is set up front, so the build runs at most once per window.
            _healthChartBuilt = true;

            // Removes any existing columns and children before the 12 bars are added.
            IslandHealthChartBarsGrid.ColumnDefinitions.Clear();
            IslandHealthChartBarsGrid.Children.Clear();
            for (int i = 0; i < 12; i++)
            {
                IslandHealthChartBarsGrid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Each bar is a two-row star grid with empty space on top and fill below, and the
                // star ratio between the rows sets the bar height. Bars start fully empty at 1:0.
                var emptyRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
                var fillRow = new RowDefinition { Height = new GridLength(0, GridUnitType.Star) };
                var inner = new Grid();
                inner.RowDefinitions.Add(emptyRow);
                inner.RowDefinitions.Add(fillRow);

                var fill = new Border { CornerRadius = new CornerRadius(3.5), Background = HealthBlueBrush };
                Grid.SetRow(fill, 1);
                inner.Children.Add(fill);

                // The fixed-width track is centred in its column and clips the rounded fill to its
                // own rounded shape.
                var track = new Border
                {
                    Width = 7.5,
                    CornerRadius = new CornerRadius(3.75),
                    Background = CreateFrozen(28, 255, 255, 255),
                    ClipToBounds = true,
                    Child = inner,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                Grid.SetColumn(track, i);
                IslandHealthChartBarsGrid.Children.Add(track);

                // The cached arrays are indexed 0 to 11 and must hold 12 entries. Refreshes later
                // rewrite these objects instead of rebuilding the bars.
                _healthBarEmptyRows[i] = emptyRow;
                _healthBarFillRows[i] = fillRow;
                _healthBarFills[i] = fill;
                _healthBarTracks[i] = track;
            }

            IslandHealthXAxisGrid.Children.Clear();
            for (int i = 0; i < 4; i++)
            {
                var label = new TextBlock
                {
                    FontSize = 9.5,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                // A resource reference, rather than a fixed brush, lets the label follow later
                // changes to the Text.Secondary resource.
                label.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
                _healthXLabels[i] = label;
                IslandHealthXAxisGrid.Children.Add(label);
            }
        }

        private void RefreshHealthPage(Services.HealthReminderService? health)
        {
            // The chart must exist before the bar arrays below are read.
            EnsureHealthChartBuilt();

            // 胶囊顶部的「饮水」/「站立」模式切换键：激活态背景色区分当前显示的模式
            IslandHealthWaterTabBtn.Background = _healthStandMode ? HealthInactiveTabBg : HealthActiveWaterTabBg;
            IslandHealthStandTabBtn.Background = _healthStandMode ? HealthActiveStandTabBg : HealthInactiveTabBg;

            IslandHealthMainView.Visibility = _healthSettingsOpen ? Visibility.Collapsed : Visibility.Visible;
            IslandHealthSettingsView.Visibility = _healthSettingsOpen ? Visibility.Visible : Visibility.Collapsed;

            // Without a service the page shows defaults: a 2000 ml goal, a 250 ml cup and
            // 45-minute intervals for both reminders.
            int goalMl = health?.WaterGoalMl ?? 2000;
            int cupMl = health?.WaterCupMl ?? 250;
            int waterIntMin = health?.WaterIntervalMinutes ?? 45;
            int standIntMin = health?.StandIntervalMinutes ?? 45;

            // The "0.0#" format keeps one to two decimals, so 2000 shows "2.0 L" and 1750 shows
            // "1.75 L".
            IslandHealthCfgGoalText.Text = $"{(goalMl / 1000.0):0.0#} L";
            IslandHealthCfgCupText.Text = $"{cupMl} ml";
            IslandHealthCfgWaterIntText.Text = $"{waterIntMin} 分";
            IslandHealthCfgStandIntText.Text = $"{standIntMin} 分";

            // 二级菜单打开期间只同步通知文案输入框（不打断正在编辑的框），不渲染主面板。
            if (_healthSettingsOpen)
            {
                SyncHealthNotificationInputs(health, force: false);
                return;
            }

            var now = DateTime.Now;
            // A missing service counts as enabled for whichever mode is shown.
            bool enabled = _healthStandMode ? (health?.StandEnabled ?? true) : (health?.WaterEnabled ?? true);
            var modeBrush = _healthStandMode ? HealthMintBrush : HealthPinkBrush;

            // 右上角铃铛胶囊开关：开启态随模式变色（饮水粉/站立薄荷），关闭态中性色
            IslandHealthBellTrack.Background = enabled ? modeBrush : HealthBellOffBg;
            IslandHealthBellKnob.HorizontalAlignment = enabled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            IslandHealthBellKnob.Background = enabled ? ActiveDotBrush : HealthBellOffKnob;
            IslandHealthBellGlyph.Foreground = enabled ? modeBrush : HealthBellOffBg;
            IslandHealthBellGlyph.Text = enabled ? "\uEA8F" : "\uE7ED";

            // 进度条比例
            double ratio;

            // 主数值区/状态行/倒计时条/饮水-站立按钮/图表 的两套渲染分支
            int startHour = Services.HealthReminderService.ChartStartHour(now.Hour);
            IReadOnlyDictionary<int, int>? row;
            int yScaleMax;

            // —— 站立模式：剩余时间计时器、站立次数统计 ——
            if (_healthStandMode)
            {
                // Without a service the countdown shows the full stand interval.
                var remaining = health?.StandRemaining(now) ?? TimeSpan.FromMinutes(standIntMin);
                int todayStands = health?.TodayStandCount ?? 0;

                IslandHealthPrimaryValue.Text = Services.PomodoroService.Format(remaining);
                IslandHealthPrimaryUnit.Text = $" / {standIntMin} 分";

                IslandHealthStatusPrefix.Text = "今日站立 · ";
                IslandHealthStatusHighlight.Text = $"{todayStands} 次";
                IslandHealthStatusHighlight.Foreground = HealthMintBrush;
                IslandHealthStatusSuffix.Text = enabled && health != null
                    ? $" · 下次 {health.NextStandAt:HH:mm}"
                    : " · 提醒已暂停";

                // The 60-second floor avoids a zero divisor when the interval is 0. For example,
                // 45 minutes gives 2700 s, and 900 s elapsed gives about 0.33.
                double sectionSeconds = Math.Max(60, standIntMin * 60);
                ratio = Math.Clamp((health?.StandElapsed(now) ?? TimeSpan.Zero).TotalSeconds / sectionSeconds, 0, 1);

                IslandHealthProgressFill.Background = HealthMintBrush;
                IslandHealthPrimaryDroplet.Visibility = Visibility.Collapsed;
                IslandHealthPrimaryStandGlyph.Visibility = Visibility.Visible;
                IslandHealthPrimaryBtnText.Text = "站起来";
                IslandHealthSecondaryBtnText.Text = "重置";
                // Reset needs a service; there is no undo-style condition in stand mode.
                IslandHealthSecondaryBtn.IsEnabled = health != null;
                IslandHealthSecondaryBtn.Opacity = health != null ? 1 : 0.45;

                row = health?.GetHourlyStandCounts();
                yScaleMax = 2; // 保证无数据时也有可见 Y 轴
            }
            else
            {
                int todayMl = health?.TodayWaterMl ?? 0;
                int percent = health?.WaterProgressPercent ?? 0;

                // The value is shown in litres with one decimal, so 1200 ml shows "1.2".
                IslandHealthPrimaryValue.Text = $"{todayMl / 1000.0:0.0}";
                IslandHealthPrimaryUnit.Text = $" / {goalMl / 1000.0:0.0} L";

                IslandHealthStatusPrefix.Text = "今天 · ";
                IslandHealthStatusHighlight.Text = $"{percent}%";
                IslandHealthStatusHighlight.Foreground = HealthPinkBrush;
                IslandHealthStatusSuffix.Text = enabled && health != null
                    ? $" · 下次 {health.NextWaterAt:HH:mm}"
                    : " · 提醒已暂停";

                // A goal of zero or less gives an empty bar instead of dividing by zero.
                ratio = goalMl > 0 ? Math.Clamp(todayMl / (double)goalMl, 0, 1) : 0;

                IslandHealthProgressFill.Background = HealthPinkBrush;
                IslandHealthPrimaryDroplet.Visibility = Visibility.Visible;
                IslandHealthPrimaryStandGlyph.Visibility = Visibility.Collapsed;
                IslandHealthPrimaryBtnText.Text = "喝一杯";
                IslandHealthSecondaryBtnText.Text = "撤销";
                bool canUndoNow = health?.CanUndoWater ?? false;
                IslandHealthSecondaryBtn.IsEnabled = canUndoNow;
                IslandHealthSecondaryBtn.Opacity = canUndoNow ? 1 : 0.45;

                row = health?.GetHourlyWaterMl();
                yScaleMax = 500; // 保证无数据时也有可见 Y 轴
            }

            // 单行进度条：Star 宽度按比例分配
            IslandHealthProgressFillCol.Width = new GridLength(ratio, GridUnitType.Star);
            // The two columns split the width as complementary star values. For example, a ratio
            // of 0.3 gives 0.3* filled and 0.7* remaining.
            IslandHealthProgressRestCol.Width = new GridLength(Math.Max(0, 1 - ratio), GridUnitType.Star);

            // The Y scale starts at the mode's floor (2 stands or 500 ml) and rises to the largest
            // value found for the 12 hours from startHour.
            if (row != null)
            {
                for (int i = 0; i < 12; i++)
                {
                    if (row.TryGetValue(startHour + i, out var v) && v > yScaleMax) yScaleMax = v;
                }
            }

            // Water scales above 500 are rounded up to a multiple of 250. For example, 620 becomes
            // (869 / 250) × 250 = 750. Stand scales are not rounded.
            if (!_healthStandMode && yScaleMax > 500)
                yScaleMax = ((yScaleMax + 249) / 250) * 250;

            IslandHealthYTop.Text = yScaleMax.ToString();
            // The midpoint uses integer division, so 750 gives 375 and a stand scale of 3 gives 1.
            IslandHealthYMid.Text = (yScaleMax / 2).ToString();
            IslandHealthYBot.Text = _healthStandMode ? "0 次" : "0 ml";

            for (int i = 0; i < 4; i++)
                _healthXLabels[i].Text = $"{(startHour + i * 3):00}";

            for (int i = 0; i < 12; i++)
            {
                int hour = startHour + i;
                int amount = row != null && row.TryGetValue(hour, out var v) ? v : 0;

                // Any non-zero amount is drawn at least 10% tall so small values stay visible. For
                // example, 30 ml on a 500 scale is raised from 0.06 to 0.1. Zero stays empty.
                double ratioBar = yScaleMax > 0 && amount > 0
                    ? Math.Clamp(amount / (double)yScaleMax, 0.1, 1)
                    : 0;

                _healthBarEmptyRows[i].Height = new GridLength(Math.Max(0, 1 - ratioBar), GridUnitType.Star);
                _healthBarFillRows[i].Height = new GridLength(ratioBar, GridUnitType.Star);

                // 当前小时柱子用粉色点亮，其余沿用蓝/绿
                bool isCurrentHour = hour == now.Hour;
                // Only the bar whose hour equals the current clock hour turns pink; the others use
                // the mode colour.
                _healthBarFills[i].Background = isCurrentHour ? HealthPinkBrush
                    : (_healthStandMode ? HealthMintBrush : HealthBlueBrush);
                _healthBarTracks[i].ToolTip = _healthStandMode
                    ? $"{hour:00}:00 · 站立 {amount} 次"
                    : $"{hour:00}:00 · 饮水 {amount} ml";
            }
        }

        // ---------------- ✅ 待办面板（5.A） ----------------

        internal void SetTodoTestServices(Services.Tasks.TaskStore store, Services.PomodoroService pomo)
        {
            _todoStoreOverride = store;
            _todoPomoOverride = pomo;
            _lastTodoSignature = string.Empty;
        }

        internal static void ToggleTodoTaskTimer(Models.TaskItem task, Services.PomodoroService pomo)
        {
            // Completed, deleted and archived tasks never start or toggle a timer.
            if (task.IsCompleted || task.DeletedAt.HasValue || task.IsArchived)
            {
                return;
            }

            if (pomo.CurrentTaskId == task.Id)
            {
                // For the task already bound to the timer, a running or unfinished allocation is
                // paused or resumed. Once the allocation has completed and the timer is stopped, a
                // fresh focus session starts for that task instead.
                if (pomo.Running || !pomo.AllocationCompleted)
                {
                    pomo.ToggleRunning();
                }
                else
                {
                    pomo.BeginTaskFocus(task.Id, task.Title, task.EstimatedDuration);
                }
            }
            else
            {
                // A different task replaces the current binding by starting a new focus session
                // for itself.
                pomo.BeginTaskFocus(task.Id, task.Title, task.EstimatedDuration);
            }
        }

        private void OpenScheduleFromIsland()
        {
            // Unpins the island before handing off to the utility hub.
            _islandPinnedOpen = false;
            // The current task id is read before the hub opens, so the schedule can jump to that
            // task afterwards.
            var currentTaskId = (_todoPomoOverride ?? App.CurrentApp?.Pomodoro)?.CurrentTaskId;
            OpenUtilityHub("shixu");
            // The schedule is only pointed at a task when the pomodoro has one bound.
            if (currentTaskId is { } id)
            {
                _utilityHub?.ShowScheduleTask(id);
            }
        }

        /// <summary>轻量刷新：只更新「⏱ mm:ss」一个 widget（当前任务变化时交还给完整的 RefreshTodoPage）。</summary>
        private void UpdateTodoTimerLive()
        {
            var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
            if (pomo is null) return;

            // 当前任务跳变/清除 → 立刻做一次完整重建；同一任务计时中才走这里的轻量小 widget 更新。
            if (_activeTodoTimerTaskId != pomo.CurrentTaskId)
            {
                RefreshTodoPage();
                return;
            }

            // The label is updated only if the last full build produced one and a task is bound;
            // the prefix switches between running and paused.
            if (_activeTodoTimerLabel is not null && pomo.CurrentTaskId.HasValue)
            {
                _activeTodoTimerLabel.Text = (pomo.Running ? "⏱" : "⏸") + " " + Services.PomodoroService.Format(pomo.Remaining);
                _activeTodoTimerLabel.Visibility = Visibility.Visible;
            }
        }
    }
}
