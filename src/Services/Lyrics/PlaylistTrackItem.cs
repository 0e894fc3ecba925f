/*
 * One playlist entry: Key identifies the track, and OrderIndex gives its sort position.
 */
using System;

namespace SydaFen.Services.Lyrics
{
    public sealed record PlaylistTrackItem(
        string Key,
        string TrackId,
        string Title,
        string Artist,
        string Album,
        string Source,
        string CoverUrl,
        TimeSpan Duration,
        int OrderIndex);
}
