/*
 * Parses LRC lyric text into time-sorted lines and finds the line that is current at a playback
 * position. Parse applies one global [offset:] tag and turns every timestamp on a line into its
 * own entry, all sharing the text after the last stamp. It then sorts the entries and merges those
 * with equal times. FindLine binary-searches that output, so it relies on Parse's ascending order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SydaFen.Services.Lyrics
{
    /// <summary>Text-only LRC parser/matcher. No HTML parsing, network, visual, or file side effects.</summary>
    public sealed record LrcLine(TimeSpan At, string Text);
    public static class LrcDocument
    {
        /// <summary>
        /// Accepts [m:ss], [mm:ss.f], [mm:ss.ff] or [mmm:ss:fff]; the 100 ms timeout bounds each
        /// match attempt.
        /// </summary>
        private static readonly Regex Stamp = new(@"\[(\d{1,3}):(\d{2})(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));
        private static readonly Regex Offset = new(@"\[offset:([+-]?\d{1,7})\]", RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
        public static IReadOnlyList<LrcLine> Parse(string text)
        {
            if (text.Length > 512_000) throw new ArgumentException("LRC exceeds the size limit");
            var offset = 0;
            var m = Offset.Match(text);
            // Only the first offset tag is used. It is in milliseconds, and a value TryParse
            // rejects leaves offset at 0.
            if (m.Success) int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out offset);
            var raw = new List<LrcLine>();
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                var stamps = Stamp.Matches(line); if (stamps.Count == 0) continue;
                // Lines whose stamps have no text after them are skipped.
                var capturedText = line[(stamps[^1].Index + stamps[^1].Length)..].Trim(); if (capturedText.Length == 0) continue;
                foreach (Match s in stamps)
                {
                    var minutes = int.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture);
                    var seconds = int.Parse(s.Groups[2].Value, CultureInfo.InvariantCulture);
                    // Only this stamp is dropped, so [01:75] is ignored while other stamps on the
                    // line still count.
                    if (seconds > 59) continue;
                    var fractionText = s.Groups[3].Value;
                    // Pads the fraction to milliseconds: "5" becomes 500, "45" becomes 450, "123"
                    // stays 123.
                    var fraction = fractionText.Length == 0 ? 0 : int.Parse(fractionText.PadRight(3, '0'), CultureInfo.InvariantCulture);
                    // Example: [01:02.50] with offset -300 gives 62,000 + 500 - 300 = 62,200 ms;
                    // negative results clamp to zero.
                    raw.Add(new LrcLine(TimeSpan.FromMilliseconds(Math.Max(0, ((minutes * 60.0 + seconds) * 1000 + fraction + offset))), capturedText));
                    if (raw.Count > 10_000) throw new ArgumentException("Too many LRC lines");
                }
            }
            // OrderBy is stable, so merged entries keep their source order, and only the first two
            // distinct texts at a time survive, joined by a newline.
            return raw.OrderBy(l => l.At).GroupBy(l => l.At)
                .Select(g => new LrcLine(g.Key, string.Join("\n", g.Select(l => l.Text).Distinct().Take(2)))).ToArray();
        }
        /// <summary>
        /// Returns the index of the last line at or before position, or -1 when the list is empty
        /// or position precedes it; times 0s, 5s, 10s with position 7s give 1.
        /// </summary>
        public static int FindLine(IReadOnlyList<LrcLine> lines, TimeSpan position)
        {
            var low = 0;
            var high = lines.Count - 1;
            var answer = -1;
            while (low <= high)
            {
                var middle = low + ((high - low) / 2);
                if (lines[middle].At <= position) { answer = middle; low = middle + 1; }
                else high = middle - 1;
            }
            return answer;
        }
    }
}
