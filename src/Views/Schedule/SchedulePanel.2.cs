/*
 * A WPF user control that shows tasks from a TaskStore either as a six-week month grid or as
 * filtered lists, beside a details column for the selected day and above a footer that mirrors a
 * PomodoroService. The constructor builds the whole visual tree in code and wires the filter
 * controls, size changes and load/unload events to Render. Render clears and rebuilds the calendar
 * and details panels from the store every time. Store, pomodoro and theme events are attached only
 * while the control is loaded, and their handlers re-post themselves to the UI thread. Tick
 * redraws everything only when the focused task or the running state changes; otherwise it
 * rewrites just the timer text blocks that the last Render collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;

namespace SydaFen.Views.Schedule;

public sealed class SchedulePanel : UserControl, IDisposable
{
    /// <summary>
    /// _month is always set to the first day of a month. _selected is the highlighted day and can
    /// fall outside _month after Move.
    /// </summary>
    private readonly TaskStore _store; private readonly PomodoroService _pomodoro; private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1); private DateTime _selected = DateTime.Today;
    private readonly Grid _body = new(); private readonly StackPanel _calendar = new(), _details = new(); private readonly TextBlock _monthLabel = ScheduleUi.Text("", 20), _focusLabel = ScheduleUi.Text("", 13), _summary = ScheduleUi.Text("", 12, true);
    private readonly TextBox _search = new() { Tag = "搜索事项…", Width = 150, MinHeight = 32, Margin = new Thickness(4), Padding = new Thickness(8, 5, 8, 5), ToolTip = "搜索标题、备注、标签" };
    /// <summary>
    /// The selected index picks the mode in Render: 0 is the month grid and 1–6 are the list cases
    /// of its switch, so the item order must match those case numbers.
    /// </summary>
    private readonly ComboBox _view = new() { MinWidth = 90, Margin = new Thickness(4), ItemsSource = new[] { "月历", "今天", "未来七天", "收集箱", "已完成", "已归档", "回收站" }, SelectedIndex = 0 };
    private readonly ComboBox _category = new() { MinWidth = 86, Margin = new Thickness(4), ItemsSource = new[] { "全部分类", "工作", "生活", "学习", "其他" }, SelectedIndex = 0 };
    /// <summary>
    /// Filtered compares SelectedIndex - 1 with the integer value of Priority, so index 1 matches
    /// the value 0 and the item order must follow the enum's numeric order.
    /// </summary>
    private readonly ComboBox _priority = new() { MinWidth = 105, Margin = new Thickness(4), ItemsSource = new[] { "全部优先级", "重要且紧急", "重要", "紧急", "普通" }, SelectedIndex = 0 };
    /// <summary>
    /// _lastToday lets Tick notice when the date rolls over. _narrow caches the layout currently
    /// applied, so the SizeChanged handler only reworks the grid when the width crosses 720.
    /// </summary>
    private readonly Button _toggle; private DateTime _lastToday = DateTime.Today; private bool _subscribed, _disposed, _narrow;

    /// <summary>
    /// _lastFocusRunning and _lastFocusTaskId hold the pomodoro state as of the last Render; Tick
    /// compares against them to decide whether it needs a full redraw.
    /// </summary>
    private bool _lastFocusRunning;
    /// <summary>
    /// Set by SelectTask; while set, that task's row keeps its accent frame on every later Render.
    /// </summary>
    private Guid? _highlightedTask;
    private Guid? _lastFocusTaskId;

    /// <summary>
    /// Null arguments fall back to the application-wide store and pomodoro service.
    /// </summary>
    public SchedulePanel(TaskStore? store = null, PomodoroService? pomodoro = null)
    {
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new("/FenriNor;component/Themes/ScheduleControls.xaml", UriKind.Relative) });
        _store = store ?? App.CurrentApp.TaskStore; _pomodoro = pomodoro ?? App.CurrentApp.Pomodoro;
        var root = new Grid { Margin = new Thickness(20, 12, 20, 16) };
        Content = root;
        // Three rows: the header sizes to content, the body fills the remaining height, and the
        // focus footer sizes to content.
        root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new StackPanel { Name = "ScheduleHeader", Margin = new Thickness(0, 0, 0, 12) };
        var nav = new Grid(); nav.ColumnDefinitions.Add(new()); nav.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); nav.Children.Add(_monthLabel);
        var navButtons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        navButtons.Children.Add(ScheduleUi.Button("‹", () => Move(-1))); navButtons.Children.Add(ScheduleUi.Button("今天", () => { _selected = DateTime.Today; _month = new(_selected.Year,_selected.Month,1); _view.SelectedIndex = 0; Render(); })); navButtons.Children.Add(ScheduleUi.Button("›", () => Move(1))); navButtons.Children.Add(ScheduleUi.Button("＋ 新建", () => ScheduleUi.Edit(this, selectedDate: _selected), primary: true)); Grid.SetColumn(navButtons, 1); nav.Children.Add(navButtons); header.Children.Add(nav);
        var filters = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; filters.Children.Add(_view); filters.Children.Add(_category); filters.Children.Add(_priority); filters.Children.Add(_search); var backupMenu=ScheduleUi.Button("备份 / 恢复",ShowBackupMenu);filters.Children.Add(backupMenu); header.Children.Add(filters); header.Children.Add(_summary); root.Children.Add(header);
        // Column 1 is the 248-wide details pane. Row 1 stays empty until the narrow layout moves
        // the details pane below the calendar.
        _body.ColumnDefinitions.Add(new()); _body.ColumnDefinitions.Add(new() { Width = new(248) }); _body.RowDefinitions.Add(new()); _body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var right = new ScrollViewer { Content = _details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(16, 0, 0, 0) };
        _body.Children.Add(new ScrollViewer { Content = _calendar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(right, 1); _body.Children.Add(right); Grid.SetRow(_body, 1); root.Children.Add(_body);
        var focus = new Grid { MinHeight = 44 };
        focus.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); focus.ColumnDefinitions.Add(new());
        var focusActions = new StackPanel { Orientation = Orientation.Horizontal };
        focus.Children.Add(focusActions);
        _focusLabel.Margin = new Thickness(12, 0, 4, 0);
        _focusLabel.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(_focusLabel, 1);
        // The button's caption and enabled state are set by Tick, not here.
        _toggle = ScheduleUi.Button("开始", () => _pomodoro.ToggleRunning(), true);
        focusActions.Children.Add(_toggle);
        focusActions.Children.Add(ScheduleUi.Button("重置", () => { if (ScheduleUi.Confirm(this, "重置会结束当前阶段，已投入的专注时间仍会记录。继续？")) _pomodoro.Reset(); }));
        focus.Children.Add(_focusLabel);
        var focusFooter=ScheduleUi.Card(focus,new Thickness(10,6,10,6));
        focusFooter.Name="ScheduleFocusFooter";focusFooter.Margin=new Thickness(0,12,0,0);Grid.SetRow(focusFooter,2);root.Children.Add(focusFooter);
        // Below 720 px the details column collapses to zero width and the details scroller moves
        // to column 0, row 1, with both rows sharing the height equally; at 720 px or more it
        // returns to column 1 beside the calendar. _body.SizeChanged re-renders only in month
        // view, because the grid height there is derived from the body row's actual height.
        _view.SelectionChanged+=(_,_)=>Render();_category.SelectionChanged+=(_,_)=>Render();_priority.SelectionChanged+=(_,_)=>Render();_search.TextChanged+=(_,_)=>Render();SizeChanged+=(_,_)=>{var narrow=ActualWidth<720;if(narrow==_narrow)return;_narrow=narrow;_body.ColumnDefinitions[1].Width=narrow?new GridLength(0):new GridLength(248);_body.RowDefinitions[0].Height=new GridLength(1,GridUnitType.Star);_body.RowDefinitions[1].Height=narrow?new GridLength(1,GridUnitType.Star):GridLength.Auto;Grid.SetColumn(right,narrow?0:1);Grid.SetRow(right,narrow?1:0);right.Margin=narrow?new Thickness(0,12,0,0):new Thickness(16,0,0,0);Render();};_body.SizeChanged+=(_,_)=>{if(_view.SelectedIndex==0)Render();};Loaded+=(_,_)=>Subscribe();Unloaded+=(_,_)=>Unsubscribe();
        // This first Render runs before the control is loaded; Subscribe renders again once Loaded
        // fires.
        ApplyTheme(); Render();
    }

    /// <summary>
    /// Changing SelectedIndex raises SelectionChanged, which also calls Render, so a view switch
    /// can render twice here.
    /// </summary>
    public void SelectDate(DateTime day) { _selected=day.Date; _month=new(day.Year,day.Month,1);_view.SelectedIndex=0;Render(); }
    internal void SelectTask(Guid id)
    {
        var task=_store.GetById(id);if(task==null)return;
        // Clearing the search and resetting category and priority keeps the target task from being
        // filtered out. Each of these changes can itself trigger a Render.
        _highlightedTask=id;_search.Clear();_category.SelectedIndex=_priority.SelectedIndex=0;SelectDate(ScheduleQuery.DateOf(task) ?? DateTime.Today);
        // An undated task selects today first and then switches to the inbox list, where undated
        // incomplete tasks appear.
        if(ScheduleQuery.DateOf(task)==null)_view.SelectedIndex=3;// Inbox
        Render();
    }
    private void Move(int offset) { _month = _month.AddMonths(offset); Render(); }
    /// <summary>
    /// Theme events can arrive off the UI thread, so the method re-posts itself to the dispatcher
    /// and ignores any failure to queue.
    /// </summary>
    public void ApplyTheme() { if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(ApplyTheme); } catch { } return; } SydaFen.Services.Appearance.DesktopSurfacePalette.Apply(this, true); }
    /// <summary>
    /// The _subscribed flag stops repeated Loaded events from attaching handlers twice, and
    /// _disposed blocks resubscribing after Dispose. The trailing Render and Tick catch up on
    /// changes missed while unloaded.
    /// </summary>
    private void Subscribe() { if (_subscribed || _disposed) return; _subscribed = true; _store.Changed += DataChanged; _pomodoro.Changed += Tick; SydaFen.Services.Appearance.ThemeService.ThemeChanged += ApplyTheme; Render(); Tick(); }
    private void Unsubscribe() { if (!_subscribed) return; _subscribed = false; _store.Changed -= DataChanged; _pomodoro.Changed -= Tick; SydaFen.Services.Appearance.ThemeService.ThemeChanged -= ApplyTheme; }
    private void DataChanged() { if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(DataChanged); return; } Render(); }
    /// <summary>
    /// ScheduleUi.Row fills this list through the Add callback during AddRows. Render clears it
    /// first, so it only ever holds blocks from the current visual tree.
    /// </summary>
    private readonly System.Collections.Generic.List<TextBlock>_activeTimerMetas=new();
    private void Tick()
    {
        if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(Tick); } catch { } return; }
        if (_disposed) return;
        // When the date rolls over, the selection follows to the new day only if it was still on
        // the previous today; any other selected day is kept. Render then moves the "today"
        // marker.
        if (DateTime.Today != _lastToday) { if (_selected == _lastToday) { _selected = DateTime.Today; _month = new DateTime(_selected.Year, _selected.Month, 1); } _lastToday = DateTime.Today; Render(); }
        var p = _pomodoro;
        // Render refreshes this snapshot itself, so a changed task or running state leads to
        // exactly one full redraw.
        if (p.CurrentTaskId != _lastFocusTaskId|| p.Running!=_lastFocusRunning){_lastFocusTaskId=p.CurrentTaskId;_lastFocusRunning=p.Running;Render();}
        else if(_activeTimerMetas.Count>0&&p.CurrentTaskId is{} tid&&_store.GetById(tid) is{} t)
        {
            // 专注计时每秒刷新时不重绘整个面板，只更新当前事项的时间文本。
            var meta=ScheduleUi.FormatRowMeta(t,p);
            foreach(var block in _activeTimerMetas)block.Text=meta;
        }
        // When the topic is blank, the label shows a prompt to pick a task in its place.
        _focusLabel.Text=$"  {PomodoroService.Format(p.Remaining)} · {PomodoroService.PhaseName(p.Phase)}   {(string.IsNullOrWhiteSpace(p.Topic)?"选择事项开始专注":p.Topic)}  · 今日 {p.TodayCount} 轮";
        _focusLabel.Text+=string.IsNullOrEmpty(p.AllocationStatus)?"":" · "+p.AllocationStatus;_focusLabel.ToolTip=_focusLabel.Text;
        // The toggle is disabled once the allocation is completed, whatever the running state.
        _toggle.IsEnabled = !p.AllocationCompleted;_toggle.Content = p.Running ? "暂停" : "开始";
    }
    private List<TaskItem> Filtered()
    {
        var query = _search.Text.Trim(); var category = _category.SelectedIndex > 0 ? _category.SelectedItem as string : null;
        // All filters are ANDed. The search is a case-insensitive substring match over the title,
        // the note and each tag; a null note never matches, and an empty trimmed query matches
        // everything. Deleted and archived tasks are still included here, and Render splits them
        // out.
        return _store.GetAll().Where(t => (category == null || t.Category == category) && (_priority.SelectedIndex <= 0 || (int)t.Priority == _priority.SelectedIndex - 1) && (query.Length == 0 || t.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || (t.NoteMarkdown?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) || t.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))).ToList();
    }
    private void Render()
    {
        if (_disposed) return;
        _activeTimerMetas.Clear();_lastFocusTaskId=_pomodoro.CurrentTaskId;_lastFocusRunning=_pomodoro.Running;
        _monthLabel.Text = _month.ToString("yyyy年 M月"); _calendar.Children.Clear(); _details.Children.Clear();
        // active drops deleted and archived tasks. The summary's count for today and the calendar
        // are both based on it.
        var filtered = Filtered(); var active = filtered.Where(t => t.DeletedAt == null && !t.IsArchived).ToList(); var today = ScheduleQuery.ForDay(active, DateTime.Today);
        // A store load error takes the summary's place whenever it is set.
        _summary.Text = _store.LoadError ?? $"今天 {today.Count} 项 · 已完成 {today.Count(t => t.IsCompleted)} 项 · 搜索与分类会同时筛选月历和清单";
        if(_view.SelectedIndex==0)BuildCalendar(active);
        else
        {
            // Case 1 adds incomplete tasks whose due date has passed to today's tasks. Case 2
            // keeps dated tasks starting before today + 7 whose end is today or later; for
            // example, one starting three days ago with PlannedEnd tomorrow is kept. Cases 5 and 6
            // read filtered because active excludes archived and deleted tasks.
            IEnumerable<TaskItem> rows=_view.SelectedIndex switch
            {
                1=>active.Where(t=>ScheduleQuery.OnDate(t,DateTime.Today)||(!t.IsCompleted&&t.DueDate?.Date is {} d&&d<DateTime.Today)),
                2=>active.Where(t=>ScheduleQuery.DateOf(t) is{} d&&d.Date<DateTime.Today.AddDays(7)&&(t.PlannedEnd??d).Date>=DateTime.Today),
                3=>active.Where(t=>ScheduleQuery.DateOf(t)==null&&!t.IsCompleted),
                4=>active.Where(t=>t.IsCompleted),
                5=>filtered.Where(t=>t.IsArchived&&t.DeletedAt==null),
                6=>filtered.Where(t=>t.DeletedAt!=null),
                _=>active
            };
            // Incomplete tasks come first because false sorts before true, then tasks are ordered
            // by date, with undated tasks ahead of dated ones.
            AddRows(_calendar,rows.OrderBy(t=>t.IsCompleted).ThenBy(t=>ScheduleQuery.DateOf(t)).ToList());
        }
        _details.Children.Add(ScheduleUi.Text(_selected.ToString("M月d日 dddd"), 18)); var holiday=ChineseCalendarHelper.GetHoliday(_selected); if(holiday.Length>0)_details.Children.Add(ScheduleUi.Text(holiday,13));
        _details.Children.Add(ScheduleUi.Text(_selected == DateTime.Today ? "今天 · 给重要的事留点时间" : "当天安排", 12, true)); _details.Children.Add(ScheduleUi.Button("＋ 添加当天事项", () => ScheduleUi.Edit(this, selectedDate: _selected), primary: true)); AddRows(_details, ScheduleQuery.ForDay(active, _selected));
        // Enter with non-blank text adds a task on _selected. The box is not cleared here; Render
        // builds a fresh one the next time it runs.
        var quick=new TextBox{Tag="输入待办，Enter 添加",Margin=new(0,12,0,0),Padding=new(8),MinHeight=34,ToolTip="输入待办标题，按 Enter 添加到所选日期"};quick.SetResourceReference(Control.ForegroundProperty,"Desktop.Text");quick.SetResourceReference(Control.BackgroundProperty,"Desktop.Card");AutomationProperties.SetName(quick,"快速添加待办，按 Enter 保存");quick.KeyDown+=(_,e)=>{if(e.Key!=System.Windows.Input.Key.Enter||string.IsNullOrWhiteSpace(quick.Text))return;string title=quick.Text;ScheduleUi.Run(this,()=>_store.Add(TaskStore.Create(title,selectedDate:_selected)));e.Handled=true;};_details.Children.Add(quick);
    }

    private void BuildCalendar(IReadOnlyList<TaskItem> tasks)
    {
        // The weekday header row starts on Monday.
        var header = new UniformGrid { Columns = 7 }; foreach (var day in new[] { "一", "二", "三", "四", "五", "六", "日" }) { var t = ScheduleUi.Text(day, 11, true); t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new Thickness(0, 4, 0, 10); header.Children.Add(t); }
        _calendar.Children.Add(header);
        // 月历精确保留 6 行，按可用高度均分，避免顶部日期和附加文字被裁切。
        double calendarHeight=Math.Max(420,_body.RowDefinitions[0].ActualHeight-36);
        // The grid is at least 420 tall; otherwise it takes the body row's height minus 36 for the
        // weekday header.
        var grid=new UniformGrid{Columns=7,Rows=6,Height=calendarHeight};var start=ScheduleQuery.MonthGridStart(_month);
        // 42 cells = 6 rows × 7 days.
        for(var i=0;i<42;i++)
        {
            var day=start.AddDays(i);var items=ScheduleQuery.ForDay(tasks,day);var cell=new StackPanel();
            var dayLabel=ScheduleUi.Text(day.Day+(day==DateTime.Today?" 今":""),12,day.Month!=_month.Month);dayLabel.FontWeight=day==DateTime.Today?FontWeights.Bold:FontWeights.Normal;
            cell.Children.Add(dayLabel);
            var holiday=ChineseCalendarHelper.GetHoliday(day);
            var subtitle=ScheduleUi.Text(holiday.Length>0?holiday:ChineseCalendarHelper.GetLunarDayOnly(day),11,holiday.Length==0);subtitle.Margin=new Thickness(0,3,0,2);cell.Children.Add(subtitle);
            // Each cell uses about 44 px for the date and subtitle, 21 px per task line and 14 px
            // for the "+n" line. With cellHeight 100, fixedMax is (100 − 44) / 21 = 2; with three
            // tasks, 44 + 42 + 14 = 100 fits, so two are shown plus "+1". With cellHeight 90, the
            // same three tasks overflow (100 > 90), so fixedMax drops to 1 and "+2" is shown.
            double cellHeight=calendarHeight/6;int fixedMax=Math.Clamp((int)((cellHeight-44)/21),1,4);
            if(items.Count>fixedMax&&fixedMax>1&&44+fixedMax*21+14>cellHeight)fixedMax--;
            bool showMore=items.Count>fixedMax&&44+fixedMax*21+14<=cellHeight;
            foreach(var task in items.Take(fixedMax))
            {
                // All-day or untimed tasks show only their title, without a time prefix.
                var block=ScheduleUi.Title(task,12);block.Text=(task.AllDay||task.PlannedStart==null?"":task.PlannedStart.Value.ToString("HH:mm "))+task.Title;block.TextWrapping=TextWrapping.NoWrap;
                cell.Children.Add(new Border{Child=block,CornerRadius=new(4),Padding=new(3,1,3,1),Margin=new(0,2,0,0),Background=ScheduleUi.CategoryBrush(task.Category,true),BorderBrush=ScheduleUi.CategoryBrush(task.Category,false),BorderThickness=new(2,0,0,0)});
            }
            if(showMore)cell.Children.Add(ScheduleUi.Text($"+{items.Count-fixedMax} 项",10,true));
            // Each iteration declares its own day, so every click handler selects its own date.
            // The tooltip lists every task for the day, not just the visible ones, and also serves
            // as the automation name.
            var button = ScheduleUi.Button("", () => { _selected = day; Render(); }); button.Content = cell; button.Padding = new Thickness(5,4,5,4); button.HorizontalContentAlignment = HorizontalAlignment.Stretch; button.VerticalContentAlignment = VerticalAlignment.Top; button.MinHeight=56; button.ClipToBounds=true;button.ToolTip=$"{day:yyyy年M月d日} {holiday}，{items.Count} 项\n"+string.Join("\n",items.Select(t=>ScheduleQuery.TimeLabel(t)+" "+t.Title));AutomationProperties.SetName(button,(string)button.ToolTip);if (day == _selected) { button.SetResourceReference(Control.BackgroundProperty,"Desktop.AccentSoft"); button.BorderThickness = new Thickness(1);button.SetResourceReference(Control.BorderBrushProperty,"Desktop.Accent"); } grid.Children.Add(button);
        }
        _calendar.Children.Add(grid);
    }

    private void AddRows(Panel panel, IReadOnlyList<TaskItem> rows)
    {
        // An empty list shows a placeholder message and no rows.
        if (rows.Count == 0) { var empty=ScheduleUi.Text("暂无事项，留一点从容给自己。",12,true);empty.Margin=new Thickness(4,20,4,20);panel.Children.Add(empty); return; }
        foreach (var task in rows)
        {
            // Archived or deleted tasks get only a title and a restore button; this is how the
            // archive and recycle-bin views render.
            if (task.DeletedAt != null || task.IsArchived)
            {
                var recoverPanel=new StackPanel();recoverPanel.Children.Add(ScheduleUi.Title(task,13));recoverPanel.Children.Add(ScheduleUi.Button("恢复事项",()=>_store.Restore(task.Id)));panel.Children.Add(recoverPanel);continue;
            }
            var row=ScheduleUi.Row(this,task,false,_pomodoro,_store,_activeTimerMetas.Add);
            // The highlighted task and the task currently being focused are both wrapped in an
            // accent card.
            if(_highlightedTask==task.Id||_pomodoro.CurrentTaskId==task.Id){var accent=ScheduleUi.Card(row,new Thickness(3));accent.SetResourceReference(Border.BackgroundProperty,"Desktop.AccentSoft");accent.SetResourceReference(Border.BorderBrushProperty,"Desktop.Accent");panel.Children.Add(accent);}else panel.Children.Add(row);
        }
    }

    private void ShowBackupMenu()
    {
        var menu=new ContextMenu();var backup=new MenuItem{Header="备份任务与日程…"};
        // The store's Backup result is shown as the saved path. When the host window is not a
        // UtilityHubWindow, the using statement receives null and simply does nothing.
        backup.Click+=(_,_)=>ScheduleUi.Run(this,()=>{var path=_store.Backup();using(((Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(0))){MessageBox.Show("备份已保存：\n"+path,"时序日程");}});
        var restore=new MenuItem{Header="从任务备份恢复…"};
        // The restore only runs if the file dialog returns true and the user then confirms.
        restore.Click+=(_,_)=>ScheduleUi.Run(this,()=>{using((Window.GetWindow(this) as SydaFen.Views.Hub.UtilityHubWindow)?.SuppressAutoHide(150)){var dialog=new Microsoft.Win32.OpenFileDialog{Filter="任务备份 (*.json)|*.json",InitialDirectory=_store.DirectoryPath};if(dialog.ShowDialog(Window.GetWindow(this))==true&&ScheduleUi.Confirm(this,"恢复会替换当前任务和日程，并先备份现有文件。继续？"))_store.RestoreBackup(dialog.FileName);}});
        menu.Items.Add(backup);menu.Items.Add(restore);menu.IsOpen=true;
    }
    /// <summary>
    /// Dispose only sets the flag and detaches external events. Handlers attached in the
    /// constructor stay in place, but Render and Tick return early from then on.
    /// </summary>
    public void Dispose() { _disposed = true; Unsubscribe(); }
}
