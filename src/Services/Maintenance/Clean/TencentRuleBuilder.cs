/*
 * Turns located accounts into CleanRule entries that name folders to clean and give each a safety
 * level. Build dispatches each account on its App label to one of four Append methods, each adding
 * a cache rule, a media rule and a received-files rule whose paths are built under the account
 * folder, then appends one shared log rule. Rule Ids join the app label and account id with the
 * suffixes _cache, _media and _file, and Group gathers an account's rules under one heading. Only
 * media and file targets carry the age limit, and every rule lists the same process names.
 */
using System.IO;

namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// 腾讯客户端（微信 3.x / 微信 4.x / QQNT / QQ 9.x）专属清理规则构造器。
/// 所有规则都通过 <see cref="TencentDataLocator"/> 动态侦测账号目录，
/// 配置数据、聊天记录数据库与登录态配置文件永久排除在清理目标之外。
/// </summary>
public static class TencentRuleBuilder
{
    /// <summary>依据侦测到的账号生成清理规则；<paramref name="accounts"/> 为空时仅返回通用日志规则。</summary>
    public static List<CleanRule> Build(IEnumerable<TencentAccount> accounts, int minAgeDays)
    {
        var rules = new List<CleanRule>();
        // Negative day counts are clamped to zero before conversion to hours, e.g. 30 days gives
        // 720 and -5 gives 0.
        var ageHours = Math.Max(0, minAgeDays) * 24;

        foreach (var account in accounts)
        {
            // For App QQNT and id 12345, idTag is "QQNT · 12345" and keyBase is QQNT_12345, giving
            // Ids such as QQNT_12345_cache.
            var idTag = account.App + " · " + account.AccountId;
            var keyBase = account.App + "_" + account.AccountId;

            // The case labels must match the App strings LocateFromRoots assigns exactly; an
            // account with any other label adds no rules.
            switch (account.App)
            {
                case "微信 3.x":
                    AppendWeChat3Rules(rules, account, idTag, keyBase, ageHours);
                    break;
                case "微信 4.x":
                    AppendWeChat4Rules(rules, account, idTag, keyBase, ageHours);
                    break;
                case "QQNT":
                    AppendQqNtRules(rules, account, idTag, keyBase, ageHours);
                    break;
                case "QQ":
                    AppendQqClassicRules(rules, account, idTag, keyBase, ageHours);
                    break;
            }
        }

        // 通用日志：无论是否侦测到账号，都追加统一的「客户端缓存与日志」规则。
        rules.Add(new CleanRule(
            Id: "tencent_logs",
            Group: "通用日志",
            Name: "微信 / QQ 客户端缓存与日志",
            Description: "客户端运行日志、网页缓存与临时文件",
            Safety: CleanSafety.Safe,
            Targets: new[]
            {
                new CleanTarget(@"%APPDATA%\Tencent\WeChat\log"),
                new CleanTarget(@"%APPDATA%\Tencent\xwechat\log"),
                new CleanTarget(@"%APPDATA%\Tencent\QQ\Temp"),
                new CleanTarget(@"%APPDATA%\QQ\Cache"),
                new CleanTarget(@"%APPDATA%\QQ\Code Cache"),
                new CleanTarget(@"%APPDATA%\QQ\GPUCache"),
            },
            ProcessNames: TencentProcesses));

        // The shared log rule is always the last entry, so the list is never empty; with no
        // accounts it is the only entry.
        return rules;
    }

    /// <summary>
    /// Every rule built here gets this same array instance as its process names.
    /// </summary>
    private static readonly string[] TencentProcesses = { "WeChat", "Weixin", "QQ" };

