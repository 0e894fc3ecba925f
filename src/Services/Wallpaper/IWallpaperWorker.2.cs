/*
 * A wallpaper worker that reports whether it is alive, answers requests asynchronously with
 * cancellation, and is disposed asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper
{
    internal interface IWallpaperWorker : IAsyncDisposable
    {
        bool IsAlive { get; }

        Task<WallpaperReply> SendAsync(WallpaperRequest request, CancellationToken token);
    }
}
