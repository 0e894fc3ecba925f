/*
 * Plays one looping video as desktop wallpaper on one or more displays: a single MediaPlayer is
 * drawn into one native child window per display, each attached under the desktop parent.
 * LoadAsync checks the file and displays, attaches each surface, starts playback and returns a
 * task that a timer Tick completes once the playback position advances, or with NoProgress after
 * ten seconds. Tick then watches the desktop and display geometry, pauses for user request, low
 * battery, session lock or covering foreground windows, and detects stalls. Fail releases
 * everything and schedules application shutdown with exit code 20 one second later, while failures
 * inside LoadAsync only release.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Drawing = System.Drawing;
using SydaFen.Services.Win32;

namespace SydaFen.WallpaperRuntime;

/// <summary>
/// F1-A: one desktop-child player per unique display. Every window belongs to
/// the same runtime process and therefore the same one-at-a-time singleton.
/// Desktop parent absence never activates a taskbar or an arbitrary standalone
/// desktop fallback.
/// </summary>
internal sealed class WallpaperWindow
{
    /// <summary>
    /// Returned from the window hook for WM_MOUSEACTIVATE so that a click on a wallpaper surface
    /// does not activate it.
    /// </summary>
    private const int WmMouseActivate = 0x0021;
    private const nint MaNoActivate = 3;

    /// <summary>
    /// One player feeds every display's VideoDrawing, so all displays share frame, position, pause
    /// and mute.
    /// </summary>
    private readonly MediaPlayer _video = new();
    private readonly List<DisplayHost> _hosts = [];
    /// <summary>
    /// Tick switches this between 500 ms and 2000 ms through MonitoringInterval depending on
    /// whether a pause reason is active.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly System.Windows.Threading.Dispatcher _dispatcher =
        System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private DesktopAttachment? _desktop;
    /// <summary>
    /// Load fails with NoProgress if no progress is seen by this UTC time.
    /// </summary>
    private DateTime _deadline;
    /// <summary>
    /// Last UTC time the position advanced; more than six seconds without progress while no pause
    /// reason holds fails with PlaybackStalled.
    /// </summary>
    private DateTime _lastProgress;
    /// <summary>
    /// Position in seconds from the previous tick, compared with the current one to detect
    /// progress.
    /// </summary>
    private double _position;
    private bool _userPaused;
    private bool _locked;
    private bool _opened;
    private bool _closed;
    /// <summary>
    /// Set on the first tick that sees progress; until then the status stays Opening and the pause
    /// and stall logic is skipped.
    /// </summary>
    private bool _hasEvidence;
    private bool _startupTrimDone;
    private long _evidenceTick;            // Environment.TickCount64 (readiness)
    private long _lastPauseTrimTick;
    private TaskCompletionSource<WallpaperReply>? _opening;

    internal WallpaperReply Status { get; private set; } =
        new(WallpaperState.Stopped, "", "", "");

    internal WallpaperWindow()
    {
        // Only a stream with a video track and non-zero natural size counts as opened; the drawing
        // rectangle then takes the native frame size so UniformToFill uses the real aspect ratio
        // instead of the 16:9 placeholder.
        _video.MediaOpened += (_, _) =>
        {
            _opened = _video.HasVideo && _video.NaturalVideoWidth > 0 && _video.NaturalVideoHeight > 0;
            if (!_opened) { Fail("NoVideo"); return; }
            Rect frame = new(0, 0, _video.NaturalVideoWidth, _video.NaturalVideoHeight);
            foreach (DisplayHost item in _hosts) item.Drawing.Rect = frame;
        };
        _video.MediaFailed += (_, _) => Fail("DecodeFailed");
        // Loops by seeking to the start; a Paused status leaves it stopped there.
        _video.MediaEnded += (_, _) =>
        {
            if (_closed) return;
            _video.Position = TimeSpan.Zero;
            if (Status.State != WallpaperState.Paused) _video.Play();
        };
        _timer.Tick += Tick;
        // Both static events are removed again in Release, which also stops them from keeping this
        // instance reachable.
        SystemEvents.SessionSwitch += SessionChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
    }

    internal Task<WallpaperReply> LoadAsync(WallpaperRequest request)
    {
        // A closed instance cannot be loaded again; the path must pass the local video check and
        // exist.
        if (_closed || !WallpaperProtocol.IsLocalVideo(request.Path) || !File.Exists(request.Path))
            return Task.FromResult(new WallpaperReply(WallpaperState.Failed, "InvalidFile", "", ""));
        List<(string Key, DisplayScreen Screen)> originalTargets =
            new(request.Displays is { Length: > 0 } displays
                ? displays.Length : 1);
        // Displays takes precedence over Display; with both absent the single key is "", which
        // resolves to the primary screen.
        string[] requestedDisplays = request.Displays is { Length: > 0 }
            ? request.Displays : [request.Display ?? ""];
        foreach (string key in requestedDisplays)
        {
            DisplayScreen? screen = string.IsNullOrEmpty(key)
                ? DisplayScreen.PrimaryScreen
                : DisplayScreen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, key, StringComparison.OrdinalIgnoreCase));
            // Any unresolved key fails the whole load before anything is attached.
            if (screen is null) return Task.FromResult(new WallpaperReply(WallpaperState.Failed, "DisplayLost", "", ""));
            originalTargets.Add((key, screen));
        }

        // Discovery failure returns its reply without touching Status or calling Release, since
        // nothing is attached yet.
        _desktop = DesktopAttachment.Discover(out WallpaperReply discoveryFailure);
        if (_desktop is null) return Task.FromResult(discoveryFailure);
        using IDisposable? dpiScope = _desktop.EnterParentDpiScope();
        // Surfaces are created and attached inside the desktop parent's DPI scope, which ends when
        // the method returns.
        if (dpiScope is null)
            return Task.FromResult(_desktop.Failure);
        foreach ((string key, DisplayScreen screen) in originalTargets)
        {
            NativeVideoSurface surface = new();
            if (surface.Handle == 0)
            {
                surface.Dispose();
                return FailedLoad(new WallpaperReply(WallpaperState.Failed,
                    "AttachFailed", "", "CreateNativeHost", surface.CreationError));
            }
            // The surface is not yet in _hosts, so it is disposed here; Release only disposes
            // surfaces held in _hosts.
            if (!_desktop.Attach(surface.Handle, screen.Bounds))
            {
                surface.Dispose();
                return FailedLoad(_desktop.Failure);
            }
            // 16:9 placeholder until MediaOpened sets the real frame size.
            VideoDrawing drawing = new() { Player = _video, Rect = new Rect(0, 0, 16, 9) };
            Image presentation = new()
            {
                Stretch = Stretch.UniformToFill, ClipToBounds = true, IsHitTestVisible = false,
                Source = new DrawingImage(drawing),
            };
            RenderOptions.SetBitmapScalingMode(presentation, BitmapScalingMode.LowQuality);
            surface.SetContent(presentation, screen.Bounds.Width, screen.Bounds.Height);
            // Hook that answers WM_MOUSEACTIVATE for this surface; Release removes it again.
            surface.RenderSource!.AddHook(WindowMessage);
            DisplayHost host = new(key, screen, surface, drawing, presentation);
            // Added before Show, so every later failure is cleaned up by Release through
            // FailedLoad.
            _hosts.Add(host);
            if (!surface.Show())
                return FailedLoad(new WallpaperReply(WallpaperState.Failed,
                    "AttachFailed", "", "ShowNativeHost"));
            if (!_desktop.IsChildValid(surface.Handle))
                return FailedLoad(new WallpaperReply(WallpaperState.Failed,
                    "AttachFailed", "", "ValidateNativeHost"));
        }
        // Final check that the desktop parent survived attaching all displays.
        if (!_desktop.IsValid)
            return FailedLoad(new WallpaperReply(WallpaperState.Failed,
                "AttachFailed", "", "ValidateNativeHost"));
        // Continuations run asynchronously, so code awaiting the load does not resume inline
        // inside Tick, Fail or Release.
        _opening = new TaskCompletionSource<WallpaperReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        Status = new WallpaperReply(WallpaperState.Opening, "", "", "");
        // Ten seconds for decoder init and buffering while still failing fast
        // for a bad file or missing codec.
        _deadline = DateTime.UtcNow.AddSeconds(10);
        _video.IsMuted = request.Muted;
        _video.Volume = 0.50;
        _video.Open(new Uri(request.Path, UriKind.Absolute));
        _video.Play();
        _timer.Start();
        return _opening.Task;
    }

    /// <summary>
    /// Pause, Resume, Mute and Status fall through to a Tick call, which applies the flags at once
    /// and returns the resulting status.
    /// </summary>
    internal WallpaperReply Control(WallpaperRequest request)
    {
        if (_closed) return new WallpaperReply(WallpaperState.Stopped, "", "", "");
        switch (request.Operation)
        {
            case "Pause": _userPaused = true; break;
            case "Resume": _userPaused = false; break;
            case "Mute": _video.IsMuted = request.Muted; break;
            case "GlassFrame":
            {
                // One capture per media position change and display. Only
                // required bytes cross IPC.
                if (!_hasEvidence || _locked || !_opened || _hosts.Count == 0)
                    return Status;
                try
                {
                    DisplayHost host = FindHost(request.Display);
                    TimeSpan position = _video.Position;
                    double seconds = position.TotalSeconds;
                    // Recaptures only when nothing is cached or the position moved more than 50
                    // ms: cached at 12.00 s, a request at 12.03 s reuses the same bytes and
                    // version, while 12.10 s captures again and increments GlassVersion.
                    if (host.GlassFrame is null ||
                        Math.Abs(seconds - host.GlassPosition) > 0.05)
                    {
                        byte[]? frame =
                            WallpaperVideoFrame.Capture(_video, host.Screen.Bounds.Width, host.Screen.Bounds.Height);
                        // A null capture keeps the previous frame and version.
                        if (frame is not null)
                        {
                            host.GlassFrame = frame;
                            host.GlassPosition = seconds;
                            host.GlassVersion++;
                        }
                    }
                    return new WallpaperReply(
                        Status.State, "", Status.Reason, "", 0, "", null,
                        host.GlassFrame, host.GlassVersion);
                }
                catch (Exception ex) when (
                    ex is InvalidOperationException or ArgumentException
                    or ExternalException or IOException)
                {
                    // Capture errors yield the status without frame data instead of propagating.
                    return new WallpaperReply(
                        Status.State, "", Status.Reason, "");
                }
            }
            case "Stop":
                // Status is set before Release, so the returned reply is Stopped and Release's
                // TrySetResult only completes a load that is still pending.
                Status = new WallpaperReply(WallpaperState.Stopped, "", "", "");
                Release();
                return Status;
            case "Status":
                break;
            default:
                // Unknown operations keep the current state and skip the Tick.
                return new WallpaperReply(Status.State, "UnknownCommand", "", "");
        }
        Tick(this, EventArgs.Empty);
        return Status;
    }

    /// <summary>
    /// Matches the requested key or device name ignoring case, then falls back to the primary
    /// screen's host, then the first host; _hosts must not be empty or the index throws.
    /// </summary>
    private DisplayHost FindHost(string? display)
    {
        if (!string.IsNullOrEmpty(display))
        {
            DisplayHost? match = _hosts.FirstOrDefault(h =>
                string.Equals(h.DisplayKey, display, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(h.Screen.DeviceName, display, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return _hosts.FirstOrDefault(h => h.Screen.Primary) ?? _hosts[0];
    }

    internal static TimeSpan MonitoringInterval(bool paused) =>
        TimeSpan.FromMilliseconds(paused ? 2000 : 500);

    /// <summary>
    /// Order matters: desktop validity and display geometry are checked first, then progress and
    /// readiness, then the pause decision, stall check and memory trims.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (_closed)
            return;
        if (_desktop?.IsValid != true)
        {
            Fail("DesktopLost");
            return;
        }

        // One display-configuration snapshot per timer event: a large monitor
        // matrix must not be re-enumerated once for every wallpaper window.
        DisplayScreen[] currentScreens = DisplayScreen.AllScreens;
        foreach (DisplayHost host in _hosts)
        {
            DisplayScreen? current = currentScreens.FirstOrDefault(s =>
                string.Equals(s.DeviceName, host.Screen.DeviceName, StringComparison.OrdinalIgnoreCase));
            // A removed display or a changed bounds rectangle fails the whole wallpaper rather
            // than re-laying it out.
            if (current is null || current.Bounds != host.Screen.Bounds)
            { Fail("DisplayLost"); return; }
        }
        double now = _video.Position.TotalSeconds;
        bool progressed = WallpaperProtocol.HasProgress(true, _opened, _position, now);
        // Updated on every tick so the next comparison uses this tick's position.
        _position = now;
        if (progressed) _lastProgress = DateTime.UtcNow;

        if (!_hasEvidence)
        {
            // MediaOpened can be raised before initial decoder progress. The
            // manager waits for this state and only then records itself active.
            if (progressed)
            {
                _hasEvidence = true;
                _evidenceTick = Environment.TickCount64;
                Status = BuildStatus(WallpaperState.Playing, "");
            }
            // NoProgress can fire only before evidence, once the deadline set in LoadAsync has
            // passed.
            if (!_hasEvidence && DateTime.UtcNow >= _deadline)
            { Fail("NoProgress"); return; }
        }

        bool lowBattery = IsLowBatteryOnDc();
        // Covering pauses only when the foreground covers every display; an empty host list never
        // counts as covered.
        bool foregroundCovers = _hosts.Count > 0 && _hosts.All(h =>
            DesktopAttachment.ForegroundCovers(h.Screen.Bounds));
        // User pause and low battery share one input; an empty reason means play.
        string reason = WallpaperProtocol.PauseReason(
            _userPaused || lowBattery, _locked, foregroundCovers);
        if (_hasEvidence)
        {
            WallpaperState previous = Status.State;
            // Pause and Play are issued only when crossing between Paused and another state, not
            // on every tick.
            if (reason.Length > 0 && previous != WallpaperState.Paused)
                _video.Pause();
            else if (reason.Length == 0 && previous == WallpaperState.Paused)
            {
                // Resetting the progress time on resume gives the decoder a fresh six-second
                // window before the stall check below.
                _lastProgress = DateTime.UtcNow;
                _video.Play();
            }
            // Example: last progress at 10.0 s and now 16.5 s with no pause reason fails the
            // wallpaper.
            if (reason.Length == 0 && DateTime.UtcNow - _lastProgress > TimeSpan.FromSeconds(6))
            { Fail("PlaybackStalled"); return; }

            WallpaperState current = reason.Length == 0
                ? WallpaperState.Playing : WallpaperState.Paused;
            Status = BuildStatus(current, reason);
            _timer.Interval = MonitoringInterval(reason.Length > 0);
            // The first status after evidence completes the LoadAsync task; later calls are
            // ignored.
            _opening?.TrySetResult(Status);

            // One trim three seconds after playback is confirmed, then at most
            // one every 30 s when playback steps into a pause.
            long tick = Environment.TickCount64;
            // Startup trim with a full collection runs once, at least 3000 ms after evidence; the
            // return skips the pause trim for that tick.
            if (!_startupTrimDone && tick - _evidenceTick >= 3000)
            {
                _startupTrimDone = true;
                TrimWorkingSet(true);
                return;
            }
            // Pause trim runs only on a Playing to Paused step, at most once per 30000 ms, and
            // without forcing a collection.
            if (previous == WallpaperState.Playing && current == WallpaperState.Paused &&
                tick - _lastPauseTrimTick >= 30000)
            {
                _lastPauseTrimTick = tick;
                TrimWorkingSet(false);
            }
        }
    }

    /// <summary>
    /// One display gets a flat reply; with two or more, each display key gets its own reply
    /// carrying the same state and reason.
    /// </summary>
    private WallpaperReply BuildStatus(WallpaperState state, string reason)
    {
        if (_hosts.Count <= 1)
            return new WallpaperReply(state, "", reason, "");
        WallpaperScreenReply[] screens = _hosts.Select(h => new WallpaperScreenReply(
            h.DisplayKey, new WallpaperReply(state, "", reason, ""))).ToArray();
        return new WallpaperReply(state, "", reason, "", 0, "", screens);
    }

    // Dispatcher.BeginInvoke keeps the state transition on the correct UI thread.
    private void SessionChanged(object sender, SessionSwitchEventArgs e) =>
        _dispatcher.BeginInvoke(() =>
        {
            // Lock, logoff and disconnects set the flag, unlock, logon and connects clear it, and
            // any other reason leaves it unchanged.
            _locked = e.Reason switch
            {
                SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or
                    SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLogoff => true,
                SessionSwitchReason.SessionUnlock or SessionSwitchReason.SessionLogon or
                    SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect => false,
                _ => _locked,
            };
            // Pauses immediately on lock; the following Tick records the Paused status.
            if (_locked && _hasEvidence) _video.Pause();
            Tick(this, EventArgs.Empty);
        });

    private void PowerChanged(object sender, PowerModeChangedEventArgs e) =>
        _dispatcher.BeginInvoke(() =>
        {
            // Suspend ends the runtime through Fail; a power status change re-evaluates the
            // battery condition at once.
            if (e.Mode == PowerModes.Suspend) Fail("Suspended");
            else if (e.Mode == PowerModes.StatusChange) Tick(this, EventArgs.Empty);
        });

    private static bool IsLowBatteryOnDc() =>
        DisplayScreen.IsLowBatteryOnDc(0.25f);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSizeEx(
        nint hProcess, nint dwMinimumWorkingSetSize, nint dwMaximumWorkingSetSize, uint flags);

    // Optional optimized full collection, then one parameterless working-set trim.
    private static void TrimWorkingSet(bool includeGc)
    {
        try
        {
            if (includeGc) GC.Collect(2, GCCollectionMode.Optimized, false);
            // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
            // working set.
            SetProcessWorkingSetSizeEx(GetCurrentProcess(), -1, -1, 0);
        }
        catch
        {
            // A trim failure must never affect playback or take ownership.
        }
    }

    private static nint WindowMessage(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
    {
        if (msg == WmMouseActivate) { handled = true; return MaNoActivate; }
        return 0;
    }

    /// <summary>
    /// Unlike Fail, no shutdown is scheduled; the caller receives the failure directly.
    /// </summary>
    private Task<WallpaperReply> FailedLoad(WallpaperReply failure)
    {
        Status = failure;
        Release();
        return Task.FromResult(failure);
    }

    internal void Close() => Release();

    private void Fail(string error) => Fail(new WallpaperReply(WallpaperState.Failed, error, "", ""));

    /// <summary>
    /// Status and the load task get the failure before Release, whose own Stopped result then
    /// becomes a no-op; shutdown with exit code 20 follows on a one-second timer, and does nothing
    /// if there is no current Application.
    /// </summary>
    private void Fail(WallpaperReply failure)
    {
        Status = failure;
        _opening?.TrySetResult(Status);
        Release();
        var exit = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(1) };
        exit.Tick += (_, _) => { exit.Stop(); System.Windows.Application.Current?.Shutdown(20); };
        exit.Start();
    }

    /// <summary>
    /// Runs at most once through _closed; after it, Tick, Control and MediaEnded return early.
    /// </summary>
    private void Release()
    {
        if (_closed)
            return;

        _closed = true;
        _timer.Stop();
        SystemEvents.SessionSwitch -= SessionChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
        _video.Close();
        foreach (DisplayHost host in _hosts)
        {
            host.Surface.RenderSource?.RemoveHook(WindowMessage);
            // Player and image source are detached before the surface is disposed.
            host.Drawing.Player = null; host.Presentation.Source = null;
            host.GlassFrame = null;
            host.Surface.Dispose();
        }
        _hosts.Clear();
        WallpaperVideoFrame.ReleaseCachedBuffers();
        // Completes a still-pending load with Stopped; a load completed earlier is unaffected.
        _opening?.TrySetResult(new WallpaperReply(WallpaperState.Stopped, "", "", ""));
    }

    private sealed class DisplayHost
    {
        internal byte[]? GlassFrame;
        /// <summary>
        /// -1 marks no captured frame yet for this display.
        /// </summary>
        internal double GlassPosition = -1;
        internal long GlassVersion;

        public DisplayHost(string displayKey, DisplayScreen screen, NativeVideoSurface surface,
            VideoDrawing drawing, Image presentation)
        { DisplayKey = displayKey; Screen = screen; Surface = surface; Drawing = drawing; Presentation = presentation; }
        internal string DisplayKey { get; }
        internal DisplayScreen Screen { get; }
        internal NativeVideoSurface Surface { get; }
        internal VideoDrawing Drawing { get; }
        internal Image Presentation { get; }
    }
}
