using System.Windows.Threading;
using SydaFen.Services.Win32;
using SydaFen.Views;

namespace SydaFen.Services;

/// <summary>
/// The one scheduled shutdown/sleep of this run (not persisted): by countdown or by clock time,
/// with the warning card in the last 60 seconds, snooze and cancel, plus the immediate
/// shutdown/restart/sleep/lock actions. Changed is raised on the UI thread about once a second
/// while a schedule is active, and after every change.
/// </summary>
public sealed class ScheduledShutdownService : IDisposable
{
    private readonly ISystemPowerBackend _backend;
    private readonly Action? _beforeSessionEnd;
    private readonly DispatcherTimer _timer;
    private bool _warned;
    private bool _disposed;

    public event Action? Changed;

    public bool IsActive { get; private set; }
    public DateTimeOffset? TargetAt { get; private set; }
    public ScheduledPowerTarget TargetAction { get; private set; }
    public string TargetActionDisplayName => TargetAction == ScheduledPowerTarget.Sleep ? "休眠" : "关机";
    public string? LastError { get; private set; }

    public TimeSpan Remaining => IsActive && TargetAt is { } target && target > DateTimeOffset.Now
        ? target - DateTimeOffset.Now
        : TimeSpan.Zero;

    /// <param name="beforeSessionEnd">Runs before shutdown or restart (save settings, give back the
    /// taskbar and desktop icons).</param>
    internal ScheduledShutdownService(ISystemPowerBackend backend, Action? beforeSessionEnd = null)
    {
        _backend = backend;
        _beforeSessionEnd = beforeSessionEnd;
        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
    }

    public void ScheduleCountdown(int minutes, ScheduledPowerTarget target = ScheduledPowerTarget.Shutdown)
        => Schedule(DateTimeOffset.Now.AddMinutes(ScheduledShutdownPolicy.ClampMinutes(minutes)), target);

    public void ScheduleAt(int hour, int minute, ScheduledPowerTarget target = ScheduledPowerTarget.Shutdown)
        => Schedule(ScheduledShutdownPolicy.ResolveNextOccurrence(DateTimeOffset.Now, hour, minute), target);

    private void Schedule(DateTimeOffset at, ScheduledPowerTarget target)
    {
        if (_disposed) return;
        TargetAt = at;
        TargetAction = target;
        IsActive = true;
        LastError = null;
        _warned = false;
        _timer.Start();
        App.Log($"(power) scheduled {target} at {at:yyyy-MM-dd HH:mm:ss}");
        Tick();
    }

    public void Cancel()
    {
        if (!IsActive) return;
        Clear();
        App.Log("(power) schedule cancelled");
        Changed?.Invoke();
    }

    /// <summary>Moves the target later by the given minutes (1..1440), counted from now if it is already due.</summary>
    public void Snooze(int minutes)
    {
        if (!IsActive || TargetAt is not { } target) return;
        var from = target > DateTimeOffset.Now ? target : DateTimeOffset.Now;
        TargetAt = from.AddMinutes(ScheduledShutdownPolicy.ClampMinutes(minutes));
        _warned = false;
        Changed?.Invoke();
    }

    /// <summary>Runs the scheduled action at once and ends the schedule.</summary>
    public void ExecuteScheduledNow()
    {
        if (!IsActive) return;
        var action = TargetAction == ScheduledPowerTarget.Sleep ? SystemPowerAction.Sleep : SystemPowerAction.Shutdown;
        Clear();
        ExecuteImmediate(action);
    }

    internal PowerActionResult ExecuteImmediate(SystemPowerAction action)
    {
        LastError = null;
        if (action is SystemPowerAction.Shutdown or SystemPowerAction.Restart)
        {
            try { _beforeSessionEnd?.Invoke(); }
            catch (Exception ex) { App.Log("(power) preparing session end failed: " + ex.Message); }
        }
        PowerActionResult result;
        try { result = _backend.Execute(action); }
        catch (Exception ex) { result = new PowerActionResult(false, ex.Message); }
        if (!result.Succeeded)
        {
            LastError = string.IsNullOrWhiteSpace(result.Error) ? "系统拒绝了该电源操作" : result.Error;
            App.Log($"(power) {action} failed: {LastError}");
        }
        Changed?.Invoke();
        return result;
    }

    private void Tick()
    {
        if (!IsActive || _disposed)
        {
            _timer.Stop();
            return;
        }
        var remaining = Remaining;
        if (remaining <= TimeSpan.Zero)
        {
            ExecuteScheduledNow();
            return;
        }
        if (remaining <= ScheduledShutdownPolicy.WarningLeadTime && !_warned)
        {
            _warned = true;
            ShutdownCountdownWindow.ShowFor(this);
        }
        Changed?.Invoke();
    }

    private void Clear()
    {
        _timer.Stop();
        IsActive = false;
        TargetAt = null;
        _warned = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Clear();
        Changed = null;
    }
}
