/*
 * Formats Chinese lunisolar dates and festival names on top of .NET's ChineseLunisolarCalendar.
 * The month and day tables turn calendar numbers into traditional names. GetFullClockDateLine
 * joins the Gregorian date, the weekday and GetLunarMonthAndDay's text into one line. Lookups the
 * calendar rejects fall back to empty strings.
 */
using System.Globalization;

namespace SydaFen.Services;

public static class ChineseCalendarHelper
{
    private static readonly ChineseLunisolarCalendar _calendar = new();

    private static readonly string[] LunarMonths =
    {
        "正月", "二月", "三月", "四月", "五月", "六月", "七月", "八月", "九月", "十月", "冬月", "腊月"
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
            int lunarYear = _calendar.GetYear(date);
            int lunarMonth = _calendar.GetMonth(date);
            int lunarDay = _calendar.GetDayOfMonth(date);
            int leapMonth = _calendar.GetLeapMonth(lunarYear);
            bool isLeap = leapMonth > 0 && lunarMonth == leapMonth;
            // In a leap year the calendar numbers months 1 to 13, and GetLeapMonth gives the leap
            // month's number. For example, when the leap month follows the fourth month,
            // GetLeapMonth returns 5, month 5 becomes 闰四月 and month 6 becomes 五月.
            if (leapMonth > 0 && lunarMonth >= leapMonth)
            {
                lunarMonth--;
            }
            string lunarMonthStr = (isLeap ? "闰" : "") + (lunarMonth >= 1 && lunarMonth <= 12
                ? LunarMonths[lunarMonth - 1]
                : $"{lunarMonth}月");
            string lunarDayStr = lunarDay >= 1 && lunarDay <= 30
                ? LunarDays[lunarDay - 1]
                : $"{lunarDay}日";
            return lunarMonthStr + lunarDayStr;
        }
        catch
        {
            // Dates outside the calendar's supported range throw, and they get no lunar text.
            return string.Empty;
        }
    }

    public static string GetHoliday(DateTime date)
    {
        string solarHoliday = date.Month switch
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
            _ => string.Empty
        };

        if (date.Year >= 2000 && date.Year <= 2099)
        {
            // Approximates Qingming from the two-digit year Y as floor(Y × 0.2422 + 4.81) − Y/4
            // using integer division. For 2024 this is floor(10.6228) − 6, which gives April 4.
            if (date.Month == 4 && date.Day == (int)Math.Floor(date.Year % 100 * 0.2422 + 4.81) - (date.Year % 100 / 4))
            {
                solarHoliday = "清明节";
            }
        }

        string lunarHoliday = string.Empty;
        try
        {
            int lunarYear = _calendar.GetYear(date);
            int lunarMonth = _calendar.GetMonth(date);
            int lunarDay = _calendar.GetDayOfMonth(date);
            int leapMonth = _calendar.GetLeapMonth(lunarYear);
            // Leap months carry no festivals, and months after the leap month are renumbered as in
            // GetLunarMonthAndDay. Without a leap month GetLeapMonth returns 0, which matches no
            // month.
            if (lunarMonth != leapMonth)
            {
                if (leapMonth > 0 && lunarMonth > leapMonth)
                    lunarMonth--;
                lunarHoliday = (lunarMonth, lunarDay) switch
                {
                    (1, 1) => "春节",
                    (1, 15) => "元宵节",
                    (5, 5) => "端午节",
                    (7, 7) => "七夕",
                    (8, 15) => "中秋节",
                    (9, 9) => "重阳节",
                    (12, 8) => "腊八节",
                    _ => string.Empty
                };
                // New Year's Eve is the twelfth-month day whose next day starts a new lunar year.
                // The MaxSupportedDateTime check keeps AddDays(1) inside the calendar's range.
                if (lunarMonth == 12 && date < _calendar.MaxSupportedDateTime && _calendar.GetYear(date.AddDays(1)) != lunarYear)
                {
                    lunarHoliday = "除夕";
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // Lunar data unavailable for this date — ignore lunar holidays
        }

        // Both labels appear when they fall on the same day; for example, 1 October 2020 gives
        // "国庆节 · 中秋节".
        var holidays = new[] { solarHoliday, lunarHoliday }.Where(s => s.Length > 0);
        return string.Join(" · ", holidays);
    }

    public static string GetLunarDayOnly(DateTime date)
    {
        try
        {
            int lunarDay = _calendar.GetDayOfMonth(date);
            return lunarDay >= 1 && lunarDay <= 30
                ? LunarDays[lunarDay - 1]
                : $"{lunarDay}日";
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string GetFullClockDateLine(DateTime date)
    {
        // M and d are not zero-padded, so the result looks like 3月5日; 月 and 日 are literal
        // characters.
        string solar = date.ToString("M月d日");
        // The zh-CN abbreviated name may carry 周 or 星期. Both are stripped and 周 is added back, so
        // the weekday ends up with a single prefix.
        string weekday = "周" + date.ToString("ddd", new CultureInfo("zh-CN")).Replace("周", "").Replace("星期", "");
        string lunar = GetLunarMonthAndDay(date);
        if (!string.IsNullOrEmpty(lunar))
            return $"{solar} {weekday} {lunar}";
        return $"{solar} {weekday}";
    }
}
