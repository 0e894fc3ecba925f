/*
 * Shows a focus-timer bar, period buttons with a range label, a grid of four priority quadrants,
 * an optional manual-entry form and focus statistics. _period and _anchor decide which tasks fill
 * the quadrants. RefreshAll redraws the period buttons, the quadrants, the timer text and the
 * statistics. Tick runs on every timer change and rebuilds the quadrants only when the current
 * task or the running state has changed. The constructor renders once, and the store, timer and
 * theme events are hooked between Loaded and Unloaded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Tasks;
using SydaFen.Views.Schedule;

namespace SydaFen.Views.Hub;

/// <summary>
/// 专注与任务：番茄计时栏、按今天/本周/本月/逾期划分的四象限待办，以及专注统计。
/// Subscribes to the store, timer and theme only while loaded.
/// </summary>
public sealed class TaskMatrixPanel : UserControl
{
    /// <summary>
    /// This order sets the card order in the grid: with two columns the first two priorities form
    /// the top row, and in one column they stack in this order.
    /// </summary>
    private static readonly TaskPriority[] Quadrants =
        { TaskPriority.UrgentImportant, TaskPriority.Important, TaskPriority.Urgent, TaskPriority.Normal };

    private readonly TaskStore _store;
    private readonly PomodoroService _pomodoro;
    private readonly TimeAuditService _audit;
    private readonly ScrollViewer _scroll;
    private readonly UniformGrid _matrix = new() { Columns = 2 };
    private readonly TextBlock _rangeLabel = ScheduleUi.Text("", 13, true);
    private readonly TextBlock _timerLabel = ScheduleUi.Text("", 15, false);
    private readonly TextBlock _focusLabel = ScheduleUi.Text("", 12.5, true);
    private readonly Button _toggle;
    private readonly WrapPanel _periods = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _manualAdd = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
    private readonly FocusStatsPanel _stats = new();
    /// <summary>
    /// The period and an anchor date inside it choose the visible range; the Overdue period ignores
    /// the anchor.
    /// </summary>
    private FocusTaskPeriod _period = FocusTaskPeriod.Day;
    private DateTime _anchor = DateTime.Today;
    /// <summary>
    /// Set by SelectTask and kept through later refreshes, so the chosen task stays highlighted
    /// until another task is selected.
    /// </summary>
    private Guid? _highlighted;
    /// <summary>
    /// The task and running state seen by the last Tick, used to tell when the quadrants need
    /// rebuilding.
    /// </summary>
    private Guid? _lastFocusTaskId;
    private bool _lastFocusRunning;
    /// <summary>
    /// This flag keeps the handlers from being added twice if Loaded fires again without an
    /// Unloaded.
    /// </summary>
    private bool _subscribed;

    public TaskMatrixPanel()
    {
        _store = App.CurrentApp.TaskStore;
        _pomodoro = App.CurrentApp.Pomodoro;
        _audit = App.CurrentApp.TimeAudit;

        var root = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
        _scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = _scroll;

        // 计时栏
        var timer = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Tick later disables this button once the allocation is completed and switches its text
        // between 开始 and 暂停.
        _toggle = ScheduleUi.Button("开始", () => _pomodoro.ToggleRunning(), true);
        actions.Children.Add(_toggle);
        actions.Children.Add(ScheduleUi.Button("跳过", () => _pomodoro.Skip()));
        // Reset runs only after the user confirms the dialog.
        actions.Children.Add(ScheduleUi.Button("重置", () => { if (ScheduleUi.Confirm(this, "重置会结束当前阶段，已投入的专注时间仍会记录。继续？")) _pomodoro.Reset(); }));
        DockPanel.SetDock(actions, Dock.Right);
        timer.Children.Add(actions);
        _timerLabel.FontWeight = FontWeights.SemiBold;
        _timerLabel.Margin = new Thickness(0, 0, 12, 0);
        timer.Children.Add(_timerLabel);
        timer.Children.Add(_focusLabel);
        root.Children.Add(ScheduleUi.Card(timer, new Thickness(12, 8, 12, 8)));

        // 周期切换
        var nav = new DockPanel { Margin = new Thickness(0, 14, 0, 10) };
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        tools.Children.Add(ScheduleUi.Button("‹", () => Step(-1)));
        tools.Children.Add(ScheduleUi.Button("›", () => Step(1)));
        // A new item is created with the current anchor date as its suggested date.
        tools.Children.Add(ScheduleUi.Button("＋ 新建", () => ScheduleUi.Edit(this, null, _anchor), primary: true));
        DockPanel.SetDock(tools, Dock.Right);
        nav.Children.Add(tools);
        nav.Children.Add(_periods);
        _rangeLabel.Margin = new Thickness(10, 0, 0, 0);
        nav.Children.Add(_rangeLabel);
        root.Children.Add(nav);
        root.Children.Add(_matrix);

        root.Children.Add(_manualAdd);
        _stats.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(_stats);
        // The statistics panel gets the timer services plus two callbacks: one opens or closes the
        // manual-entry form and one scrolls the page to the top.
        _stats.Configure(_audit, _pomodoro, ToggleManualAdd, () => _scroll.ScrollToTop());

        // The quadrants stack into one column on narrow pages.
        SizeChanged += (_, _) => _matrix.Columns = ActualWidth < 640 ? 1 : 2;
        // Subscribe also refreshes, so changes made while the panel was unloaded appear when it
        // returns.
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
        ApplyTheme();
        // Rendering once here means the panel has content even before it is first loaded.
        RefreshAll();
    }

    public void SelectTask(Guid id)
    {
        var task = _store.GetById(id);
        if (task == null) return;
        _highlighted = id;
        // Undone tasks dated before today are shown under 逾期, the rest in the day they are planned on.
        _anchor = FocusWorkspacePolicy.TaskDate(task);
        // A task that is not completed and whose date has passed opens the Overdue period; any
        // other task opens the Day period on its own date.
        _period = !task.IsCompleted && IsOverdue(task, DateTime.Today) ? FocusTaskPeriod.Overdue : FocusTaskPeriod.Day;
        RefreshAll();
    }

    public void ApplyTheme()
    {
        // Calls from other threads are queued to the UI thread, and any failure to queue is
        // ignored.
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(new Action(ApplyTheme)); } catch { } return; }
        DesktopSurfacePalette.Apply(this, true);
        _stats.ApplyTheme();
        // Quadrant colours follow the tint, so the cards are rebuilt.
        RenderMatrix();
    }

    public void RefreshAll()
    {
        // Calls from another thread are queued to the UI thread; the four steps then run in this
        // order.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(RefreshAll)); return; }
        RenderPeriods();
        RenderMatrix();
        Tick();
        _stats.RefreshStats(DateTime.Today);
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        // The store, the timer and the theme service are all hooked here, and all three are
        // unhooked together in Unsubscribe.
        _store.Changed += RefreshAll;
        _pomodoro.Changed += Tick;
        ThemeService.ThemeChanged += ApplyTheme;
        RefreshAll();
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        _store.Changed -= RefreshAll;
        _pomodoro.Changed -= Tick;
        ThemeService.ThemeChanged -= ApplyTheme;
    }

    private void Step(int delta)
    {
        // The arrows do nothing in Overdue, which has no range to step through.
        if (_period == FocusTaskPeriod.Overdue) return;
        _anchor = FocusWorkspacePolicy.StepTaskAnchor(_period, _anchor, delta);
        RefreshAll();
    }

    private void RenderPeriods()
    {
        _periods.Children.Clear();
        foreach (var (period, label) in new[] { (FocusTaskPeriod.Day, "今天"), (FocusTaskPeriod.Week, "本周"), (FocusTaskPeriod.Month, "本月"), (FocusTaskPeriod.Overdue, "逾期") })
        {
            // The buttons are rebuilt on each refresh so that only the current period is styled as
            // primary. Choosing a period moves the anchor back to today.
            _periods.Children.Add(ScheduleUi.Button(label, () =>
            {
                _period = period;
                _anchor = DateTime.Today;
                RefreshAll();
            }, primary: period == _period));
        }
        _rangeLabel.Text = _period == FocusTaskPeriod.Overdue
            ? "截止或计划日期已过、尚未完成"
            : FocusWorkspacePolicy.ResolveTaskRange(_period, _anchor, DateTime.Today).Label;
    }

    /// <summary>
    /// The date used is the first one set among due date, planned end and planned start. A task
    /// with none of these is never overdue. For example, a task with no due date whose planned end
    /// was yesterday counts as overdue.
    /// </summary>
    private static bool IsOverdue(TaskItem t, DateTime today)
        => (t.DueDate ?? t.PlannedEnd ?? t.PlannedStart) is { } d && d.Date < today.Date;

    /// <summary>
    /// Overdue keeps only active tasks of kind Task with this priority, oldest date first. The
    /// other periods use the range policy with the current anchor.
    /// </summary>
    private IReadOnlyList<TaskItem> TasksOf(IReadOnlyList<TaskItem> all, TaskPriority priority)
        => _period == FocusTaskPeriod.Overdue
            ? all.Where(t => t.Kind == ScheduleKind.Task && t.Priority == priority && FocusWorkspacePolicy.IsActive(t) && IsOverdue(t, DateTime.Today))
                .OrderBy(t => t.DueDate ?? t.PlannedEnd ?? t.PlannedStart).ToArray()
            : FocusWorkspacePolicy.QuadrantForRange(all, priority, _period, _anchor, 0, "");

    private void RenderMatrix()
    {
        _matrix.Children.Clear();
        var all = _store.GetAll();
        foreach (var priority in Quadrants)
        {
            var theme = FocusQuadrantPalette.Of(priority);
            var tasks = TasksOf(all, priority);
            var list = new StackPanel();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var count = ScheduleUi.Text(tasks.Count.ToString(CultureInfo.InvariantCulture), 12, true);
            DockPanel.SetDock(count, Dock.Right);
            header.Children.Add(count);
            var title = ScheduleUi.Text(theme.FullTitle, 14);
            title.FontWeight = FontWeights.SemiBold;
            title.Foreground = theme.AccentBrush;
            header.Children.Add(title);
            var subtitle = ScheduleUi.Text(" · " + theme.Subtitle, 12, true);
            header.Children.Add(subtitle);
            list.Children.Add(header);
            // An empty quadrant shows a placeholder line instead of staying blank.
            if (tasks.Count == 0)
                list.Children.Add(ScheduleUi.Text("暂无事项", 12, true));
            foreach (var task in tasks)
                list.Children.Add(Row(new FocusTaskChoice(task, _period)));
            var card = new Border
            {
                Child = list,
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(4),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Background = theme.CardFillBrush,
                BorderBrush = theme.BorderBrush,
                MinHeight = 120
            };
            _matrix.Children.Add(card);
        }
    }

    private FrameworkElement Row(FocusTaskChoice choice)
    {
        var task = choice.Task;
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var done = new CheckBox { IsChecked = task.IsCompleted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), ToolTip = "标记完成" };
        // Marking the event handled keeps the click from also reaching the edit button. While the
        // panel is subscribed, the new state comes back through the store's Changed event.
        done.Click += (_, e) => { e.Handled = true; ScheduleUi.Run(this, () => _store.ToggleComplete(task.Id)); };
        grid.Children.Add(done);

        var text = new StackPanel();
        var title = ScheduleUi.Text(choice.Title, 13);
        text.Children.Add(title);
        text.Children.Add(ScheduleUi.Text(choice.Subtitle, 11, true));
        var body = new DockPanel();
        var stripe = new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Background = choice.StripeBrush, Margin = new Thickness(0, 2, 8, 2) };
        body.Children.Add(stripe);
        body.Children.Add(text);
        var edit = ScheduleUi.Button("", () => ScheduleUi.Edit(this, task, null));
        edit.Content = body;
        edit.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        edit.Background = System.Windows.Media.Brushes.Transparent;
        edit.BorderThickness = new Thickness(0);
        // The row is tinted if it is the selected task or the task the timer is currently on.
        if (task.Id == _highlighted || task.Id == _pomodoro.CurrentTaskId)
            edit.SetResourceReference(Control.BackgroundProperty, "Desktop.AccentSoft");
        Grid.SetColumn(edit, 1);
        grid.Children.Add(edit);

        // The button shows pause only for the current task while the timer is running.
        bool running = _pomodoro.CurrentTaskId == task.Id && _pomodoro.Running;
        var play = ScheduleUi.Button(running ? "⏸" : "▶", () =>
        {
            // For the current task, the button pauses or resumes while the timer is running or its
            // allocation is unfinished. Otherwise, including for the current task once its
            // allocation is complete, a new focus session is started for this task.
            if (_pomodoro.CurrentTaskId == task.Id && (_pomodoro.Running || !_pomodoro.AllocationCompleted)) _pomodoro.ToggleRunning();
            else ScheduleUi.StartFocus(this, task, _pomodoro, false);
        });
        play.ToolTip = running ? "暂停计时" : "开始专注计时";
        Grid.SetColumn(play, 2);
        grid.Children.Add(play);
        return grid;
    }

    private void Tick()
    {
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(new Action(Tick)); } catch { } return; }
        var p = _pomodoro;
        // Tick runs on every timer change, but the quadrants and statistics are rebuilt only when
        // the current task or the running state differs from the last Tick.
        if (p.CurrentTaskId != _lastFocusTaskId || p.Running != _lastFocusRunning)
        {
            _lastFocusTaskId = p.CurrentTaskId;
            _lastFocusRunning = p.Running;
            RenderMatrix();
            _stats.RefreshStats(DateTime.Today);
        }
        _timerLabel.Text = PomodoroService.Format(p.Remaining);
        _focusLabel.Text = PomodoroService.PhaseName(p.Phase) + " · "
            + (string.IsNullOrWhiteSpace(p.Topic) ? "选择事项开始专注" : p.Topic)
            + (string.IsNullOrEmpty(p.AllocationStatus) ? "" : " · " + p.AllocationStatus)
            + $" · 今日 {p.TodayCount} 轮";
        // Once the allocation is completed, only 跳过 and 重置 remain usable.
        _toggle.IsEnabled = !p.AllocationCompleted;
        _toggle.Content = p.Running ? "暂停" : "开始";
    }

    /// <summary>手动补记一条专注记录（主题、日期、开始时间、分钟数）。</summary>
    private void ToggleManualAdd()
    {
        // A second call hides the form without saving.
        if (_manualAdd.Visibility == Visibility.Visible)
        {
            _manualAdd.Visibility = Visibility.Collapsed;
            return;
        }
        // The form is rebuilt each time it opens, so its fields start from the defaults: an hour
        // ago and 25 minutes.
        _manualAdd.Children.Clear();
        var row = new WrapPanel();
        var topic = new TextBox { Width = 160, Margin = new Thickness(0, 0, 8, 0), ToolTip = "专注主题" };
        var date = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(0, 0, 8, 0) };
        var start = new TextBox { Width = 70, Text = DateTime.Now.AddHours(-1).ToString("HH:mm"), Margin = new Thickness(0, 0, 8, 0), ToolTip = "开始时间 HH:mm" };
        var minutes = new TextBox { Width = 60, Text = "25", Margin = new Thickness(0, 0, 8, 0), ToolTip = "分钟" };
        row.Children.Add(ScheduleUi.Text("主题", 12, true));
        row.Children.Add(topic);
        row.Children.Add(date);
        row.Children.Add(ScheduleUi.Text("开始", 12, true));
        row.Children.Add(start);
        row.Children.Add(ScheduleUi.Text("分钟", 12, true));
        row.Children.Add(minutes);
        row.Children.Add(ScheduleUi.Button("保存记录", () =>
        {
            // A start time that does not match the h:mm pattern throws ArgumentException with the
            // message, and nothing is recorded.
            if (!TimeSpan.TryParseExact(start.Text.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out var at))
                throw new ArgumentException("开始时间请输入 HH:mm。");
            // The length must be a whole number from 1 to 1440 minutes, so one entry covers at
            // most a full day.
            if (!int.TryParse(minutes.Text.Trim(), out var length) || length < 1 || length > 24 * 60)
                throw new ArgumentException("时长应为 1–1440 分钟。");
            // The start is the chosen day, or today if no day is picked, plus the typed time;
            // 14:30 with 25 minutes gives a session from 14:30 to 14:55 that day.
            var from = (date.SelectedDate ?? DateTime.Today).Date + at;
            // The session is recorded without a task, under the trimmed topic.
            _audit.RecordSession(null, topic.Text.Trim(), null, from, from.AddMinutes(length));
            _manualAdd.Visibility = Visibility.Collapsed;
            _stats.RefreshStats(DateTime.Today);
        }, primary: true));
        _manualAdd.Children.Add(ScheduleUi.Card(row, new Thickness(12, 8, 12, 8)));
        _manualAdd.Visibility = Visibility.Visible;
    }
}
