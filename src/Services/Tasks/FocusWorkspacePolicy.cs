/*
 * Holds the rules behind the focus workspace's views. It filters, orders and dates task records,
 * finds free time slots, turns a period and an anchor date into a date range, and sums focus
 * minutes from session records. The range methods use half-open ranges: ResolveTaskRange gives the
 * exclusive end that OverlapsRange, CompletedInRange, QueueForRange, AgendaForRange and
 * PeriodFocusMinutes test against. Task dates come from ScheduleQuery.DateOf, and TaskDate falls
 * back to completion or creation dates when a task has no planned or due date.
 */
namespace SydaFen.Services.Tasks;

internal static class FocusWorkspacePolicy
{
    internal static bool IsActive(SydaFen.Models.TaskItem t)
        => t != null && !t.IsCompleted && !t.IsArchived && !t.DeletedAt.HasValue;

    /// <summary>
    /// Returns active, timed tasks whose planned span overlaps [start, end). The overlap test is
    /// half-open, so a task ending exactly at start does not conflict. All-day tasks and tasks
    /// without both PlannedStart and PlannedEnd are never conflicts. When ignore is null, no task
    /// is excluded by id.
    /// </summary>
    internal static IReadOnlyList<SydaFen.Models.TaskItem> Conflicts(
        IEnumerable<SydaFen.Models.TaskItem> tasks,
        DateTime start,
        DateTime end,
        Guid? ignore = null)
        => tasks.Where(t => IsActive(t)
            && t.Id != ignore
            && !t.AllDay
            && t.PlannedStart is { } a
            && t.PlannedEnd is { } b
            && a < end
            && b > start)
        .ToArray();

    /// <summary>
    /// Finds the first free slot of the given length from now until midnight, on 5-minute steps. It
    /// returns null when length is outside 1 minute to 4 hours, or when no slot fits before
    /// midnight.
    /// </summary>
    internal static (DateTime Start, DateTime End)? FindSlot(
        IEnumerable<SydaFen.Models.TaskItem> source,
        DateTime now,
        TimeSpan length,
        Guid? ignore = null)
    {
        if (length < TimeSpan.FromMinutes(1) || length > TimeSpan.FromHours(4))
            return null;
        var tasks = source.ToArray();
        // Seconds are dropped and the cursor is pushed up one minute, so the slot never starts in
        // the past. For example, 9:07:30 becomes 9:08, and the next step rounds it up to 9:10.
        var cursor = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        if (cursor < now)
            cursor = cursor.AddMinutes(1);
        // Rounds the minute up to a multiple of 5. For minute 8 this adds (5 - 3) % 5 = 2; for
        // minute 10 it adds 0.
        cursor = cursor.AddMinutes((5 - (cursor.Minute % 5)) % 5);
        var limit = now.Date.AddDays(1);
        while (cursor + length <= limit)
        {
            var conflicts = Conflicts(tasks, cursor, cursor + length, ignore);
            if (conflicts.Count == 0)
                return (cursor, cursor + length);
            // Jumps past the latest-ending conflict. Every conflict ends after the cursor, so each
            // pass moves forward and the loop ends.
            cursor = conflicts.Max(t => t.PlannedEnd!.Value);
            cursor = cursor.AddMinutes((5 - (cursor.Minute % 5)) % 5);
        }
        return null;
    }

