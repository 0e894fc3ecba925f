using System.Windows.Threading;
using SydaFen.Views;

namespace SydaFen;

/// <summary>
/// [launchpad] The launchpad window: created hidden after sign-in and warmed up, so the first
/// open is quick; the dock's launchpad item toggles it (the program binds no launcher hotkey).
/// </summary>
public partial class App
{
    public LaunchpadWindow? Launchpad { get; private set; }

    partial void CreateLaunchpad()
    {
        Launchpad = new LaunchpadWindow();
        OnExit(Launchpad.Close);
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Launchpad?.WarmUpForFastOpen()));
    }

    public void ToggleLaunchpad()
    {
        var launchpad = Launchpad;
        if (launchpad == null) return;
        if (launchpad.IsVisible && !launchpad.IsHiding)
            launchpad.HideLaunchpad("toggle");
        // The click that just dismissed it by clicking outside must not reopen it.
        else if (!launchpad.WasRecentlyDismissed)
            launchpad.ShowLaunchpad();
    }

    public void ApplyLaunchpadIconSize() => Launchpad?.ApplyLayout();
}
