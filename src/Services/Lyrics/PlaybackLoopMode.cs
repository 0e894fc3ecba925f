/*
 * Playback order modes: repeat the list, shuffle, or repeat one track.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SydaFen.Services.Lyrics;

public enum PlaybackLoopMode
{
    RepeatList,
    Shuffle,
    RepeatOne,
}
