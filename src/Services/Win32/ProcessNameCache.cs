/*
 * Caches PID-to-process-name lookups in a shared concurrent dictionary. Both public methods try a
 * limited-rights OpenProcess query for creation time and image path, may fall back to
 * Process.GetProcessById, and record the outcome with the tick at which it was cached; failures
 * are stored as empty-name entries. GetProcessName serves cached names within a TTL before
 * querying again. TryGetProcessInfo queries Win32 first on every call and consults the cache only
 * when that fails. The dictionary is cleared wholesale once it grows beyond MaxEntries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace SydaFen.Services.Win32;

/// <summary>
/// PID → 进程名缓存。分层解析：
/// - 快路径：OpenProcess(QUERY_LIMITED_INFORMATION) + GetProcessTimes + QueryFullProcessImageName，
///   覆盖绝大多数普通用户态程序；
/// - 慢路径：快路径失败时回退 Process.GetProcessById；
/// - 负面缓存：失败的 PID 短期内不再重复查询；
/// - 容量上限：超过阈值清空重建，防止进程高频翻新时无限增长。
/// </summary>
internal static class ProcessNameCache
{
    /// <summary>
    /// CachedAtTick is Environment.TickCount64 in milliseconds. An empty Name marks a failed
    /// lookup, and SlowFallbackTried records whether Process.GetProcessById was already attempted
    /// for it.
    /// </summary>
    private readonly record struct Entry(
        long CreationFileTime,
        long CachedAtTick,
        string Name,
        string ExePath,
        bool SlowFallbackTried);

    private static readonly ConcurrentDictionary<uint, Entry> Cache = new();
    private const int MaxEntries = 512;
    /// <summary>
    /// Successful names are reused for 4 s and failed lookups for 8 s.
    /// </summary>
    private const long FastTtlMs = 4_000;
    private const long NegativeTtlMs = 8_000;

    internal static string GetProcessName(uint pid, bool allowSlowFallback = false)
    {
        // PID 0 is never queried or cached.
        if (pid == 0) return string.Empty;

        var now = Environment.TickCount64;
        if (Cache.TryGetValue(pid, out var cached))
        {
            // Example: a name cached at tick 10 000 is returned until tick 13 999 and re-queried
            // from 14 000 on; an empty result cached at 10 000 blocks new queries until 18 000.
            var ttl = cached.Name.Length > 0 ? FastTtlMs : NegativeTtlMs;
            if (now - cached.CachedAtTick < ttl)
                return cached.Name;
        }

        // Wholesale reset once the count exceeds 512, i.e. at 513 entries; the new result is
        // inserted afterwards.
        if (Cache.Count > MaxEntries)
            Cache.Clear();

        if (TryQueryViaWin32(pid, out var creationTime, out var name, out var exePath))
        {
            Cache[pid] = new Entry
            {
                CreationFileTime = creationTime,
                CachedAtTick = now,
                Name = name,
                ExePath = exePath,
                SlowFallbackTried = false,
            };
            return name;
        }

        // The slower managed lookup runs only when the caller opts in; it yields a name but no
        // path or creation time.
        if (allowSlowFallback)
        {
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                var n = p.ProcessName ?? string.Empty;
                Cache[pid] = new Entry
                {
                    CreationFileTime = 0,
                    CachedAtTick = now,
                    Name = n,
                    ExePath = string.Empty,
                    SlowFallbackTried = true,
                };
                return n;
            }
            catch
            {
                // 进程已退出
            }
        }

        // Negative entry with an empty Name; SlowFallbackTried shows whether the managed lookup
        // was part of this failure.
        Cache[pid] = new Entry
        {
            CreationFileTime = 0,
            CachedAtTick = now,
            Name = string.Empty,
            ExePath = string.Empty,
            SlowFallbackTried = allowSlowFallback,
        };
        return string.Empty;
    }

    internal static bool TryGetProcessInfo(uint pid, out string name, out string exePath, out DateTime creationTime)
    {
        name = string.Empty;
        exePath = string.Empty;
        creationTime = DateTime.MinValue;

        if (pid == 0) return false;

        var now = Environment.TickCount64;
        // Unlike GetProcessName, a fresh Win32 query is made on every call, so the cache here only
        // serves processes that can no longer be opened.
        if (TryQueryViaWin32(pid, out var creationFileTime, out name, out exePath))
        {
            creationTime = creationFileTime > 0 ? DateTime.FromFileTime(creationFileTime) : DateTime.MinValue;
            if (Cache.Count > MaxEntries)
                Cache.Clear();
            Cache[pid] = new Entry
            {
                CreationFileTime = creationFileTime,
                CachedAtTick = now,
                Name = name,
                ExePath = exePath,
                SlowFallbackTried = false,
            };
            return name.Length > 0;
        }

        // A cached entry is reused only within the 8 s window and only if it has a name or already
        // includes a slow-lookup attempt. A plain fast-path failure cached by GetProcessName does
        // not block the managed lookup below.
        if (Cache.TryGetValue(pid, out var cached) && now - cached.CachedAtTick < NegativeTtlMs &&
            (cached.Name.Length > 0 || cached.SlowFallbackTried))
        {
            name = cached.Name;
            exePath = cached.ExePath;
            creationTime = cached.CreationFileTime > 0 ? DateTime.FromFileTime(cached.CreationFileTime) : DateTime.MinValue;
            return name.Length > 0;
        }

        try
        {
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            name = p.ProcessName ?? string.Empty;
            // StartTime can throw separately. In that case the name is still kept, and the
            // creation time stays DateTime.MinValue, stored as 0.
            try { creationTime = p.StartTime; } catch { }

            if (Cache.Count > MaxEntries)
                Cache.Clear();
            Cache[pid] = new Entry
            {
                CreationFileTime = creationTime > DateTime.MinValue ? creationTime.ToFileTime() : 0,
                CachedAtTick = now,
                Name = name,
                ExePath = string.Empty,
                SlowFallbackTried = true,
            };
            return name.Length > 0;
        }
        catch
        {
            if (Cache.Count > MaxEntries)
                Cache.Clear();
            Cache[pid] = new Entry
            {
                CreationFileTime = 0,
                CachedAtTick = now,
                Name = string.Empty,
                ExePath = string.Empty,
                SlowFallbackTried = true,
            };
            return false;
        }
    }

    private static bool TryQueryViaWin32(uint pid, out long creationFileTime, out string name, out string exePath)
    {
        creationFileTime = 0;
        name = string.Empty;
        exePath = string.Empty;

        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
            return false;

        try
        {
            NativeMethods.GetProcessTimes(handle, out creationFileTime, out _, out _, out _);

            // The image path decides success, even when a creation time was obtained. size goes in
            // as the 512-character capacity and comes back as the written length, which bounds the
            // ToString copy.
            var sb = new StringBuilder(512);
            var size = (uint)sb.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref size) || size == 0)
                return false;

            exePath = sb.ToString(0, (int)size);
            name = Path.GetFileNameWithoutExtension(exePath);
            return name.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The handle is closed on every path after a successful open.
            NativeMethods.CloseHandle(handle);
        }
    }
}
