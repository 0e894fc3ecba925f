/*
 * Builds a borderless dialog that creates or edits one schedule item, laying out grouped input
 * fields in code and preloading them from the item. The constructor wires every control,
 * subscribes to theme and glass events so the translucent panel is restyled, and removes those
 * subscriptions when the window closes. Save reads the controls, parses the time text, checks the
 * start and end order, and builds a modified copy of the item that it hands to the store. Archive,
 * trash and delete actions are offered only for an existing item, and they finish the dialog the
 * same way a save does.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views.Schedule;

public sealed class ScheduleEditorWindow : Window
{
    /// <summary>
    /// Rounded outer border that holds the whole layout; its background brush is recomputed by
    /// ApplyMaterial.
    /// </summary>
    private readonly Border _shell;
    private readonly ComboBox _durationUnit;
    private readonly TextBlock _allocationPreview;
    private readonly TaskStore _store;
    /// <summary>
    /// The item being edited, or a blank one made by TaskStore.Create when the constructor gets no
    /// item. Save never changes it directly; it builds a copy with a with expression.
    /// </summary>
    private readonly TaskItem _task;
    private readonly bool _isNew;
    private readonly TextBox _title, _note, _tags, _minutes, _startTime, _endTime, _reminderTime;
    private readonly DatePicker _start, _end, _due, _reminder;
    private readonly ComboBox _kind, _category, _priority, _repeat;
    private readonly CheckBox _allDay, _completed;
    private readonly StackPanel _subtasks;
    /// <summary>
    /// One entry per subtask row shown, in display order. The Guid lets an existing subtask keep
    /// its identity after save, and rows left blank are dropped.
    /// </summary>
    private readonly List<(Guid Id, CheckBox Check, TextBox Text)> _subRows = new();
    private readonly TextBlock _error;

    public ScheduleEditorWindow(TaskItem? task, DateTime? day, TaskStore? store = null)
    {
        _shell = new Border
        {
            Name = "EditorMaterial",
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 20, 24, 18)
        };
        _durationUnit = new ComboBox();
        _allocationPreview = ScheduleUi.Text("", 11, true);
        _kind = new ComboBox();
        _category = new ComboBox();
        _priority = new ComboBox();
        _error = ScheduleUi.Text("", 12, false);
        // Falls back to the application-wide store when no store is passed.
        _store = store ?? App.CurrentApp.TaskStore;
        _isNew = task is null;
        _task = task ?? TaskStore.Create("", day);
        Title = _isNew ? "新建事项 · 时序日程" : "编辑事项 · 时序日程";
        const double preferredWidth = 680, preferredHeight = 760;
        // The preferred size is capped at the work area minus 32 pixels. For a 728-pixel-high work
        // area, Height is Math.Min(760, 696) = 696 and MinHeight is Math.Min(480, 696) = 480.
        // Because the minimums are clamped to the result, they can never exceed the actual size.
        Width = Math.Min(preferredWidth, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(preferredHeight, SystemParameters.WorkArea.Height - 32);
        MinWidth = Math.Min(420, Width);
        MinHeight = Math.Min(480, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // No system chrome and a transparent window background, so only the rounded, shadowed
        // shell is visible; dragging and closing are supplied by the header and buttons below.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        FontFamily = new FontFamily("Segoe UI Variable, Microsoft YaHei UI");
        FontSize = 13;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/FenriNor;component/Themes/ScheduleControls.xaml", UriKind.Relative)
        });
        // Applied before the layout is built, so the resource references set on the controls
        // resolve against the current palette.
        ApplyTheme();
        var root = new Grid();
        _shell.Child = root;
        Content = _shell;
        _shell.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        _shell.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 36,
            ShadowDepth = 8,
            Direction = 270,
            Color = Colors.Black,
            Opacity = 0.5
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(ScheduleUi.Text(_isNew ? "新建事项" : "编辑事项", 24, false));
        header.Children.Add(ScheduleUi.Text("安排重要的事，让每一天有条不紊。", 12, true));
        var headerRow = new DockPanel { LastChildFill = true };
        // Both this button and Cancel are IsCancel buttons, and the PreviewKeyDown handler also
        // closes the window on Escape.
        var close = ScheduleUi.Button("×", Close);
        close.IsCancel = true;
        close.MinWidth = 36;
        close.MinHeight = 36;
        close.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(close, "关闭事项编辑器");
        DockPanel.SetDock(close, Dock.Right);
        headerRow.Children.Add(close);
        headerRow.Children.Add(header);
        root.Children.Add(headerRow);
        // A transparent brush, unlike a null one, takes mouse hits, so the empty parts of the
        // header can also start a window drag.
        header.Background = Brushes.Transparent;
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        };

        var content = new StackPanel();
        var scroll = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 12)
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        var basics = Section(content, "基本信息");
        _title = new TextBox { Tag = "例如：整理本周计划", Text = _task.Title, FontSize = 16 };
        Field(basics, "事项标题", _title);
        Choices(_kind, ["待办", "日程"], (int)_task.Kind);
        // A category that is not in this list gives index -1, which Choices clamps to 0, so such
        // an item shows the first category.
        Choices(_category, ["工作", "生活", "学习", "其他"], Array.IndexOf<string>(["工作", "生活", "学习", "其他"], _task.Category));
        Choices(_priority, ["重要且紧急", "重要", "紧急", "普通"], (int)_task.Priority);
        Columns(
            basics,
            ("事项类型", _kind),
            ("分类", _category),
            ("优先级", _priority));

        var plan = Section(content, "时间安排");
        _start = new DatePicker { SelectedDate = _task.PlannedStart?.Date };
        _end = new DatePicker { SelectedDate = _task.PlannedEnd?.Date };
        Columns(
            plan,
            ("计划日期", _start),
            ("结束日期 · 可选", _end));
        _allDay = new CheckBox { Content = "全天事项", IsChecked = _task.AllDay, Margin = new Thickness(0, 12, 0, 0) };
        plan.Children.Add(_allDay);
        // Missing times default to 09:00 and 10:00 in the text boxes. Save reads them only when a
        // start date is picked and the item is not all-day.
        _startTime = new TextBox { Text = _task.PlannedStart?.ToString("HH:mm") ?? "09:00" };
        _endTime = new TextBox { Text = _task.PlannedEnd?.ToString("HH:mm") ?? "10:00" };
        var times = new StackPanel();
        plan.Children.Add(times);
        Columns(
            times,
            ("开始时间 · HH:mm", _startTime),
            ("结束时间 · 可选", _endTime));
        // Hides the time row for all-day items. It runs once here to match the loaded value and
        // again on each click of the checkbox.
        void UpdateTimeFields()
        {
            times.Visibility = _allDay.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }
        _allDay.Click += (_, _) => UpdateTimeFields();
        UpdateTimeFields();
        plan.Children.Add(ScheduleUi.Text("待办不选日期时存入收集箱；日程需设置计划日期。", 11, true));
        Choices(_durationUnit, ["分钟", "小时"], 0);
        // The stored duration is always shown in minutes, and the unit combo starts at minutes
        // (index 0). A 90-minute estimate therefore appears as "90" and not as "1.5".
        _minutes = new TextBox { Tag = "留空则不限定专注总量", Text = _task.EstimatedDuration?.TotalMinutes.ToString("0.##", CultureInfo.CurrentCulture) ?? "" };
        Columns(
            plan,
            ("分配专注时间 · 可选", _minutes),
            ("单位", _durationUnit));
        _allocationPreview.TextWrapping = TextWrapping.Wrap;
        _allocationPreview.TextTrimming = TextTrimming.None;
        _allocationPreview.Margin = new Thickness(0, 8, 0, 0);
        plan.Children.Add(_allocationPreview);
        _minutes.TextChanged += (_, _) => UpdateAllocationPreview();
        _durationUnit.SelectionChanged += (_, _) => UpdateAllocationPreview();
        UpdateAllocationPreview();

        var extra = Section(content, "备注与子任务");
        _note = new TextBox
        {
            Tag = "补充要点、链接或备注…",
            Text = _task.NoteMarkdown ?? "",
            AcceptsReturn = true,
            MinHeight = 72,
            MaxHeight = 160,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap
        };
        Field(extra, "备注", _note);
        _subtasks = new StackPanel();
        extra.Children.Add(_subtasks);
        // Existing subtasks keep their ids. The add button creates a row with a new Guid and empty
        // text, and that row is discarded on save unless text is typed.
        foreach (var item in _task.SubTasks) AddSub(item.Id, item.Title, item.IsCompleted);
        extra.Children.Add(ScheduleUi.Button("＋ 添加子任务", () => AddSub(Guid.NewGuid(), "", false)));

        var advanced = new StackPanel();
        var expander = new Expander
        {
            Header = "更多选项 · 截止、标签、重复与提醒",
            Content = advanced,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(2, 8, 2, 8)
        };
        expander.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        content.Children.Add(expander);
        _due = new DatePicker { SelectedDate = _task.DueDate?.Date };
        Field(advanced, "截止日期 · 可选", _due);
        // Tags are shown joined with a full-width comma. Save splits on both full-width and ASCII
        // commas, so either kind can be typed.
        _tags = new TextBox { Text = string.Join("，", _task.Tags) };
        Field(advanced, "标签 · 逗号分隔", _tags);
        _repeat = new ComboBox();
        Choices(_repeat, ["不重复", "每天", "每周", "每月"], (int)_task.Repeat);
        Field(advanced, "完成后创建下一次", _repeat);
        _reminder = new DatePicker { SelectedDate = _task.ReminderAt?.Date };
        _reminderTime = new TextBox { Text = _task.ReminderAt?.ToString("HH:mm") ?? "09:00" };
        Columns(
            advanced,
            ("提醒日期 · 可选", _reminder),
            ("提醒时间 · HH:mm", _reminderTime));
        advanced.Children.Add(ScheduleUi.Text("仅运行时提醒；错过的提醒将在下次启动时提示。", 11, true));
        _completed = new CheckBox { Content = "已完成（显示删除线）", IsChecked = _task.IsCompleted, Margin = new Thickness(0, 16, 0, 8) };
        content.Children.Add(_completed);

        content.Children.Add(ScheduleUi.Text($"累计专注 {_task.ActualSpent.TotalMinutes:0} 分钟 · 本地保存，与桌面同步", 11, true));

        var foot = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Name = "EditorFooter" };
        Grid.SetRow(foot, 2);
        root.Children.Add(foot);
        _error.TextWrapping = TextWrapping.Wrap;
        _error.MaxHeight = 64;
        foot.Children.Add(_error);
        var buttons = new Grid();
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Archive, trash and delete make sense only for an item that already exists, so a new item
        // gets just Cancel and Save.
        if (!_isNew)
        {
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            var archive = new MenuItem { Header = "归档事项" };
            // Each action runs through ScheduleUi.Run with this window and then ends the dialog
            // through FinishSaved, as Save does. Trash and permanent delete ask for confirmation
            // first.
            archive.Click += (_, _) => ScheduleUi.Run(this, () =>
            {
                _store.Archive(_task.Id);
                FinishSaved();
            });
            var trash = new MenuItem { Header = "移入回收站" };
            trash.Click += (_, _) => ScheduleUi.Run(this, () =>
            {
                if (ScheduleUi.Confirm(this, "移入回收站？可在工作台恢复。"))
                {
                    _store.MoveToTrash(_task.Id);
                    FinishSaved();
                }
            });
            var delete = new MenuItem { Header = "彻底删除" };
            delete.Click += (_, _) => ScheduleUi.Run(this, () =>
            {
                if (ScheduleUi.Confirm(this, "彻底删除此事项？删除后将无法恢复。"))
                {
                    _store.Delete(_task.Id);
                    FinishSaved();
                }
            });
            menu.Items.Add(archive);
            menu.Items.Add(trash);
            menu.Items.Add(new Separator());
            menu.Items.Add(delete);
            // Declared before assignment so the click lambda can refer to the button it belongs
            // to; the null check covers the gap before the assignment completes.
            Button? manage = null;
            manage = ScheduleUi.Button("更多操作 ⋯", () =>
            {
                if (manage is null) return;
                menu.PlacementTarget = manage;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                menu.IsOpen = true;
            });
            manage.HorizontalAlignment = HorizontalAlignment.Left;
            manage.ContextMenu = menu;
            buttons.Children.Add(manage);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actions, 1);
        var cancel = ScheduleUi.Button("取消", Close);
        cancel.IsCancel = true;
        actions.Children.Add(cancel);
        var save = ScheduleUi.Button("保存事项", Save, true);
        save.MinWidth = 96;
        actions.Children.Add(save);
        buttons.Children.Add(actions);
        foot.Children.Add(buttons);
        // These are static events, so the handlers keep this window reachable. The Closed handler
        // removes the same handlers to release it.
        ThemeService.ThemeChanged += ApplyTheme;
        AppearanceService.Changed += ApplyTheme;
        WallpaperGlassService.Updated += ApplyMaterial;
        ClearGlassService.Changed += ApplyTheme;
        ClearGlassService.SurfacePolicyChanged += ApplyTheme;
        // The glass brush is recomputed on each move and resize, as well as on wallpaper updates.
        LocationChanged += (_, _) => ApplyMaterial();
        SizeChanged += (_, _) => ApplyMaterial();
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= ApplyTheme;
            AppearanceService.Changed -= ApplyTheme;
            WallpaperGlassService.Updated -= ApplyMaterial;
            ClearGlassService.Changed -= ApplyTheme;
            ClearGlassService.SurfacePolicyChanged -= ApplyTheme;
        };
        Loaded += (_, _) =>
        {
            ApplyMaterial();
            ImeActivationHelper.EnsureElementImeLanguage(_title, false);
            // Focus is deferred to Input priority so that it runs after the window has been
            // brought to the foreground, and the title box reliably receives keyboard focus.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                WindowChromeService.ActivateForeground(this);
                _title.Focus();
                Keyboard.Focus(_title);
            });
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Can be raised from other threads by the subscribed services, so it re-posts itself to the UI
    /// thread. It reapplies the palette and then the glass material.
    /// </summary>
    private void ApplyTheme()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ApplyTheme);
            return;
        }

        DesktopSurfacePalette.Apply(this, true, null);
        ApplyMaterial();
    }

    /// <summary>
    /// Also marshals to the UI thread. It does nothing while the window is hidden or the shell has
    /// no size yet, and the Loaded handler calls it again once the window is shown.
    /// </summary>
    private void ApplyMaterial()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(ApplyMaterial);
            return;
        }

        if (!IsVisible || _shell.ActualWidth < 1 || _shell.ActualHeight < 1)
        {
            return;
        }

        _shell.Background = ClearGlassService.PanelBrush(_shell);
        GlassReadability.Apply(_shell, false);
    }

    /// <summary>
    /// Runs on every edit of the duration text and on every unit change. Unit index 1 tells Parse
    /// to read the text as hours. A null result shows a general hint, and an ArgumentException from
    /// parsing is shown in place of the preview.
    /// </summary>
    private void UpdateAllocationPreview()
    {
        try
        {
            var allocation = FocusAllocation.Parse(_minutes.Text, _durationUnit.SelectedIndex == 1);
            if (allocation is null)
            {
                _allocationPreview.Text = "净专注时长，不含休息；保存不启动计时，点击事项 ▶ 后联动番茄钟。";
                return;
            }
            // The long-break interval comes from app settings, defaults to 4, and is forced to at
            // least 1. Summary returns the segment count, the total break time and the overall
            // time, which are used as Item1, Item2 and Item3 in the text below.
            var longEvery = Math.Max(1, (System.Windows.Application.Current as App)?.Settings.PomodoroLongBreakInterval ?? 4);
            var preview = FocusAllocation.Summary(
                allocation.Value,
                PomodoroService.DurationFor(PomodoroPhase.Focus),
                PomodoroService.DurationFor(PomodoroPhase.ShortBreak),
                PomodoroService.DurationFor(PomodoroPhase.LongBreak),
                longEvery);
            _allocationPreview.Text = $"净专注 {FocusAllocation.Label(allocation.Value)} · {preview.Item1} 段 · 中途休息 {FocusAllocation.Label(preview.Item2)}\n预计共 {FocusAllocation.Label(preview.Item3)}，最后一段结束不再追加休息；各段手动继续。";
        }
        catch (ArgumentException ex)
        {
            _allocationPreview.Text = ex.Message;
        }
    }

    /// <summary>
    /// Wraps a titled StackPanel in a card added to the parent and returns the inner panel, so
    /// callers add fields under the heading.
    /// </summary>
    private static StackPanel Section(Panel parent, string title)
    {
        var inner = new StackPanel();
        var heading = ScheduleUi.Text(title, 14, false);
        heading.FontWeight = FontWeights.SemiBold;
        inner.Children.Add(heading);
        var border = ScheduleUi.Card(inner, new Thickness(16, 12, 16, 16));
        border.Margin = new Thickness(0, 0, 0, 12);
        parent.Children.Add(border);
        return inner;
    }

    /// <summary>
    /// Splits the fields into equal-width columns with an 8-pixel inner gap and no outer gap. With
    /// three fields the margins are (0,0,8,0), (8,0,8,0) and (8,0,0,0); a single field gets none.
    /// </summary>
    private static void Columns(Panel parent, params (string Label, Control Field)[] fields)
    {
        var grid = new Grid();
        parent.Children.Add(grid);
        for (var i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var panel = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 8, 0, i == fields.Length - 1 ? 0 : 8, 0) };
            Grid.SetColumn(panel, i);
            grid.Children.Add(panel);
            Field(panel, fields[i].Label, fields[i].Field);
        }
    }

    /// <summary>
    /// A negative index, such as a lookup miss, selects the first item instead of leaving the combo
    /// empty.
    /// </summary>
    private static void Choices(ComboBox combo, string[] items, int index)
    {
        combo.ItemsSource = items;
        combo.SelectedIndex = Math.Max(0, index);
    }

    /// <summary>
    /// The label text is also used as the tooltip and as the automation name, so screen readers
    /// announce each input by its label.
    /// </summary>
    private static void Field(Panel panel, string label, Control field)
    {
        var text = ScheduleUi.Text(label, 12, true);
        text.ToolTip = label;
        text.Margin = new Thickness(0, 14, 0, 5);
        panel.Children.Add(text);
        field.MinHeight = 38;
        field.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        field.SetResourceReference(Control.BackgroundProperty, "Desktop.Card");
        AutomationProperties.SetName(field, label);
        panel.Children.Add(field);
    }

    /// <summary>
    /// The strikethrough follows the checkbox on each click and is set once up front to match the
    /// loaded state. The row is registered in _subRows so Save can read it back.
    /// </summary>
    private void AddSub(Guid id, string title, bool done)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var check = new CheckBox { IsChecked = done, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var box = new TextBox { Text = title, MinHeight = 30, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(check, "完成子任务");
        AutomationProperties.SetName(box, "子任务标题，清空后保存可删除");
        check.Click += (_, _) => box.TextDecorations = check.IsChecked == true ? TextDecorations.Strikethrough : null;
        box.TextDecorations = done ? TextDecorations.Strikethrough : null;
        _subRows.Add((id, check, box));
        row.Children.Add(check);
        row.Children.Add(box);
        _subtasks.Children.Add(row);
    }

    /// <summary>
    /// Accepts hh:mm after trimming. Any other text raises an ArgumentException whose message Save
    /// shows in the error line. For example, "09:30" gives 9 h 30 min, which is added to the picked
    /// date.
    /// </summary>
    private static TimeSpan ParseTime(string value) =>
        TimeSpan.TryParseExact(value.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time) && time.TotalHours < 24
            ? time : throw new ArgumentException("时间格式应为 HH:mm，例如 09:30。");

    private void Save()
    {
        try
        {
            var allDay = _allDay.IsChecked == true;
            DateTime? start = _start.SelectedDate;
            DateTime? end = _end.SelectedDate;
            // Times are added only when there is a start date and the item is not all-day;
            // otherwise the dates stay at midnight. When an end time is given without an end date,
            // the start date is used: start on the 5th with 09:00 and 10:30 gives an end of the
            // 5th at 10:30.
            if (start is not null && !allDay)
            {
                start = start.Value + ParseTime(_startTime.Text);
                if (!string.IsNullOrWhiteSpace(_endTime.Text))
                {
                    var endDate = end ?? _start.SelectedDate;
                    end = endDate + ParseTime(_endTime.Text);
                }
            }
            // An end without a start is rejected, as is an end before the start. The messages go
            // to _error and the window stays open.
            if (end is not null && start is null) throw new ArgumentException("请先选择计划开始日期。");
            if (end is not null && start is not null && end < start) throw new ArgumentException("结束时间不能早于开始时间。");
            var allocation = FocusAllocation.Parse(_minutes.Text, _durationUnit.SelectedIndex == 1);
            // A reminder needs a picked date. The time text is parsed only when a date is picked,
            // so an invalid time with no date is ignored.
            DateTime? reminder = _reminder.SelectedDate is { } day ? day + ParseTime(_reminderTime.Text) : null;
            // The copy keeps every property of the original that is not listed here, including its
            // id, and only the copy is passed to the store.
            var edited = _task with
            {
                Title = _title.Text.Trim(),
                Kind = (ScheduleKind)_kind.SelectedIndex,
                Category = (string)_category.SelectedItem,
                Priority = (TaskPriority)_priority.SelectedIndex,
                PlannedStart = start,
                PlannedEnd = end,
                AllDay = allDay,
                DueDate = _due.SelectedDate,
                Tags = _tags.Text.Split([',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList(),
                NoteMarkdown = _note.Text,
                EstimatedDuration = allocation,
                Repeat = (RepeatRule)_repeat.SelectedIndex,
                ReminderAt = reminder,
                ReminderDeliveredAt = reminder == _task.ReminderAt ? _task.ReminderDeliveredAt : null,
                SubTasks = _subRows.Where(s => !string.IsNullOrWhiteSpace(s.Text.Text)).Select(s => new SubTaskItem(s.Id, s.Text.Text.Trim(), s.Check.IsChecked == true)).ToList()
            };
            // Completion is passed separately from the edited copy, together with whether this is
            // a new item.
            _store.SaveEdited(edited, _completed.IsChecked == true, _isNew);
            FinishSaved();
        }
        catch (Exception ex)
        {
            // Any failure from validation, parsing or the store leaves the dialog open and shows
            // the exception message.
            _error.Text = ex.Message;
        }
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and reports success. For a
    /// window shown modelessly WPF throws InvalidOperationException, and the window is then simply
    /// closed.
    /// </summary>
    private void FinishSaved()
    {
        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
