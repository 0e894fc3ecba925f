/*
 * Lists one directory's immediate entries as DiskEntry records, refusing a reparse-point directory
 * and checking cancellation between entries.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Threading;

namespace SydaFen.Services.Maintenance;

internal sealed class ManagedDiskDirectorySource : IDiskDirectorySource
{
    public IEnumerable<DiskEntry> Read(string path, CancellationToken ct)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("链接/联接点已跳过");
        // Folders get size 0; since inaccessible entries are not ignored, access errors surface as
        // exceptions during iteration.
        var entries = new FileSystemEnumerable<DiskEntry>(
            path,
            static (ref FileSystemEntry e) => new DiskEntry(
                e.ToFullPath(),
                e.Attributes,
                e.IsDirectory ? 0 : e.Length,
                e.LastWriteTimeUtc.UtcDateTime),
            new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
                ReturnSpecialDirectories = false,
                BufferSize = 65536
            });
        // Being an iterator, the attribute check and listing run only once the caller starts
        // enumerating.
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            yield return entry;
        }
    }

    /// <summary>
    /// Nothing to release.
    /// </summary>
    public void Dispose() { }
}
