using SydaFen.Services;
using SydaFen.Services.Audio;
using SydaFen.Services.Win32;

namespace SydaFen;

/// <summary>The Win32 part's share of App: global hotkeys, audio features, running apps and the taskbar.</summary>
public partial class App
{
    // Other parts subscribe to its events (SnipRequested, PinRequested, PomodoroToggleRequested,
    // PomodoroMiniRequested) in WireSnipHotkeys / WireTaskHotkeys, which run after InitHotkeys.
    private HotkeyService? _hotkeys;
    private RunningAppsService? _runningApps;

    /// <summary>Registration conflicts from the last hotkey bind (empty when all are registered).</summary>
    public string HotkeyStatus => _hotkeys?.LastStatus ?? string.Empty;

    /// <summary>Volume keys, hotkey volume steps, per-device limits and the new-app rule.</summary>
    internal AudioFeatureController? AudioController { get; private set; }

    /// <summary>Re-registers the hotkeys from the current settings.</summary>
    public void ReloadHotkeys() => _hotkeys?.Bind(Settings);

    /// <summary>Releases the hotkeys while a recorder box is capturing a new combination.</summary>
    public void SuspendHotkeys() => _hotkeys?.Suspend();

    public void ResumeHotkeys() => _hotkeys?.Resume();

    /// <summary>Drops every pending suspension at once and re-registers.</summary>
    public void ResetHotkeySuspend() => _hotkeys?.ResetSuspend();

    partial void InitHotkeys()
    {
        try
        {
            AudioController = new AudioFeatureController(Dispatcher, Settings);
            AudioController.ApplySettings(Settings);
            OnExit(() => AudioController?.Dispose());
        }
        catch (Exception ex)
        {
            Log("audio features failed to start: " + ex.Message);
        }

        try
        {
            _hotkeys = new HotkeyService();
            _hotkeys.AudioHotkey += id => AudioController?.HandleAudioHotkey(id);
            _hotkeys.Bind(Settings);
            OnExit(() => _hotkeys?.Dispose());
        }
        catch (Exception ex)
        {
            Log("hotkeys failed to start: " + ex.Message);
        }

        // Its scans also keep TaskbarService's UAC state current.
        _runningApps = new RunningAppsService();
        OnExit(() => _runningApps?.Dispose());
    }

    partial void ApplyTaskbarAtStart()
    {
        TaskbarService.PreferredMode = TaskbarService.ParseMode(Settings.TaskbarHideMode);
        // RestoreOnExit puts back the AppBar state captured before the first change, so it is safe
        // to run even when nothing was hidden.
        OnExit(TaskbarService.RestoreOnExit);
        OnCrashRestore(TaskbarService.RestoreOnExit);
        if (Settings.HideTaskbarOnStart)
        {
            TaskbarService.Hide();
        }
    }
}
