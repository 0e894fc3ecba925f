/*
 * Builds the schedule view's WPF elements in code: themed text, rounded buttons, cards, a
 * confirmation dialog and the task row with its done box, edit area and focus play/pause control.
 * Colours come from "Desktop.*" resource keys through SetResourceReference, so they follow theme
 * changes at run time. Every button click goes through Run, so an exception from a store or timer
 * call becomes a warning box instead of escaping the click handler. Row ties a task to the task
 * store and the Pomodoro clock, falling back to the App's instances when none are passed in.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Tasks;
using SydaFen.Models;
using SydaFen.Views.Hub;

namespace SydaFen.Views.Schedule;

internal static class ScheduleUi
{
    /// <summary>
    /// Maps the three named categories to fixed colours and any other string, null included, to
    /// slate grey. Soft sets alpha to 108 of 255 for a translucent tint. A new brush is made on
    /// each call and frozen, which makes it read-only and shareable.
    /// </summary>
    internal static Brush CategoryBrush(string category, bool soft = false)
    {
        Color color = category switch
        {
            "工作" => Color.FromRgb(59, 130, 246),
            "生活" => Color.FromRgb(16, 185, 129),
            "学习" => Color.FromRgb(168, 85, 247),
            _ => Color.FromRgb(100, 116, 139)
        };
        if (soft) color.A = 108;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Long text is cut with an ellipsis rather than wrapped; callers that need wrapping, like
    /// Confirm, turn trimming off again.
    /// </summary>
    internal static TextBlock Text(string text, double size = 13, bool muted = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(TextBlock.ForegroundProperty, muted ? "Desktop.Muted" : "Desktop.Text");
        return block;
    }

    /// <summary>
    /// A completed task is both muted and struck through. The tooltip holds the full title, since
    /// the visible text may be trimmed.
    /// </summary>
    internal static TextBlock Title(TaskItem task, double size = 13)
    {
        var text = Text(task.Title, size, task.IsCompleted);
        text.TextDecorations = task.IsCompleted ? TextDecorations.Strikethrough : null;
        text.ToolTip = $"{task.Title}\n{task.Category} · {ScheduleQuery.TimeLabel(task)}";
        return text;
    }

    /// <summary>
    /// The template is built in code so the corners, hover, press, focus and disabled looks do not
    /// depend on the system button style.
    /// </summary>
    internal static Button Button(string text, Action click, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(11, 6, 11, 6),
            MinHeight = 32,
            MinWidth = 32,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
            Cursor = Cursors.Hand,
            FontSize = 12,
            BorderThickness = new Thickness(primary ? 0 : 1),
            FocusVisualStyle = null
        };
        button.SetResourceReference(Control.BorderBrushProperty, primary ? "Desktop.Accent" : "Desktop.Border");
        button.SetResourceReference(Control.BackgroundProperty, primary ? "Desktop.Action" : "Desktop.Card");
        button.SetResourceReference(Control.ForegroundProperty, primary ? "Desktop.OnAccent" : "Desktop.Text");

        // Every trigger below targets the border by its template name "Face", so that name and the
        // setters must stay in step.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Face");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding("VerticalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(presenter);
        template.VisualTree = border;

        // WPF applies later triggers over earlier ones for the same property, so the press (0.76)
        // and disabled (0.45) opacities win over the primary hover's 0.88.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        if (primary)
        {
            // Keep the Action fill; lighten slightly on hover (opacity change on inner Face only).
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88, "Face"));
        }
        else
        {
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Desktop.GlassHover"), "Face"));
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Desktop.GlassHoverBorder"), "Face"));
        }
        template.Triggers.Add(hover);

        // Press feedback: dim the face while the pointer is down.
        var press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        press.Setters.Add(new Setter(UIElement.OpacityProperty, 0.76, "Face"));
        template.Triggers.Add(press);

        // Placed after the hover trigger so the accent border wins over the hover border while the
        // button has keyboard focus.
        var keyboard = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        keyboard.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Desktop.Accent"), "Face"));
        keyboard.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1.5), "Face"));
        template.Triggers.Add(keyboard);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "Face"));
        template.Triggers.Add(disabled);
        button.Template = template;
        AutomationProperties.SetName(button, text);
        // Marking Click handled stops it from reaching Click handlers on ancestor elements; the
        // action itself runs inside Run.
        button.Click += (_, e) => { e.Handled = true; Run(button, click); };
        return button;
    }

    /// <summary>
    /// Any exception from the action is caught here and shown as a warning, so a failed save never
    /// crashes the UI.
    /// </summary>
    internal static void Run(FrameworkElement host, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The scope may be null when the host is not inside the hub window; a using on null is
            // allowed. It is disposed at the end of the catch, after the message box has closed.
            using var scope = (Window.GetWindow(host) as UtilityHubWindow)?.SuppressAutoHide(0);
            MessageBox.Show("操作未能保存，原有数据已保留。\n" + ex.Message, "时序日程", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal static Border Card(UIElement child, Thickness? padding = null)
    {
        var card = new Border
        {
            Child = child,
            Padding = padding ?? new Thickness(16),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        return card;
    }

    /// <summary>
    /// Opens the editor modally over the host's window. A null task or day is passed straight to
    /// the editor.
    /// </summary>
    internal static void Edit(FrameworkElement host, TaskItem? task, DateTime? day)
    {
        var hub = Window.GetWindow(host) as UtilityHubWindow;
        // Disposed only when the method returns, so the suppression covers the whole dialog and
        // the dim reset below.
        using var suppress = hub?.SuppressAutoHide(150);
        hub?.SetModalDim(true);
        try
        {
            var editor = new ScheduleEditorWindow(task, day, null) { Owner = Window.GetWindow(host) };
            editor.ShowDialog();
        }
        finally
        {
            // In finally so the dim is removed even if the editor throws while opening or closing.
            hub?.SetModalDim(false);
        }
    }

    /// <summary>App-styled confirmation dialog using the desktop theme tokens.
    /// Keyboard: Enter = 确定, Esc = 取消.</summary>
    internal static bool Confirm(FrameworkElement host, string message)
    {
        // Accepts either a window or any element inside one.
        var owner = host as Window ?? Window.GetWindow(host);
        var hub = owner as UtilityHubWindow;
        using var suppress = hub?.SuppressAutoHide(0);
        // WPF will not set Owner to a window that has not been shown, so a missing, unloaded or
        // hidden owner falls back to a plain Yes/No message box.
        if (owner is null || !owner.IsLoaded || !owner.IsVisible)
            return MessageBox.Show(message, "时序日程", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        bool confirmed = false;
        var dialog = new Window
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 340,
            MaxWidth = 420
        };
        DesktopSurfacePalette.Apply(dialog, true);

        var panelBorder = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22, 18, 22, 18),
            Margin = new Thickness(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28, ShadowDepth = 6, Direction = 270,
                Color = Colors.Black, Opacity = 0.36
            }
        };
        panelBorder.SetResourceReference(Border.BackgroundProperty, "Glass.Readable");
        panelBorder.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var stack = new StackPanel();
        var header = Text("确认操作", 15.5);
        header.FontWeight = FontWeights.SemiBold;
        header.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(header);

        var bodyText = Text(message, 13, true);
        bodyText.TextWrapping = TextWrapping.Wrap;
        bodyText.TextTrimming = TextTrimming.None;
        bodyText.LineHeight = 19;
        bodyText.Margin = new Thickness(0, 0, 0, 18);
        stack.Children.Add(bodyText);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The cancel button closes the dialog directly and relies on confirmed staying false.
        var cancel = Button("取消", () =>
        {
            confirmed = false;
            dialog.Close();
        });
        cancel.IsCancel = true;
        cancel.MinWidth = 74;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // Setting DialogResult on a window opened with ShowDialog also closes it. The method
        // returns the confirmed flag, not ShowDialog's result.
        var confirm = Button("确定", () =>
        {
            confirmed = true;
            dialog.DialogResult = true;
        }, primary: true);
        // IsDefault makes Enter trigger this button and IsCancel makes Esc cancel, which gives the
        // keyboard behaviour described above.
        confirm.IsDefault = true;
        confirm.MinWidth = 74;
        row.Children.Add(cancel);
        row.Children.Add(confirm);
        stack.Children.Add(row);

        panelBorder.Child = stack;
        dialog.Content = panelBorder;
        // Esc is also handled at the window in the preview pass, so it closes the dialog even when
        // focus is on an element that would consume the key.
        dialog.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { confirmed = false; dialog.Close(); e.Handled = true; }
        };

        hub?.SetModalDim(true);
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            hub?.SetModalDim(false);
        }
        return confirmed;
    }

    /// <summary>
    /// Example: an event in category "工作" with 25.6 focused minutes, tracked by a running clock,
    /// reads kind · category · time label · 专注 26 分钟 · ⏱ plus the remaining time. The "0" format
    /// rounds minutes, and the spent part is omitted when ActualSpent is zero.
    /// </summary>
    internal static string FormatRowMeta(TaskItem task, PomodoroService? clock)
    {
        var baseText = $"{(task.Kind == ScheduleKind.Event ? "日程" : "待办")} · {task.Category} · {ScheduleQuery.TimeLabel(task)}";
        var spent = task.ActualSpent > TimeSpan.Zero ? $" · 专注 {task.ActualSpent.TotalMinutes:0} 分钟" : "";
        var text = baseText + spent;
        // The clock suffix appears only for the task the clock is currently bound to, as running
        // or paused.
        if (clock is not null && clock.CurrentTaskId == task.Id)
            text += clock.Running ? " · ⏱ 计时中 " + PomodoroService.Format(clock.Remaining) : " · ⏸ 已暂停 " + PomodoroService.Format(clock.Remaining);
        return text;
    }

    internal static void StartFocus(FrameworkElement host, TaskItem task, PomodoroService? clock = null, bool navigate = true)
    {
        // Completed, deleted or archived tasks are ignored silently, as is the case when no clock
        // can be found.
        var engine = clock ?? (Application.Current as App)?.Pomodoro;
        if (engine is null || task.IsCompleted || task.DeletedAt is not null || task.IsArchived) return;
        // A prompt is shown only when switching away from a different task's focus phase that has
        // already used time. With a 25-minute phase and 10 minutes left it asks; with all 25 left
        // it switches without asking.
        if (engine.CurrentTaskId != task.Id && engine.Phase == PomodoroPhase.Focus && engine.Remaining < PomodoroService.DurationFor(engine.Phase)
            && !Confirm(host, "切换专注事项？当前已投入的时间会先记录，再开始新一轮。")) return;
        engine.BeginTaskFocus(task.Id, task.Title, task.EstimatedDuration);
        // Navigation happens only when the host sits in the hub window; Row passes false so a
        // click in a list starts timing without leaving it.
        if (navigate && Window.GetWindow(host) is UtilityHubWindow hub) hub.ShowFocusTask(task.Id);
    }

    /// <summary>
    /// Builds a snapshot of the task and the clock state as they are when called; labels do not
    /// refresh on their own. onActiveMeta hands the caller the active task's text block so it can
    /// update the countdown live.
    /// </summary>
    internal static FrameworkElement Row(FrameworkElement host, TaskItem task, bool compact = false,
        PomodoroService? clock = null, TaskStore? store = null, Action<TextBlock>? onActiveMeta = null)
    {
        var effectiveClock  = clock  ?? (Application.Current as App)?.Pomodoro;
        var effectiveStore  = store  ?? (Application.Current as App)?.TaskStore;
        var isActive = effectiveClock?.CurrentTaskId == task.Id;
        var running  = isActive && effectiveClock!.Running;

        // Columns: 0 holds the done box, 1 the edit area, 2 the play/pause button.
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        // Done checkbox column + card content + play/pause column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Done checkbox
        var done = new CheckBox { IsChecked = task.IsCompleted, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 10, 0), MinWidth = 22, MinHeight = 28, ToolTip = task.IsCompleted ? "恢复未完成" : "标记完成" };
        AutomationProperties.SetName(done, (task.IsCompleted ? "恢复" : "完成") + "：" + task.Title);
        // After the toggle, which Run guards, the box is reset from the stored task, so it matches
        // the store even when the toggle failed.
        done.Click += (_, e) =>
        {
            e.Handled = true;
            if (effectiveStore is null) return;
            Run(host, () => effectiveStore.ToggleComplete(task.Id));
            done.IsChecked = effectiveStore.GetById(task.Id)?.IsCompleted;
        };
        grid.Children.Add(done);

        var content = new StackPanel();
        var headerPanel = new DockPanel();
        var categoryBar = new Border { Width = 3, CornerRadius = new CornerRadius(1.5),
            Background = CategoryBrush(task.Category), Margin = new Thickness(0, 3, 6, 3) };
        // The DockPanel docks the bar to the left by default, and the title, as its last child,
        // fills the rest.
        headerPanel.Children.Add(categoryBar);
        headerPanel.Children.Add(Title(task, compact ? 12 : 14));
        content.Children.Add(headerPanel);

        if (!compact)
        {
            var meta = Text(FormatRowMeta(task, effectiveClock), 11, true);
            if (isActive)
            {
                meta.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Accent");
                onActiveMeta?.Invoke(meta);
            }
            content.Children.Add(meta);
        }
        else if (isActive && effectiveClock is not null)
        {
            // Compact rows don't fit the full meta line; show the live
            // countdown alone, accent-tinted.
            var liveBadge = Text(running
                ? "⏱ " + PomodoroService.Format(effectiveClock.Remaining)
                : "⏸ " + PomodoroService.Format(effectiveClock.Remaining),
                10.5, muted: false);
            liveBadge.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Accent");
            onActiveMeta?.Invoke(liveBadge);
            content.Children.Add(liveBadge);
        }

        // The button is created with empty text and then given the stacked content. Its automation
        // name is replaced below, because Button would otherwise name it after the empty string.
        var editButton = Button("", () => Edit(host, task, null));
        editButton.Content = content;
        editButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The local Transparent value overrides Button's card resource reference, so the row shows
        // through, while the template's hover setter still tints the face.
        editButton.Background = System.Windows.Media.Brushes.Transparent;
        AutomationProperties.SetName(editButton, "编辑 " + task.Title);
        Grid.SetColumn(editButton, 1);
        grid.Children.Add(editButton);

        // Completed tasks get no play/pause column.
        if (!task.IsCompleted)
        {
            var playPause = Button(running ? "⏸" : "▶", () =>
            {
                if (effectiveClock is null) return;
                if (effectiveClock.CurrentTaskId == task.Id)
                {
                    // For the current task, a running clock or an unfinished allocation only
                    // pauses or resumes. Once a paused task's allocation is used up, a new focus
                    // round starts.
                    if (effectiveClock.Running || !effectiveClock.AllocationCompleted) effectiveClock.ToggleRunning();
                    else StartFocus(host, task, effectiveClock, false);
                }
                else StartFocus(host, task, effectiveClock, false);
            }, primary: isActive);
            // The label and tooltip are fixed when the row is built. A running clock shows pause,
            // the active paused task shows resume, and any other task shows start.
            playPause.ToolTip = running
                ? "暂停计时（同步momi小岛）"
                : isActive
                    ? "继续专注计时（同步momi小岛）"
                    : "开始专注计时（联动momi小岛）";
            AutomationProperties.SetName(playPause, (running ? "暂停专注 " : "开始专注 ") + task.Title);
            Grid.SetColumn(playPause, 2);
            grid.Children.Add(playPause);
        }

        return grid;
    }
}
