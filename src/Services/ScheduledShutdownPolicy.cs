/*
 * Holds the time arithmetic and text for scheduled shutdown or sleep, with no system calls.
 * Callers clamp durations, normalize hour and minute, resolve the next local occurrence of a clock
 * time, then format the countdown, the target label or a full summary sentence from those results.
 */
using System;

namespace SydaFen.Services;

/// <summary>
/// 「定时关机」面板的纯逻辑部分：把钟点→下一次落点时间、倒计时格式化、
/// 提前警告的阈值都抽出来。
/// </summary>
public static class ScheduledShutdownPolicy
{
    public static readonly TimeSpan WarningLeadTime = TimeSpan.FromSeconds(60);
    public const int MinMinutes = 1;

    /// <summary>时长上限（分钟）：24 小时。</summary>
    public const int MaxMinutes = 1440;

    /// <summary>时长兜底（1 分钟～24 小时）。</summary>
    public static int ClampMinutes(int minutes) => Math.Clamp(minutes, MinMinutes, MaxMinutes);

    /// <summary>钟头折成 0–23 整数，允许负数/大数便于调用方偷懒传值。</summary>
    public static int NormalizeHour(int hour) => ((hour % 24) + 24) % 24;

    /// <summary>
    /// Works like NormalizeHour, modulo 60: -5 becomes 55 and 75 becomes 15.
    /// </summary>
    public static int NormalizeMinute(int minute) => ((minute % 60) + 60) % 60;

    /// <summary>
    /// 「指定时刻关机」的落点时间：落在今天，该时刻已过（或恰好是现在）则顺延至明天。
    /// </summary>
    public static DateTimeOffset ResolveNextOccurrence(DateTimeOffset now, int hour, int minute)
    {
        var local = now.ToLocalTime();
        // Example: hour -1 gives ((-1 % 24) + 24) % 24 = 23; hour 25 gives 1.
        var h = NormalizeHour(hour);
        var m = NormalizeMinute(minute);
        var today = new DateTimeOffset(local.Year, local.Month, local.Day, h, m, 0, local.Offset);
        // The comparison is strict, so a time equal to now rolls over to tomorrow; with now at
        // 22:30, a 07:00 request resolves to 07:00 tomorrow.
        return today > local ? today : today.AddDays(1);
    }

    /// <summary>剩余 &lt;1h 显示 mm:ss，更久显示 HH:mm:ss，不足 0 钳 0。</summary>
    public static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero) return "00:00";
        // Rounding up keeps a nonzero remainder from ever showing as 00:00: 59.2 s shows "01:00",
        // and 3599.5 s rounds to 3600 and shows "01:00:00".
        var totalSeconds = (long)Math.Ceiling(remaining.TotalSeconds);
        var h = totalSeconds / 3600L;
        var m = (totalSeconds % 3600L) / 60L;
        var s = totalSeconds % 60L;
        return h <= 0 ? $"{m:00}:{s:00}" : $"{h:00}:{m:00}:{s:00}";
    }

    /// <summary>
    /// 「将于 X 点 关机」里的 X：落在今天显示「今天 HH:mm」、明天显示「明天 HH:mm」，
    /// 其他日期退回「M月d日 HH:mm」。
    /// </summary>
    public static string FormatTargetLabel(DateTimeOffset now, DateTimeOffset target)
    {
        var local = now.ToLocalTime();
        var targetLocal = target.ToLocalTime();
        // Compares calendar dates, not elapsed time, so 23:50 today to 00:10 tomorrow counts as
        // one day.
        int diffDays = (targetLocal.Date - local.Date).Days;
        string day = diffDays switch
        {
            0 => "今天",
            1 => "明天",
            _ => targetLocal.ToString("M月d日")
        };
        return $"{day} {targetLocal:HH:mm}";
    }

    /// <summary>
    /// 设置页摘要：纯函数，便于测试。返回值 .Item1 = 落点 DateTimeOffset；
    /// .Item2 = 「将于…关机/休眠（约 …后）」描述语句，关机/休眠文案由
    /// <paramref name="targetAction"/> 决定。
    /// </summary>
    public static (DateTimeOffset Target, string Description) DescribeTargetTime(
        DateTimeOffset now, int hour, int minute, ScheduledPowerTarget targetAction = ScheduledPowerTarget.Shutdown)
    {
        var local = now.ToLocalTime();
        var target = ResolveNextOccurrence(local, hour, minute);
        var shape = target - local;
        // Rounded up and at least 1. Example: now 21:10 and target 23:00 give 110 minutes, shown
        // as "1 小时 50 分钟"; exactly 120 minutes shows "2 小时".
        var totalMinutes = Math.Max(1, (int)Math.Ceiling(shape.TotalMinutes));
        var relativeHours = totalMinutes / 60;
        var relativeMinutes = totalMinutes % 60;
        string relative = relativeHours > 0 && relativeMinutes > 0 ? $"{relativeHours} 小时 {relativeMinutes} 分钟"
                       : relativeHours > 0                       ? $"{relativeHours} 小时"
                       :                                           $"{relativeMinutes} 分钟";
        // Since ResolveNextOccurrence only returns today or tomorrow, any other date here means
        // the time had already passed today.
        string dayLabel = target.Date == local.Date ? $"今天 {target:HH:mm}" : $"该时刻已过，将顺延至明天 {target:HH:mm}";
        string word = targetAction == ScheduledPowerTarget.Sleep ? "休眠" : "关机";
        return (target, $"将于{dayLabel}{word}（约 {relative}后）");
    }
}
