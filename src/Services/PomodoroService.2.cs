/*
 * Runs a Pomodoro timer whose one-second background dispatcher tick counts down the current phase,
 * accrues elapsed focus seconds and, at zero, moves to the next phase and pauses. Elapsed focus
 * seconds build up in a pending counter and are settled into the time audit and the bound task's
 * spent time on pause, skip, reset, task change, task stop, focus completion and Dispose. An
 * optional allocation taken from the bound task's estimate caps total focus time across rounds;
 * when it runs out the timer parks in Focus at zero instead of cycling. Start must be called
 * first: it loads the JSON state, hooks the task store's Changed event and starts the timer. State
 * is written on each user action and every 60 running ticks through a temp file that then replaces
 * the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using System.Media;
using SydaFen.Services.Tasks;
using Application = System.Windows.Application;
namespace SydaFen.Services;

/// <summary>番茄计时状态机（战略 12.4):25 专注 / 5 短休 / 每 4 轮长休 15。跨重启不丢(运行中 60 秒回写一次)。</summary>
public sealed class PomodoroService : IDisposable
{
    /// <summary>
    /// Runtime phase lengths come from DurationFor, which prefers settings; FocusLength seeds the
    /// initial Remaining and PhaseTotal and the record default.
    /// </summary>
    public static readonly TimeSpan FocusLength = TimeSpan.FromMinutes(25);
    public static readonly TimeSpan ShortBreakLength = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LongBreakLength = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Used when the constructor gets no statePath; the file sits under the roaming AppData folder.
    /// </summary>
    static readonly string DefaultFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk", "pomodoro.json");
    readonly string FilePath;

    readonly DispatcherTimer _timer;
    bool _disposed;
    /// <summary>
    /// Counts running ticks since the last periodic save and goes back to 0 at 60.
    /// </summary>
    int _saveTicker;
    /// <summary>本轮已经真实运行、但还没写入时间审计的专注秒数。</summary>
    double _unsettledFocusSeconds;
    /// <summary>
    /// Injected dependencies win over the app-wide ones; with neither, Store and Audit are null and
    /// every call through them is skipped via the null-conditional operators.
    /// </summary>
    readonly TaskStore? _injectedStore;
    readonly TimeAuditService? _injectedAudit;
    /// <summary>
    /// The store whose Changed event was hooked, kept so Dispose unhooks the same instance Store
    /// resolved to at subscription time.
    /// </summary>
    TaskStore? _subscribedStore;
    /// <summary>
    /// Re-entrancy guard: work inside StopTaskFocus (settling, saving, raising Changed) may lead
    /// back into ReconcileTask or StopTaskFocus, and this flag makes those nested calls return at
    /// once.
    /// </summary>
    bool _stoppingTask;
    TaskStore? Store => _injectedStore ?? (Application.Current as App)?.TaskStore;
    TimeAuditService? Audit => _injectedAudit ?? (Application.Current as App)?.TimeAudit;
    public PomodoroPhase Phase { get; private set; } = PomodoroPhase.Focus;
    internal TimeSpan PendingFocusTime => TimeSpan.FromSeconds(_unsettledFocusSeconds);
    public bool Running { get; private set; }
    public TimeSpan? AllocationTotal { get; private set; }
    public TimeSpan AllocationRemaining { get; private set; }
    /// <summary>
    /// While true, ToggleRunning and Skip return immediately; Reset, a task switch, BeginTaskFocus
    /// or StopTaskFocus reconfigure the allocation and reopen the timer.
    /// </summary>
    public bool AllocationCompleted => AllocationTotal is not null && AllocationRemaining <= TimeSpan.Zero;
    public string AllocationStatus => AllocationTotal is null ? ""
        : AllocationCompleted ? "分配专注已完成"
        : $"分配专注剩余 {FocusAllocation.Label(AllocationRemaining)}（休息另计）";
    /// <summary>专注分配到期；不是<see cref="PhaseCompleted"/>，不自动开始休息。</summary>
    public event Action? AllocationFinished;

    public TimeSpan Remaining { get; private set; } = FocusLength;
    /// <summary>
    /// PhaseTotal can be shorter than the configured length when an allocation caps the focus
    /// phase.
    /// </summary>
    public TimeSpan PhaseTotal { get; private set; } = FocusLength;          // 当前阶段总时长（进度环用)

    /// <summary>
    /// Local date of the last rollover check; EnsureToday compares it with DateTime.Today and Save
    /// writes it as the record date.
    /// </summary>
    DateTime _today = DateTime.Today;
    /// <summary>
    /// Incremented on each completed focus; set back to 0 after a long break ends and whenever
    /// ConfigureAllocation runs.
    /// </summary>
    public int CycleCount { get; private set; }                               // 长休轮次计数
    public int TodayCount { get; private set; }
    public string Topic { get; private set; } = ""; // 本次/当前专注主题
    public Guid? CurrentTaskId { get; private set; } // 当前绑定的行动卡（可空）
    public bool Muted { get; private set; }
    /// <summary>
    /// Mini-window position is persisted but changing it raises no Changed event.
    /// </summary>
    public double? MiniLeft { get; private set; }
    public double? MiniTop { get; private set; }

    public event Action? Changed;                                             // 运行态/阶段变了（Toast 等订阅)
    /// <summary>某阶段走完后触发（参数：刚结束的阶段、下一阶段）→ 由通知层弹 Toast（战略 12.4）。</summary>
    public event Action<PomodoroPhase, PomodoroPhase>? PhaseCompleted;

    public PomodoroService(string? statePath = null, TaskStore? taskStore = null,
                           TimeAuditService? audit = null)
    {
        FilePath = statePath ?? DefaultFilePath;
        _injectedStore = taskStore;
        _injectedAudit = audit;
        // The timer is created stopped; ticks arrive on the dispatcher of the constructing thread
        // at Background priority, and Start begins them.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
    }

    /// <summary>启动计时 + 读入持久化状态。</summary>
    public void Start()
    {
        Load();                                 // 先读入状态
        SubscribeStore();
        // Runs after Load so that a task id restored from disk is checked against the store before
        // the timer ticks.
        ReconcileTask();                        // 启动时绑定的任务已完成/不存在 → 完整停表
        // Load already zeroes a stale day's count; this also catches a date change between
        // construction and Start.
        EnsureToday();
        _timer.Start();
        RaiseChanged();
    }
    /// <summary>
    /// Counts as in progress when running, when unsettled seconds exist, or when time has elapsed.
    /// For example, paused at 20:00 of 25:00 after settling still qualifies because Remaining &lt;
    /// PhaseTotal.
    /// </summary>
    bool HasInProgressUnfinishedFocus() => Phase == PomodoroPhase.Focus && !AllocationCompleted
        && (Running || _unsettledFocusSeconds > 0 || Remaining < PhaseTotal);
    void RecordAbandonedIfInProgress()
    {
        if (!HasInProgressUnfinishedFocus()) return;
        // Audit failures are logged and never interrupt the reset or skip that called this.
        try { Audit?.RecordAbandoned(DateTime.Now); }
        catch (Exception ex) { App.Log("番茄放弃计数记录失败: " + ex.Message); }
    }

    public void ToggleRunning()
    {
        if (AllocationCompleted) return;
        SubscribeStore();
        // If the bound task is no longer active this clears the binding first, and the toggle
        // below then applies to the unbound timer.
        ReconcileTask();
        Running = !Running;
        // Pausing settles the pending seconds, so each run-then-pause span becomes one audit
        // session.
        if (!Running) SettleFocus();
        Save();
        RaiseChanged();
    }

    public void Reset()
    {
        // Must run before SettleFocus, which zeroes the pending seconds that
        // HasInProgressUnfinishedFocus checks.
        RecordAbandonedIfInProgress();
        SettleFocus();
        Running = false;
        // A finished allocation restarts from its full total with the cycle count reset; otherwise
        // only the current phase restarts.
        if (AllocationCompleted)
            ConfigureAllocation(AllocationTotal);
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
        Save();
        RaiseChanged();
    }
    /// <summary>
    /// Under an allocation, focus is the shorter of the configured focus and what remains. With 25
    /// minutes configured and 10 minutes left, focus runs 10 minutes; breaks are never capped.
    /// </summary>
    TimeSpan PhaseDuration(PomodoroPhase phase)
    {
        if (phase != PomodoroPhase.Focus || AllocationTotal is null)
            return DurationFor(phase);
        return TimeSpan.FromSeconds(Math.Min(DurationFor(phase).TotalSeconds, AllocationRemaining.TotalSeconds));
    }
    /// <summary>
    /// FocusAllocation.IsValid decides acceptance; a rejected or null total clears the allocation.
    /// AllocationRemaining is set before PhaseDuration runs because PhaseDuration reads it.
    /// </summary>
    void ConfigureAllocation(TimeSpan? total)
    {
        AllocationTotal = FocusAllocation.IsValid(total) ? total : null;
        AllocationRemaining = AllocationTotal ?? TimeSpan.Zero;
        CycleCount = 0;
        Phase = PomodoroPhase.Focus;
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
    }
    /// <summary>跳到下一阶段（不算完成 → 不计数不弹铃）。</summary>
    public void Skip()
    {
        if (AllocationCompleted) return;
        RecordAbandonedIfInProgress();
        SettleFocus();
        Running = false;
        // Skip only alternates Focus and ShortBreak; a skipped long break goes to Focus,
        // CycleCount is untouched, and Skip never lands on LongBreak.
        Phase = Phase == PomodoroPhase.Focus ? PomodoroPhase.ShortBreak : PomodoroPhase.Focus;
        Remaining = PhaseDuration(Phase);
        PhaseTotal = Remaining;
        Save();
        RaiseChanged();
    }

    public void SetTopic(string topic) { Topic = topic.Trim(); Save(); RaiseChanged(); }
    /// <summary>绑定/换绑当前专注任务。taskId 为 null = 解绑。主题行展示任务标题（可被手改）。</summary>
    public void SetCurrentTask(Guid? taskId, string taskTitle)
    {
        // Only a different task id settles, pauses and re-derives the allocation from the task's
        // EstimatedDuration; rebinding the same id just updates the title.
        if (CurrentTaskId != taskId)
        {
            SettleFocus();
            Running = false;
            ConfigureAllocation(taskId is Guid id ? Store?.GetById(id)?.EstimatedDuration : null);
        }
        CurrentTaskId = taskId;
        Topic = taskTitle.Trim();
        Save(); RaiseChanged();
    }
    /// <summary>把一个风暴券正式转为番茄：结算旧任务 → 绑任务并继承标题/预计时长 → 自动开始。</summary>
    public void BeginTaskFocus(Guid id, string title, TimeSpan? allocation = null)
    {
        SubscribeStore();
        // With a store present, a task the workspace policy does not treat as active is ignored;
        // with no store the call proceeds unchecked.
        if (Store is { } store && !FocusWorkspacePolicy.IsActive(store.GetById(id))) return;
        // An explicit allocation wins; otherwise the task's estimate is used, and a null estimate
        // means no allocation.
        allocation ??= Store?.GetById(id)?.EstimatedDuration;
        bool switchingTask = CurrentTaskId != id;
        SetCurrentTask(id, title);
        // The current run is kept only for the same task with the same allocation that has not
        // finished; otherwise the allocation restarts, including after a switch that
        // SetCurrentTask already configured with the task estimate.
        if (!switchingTask && AllocationTotal == allocation && !AllocationCompleted) { }
        else { SettleFocus(); Running = false; ConfigureAllocation(allocation); }
        // Starts only when paused, so calling again for the task already running does not pause
        // it.
        if (!Running) ToggleRunning();
    }
    void SubscribeStore()
    {
        // Subscribes at most once; if no store is available yet, later calls from Start,
        // ToggleRunning or BeginTaskFocus try again.
        if (_subscribedStore is not null || Store is not { } store) return;
        _subscribedStore = store;
        store.Changed += ReconcileTask;
    }
    void ReconcileTask()
    {
        // Stops only when a task is bound, a store exists and the policy rejects the task; during
        // a stop already in progress it returns at once.
        if (_stoppingTask || CurrentTaskId is not { } id || Store is not { } store
            || FocusWorkspacePolicy.IsActive(store.GetById(id))) return;
        StopTaskFocus();
    }
    /// <summary>停止当前任务，明确结算本段并清绑定/标题，记录保留。</summary>
    public void StopTaskFocus(bool abandoned = false)
    {
        if (_stoppingTask) return;
        _stoppingTask = true;
        try
        {
            // Abandonment is recorded only on request, and before SettleFocus zeroes the pending
            // seconds.
            if (abandoned) RecordAbandonedIfInProgress();
            Running = false; SettleFocus();
            // ConfigureAllocation(null) also returns the phase to Focus with a fresh duration and
            // resets CycleCount.
            CurrentTaskId = null; Topic = ""; ConfigureAllocation(null);
            Save(); RaiseChanged();
        }
        finally { _stoppingTask = false; }
    }
    /// <summary>把本段已走完的番茄时长写入时间审计并回写到绑定任务 → 验收"已用/倒计时已更新"。</summary>
    void SettleFocus()
    {
        // Repeated calls are harmless: with nothing pending nothing is recorded.
        if (_unsettledFocusSeconds <= 0d) return;
        TimeSpan spent = TimeSpan.FromSeconds(_unsettledFocusSeconds);
        // Zeroed before the external calls, so a failing audit or store write is logged once and
        // not retried on the next settle.
        _unsettledFocusSeconds = 0d;
        // The session is back-dated as one contiguous span ending now; 90 pending seconds become a
        // span from now−90s to now.
        try { Audit?.RecordSession(CurrentTaskId, Topic, null, DateTime.Now - spent, DateTime.Now); }
        catch (Exception ex) { App.Log("番茄专注记录失败: " + ex.Message); }
        // Spent time reaches a task only while one is bound; unbound focus goes to the audit
        // alone.
        if (CurrentTaskId is Guid id)
            try { Store?.AddActualSpent(id, spent); }
            catch (Exception ex) { App.Log("番茄任务耗时回写失败: " + ex.Message); }
    }
    public void SetMuted(bool muted) { Muted = muted; Save(); RaiseChanged(); }
    public void SetMiniPosition(double left, double top) { MiniLeft = left; MiniTop = top; Save(); }

    /// <summary>各阶段时长。设置优先（战略 13.5),设置无值回落默认。</summary>
    public static TimeSpan DurationFor(PomodoroPhase phase)
    {
        var s = (Application.Current as App)?.Settings;
        return phase switch
        {
            PomodoroPhase.Focus => TimeSpan.FromMinutes(s is { PomodoroFocusMinutes: > 0 } ? s.PomodoroFocusMinutes : 25),
            PomodoroPhase.ShortBreak => TimeSpan.FromMinutes(s is { PomodoroShortBreakMinutes: > 0 } ? s.PomodoroShortBreakMinutes : 5),
            _ => TimeSpan.FromMinutes(s is { PomodoroLongBreakMinutes: > 0 } ? s.PomodoroLongBreakMinutes : 15),
        };
    }
    public static string PhaseName(PomodoroPhase phase) => phase switch
    {
        PomodoroPhase.Focus => "专注",
        PomodoroPhase.ShortBreak => "短休",
        _ => "长休",
    };

    /// <summary>下一阶段：专注结束 → 看轮次决定短休/长休；任一休息结束 → 专注（长休结束时由
    /// <see cref="CompletePhase"/> 把轮次归零）。间隔读设置、不硬编码（战略 13.5）。</summary>
    public static PomodoroPhase NextPhase(PomodoroPhase finished, int cycleCount)
    {
        // With interval 4, finishing focus at cycle counts 4, 8 and so on gives a long break, and
        // other counts give a short break; since the count resets after a long break, in practice
        // it falls on every fourth focus.
        int interval = (Application.Current as App)?.Settings?.PomodoroLongBreakInterval ?? 4;
        if (interval <= 0) interval = 4;
        return finished == PomodoroPhase.Focus
            ? (cycleCount > 0 && cycleCount % interval == 0 ? PomodoroPhase.LongBreak : PomodoroPhase.ShortBreak)
            : PomodoroPhase.Focus;
    }

    /// <summary>
    /// Minutes are not wrapped at 60, so 90 minutes shows "90:00"; negative spans show "00:00".
    /// </summary>
    public static string Format(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }

    /// <summary>跨天校验（战略 12.4 验收）：本地日期变化 → 清零今日计数。</summary>
    public static int NormalizeTodayCount(string? date, int count, DateTime today)
        => DateTime.TryParse(date, out var d) && d.Date == today.Date ? Math.Max(0, count) : 0;

    /// <summary>
    /// Each tick first checks for a date change, then advances one second of running time.
    /// </summary>
    void OnTick(object? sender, EventArgs e)
    {
        EnsureToday();
        AdvanceActiveSeconds(1);
        // Periodic saves happen only while running; paused state was already saved by the call
        // that paused it.
        if (Running && ++_saveTicker >= 60) { _saveTicker = 0; Save(); }   // 60 秒回写一次（避免每秒 IO）
        RaiseChanged();
    }

    /// <summary>
    /// Elapsed time is clamped to what remains, so an overshoot does not over-count focus. With 0.5
    /// s remaining and 1 s passed, 0.5 s is added and the phase completes.
    /// </summary>
    internal void AdvanceActiveSeconds(double seconds)
    {
        if (!Running || !double.IsFinite(seconds) || seconds <= 0) return;
        double effective = Math.Min(seconds, Math.Max(0, Remaining.TotalSeconds));
        if (Phase == PomodoroPhase.Focus)
        {
            _unsettledFocusSeconds += effective;
            if (AllocationTotal is not null)
                AllocationRemaining = TimeSpan.FromSeconds(Math.Max(0, AllocationRemaining.TotalSeconds - effective));
        }
        Remaining -= TimeSpan.FromSeconds(effective);
        // At most one phase completes per call; any excess seconds are dropped rather than carried
        // into the next phase.
        if (Remaining <= TimeSpan.Zero) CompletePhase();
    }

    void CompletePhase()
    {
        var done = Phase;
        // Counters are bumped before NextPhase so the cycle count includes the round just
        // finished.
        if (done == PomodoroPhase.Focus)
        {
            TodayCount += 1;
            CycleCount += 1;
            SettleFocus();   // 番茄完成 → 把这段专注回写到任务（进度环/已用更新）
        }
        // An exhausted allocation overrides the normal transition: the timer stays in Focus at
        // zero, paused, and raises AllocationFinished instead of PhaseCompleted.
        if (AllocationCompleted)
        {
            Phase = PomodoroPhase.Focus;
            Remaining = TimeSpan.Zero;
            Running = false;
            Save();
            RaiseChanged();
            // Sound failures are swallowed so the completion still saves and notifies.
            if (!Muted) try { SystemSounds.Asterisk.Play(); } catch { }
            try { AllocationFinished?.Invoke(); }
            catch (Exception ex) { App.Log("分配专注通知异常: " + ex.Message); }
            return;
        }
        var next = NextPhase(done, CycleCount);
        // Reset after NextPhase, which needed the pre-reset count to choose the long break.
        if (done == PomodoroPhase.LongBreak) CycleCount = 0;   // 长休结束 → 新一轮
        Phase = next;
        Remaining = PhaseDuration(next);
        PhaseTotal = Remaining;
        // Every transition pauses, so the next phase needs ToggleRunning to begin.
        Running = false;                                        // 切阶段后暂停，等用户确认
        Save();
        if (!Muted) try { SystemSounds.Asterisk.Play(); } catch { }
        RaiseChanged();
        // Raised last, after the state is saved and Changed has fired; handler exceptions are
        // logged so the tick loop survives.
        try { PhaseCompleted?.Invoke(done, next); }              // 桌面 Toast（事件触发，免 1s 级补偿轮询）
        catch (Exception ex) { App.Log("番茄通知异常: " + ex.Message); }
    }

    void EnsureToday()
    {
        if (DateTime.Today == _today) return;
        _today = DateTime.Today;
        // A midnight rollover clears only the daily count; cycle and phase continue.
        TodayCount = 0;
        Save();
    }

    void RaiseChanged()
    {
        // After Dispose no tray update or Changed event happens, so a late call cannot recreate
        // tray objects.
        if (_disposed) return;            // Dispose 之后，托盘对象不可复活
        UpdateTray();
        try { Changed?.Invoke(); }
        catch (Exception ex) { App.Log("番茄状态通知异常: " + ex.Message); }
    }

    /// <summary>
    /// Fields are assigned in order, so an exception partway through leaves earlier values loaded
    /// and later ones at their defaults.
    /// </summary>
    void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var r = JsonSerializer.Deserialize<Record>(File.ReadAllText(FilePath));
            if (r is null) return;
            // A schema-0 file is copied once to a .bak beside it before its values are used.
            if (r.SchemaVersion == 0 && !File.Exists(FilePath + ".bak"))
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
            TodayCount = NormalizeTodayCount(r.Date, r.TodayCount, DateTime.Today);
            int interval = Math.Max(1, (Application.Current as App)?.Settings.PomodoroLongBreakInterval ?? 4);
            // CycleCount is clamped to [0, interval]; a negative value or one from a larger former
            // interval cannot skip or repeat the long break indefinitely.
            CycleCount = Math.Clamp(r.CycleCount, 0, interval);
            // An allocation is restored only from schema 3 or later and only for totals from 60 to
            // 6,000,000 seconds; remaining is clamped to [0, total], and a non-finite remaining
            // means full.
            if (r.SchemaVersion >= 3 && r.AllocationTotalSeconds is double total
                && double.IsFinite(total) && total is >= 60 and <= 6_000_000)
            {
                AllocationTotal = TimeSpan.FromSeconds(total);
                AllocationRemaining = TimeSpan.FromSeconds(double.IsFinite(r.AllocationRemainingSeconds)
                    ? Math.Clamp(r.AllocationRemainingSeconds, 0, total)
                    : total);
            }
            Phase = System.Enum.TryParse<PomodoroPhase>(r.Phase, out var ph) ? ph : PomodoroPhase.Focus;
            // Remaining is clamped to the current phase length, and to at least 1 second unless
            // the allocation is done. A saved 1800 s under a 25-minute focus becomes 1500 s, and a
            // saved 0 becomes 1 so the next running tick completes the phase.
            Remaining = TimeSpan.FromSeconds(double.IsFinite(r.RemainingSeconds)
                ? Math.Clamp(r.RemainingSeconds, AllocationCompleted ? 0 : 1, Math.Max(1, PhaseDuration(Phase).TotalSeconds))
                : PhaseDuration(Phase).TotalSeconds);
            // A stored total is kept between Remaining and the configured length; a missing one
            // becomes the larger of Remaining and the phase duration.
            PhaseTotal = r.PhaseTotalSeconds is double pt && double.IsFinite(pt) && pt > 0
                ? TimeSpan.FromSeconds(Math.Clamp(pt, Math.Max(1, Remaining.TotalSeconds), Math.Max(1, DurationFor(Phase).TotalSeconds)))
                : TimeSpan.FromSeconds(Math.Max(Remaining.TotalSeconds, PhaseDuration(Phase).TotalSeconds));
            if (AllocationCompleted) { Phase = PomodoroPhase.Focus; Remaining = TimeSpan.Zero; }
            Topic = r.Topic ?? "";                 // 持久化主题跨重启（战略 12.4 验收）
            CurrentTaskId = r.CurrentTaskId;
            // Pending focus is capped at one configured focus length, so a corrupt value cannot
            // inject hours into the audit on the next settle.
            _unsettledFocusSeconds = double.IsFinite(r.UnsettledFocusSeconds)
                ? Math.Clamp(r.UnsettledFocusSeconds, 0, DurationFor(PomodoroPhase.Focus).TotalSeconds) : 0;
            Muted = r.Muted;
            MiniLeft = r.MiniLeft;
            MiniTop = r.MiniTop;
        }
        catch (Exception ex) { App.Log("番茄状态读取失败（使用默认）: " + ex.Message); }
    }

    /// <summary>
    /// The record is written to a .tmp file that then replaces the live file, or is moved into
    /// place the first time; errors are logged, never thrown.
    /// </summary>
    void Save()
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
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            // A null backup name means File.Replace keeps no copy of the previous file.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
        catch (Exception ex) { App.Log("番茄状态保存失败: " + ex.Message); }
    }

    // ---------- 托盘小红点（战略 12.4：托盘显示倒计时）----------
    // 静态托盘图标按阶段缓存——UpdateTray 每秒改文字/换图都不能 new Icon（GDI 句柄泄漏）
    static readonly Dictionary<PomodoroPhase, System.Drawing.Icon> _trayIcons = new();

    System.Windows.Forms.NotifyIcon? _tray;
    /// <summary>挂载/摘除番茄托盘。</summary>
    public void SyncTray(bool visible)
    {
        try
        {
            // The tray icon is created once; later calls with visible true do nothing until it is
            // removed.
            if (visible && _tray is null)
            {
                _tray = new System.Windows.Forms.NotifyIcon
                {
                    Icon = TrayIcon(Phase),    // 随阶段换色
                    Text = TrayText(),
                    Visible = true,
                };
                // A left click toggles the mini window; the right-click menu calls the same
                // methods as the main UI.
                _tray.MouseClick += (_, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                        SydaFen.Views.PomodoroMiniWindow.Toggle();
                };
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add("开始 / 暂停", null, (_, __) => ToggleRunning());
                menu.Items.Add("跳过当前阶段", null, (_, __) => Skip());
                menu.Items.Add("重置本阶段", null, (_, __) => Reset());
                _tray.ContextMenuStrip = menu;
            }
            else if (!visible && _tray is not null)
            {
                // Hidden before disposal so the icon does not linger in the notification area.
                _tray.Visible = false; _tray.Dispose(); _tray = null;
            }
        }
        catch (Exception ex) { App.Log("番茄托盘初始化失败: " + ex.Message); }
    }
    string TrayText()
    {
        string t = (AllocationCompleted ? "分配专注已完成"
            : $"{Format(Remaining)} · {PhaseName(Phase)}{(Running ? "" : "（已暂停）")}");
        // Trimmed to 63 characters, for example when a long phase name would push past the limit.
        return t.Length > 63 ? t[..63] : t;   // Windows NotifyIcon.Text 上限
    }
    void UpdateTray()
    {
        if (_tray is null) return;
        try
        {
            _tray.Text = TrayText();
            var icon = TrayIcon(Phase);
            // The icon is reassigned only when the phase changed the cached instance, not on every
            // tick.
            if (!ReferenceEquals(icon, _tray.Icon)) _tray.Icon = icon;
        }
        catch { }
    }

    /// <summary>
    /// The cache is static and shared by all instances; Dispose of any instance disposes and clears
    /// it, after which icons are drawn again on demand.
    /// </summary>
    static System.Drawing.Icon TrayIcon(PomodoroPhase phase)
    {
        if (_trayIcons.TryGetValue(phase, out var cached)) return cached;   // 每阶段只 new 一次 Icon，固定 32×32
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // 专注红 / 短休绿 / 长休蓝（战略 12.4「阶段色」）——Windows 托盘支持彩色图标
            var color = phase switch
            {
                PomodoroPhase.Focus => System.Drawing.Color.FromArgb(232, 86, 63),       // 番茄红
                PomodoroPhase.ShortBreak => System.Drawing.Color.FromArgb(52, 199, 89),  // 短休绿
                _ => System.Drawing.Color.FromArgb(46, 124, 246),                        // 长休蓝
            };
            using var brush = new System.Drawing.SolidBrush(color);
            g.FillEllipse(brush, 2, 2, 28, 28);
        }
        // Built from the bitmap's icon handle and stored in the cache so each phase is drawn at
        // most once while cached.
        var icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
        _trayIcons[phase] = icon;
        return icon;
    }
    /// <summary>
    /// Idempotent; pending focus is settled and the state saved before the tray and icons are torn
    /// down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        if (_subscribedStore is not null) _subscribedStore.Changed -= ReconcileTask;
        SettleFocus();   // 最后一段未结算的专注也不丢
        Save();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        foreach (var icon in _trayIcons.Values) icon.Dispose();
        _trayIcons.Clear();
    }

    /// <summary>持久化记录。</summary>
    sealed class Record
    {
        /// <summary>
        /// A file lacking this property deserializes as 3 because the initializer runs; only an
        /// explicit 0 triggers the backup copy in Load.
        /// </summary>
        public int SchemaVersion { get; set; } = 3;
        public string Date { get; set; } = "";
        public int TodayCount { get; set; }
        public int CycleCount { get; set; }
        public string Phase { get; set; } = "Focus";
        /// <summary>
        /// A missing value means a full default focus, which Load then clamps to the current phase
        /// length.
        /// </summary>
        public double RemainingSeconds { get; set; } = FocusLength.TotalSeconds;
        /// <summary>
        /// Nullable so Load can tell a missing total from a stored one and recompute it.
        /// </summary>
        public double? PhaseTotalSeconds { get; set; }   // 战略 12.4 验收"跨重启不丢"
        public double? AllocationTotalSeconds { get; set; }
        public double AllocationRemainingSeconds { get; set; }
        public double UnsettledFocusSeconds { get; set; }
        public string Topic { get; set; } = "";
        public Guid? CurrentTaskId { get; set; }   // 当前绑定的行动卡（可空）
        public bool Muted { get; set; }
        public double? MiniLeft { get; set; }
        public double? MiniTop { get; set; }
    }
}
