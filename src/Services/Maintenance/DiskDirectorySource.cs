using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SydaFen.Services.Maintenance;

/// <summary>
/// Bytes is zero for directories.
/// </summary>
internal sealed record DiskEntry(string Path, FileAttributes Attributes, long Bytes, DateTime WrittenUtc);

internal interface IDiskDirectorySource : IDisposable
{
    /// <summary>
    /// Yields the direct children of one directory.
    /// </summary>
    IEnumerable<DiskEntry> Read(string path, CancellationToken ct);
}
