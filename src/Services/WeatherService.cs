/*
 * Fetches current, hourly and daily weather for one place and exposes it as Current, raising
 * Updated after each refresh pass. The place comes from the settings, or from OS location, IP
 * lookup or geocoding when it is missing. RefreshAsync drives the work: it reads the settings, may
 * auto-locate, geocodes when coordinates or the name are missing, and fetches from the backend
 * weather proxy with a MET Norway fallback (Open-Meteo in test mode). Each source has its own
 * parser that normalises the response into WeatherData. A pass whose settings change during an
 * await is thrown away and rerun, and overlapping calls are folded into the running loop. A
 * 30-minute timer and a 20-second retry timer start further passes, and results go to a JSON file
 * that the public constructor reloads, so old data stays visible offline.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Account;

namespace SydaFen.Services;

/// <summary>
/// 天气服务（两档降级）：
///   1. 优先走 valvivio-auth-hk 的 weather-proxy Edge Function（和风天气，持 AQI/户外指数/生活建议；本地缓存 30 分钟）
///   2. 失败时降级 MET Norway（国际，无需 key，仅天气基础）
/// 测试模式下直接请求 Open-Meteo。
/// 城市经 Open-Meteo / Nominatim 地理编码解析为经纬度；输出经 ParseProxyForecast / ParseMetNoForecast / ParseForecast 归一为 WeatherData。
/// 缓存：内存（30min）+ %AppData%/FenriNor/weather_cache.json；断网 / 失败时继续展示上次数据，不报错。
/// </summary>
public sealed class WeatherService : IDisposable
{
    /// <summary>
    /// Used for every outgoing request in this class. Dispose disposes it, including a client
    /// handed in through the internal constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Called at the start of every refresh pass, so settings edited between passes are picked up
    /// on the next pass.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Invoked only when a pass resolves a city or coordinates that differ from the stored
    /// settings, after those settings have been overwritten.
    /// </summary>
    private readonly Action _save;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One-shot in practice: its Tick handler stops it before refreshing, so each Start yields a
    /// single retry 20 seconds later.
    /// </summary>
    private readonly DispatcherTimer _retryTimer;
    /// <summary>
    /// True only through the internal constructor. It requests Open-Meteo directly and skips OS
    /// geolocation, the in-memory freshness check, and both reading and writing the disk cache.
    /// </summary>
    private readonly bool _isTestMode;
    /// <summary>
    /// Last good forecast, or the one loaded from disk. A failed pass leaves it untouched, so the
    /// previous data keeps showing.
    /// </summary>
    private WeatherData? _last;
    /// <summary>
    /// Set while a RefreshAsync loop runs. A call arriving meanwhile only sets _refreshAgain and
    /// returns at once, and the running loop then makes another pass for it.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Also set by the loop itself when the settings changed mid-pass, which forces a fresh pass
    /// with the new values.
    /// </summary>
    private bool _refreshAgain;
    private bool _disposed;
    private bool _started;
    /// <summary>
    /// Counts consecutive failures since the last success. A retry is scheduled only while it is
    /// below 5 before incrementing, so at most five automatic retries follow a run of failures.
    /// </summary>
    private int _retryCount = 0;
    public WeatherData? Current => _last;
    /// <summary>
    /// True only when there is no data at all, neither fetched nor loaded from disk. A failed
    /// refresh with cached data still reports online.
    /// </summary>
    public bool IsOffline => _last is null;
    public string? LastError { get; private set; }
    /// <summary>有数据时触发（Dispatcher 线程）。</summary>
    public event Action? Updated;

    /// <summary>
    /// Sits under the roaming application-data folder and is recomputed on each access.
    /// SaveDiskCache creates the folder if it is missing.
    /// </summary>
    private static string DiskCachePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenriNor", "weather_cache.json");

    /// <summary>
    /// The 8-second timeout applies to every request below, including the geolocation and geocoding
    /// fallbacks. A timeout throws, and each caller's catch moves on to its next source.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Every request from this client carries this product token, including those to the public
        // geocoding services.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("FenriNor/2.3 (+https://auth.weather-desk.example)");
        return c;
    }

    /// <summary>
    /// Production path: settings come from the running App, and the previous forecast is loaded
    /// from disk before any refresh so Current is usable immediately.
    /// </summary>
    public WeatherService()
        : this(CreateClient(), () => App.CurrentApp.Settings, () => App.CurrentApp.SaveSettings(), testMode: false)
    {
        // Runs only here, so test instances always start with no data.
        LoadDiskCache();
    }

    /// <summary>
    /// Test entry point with an injected client and settings. It sets test mode and skips the disk
    /// cache.
    /// </summary>
    internal WeatherService(HttpClient http, Func<AppSettings> settings, Action save)
        : this(http, settings, save, testMode: true)
    {
    }

    /// <summary>
    /// Shared setup. The timers are created but not started; Start or EnsureStarted must run before
    /// any background refresh happens.
    /// </summary>
    private WeatherService(HttpClient http, Func<AppSettings> settings, Action save, bool testMode)
    {
        _http = http; _settings = settings; _save = save;
        _isTestMode = testMode;
        // Background priority keeps the periodic refresh behind UI work on the dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMinutes(30) };
        // Forced: the last result is always just under 30 minutes old at a tick, so the cache
        // check would skip every other refresh.
        _timer.Tick += async (_, _) => await RefreshAsync(force: true);
        _retryTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(20) };
        // Not forced. If a same-city result under 30 minutes old exists by then, the retry only
        // raises Updated and makes no request.
        _retryTimer.Tick += async (_, _) => { _retryTimer.Stop(); await RefreshAsync(); };
    }

    /// <summary>
    /// Open-Meteo 预报端点（测试模式使用）。
    /// </summary>
    public static string BuildForecastUrl(double lat, double lon) =>
        "https://api.open-meteo.com/v1/forecast" +
        $"?latitude={lat.ToString(CultureInfo.InvariantCulture)}&longitude={lon.ToString(CultureInfo.InvariantCulture)}" +
        "&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m,is_day" +
        "&hourly=temperature_2m,weather_code&daily=weather_code,temperature_2m_max,temperature_2m_min" +
        "&timezone=auto&forecast_days=5";

    /// <summary>
    /// TrimEnd('/') avoids a double slash when the base URL ends with '/'. Invariant culture keeps
    /// '.' as the decimal separator in any locale, and a null city becomes an empty parameter.
    /// </summary>
    public static string BuildProxyUrl(string supabaseBaseUrl, double lat, double lon, string city) =>
        $"{supabaseBaseUrl.TrimEnd('/')}/functions/v1/weather-proxy" +
        $"?lat={lat.ToString(CultureInfo.InvariantCulture)}&lon={lon.ToString(CultureInfo.InvariantCulture)}&city={Uri.EscapeDataString(city ?? string.Empty)}";

    /// <summary>MET Norway 降级源（国际，无需 key，WMO 坐标格式 2 位小数）。</summary>
    public static string BuildMetNoUrl(double lat, double lon) =>
        "https://api.met.no/weatherapi/locationforecast/2.0/compact" +
        $"?lat={lat.ToString("0.00", CultureInfo.InvariantCulture)}&lon={lon.ToString("0.00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Asks for a single Chinese-language match. GeocodeAsync reads only the first result.
    /// </summary>
    public static string BuildGeocodeUrl(string city) =>
        $"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(city)}" + "&count=1&language=zh&format=json";

    /// <summary>城市候选（Open-Meteo 地理编码，最多 <paramref name="count"/> 条）。</summary>
    public static string BuildGeocodeSearchUrl(string query, int count = 6) =>
        $"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(query)}&count={count}&language=zh&format=json";

    /// <summary>城市定位 API（OpenStreetMap Nominatim，地理编码回退源）。</summary>
    public static string BuildNominatimUrl(string city) =>
        $"https://nominatim.openstreetmap.org/search?format=json&limit=1&accept-language=zh&q={Uri.EscapeDataString(city)}";

    /// <summary>城市候选（Nominatim，最多 <paramref name="limit"/> 条）。</summary>
    public static string BuildNominatimSearchUrl(string query, int limit = 6) =>
        $"https://nominatim.openstreetmap.org/search?format=json&limit={limit}&accept-language=zh&addressdetails=1&q={Uri.EscapeDataString(query)}";

    /// <summary>
    /// addressdetails=1 makes the response include the "address" object that ReverseGeocodeAsync
    /// reads its district and city fields from.
    /// </summary>
    public static string BuildNominatimReverseUrl(double lat, double lon) =>
        $"https://nominatim.openstreetmap.org/reverse?format=json&lat={lat.ToString(CultureInfo.InvariantCulture)}&lon={lon.ToString(CultureInfo.InvariantCulture)}&zoom=14&accept-language=zh&addressdetails=1";

    /// <summary>反向地理编码（仅返回城市名称）。中国 ISP 常可直连。</summary>
    public static string BuildBigDataCloudReverseUrl(double lat, double lon) =>
        $"https://api.bigdatacloud.net/data/reverse-geocode-client?latitude={lat.ToString(CultureInfo.InvariantCulture)}&longitude={lon.ToString(CultureInfo.InvariantCulture)}&localityLanguage=zh";

    /// <summary>IP 定位（免费可直连，备用源）。</summary>
    public static string BuildIpLocateUrl() => "https://ipwho.is/?lang=zh-CN";

    /// <summary>国内 VPN 备用；位置为「国家 省 市 ISP」，可安全解析。</summary>
    public static string BuildIpipLocateUrl() => "https://myip.ipip.net/";

    /// <summary>启动天气流程（幂等）。应在配置加载完成后由 App 或宠物启动时调用。</summary>
    public void EnsureStarted()
    {
        // Idempotent guard. Start itself has no such check, so a second Start would trigger
        // another refresh, which the running loop absorbs.
        if (_disposed || _started) return;
        _started = true;
        Start();
    }

    /// <summary>启动后台刷新（每 30min）并立即刷一次。受设置开关控制由调用方决定。</summary>
    public void Start()
    {
        // Setting the flag here too means a direct Start also blocks any later EnsureStarted.
        _started = true;
        _timer.Start();
        // Fire-and-forget. Failures are handled inside RefreshAsync and reported through LastError
        // and Updated.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Non-forced overload, used by Start and the retry timer. It may be answered from the
    /// in-memory result.
    /// </summary>
    public Task RefreshAsync() => RefreshAsync(force: false);

    /// <param name="force">为 true 时跳过内存缓存并重新定位（用户主动保存天气设置）。</param>
    public async Task RefreshAsync(bool force)
    {
        // After Dispose no pass starts, and passes in flight return at their next _disposed check
        // without raising Updated.
        if (_disposed) return;
        // The caller's Task completes now, before its requested pass has actually run. The running
        // loop also keeps its own force value for the rerun.
        if (_refreshing) { _refreshAgain = true; return; }

        _refreshing = true;
        try
        {
            // Each iteration is one full pass. It repeats while another call or a mid-pass
            // settings change has asked for a rerun.
            do
            {
                // Cleared first so that only requests arriving during this pass cause another
                // iteration.
                _refreshAgain = false;
                // The values captured on the next lines are the snapshot that SettingsUnchanged
                // compares the live settings object against after each await.
                var s = _settings();
                bool auto = s.WeatherAutoLocate;
                double initialLat = s.WeatherLat, initialLon = s.WeatherLon;
                string initialCity = s.WeatherCity;

                // Freshness shortcut. For example, with a result for 北京市 updated at 10:00, a
                // non-forced call at 10:20 for 北京市 only raises Updated; at 10:31, or for another
                // city, it fetches.
                if (!force && !_isTestMode && _last != null
                    && string.Equals(_last.City, initialCity, StringComparison.OrdinalIgnoreCase)
                    && DateTime.Now - _last.UpdatedAt < TimeSpan.FromMinutes(30))
                {
                    // The continue jumps to the loop condition. _refreshAgain is still false
                    // unless another call arrived, so the loop normally ends here.
                    if (!_disposed) Updated?.Invoke();
                    continue;
                }

                try
                {
                    // 自动定位：IP 定位失败则退回手动配置的城市/经纬度
                    double lat = initialLat, lon = initialLon; string city = initialCity;
                    // Auto-locate overrides the stored city and coordinates only when some source
                    // succeeds; otherwise the manual values captured above are used.
                    if (auto)
                    {
                        var located = await TryIpLocateAsync();
                        if (located is { } l) (lat, lon, city) = (l.lat, l.lon, l.city);
                    }
                    // The user may have switched city or auto-locate while the lookup was awaited.
                    // The stale location is dropped and the pass restarts with the new settings.
                    if (!SettingsUnchanged(ref s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }

                    // 经纬度有效 → 直接用坐标；否则地理编码城市名
                    if ((lat == 0 && lon == 0) || string.IsNullOrWhiteSpace(city))
                    {
                        // GeocodeAsync returns (0, 0, city) when nothing matches. The check just
                        // below turns that into the user-facing error.
                        var (glat, glon, gcity) = await GeocodeAsync(city);
                        lat = glat; lon = glon; city = gcity;
                    }
                    // Same stale-settings check, repeated after every await that could span a
                    // settings edit.
                    if (!SettingsUnchanged(ref s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    // Zero for both coordinates is the "not found" marker throughout this class. A
                    // blank name after geocoding also counts as unresolved.
                    if ((lat == 0 && lon == 0) || string.IsNullOrWhiteSpace(city))
                        throw new InvalidOperationException("未能定位城市，请在天气设置中选择城市");

                    WeatherData forecast;
                    // Test mode goes straight to Open-Meteo, so tests need no backend
                    // configuration.
                    if (_isTestMode)
                    {
                        // On test instances the disposal check right after this await is the only
                        // one before parsing.
                        var json = await _http.GetStringAsync(BuildForecastUrl(lat, lon));
                        if (_disposed) return;
                        if (!SettingsUnchanged(ref s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                        // Parse errors here, such as a missing "current" or "daily" object, land
                        // in the catch below like network errors.
                        forecast = ParseForecast(json, city, DateTimeOffset.UtcNow);
                    }
                    else
                    {
                        // Tries the proxy and then MET Norway. It throws only when MET Norway also
                        // fails.
                        forecast = await FetchCommercialForecastAsync(lat, lon, city);
                        if (_disposed) return;
                        if (!SettingsUnchanged(ref s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    }

                    // Writes the resolved location back only when it differs, for example after
                    // auto-location or geocoding. This avoids a settings save on every refresh.
                    if (s.WeatherCity != city || s.WeatherLat != lat || s.WeatherLon != lon)
                    {
                        s.WeatherCity = city; s.WeatherLat = lat; s.WeatherLon = lon;
                        _save();
                    }
                    // The new forecast replaces the previous one only after the settings check
                    // passed, so a stale location's data is never shown.
                    _last = forecast;
                    LastError = null;
                    // A success resets the retry budget and cancels any pending retry.
                    _retryCount = 0;
                    _retryTimer.Stop();
                    // The disk cache is written only on success, so a failed pass never overwrites
                    // the last good data on disk.
                    if (!_isTestMode) SaveDiskCache(forecast);
                }
                catch (Exception ex)
                {
                    // Errors that arrive after Dispose are dropped silently.
                    if (_disposed) return;
                    // A failure caused by a location the user has just replaced is not reported;
                    // the pass reruns with the new settings.
                    if (!SettingsUnchanged(ref s, auto, initialLat, initialLon, initialCity)) { _refreshAgain = true; continue; }
                    // InvalidOperationException carries the messages raised by this class, such as
                    // "city not located" or "no MET Norway data", and these are shown to the user.
                    // Any other error gets a generic message.
                    LastError = ex is InvalidOperationException ? ex.Message : "天气更新失败，请检查网络或稍后重试";
                    App.Log($"天气刷新失败: {ex.GetType().Name}");
                    // 有缓存则继续展示；重试
                    if (_retryCount++ < 5)
                    {
                        // Stop before Start restarts the 20-second interval instead of keeping an
                        // earlier, shorter countdown.
                        _retryTimer.Stop();
                        _retryTimer.Start();
                    }
                }
                // Raised after every completed pass, successful or not, so listeners can refresh
                // both the data and LastError.
                if (!_disposed) Updated?.Invoke();
            } while (_refreshAgain && !_disposed);
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// 优先 weather-proxy（和风天气，主地址与备用地址依次尝试）；均失败则降级 MET Norway。
    /// </summary>
    private async Task<WeatherData> FetchCommercialForecastAsync(double lat, double lon, string city)
    {
        // Loaded on every fetch, so configuration changes take effect without recreating the
        // service.
        var cfg = SupabaseConfig.Load();
        if (cfg.IsConfigured)
        {
            // The primary and fallback bases are tried in order. Blank entries are dropped, and a
            // fallback equal to the primary (ignoring case) is tried only once.
            var bases = new[] { cfg.Url, cfg.FallbackUrl }.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var b in bases)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, BuildProxyUrl(b, lat, lon, city));
                    // The anonymous key always goes in the apikey header.
                    req.Headers.TryAddWithoutValidation("apikey", cfg.AnonKey);
                    var token = (System.Windows.Application.Current as App)?.AuthService.CurrentSession?.AccessToken;
                    // A signed-in user's access token is preferred as the bearer token; without a
                    // session the anonymous key is sent instead.
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (!string.IsNullOrEmpty(token) ? token : cfg.AnonKey));
                    // A non-success status is not thrown. It simply moves on to the next base URL.
                    using var resp = await _http.SendAsync(req);
                    // A body that fails to parse throws inside the try, so it is logged and the
                    // next base, then MET Norway, is tried.
                    if (resp.IsSuccessStatusCode)
                        return ParseProxyForecast(await resp.Content.ReadAsStringAsync(), city, DateTimeOffset.UtcNow);
                }
                catch (Exception ex) { App.Log($"天气代理请求失败: {ex.GetType().Name}"); }
            }
        }
        
        // 代理失败，降级 MET Norway
        var metJson = await _http.GetStringAsync(BuildMetNoUrl(lat, lon));
        // Reached when the proxy is not configured or every base failed. Errors from this request
        // propagate to RefreshAsync.
        return ParseMetNoForecast(metJson, city, DateTimeOffset.UtcNow);
    }

    /// <summary>解析 valvivio-auth-hk 的 weather-proxy 返回格式。</summary>
    internal static WeatherData ParseProxyForecast(string json, string fallbackCity, DateTimeOffset utcNow)
    {
        // The proxy JSON must have a "current" object; every other field falls back to a default
        // when absent.
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // A missing or null provider or attribution gets fixed default labels.
        var provider = r.TryGetProperty("provider", out var pProv) ? (pProv.GetString() ?? "qweather") : "qweather";
        var attribution = r.TryGetProperty("attribution", out var aProv) ? (aProv.GetString() ?? "数据来源：和风天气") : "数据来源：和风天气";
        var proxyCity = r.TryGetProperty("city", out var cProp) ? cProp.GetString() : null;
        // Picks the display name. For example, a panel choice 北京市海淀区 beats a proxy value 北京市,
        // while an empty panel name falls back to the proxy's name.
        var city = ShouldPreferFallbackCity(fallbackCity, proxyCity) ? fallbackCity
            : !string.IsNullOrWhiteSpace(proxyCity) ? proxyCity : fallbackCity;
        // An updatedAt from the proxy is used when it parses; otherwise the caller's time is used.
        // Either way it is converted to machine-local time, which also sets LocalDate.
        var updatedAt = r.TryGetProperty("updatedAt", out var u) && DateTimeOffset.TryParse(u.GetString(), out var ut)
            ? ut.LocalDateTime : utcNow.LocalDateTime;

        // GetProperty throws when "current" is absent. FetchCommercialForecastAsync then treats
        // this base as failed.
        var cur = r.GetProperty("current");
        var data = new WeatherData
        {
            Provider = provider,
            Attribution = attribution,
            City = city,
            Temperature = cur.TryGetProperty("temp", out var t) ? t.GetDouble() : 0,
            Humidity = cur.TryGetProperty("humidity", out var h) ? h.GetInt32() : 0,
            WindSpeed = cur.TryGetProperty("windSpeed", out var ws) ? ws.GetDouble() : 0,
            WindDir = cur.TryGetProperty("windDir", out var wd) ? (wd.GetString() ?? "") : "",
            KindDisplayText = cur.TryGetProperty("text", out var kt) ? (kt.GetString() ?? "") : "",
            Kind = ParseKindName(cur.TryGetProperty("kind", out var k) ? k.GetString() : null),
            IsDay = !cur.TryGetProperty("isDay", out var iv) || iv.GetBoolean(),
            LocalDate = updatedAt.Date,
            UpdatedAt = updatedAt,
        };

        // Daily and hourly sections are optional. A missing section or a non-array value leaves
        // that list empty.
        if (r.TryGetProperty("daily", out var daily) && daily.ValueKind == JsonValueKind.Array)
        {
            // Take(5) runs before the date check, so entries with unparseable dates reduce the
            // count below five rather than being replaced.
            foreach (var d in daily.EnumerateArray().Take(5))
            {
                // Each entry with a date may still lack other fields. Max and Min then default to
                // 0, and sunrise and sunset to fixed clock strings.
                if (d.TryGetProperty("date", out var ds) && DateTime.TryParse(ds.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd))
                    data.Daily.Add(new DailyItem
                    {
                        Date = dd,
                        Max = d.TryGetProperty("max", out var mx) ? mx.GetDouble() : 0,
                        Min = d.TryGetProperty("min", out var mn) ? mn.GetDouble() : 0,
                        Kind = ParseKindName(d.TryGetProperty("kind", out var dk) ? dk.GetString() : null),
                        Text = d.TryGetProperty("text", out var dt) ? (dt.GetString() ?? "") : "",
                        Sunrise = d.TryGetProperty("sunrise", out var sr) ? (sr.GetString() ?? "06:30") : "06:30",
                        Sunset = d.TryGetProperty("sunset", out var ss) ? (ss.GetString() ?? "17:00") : "17:00",
                    });
            }
        }
        // Up to 24 hourly entries in response order, each converted to machine-local time.
        if (r.TryGetProperty("hourly", out var hourly) && hourly.ValueKind == JsonValueKind.Array)
        {
            foreach (var hr in hourly.EnumerateArray().Take(24))
            {
                // Hours whose time string fails to parse are skipped, with no replacement.
                if (hr.TryGetProperty("time", out var ts) && DateTimeOffset.TryParse(ts.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ht))
                    data.Hourly.Add(new HourlyItem
                    {
                        Time = ht.LocalDateTime,
                        Temperature = hr.TryGetProperty("temp", out var ht2) ? ht2.GetDouble() : 0,
                        Kind = ParseKindName(hr.TryGetProperty("kind", out var hk) ? hk.GetString() : null),
                    });
            }
        }
        return data;
    }

    /// <summary>
    /// 解析 MET Norway 2.0/compact 格式并归一为 WeatherData。
    /// </summary>
    internal static WeatherData ParseMetNoForecast(string json, string city, DateTimeOffset utcNow)
    {
        // Expects the compact shape properties.timeseries. A missing path throws and fails the
        // refresh.
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var timeseries = r.GetProperty("properties").GetProperty("timeseries");
        // An empty series cannot supply current conditions, so it throws InvalidOperationException
        // and RefreshAsync shows this message.
        if (timeseries.GetArrayLength() == 0)
            throw new InvalidOperationException("MET Norway 无天气数据");

        // The first timeseries entry is treated as "now"; no time comparison is made for current
        // conditions.
        var current = timeseries[0];
        var cur = current.GetProperty("data").GetProperty("instant").GetProperty("details");
        // When neither the 1-hour nor the 6-hour summary exists, the symbol is empty. Kind then
        // becomes Unknown and IsDay stays true.
        var curSymbol = GetMetNoSymbol(current.GetProperty("data"));

        // Units are converted so the values match the other parsers. For example, a wind of 5 m/s
        // becomes 18.0 km/h, and a humidity of 72.6 becomes 73.
        var data = new WeatherData
        {
            Provider = "metno",
            Attribution = "数据来源：MET Norway",
            City = city,
            Temperature = cur.TryGetProperty("air_temperature", out var t) ? t.GetDouble() : 0,
            Humidity = cur.TryGetProperty("relative_humidity", out var h) ? (int)Math.Round(h.GetDouble()) : 0,
            WindSpeed = cur.TryGetProperty("wind_speed", out var ws) ? Math.Round(ws.GetDouble() * 3.6, 1) : 0, // m/s -> km/h
            Kind = ParseMetNoSymbol(curSymbol),
            IsDay = !curSymbol.Contains("_night", StringComparison.OrdinalIgnoreCase),
            LocalDate = utcNow.LocalDateTime.Date,
            UpdatedAt = utcNow.LocalDateTime,
        };

        // 聚合小时与日预报
        var dailyMap = new SortedDictionary<DateTime, (double Min, double Max, WeatherKind Kind)>();
        // A single pass over every entry fills both the hourly list and the per-day min, max and
        // representative kind.
        foreach (var ts in timeseries.EnumerateArray())
        {
            // Entries with a missing or unparseable time are skipped entirely and add to neither
            // list.
            if (!ts.TryGetProperty("time", out var timeEl) || !DateTimeOffset.TryParse(timeEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                continue;
            
            var localTime = time.LocalDateTime;
            var tsData = ts.GetProperty("data");
            // Read without a fallback, so an entry lacking air_temperature throws and fails the
            // whole parse.
            var tempInstant = tsData.GetProperty("instant").GetProperty("details").GetProperty("air_temperature").GetDouble();
            var kind = ParseMetNoSymbol(GetMetNoSymbol(tsData));

            // Keeps up to 24 entries starting one hour before now. For example, at 14:20 local the
            // first kept hour may be 13:20 or later.
            if (data.Hourly.Count < 24 && localTime >= utcNow.LocalDateTime.AddHours(-1))
            {
                data.Hourly.Add(new HourlyItem
                {
                    Time = localTime,
                    Temperature = tempInstant,
                    Kind = kind
                });
            }

            // Grouping uses the machine's local calendar date, not the forecast location's.
            var dKey = localTime.Date;
            if (!dailyMap.TryGetValue(dKey, out var dVal))
            {
                dailyMap[dKey] = (tempInstant, tempInstant, kind);
            }
            else
            {
                // Min and max cover every instant of the day. The kind comes from the latest entry
                // between 10:00 and 15:00, otherwise from the day's first entry; for example,
                // 09:00 rain, 12:00 clear and 18:00 cloudy give clear.
                dailyMap[dKey] = (
                    Math.Min(dVal.Min, tempInstant),
                    Math.Max(dVal.Max, tempInstant),
                    (localTime.Hour >= 10 && localTime.Hour <= 15) ? kind : dVal.Kind
                );
            }
        }

        // SortedDictionary yields dates in ascending order, so these are the first five local
        // dates. Today counts even if only a few hours remain.
        foreach (var kvp in dailyMap.Take(5))
        {
            data.Daily.Add(new DailyItem
            {
                Date = kvp.Key,
                Min = kvp.Value.Min,
                Max = kvp.Value.Max,
                Kind = kvp.Value.Kind
            });
        }

        return data;
    }

    /// <summary>
    /// Prefers the 1-hour summary and falls back to the 6-hour one. Distant entries in the series
    /// often carry only the longer period.
    /// </summary>
    private static string GetMetNoSymbol(JsonElement dataEl)
    {
        if (dataEl.TryGetProperty("next_1_hours", out var n1h) && n1h.TryGetProperty("summary", out var s1h) && s1h.TryGetProperty("symbol_code", out var sym1h))
            return sym1h.GetString() ?? "";
        if (dataEl.TryGetProperty("next_6_hours", out var n6h) && n6h.TryGetProperty("summary", out var s6h) && s6h.TryGetProperty("symbol_code", out var sym6h))
            return sym6h.GetString() ?? "";
        // An empty symbol maps to Unknown in ParseMetNoSymbol.
        return "";
    }

    /// <summary>
    /// Substring matching, so the order of checks decides the result for combined symbols.
    /// </summary>
    private static WeatherKind ParseMetNoSymbol(string symbol)
    {
        var s = (symbol ?? "").ToLowerInvariant();
        // Checked first so that a symbol containing both rain and thunder is classed as Thunder.
        if (s.Contains("thunder")) return WeatherKind.Thunder;
        if (s.Contains("snow") || s.Contains("sleet")) return WeatherKind.Snow;
        // Must come before the plain "rain" test, since any "lightrain..." symbol also contains
        // "rain".
        if (s.Contains("lightrain") || s.Contains("drizzle")) return WeatherKind.Drizzle;
        if (s.Contains("rain")) return WeatherKind.Rain;
        if (s.Contains("fog")) return WeatherKind.Fog;
        // Must come before "cloudy", which "partlycloudy" also contains. Symbols containing "fair"
        // are treated as partly cloudy.
        if (s.Contains("partlycloudy") || s.Contains("fair")) return WeatherKind.PartlyCloudy;
        if (s.Contains("cloudy")) return WeatherKind.Overcast;
        if (s.Contains("clearsky")) return WeatherKind.Clear;
        return WeatherKind.Unknown;
    }

    /// <summary>WeatherKind 枚举名解析（兼容 Edge Function 输出的 Kind 字符串）。</summary>
    private static WeatherKind ParseKindName(string? name) =>
        Enum.TryParse<WeatherKind>(name, ignoreCase: true, out var k) ? k : WeatherKind.Unknown;

    /// <summary>
    /// A missing file, unreadable file or JSON mismatch all leave _last as null without any error.
    /// </summary>
    private void LoadDiskCache()
    {
        try
        {
            if (!System.IO.File.Exists(DiskCachePath)) return;
            var json = System.IO.File.ReadAllText(DiskCachePath);
            // The file holds a serialized WeatherData. Its UpdatedAt feeds the 30-minute freshness
            // check in RefreshAsync.
            var w = JsonSerializer.Deserialize<WeatherData>(json);
            if (w != null) _last = w;
        }
        catch { }
    }

    /// <summary>
    /// Overwrites the whole file each time. Write failures are ignored, so only the in-memory copy
    /// may be current.
    /// </summary>
    private static void SaveDiskCache(WeatherData data)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(DiskCachePath);
            // Guards against a null or empty directory name before creating the folder.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(DiskCachePath, JsonSerializer.Serialize(data));
        }
        catch { }
    }

    /// <summary>解析 Open-Meteo 响应 JSON 并归一为 WeatherData（internal 供单测）。</summary>
    internal static WeatherData ParseForecast(string json, string city, DateTimeOffset utcNow)
    {
        // Requires the "current" and "daily" objects and the current temperature_2m and
        // weather_code fields. Humidity, wind, is_day and the hourly block are optional.
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var cur = r.GetProperty("current");
        // With timezone=auto, the offset shifts "now" into the forecast location's clock; without
        // the field, UTC is used.
        var utcOffsetSeconds = r.TryGetProperty("utc_offset_seconds", out var offsetProp) ? offsetProp.GetInt32() : 0;
        // For example, 03:20 UTC with an offset of 28800 gives 11:20 location time. This sets
        // LocalDate and the hourly starting hour below.
        var localTime = utcNow.UtcDateTime.AddSeconds(utcOffsetSeconds);
        var data = new WeatherData
        {
            Temperature = cur.GetProperty("temperature_2m").GetDouble(),
            Humidity = cur.TryGetProperty("relative_humidity_2m", out var h) ? h.GetInt32() : 0,
            WindSpeed = cur.TryGetProperty("wind_speed_10m", out var ws) ? ws.GetDouble() : 0,
            Kind = ParseWmo(cur.GetProperty("weather_code").GetInt32()),
            City = city,
            IsDay = !cur.TryGetProperty("is_day", out var idv) || idv.GetInt32() == 1,
            LocalDate = localTime.Date,
            UpdatedAt = utcNow.LocalDateTime,
        };
        // Parallel arrays indexed by day. GetProperty throws if any of them is missing.
        var daily = r.GetProperty("daily");
        var times = daily.GetProperty("time");
        var codes = daily.GetProperty("weather_code");
        var maxs = daily.GetProperty("temperature_2m_max");
        var mins = daily.GetProperty("temperature_2m_min");
        // Clamps to five days and to the shortest array, so unequal array lengths cannot index
        // past an end.
        int n = new[] { 5, times.GetArrayLength(), codes.GetArrayLength(), maxs.GetArrayLength(), mins.GetArrayLength() }.Min();
        for (int k = 0; k < n; k++)
        {
            // Days with a null max, min or code are skipped, so fewer than n days may be added.
            if (maxs[k].ValueKind != JsonValueKind.Number || mins[k].ValueKind != JsonValueKind.Number || codes[k].ValueKind != JsonValueKind.Number) continue;
            data.Daily.Add(new DailyItem
            {
                Date = DateTime.Parse(times[k].GetString()!, CultureInfo.InvariantCulture),
                Max = maxs[k].GetDouble(),
                Min = mins[k].GetDouble(),
                Kind = ParseWmo(codes[k].GetInt32()),
            });
        }

        // Hourly data is optional here and keeps at most six entries.
        if (r.TryGetProperty("hourly", out var hourly))
        {
            var hTimes = hourly.GetProperty("time");
            var hTemps = hourly.GetProperty("temperature_2m");
            var hCodes = hourly.GetProperty("weather_code");
            // Reuses n for the hourly arrays, again clamped to the shortest one.
            n = new[] { hTimes.GetArrayLength(), hTemps.GetArrayLength(), hCodes.GetArrayLength() }.Min();
            // Truncates the location time to the whole hour. In the 11:20 example the first kept
            // hour is 11:00.
            var currentHour = new DateTime(localTime.Year, localTime.Month, localTime.Day, localTime.Hour, 0, 0);
            for (int k = 0; k < n && data.Hourly.Count < 6; k++)
            {
                var time = DateTime.Parse(hTimes[k].GetString()!, CultureInfo.InvariantCulture);
                // Hours already past are skipped. The loop stops once six entries are kept or the
                // arrays run out.
                if (time < currentHour) continue;
                if (hTemps[k].ValueKind != JsonValueKind.Number || hCodes[k].ValueKind != JsonValueKind.Number) continue;
                data.Hourly.Add(new HourlyItem
                {
                    Time = time,
                    Temperature = hTemps[k].GetDouble(),
                    Kind = ParseWmo(hCodes[k].GetInt32()),
                });
            }
        }
        return data;
    }

    /// <summary>代理的 city 若仍是粗粒度市名（不足区县级），优先用面板选择的定位名。</summary>
    private static bool ShouldPreferFallbackCity(string fallbackCity, string? proxyCity)
    {
        // Without a panel name there is nothing to prefer, so the proxy's name is used, or the
        // empty name if the proxy has none.
        if (string.IsNullOrWhiteSpace(fallbackCity)) return false;
        // With a panel name but no proxy name, the panel name wins.
        if (string.IsNullOrWhiteSpace(proxyCity)) return true;
        var fb = fallbackCity.Trim();
        var px = proxyCity.Trim();
        // Names that match apart from case and surrounding whitespace keep the proxy's version.
        if (string.Equals(fb, px, StringComparison.OrdinalIgnoreCase)) return false;
        // A panel name ending in 区, 县 or 旗, or containing '·', is treated as finer than city level
        // and always wins.
        if (fb.EndsWith("区", StringComparison.Ordinal) || fb.EndsWith("县", StringComparison.Ordinal)
            || fb.EndsWith("旗", StringComparison.Ordinal) || fb.Contains('·'))
            return true;
        // For example, proxy 杭州市 gives 杭州, and panel 杭州西湖 contains it and is longer, so it wins. A
        // one-character base never triggers this rule.
        var poorCity = px.TrimEnd('市');
        return poorCity.Length >= 2 && fb.Contains(poorCity, StringComparison.OrdinalIgnoreCase) && fb.Length > px.Length;
    }

    /// <summary>行政区拆分结果（城市+区县）时拼成可搜索的查询词。</summary>
    internal static string FormatDistrictLocation(string? city, string? district)
    {
        // Null inputs become empty strings, so either part may be missing.
        var c = (city ?? string.Empty).Trim();
        var d = (district ?? string.Empty).Trim();
        // One empty part returns the other unchanged, and both empty returns an empty string.
        if (d.Length == 0) return c;
        if (c.Length == 0) return d;
        // Only trailing '市' characters are removed before comparing. For example, 北京市 becomes 北京.
        var cBase = c.TrimEnd('市');
        // The city and district name the same place, as with 上海市 and 上海市, so only the district is
        // returned to avoid repeating it.
        if (string.Equals(cBase, d.TrimEnd('市', '区', '县'), StringComparison.OrdinalIgnoreCase)) return d;
        // A district already prefixed by the city, such as 杭州市西湖区 under 杭州市, is returned as is.
        if (d.StartsWith(cBase, StringComparison.OrdinalIgnoreCase)) return d;
        // Otherwise the parts are joined with no separator. For example, 北京市 and 海淀区 give 北京市海淀区.
        return c + d;
    }

    /// <summary>
    /// 自动定位：
    ///   主：Windows.Devices.Geolocation.Geolocator（Windows Location API，与系统定位服务一致）；
    ///   取得坐标后反向地理编码拿到「城市+区县」级别的位置名。
    /// 降级：Geolocator 不可用或无权限时，退回 IP 公网定位（ipwho.is / ipip.net）。
    /// </summary>
    private async Task<(double lat, double lon, string city)?> TryIpLocateAsync()
    {
        // 主：Windows 原生定位（非仅 IP）
        if (!_isTestMode)
        {
            // A device fix is used only when reverse geocoding also names it; otherwise the IP
            // sources below are tried.
            var osLoc = await TryWindowsGeolocateAsync();
            if (osLoc is { } loc)
            {
                // The district-level name from reverse geocoding is the only label accepted for a
                // device fix.
                var reversed = await ReverseGeocodeAsync(loc.lat, loc.lon);
                if (!string.IsNullOrWhiteSpace(reversed))
                {
                    App.Log($"系统定位（精确到区）: {reversed}");
                    return (loc.lat, loc.lon, reversed!);
                }
            }
        }

        // 降级 1：ipwho.is（国外 IP 定位）
        try
        {
            // ipwho.is returns JSON with a success flag. A failure or exception moves on to the
            // second IP source.
            var json = await _http.GetStringAsync(BuildIpLocateUrl());
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A response without success set to true falls through to the second IP source without
            // throwing.
            if (r.TryGetProperty("success", out var ok) && ok.GetBoolean())
            {
                double lat = r.GetProperty("latitude").GetDouble();
                double lon = r.GetProperty("longitude").GetDouble();
                string city = r.TryGetProperty("city", out var c) ? (c.GetString() ?? "") : "";
                // A result with no city name is ignored even when it has coordinates.
                if (city.Length > 0)
                {
                    // Reverse geocoding refines the label to district level when it can; otherwise
                    // the city name from the IP service is used.
                    var reversed = await ReverseGeocodeAsync(lat, lon);
                    var label = !string.IsNullOrWhiteSpace(reversed) ? reversed! : city;
                    return (lat, lon, label);
                }
            }
        }
        catch (Exception ex) { App.Log($"ipwho.is 定位失败（尝试国内节点）: {ex.Message}"); }

        // 降级 2：myip.ipip.net（国内 VPN 场景）。
        try
        {
            // myip.ipip.net returns plain text, which is parsed from the text after the marker
            // below.
            var text = await _http.GetStringAsync(BuildIpipLocateUrl());
            // Without the marker the text is ignored and the method returns null.
            int i = text.IndexOf("来自于：", StringComparison.Ordinal);
            if (i >= 0)
            {
                // Splits on spaces, tabs and ideographic spaces. For example, "中国 浙江 杭州 电信" gives
                // four parts.
                var parts = text[(i + "来自于：".Length)..].Split(new[] { ' ', '\t', '\u3000' }, StringSplitOptions.RemoveEmptyEntries);
                // Takes the third part when there are three or more, else the second. In the
                // example this gives 杭州.
                string province = parts.Length >= 3 ? parts[2] : (parts.Length >= 2 ? parts[1] : "");
                // A fourth part counts as a district only when it ends in 区 or 县. In the example
                // 电信 does not, so district stays null.
                string? district = parts.Length >= 4 && (parts[3].EndsWith('区') || parts[3].EndsWith('县')) ? parts[3] : null;
                // Rejects a result that only repeats the first part, such as 中国 中国, which names no
                // finer place.
                if (province.Length > 0 && !string.Equals(province, parts.Length != 0 ? parts[0] : "", StringComparison.Ordinal))
                {
                    // With a district the query becomes city plus district through
                    // FormatDistrictLocation; otherwise the single place name is geocoded.
                    string query = district != null ? FormatDistrictLocation(province, district) : province;
                    var (lat, lon, geoCity) = await GeocodeAsync(query);
                    // A (0, 0) geocode result means not found, so this source yields nothing.
                    if (lat != 0 || lon != 0)
                    {
                        string label;
                        // A query with a district is already district-level, so it is used as the
                        // label without reverse geocoding.
                        if (district != null)
                        {
                            label = query;
                        }
                        else
                        {
                            // Without a district, reverse geocoding may find a finer label;
                            // otherwise the geocoder's name is used.
                            var reversed = await ReverseGeocodeAsync(lat, lon);
                            label = !string.IsNullOrWhiteSpace(reversed) ? reversed! : geoCity;
                        }
                        App.Log($"IP 定位（国内节点）: {label}");
                        return (lat, lon, label);
                    }
                }
            }
        }
        catch (Exception ex) { App.Log($"ipip.net 定位失败: {ex.Message}"); }
        return null;
    }

    /// <summary>Windows Location API：Geolocator。用户在「隐私与安全 → 地理位置」开启定位服务时可拿到坐标。</summary>
    private static async Task<(double lat, double lon)?> TryWindowsGeolocateAsync()
    {
        try
        {
            // Access requests are capped at 2 seconds. A timeout, a refusal or an unavailable API
            // all end up as null.
            var status = await Windows.Devices.Geolocation.Geolocator.RequestAccessAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(2));
            if (status != Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed)
                return null;

            var locator = new Windows.Devices.Geolocation.Geolocator
            {
                DesiredAccuracy = Windows.Devices.Geolocation.PositionAccuracy.Default
            };
            // Accepts a fix cached up to 10 minutes earlier and waits at most 3 seconds for a new
            // one, with an outer 3-second cap around the call.
            var pos = await locator.GetGeopositionAsync(TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(3)).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
            var c = pos.Coordinate.Point.Position;
            // A (0, 0) position is treated as no fix, matching the not-found marker used elsewhere
            // in this class.
            if (c.Latitude == 0 && c.Longitude == 0) return null;
            return (c.Latitude, c.Longitude);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>反向地理编码：坐标 → 「北京市海淀区」。优先 Nominatim，回退 BigDataCloud（中国 ISP 直连更稳）。</summary>
    public async Task<string?> ReverseGeocodeAsync(double lat, double lon)
    {
        // (0, 0) is the not-found marker, so no request is made for it.
        if (lat == 0 && lon == 0) return null;
        try
        {
            // Nominatim is tried first. Any exception or an empty result moves on to BigDataCloud.
            var json = await _http.GetStringAsync(BuildNominatimReverseUrl(lat, lon));
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // A response without an address object falls through to BigDataCloud.
            if (r.TryGetProperty("address", out var addr))
            {
                // The first non-empty string among these keys is taken. For a city, "state" is the
                // last resort when no city, town or municipality is present.
                var district = FirstNonEmpty(addr, "city_district", "district", "suburb", "county");
                var city = FirstNonEmpty(addr, "city", "town", "municipality", "state");
                var joined = FormatDistrictLocation(city, district);
                // When both district and city are missing the joined result is empty, and
                // BigDataCloud is tried.
                if (!string.IsNullOrWhiteSpace(joined)) return joined;
            }
        }
        catch (Exception ex) { App.Log($"Nominatim 反向地理编码失败: {ex.Message}"); }

        // 回退：BigDataCloud client 端反向编码（免费、无需 API key、中国 ISP 直连）
        try
        {
            // Same shape of result from another service: locality serves as the district, and city
            // or principalSubdivision as the city.
            var json = await _http.GetStringAsync(BuildBigDataCloudReverseUrl(lat, lon));
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // With no locality, the city or province name alone is returned.
            var district = FirstNonEmpty(r, "locality");
            var joined = FormatDistrictLocation(FirstNonEmpty(r, "city", "principalSubdivision"), district);
            if (!string.IsNullOrWhiteSpace(joined)) return joined;
        }
        catch (Exception ex) { App.Log($"BigDataCloud 反向地理编码失败: {ex.Message}"); }
        return null;
    }

    /// <summary>
    /// Checks the keys in the order given and returns the first string value that is non-blank
    /// after trimming.
    /// </summary>
    private static string? FirstNonEmpty(JsonElement obj, params string[] keys)
    {
        foreach (var k in keys)
        {
            // Numbers, objects and nulls are skipped, so a key holding a non-string never counts.
            if (obj.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return null;
    }

    /// <summary>
    /// 按关键字搜索城市列表（设置面板实时建议专用）。
    /// 依次合并 Nominatim（返回「城市 + 区县」名）、Open-Meteo 与内置城市表的结果，
    /// 去重后最多 8 条。
    /// </summary>
    public async Task<IReadOnlyList<WeatherLocationCandidate>> SearchCitiesAsync(string query, CancellationToken ct = default)
    {
        // A null or blank query returns an empty list without any request.
        query = (query ?? string.Empty).Trim();
        var list = new List<WeatherLocationCandidate>();
        if (query.Length == 0) return list;

        // 首选：Nominatim，中国城市搜索准确
        try
        {
            // The cancellation token is passed to the request and the body read, so a newer
            // keystroke can abort this search.
            using var nResp = await _http.GetAsync(BuildNominatimSearchUrl(query), ct);
            if (nResp.IsSuccessStatusCode)
            {
                using var nDoc = JsonDocument.Parse(await nResp.Content.ReadAsStringAsync(ct));
                // A non-array body adds nothing. Items without a parsable lat or lon are skipped.
                if (nDoc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var item in nDoc.RootElement.EnumerateArray())
                        if (double.TryParse(item.GetProperty("lat").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                            && double.TryParse(item.GetProperty("lon").GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                        {
                            // The first comma-separated segment of display_name is the fallback
                            // label when no district is known.
                            var display = (item.TryGetProperty("display_name", out var dnEl) ? (dnEl.GetString() ?? "") : "").Split(',')[0].Trim();
                            string? district = null, city = null, prefecture = null, country = null;
                            if (item.TryGetProperty("address", out var addr))
                            {
                                district = FirstNonEmpty(addr, "city_district", "district", "suburb", "county");
                                city = FirstNonEmpty(addr, "city", "town", "municipality");
                                prefecture = FirstNonEmpty(addr, "state");
                                country = FirstNonEmpty(addr, "country");
                            }
                            // A known district is combined with the city, or with the state when
                            // there is no city. Otherwise the display name is used, or failing
                            // that the query itself.
                            var cityName = !string.IsNullOrWhiteSpace(district)
                                ? FormatDistrictLocation(city ?? prefecture, district)
                                : (!string.IsNullOrWhiteSpace(display) ? display : query);
                            // The secondary line lists state, city and country joined by " · ".
                            // Blank entries, duplicates and anything equal to the main name are
                            // left out.
                            var meta = string.Join(" · ",
                                new[] { prefecture, city, country }.Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, cityName, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
                            // Nominatim results are added first, so they take precedence when the
                            // eight-item cap is reached.
                            TryAddCandidate(list, new WeatherLocationCandidate(cityName, cityName, meta, lat, lon));
                        }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { App.Log($"Nominatim 城市搜索失败: {ex.Message}"); }

        try
        {
            // Open-Meteo results only fill slots left after Nominatim, and duplicates are filtered
            // out by TryAddCandidate.
            using var resp = await _http.GetAsync(BuildGeocodeSearchUrl(query), ct);
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // A response with no results array (for example, no match) adds nothing.
                if (doc.RootElement.TryGetProperty("results", out var res)
                    && res.ValueKind == JsonValueKind.Array)
                    foreach (var item in res.EnumerateArray())
                    {
                        string name = item.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "") : "";
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        double lat = item.GetProperty("latitude").GetDouble();
                        double lon = item.GetProperty("longitude").GetDouble();
                        var district = FirstNonEmpty(item, "admin3");
                        var prefecture = FirstNonEmpty(item, "admin2");
                        var province = FirstNonEmpty(item, "admin1");
                        var country = FirstNonEmpty(item, "country");
                        // admin3 is treated as a district only when the name contains it. The name
                        // is then rebuilt with the prefecture, or with the province when there is
                        // no prefecture.
                        var cityName = !string.IsNullOrWhiteSpace(district) && name.Contains(district, StringComparison.OrdinalIgnoreCase)
                            ? FormatDistrictLocation(prefecture ?? province, district)
                            : name;
                        var meta = string.Join(" · ",
                            new[] { province, prefecture, country }.Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, cityName, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
                        TryAddCandidate(list, new WeatherLocationCandidate(cityName, cityName, meta, lat, lon));
                    }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { App.Log($"Open-Meteo 城市搜索失败: {ex.Message}"); }

        // At most four built-in matches are added last. They only fill space left under the
        // eight-item cap.
        foreach (var hit in ChinaCityGeo.Search(query, 4))
            TryAddCandidate(list, new WeatherLocationCandidate(hit.Name, hit.Name, "中国常用城市", hit.Lat, hit.Lon));

        return list;
    }

    /// <summary>
    /// 地理编码：先查内置城市表；再 Open-Meteo Geocoding API；
    /// 失败回退 Nominatim（OpenStreetMap，中国城市支持良好）。
    /// 返回 (lat, lon, city)；都失败返回 (0,0,city)。
    /// </summary>
    public async Task<(double lat, double lon, string city)> GeocodeAsync(string city)
    {
        // The trimmed name is also what comes back in the not-found result.
        city = (city ?? string.Empty).Trim();
        if (city.Length == 0) return (0, 0, city);

        // 0) 内置常用城市表（离线兜底）
        if (ChinaCityGeo.TryFind(city, out var zh))
        {
            // A match in the built-in table answers offline and skips both network lookups.
            App.Log($"城市命中内置表: {zh.Name}（{zh.Lat:0.##}, {zh.Lon:0.##}）");
            return zh;
        }

        // 1) 首选：Open-Meteo Geocoding API
        try
        {
            // Only the first Open-Meteo match is used, with its own name as the resolved label.
            var json = await _http.GetStringAsync(BuildGeocodeUrl(city));
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws when there are no matches and "results" is absent. The catch then
            // moves on to Nominatim.
            var results = doc.RootElement.GetProperty("results");
            if (results.GetArrayLength() > 0)
            {
                // An empty results array also falls through to Nominatim.
                var g = results[0];
                string name = g.TryGetProperty("name", out var nm) ? (nm.GetString() ?? city) : city;
                return (g.GetProperty("latitude").GetDouble(), g.GetProperty("longitude").GetDouble(), name);
            }
        }
        catch (Exception ex) { App.Log($"Open-Meteo 地理编码失败（尝试 Nominatim）: {ex.Message}"); }

        // 2) 回退：Nominatim（免费 OpenStreetMap 地理编码，中国城市支持良好）
        try
        {
            // Nominatim returns a JSON array of places. Only the first one is used.
            var json = await _http.GetStringAsync(BuildNominatimUrl(city));
            using var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;
            if (arr.GetArrayLength() > 0)
            {
                var item = arr[0];
                double lat = double.Parse(item.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture);
                double lon = double.Parse(item.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture);
                // 取显示名的首段（如 “北京市, 北京市, 中国” → “北京市”）
                var display = item.TryGetProperty("display_name", out var dn) ? (dn.GetString() ?? city) : city;
                // Uses the first comma-separated segment as the label, or the query when that
                // segment is blank.
                var first = display.Split(',')[0].Trim();
                return (lat, lon, string.IsNullOrWhiteSpace(first) ? city : first);
            }
        }
        catch (Exception ex) { App.Log($"Nominatim 地理编码失败: {ex.Message}"); }

        App.Log($"城市未找到: {city}");
        // (0, 0) together with the query is the not-found result. RefreshAsync and
        // ValidateCityAsync both test for it.
        return (0, 0, city);
    }

    /// <summary>城市是否能被定位（面板保存前校验）。</summary>
    public async Task<bool> ValidateCityAsync(string city)
    {
        // Runs the same lookup chain as a refresh, including the built-in table, so a city
        // accepted here is one a refresh can resolve.
        var (lat, lon, _) = await GeocodeAsync(city);
        return lat != 0 || lon != 0;
    }

    /// <summary>配置/定位关键字未变则返回 true；变了则放弃本次结果并重新刷新。</summary>
    private static bool SettingsUnchanged(ref AppSettings s, bool auto, double lat, double lon, string city) =>
        s.WeatherAutoLocate == auto && s.WeatherLat == lat && s.WeatherLon == lon && s.WeatherCity == city;

    /// <summary>
    /// Adds a candidate to the search list unless the list is full or an equivalent entry is
    /// already present.
    /// </summary>
    private static void TryAddCandidate(List<WeatherLocationCandidate> list, WeatherLocationCandidate c)
    {
        // Caps the list at eight, so earlier sources win when the list fills up.
        if (list.Count >= 8) return;
        // A duplicate has the same name, ignoring case, with both coordinates within 0.08 degrees.
        // For example, 杭州市 at 30.27, 120.15 and at 30.29, 120.16 count as one.
        if (list.Any(x => string.Equals(x.CityName, c.CityName, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(x.Lat - c.Lat) < 0.08 && Math.Abs(x.Lon - c.Lon) < 0.08)) return;
        list.Add(c);
    }

    /// <summary>WMO 代码 → WeatherKind。</summary>
    private static WeatherKind ParseWmo(int code) => code switch
    {
        0 => WeatherKind.Clear,
        1 or 2 => WeatherKind.PartlyCloudy,
        3 => WeatherKind.Overcast,
        45 or 48 => WeatherKind.Fog,
        >= 51 and <= 57 => WeatherKind.Drizzle,
        >= 61 and <= 67 => WeatherKind.Rain,
        >= 71 and <= 77 => WeatherKind.Snow,
        >= 80 and <= 82 => WeatherKind.Rain,
        >= 85 and <= 86 => WeatherKind.Snow,
        >= 95 => WeatherKind.Thunder,
        _ => WeatherKind.Unknown,
    };

    /// <summary>
    /// Sets the flag first so in-flight passes bail out at their next check. Stops both timers and
    /// disposes the HTTP client; later requests through it throw.
    /// </summary>
    public void Dispose() { _disposed = true; _timer.Stop(); _retryTimer.Stop(); _http.Dispose(); }
}
