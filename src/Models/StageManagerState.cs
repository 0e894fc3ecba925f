using System.Collections.Generic;

namespace SydaFen.Models;

/// <summary>
/// Snapshot of the stage manager state that drives the sidebar UI.
/// It holds the sidebar group snapshots for each monitor and for the synced mode.
/// </summary>
public sealed class StageManagerState
{
    public IReadOnlyList<StageGroup> SidebarGroups { get; init; } = System.Array.Empty<StageGroup>();

    /// <summary>
    /// The default maps compare monitor keys ignoring case; a dictionary supplied through init
    /// keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, StageGroup> ActiveGroupsByMonitor { get; init; }
        = new Dictionary<string, StageGroup>(System.StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, IReadOnlyList<StageGroup>> SidebarGroupsByMonitor { get; init; }
        = new Dictionary<string, IReadOnlyList<StageGroup>>(System.StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<StageGroup> SyncedSidebarGroups { get; init; } = System.Array.Empty<StageGroup>();

    public IReadOnlyList<StageGroup> AllGroups { get; init; } = System.Array.Empty<StageGroup>();
    /// <summary>
    /// Used as the monitor key until a caller sets another.
    /// </summary>
    public string CurrentMonitorKey { get; init; } = "PRIMARY";
    /// <summary>
    /// Null when no group is active.
    /// </summary>
    public StageGroup? ActiveGroup { get; init; }
    public bool DesktopHidden { get; init; }
}
