using SydaFen.Services.Maintenance;
using SydaFen.Services.SystemTweak;

namespace SydaFen;

/// <summary>[clean] The automatic safe cache clean, the disk analysis that outlives its page,
/// the context-menu guard, the popup guard and the tray residency rules.</summary>
public partial class App
{
    /// <summary>Opt-in automatic clean of old .tmp/.temp files, paced by SystemInfo's ticks.</summary>
    public SafeCacheCleaner CacheCleaner { get; } = new();

    /// <summary>Held here so a running disk analysis keeps going when its page closes.</summary>
    public DiskAnalysisSession DiskAnalysis { get; } = new();

    /// <summary>Live popup blocking for the apps the system page marks; its rules persist in its own file.</summary>
    public PopupPermissionService PopupGuard { get; } = new();

    /// <summary>"No background residency" rules; they act while the program runs.</summary>
    public TrayResidencyService TrayResidency { get; } = new();

    partial void StartCleanServices()
    {
        CacheCleaner.Start(Settings, SystemInfo);
        ContextMenuGuard.Instance.StartGuard();
        PopupGuard.Start();
        TrayResidency.Start();
        OnExit(() =>
        {
            TrayResidency.Dispose();
            PopupGuard.Dispose();
            ContextMenuGuard.Instance.Dispose();
            CacheCleaner.Dispose();
            DiskAnalysis.Cancel();
        });
    }
}
