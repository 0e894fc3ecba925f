/*
 * Turns a timeline snapshot into extrapolated progress and a duration, and decides whether two
 * title and artist descriptions name the same song.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Services.Lyrics
{
    internal static class MediaTimelinePolicy
    {
        internal static (TimeSpan Progress, TimeSpan Duration) Read(
            TimeSpan start, TimeSpan end, TimeSpan position, DateTimeOffset updated,
            bool playing, double rate, DateTimeOffset now, TimeSpan fallbackDuration)
        {
            // A non-positive span falls back to fallbackDuration, and a negative fallback becomes
            // zero.
            var duration = end > start ? end - start : fallbackDuration;
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            // Time since the update counts only for stamps after the epoch and not in the future,
            // capped at one day.
            var elapsed = updated > DateTimeOffset.UnixEpoch && updated <= now
                ? Math.Clamp((now - updated).TotalSeconds, 0, 86_400)
                : 0;
            // playbackRate：可能短暂报 0，此时进度冻结在当前秒。
            if (!double.IsFinite(rate) || rate < 0 || rate > 16) rate = 1;
            // Example: position 30s, start 0, updated 2s ago, playing at rate 1.5 gives 33s. A
            // zero duration leaves progress unclamped.
            var progressSeconds = Math.Max(0, (position - start).TotalSeconds + (playing ? elapsed * rate : 0));
            if (duration > TimeSpan.Zero)
                progressSeconds = Math.Min(progressSeconds, duration.TotalSeconds);
            return (TimeSpan.FromSeconds(progressSeconds), duration);
        }
        internal static bool SameSong(string expectedTitle, string expectedArtist, string actualTitle, IEnumerable<string> artists)
        {
            static string norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (norm(expectedTitle) != norm(actualTitle)) return false;
            var artist = norm(expectedArtist);
            var actual = artists.Select(norm).Where(n => n.Length > 0).ToArray();
            // Expected "A & B" normalises to "AB", matching artists ["A","B"] by concatenation; an
            // empty list fails unless the expected artist is blank.
            return artist.Length == 0 || actual.Any(n => n == artist) || string.Concat(actual) == artist
                || (actual.Length > 0 && actual.All(n => artist.Contains(n, StringComparison.Ordinal)));
        }
    }
}
