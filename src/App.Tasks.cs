using SydaFen.Services;
using SydaFen.Services.Tasks;

namespace SydaFen;

/// <summary>
/// [tasks] Schedule and to-dos, focus records and health reminders. The pomodoro clock joins
/// through App.Tasks.Pomodoro.cs and the schedule reminders through App.Tasks.Hub.cs.
/// </summary>
public partial class App
{
    public TaskStore TaskStore { get; private set; } = null!;
    public TimeAuditService TimeAudit { get; private set; } = null!;
    public HealthReminderService HealthReminders { get; private set; } = null!;

    partial void StartTaskServices()
    {
        TaskStore = new TaskStore();
        TimeAudit = new TimeAuditService();
        StartPomodoro();
        StartScheduleReminders();
    }

    partial void StartHealthReminders()
    {
        HealthReminders = new HealthReminderService();
        WireHealthNotices();
        HealthReminders.Start();
        OnExit(HealthReminders.Dispose);
    }

    partial void StartPomodoro();
    partial void StartScheduleReminders();
    partial void WireHealthNotices();
}
