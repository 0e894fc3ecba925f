/*
 * Disk map types: a file-kind enum and disposable directory readers whose Read yields the entries
 * for a path; the batched reader also takes several paths at once through PrepareBatch.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SydaFen.Services.Maintenance;

public enum DiskFileKind { System, Applications, Personal, Temporary, Other }

internal interface IDiskDirectorySource : IDisposable
{
    IEnumerable<DiskEntry> Read(string path, CancellationToken ct);
}

internal interface IBatchedDiskDirectorySource : IDiskDirectorySource
{
    void PrepareBatch(IReadOnlyList<string> paths, CancellationToken ct);
}
