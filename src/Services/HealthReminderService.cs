/*
 * Tracks the day's water intakes and stand-ups, schedules the next water and stand reminders, and
 * raises ReminderDue when a DispatcherTimer tick finds one due. Start loads the saved JSON state
 * and starts the timer, so call it before relying on loaded values. Each mutating method first
 * rolls state over to the new day if the date changed, then saves the whole state and raises
 * Changed. Dispose stops polling and writes a final save.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace SydaFen.Services;

/// <summary>
/// 喝水 / 久坐健康提醒模块。
/// 持久化到 %AppData%\MomiDesk\health.json，跨日自动归零。
/// </summary>
public sealed class HealthReminderService : IDisposable
{
    public const string DefaultWaterTitle = "喝水提醒";
    public const string DefaultWaterMessage = "今日已饮用 {water} / {goal} L，来喝一杯水吧";
    public const string DefaultStandTitle = "久坐提醒";
    public const string DefaultStandMessage = "已连续就坐 {minutes} 分钟，起身活动伸展一下吧";

    /// <summary>
    /// Without a path argument, state lives under the user's roaming application-data folder.
    /// </summary>
    private static readonly string DefaultFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MomiDesk", "health.json");

    /// <summary>
    /// With the slow interval, a reminder can fire up to 15 seconds after its due time.
    /// </summary>
    private static readonly TimeSpan BackgroundInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ActiveDisplayInterval = TimeSpan.FromSeconds(1);

    private readonly string _filePath;
    private readonly DispatcherTimer _timer;
    private readonly List<WaterIntakeEntry> _waterEntries = new();
    private readonly List<DateTime> _standEntries = new();
    /// <summary>
    /// The date the in-memory entries belong to; EnsureToday compares each call's time against it.
    /// </summary>
    private DateTime _today = DateTime.Today;
    /// <summary>
    /// Besides the faster interval, this flag also makes every tick raise Changed so countdown
    /// displays refresh.
    /// </summary>
    private bool _fastDisplay;
    private bool _disposed;

    // ── Public configuration ────────────────────────────────
    public bool WaterEnabled { get; private set; } = true;
    public int WaterGoalMl { get; private set; } = 2000;
    public int WaterCupMl { get; private set; } = 250;
    public int WaterIntervalMinutes { get; private set; } = 45;
    public bool StandEnabled { get; private set; } = true;
    public int StandIntervalMinutes { get; private set; } = 45;

    public string WaterReminderTitle { get; private set; } = DefaultWaterTitle;
    public string WaterReminderMessage { get; private set; } = DefaultWaterMessage;
    public string StandReminderTitle { get; private set; } = DefaultStandTitle;
    public string StandReminderMessage { get; private set; } = DefaultStandMessage;

    // ── Public state ────────────────────────────────────────
    public int TodayWaterMl => _waterEntries.Sum(e => e.AmountMl);
    public int TodayStandCount => _standEntries.Count;
    public bool CanUndoWater => _waterEntries.Count > 0;
    /// <summary>今日饮水达成百分比（0–100）。</summary>
    public int WaterProgressPercent => WaterGoalMl <= 0 ? 0 : Math.Clamp((int)Math.Round(TodayWaterMl * 100d / WaterGoalMl), 0, 100);
    /// <summary>
    /// Placeholder schedule based on construction time; Load replaces it in every branch except a
    /// JSON null record.
    /// </summary>
    public DateTime NextWaterAt { get; private set; } = DateTime.Now.AddMinutes(45);
    public DateTime NextStandAt { get; private set; } = DateTime.Now.AddMinutes(45);

    /// <summary>状态变化时触发（主线程）。</summary>
    public event Action? Changed;

    /// <summary>提醒到点时触发（主线程）。参数：符号、标题、正文。</summary>
    public event Action<string, string, string>? ReminderDue;

    public HealthReminderService(string? statePath = null)
    {
        _filePath = statePath ?? DefaultFilePath;
        // DispatcherTimer binds to the constructing thread's dispatcher, so Tick, and therefore
        // both events, run on that thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = BackgroundInterval };
        _timer.Tick += OnTick;
    }

    // ── Lifecycle ───────────────────────────────────────────
    public void Start()
    {
        if (_disposed) return;
        // Loading comes before the timer starts, so the first tick evaluates the persisted
        // schedule rather than the defaults.
        Load(DateTime.Now);
        _timer.Start();
        RaiseChanged();
    }

    /// <summary>展示可见时拉高 tick 频率；后台改回低频。</summary>
    public void SetFastDisplayActive(bool active)
    {
        // Repeating the same mode changes nothing and does not touch the timer.
        if (_disposed || _fastDisplay == active) return;
        _fastDisplay = active;
        _timer.Interval = active ? ActiveDisplayInterval : BackgroundInterval;
    }

    public TimeSpan StandRemaining(DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        if (!StandEnabled)
        {
            // While disabled, the countdown reads as a full interval rather than counting down.
            return TimeSpan.FromMinutes(StandIntervalMinutes);
        }

        var remaining = NextStandAt - time;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public TimeSpan StandElapsed(DateTime? now = null)
    {
        var cycle = TimeSpan.FromMinutes(StandIntervalMinutes);
        // Clamped to the range 0 to cycle. With a 45-minute interval and 10 minutes remaining this
        // gives 35 minutes; a remaining time longer than the cycle gives 0.
        var elapsed = cycle - StandRemaining(now);
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed > cycle ? cycle : elapsed;
    }

    // ── Record ──────────────────────────────────────────────
    public void DrinkWater(int? amountMl = null, DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        // Null uses the configured cup size; any amount is forced into 20–2000 ml.
        var amount = Math.Clamp(amountMl ?? WaterCupMl, 20, 2000);
        _waterEntries.Add(new WaterIntakeEntry(time, amount));
        // Drinking postpones the next water reminder by a full interval from the drink time, even
        // while reminders are disabled.
        NextWaterAt = time.AddMinutes(WaterIntervalMinutes);
        Save();
        RaiseChanged();
    }

    public bool UndoLastDrink(DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        if (_waterEntries.Count == 0) return false;
        // Removes the most recently added entry; NextWaterAt keeps the value the drink set.
        _waterEntries.RemoveAt(_waterEntries.Count - 1);
        Save();
        RaiseChanged();
        return true;
    }

    public void RecordStandUp(DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        _standEntries.Add(time);
        // Standing up restarts the sitting cycle from this moment, as ResetStandTimer does, but
        // also adds a record.
        NextStandAt = time.AddMinutes(StandIntervalMinutes);
        Save();
        RaiseChanged();
    }

    /// <summary>重置久坐倒计时（新循环），不减少今日起身记录。</summary>
    public void ResetStandTimer(DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        NextStandAt = time.AddMinutes(StandIntervalMinutes);
        Save();
        RaiseChanged();
    }

    // ── Config ──────────────────────────────────────────────
    public void SetWaterEnabled(bool enabled, DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        if (WaterEnabled == enabled) return;
        WaterEnabled = enabled;
        // On re-enable, a schedule already in the past is pushed a full interval ahead so the next
        // tick does not fire at once; a future one is kept.
        if (enabled && NextWaterAt <= time) NextWaterAt = time.AddMinutes(WaterIntervalMinutes);
        Save();
        RaiseChanged();
    }

    public void ToggleWaterEnabled(DateTime? now = null) => SetWaterEnabled(!WaterEnabled, now);

    public void SetStandEnabled(bool enabled, DateTime? now = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        if (StandEnabled == enabled) return;
        StandEnabled = enabled;
        if (enabled && NextStandAt <= time) NextStandAt = time.AddMinutes(StandIntervalMinutes);
        Save();
        RaiseChanged();
    }

    public void ToggleStandEnabled(DateTime? now = null) => SetStandEnabled(!StandEnabled, now);

    /// <summary>
    /// These clamps apply both to UpdateConfig input and to values read from disk.
    /// </summary>
    public static int NormalizeGoalMl(int goalMl) => Math.Clamp(goalMl, 500, 5000);
    public static int NormalizeCupMl(int cupMl) => Math.Clamp(cupMl, 50, 1000);
    public static int NormalizeIntervalMinutes(int minutes) => Math.Clamp(minutes, 15, 180);

    public void UpdateConfig(
        int? waterGoalMl = null, int? waterCupMl = null, int? waterIntervalMinutes = null,
        int? standIntervalMinutes = null, DateTime? now = null,
        string? waterReminderTitle = null, string? waterReminderMessage = null,
        string? standReminderTitle = null, string? standReminderMessage = null)
    {
        var time = now ?? DateTime.Now;
        EnsureToday(time);
        if (waterGoalMl.HasValue) WaterGoalMl = NormalizeGoalMl(waterGoalMl.Value);
        if (waterCupMl.HasValue) WaterCupMl = NormalizeCupMl(waterCupMl.Value);
        if (waterIntervalMinutes.HasValue)
        {
            WaterIntervalMinutes = NormalizeIntervalMinutes(waterIntervalMinutes.Value);
            // A new interval restarts that countdown from now, but only while the reminder is
            // enabled.
            if (WaterEnabled) NextWaterAt = time.AddMinutes(WaterIntervalMinutes);
        }
        if (standIntervalMinutes.HasValue)
        {
            StandIntervalMinutes = NormalizeIntervalMinutes(standIntervalMinutes.Value);
            if (StandEnabled) NextStandAt = time.AddMinutes(StandIntervalMinutes);
        }
        if (waterReminderTitle != null)
        {
            // Null leaves a template unchanged; blank text restores the default; titles keep at
            // most 32 characters and messages 120.
            WaterReminderTitle = NormalizeText(waterReminderTitle, DefaultWaterTitle, 32);
        }
        if (waterReminderMessage != null)
        {
            WaterReminderMessage = NormalizeText(waterReminderMessage, DefaultWaterMessage, 120);
        }
        if (standReminderTitle != null)
        {
            StandReminderTitle = NormalizeText(standReminderTitle, DefaultStandTitle, 32);
        }
        if (standReminderMessage != null)
        {
            StandReminderMessage = NormalizeText(standReminderMessage, DefaultStandMessage, 120);
        }
        Save();
        RaiseChanged();
    }

    public void ResetNotificationTemplates()
    {
        WaterReminderTitle = DefaultWaterTitle;
        WaterReminderMessage = DefaultWaterMessage;
        StandReminderTitle = DefaultStandTitle;
        StandReminderMessage = DefaultStandMessage;
        Save();
        RaiseChanged();
    }

    /// <summary>将当前提醒模板渲染为最终文案（{token} 替换为真实数值）。</summary>
    public (string Symbol, string Title, string Body) FormatNotification(bool standMode)
    {
        // Litres with one decimal place in the current culture, for example 1500 ml gives "1.5".
        // {cup} stays in millilitres, and {minutes} is the configured stand interval.
        string water = $"{TodayWaterMl / 1000d:0.0}";
        string goal = $"{WaterGoalMl / 1000d:0.0}";
        string cup = $"{WaterCupMl}";
        string minutes = $"{StandIntervalMinutes}";

        // Tokens match case-insensitively; any other brace text is left in the output.
        string Apply(string template) => template
            .Replace("{water}", water, StringComparison.OrdinalIgnoreCase)
            .Replace("{goal}", goal, StringComparison.OrdinalIgnoreCase)
            .Replace("{cup}", cup, StringComparison.OrdinalIgnoreCase)
            .Replace("{minutes}", minutes, StringComparison.OrdinalIgnoreCase);

        return standMode
            ? ("\uE805", Apply(StandReminderTitle), Apply(StandReminderMessage))
            : ("\uE81F", Apply(WaterReminderTitle), Apply(WaterReminderMessage));
    }

    /// <summary>立即触发一次提醒（不遵守开关、不推进计时）。</summary>
    public void TriggerPreviewNotification(bool standMode)
    {
        var (symbol, title, body) = FormatNotification(standMode);
        // Handler exceptions are logged and swallowed so the caller is not affected.
        try { ReminderDue?.Invoke(symbol, title, body); }
        catch (Exception ex) { App.Log($"健康试发提醒异常: {ex.Message}"); }
    }

    private static string NormalizeText(string value, string fallback, int maxLen)
    {
        // Accepts null because strings deserialized from the file may be missing.
        string trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0) return fallback;
        // Cuts at maxLen UTF-16 characters.
        return trimmed.Length > maxLen ? trimmed[..maxLen] : trimmed;
    }

    // ── Charts ──────────────────────────────────────────────
    public static int ChartStartHour(int currentHour)
    {
        int hour = Math.Clamp(currentHour, 0, 23);
        // Hours up to 17 start at 6. Later hours start 11 hours earlier, limited to 6–12: 18 gives
        // 7, 20 gives 9, and 23 gives 12.
        return hour > 17 ? Math.Clamp(hour - 11, 6, 12) : 6;
    }

    public IReadOnlyDictionary<int, int> GetHourlyWaterMl()
    {
        var result = new Dictionary<int, int>();
        foreach (var e in _waterEntries)
        {
            int hour = Math.Clamp(e.At.Hour, 0, 23);
            // Only hours that have entries appear as keys; callers must treat a missing hour as
            // zero.
            result[hour] = result.TryGetValue(hour, out var exist) ? exist + e.AmountMl : e.AmountMl;
        }
        return result;
    }

    public IReadOnlyDictionary<int, int> GetHourlyStandCounts()
    {
        var result = new Dictionary<int, int>();
        foreach (var at in _standEntries)
        {
            int hour = Math.Clamp(at.Hour, 0, 23);
            result[hour] = result.TryGetValue(hour, out var exist) ? exist + 1 : 1;
        }
        return result;
    }

    // ── Reminder polling ────────────────────────────────────
    internal void EvaluateDueReminders(DateTime now)
    {
        // A date rollover itself counts as a change, so it is saved even if no reminder fires.
        bool changed = EnsureToday(now);
        if (WaterEnabled && now >= NextWaterAt)
        {
            // The next time is set from now, not from the missed due time, so after a long gap
            // only one reminder fires. It is also set before invoking handlers, so a throwing
            // handler cannot make the reminder repeat.
            NextWaterAt = now.AddMinutes(WaterIntervalMinutes);
            changed = true;
            try
            {
                var (symbol, title, body) = FormatNotification(standMode: false);
                ReminderDue?.Invoke(symbol, title, body);
            }
            catch (Exception ex) { App.Log($"喝水提醒触发异常: {ex.Message}"); }
        }
        if (StandEnabled && now >= NextStandAt)
        {
            NextStandAt = now.AddMinutes(StandIntervalMinutes);
            changed = true;
            try
            {
                var (symbol, title, body) = FormatNotification(standMode: true);
                ReminderDue?.Invoke(symbol, title, body);
            }
            catch (Exception ex) { App.Log($"久坐提醒触发异常: {ex.Message}"); }
        }
        // Saves only; Changed is not raised here, and OnTick raises it only in fast-display mode.
        if (changed) Save();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        EvaluateDueReminders(DateTime.Now);
        if (_fastDisplay) RaiseChanged();
    }

    /// <summary>
    /// Returns true when the day rolled over. It then clears both entry lists and restarts both
    /// schedules, whatever the enabled flags are, and leaves saving to the caller.
    /// </summary>
    private bool EnsureToday(DateTime now)
    {
        if (now.Date == _today) return false;
        _today = now.Date;
        _waterEntries.Clear();
        _standEntries.Clear();
        NextWaterAt = now.AddMinutes(WaterIntervalMinutes);
        NextStandAt = now.AddMinutes(StandIntervalMinutes);
        return true;
    }

    private void RaiseChanged()
    {
        // After Dispose, subscribers are no longer notified even if a method still runs.
        if (_disposed) return;
        try { Changed?.Invoke(); }
        catch (Exception ex) { App.Log($"健康状态通知异常: {ex.Message}"); }
    }

    // ── Persistence ─────────────────────────────────────────
    private void Load(DateTime now)
    {
        // The day is set before reading, so entries from another date are discarded and a missing
        // file starts an empty day.
        _today = now.Date;
        try
        {
            if (!File.Exists(_filePath))
            {
                NextWaterAt = now.AddMinutes(WaterIntervalMinutes);
                NextStandAt = now.AddMinutes(StandIntervalMinutes);
                return;
            }

            var json = File.ReadAllText(_filePath);
            var record = JsonSerializer.Deserialize<Record>(json);
            // A file holding JSON null keeps every default.
            if (record == null) return;

            WaterEnabled = record.WaterEnabled;
            WaterGoalMl = NormalizeGoalMl(record.WaterGoalMl);
            WaterCupMl = NormalizeCupMl(record.WaterCupMl);
            WaterIntervalMinutes = NormalizeIntervalMinutes(record.WaterIntervalMinutes);
            StandEnabled = record.StandEnabled;
            StandIntervalMinutes = NormalizeIntervalMinutes(record.StandIntervalMinutes);
            WaterReminderTitle = NormalizeText(record.WaterReminderTitle, DefaultWaterTitle, 32);
            WaterReminderMessage = NormalizeText(record.WaterReminderMessage, DefaultWaterMessage, 120);
            StandReminderTitle = NormalizeText(record.StandReminderTitle, DefaultStandTitle, 32);
            StandReminderMessage = NormalizeText(record.StandReminderMessage, DefaultStandMessage, 120);

            // Entries survive only if the stored date and each entry's own date match today.
            // Non-positive amounts are dropped and the rest are clamped to 10–2000 ml.
            bool isToday = DateTime.TryParse(record.Date, out var recordDate) && recordDate.Date == now.Date;
            _waterEntries.Clear();
            _standEntries.Clear();
            if (isToday)
            {
                if (record.WaterEntries != null)
                {
                    foreach (var e in record.WaterEntries)
                    {
                        if (e.At.Date == now.Date && e.AmountMl > 0)
                            _waterEntries.Add(new WaterIntakeEntry(e.At, Math.Clamp(e.AmountMl, 10, 2000)));
                    }
                }
                if (record.StandEntries != null)
                {
                    foreach (var at in record.StandEntries)
                        if (at.Date == now.Date) _standEntries.Add(at);
                }
            }
            // A stored time is kept only if it lies in the future and at most 6 hours ahead. For
            // example, saved 14:30 at now 14:10 is kept, while at now 15:00 it becomes now plus
            // the interval.
            NextWaterAt = record.NextWaterAt is { } nw && nw > now && nw <= now.AddHours(6)
                ? nw : now.AddMinutes(WaterIntervalMinutes);
            NextStandAt = record.NextStandAt is { } ns && ns > now && ns <= now.AddHours(6)
                ? ns : now.AddMinutes(StandIntervalMinutes);
        }
        catch (Exception ex)
        {
            // Settings assigned before the failure stay in place; only both schedules are
            // restarted.
            App.Log($"健康状态读取失败（使用默认）: {ex.Message}");
            NextWaterAt = now.AddMinutes(WaterIntervalMinutes);
            NextStandAt = now.AddMinutes(StandIntervalMinutes);
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // Creates the folder on first save.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var record = new Record
            {
                SchemaVersion = 1,
                Date = _today.ToString("yyyy-MM-dd"),
                WaterEnabled = WaterEnabled,
                WaterGoalMl = WaterGoalMl,
                WaterCupMl = WaterCupMl,
                WaterIntervalMinutes = WaterIntervalMinutes,
                StandEnabled = StandEnabled,
                StandIntervalMinutes = StandIntervalMinutes,
                WaterReminderTitle = WaterReminderTitle,
                WaterReminderMessage = WaterReminderMessage,
                StandReminderTitle = StandReminderTitle,
                StandReminderMessage = StandReminderMessage,
                WaterEntries = _waterEntries.ToList(),
                StandEntries = _standEntries.ToList(),
                NextWaterAt = NextWaterAt,
                NextStandAt = NextStandAt,
            };
            var json = JsonSerializer.Serialize(record);
            var tmp = _filePath + ".tmp";
            // Writing to a temporary file and then replacing the target means a failed write
            // leaves the previous file intact. File.Replace needs an existing target, so the first
            // save moves the file instead.
            File.WriteAllText(tmp, json);
            if (File.Exists(_filePath)) File.Replace(tmp, _filePath, null);
            else File.Move(tmp, _filePath);
        }
        catch (Exception ex) { App.Log($"健康状态保存失败: {ex.Message}"); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        // The final save keeps schedules advanced by ticks since the last mutation.
        Save();
    }

    /// <summary>单次饮水记录（时间 + 毫升）。用于小时图表与今日总计。</summary>
    public sealed record WaterIntakeEntry(DateTime At, int AmountMl);

    /// <summary>
    /// Mirrors the JSON file. Property initializers supply defaults when keys are absent, and Load
    /// does not read SchemaVersion.
    /// </summary>
    private sealed class Record
    {
        public int SchemaVersion { get; set; } = 1;
        public string Date { get; set; } = string.Empty;
        public bool WaterEnabled { get; set; } = true;
        public int WaterGoalMl { get; set; } = 2000;
        public int WaterCupMl { get; set; } = 250;
        public int WaterIntervalMinutes { get; set; } = 45;
        public bool StandEnabled { get; set; } = true;
        public int StandIntervalMinutes { get; set; } = 45;
        public string WaterReminderTitle { get; set; } = DefaultWaterTitle;
        public string WaterReminderMessage { get; set; } = DefaultWaterMessage;
        public string StandReminderTitle { get; set; } = DefaultStandTitle;
        public string StandReminderMessage { get; set; } = DefaultStandMessage;
        public List<WaterIntakeEntry> WaterEntries { get; set; } = new();
        public List<DateTime> StandEntries { get; set; } = new();
        public DateTime? NextWaterAt { get; set; }
        public DateTime? NextStandAt { get; set; }
    }

}
