/*
 * Builds the to-do, file shelf and system monitor pages of the expanded island from code-created
 * WPF elements. RefreshTodoPage reads today's tasks and the pomodoro state, and it rebuilds the
 * rows only when a text signature changes. It also keeps a reference to the active task's timer
 * label in fields. RefreshShelfPage rebuilds file cards from _shelfFiles when they are marked
 * dirty or out of count, and wires launch, drag-out and remove on each card. System monitor
 * updates are marshalled onto the dispatcher, and EnsureSystemMonitorVisuals builds the core bars
 * and six process rows whose parts are cached in fields for later filling.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;
using SydaFen.Services;
using SydaFen.Services.Audio;
using SydaFen.Services.Clipboard;
using SydaFen.Services.Tasks;
using SydaFen.Services.Hardware;
using SydaFen.Services.MediaRemote;
using SydaFen.Services.Win32;
using SydaFen.Services.Devices;
using SydaFen.Services.Media;
using SydaFen.Models;
using WinForms = System.Windows.Forms;

namespace SydaFen.Views;

public partial class TopBarWindow : Window
{
    /// <summary>
    /// Rebuilds today's to-do rows, or returns early when nothing shown has changed; the play
    /// button's handler calls this method again after toggling the timer.
    /// </summary>
    internal void RefreshTodoPage()
    {
        // The override fields take priority over the app-wide store and pomodoro, so the page can
        // run against substitute instances.
        var store = _todoStoreOverride ?? App.CurrentApp?.TaskStore;
        var pomo = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
        // With no store the page resets to an empty state, including the signature, so the first
        // call that has a store always rebuilds.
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

        // The count text, the progress bar and the rows below all come from this one list for
        // today.
        var day = ScheduleQuery.ForDay(store.GetAll(), DateTime.Today);
        var done = day.Count(t => t.IsCompleted);
        IslandTodoCountText.Text = $"{done}/{day.Count}";
        // At full completion the bar is 96 wide, rounded to one decimal; 3 of 8 done gives 96*3/8
        // = 36.0. A day with no tasks gives 0 and avoids dividing by zero.
        IslandTodoProgressBar.Width = day.Count > 0 ? Math.Round(96.0 * done / day.Count, 1) : 0;

        // The pomodoro part of the signature is the current task id in "N" form (or "none"), a
        // running flag and the phase number; without a pomodoro it is just "none".
        var pomoSig = pomo != null
            ? $"{pomo.CurrentTaskId?.ToString("N") ?? "none"}:{(pomo.Running ? '1' : '0')}:{(int)pomo.Phase}"
            : "none";
        // The signature covers the totals, the pomodoro state and the id, completion, whole
        // minutes spent and title of the first 12 tasks. The remaining countdown is not part of
        // it, so a ticking timer alone never causes a rebuild.
        var sig = $"{done}/{day.Count}:{pomoSig}:" +
                  string.Join("|", day.Take(12).Select(t => $"{t.Id:N}:{(t.IsCompleted ? '1' : '0')}:{(int)t.ActualSpent.TotalMinutes}:{t.Title}"));
        // Both conditions are needed: a matching signature with an emptied host still rebuilds.
        if (string.Equals(_lastTodoSignature, sig, StringComparison.Ordinal) && IslandTodoListHost.Children.Count > 0)
        {
            return;
        }
        _lastTodoSignature = sig;
        // These fields are cleared before rebuilding so that a label from removed rows is not kept
        // when no row is current this time.
        _activeTodoTimerTaskId = null;
        _activeTodoTimerLabel = null;
        IslandTodoListHost.Children.Clear();

        // A day with no tasks shows a single hint line instead of rows; the signature is already
        // stored, so later identical calls still rebuild because the host has children only
        // through this hint.
        if (day.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "今天暂无待办，点击左侧 + 加一个",
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 26, 0, 0)
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
            IslandTodoListHost.Children.Add(empty);
            return;
        }

        // The PillBtn style is looked up once and reused across refreshes; FindResource throws if
        // the key cannot be found.
        _cachedPillBtnStyle ??= (Style)FindResource("PillBtn");

        // Only the first 12 tasks get rows, which matches the tasks included in the signature.
        foreach (var task in day.Take(12))
        {
            // A null pomodoro makes isCur false, so the null-forgiving accesses below only run
            // when pomo is set. Paused means current but not running.
            bool isCur = pomo?.CurrentTaskId == task.Id;
            bool running = isCur && pomo!.Running;
            bool paused = isCur && !pomo!.Running;

            // The background picks the running, paused or default brush, and only the current
            // task's row gets a 1-wide border.
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = running ? TodoRunningRowBg : paused ? TodoPausedRowBg : SoftChipBg,
                BorderBrush = isCur ? ActiveChipBg : Brushes.Transparent,
                BorderThickness = new Thickness(isCur ? 1 : 0),
                Padding = new Thickness(6, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 4),
            };

            // Four columns: play button, check button, title taking the leftover width, and the
            // right-hand label.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The id is copied to a local so the click handlers capture it for this row.
            var taskId = task.Id;
            // Completed tasks get a disabled, faded play button; the glyph and the tooltip switch
            // between the running, paused and idle cases.
            var playBtn = new Button
            {
                Tag = taskId,
                Style = _cachedPillBtnStyle,
                Height = 20,
                MinWidth = 20,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 4, 0),
                Background = running ? CoralBtnBg : paused ? ActiveChipBg : SoftChipBg,
                IsEnabled = !task.IsCompleted,
                Opacity = task.IsCompleted ? 0.25 : 1,
                ToolTip = task.IsCompleted ? "已完成事项" : running ? "暂停计时（同步至时序日程）" : paused ? "继续计时（同步至时序日程）" : "开始专注计时（联动时序日程）",
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 9.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Text = running ? "\uE769" : "\uE768",
                    Foreground = isCur ? ActiveDotBrush : AccentDotBrush
                }
            };
            AutomationProperties.SetName(playBtn, (running ? "暂停计时：" : "开始计时：") + task.Title);
            // The pomodoro is read again at click time instead of using the captured one. The
            // following RefreshTodoPage sees a changed pomodoro signature and rebuilds the rows
            // with the new state.
            playBtn.Click += (_, _) =>
            {
                var p = _todoPomoOverride ?? App.CurrentApp?.Pomodoro;
                if (p == null || task.IsCompleted) return;
                ToggleTodoTaskTimer(task, p);
                RefreshTodoPage();
            };

            var check = new Button
            {
                Style = _cachedPillBtnStyle,
                Height = 20,
                MinWidth = 20,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 6, 0),
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Text = task.IsCompleted ? "\uE73E" : "\uEA3A",
                    Foreground = task.IsCompleted ? AccentDotBrush : InactiveDotBrush
                }
            };
            AutomationProperties.SetName(check, (task.IsCompleted ? "恢复未完成：" : "标记完成：") + task.Title);
            // This only updates the store; the row is rebuilt only when RefreshTodoPage runs next.
            check.Click += (_, _) => store.ToggleComplete(taskId);
            Grid.SetColumn(check, 1);

            // TruncateLabel limits the title to 22, and CharacterEllipsis trims it further when
            // the star column is narrower than that.
            var title = new TextBlock
            {
                Text = DynamicIslandPolicy.TruncateLabel(task.Title, 22),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextDecorations = task.IsCompleted ? TextDecorations.Strikethrough : null,
                Opacity = task.IsCompleted ? 0.6 : 1
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(title, 2);

            // The current task shows a running or paused marker and the remaining time. Otherwise
            // it shows whole minutes spent once at least 1 (95.5 minutes gives "95m"). Failing
            // that, it shows the planned start as HH:mm, or an empty string for all-day or
            // unscheduled tasks, which collapses the label.
            string rightText = isCur
                ? (running ? "⏱ " : "⏸ ") + PomodoroService.Format(pomo!.Remaining)
                : task.ActualSpent.TotalMinutes >= 1
                    ? $"{(int)task.ActualSpent.TotalMinutes}m"
                    : (task.AllDay || task.PlannedStart == null ? string.Empty : task.PlannedStart.Value.ToString("HH:mm"));
            var timerLabel = new TextBlock
            {
                Text = rightText,
                FontSize = 10.5,
                FontWeight = isCur ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = running ? CompactPomoFocusBrush : paused ? BatteryAmberBrush : InactiveDotBrush,
                Visibility = string.IsNullOrEmpty(rightText) ? Visibility.Collapsed : Visibility.Visible
            };
            Grid.SetColumn(timerLabel, 3);
            // The current row's label is kept so its text can change without a rebuild; if several
            // rows matched, the last one would win.
            if (isCur)
            {
                _activeTodoTimerTaskId = task.Id;
                _activeTodoTimerLabel = timerLabel;
            }

            // The play button never gets Grid.SetColumn, so it sits in column 0 by default.
            grid.Children.Add(playBtn);
            grid.Children.Add(check);
            grid.Children.Add(title);
            grid.Children.Add(timerLabel);
            row.Child = grid;
            IslandTodoListHost.Children.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds the shelf cards, one per path in _shelfFiles, and keeps the page action button in
    /// step with the file count.
    /// </summary>
    private void RefreshShelfPage()
    {
        // The header button is only updated while the shelf page is current and the clipboard
        // panel is closed; it offers clearing with the file count.
        if (!_clipboardOpen && _currentPage == DynamicIslandPage.Shelf)
        {
            IslandPageActionBtn.Visibility = _shelfFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            IslandPageActionBtn.Content = $"清空 ({_shelfFiles.Count})";
        }

        // The rebuild is skipped only when the shelf is not dirty and the card count already
        // equals the file count. A count mismatch alone forces a rebuild.
        if (!_shelfDirty && IslandShelfHost.Children.Count == _shelfFiles.Count)
        {
            return;
        }
        _shelfDirty = false;

        IslandShelfHost.Children.Clear();
        bool hasFiles = _shelfFiles.Count > 0;
        IslandShelfEmptyHint.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;

        _cachedPillBtnStyle ??= (Style)FindResource("PillBtn");

        foreach (var f in _shelfFiles)
        {
            // Each card's handlers capture their own path through this local.
            var filePath = f;
            var displayName = System.IO.Path.GetFileName(filePath);
            // GetFileName returns an empty string for a path ending in a separator, such as a
            // drive root, so the full path is shown instead.
            if (string.IsNullOrEmpty(displayName)) displayName = filePath;

            var card = new Border
            {
                Width = 236,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                Background = SoftChipBg,
                BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 5, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                ToolTip = filePath
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            UIElement icon;
            // When no icon image is available, a font glyph chosen by whether the path is a
            // directory is used instead.
            var iconSource = IconService.GetIconSource(filePath);
            if (iconSource != null)
            {
                icon = new Image
                {
                    Source = iconSource,
                    Width = 18,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
            }
            else
            {
                icon = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13,
                    Text = Directory.Exists(filePath) ? "\uE8B7" : "\uE8A5",
                    Foreground = PageTitleClipboardBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
            }
            var nameText = new TextBlock
            {
                Text = DynamicIslandPolicy.TruncateLabel(displayName, 18),
                FontSize = 11.5,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
            Grid.SetColumn(nameText, 1);

            // 拖拽关联
            card.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // A press records the start point and arms this card's path. The path works as a
                // shared token that the move and up handlers check.
                _shelfDragStart = e.GetPosition(card);
                _shelfDragPath = filePath;
            };
            card.MouseMove += (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                // Moves are ignored when another card is armed, or when this card's drag already
                // started or was disarmed.
                if (_shelfDragPath != filePath) return;
                var pos = e.GetPosition(card);
                // A drag starts only after the pointer passes the system minimum drag distance on
                // either axis; smaller movements leave the card armed, so releasing launches it.
                if (Math.Abs(pos.X - _shelfDragStart.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(pos.Y - _shelfDragStart.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Disarming first stops the up handler from launching after a drag and stops
                    // later move events from starting a second drag. A path that no longer exists
                    // is simply not dragged, and it is not launched either.
                    _shelfDragPath = null;
                    if (File.Exists(filePath) || Directory.Exists(filePath))
                    {
                        // This field is set for the whole DoDragDrop call and reset in finally,
                        // whether the drop succeeds, fails or throws.
                        _activeShelfOutgoingDragPath = filePath;
                        try
                        {
                            // DoDragDrop blocks until the drop ends, so the suppression scope
                            // covers the entire drag and is disposed afterwards.
                            using (FileDragMonitor.SuppressAutoSwitch())
                            {
                                var data = new DataObject(DataFormats.FileDrop, new[] { filePath });
                                var resultEffect = DragDrop.DoDragDrop(card, data, DragDropEffects.Copy | DragDropEffects.Move);
                                // 绝大多数系统分享面板返回 None（用户在面板里完成操作）。
                                // 只有真正 Move+删除成功才移出置物架；系统托付拷贝到剪贴板时保留。
                                bool stillExists = File.Exists(filePath) || Directory.Exists(filePath);
                                // The existence check runs after the drop returns, so the policy
                                // sees the final state of the source path.
                                if (DynamicIslandPolicy.ShouldRemoveShelfItemAfterDrag(resultEffect, stillExists))
                                {
                                    RemoveShelfFile(filePath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the exception type name is logged; the path is not.
                            App.Log($"(island) shelf drag-out failed: {ex.GetType().Name}");
                        }
                        finally
                        {
                            _activeShelfOutgoingDragPath = null;
                        }
                    }
                }
            };
            card.MouseLeftButtonUp += (_, _) =>
            {
                // A release launches the file only if this card was armed by the press and no drag
                // or remove button disarmed it.
                if (_shelfDragPath == filePath)
                {
                    _shelfDragPath = null;
                    LauncherService.Launch(filePath, "");
                }
            };

            var removeBtn = new Button
            {
                Style = _cachedPillBtnStyle,
                Height = 18,
                MinWidth = 18,
                Padding = new Thickness(2),
                ToolTip = "移出置物架",
                Content = new TextBlock { Text = "×", FontSize = 11 }
            };
            // Pressing the remove button disarms the card, so releasing over it does not also
            // launch the file.
            removeBtn.PreviewMouseLeftButtonDown += (_, _) => _shelfDragPath = null;
            removeBtn.Click += (_, ex) =>
            {
                // Marking the routed Click event as handled stops it from bubbling to ancestor
                // elements.
                ex.Handled = true;
                RemoveShelfFile(filePath);
            };
            Grid.SetColumn(removeBtn, 2);

            grid.Children.Add(icon);
            grid.Children.Add(nameText);
            grid.Children.Add(removeBtn);
            card.Child = grid;

            IslandShelfHost.Children.Add(card);
        }
    }

    /// <summary>
    /// Returns the app's monitor when one exists. Otherwise it returns a local fallback, which is
    /// created and subscribed only when createFallbackIfDetached is true and none exists yet.
    /// Without the flag and without an earlier fallback, the result is null.
    /// </summary>
    private IslandSystemMonitorService? CurrentSystemMonitorService(bool createFallbackIfDetached = false)
    {
        var service = App.CurrentApp?.IslandMonitor;
        if (service != null) return service;
        if (_sysMonFallback == null && createFallbackIfDetached)
        {
            _sysMonFallback = new IslandSystemMonitorService();
            _sysMonFallback.Updated += OnIslandSystemMonitorUpdated;
        }
        return _sysMonFallback;
    }

    private void OnIslandSystemMonitorUpdated(IslandSystemMonitorSnapshot _)
    {
        // 后台采样线程不能直接写 WPF UI；这里只 BeginInvoke，页面不在展开的系统监控页时立即短路。
        if (Dispatcher.HasShutdownStarted) return;
        // The page conditions are checked inside the queued callback, because the island state may
        // change before the callback runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_lastAppliedState != DynamicIslandState.Expanded ||
                _currentPage != DynamicIslandPage.SystemMonitor ||
                _clipboardOpen)
            {
                return;
            }
            // The fallback is not created here; if neither service exists, null is passed on.
            RefreshSystemMonitorPage(CurrentSystemMonitorService());
        }));
    }

    /// <summary>
    /// The selected sort option gets the chip background and semibold primary text, and the other
    /// option gets a transparent background and normal secondary text.
    /// </summary>
    private void UpdateSystemMonitorSortVisual()
    {
        var secondary = (Brush?)FindResource("Text.Secondary");
        var primary = (Brush?)FindResource("Text.Primary");
        IslandSysSortCpuBtn.Background = !_sysMonSortByMem ? SoftChipBg : Brushes.Transparent;
        IslandSysSortCpuBtn.BorderThickness = new Thickness(0);
        IslandSysSortCpuText.Foreground = _sysMonSortByMem ? secondary : primary;
        IslandSysSortCpuText.FontWeight = _sysMonSortByMem ? FontWeights.Normal : FontWeights.SemiBold;
        IslandSysSortMemBtn.Background = _sysMonSortByMem ? SoftChipBg : Brushes.Transparent;
        IslandSysSortMemText.Foreground = _sysMonSortByMem ? primary : secondary;
        IslandSysSortMemText.FontWeight = _sysMonSortByMem ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void EnsureSystemMonitorVisuals(int coreSlotCount)
    {
        // Slot counts are clamped to 4..16: 2 cores give 4 bars and 24 cores give 16. The bars are
        // rebuilt only when the clamped count changes.
        var count = Math.Clamp(coreSlotCount, 4, 16);
        if (_sysCoreSlotCount != count)
        {
            _sysCoreSlotCount = count;
            _sysCoreFills.Clear();
            IslandSysCoreBarsGrid.Children.Clear();
            IslandSysCoreBarsGrid.Columns = count;
            for (var i = 0; i < count; i++)
            {
                // Slots in the second half get the other gradient; with 10 slots that is indices 5
                // to 9.
                var pHalf = i >= count / 2;
                var top = pHalf
                    ? Color.FromArgb(0xFF, 0x6E, 0xE7, 0xB7)
                    : Color.FromArgb(0xFF, 0x60, 0xA5, 0xFA);
                var bottom = pHalf
                    ? Color.FromArgb(0xFF, 0x22, 0xD3, 0xEE)
                    : Color.FromArgb(0xFF, 0x38, 0xBD, 0xF8);
                var fillBrush = new LinearGradientBrush(top, bottom, new WpfPoint(0, 0), new WpfPoint(0, 1));
                // Each slot gets its own frozen, read-only gradient brush.
                fillBrush.Freeze();
                var track = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Background = CreateFrozen(34, 255, 255, 255),
                    Margin = new Thickness(i == 0 ? 0 : 1.5, 0, i == count - 1 ? 0 : 1.5, 0),
                    ClipToBounds = true
                };
                // Each fill starts 3 high and bottom-aligned inside its clipped track. Fills are
                // added to _sysCoreFills in slot order, so list index i matches bar i.
                var fill = new Border
                {
                    Height = 3,
                    CornerRadius = new CornerRadius(3),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = fillBrush
                };
                track.Child = fill;
                _sysCoreFills.Add(fill);
                IslandSysCoreBarsGrid.Children.Add(track);
            }
        }

        // Everything below runs once, on the first call, whatever the slot count does later.
        if (_sysMonBuilt) return;
        _sysMonBuilt = true;

        UpdateSystemMonitorSortVisual();
        var textSecondary = (Brush?)FindResource("Text.Secondary");
        var textPrimary = (Brush?)FindResource("Text.Primary");

        // Six process rows are created empty and stored for later filling; their contents are set
        // elsewhere.
        for (var i = 0; i < 6; i++)
        {
            var row = new Grid
            {
                Height = 14.5,
                Margin = new Thickness(0, 0.25, 0, 0.25),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Clicking any row clears the pinned-open flag and opens the process inspector window.
            row.MouseLeftButtonUp += (_, _) =>
            {
                _islandPinnedOpen = false;
                ProcessInspectorWindow.Open();
            };

            var icon = new Image
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            // The fallback badge shares column 0 with the image and starts collapsed, so only one
            // of the two is meant to show at a time.
            var fallbackBadge = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(3),
                Background = CreateFrozen(44, 56, 189, 248),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed
            };
            var fallbackText = new TextBlock
            {
                FontSize = 7.5,
                FontWeight = FontWeights.Bold,
                Foreground = textPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            fallbackBadge.Child = fallbackText;

            var name = new TextBlock
            {
                FontSize = 10.5,
                Foreground = textSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(2, 0, 6, 0)
            };
            Grid.SetColumn(name, 1);
            var value = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = textPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(value, 2);

            row.Children.Add(icon);
            row.Children.Add(fallbackBadge);
            row.Children.Add(name);
            row.Children.Add(value);
            // The tuple holds the row and its parts in a fixed order: row, image, badge, badge
            // text, name, value.
            _sysProcRows.Add((row, icon, fallbackBadge, fallbackText, name, value));
            IslandSysProcessList.Children.Add(row);
        }
    }
}
