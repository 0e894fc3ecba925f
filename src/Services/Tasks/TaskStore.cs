/*
 * Holds the task list in memory and persists it as an indented JSON document, by default under the
 * roaming application-data folder. The constructor loads the file once; if loading fails, the
 * store turns read-only so the original file is not overwritten, and a successful RestoreBackup is
 * what clears that state. Every mutation goes through Commit, which runs the change and Save under
 * one lock, rolls the list back on any exception, and then raises Changed outside the lock.
 * Readers and writers exchange copies made by Copy, so callers never hold the stored lists.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydaFen.Models;

namespace SydaFen.Services.Tasks;

public sealed class TaskStore
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII titles readable in the file. No naming policy is set, so
    /// JSON names match the C# property names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private sealed class TasksDocument
    {
        public int SchemaVersion { get; set; } = 2;
        public List<TaskItem> Tasks { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly string _filePath;
    /// <summary>
    /// Set only in the constructor. It is true when the file has no SchemaVersion or the value
    /// equals 1, and false when no file existed. ImportLegacy uses it to adopt older plain to-dos
    /// instead of duplicating them.
    /// </summary>
    private bool _canAdoptLegacyTodos;
    private readonly List<TaskItem> _items = new();
    public bool IsReadOnly { get; private set; }
    public string? LoadError { get; private set; } = null;
    public event Action? Changed;
    public string DirectoryPath => Path.GetDirectoryName(Path.GetFullPath(_filePath))!;
    public TaskStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(Environment.GetFolderPath
        (Environment.SpecialFolder.ApplicationData), "FenriNor", "tasks.json");
        if (!File.Exists(_filePath)) return;
        try
        {
            _items.AddRange(Read(_filePath));
            using var dc = JsonDocument.Parse(File.ReadAllText(_filePath));
            _canAdoptLegacyTodos = !dc.RootElement.TryGetProperty(nameof(TasksDocument.SchemaVersion), out var v) || v.GetInt32() == 1;
        }
        catch (Exception ex)
        {
            IsReadOnly = true; LoadError = "任务文件无法读取，已停止写入以保护原文件。请从备份恢复。";
            App.Log("TaskStore: " + ex.Message);
        }
    }
    /// <summary>
    /// Checks the raw shape first, so an unrelated JSON file gets a clear error. It then rejects
    /// newer schemas, null entries or lists, and duplicate ids: two entries sharing one Id give a
    /// distinct count of 1 against 2 and throw.
    /// </summary>
    private static List<TaskItem> Read(string path)
    {
        string json = File.ReadAllText(path);
        using var d = JsonDocument.Parse(json);
        if (d.RootElement.ValueKind != JsonValueKind.Object || !d.RootElement.TryGetProperty(nameof(TasksDocument.Tasks), out var t) || t.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("这不是任务备份文件");
        var doc = JsonSerializer.Deserialize<TasksDocument>(json, JsonOpts);
        if (doc?.Tasks == null || doc.SchemaVersion > 2 || doc.Tasks.Any(t => t == null || t.Title == null || t.Tags == null || t.SubTasks == null) || doc.Tasks.Select(t => t.Id).Distinct().Count() != doc.Tasks.Count) throw new InvalidDataException("Invalid task document");
        return doc.Tasks;
    }
    /// <summary>
    /// Records copied with `with` share their lists, so Tags and SubTasks are rebuilt. The list
    /// elements themselves are not copied.
    /// </summary>
    private static TaskItem Copy(TaskItem t) => t with { Tags = t.Tags.ToList(), SubTasks = t.SubTasks.ToList() };
    public IReadOnlyList<TaskItem> GetAll() { lock (_lock) return _items.Select(Copy).ToList(); }
    public TaskItem? GetById(Guid id) { lock (_lock) { var t = _items.FirstOrDefault(t => t.Id == id); return t == null ? null : Copy(t); } }
    /// <summary>
    /// A shallow snapshot is enough because entries are replaced with new records, never changed in
    /// place. Rollback covers both a rejected change and a failed Save, and Changed fires only
    /// after success.
    /// </summary>
    private void Commit(Action change)
    {
        lock (_lock)
        {
            if (IsReadOnly) throw new IOException(LoadError);
            var snap = _items.ToList();
            try { change(); Save(); } catch { _items.Clear(); _items.AddRange(snap); throw; }
        }
        NotifyChanged();
    }
    private void NotifyChanged()
    {
        // Reading the delegate once keeps the handler list stable. Each handler runs on its own,
        // so one failure is logged without skipping the others or reaching the caller.
        var target = Changed;
        if (target == null) return;
        foreach (Action h in target.GetInvocationList())
        {
            try { h(); }
            catch (Exception ex) { App.Log("TaskStore UI refresh failed: " + ex.Message); }
        }
    }
    public void Add(TaskItem item) => Commit(() =>
    { Validate(item); if (_items.Any(t => t.Id == item.Id)) throw new InvalidOperationException("任务已存在"); _items.Add(Copy(item));
    });
    public void Update(TaskItem item) => Commit(() =>
    { Validate(item); int i = _items.FindIndex(t => t.Id == item.Id); if (i < 0) throw new InvalidOperationException("任务不存在"); _items[i] = Copy(item);
    });
    public bool Delete(Guid id) { bool removed = false; Commit(() => removed = _items.RemoveAll(t => t.Id == id) > 0); return removed; }
    /// <summary>
    /// Soft delete: the task stays in the list with DeletedAt set in local time.
    /// </summary>
    public bool MoveToTrash(Guid id) { bool removed = false; Commit(() => { int index = _items.FindIndex(t => t.Id == id); if (index >= 0) { _items[index] = _items[index] with { DeletedAt = DateTime.Now }; removed = true; } }); return removed; }
    public void Restore(Guid id) => Modify(id, t => t with { DeletedAt = null, IsArchived = false });
    public void Archive(Guid id) => Modify(id, t => t with { IsArchived = true });
    public void SaveEdited(TaskItem item, bool completed, bool isNew)
    {
        // Completion state and ActualSpent come from the stored task, not from the editor's item,
        // and a new task starts incomplete. If the requested state differs, ToggleCompleteCore
        // flips it, so ticking a daily task done here stamps CompletedAt and spawns its next
        // occurrence within the same commit.
        Commit(() => { Validate(item); int index = _items.FindIndex(t => t.Id == item.Id); if (isNew && index >= 0) throw new InvalidOperationException("任务已存在"); if (!isNew && index < 0) throw new InvalidOperationException("任务不存在"); bool wasCompleted = index >= 0 && _items[index].IsCompleted; item = item with { ActualSpent = index >= 0 ? _items[index].ActualSpent : item.ActualSpent, IsCompleted = wasCompleted, CompletedAt = index < 0 ? null : _items[index].CompletedAt }; if (index >= 0) _items[index] = Copy(item); else _items.Add(Copy(item)); if (wasCompleted != completed) ToggleCompleteCore(item.Id); });
    }
    public void ToggleComplete(Guid id) => Commit(() => ToggleCompleteCore(id));
    private void ToggleCompleteCore(Guid id)
    {
        int i = _items.FindIndex(t => t.Id == id); if (i < 0) return;
        var cur = _items[i]; bool completed = !cur.IsCompleted;
        _items[i] = cur with { IsCompleted = completed, CompletedAt = completed ? DateTime.UtcNow : null };
        // Any rule other than Daily or Weekly moves the date by one month. AddMonths clamps to the
        // month's end, so January 31 becomes February 28 or 29.
        DateTime? Shift(DateTime? d) => d == null ? null : cur.Repeat switch
        {
            RepeatRule.Daily => d.Value.AddDays(1),
            RepeatRule.Weekly => d.Value.AddDays(7),
            _ => d.Value.AddMonths(1)
        };
        // A follow-up is spawned only when no task already points back to this one, so completing,
        // reopening and completing again creates a single follow-up. Reopening does not remove it,
        // and the copied subtasks get new ids and start incomplete.
        if (completed && cur.Repeat != RepeatRule.None && !_items.Any(t => t.PreviousOccurrenceId == id))
            _items.Add(cur with { Id = Guid.NewGuid(), PreviousOccurrenceId = id, LegacyKey = null, IsCompleted = false, CompletedAt = null, PlannedStart = Shift(cur.PlannedStart), PlannedEnd = Shift(cur.PlannedEnd), DueDate = Shift(cur.DueDate), ReminderAt = Shift(cur.ReminderAt), ReminderDeliveredAt = null, ActualSpent = TimeSpan.Zero, CreatedAt = DateTime.UtcNow, SubTasks = cur.SubTasks.Select(s => s with { Id = Guid.NewGuid(), IsCompleted = false }).ToList() });
    }
    /// <summary>
    /// A missing id changes nothing but still saves and raises Changed.
    /// </summary>
    private void Modify(Guid id, Func<TaskItem, TaskItem> edit) => Commit(() => { int i = _items.FindIndex(t => t.Id == id); if (i >= 0) _items[i] = edit(_items[i]); });
    public void PlanFocusBlock(TaskItem expected, DateTime start, DateTime end) => Commit(() => {
        // Optimistic check: expected is the caller's earlier copy, and the block is refused if its
        // planned times or AllDay have changed since.
        int i = _items.FindIndex(t => t.Id == expected.Id); if (i < 0 || !FocusWorkspacePolicy.IsActive(_items[i])) throw new InvalidOperationException("任务已完成、删除或归档，请刷新。"); var cur = _items[i]; if (cur.PlannedStart != expected.PlannedStart || cur.PlannedEnd != expected.PlannedEnd || cur.AllDay != expected.AllDay) throw new InvalidOperationException("计划已被修改，请检查最新时间后重试。");
        if (end - start < TimeSpan.FromMinutes(1) || end - start > TimeSpan.FromHours(4)) throw new ArgumentException("专注时间块应为 1–240 分钟。");
        // The task itself is excluded, so its current block never conflicts with the new one.
        if (FocusWorkspacePolicy.Conflicts(_items, start, end, cur.Id).Count > 0) throw new InvalidOperationException("这个时段已有安排，请重新选择空档。");
        var next = cur with { PlannedStart = start, PlannedEnd = end, AllDay = false }; Validate(next); _items[i] = next; });
    public void ChangePriority(Guid id, TaskPriority priority) => Modify(id, t => t with { Priority = priority });
    public void AddActualSpent(Guid id, TimeSpan duration) { if (duration > TimeSpan.Zero) Modify(id, t => t with { ActualSpent = t.ActualSpent + duration }); }
    public void MarkReminded(Guid id, DateTime at) => Modify(id, t => t with { ReminderDeliveredAt = at });
    /// <summary>
    /// Works on copies. Undated tasks sort last via DateTime.MaxValue, and ties put the newest
    /// created task first.
    /// </summary>
    public IEnumerable<TaskItem> GetByQuadrant(TaskPriority priority, bool includeCompleted = false) => GetAll().Where(t => t.Kind == ScheduleKind.Todo && t.DeletedAt == null && !t.IsArchived && t.Priority == priority && (includeCompleted || !t.IsCompleted)).OrderBy(t => t.DueDate ?? DateTime.MaxValue).ThenByDescending(t => t.CreatedAt).ToList();
    public void ImportLegacy(IReadOnlyList<TaskItem> incoming) => Commit(() =>
    {
        foreach (var task in incoming)
        {
            if (_items.Any(t => t.LegacyKey == task.LegacyKey)) continue;
            // When adoption is allowed, an incoming to-do matches an existing task with the same
            // title and completion state, no dates, notes, tags, subtasks, estimate or time spent,
            // and normal priority. The match receives the key instead of a duplicate being added.
            int current = _canAdoptLegacyTodos && task.Kind == ScheduleKind.Todo ? _items.FindIndex(t => t.LegacyKey == null && t.Title == task.Title && t.IsCompleted == task.IsCompleted && !t.DueDate.HasValue && !t.PlannedStart.HasValue && t.NoteMarkdown == null && t.Tags.Count == 0 && t.SubTasks.Count == 0 && t.Priority == TaskPriority.Normal && !t.EstimatedDuration.HasValue && t.CreatedAt < DateTime.UtcNow && t.ActualSpent == TimeSpan.Zero) : -1;
            if (current >= 0) _items[current] = _items[current] with { LegacyKey = task.LegacyKey }; else _items.Add(task);
        }
    });
    public string Backup()
    {
        Directory.CreateDirectory(DirectoryPath);
        string backup = Path.Combine(DirectoryPath, "tasks-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json");
        // Existing file bytes are copied as they are, so even a file that made the store read-only
        // is preserved. The lock keeps Save from replacing the file mid-copy.
        lock (_lock) { if (File.Exists(_filePath)) File.Copy(_filePath, backup); else File.WriteAllText(backup, JsonSerializer.Serialize(new TasksDocument { Tasks = _items.ToList() }, JsonOpts)); }
        return backup;
    }
    public void RestoreBackup(string path)
    {
        // Read validates first, so a bad file throws before anything changes, and the current
        // state is backed up before it is overwritten.
        var tasks = Read(path); Backup();
        lock (_lock)
        {
            var previous = _items.ToList();
            bool readOnly = IsReadOnly;
            // Bypasses Commit so that a read-only store can be repaired. A failure restores both
            // the old list and the old read-only flag.
            try { _items.Clear(); _items.AddRange(tasks); Save(); IsReadOnly = false; LoadError = null; }
            catch { _items.Clear(); _items.AddRange(previous); IsReadOnly = readOnly; throw; }
        }
        NotifyChanged();
    }
    public static TaskItem Create(string title, DateTime? planned = null) => new(Guid.NewGuid(), title.Trim(), null, TaskPriority.Normal, null, new List<string>(), new List<SubTaskItem>(), null, TimeSpan.Zero, false, DateTime.UtcNow, null) { PlannedStart = planned };
    public static List<TaskItem> MigrateFromLegacyTodoPayload(string payloadJson)
    {
        if (!WidgetDocument.TryRead(payloadJson, out var doc)) return new();
        return doc.Items.Where(i => !string.IsNullOrWhiteSpace(i.Text)).Select(i => Create(i.Text) with { IsCompleted = i.Done, CompletedAt = i.Done ? DateTime.UtcNow : null }).ToList();
    }
    /// <summary>
    /// PlannedEnd &lt; PlannedStart is false when either value is null, so open-ended plans pass.
    /// Events need a start, and repeating items need a start or a due date.
    /// </summary>
    private static void Validate(TaskItem t) { if (!FocusAllocation.IsValid(t.EstimatedDuration)) throw new ArgumentException("分配时间应为 1–100000 分钟"); if (string.IsNullOrWhiteSpace(t.Title)) throw new ArgumentException("请输入标题"); if (t.PlannedEnd < t.PlannedStart) throw new ArgumentException("结束时间不能早于开始时间"); if (t.Kind == ScheduleKind.Event && t.PlannedStart == null) throw new ArgumentException("日程需要计划日期"); if (t.Repeat != RepeatRule.None && t.PlannedStart == null && t.DueDate == null) throw new ArgumentException("重复事项需要计划日期或截止日期"); }
    private void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        string tmp = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, new TasksDocument { Tasks = _items.ToList() }, JsonOpts); stream.Flush(true); }
            // File.Replace swaps in the new file and keeps the previous one as .bak; the first
            // save has nothing to replace, so it moves the file instead. The finally block deletes
            // a leftover temp file after any failure.
            if (File.Exists(_filePath)) File.Replace(tmp, _filePath, _filePath + ".bak");
            else File.Move(tmp, _filePath);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
