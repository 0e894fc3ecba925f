/*
 * Answers date questions about tasks. It covers due reminders, which days a task spans, the
 * ordering for a day's list, the Monday-based start of a month grid, and a short time label. A
 * task's date is its planned start, falling back to its due date.
 */
using SydaFen.Models;

namespace SydaFen.Services.Tasks;

public static class ScheduleQuery
{
    public static bool IsReminderDue(TaskItem t, DateTime now) => t.DeletedAt == null
        && !t.IsArchived
        && !t.IsCompleted
        && t.ReminderAt is { } at && at <= now
        && t.ReminderDeliveredAt == null;

    public static DateTime? DateOf(TaskItem task) => task.PlannedStart ?? task.DueDate;
    /// <summary>
    /// The span runs from the task's date to its PlannedEnd, with both days included. An undated
    /// task is on no day.
    /// </summary>
    public static bool OnDate(TaskItem task, DateTime day)
    {
        var start = DateOf(task);
        if (start is null) return false;
        var end = task.PlannedEnd ?? start.Value;
        return day.Date >= start.Value.Date && day.Date <= end.Date;
    }
    /// <summary>
    /// Open items sort before completed ones, and all-day items sort before timed ones; both rely
    /// on false sorting before true.
    /// </summary>
    public static IReadOnlyList<TaskItem> ForDay(IEnumerable<TaskItem> tasks, DateTime day) =>
        tasks.Where(t => t.DeletedAt == null && !t.IsArchived && OnDate(t, day))
            .OrderBy(t => t.IsCompleted)
            .ThenBy(t => !t.AllDay)
            .ThenBy(t => t.PlannedStart ?? t.DueDate)
            .ThenBy(t => t.Priority)
            .ToList();
    /// <summary>
    /// Returns the Monday on or before the first of the month, so the grid always starts on a
    /// Monday.
    /// </summary>
    public static DateTime MonthGridStart(DateTime month)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        return first.AddDays(-((int)first.DayOfWeek + 6) % 7);
    }
    public static string TimeLabel(TaskItem t)
    {
        if (t.PlannedStart is not { } start) return "未安排";
        return t.AllDay ? "全天" : t.PlannedEnd is { } end ? $"{start:HH:mm}–{end:HH:mm}" : start.ToString("HH:mm");
    }
}
