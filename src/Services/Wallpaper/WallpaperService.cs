/*
 * Runs a video wallpaper through a separate worker process, with one semaphore serializing
 * commands so that only one Load, Stop, Mute, Diagnose, frame capture or optimization swap touches
 * the worker at a time. ExecuteAsync checks a request and, for Load, can substitute a ready
 * optimized copy sized to the largest target display, starts a new worker and stores the
 * normalized reply as Status. Successful loads and mutes save preferences to a JSON file, and
 * RestoreAsync replays them at startup. When only the unoptimized file is available, a background
 * encode runs outside the gate. It then takes the gate again and restarts the worker on the new
 * file, unless a later Load or Stop has changed the load generation. Changes to the set of playing
 * displays increment PresentationVersion and raise PresentationChanged after the gate is released.
 */
using System.IO;
using System.Text.Json;
using SydaFen.WallpaperRuntime;

namespace SydaFen.Services.Wallpaper;

/// <summary>Serializes wallpaper work away from the UI and owns the worker process.</summary>
internal sealed class WallpaperService : IDisposable
{
    /// <summary>
    /// Creates a fresh worker for each Load, for Diagnose when no worker exists, and for the
    /// optimization swap; a caller can inject its own.
    /// </summary>
    private readonly Func<IWallpaperWorker> _factory;
    private readonly string _file;
    private readonly bool _enableMediaOptimization;
    /// <summary>
    /// Single permit shared by ExecuteAsync, CaptureGlassFrameAsync, the optimization swap and
    /// shutdown; _worker and _activeDisplays are changed while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Cancelled by Dispose and linked into every operation token, so waits and worker exchanges
    /// end at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private IWallpaperWorker? _worker;
    /// <summary>
    /// Displays the current worker was loaded for; cleared whenever the worker is closed.
    /// </summary>
    private string[] _activeDisplays = Array.Empty<string>();
    /// <summary>
    /// Incremented by each accepted Load and by Stop; a background optimization remembers it and
    /// drops its swap if it has changed.
    /// </summary>
    private long _loadGeneration;
    private bool _loaded;
    /// <summary>
    /// When zero, a Status request that finds the gate busy returns the cached Status instead of
    /// waiting.
    /// </summary>
    private int _sampling;

    /// <summary>Serialized adaptive media optimization — cancelled by Load/Stop; results ignored stale.</summary>
    private CancellationTokenSource? _optimizeCts;

    internal WallpaperPreferences Preferences { get; private set; } = new();
    internal WallpaperReply Status { get; private set; } = new(WallpaperState.Stopped, "", "", "", 0, "", null, null);
    internal bool IsBusy { get; private set; }
    /// <summary>
    /// Incremented whenever a command changes the set of playing displays or completes a successful
    /// Load, so observers can detect a change they missed.
    /// </summary>
    internal long PresentationVersion { get; private set; }
    /// <summary>True when the current status reports this display as playing or paused.</summary>
    internal bool IsActiveOnDisplay(string display) =>
        Status.Screens is { } screens && screens.Any(s =>
            string.Equals(s.Display, display, StringComparison.OrdinalIgnoreCase) &&
            s.Result.State is WallpaperState.Playing or WallpaperState.Paused);

    /// <summary>
    /// Builds a comparable key from the playing or paused displays: upper-cased, sorted ordinally
    /// and joined with "|". Screens b and A give "A|B". ExecuteAsync compares this key before and
    /// after each command.
    /// </summary>
    private string ActiveDisplays() =>
        string.Join("|", (Status.Screens ?? Array.Empty<WallpaperScreenReply>())
            .Where(s => s.Result.State is WallpaperState.Playing or WallpaperState.Paused)
            .Select(s => s.Display.ToUpperInvariant()).Order(StringComparer.Ordinal));

    internal event Action? PresentationChanged;