    // ---------------------------------------------------------------
    // 微信 3.x
    // ---------------------------------------------------------------
    private static void AppendWeChat3Rules(
        List<CleanRule> rules,
        TencentAccount account,
        string idTag,
        string keyBase,
        int ageHours)
    {
        // Cache targets sit under FileStorage and have no age limit, so their whole contents are
        // candidates; the Msg folder is not among the targets.
        rules.Add(new CleanRule(
            Id: keyBase + "_cache",
            Group: idTag,
            Name: "缓存与临时文件",
            Description: "微信缩略图、网页、收藏与朋友圈临时缓存（绝对保留 Msg 数据库与登录态）",
            Safety: CleanSafety.Safe,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Cache")),
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Temp")),
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Sns", "Cache")),
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Fav", "Temp")),
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "CustomEmotion", "Temp")),
            },
            ProcessNames: TencentProcesses));

        // Each media target gets ageHours as MinAgeHours, so the age limit from Build applies to
        // images and videos.
        rules.Add(new CleanRule(
            Id: keyBase + "_media",
            Group: idTag,
            Name: "聊天图片 / 视频",
            Description: "删除后聊天记录中对应图片/视频无法再查看",
            Safety: CleanSafety.Suggested,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Image"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "Video"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));

        // Received files are marked Caution and also carry the age limit.
        rules.Add(new CleanRule(
            Id: keyBase + "_file",
            Group: idTag,
            Name: "收到的文件",
            Description: "聊天中接收和发送的离线文档、压缩包等本地副本",
            Safety: CleanSafety.Caution,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "FileStorage", "File"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));
    }

    // ---------------------------------------------------------------
    // 微信 4.x
    // ---------------------------------------------------------------
    private static void AppendWeChat4Rules(
        List<CleanRule> rules,
        TencentAccount account,
        string idTag,
        string keyBase,
        int ageHours)
    {
        // cache and temp sit directly under the account folder; cache is also one of the marker
        // folders LocateFromRoots used to accept the account.
        rules.Add(new CleanRule(
            Id: keyBase + "_cache",
            Group: idTag,
            Name: "缓存与临时文件",
            Description: "微信 4.x 缩略图与临时缓存（绝对保留 db_storage 与配置）",
            Safety: CleanSafety.Safe,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "cache")),
                new CleanTarget(Path.Combine(account.AccountDir, "temp")),
            },
            ProcessNames: TencentProcesses));

        // Media for this layout lives under msg, in attach and video.
        rules.Add(new CleanRule(
            Id: keyBase + "_media",
            Group: idTag,
            Name: "聊天图片 / 视频",
            Description: "删除后聊天记录中对应图片/视频无法再查看",
            Safety: CleanSafety.Suggested,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "msg", "attach"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "msg", "video"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));

        // Received files are under msg\file, with the same age limit as the media.
        rules.Add(new CleanRule(
            Id: keyBase + "_file",
            Group: idTag,
            Name: "收到的文件",
            Description: "微信 4.x 聊天中收发的本地文件副本",
            Safety: CleanSafety.Caution,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "msg", "file"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));
    }

    // ---------------------------------------------------------------
    // QQNT（新版 QQ）
    // ---------------------------------------------------------------
    private static void AppendQqNtRules(
        List<CleanRule> rules,
        TencentAccount account,
        string idTag,
        string keyBase,
        int ageHours)
    {
        // 部分路径下我们得到的账号目录不是 nt_data，而是更宽泛的「QQ 数据根/账号哈希」。
        // 此时往上爬一级才能定位到正确的 nt_temp；当账号目录已经本身就是 nt_data 时取其同级 nt_temp。
        var ntTempBase = Path.GetFileName(account.AccountDir)
            .Equals("nt_data", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(account.AccountDir)!, "nt_temp")
            : Path.Combine(account.AccountDir, "nt_qq", "nt_temp");

        // Thumb folders are listed one and two folder levels below Pic through * segments. For an
        // account folder D:\Tencent Files\12345, ntTempBase is D:\Tencent
        // Files\12345\nt_qq\nt_temp; for ...\nt_qq\nt_data it is ...\nt_qq\nt_temp.
        rules.Add(new CleanRule(
            Id: keyBase + "_cache",
            Group: idTag,
            Name: "QQNT 补清 · 缩略图与临时缓存",
            Description: "补充清理 QQNT 图片缩略图缓存、临时文件与运行日志（保留聊天原图与数据库）",
            Safety: CleanSafety.Safe,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "Pic", "*", "Thumb")),
                new CleanTarget(Path.Combine(account.AccountDir, "Pic", "*", "*", "Thumb")),
                new CleanTarget(Path.Combine(account.AccountDir, "Log")),
                new CleanTarget(ntTempBase),
            },
            ProcessNames: TencentProcesses));

        // Ori folders are listed at the same two depths as the Thumb folders. Pic itself is listed
        // with Recursive: false, and every target here carries the age limit.
        rules.Add(new CleanRule(
            Id: keyBase + "_media",
            Group: idTag,
            Name: "QQNT 聊天原图 / 视频",
            Description: "删除后聊天记录中对应图片/视频原件无法再查看",
            Safety: CleanSafety.Suggested,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "Pic", "*", "Ori"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "Pic", "*", "*", "Ori"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "Pic"), Recursive: false, MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "Video"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));

        // Received files are under File directly below the account folder, with the age limit.
        rules.Add(new CleanRule(
            Id: keyBase + "_file",
            Group: idTag,
            Name: "收到的文件",
            Description: "QQNT 接收和保存的本地文件副本",
            Safety: CleanSafety.Caution,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "File"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));
    }

    // ---------------------------------------------------------------
    // QQ 9.x（经典版）
    // ---------------------------------------------------------------
    private static void AppendQqClassicRules(
        List<CleanRule> rules,
        TencentAccount account,
        string idTag,
        string keyBase,
        int ageHours)
    {
        // AppTemp is the only cache target and has no age limit.
        rules.Add(new CleanRule(
            Id: keyBase + "_cache",
            Group: idTag,
            Name: "QQ 补清 · 运行临时缓存",
            Description: "QQ 临时缓存文件（保留聊天图片、文件与消息库）",
            Safety: CleanSafety.Safe,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "AppTemp")),
            },
            ProcessNames: TencentProcesses));

        // Only the Group2 and C2C subfolders of Image are targeted, not Image itself, which
        // LocateFromRoots used as the marker for this layout.
        rules.Add(new CleanRule(
            Id: keyBase + "_media",
            Group: idTag,
            Name: "聊天图片 / 视频",
            Description: "删除后聊天记录中对应图片/视频无法再查看",
            Safety: CleanSafety.Suggested,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "Image", "Group2"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "Image", "C2C"), MinAgeHours: ageHours),
                new CleanTarget(Path.Combine(account.AccountDir, "Video"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));

        // FileRecv is marked Caution and carries the age limit like the media targets.
        rules.Add(new CleanRule(
            Id: keyBase + "_file",
            Group: idTag,
            Name: "收到的文件",
            Description: "QQ 接收到的本地文件目录 (FileRecv)",
            Safety: CleanSafety.Caution,
            Targets: new[]
            {
                new CleanTarget(Path.Combine(account.AccountDir, "FileRecv"), MinAgeHours: ageHours),
            },
            ProcessNames: TencentProcesses));
    }
}
