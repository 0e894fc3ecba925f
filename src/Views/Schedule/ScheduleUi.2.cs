/*
 * Builds the schedule view's WPF pieces in code: themed text, rounded buttons, cards, and one
 * interactive row per task, plus the dialogs those rows open. Theme colours are attached with
 * SetResourceReference, so elements follow later resource swaps; category brushes are fixed,
 * frozen colours instead. Row connects a checkbox to the task store, an open button to the editor
 * dialog and a play button to the pomodoro clock. Actions from Button and the checkbox go through
 * Run, which turns an exception into a warning box instead of letting it escape. Run, Edit and
 * Confirm suppress the hub window's auto-hide while their dialog is open.
 */
using System;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydaFen.Views.Hub;

namespace SydaFen.Views.Schedule;

internal static class ScheduleUi
{
    /// <summary>
    /// Three fixed category names get their own colour, and any other value gets the fallback,
    /// including null, since only the discard arm matches it. With soft, the alpha becomes 0x6C
    /// (108 of 255, about 42% opaque). Each call creates a new brush.
    /// </summary>
    internal static Brush CategoryBrush(string category, bool soft = false)
    {
        Color color = category switch
        {
            "工作" => Color.FromRgb(0x3B, 0x82, 0xF6),
            "生活" => Color.FromRgb(0x10, 0xB9, 0x81),
            "学习" => Color.FromRgb(0xA8, 0x55, 0xF7),
            _ => Color.FromRgb(0x64, 0x74, 0x8B)
        };
        if (soft) color.A = 0x6C;
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush read-only, so it cannot be changed later and can be shared
        // across threads.
        brush.Freeze();
        return brush;
    }

    internal static TextBlock Text(string text, double size = 13, bool muted = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush, so the text recolours when the theme
        // resources change; muted selects the secondary key.
        block.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Desktop.Muted" : "Desktop.Text");
        return block;
    }

    internal static TextBlock Title(TaskItem task, double size = 13)
    {
        // Completed tasks render muted and struck through. The tooltip carries the full title
        // because the visible text may be cut off with an ellipsis.
        var label = Text(task.Title, size, task.IsCompleted);
        label.TextDecorations = task.IsCompleted ? TextDecorations.Strikethrough : null;
        label.ToolTip = $"{task.Title}\n{task.Category} · {ScheduleQuery.TimeLabel(task)}";
        return label;
    }

    internal static Button Button(string text, Action click, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(10,7,10,7), MinHeight=32, MinWidth=32,
            HorizontalContentAlignment=HorizontalAlignment.Center,
            VerticalContentAlignment=VerticalAlignment.Center,
            Margin = new Thickness(2),
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize=12,
            BorderThickness=new Thickness(0)
        };
        button.SetResourceReference(Control.BorderBrushProperty, "Desktop.Accent");
        button.SetResourceReference(Control.BackgroundProperty, primary ? "Desktop.Action" : "Desktop.Card");
        button.SetResourceReference(Control.ForegroundProperty, primary ? "Desktop.OnAccent" : "Desktop.Text");
        // Replacing the template drops the default button chrome. The border binds background,
        // padding, brush and thickness to the templated parent, so the resource references above
        // and later local overrides, such as Row's transparent background, still show.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty,new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty,
            new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        presenter.SetBinding(FrameworkElement.VerticalAlignmentProperty,
            new System.Windows.Data.Binding("VerticalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.AppendChild(presenter);
        template.VisualTree = border;
        // The border thickness is 0 by default, so this trigger is the only visible focus cue: a
        // 2-pixel outline in the accent brush while the button has keyboard focus.
        template.Triggers.Add(new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true,
            Setters = { new Setter(Control.BorderThicknessProperty, new Thickness(2)) } });
        button.Template = template;
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        button.Click += (_, e) =>
        {
            // Marking the click handled keeps it from bubbling to enclosing controls before the
            // action runs.
            e.Handled = true;
            Run(button, click);
        };
        return button;
    }

