/*
 * Builds and samples a 0–24 hour temperature curve for one forecast day, plus season and "HH:mm"
 * helpers. BuildDayCurvePoints starts from a cosine baseline made by SynthesizeDiurnal from the
 * day's min/max. For day index 0 it overlays hourly readings bucketed by hour from local midnight,
 * fills the current hour with the live temperature, and averages each unmatched hour with its
 * neighbours. EvaluateTemperature then interpolates any fractional hour over the returned points
 * with a Catmull-Rom segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Services;

/// <summary>曲线共享计算：季节判断、小时格式化、单日温度曲线与插值</summary>
public static class WeatherCurveHelper
{
    public static WeatherSeason DetermineSeason(DateTime date)
    {
        // December, January and February reach Winter through the default arm.
        return date.Month switch
        {
            >= 3 and <= 5 => WeatherSeason.Spring,
            >= 6 and <= 8 => WeatherSeason.Summer,
            >= 9 and <= 11 => WeatherSeason.Autumn,
            _ => WeatherSeason.Winter
        };
    }

    /// <summary>小时数格式化为 "HH:mm"</summary>
    public static string FormatHour(double hour)
    {
        // Clamping and rounding to whole minutes means 13.9999 gives 840 minutes, so "14:00", and
        // 24 gives 1440, returned as "24:00" instead of wrapping to "00:00".
        var totalMinutes = (int)Math.Round(Math.Clamp(hour, 0, 24) * 60.0);
        if (totalMinutes >= 24 * 60) return "24:00";
        var h = totalMinutes / 60;
        var m = totalMinutes % 60;
        return $"{h:00}:{m:00}";
    }

    /// <summary>
    /// 由 daily + hourly 生成 0~24 时的温度点，未命中的小时做平滑
    /// </summary>
    public static IReadOnlyList<(double hour, double temp)> BuildDayCurvePoints(WeatherData? data, int dayIndex)
    {
        // With no data at all, a synthetic 8–16 degree curve is returned.
        if (data == null) return SynthesizeDiurnal(8, 16);

        // An empty Daily list leaves idx at 0 and day null, so the live temperature ±3 serves as
        // min/max.
        var idx = Math.Clamp(dayIndex, 0, Math.Max(0, data.Daily.Count - 1));
        var day = idx < data.Daily.Count ? data.Daily[idx] : null;
        var minT = day?.Min ?? Math.Min(data.Temperature - 3, data.Temperature);
        var maxT = day?.Max ?? Math.Max(data.Temperature + 3, data.Temperature);
        // The swap keeps halfSwing non-negative in SynthesizeDiurnal.
        if (maxT < minT) (minT, maxT) = (maxT, minT);

        var baseline = SynthesizeDiurnal(minT, maxT);

        var isToday = idx == 0;
        // Days other than index 0, or any day without hourly data, get the pure cosine baseline.
        if (!isToday || data.Hourly.Count == 0)
            return baseline;

        // buckets index = (hour, timestamp at midnight of data.LocalDate)
        var localMid = (day?.Date ?? data.LocalDate).Date;
        // Slots 0 through 24 inclusive; a reading at 13:40 gives delta 13.67 and rounds to slot
        // 14, a later reading in the same slot overwrites an earlier one, and readings outside the
        // day are dropped.
        var buckets = new double?[25];
        foreach (var h in data.Hourly)
        {
            var delta = (h.Time - localMid).TotalHours;
            var slot = (int)Math.Round(delta);
            if (slot >= 0 && slot <= 24)
                buckets[slot] = h.Temperature;
        }

        // 当前小时缺数据时用实时温度
        var currentSlot = Math.Clamp(DateTime.Now.Hour, 0, 23);
        // A filled slot counts as measured, so the live value here is never smoothed.
        if (!buckets[currentSlot].HasValue)
            buckets[currentSlot] = data.Temperature;

        var points = new List<(double hour, double temp)>(25);
        for (int h = 0; h <= 24; h++)
        {
            var v = buckets[h] ?? baseline[h].temp;
            points.Add((h, v));
        }

        // 未命中的小时做平滑
        var quant = new List<(double, double)>(25);
        for (int h = 0; h <= 24; h++)
        {
            if (buckets[h].HasValue)
            {
                quant.Add(points[h]);
                continue;
            }
            // Neighbours come from points, not quant, so smoothing reads unsmoothed values; with
            // 1-2-1 weights, prev 10, cur 12, next 16 give 12.5, and at hours 0 and 24 the hour
            // stands in for its missing neighbour.
            var prev = points[Math.Max(0, h - 1)].temp;
            var cur = points[h].temp;
            var next = points[Math.Min(24, h + 1)].temp;
            var smoothed = (prev + cur * 2.0 + next) / 4.0;
            quant.Add((h, smoothed));
        }
        return quant;
    }

    /// <summary>
    /// Points must be sorted by hour; the query hour is clamped to the first and last point.
    /// </summary>
    public static double EvaluateTemperature(IReadOnlyList<(double hour, double temp)> points, double hour)
    {
        if (points.Count == 0) return 0;
        if (points.Count == 1) return points[0].temp;
        var x = Math.Clamp(hour, points[0].hour, points[^1].hour);
        // Catmull-Rom 局部样条
        int seg = 0;
        // Picks the first segment whose end is at or past x, otherwise the last segment.
        for (int i = 0; i < points.Count - 1; i++)
        {
            if (x <= points[i + 1].hour) { seg = i; break; }
            seg = i;
        }
        // At the ends the outer control points repeat the endpoint.
        var p0 = points[Math.Max(0, seg - 1)];
        var p1 = points[seg];
        var p2 = points[Math.Min(points.Count - 1, seg + 1)];
        var p3 = points[Math.Min(points.Count - 1, seg + 2)];
        // The floor avoids division by zero when two points share an hour.
        var dh = Math.Max(1e-6, p2.hour - p1.hour);
        var t = Math.Clamp((x - p1.hour) / dh, 0, 1);
        var t2 = t * t;
        var t3 = t2 * t;
        // Uniform Catmull-Rom: t=0 returns p1.temp and t=1 returns p2.temp, and values between may
        // overshoot the neighbouring points.
        return 0.5 * (2 * p1.temp + (-p0.temp + p2.temp) * t
            + (2 * p0.temp - 5 * p1.temp + 4 * p2.temp - p3.temp) * t2
            + (-p0.temp + 3 * p1.temp - 3 * p2.temp + p3.temp) * t3);
    }

    /// <summary>
    /// A 24-hour cosine peaking at 14.5 h gives maxT there and minT at 2.5 h; for min 8 and max 16,
    /// mid is 12 and swing 4, so hour 14 gives 12+4·0.991≈16.0 after one-decimal rounding.
    /// </summary>
    private static List<(double hour, double temp)> SynthesizeDiurnal(double minT, double maxT)
    {
        var pts = new List<(double hour, double temp)>(25);
        var mid = (minT + maxT) / 2.0;
        var halfSwing = (maxT - minT) / 2.0;
        for (int h = 0; h <= 24; h++)
        {
            // 14:30 高温，daily 的 min/max 是天气提供方的合理区间。
            var phase = ((h - 14.5) / 24.0) * Math.PI * 2.0;
            var temp = mid + halfSwing * Math.Cos(phase);
            pts.Add((h, Math.Round(temp, 1)));
        }
        return pts;
    }
}
