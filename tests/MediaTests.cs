/*
 * Exercises the lyrics and now-playing logic as pure functions. LRC text becomes timed lines that
 * FindLine searches. MediaTimelinePolicy extrapolates a position and matches songs, and
 * LyricsVisualPolicy sanitises display values. The playlist and history readers turn the player's
 * JSON into track records with normalised cover links. The last test serves three .lrc files from
 * a temporary folder through LyricsSourceStandIn, and OnlineLyricsSource must pick the file with
 * the same title and the nearest length.
 */
using System.IO;
using System.Net.Http;
using SydaFen.Services.Lyrics;
using SydaFen.Stubs;

namespace SydaFen.Tests;

public class MediaTests
{
    [Fact]
    public void LrcParseReadsStampFormatsMergesTranslationsAndAppliesOffset()
    {
        // Traced: the -500 ms offset is added to every stamp, so [0:01] becomes 500 ms and
        // [00:02.5] becomes 2000 ms. The second [00:02.5] line merges into the first as a
        // translation. [00:03:25] reads its third field as hundredths (3250 → 2750) and
        // [00:04.125] as milliseconds (4125 → 3625), each stamp giving "again" its own line. The
        // empty [00:05.00] line and the out-of-range [00:70] stamp yield nothing.
        var lines = LrcDocument.Parse(
            "[ti:Song]\n[offset:-500]\n[0:01]one\n[00:02.5]two\n[00:02.5]二\n[00:03:25][00:04.125]again\n[00:05.00]\n[00:70]bad");

        Assert.Equal(new[] { 500.0, 2000, 2750, 3625 }, lines.Select(l => l.At.TotalMilliseconds));
        Assert.Equal("two\n二", lines[1].Text);
        Assert.Equal("again", lines[3].Text);
        // A -5000 ms offset on a 1 s stamp would go negative; the result is pinned at zero.
        Assert.Equal(0, LrcDocument.Parse("[offset:-5000][00:01]x")[0].At.Ticks);
    }

    [Fact]
    public void FindLineGivesTheLastLineAtOrBeforeThePosition()
    {
        var lines = LrcDocument.Parse("[00:01]a\n[00:03]b\n[00:05]c");

        // -1 means no line has started yet, and the same holds for an empty list. A position
        // exactly on a stamp selects that line, and one far past the end keeps the last line.
        Assert.Equal(-1, LrcDocument.FindLine(lines, TimeSpan.FromSeconds(0.5)));
        Assert.Equal(1, LrcDocument.FindLine(lines, TimeSpan.FromSeconds(3)));
        Assert.Equal(2, LrcDocument.FindLine(lines, TimeSpan.FromMinutes(9)));
        Assert.Equal(-1, LrcDocument.FindLine(Array.Empty<LrcLine>(), TimeSpan.Zero));
    }

    [Fact]
    public void TimelineAdvancesWhilePlayingAndStaysWithinTheDuration()
    {
        var now = new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // While playing, 30 s reported 2 s ago at rate 1.5 gives 30 + 2 × 1.5 = 33 s. When paused,
        // elapsed time is ignored and the position stays at 30 s.
        var playing = MediaTimelinePolicy.Read(TimeSpan.Zero, TimeSpan.FromSeconds(200), TimeSpan.FromSeconds(30),
            now.AddSeconds(-2), true, 1.5, now, TimeSpan.Zero);
        var paused = MediaTimelinePolicy.Read(TimeSpan.Zero, TimeSpan.FromSeconds(200), TimeSpan.FromSeconds(30),
            now.AddSeconds(-2), false, 1, now, TimeSpan.Zero);
        // With a zero reported duration, the last argument (100 s) serves as the length. So 95 s
        // plus 10 s of play is held at 100 s, even with a NaN rate.
        var past = MediaTimelinePolicy.Read(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(95),
            now.AddSeconds(-10), true, double.NaN, now, TimeSpan.FromSeconds(100));

        Assert.Equal((TimeSpan.FromSeconds(33), TimeSpan.FromSeconds(200)), playing);
        Assert.Equal(TimeSpan.FromSeconds(30), paused.Progress);
        Assert.Equal((TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(100)), past);
    }

    [Fact]
    public void SameSongIgnoresCaseAndPunctuationAndAcceptsJoinedArtists()
    {
        // "A / B" matches the artist list joined the same way, and an empty artist places no
        // constraint. A different artist or a different title fails.
        Assert.True(MediaTimelinePolicy.SameSong("Hello, World!", "A / B", "hello world", new[] { "A", "B" }));
        Assert.True(MediaTimelinePolicy.SameSong("Song", "", "song", new[] { "Anyone" }));
        Assert.False(MediaTimelinePolicy.SameSong("Song", "C", "Song", new[] { "A", "B" }));
        Assert.False(MediaTimelinePolicy.SameSong("Song", "A", "Other", new[] { "A" }));
    }

    [Fact]
    public void VisualPolicyClampsAndReplacesNonFiniteValues()
    {
        // 0 is raised to the 0.2 floor and 3 is cut to the 1.2 ceiling. NaN and infinity are not
        // clamped but fall back to 0.95 and 1.
        Assert.Equal(0.2, LyricsVisualPolicy.BackgroundOpacity(0));
        Assert.Equal(0.95, LyricsVisualPolicy.BackgroundOpacity(double.NaN));
        Assert.Equal(1.2, LyricsVisualPolicy.Scale(3));
        Assert.Equal(1, LyricsVisualPolicy.Scale(double.PositiveInfinity));
    }

