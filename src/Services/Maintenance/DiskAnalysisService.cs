/*
 * Defines the data shapes of a disk usage scan: a record for each large file, a directory tree
 * node that can be drilled into, progress snapshots, scan limit options and the final result.
 * Display values such as name, size text and file group are computed from the path and byte count
 * each time they are read. The result takes its scanned total from the root node and turns
 * cancellation, limits and skipped items into a completeness flag and a one-line coverage text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace SydaFen.Services.Maintenance;

/// <summary>单个大文件的紧凑记录。</summary>
public sealed record DiskLargeFile(string Path, long Bytes, DateTime WrittenUtc)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Both values are computed on every read by the service's helpers rather than stored.
    /// </summary>
    public string Size => DiskAnalysisService.FormatBytes(Bytes);
    public string Kind => DiskAnalysisService.FileGroup(Path);
}

/// <summary>可下钻的磁盘树节点。</summary>
public sealed class DiskDirectoryNode
{
    public string Path { get; }
    public string Name
    {
        get
        {
            // Trailing separators are trimmed first so that a path ending in a slash still yields
            // its last folder name. When the name comes out empty, as for a drive root, the full
            // path is shown instead.
            var n = System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(n) ? Path : n;
        }
    }
    public DiskDirectoryNode? Parent { get; }
    public long Bytes { get; internal set; }
    public long DirectFileBytes { get; internal set; }
    public long Files { get; internal set; }
    public List<DiskDirectoryNode> Children { get; } = [];
    /// <summary>
    /// The constructor only records the parent. The caller must add the node to the parent's
    /// Children list for the tree to link downward.
    /// </summary>
    public DiskDirectoryNode(string path, DiskDirectoryNode? parent = null) { Path = path; Parent = parent; }
}

/// <param name="ScannedBytes">迄今累计（已完成）的文件字节数。</param>
/// <param name="CategoryBytes">按 <see cref="DiskFileKind"/> 序号的迄今累计分类字节数快照。</param>
/// <param name="VisitedDirectories">已枚举过子项的目录数。</param>
/// <param name="PendingDirectories">等待处理的目录数。</param>
/// <param name="TaskFraction">0..1 近似完成比。</param>
public sealed record DiskScanProgress(long Files, int Directories, string CurrentPath, TimeSpan Elapsed,
    long ScannedBytes = 0, long[]? CategoryBytes = null,
    int VisitedDirectories = 0, int PendingDirectories = 0, double TaskFraction = 0);

/// <summary>扫描策略与上限旋钮。</summary>
/// <param name="MaxDirectories">可访问目录上限。</param>
/// <param name="MaxEntries">文件数量上限。</param>
/// <param name="MaxDepth">单个根目录的最大下钻深度。</param>
/// <param name="LargestFiles">追踪的最大文件数量。</param>
/// <param name="LargeFileThreshold">超过该字节数的文件进入「大文件」清单。</param>
/// <param name="MaxSeconds">时间上限（秒，0 = 不限）。</param>
public sealed record DiskScanOptions(
    int MaxDirectories = int.MaxValue,
    long MaxEntries = long.MaxValue,
    int MaxDepth = 128,
    int LargestFiles = 200,
    long LargeFileThreshold = 100L * 1024 * 1024,
    int MaxSeconds = 0);

public sealed record DiskAnalysisResult(
    DiskVolume Volume,
    DiskDirectoryNode Root,
    IReadOnlyDictionary<DiskFileKind, long> Categories,
    IReadOnlyList<DiskLargeFile> LargeFiles,
    long Files,
    int Skipped,
    IReadOnlyList<string> Warnings,
    bool Cancelled,
    bool Limited,
    TimeSpan Elapsed,
    string LimitReason = "")
{
    /// <summary>
    /// This equals whatever total was accumulated into the root node.
    /// </summary>
    public long ScannedBytes => Root.Bytes;

    /// <summary>是否为完整的，无遗漏扫描结果。</summary>
    public bool Complete => !Cancelled && !Limited && Skipped == 0;

    /// <summary>结果覆盖说明（完整或部分结果），供界面一行展示。</summary>
    public string Coverage
    {
        get
        {
            // Cancellation is checked before the limit, and the limit before the skip count. A
            // cancelled run with three skipped items therefore shows only the cancelled text. A
            // limited run with an empty reason falls back to the default limit text.
            if (Cancelled) return "已取消 · 显示部分结果";
            if (Limited) return (LimitReason.Length > 0 ? LimitReason : "达到指定扫描上限") + " · 显示部分结果";
            return Skipped > 0 ? $"扫描结束 · {Skipped} 项跳过/无法访问" : "扫描结束 · 可访问目录已遍历";
        }
    }
}
