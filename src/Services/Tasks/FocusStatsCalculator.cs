/*
 * Computes Pomodoro focus statistics from session records: a headline overview, a per-topic
 * breakdown over a chosen date window, and minutes per hour of day across a month. ResolveRange
 * turns a mode and anchor date into a half-open [start, end) window and a title, which
 * CalculateDistribution consumes; StepAnchor moves that anchor by one unit of the mode.
 * ComputeOverview and CalculateDistribution share ClipTicks, which trims a session to a window and
 * caps the result at the session's recorded Duration. All methods are static and keep no state;
 * only ComputeOverview reads the wall clock.
 */
namespace SydaFen.Services.Tasks;

/// <summary>专注业务计算：纯领域逻辑，与 UI、持久化解耦。</summary>
internal static class FocusStatsCalculator
{
    /// <summary>
    /// With more than ten topics, the nine largest are kept and the rest merge into one "其他" slice,
    /// so the pie never exceeds ten slices.
    /// </summary>
    private const int MaxPieSlices = 9;

    /// <summary>将时长格式化为「X小时Y分」或「Y分钟」，不足 1 分钟按 1 分钟计。</summary>
    internal static (int Hours, int Minutes, string Formatted) FormatDurationParts(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
            return (0, 0, "0分钟");

        // Math.Round defaults to banker's rounding (2.5 becomes 2); 20 seconds rounds to 0 and is
        // lifted to 1, and 150.4 minutes gives 150, i.e. (2, 30, "2小时30分").
        var totalMinutes = Math.Max(1, (int)Math.Round(duration.TotalMinutes));
        var hours = totalMinutes / 60;
        var mins = totalMinutes % 60;
        var text = hours > 0 ? $"{hours}小时{mins}分" : $"{mins}分钟";
        return (hours, mins, text);
    }

    internal static FocusOverviewStats ComputeOverview(
        IEnumerable<Models.PomodoroSessionRecord> sessions,
        IEnumerable<DateTime> abandonedTimestamps,
        DateTime today,
        TimeSpan pendingFocus = default)
    {
        var dayStart = today.Date;
        var dayEnd = dayStart.AddDays(1);

        int count = 0;
        long totalTicks = 0;
        int activeDays = 0;
        long todayTicks = 0;
        var daySet = new HashSet<DateOnly>();

        foreach (var s in sessions)
        {
            // Records with a reversed span or non-positive Duration are ignored by every
            // statistic.
            if (s.EndTime <= s.StartTime || s.Duration <= TimeSpan.Zero)
                continue;
            count++;
            totalTicks += s.Duration.Ticks;
            // Days are keyed by start date, so a session crossing midnight counts toward its start
            // day only.
            daySet.Add(DateOnly.FromDateTime(s.StartTime));

            // activeDays grows once per session that overlaps today, so it counts today's
            // sessions; a session from 23:30 to 00:30 adds 30 minutes to today.
            var clip = ClipTicks(s, dayStart, dayEnd);
            if (clip > 0)
            {
                activeDays++;
                todayTicks += clip;
            }
        }

        // 计时中的本段专注尚未落库，叠加到仪表盘展示层（不写入历史）
        if (pendingFocus > TimeSpan.Zero)
        {
            var pendingTicks = pendingFocus.Ticks;
            totalTicks += pendingTicks;
            // Pending time counted for today is capped at the time elapsed since midnight by the
            // wall clock: 40 pending minutes at 00:15 add 15 to today but all 40 to the total;
            // count is not incremented.
            var elapsedToday = Math.Max(0L, (DateTime.Now - dayStart).Ticks);
            todayTicks += Math.Min(pendingTicks, elapsedToday);
            daySet.Add(DateOnly.FromDateTime(dayStart));
        }

        var total = TimeSpan.FromTicks(totalTicks);
        var today_dur = TimeSpan.FromTicks(todayTicks);
        // The average divides by distinct start days, at least 1: 300 minutes over 3 days gives
        // 100 minutes.
        var daysDenom = Math.Max(1, daySet.Count);
        var avg = totalTicks > 0 ? TimeSpan.FromTicks(totalTicks / daysDenom) : TimeSpan.Zero;
        var abandonedToday = abandonedTimestamps.Count(t => t.Date == dayStart);

        return new FocusOverviewStats(count, total, avg, activeDays, today_dur, abandonedToday);
    }

