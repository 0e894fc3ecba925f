/*
 * Runs a pomodoro timer on the WPF dispatcher. A DispatcherTimer calls OnTick, which advances
 * Remaining through AdvanceActiveSeconds and calls CompletePhase when a phase runs out. Focus
 * seconds build up in _unsettledFocusSeconds until SettleFocus writes them to the time audit and
 * to the current task's spent time. Pausing, skipping, resetting, switching or stopping a task,
 * finishing a focus phase and disposing all settle first. An optional allocation caps the total
 * focus time for a task, shortening focus phases and halting the cycle once it is used up. State
 * round-trips through a JSON file via Save and Load, Start must run before ticking begins, and a
 * tray icon mirrors each change.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SydaFen.Services.Tasks;

namespace SydaFen.Services;

public sealed class PomodoroService : IDisposable
{
    /// <summary>
    /// These constants set only the initial Remaining and PhaseTotal; the durations actually used
    /// come from DurationFor, which reads the settings.
    /// </summary>
    public static readonly TimeSpan FocusLength = TimeSpan.FromMinutes(25);
    public static readonly TimeSpan ShortBreakLength = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LongBreakLength = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The default state file sits in a folder under the roaming application-data directory; the
    /// constructor can point it elsewhere.
    /// </summary>
    private static readonly string DefaultFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenriNor", "pomodoro.json");
    private readonly string FilePath;
    private readonly DispatcherTimer _timer;
    private bool _disposed;
    /// <summary>
    /// Counts running ticks so that Save runs about once every 60 of them instead of on every
    /// second.
    /// </summary>
    private int _saveTicker;
    /// <summary>
    /// Focus seconds counted but not yet written out; they are persisted in the state file so they
    /// survive a restart, and SettleFocus zeroes them.
    /// </summary>
    private double _unsettledFocusSeconds;
    /// <summary>
    /// The exact store instance whose Changed event was hooked, kept so Dispose unhooks that same
    /// instance.
    /// </summary>
    private TaskStore? _subscribedStore;
    /// <summary>
    /// Re-entrancy guard: while StopTaskFocus runs, a store Changed event raised during settling
    /// makes ReconcileTask return instead of calling StopTaskFocus again.
    /// </summary>
    private bool _stoppingTask;
    private Win32.Win32TrayIcon? _tray;
    /// <summary>
    /// The day last seen by EnsureToday; Save writes it as the state's date, and a change in it
    /// resets TodayCount.
    /// </summary>
    private DateTime _today = DateTime.Today;

    public PomodoroPhase Phase { get; private set; }
    public TimeSpan Remaining { get; private set; } = FocusLength;
    public TimeSpan PhaseTotal { get; private set; } = FocusLength;
    public bool Running { get; private set; }
    /// <summary>
    /// Focus time counted but not yet written to the audit or the task.
    /// </summary>
    internal TimeSpan PendingFocusTime => TimeSpan.FromSeconds(_unsettledFocusSeconds);
    /// <summary>任务分配专注总时长；null 为普通番茄模式。</summary>
    public TimeSpan? AllocationTotal { get; private set; }
    /// <summary>AllocationTotal 为 null（普通番茄）时不关心，置 Zero。</summary>
    public TimeSpan AllocationRemaining { get; private set; }
    /// <summary>分配专注是否已完成（AllocationTotal 非空 且 AllocationRemaining &lt;= 0）。</summary>
    public bool AllocationCompleted => AllocationTotal.HasValue && AllocationRemaining <= TimeSpan.Zero;
    /// <summary>UI 文案；AllocationTotal==null 时返回 ""。</summary>
    public string AllocationStatus
    {
        get
        {
            if (!AllocationTotal.HasValue) return "";
            return AllocationCompleted ? "分配专注已完成" : "分配专注剩余 " + FocusAllocation.Label(AllocationRemaining) + "（休息另计）";
        }
    }
    /// <summary>
    /// Raised by CompletePhase when the allocation runs out, in place of PhaseCompleted.
    /// </summary>
    public event Action? AllocationFinished;
    /// <summary>当前轮已完成的专注次数（用于长休判定）。</summary>
    public int CycleCount { get; private set; }
    public int TodayCount { get; private set; }
    public string Topic { get; private set; } = string.Empty;
    public Guid? CurrentTaskId { get; private set; }
    public bool Muted { get; private set; }
    /// <summary>
    /// The mini window position is only stored and persisted here; setting it saves but raises no
    /// Changed.
    /// </summary>
    public double? MiniLeft { get; private set; }
    public double? MiniTop { get; private set; }
    public event Action? Changed;
    /// <summary>自然阶段完成：(finishedPhase, nextPhase)。</summary>
    public event Action<PomodoroPhase, PomodoroPhase>? PhaseCompleted;

    private readonly TaskStore? _injectedStore;
    private readonly TimeAuditService? _injectedAudit;
    /// <summary>
    /// Injected dependencies win; otherwise the running App's instances are used, and both resolve
    /// to null when neither exists.
    /// </summary>
    private TaskStore? Store => _injectedStore ?? (Application.Current as App)?.TaskStore;
    private TimeAuditService? Audit => _injectedAudit ?? (Application.Current as App)?.TimeAudit;

    /// <summary>
    /// Only builds the timer; nothing is loaded or ticking until Start is called.
    /// </summary>
    public PomodoroService(string? statePath = null, TaskStore? taskStore = null, TimeAuditService? audit = null)
    {
        FilePath = statePath ?? DefaultFilePath;
        _injectedStore = taskStore;
        _injectedAudit = audit;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += OnTick;
    }

    /// <summary>运行中每秒走一次；暂停/停止时每分钟走一次（用于跨天检查）。</summary>
    private void SyncTimerCadence()
    {
        // For example, while running the interval is 1 s; once paused it becomes 60 s, which is
        // enough to notice the date change.
        var target = Running ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(60);
        if (_timer.Interval != target) _timer.Interval = target;
    }

    public void Start()
    {
        // Load runs first so the restored CurrentTaskId can be checked against the store;
        // EnsureToday then catches a day change since construction.
        Load();
        SubscribeStore();
        ReconcileTask();
        EnsureToday();
        SyncTimerCadence();
        _timer.Start();
        RaiseChanged();
    }

    /// <summary>
    /// 进行中且未完成的专注会话（开始过计时且未结束）。
    /// 休息阶段与已完成的分配专注不算进行中。
    /// </summary>
    private bool HasInProgressUnfinishedFocus()
    {
        if (Phase != PomodoroPhase.Focus) return false;
        if (AllocationCompleted) return false;
        // Remaining below PhaseTotal means a focus that was started and then paused part way
        // through still counts as in progress.
        return Running || _unsettledFocusSeconds > 0 || Remaining < PhaseTotal;
    }

    /// <summary>把当前放弃的进行中会话记入审计（失败只记日志）。</summary>
    private void RecordAbandonedIfInProgress()
    {
        if (!HasInProgressUnfinishedFocus()) return;
        try
        {
            Audit?.RecordAbandoned(DateTime.Now);
        }
        catch (Exception ex)
        {
            App.Log("番茄放弃计数记录失败: " + ex.Message);
        }
    }

    public void ToggleRunning()
    {
        // Once an allocation is used up, start and pause do nothing; Reset is what starts a new
        // allocation.
        if (AllocationCompleted) return;
        SubscribeStore();
        ReconcileTask();
        Running = !Running;
        SyncTimerCadence();
        // Pausing settles right away, so the focus done so far reaches the audit and the task
        // before the save.
        if (!Running) SettleFocus();
        Save();
        RaiseChanged();
    }

    public void Reset()
    {
        RecordAbandonedIfInProgress();
        SettleFocus();
        Running = false;
        SyncTimerCadence();
        // 已完成的分配专注在重置时重新开始分配。
        if (AllocationCompleted)
            ConfigureAllocation(AllocationTotal);
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
        Save();
        RaiseChanged();
    }

    private TimeSpan PhaseDuration(PomodoroPhase phase)
    {
        if (phase != PomodoroPhase.Focus || !AllocationTotal.HasValue) return DurationFor(phase);
        // For example, a 25-minute focus with 10 minutes of allocation left gives a 10-minute
        // phase; break phases are never shortened.
        return TimeSpan.FromSeconds(Math.Min(DurationFor(phase).TotalSeconds, AllocationRemaining.TotalSeconds));
    }

    private void ConfigureAllocation(TimeSpan? total)
    {
        // A total that FocusAllocation rejects falls back to plain pomodoro mode, with
        // AllocationRemaining set to zero.
        AllocationTotal = FocusAllocation.IsValid(total) ? total : null;
        AllocationRemaining = AllocationTotal ?? TimeSpan.Zero;
        CycleCount = 0;
        Phase = PomodoroPhase.Focus;
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
    }

    /// <summary>
    /// 跳过当前阶段：专注 -> 短休；其余阶段 -> 专注。
    /// 跳过不计完成；进行中的专注记为放弃。
    /// </summary>
    public void Skip()
    {
        if (AllocationCompleted) return;
        RecordAbandonedIfInProgress();
        SettleFocus();
        Running = false;
        SyncTimerCadence();
        // Skipping never goes to a long break and does not bump CycleCount or TodayCount.
        Phase = Phase == PomodoroPhase.Focus ? PomodoroPhase.ShortBreak : PomodoroPhase.Focus;
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
        Save();
        RaiseChanged();
    }

    /// <summary>设置专注主题（可选，仅备注用）。</summary>
    public void SetTopic(string topic)
    {
        Topic = topic.Trim();
        Save();
        RaiseChanged();
    }

    /// <summary>设置当前计时对象；切换任务时先结算并按任务预估时长重新分配。</summary>
    public void SetCurrentTask(Guid? taskId, string taskTitle)
    {
        if (CurrentTaskId != taskId)
        {
            SettleFocus();
            Running = false;
            // Only a real switch reconfigures: the new allocation is the task's estimated
            // duration, and a null task, store or estimate means plain mode.
            ConfigureAllocation(taskId.HasValue ? Store?.GetById(taskId.Value)?.EstimatedDuration : null);
        }
        CurrentTaskId = taskId;
        Topic = taskTitle.Trim();
        Save();
        RaiseChanged();
    }

    /// <summary>
    /// 开始某项任务的专注。
    /// 任务上有预估时间时启动分配专注（番茄总时长=预估，短休不计入），否则普通番茄。
    /// 切换任务或分配变化时重新分配；同一任务且分配未变、未完成时不打断，只在暂停时继续计时。
    /// </summary>
    public void BeginTaskFocus(Guid id, string title, TimeSpan? allocation = null)
    {
        SubscribeStore();
        // A task that the workspace policy treats as inactive is ignored entirely, with no state
        // changed.
        if (Store is { } store && !FocusWorkspacePolicy.IsActive(store.GetById(id)))
            return;
        allocation ??= Store?.GetById(id)?.EstimatedDuration;
        var sameTask = CurrentTaskId == id;
        SetCurrentTask(id, title);
        // Reconfigures on a different task, a changed allocation or a used-up one; for example,
        // the same task with the same 2 h allocation and time left keeps its progress.
        if (!(sameTask && AllocationTotal == allocation && !AllocationCompleted))
        {
            SettleFocus();
            Running = false;
            ConfigureAllocation(allocation);
        }
        // ToggleRunning flips the state, so it is called only when paused; otherwise it would
        // pause a running focus.
        if (!Running) ToggleRunning();
    }

    private void SubscribeStore()
    {
        // Subscribes at most once; if Store later resolves to a different instance, that one is
        // not followed.
        if (_subscribedStore is not null || Store is not { } store) return;
        _subscribedStore = store;
        store.Changed += ReconcileTask;
    }

    /// <summary>任务存储变化时核对计时中的任务是否仍可专注，否则停止计时。</summary>
    private void ReconcileTask()
    {
        if (_stoppingTask)
            return;
        // Returns when there is no current task or store, or when the task is still active; only
        // an inactive task stops the focus.
        if (CurrentTaskId is not { } id || Store is not { } s
            || FocusWorkspacePolicy.IsActive(s.GetById(id)))
            return;
        StopTaskFocus();
    }

    /// <summary>停止当前任务计时并清空计时对象。</summary>
    public void StopTaskFocus(bool abandoned = false)
    {
        if (_stoppingTask)
            return;
        _stoppingTask = true;
        try
        {
            // Only an explicit abandon counts in the audit; stops triggered by the store do not.
            if (abandoned)
                RecordAbandonedIfInProgress();
            Running = false;
            SyncTimerCadence();
            SettleFocus();
            // 显式清零：任务被停止后不残留计时对象/主题。
            CurrentTaskId = null;
            Topic = "";
            // Also puts the timer back to a fresh, full-length focus phase with CycleCount zero.
            ConfigureAllocation(null);
            Save();
            RaiseChanged();
        }
        finally
        {
            _stoppingTask = false;
        }
    }

    /// <summary>
    /// 把未结算的专注累计写入审计记录与当前任务的实际耗时（各自独立 try/catch）。
    /// 不改动阶段/计时。
    /// </summary>
    private void SettleFocus()
    {
        if (_unsettledFocusSeconds <= 0) return;
        // The session is recorded as one span that ends now and starts `elapsed` earlier.
        var elapsed = TimeSpan.FromSeconds(_unsettledFocusSeconds);
        // Zeroed before the writes, so a failed write does not leave the same seconds to be
        // recorded again at the next settle.
        _unsettledFocusSeconds = 0;

        try
        {
            Audit?.RecordSession(CurrentTaskId, Topic, null, DateTime.Now - elapsed, DateTime.Now);
        }
        catch (Exception ex)
        {
            App.Log("番茄专注记录失败: " + ex.Message);
        }

        if (CurrentTaskId is { } id)
        {
            try { Store?.AddActualSpent(id, elapsed); }
            catch (Exception ex) { App.Log("番茄任务耗时回写失败: " + ex.Message); }
        }
    }

    public void SetMuted(bool muted)
    {
        Muted = muted;
        Save();
        RaiseChanged();
    }

    public void SetMiniPosition(double left, double top)
    {
        MiniLeft = left; MiniTop = top;
        Save();
    }

    /// <summary>各阶段时长按设置读取。</summary>
    public static TimeSpan DurationFor(PomodoroPhase phase)
    {
        // A missing setting or a value of zero or less falls back to 25, 5 or 15 minutes.
        var s = (Application.Current as App)?.Settings;
        return phase switch
        {
            PomodoroPhase.Focus => TimeSpan.FromMinutes(s?.PomodoroFocusMinutes is > 0 ? s.PomodoroFocusMinutes : 25),
            PomodoroPhase.ShortBreak => TimeSpan.FromMinutes(s?.PomodoroShortBreakMinutes is > 0 ? s.PomodoroShortBreakMinutes : 5),
            _ => TimeSpan.FromMinutes(s?.PomodoroLongBreakMinutes is > 0 ? s.PomodoroLongBreakMinutes : 15),
        };
    }

    public static string PhaseName(PomodoroPhase phase) => phase switch
    {
        PomodoroPhase.Focus => "专注",
        PomodoroPhase.ShortBreak => "短休",
        _ => "长休",
    };

    /// <summary>下一阶段：专注结束 -> 短休或长休（按轮次）；休息结束 -> 专注。</summary>
    public static PomodoroPhase NextPhase(PomodoroPhase finished, int cycleCount)
    {
        // For example, with an interval of 4, finishing the fourth focus gives a long break and
        // the fifth gives a short one; an interval of zero or less is treated as 4.
        var interval = (Application.Current as App)?.Settings?.PomodoroLongBreakInterval ?? 4;
        if (interval <= 0) interval = 4;
        return finished == PomodoroPhase.Focus
            ? (cycleCount > 0 && cycleCount % interval == 0 ? PomodoroPhase.LongBreak : PomodoroPhase.ShortBreak)
            : PomodoroPhase.Focus;
    }

    public static string Format(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Minutes are not wrapped at an hour: 90 minutes formats as "90:00" and 65 seconds as
        // "01:05"; negative spans show "00:00".
        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// The stored count is kept only when the stored date parses to today, and negative counts
    /// become 0; for example, yesterday's 7 becomes 0.
    /// </summary>
    public static int NormalizeTodayCount(string? date, int count, DateTime today)
        => DateTime.TryParse(date, out var d) && d.Date == today.Date ? Math.Max(0, count) : 0;

    private void OnTick(object? sender, EventArgs e)
    {
        // While paused the tick only checks for a new day and raises Changed so the display can
        // show the reset count.
        var dayBefore = _today;
        EnsureToday();
        if (!Running)
        {
            if (_today != dayBefore) RaiseChanged();
            return;
        }
        AdvanceActiveSeconds(1);
        // 运行中每 60 秒落盘一次。
        if (Running && ++_saveTicker >= 60) { _saveTicker = 0; Save(); }
        // After a completion stops the timer, this drops the tick back to once a minute.
        SyncTimerCadence();
        RaiseChanged();
    }

    /// <summary>
    /// 推进当前运行阶段的秒数（OnTick 每秒调用）。
    /// 仅专注阶段累计专注时间并扣减分配剩余时长，休息阶段不计入分配。
    /// </summary>
    internal void AdvanceActiveSeconds(double seconds)
    {
        if (!Running || !double.IsFinite(seconds) || seconds <= 0) return;
        // The step is capped at Remaining, so overshoot is not counted; for example, with 0.5 s
        // left a 1 s step counts 0.5 s.
        var delta = Math.Min(seconds, Math.Max(0d, Remaining.TotalSeconds));
        if (Phase == PomodoroPhase.Focus)
        {
            _unsettledFocusSeconds += delta;
            if (AllocationTotal.HasValue)
                AllocationRemaining = TimeSpan.FromSeconds(Math.Max(0d, AllocationRemaining.TotalSeconds - delta));
        }
        Remaining -= TimeSpan.FromSeconds(delta);
        if (Remaining <= TimeSpan.Zero) CompletePhase();
    }

    private void CompletePhase()
    {
        var finished = Phase;
        if (finished == PomodoroPhase.Focus)
        {
            // Allocation-shortened focus phases count toward TodayCount and the cycle as well.
            TodayCount++;
            CycleCount++;
            SettleFocus();
        }

        // Checked after settling, so the last focus seconds are recorded before the completion
        // notice.
        if (AllocationCompleted)
        {
            Phase = PomodoroPhase.Focus;
            // Remaining of zero together with the allocation flag is the completed state; Load
            // restores it the same way.
            Remaining = TimeSpan.Zero;
            Running = false;
            Save();
            RaiseChanged();
            if (!Muted) { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }
            try { AllocationFinished?.Invoke(); } catch (Exception ex) { App.Log("分配专注通知异常: " + ex.Message); }
            return;
        }

        var next = NextPhase(finished, CycleCount);
        // The count resets only after the long break itself ends, so the next focus starts a new
        // round.
        if (finished == PomodoroPhase.LongBreak) CycleCount = 0;
        Phase = next;
        Remaining = PhaseDuration(next);
        PhaseTotal = Remaining;
        // No phase starts by itself; the user must start it.
        Running = false; // 阶段间默认暂停，等用户下一步
        Save();
        if (!Muted) { try { System.Media.SystemSounds.Asterisk.Play(); } catch { } }
        RaiseChanged();
        try { PhaseCompleted?.Invoke(finished, next); } catch (Exception ex) { App.Log("番茄通知异常: " + ex.Message); }
    }

    private void EnsureToday()
    {
        // Save persists the new date alongside the zeroed count.
        if (DateTime.Today == _today) return;
        _today = DateTime.Today;
        TodayCount = 0;
        Save();
    }

    private void RaiseChanged()
    {
        // After Dispose, neither the tray nor subscribers are updated.
        if (_disposed) return;
        UpdateTray();
        try { Changed?.Invoke(); } catch (Exception ex) { App.Log("番茄状态通知异常: " + ex.Message); }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var r = JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath));
            if (r is null) return;
            // A file whose schema version is 0 gets a one-time copy to a .bak file before its
            // values are used.
            if (r.SchemaVersion == 0 && !File.Exists(FilePath + ".bak")) { try { File.Copy(FilePath, FilePath + ".bak", true); } catch { } }
            TodayCount = NormalizeTodayCount(r.Date, r.TodayCount, DateTime.Today);
            var interval = Math.Max(1, (Application.Current as App)?.Settings.PomodoroLongBreakInterval ?? 4);
            // For example, a stored 9 with an interval of 4 becomes 4, and a negative value
            // becomes 0.
            CycleCount = Math.Clamp(r.CycleCount, 0, interval);
            // The allocation is restored first because PhaseDuration below depends on it; values
            // outside 60 to 6,000,000 seconds leave plain mode.
            if (r.SchemaVersion >= 3 && r.AllocationTotalSeconds is { } storedAlloc
                && double.IsFinite(storedAlloc) && storedAlloc >= 60 && storedAlloc <= 6_000_000)
            {
                AllocationTotal = TimeSpan.FromSeconds(storedAlloc);
                AllocationRemaining = TimeSpan.FromSeconds(
                    double.IsFinite(r.AllocationRemainingSeconds)
                        ? Math.Clamp(r.AllocationRemainingSeconds, 0, storedAlloc)
                        : storedAlloc);
            }
            Phase = Enum.TryParse<PomodoroPhase>(r.Phase, out var p) ? p : PomodoroPhase.Focus;
            // Clamped to 1 through the phase length, or to 0 through that length when the
            // allocation is done; a non-finite value gives a full phase.
            Remaining = TimeSpan.FromSeconds(double.IsFinite(r.RemainingSeconds)
                ? Math.Clamp(r.RemainingSeconds, AllocationCompleted ? 0 : 1, Math.Max(1, PhaseDuration(Phase).TotalSeconds))
                : PhaseDuration(Phase).TotalSeconds);
            // A stored total is kept between Remaining and the setting's length; without one, the
            // larger of Remaining and the phase length is used.
            PhaseTotal = r.PhaseTotalSeconds is { } storedPhaseTotal && double.IsFinite(storedPhaseTotal) && storedPhaseTotal > 0
                ? TimeSpan.FromSeconds(
                    Math.Clamp(storedPhaseTotal, Math.Max(1, Remaining.TotalSeconds), Math.Max(1, DurationFor(Phase).TotalSeconds)))
                : TimeSpan.FromSeconds(Math.Max(Remaining.TotalSeconds, PhaseDuration(Phase).TotalSeconds));
            // 分配专注完成态保持完成态显示（Phase=专注, Remaining=0）。
            if (AllocationCompleted)
            {
                Phase = PomodoroPhase.Focus;
                Remaining = TimeSpan.Zero;
            }
            Topic = r.Topic ?? string.Empty;
            CurrentTaskId = r.CurrentTaskId;
            // A restored backlog is capped at one focus length, so a bad file cannot add hours to
            // a task.
            _unsettledFocusSeconds = double.IsFinite(r.UnsettledFocusSeconds)
                ? Math.Clamp(r.UnsettledFocusSeconds, 0, DurationFor(PomodoroPhase.Focus).TotalSeconds)
                : 0;
            Muted = r.Muted;
            MiniLeft = r.MiniLeft; MiniTop = r.MiniTop;
        }
        catch (Exception ex) { App.Log("番茄状态读取失败（使用默认）: " + ex.Message); }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var r = new Record
            {
                SchemaVersion = 3,
                AllocationTotalSeconds = AllocationTotal?.TotalSeconds,
                AllocationRemainingSeconds = AllocationRemaining.TotalSeconds,
                UnsettledFocusSeconds = _unsettledFocusSeconds,
                Date = _today.ToString("yyyy-MM-dd"),
                TodayCount = TodayCount,
                CycleCount = CycleCount,
                Phase = Phase.ToString(),
                RemainingSeconds = Remaining.TotalSeconds,
                PhaseTotalSeconds = PhaseTotal.TotalSeconds,
                Topic = Topic,
                CurrentTaskId = CurrentTaskId,
                Muted = Muted,
                MiniLeft = MiniLeft,
                MiniTop = MiniTop,
            };
            var json = JsonSerializer.Serialize(r);
            // Writing to a temporary file and then swapping it in means the state file is replaced
            // as a whole.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
        catch (Exception ex) { App.Log("番茄状态保存失败: " + ex.Message); }
    }

    // ---------- 托盘图标 ----------
    /// <summary>按 visible 创建或移除番茄托盘图标。</summary>
    public void SyncTray(bool visible)
    {
        try
        {
            // Repeated calls with the same visibility do nothing, so the tray is built at most
            // once while it is shown.
            if (visible && _tray is null)
            {
                var menu = new ContextMenu();
                var miToggle = new MenuItem { Header = "开始 / 暂停" };
                miToggle.Click += (_, _) => ToggleRunning();
                var miSkip = new MenuItem { Header = "跳过当前阶段" };
                miSkip.Click += (_, _) => Skip();
                var miReset = new MenuItem { Header = "重置本阶段" };
                miReset.Click += (_, _) => Reset();
                menu.Items.Add(miToggle);
                menu.Items.Add(miSkip);
                menu.Items.Add(miReset);
                _tray = new Win32.Win32TrayIcon
                {
                    IconHandle = TrayIcon(Phase), // phase 图标走缓存：重复重建不额外泄漏
                    Text = TrayText(),
                    ContextMenu = menu,
                    Visible = true,
                };
                // 左键打开/切换小窗
                _tray.LeftClick += () => Views.PomodoroMiniWindow.Toggle();
            }
            else if (!visible && _tray is not null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
        }
        catch (Exception ex) { App.Log("番茄托盘初始化失败: " + ex.Message); }
    }

    private string TrayText()
    {
        var text = AllocationCompleted
            ? $"分配专注已完成"
            : Format(Remaining) + " · " + PhaseName(Phase) + (Running ? "" : "（已暂停）");
        // The text is cut to at most 63 characters.
        return text.Length <= 63 ? text : text[..63];
    }

    private void UpdateTray()
    {
        if (_tray is null) return;
        try
        {
            _tray.Text = TrayText();
            var h = TrayIcon(Phase);
            if (h != _tray.IconHandle)
                _tray.IconHandle = h;
        }
        catch { }
    }

    // 托盘图标按 phase 缓存一次、Dispose 时销毁，避免重复创建图标 handle 造成泄漏。
    private static readonly Dictionary<PomodoroPhase, IntPtr> _trayIcons = new();
    private static IntPtr TrayIcon(PomodoroPhase phase)
    {
        if (_trayIcons.TryGetValue(phase, out var existing))
            return existing;
        var (cr, cg, cb) = phase switch
        {
            PomodoroPhase.Focus => (R: (byte)0xE8, G: (byte)0x56, B: (byte)0x3F),
            PomodoroPhase.ShortBreak => (R: (byte)0x34, G: (byte)0xC7, B: (byte)0x59),
            _ => (R: (byte)0x2E, G: (byte)0x7C, B: (byte)0xF6),
        };
        var created = Win32.Win32TrayIcon.CreateCircleIcon(cr, cg, cb, 32);
        // A failed creation is not cached, so the next call tries again.
        if (created != IntPtr.Zero)
            _trayIcons[phase] = created;
        return created;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer stops first so no tick runs while the last focus is settled and saved.
        _timer.Stop();
        if (_subscribedStore is not null)
            _subscribedStore.Changed -= ReconcileTask;
        SettleFocus();
        Save();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
        foreach (var h in _trayIcons.Values)
            Win32.Win32TrayIcon.DestroyIconHandle(h);
        _trayIcons.Clear();
    }

    /// <summary>
    /// The persisted shape; initializers supply the values for fields a file lacks.
    /// </summary>
    private sealed class Record
    {
        /// <summary>
        /// Save always writes 3, and Load restores the allocation fields only from files at version
        /// 3 or later.
        /// </summary>
        public int SchemaVersion { get; set; } = 3;
        public double? AllocationTotalSeconds { get; set; }
        public double AllocationRemainingSeconds { get; set; }
        public double UnsettledFocusSeconds { get; set; }
        public string Date { get; set; } = string.Empty;
        public int TodayCount { get; set; }
        public int CycleCount { get; set; }
        public string Phase { get; set; } = nameof(PomodoroPhase.Focus);
        public double RemainingSeconds { get; set; } = 25 * 60;
        public double? PhaseTotalSeconds { get; set; }
        public string Topic { get; set; } = string.Empty;
        public Guid? CurrentTaskId { get; set; }
        public bool Muted { get; set; }
        public double? MiniLeft { get; set; }
        public double? MiniTop { get; set; }
    }
}
