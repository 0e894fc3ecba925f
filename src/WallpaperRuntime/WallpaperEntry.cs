/*
 * Chooses one of the executable's modes from the command line: helper workers, self-checks that
 * report through the exit code, or the normal desktop app. In wallpaper-worker mode, the process
 * first checks that its parent is still the same process and runs the same executable. It then
 * starts a WPF application with a one-second heartbeat that shuts down when the parent exits, and
 * connects as a client to the parent's named pipe. Each request is run on the UI dispatcher
 * against at most one WallpaperWindow, and replies are written back until a Stop request or a
 * Failed reply ends the session.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using SydaFen.Services.Maintenance;
using SydaFen.Services.Wallpaper;

namespace SydaFen.WallpaperRuntime;

internal static class WallpaperEntry
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Modes are tested in order. The worker modes accept extra arguments, while the smoke
        // modes need exactly one argument. Any other input opens the normal app.
        if (args.Length > 0 && args[0] == "--disk-directory-worker")
        {
            DiskDirectoryWorker.Serve(args);
            return;
        }

        if (args.Length == 1 && args[0] == "--disk-scan-ipc-smoke")
        {
            Environment.ExitCode = DiskDirectoryWorker.Smoke();
            return;
        }

        if (args.Length == 2 && args[0] == "--elevated-worker")
        {
            Environment.ExitCode = SydaFen.Services.Elevated.ElevatedActionDispatcher.RunWorker(args[1]);
            return;
        }

        if (args.Length > 0 && args[0] == "--wallpaper-worker")
        {
            RunWorker(args);
            return;
        }

        if (args.Length == 1 && args[0] == "--wallpaper-ipc-smoke")
        {
            Environment.ExitCode = CheckWorkerAsync().GetAwaiter().GetResult();
            return;
        }

        if (args.Length == 1 && args[0] == "--wallpaper-attachment-smoke")
        {
            Environment.ExitCode = DesktopAttachment.CheckOwnedWindows();
            return;
        }

        RunDock();
    }

    /// <summary>
    /// Exit codes: 0 on success, 30 if loading a missing file did not fail with InvalidFile, 32 if
    /// Diagnose did not report a ReadOnly stage with text, and 31 on any exception.
    /// </summary>
    private static async Task<int> CheckWorkerAsync()
    {
        try
        {
            await using var client = new WallpaperWorkerClient();
            var missing = Path.Combine(Path.GetTempPath(), "MomiDesk-missing-" + Guid.NewGuid().ToString("N") + ".mp4");
            var failed = await client.SendAsync(new("Load", missing));
            if (failed.State != WallpaperState.Failed || failed.Error != "InvalidFile")
            {
                return 30;
            }
            // A second client is used because the worker loop ends its session after any Failed
            // reply, such as the one the Load above returns.
            await using var diagnosticClient = new WallpaperWorkerClient();
            var diagnostic = await diagnosticClient.SendAsync(new("Diagnose"));
            return diagnostic.Stage == "ReadOnly" && diagnostic.Diagnostic.Length > 0 ? 0 : 32;
        }
        catch
        {
            return 31;
        }
    }

    /// <summary>
    /// NoInlining keeps App's construction inside this method, so Main does not reference App
    /// directly in the worker and smoke paths.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunDock()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static void RunWorker(string[] args)
    {
        const string momiPrefix = "MomiDeskWallpaper-";
        const string currentPrefix = "SydaFenWallpaper-";
        // Either prefix is accepted. It must be followed by a 32-hex-digit GUID in "N" format, for
        // example "SydaFenWallpaper-" plus 32 hex characters.
        string prefix = args.Length >= 2 && args[1].StartsWith(momiPrefix, StringComparison.Ordinal)
            ? momiPrefix
            : currentPrefix;
        // Exactly four arguments are expected: mode, pipe name, parent pid, and the parent's start
        // time in UTC ticks. Any mismatch exits silently.
        if (args.Length != 4
            || !args[1].StartsWith(prefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(args[1][prefix.Length..], "N", out _)
            || !int.TryParse(args[2], out int parentPid)
            || !long.TryParse(args[3], out long expectedParentStart))
        {
            return;
        }
        Process? parent = null;
        try
        {
            parent = Process.GetProcessById(parentPid);
            // Matching the start time rejects a reused pid that now belongs to a different
            // process.
            if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks != expectedParentStart)
            {
                return;
            }
            using var current = Process.GetCurrentProcess();
            if (parent.SessionId != current.SessionId
                || !string.Equals(parent.MainModule?.FileName, current.MainModule?.FileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // OnExplicitShutdown keeps the app running without any window until the heartbeat, the
            // pipe loop or the exception handler calls Shutdown.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            heartbeat.Tick += (_, _) =>
            {
                // If the parent can no longer be queried, it is treated as gone.
                try { if (parent.HasExited) app.Shutdown(); }
                catch { app.Shutdown(); }
            };
            app.Startup += (_, _) =>
            {
                heartbeat.Start();
                // Serving starts from Startup, so the dispatcher is already running when
                // ServeAsync marshals work onto it.
                _ = ServeAsync(app, args[1]);
            };
            app.DispatcherUnhandledException += (_, e) =>
            {
                // Any unhandled UI exception ends the worker with exit code 21.
                e.Handled = true;
                app.Shutdown(21);
            };
            app.Exit += (_, _) => heartbeat.Stop();
            app.Run();
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            parent?.Dispose();
        }
    }

    private static async Task ServeAsync(Application app, string pipeName)
    {
        WallpaperWindow? window = null;
        Exception? failure = null;
        try
        {
            // The parent owns the pipe server. The Identification level lets the server identify
            // this client but not impersonate it, and connecting gives up after 5 seconds.
            using var listener = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            { await listener.ConnectAsync(cts.Token).ConfigureAwait(false); }
            while (listener.IsConnected)
            {
                // After ConfigureAwait(false) the loop runs off the UI thread, so every access to
                // window goes through the dispatcher.
                var request = await WallpaperProtocol.ReadAsync<WallpaperRequest>(listener, CancellationToken.None).ConfigureAwait(false);
                WallpaperReply reply;
                if (request.Operation == "Diagnose")
                {
                    reply = await app.Dispatcher.InvokeAsync(() =>
                    {
                        var diagnostic = DesktopAttachment.Diagnose();
                        return window is null ? diagnostic : diagnostic with { State = window.Status.State, Reason = window.Status.Reason };
                    });
                }
                else if (request.Operation == "Load")
                {
                    // The outer await gets the load Task from the dispatcher, and the inner await
                    // waits for the load itself to finish.
                    reply = await (await app.Dispatcher.InvokeAsync(() =>
                    {
                        if (window is not null)
                        {
                            // Only one window exists per worker. A second Load fails, and that
                            // failure also ends the loop.
                            return Task.FromResult(new WallpaperReply(WallpaperState.Failed, "AlreadyLoaded", "", "", 0, "", null, null, 0));
                        }
                        window = new WallpaperWindow();
                        return window.LoadAsync(request);
                    })).ConfigureAwait(false);
                }
                else
                {
                    // Other operations are passed to the window. Before any Load, they reply
                    // Stopped.
                    reply = await app.Dispatcher.InvokeAsync(() => window?.Control(request) ?? new WallpaperReply(WallpaperState.Stopped, "", "", "", 0, "", null, null, 0));
                }
                await WallpaperProtocol.WriteAsync(listener, reply, CancellationToken.None).ConfigureAwait(false);
                if (request.Operation == "Stop" || reply.State == WallpaperState.Failed)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        // Cleanup runs on success and on failure. Any exception is rethrown afterwards with its
        // original stack trace.
        await app.Dispatcher.InvokeAsync(() =>
        {
            window?.Close();
            app.Shutdown();
        });
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