    /// <summary>
    /// Stores preferences as wallpaper.json in an app folder under the roaming application-data
    /// directory.
    /// </summary>
    internal WallpaperService() : this(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "MomiDesk", "wallpaper.json"))
    { }

    internal WallpaperService(string settingsFile, Func<IWallpaperWorker>? factory = null, bool enableMediaOptimization = true)
    {
        _file = settingsFile;
        _factory = factory ?? (() => new WallpaperWorkerClient());
        _enableMediaOptimization = enableMediaOptimization;
    }

    /// <summary>
    /// Reads preferences once. It replays a Load only if restore is still on and the saved path is
    /// an existing local video; otherwise it does nothing.
    /// </summary>
    internal async Task RestoreAsync(CancellationToken token = default)
    {
        if (!_loaded) { LoadPreferences(); _loaded = true; }
        var p = Preferences;
        if (!p.RestoreOnStartup || !WallpaperProtocol.IsLocalVideo(p.Path) || !File.Exists(p.Path)) return;
        await ExecuteAsync(new WallpaperRequest("Load", p.Path, p.Display, p.Muted, p.Displays),
            token).ConfigureAwait(false);
    }

    internal async Task<WallpaperReply> ExecuteAsync(WallpaperRequest request, CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        // Tries the gate without waiting first, so a plain Status poll can return the cached
        // snapshot rather than queue behind a slow Load. Other requests, and Status while
        // _sampling is non-zero, then wait normally.
        if (!await _gate.WaitAsync(0, linked.Token).ConfigureAwait(false))
        {
            // Keep the timer using device-bound presenter state; do not serialize diagnostics behind video decode/optimization.
            if (Volatile.Read(in _sampling) == 0 && request.Operation == "Status") return Status;
            await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        IsBusy = true;
        // Captured before the command so the finally block can tell whether the playing displays
        // changed.
        var previousDisplays = ActiveDisplays();
        try
        {
            // The work runs on the thread pool, so file I/O and worker startup do not block the
            // caller's thread.
            return await Task.Run(async () =>
            {
                linked.Token.ThrowIfCancellationRequested();
                if (!_loaded) { _loaded = true; LoadPreferences(); }

                if (request.Operation == "Load")
                {
                    if (!WallpaperProtocol.IsLocalVideo(request.Path) || !File.Exists(request.Path))
                        return Status with { Error = "InvalidFile" };
                    // Without an explicit list, the single Display ("" for the primary screen)
                    // becomes a one-entry list. The list must have 1 to 8 entries, none null, "*"
                    // or longer than 128 characters, and no case-insensitive duplicates.
                    // ["DISPLAY1", "display1"] is rejected, and the current Status is returned
                    // with the error.
                    var displays = request.Displays ?? new[] { request.Display ?? "" };
                    if (displays.Length is < 1 or > 8 ||
                        displays.Any(d => d is null || d.Length > 128 || d == "*") ||
                        displays.Distinct(StringComparer.OrdinalIgnoreCase).Count() != displays.Length)
                        return Status with { Error = "InvalidDisplays" };
                    // Target the largest selected display so one fair video serves the primary and every extended monitor.
                    CancelOptimization();
                    // The generation is taken after any running optimization is cancelled, so that
                    // optimization can no longer match it and swap.
                    var gen = ++_loadGeneration;
                    var playbackPath = request.Path;
                    WallpaperOptimizationProbe? probe = null;
                    if (_enableMediaOptimization)
                    {
                        // A ready optimized copy is used at once; the probe is kept to decide
                        // later whether to build one.
                        var (maxW, maxH) = ResolveMaxDisplayBounds(displays);
                        probe = await WallpaperMediaOptimizer.TryGetReadyOptimizedPathAsync(
                            playbackPath, maxW, maxH, linked.Token).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(probe.ReadyPath))
                            playbackPath = probe.ReadyPath!;
                    }
                    // Each Load disposes the old worker and starts a new process, so switching
                    // videos never reuses a child.
                    await CloseWorkerAsync().ConfigureAwait(false);
                    _worker = _factory();
                    _activeDisplays = displays;
                    // A single non-empty display goes in Display and several go in Displays; a
                    // lone "" sends neither.
                    var loadReq = request with
                    {
                        Path = playbackPath,
                        Display = displays.Length == 1 && displays[0].Length > 0 ? displays[0] : null,
                        Displays = displays.Length > 1 ? displays : null
                    };
                    var reply = await SendToWorkerAsync(loadReq, linked.Token).ConfigureAwait(false);
                    // Require a frame is actually playing — a reply alone (child DCOMP has no WMI path).
                    if (reply.State is not (WallpaperState.Playing or WallpaperState.Paused))
                        reply = reply with { State = WallpaperState.Failed, Error = reply.Error.Length > 0 ? reply.Error : "NoProgress" };
                    // Normalizing against _activeDisplays fills in per-screen entries the worker
                    // did not report.
                    Status = NormalizeStatus(reply, _activeDisplays);
                    if (Status.State is WallpaperState.Playing or WallpaperState.Paused)
                    {
                        // Saves the caller's source path rather than the optimized copy, so a
                        // restore probes the original file again.
                        Preferences = new WallpaperPreferences(request.Path, request.Display, request.Muted, request.Displays);
                        SavePreferences();
                        // Builds a cached copy in the background only when the probe asked for
                        // one, none is ready yet, and the probe gave a cache location.
                        if (probe is not null && probe.NeedsOptimize && probe.ReadyPath is null && probe.CachePath is not null)
                            ScheduleOptimization(gen, request, probe);
                    }
                    else await CloseWorkerAsync().ConfigureAwait(false);
                    return Status;
                }

                if (request.Operation == "Stop")
                {
                    // Stop cancels optimization and advances the generation so no pending swap
                    // restarts playback. It also turns off restore-on-startup, and the Stop itself
                    // is still forwarded to the worker below.
                    CancelOptimization();
                    _loadGeneration++;
                    Preferences = Preferences with { RestoreOnStartup = false };
                    SavePreferences();
                }
                if (_worker is null && request.Operation == "Diagnose")
                {
                    // Diagnose on a disconnected service must spawn+query the child, not trust the last
                    // in-child Status — settings needs a real worker probe to show path/media/effective state.
                    _worker = _factory();
                    // A single "" entry makes NormalizeStatus describe the primary screen for this
                    // probe.
                    _activeDisplays = new[] { "" };
                }
                // Any other command with no worker reports Stopped without starting a process.
                if (_worker is null)
                    return Status = new WallpaperReply(WallpaperState.Stopped);
                var result = await SendToWorkerAsync(request, linked.Token).ConfigureAwait(false);
                Status = NormalizeStatus(result, _activeDisplays);
                // Mute is saved only when the worker accepted it without error and the video is
                // still playing or paused.
                if (request.Operation == "Mute" && Status.Error.Length == 0
                    && Status.State is WallpaperState.Playing or WallpaperState.Paused)
                {
                    Preferences = Preferences with { Muted = request.Muted };
                    SavePreferences();
                }
                // A worker that reports Stopped or Failed is closed, so the next Load starts a
                // fresh process.
                if (Status.State is WallpaperState.Stopped or WallpaperState.Failed)
                {
                    CancelOptimization();
                    await CloseWorkerAsync().ConfigureAwait(false);
                }
                return Status;
            }, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            CancelOptimization();
            await CloseWorkerAsync().ConfigureAwait(false);
            // Cancellation through the caller's own token gives Cancelled; service disposal or a
            // worker exchange that hits its deadline gives Timeout.
            Status = new WallpaperReply(WallpaperState.Failed, token.IsCancellationRequested ? "Cancelled" : "Timeout");
            return Status;
        }
        catch (Exception exception)
        {
            // Worker death does not close the UI; the next command gets a fresh process.
            App.Log("(wallpaper) child operation failed: " + exception.GetType().Name);
            CancelOptimization();
            await CloseWorkerAsync().ConfigureAwait(false);
            return Status = new WallpaperReply(WallpaperState.Failed, "WorkerFailed");
        }
        finally
        {
            // A successful Load always counts as a change, even on the same displays, because the
            // picture itself changed.
            var displaysChanged = previousDisplays != ActiveDisplays();
            if (!displaysChanged && request.Operation == "Load" &&
                Status.State is WallpaperState.Playing or WallpaperState.Paused)
                displaysChanged = true;
            bool notifyPresentation = displaysChanged;
            if (displaysChanged) PresentationVersion++;
            IsBusy = false;
            // The event fires only after the gate is released, so a handler that issues another
            // command is not queued behind this one.
            _gate.Release();
            if (notifyPresentation) PresentationChanged?.Invoke();
        }
    }

    /// <summary>Bounded worker exchange; read-only Status returns cached state when busy and never respawns.</summary>
    private async Task<WallpaperReply> SendToWorkerAsync(WallpaperRequest request, CancellationToken token)
    {
        // A dead worker fails fast with WorkerExited, except for Load and Diagnose, which pass
        // through so the client can start a new process. Cancellation is rethrown for ExecuteAsync
        // to map to Cancelled or Timeout; any other failure becomes a WorkerFailed reply.
        var worker = _worker;
        if (worker is null) return new WallpaperReply(WallpaperState.Stopped);
        try
        {
            if (!worker.IsAlive && request.Operation != "Load" && request.Operation != "Diagnose")
                return new WallpaperReply(WallpaperState.Failed, "WorkerExited");
            return await worker.SendAsync(request, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            App.Log("(wallpaper) screen worker failed: " + exception.GetType().Name);
            return new WallpaperReply(WallpaperState.Failed, "WorkerFailed");
        }
    }

    /// <summary>
    /// Returns the reply unchanged when there are no displays, when it is Stopped, or when it
    /// already has one screen entry per display. Otherwise each display gets a copy of the overall
    /// reply, so Playing for ["A","B"] with no screens becomes two Playing entries.
    /// </summary>
    private static WallpaperReply NormalizeStatus(WallpaperReply reply, string[] displays)
    {
        if (displays.Length == 0 || reply.State == WallpaperState.Stopped) return reply;
        if (reply.Screens is { Length: > 0 } screens && screens.Length == displays.Length) return reply;

        // Child DCOMP does not always expose per-window WMI status; host snapshot keeps the popover truthful.
        return reply with
        {
            Screens = displays.Select(d => new WallpaperScreenReply(d, reply)).ToArray()
        };
    }

    /// <summary>
    /// Takes the largest width and the largest height separately across matched screens, with ""
    /// meaning the primary. 2560x1440 plus 1600x1600 gives 2560x1600. Unknown names are skipped,
    /// and if nothing matches or the screen query throws, 1920x1080 is used.
    /// </summary>
    private static (int Width, int Height) ResolveMaxDisplayBounds(string[] displays)
    {
        try
        {
            var screens = SydaFen.Services.Win32.DisplayScreen.AllScreens;
            var maxW = 0;
            var maxH = 0;
            foreach (var d in displays)
            {
                var screen = string.IsNullOrEmpty(d)
                    ? SydaFen.Services.Win32.DisplayScreen.PrimaryScreen
                    : screens.FirstOrDefault(s => string.Equals(s.DeviceName, d, StringComparison.OrdinalIgnoreCase));
                if (screen is null) continue;
                maxW = Math.Max(maxW, screen.Bounds.Width);
                maxH = Math.Max(maxH, screen.Bounds.Height);
            }
            if (maxW > 0 && maxH > 0) return (maxW, maxH);
        }
        catch
        {
        }
        return (1920, 1080);
    }

    private void ScheduleOptimization(long generation, WallpaperRequest originalRequest, WallpaperOptimizationProbe probe)
    {
        // Linked to _lifetime so Dispose stops the encode; stored so that the next Load, Stop or
        // failure can cancel it.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _optimizeCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                var optimizedPath = await WallpaperMediaOptimizer.OptimizeToCacheAsync(
                    originalRequest.Path,
                    probe.CachePath,
                    probe.TargetWidth,
                    probe.TargetHeight,
                    probe.TargetFps,
                    cts.Token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(optimizedPath) || cts.IsCancellationRequested || _lifetime.IsCancellationRequested) return;

                // The encode runs without the gate, which is taken only for the swap. Every
                // condition is checked again after it is acquired, because a Load or Stop may have
                // run in the meantime.
                await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                try
                {
                    if (cts.IsCancellationRequested || _loadGeneration != generation) return;
                    if (_worker is not { IsAlive: true }) return;
                    // The user pause, mute setting and displays are captured before the restart so
                    // the new process shows the same presentation.
                    var wasUserPaused = Status.State == WallpaperState.Paused && Status.Reason == "User";
                    var muted = Preferences.Muted;
                    var displays = _activeDisplays;
                    if (displays.Length == 0) return;

                    // Replaces the process as Load does; Preferences are left alone, so the saved
                    // path remains the source file.
                    await CloseWorkerAsync().ConfigureAwait(false);
                    _worker = _factory();
                    _activeDisplays = displays;
                    var swapReq = new WallpaperRequest(
                        "Load", optimizedPath,
                        displays.Length == 1 && displays[0].Length > 0 ? displays[0] : null,
                        muted,
                        displays.Length > 1 ? displays : null);
                    var reply = await SendToWorkerAsync(swapReq, _lifetime.Token).ConfigureAwait(false);
                    if (reply.State is WallpaperState.Playing or WallpaperState.Paused)
                    {
                        // A user pause is reapplied by sending Pause to the new worker, and that
                        // reply becomes Status.
                        if (wasUserPaused)
                            reply = await SendToWorkerAsync(new WallpaperRequest("Pause", null, null, true, null),
                                    _lifetime.Token)
                                .ConfigureAwait(false);
                        Status = NormalizeStatus(reply, _activeDisplays);
                    }
                    else
                    {
                        // If the optimized copy will not play, the worker is closed and Status
                        // reports Failed.
                        await CloseWorkerAsync().ConfigureAwait(false);
                        Status = NormalizeStatus(reply with { State = WallpaperState.Failed }, _activeDisplays);
                    }
                }
                finally { _gate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                App.Log("(wallpaper) optimization swap skipped: " + ex.GetType().Name);
            }
        }, cts.Token);
    }

    private void CancelOptimization()
    {
        // Exchange detaches the source atomically, so it is cancelled and disposed at most once
        // even when Load, Stop and failure paths race.
        var cts = Interlocked.Exchange(ref _optimizeCts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch { }
        cts.Dispose();
    }

    /// <summary>Snapshot active video for glass blur (worker frame grab — limited Windows APIs in UI process).</summary>
    internal async Task<WallpaperReply> CaptureGlassFrameAsync(string display, bool primary,
        CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        // Never waits: while any command holds the gate, the capture returns Stopped rather than
        // delay the caller.
        if (!await _gate.WaitAsync(0, linked.Token).ConfigureAwait(false))
            return new WallpaperReply(WallpaperState.Stopped);
        try
        {
            return await Task.Run(async () =>
            {
                linked.Token.ThrowIfCancellationRequested();
                // Only a live worker showing a playing or paused video can supply a frame;
                // otherwise the reply is SourceUnavailable with NoWallpaper.
                if (_worker is not { IsAlive: true } ||
                    Status.State is not (WallpaperState.Playing or WallpaperState.Paused))
                    return new WallpaperReply(WallpaperState.SourceUnavailable, "NoWallpaper");
                return await SendToWorkerAsync(
                    new WallpaperRequest("GlassFrame", null, display, primary, null), linked.Token)
                    .ConfigureAwait(false);
            }, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        finally { _gate.Release(); }
    }

    private async Task CloseWorkerAsync()
    {
        // The fields are cleared before disposal, so the service reads as having no worker even if
        // disposal throws; that error is logged and swallowed.
        var worker = _worker;
        _worker = null;
        _activeDisplays = Array.Empty<string>();
        if (worker is null) return;
        try { await worker.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) { App.Log("(wallpaper) close: " + exception.GetType().Name); }
    }

    private void LoadPreferences()
    {
        try
        {
            // Files over 64 KiB are ignored. A JSON null gives defaults, and read, access or parse
            // errors keep the current Preferences.
            if (File.Exists(_file) && new FileInfo(_file).Length <= 64 * 1024)
                Preferences = JsonSerializer.Deserialize<WallpaperPreferences>(File.ReadAllText(_file)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private void SavePreferences()
    {
        // Writes to a sibling temp file and moves it over the target, so the existing file is
        // replaced only by a complete write. The temp file is removed if the move did not happen.
        string temp = _file + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(Preferences));
            File.Move(temp, _file, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            App.Log("(wallpaper) preferences not saved: " + exception.GetType().Name);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        CancelOptimization();
        // Cancelling _lifetime ends in-flight and waiting operations through their linked tokens.
        _lifetime.Cancel();
        // Dispose may run while an operation holds the gate; close the worker once it is released without blocking.
        _ = CloseAfterExitAsync();
    }

    private async Task CloseAfterExitAsync()
    {
        // Waits without a token because _lifetime is already cancelled; the worker is closed only
        // after the current holder releases the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await CloseWorkerAsync().ConfigureAwait(false); }
        catch (Exception exception) { App.Log("(wallpaper) shutdown: " + exception.GetType().Name); }
        finally { _gate.Release(); }
    }
}
