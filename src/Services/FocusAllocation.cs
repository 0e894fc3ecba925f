/*
 * Converts focus-allocation durations between text and TimeSpan and checks them against an
 * inclusive range of 1 to 100000 minutes. It also splits a work span into focus sessions separated
 * by rests. Parse produces the values that IsValid accepts and that Label and Summary take.
 */
using System.Globalization;

namespace SydaFen.Services;

/// <summary>
/// 专注分配时长（分钟，支持小数）。范围：1–100000 分钟。
/// </summary>
public static class FocusAllocation
{
    /// <summary>
    /// 将内部工作时长格式化为短标签（如 "45 分钟"、"1 小时 30 分钟"）。
    /// </summary>
    public static string Label(TimeSpan value)
    {
        // Shows whole hours plus the minute component and drops seconds: 90 min gives "1 小时 30
        // 分钟", and exactly 2 h gives "2 小时". A span under an hour, such as 12.5 min, gives "12.5
        // 分钟".
        return value.TotalHours >= 1
            ? $"{(int)value.TotalHours} 小时{(value.Minutes > 0 ? $" {value.Minutes} 分钟" : "")}"
            : $"{value.TotalMinutes:0.#} 分钟";
    }

    /// <summary>主工作总时长（含暂停）：专注片段 + 各次休息。</summary>
    public static (int Sessions, TimeSpan RestTime, TimeSpan Total) Summary(
        TimeSpan work, TimeSpan focus, TimeSpan shortRest, TimeSpan longRest, int interval)
    {
        if (!IsValid(work) || focus <= TimeSpan.Zero || shortRest < TimeSpan.Zero
            || longRest < TimeSpan.Zero || interval < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(work));
        }

        // A partial last session counts as a full one. With 100 min of work and 25 min focus there
        // are 4 sessions and 3 pauses; at interval 2 that is 1 long and 2 short. checked throws on
        // overflow.
        int sessions = checked((int)Math.Ceiling(work.TotalSeconds / focus.TotalSeconds));
        int pauses = sessions - 1;
        int longPauses = pauses / interval;
        int shortPauses = pauses - longPauses;
        TimeSpan rest = TimeSpan.FromSeconds(
            shortPauses * shortRest.TotalSeconds + longPauses * longRest.TotalSeconds);
        return (sessions, rest, work + rest);
    }

    public static bool IsValid(TimeSpan? value) =>
        value is null
        || (value.Value >= TimeSpan.FromMinutes(1d) && value.Value <= TimeSpan.FromMinutes(100000d));

    public static TimeSpan? Parse(string text, bool hours = false)
    {
        string value = text.Trim();
        if (value.Length == 0) return null;

        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out double number)
            || !double.IsFinite(number))
        {
            throw new ArgumentException("分配时间请输入有效数字，可选择分钟或小时。");
        }

        double minutes = number * (hours ? 60d : 1d);
        if (minutes < 1d || minutes > 100000d)
        {
            throw new ArgumentException("分配时间应为 1–100000 分钟。");
        }
        return TimeSpan.FromMinutes(minutes);
    }
}
