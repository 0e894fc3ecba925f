using System;
using System.Net.Http;
using System.Text.Json;

namespace SydaFen.Services.Lyrics
{
    /// <summary>
    /// The one online lyrics source: an LRCLIB-style HTTP API. GET {base}api/search?track_name=&amp;artist_name=
    /// answers a JSON array of records (trackName, artistName, duration in seconds, syncedLyrics as LRC text).
    /// The base address comes from <see cref="DesktopLyricsSettings.OnlineBaseAddress"/>; the service asks
    /// only while <see cref="DesktopLyricsSettings.OnlineEnabled"/> is on.
    /// </summary>
    internal sealed class OnlineLyricsSource
    {
        private readonly HttpClient _http;
        private readonly Uri _baseAddress;

        internal OnlineLyricsSource(HttpClient http, Uri baseAddress)
        {
            _http = http;
            _baseAddress = baseAddress;
        }

        /// <summary>
        /// Returns the LRC text of the record that is the same song (MediaTimelinePolicy.SameSong) and, when the
        /// duration is known, lies within 3 s of it, closest first; null when none matches or the source fails.
        /// </summary>
        internal async Task<string?> FetchLrcAsync(string title, string artist, TimeSpan duration, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            var query = "api/search?track_name=" + Uri.EscapeDataString(title.Trim());
            if (!string.IsNullOrWhiteSpace(artist)) query += "&artist_name=" + Uri.EscapeDataString(artist.Trim());
            try
            {
                using var response = await _http.GetAsync(new Uri(_baseAddress, query), ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return PickLrc(json, title, artist, duration);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or JsonException or TaskCanceledException)
            {
                // An unreachable source, a time-out or a malformed answer means no lyrics for now; Retry asks again.
                return null;
            }
        }

        private static string? PickLrc(string json, string title, string artist, TimeSpan duration)
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            string? best = null;
            var bestGap = double.MaxValue;
            foreach (var record in doc.RootElement.EnumerateArray())
            {
                var lrc = Text(record, "syncedLyrics");
                if (lrc.Length == 0) continue;
                if (!MediaTimelinePolicy.SameSong(title, artist, Text(record, "trackName"), new[] { Text(record, "artistName") })) continue;
                var gap = 0.0;
                if (duration > TimeSpan.Zero && record.TryGetProperty("duration", out var d) && d.TryGetDouble(out var seconds))
                {
                    gap = Math.Abs(seconds - duration.TotalSeconds);
                    if (gap > 3) continue;
                }
                if (gap < bestGap) { best = lrc; bestGap = gap; }
            }
            return best;
        }

        private static string Text(JsonElement record, string name)
            => record.ValueKind == JsonValueKind.Object && record.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? string.Empty
                : string.Empty;
    }
}
