/*
 * Holds a weather snapshot: current conditions, per-day and per-hour forecast lists, and location
 * search candidates. Properties are init-only and are set when an object is created. WeatherData
 * defaults to empty lists and to timestamps taken at construction. KindText prefers the provider's
 * display text and otherwise maps WeatherKind to a fixed Chinese label.
 */
using System;
using System.Collections.Generic;

namespace SydaFen.Services;

public class WeatherData
{
    public string City { get; init; } = string.Empty;
    public double Temperature { get; init; }
    public int Humidity { get; init; }
    public double WindSpeed { get; init; }
    public WeatherKind Kind { get; init; }
    /// <summary>
    /// The curve builder treats element 0 as today, and as the fallback day when an index is out of
    /// range.
    /// </summary>
    public List<DailyItem> Daily { get; init; } = new();
    public List<HourlyItem> Hourly { get; init; } = new();
    public bool IsDay { get; init; } = true;
    /// <summary>
    /// Both defaults are read from the clock when each instance is created.
    /// </summary>
    public DateTime LocalDate { get; init; } = DateTime.Today;
    public DateTime UpdatedAt { get; init; } = DateTime.Now;
    public string Provider { get; init; } = "qweather";
    public string Attribution { get; init; } = "数据来源：和风天气";
    public string KindDisplayText { get; init; } = string.Empty; // 和风 title 字段（"多云间晴"）
    public string WindDir { get; init; } = string.Empty;          // 和风 windDir（"东北风"）

    /// <summary>
    /// Whitespace-only display text counts as missing, and kinds with no arm show "—".
    /// </summary>
    public string KindText => !string.IsNullOrWhiteSpace(KindDisplayText) ? KindDisplayText : Kind switch
    {
        WeatherKind.Clear => "晴",
        WeatherKind.PartlyCloudy => "多云",
        WeatherKind.Overcast => "阴",
        WeatherKind.Fog => "雾",
        WeatherKind.Drizzle => "毛毛雨",
        WeatherKind.Rain => "雨",
        WeatherKind.Snow => "雪",
        WeatherKind.Thunder => "雷雨",
        _ => "—",
    };
}

public class DailyItem
{
    public DateTime Date { get; init; }
    public string Text { get; init; } = string.Empty;
    public double Max { get; init; }
    public double Min { get; init; }
    public WeatherKind Kind { get; init; }
    /// <summary>
    /// Sunrise and sunset are stored as text and default to fixed times when not supplied.
    /// </summary>
    public string Sunrise { get; init; } = "06:30";
    public string Sunset { get; init; } = "17:00";
}

public sealed class HourlyItem
{
    /// <summary>
    /// Compared with the day's local midnight to bucket each reading into an hour slot.
    /// </summary>
    public DateTime Time { get; init; }
    public double Temperature { get; init; }
    public WeatherKind Kind { get; init; }
}

/// <summary>
/// Being a positional record, two candidates with equal fields compare as equal.
/// </summary>
public sealed record WeatherLocationCandidate(string DisplayName, string CityName, string Region, double Lat, double Lon);
