/*
 * Deletes old .tmp/.temp files from the per-user local application-data Temp folder in small,
 * bounded batches. Start hooks Tick to the system-info update event. Tick throttles itself, then
 * checks settings, safe mode, load and power before firing RunAsync. RunAsync lets one run go at a
 * time and runs CleanRoots on a pool thread. CleanRoots walks each root with a stack and passes
 * each candidate file to DeleteOld, which opens it, re-checks it through that handle and deletes
 * it through the same handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using SydaFen.Models;

namespace SydaFen.Services.Maintenance;

public sealed record CacheCleanResult(int Deleted, int Skipped, long Bytes, string Status);

public sealed class SafeCacheCleaner : IDisposable
{
    /// <summary>
    /// Field order must match the record GetFileInformationByHandle fills in; sizes and the file
    /// index come as high/low 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Info { public uint Attr; public FILETIME Created, Accessed, Written; public uint Serial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    [StructLayout(LayoutKind.Sequential)]
    struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder path, uint size, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFileInformationByHandle(SafeFileHandle h, int type, ref Disposition disposition, uint size);

    private AppSettings _settings;
    private SystemInfoService _system;
    /// <summary>
    /// The first automatic check waits 8 minutes after construction.
    /// </summary>
    private DateTime _nextCheck = DateTime.UtcNow.AddMinutes(8);
    /// <summary>
    /// 0 when idle and 1 while RunAsync runs; it is swapped atomically so overlapping calls cannot
    /// both start.
    /// </summary>
    private int _busy;
    private CancellationTokenSource _active;
    private bool _disposed;
    public CacheCleanResult LastResult { get; private set; } = new(0, 0, 0, "安全缓存尚未清理");

    public void Start(AppSettings settings, SystemInfoService system)
    {
        _settings = settings; _system = system; system.Updated += Tick;
    }
    private void Tick()
    {
        if (_disposed || _settings?.CacheAutoCleanEnabled != true || SafeMode.Active || DateTime.UtcNow < _nextCheck) return;
        // Once the cheap checks pass, the next check moves 5 minutes ahead even if the load check
        // then refuses, so a busy machine is retried at most every 5 minutes.
        _nextCheck = DateTime.UtcNow.AddMinutes(5);
        if (!SafeSystemLoad(_system)) return;
        // A run also needs 4 hours since the last uncancelled clean; the task is not awaited, and
        // RunAsync's gate drops it if a clean is already running.
        if (DateTime.UtcNow - _settings.CacheLastCleanUtc < TimeSpan.FromHours(4)) return;
        _ = RunAsync();
    }
    internal static bool SafeSystemLoad(SystemInfoService info)
    {
        var s = info?.Snapshot;
        if (s == null || !s.CpuAvailable || !s.MemoryAvailable) return false;
        var age = Environment.TickCount64 - s.Timestamp;
        if (age < 0 || age > 6000 || !double.IsFinite(s.CpuPercent) || s.CpuPercent < 0) return false;
        // Takes the higher of the averaged and instant CPU: an average of 40 with an instant
        // reading of 70 gives 70, which is above 60, so there is no run.
        var cpu = Math.Max(s.CpuPercent, s.InstantCpuPercent ?? s.CpuPercent);
        if (cpu > 60 || SystemBootGracePeriod.IsActive()) return false;
        // Without a battery, or on AC power, this passes; on battery the charge must be at least
        // 20%.
        return !info.HasBattery || info.OnAcPower || info.BatteryPercent >= 20;
    }
    public void Cancel() { try { _active?.Cancel(); } catch (ObjectDisposedException) { } }
    public async Task<CacheCleanResult> RunAsync()
    {
        if (_disposed || SafeMode.Active) return new CacheCleanResult(0, 0, 0, "安全模式或退出中，未清理");
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return new CacheCleanResult(0, 0, 0, "安全缓存清理正在进行");
        using var stop = new CancellationTokenSource(); _active = stop;
        try
        {
            var roots = new[]{ Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")};
            var result = await Task.Run(() => CleanRoots(roots, DateTime.UtcNow, stop.Token)).ConfigureAwait(false);
            LastResult = result;
            // The time is stored only for uncancelled runs, so a cancelled pass is eligible again
            // at the next check.
            if (_settings != null && !stop.IsCancellationRequested) _settings.CacheLastCleanUtc = DateTime.UtcNow;
            return LastResult;
        }
        catch (OperationCanceledException) { return LastResult = new CacheCleanResult(0, 0, 0, "已取消；仅已完成的删除可能生效"); }
        catch (Exception ex) { App.Log("(cache) " + ex.GetType().Name); return LastResult = new CacheCleanResult(0, 0, 0, "缓存清理停止：" + ex.GetType().Name); }
        finally { _active = null; Interlocked.Exchange(ref _busy, 0); }
    }
    // Only explicitly listed, normal, old temporary files under explicitly named application roots are eligible.
    internal static bool ExtensionAllowed(string path)
    {
        return Path.GetExtension(path).Equals(".tmp", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".temp", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool UnderRoot(string root, string path)
    {
        // The appended separator stops prefix collisions: C:\Temp matches C:\Temp\a.tmp but not
        // C:\Temp2\a.tmp.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }
    // Bound the walk to small log/cache directories: 250 deletions, depth 12, and 4,000 filesystem entries.
    internal static CacheCleanResult CleanRoots(IEnumerable<string> roots, DateTime now, CancellationToken ct)
    {
        int removed = 0, skipped = 0, entries = 0; long freedBytes = 0; var started = Stopwatch.StartNew();
        var cutoff = now.AddDays(-7);
        foreach (var root in roots)
        {
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) continue;
            var stack = new Stack<(string Path,int Depth)>(); stack.Push((root,0));
            // Beyond the listed limits, the walk also stops after 200 MB freed or 10 seconds; all
            // the counters carry across roots.
            while (stack.Count > 0 && entries < 4000 && removed < 250 && freedBytes < 200L*1024*1024 && started.Elapsed < TimeSpan.FromSeconds(10))
            {
                var item = stack.Pop(); if (ct.IsCancellationRequested) break;
                try
                {
                    foreach (var entry in Directory.EnumerateFileSystemEntries(item.Path))
                    {
                        if (++entries > 4000 || removed >= 250 || freedBytes >= 200L*1024*1024 || started.Elapsed >= TimeSpan.FromSeconds(10) || ct.IsCancellationRequested) break;
                        var attr = File.GetAttributes(entry);
                        // Read-only, system and reparse-point entries, including linked
                        // directories, are counted as skipped and never descended into.
                        if ((attr & (FileAttributes.ReadOnly | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) { skipped++; continue; }
                        if ((attr & FileAttributes.Directory) != 0){ if (item.Depth < 12) stack.Push((entry,item.Depth+1)); continue; }
                        if (!ExtensionAllowed(entry)) continue;
                        // Passes the bytes left under the 200 MB cap; with 150 MB already freed, a
                        // 60 MB file is refused and counted as skipped.
                        if (DeleteOld(root,entry,cutoff,200L*1024*1024-freedBytes,out var b)) { removed++; freedBytes += b; } else skipped++;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException) { skipped++; }
            }
        }
        return new CacheCleanResult(removed, skipped, freedBytes, (ct.IsCancellationRequested ? "已取消；" : "") + $"安全缓存：移除 {removed} 项 / {freedBytes / 1024.0 / 1024:0.#} MB，跳过 {skipped} 项（仅 7 天前 .tmp/.temp）");
    }
    /// <summary>
    /// Each half is cast to uint first, so a low half with its top bit set is not sign-extended
    /// over the high half.
    /// </summary>
    private static DateTime Time(FILETIME t) => DateTime.FromFileTimeUtc(((long)(uint)t.dwHighDateTime << 32) | (uint)t.dwLowDateTime);
    internal static bool DeleteOld(string root, string path, DateTime cutoff, long remaining, out long bytes, long? expectedLength = null, DateTime? expectedWritten = null, DateTime? expectedCreated = null, Func<string,bool> extensionAllowed = null, bool checkLastAccess = true)
    {
        bytes = 0;
        try
        {
            if (!UnderRoot(root, path)) return false;
            using var h = CreateFile(path, 0x00010080, 0, 0, 3, 0x00200000, 0);
            // Links != 1 rejects hard-linked files, whose content would stay reachable under
            // another name.
            if (h.IsInvalid || !GetFileInformationByHandle(h,out var i) || i.Links != 1 || (i.Attr & 0x415) != 0) return false;
            var sb = new StringBuilder(32768); var n = GetFinalPathNameByHandle(h,sb,(uint)sb.Capacity,0);
            // A return of 0 means failure, and a value at or above capacity means the buffer was
            // too small; both refuse.
            if (n == 0 || n >= sb.Capacity) return false; var handlePath = sb.ToString();
            if (handlePath.StartsWith("\\\\?\\")) handlePath = handlePath[4..];
            var fileNameAllowed = extensionAllowed ?? ExtensionAllowed;
            // Re-checking the handle's final path rejects a name that resolves outside the root;
            // every timestamp must be at or before the cutoff.
            if (!UnderRoot(root, handlePath) || !fileNameAllowed(handlePath) || Time(i.Created) > cutoff || Time(i.Written) > cutoff || (checkLastAccess && Time(i.Accessed) > cutoff)) return false;
            var size = ((long)i.SizeHigh << 32) | i.SizeLow;
            if (size < 0 || size > remaining) return false;
            // When the caller passes length or timestamps, any mismatch means the file changed
            // since it was listed, so it is kept.
            if (expectedLength.HasValue && size != expectedLength.Value ||
                (expectedWritten.HasValue && Time(i.Written) != expectedWritten.Value) ||
                (expectedCreated.HasValue && Time(i.Created) != expectedCreated.Value)) return false;
            // Deletion is requested on the same handle that was checked, so the checked file is
            // the one removed.
            var d=new Disposition{Delete=true}; if(!SetFileInformationByHandle(h,4,ref d,(uint)Marshal.SizeOf<Disposition>())) return false;
            bytes = size; return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is SecurityException) { return false; }
    }
    /// <summary>
    /// Setting _disposed first makes a late Tick or RunAsync return early.
    /// </summary>
    public void Dispose() { _disposed = true; if (_system != null) _system.Updated -= Tick; Cancel(); }
}
