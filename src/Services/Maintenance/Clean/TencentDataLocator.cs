/*
 * Finds per-account chat data folders on this machine for three client layouts and returns them as
 * TencentAccount records. Locate gathers candidate root folders for each layout from a registry
 * value, from ini files under the roaming AppData folder and from fixed folder names under
 * Documents, running each raw path through the Normalize/Parse helpers. All candidate lists then
 * go to LocateFromRoots, which looks one level below each root and keeps only subfolders that hold
 * the layout's marker folders. Every probe swallows its own exceptions, so a missing or unreadable
 * source adds no roots, and an empty list is a normal result.
 */
using System.IO;
using Microsoft.Win32;

namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// 腾讯客户端（微信 3.x / 微信 4.x / QQNT / QQ 9.x）安装位置侦测器。
/// 通过三条互补路径覆盖绝大多数部署：
/// ① 注册表自定义文件路径（微信 3.x 「设置 → 通用设置」）；
/// ② %AppData% 下的微信 4.x 配置文件（xwechat_files 亦可被自定义）；
/// ③ 常见系统盘 / 用户文档目录兜底。
/// 找不到任何安装时返回空列表，调用方自行降级。
/// </summary>
public static class TencentDataLocator
{
    /// <summary>侦测本机上的所有微信 / QQ 账号数据目录。</summary>
    public static List<TencentAccount> Locate()
    {
        // GetFolderPath returns an empty string when a special folder is unavailable, so the
        // IsNullOrWhiteSpace checks below skip the sources that depend on it.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var commonDocs = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Roots are collected per layout and may repeat across sources; LocateFromRoots drops
        // duplicates case-insensitively, so the same root added twice is harmless.
        var wechat3Roots = new List<string>();
        var wechat4Roots = new List<string>();
        var qqRoots = new List<string>();

        // ① 微信 3.x 注册表
        try
        {
            // OpenSubKey returns null when the key is absent, so key?. gives a null value that
            // NormalizeWeChat3Root turns into null; the try only matters when reading throws.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Tencent\WeChat");
            var saved = key?.GetValue("FileSavePath") as string;
            var normalized = NormalizeWeChat3Root(saved, docs);
            if (!string.IsNullOrWhiteSpace(normalized)) wechat3Roots.Add(normalized!);
        }
        catch
        {
            // 静默忽略：未安装或无权限读取
        }

        // ② 微信 3.x 全用户配置文件（Tencent\WeChat\All Users\config\3ebffe94.ini）
        try
        {
            // Only the first line of this ini is read, and it is normalised exactly like the
            // registry value.
            var iniPath = Path.Combine(appData, "Tencent", "WeChat", "All Users", "config", "3ebffe94.ini");
            if (File.Exists(iniPath))
            {
                var raw = File.ReadLines(iniPath).FirstOrDefault();
                var normalized = NormalizeWeChat3Root(raw, docs);
                if (!string.IsNullOrWhiteSpace(normalized)) wechat3Roots.Add(normalized!);
            }
        }
        catch { /* 静默 */ }

        // ③ 微信 3.x 默认文档兜底
        if (!string.IsNullOrWhiteSpace(docs))
        {
            // The fallback is added without checking that it exists; LocateFromRoots skips roots
            // that are missing.
            wechat3Roots.Add(Path.Combine(docs, "WeChat Files"));
        }

        // ④ 微信 4.x AppData 配置
        try
        {
            var configDir = Path.Combine(appData, "Tencent", "xwechat", "config");
            if (Directory.Exists(configDir))
            {
                // Every line of every *.ini file is tried as a path, and only lines that normalise
                // to a folder that exists now are kept.
                foreach (var iniPath in Directory.EnumerateFiles(configDir, "*.ini"))
                {
                    // A per-file try keeps one unreadable ini from stopping the scan of the
                    // others.
                    try
                    {
                        foreach (var line in File.ReadLines(iniPath))
                        {
                            var normalized = NormalizeWeChat4Root(line, docs);
                            if (!string.IsNullOrWhiteSpace(normalized) && Directory.Exists(normalized))
                                wechat4Roots.Add(normalized!);
                        }
                    }
                    catch { /* 单个 ini 读取失败不影响其它 */ }
                }
            }
        }
        catch { /* 静默 */ }

        // ⑤ 微信 4.x 默认文档兜底
        if (!string.IsNullOrWhiteSpace(docs))
        {
            wechat4Roots.Add(Path.Combine(docs, "xwechat_files"));
        }

        // ⑥ QQNT / QQ 9.x
        if (!string.IsNullOrWhiteSpace(commonDocs))
        {
            // The same ini name is read from both the common Documents and the roaming AppData
            // locations; a file that does not exist contributes nothing.
            qqRoots.AddRange(ParseQqUserDataInfoIni(Path.Combine(commonDocs, "Tencent", "QQ", "UserDataInfo.ini"), docs));
        }
        if (!string.IsNullOrWhiteSpace(appData))
        {
            qqRoots.AddRange(ParseQqUserDataInfoIni(Path.Combine(appData, "Tencent", "QQ", "UserDataInfo.ini"), docs));
        }
        if (!string.IsNullOrWhiteSpace(docs))
        {
            qqRoots.Add(Path.Combine(docs, "Tencent Files"));
        }

        // 去重 + 逐路径侦测账号目录
        return LocateFromRoots(wechat3Roots, wechat4Roots, qqRoots);
    }

