/*
 * Value records for a trim result and a clean-history entry, with an optional skip reason.
 */
namespace SydaFen.Services;

public readonly record struct MemoryOptimizeResult(long FreedBytes, int TrimmedProcesses, DateTime Time);

public sealed record CleanHistoryEntry(
    DateTime Time,
    string Trigger,
    int Trimmed,
    long FreedBytes,
    string? SkipReason = null);
