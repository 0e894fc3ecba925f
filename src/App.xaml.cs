using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;

namespace SydaFen;

/// <summary>
/// The running program. Each part joins it through its own partial file (App.&lt;Part&gt;.cs) and
/// the start-up hooks below, which run in the order the services depend on each other.
/// </summary>
public partial class App : Application
{
    private static readonly object LogLock = new();
    private readonly DispatcherTimer _saveTimer;
    private readonly List<Action> _exitActions = new();
    private readonly List<Action> _crashRestoreActions = new();
    private bool _shellStarted;
    private bool _exiting;
    private Exception? _loggedCrash;

    public static App CurrentApp { get; private set; } = null!;

    /// <summary>%AppData%\FenriNor: settings, logs and the crash logs SafeMode reads.</summary>
    public static string DataFolder => SettingsService.Folder;

    public AppSettings Settings { get; private set; } = new();

    /// <summary>True until sign-in succeeds, and again after the session is revoked.</summary>
    public bool IsDesktopShellLocked { get; private set; } = true;

    public App()
    {
        CurrentApp = this;
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveSettingsImmediate(); };
        DispatcherUnhandledException += (_, e) =>
        {
            _loggedCrash = e.Exception;
            WriteCrashLog(e.Exception);
            RestoreShellAfterCrash();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject == _loggedCrash) return;
            WriteCrashLog(e.ExceptionObject as Exception);
            RestoreShellAfterCrash();
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("unobserved task exception: " + e.Exception);
            e.SetObserved();
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CheckSafeMode();
        Settings = SettingsService.Load();
        RecoverStageWindows();
        InitAppearance();
        StartAuth();
    }

    /// <summary>
    /// Called by the sign-in gate once the account is signed in with an active membership: unlocks
    /// the shell and, the first time, starts it.
    /// </summary>
    public void OnAuthCompleted()
    {
        IsDesktopShellLocked = false;
        if (_shellStarted)
        {
            OnShellUnlocked();
            return;
        }
        _shellStarted = true;
        StartShell();
    }

    private void StartShell()
    {
        StartTaskServices();
        StartMonitorServices();
        StartCleanServices();
        StartWeather();
        StartHealthReminders();
        StartLyrics();
        StartWallpaper();
        StartClipboardHistory();
        StartEverything();
        InitSnip();
        InitHotkeys();
        WireTaskHotkeys();
        WireSnipHotkeys();
        CreateTopBar();
        CreateDock();
        CreateFileZone();
        CreateLaunchpad();
        ShowLyricsOverlayAtStart();
        StartStageManager();
        StartWidgets();
        ApplyTaskbarAtStart();
        ApplyDesktopIconsAtStart();
    }

    // Start-up hooks, each filled by its part's App.<Part>.cs.
    partial void CheckSafeMode();
    partial void RecoverStageWindows();
    partial void InitAppearance();
    partial void StartAuth();
    partial void OnShellUnlocked();
    partial void StartTaskServices();
    partial void StartMonitorServices();
    partial void StartCleanServices();
    partial void StartWeather();
    partial void StartHealthReminders();
    partial void StartLyrics();
    partial void StartWallpaper();
    partial void StartClipboardHistory();
    partial void StartEverything();
    partial void InitSnip();
    partial void InitHotkeys();
    partial void WireTaskHotkeys();
    partial void WireSnipHotkeys();
    partial void CreateTopBar();
    partial void CreateDock();
    partial void CreateFileZone();
    partial void CreateLaunchpad();
    partial void ShowLyricsOverlayAtStart();
    partial void StartStageManager();
    partial void StartWidgets();
    partial void ApplyTaskbarAtStart();
    partial void ApplyDesktopIconsAtStart();

    /// <summary>Registers cleanup that ExitApp runs, last registered first.</summary>
    private void OnExit(Action action) => _exitActions.Add(action);

    /// <summary>Registers what a crash must undo (taskbar, desktop icons).</summary>
    private void OnCrashRestore(Action action) => _crashRestoreActions.Add(action);

    /// <summary>Debounced save: many changes in a row write the file once.</summary>
    public void SaveSettings()
    {
        if (Dispatcher.CheckAccess())
        {
            _saveTimer.Stop();
            _saveTimer.Start();
        }
        else
        {
            Dispatcher.BeginInvoke(SaveSettings);
        }
    }

    public void SaveSettingsImmediate()
    {
        _saveTimer.Stop();
        if (!SettingsService.TrySave(Settings, out var error))
        {
            Log("settings save failed: " + error);
        }
    }

    public void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        SaveSettingsImmediate();
        for (int i = _exitActions.Count - 1; i >= 0; i--)
        {
            try { _exitActions[i](); }
            catch (Exception ex) { Log("exit step failed: " + ex.Message); }
        }
        Shutdown();
    }

    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(DataFolder);
                File.AppendAllText(Path.Combine(DataFolder, "app.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging never throws into its caller.
        }
    }

    /// <summary>
    /// Optionally collects first (aggressive), then asks Windows to trim the working set.
    /// </summary>
    public static void TrimWorkingSet(bool aggressive)
    {
        try
        {
            if (aggressive) GC.Collect(2, GCCollectionMode.Optimized, false);
            SetProcessWorkingSetSizeEx(GetCurrentProcess(), -1, -1, 0);
        }
        catch
        {
            // A trim failure is harmless.
        }
    }

    private static void WriteCrashLog(Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log"), ex?.ToString() ?? "unknown");
        }
        catch
        {
        }
    }

    private void RestoreShellAfterCrash()
    {
        foreach (var restore in _crashRestoreActions)
        {
            try { restore(); } catch { }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSizeEx(
        nint hProcess, nint dwMinimumWorkingSetSize, nint dwMaximumWorkingSetSize, uint flags);
}
