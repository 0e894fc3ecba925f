/*
 * Reads play-history rows from a SQLite database file through native SQLite calls, opened
 * read-only, and turns each row's JSON into a track record. TryReadLatest and TryReadRecentHistory
 * both check a shared cache, keyed by file path and last write time, under CacheLock. On a miss
 * they query through QueryHistoryRows, which parses rows through ParseTrackJson and
 * ParseTrackElement, and then store the result. A missing native library or entry point sets a
 * flag that stops every later read. Any other failure returns null or an empty list and leaves the
 * cache unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;

namespace SydaFen.Services.Lyrics;

/// <summary>
/// 只读访问网易云 webdb.dat（SQLite），表 historyTracks，随观看建议榜 TopList 用。
/// </summary>
internal static class NetEaseWebDbReader
{
    /// <summary>
    /// These match SQLite's read-only and URI open flags. The URI flag is needed because
    /// QueryHistoryRows passes a file: URI with query parameters. SqliteRow is the sqlite3_step
    /// result that means a row is ready.
    /// </summary>
    private const int SqliteOpenReadOnly = 0x00000001;
    private const int SqliteOpenUri = 0x00000040;
    private const int SqliteRow = 100;

    /// <summary>
    /// If the DLL or an export is missing, the first call throws DllNotFoundException or
    /// EntryPointNotFoundException, which both public readers catch.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string filename,
        out nint ppDb,
        int flags,
        nint zVfs);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_close_v2(nint db);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(nint db, int ms);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(
        nint db,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string zSql,
        int nByte,
        out nint ppStmt,
        out nint pzTail);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_step(nint pStmt);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(nint pStmt);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern long sqlite3_column_int64(nint pStmt, int iCol);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint sqlite3_column_text(nint pStmt, int iCol);

    [System.Runtime.InteropServices.DllImport("winsqlite3.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern int sqlite3_column_bytes(nint pStmt, int iCol);

    internal static string DefaultDatabasePath => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Netease", "CloudMusic", "Library", "webdb.dat");

    /// <summary>
    /// The latest record and the history list share one path and write-time stamp. A
    /// _cachedHistoryLimit of 0 means no history list is cached. _nativeUnavailable is written
    /// outside the lock and is never reset.
    /// </summary>
    private static readonly object CacheLock = new();
    private static string _cachedPath = string.Empty;
    private static System.DateTime _cachedWriteUtc;
    private static NetEaseTrackRecord? _cachedRecord;
    private static IReadOnlyList<NetEaseTrackRecord> _cachedHistory = System.Array.Empty<NetEaseTrackRecord>();
    private static int _cachedHistoryLimit;
    private static bool _nativeUnavailable;

    /// <summary>取 playtime 最新一条 historyTracks；失败返回 null。</summary>
    internal static NetEaseTrackRecord? TryReadLatest(string? dbPath = null)
    {
        // Once the native library has failed, every call returns right away without touching the
        // file.
        if (_nativeUnavailable)
        {
            return null;
        }

        var path = dbPath ?? DefaultDatabasePath;
        try
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            // The write time is read before the query. If the file changes during the query, the
            // stored stamp is already out of date, so the next call queries again.
            var write = System.IO.File.GetLastWriteTimeUtc(path);
            lock (CacheLock)
            {
                // A hit can return null: a table with no parsable rows is cached as a miss too.
                if (_cachedPath.Equals(path, System.StringComparison.OrdinalIgnoreCase)
                    && _cachedWriteUtc == write)
                {
                    return _cachedRecord;
                }
            }

            var history = QueryHistoryRows(path, 1);
            var record = history.Count > 0 ? history[0] : null;
            lock (CacheLock)
            {
                _cachedPath = path;
                _cachedWriteUtc = write;
                _cachedRecord = record;
                // The new stamp would let a history list from the old file state pass the history
                // cache check, so the list is dropped to force a fresh query.
                if (_cachedHistoryLimit > 0)
                {
                    _cachedHistoryLimit = 0;
                    _cachedHistory = System.Array.Empty<NetEaseTrackRecord>();
                }
            }

            return record;
        }
        catch (System.DllNotFoundException)
        {
            _nativeUnavailable = true;
            return null;
        }
        catch (System.EntryPointNotFoundException)
        {
            _nativeUnavailable = true;
            return null;
        }
        catch
        {
            // Other failures, such as I/O or parse errors, are not cached, so the next call tries
            // again.
            return null;
        }
    }

    /// <summary>取最近 <paramref name="limit"/> 条 historyTracks（TopList 用）；失败返回空列表。</summary>
    internal static IReadOnlyList<NetEaseTrackRecord> TryReadRecentHistory(int limit = 20, string? dbPath = null)
    {
        if (_nativeUnavailable)
        {
            return System.Array.Empty<NetEaseTrackRecord>();
        }

        // For example, 0 becomes 1 and 100 becomes 50.
        var want = System.Math.Clamp(limit, 1, 50);
        var path = dbPath ?? DefaultDatabasePath;
        try
        {
            if (!System.IO.File.Exists(path))
            {
                return System.Array.Empty<NetEaseTrackRecord>();
            }

            var write = System.IO.File.GetLastWriteTimeUtc(path);
            lock (CacheLock)
            {
                // A cached list serves any request no larger than the limit it was queried with.
                // For example, with 20 cached, a request for 5 gets a copied prefix, while a
                // request for 30 queries again.
                if (_cachedPath.Equals(path, System.StringComparison.OrdinalIgnoreCase)
                    && _cachedWriteUtc == write
                    && _cachedHistoryLimit >= want)
                {
                    // The cached list may hold fewer rows than its limit, because unparsable rows
                    // are skipped.
                    return _cachedHistory.Count > want
                        ? _cachedHistory.Take(want).ToArray()
                        : _cachedHistory;
                }
            }

            var list = QueryHistoryRows(path, want);
            lock (CacheLock)
            {
                _cachedPath = path;
                _cachedWriteUtc = write;
                // The latest record is only replaced when at least one row came back.
                if (list.Count > 0)
                {
                    _cachedRecord = list[0];
                }

                _cachedHistoryLimit = want;
                _cachedHistory = list;
            }

            return list;
        }
        catch (System.DllNotFoundException)
        {
            _nativeUnavailable = true;
            return System.Array.Empty<NetEaseTrackRecord>();
        }
        catch (System.EntryPointNotFoundException)
        {
            _nativeUnavailable = true;
            return System.Array.Empty<NetEaseTrackRecord>();
        }
        catch
        {
            return System.Array.Empty<NetEaseTrackRecord>();
        }
    }

    private static IReadOnlyList<NetEaseTrackRecord> QueryHistoryRows(string path, int limit)
    {
        // mode=ro and nolock=1 are SQLite URI parameters. They open the file read-only and without
        // file locking.
        var uri = new System.Uri(path).AbsoluteUri + "?mode=ro&nolock=1";
        // SQLite can hand back a handle even when opening fails, so a non-zero handle is closed
        // before returning.
        if (sqlite3_open_v2(uri, out var db, SqliteOpenReadOnly | SqliteOpenUri, nint.Zero) != 0
            || db == nint.Zero)
        {
            if (db != nint.Zero)
            {
                sqlite3_close_v2(db);
            }

            return System.Array.Empty<NetEaseTrackRecord>();
        }

        try
        {
            // NetEase may briefly hold / replace webdb.dat while writing.
            sqlite3_busy_timeout(db, 40);

            // The limit is an int and is clamped again, so the interpolated text can only be
            // digits.
            var sql = $"SELECT playtime, id, jsonStr FROM historyTracks ORDER BY playtime DESC LIMIT {System.Math.Clamp(limit, 1, 50)}";
            // nByte -1 tells SQLite to read the SQL up to its null terminator.
            if (sqlite3_prepare_v2(db, sql, -1, out var stmt, out _) != 0 || stmt == nint.Zero)
            {
                return System.Array.Empty<NetEaseTrackRecord>();
            }

            var list = new List<NetEaseTrackRecord>();
            try
            {
                // The loop ends on the first result that is not a row, whether done or an error.
                // An error therefore shortens the list instead of throwing.
                while (sqlite3_step(stmt) == SqliteRow)
                {
                    var playRaw = sqlite3_column_int64(stmt, 0);
                    var rowId = ReadUtf8Column(stmt, 1);
                    var json = ReadUtf8Column(stmt, 2);
                    // Rows without valid JSON or a name are dropped, so the list can be shorter
                    // than the limit.
                    var rec = ParseTrackJson(playRaw, rowId, json);
                    if (rec != null)
                    {
                        list.Add(rec);
                    }
                }
            }
            finally
            {
                // The statement is finalized here before the outer finally closes the database.
                sqlite3_finalize(stmt);
            }

            return list;
        }
        finally
        {
            sqlite3_close_v2(db);
        }
    }

    private static string ReadUtf8Column(nint stmt, int col)
    {
        // Text is fetched before the byte count, as SQLite expects. The count lets decoding skip
        // the null terminator and keep embedded bytes.
        var ptr = sqlite3_column_text(stmt, col);
        var len = sqlite3_column_bytes(stmt, col);
        if (ptr == nint.Zero || len <= 0)
        {
            return string.Empty;
        }

        return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr, len) ?? string.Empty;
    }

    /// <summary>
    /// The JsonDocument is disposed after parsing. Any malformed JSON becomes null instead of an
    /// exception.
    /// </summary>
    internal static NetEaseTrackRecord? ParseTrackJson(long playtimeRaw, string fallbackId, string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            return ParseTrackElement(doc.RootElement, playtimeRaw, fallbackId);
        }
        catch
        {
            return null;
        }
    }

    internal static NetEaseTrackRecord? ParseTrackElement(JsonElement root, long playtimeRaw, string fallbackId, int coverSizePx = 160)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A record needs a non-blank name. Without one the row is skipped.
        var name = root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
            ? (nameEl.GetString() ?? string.Empty).Trim()
            : string.Empty;
        if (name.Length == 0)
        {
            return null;
        }

        // The JSON id may be a string or an integer. When it is absent or unusable, the row's id
        // column is used.
        var id = ReadIdString(root, "id");
        if (id.Length == 0)
        {
            id = fallbackId.Trim();
        }

        var artistNames = new List<string>();
        if (root.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in artists.EnumerateArray())
            {
                if (a.TryGetProperty("name", out var an) && an.ValueKind == JsonValueKind.String)
                {
                    var s = an.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        artistNames.Add(s);
                    }
                }
            }
        }

        // For example, artists A and B become "A / B". With no named artists the result is an
        // empty string.
        var artist = string.Join(" / ", artistNames);
        var album = string.Empty;
        var cover = string.Empty;
        if (root.TryGetProperty("album", out var album1) && album1.ValueKind == JsonValueKind.Object)
        {
            if (album1.TryGetProperty("name", out var an) && an.ValueKind == JsonValueKind.String)
            {
                album = (an.GetString() ?? string.Empty).Trim();
            }

            if (album1.TryGetProperty("picUrl", out var pic) && pic.ValueKind == JsonValueKind.String)
            {
                cover = NormalizeCoverUrl(pic.GetString(), coverSizePx);
            }
        }

        long durationMs = 0;
        if (root.TryGetProperty("duration", out var dur) && dur.TryGetInt64(out var d) && d > 0)
        {
            durationMs = d;
        }

        // The column value wins. The JSON playtime is used only when the column is zero or
        // negative.
        if (playtimeRaw <= 0 && root.TryGetProperty("playtime", out var ptEl) && ptEl.TryGetInt64(out var ptLive))
        {
            playtimeRaw = ptLive;
        }

        // Values above 10^12 are read as milliseconds and smaller positive values as seconds. For
        // example, 1_700_000_000_000 is treated as milliseconds and 1_700_000_000 as seconds. Zero
        // or negative values give MinValue.
        var played = playtimeRaw > 1_000_000_000_000
            ? System.DateTimeOffset.FromUnixTimeMilliseconds(playtimeRaw)
            : (playtimeRaw > 0 ? System.DateTimeOffset.FromUnixTimeSeconds(playtimeRaw) : System.DateTimeOffset.MinValue);

        return new NetEaseTrackRecord(
            id,
            name,
            artist,
            album,
            cover,
            durationMs > 0 ? System.TimeSpan.FromMilliseconds(durationMs) : System.TimeSpan.Zero,
            played);
    }

    internal static string NormalizeCoverUrl(string? raw)
        => NormalizeCoverUrl(raw, 160);

    internal static string NormalizeCoverUrl(string? raw, int sizePx)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var u = raw.Trim();
        // http is upgraded to https. Any other scheme, or a relative URL, gives an empty string.
        if (u.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            u = "https://" + u[7..];
        }

        if (!u.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // The size parameter is added only for the host checked here and only when the URL has no
        // query string yet. For example, sizePx 160 appends "?param=160y160".
        if (sizePx > 0
            && u.Contains("music.126.net", System.StringComparison.OrdinalIgnoreCase)
            && !u.Contains('?'))
        {
            u += $"?param={sizePx}y{sizePx}";
        }

        return u;
    }

    internal static string ReadIdString(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var el))
        {
            return string.Empty;
        }

        // Numbers become invariant-culture strings. Non-integer numbers, booleans, null and
        // objects give an empty string.
        return el.ValueKind switch
        {
            JsonValueKind.String => (el.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number when el.TryGetInt64(out var n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => string.Empty
        };
    }
}
