/*
 * Builds the pomodoro clock on the TaskStore and TimeAudit that StartTaskServices creates just
 * before, routes its phase and allocation events to notice windows, starts it with its tray icon,
 * and binds its two hotkeys.
 */
using SydaFen.Services;
using SydaFen.Views;

namespace SydaFen;

/// <summary>[tasks] The pomodoro clock: its tray icon, phase notices and hotkeys.</summary>
public partial class App
{
    public PomodoroService Pomodoro { get; private set; } = null!;

    partial void StartPomodoro()
    {
        Pomodoro = new PomodoroService(null, TaskStore, TimeAudit);
        Pomodoro.PhaseCompleted += PomodoroNotifyWindow.ShowFor;
        Pomodoro.AllocationFinished += PomodoroNotifyWindow.ShowAllocationFinished;
        Pomodoro.Start();
        Pomodoro.SyncTray(true);
        OnExit(Pomodoro.Dispose);
    }

    partial void WireTaskHotkeys()
    {
        // Null when HotkeyService failed to start in InitHotkeys, which leaves the pomodoro
        // without hotkeys.
        if (_hotkeys is null) return;
        _hotkeys.PomodoroToggleRequested += () => Pomodoro.ToggleRunning();
        _hotkeys.PomodoroMiniRequested += PomodoroMiniWindow.Toggle;
    }
}
