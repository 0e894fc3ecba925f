/*
 * Checks the stage window stash file and the clipboard capture and retention rules. Snapshots
 * round-trip through JSON, and an empty list deletes the file. ClipboardCaptureSession decides
 * from sequence numbers and read outcomes whether to retry, give up or pause, and IsExpired maps
 * each retention tag to an age limit.
 */
using System.Runtime.InteropServices;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.StageManager;

namespace SydaFen.Tests;

public class StageTests
{
    [Fact]
    public void StashSnapshots_SurviveInTheFolder_AndAnEmptyListRemovesTheFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "stage-stash-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "stage-stash.json");
        try
        {
            var saved = new[]
            {
                new StageWindowSnapshot(0x1234, 10, 20, 800, 600, false, 1, "\\\\.\\DISPLAY1"),
                new StageWindowSnapshot(0x5678, -1920, 0, 1920, 1040, true, 3),
            };
            // The folder does not exist beforehand, so writing creates it. The second snapshot
            // omits the display name and still compares equal after reading back.
            StageWindowStashGuard.WriteSnapshots(path, saved);
            Assert.Equal(saved, StageWindowStashGuard.ReadSnapshots(path));

            StageWindowStashGuard.WriteSnapshots(path, Array.Empty<StageWindowSnapshot>());
            Assert.False(File.Exists(path));
            Assert.Empty(StageWindowStashGuard.ReadSnapshots(path));

            // Unparsable content reads as an empty list instead of throwing.
            File.WriteAllText(path, "{ not json");
            Assert.Empty(StageWindowStashGuard.ReadSnapshots(path));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Throws an ExternalException carrying this HRESULT, to act as a clipboard that cannot be
    /// opened.
    /// </summary>
    private static ClipboardReadResult Busy() => throw new ExternalException("busy", unchecked((int)0x800401D0));

    [Fact]
    public void CaptureSession_RetriesABusyClipboardThreeTimes_ThenGivesUpOnThatSequence()
    {
        var session = new ClipboardCaptureSession(1);
        session.Notify(2);
        // Sequence 2 is pending, and each of three busy reads asks for a retry. The fourth read
        // gives up with a status and marks 2 as seen, so with no new notification the next call
        // reads nothing.
        for (var i = 0; i < 3; i++)
            Assert.True(session.Capture(false, () => 2, Busy).Retry);

        var last = session.Capture(false, () => 2, Busy);
        Assert.False(last.Retry);
        Assert.Contains("占用", last.Status);
        Assert.Equal(2u, session.Seen);
        // Nothing new: no further read.
        Assert.Equal(default, session.Capture(false, () => 2, Busy));
    }

    [Fact]
    public void CaptureSession_ChangeDuringRead_Retries_MemoryFailurePauses_PausedDiscards()
    {
        var session = new ClipboardCaptureSession(1);
        session.Notify(2);
        uint sequence = 2;
        // The sequence moving from 2 to 3 during the read makes the result stale, so a retry is
        // requested and 3 becomes pending.
        var changed = session.Capture(false, () => sequence, () => { sequence = 3; return default; });
        Assert.True(changed.Retry);
        Assert.Equal(3u, session.Pending);

        // Running out of memory pauses capture and still marks 3 as seen. While paused, the
        // notified 4 is marked seen without calling the reader, which would throw if called.
        var oom = session.Capture(false, () => 3, () => throw new OutOfMemoryException());
        Assert.True(oom.Pause);
        Assert.Equal(3u, session.Seen);

        session.Notify(4);
        Assert.Equal(default, session.Capture(true, () => 4, () => throw new InvalidOperationException("read while paused")));
        Assert.Equal(4u, session.Seen);
    }

    [Fact]
    public void ClipboardRetention_FollowsEachPolicyTag()
    {
        var now = new DateTime(2026, 3, 10, 12, 0, 0);
        var sessionStart = now.AddHours(-2);
        var twoDaysAgo = now.AddDays(-2);
        var tenDaysAgo = now.AddDays(-10);

        // "1d", "7d" and "30d" expire by age, "session" drops items older than the session start,
        // and "forever" never expires.
        Assert.True(ClipboardHistoryService.IsExpired(twoDaysAgo, "1d", now, sessionStart));
        Assert.False(ClipboardHistoryService.IsExpired(now.AddHours(-23), "1d", now, sessionStart));
        Assert.True(ClipboardHistoryService.IsExpired(now.AddHours(-3), "session", now, sessionStart));
        Assert.False(ClipboardHistoryService.IsExpired(now.AddHours(-1), "session", now, sessionStart));
        Assert.False(ClipboardHistoryService.IsExpired(twoDaysAgo, "7d", now, sessionStart));
        Assert.True(ClipboardHistoryService.IsExpired(tenDaysAgo, "7d", now, sessionStart));
        Assert.False(ClipboardHistoryService.IsExpired(tenDaysAgo, "30d", now, sessionStart));
        Assert.False(ClipboardHistoryService.IsExpired(now.AddYears(-3), "forever", now, sessionStart));
        // An unknown tag keeps seven days, the view's fallback.
        Assert.True(ClipboardHistoryService.IsExpired(tenDaysAgo, "12h", now, sessionStart));
    }
}
