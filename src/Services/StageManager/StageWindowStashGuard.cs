using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SydaFen.Models;

namespace SydaFen.Services.StageManager;

/// <summary>
/// Stashes stage windows off screen and puts them back. Each stashed window's placement is kept
/// as a StageWindowSnapshot, in memory and in stage-stash.json, so that windows stashed when the
/// program crashed are put back at the next start.
/// </summary>
internal sealed class StageWindowStashGuard
{
    /// <summary>Where stashed windows wait: far outside every monitor, as Windows parks minimized ones.</summary>
    private const int StashX = -32000, StashY = -32000;
    private const string FileName = "stage-stash.json";

    private readonly string _filePath;
    private readonly Dictionary<nint, StageWindowSnapshot> _stashed = new();

    /// <param name="folder">Folder of the snapshot file; null means the app's data folder.</param>
    public StageWindowStashGuard(string? folder)
    {
        _filePath = Path.Combine(folder ?? App.DataFolder, FileName);
    }

    public bool IsStashed(nint hwnd) => _stashed.ContainsKey(hwnd);

    public string? GetStashedMonitorKey(nint hwnd) => _stashed.TryGetValue(hwnd, out var s) ? s.MonitorKey : null;

    public bool TryStashWindow(StageWindowInfo window)
    {
        var hwnd = window.Hwnd;
        if (hwnd == nint.Zero || _stashed.ContainsKey(hwnd) || !StageWindowInterop.IsWindow(hwnd)) return false;
        if (!StageWindowInterop.GetWindowRect(hwnd, out var rect) || rect.Width <= 0 || rect.Height <= 0) return false;

        var maximized = StageWindowInterop.IsZoomed(hwnd);
        var snapshot = new StageWindowSnapshot(hwnd, rect.Left, rect.Top, rect.Width, rect.Height, maximized,
            maximized ? StageWindowInterop.SW_MAXIMIZE : 1, window.MonitorKey);
        _stashed[hwnd] = snapshot;
        // Written before the move, so a crash right after it still finds the window.
        Save();
        StageWindowInterop.SetWindowPos(hwnd, nint.Zero, StashX, StashY, 0, 0,
            StageWindowInterop.SWP_NOSIZE | StageWindowInterop.SWP_NOZORDER | StageWindowInterop.SWP_NOACTIVATE);
        return true;
    }

    public bool RestoreWindow(nint hwnd, bool activate = false)
    {
        if (!_stashed.Remove(hwnd, out var snapshot)) return false;
        Put(snapshot, activate);
        Save();
        return true;
    }

    /// <summary>Puts every stashed window back at once (disable, exit, crash).</summary>
    public void RestoreAllSynchronously()
    {
        var all = _stashed.Values.ToList();
        _stashed.Clear();
        foreach (var snapshot in all)
        {
            try { Put(snapshot, activate: false); }
            catch (Exception ex) { App.Log("stage: restore failed: " + ex.Message); }
        }
        Save();
    }

    /// <summary>Puts back the windows a previous run left stashed, then forgets them.</summary>
    public void RecoverOrphanedSnapshotsOnStartup()
    {
        var orphans = ReadSnapshots(_filePath);
        if (orphans.Count == 0) return;
        foreach (var snapshot in orphans)
        {
            var hwnd = (nint)snapshot.HwndValue;
            // A handle can have been reused by another window since; only one still parked at the
            // stash position (and not minimized, which Windows parks there too) is moved.
            if (!StageWindowInterop.IsWindow(hwnd) || StageWindowInterop.IsIconic(hwnd)
                || !StageWindowInterop.GetWindowRect(hwnd, out var rect)
                || rect.Left != StashX || rect.Top != StashY) continue;
            try { Put(snapshot, activate: false); }
            catch (Exception ex) { App.Log("stage: recovery failed: " + ex.Message); }
        }
        App.Log($"stage: recovered {orphans.Count} stashed window(s) from the last run");
        WriteSnapshots(_filePath, Array.Empty<StageWindowSnapshot>());
    }

    private static void Put(StageWindowSnapshot s, bool activate)
    {
        var hwnd = (nint)s.HwndValue;
        if (!StageWindowInterop.IsWindow(hwnd)) return;
        StageWindowInterop.SetWindowPos(hwnd, nint.Zero, s.Left, s.Top, s.Width, s.Height,
            StageWindowInterop.SWP_NOZORDER | StageWindowInterop.SWP_NOACTIVATE);
        if (s.WasMaximized && !StageWindowInterop.IsZoomed(hwnd))
            StageWindowInterop.ShowWindow(hwnd, StageWindowInterop.SW_MAXIMIZE);
        if (activate) RunningAppsService.ActivateWindow(hwnd);
    }

    private void Save()
    {
        try { WriteSnapshots(_filePath, _stashed.Values.ToList()); }
        catch (Exception ex) { App.Log("stage: stash file not written: " + ex.Message); }
    }

    /// <summary>Writes the snapshots; an empty list removes the file.</summary>
    internal static void WriteSnapshots(string path, IReadOnlyCollection<StageWindowSnapshot> snapshots)
    {
        if (snapshots.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(snapshots));
    }

    /// <summary>Reads the snapshots; a missing or unreadable file gives none.</summary>
    internal static List<StageWindowSnapshot> ReadSnapshots(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<StageWindowSnapshot>>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