    // ---------------------------------------------------------------
    // 路径归一化辅助（静态方法便于单元测试直接验证）
    // ---------------------------------------------------------------

    /// <summary>
    /// 微信 3.x 把文件选择窗口返回的 <c>MyDocument:</c> 视为「我的文档」，
    /// 需要拼接成实际文档路径；用户也可能直接指向 <c>WeChat Files</c> 自身。
    /// </summary>
    internal static string? NormalizeWeChat3Root(string? raw, string? docs)
    {
        // Blank or null input gives null.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Surrounding whitespace and quotes are removed, forward slashes become backslashes and
        // trailing backslashes are dropped, e.g. "D:/Data/" with its quotes becomes D:\Data.
        var trimmed = raw.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
        // A value made only of quotes or backslashes is empty at this point.
        if (trimmed.Length == 0) return null;
        // The literal MyDocument: maps to Documents\WeChat Files, or to null when the Documents
        // path is unknown.
        if (trimmed.Equals("MyDocument:", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(docs) ? null : Path.Combine(docs!, "WeChat Files");
        // A path that already ends in a WeChat Files folder is returned unchanged, with no
        // existence check.
        if (Path.GetFileName(trimmed).Equals("WeChat Files", StringComparison.OrdinalIgnoreCase))
            return trimmed;
        // Otherwise the value is taken as the parent folder, which must exist, e.g. D:\Data
        // becomes D:\Data\WeChat Files.
        if (!Directory.Exists(trimmed)) return null;
        return Path.Combine(trimmed, "WeChat Files");
    }

    /// <summary>
    /// 微信 4.x ini 里的 <c>key=value</c> 形式：value 既可能是字面量、
    /// 也可能是 <c>MyDocument:</c>，比较时大小写不敏感。
    /// </summary>
    internal static string? NormalizeWeChat4Root(string? raw, string? docs)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        // Only the value of a key=value line is kept, and only when both sides are non-empty, e.g.
        // path=D:/Chat gives D:/Chat; lines such as =D:\x or k= stay whole and then fail the
        // drive-letter test.
        var eq = text.IndexOf('=');
        if (eq > 0 && eq < text.Length - 1)
            text = text[(eq + 1)..];
        text = text.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
        if (text.Length == 0) return null;
        if (text.Equals("MyDocument:", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(docs) ? null : Path.Combine(docs!, "xwechat_files");
        // Only drive-rooted paths pass: \\server\share fails because its second character is not a
        // colon, and C:\ is trimmed to C: and fails the length test.
        if (text.Length < 3 || text[1] != ':') return null;
        // Nothing is checked for existence here; Locate keeps only results that exist.
        if (Path.GetFileName(text).Equals("xwechat_files", StringComparison.OrdinalIgnoreCase))
            return text;
        return Path.Combine(text, "xwechat_files");
    }

    /// <summary>
    /// QQ 9.x / QQNT 通过 <c>UserDataInfo.ini</c> 的 <c>UserDataSavePath</c> 字段
    /// 指向自定义数据根目录；兼容「数据根 + Tencent Files」两种指向。
    /// </summary>
    internal static IEnumerable<string> ParseQqUserDataInfoIni(string? iniPath, string? docs)
    {
        // File.Exists is false for a null path, so a null path yields nothing.
        if (!File.Exists(iniPath)) yield break;
        string? raw = null;
        try
        {
            // Only the first line starting with UserDataSavePath= counts; the key match ignores
            // case and leading whitespace, and a read error ends the sequence empty.
            foreach (var line in File.ReadLines(iniPath!))
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("UserDataSavePath=", StringComparison.OrdinalIgnoreCase)) continue;
                raw = trimmed["UserDataSavePath=".Length..].Trim().Trim('"');
                break;
            }
        }
        catch { yield break; }
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        // No existence check happens here; LocateFromRoots skips roots that are missing.
        var normalized = raw!.Replace('/', '\\').TrimEnd('\\');
        if (normalized.Equals("MyDocument:", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(docs)) yield return Path.Combine(docs!, "Tencent Files");
            yield break;
        }
        if (Path.GetFileName(normalized).Equals("Tencent Files", StringComparison.OrdinalIgnoreCase))
        {
            yield return normalized;
        }
        else
        {
            // For a plain data folder both the Tencent Files subfolder and the folder itself are
            // yielded, e.g. D:\QQData gives D:\QQData\Tencent Files and D:\QQData, so account
            // folders placed directly in either one are found.
            yield return Path.Combine(normalized, "Tencent Files");
            yield return normalized;
        }
    }

    /// <summary>
    /// 提供「自定义路径」快捷入口：从用户直接挑到的 <c>WeChat Files</c> / <c>xwechat_files</c>
    /// 根目录向下扫一级即可识别账号目录，方便单元测试覆盖。
    /// </summary>
    internal static TencentAccount[] LocateUnder(string? wechat3Root, string? wechat4Root, string? qqRoot)
    {
        // A blank argument becomes an empty list, so that layout is not scanned at all.
        var wechat3 = string.IsNullOrWhiteSpace(wechat3Root) ? Array.Empty<string>() : new[] { wechat3Root! };
        var wechat4 = string.IsNullOrWhiteSpace(wechat4Root) ? Array.Empty<string>() : new[] { wechat4Root! };
        var qq = string.IsNullOrWhiteSpace(qqRoot) ? Array.Empty<string>() : new[] { qqRoot! };
        return LocateFromRoots(wechat3, wechat4, qq).ToArray();
    }

    /// <summary>
    /// Lists the direct children of each distinct root and accepts a child only when it holds that
    /// layout's marker subfolders. seenAccountDirs is shared by all three layouts and compares full
    /// paths case-insensitively, so a folder reached from several roots, or matching two layouts,
    /// is reported once, under the first layout that claims it.
    /// </summary>
    private static List<TencentAccount> LocateFromRoots(
        IEnumerable<string> wechat3Roots,
        IEnumerable<string> wechat4Roots,
        IEnumerable<string> qqRoots)
    {
        var result = new List<TencentAccount>();
        var seenAccountDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 微信 3.x：<root>\<账号ID>\{Backup, Msg, FileStorage}
        foreach (var root in wechat3Roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            // The try wraps a whole root: an error during enumeration ends that root's scan, but
            // accounts already added stay in the result.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var accountName = Path.GetFileName(dir);
                    // The All Users and Applet folders are excluded by name, and an account folder
                    // must contain FileStorage.
                    if (accountName.Equals("All Users", StringComparison.OrdinalIgnoreCase)) continue;
                    if (accountName.Equals("Applet", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Directory.Exists(Path.Combine(dir, "FileStorage"))) continue;
                    // GetFullPath makes differently written roots that lead to the same folder
                    // compare equal in seenAccountDirs.
                    var fullDir = Path.GetFullPath(dir);
                    if (!seenAccountDirs.Add(fullDir)) continue;
                    result.Add(new TencentAccount("微信 3.x", accountName, fullDir));
                }
            }
            catch { /* 静默 */ }
        }

        // 微信 4.x：<root>\<wxid_xxx>\{msg, cache, ...}
        foreach (var root in wechat4Roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var accountName = Path.GetFileName(dir);
                    if (accountName.Equals("all_users", StringComparison.OrdinalIgnoreCase)) continue;
                    if (accountName.Equals("All Users", StringComparison.OrdinalIgnoreCase)) continue;
                    // Either msg or cache is enough to accept the folder.
                    var hasMsg = Directory.Exists(Path.Combine(dir, "msg"));
                    var hasCache = Directory.Exists(Path.Combine(dir, "cache"));
                    if (!hasMsg && !hasCache) continue;
                    var fullDir = Path.GetFullPath(dir);
                    if (!seenAccountDirs.Add(fullDir)) continue;
                    result.Add(new TencentAccount("微信 4.x", accountName, fullDir));
                }
            }
            catch { /* 静默 */ }
        }

        // QQNT：<root>\<QQ 号>\nt_qq\nt_data（提升到 nt_data 目录以便清理规则精确定位）
        foreach (var root in qqRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var accountName = Path.GetFileName(dir);
                    // Only names of five or more digits are treated as account numbers, e.g. 12345
                    // qualifies while 1234 and abc12345 do not.
                    if (accountName.All(char.IsDigit) && accountName.Length >= 5)
                    {
                        var ntData = Path.Combine(dir, "nt_qq", "nt_data");
                        if (Directory.Exists(Path.Combine(dir, "nt_qq")))
                        {
                            // When nt_qq exists the record points at nt_qq\nt_data if that exists
                            // and at the account folder otherwise; TencentRuleBuilder accepts both
                            // shapes.
                            var target = Directory.Exists(ntData) ? ntData : dir;
                            var fullDir = Path.GetFullPath(target);
                            if (!seenAccountDirs.Add(fullDir)) continue;
                            result.Add(new TencentAccount("QQNT", accountName, fullDir));
                        }
                        else if (Directory.Exists(Path.Combine(dir, "Image")))
                        {
                            var fullDir = Path.GetFullPath(dir);
                            if (!seenAccountDirs.Add(fullDir)) continue;
                            result.Add(new TencentAccount("QQ", accountName, fullDir));
                        }
                    }
                }
            }
            catch { /* 静默 */ }
        }

        // Accounts come out grouped by layout: all 3.x, then 4.x, then QQ, each group in directory
        // enumeration order.
        return result;
    }
}
