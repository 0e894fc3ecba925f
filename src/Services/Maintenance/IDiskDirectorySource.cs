/*
 * Disposable sources that list the entries under a path, with cancellation. The batched form also
 * takes a whole list of paths at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SydaFen.Services.Maintenance
{
    internal interface IDiskDirectorySource : IDisposable
    {
        IEnumerable<DiskEntry> Read(string path, CancellationToken ct);
    }

    internal interface IBatchedDiskDirectorySource : IDiskDirectorySource
    {
        void PrepareBatch(IReadOnlyList<string> paths, CancellationToken ct);
    }
}
