/*
 * Two IOException subtypes, so handlers catching IOException also catch a directory read timeout
 * and an unavailable worker.
 */
using System.IO;

namespace SydaFen.Services.Maintenance;

internal sealed class DiskDirectoryTimeoutException
    : IOException
{
    internal DiskDirectoryTimeoutException(string message)
        : base(message) { }
}
internal sealed class DiskWorkerUnavailableException
    : IOException
{
    internal DiskWorkerUnavailableException(string message)
        : base(message) { }
}
