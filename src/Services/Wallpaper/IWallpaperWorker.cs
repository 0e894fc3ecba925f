/*
 * Asynchronously disposable wallpaper worker that reports whether it is alive and answers each
 * request it is sent with a reply, cancellable by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper;

internal interface IWallpaperWorker : IAsyncDisposable
{
    bool IsAlive { get; }

    Task<WallpaperReply> SendAsync(WallpaperRequest request, CancellationToken token = default);
}
