/*
 * Holds the launchpad arrangement: the order of top-level entries, named folders of app ids, and
 * apps pinned by hand, all as settable lists. The move methods keep an app id in one place, either
 * one folder or RootOrder, and compare app ids case-insensitively. Normalize repairs a loaded
 * layout. It replaces null lists and drops invalid or duplicate pins and folders. It also leaves
 * each app id only in the first folder that lists it and removes folder members from RootOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace SydaFen.Services;

public sealed class LaunchpadFolder
{
    /// <summary>
    /// New folders get a 32-hex-digit id; RootOrder refers to a folder as 'folder:' plus this id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "文件夹";
    public List<string> AppIds { get; set; } = new();
}

public sealed class LaunchpadPinnedApp
{
    public string Name { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string IconFallbackPath { get; set; } = "";
    public string Keywords { get; set; } = "";

    /// <summary>
    /// Every restored pin gets the same fixed Source string, because a pin stores no source of its
    /// own.
    /// </summary>
    public SydaFen.Models.AppItem ToItem() => new()
    {
        Name = Name,
        TargetPath = TargetPath,
        Arguments = Arguments,
        IconFallbackPath = IconFallbackPath,
        Keywords = Keywords,
        Source = "已添加到启动台"
    };

    public static LaunchpadPinnedApp FromItem(SydaFen.Models.AppItem app) => new()
    {
        Name = app.Name,
        TargetPath = app.TargetPath,
        Arguments = app.Arguments,
        IconFallbackPath = app.IconFallbackPath,
        Keywords = app.Keywords
    };
}

public sealed class LaunchpadLayout
{
    public int Version { get; set; } = 1;
    public List<string> RootOrder { get; set; } = new();
    public List<LaunchpadFolder> Folders { get; set; } = new();
    public List<LaunchpadPinnedApp> PinnedApps { get; set; } = new();

    /// <summary>
    /// An unknown folder id, matched case-sensitively, changes nothing. Otherwise the app is
    /// removed from every folder and from RootOrder, then appended to the end of the target folder.
    /// </summary>
    public void MoveToFolder(string appId, string folderId)
    {
        var folder = Folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;
        foreach (var f in Folders)
            f.AppIds.RemoveAll(id => string.Equals(id, appId, StringComparison.OrdinalIgnoreCase));
        folder.AppIds.Add(appId);
        RootOrder.RemoveAll(id => string.Equals(id, appId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Appends only when the id is absent, so an app already at the root keeps its position.
    /// </summary>
    public void MoveToRoot(string appId)
    {
        foreach (var folder in Folders)
            folder.AppIds.RemoveAll(id => string.Equals(id, appId, StringComparison.OrdinalIgnoreCase));
        if (!RootOrder.Contains(appId, StringComparer.OrdinalIgnoreCase))
            RootOrder.Add(appId);
    }

    /// <summary>
    /// Members go back to the root in folder order, after the existing entries. The folder's own
    /// entry is then removed from RootOrder by an exact, case-sensitive match.
    /// </summary>
    public void Dissolve(string folderId)
    {
        var folder = Folders.FirstOrDefault(f => f.Id == folderId);
        if (folder == null) return;
        // ToArray is needed because MoveToRoot removes ids from this folder's list during the
        // loop.
        foreach (var id in folder.AppIds.ToArray())
            MoveToRoot(id);
        Folders.Remove(folder);
        RootOrder.Remove("folder:" + folderId);
    }

    public void Normalize()
    {
        // Deserialized JSON can set these lists to null, so they are restored before any LINQ runs
        // on them.
        Folders ??= new List<LaunchpadFolder>();
        RootOrder ??= new List<string>();
        PinnedApps ??= new List<LaunchpadPinnedApp>();

        foreach (var app in PinnedApps.Where(app => app != null))
        {
            app.Arguments ??= "";
            app.Keywords ??= "";
            app.IconFallbackPath ??= "";
        }

        // A pin needs a name and a target, and of pins sharing a StableId only the first is kept.
        PinnedApps = PinnedApps
            .Where(app => app != null && !string.IsNullOrWhiteSpace(app.Name) && !string.IsNullOrWhiteSpace(app.TargetPath))
            .DistinctBy(app => LaunchpadFilter.StableId(app.TargetPath, app.Arguments, app.Name), StringComparer.OrdinalIgnoreCase)
            .ToList();
        Folders = Folders
            .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Id))
            .DistinctBy(f => f.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Folders are processed in list order, so an id listed in two folders stays only in the
        // first.
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders)
        {
            folder.Name = string.IsNullOrWhiteSpace(folder.Name) ? "文件夹" : folder.Name.Trim();
            folder.AppIds = (folder.AppIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id) && assigned.Add(id))
                .ToList();
        }

        // Drops any id that a folder holds and keeps only the first of any repeated root entries.
        RootOrder = RootOrder
            .Where(id => !string.IsNullOrWhiteSpace(id) && !assigned.Contains(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
