/*
 * Checks the task store, schedule queries, focus statistics, time audit and legacy migration
 * against files in a per-test folder. Each instance creates a fresh directory in its constructor,
 * and Dispose removes it. Stores are reopened from disk to prove persistence. Corrupt files make a
 * store refuse writes rather than overwrite them.
 */
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Tasks;

namespace SydaFen.Tests;

public sealed class TasksTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fenrinor-tasks-" + Guid.NewGuid().ToString("N"));
    private string TasksFile => Path.Combine(_dir, "tasks.json");

    public TasksTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// With no end the item is all-day; with an end it becomes a timed item spanning start to end.
    /// </summary>
    private static TaskItem Planned(string title, DateTime start, DateTime? end = null) =>
        TaskStore.Create(title, start) with { AllDay = end == null, PlannedEnd = end };

    private static PomodoroSessionRecord Session(string topic, DateTime start, double minutes) =>
        new(Guid.NewGuid(), null, topic, "", start, start.AddMinutes(minutes), TimeSpan.FromMinutes(minutes));

    [Fact]
    public void TaskStoreKeepsItemsAcrossReload()
    {
        var store = new TaskStore(TasksFile);
        var item = TaskStore.Create("写周报") with { Tags = new List<string> { "工作" } };
        store.Add(item);
        store.ToggleComplete(item.Id);

        // A new store on the same file sees the completed state and the tags, so each change is
        // written to disk.
        var reloaded = new TaskStore(TasksFile).GetById(item.Id);

        Assert.NotNull(reloaded);
        Assert.Equal("写周报", reloaded!.Title);
        Assert.True(reloaded.IsCompleted);
        Assert.Equal(new[] { "工作" }, reloaded.Tags);
    }

    [Fact]
    public void CompletingAMonthlyRepeatAddsOneNextOccurrenceClampedToMonthEnd()
    {
        var store = new TaskStore(TasksFile);
        var item = Planned("交房租", new DateTime(2025, 1, 31)) with { Repeat = RepeatRule.Monthly, ReminderAt = new DateTime(2025, 1, 31, 9, 0, 0) };
        store.Add(item);

        // Completing, reopening and completing again must leave one follow-up, so the store holds
        // 2 items. A 31st rolls to the last day of the shorter next month, and the reminder keeps
        // its time of day.
        store.ToggleComplete(item.Id);
        store.ToggleComplete(item.Id);
        store.ToggleComplete(item.Id);

        var next = Assert.Single(store.GetAll(), t => t.PreviousOccurrenceId == item.Id);
        Assert.Equal(new DateTime(2025, 2, 28), next.PlannedStart);
        Assert.Equal(new DateTime(2025, 2, 28, 9, 0, 0), next.ReminderAt);
        Assert.False(next.IsCompleted);
        Assert.Equal(2, store.GetAll().Count);
    }

    [Fact]
    public void ACorruptFileMakesTheStoreReadOnlyAndLeavesTheFileAlone()
    {
        File.WriteAllText(TasksFile, "{ \"Tasks\": [ broken");

        var store = new TaskStore(TasksFile);

        // An unparsable file leaves the store read-only with a load error, and Add then throws
        // IOException without touching the file.
        Assert.True(store.IsReadOnly);
        Assert.NotNull(store.LoadError);
        Assert.Throws<IOException>(() => store.Add(TaskStore.Create("新事项")));
        Assert.Equal("{ \"Tasks\": [ broken", File.ReadAllText(TasksFile));
    }

    [Fact]
    public void RestoreBringsBackABackupAndRefusesAFileThatIsNoBackup()
    {
        var store = new TaskStore(TasksFile);
        var kept = TaskStore.Create("保留的事项");
        store.Add(kept);
        // Backup returns the path of a copy taken while only the kept item exists. Restoring it
        // undoes the later delete and add.
        var backup = store.Backup();
        store.Delete(kept.Id);
        store.Add(TaskStore.Create("之后的事项"));

        store.RestoreBackup(backup);
        var notABackup = Path.Combine(_dir, "other.json");
        File.WriteAllText(notABackup, "[1, 2, 3]");

        Assert.Equal(new[] { "保留的事项" }, store.GetAll().Select(t => t.Title));
        // A plain JSON array is not a backup. Restoring it throws InvalidDataException, and both
        // the store and the file keep the restored list.
        Assert.Throws<InvalidDataException>(() => store.RestoreBackup(notABackup));
        Assert.Equal(new[] { "保留的事项" }, new TaskStore(TasksFile).GetAll().Select(t => t.Title));
    }

    [Fact]
    public void ReminderIsDueOnceForOpenLiveItems()
    {
        var now = new DateTime(2025, 5, 6, 9, 0, 0);
        var item = TaskStore.Create("开会") with { ReminderAt = now.AddMinutes(-1) };

        // A reminder is due only when its time is not after now, it has not been delivered, and
        // the item is neither completed nor deleted.
        Assert.True(ScheduleQuery.IsReminderDue(item, now));
        Assert.False(ScheduleQuery.IsReminderDue(item with { ReminderDeliveredAt = now }, now));
        Assert.False(ScheduleQuery.IsReminderDue(item with { IsCompleted = true }, now));
        Assert.False(ScheduleQuery.IsReminderDue(item with { DeletedAt = now }, now));
        Assert.False(ScheduleQuery.IsReminderDue(item with { ReminderAt = now.AddMinutes(1) }, now));
    }

    [Fact]
    public void DayListsCoverMultiDayItemsAndPutCompletedLast()
    {
        var day = new DateTime(2025, 6, 3);
        var trip = Planned("出差", day.AddDays(-1).AddHours(8), day.AddDays(1).AddHours(18));
        var done = Planned("已做完", day.AddHours(7), day.AddHours(8)) with { IsCompleted = true };
        var allDay = Planned("纪念日", day);
        var archived = Planned("归档的", day) with { IsArchived = true };
        var tomorrow = Planned("明天", day.AddDays(1));

        // The trip starts the day before and ends the day after, so it appears; the archived and
        // next-day items do not. All-day items come first, then timed ones, with completed ones
        // last.
        var list = ScheduleQuery.ForDay(new[] { done, trip, archived, allDay, tomorrow }, day);

        Assert.Equal(new[] { "纪念日", "出差", "已做完" }, list.Select(t => t.Title));
        // The month's first day is a Sunday, so the grid starts on the Monday six days earlier.
        Assert.Equal(new DateTime(2025, 5, 26), ScheduleQuery.MonthGridStart(new DateTime(2025, 6, 15)));
    }

    [Fact]
    public void HourlyDistributionSplitsSessionsByClockHourUpToTheirDuration()
    {
        var month = new DateTime(2025, 3, 1);
        var span = new PomodoroSessionRecord(Guid.NewGuid(), null, "阅读", "", month.AddDays(2).AddHours(9.5), month.AddDays(2).AddHours(11.5), TimeSpan.FromMinutes(60));
        var lastMonth = Session("阅读", month.AddDays(-1).AddHours(9), 30);

        // The session spans 9:30–11:30 on the clock but lasts 60 minutes. Minutes are laid out
        // from its start up to that duration: 30 in hour 9, 30 in hour 10 and none in hour 11. The
        // previous month's session is left out, and the axis becomes 60 in steps of 20.
        var result = FocusStatsCalculator.CalculateHourlyDistribution(new[] { span, lastMonth }, month);

        Assert.Equal(30, result.HourlyMinutes[9], 3);
        Assert.Equal(30, result.HourlyMinutes[10], 3);
        Assert.Equal(0, result.HourlyMinutes[11], 3);
        Assert.Equal((60, 20), (result.YAxisMax, result.YAxisStep));
    }

    [Fact]
    public void DistributionMergesTopicsAndNamesBlankOnes()
    {
        var day = new DateTime(2025, 3, 4);
        var sessions = new[]
        {
            Session("Math", day.AddHours(8), 30),
            Session(" math", day.AddHours(9), 30),
            Session("", day.AddHours(10), 20),
            Session("Math", day.AddDays(1).AddHours(8), 90),
        };

        // "Math" and " math" merge into 60 minutes, the blank topic gets a default name, and the
        // next day's session falls outside the range. So 60 and 20 of 80 minutes make 75 % and 25
        // %.
        var result = FocusStatsCalculator.CalculateDistribution(sessions, FocusRangeMode.Day, day);

        Assert.Equal(TimeSpan.FromMinutes(80), result.TotalDuration);
        Assert.Equal(new[] { ("Math", 75.0), ("自由专注", 25.0) }, result.Slices.Select(s => (s.Topic, s.Percentage)));
    }

    [Fact]
    public void FocusAllocationCountsSessionsAndPausesAndParsesHours()
    {
        // 100 minutes in 45-minute sessions needs 3 sessions, with two 5-minute breaks between
        // them. That gives 10 minutes of rest and 110 minutes in all.
        var (sessions, rest, total) = FocusAllocation.Summary(TimeSpan.FromMinutes(100), TimeSpan.FromMinutes(45),
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), 4);

        Assert.Equal(3, sessions);
        Assert.Equal(TimeSpan.FromMinutes(10), rest);
        Assert.Equal(TimeSpan.FromMinutes(110), total);
        // Hours convert to minutes, blank input gives null, and 0.01 h (0.6 min) is rejected.
        Assert.Equal(TimeSpan.FromMinutes(90), FocusAllocation.Parse("1.5", hours: true));
        Assert.Null(FocusAllocation.Parse("  "));
        Assert.Throws<ArgumentException>(() => FocusAllocation.Parse("0.01", hours: true));
    }

    [Fact]
    public void HeatmapGivesOneCellPerDayWithLevelsByMinutes()
    {
        var from = new DateOnly(2025, 4, 1);
        var start = from.ToDateTime(TimeOnly.MinValue).AddHours(9);
        var sessions = new[]
        {
            Session("a", start.AddDays(1), 10),
            Session("a", start.AddDays(2), 30),
            Session("a", start.AddDays(3), 90),
            Session("a", start.AddDays(4), 150),
        };

        // Both ends of the range count, so six days give six cells. Totals of 10, 30, 90 and 150
        // minutes land in levels 1 to 4, and days without sessions are 0.
        var cells = TimeAuditService.CalculateHeatmap(sessions, from, from.AddDays(5));

        Assert.Equal(6, cells.Count);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 0 }, cells.Select(c => c.Level));
        Assert.Equal(90, cells[3].TotalMinutes, 3);
    }

    [Fact]
    public void TimeAuditKeepsRecordsAndNeverWritesOverAnUnreadableFile()
    {
        var file = Path.Combine(_dir, "audit.json");
        var audit = new TimeAuditService(file);
        audit.RecordSession(null, "写作", null, new DateTime(2025, 4, 1, 9, 0, 0), new DateTime(2025, 4, 1, 9, 25, 0));
        audit.RecordAbandoned(new DateTime(2025, 4, 1, 10, 0, 0));

        var reloaded = new TimeAuditService(file);
        // The records survive a reload. Once the file is unparsable, a new instance refuses to
        // record and leaves the text as it is.
        File.WriteAllText(file, "not json");
        var broken = new TimeAuditService(file);

        Assert.Equal(TimeSpan.FromMinutes(25), Assert.Single(reloaded.GetAllSessions()).Duration);
        Assert.Single(reloaded.GetAllAbandonedTimestamps());
        Assert.Throws<IOException>(() => broken.RecordAbandoned(DateTime.Now));
        Assert.Equal("not json", File.ReadAllText(file));
    }

    [Fact]
    public void ImportingALegacyToDoTheStoreAlreadyHoldsLeavesOne()
    {
        new TaskStore(TasksFile).Add(TaskStore.Create("买牛奶"));
        // The on-disk schema version is lowered from 2 to 1 before reopening. Run then reports
        // true, yet the widget item, whose text matches the stored task, does not produce a second
        // task.
        File.WriteAllText(TasksFile, File.ReadAllText(TasksFile).Replace("\"SchemaVersion\": 2", "\"SchemaVersion\": 1"));
        var store = new TaskStore(TasksFile);
        var settings = new AppSettings { Widgets = { new WidgetInstance { Type = "todo", Payload = "{\"Items\":[{\"Text\":\"买牛奶\"}]}" } } };

        Assert.True(ScheduleMigration.Run(store, settings));

        Assert.Equal("买牛奶", Assert.Single(store.GetAll()).Title);
    }
}
