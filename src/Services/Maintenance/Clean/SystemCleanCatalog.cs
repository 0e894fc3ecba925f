/*
 * Describes a fixed set of system cleanup operations and estimates, on a background thread, how
 * many bytes each would free. EstimateAllAsync walks AllOps and turns each Id into an estimate:
 * some by summing file sizes under Windows folders, some as a fixed hint text, and two by probing
 * paths on the system drive. Every folder size goes through SumMatching, which filters by age,
 * excluded names and glob patterns. A failure in one estimate yields a fallback entry rather than
 * aborting the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Maintenance.Clean
{
    public static class SystemCleanCatalog
    {
        /// <summary>
        /// Estimates are computed in this order, and each Id must match an arm of the switch in
        /// EstimateAllAsync; an Id with no arm falls to the default arm, which has null bytes and
        /// false flags.
        /// </summary>
        public static readonly IReadOnlyList<SystemCleanOp> AllOps = new[]
        {
            new SystemCleanOp("wu_download",
                "Windows 更新下载缓存",
                "已下载安装完成的 Windows 更新包 (SoftwareDistribution\\Download)",
                "会短暂暂停 Windows Update 服务再恢复",
                CleanSafety.Safe, DefaultOn: true, Glyph: "🔄"),
            new SystemCleanOp("delivery_optimization",
                "传递优化缓存",
                "Windows 更新 P2P 分发缓存",
                "无明显副作用，清理后自动重建",
                CleanSafety.Safe, DefaultOn: true, Glyph: "📡"),
            new SystemCleanOp("windows_temp",
                "系统临时目录",
                "C:\\Windows\\Temp 中超过 24 小时的系统与服务临时文件",
                "被系统服务占用的文件会自动跳过",
                CleanSafety.Safe, DefaultOn: true, Glyph: "🗂"),
            new SystemCleanOp("wer_dumps",
                "错误报告与内存转储",
                "WER 崩溃报告归档、MEMORY.DMP 与 Minidump",
                "清理后将无法用于蓝屏历史故障排查",
                CleanSafety.Safe, DefaultOn: true, Glyph: "🩺"),
            new SystemCleanOp("windows_logs",
                "系统日志（7 天前）",
                "CBS、DISM 与 WindowsUpdate 超过 7 天的历史日志",
                "保留当前活动日志，不影响系统运行",
                CleanSafety.Safe, DefaultOn: true, Glyph: "📜"),
            new SystemCleanOp("winsxs",
                "WinSxS 组件存储清理",
                "通过 DISM 清理被取代的旧版本系统组件",
                "可能耗时 5–30 分钟；勾选 /ResetBase 后将无法卸载已装更新",
                CleanSafety.Suggested, DefaultOn: true, Glyph: "🧱"),
            new SystemCleanOp("hibernation",
                "休眠文件 hiberfil.sys",
                "管理用于系统休眠与快速启动的磁盘保留文件",
                "精简模式保留快速启动但禁用休眠；关闭模式两者均失效",
                CleanSafety.Caution, DefaultOn: false, Glyph: "💤"),
            new SystemCleanOp("reserved_storage",
                "系统保留存储",
                "关闭 Windows 为功能更新预留的约 7 GB 存储空间",
                "系统更新时如磁盘空间不足可能提示清理",
                CleanSafety.Caution, DefaultOn: false, Glyph: "📦"),
            new SystemCleanOp("windows_old",
                "旧系统备份 Windows.old",
                "大版本升级后残留的旧版 Windows 备份文件夹",
                "删除后将无法通过系统设置回退到旧版本 Windows",
                CleanSafety.Caution, DefaultOn: false, Glyph: "🏚"),
        };

        public static Task<Dictionary<string, SystemCleanEstimate>> EstimateAllAsync(CancellationToken ct = default)
        {
            return Task.Run(() =>
            {
                // Keys compare case-insensitively, so callers can look up an Id without matching
                // its case exactly.
                var estimates = new Dictionary<string, SystemCleanEstimate>(StringComparer.OrdinalIgnoreCase);
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // For a Windows folder such as C:\Windows the root is C:\; the literal is used
                // only when GetPathRoot returns null.
                string sysDrive = Path.GetPathRoot(winDir) ?? "C:\\";

                foreach (var op in AllOps)
                {
                    // Cancellation is checked only between operations, so a folder scan that is
                    // already running finishes before the token is honoured.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Assigning through the indexer means a duplicated Id in AllOps overwrites
                        // the earlier estimate instead of throwing.
                        estimates[op.Id] = op.Id switch
                        {
                            "wu_download" => new SystemCleanEstimate(op.Id,
                                SumMatching(Path.Combine(winDir, "SoftwareDistribution", "Download")), true, true),

                            "delivery_optimization" => new SystemCleanEstimate(op.Id, null, false, true, "执行时统计"),

                            "windows_temp" => new SystemCleanEstimate(op.Id,
                                SumMatching(Path.Combine(winDir, "Temp"), minAge: TimeSpan.FromHours(24)), true, true),

                            "wer_dumps" => new SystemCleanEstimate(op.Id,
                                SumWerDumps(winDir, progData), true, true),

                            "windows_logs" => new SystemCleanEstimate(op.Id,
                                SumWindowsLogs(winDir), true, true),

                            "winsxs" => new SystemCleanEstimate(op.Id, null, false, true, "通常 1–6 GB"),

                            "hibernation" => EstimateHibernation(sysDrive),

                            "reserved_storage" => new SystemCleanEstimate(op.Id, null, false, true, "约 7 GB（若已启用）"),

                            "windows_old" => EstimateWindowsOld(sysDrive),

                            _ => new SystemCleanEstimate(op.Id, null, false, false),
                        };
                    }
                    catch
                    {
                        // Any exception escaping an estimate turns that entry into the same
                        // run-time-count hint used for delivery optimization, so the other
                        // operations still get their results.
                        estimates[op.Id] = new SystemCleanEstimate(op.Id, null, false, true, "执行时统计");
                    }
                }
                return estimates;
            }, ct);
        }

        /// <summary>
        /// Reports the current size of hiberfil.sys on the system drive.
        /// </summary>
        private static SystemCleanEstimate EstimateHibernation(string sysDrive)
        {
            string hiber = Path.Combine(sysDrive, "hiberfil.sys");
            try
            {
                if (File.Exists(hiber))
                {
                    long size = new FileInfo(hiber).Length;
                    return new SystemCleanEstimate("hibernation", size, false, true);
                }
            }
            catch { /* 无权限视为已关闭 */ }
            // Reached when the file is missing or cannot be read; both cases report zero bytes and
            // hibernation as off.
            return new SystemCleanEstimate("hibernation", 0, false, false, "休眠已关闭");
        }

        /// <summary>
        /// found is true when any of the three folders exists, so an existing empty folder still
        /// reports as present with zero bytes.
        /// </summary>
        private static SystemCleanEstimate EstimateWindowsOld(string sysDrive)
        {
            string[] dirs =
            {
                Path.Combine(sysDrive, "Windows.old"),
                Path.Combine(sysDrive, "$Windows.~BT"),
                Path.Combine(sysDrive, "$Windows.~WS"),
            };
            bool found = false;
            long total = 0;
            foreach (var dir in dirs)
            {
                if (Directory.Exists(dir))
                {
                    found = true;
                    total += SumMatching(dir);
                }
            }
            return new SystemCleanEstimate("windows_old",
                found ? total : 0, true, found,
                found ? null : "未检测到");
        }

        /// <summary>
        /// Sums every file under the WER folders and Minidump with no age filter, but only *.dmp
        /// files under LiveKernelReports.
        /// </summary>
        private static long SumWerDumps(string winDir, string progData)
        {
            long bytes = 0;
            bytes += SumMatching(Path.Combine(progData, "Microsoft", "Windows", "WER", "ReportArchive"));
            bytes += SumMatching(Path.Combine(progData, "Microsoft", "Windows", "WER", "ReportQueue"));
            bytes += SumMatching(Path.Combine(progData, "Microsoft", "Windows", "WER", "Temp"));
            bytes += SumMatching(Path.Combine(winDir, "Minidump"));
            bytes += SumMatching(Path.Combine(winDir, "LiveKernelReports"), minAge: TimeSpan.Zero, globs: new[] { "*.dmp" });
            try
            {
                string memoryDmp = Path.Combine(winDir, "MEMORY.DMP");
                // MEMORY.DMP is a single file rather than a folder, so it is sized directly; its
                // own try keeps the sums already collected if that access fails.
                if (File.Exists(memoryDmp)) bytes += new FileInfo(memoryDmp).Length;
            }
            catch { }
            return bytes;
        }

        /// <summary>
        /// Only files older than seven days count, and CBS.log and dism.log are excluded by name
        /// whatever their age.
        /// </summary>
        private static long SumWindowsLogs(string winDir)
        {
            var oldThreshold = TimeSpan.FromDays(7);
            long bytes = 0;
            bytes += SumMatching(Path.Combine(winDir, "Logs", "CBS"), oldThreshold, excludeNames: new[] { "CBS.log" },
                globs: new[] { "*.log", "*.cab" });
            // A null glob list admits every file name in the DISM folder.
            bytes += SumMatching(Path.Combine(winDir, "Logs", "DISM"), oldThreshold, excludeNames: new[] { "dism.log" },
                globs: null);
            bytes += SumMatching(Path.Combine(winDir, "Logs", "WindowsUpdate"), oldThreshold, globs: new[] { "*.etl" });
            return bytes;
        }

        /// <summary>
        /// Returns the total length of matching files under dir, recursing into subfolders; a
        /// missing folder gives 0, and the default minAge of zero applies no age filter.
        /// </summary>
        private static long SumMatching(string dir,
            TimeSpan minAge = default,
            string[]? excludeNames = null, string[]? globs = null)
        {
            if (!Directory.Exists(dir)) return 0;

            long bytes = 0;
            // For example, with minAge of 24 hours and the clock at 12:00 UTC, the cutoff is 12:00
            // UTC the previous day and anything written after that is skipped.
            DateTime? cutoffUtc = minAge > TimeSpan.Zero ? DateTime.UtcNow - minAge : null;
            try
            {
                // Reparse points are skipped both while recursing and in the predicate, so
                // junctions and symlinks are neither followed nor counted; lengths are clamped to
                // at least zero.
                var enumerable = new FileSystemEnumerable<long>(dir,
                    (ref FileSystemEntry e) => Math.Max(0L, e.Length),
                    new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.ReparsePoint,
                        ReturnSpecialDirectories = false,
                        BufferSize = 64 * 1024,
                    })
                {
                    ShouldIncludePredicate = (ref FileSystemEntry e) =>
                    {
                        if (e.IsDirectory || (e.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                        // A null or empty glob array admits every name; otherwise the file name
                        // must match at least one pattern.
                        if (globs != null && globs.Length > 0 && !CleanScanner.MatchesAnyGlob(globs, e.FileName)) return false;
                        if (excludeNames != null)
                        {
                            foreach (var name in excludeNames)
                            {
                                if (e.FileName.Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase)) return false;
                            }
                        }
                        // Files written after the cutoff are too recent and are excluded.
                        if (cutoffUtc.HasValue && e.LastWriteTimeUtc.UtcDateTime > cutoffUtc.Value) return false;
                        return true;
                    },
                };
                foreach (long size in enumerable) bytes += size;
            }
            catch
            {
                // 统计失败不影响执行，返回已累计的部分
            }
            return bytes;
        }
    }
}
