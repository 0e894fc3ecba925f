using SydaFen.Services;
using SydaFen.Services.StageManager;

namespace SydaFen;

/// <summary>The stage part's share of App: the stage manager (service and strip) and the clipboard history.</summary>
public partial class App
{
    private StageManagerService? _stageManager;

    /// <summary>Clipboard history, created once the shell starts after sign-in; null when it failed.</summary>
    public ClipboardHistoryService? ClipboardHistory { get; private set; }

    partial void StartClipboardHistory()
    {
        try
        {
            ClipboardHistory = new ClipboardHistoryService(Settings.ClipboardRetentionPolicy);
            OnExit(() => ClipboardHistory?.Dispose());
        }
        catch (Exception ex)
        {
            Log("clipboard history failed to start: " + ex.Message);
        }
    }

    /// <summary>Windows a crashed run left stashed off screen come back at start, before sign-in.</summary>
    partial void RecoverStageWindows()
    {
        try { StageManagerService.RecoverOrphanedOnStartup(); }
        catch (Exception ex) { Log("stage: recovery failed: " + ex.Message); }
    }

    partial void StartStageManager() => ApplyStageManagerSettings();

    /// <summary>Starts, updates or stops the stage manager and its strip from the settings.</summary>
    public void ApplyStageManagerSettings()
    {
        if (_stageManager is null)
        {
            if (!Settings.StageManagerEnabled) return;
            _stageManager = new StageManagerService(Dispatcher);
            OnExit(() => _stageManager?.Dispose());
            OnCrashRestore(() => _stageManager?.RestoreAllSynchronously());
        }
        _stageManager.ApplySettings(Settings);
    }
}
