/*
 * Three playback loop modes. RepeatList is first, so it is the default.
 */
namespace SydaFen.Services.Lyrics
{
    public enum PlaybackLoopMode
    {
        RepeatList,
        Shuffle,
        RepeatOne
    }
}
