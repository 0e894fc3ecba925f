using SydaFen.Services;
using SydaFen.Services.Win32;

namespace SydaFen;

/// <summary>[monitor]: scheduled shutdown/sleep and the immediate power actions.</summary>
public partial class App
{
    public ScheduledShutdownService ScheduledShutdown { get; private set; } = null!;

    partial void StartScheduledShutdown()
    {
        // Before shutdown or restart: settings are written and the taskbar and desktop icons given back.
        ScheduledShutdown = new ScheduledShutdownService(new SystemPowerBackend(), () =>
        {
            SaveSettingsImmediate();
            RestoreShellAfterCrash();
        });
        OnExit(ScheduledShutdown.Dispose);
    }
}