    private const string PlayingList = """
        {"list":[
          {"id":"b","displayOrder":1,"track":{"name":"Second","artists":[{"name":"B"}],"album":{"name":"Al","picUrl":"http://p1.music.126.net/x.jpg"},"duration":180000}},
          {"id":7,"displayOrder":0,"track":{"name":"First","artists":[{"name":"A"},{"name":"C"}]}},
          {"displayOrder":2,"track":{"artists":[]}},
          "junk"
        ]}
        """;

    [Fact]
    public void PlayingListIsOrderedByDisplayOrderWithIdsAndSizedCovers()
    {
        // Rows are sorted by displayOrder, so First (0) precedes Second (1). The numeric id 7
        // still yields a key, artists join with " / ", the http cover is upgraded and sized to
        // 120, and 180000 ms becomes three minutes. The untitled row and the bare string are
        // dropped, and a non-array list gives an empty result.
        var list = NetEasePlaylistReader.ParsePlayingListJson(PlayingList);

        Assert.Equal(new[] { "First", "Second" }, list.Select(t => t.Title));
        Assert.Equal("netease:7", list[0].Key);
        Assert.Equal("A / C", list[0].Artist);
        Assert.Equal("https://p1.music.126.net/x.jpg?param=120y120", list[1].CoverUrl);
        Assert.Equal(TimeSpan.FromMinutes(3), list[1].Duration);
        Assert.Empty(NetEasePlaylistReader.ParsePlayingListJson("{\"list\":5}"));
    }

    [Fact]
    public void PlayingListFileIsReadAndAMissingOneGivesNothing()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(dir, "playingList");
            File.WriteAllText(path, PlayingList);

            // The file yields the same two tracks as the parse test, and a missing file gives an
            // empty list rather than an exception.
            Assert.Equal(2, NetEasePlaylistReader.TryReadPlayingList(path).Count);
            Assert.Empty(NetEasePlaylistReader.TryReadPlayingList(Path.Combine(dir, "none")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void HistoryTrackJsonGivesTheRecordAndItsStartTime()
    {
        // The name is trimmed, the cover gets the 160 size, and playtime is read as Unix
        // milliseconds. An empty name or unparsable JSON gives null.
        var record = NetEaseWebDbReader.ParseTrackJson(0, "row9",
            """{"name":" Song ","artists":[{"name":"A"}],"album":{"name":"Al","picUrl":"https://p2.music.126.net/y.jpg"},"duration":1000,"playtime":1700000000000}""");

        Assert.NotNull(record);
        Assert.Equal(("row9", "Song", "A", "Al"), (record!.TrackId, record.Title, record.Artist, record.Album));
        Assert.Equal("https://p2.music.126.net/y.jpg?param=160y160", record.CoverUrl);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), record.StartedAtUtc);
        Assert.Null(NetEaseWebDbReader.ParseTrackJson(0, "", "{\"name\":\"\"}"));
        Assert.Null(NetEaseWebDbReader.ParseTrackJson(0, "", "not json"));
    }

    [Fact]
    public void CoverUrlsBecomeHttpsAndOnlyThePlayersCdnGetsASize()
    {
        // Only the player's cover host is switched to https and given the 160 size, and a URL that
        // already has a query keeps it unchanged. Other https hosts pass through as they are, and
        // a file URL becomes empty.
        Assert.Equal("https://p1.music.126.net/a.jpg?param=160y160", NetEaseWebDbReader.NormalizeCoverUrl("http://p1.music.126.net/a.jpg"));
        Assert.Equal("https://p1.music.126.net/a.jpg?x=1", NetEaseWebDbReader.NormalizeCoverUrl("https://p1.music.126.net/a.jpg?x=1"));
        Assert.Equal("https://example.org/a.jpg", NetEaseWebDbReader.NormalizeCoverUrl("https://example.org/a.jpg"));
        Assert.Equal("", NetEaseWebDbReader.NormalizeCoverUrl("file:///c:/a.jpg"));
    }

    [Fact]
    public async Task OnlineSourceGivesTheLrcOfTheSameSongClosestInLength()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "live.lrc"), "[ti:Song]\n[ar:Singer]\n[length:4:00]\n[00:01.00]live");
            File.WriteAllText(Path.Combine(dir, "album.lrc"), "[ti:Song]\n[ar:Singer]\n[length:3:30]\n[00:01.00]album");
            File.WriteAllText(Path.Combine(dir, "remix.lrc"), "[ti:Song Remix]\n[ar:Singer]\n[length:3:30]\n[00:01.00]remix");
            using var standIn = new LyricsSourceStandIn(dir);
            using var http = new HttpClient();
            var source = new OnlineLyricsSource(http, standIn.BaseAddress);

            // For a 211 s track, the album file (3:30 = 210 s, 1 s off) beats the live file (240
            // s, 29 s off), and the remix fails the title match. At 300 s the nearest candidate is
            // 60 s off, and nothing is returned.
            var lrc = await source.FetchLrcAsync("Song", "Singer", TimeSpan.FromSeconds(211));
            var none = await source.FetchLrcAsync("Song", "Singer", TimeSpan.FromSeconds(300));

            Assert.Equal("album", LrcDocument.Parse(lrc!)[0].Text);
            Assert.Null(none);
        }
        finally { Directory.Delete(dir, true); }
    }
}
