// STAND-IN (for tests, not part of the program): a local stand-in for the online lyrics source
// (an LRCLIB-style API) that DesktopLyricsService asks when DesktopLyricsSettings.OnlineEnabled is on.
// It serves GET /api/search?track_name=&artist_name= on 127.0.0.1 from the .lrc files of a folder:
// each file's [ti:], [ar:] and [length:] tags give trackName, artistName and duration, its whole text
// is the syncedLyrics. Point DesktopLyricsSettings.OnlineBaseAddress (or the test's client) at BaseAddress.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SydaFen.Stubs;

public sealed class LyricsSourceStandIn : IDisposable
{
    private static readonly Regex Tag = new(@"^\[(ti|ar|length):([^\]]*)\]", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public LyricsSourceStandIn(string folder)
    {
        _folder = folder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != "/api/search")
        {
            context.Response.StatusCode = 404;
            return;
        }
        var track = context.Request.QueryString["track_name"] ?? string.Empty;
        var artist = context.Request.QueryString["artist_name"] ?? string.Empty;
        if (track.Trim().Length == 0)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var found = new List<object>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.lrc"))
        {
            var lrc = File.ReadAllText(file);
            var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Tag.Matches(lrc)) tags[m.Groups[1].Value] = m.Groups[2].Value.Trim();
            var title = tags.GetValueOrDefault("ti", Path.GetFileNameWithoutExtension(file));
            var singer = tags.GetValueOrDefault("ar", string.Empty);
            if (!title.Contains(track.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            if (artist.Trim().Length > 0 && !singer.Contains(artist.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            // Entries carry no plainLyrics, albumName or instrumental fields, unlike LRCLIB search
            // results. The id is only the entry's position in this reply, not a stable record id.
            found.Add(new
            {
                id = found.Count + 1,
                trackName = title,
                artistName = singer,
                duration = ParseLength(tags.GetValueOrDefault("length", string.Empty)),
                syncedLyrics = lrc,
            });
        }

        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(found));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>[length: m:ss] in seconds; 0 when absent.</summary>
    private static double ParseLength(string text)
    {
        var parts = text.Split(':');
        return parts.Length == 2
               && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? m * 60 + s
            : 0;
    }
}
