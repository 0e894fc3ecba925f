using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Text.Json;
using SydaFen.Services.Elevated;

namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// Runs the system cleanup operations of <see cref="SystemCleanCatalog"/> inside the elevated
/// worker process (ElevatedActionType.SystemCleanup). Each operation is independent: a failure is
/// recorded for that item and the next one still runs. The result's Output is the JSON list of
/// <see cref="SystemCleanResult"/> that SystemCleanService reads.
/// </summary>
public static class SystemCleanWorker
{
    public static ElevatedTaskResult Run(ElevatedTaskTicket ticket, Action<string> progress)
    {
        var results = new List<SystemCleanResult>();
        var ops = ticket.CleanupOperations ?? Array.Empty<string>();
        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string sysDrive = Path.GetPathRoot(winDir) ?? "C:\\";

        foreach (var id in ops)
        {
            var title = SystemCleanCatalog.AllOps.FirstOrDefault(o => o.Id == id)?.Title ?? id;
            progress($"▶ {title}…");
            SystemCleanResult result;
            try
            {
                result = id switch
                {
                    "wu_download" => CleanWindowsUpdate(winDir, progress),
                    "delivery_optimization" => ByFreeSpace(id, sysDrive, () => RunTool("powershell.exe", progress, 300,
                        "-NoProfile", "-NonInteractive", "-Command", "Delete-DeliveryOptimizationCache -Force")),
                    "windows_temp" => Files(id, DeleteMatching(Path.Combine(winDir, "Temp"), TimeSpan.FromHours(24))),
                    "wer_dumps" => Files(id, CleanWerDumps(winDir, progData)),
                    "windows_logs" => Files(id, CleanWindowsLogs(winDir)),
                    "winsxs" => ByFreeSpace(id, sysDrive, () => RunTool("DISM.exe", progress, 3600,
                        ticket.CleanupDeep
                            ? new[] { "/Online", "/Cleanup-Image", "/StartComponentCleanup", "/ResetBase" }
                            : new[] { "/Online", "/Cleanup-Image", "/StartComponentCleanup" })),
                    "hibernation" => CleanHibernation(sysDrive, ticket.HibernationMode, progress),
                    "reserved_storage" => ByFreeSpace(id, sysDrive, () => RunTool("DISM.exe", progress, 300,
                        "/Online", "/Set-ReservedStorageState", "/State:Disabled")),
                    "windows_old" => CleanWindowsOld(sysDrive, progress),
                    _ => new SystemCleanResult(id, 0, false, "未知操作"),
                };
            }
            catch (Exception ex)
            {
                result = new SystemCleanResult(id, 0, false, ex.Message);
            }
            results.Add(result);
            progress($"{(result.Success ? "✓" : "✗")} {title}: {DiskAnalysisService.FormatBytes(result.FreedBytes)} {result.Message}".TrimEnd());
        }

        bool ok = results.All(r => r.Success);
        return new ElevatedTaskResult
        {
            Success = ok,
            ErrorMessage = ok ? null : string.Join("；", results.Where(r => !r.Success).Select(r => r.Id + ": " + r.Message)),
            Output = JsonSerializer.Serialize(results),
        };
    }

    private static SystemCleanResult Files(string id, (long Bytes, int Deleted, int Skipped) r)
        => new(id, r.Bytes, true, $"删除 {r.Deleted} 项，跳过 {r.Skipped} 项");

    /// <summary>For tool-driven operations the freed size is the rise in free space of the system drive.</summary>
    private static SystemCleanResult ByFreeSpace(string id, string drive, Func<(bool Ok, string Message)> action)
    {
        long before = FreeSpace(drive);
        var (ok, message) = action();
        return new SystemCleanResult(id, Math.Max(0, FreeSpace(drive) - before), ok, message);
    }

    private static long FreeSpace(string drive)
    {
        try { return new DriveInfo(drive).AvailableFreeSpace; } catch { return 0; }
    }

    private static SystemCleanResult CleanWindowsUpdate(string winDir, Action<string> progress)
    {
        // The update service holds the download folder; it is stopped for the cleanup and started
        // again afterwards.
        RunTool("net.exe", progress, 60, "stop", "wuauserv");
        try
        {
            return Files("wu_download", DeleteMatching(Path.Combine(winDir, "SoftwareDistribution", "Download"), TimeSpan.Zero, removeEmptyDirs: true));
        }
        finally { RunTool("net.exe", progress, 60, "start", "wuauserv"); }
    }

    private static (long, int, int) CleanWerDumps(string winDir, string progData)
    {
        var wer = Path.Combine(progData, "Microsoft", "Windows", "WER");
        var parts = new[]
        {
            DeleteMatching(Path.Combine(wer, "ReportArchive"), TimeSpan.Zero, removeEmptyDirs: true),
            DeleteMatching(Path.Combine(wer, "ReportQueue"), TimeSpan.Zero, removeEmptyDirs: true),
            DeleteMatching(Path.Combine(wer, "Temp"), TimeSpan.Zero, removeEmptyDirs: true),
            DeleteMatching(Path.Combine(winDir, "Minidump"), TimeSpan.Zero),
            DeleteMatching(Path.Combine(winDir, "LiveKernelReports"), TimeSpan.Zero, globs: new[] { "*.dmp" }),
            DeleteFile(Path.Combine(winDir, "MEMORY.DMP")),
        };
        return (parts.Sum(p => p.Bytes), parts.Sum(p => p.Deleted), parts.Sum(p => p.Skipped));
    }

