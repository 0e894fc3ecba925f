/*
 * Supplies one English quote per day and keeps it current. Start wires a one-minute dispatcher
 * timer and a network-availability handler, then loads the disk cache and calls RefreshAsync. All
 * these routes end in RefreshAsync, which throttles attempts, fetches and validates an online
 * quote, stores it as Current, rewrites the cache and raises Updated through Notify on the UI
 * dispatcher. When neither an online nor a cached quote is available, a fixed list picked by day
 * number is shown. _onlineDate records which day the shown quote belongs to and decides whether
 * more refreshes are needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace SydaFen.Services;

public sealed record DailyQuote(string Text, string Source, DateTime Date);

public sealed partial class DailyQuoteService : IDisposable
{
    public static DailyQuoteService Instance { get; } = new();

    /// <summary>
    /// Starts as today's offline selection, so Current is never null before the cache or the
    /// network answers.
    /// </summary>
    public DailyQuote Current { get; private set; } = Offline(DateTime.Today);
    public string Status { get; private set; } = "English · offline daily selection";
    public event Action? Updated;
    /// <summary>Why the last online refresh failed (type and message); null after a success.</summary>
    public string? DebugLastError { get; private set; }
    public bool LastRefreshFailed { get; private set; }
    /// <summary>
    /// Alias of Status, not a separate mode value.
    /// </summary>
    public string DebugMode => Status;

    /// <summary>
    /// The eight-second timeout bounds each fetch, and a response over 64 KiB fails the request
    /// like any other refresh error.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 65536
    };
    /// <summary>
    /// Cancelled by Dispose to abort an in-flight fetch; the resulting exception is dropped because
    /// the catch checks _disposed first.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// One permit, so at most one refresh runs at a time; callers that find it taken return at once
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DispatcherTimer? _timer;
    /// <summary>
    /// Environment.TickCount64 of the last fetch attempt; 0 means none yet, which lets the first
    /// call skip the throttle.
    /// </summary>
    private long _lastAttempt;
    /// <summary>
    /// Day of the quote last taken from the cache or the network; DateTime.MinValue until one
    /// arrives, which the catch in RefreshAsync uses to tell "nothing yet" from "stale cache".
    /// </summary>
    private DateTime _onlineDate;
    private bool _started;
    private bool _disposed;

    private static readonly (string Text, string Source)[] OfflineQuotes =
    [
        ("We are such stuff as dreams are made on.", "William Shakespeare · The Tempest"),
        ("There is no charm equal to tenderness of heart.", "Jane Austen · Emma"),
        ("Brevity is the soul of wit.", "William Shakespeare · Hamlet"),
        ("Nothing will come of nothing.", "William Shakespeare · King Lear")
    ];

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MomiDesk", "daily-quote-en.json");

    private static DailyQuote Offline(DateTime day)
    {
        // DayNumber counts days since DateOnly.MinValue, so each calendar day maps to one entry
        // and consecutive days rotate: 739000 % 4 = 0 gives the first entry, the next day the
        // second.
        var selected = OfflineQuotes[DateOnly.FromDateTime(day).DayNumber % OfflineQuotes.Length];
        return new DailyQuote(selected.Text, selected.Source, day);
    }

    /// <summary>
    /// Accepts non-blank text of at most 2000 characters that has at least one ASCII letter and no
    /// character from the Hiragana/Katakana block (U+3040–U+30FF) or U+3400–U+9FFF; "Hello 世界"
    /// fails on 世.
    /// </summary>
    internal static bool IsEnglishText(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 2000 &&
        value.Any(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z') &&
        !value.Any(c => c is >= '\u3040' and <= '\u30ff' or >= '\u3400' and <= '\u9fff');

    public void Start()
    {
        if (_started || _disposed) return;
        _started = true;
        NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
        // A DispatcherTimer binds to the calling thread's dispatcher, so Start belongs on the UI
        // thread for Tick to run there.
        _timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += Tick;
        _timer.Start();
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Reads on a thread-pool thread; a missing file gives null and a file over 64 KiB is
            // not parsed.
            var cached = await Task.Run(() =>
                File.Exists(CachePath) && new FileInfo(CachePath).Length <= 65536
                    ? JsonSerializer.Deserialize<DailyQuote>(File.ReadAllText(CachePath))
                    : null);
            if (_disposed) return;
            // A cache is rejected on the same text check as online data, on an empty or overlong
            // source, or on a future date; 300 leaves room for the suffix RefreshAsync adds to a
            // source of up to 240 characters.
            if (cached != null && IsEnglishText(cached.Text)
                && !string.IsNullOrWhiteSpace(cached.Source)
                && cached.Source.Length <= 300
                && cached.Date.Date <= DateTime.Today)
            {
                Current = cached;
                // A cache from today counts as fetched, so the RefreshAsync below returns without
                // a network call.
                _onlineDate = cached.Date.Date;
                Status = "English · cached " + cached.Date.ToString("yyyy-MM-dd");
                Notify();
            }
        }
        catch (Exception ex) { App.Log("(quote) English cache unavailable: " + ex.GetType().Name); }
        // Runs even when the cache failed, so a bad file still leads to an online attempt.
        await RefreshAsync();
    }

    private void Tick(object? sender, EventArgs e)
    {
        if (_onlineDate != DateTime.Today) _ = RefreshAsync();
    }

    private void NetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // The event arrives on a background thread, so the refresh is posted to the UI dispatcher.
        if (e.IsAvailable && !_disposed)
            Application.Current?.Dispatcher.BeginInvoke(() => _ = RefreshAsync());
    }

    public async Task RefreshAsync(bool force = false)
    {
        // force skips only the already-have-today check, not the throttle or the gate.
        if (_disposed || (!force && _onlineDate == DateTime.Today)) return;
        var now = Environment.TickCount64;
        // Unforced calls need 60 s since the last attempt, forced ones 10 s: an attempt at tick
        // 100000 and a call at 130000 are 30000 ms apart, so only a forced call proceeds.
        if (_lastAttempt != 0 && now - _lastAttempt < (force ? 10_000 : 60_000)) return;
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            if (_disposed) return;
            _lastAttempt = now;
            string json = await _http.GetStringAsync("https://zenquotes.io/api/today", _stop.Token);
            using var doc = JsonDocument.Parse(json);
            // Expects a JSON array whose first element holds the text in q and the author in a;
            // any other shape throws into the catch.
            var item = doc.RootElement[0];
            string text = item.GetProperty("q").GetString() ?? "";
            string source = item.GetProperty("a").GetString() ?? "Unknown";
            if (!IsEnglishText(text) || source.Length > 240) throw new InvalidDataException("Invalid English quote");
            Current = new DailyQuote(text.Trim(), source.Trim() + " · ZenQuotes.io", DateTime.Today);
            _onlineDate = DateTime.Today;
            DebugLastError = null; LastRefreshFailed = false;
            Status = "English · ZenQuotes.io · " + DateTime.Today.ToString("yyyy-MM-dd");
            // Listeners get the new quote before the cache write, so a slow or failed write does
            // not hold up the display.
            Notify();
            string payload = JsonSerializer.Serialize(Current);
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // Written to a temporary file and moved over the cache so a reader never sees half
                // a file; the finally removes the temporary file when the move did not happen.
                string temp = CachePath + ".tmp";
                try
                {
                    File.WriteAllText(temp, payload);
                    File.Move(temp, CachePath, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            });
        }
        catch (Exception ex)
        {
            if (_disposed) return;
            DebugLastError = ex.GetType().Name + ": " + ex.Message; LastRefreshFailed = true;
            // The offline pick replaces Current only when no cached or online quote exists;
            // otherwise the old quote stays with a status saying refresh is unavailable.
            if (_onlineDate == DateTime.MinValue) Current = Offline(DateTime.Today);
            Status = _onlineDate == DateTime.MinValue ? "English · offline daily selection" : "English · cached, online refresh unavailable";
            App.Log("(quote) English refresh unavailable: " + ex.GetType().Name);
            Notify();
        }
        finally { _gate.Release(); }
    }

    private void Notify()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (_disposed || dispatcher == null || dispatcher.HasShutdownStarted) return;
        // On the UI thread Updated is raised directly; otherwise it is posted there and _disposed
        // is checked again when it runs.
        if (dispatcher.CheckAccess())
        {
            Updated?.Invoke();
            return;
        }
        dispatcher.BeginInvoke(() =>
        {
            if (!_disposed)
                Updated?.Invoke();
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
        if (_timer != null) { _timer.Stop(); _timer.Tick -= Tick; }
        _stop.Cancel();
        _http.Dispose();
        Updated = null;
    }
}