    /// <summary>
    /// Any exception from the action is caught and shown with its message, so a failed save never
    /// propagates to the caller. The auto-hide guard is null outside a hub window and is disposed
    /// after the box closes.
    /// </summary>
    internal static void Run(FrameworkElement host, Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            using var guard = (System.Windows.Window.GetWindow(host) as UtilityHubWindow)?.SuppressAutoHide();
            MessageBox.Show("操作未能保存，原有数据已保留。\n" + ex.Message, "时序日程",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal static Border Card(UIElement child, Thickness? padding = null)
    {
        var card = new Border
        {
            Child = child,
            Padding = padding ?? new Thickness(16),
            CornerRadius=new CornerRadius(12),
            BorderThickness=new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        return card;
    }

    /// <summary>
    /// The dim is cleared in finally, so a throwing dialog cannot leave the hub dimmed. The
    /// auto-hide guard is released only after that, when the using block ends.
    /// </summary>
    internal static void Edit(FrameworkElement host, TaskItem task, DateTime? day)
    {
        var hub = System.Windows.Window.GetWindow(host) as UtilityHubWindow;
        using (hub?.SuppressAutoHide(150))
        {
            hub?.SetModalDim(true);
            try { new ScheduleEditorWindow(task, day) { Owner = System.Windows.Window.GetWindow(host) }.ShowDialog(); }
            finally { hub?.SetModalDim(false); }
        }
    }

    internal static bool Confirm(FrameworkElement host, string message)
    {
        // The host may itself be a window, which GetWindow would not return for it.
        var owner = host as System.Windows.Window ?? System.Windows.Window.GetWindow(host);
        using var guard = (owner as UtilityHubWindow)?.SuppressAutoHide();
        // The box is owned by the window only when it is loaded and visible; otherwise it is shown
        // unowned.
        return owner != null && owner.IsLoaded && owner.IsVisible
            ? MessageBox.Show(owner, message, "时序日程", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
            : MessageBox.Show(message, "时序日程", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
    /// <summary>
    /// Example: an event task with 25.4 minutes spent gives "日程 · &lt;category&gt; · &lt;time&gt; ·
    /// 专注 25 分钟", since the "0" format rounds to whole minutes. If the clock is on this task, its
    /// running or paused state and remaining time are appended.
    /// </summary>
    internal static string FormatRowMeta(TaskItem task, PomodoroService? clock)
    {
        var kind = task.Kind == ScheduleKind.Event ? "日程" : "待办";
        var meta = $"{kind} · {task.Category} · {ScheduleQuery.TimeLabel(task)}";
        if (task.ActualSpent > TimeSpan.Zero) meta += $" · 专注 {task.ActualSpent.TotalMinutes:0} 分钟";
        if (clock?.CurrentTaskId == task.Id)
            meta += clock.Running
                ? " · ⏱ 计时中 " + SydaFen.Services.PomodoroService.Format(clock.Remaining)
                : " · ⏸ 已暂停 " + SydaFen.Services.PomodoroService.Format(clock.Remaining);
        return meta;
    }

    /// <summary>开始（或切换）当前焦点任务；切换正在进行的专注前先请用户确认。
    /// <paramref name="navigate"/> 为 false 时只开始计时，不跳转视图（供日程行上的播放键使用）。</summary>
    internal static void StartFocus(FrameworkElement host, TaskItem task, PomodoroService? clock = null, bool navigate = true)
    {
        // Without a clock, or for a completed, deleted or archived task, the call returns silently
        // and nothing starts.
        clock ??= (Application.Current as App)?.Pomodoro;
        if (clock == null || task.IsCompleted || task.DeletedAt.HasValue || task.IsArchived) return;
        // Confirmation is asked only when switching away from another task during a focus phase
        // that has already run (remaining below the full duration). Declining cancels. Restarting
        // the same task never asks.
        if (clock.CurrentTaskId != task.Id && clock.Phase == PomodoroPhase.Focus && clock.Remaining < PomodoroService.DurationFor(clock.Phase)
            && !Confirm(host, "切换专注事项？当前已投入的时间会先记录，再开始新一轮。")) return;
        clock.BeginTaskFocus(task.Id, task.Title, task.EstimatedDuration);
        if (navigate && System.Windows.Window.GetWindow(host) is UtilityHubWindow hub)
            hub.ShowFocusTask(task.Id);
    }

    /// <summary>
    /// A three-column grid: checkbox (auto width), the open button filling the middle, and an
    /// optional play button (auto width). Missing clock or store fall back to the application's
    /// instances.
    /// </summary>
    internal static FrameworkElement Row(FrameworkElement host, TaskItem task,
        bool compact = false, PomodoroService? clock = null, TaskStore? store = null,
        Action<TextBlock>? onActiveMeta = null)
    {
        clock ??= (Application.Current as App)?.Pomodoro;
        store ??= (Application.Current as App)?.TaskStore;
        var isCurrent = clock?.CurrentTaskId == task.Id;
        var isRunning = isCurrent && clock!.Running;
        var row = new Grid { Margin = new Thickness(0,3,0,3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var done = new CheckBox
        {
            IsChecked = task.IsCompleted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4,0,10,0),
            MinWidth = 22,
            MinHeight = 28,
            ToolTip = task.IsCompleted ? "恢复未完成" : "标记完成"
        };
        System.Windows.Automation.AutomationProperties.SetName(done, (task.IsCompleted ? "恢复" : "完成") + "：" + task.Title);
        done.Click += (_, e) =>
        {
            e.Handled = true; // 行内按钮：防止事件冒泡到外层控件
            if (store == null) return;
            Run(host, () => store.ToggleComplete(task.Id));
            // The checkbox is re-read from the store rather than trusted, so a toggle that failed
            // inside Run shows the stored state again. A task no longer found leaves IsChecked
            // null.
            done.IsChecked = store.GetById(task.Id)?.IsCompleted;
        };
        row.Children.Add(done);
        var body = new StackPanel();
        var titleRow = new DockPanel();
        var strip = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = CategoryBrush(task.Category),
            Margin = new Thickness(0,3,6,3)
        };
        titleRow.Children.Add(strip);
        titleRow.Children.Add(Title(task, compact ? 12 : 14));
        body.Children.Add(titleRow);
        // Full rows show the meta line. Compact rows show only a remaining-time hint, and only for
        // the current task. In both cases the accent-coloured element is handed to onActiveMeta.
        if (!compact)
        {
            var label = Text(FormatRowMeta(task, clock), 11, true);
            if (isCurrent)
            {
                label.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Accent");
                onActiveMeta?.Invoke(label);
            }
            body.Children.Add(label);
        }
        else if (isCurrent && clock != null)
        {
            var hint = Text(isRunning ? "⏱ " + SydaFen.Services.PomodoroService.Format(clock.Remaining) : "⏸ " + SydaFen.Services.PomodoroService.Format(clock.Remaining), 10.5);
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Accent");
            onActiveMeta?.Invoke(hint);
            body.Children.Add(hint);
        }
        var openButton = Button("", () => Edit(host, task, null));
        openButton.Content = body;
        openButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        openButton.Background = System.Windows.Media.Brushes.Transparent;
        System.Windows.Automation.AutomationProperties.SetName(openButton, "编辑 " + task.Title);
        Grid.SetColumn(openButton, 1);
        row.Children.Add(openButton);
        // Completed tasks get no play button. For the current task it uses primary styling, and
        // its glyph and tooltip reflect whether the clock is running at build time.
        if (!task.IsCompleted)
        {
            var play = Button(isRunning ? "⏸" : "▶", () =>
            {
                if (clock == null) return;
                if (clock.CurrentTaskId == task.Id)
                {
                    // 当前事项：专注段暂停/继续；已分摊完（休息阶段）则转入本事项新一轮专注
                    if (clock.Running || !clock.AllocationCompleted) clock.ToggleRunning();
                    else StartFocus(host, task, clock, navigate:false);
                }
                else StartFocus(host, task, clock, navigate:false);
            }, isCurrent);
            // Tooltip and glyph are fixed when the row is built, so they change only when the row
            // is rebuilt.
            play.ToolTip = isRunning ? "暂停计时（同步灵动岛）"
                : isCurrent ? "继续专注计时（同步灵动岛）"
                : "开始专注计时（联动灵动岛）";
            System.Windows.Automation.AutomationProperties.SetName(play, (isRunning ? "暂停专注 " : "开始专注 ") + task.Title);
            Grid.SetColumn(play, 2);
            row.Children.Add(play);
        }
        return row;
    }
}
