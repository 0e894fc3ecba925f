/*
 * Pairs an optional clipboard history entry with an optional status message.
 */
namespace SydaFen.Services;

internal readonly record struct ClipboardReadResult(
    ClipboardHistoryEntry? Entry = null,
    string? Status = null);
