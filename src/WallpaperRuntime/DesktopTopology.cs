/*
 * Picks, from a flat snapshot of desktop windows, the parent window for a wallpaper surface, the
 * icon-view window and the background window, then serializes the snapshot for diagnostics. Select
 * returns the first plan found among the candidates, or null; Report records the node list and the
 * chosen mode as JSON, with list positions in place of raw handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace SydaFen.WallpaperRuntime;

internal sealed record DesktopNode(nint Handle, nint Parent, uint Process, string Class, bool Visible, long ExtendedStyle, int Order);
internal sealed record DesktopPlan(DesktopMode Mode, nint Parent, nint Icons, nint Background, uint Process);

internal static class DesktopTopology
{
    internal const long Layered = 0x00080000;
    internal const long NoRedirection = 0x00200000;

    /// <summary>
    /// Candidates are visible top-level Progman or WorkerW windows of the shell process, tried in
    /// ascending Order, and one without a SHELLDLL_DefView child is skipped. The sibling must be a
    /// visible WorkerW child ordered after the icon view that hosts no icon view itself.
    /// </summary>
    internal static DesktopPlan? Select(IReadOnlyList<DesktopNode> nodes, uint shellProcess)
    {
        if (shellProcess == 0) return null;
        foreach (var root in nodes.Where(n => n.Parent == 0 && n.Process == shellProcess && n.Visible && n.Class is "Progman" or "WorkerW").OrderBy(n => n.Order))
        {
            var icons = nodes.FirstOrDefault(n => n.Parent == root.Handle && n.Class == "SHELLDLL_DefView" && n.Process == shellProcess);
            if (icons is null) continue;
            var sibling = nodes.Where(n => n.Parent == root.Handle && n.Class == "WorkerW" && n.Visible && n.Process == shellProcess && n.Order > icons.Order && !nodes.Any(c => c.Parent == n.Handle && c.Class == "SHELLDLL_DefView")).OrderBy(n => n.Order).FirstOrDefault();
            if (root.Class == "Progman" && sibling is not null)
            {
                bool isolated = (root.ExtendedStyle & NoRedirection) != 0;
                if (isolated && (icons.ExtendedStyle & Layered) != 0) return new(DesktopMode.RaisedDesktop, root.Handle, icons.Handle, sibling.Handle, shellProcess);
                // An unredirected Progman whose icon view is not layered rejects this candidate
                // outright instead of falling through to the legacy check.
                if (isolated) continue;
                return new(DesktopMode.NestedWorker, sibling.Handle, icons.Handle, root.Handle, shellProcess);
            }
            if ((root.ExtendedStyle & NoRedirection) == 0 && nodes.Where(n => n.Parent == 0 && n.Class == "WorkerW" && n.Process == shellProcess && n.Visible && n.Order > root.Order && !nodes.Any(c => c.Parent == n.Handle && c.Class == "SHELLDLL_DefView")).OrderBy(n => n.Order).FirstOrDefault() is { } below)
                return new(DesktopMode.LegacyWorker, below.Handle, icons.Handle, root.Handle, shellProcess);
        }
        return null;
    }

    internal static string Report(IReadOnlyList<DesktopNode> nodes, uint shellProcess, DesktopPlan? plan, string stage, int error)
    {
        // Ids are 1-based list positions; ToDictionary throws if two nodes share a handle, and a
        // parent outside the list reports as 0.
        var ids = nodes.Select((n, i) => (n.Handle, Id: i + 1)).ToDictionary(n => n.Handle, n => n.Id);
        return JsonSerializer.Serialize(new
        {
            Schema = 1,
            Version = "shell-v3-native-host",
            WindowsBuild = Environment.OSVersion.Version.ToString(),
            Stage = stage,
            Error = error,
            Selected = plan?.Mode.ToString() ?? "Unknown",
            Total = nodes.Count,
            Nodes = nodes.Take(48).Select(n => new { Id = ids[n.Handle], Parent = ids.GetValueOrDefault(n.Parent), n.Class, ShellProcess = n.Process == shellProcess, n.Visible, Layered = (n.ExtendedStyle & Layered) != 0, Unredirected = (n.ExtendedStyle & NoRedirection) != 0, n.Order })
        });
    }
}
