/*
 * Starts the worker as a second instance of the app's own executable and exchanges one request and
 * one reply at a time over a private named pipe. The first Load or Diagnose starts the process,
 * and later requests reuse it. Any failure disposes the pipe, process and job together, so the
 * next Load or Diagnose starts a new one. Each exchange has its own deadline, and disposal waits
 * briefly for the child to exit before killing it.
 */
using System.IO;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper;

/// <summary>Supervised bounded request/response connection to a direct worker process.</summary>
internal sealed class WallpaperWorkerClient : IWallpaperWorker
{
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    private WallpaperJob? _job;

    public bool IsAlive
    {
        get
        {
            var process = _process;
            if (process is null || process.HasExited) return false;
            // Active DCOMP reply/polling stream; a live HWND without this stream cannot be played again.
            return _pipe?.IsConnected == true;
        }
    }

    public async Task<WallpaperReply> SendAsync(WallpaperRequest request, CancellationToken token = default)
    {
        // Linked to the caller's token, so either the caller or the deadline below ends the
        // exchange with OperationCanceledException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Load/Diagnose must complete the slow hidden-child probe; a short poll timeout was orphaning
        // workers that already had a working DCOMP swapchain (right monitor blank). Mute/Status stay fast.
        timeout.CancelAfter(request.Operation is "Load" or "Diagnose"
            ? TimeSpan.FromSeconds(14)
            : TimeSpan.FromSeconds(4));
        try
        {
            if (_process is null)
            {
                // Only Load and Diagnose may start a process; other commands get Stopped when no
                // process exists.
                if (request.Operation is not ("Load" or "Diagnose"))
                    return new WallpaperReply(WallpaperState.Stopped);
                // A random name with a single allowed instance and current-user-only access gives
                // each worker its own pipe.
                var pipeName = "MomiDeskWallpaper-" + Guid.NewGuid().ToString("N");
                _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                var host = Environment.ProcessPath
                    ?? throw new IOException("No app host");
                // Refuses to launch unless running on Windows from an .exe host other than dotnet,
                // because the worker is started from this same executable path.
                if (!OperatingSystem.IsWindows() || !Path.GetExtension(host).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileNameWithoutExtension(host).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                    throw new PlatformNotSupportedException("Use the Windows app host");
                var startInfo = new ProcessStartInfo(host) { UseShellExecute = false, CreateNoWindow = true };
                using var parent = Process.GetCurrentProcess();
                // Passes the worker its pipe name and this process's id and UTC start-time ticks.
                string[] launchArgs = new[]
                {
                    "--wallpaper-worker", pipeName, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    parent.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                };
                foreach (string argument in launchArgs)
                    startInfo.ArgumentList.Add(argument);
                _process = Process.Start(startInfo) ?? throw new IOException("Worker start failed");
                _job = new WallpaperJob(_process.Handle);
                // Waiting for the child to connect counts against the same deadline as the
                // exchange.
                await _pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            }
            // Covers a child reused across request boundaries after TERMINATE.
            if (!IsAlive) throw new IOException("Wallpaper worker exited");
            await WallpaperProtocol.WriteAsync(_pipe!, request, timeout.Token).ConfigureAwait(false);
            return await WallpaperProtocol.ReadAsync<WallpaperReply>(_pipe!, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a timeout, closes the pipe and process before the exception
            // is rethrown, so a broken worker is never kept.
            await DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The pipe is closed first, and then the child gets one second to exit before it is
        // killed. Exit-state and kill errors are ignored, and the job and process are always
        // disposed.
        _pipe?.Dispose();
        _pipe = null;
        var process = _process; _process = null;
        var job = _job; _job = null;
        if (process is null) { job?.Dispose(); return; }
        try
        {
            if (!process.HasExited)
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                try
                {
                    await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        finally { job?.Dispose(); process.Dispose(); }
    }
}
