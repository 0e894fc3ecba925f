using System;

namespace SydaFen.Services.Lyrics
{
    /// <summary>
    /// 一首歌曲的记录。
    /// </summary>
    internal sealed record NetEaseTrackRecord(
        string TrackId,
        string Title,
        string Artist,
        string Album,
        string CoverUrl,
        TimeSpan Duration,
        DateTimeOffset StartedAtUtc);
}