    private static (long, int, int) CleanWindowsLogs(string winDir)
    {
        var week = TimeSpan.FromDays(7);
        var parts = new[]
        {
            DeleteMatching(Path.Combine(winDir, "Logs", "CBS"), week, new[] { "CBS.log" }, new[] { "*.log", "*.cab" }),
            DeleteMatching(Path.Combine(winDir, "Logs", "DISM"), week, new[] { "dism.log" }),
            DeleteMatching(Path.Combine(winDir, "Logs", "WindowsUpdate"), week, globs: new[] { "*.etl" }),
        };
        return (parts.Sum(p => p.Bytes), parts.Sum(p => p.Deleted), parts.Sum(p => p.Skipped));
    }

    private static SystemCleanResult CleanHibernation(string sysDrive, string? mode, Action<string> progress)
    {
        string hiber = Path.Combine(sysDrive, "hiberfil.sys");
        long Size() { try { return File.Exists(hiber) ? new FileInfo(hiber).Length : 0; } catch { return 0; } }
        long before = Size();
        var (ok, message) = mode == "off"
            ? RunTool("powercfg.exe", progress, 60, "/hibernate", "off")
            : RunTool("powercfg.exe", progress, 60, "/hibernate", "/type", "reduced");
        return new SystemCleanResult("hibernation", Math.Max(0, before - Size()), ok, message);
    }

    private static SystemCleanResult CleanWindowsOld(string sysDrive, Action<string> progress)
    {
        long freed = 0;
        var failures = new List<string>();
        foreach (var name in new[] { "Windows.old", "$Windows.~BT", "$Windows.~WS" })
        {
            var dir = Path.Combine(sysDrive, name);
            if (!Directory.Exists(dir)) continue;
            long size = DirectorySize(dir);
            // The backup folders belong to TrustedInstaller: ownership and access go to the
            // administrators group before the folder is removed.
            RunTool("takeown.exe", progress, 1800, "/F", dir, "/R", "/A", "/D", "Y");
            RunTool("icacls.exe", progress, 1800, dir, "/grant", "*S-1-5-32-544:F", "/T", "/C", "/Q");
            try { Directory.Delete(dir, true); }
            catch (Exception ex) when (DiskAnalysisService.IsFileError(ex)) { failures.Add(name + ": " + ex.Message); }
            freed += Math.Max(0, size - (Directory.Exists(dir) ? DirectorySize(dir) : 0));
        }
        return new SystemCleanResult("windows_old", freed, failures.Count == 0, string.Join("；", failures));
    }

    /// <summary>
    /// Deletes the files under <paramref name="dir"/> that match the globs, are not excluded and
    /// were last written before the age limit. Links are never followed; locked files are skipped.
    /// </summary>
    internal static (long Bytes, int Deleted, int Skipped) DeleteMatching(string dir, TimeSpan minAge,
        string[]? excludeNames = null, string[]? globs = null, bool removeEmptyDirs = false)
    {
        if (!Directory.Exists(dir)) return (0, 0, 0);
        DateTime? cutoff = minAge > TimeSpan.Zero ? DateTime.UtcNow - minAge : null;
        long bytes = 0; int deleted = 0, skipped = 0;
        var files = new FileSystemEnumerable<(string Path, long Length)>(dir,
            (ref FileSystemEntry e) => (e.ToFullPath(), e.Length),
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
            {
                if (e.IsDirectory) return false;
                if (globs != null && globs.Length > 0 && !CleanScanner.MatchesAnyGlob(globs, e.FileName)) return false;
                if (excludeNames != null)
                    foreach (var name in excludeNames)
                        if (e.FileName.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase)) return false;
                return !(cutoff.HasValue && e.LastWriteTimeUtc.UtcDateTime > cutoff.Value);
            },
        };
        foreach (var (path, length) in files.ToList())
        {
            var r = DeleteFile(path);
            bytes += r.Bytes; deleted += r.Deleted; skipped += r.Skipped;
        }
        if (removeEmptyDirs)
        {
            foreach (var sub in Directory.EnumerateDirectories(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                .OrderByDescending(d => d.Length).ToList())
            {
                try { Directory.Delete(sub, false); } catch { }
            }
        }
        return (bytes, deleted, skipped);
    }

    private static (long Bytes, int Deleted, int Skipped) DeleteFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return (0, 0, 0);
            long length = info.Length;
            if ((info.Attributes & FileAttributes.ReadOnly) != 0) info.Attributes &= ~FileAttributes.ReadOnly;
            info.Delete();
            return (length, 1, 0);
        }
        catch (Exception ex) when (DiskAnalysisService.IsFileError(ex)) { return (0, 0, 1); }
    }

    private static long DirectorySize(string dir)
    {
        try
        {
            return new FileSystemEnumerable<long>(dir, (ref FileSystemEntry e) => e.IsDirectory ? 0 : e.Length,
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum();
        }
        catch { return 0; }
    }

    private static (bool Ok, string Message) RunTool(string exe, Action<string> progress, int timeoutSeconds, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p == null) return (false, "无法启动 " + exe);
        p.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress("  " + e.Data.Trim()); };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress("  " + e.Data.Trim()); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (!p.WaitForExit(timeoutSeconds * 1000))
        {
            try { p.Kill(true); } catch { }
            return (false, exe + " 超时");
        }
        return p.ExitCode == 0 ? (true, "") : (false, $"{exe} 返回码 {p.ExitCode}");
    }
}
