/*
 * Pure static policies with no UI code: crash-loop detection for safe mode, and the input
 * clamping, time resolution and text for a scheduled shutdown or sleep. DetectCrashLoop reads the
 * write times of crash log files and passes them to ShouldOfferSafeMode; Activate then sets a
 * session-wide flag once. DescribeTargetTime builds on ResolveNextOccurrence, which normalizes
 * hour and minute before choosing today or tomorrow.
 */
using SydaFen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SydaFen.Services;

public static class SafeMode
{
    /// <summary>判定崩溃循环所需的最少崩溃日志份数。</summary>
    public const int CrashCountThreshold = 2;

    /// <summary>
    /// Only ever set to true, so once activated it stays on until the process exits.
    /// </summary>
    public static bool Active { get; private set; }

    public static void Activate(string reason)
    {
        // A repeated activation returns early, so the log line is written once and later reasons
        // are discarded.
        if (Active)
        {
            return;
        }
        Active = true;
        App.Log("安全模式已激活（" + reason + "）：液态玻璃/Dock 放大动画本次会话关闭");
    }

    /// <summary>纯逻辑：判定是否应当弹出"启动前提示"（抽出便于单元测试）。
    /// 最近 30 分钟内出现 ≥2 份崩溃日志即视为异常退出循环。</summary>
    public static bool ShouldOfferSafeMode(IEnumerable<DateTime> crashLogTimes, DateTime now)
    {
        // The comparison is strict: logs at 9:40 and 9:55 with now at 10:00 give 2 and return
        // true, while a log written exactly at 9:30 does not count.
        int recent = crashLogTimes.Count(t => t > now - CrashWindow);
        return recent >= CrashCountThreshold;
    }

    /// <summary>启动前读取 %AppData%\\FenriNor\\crash-*.log 的时间戳，判断崩溃循环。
    /// 异常一律吞掉返回 false，绝不阻塞启动。</summary>
    public static bool DetectCrashLoop(string? appDataDir = null)
    {
        try
        {
            // The optional directory lets callers point the check at another folder.
            var dir = appDataDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenriNor");
            if (!Directory.Exists(dir))
            {
                return false;
            }
            // Both LastWriteTime and DateTime.Now are local times, so they compare directly.
            var times = new DirectoryInfo(dir)
                .EnumerateFiles("crash-*.log")
                .Select(f => f.LastWriteTime)
                .ToList();
            return ShouldOfferSafeMode(times, DateTime.Now);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>最近崩溃检测窗口（30 分钟）。</summary>
    public static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(30);
}

/// <summary>
/// 定时操作最终阶段的纯逻辑策略 —— 数值钳制 & 到时解析。
/// 全部静态纯函数，不依赖 WPF/UI，便于单元测试直接引用。
/// 约定所有外部输入（小时/分钟/倒计时分钟）由这里统一收口，UI 层只负责展示与触发。
/// </summary>
public static class ScheduledShutdownPolicy
{
    /// <summary>执行前倒计时预警时长（秒）。预警期间允许取消；归零后到点执行。</summary>
    public static readonly TimeSpan WarningLeadTime = TimeSpan.FromSeconds(60);

    /// <summary>倒计时允许的最小/最大分钟数（含）。</summary>
    public const int MinMinutes = 1;
    /// <summary>
    /// 1440 minutes is exactly one day.
    /// </summary>
    public const int MaxMinutes = 1440; // 24*60

    /// <summary>把任意整数倒计时分钟数钳到 [MinMinutes, MaxMinutes]。</summary>
    public static int ClampMinutes(int minutes) => Math.Clamp(minutes, MinMinutes, MaxMinutes);

    /// <summary>把任意整数小时钳到 0..23（负数/非法也兜回到合法范围）。</summary>
    public static int NormalizeHour(int hour) => ((hour % 24) + 24) % 24;

    /// <summary>把任意整数分钟钳到 0..59。</summary>
    public static int NormalizeMinute(int minute) => ((minute % 60) + 60) % 60;

    /// <summary>
    /// 解析「今日/明日 HH:mm」的下一次到点本地时间。
    /// 若已过 now 则顺延一天。
    /// </summary>
    public static DateTimeOffset ResolveNextOccurrence(DateTimeOffset now, int hour, int minute)
    {
        var local = now.ToLocalTime();
        // Out-of-range values wrap around rather than clamp: -1 gives ((-1 % 24) + 24) % 24 = 23,
        // and 25 gives 1.
        int h = NormalizeHour(hour);
        int m = NormalizeMinute(minute);
        var candidate = new DateTimeOffset(
            local.Year, local.Month, local.Day, h, m, 0, local.Offset);
        // An equal time counts as passed. At now 10:30:20, a request for 10:30 builds 10:30:00
        // today, which is not later than now, so it moves to tomorrow.
        if (candidate <= local)
        {
            candidate = candidate.AddDays(1);
        }
        return candidate;
    }

    /// <summary>
    /// 把剩余时间格式化为 00:00:00（总秒数语义：>=1 小时显示 HH，否则 MM）。
    /// </summary>
    public static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return "00:00";
        }
        // Seconds are rounded up, so 3661.2 s becomes 3662, giving 01:01:02, and 59.1 s becomes
        // 01:00.
        long totalSeconds = (long)Math.Ceiling(remaining.TotalSeconds);
        long h = totalSeconds / 3600;
        long m = (totalSeconds % 3600) / 60;
        long s = totalSeconds % 60;
        return h > 0 ? $"{h:00}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    /// <summary>将到点时间格式化为面板第二行文案：「今天 HH:mm」或「明天 HH:mm」。</summary>
    public static string FormatTargetLabel(DateTimeOffset now, DateTimeOffset target)
    {
        var localNow = now.ToLocalTime();
        var localTarget = target.ToLocalTime();
        // Compares calendar dates: 0 days shows today, 1 shows tomorrow, and any other difference
        // shows the month and day.
        string day = (localTarget.Date - localNow.Date).Days switch
        {
            0 => "今天",
            1 => "明天",
            _ => localTarget.ToString("M月d日"),
        };
        return $"{day} {localTarget:HH:mm}";
    }

    /// <summary>
    /// 定时面板文案（UI 与测试共用同一纯逻辑输出）。
    /// </summary>
    public static (DateTimeOffset target, string label) DescribeTargetTime(
        DateTimeOffset now,
        int hour,
        int minute,
        ScheduledPowerTarget targetAction = ScheduledPowerTarget.Shutdown)
    {
        var localNow = now.ToLocalTime();
        var target = ResolveNextOccurrence(localNow, hour, minute);
        var span = target - localNow;
        // Rounded up to at least one minute. Now 10:00 and a target of 11:30 give 90, shown as 1
        // hour 30 minutes.
        int totalMinutes = Math.Max(1, (int)Math.Ceiling(span.TotalMinutes));
        int h = totalMinutes / 60;
        int m = totalMinutes % 60;
        string human = h > 0 ? (m > 0 ? $"{h} 小时 {m} 分钟" : $"{h} 小时") : $"{m} 分钟";
        // ResolveNextOccurrence returns only today or tomorrow, so the second text always means
        // the time moved to tomorrow.
        string day = target.Date == localNow.Date ? $"今天 {target:HH:mm}" : $"该时刻已过，将顺延至明天 {target:HH:mm}";
        // Any target other than Sleep is labelled as shutdown.
        string action = targetAction == ScheduledPowerTarget.Sleep ? "休眠" : "关机";
        return (target, $"将于{day}{action}（约 {human}后）");
    }
}
