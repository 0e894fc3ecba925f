/*
 * Reads the cloud music client's local playingList JSON into PlaylistTrackItem records ordered by
 * displayOrder. TryReadPlayingList returns the cached list while path, write time and length are
 * unchanged; otherwise it reads, parses and replaces the cache. ParsePlayingListJson hands
 * per-track fields to NetEaseWebDbReader. Failures yield an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SydaFen.Services.Lyrics
{
    /// <summary>
    /// 只读 playingList 文件，绝不写入。
    /// 排序按 displayOrder 升序（0,1,2,...）。
    /// </summary>
    internal static class NetEasePlaylistReader
    {
        /// <summary>
        /// Guards the four cache fields, which are written together so a hit returns the list
        /// parsed from the matching file.
        /// </summary>
        private static readonly object CacheLock = new();
        private static string _cachedPath = string.Empty;
        private static DateTime _cachedWriteUtc;
        /// <summary>
        /// Starting at -1 cannot match a file that passes the size check, so the first call always
        /// reads.
        /// </summary>
        private static long _cachedLength = -1;
        private static IReadOnlyList<PlaylistTrackItem> _cachedList = Array.Empty<PlaylistTrackItem>();

        internal static string DefaultPlayingListPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Netease", "CloudMusic", "webdata", "file", "playingList");

        /// <summary>
        /// Counts as installed if either the playlist file or the web database exists.
        /// </summary>
        internal static bool IsInstalled() => File.Exists(DefaultPlayingListPath) || File.Exists(NetEaseWebDbReader.DefaultDatabasePath);

        internal static IReadOnlyList<PlaylistTrackItem> TryReadPlayingList(string? filePath = null)
        {
            var path = filePath ?? DefaultPlayingListPath;
            try
            {
                var fi = new FileInfo(path);
                // Empty or oversized files return an empty list without touching the cache.
                if (!fi.Exists || fi.Length == 0 || fi.Length > 16_000_000)
                    return Array.Empty<PlaylistTrackItem>();
                var writeUtc = fi.LastWriteTimeUtc;
                var len = fi.Length;
                lock (CacheLock)
                {
                    if (_cachedPath.Equals(path, StringComparison.OrdinalIgnoreCase)
                        && _cachedWriteUtc == writeUtc && _cachedLength == len)
                        return _cachedList;
                }
                string json;
                // Sharing ReadWrite and Delete lets the open succeed while the client holds or
                // replaces the file.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                    json = reader.ReadToEnd();
                // Parsing runs outside the lock, so concurrent misses may each parse, and the last
                // store wins.
                var parsed = ParsePlayingListJson(json);
                lock (CacheLock)
                {
                    _cachedPath = path;
                    _cachedWriteUtc = writeUtc;
                    _cachedLength = len;
                    _cachedList = parsed;
                }
                return parsed;
            }
            catch { return Array.Empty<PlaylistTrackItem>(); }
        }

        internal static IReadOnlyList<PlaylistTrackItem> ParsePlayingListJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<PlaylistTrackItem>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("list", out var arr)
                    || arr.ValueKind != JsonValueKind.Array)
                    return Array.Empty<PlaylistTrackItem>();

                var list = new List<PlaylistTrackItem>();
                var positionFallback = 0;
                foreach (var entry in arr.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    var fileIdForTime = NetEaseWebDbReader.ReadIdString(entry, "id");
                    if (fileIdForTime.Length == 0)
                        fileIdForTime = NetEaseWebDbReader.ReadIdString(entry, "trackId");
                    // Without a usable displayOrder, the count of tracks kept so far is used, so
                    // unordered entries get 0, 1, 2 in file order.
                    var order = entry.TryGetProperty("displayOrder", out var o) && o.TryGetInt32(out var oi)
                        ? oi : positionFallback;
                    if (!entry.TryGetProperty("track", out var tr) || tr.ValueKind != JsonValueKind.Object)
                        continue;
                    // Entries ParseTrackElement rejects are skipped and do not advance the
                    // fallback position.
                    var record = NetEaseWebDbReader.ParseTrackElement(tr, 0, fileIdForTime, coverSizePx: 120);
                    if (record is null) continue;
                    // With no id the key becomes e.g. "netease:SONG|SINGER", so differently cased
                    // names collide.
                    var key = record.TrackId.Length > 0
                        ? "netease:" + record.TrackId
                        : "netease:" + record.Title.ToUpperInvariant() + "|" + record.Artist.ToUpperInvariant();
                    list.Add(new PlaylistTrackItem(key, record.TrackId, record.Title, record.Artist, record.Album,
                        "cloudmusic", record.CoverUrl, record.Duration, order));
                    positionFallback++;
                }
                // List.Sort is unstable, so entries with equal OrderIndex may lose their file
                // order.
                if (list.Count > 1) list.Sort((a, b) => a.OrderIndex.CompareTo(b.OrderIndex));
                return list;
            }
            catch { return Array.Empty<PlaylistTrackItem>(); }
        }
    }
}
