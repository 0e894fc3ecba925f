/*
 * Fetches current, five-day and hourly weather for a configured or IP-located place and
 * republishes it to the UI. WeatherService drives the flow: Start arms a 30-minute timer and fires
 * RefreshAsync, which resolves coordinates through TryIpLocateAsync or GeocodeAsync, downloads the
 * forecast and passes the JSON to ParseForecast to build WeatherData with its DailyItem and
 * HourlyItem lists. Settings are read through an injected delegate at the start of each pass, and
 * written back through the save delegate when the resolved place differs. A busy flag with a
 * requeue flag serialises overlapping refreshes, and a 20-second timer retries failed passes a
 * bounded number of times.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using SydaFen.Models;

namespace SydaFen.Services;

/// <summary>
/// One parsed forecast snapshot; scalar properties are init-only, but ParseForecast fills Daily and
/// Hourly by adding to the lists after construction.
/// </summary>
public class WeatherData
{
    public double Temperature { get; init; }
    public int Humidity { get; init; }
    public double WindSpeed { get; init; }
    public WeatherKind Kind { get; init; }
    public string City { get; init; } = string.Empty;
    public List<DailyItem> Daily { get; init; } = new();
    public List<HourlyItem> Hourly { get; init; } = new();
    /// <summary>
    /// Defaults to day, matching ParseForecast, which also treats a missing is_day field as day.
    /// </summary>
    public bool IsDay { get; init; } = true;

    /// <summary>地点当地日期（Open-Meteo 返回的 timezone=auto）。</summary>
    public DateTime LocalDate { get; init; } = DateTime.Today;

    /// <summary>
    /// ParseForecast sets this from the machine's local clock, unlike LocalDate, which is the
    /// place's own date.
    /// </summary>
    public DateTime UpdatedAt { get; init; } = DateTime.Now;

    /// <summary>
    /// Kinds without a label, including Unknown, display as a dash.
    /// </summary>
    public string KindText => Kind switch
    {
        WeatherKind.Clear => "晴",
        WeatherKind.PartlyCloudy => "多云",
        WeatherKind.Overcast => "阴",
        WeatherKind.Fog => "雾",
        WeatherKind.Drizzle => "毛毛雨",
        WeatherKind.Rain => "雨",
        WeatherKind.Snow => "雪",
        WeatherKind.Thunder => "雷雨",
        _ => "—"
    };
}

/// <summary>
/// One forecast day, built only when that day's max, min and weather code are all numeric.
/// </summary>
public class DailyItem
{
    public DateTime Date { get; init; }
    public double Max { get; init; }
    public double Min { get; init; }
    public WeatherKind Kind { get; init; }
}

/// <summary>一小时节点：local 时间 + 温度 + 当时天气码（供逐时详情页）。</summary>
public sealed class HourlyItem
{
    public DateTime Time { get; init; }
    public double Temperature { get; init; }
    public WeatherKind Kind { get; init; }
}

/// <summary>
/// Owns the HTTP client and both timers; Dispose stops the timers and disposes the client,
/// including one passed to the internal constructor.
/// </summary>
public sealed class WeatherService : IDisposable
{
    private readonly HttpClient _http;
    private readonly Func<AppSettings> _settings;
    private readonly Action _save;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _retryTimer;
    private WeatherData? _last;
    /// <summary>
    /// Set for the whole RefreshAsync loop; a second caller sees it and only sets _refreshAgain.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Makes the running loop run another pass with freshly read settings instead of starting a
    /// parallel one.
    /// </summary>
    private bool _refreshAgain;
    private bool _disposed;
    /// <summary>
    /// Consecutive failures; reset to zero by any successful pass.
    /// </summary>
    private int _retryCount;

    public WeatherData? Current => _last;
    /// <summary>
    /// True only until the first successful pass; later failures keep the previous data, so it
    /// stays false.
    /// </summary>
    public bool IsOffline => _last is null;
    /// <summary>
    /// Cleared on success; on failure holds the InvalidOperationException message or a generic
    /// network message.
    /// </summary>
    public string? LastError { get; private set; }
    public event Action? Updated;

    private static HttpClient CreateClient()
    {
        // An 8-second timeout bounds each request; a timeout surfaces as an exception handled by
        // the surrounding catch blocks.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("MomiDesk/1.15 (+https://momidesk.example/)");
        return c;
    }

    /// <summary>
    /// Binds settings and saving to the running App; the internal constructor lets other code
    /// inject all three.
    /// </summary>
    public WeatherService() : this(CreateClient(), () => App.CurrentApp.Settings, () => App.CurrentApp.SaveSettings()) { }

    internal WeatherService(HttpClient http, Func<AppSettings> settings, Action save)
    {
        _http = http;
        _settings = settings;
        _save = save;
        // DispatcherTimer ticks run on the dispatcher thread that created the timer, at background
        // priority.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(30) };
        _timer.Tick += async (_, _) => await RefreshAsync();
        _retryTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(20) };
        // Stops itself before refreshing, so each arming yields at most one retry.
        _retryTimer.Tick += async (_, _) => { _retryTimer.Stop(); await RefreshAsync(); };
    }

    public static string BuildForecastUrl(double lat, double lon)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant formatting keeps the decimal point a dot on any OS locale; forecast_days=5
        // matches the five-day cap in ParseForecast.
        return $"https://api.open-meteo.com/v1/forecast?latitude={lat.ToString(inv)}&longitude={lon.ToString(inv)}" +
               "&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m,is_day" +
               "&hourly=temperature_2m,weather_code" +
               "&daily=weather_code,temperature_2m_max,temperature_2m_min" +
               "&timezone=auto&forecast_days=5";
    }

    /// <summary>
    /// count=1 keeps only the top match; EscapeDataString percent-encodes non-ASCII city names.
    /// </summary>
    public static string BuildGeocodeUrl(string city) =>
        $"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(city)}&count=1&language=zh&format=json";

    /// <summary>Nominatim（OpenStreetMap）备用地理编码。</summary>
    public static string BuildNominatimUrl(string city) =>
        $"https://nominatim.openstreetmap.org/search?format=json&limit=1&accept-language=zh&q={Uri.EscapeDataString(city)}";

    public static string BuildIpLocateUrl() => "https://ipwho.is/?lang=zh-CN";

    /// <summary>ipip.net 首行「来自于：国 省 市」等（ipwho.is 不通时作备用）。</summary>
    public static string BuildIpipLocateUrl() => "https://myip.ipip.net/";

    /// <summary>
    /// The first refresh is not awaited; its outcome arrives through Updated.
    /// </summary>
    public void Start()
    {
        _timer.Start();
        _ = RefreshAsync();
    }

    /// <summary>
    /// Each pass ends by raising Updated unless it was abandoned as stale or the service was
    /// disposed.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed) return;
        // 单飞守卫：定位与天气更新已在进行时不重入；调用方刚改完设置则排队一轮重读最新值（防读到旧坐标）。
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        try
        {
            // In a do-while, continue jumps to the loop condition, so a pass abandoned with
            // _refreshAgain set loops immediately without raising Updated.
            do
            {
                _refreshAgain = false;
                var s = _settings();
                // 本轮开始时的设置快照，用作“网络期间设置是否变了”的判据。
                var (auto, initialLat, initialLon, initialCity) =
                    (s.WeatherAutoLocate, s.WeatherLat, s.WeatherLon, s.WeatherCity);
                try
                {
                    // Manual mode uses the stored values; auto mode uses them only when IP
                    // location fails.
                    double lat = initialLat, lon = initialLon;
                    string city = initialCity;
                    // 定位模式下每次刷新重新定位
                    if (auto && await TryIpLocateAsync() is { } located)
                    {
                        (lat, lon, city) = located;
                    }
                    // 网络期间若设置已变，此轮结果作废并排队新一轮，避免旧城市覆盖新设置。
                    if (!SettingsUnchanged(s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    // Coordinates of exactly (0,0) mean unset; a blank city makes GeocodeAsync
                    // return (0,0), which the next check turns into an error.
                    if ((lat == 0 && lon == 0) || string.IsNullOrWhiteSpace(city))
                    {
                        (lat, lon, city) = await GeocodeAsync(city);
                    }
                    if (!SettingsUnchanged(s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    if ((lat == 0 && lon == 0) || string.IsNullOrWhiteSpace(city))
                        throw new InvalidOperationException("未能定位城市，请在天气设置中选择城市");

                    // Throws on HTTP errors or timeout, landing in the catch below.
                    var json = await _http.GetStringAsync(BuildForecastUrl(lat, lon));
                    // Disposal during the request ends the loop without raising Updated.
                    if (_disposed) break;
                    if (!SettingsUnchanged(s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    var data = ParseForecast(json, city, DateTimeOffset.UtcNow);
                    // 城市或坐标有变化时写回设置
                    if (s.WeatherCity != city || s.WeatherLat != lat || s.WeatherLon != lon)
                    {
                        s.WeatherCity = city;
                        s.WeatherLat = lat;
                        s.WeatherLon = lon;
                        _save();
                    }
                    _last = data;
                    LastError = null;
                    _retryCount = 0;
                    _retryTimer.Stop();
                }
                catch (Exception ex)
                {
                    // Same staleness rule as the success path: a failure from outdated settings is
                    // discarded and the pass is rerun.
                    if (_disposed) break;
                    if (!SettingsUnchanged(s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    LastError = ex is InvalidOperationException ? ex.Message : "天气更新失败，请检查网络或稍后重试";
                    App.Log("天气刷新失败: " + ex.GetType().Name);
                    // Post-increment arms retries after failures one through five; the sixth
                    // consecutive failure arms none, leaving only the 30-minute timer. Stop before
                    // Start restarts the full 20 seconds.
                    if (_retryCount++ < 5) { _retryTimer.Stop(); _retryTimer.Start(); }
                }
                // Raised after failures too, so listeners can show LastError.
                if (!_disposed) Updated?.Invoke();
            }
            while (_refreshAgain && !_disposed);
        }
        finally
        {
            // In finally so an exception cannot leave refreshes permanently blocked.
            _refreshing = false;
        }
    }

    // 调用方（天气设置点“保存并刷新”）会无条件再起一路刷新，两路网络返回顺序不确定，必须以本轮请求时的设置为准，
    // 否则先返回的旧响应会把刚保存的城市/坐标覆盖掉。
    private static bool SettingsUnchanged(AppSettings s, bool auto, double initialLat, double initialLon, string? initialCity)
        => s.WeatherAutoLocate == auto && s.WeatherLat == initialLat && s.WeatherLon == initialLon && s.WeatherCity == initialCity;

    /// <summary>
    /// utcNow is a parameter so results do not depend on the clock. Missing required properties
    /// make GetProperty throw, which RefreshAsync reports as a failed pass.
    /// </summary>
    internal static WeatherData ParseForecast(string json, string city, DateTimeOffset utcNow)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var cur = root.GetProperty("current");
        // timezone=auto：API 已把时间换算成地点本地。用 utcNow + utc_offset_seconds 推算当地时间。
        var utcOffsetSec = root.TryGetProperty("utc_offset_seconds", out var uoff) ? uoff.GetInt32() : 0;
        // Example: utcNow at 23:30 UTC with utc_offset_seconds 28800 gives localNow 07:30 on the
        // following day, so LocalDate is that next day.
        var localNow = utcNow.UtcDateTime.AddSeconds(utcOffsetSec);
        var data = new WeatherData
        {
            Temperature = cur.GetProperty("temperature_2m").GetDouble(),
            Humidity = cur.TryGetProperty("relative_humidity_2m", out var h) ? h.GetInt32() : 0,
            WindSpeed = cur.TryGetProperty("wind_speed_10m", out var w) ? w.GetDouble() : 0,
            Kind = ParseWmo(cur.GetProperty("weather_code").GetInt32()),
            City = city,
            IsDay = !cur.TryGetProperty("is_day", out var d) || d.GetInt32() == 1,
            LocalDate = localNow.Date,
            UpdatedAt = utcNow.LocalDateTime,
        };
        var daily = root.GetProperty("daily");
        var times = daily.GetProperty("time");
        var codes = daily.GetProperty("weather_code");
        var maxs = daily.GetProperty("temperature_2m_max");
        var mins = daily.GetProperty("temperature_2m_min");
        // Taking the shortest array, capped at 5, keeps every index below in range even if the
        // arrays disagree in length.
        var n = Math.Min(5, Math.Min(times.GetArrayLength(), Math.Min(codes.GetArrayLength(), Math.Min(maxs.GetArrayLength(), mins.GetArrayLength()))));
        for (int i = 0; i < n; i++)
        {
            // Null entries skip the whole day, so Daily can hold fewer than n items.
            if (maxs[i].ValueKind != JsonValueKind.Number) continue;
            if (mins[i].ValueKind != JsonValueKind.Number) continue;
            if (codes[i].ValueKind != JsonValueKind.Number) continue;
            data.Daily.Add(new DailyItem
            {
                Date = DateTime.Parse(times[i].GetString()!, CultureInfo.InvariantCulture),
                Max = maxs[i].GetDouble(),
                Min = mins[i].GetDouble(),
                Kind = ParseWmo(codes[i].GetInt32())
            });
        }

        // 逐小时预报（从地点当前本地时点起 6 小时），供天气详情页
        if (root.TryGetProperty("hourly", out var hourly))
        {
            var hTimes = hourly.GetProperty("time");
            var hTemps = hourly.GetProperty("temperature_2m");
            var hCodes = hourly.GetProperty("weather_code");
            var hm = Math.Min(hTimes.GetArrayLength(), Math.Min(hTemps.GetArrayLength(), hCodes.GetArrayLength()));
            // Truncated to the hour so the current hour's slot is kept: localNow 14:37 gives
            // 14:00, yielding 14:00 to 19:00 when all values are numeric.
            var startLocal = new DateTime(localNow.Year, localNow.Month, localNow.Day, localNow.Hour, 0, 0);
            // Stops once six items are collected; slots before startLocal or with null values are
            // skipped and do not count.
            for (int i = 0; i < hm && data.Hourly.Count < 6; i++)
            {
                var t = DateTime.Parse(hTimes[i].GetString()!, CultureInfo.InvariantCulture);
                if (t < startLocal) continue;
                if (hTemps[i].ValueKind != JsonValueKind.Number) continue;
                if (hCodes[i].ValueKind != JsonValueKind.Number) continue;
                data.Hourly.Add(new HourlyItem
                {
                    Time = t,
                    Temperature = hTemps[i].GetDouble(),
                    Kind = ParseWmo(hCodes[i].GetInt32())
                });
            }
        }

        return data;
    }

    /// <summary>
    /// Tries two IP services in order and returns null when neither yields a usable place.
    /// </summary>
    private async Task<(double lat, double lon, string city)?> TryIpLocateAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(BuildIpLocateUrl());
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Requires success true and a non-empty city; anything else falls through to the
            // second service.
            if (root.TryGetProperty("success", out var ok) && ok.GetBoolean()
                && root.TryGetProperty("city", out var cityEl))
            {
                var city = cityEl.GetString() ?? "";
                if (city.Length > 0)
                    return (root.GetProperty("latitude").GetDouble(), root.GetProperty("longitude").GetDouble(), city);
            }
        }
        catch (Exception ex) { App.Log("ipwho.is 定位失败（尝试国内节点）: " + ex.Message); }

        // 备用：ipip.net。首行形如：当前 IP：x.x.x.x  来自于：中国 广东 深圳 ...
        try
        {
            var text = await _http.GetStringAsync(BuildIpipLocateUrl());
            const string marker = "来自于：";
            var idx = text.IndexOf(marker, StringComparison.Ordinal);
            if (idx >= 0)
            {
                // Takes everything after the marker and splits on space, tab or ideographic space;
                // RemoveEmptyEntries collapses runs, and only the first three tokens are used.
                var loc = text[(idx + marker.Length)..].Split(new[] { ' ', '\t', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
                // loc[0]=中国 loc[1]=广东 loc[2]=深圳。逐级降级：市 → 省。
                // 候选名与国家名相同时跳过。
                var cand = loc.Length >= 3 ? loc[2] : loc.Length >= 2 ? loc[1] : string.Empty;
                // With one token or fewer, cand is empty and nothing is geocoded.
                if (cand.Length > 0 && !string.Equals(cand, loc.Length > 0 ? loc[0] : "", StringComparison.Ordinal))
                {
                    var geo = await GeocodeAsync(cand); // 走完整链路（含内置表、Open-Meteo 地理编码与 Nominatim 兜底）
                    // GeocodeAsync signals not found with (0,0), so only a nonzero result is
                    // accepted.
                    if (geo.lat != 0 || geo.lon != 0) { App.Log($"IP 定位（国内节点）: {geo.city}"); return geo; }
                }
            }
        }
        catch (Exception ex) { App.Log("ipip.net 定位失败: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// Returns (0,0, trimmed input) for blank input or when every source fails; otherwise the name
    /// may be the source's own form rather than the input.
    /// </summary>
    public async Task<(double lat, double lon, string city)> GeocodeAsync(string city)
    {
        city = (city ?? string.Empty).Trim();
        if (city.Length == 0)
            return (0, 0, city);

        // ① 内置中国城市坐标表（离线优先，没命中再走下面网络）
        if (ChinaCityGeo.TryFind(city, out var builtin))
        {
            App.Log($"城市命中内置表: {builtin.city}（{builtin.lat:0.##}, {builtin.lon:0.##}）");
            return builtin;
        }

        // ② Open-Meteo 地理编码
        try
        {
            var json = await _http.GetStringAsync(BuildGeocodeUrl(city));
            using var doc = JsonDocument.Parse(json);
            // A response without results throws here and falls through to Nominatim, like an empty
            // array does.
            var results = doc.RootElement.GetProperty("results");
            if (results.GetArrayLength() > 0)
            {
                var r = results[0];
                var name = r.TryGetProperty("name", out var n) ? n.GetString() ?? city : city;
                return (r.GetProperty("latitude").GetDouble(), r.GetProperty("longitude").GetDouble(), name);
            }
        }
        catch (Exception ex) { App.Log("Open-Meteo 地理编码失败（尝试 Nominatim）: " + ex.Message); }

        // ③ Nominatim（OpenStreetMap）兜底
        try
        {
            var json = await _http.GetStringAsync(BuildNominatimUrl(city));
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.GetArrayLength() > 0)
            {
                var r = doc.RootElement[0];
                // Nominatim sends coordinates as strings, parsed with invariant culture.
                var lat = double.Parse(r.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture);
                var lon = double.Parse(r.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture);
                var display = r.TryGetProperty("display_name", out var dn) ? dn.GetString() ?? city : city;
                // Keeps the first comma-separated part of display_name, e.g. "A, B, C" becomes
                // "A", falling back to the input if empty.
                var first = display.Split(',')[0].Trim();
                return (lat, lon, first.Length > 0 ? first : city);
            }
        }
        catch (Exception ex) { App.Log("Nominatim 地理编码失败: " + ex.Message); }

        App.Log("城市未找到: " + city);
        return (0, 0, city);
    }

    /// <summary>
    /// The var pattern always matches; the result is true only when a nonzero coordinate came back.
    /// </summary>
    public async Task<bool> ValidateCityAsync(string city) => (await GeocodeAsync(city)) is var (lat, lon, _) && (lat != 0 || lon != 0);

    /// <summary>
    /// Showers 80 to 82 count as Rain, 85 to 86 as Snow, and every code from 95 up as Thunder; gaps
    /// such as 4 or 70 give Unknown.
    /// </summary>
    private static WeatherKind ParseWmo(int code) => code switch
    {
        0 => WeatherKind.Clear,
        1 or 2 => WeatherKind.PartlyCloudy,
        3 => WeatherKind.Overcast,
        45 or 48 => WeatherKind.Fog,
        >= 51 and <= 57 => WeatherKind.Drizzle,
        >= 61 and <= 67 => WeatherKind.Rain,
        >= 80 and <= 82 => WeatherKind.Rain,
        >= 71 and <= 77 => WeatherKind.Snow,
        >= 85 and <= 86 => WeatherKind.Snow,
        >= 95 => WeatherKind.Thunder,
        _ => WeatherKind.Unknown,
    };

    public void Dispose()
    {
        // Set first so an in-flight pass stops at its next disposed check instead of touching the
        // disposed client or raising Updated.
        _disposed = true;
        _timer.Stop();
        _retryTimer.Stop();
        _http.Dispose();
    }
}
