/*
 * Defines the reply records exchanged over a stream and the framing that carries them: each
 * message is written as a 4-byte little-endian length followed by UTF-8 JSON, and the reader
 * validates that length before allocating. The static helpers also decide whether a path is an
 * accepted local video, whether playback has advanced, and which pause reason to report.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace SydaFen.WallpaperRuntime {
    /// <summary>
    /// GlassFrame is left out of the JSON when null. As a byte array it is written as base64, so a
    /// 10,000-byte frame becomes 13,336 characters and still fits in a 16 KiB message.
    /// </summary>
    internal sealed record WallpaperReply(
        WallpaperState State,
        string Error = "",
        string Reason = "",
		string Stage = "",
		int NativeError = 0,
		string Diagnostic = "",
        WallpaperScreenReply[]? Screens = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        byte[]? GlassFrame = null,
        long GlassFrameVersion = 0);

    internal sealed record WallpaperScreenReply(string Display, WallpaperReply Result);

    internal static class WallpaperProtocol {
        internal const int MaxFrame = 16 * 1024;
        internal const int MaxGlassFrameBytes = 10_000;

		internal static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token) {
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(message);
            // The size check comes before anything is written, so an oversized message leaves the
            // stream untouched.
            if (data.Length > MaxFrame) throw new InvalidDataException("Wallpaper frame too large");
			byte[] header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
            await stream.WriteAsync(header, token).ConfigureAwait(false);
            await stream.WriteAsync(data, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }

		internal static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token) {
			byte[] header = new byte[4];
			await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            int n = BinaryPrimitives.ReadInt32LittleEndian(header);
            // Zero, negative and oversized lengths are rejected before the buffer is allocated,
            // which stops a corrupt header from triggering a huge allocation.
            if (n <= 0 || n > MaxFrame) throw new InvalidDataException("Invalid wallpaper frame");
			byte[] data = new byte[n];
			await stream.ReadExactlyAsync(data, token).ConfigureAwait(false);
            // A JSON body of null deserializes to null and is turned into an error here.
            return JsonSerializer.Deserialize<T>(data) ?? throw new InvalidDataException("Empty wallpaper message");
        }

		/// <summary>
		/// For example, C:\v\a.MP4 passes, while a.mp4 (relative) and \\host\share\a.mp4 (UNC)
		/// fail.
		/// </summary>
		internal static bool IsLocalVideo(string path) =>
            !string.IsNullOrWhiteSpace(path) &&
            Path.IsPathFullyQualified(path) &&
            !path.StartsWith(@"\\", StringComparison.Ordinal) &&
            Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".wmv" or ".avi";

        /// <summary>
        /// Positions must change by more than 0.001, so 1.0 to 1.0005 counts as no progress, and a
        /// NaN or negative position always fails.
        /// </summary>
        internal static bool HasProgress(bool attached, bool hasVideo, double before, double now) =>
            attached && hasVideo && double.IsFinite(before) && double.IsFinite(now) && before >= 0 && now >= 0 && Math.Abs(now - before) > 0.001;

		/// <summary>
		/// When several pauses apply, User wins over Session, which wins over Fullscreen. An empty
		/// string means no pause.
		/// </summary>
		internal static string PauseReason(bool user, bool locked, bool fullScreen) =>
			user ? "User" : locked ? "Session" : fullScreen ? "Fullscreen" : "";
	}
}
