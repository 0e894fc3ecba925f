/*
 * Sends and receives wallpaper messages as a 4-byte little-endian length header followed by UTF-8
 * JSON, and defines the reply records those messages carry. WriteAsync and ReadAsync apply the
 * same 16 KiB payload limit, so any frame one side accepts the other side can also produce. The
 * writer rejects an oversized payload before writing any bytes, and the reader rejects a bad
 * length before allocating. Three small pure helpers hold the rules the window uses for video
 * paths, for detecting playback progress and for ranking pause reasons.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydaFen.WallpaperRuntime;

/// <summary>
/// Text fields default to empty strings rather than null. GlassFrame is left out of the JSON when
/// null; otherwise System.Text.Json writes it as base64, so a 10,000-byte JPEG becomes 13,336
/// characters and still fits in MaxFrame alongside the other fields.
/// </summary>
internal sealed record WallpaperReply(
    WallpaperState State,
    string Error = "",
    string Reason = "",
    string Stage = "",
    int NativeError = 0,
    string Diagnostic = "",
    WallpaperScreenReply[]? Screens = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] byte[]? GlassFrame = null,
    long GlassFrameVersion = 0);

/// <summary>
/// One entry per display, pairing the display's device name with the full reply for that display.
/// </summary>
internal sealed record WallpaperScreenReply(
    string Display,
    WallpaperReply Result);

internal static class WallpaperProtocol
{
    /// <summary>
    /// The limit covers only the JSON payload; the 4-byte header is not counted.
    /// </summary>
    internal const int MaxFrame = 16 * 1024;
    internal const int MaxGlassFrameBytes = 10_000;
    internal static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token = default)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        if (payload.Length > MaxFrame) throw new InvalidDataException("Wallpaper frame too large");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(payload, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }
    internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token = default)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A length of zero is rejected along with negative lengths, which arise when the header's
        // high bit is set.
        if (length <= 0 || length > MaxFrame) throw new InvalidDataException("Invalid wallpaper frame");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token).ConfigureAwait(false);
        // A payload that is literally JSON null deserializes to null and is turned into an error
        // instead of being returned.
        return JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("Empty wallpaper message");
    }
    /// <summary>
    /// Accepts only absolute paths with one of three video extensions, matched case-insensitively.
    /// A path starting with two backslashes is refused even though it is fully qualified, so
    /// "C:\v\clip.MP4" passes and a share path does not.
    /// </summary>
    internal static bool IsLocalVideo(string path) => !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path)
        && !path.StartsWith("\\\\", StringComparison.Ordinal)
        && Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".wmv" or ".avi";
    /// <summary>
    /// Progress means a change of more than 1 ms between two valid readings. A backward jump also
    /// counts because the absolute difference is used, so a rewind to zero counts. For example, 3.2
    /// followed by 3.2005 does not count as progress.
    /// </summary>
    internal static bool HasProgress(bool attached, bool hasVideo, double before, double now) =>
        attached && hasVideo && double.IsFinite(before) && double.IsFinite(now) && before >= 0 && now >= 0 && Math.Abs(now - before) > .001;
    /// <summary>
    /// A user pause outranks a session lock, which outranks a covering full-screen window; an empty
    /// string means nothing calls for a pause.
    /// </summary>
    internal static string PauseReason(bool user, bool locked, bool fullScreen) => user ? "User" : locked ? "Session" : fullScreen ? "Fullscreen" : "";
}
