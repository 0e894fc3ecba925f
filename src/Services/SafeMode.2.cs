/*
 * Tracks whether safe mode is on for this session and decides at startup whether to offer it. The
 * decision counts crash-*.log files in the app-data folder whose last-write time falls within the
 * last 30 minutes. ShouldOfferSafeMode holds the counting rule as a pure function; DetectCrashLoop
 * feeds it real file times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SydaFen.Services;

/// <summary>
/// 安全模式状态，以及基于崩溃日志的反复崩溃检测。
/// </summary>
public static class SafeMode
{
    public static bool Active { get; private set; }

    public static void Activate(string reason)
    {
        // 幂等：只在首次激活时写一次日志，避免恶性循环下反复刷屏。
        if (Active) return;
        Active = true;
        App.Log("安全模式已激活（" + reason + "）：液态玻璃/CPU 调度/自动清理/Dock 放大动画本次会话关闭");
    }

    /// <summary>短时间窗口：在这段时间内累计几次崩溃日志才算「反复崩溃」。</summary>
    public static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(30);

    /// <summary>30 分钟内崩溃日志数 ≥ 2 则建议进入安全模式。</summary>
    public const int CrashCountThreshold = 2;

    /// <summary>
    /// 纯函数：给定崩溃时间列表和「当前时间」判定是否需要
    /// 询问用户进入安全模式。
    /// </summary>
    public static bool ShouldOfferSafeMode(IEnumerable<DateTime> crashLogTimes, DateTime now)
    {
        // The window is strict: with crashes at 10:00 and 10:25, now=10:29 counts 2 and offers
        // safe mode, but now=10:31 drops the 10:00 log and counts 1.
        return crashLogTimes.Count(t => t > now - CrashWindow) >= CrashCountThreshold;
    }

    /// <summary>
    /// 实际启动扫描：按约 30 分钟窗口内的 crash-*.log 文件数判定。
    /// 只读文件时间戳，不解析内容。
    /// </summary>
    public static bool DetectCrashLoop(string? appDataDir = null)
    {
        try
        {
            // Without an explicit folder, the search uses a fixed subfolder of the roaming
            // application-data directory; a missing folder or any I/O error means "no crash loop".
            var dir = appDataDir ??
                      System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk");
            if (!Directory.Exists(dir)) return false;
            var logs = new DirectoryInfo(dir)
                .EnumerateFiles("crash-*.log")
                .Select(f => f.LastWriteTime).ToList();
            return ShouldOfferSafeMode(logs, DateTime.Now);
        }
        catch { return false; }
    }
}
