/*
 * Decides when to read the clipboard after change notifications by comparing the last handled
 * sequence number (Seen) with the newest notified one (Pending). Capture reads only when they
 * differ. It rereads the sequence around each read so that a result from a clipboard that changed
 * mid-read is dropped. Failures become a status, a retry or a pause.
 */
using System;
using System.Windows;

namespace SydaFen.Services;

/// <summary>
/// The default value (all null or false) means nothing happened; Retry signals that Capture should
/// run again, and Pause signals that history should stop.
/// </summary>
internal readonly record struct ClipboardCaptureOutcome(ClipboardHistoryEntry? Entry = null, string? Status = null, bool Retry = false, bool Pause = false);

internal sealed class ClipboardCaptureSession
{
    /// <summary>
    /// Counts consecutive busy failures for the current Pending sequence; it resets whenever
    /// Pending moves or a sequence is discarded.
    /// </summary>
    private int _attempt;

    public ClipboardCaptureSession(uint initialSequence) => Seen = Pending = initialSequence;
    internal uint Seen { get; private set; }
    internal uint Pending { get; private set; }

    // Coalesce bursts. Only the newest sequence is read.
    internal void Notify(uint sequence) { if (Pending != sequence) _attempt = 0; Pending = sequence; }
    internal void Discard(uint sequence) { Seen = Pending = sequence; _attempt = 0; }

    internal ClipboardCaptureOutcome Capture(bool paused, Func<uint> sequence, Func<ClipboardReadResult> read)
    {
        if (Pending == Seen) return default;
        if (paused) { Discard(Pending); return default; }
        // If the clipboard already matches Seen, there is nothing new to read.
        var current = sequence(); Notify(current); if (current == Seen) return default;

        try
        {
            var result = read();
            var after = sequence();
            // The clipboard changed during the read, so the result is dropped and the newer
            // sequence becomes Pending.
            if (current != after) { Notify(after); return new(Retry: true); }
            Discard(current);
            return new(result.Entry, result.Status);
        }
        catch (Exception ex) when (IsMemoryFailure(ex))
        {
            Discard(current);
            return new(Status: "剪贴板读取报告内存不足，历史记录已暂停；请稍后手动取消暂停。", Pause: true);
        }
        catch (Exception ex) when (IsInvalidData(ex))
        {
            Discard(current);
            return new(Status: "本次剪贴板数据损坏或格式不支持，已跳过；原剪贴板未改变。");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            var after = sequence();
            if (current != after) { Notify(after); return new(Retry: true); }
            // Attempts 1 to 3 return Retry; the fourth consecutive failure on one sequence
            // discards it.
            if (++_attempt < 4) return new(Retry: true);
            Discard(current);
            return new(Status: "剪贴板正被其他应用占用，本次记录未捕获。");
        }
    }

    internal static bool IsMemoryFailure(Exception ex) => ex is OutOfMemoryException || ex.HResult == unchecked((int)0x8007000E);
    internal static bool IsInvalidData(Exception ex) => ex is ArgumentException or NotSupportedException or FormatException or OverflowException or System.IO.InvalidDataException;
}
