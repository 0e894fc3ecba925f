/*
 * Renders two pages of the top-bar island: a health page that switches between water and stand
 * reminders, and a compact list of today's tasks. RefreshHealthPage reads an optional
 * HealthReminderService, or falls back to fixed defaults. It then sets the toggle, progress and
 * text, and updates a prebuilt 12-bar hourly chart in place. RefreshTodoPage rebuilds up to 12
 * task rows only when a signature string of the list and timer changes. While rebuilding, it
 * records the row linked to the running focus timer. UpdateTodoTimerLive then uses that record on
 * each tick to rewrite just that row's label, and falls back to a full refresh when the tracked
 * task changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// A null service is shown with defaults: a 2000 ml goal, a 250 ml cup and 45-minute intervals,
    /// with notifications treated as on. The settings view returns early, so the chart and progress
    /// keep their last values while it is open.
    /// </summary>
    private void RefreshHealthPage(HealthReminderService? health)
    {
        // The chart loops below index four X labels and twelve bar entries, so those arrays must
        // hold at least that many by the time this returns.
        EnsureHealthChartBuilt();
        IslandHealthWaterTabBtn.Background = _healthStandMode ? HealthInactiveTabBg : HealthActiveWaterTabBg;
        IslandHealthStandTabBtn.Background = _healthStandMode ? HealthActiveStandTabBg : HealthInactiveTabBg;

        IslandHealthMainView.Visibility = _healthSettingsOpen ? Visibility.Collapsed : Visibility.Visible;
        IslandHealthSettingsView.Visibility = _healthSettingsOpen ? Visibility.Visible : Visibility.Collapsed;

        // These defaults feed the settings labels and also the main view's unit text, stand
        // countdown and progress window.
        var goalMl = health?.WaterGoalMl ?? 2000;
        var cupMl = health?.WaterCupMl ?? 250;
        var waterInterval = health?.WaterIntervalMinutes ?? 45;
        var standInterval = health?.StandIntervalMinutes ?? 45;
        // The "0.0#" format keeps one or two decimals: 2000 ml shows "2.0 L", 1500 shows "1.5 L",
        // and 2250 shows "2.25 L".
        IslandHealthCfgGoalText.Text = $"{goalMl / 1000.0:0.0#} L";
        IslandHealthCfgCupText.Text = $"{cupMl} ml";
        IslandHealthCfgWaterIntText.Text = $"{waterInterval} 分";
        IslandHealthCfgStandIntText.Text = $"{standInterval} 分";

        // The settings labels above are refreshed even when the main view is hidden, so reopening
        // settings shows current values.
        if (_healthSettingsOpen)
        {
            SyncHealthNotificationInputs(health, false);
            return;
        }

        // ============== 主视图 ==============
        var now = DateTime.Now;
        // Each branch is a null-coalescing pair, so a missing service or a missing flag counts as
        // notifications on.
        var notificationEnabled = _healthStandMode ? health?.StandEnabled ?? true : health?.WaterEnabled ?? true;
        // 铃铛已通知开启时：饮水页粉色、站立页绿色；关闭时统一为灰色
        var bellActiveBrush = _healthStandMode ? HealthMintBrush : HealthPinkBrush;
        IslandHealthBellTrack.Background = notificationEnabled ? bellActiveBrush : HealthBellOffBg;
        IslandHealthBellKnob.HorizontalAlignment = notificationEnabled
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
        IslandHealthBellKnob.Background = notificationEnabled ? ActiveDotBrush : HealthBellOffKnob;
        IslandHealthBellGlyph.Foreground = notificationEnabled ? bellActiveBrush : HealthBellOffBg;
        IslandHealthBellGlyph.Text = notificationEnabled ? "\uEA8F" : "\uE7ED";

        double progress;
        int yMax;

        if (_healthStandMode)
        {
            // Without a service, the countdown shows a full interval, e.g. 45:00 for 45 minutes.
            var standLeft = health?.StandRemaining(now) ?? TimeSpan.FromMinutes(standInterval);
            var todayStandCount = health?.TodayStandCount ?? 0;
            IslandHealthPrimaryValue.Text = PomodoroService.Format(standLeft);
            IslandHealthPrimaryUnit.Text = $" / {standInterval} 分";
            IslandHealthStatusPrefix.Text = "今日站立 · ";
            IslandHealthStatusHighlight.Text = $"{todayStandCount} 次";
            IslandHealthStatusHighlight.Foreground = HealthMintBrush;
            // The next reminder time is shown only when notifications are on and a service exists;
            // otherwise the paused text appears.
            IslandHealthStatusSuffix.Text = notificationEnabled && health != null
                ? $" · 下次 {health.NextStandAt:HH:mm}" : " · 提醒已暂停";

            // The window is floored at 60 seconds, so a zero or negative interval cannot divide by
            // zero. With 45 minutes the window is 2700 s, and 900 s since last standing gives
            // progress 0.333.
            var standWindowSeconds = Math.Max(60, standInterval * 60);
            var standElapsed = health?.StandElapsed(now) ?? TimeSpan.Zero;
            // 进度条按"多久没起身"计算
            progress = Math.Clamp(standElapsed.TotalSeconds / standWindowSeconds, 0, 1);
            IslandHealthProgressFill.Background = HealthMintBrush;
            IslandHealthPrimaryDroplet.Visibility = Visibility.Collapsed;
            IslandHealthPrimaryStandGlyph.Visibility = Visibility.Visible;
            IslandHealthPrimaryBtnText.Text = "站起来";
            IslandHealthSecondaryBtnText.Text = "重置";
            IslandHealthSecondaryBtn.IsEnabled = health != null;
            IslandHealthSecondaryBtn.Opacity = health != null ? 1 : 0.45;
        }
        else
        {
            // The water values fall back to zero intake and zero percent when there is no service.
            var todayWaterMl = health?.TodayWaterMl ?? 0;
            var waterPercent = health?.WaterProgressPercent ?? 0;
            IslandHealthPrimaryValue.Text = $"{todayWaterMl / 1000.0:0.0}";
            IslandHealthPrimaryUnit.Text = $" / {goalMl / 1000.0:0.0} L";
            IslandHealthStatusPrefix.Text = "今天 · ";
            IslandHealthStatusHighlight.Text = $"{waterPercent}%";
            IslandHealthStatusHighlight.Foreground = HealthPinkBrush;
            IslandHealthStatusSuffix.Text = notificationEnabled && health != null
                ? $" · 下次 {health.NextWaterAt:HH:mm}" : " · 提醒已暂停";

            // A goal of zero gives empty progress instead of a division by zero. For example, 1200
            // ml against 2000 ml gives 0.6.
            progress = goalMl > 0 ? Math.Clamp((double)todayWaterMl / goalMl, 0, 1) : 0;
            IslandHealthProgressFill.Background = HealthPinkBrush;
            IslandHealthPrimaryDroplet.Visibility = Visibility.Visible;
            IslandHealthPrimaryStandGlyph.Visibility = Visibility.Collapsed;
            IslandHealthPrimaryBtnText.Text = "喝一杯";
            IslandHealthSecondaryBtnText.Text = "撤销";
            var canUndo = health?.CanUndoWater ?? false;
            // The undo button is enabled only when the service reports an undoable drink, and is
            // dimmed to 0.45 otherwise.
            IslandHealthSecondaryBtn.IsEnabled = canUndo;
            IslandHealthSecondaryBtn.Opacity = canUndo ? 1 : 0.45;
        }

        // The bar is split into two star columns: progress 0.6 gives 0.6* filled and 0.4* empty.
        IslandHealthProgressFillCol.Width = new GridLength(progress, GridUnitType.Star);
        IslandHealthProgressRestCol.Width = new GridLength(Math.Max(0, 1 - progress), GridUnitType.Star);

        // The hourly data is a lookup keyed by hour of day, and is null when there is no service.
        var hourly = _healthStandMode ? health?.GetHourlyStandCounts() : health?.GetHourlyWaterMl();
        var startHour = HealthReminderService.ChartStartHour(now.Hour);
        // The scale starts at the default and grows to the largest value among the 12 hours shown,
        // so one busy hour sets the height of every bar.
        yMax = _healthStandMode ? 2 : 500; // 饮水默认刻度 500ml，站立默认刻度 2 次
        if (hourly != null)
        {
            for (var bi = 0; bi < 12; bi++)
            {
                var hr = startHour + bi;
                if (hourly.TryGetValue(hr, out var v) && v > yMax) yMax = v;
            }
        }
        // Only water scales above 500 are rounded up to a multiple of 250. For example, a peak of
        // 620 gives (620+249)/250*250 = 750. Stand scales keep the raw maximum.
        if (!_healthStandMode && yMax > 500)
            yMax = (yMax + 249) / 250 * 250;

        IslandHealthYTop.Text = yMax.ToString();
        // Integer division halves the scale, so a stand maximum of 3 shows a middle label of 1.
        IslandHealthYMid.Text = (yMax / 2).ToString();
        IslandHealthYBot.Text = _healthStandMode ? "0 次" : "0 ml";

        // X 轴 4 个刻度，每个位置固定显示一个整点
        for (var idx = 0; idx < 4; idx++)
            _healthXLabels[idx].Text = $"{startHour + idx * 3:00}";

        // 12 根柱形常驻只更新 Height / Background / ToolTip，零元素创建
        for (var i = 0; i < 12; i++)
        {
            // Hours missing from the lookup, or any hour when there is no data, draw as
            // zero-height bars.
            var hour = startHour + i;
            var barValue = hourly != null && hourly.TryGetValue(hour, out var hv) ? hv : 0;
            // Non-zero bars are held to at least 10% of the height so small amounts stay visible.
            // For example, 20 ml against a 500 ml scale is 0.04, which becomes 0.10.
            double barFraction = yMax > 0 && barValue > 0
                ? Math.Clamp((double)barValue / yMax, 0.10, 1.0) : 0;
            _healthBarEmptyRows[i].Height = new GridLength(Math.Max(0, 1 - barFraction), GridUnitType.Star);
            _healthBarFillRows[i].Height = new GridLength(barFraction, GridUnitType.Star);
            // The bar for the current clock hour is pink in both modes. The other bars are mint
            // for stand and blue for water.
            var isCurrentHour = hour == now.Hour;
            _healthBarFills[i].Background = isCurrentHour ? HealthPinkBrush
                : _healthStandMode ? HealthMintBrush : HealthBlueBrush;
            _healthBarTracks[i].ToolTip = _healthStandMode
                ? $"{hour:00}:00 · 站立 {barValue} 次"
                : $"{hour:00}:00 · 饮水 {barValue} ml";
        }
    }

    // ── Compact pill todo list ─────────────────────────

    /// <summary>Quick integration-test seam: inject stores for pill behaviour tests.</summary>
    internal void SetTodoTestServices(TaskStore store, PomodoroService pomo)
    {
        // Clearing the signature makes the next RefreshTodoPage rebuild with the injected services
        // instead of skipping as unchanged.
        _todoStoreOverride = store;
        _todoPomoOverride = pomo;
        _lastTodoSignature = string.Empty;
    }

    /// <summary>Start, pause or resume the task's focus timer; live sync with Schedule via PomodoroService (same session).</summary>
    internal static void ToggleTodoTaskTimer(TaskItem task, PomodoroService pomo)
    {
        // Completed, deleted or archived tasks never start or toggle a timer.
        if (task.IsCompleted || task.DeletedAt.HasValue || task.IsArchived) return;
        var linked = pomo.CurrentTaskId == task.Id;
        // If the timer is already running for this task, its running state is toggled.
        if (linked && pomo.Running)
        {
            pomo.ToggleRunning();
            return;
        }
        // If the task is linked but not running, and its allocation is not finished, the timer
        // state is toggled to resume the same session instead of starting a new one.
        if (linked && !pomo.AllocationCompleted)
        {
            pomo.ToggleRunning();
            return;
        }
        // The task is either unlinked or its allocation is finished, so a new focus session starts
        // with the task's estimated duration.
        pomo.BeginTaskFocus(task.Id, task.Title, task.EstimatedDuration);
    }

    // Open Schedule page and focus the tracked task.
    private void OpenScheduleFromIsland()
    {
        _islandPinnedOpen = false;
        var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
        // The tracked task id is read before the hub opens, then used to select that task on the
        // schedule page.
        var id = pomo?.CurrentTaskId;
        OpenUtilityHub("shixu");
        if (id.HasValue) _utilityHub?.ShowScheduleTask(id.Value);
    }

    /// <summary>Per-tick update of the tracked task's timer text; rebuilds only when the tracked task changes.</summary>
    private void UpdateTodoTimerLive()
    {
        var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
        if (pomo == null) return;
        // A different tracked id means a switch, a finish or a new start, and any of these changes
        // which row needs the live label, so the whole list is rebuilt.
        if (_activeTodoTimerTaskId != pomo.CurrentTaskId)
        {
            RefreshTodoPage(); // completed / switched → rebuild list
            return;
        }
        // The label is null when the tracked task is not among the rows shown, for example when it
        // is past the first 12 or not scheduled today. In that case nothing is written.
        if (_activeTodoTimerLabel != null && pomo.CurrentTaskId.HasValue)
        {
            _activeTodoTimerLabel.Text = $"{(pomo.Running ? "⏱" : "⏸")} {PomodoroService.Format(pomo.Remaining)}";
            _activeTodoTimerLabel.Visibility = Visibility.Visible;
        }
    }

    internal void RefreshTodoPage()
    {
        var store = _todoStoreOverride ?? App.CurrentApp?.TaskStore;
        var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
        // Without a store, the page is emptied and the signature and timer references are cleared,
        // so later data forces a full rebuild.
        if (store == null)
        {
            IslandTodoListHost.Children.Clear();
            IslandTodoCountText.Text = "0/0";
            IslandTodoProgressBar.Width = 0;
            _lastTodoSignature = string.Empty;
            _activeTodoTimerTaskId = null;
            _activeTodoTimerLabel = null;
            return;
        }
        var tasks = ScheduleQuery.ForDay(store.GetAll(), DateTime.Today);
        var done = tasks.Count(t => t.IsCompleted);
        IslandTodoCountText.Text = $"{done}/{tasks.Count}";
        // The progress bar spans 96 units at full completion. For example, 3 done out of 8 gives a
        // width of 36.
        IslandTodoProgressBar.Width = tasks.Count > 0 ? Math.Round(96.0 * done / tasks.Count, 1) : 0;
        // The timer part of the signature covers the tracked id, the running flag and the phase
        // number. The remaining time is left out, so ticks alone never trigger a rebuild.
        var timerSig = pomo != null ? $"{pomo.CurrentTaskId?.ToString("N") ?? "none"}:{(pomo.Running ? '1' : '0')}:{(int)pomo.Phase}" : "none";
        // Only the first 12 tasks, the same ones drawn, contribute their id, done flag, whole
        // minutes spent and title.
        var sig = $"{done}/{tasks.Count}:{timerSig}:" + string.Join("|", tasks.Take(12).Select(t => $"{t.Id:N}:{(t.IsCompleted ? '1' : '0')}:{(int)t.ActualSpent.TotalMinutes}:{t.Title}"));
        // Skip the rebuild while neither the list nor the timer state changed.
        if (string.Equals(_lastTodoSignature, sig, StringComparison.Ordinal) && IslandTodoListHost.Children.Count > 0)
            return;
        // The timer references are reset because the old rows are discarded. The loop sets them
        // again only if the linked task gets a row.
        _lastTodoSignature = sig;
        _activeTodoTimerTaskId = null;
        _activeTodoTimerLabel = null;

        IslandTodoListHost.Children.Clear();
        // An empty day still stores its signature. The placeholder makes the child count non-zero,
        // so identical later calls skip.
        if (tasks.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "今天暂无待办，点击左侧 + 加一个",
                FontSize = 11.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0)
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            IslandTodoListHost.Children.Add(empty);
            return;
        }

        // Cache the pill button style once — avoids a resource lookup per task row.
        _cachedPillBtnStyle ??= (Style)FindResource("PillBtn");
        var pillBtnStyle = _cachedPillBtnStyle;

        // At most 12 rows are built, which matches the tasks covered by the signature.
        foreach (var task in tasks.Take(12))
        {
            // With no pomodoro service, the lifted comparison is false, so the null-forgiving uses
            // below only run when the service exists.
            var isPomodoroLinked = pomo?.CurrentTaskId == task.Id;
            var isRunningTask = isPomodoroLinked && pomo!.Running;
            var isPausedTask = isPomodoroLinked && !pomo!.Running;
            // The row background has three states: running, paused or plain. Only the linked
            // task's row gets a 1-unit border.
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = isRunningTask ? TodoRunningRowBg
                    : isPausedTask ? TodoPausedRowBg
                    : SoftChipBg,
                BorderBrush = isPomodoroLinked ? ActiveChipBg : System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(isPomodoroLinked ? 1 : 0),
                Padding = new Thickness(6, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The columns are: timer button (column 0 by default), check button, title taking the
            // remaining width, and time chip.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var taskId = task.Id;

            // The timer button is disabled and faded for completed tasks. Its tooltip follows the
            // same running, paused or idle state as the row.
            var navBtn = new WpfButton
            {
                Tag = taskId,
                Style = pillBtnStyle,
                Height = 20,
                MinWidth = 20,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 4, 0),
                Background = isRunningTask ? CoralBtnBg : (isPausedTask ? ActiveChipBg : SoftChipBg),
                IsEnabled = !task.IsCompleted,
                Opacity = task.IsCompleted ? 0.25 : 1,
                ToolTip = task.IsCompleted ? "已完成事项"
                    : (isRunningTask ? "暂停计时（同步至时序日程）" : (isPausedTask ? "继续计时（同步至时序日程）" : "开始专注计时（联动时序日程）"))
            };
            navBtn.Content = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 9.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Text = isRunningTask ? "\uE769" : "\uE768",
                Foreground = isPomodoroLinked ? ActiveDotBrush : AccentDotBrush
            };
            AutomationProperties.SetName(navBtn, (isRunningTask ? "暂停计时：" : "开始计时：") + task.Title);
            // The handler checks the service and the task's completion again at click time, then
            // refreshes at once instead of waiting for the next tick.
            navBtn.Click += (_, _) =>
            {
                var p = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
                if (p == null || task.IsCompleted) return;
                ToggleTodoTaskTimer(task, p);
                RefreshTodoPage();
            };

            var check = new WpfButton
            {
                Style = pillBtnStyle,
                Height = 20,
                MinWidth = 20,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 6, 0),
                Content = new TextBlock
                {
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Text = task.IsCompleted ? "\uE73E" : "\uEA3A",
                    Foreground = task.IsCompleted ? AccentDotBrush : InactiveDotBrush
                }
            };
            AutomationProperties.SetName(check, (task.IsCompleted ? "恢复未完成：" : "标记完成：") + task.Title);
            // The check button only toggles completion in the store and does not call
            // RefreshTodoPage itself.
            check.Click += (_, _) => store.ToggleComplete(taskId);
            Grid.SetColumn(check, 1);

            // The title is cut to 22 characters, and the text block also trims with an ellipsis if
            // the column is narrower.
            var display = DynamicIslandPolicy.TruncateLabel(task.Title, 22);
            var title = new TextBlock
            {
                Text = display,
                FontSize = 11.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextDecorations = task.IsCompleted ? TextDecorations.Strikethrough : null,
                Opacity = task.IsCompleted ? 0.6 : 1
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(title, 2);

            // Time chip / live timer for the linked task
            string timeChip;
            // The chip shows, in order of priority: the live countdown for the linked task, whole
            // minutes spent once at least one minute is logged (95 s shows "1m"), the planned
            // start for timed tasks, or nothing. An empty chip is collapsed.
            if (isPomodoroLinked)
                timeChip = $"{(isRunningTask ? "⏱" : "⏸")} {PomodoroService.Format(pomo!.Remaining)}";
            else if (task.ActualSpent >= TimeSpan.FromMinutes(1))
                timeChip = $"{(int)task.ActualSpent.TotalMinutes}m";
            else if (!task.AllDay && task.PlannedStart.HasValue)
                timeChip = task.PlannedStart.Value.ToString("HH:mm");
            else
                timeChip = string.Empty;
            var time = new TextBlock
            {
                Text = timeChip,
                FontSize = 10.5,
                FontWeight = isPomodoroLinked ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = isRunningTask ? CompactPomoFocusBrush
                    : isPausedTask ? BatteryAmberBrush
                    : InactiveDotBrush,
                Visibility = string.IsNullOrEmpty(timeChip) ? Visibility.Collapsed : Visibility.Visible
            };
            Grid.SetColumn(time, 3);
            // This label is the one UpdateTodoTimerLive rewrites on each tick until the tracked
            // task changes.
            if (isPomodoroLinked)
            {
                _activeTodoTimerTaskId = task.Id;
                _activeTodoTimerLabel = time;
            }

            g.Children.Add(navBtn);
            g.Children.Add(check);
            g.Children.Add(title);
            g.Children.Add(time);
            row.Child = g;
            IslandTodoListHost.Children.Add(row);
        }
    }
}
