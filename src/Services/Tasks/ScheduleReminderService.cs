/*
 * Polls the task store on a 30-second background dispatcher timer and shows one topmost,
 * non-activating reminder window for the earliest due task, then marks that task reminded. A tick
 * is skipped while a reminder window is open, when the store is read-only, or after disposal. The
 * constructor also runs one check right away. The window's buttons open the schedule at the task's
 * date, snooze it for ten minutes, or just close. Closing clears the open-window field so a later
 * tick can show the next reminder.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using SydaFen.Views.Schedule;

namespace SydaFen.Services.Tasks;

public sealed class ScheduleReminderService : IDisposable
{
    private readonly TaskStore _store;
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(30)
    };
    private Window? _toast;
    private bool _disposed;

    public ScheduleReminderService(TaskStore store)
    {
        _store = store;
        _timer.Tick += OnTick;
        _timer.Start();
        // Checks once now, so a reminder that is already due does not wait for the first 30-second
        // tick.
        OnTick(null, EventArgs.Empty);
    }

    public static bool IsDue(SydaFen.Models.TaskItem t, DateTime now) => ScheduleQuery.IsReminderDue(t, now);

    private void OnTick(object? sender, EventArgs e)
    {
        if (_disposed || _toast is not null || _store.IsReadOnly) return;
        // When several tasks are due, the one with the earliest ReminderAt is shown, and the rest
        // wait for ticks after this window closes.
        var task = _store.GetAll().Where(t => IsDue(t, DateTime.Now)).OrderBy(t => t.ReminderAt).FirstOrDefault();
        if (task is null) return;
        try
        {
            var panel = new StackPanel { Margin = new Thickness(20) };
            var w = new Window
            {
                Title = "时序日程提醒",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Content = panel,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            DesktopSurfacePalette.Apply(w, true);
            w.SetResourceReference(Control.BackgroundProperty, "Desktop.Surface");
            panel.Children.Add(ScheduleUi.Text("该留点时间给这件事了", 12, true));
            var title = ScheduleUi.Text(task.Title, 18, false);
            title.TextWrapping = TextWrapping.Wrap;
            title.Margin = new Thickness(0, 10, 0, 12);
            panel.Children.Add(title);
            panel.Children.Add(ScheduleUi.Button("打开事项", () =>
            {
                // Falls back to today when the task has no date.
                App.CurrentApp.OpenSchedule(ScheduleQuery.DateOf(task) ?? DateTime.Today);
                w.Close();
            }, true));
            panel.Children.Add(ScheduleUi.Button("10 分钟后提醒", () =>
            {
                // 重新读一份最新数据再写，避免覆盖用户改掉的其他字段
                var fresh = _store.GetById(task.Id);
                if (fresh is not null)
                {
                    _store.Update(fresh with
                    {
                        ReminderAt = DateTime.Now.AddMinutes(10),
                        ReminderDeliveredAt = null
                    });
                }
                w.Close();
            }, false));
            panel.Children.Add(ScheduleUi.Button("知道了", w.Close, false));
            _toast = w;
            w.Closed += (_, _) => _toast = null;
            // The 360-wide window sits 20 px in from the work area's right edge, but never left of
            // its left edge.
            w.Left = Math.Max(SystemParameters.WorkArea.Left,
                              SystemParameters.WorkArea.Right - 380);
            w.Top = SystemParameters.WorkArea.Top + 24;
            w.Show();
            // Marked only after Show returns, so if anything above throws, the catch closes any
            // window and the task stays unmarked.
            _store.MarkReminded(task.Id, DateTime.Now);
        }
        catch (Exception ex)
        {
            _toast?.Close();
            _toast = null;
            App.Log("时序提醒失败: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _toast?.Close();
    }
}
