using SydaFen.Services.Win32;
using SydaFen.Views;

namespace SydaFen;

/// <summary>
/// [dock] The dock with its bottom hot zone, the desktop file zone, and the desktop icons hidden
/// per settings (restored on exit and after a crash).
/// </summary>
public partial class App
{
    private FileZoneWindow? _fileZone;

    public DockWindow? Dock { get; private set; }

    public bool IsDockAutoHidden => Dock?.IsAutoHidden == true;

    partial void CreateDock()
    {
        // The dock follows the running-apps scanner InitHotkeys created.
        Dock = new DockWindow(_runningApps);
        Dock.Show();
        OnExit(Dock.Close);
        CreateBottomHotZone();
    }

    /// <summary>Filled by App.Dock.HotZone.cs (the BottomHotZoneWindow that reveals the dock).</summary>
    partial void CreateBottomHotZone();

    partial void CreateFileZone()
    {
        OnExit(() => _fileZone?.Close());
        ApplyFileZoneVisibility();
    }

    public void ApplyFileZoneVisibility()
    {
        if (Settings.ShowFileZone)
        {
            _fileZone ??= new FileZoneWindow();
            _fileZone.Show();
        }
        else
        {
            // Closing also stops the desktop watchers; showing again creates a fresh panel.
            _fileZone?.Close();
            _fileZone = null;
        }
    }

    public void ApplyFileZoneLayout() => _fileZone?.ApplyLayout();

    partial void ApplyDesktopIconsAtStart()
    {
        // The view state is read before anything changes, so exit and crash put back the
        // user's own icon size and visibility.
        DesktopIconsService.CaptureOriginalIconViewState();
        OnExit(() => DesktopIconsService.RestoreOnExit());
        OnCrashRestore(() => DesktopIconsService.RestoreOnExit());
        if (Settings.HideDesktopIcons)
        {
            DesktopIconsService.Apply(true);
        }
    }
}