    /// <summary>根据模式解析时间范围 [start, end) 与展示标题。</summary>
    internal static (DateTime start, DateTime end, string title) ResolveRange(
        FocusRangeMode mode,
        DateTime anchorDate,
        DateTime? customStart = null,
        DateTime? customEnd = null)
    {
        var anchor = anchorDate.Date;
        switch (mode)
        {
            case FocusRangeMode.Week:
            {
                // DayOfWeek has Sunday = 0, so this maps Monday to 0 and Sunday to 6; a Sunday
                // anchor steps back 6 days to its Monday.
                var diffToMon = ((int)anchor.DayOfWeek + 6) % 7;
                var mon = anchor.AddDays(-diffToMon);
                var nextMon = mon.AddDays(7);
                // The title shows the inclusive last day, Sunday, while the returned end is the
                // exclusive next Monday.
                var title = $"{mon:yyyy-MM-dd} ~ {nextMon.AddDays(-1):MM-dd}";
                return (mon, nextMon, title);
            }
            case FocusRangeMode.Month:
            {
                var first = new DateTime(anchor.Year, anchor.Month, 1);
                var nextFirst = first.AddMonths(1);
                return (first, nextFirst, first.ToString("yyyy-MM"));
            }
            case FocusRangeMode.Custom:
            {
                // Without custom bounds the range is the seven days ending on the anchor; reversed
                // bounds are swapped, and the inclusive end gains a day, so 03-01..03-05 yields
                // end 03-06.
                var start = (customStart ?? anchor.AddDays(-6)).Date;
                var end = (customEnd ?? anchor).Date;
                if (end < start)
                    (start, end) = (end, start);
                return (start, end.AddDays(1), $"{start:yyyy-MM-dd} ~ {end:yyyy-MM-dd}");
            }
            // Any mode other than Week, Month or Custom is treated as a single day.
            default: // Day
            {
                return (anchor, anchor.AddDays(1), anchor.ToString("yyyy-MM-dd"));
            }
        }
    }

    internal static DateTime StepAnchor(FocusRangeMode mode, DateTime anchorDate, int delta)
    {
        // Custom and Day both step by days; AddMonths clamps, so January 31 plus one month lands
        // on February's last day.
        return mode switch
        {
            FocusRangeMode.Week => anchorDate.Date.AddDays(delta * 7),
            FocusRangeMode.Month => anchorDate.Date.AddMonths(delta),
            _ => anchorDate.Date.AddDays(delta),
        };
    }

    internal static FocusDistributionResult CalculateDistribution(
        IEnumerable<Models.PomodoroSessionRecord> sessions,
        FocusRangeMode mode,
        DateTime anchorDate,
        DateTime? customStart = null,
        DateTime? customEnd = null)
    {
        var (start, end, title) = ResolveRange(mode, anchorDate, customStart, customEnd);
        // Topics match case-insensitively, and the stored key keeps the spelling first seen; blank
        // topics group under "自由专注".
        var byTopic = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long totalTicks = 0;
        int n = 0;

        foreach (var s in sessions)
        {
            var clip = ClipTicks(s, start, end);
            if (clip <= 0) continue;
            // n counts sessions that overlap the window, however little of each falls inside it.
            n++;
            totalTicks += clip;
            var key = string.IsNullOrWhiteSpace(s.Topic) ? "自由专注" : s.Topic.Trim();
            byTopic[key] = byTopic.GetValueOrDefault(key) + clip;
        }

        if (totalTicks <= 0)
            return new FocusDistributionResult(start, end, title, TimeSpan.Zero, 0, Array.Empty<FocusTopicSlice>());

        // Ties in time are ordered by name, so equal topics always appear in the same order.
        var ordered = byTopic.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var slices = new List<(string name, long ticks)>();
        if (ordered.Count <= 10)
        {
            foreach (var kv in ordered)
                slices.Add((kv.Key, kv.Value));
        }
        else
        {
            for (int i = 0; i < MaxPieSlices; i++)
                slices.Add((ordered[i].Key, ordered[i].Value));
            var others = ordered.Skip(MaxPieSlices).Sum(kv => kv.Value);
            if (others > 0)
                slices.Add(("其他", others));
        }

        var results = new List<FocusTopicSlice>(slices.Count);
        for (int i = 0; i < slices.Count; i++)
        {
            var (name, ticks) = slices[i];
            // Each percentage is rounded on its own, so the total can drift from 100: three equal
            // slices give 33.3 each, 99.9 in all.
            var pct = Math.Round((double)ticks / totalTicks * 100, 1);
            results.Add(new FocusTopicSlice(name, TimeSpan.FromTicks(ticks), pct, i));
        }

        return new FocusDistributionResult(start, end, title, TimeSpan.FromTicks(totalTicks), n, results);
    }

