/*
 * Shows the tasks from a TaskStore in a WPF control, either as a six-week month calendar or as one
 * of several filtered lists, with a column for the selected day and a footer bound to a
 * PomodoroService focus timer. The constructor builds the whole visual tree in code and wires the
 * filter controls, size changes and Loaded/Unloaded events to Render, Subscribe and Unsubscribe.
 * Render reads the filters through Filtered and rebuilds the calendar and detail children from
 * scratch each time. Tick runs on every pomodoro change, re-rendering fully when the day or the
 * focus task changes and otherwise only rewriting the timer text blocks that the last Render
 * collected. Dispose sets a flag that turns later Render and Tick calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Tasks;

namespace SydaFen.Views.Schedule;

public sealed class SchedulePanel : UserControl, IDisposable
{
    /// <summary>
    /// Either passed in or taken from the application-wide instance; every view and the quick-add
    /// box read from and write to this store.
    /// </summary>
    private readonly TaskStore _store;
    private readonly PomodoroService _pomodoro;
    /// <summary>
    /// First day of the displayed month. Every assignment builds it with day 1, and AddMonths keeps
    /// day 1, so comparisons by Month stay valid.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Date whose tasks fill the details column. It is compared with == against grid days and
    /// DateTime.Today, so a time part would stop it matching any cell.
    /// </summary>
    private DateTime _selected = DateTime.Today;
    private readonly Grid _body = new();
    private readonly StackPanel _calendar = new();
    private readonly StackPanel _details = new();
    private readonly TextBlock _monthLabel = ScheduleUi.Text("", 20, false);
    private readonly TextBlock _focusTimerLabel = ScheduleUi.Text("", 15, false);
    private readonly TextBlock _focusLabel = ScheduleUi.Text("", 13, false);
    private readonly TextBlock _focusRoundBadgeText = ScheduleUi.Text("今日 0 轮", 11.5, true);
    private readonly TextBlock _summary = ScheduleUi.Text("", 12, true);
    private readonly TextBox _search = new()
    {
        Tag = "搜索事项…", Width = 170, Height = 34, MinHeight = 34, Margin = new Thickness(0, 0, 8, 0),
        Padding = new Thickness(10, 5, 10, 5), ToolTip = "搜索标题、备注、标签"
    };
    /// <summary>
    /// Render switches on SelectedIndex, not on the text: 0 is the month calendar, 1 today, 2 the
    /// next seven days, 3 undated open tasks, 4 completed, 5 archived, 6 deleted. The order of
    /// items must stay aligned with that switch.
    /// </summary>
    private readonly ComboBox _view = new()
    {
        MinWidth = 92, Height = 34, Margin = new Thickness(0, 0, 8, 0),
        ItemsSource = new[] { "月历", "今天", "未来七天", "收集箱", "已完成", "已归档", "回收站" }, SelectedIndex = 0
    };
    /// <summary>
    /// Index 0 turns off category filtering; any other entry is compared as a string with
    /// TaskItem.Category.
    /// </summary>
    private readonly ComboBox _category = new()
    {
        MinWidth = 92, Height = 34, Margin = new Thickness(0, 0, 8, 0),
        ItemsSource = new[] { "全部分类", "工作", "生活", "学习", "其他" }, SelectedIndex = 0
    };
    /// <summary>
    /// Index 0 turns off priority filtering; index n matches tasks whose Priority enum has integer
    /// value n-1, so index 2 selects priority value 1.
    /// </summary>
    private readonly ComboBox _priority = new()
    {
        MinWidth = 112, Height = 34, Margin = new Thickness(0, 0, 8, 0),
        ItemsSource = new[] { "全部优先级", "重要且紧急", "重要", "紧急", "普通" }, SelectedIndex = 0
    };
    private readonly Button _toggle;
    private readonly ScrollViewer _leftScroll;
    private readonly Border _detailsCard;
    /// <summary>
    /// The date seen on the previous Tick, so that a midnight rollover can be noticed.
    /// </summary>
    private DateTime _lastToday = DateTime.Today;
    /// <summary>
    /// _subscribed stops handlers from being added twice; _disposed makes Render, Tick and
    /// Subscribe do nothing.
    /// </summary>
    private bool _subscribed, _disposed;
    /// <summary>
    /// Last layout mode, so SizeChanged only rearranges the body when the width crosses 720 pixels.
    /// </summary>
    private bool _narrow;
    /// <summary>
    /// Together with _lastFocusTaskId, this is the pomodoro state at the last Render; Tick compares
    /// against it to choose a full render or a text-only update.
    /// </summary>
    private bool _lastFocusRunning;
    private Guid? _highlightedTask;
    private Guid? _lastFocusTaskId;
    /// <summary>
    /// Filled through the callback that AddRows passes to ScheduleUi.Row and emptied at the start
    /// of each Render, so it holds only text blocks from the current tree.
    /// </summary>
    private readonly List<TextBlock> _activeTimerMetas = new();

    public SchedulePanel(TaskStore? store = null, PomodoroService? pomodoro = null)
    {
        // Loads the control styles from a theme dictionary in the component assembly before any
        // child control is created.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/FenriNor;component/Themes/ScheduleControls.xaml", UriKind.Relative)
        });
        // Falls back to the shared application instances when none are injected.
        _store = store ?? App.CurrentApp.TaskStore;
        _pomodoro = pomodoro ?? App.CurrentApp.Pomodoro;
        // Three rows: the header with navigation and filters (auto), the body with calendar and
        // details (star), and the fixed focus footer (auto).
        var root = new Grid { Margin = new Thickness(20, 12, 20, 16) };
        Content = root;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new StackPanel { Name = "ScheduleHeader", Margin = new Thickness(0, 0, 0, 12) };
        var nav = new Grid();
        nav.ColumnDefinitions.Add(new ColumnDefinition());
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _monthLabel.FontWeight = FontWeights.SemiBold;
        nav.Children.Add(_monthLabel);
        var tools = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var monthStepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var prevMonth = ScheduleUi.Button("‹", () => Move(-1));
        prevMonth.Margin = new Thickness(0);
        prevMonth.MinHeight = 30;
        prevMonth.BorderThickness = new Thickness(0);
        prevMonth.Background = Brushes.Transparent;
        // Jumps the selection and the month back to today and forces the calendar view. Changing
        // SelectedIndex can itself raise SelectionChanged, so Render may run twice here.
        var today = ScheduleUi.Button("今天", () => { _selected = DateTime.Today; _month = new DateTime(_selected.Year, _selected.Month, 1); _view.SelectedIndex = 0; Render(); });
        today.Margin = new Thickness(0);
        today.MinHeight = 30;
        today.BorderThickness = new Thickness(0);
        today.Background = Brushes.Transparent;
        var nextMonth = ScheduleUi.Button("›", () => Move(1));
        nextMonth.Margin = new Thickness(0);
        nextMonth.MinHeight = 30;
        nextMonth.BorderThickness = new Thickness(0);
        nextMonth.Background = Brushes.Transparent;
        monthStepper.Children.Add(prevMonth);
        monthStepper.Children.Add(today);
        monthStepper.Children.Add(nextMonth);
        var monthNavBorder = new Border
        {
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            Margin = new Thickness(0, 0, 8, 0),
            Child = monthStepper
        };
        monthNavBorder.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        monthNavBorder.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        tools.Children.Add(monthNavBorder);
        // Opens the editor for a new task on the currently selected date.
        var addBtn = ScheduleUi.Button("＋ 新建", () => ScheduleUi.Edit(this, null, _selected), primary: true);
        addBtn.Height = 34;
        addBtn.Margin = new Thickness(0);
        tools.Children.Add(addBtn);
        Grid.SetColumn(tools, 1);
        nav.Children.Add(tools);
        header.Children.Add(nav);
        var controls = new WrapPanel { Margin = new Thickness(0, 10, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(_view);
        controls.Children.Add(_category);
        controls.Children.Add(_priority);
        controls.Children.Add(_search);
        var backupBtn = ScheduleUi.Button("备份 / 恢复", ShowBackupMenu);
        backupBtn.Height = 34;
        backupBtn.Margin = new Thickness(0);
        controls.Children.Add(backupBtn);
        header.Children.Add(controls);
        header.Children.Add(_summary);
        root.Children.Add(header);
        // Column 1 is 268 pixels wide for details in the wide layout. Row 1 is auto and stays
        // empty until the narrow layout moves the details card there.
        _body.ColumnDefinitions.Add(new ColumnDefinition());
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268) });
        _body.RowDefinitions.Add(new RowDefinition());
        _body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Vertical scrolling is off in calendar mode so the month grid is sized to the visible
        // height; Render turns it to Auto for the list views.
        _leftScroll = new ScrollViewer
        {
            Content = _calendar, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var detailsScroll = new ScrollViewer
        {
            Content = _details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _detailsCard = new Border
        {
            Child = detailsScroll,
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(14, 0, 0, 0)
        };
        _detailsCard.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        _detailsCard.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        _body.Children.Add(_leftScroll);
        Grid.SetColumn(_detailsCard, 1);
        _body.Children.Add(_detailsCard);
        Grid.SetRow(_body, 1);
        root.Children.Add(_body);
        // 底部固定计时栏，不受任务列表滚动影响
        var footer = new Grid { MinHeight = 44 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(actions);
        _focusTimerLabel.FontWeight = FontWeights.SemiBold;
        _focusTimerLabel.Margin = new Thickness(14, 0, 8, 0);
        _focusTimerLabel.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
        Grid.SetColumn(_focusTimerLabel, 1);
        footer.Children.Add(_focusTimerLabel);
        _focusLabel.Margin = new Thickness(2, 0, 10, 0);
        _focusLabel.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(_focusLabel, 2);
        var roundBadge = new Border
        {
            Child = _focusRoundBadgeText,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        roundBadge.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
        roundBadge.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        _focusRoundBadgeText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Accent");
        _focusRoundBadgeText.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(roundBadge, 3);
        footer.Children.Add(roundBadge);
        // The text and enabled state of this button are set in Tick, not here.
        _toggle = ScheduleUi.Button("开始", () => _pomodoro.ToggleRunning(), true);
        actions.Children.Add(_toggle);
        // Reset only runs after the user confirms the dialog.
        actions.Children.Add(ScheduleUi.Button("重置", () => { if (ScheduleUi.Confirm(this, "重置会结束当前阶段，已投入的专注时间仍会记录。继续？")) _pomodoro.Reset(); }));
        footer.Children.Add(_focusLabel);
        var footerCard = ScheduleUi.Card(footer, new Thickness(12, 8, 12, 8));
        footerCard.Name = "ScheduleFocusFooter";
        footerCard.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(footerCard, 2);
        root.Children.Add(footerCard);
        // Any filter change rebuilds the whole view, so the search box re-renders on every
        // keystroke.
        _view.SelectionChanged += (_, _) => Render();
        _category.SelectionChanged += (_, _) => Render();
        _priority.SelectionChanged += (_, _) => Render();
        _search.TextChanged += (_, _) => Render();
        // Below 720 pixels the details card moves under the calendar into row 1, column 1
        // collapses to zero, and both rows share the height as stars. For example, a width of 700
        // switches to narrow once, and further resizes below 720 return early.
        SizeChanged += (_, _) =>
        {
            var narrow = ActualWidth < 720;
            if (narrow == _narrow)
                return;
            _narrow = narrow;
            _body.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(268);
            _body.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            _body.RowDefinitions[1].Height = narrow ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
            Grid.SetColumn(_detailsCard, narrow ? 0 : 1);
            Grid.SetRow(_detailsCard, narrow ? 1 : 0);
            _detailsCard.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(14, 0, 0, 0);
            Render();
        };
        // Calendar cell heights are computed from the body's first row height, so only the
        // calendar view needs a rebuild when the body resizes.
        _body.SizeChanged += (_, _) => { if (_view.SelectedIndex == 0) Render(); };
        // Handlers are tied to the visual tree: an unloaded panel stops listening, and loading it
        // again re-subscribes unless it has been disposed.
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
        ApplyTheme();
        Render();
    }

    /// <summary>
    /// Strips any time part, shows that month and switches to the calendar view.
    /// </summary>
    public void SelectDate(DateTime day)
    {
        _selected = day.Date;
        _month = new DateTime(day.Year, day.Month, 1);
        _view.SelectedIndex = 0;
        Render();
    }

    /// <summary>
    /// Unknown ids are ignored. The search and both filters are cleared so the task cannot be
    /// filtered out. An undated task selects today and then switches to view 3, the undated list.
    /// </summary>
    internal void SelectTask(Guid id)
    {
        var task = _store.GetById(id);
        if (task == null)
            return;
        _highlightedTask = id;
        _search.Clear();
        _category.SelectedIndex = _priority.SelectedIndex = 0;
        SelectDate(ScheduleQuery.DateOf(task) ?? DateTime.Today);
        if (ScheduleQuery.DateOf(task) == null)
            _view.SelectedIndex = 3;
        Render();
    }

    /// <summary>
    /// Changes only the shown month, not the selection; for example, January 1 moved by -1 becomes
    /// December 1 of the previous year.
    /// </summary>
    private void Move(int offset) { _month = _month.AddMonths(offset); Render(); }

    public void ApplyTheme()
    {
        // Theme change events may arrive off the UI thread, so the call is posted to the
        // dispatcher, and any exception thrown by BeginInvoke is ignored.
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(new Action(ApplyTheme)); } catch { } return; }
        DesktopSurfacePalette.Apply(this, true);
    }

    /// <summary>
    /// Idempotent. The immediate Render and Tick catch up on store or timer changes that happened
    /// while the panel was not subscribed.
    /// </summary>
    private void Subscribe()
    {
        if (_subscribed || _disposed) return;
        _subscribed = true;
        _store.Changed += DataChanged;
        _pomodoro.Changed += Tick;
        ThemeService.ThemeChanged += ApplyTheme;
        Render();
        Tick();
    }

    /// <summary>
    /// The flag lets both Unloaded and Dispose call this without removing handlers twice.
    /// </summary>
    private void Unsubscribe()
    {
        if (!_subscribed) return;
        _subscribed = false;
        _store.Changed -= DataChanged;
        _pomodoro.Changed -= Tick;
        ThemeService.ThemeChanged -= ApplyTheme;
    }

    private void DataChanged()
    { if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(DataChanged)); return; } Render(); }

    private void Tick()
    {
        // Same marshalling as ApplyTheme; the _disposed check follows so that a post queued before
        // Dispose does nothing.
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(new Action(Tick)); } catch { } return; }
        if (_disposed) return;
        // Midnight rollover. If the selection was following today, it moves to the new day
        // together with the month; a date the user picked stays. For example, if the selection
        // equals _lastToday of March 3 and the clock passes into March 4, the selection becomes
        // March 4.
        if (DateTime.Today != _lastToday)
        {
            if (_selected == _lastToday)
            {
                _selected = DateTime.Today;
                _month = new DateTime(_selected.Year, _selected.Month, 1);
            }
            _lastToday = DateTime.Today;
            Render();
        }
        var p = _pomodoro;
        // Highlighting and row content depend on which task is timed and whether it runs, so a
        // change in either needs a full rebuild.
        if (p.CurrentTaskId != _lastFocusTaskId || p.Running != _lastFocusRunning)
        {
            _lastFocusTaskId = p.CurrentTaskId;
            _lastFocusRunning = p.Running;
            Render();
        }
        else if (_activeTimerMetas.Count > 0 && p.CurrentTaskId is { } activeId)
        {
            var item = _store.GetById(activeId);
            if (item != null)
            {
                var meta = ScheduleUi.FormatRowMeta(item, p);
                foreach (var tb in _activeTimerMetas)
                    tb.Text = meta;
            }
        }
        _focusTimerLabel.Text = PomodoroService.Format(p.Remaining);
        // Phase name, then the topic or a prompt to pick a task, then the allocation status only
        // when it is not empty.
        _focusLabel.Text = PomodoroService.PhaseName(p.Phase) + " · " +
            (string.IsNullOrWhiteSpace(p.Topic) ? "选择事项开始专注" : p.Topic) + (string.IsNullOrEmpty(p.AllocationStatus) ? "" : " · " + p.AllocationStatus);
        _focusRoundBadgeText.Text = $"今日 {p.TodayCount} 轮";
        _focusLabel.ToolTip = $"{_focusTimerLabel.Text} · {_focusLabel.Text} · {_focusRoundBadgeText.Text}";
        // Starting is disabled once the allocation is complete.
        _toggle.IsEnabled = !p.AllocationCompleted;
        _toggle.Content = p.Running ? "暂停" : "开始";
    }

    /// <summary>
    /// Applies search, category and priority only; deleted and archived tasks stay in the result so
    /// the archive and recycle views can use it. The trimmed query is matched case-insensitively
    /// against the title, the note (a null note never matches) and each tag, and an empty query
    /// matches everything.
    /// </summary>
    private List<TaskItem> Filtered()
    {
        var query = _search.Text.Trim();
        var category = _category.SelectedIndex > 0 ? _category.SelectedItem as string : null;
        return _store.GetAll().Where(t => (category == null || t.Category == category) &&
            (_priority.SelectedIndex <= 0 || (int)t.Priority == _priority.SelectedIndex - 1) &&
            (query.Length == 0 || t.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || (t.NoteMarkdown?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) || t.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))).ToList();
    }

    /// <summary>
    /// Rebuilds the calendar or list and the whole details column from the current store and
    /// filters; nothing from the previous tree is reused.
    /// </summary>
    private void Render()
    {
        if (_disposed)
            return;
        _activeTimerMetas.Clear();
        // 跟踪当前专注任务，以便 Tick 只刷新这一行
        _lastFocusTaskId = _pomodoro.CurrentTaskId;
        _lastFocusRunning = _pomodoro.Running;
        _monthLabel.Text = _month.ToString("yyyy年 M月");
        _calendar.Children.Clear();
        _details.Children.Clear();
        var scoped = Filtered();
        // Views 0 to 4 and the details column use only live tasks; scoped is kept for the archive
        // and recycle views.
        var all = scoped.Where(t => t.DeletedAt == null && !t.IsArchived).ToList();
        var today = ScheduleQuery.ForDay(all, DateTime.Today);
        // A store load error replaces the daily summary, which counts today's live filtered tasks
        // and how many of them are done.
        _summary.Text = _store.LoadError ?? $"今天 {today.Count} 项 · 已完成 {today.Count(t => t.IsCompleted)} 项 · 搜索与分类会同时筛选月历和清单";
        _leftScroll.VerticalScrollBarVisibility = _view.SelectedIndex == 0 ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        if (_view.SelectedIndex == 0) BuildCalendar(all);
        else
        {
            // View 1 adds overdue unfinished tasks to today's. View 2 takes dated tasks that start
            // before today plus seven days and end, by PlannedEnd or their own date, today or
            // later; on March 3 a task from March 1 to March 5 is included and one on March 10 is
            // not. The archive and recycle views read from scoped.
            IEnumerable<TaskItem> rows = _view.SelectedIndex switch
            {
                1 => all.Where(t => ScheduleQuery.OnDate(t, DateTime.Today) || (!t.IsCompleted && t.DueDate?.Date < DateTime.Today)),
                2 => all.Where(t => ScheduleQuery.DateOf(t) is { } d && d.Date < DateTime.Today.AddDays(7) && (t.PlannedEnd ?? d).Date >= DateTime.Today),
                3 => all.Where(t => ScheduleQuery.DateOf(t) == null && !t.IsCompleted),
                4 => all.Where(t => t.IsCompleted), 5 => scoped.Where(t => t.IsArchived && t.DeletedAt == null), 6 => scoped.Where(t => t.DeletedAt != null), _ => all
            };
            // Unfinished tasks come first because false sorts before true; within each group,
            // tasks without a date sort before dated ones.
            AddRows(_calendar, rows.OrderBy(t => t.IsCompleted).ThenBy(t => ScheduleQuery.DateOf(t)).ToList());
        }
        // The details column always follows _selected, whatever list view is active.
        _details.Children.Add(ScheduleUi.Text(_selected.ToString("M月d日 dddd"), 18, false));
        var holiday = ChineseCalendarHelper.GetHoliday(_selected);
        if (holiday.Length > 0)
            _details.Children.Add(ScheduleUi.Text(holiday, 13, false));
        _details.Children.Add(ScheduleUi.Text(_selected == DateTime.Today ? "今天 · 给重要的事留点时间" : "当天安排", 12, true));
        _details.Children.Add(ScheduleUi.Button("＋ 添加当天事项", () => ScheduleUi.Edit(this, null, _selected), true));
        // Uses the live filtered set, so the filters hide tasks here as well as in the calendar.
        AddRows(_details, ScheduleQuery.ForDay(all, _selected));
        var quick = new TextBox { Tag = "输入待办，Enter 添加", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(8), MinHeight = 34, ToolTip = "输入待办标题，按 Enter 添加到所选日期" };
        quick.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        quick.SetResourceReference(Control.BackgroundProperty, "Desktop.Card");
        // 元素本身自带可见的 Tag 提示文字；无名称时屏幕阅读器会跳过该控件。
        System.Windows.Automation.AutomationProperties.SetName(quick, "快速添加待办，按 Enter 保存");
        // Enter with non-blank text adds a task with that title, untrimmed, on the selected date;
        // other keys pass through unhandled.
        quick.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter || string.IsNullOrWhiteSpace(quick.Text))
                return;
            var title = quick.Text;
            ScheduleUi.Run(this, () => _store.Add(TaskStore.Create(title, _selected)));
            e.Handled = true;
        };
        _details.Children.Add(quick);
    }

    /// <summary>
    /// Builds a Monday-first weekday header and then a fixed 6 by 7 grid of 42 day buttons starting
    /// at ScheduleQuery.MonthGridStart.
    /// </summary>
    private void BuildCalendar(IReadOnlyList<TaskItem> tasks)
    {
        var head = new UniformGrid { Columns = 7 };
        foreach (var w in new[] { "一", "二", "三", "四", "五", "六", "日" })
        {
            var header = ScheduleUi.Text(w, 11, true);
            header.HorizontalAlignment = HorizontalAlignment.Center;
            header.Margin = new Thickness(0, 4, 0, 10);
            head.Children.Add(header);
        }
        _calendar.Children.Add(head);
        // The space below the 32-pixel weekday header, never less than 300; before the first
        // layout ActualHeight is 0, so the first pass uses 300.
        var available = Math.Max(300, _body.RowDefinitions[0].ActualHeight - 32);
        var grid = new UniformGrid { Columns = 7, Rows = 6, Height = available };
        var start = ScheduleQuery.MonthGridStart(_month);
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            var dayTasks = ScheduleQuery.ForDay(tasks, day);
            var content = new StackPanel();
            // Days from the neighbouring months are drawn at 35% opacity.
            var outside = day.Month != _month.Month;
            // 第一行：公历日期（左）+ 官方假期标（右上）
            var topRow = new Grid();
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dayNum = ScheduleUi.Text(day.Day + (day == DateTime.Today ? " 今" : ""), 12, outside);
            dayNum.FontWeight = day == DateTime.Today ? FontWeights.Bold : FontWeights.Normal;
            if (outside) dayNum.Opacity = 0.35;
            topRow.Children.Add(dayNum);
            // Rest days get a red badge and working days a grey one; the background uses the same
            // colour at alpha 44, and both brushes are frozen.
            var coverage = ChineseCalendarHelper.GetStatutoryDayKind(day);
            if (coverage != StatutoryDayKind.None)
            {
                var isRest = coverage == StatutoryDayKind.Rest;
                var badgeColor = isRest ? Color.FromRgb(239, 68, 68) : Color.FromRgb(148, 163, 184);
                var badgeBrush = new SolidColorBrush(Color.FromArgb(44, badgeColor.R, badgeColor.G, badgeColor.B));
                badgeBrush.Freeze();
                var badgeFg = new SolidColorBrush(badgeColor);
                badgeFg.Freeze();
                var badgeText = new TextBlock
                {
                    Text = isRest ? "休" : "班",
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = badgeFg,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var badge = new Border
                {
                    Child = badgeText,
                    Background = badgeBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(3.5, 0.5, 3.5, 0.5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = outside ? 0.35 : 1.0
                };
                Grid.SetColumn(badge, 1);
                topRow.Children.Add(badge);
            }
            content.Children.Add(topRow);

            // 第二行：法定节假日名（有则更突出）或农历日（兜底）
            var holiday = ChineseCalendarHelper.GetHoliday(day);
            // A holiday name is shown when there is one, otherwise the lunar day.
            var lunarShort = holiday.Length > 0 ? holiday : ChineseCalendarHelper.GetLunarDayOnly(day);
            var lunarTb = ScheduleUi.Text(lunarShort, 11, holiday.Length == 0);
            lunarTb.Margin = new Thickness(0, 3, 0, 2);
            if (outside) lunarTb.Opacity = 0.35;
            content.Children.Add(lunarTb);
            // About 44 pixels are kept for the two top lines, 21 per task line and 14 for the "+n"
            // line. For an available height of 600, each cell is 100 and (100-44)/21 gives 2; with
            // 3 tasks, 44+42+14 equals 100 and fits, so 2 tasks and "+1 项" are shown.
            var cellHeight = available / 6;
            var maxRows = Math.Clamp((int)((cellHeight - 44) / 21), 1, 4);
            // With an available height of 540, each cell is 90 and 2 rows do not leave room for
            // the overflow line (100 > 90), so one row is dropped; 44+21+14 = 79 fits, and the
            // cell shows 1 task plus "+2 项".
            if (dayTasks.Count > maxRows && maxRows > 1 && 44 + maxRows * 21 + 14 > cellHeight)
                maxRows--;
            // When even one row plus the overflow line does not fit, as with the minimum 300
            // height and cells of 50, the hidden count is left out.
            var hasHiddenTasks = dayTasks.Count > maxRows && 44 + maxRows * 21 + 14 <= cellHeight;
            foreach (var task in dayTasks.Take(maxRows))
            {
                var label = ScheduleUi.Title(task, 12);
                // Timed tasks get an "HH:mm " prefix; all-day tasks and tasks without a planned
                // start show only the title.
                label.Text = (task.AllDay || task.PlannedStart == null ? "" : task.PlannedStart.Value.ToString("HH:mm ")) + task.Title;
                label.TextWrapping = TextWrapping.Wrap;
                var b = new Border
                {
                    Child = label,
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(3, 1, 3, 1),
                    Margin = new Thickness(0, 2, 0, 0), Background = ScheduleUi.CategoryBrush(task.Category, true),
                    BorderBrush = ScheduleUi.CategoryBrush(task.Category, false), BorderThickness = new Thickness(2, 0, 0, 0)
                };
                content.Children.Add(b);
            }
            if (hasHiddenTasks)
                content.Children.Add(ScheduleUi.Text($"+{dayTasks.Count - maxRows} 项", 10, true));
            // Clicking selects that day even outside the shown month; _month is not changed.
            var cell = ScheduleUi.Button("", () => { _selected = day; Render(); }, false);
            cell.Content = content;
            cell.Padding = new Thickness(5, 4, 5, 4);
            cell.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            cell.VerticalContentAlignment = VerticalAlignment.Top;
            cell.MinHeight = 56;
            cell.ClipToBounds = true;
            // 日期格本身没有名称，读出“日期 + 摘要”，便于键盘/读屏选择日期
            cell.ToolTip = $"{day:yyyy年M月d日} {holiday}，{dayTasks.Count} 项\n" + string.Join("\n", dayTasks.Select(t => ScheduleQuery.TimeLabel(t) + " " + t.Title));
            // The tooltip text, with the date, the holiday and every task on that day, is reused
            // as the accessible name.
            System.Windows.Automation.AutomationProperties.SetName(cell, (string)cell.ToolTip);
            if (day == _selected)
            {
                cell.SetResourceReference(Control.BackgroundProperty, "Desktop.AccentSoft");
                cell.BorderThickness = new Thickness(1);
                cell.SetResourceReference(Control.BorderBrushProperty, "Desktop.Accent");
            }
            grid.Children.Add(cell);
        }
        _calendar.Children.Add(grid);
    }

    /// <summary>
    /// Adds a placeholder when the list is empty. Deleted or archived tasks get only a title and a
    /// restore button; live tasks get a full row that registers its timer text through
    /// _activeTimerMetas.Add.
    /// </summary>
    private void AddRows(Panel panel, IReadOnlyList<TaskItem> rows)
    {
        if (rows.Count == 0)
        {
            var empty = ScheduleUi.Text("暂无事项，留一点从容给自己。", 12, true);
            empty.Margin = new Thickness(4, 20, 4, 20);
            panel.Children.Add(empty);
            return;
        }
        foreach (var task in rows)
        {
            if (task.DeletedAt != null || task.IsArchived)
            {
                var sp = new StackPanel();
                sp.Children.Add(ScheduleUi.Title(task, 13));
                sp.Children.Add(ScheduleUi.Button("恢复事项", () => _store.Restore(task.Id)));
                panel.Children.Add(sp);
            }
            else
            {
                var row = ScheduleUi.Row(this, task, false, _pomodoro, _store, _activeTimerMetas.Add);
                if (task.Id == _highlightedTask || task.Id == _pomodoro.CurrentTaskId)
                {
                    // 选中或计时中的事项高亮为 AccentSoft/Accent
                    var highlight = ScheduleUi.Card(row, new Thickness(3));
                    highlight.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
                    highlight.SetResourceReference(Border.BorderBrushProperty, "Desktop.Accent");
                    panel.Children.Add(highlight);
                }
                else
                {
                    panel.Children.Add(row);
                }
            }
        }
    }

    private void ShowBackupMenu()
    {
        var menu = new ContextMenu();
        var backup = new System.Windows.Controls.MenuItem { Header = "备份任务与日程…" };
        // Shows where the backup was saved. SuppressAutoHide is used only when the host window is
        // a UtilityHubWindow; for a null resource, using simply does nothing.
        backup.Click += (_, _) => ScheduleUi.Run(this, () =>
        {
            var path = _store.Backup();
            using (((System.Windows.Window.GetWindow(this) as Views.Hub.UtilityHubWindow))?.SuppressAutoHide(0))
            {
                System.Windows.MessageBox.Show("备份已保存：\n" + path, "时序日程");
            }
        });
        var restore = new System.Windows.Controls.MenuItem { Header = "从任务备份恢复…" };
        restore.Click += (_, _) => ScheduleUi.Run(this, () =>
        {
            using (((System.Windows.Window.GetWindow(this) as Views.Hub.UtilityHubWindow))?.SuppressAutoHide(150))
            {
                // Only JSON files are offered, starting in the store's directory, and the user
                // must confirm the replacement before RestoreBackup runs.
                var d = new Microsoft.Win32.OpenFileDialog { Filter = "任务备份 (*.json)|*.json", InitialDirectory = _store.DirectoryPath };
                if (d.ShowDialog(System.Windows.Window.GetWindow(this)) == true && ScheduleUi.Confirm(this, "恢复会替换当前任务和日程，并先备份现有文件。继续？"))
                    _store.RestoreBackup(d.FileName);
            }
        });
        menu.Items.Add(backup);
        menu.Items.Add(restore);
        menu.IsOpen = true;
    }

    public void Dispose()
    {
        // The flag is set before unsubscribing so that any Render or Tick already posted to the
        // dispatcher returns at once.
        _disposed = true;
        Unsubscribe();
    }
}
