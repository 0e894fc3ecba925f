/*
 * Maps paths under a WindowsApps or SystemApps folder to the package that is installed now. The
 * package folder name gives a family name, and the Win32 package APIs then find the family's first
 * listed full name, its install directory and its application IDs, which become a ResolvedPackage.
 * Resolve caches successful lookups per family and relative path, and both GetIconCandidates and
 * ResolveLaunchTarget build on it. They rank AUMIDs with ScoreAumid against the normalized exe
 * file name. Native failures in the package queries become null, false or empty results instead of
 * exceptions.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SydaFen.Services.Win32;

/// <summary>
/// 把 WindowsApps 路径解析到当前实际安装路径或可启动的 AUMID。
/// 自写 P/Invoke(appmodel.h 的 GetPackagesByPackageFamily、GetPackagePathByFullName、
/// GetPackageApplicationIds、OpenPackageInfoByFullName、ClosePackageInfo),零 Vanara。
/// </summary>
internal static class PackagedAppResolver
{
    /// <summary>
    /// Matched ignoring case; the folder name right after it is treated as the package full name.
    /// </summary>
    private const string WindowsAppsSegment = "\\WindowsApps\\";

    /// <summary>
    /// Called twice: first with null arrays to learn the count and the character buffer size, then
    /// with arrays of those sizes, where the returned name pointers point into the char buffer.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagesByPackageFamily(string packageFamilyName, ref uint count, nint[] packageFullNames, ref uint bufferLength, char[] buffer);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName(string packageFullName, ref uint pathLength, StringBuilder path);

    /// <summary>
    /// The reference handed out here is released by ReadPackageAumids with ClosePackageInfo in a
    /// finally block once the open has succeeded.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenPackageInfoByFullName(string packageFullName, uint reserved, out nint packageInfoReference);

    [DllImport("kernel32.dll")]
    private static extern int ClosePackageInfo(nint packageInfoReference);

    /// <summary>
    /// Also sized with two calls; on success the byte buffer starts with count pointer-sized slots,
    /// each pointing to a string stored later in the same buffer.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageApplicationIds(nint packageInfoReference, ref uint bufferLength, byte[] buffer, out uint count);

    /// <summary>
    /// Keys are family name plus '|' plus relative path, compared ignoring case. Only non-null
    /// results are stored, so a failed lookup is queried again on the next call, and no code here
    /// ever removes an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ResolvedPackage?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>判断路径是否位于 WindowsApps 子目录下(忽略大小写)。</summary>
    /// <param name="path">待判断的路径。</param>
    /// <returns>若路径包含 WindowsApps 段返回 true。</returns>
    public static bool IsWindowsAppsPath(string path)
        => !string.IsNullOrEmpty(path) && path.Contains(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase);

    /// <summary>从 SystemApps 路径解析可启动的应用用户模型 ID。</summary>
    public static bool TryGetSystemAppAumid(string path, out string aumid)
    {
        aumid = string.Empty;
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Settings is matched by file or folder name and mapped to a fixed AUMID without any
        // package query.
        if (path.EndsWith("\\SystemSettings.exe", StringComparison.OrdinalIgnoreCase)
            || path.Contains("\\ImmersiveControlPanel\\", StringComparison.OrdinalIgnoreCase))
        {
            aumid = SettingsPackageAumid;
            return true;
        }

        var idx = path.IndexOf(SystemAppsSegment, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return false;
        }

        // The first folder after SystemApps is passed unchanged as the family name, with an empty
        // relative path, so only the package's AUMIDs matter here.
        var folder = path[(idx + SystemAppsSegment.Length)..];
        var sep = folder.IndexOfAny(['\\', '/']);
        var familyFolder = sep >= 0 ? folder[..sep] : folder;
        if (string.IsNullOrEmpty(familyFolder))
        {
            return false;
        }

        // If the family query fails there are no candidates, picked stays null and the method
        // returns false.
        var candidates = QueryCurrentPackage(familyFolder, string.Empty)?.Aumids ?? Array.Empty<string>();
        var stem = NormalizeStem(Path.GetFileNameWithoutExtension(path));
        // The highest-scoring AUMID wins; OrderByDescending is a stable sort, so ties keep the
        // order in which the package listed them.
        var picked = candidates.OrderByDescending(a => ScoreAumid(a, stem)).FirstOrDefault();
        if (string.IsNullOrEmpty(picked))
        {
            return false;
        }

        aumid = picked;
        return true;
    }

    /// <summary>从包路径解析 PackageFamilyName 和包内相对路径。</summary>
    /// <param name="path">待解析的路径。</param>
    /// <param name="familyName">输出 PackageFamilyName。</param>
    /// <param name="relativeSubPath">输出包内相对路径。</param>
    /// <returns>成功解析返回 true。</returns>
    public static bool TryParseWindowsAppsPath(string path, out string familyName, out string relativeSubPath)
    {
        familyName = string.Empty;
        relativeSubPath = string.Empty;
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var idx = path.IndexOf(WindowsAppsSegment, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return false;
        }

        // Either slash ends the package folder name; everything after the first separator becomes
        // the in-package relative path, or empty when there is none.
        var folder = path[(idx + WindowsAppsSegment.Length)..]; // <FullName>\…
        var sep = folder.IndexOfAny(['\\', '/']);
        var full = sep >= 0 ? folder[..sep] : folder; // FullName
        relativeSubPath = sep >= 0 ? folder[(sep + 1)..] : string.Empty;

        // FullName 形如 "<名>_<版本>__<PublisherId>"
        var firstUnderscore = full.IndexOf('_');
        var lastDoubleUnderscore = full.LastIndexOf("__", StringComparison.Ordinal);
        if (firstUnderscore <= 0 || lastDoubleUnderscore <= firstUnderscore || lastDoubleUnderscore + 2 >= full.Length)
        {
            return false;
        }
        var name = full[..firstUnderscore];
        var publisherId = full[(lastDoubleUnderscore + 2)..];
        familyName = name + "_" + publisherId;
        return true;
    }

    /// <summary>查询 PackageFamilyName 当前包路径并缓存结果。</summary>
    /// <param name="path">WindowsApps 下的路径。</param>
    /// <returns>解析成功返回 ResolvedPackage,否则为 null。</returns>
    public static ResolvedPackage? Resolve(string path)
    {
        if (!TryParseWindowsAppsPath(path, out var family, out var rel))
        {
            return null;
        }

        // Putting the relative path in the key keeps different exes of one package from sharing a
        // cached ResolvedExePath.
        var key = family + "|" + rel;
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var resolved = QueryCurrentPackage(family, rel);
        if (resolved is not null)
        {
            Cache[key] = resolved;
        }
        return resolved;
    }

    /// <summary>取图标候选清单(已解析包目录与 AUMID)。</summary>
    /// <param name="path">应用路径。</param>
    /// <returns>按优先级排序的图标候选列表。</returns>
    public static IReadOnlyList<string> GetIconCandidates(string path)
    {
        // An unresolved path yields an empty list rather than null.
        var list = new List<string>();
        var pkg = Resolve(path);
        if (pkg is null)
        {
            return list;
        }

        var stem = NormalizeStem(Path.GetFileNameWithoutExtension(path ?? string.Empty));
        // Shell entries for the AUMIDs come first in score order, followed by the resolved exe,
        // which was only set if it existed when the package was queried.
        foreach (var aumid in pkg.Aumids.OrderByDescending(a => ScoreAumid(a, stem)))
        {
            list.Add("shell:AppsFolder\\" + aumid);
        }

        if (!string.IsNullOrEmpty(pkg.ResolvedExePath))
        {
            list.Add(pkg.ResolvedExePath);
        }

        return list;
    }

    /// <summary>把 WindowsApps 链接/直接文件路径解析为可启动的 (文件, 参数)。</summary>
    /// <param name="targetPath">原始目标路径。</param>
    /// <param name="arguments">原始启动参数。</param>
    /// <returns>解析后的启动文件与参数元组。</returns>
    public static (string File, string Arguments) ResolveLaunchTarget(string targetPath, string arguments)
    {
        // Paths outside WindowsApps and paths that still exist are returned unchanged, so the
        // package APIs are consulted only when the stored WindowsApps path no longer exists.
        if (!IsWindowsAppsPath(targetPath) || File.Exists(targetPath))
        {
            return (targetPath, arguments);
        }

        var pkg = Resolve(targetPath);
        if (pkg is null)
        {
            return (targetPath, arguments);
        }

        // The exe is checked again because a cached ResolvedExePath may have disappeared after it
        // was resolved.
        if (!string.IsNullOrEmpty(pkg.ResolvedExePath) && File.Exists(pkg.ResolvedExePath))
        {
            return (pkg.ResolvedExePath, arguments);
        }

        var stem = NormalizeStem(Path.GetFileNameWithoutExtension(targetPath));
        var aumid = pkg.Aumids.OrderByDescending(a => ScoreAumid(a, stem)).FirstOrDefault();
        if (!string.IsNullOrEmpty(aumid))
        {
            // With no usable exe, the best AUMID is launched through explorer with a
            // shell:AppsFolder argument; the caller's original arguments are not passed in this
            // case.
            return ("explorer.exe", "shell:AppsFolder\\" + aumid);
        }

        // Reached when the package lists no AUMIDs.
        return (targetPath, arguments);
    }

    // 经验打分:AUMID 的应用部分归一化去「-」「.」「_」后与 exe 主干比较(「Opera-GX」→「OperaGX」),
    // 二者相等(忽略大小写)最优,其次 AUMID 为 "App" 的主入口,再次二者互相包含,
    // 含 Remote/Update/autostart 的辅助入口最低,其余居中。
    private static int ScoreAumid(string aumid, string exeStem)
    {
        // Only the text after the first '!' is scored; an AUMID without '!' or ending in '!' is
        // scored whole. Callers pass an already normalized stem, so app part "Opera-GX" against
        // stem "opera_gx" (normalized to "operagx") scores 100.
        var bang = aumid.IndexOf('!');
        var appPart = bang >= 0 && bang + 1 < aumid.Length ? aumid[(bang + 1)..] : aumid;
        var normApp = NormalizeStem(appPart);

        if (!string.IsNullOrEmpty(exeStem) && normApp.Equals(exeStem, StringComparison.OrdinalIgnoreCase))
        {
            return 100;
        }
        // Tested on the raw app part, so "App" scores 90 only when the exact-match test above did
        // not already return.
        if (appPart.Equals("App", StringComparison.OrdinalIgnoreCase))
        {
            return 90;
        }
        // Containment is checked both ways: stem "Foo" with app "FooBeta" scores 70, and so do
        // stem "FooHelper" with app "Foo".
        if (!string.IsNullOrEmpty(exeStem) && (normApp.Contains(exeStem, StringComparison.OrdinalIgnoreCase) || exeStem.Contains(normApp, StringComparison.OrdinalIgnoreCase)))
        {
            return 70;
        }
        if (appPart.Contains("Remote", StringComparison.OrdinalIgnoreCase) || appPart.Contains("Update", StringComparison.OrdinalIgnoreCase) || appPart.Contains("autostart", StringComparison.OrdinalIgnoreCase))
        {
            return 10;
        }
        return 50;
    }

    // 归一化主干:去「-」「.」「_」。
    private static string NormalizeStem(string s) => s.Replace("-", string.Empty, StringComparison.Ordinal).Replace(".", string.Empty, StringComparison.Ordinal).Replace("_", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Takes the first package the family query lists, reads its install directory, keeps the exe
    /// at relativeSubPath only if that file exists there, and adds its AUMIDs; any exception ends
    /// in null.
    /// </summary>
    private static ResolvedPackage? QueryCurrentPackage(string familyName, string relativeSubPath)
    {
        try
        {
            uint count = 0, bufferLength = 0;
            // Sizing call: its return code is ignored and only the count and bufferLength it
            // writes back are used.
            GetPackagesByPackageFamily(familyName, ref count, null, ref bufferLength, null);
            if (count == 0 || bufferLength == 0)
            {
                return null;
            }

            var names = new nint[count];
            var buffer = new char[bufferLength];
            // The returned pointers refer into buffer, so it stays pinned until they are read.
            var bufferPin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            string? fullName;
            try
            {
                var rc = GetPackagesByPackageFamily(familyName, ref count, names, ref bufferLength, buffer);
                if (rc != 0 || count == 0)
                {
                    return null;
                }

                // Only the first listed full name is used. It is copied into a managed string
                // before the pin is released.
                fullName = Marshal.PtrToStringUni(names[0]);
            }
            finally
            {
                bufferPin.Free();
            }
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            uint pathLength = 0;
            // Same two-call pattern: pathLength comes back in characters and sets the
            // StringBuilder capacity for the second call.
            GetPackagePathByFullName(fullName, ref pathLength, null);
            if (pathLength == 0)
            {
                return null;
            }

            var sb = new StringBuilder((int)pathLength);
            var prc = GetPackagePathByFullName(fullName, ref pathLength, sb);
            if (prc != 0)
            {
                return null;
            }

            var packageDir = sb.ToString();
            string? exe = null;
            if (!string.IsNullOrEmpty(relativeSubPath))
            {
                // The relative path comes from the caller's original path, so an exe at the same
                // location inside the current install is reused; otherwise exe stays null.
                var candidateExe = Path.Combine(packageDir, relativeSubPath);
                if (File.Exists(candidateExe))
                {
                    exe = candidateExe;
                }
            }

            var aumids = ReadPackageAumids(fullName);
            return new ResolvedPackage(familyName, packageDir, exe, aumids);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an empty list if the open fails, the sizing reports nothing, the second call fails
    /// or anything throws; strings already added are kept.
    /// </summary>
    private static List<string> ReadPackageAumids(string packageFullName)
    {
        var aumids = new List<string>();
        var rc = OpenPackageInfoByFullName(packageFullName, 0, out var packageInfoReference);
        // A failed open yields an empty list.
        if (rc != 0 || packageInfoReference == IntPtr.Zero)
        {
            return aumids;
        }

        try
        {
            uint bufferLength = 0;
            // Sizing call with a null buffer; its return code is ignored and only bufferLength and
            // count are checked.
            GetPackageApplicationIds(packageInfoReference, ref bufferLength, null, out var count);
            if (bufferLength == 0 || count == 0)
            {
                return aumids;
            }

            var buffer = new byte[bufferLength]; // 对齐的 PackageApplicationIds 结构
            // GetPackageApplicationIds 会把 PWSTR 指向 buffer 内部,必须保持 buffer 有效。
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                var arc = GetPackageApplicationIds(packageInfoReference, ref bufferLength, buffer, out count);
                if (arc == 0)
                {
                    var basePtr = pin.AddrOfPinnedObject();
                    // Each slot is read at i times the pointer size from the buffer start; empty
                    // strings are skipped, so the list can be shorter than count.
                    for (var i = 0; i < count; i++)
                    {
                        var p = Marshal.ReadIntPtr(basePtr, i * IntPtr.Size);
                        var s = Marshal.PtrToStringUni(p);
                        if (!string.IsNullOrEmpty(s))
                        {
                            aumids.Add(s);
                        }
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
            // 取不到就保持空清单。
        }
        finally
        {
            // Runs on every path after a successful open, including the early empty-list return
            // inside the try.
            ClosePackageInfo(packageInfoReference);
        }

        return aumids;
    }

    /// <summary>
    /// ResolvedExePath is null when no relative path was given or that file was absent; Aumids may
    /// be empty.
    /// </summary>
    internal sealed record ResolvedPackage(string FamilyName, string PackageDir, string? ResolvedExePath, IReadOnlyList<string> Aumids);

    private const string SystemAppsSegment = "\\SystemApps\\";
    private const string SettingsPackageAumid = "windows.immersivecontrolpanel_cw5n1h2txyewy!microsoft.windows.immersivecontrolpanel";
}