    internal static IReadOnlyList<Models.PomodoroSessionRecord> FilterSessionsInRange(
        IEnumerable<Models.PomodoroSessionRecord> sessions,
        DateTime rangeStart,
        DateTime rangeEnd)
    {
        // Keeps any session overlapping the window, unclipped, newest end first.
        return sessions
            .Where(s => s.EndTime > rangeStart && s.StartTime < rangeEnd && s.Duration > TimeSpan.Zero)
            .OrderByDescending(s => s.EndTime)
            .ToList();
    }

    internal static FocusHourlyResult CalculateHourlyDistribution(
        IEnumerable<Models.PomodoroSessionRecord> sessions,
        DateTime monthAnchor)
    {
        var monthStart = new DateTime(monthAnchor.Year, monthAnchor.Month, 1);
        var monthEnd = monthStart.AddMonths(1);

        var byHour = new double[24];
        foreach (var s in sessions)
        {
            if (s.EndTime <= s.StartTime || s.Duration <= TimeSpan.Zero)
                continue;

            var clipStart = s.StartTime > monthStart ? s.StartTime : monthStart;
            var clipEnd = s.EndTime < monthEnd ? s.EndTime : monthEnd;
            if (clipEnd <= clipStart)
                continue;

            var totalDurationMin = s.Duration.TotalMinutes;
            double accumulatedMin = 0;
            var cursor = clipStart;
            // Walks the clipped span hour by hour, stopping once Duration is used up: 10:40–12:10
            // with a 60-minute Duration puts 20 minutes in hour 10, 40 in hour 11 and none in hour
            // 12.
            while (cursor < clipEnd && accumulatedMin < totalDurationMin)
            {
                var hourEnd = new DateTime(cursor.Year, cursor.Month, cursor.Day, cursor.Hour, 0, 0).AddHours(1);
                var segmentEnd = clipEnd < hourEnd ? clipEnd : hourEnd;
                var rawMinutes = (segmentEnd - cursor).TotalMinutes;
                var remaining = totalDurationMin - accumulatedMin;
                var minutes = Math.Min(remaining, rawMinutes);
                if (minutes > 0)
                {
                    // Buckets are by hour of day, so the same hour on every day of the month adds
                    // into one value.
                    byHour[cursor.Hour] += minutes;
                    accumulatedMin += minutes;
                }

                cursor = segmentEnd;
            }
        }

        var maxVal = byHour.Max();
        var (axisMax, axisStep) = ComputeNiceYAxis(maxVal);
        return new FocusHourlyResult(monthStart, monthStart.ToString("yyyy-MM"), byHour, maxVal, axisMax, axisStep);
    }

    private static (int max, int step) ComputeNiceYAxis(double maxMinutes)
    {
        // Fixed steps cover up to five hours; beyond that base50 is max/150 rounded up to a
        // multiple of 50: 400 minutes gives base 150 and an axis of 450 with step 150.
        if (maxMinutes <= 25) return (30, 10);
        if (maxMinutes <= 60) return (60, 20);
        if (maxMinutes <= 120) return (120, 40);
        if (maxMinutes <= 180) return (180, 60);
        if (maxMinutes <= 300) return (300, 100);
        int base50 = (int)(Math.Ceiling(maxMinutes / 3.0 / 50)) * 50;
        return (base50 * 3, base50);
    }

    private static long ClipTicks(Models.PomodoroSessionRecord s, DateTime rangeStart, DateTime rangeEnd)
    {
        if (s.EndTime <= s.StartTime || s.Duration <= TimeSpan.Zero)
            return 0;
        var start = s.StartTime > rangeStart ? s.StartTime : rangeStart;
        var end = s.EndTime < rangeEnd ? s.EndTime : rangeEnd;
        if (end <= start)
            return 0;
        var overlap = (end - start).Ticks;
        // Capping by Duration keeps a session from counting more than it recorded: 10:00–11:00
        // with Duration 40 minutes yields 40 for the whole window and 30 for a window starting at
        // 10:30.
        return Math.Min(s.Duration.Ticks, overlap);
    }
}
