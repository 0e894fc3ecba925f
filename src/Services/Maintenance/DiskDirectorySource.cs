/*
 * One directory entry: full path, attributes, byte size and UTC last write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SydaFen.Services.Maintenance;

internal sealed record DiskEntry(string Path, FileAttributes Attributes, long Bytes, DateTime WrittenUtc);

