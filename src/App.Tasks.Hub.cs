using SydaFen.Services.Tasks;

namespace SydaFen;

/// <summary>[tasks] What reaches the workbench and the island: schedule reminders, OpenSchedule, health notices.</summary>
public partial class App
{
    private ScheduleReminderService? _scheduleReminders;

    partial void StartScheduleReminders()
    {
        _scheduleReminders = new ScheduleReminderService(TaskStore);
        OnExit(_scheduleReminders.Dispose);
    }

    partial void WireHealthNotices()
    {
        HealthReminders.ReminderDue += (symbol, title, body) => NotifyIsland(symbol, title, body, 4200);
    }

    /// <summary>Opens the workbench on the schedule, with the given day selected.</summary>
    public void OpenSchedule(DateTime day)
    {
        OpenUtilityHub("shixu");
        TopBar?.UtilityHub?.ShowSchedule(day);
    }
}
