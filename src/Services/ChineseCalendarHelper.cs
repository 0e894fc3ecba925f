/*
 * Produces Chinese calendar labels for a day: lunar month and day names from
 * ChineseLunisolarCalendar, fixed solar and lunar festival names, and rest-day or make-up-workday
 * badges from built-in date sets. GetHoliday feeds GetCompactLunarOrFestival, GetLunarMonthAndDay
 * feeds GetFullClockDateLine, and GetStatutoryDayKind feeds GetStatutoryBadge. Dates outside the
 * calendar's supported range give empty lunar text rather than an exception.
 */
using System.Globalization;
using System.Linq;

namespace SydaFen.Services;

/// <summary>农历 + 传统中国节日（紧凑标签用）。</summary>
public static class ChineseCalendarHelper
{
    private static readonly ChineseLunisolarCalendar _calendar = new();

    /// <summary>有节日时取第一个节日名（去掉末尾"节"）；否则初一显示月名，其余显示农历日。</summary>
    public static string GetCompactLunarOrFestival(DateTime date)
    {
        string holiday = GetHoliday(date);
        if (holiday != "")
        {
            // Solar names come before lunar ones in GetHoliday's output, so a solar festival wins
            // when both fall on one day. The trailing 节 is stripped only from names longer than
            // two characters: "元宵节" shows as "元宵", while "春节" stays whole.
            string first = holiday.Split(" · ", StringSplitOptions.RemoveEmptyEntries)[0];
            return first.Length > 2 && first.EndsWith("节", StringComparison.Ordinal)
                ? first[..^1]
                : first;
        }

        try
        {
            int year = _calendar.GetYear(date);
            int month = _calendar.GetMonth(date);
            int day = _calendar.GetDayOfMonth(date);
            if (day == 1)
            {
                // GetMonth counts a leap month as a month of its own, so from the leap month
                // onward the number is shifted down: if GetLeapMonth returns 7, month 7 is the
                // repeated sixth month and shows as 闰六月, and month 8 shows as 七月.
                int leapMonth = _calendar.GetLeapMonth(year);
                bool isLeap = leapMonth > 0 && month == leapMonth;
                if (leapMonth > 0 && month >= leapMonth) month--;
                string monthName = month is >= 1 and <= 12 ? LunarMonths[month - 1] : $"{month}月";
                return isLeap ? "闰" + monthName : monthName;
            }

            // Lunar months have at most 30 days, so the table covers every day the calendar
            // returns; the numeric text is only a fallback.
            return day is >= 1 and <= 30 ? LunarDays[day - 1] : $"{day}日";
        }
        catch
        {
            return "";
        }
    }

    private static readonly string[] LunarMonths =
    {
        "正月", "二月", "三月", "四月", "五月", "六月",
        "七月", "八月", "九月", "十月", "冬月", "腊月"
    };

    private static readonly string[] LunarDays =
    {
        "初一", "初二", "初三", "初四", "初五", "初六", "初七", "初八", "初九", "初十",
        "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十",
        "廿一", "廿二", "廿三", "廿四", "廿五", "廿六", "廿七", "廿八", "廿九", "三十"
    };

