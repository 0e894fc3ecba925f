/*
 * Maps executable paths under WindowsApps or SystemApps folders to the currently installed package
 * of the same family, giving its install directory, a re-rooted exe path and its application
 * AUMIDs. Path parsing extracts a family name and a sub-path. QueryCurrentPackage asks kernel32
 * for the family's first installed package and its location, and ReadPackageAumids lists that
 * package's application ids. Resolve memoises successful lookups in a process-wide
 * case-insensitive dictionary. ScoreAumid ranks AUMIDs against the exe's normalised file stem, so
 * icon lookup and launching try the most likely entry first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SydaFen.Services.Win32;

/// <summary>
/// 解析 MSIX/UWP 受限程序的打包 AUMID 与可用图标资源
/// </summary>
internal static class PackagedAppResolver
{
    private const string WindowsAppsSegment = "\\WindowsApps\\";
    private const string SystemAppsSegment = "\\SystemApps\\";

    /// <summary>
    /// Settings executables are answered with this fixed AUMID without querying any package.
    /// </summary>
    private const string SettingsPackageAumid =
        "windows.immersivecontrolpanel_cw5n1h2txyewy!microsoft.windows.immersivecontrolpanel";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagesByPackageFamily(
        string packageFamilyName,
        ref uint count,
        nint[] packageFullNames,
        ref uint bufferLength,
        char[] buffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName(
        string packageFullName,
        ref uint pathLength,
        StringBuilder path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenPackageInfoByFullName(
        string packageFullName,
        uint reserved,
        out nint packageInfoReference);

    [DllImport("kernel32.dll")]
    private static extern int ClosePackageInfo(nint packageInfoReference);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageApplicationIds(
        nint packageInfoReference,
        ref uint bufferLength,
        byte[] buffer,
        out uint count);

    /// <summary>
    /// PackageDir comes from the installed package; ResolvedExePath is set only when the original
    /// sub-path exists inside that directory, and Aumids may be empty.
    /// </summary>
    internal sealed record ResolvedPackage(
        string FamilyName,
        string PackageDir,
        string? ResolvedExePath,
        IReadOnlyList<string> Aumids);

    /// <summary>
    /// Keyed by family name plus relative sub-path. Only non-null results are stored and nothing in
    /// this class removes them, so a failed lookup is retried on every call while a success is kept
    /// for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ResolvedPackage?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsWindowsAppsPath(string path)
        => !string.IsNullOrEmpty(path)
           && path.Contains(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase);

    public static bool TryGetSystemAppAumid(string path, out string aumid)
    {
        aumid = string.Empty;
        if (string.IsNullOrEmpty(path)) return false;

        // Either the Settings exe itself or anything inside its package folder maps straight to
        // SettingsPackageAumid.
        if (path.EndsWith("\\SystemSettings.exe", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\ImmersiveControlPanel\\", StringComparison.OrdinalIgnoreCase))
        {
            aumid = SettingsPackageAumid;
            return true;
        }

        var idx = path.IndexOf(SystemAppsSegment, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            // The first folder name after \SystemApps\ is passed on as the family name; the empty
            // sub-path means no exe is re-rooted, so only the AUMID list is used.
            var rest = path[(idx + SystemAppsSegment.Length)..];
            var sepIdx = rest.IndexOfAny(new[] { '\\', '/' });
            var packageDir = sepIdx >= 0 ? rest[..sepIdx] : rest;
            if (!string.IsNullOrEmpty(packageDir))
            {
                var aumids = QueryCurrentPackage(packageDir, string.Empty)?.Aumids ?? Array.Empty<string>();
                var exeStem = NormalizeStem(Path.GetFileNameWithoutExtension(path));
                // The highest-scoring AUMID wins; an empty list leaves best null and the method
                // returns false.
                var best = aumids.OrderByDescending(a => ScoreAumid(a, exeStem)).FirstOrDefault();
                if (!string.IsNullOrEmpty(best))
                {
                    aumid = best;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 从 …\WindowsApps\&lt;FamilyName&gt;__&lt;PublisherId&gt;\&lt;subPath&gt; 提取族名和相对子路径
    /// </summary>
    public static bool TryParseWindowsAppsPath(string path, out string familyName, out string relativeSubPath)
    {
        familyName = string.Empty;
        relativeSubPath = string.Empty;
        if (string.IsNullOrEmpty(path)) return false;

        var wIdx = path.IndexOf(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase);
        if (wIdx < 0) return false;

        var rest = path[(wIdx + WindowsAppsSegment.Length)..];
        var sepIdx = rest.IndexOfAny(new[] { '\\', '/' });
        var dirName = sepIdx >= 0 ? rest[..sepIdx] : rest;
        // Everything after the package folder, e.g. "bin\tool.exe", which is later re-rooted in
        // the current install.
        relativeSubPath = sepIdx >= 0 ? rest[(sepIdx + 1)..] : string.Empty;

        var underscoreIdx = dirName.IndexOf('_');
        var doubleUnderscoreIdx = dirName.LastIndexOf("__", StringComparison.Ordinal);
        if (underscoreIdx <= 0 || doubleUnderscoreIdx <= underscoreIdx ||
            doubleUnderscoreIdx + 2 >= dirName.Length)
        {
            return false;
        }

        var name = dirName[..underscoreIdx];
        var publisher = dirName[(doubleUnderscoreIdx + 2)..];
        familyName = name + "_" + publisher;
        return true;
    }

    public static ResolvedPackage? Resolve(string path)
    {
        if (!TryParseWindowsAppsPath(path, out var familyName, out var relativeSubPath))
            return null;

        // The sub-path is part of the key because ResolvedExePath depends on it, while the AUMIDs
        // do not.
        var key = familyName + "|" + relativeSubPath;
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        var resolved = QueryCurrentPackage(familyName, relativeSubPath);
        if (resolved is not null)
            Cache[key] = resolved;

        return resolved;
    }

    /// <summary>
    /// 按优先级排序的图标源候选，AppsFolder AUMID 优先于解析出的 exe
    /// </summary>
    public static IReadOnlyList<string> GetIconCandidates(string path)
    {
        var candidates = new List<string>();
        var resolved = Resolve(path);
        if (resolved is null) return candidates;

        // Normalised stem of the requested file, so "my-tool.exe" is compared as "mytool".
        var stem = NormalizeStem(Path.GetFileNameWithoutExtension(path ?? string.Empty));
        // AppsFolder shell paths come first, best score first, and the re-rooted exe, if any, is
        // the last fallback.
        foreach (var aumid in resolved.Aumids.OrderByDescending(a => ScoreAumid(a, stem)))
            candidates.Add("shell:AppsFolder\\" + aumid);

        if (!string.IsNullOrEmpty(resolved.ResolvedExePath))
            candidates.Add(resolved.ResolvedExePath);

        return candidates;
    }

    /// <summary>
    /// 当路径指向已卸载的 MSIX exe 时，返回改用 AppsFolder 启动的目标
    /// </summary>
    public static (string Target, string Arguments) ResolveLaunchTarget(string targetPath, string arguments)
    {
        // Existing files and paths outside WindowsApps are launched as given; only a missing
        // WindowsApps exe is redirected.
        if (!IsWindowsAppsPath(targetPath) || File.Exists(targetPath))
            return (targetPath, arguments);

        var resolved = Resolve(targetPath);
        if (resolved is null)
            return (targetPath, arguments);
        // The same relative exe was found in the currently installed version, so it is launched
        // with the original arguments.
        if (!string.IsNullOrEmpty(resolved.ResolvedExePath) && File.Exists(resolved.ResolvedExePath))
            return (resolved.ResolvedExePath, arguments);

        var stem = NormalizeStem(Path.GetFileNameWithoutExtension(targetPath));
        var aumid = resolved.Aumids.OrderByDescending(a => ScoreAumid(a, stem)).FirstOrDefault();
        // The package is started through explorer with the AppsFolder moniker, and the caller's
        // original arguments are dropped in this case.
        if (!string.IsNullOrEmpty(aumid))
            return ("explorer.exe", "shell:AppsFolder\\" + aumid);

        return (targetPath, arguments);
    }

    private static int ScoreAumid(string aumid, string exeStem)
    {
        // Ranks a full AUMID by its part after '!'. Example: "Fam_pub!MyTool" against stem
        // "mytool" normalises to "MyTool", which is equal ignoring case and scores 100. The id
        // "App" scores 90, containment in either direction 70, and ids mentioning Remote, Update
        // or autostart 10; anything else scores 50. An AUMID without '!' or ending in it is scored
        // as a whole.
        var exclaim = aumid.IndexOf('!');
        var appId = exclaim >= 0 && exclaim + 1 < aumid.Length ? aumid[(exclaim + 1)..] : aumid;
        var idStem = NormalizeStem(appId);

        if (!string.IsNullOrEmpty(exeStem) &&
            idStem.Equals(exeStem, StringComparison.OrdinalIgnoreCase))
            return 100;
        if (appId.Equals("App", StringComparison.OrdinalIgnoreCase))
            return 90;
        if (!string.IsNullOrEmpty(exeStem) &&
            (idStem.Contains(exeStem, StringComparison.OrdinalIgnoreCase) ||
             exeStem.Contains(idStem, StringComparison.OrdinalIgnoreCase)))
            return 70;
        if (appId.Contains("Remote", StringComparison.OrdinalIgnoreCase) ||
            appId.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
            appId.Contains("autostart", StringComparison.OrdinalIgnoreCase))
            return 10;
        return 50;
    }

    /// <summary>
    /// Removes '-', '.' and '_' so stems that differ only in separators compare equal.
    /// </summary>
    private static string NormalizeStem(string s)
        => s.Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(".", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);

    private static ResolvedPackage? QueryCurrentPackage(string familyName, string relativeSubPath)
    {
        try
        {
            uint count = 0, bufferLength = 0;
            // The first call only asks for the count and buffer size; its return code is not
            // checked because only the reported sizes are used.
            GetPackagesByPackageFamily(familyName, ref count, null, ref bufferLength, null);
            if (count == 0 || bufferLength == 0) return null;

            var fullNames = new nint[count];
            var buffer = new char[bufferLength];
            // The returned name pointers point into buffer, so it stays pinned until the first
            // full name has been copied out with PtrToStringUni.
            var bufferPin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            string? packageFullName;
            try
            {
                var hr = GetPackagesByPackageFamily(familyName, ref count, fullNames, ref bufferLength, buffer);
                if (hr != 0 || count == 0) return null;

                // Only the first package reported for the family is used.
                packageFullName = Marshal.PtrToStringUni(fullNames[0]);
            }
            finally
            {
                bufferPin.Free();
            }
            if (string.IsNullOrEmpty(packageFullName)) return null;

            uint pathLength = 0;
            // Same size-probe pattern: the first call reports the needed length, and the second
            // fills the builder.
            GetPackagePathByFullName(packageFullName, ref pathLength, null);
            if (pathLength == 0) return null;

            var pathBuilder = new StringBuilder((int)pathLength);
            if (GetPackagePathByFullName(packageFullName, ref pathLength, pathBuilder) != 0)
                return null;

            var packageDir = pathBuilder.ToString();

            string? resolvedExe = null;
            if (!string.IsNullOrEmpty(relativeSubPath))
            {
                // The original sub-path is kept only if it exists in the current install
                // directory.
                var candidate = Path.Combine(packageDir, relativeSubPath);
                if (File.Exists(candidate))
                    resolvedExe = candidate;
            }

            var aumids = ReadPackageAumids(packageFullName);
            return new ResolvedPackage(familyName, packageDir, resolvedExe, aumids);
        }
        catch
        {
            // Any exception during the native calls makes the whole lookup return null, which
            // Resolve does not cache.
            return null;
        }
    }

    private static List<string> ReadPackageAumids(string packageFullName)
    {
        var result = new List<string>();
        // A failed open returns an empty list without calling ClosePackageInfo, since no handle
        // was obtained.
        if (OpenPackageInfoByFullName(packageFullName, 0, out var infoRef) != 0 || infoRef == IntPtr.Zero)
            return result;

        // Exceptions inside are swallowed, so the caller receives whatever ids were added before
        // the failure, and the finally block closes the info handle.
        try
        {
            uint bufferLength = 0, count = 0;
            GetPackageApplicationIds(infoRef, ref bufferLength, null, out count);
            if (bufferLength == 0 || count == 0) return result;

            // The API fills the buffer with an array of count pointers at its start, each pointing
            // to a UTF-16 id stored later in the same buffer; pinning keeps those pointers valid
            // while they are read.
            var buffer = new byte[bufferLength];
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                if (GetPackageApplicationIds(infoRef, ref bufferLength, buffer, out count) == 0)
                {
                    var basePtr = pin.AddrOfPinnedObject();
                    for (var i = 0; i < (int)count; i++)
                    {
                        // Reads the i-th pointer slot; the stride is IntPtr.Size, matching the
                        // pointer width of the running process.
                        var idPtr = Marshal.ReadIntPtr(basePtr, i * IntPtr.Size);
                        var id = Marshal.PtrToStringUni(idPtr);
                        if (!string.IsNullOrEmpty(id))
                            result.Add(id);
                    }
                }
            }
            finally
            {
                pin.Free();
            }
        }
        catch
        {
        }
        finally
        {
            ClosePackageInfo(infoRef);
        }

        return result;
    }
}
