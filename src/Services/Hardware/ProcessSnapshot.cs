/*
 * Immutable process list taken at one moment, each entry holding only id, name and working set;
 * Empty is a shared sentinel meaning no usable capture yet.
 */
using System;
using System.Collections.Generic;

namespace SydaFen.Services.Hardware;

/// <summary>快照中的单个进程条目，只保留标量字段。</summary>
public sealed record ProcessSnapshotEntry(int Pid, string ProcessName, long WorkingSetBytes);

/// <summary>某一时刻的进程列表快照。</summary>
public sealed record ProcessSnapshot(DateTime TakenAt, IReadOnlyList<ProcessSnapshotEntry> Processes)
{
    public static readonly ProcessSnapshot Empty = new(DateTime.MinValue, Array.Empty<ProcessSnapshotEntry>());

    public bool IsEmpty => Processes.Count == 0;
}