    public static string GetLunarMonthAndDay(DateTime date)
    {
        try
        {
            int year = _calendar.GetYear(date);
            int month = _calendar.GetMonth(date);
            int day = _calendar.GetDayOfMonth(date);

            int leapMonth = _calendar.GetLeapMonth(year);
            bool isLeap = leapMonth > 0 && month == leapMonth;
            if (leapMonth > 0 && month >= leapMonth) month--;

            string monthName = month is >= 1 and <= 12 ? LunarMonths[month - 1] : $"{month}月";
            if (isLeap) monthName = "闰" + monthName;

            string dayName = day is >= 1 and <= 30 ? LunarDays[day - 1] : $"{day}日";

            return monthName + dayName;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string GetHoliday(DateTime date)
    {
        string solar = date.Month switch
        {
            1 when date.Day == 1 => "元旦",
            2 when date.Day == 14 => "情人节",
            3 when date.Day == 8 => "妇女节",
            5 when date.Day == 1 => "劳动节",
            5 when date.Day == 4 => "青年节",
            6 when date.Day == 1 => "儿童节",
            9 when date.Day == 10 => "教师节",
            10 when date.Day == 1 => "国庆节",
            12 when date.Day == 25 => "圣诞节",
            _ => ""
        };

        // 清明 is computed rather than listed: for a two-digit year y, day = floor(y × 0.2422 +
        // 4.81) − y / 4 with integer division. For y = 26 that is floor(11.1072) = 11 minus 6,
        // giving day 5; years outside 2000–2099 get no 清明.
        if (date.Year is >= 2000 and <= 2099 &&
            date.Month == 4 &&
            date.Day == (int)Math.Floor(date.Year % 100 * 0.2422 + 4.81) - date.Year % 100 / 4)
        {
            solar = "清明节";
        }

        string lunar = "";
        try
        {
            int year = _calendar.GetYear(date);
            int month = _calendar.GetMonth(date);
            int day = _calendar.GetDayOfMonth(date);
            int leapMonth = _calendar.GetLeapMonth(year);

            // Days inside a leap month carry no lunar festival, so the repeated month never yields
            // a second 春节 or 中秋节; when leapMonth is 0 this test always passes.
            if (month != leapMonth)
            {
                if (leapMonth > 0 && month > leapMonth) month--;
                lunar = month switch
                {
                    1 when day == 1 => "春节",
                    1 when day == 15 => "元宵节",
                    5 when day == 5 => "端午节",
                    7 when day == 7 => "七夕",
                    8 when day == 15 => "中秋节",
                    9 when day == 9 => "重阳节",
                    12 when day == 8 => "腊八节",
                    _ => ""
                };

                // 除夕 is the last day of lunar month 12, found by checking whether the next day
                // already falls in a new lunar year; the MaxSupportedDateTime check keeps AddDays
                // and GetYear inside the calendar's range.
                if (month == 12 && date < _calendar.MaxSupportedDateTime &&
                    _calendar.GetYear(date.AddDays(1)) != year)
                {
                    lunar = "除夕";
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
        }

        // Empty parts are dropped, so the result is "", a single name, or the solar and lunar
        // names joined by " · ".
        return string.Join(" · ", new[] { solar, lunar }.Where(s => s.Length > 0));
    }

    public static string GetLunarDayOnly(DateTime date)
    {
        try
        {
            int day = _calendar.GetDayOfMonth(date);
            return day is >= 1 and <= 30 ? LunarDays[day - 1] : $"{day}日";
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 悬停副行：公历 + 星期 + 农历月日，如「4月26日 周日 九月初二」
    /// </summary>
    public static string GetFullClockDateLine(DateTime date)
    {
        // The weekday comes from zh-CN and is stripped of either 周 or 星期 before 周 is added again,
        // so the label reads 周X whichever form the culture data uses.
        string solar = date.ToString("M月d日");
        string weekday = "周" + date.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"))
            .Replace("周", "").Replace("星期", "");
        string lunar = GetLunarMonthAndDay(date);
        return string.IsNullOrEmpty(lunar) ? $"{solar} {weekday}" : $"{solar} {weekday} {lunar}";
    }

    /// <summary>
    /// 统计调休：已公布的 **2026–2027** 国务院放假通知，覆盖元旦、春节、
    /// 清明、劳动节、端午、中秋+国庆等。
    /// </summary>
    public static StatutoryDayKind GetStatutoryDayKind(DateTime date)
    {
        // Dates are keyed as year × 10000 + month × 100 + day, so month 4, day 5 adds 405 to year
        // × 10000; rest days are checked before make-up workdays.
        int k = date.Year * 10000 + date.Month * 100 + date.Day;
        if (StatutoryRestDays.Contains(k))
            return StatutoryDayKind.Rest;
        if (StatutoryWorkdays.Contains(k))
            return StatutoryDayKind.Workday;
        return StatutoryDayKind.None;
    }

    public static string GetStatutoryBadge(DateTime date) =>
        GetStatutoryDayKind(date) switch
        {
            StatutoryDayKind.Rest => "休",
            StatutoryDayKind.Workday => "班",
            _ => ""
        };

    /// <summary> yyyyMMdd </summary>
    private static readonly HashSet<int> StatutoryRestDays = new()
    {
        // 2026 元旦 + 春节 + 清明 + 劳动 + 端午 + 中秋国庆
        20260101, 20260102, 20260103,
        20260215, 20260216, 20260217, 20260218, 20260219, 20260220, 20260221,
        20260222, 20260223,
        20260404, 20260405, 20260406,
        20260501, 20260502, 20260503, 20260504, 20260505,
        20260619, 20260620, 20260621,
        20260925, 20260926, 20260927,
        20261001, 20261002, 20261003, 20261004, 20261005, 20261006, 20261007,
        // 2027
        20270101, 20270102, 20270103,
        20270205, 20270206, 20270207, 20270208, 20270209, 20270210, 20270211,
        20270212, 20270213,
        20270403, 20270404, 20270405,
        20270501, 20270502, 20270503, 20270504, 20270505,
        20270609,
        20270915,
        20271001, 20271002, 20271003, 20271004, 20271005, 20271006, 20271007,
    };

    /// <summary>
    /// Make-up working days, which GetStatutoryBadge shows as 班.
    /// </summary>
    private static readonly HashSet<int> StatutoryWorkdays = new()
    {
        20260104, 20260214, 20260228, 20260509, 20260920, 20261010,
        20270131, 20270214, 20270508, 20270918, 20271009,
    };
}