    /// <summary>
    /// filter 0 keeps open tasks that are undated, on today, or overdue by due date. Filter 2 keeps
    /// completed tasks. Any other value keeps every open task. Overdue tasks sort first, then by
    /// priority, then by planned start or due date (undated last), then by creation time.
    /// </summary>
    internal static IReadOnlyList<SydaFen.Models.TaskItem> Queue(
        IEnumerable<SydaFen.Models.TaskItem> tasks,
        DateTime today,
        int filter,
        string search)
        => tasks
            .Where(t => t.DeletedAt == null
                && !t.IsArchived
                && t.Kind == SydaFen.Models.ScheduleKind.Task
                && (filter == 2 ? t.IsCompleted : !t.IsCompleted)
                && (filter != 0 || ScheduleQuery.DateOf(t) is null || ScheduleQuery.OnDate(t, today) || (t.DueDate?.Date is { } day && day < today.Date))
                && (search.Length == 0 || t.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || t.Tags.Any(tag => tag.Contains(search, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(t => t.DueDate?.Date is { } day && day < today.Date ? 0 : 1)
            .ThenBy(t => t.Priority)
            .ThenBy(t => t.PlannedStart ?? t.DueDate ?? DateTime.MaxValue)
            .ThenBy(t => t.CreatedAt)
            .ToArray();

    /// <summary>
    /// Lists today's active tasks with all-day ones first, then by planned start.
    /// </summary>
    internal static IReadOnlyList<SydaFen.Models.TaskItem> Agenda(IEnumerable<SydaFen.Models.TaskItem> tasks, DateTime today)
        => tasks.Where(t => IsActive(t) && ScheduleQuery.OnDate(t, today))
            .OrderBy(t => t.AllDay ? 0 : 1)
            .ThenBy(t => t.PlannedStart)
            .ToArray();

    internal static double TodayMinutes(
        IEnumerable<SydaFen.Models.PomodoroSessionRecord> records,
        DateTime today)
        => PeriodFocusMinutes(records, today.Date, today.Date.AddDays(1));

    private static readonly string[] WeekDayNames =
        ["周日", "周一", "周二", "周三", "周四", "周五", "周六"];

    /// <summary>
    /// Gives the half-open [Start, End) range for the period that holds anchorDate. It also gives a
    /// display label and whether that range contains today.
    /// </summary>
    internal static (DateTime Start, DateTime End, string Label, bool IsCurrent) ResolveTaskRange(
        FocusTaskPeriod period, DateTime anchorDate, DateTime today)
    {
        var a = anchorDate.Date;
        var t = today.Date;
        switch (period)
        {
            case FocusTaskPeriod.Week:
                // Maps Monday to 0 and Sunday to 6, so weeks start on Monday. For a Wednesday
                // anchor, diff is 2 and the range runs from Monday to the next Monday. The label
                // shows the end minus one day, which is Sunday.
                var diff = ((int)a.DayOfWeek + 6) % 7;
                var start = a.AddDays(-diff);
                var end = start.AddDays(7);
                var todayStart = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));
                var isCurrent = start == todayStart;
                var label = isCurrent
                    ? $"{start:MM/dd} – {end.AddDays(-1):MM/dd} · 本周"
                    : $"{start:yyyy/MM/dd} – {end.AddDays(-1):MM/dd}";
                return (start, end, label, isCurrent);
            case FocusTaskPeriod.Month:
                var monthStart = new DateTime(a.Year, a.Month, 1);
                var monthEnd = monthStart.AddMonths(1);
                var isCurrentMonth = a.Year == t.Year && a.Month == t.Month;
                var monthLabel = isCurrentMonth
                    ? $"{monthStart:yyyy年MM月} · 本月"
                    : monthStart.ToString("yyyy年MM月");
                return (monthStart, monthEnd, monthLabel, isCurrentMonth);
            default:
                var dayStart = a;
                var dayEnd = dayStart.AddDays(1);
                var isCurrentDay = dayStart == t;
                var dayName = WeekDayNames[(int)dayStart.DayOfWeek];
                var dayLabel = isCurrentDay
                    ? $"今天 · {dayStart:MM月dd日} {dayName}"
                    : $"{dayStart:yyyy年MM月dd日} {dayName}";
                return (dayStart, dayEnd, dayLabel, isCurrentDay);
        }
    }

    /// <summary>
    /// Moves the anchor by delta days, weeks or months. AddMonths clamps to the last valid day, so
    /// January 31 plus one month lands at the end of February.
    /// </summary>
    internal static DateTime StepTaskAnchor(FocusTaskPeriod period, DateTime anchorDate, int delta)
        => period switch
        {
            FocusTaskPeriod.Week => anchorDate.Date.AddDays(delta * 7),
            FocusTaskPeriod.Month => anchorDate.Date.AddMonths(delta),
            _ => anchorDate.Date.AddDays(delta),
        };

    /// <summary>
    /// A planned or due date is used as it is. Completion and creation times are converted with
    /// ToLocalTime before the date is taken.
    /// </summary>
    internal static DateTime TaskDate(SydaFen.Models.TaskItem task)
    {
        if (ScheduleQuery.DateOf(task) is { } planned)
            return planned.Date;
        if (task.IsCompleted && task.CompletedAt is { } completed)
            return completed.ToLocalTime().Date;
        return task.CreatedAt.ToLocalTime().Date;
    }

    /// <summary>
    /// Treats the task's date span as inclusive at both ends and the range end as exclusive. A
    /// PlannedEnd earlier than the start is treated as a single-day task.
    /// </summary>
    internal static bool OverlapsRange(SydaFen.Models.TaskItem task, DateTime rangeStart, DateTime rangeEnd)
    {
        if (ScheduleQuery.DateOf(task) is { } planned)
        {
            var start = planned.Date;
            var end = (task.PlannedEnd ?? planned).Date;
            if (end < start)
                end = start;
            return start < rangeEnd && end >= rangeStart;
        }
        // 无计划日期：用创建/完成日判定，避免恒命中旧范围
        var d = TaskDate(task);
        return d >= rangeStart && d < rangeEnd;
    }

    internal static bool CompletedInRange(SydaFen.Models.TaskItem task, DateTime rangeStart, DateTime rangeEnd)
    {
        if (!task.IsCompleted || task.CompletedAt is null)
            return false;
        var d = task.CompletedAt.Value.ToLocalTime().Date;
        return d >= rangeStart && d < rangeEnd;
    }

    internal static IReadOnlyList<SydaFen.Models.TaskItem> QueueForRange(
        IEnumerable<SydaFen.Models.TaskItem> tasks,
        FocusTaskPeriod period,
        DateTime anchorDate,
        int statusFilter,
        string search)
    {
        // Only the range bounds are needed, so the anchor also stands in for today and the label
        // is discarded.
        var (start, end, _, _) = ResolveTaskRange(period, anchorDate, anchorDate);
        var q = search ?? string.Empty;
        return tasks
            .Where(t => t.DeletedAt == null
                && !t.IsArchived
                && t.Kind == SydaFen.Models.ScheduleKind.Task
                && (statusFilter switch
                {
                    0 => !t.IsCompleted && OverlapsRange(t, start, end),
                    2 => t.IsCompleted && (OverlapsRange(t, start, end) || CompletedInRange(t, start, end)),
                    _ => OverlapsRange(t, start, end) || (t.IsCompleted && CompletedInRange(t, start, end)),
                })
                && (q.Length == 0 || t.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || t.Tags.Any(tag => tag.Contains(q, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(t => t.IsCompleted ? 1 : 0)
            .ThenBy(t => t.Priority)
            .ThenBy(t => t.PlannedStart ?? t.DueDate ?? DateTime.MaxValue)
            .ThenBy(t => t.CreatedAt)
            .ToArray();
    }

    /// <summary>
    /// Filters the already sorted queue by priority, so the queue's order is kept.
    /// </summary>
    internal static IReadOnlyList<SydaFen.Models.TaskItem> QuadrantForRange(
        IEnumerable<SydaFen.Models.TaskItem> tasks,
        SydaFen.Models.TaskPriority priority,
        FocusTaskPeriod period,
        DateTime anchorDate,
        int statusFilter,
        string search)
        => QueueForRange(tasks, period, anchorDate, statusFilter, search)
            .Where(t => t.Priority == priority)
            .ToArray();

    /// <summary>
    /// Only dated tasks appear. They are grouped by day, with all-day items first and timed items
    /// by start, and items without a start go last.
    /// </summary>
    internal static IReadOnlyList<SydaFen.Models.TaskItem> AgendaForRange(
        IEnumerable<SydaFen.Models.TaskItem> tasks,
        FocusTaskPeriod period,
        DateTime anchorDate)
    {
        var (start, end, _, _) = ResolveTaskRange(period, anchorDate, anchorDate);
        return tasks.Where(t => IsActive(t) && ScheduleQuery.DateOf(t) is not null && OverlapsRange(t, start, end))
            .OrderBy(t => ScheduleQuery.DateOf(t)!.Value.Date)
            .ThenBy(t => t.AllDay ? 0 : 1)
            .ThenBy(t => t.PlannedStart ?? DateTime.MaxValue)
            .ToArray();
    }

    /// <summary>
    /// Each session is clipped to the range and then capped at its recorded Duration. For example,
    /// a 9:50–10:20 session with a 25-minute Duration, measured from 10:00, gives min(25, 20) = 20.
    /// Sessions with no overlap, or whose end is not after their start, add 0.
    /// </summary>
    internal static double PeriodFocusMinutes(
        IEnumerable<SydaFen.Models.PomodoroSessionRecord> records,
        DateTime rangeStart,
        DateTime rangeEnd)
        => records.Sum(r =>
        {
            var start = r.StartTime > rangeStart ? r.StartTime : rangeStart;
            var end = r.EndTime < rangeEnd ? r.EndTime : rangeEnd;
            if (end <= start || r.EndTime <= r.StartTime)
                return 0;
            return Math.Min(r.Duration.TotalMinutes, (end - start).TotalMinutes);
        });
}
