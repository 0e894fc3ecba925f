/*
 * Keeps pomodoro focus sessions and abandon times in one JSON document, which the constructor
 * loads once and each record call rewrites whole under one lock. Readers get copies of the lists,
 * and CalculateHeatmap turns any session list into daily levels.
 */
using System.IO;
using System.Text.Json;
using SydaFen.Models;

namespace SydaFen.Services.Tasks;

/// <summary>One heatmap cell: the focus minutes of a day and its level 0–4.</summary>
public sealed record FocusHeatmapDay(DateOnly Date, double TotalMinutes, int Level);

/// <summary>
/// 专注审计：番茄钟结算的专注记录与放弃时间，存于 %AppData%\FenriNor\time-audit.json。
/// </summary>
public sealed class TimeAuditService
{
    private sealed class AuditDocument
    {
        public List<PomodoroSessionRecord> Sessions { get; set; } = new();
        public List<DateTime> Abandoned { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly string _filePath;
    private AuditDocument _doc = new();
    /// <summary>Set when the file could not be read: nothing is written over it then.</summary>
    private string? _loadError;

    public TimeAuditService(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(Environment.GetFolderPath
        (Environment.SpecialFolder.ApplicationData), "FenriNor", "time-audit.json");
        if (!File.Exists(_filePath)) return;
        try
        {
            var doc = JsonSerializer.Deserialize<AuditDocument>(File.ReadAllText(_filePath));
            // A document missing either list is ignored, and the empty one stays in place.
            if (doc?.Sessions != null && doc.Abandoned != null) _doc = doc;
        }
        catch (Exception ex) { _loadError = ex.Message; App.Log("TimeAudit: " + ex.Message); }
    }

    public void RecordSession(Guid? taskId, string topic, string? tag, DateTime start, DateTime end)
    {
        // Zero or negative spans are dropped, so sessions recorded here always have a positive
        // Duration.
        if (end <= start) return;
        lock (_lock)
        {
            _doc.Sessions.Add(new PomodoroSessionRecord(Guid.NewGuid(), taskId, topic ?? "", tag ?? "", start, end, end - start));
            Save();
        }
    }

    public void RecordAbandoned(DateTime at)
    {
        lock (_lock)
        {
            _doc.Abandoned.Add(at);
            Save();
        }
    }

    /// <summary>
    /// The copy is taken under the lock, so callers can enumerate it while records are being added.
    /// </summary>
    public IReadOnlyList<PomodoroSessionRecord> GetAllSessions() { lock (_lock) return _doc.Sessions.ToList(); }

    public IReadOnlyList<DateTime> GetAllAbandonedTimestamps() { lock (_lock) return _doc.Abandoned.ToList(); }

    /// <summary>
    /// One cell per day from <paramref name="from"/> to <paramref name="to"/> inclusive. Level 0 is
    /// no focus, then under 25 minutes, under an hour, under two hours, and two hours or more.
    /// </summary>
    public static IReadOnlyList<FocusHeatmapDay> CalculateHeatmap(IEnumerable<PomodoroSessionRecord> sessions, DateOnly from, DateOnly to)
    {
        var list = sessions.ToList();
        var days = new List<FocusHeatmapDay>();
        // An empty list comes back when from is after to.
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var start = day.ToDateTime(TimeOnly.MinValue);
            var minutes = FocusWorkspacePolicy.PeriodFocusMinutes(list, start, start.AddDays(1));
            // Example: 30 minutes gives level 2, exactly 25 also gives 2, and 120 gives 4.
            int level = minutes <= 0 ? 0 : minutes < 25 ? 1 : minutes < 60 ? 2 : minutes < 120 ? 3 : 4;
            days.Add(new FocusHeatmapDay(day, minutes, level));
        }
        return days;
    }

    private void Save()
    {
        // After a failed load this throws, so RecordSession and RecordAbandoned raise an
        // IOException to their caller once the record is already in memory.
        if (_loadError != null) throw new IOException("专注记录文件无法读取，已停止写入：" + _loadError);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        string tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_doc));
        // File.Replace needs an existing target, hence Move for the first write; either way the
        // old file stays until the temp file is fully written.
        if (File.Exists(_filePath)) File.Replace(tmp, _filePath, null);
        else File.Move(tmp, _filePath);
    }
}
