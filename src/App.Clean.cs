using SydaFen.Services.Maintenance;
using SydaFen.Services.SystemTweak;

namespace SydaFen;

/// <summary>[clean] The automatic safe cache clean, the disk analysis that outlives its page, and
/// the context-menu guard.</summary>
public partial class App
{
    /// <summary>Opt-in automatic clean of old .tmp/.temp files, paced by SystemInfo's ticks.</summary>
    public SafeCacheCleaner CacheCleaner { get; } = new();

    /// <summary>Held here so a running disk analysis keeps going when its page closes.</summary>
    public DiskAnalysisSession DiskAnalysis { get; } = new();

    partial void StartCleanServices()
    {
        CacheCleaner.Start(Settings, SystemInfo);
        ContextMenuGuard.Instance.StartGuard();
        OnExit(() =>
        {
            ContextMenuGuard.Instance.Dispose();
            CacheCleaner.Dispose();
            DiskAnalysis.Cancel();
        });
    }
}
