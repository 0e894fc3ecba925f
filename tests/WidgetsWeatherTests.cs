/*
 * Checks the weather reply parsers and the district-name joiner through their static entry points,
 * using a fixed instant of 02:30 UTC. Each parser turns one raw JSON reply plus a city label into
 * weather data, including current kind, daily and hourly lists and day/night, so the assertions
 * show how codes map to kinds and which entries are kept.
 */
using SydaFen.Services;

namespace SydaFen.Tests;

// WeatherService's constructors make DispatcherTimers (WindowsBase cannot load here), so its
// replies are parsed through the static parsers the refresh uses.
public sealed class WidgetsWeatherTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 1, 2, 30, 0, TimeSpan.Zero);

    [Fact]
    public void ParsesOpenMeteoForecastInLocationTime()
    {
        // An offset of 28800 s is +8 h, so the fixed 02:30 UTC instant is 10:30 local; the codes
        // here map 61 to rain, 3 to overcast, 2 to partly cloudy and 95 to thunder.
        const string json = """
        {"utc_offset_seconds":28800,
         "current":{"temperature_2m":21.5,"relative_humidity_2m":40,"weather_code":61,"wind_speed_10m":9,"is_day":1},
         "daily":{"time":["2026-05-01","2026-05-02"],"weather_code":[3,null],"temperature_2m_max":[25,26],"temperature_2m_min":[15,16]},
         "hourly":{"time":["2026-05-01T09:00","2026-05-01T10:00","2026-05-01T11:00"],"temperature_2m":[18,19,20],"weather_code":[0,2,95]}}
        """;
        var data = WeatherService.ParseForecast(json, "北京", Now);

        Assert.Equal(WeatherKind.Rain, data.Kind);
        Assert.Equal(new DateTime(2026, 5, 1), data.LocalDate);
        // The day with a null code is skipped; hours before 10:30 local are dropped.
        Assert.Equal(WeatherKind.Overcast, Assert.Single(data.Daily).Kind);
        // The 09:00 slot goes and the 10:00 slot stays, so the hour holding 10:30 is kept.
        Assert.Equal(new[] { WeatherKind.PartlyCloudy, WeatherKind.Thunder }, data.Hourly.Select(h => h.Kind));
    }

    [Fact]
    public void ParsesMetNoAndProxyReplies()
    {
        const string met = """
        {"properties":{"timeseries":[
          {"time":"2026-05-01T02:00:00Z","data":{"instant":{"details":{"air_temperature":10,"relative_humidity":50.4,"wind_speed":2}},"next_1_hours":{"summary":{"symbol_code":"lightrain_night"}}}},
          {"time":"2026-05-01T03:00:00Z","data":{"instant":{"details":{"air_temperature":14}},"next_6_hours":{"summary":{"symbol_code":"partlycloudy_day"}}}}]}}
        """;
        var data = WeatherService.ParseMetNoForecast(met, "Oslo", Now);
        // The first entry sets the current reading: "lightrain" maps to drizzle and the "_night"
        // suffix clears IsDay.
        Assert.Equal(WeatherKind.Drizzle, data.Kind);
        Assert.False(data.IsDay);
        // Wind in m/s is converted to km/h: 2 × 3.6 = 7.2.
        Assert.Equal(7.2, data.WindSpeed);
        Assert.Equal(10, data.Daily.Min(d => d.Min));
        // An empty timeseries throws rather than yielding empty data.
        Assert.Throws<InvalidOperationException>(() => WeatherService.ParseMetNoForecast("""{"properties":{"timeseries":[]}}""", "x", Now));

        const string proxy = """{"city":"杭州市","current":{"temp":20,"kind":"snow","text":"小雪"},"daily":[{"date":"2026-05-01","max":3,"min":-2}]}""";
        var fromProxy = WeatherService.ParseProxyForecast(proxy, "杭州市西湖区", Now);
        // The city shown is the label passed in, not the name in the reply.
        Assert.Equal("杭州市西湖区", fromProxy.City);
        Assert.Equal(WeatherKind.Snow, fromProxy.Kind);
        Assert.Equal("小雪", fromProxy.KindText);
        // A proxy day without a sunset gets the default "17:00".
        Assert.Equal("17:00", fromProxy.Daily[0].Sunset);
    }

    [Fact]
    public void JoinsCityAndDistrictNames()
    {
        Assert.Equal("北京市海淀区", WeatherService.FormatDistrictLocation("北京市", "海淀区"));
        // A district that already starts with the city is used as is, and a district equal to the
        // city without its suffix gives the short name alone.
        Assert.Equal("杭州市西湖区", WeatherService.FormatDistrictLocation("杭州市", "杭州市西湖区"));
        Assert.Equal("上海", WeatherService.FormatDistrictLocation("上海市", "上海"));
    }
}
