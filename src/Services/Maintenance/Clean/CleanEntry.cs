using System;
using System.IO;

namespace SydaFen.Services.Maintenance.Clean
{
    // 扫描到的单个文件条目快照
    internal readonly record struct CleanEntry(
        string FullPath,
        string Name,
        string Extension,
        long Length,
        DateTime LastWriteUtc,
        FileAttributes Attributes);
}
