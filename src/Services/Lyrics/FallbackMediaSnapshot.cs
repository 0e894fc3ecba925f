using System;

namespace SydaFen.Services.Lyrics;

/// <summary>
/// 回退媒体会话的快照（纯数据模型）。
/// </summary>
/// <param name="Title">曲名，可能为 null。</param>
/// <param name="Artist">歌手名，可能为 null。</param>
/// <param name="Album">专辑名，可能为 null。</param>
/// <param name="Source">来源名称。</param>
/// <param name="IsPlaying">是否正在播放。</param>
/// <param name="HasLiveTitle">是否带实时曲名。</param>
/// <param name="TrackId">曲目标识，用于切歌检测。无则空串。</param>
/// <param name="CoverUrl">封面地址（URL 或本地路径）。无则空串。</param>
/// <param name="Duration">曲目总时长。无则 TimeSpan.Zero。</param>
/// <param name="StartedAtUtc">由采集时刻减去播放进度反推的播放起点（UTC）。</param>
internal sealed record FallbackMediaSnapshot(
    string? Title,
    string? Artist,
    string? Album,
    string Source,
    bool IsPlaying,
    bool HasLiveTitle,
    string TrackId = "",
    string? CoverUrl = "",
    TimeSpan Duration = default,
    DateTimeOffset StartedAtUtc = default);
