/*
 * Plays one looping video as the desktop wallpaper on one display and reports its state through
 * WallpaperReply. LoadAsync attaches a native surface to the desktop, starts playback and returns
 * a task that the first Tick with real position progress completes; Fail or Release may complete
 * it first. A timer-driven Tick then watches the desktop, the display bounds, progress and the
 * reasons to pause, and updates Status. Control serves commands. Any fatal condition goes through
 * Fail, which releases everything and shuts the application down.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace SydaFen.WallpaperRuntime;

internal sealed class WallpaperWindow
{
    private const int WmMouseActivate = 0x0021;
    private const nint MaNoActivate = 3;
    private readonly MediaPlayer _video;
    private readonly VideoDrawing _drawing;
    private readonly System.Windows.Controls.Image _presentation;
    /// <summary>
    /// Cached glass frame, the playback position it was taken at, and a counter that goes up only
    /// when a new frame is stored.
    /// </summary>
    private byte[]? _glassFrame;
    private double _glassPosition = -1;
    private long _glassVersion;
    private readonly DispatcherTimer _timer;
    private DesktopAttachment? _desktop;
    private NativeVideoSurface? _surface;
    private readonly Dispatcher _dispatcher;
    private Forms.Screen? _screen;
    /// <summary>
    /// Time limit for the first sign of progress; after that, _lastProgress drives stall detection.
    /// </summary>
    private DateTime _deadline;
    private DateTime _lastProgress;
    private double _position;
    private bool _userPaused, _locked, _opened, _closed;
    /// <summary>
    /// Set once the position is first seen to move; until then the window counts as still opening.
    /// </summary>
    private bool _hasEvidence;
    /// <summary>
    /// Completed by whichever of Tick, Fail or Release reaches it first; later TrySetResult calls
    /// have no effect.
    /// </summary>
    private TaskCompletionSource<WallpaperReply>? _opening;
    internal WallpaperReply Status { get; private set; }
    internal Task<WallpaperReply> LoadAsync(WallpaperRequest request)
    {
        // _closed is never reset in this class, so a released window refuses every later load.
        if (_closed || !WallpaperProtocol.IsLocalVideo(request.Path) || !File.Exists(request.Path))
            return Task.FromResult(new WallpaperReply(WallpaperState.Failed, "InvalidFile"));
        // An empty display name means the primary screen; otherwise the device name must match
        // exactly.
        _screen = string.IsNullOrEmpty(request.Display)
            ? Forms.Screen.PrimaryScreen
            : Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == request.Display);
        if (_screen is null) return Task.FromResult(new WallpaperReply(WallpaperState.Failed, "DisplayLost"));
        _desktop = DesktopAttachment.Discover(out var failure);
        if (_desktop is null) return Task.FromResult(failure);
        // The DPI scope stays open until the method returns, so surface creation and attachment
        // both happen inside it.
        using var dpiScope = _desktop.EnterParentDpiScope();
        if (dpiScope is null) return Task.FromResult(_desktop.Failure);
        _surface = new NativeVideoSurface();
        if (_surface.Handle == 0)
            return FailedLoad(new WallpaperReply(
                WallpaperState.Failed, "AttachFailed",
                Stage: "CreateNativeHost", NativeError: _surface.CreationError));
        if (!_desktop.Attach(_surface.Handle, _screen.Bounds))
            return FailedLoad(_desktop.Failure);
        _surface.SetContent(_presentation, _screen.Bounds.Width, _screen.Bounds.Height);
        _surface.RenderSource.AddHook(WindowMessage);
        // Continuations run asynchronously so that awaiting code does not run inline inside Tick
        // or Fail on the dispatcher.
        _opening = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Status = new(WallpaperState.Opening);
        _deadline = DateTime.UtcNow.AddSeconds(10);
        _video.IsMuted = request.Muted;
        _video.Volume = .5;
        if (!_surface.Show())
            return FailedLoad(new WallpaperReply(
                WallpaperState.Failed, "AttachFailed", Stage: "ShowNativeHost"));
        if (!_desktop.IsValid)
            return FailedLoad(new WallpaperReply(
                WallpaperState.Failed, "AttachFailed", Stage: "ValidateNativeHost"));
        _video.Open(new(request.Path, UriKind.Absolute));
        _video.Play();
        _timer.Start();
        // Play is issued before any progress is known; Tick decides later whether the video really
        // plays.
        return _opening.Task;
    }
    internal WallpaperReply Control(WallpaperRequest request)
    {
        if (_closed) return new(WallpaperState.Stopped);
        if (request.Operation == "GlassFrame")
        {
            // Before playback is confirmed, while locked or before the media opens, the reply
            // carries no frame at all.
            if (!_hasEvidence || _locked || !_opened) return Status;
            try
            {
                var position = _video.Position.TotalSeconds;
                // A new frame is captured only after the position has moved more than 50 ms.
                // Otherwise the cached frame is sent again with the same version, so the receiver
                // can tell nothing changed.
                if (_glassFrame is null || Math.Abs(position - _glassPosition) > .05)
                {
                    var frame = WallpaperVideoFrame.Capture(
                        _video, _screen?.Bounds.Width ?? 0, _screen?.Bounds.Height ?? 0);
                    // A failed capture keeps the previous frame and version.
                    if (frame is not null) { _glassFrame = frame; _glassPosition = position; _glassVersion++; }
                }
                return Status with { GlassFrame = _glassFrame, GlassFrameVersion = _glassVersion };
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ExternalException or IOException)
            {
                return Status;
            }
        }
        switch (request.Operation)
        {
            // Pause and Resume only set a flag; the next Tick applies it to the player.
            case "Pause": _userPaused = true; break;
            case "Resume": _userPaused = false; break;
            case "Mute": _video.IsMuted = request.Muted; break;
            case "Stop": Status = new(WallpaperState.Stopped); Release(); return Status;
            // Running Tick here makes the returned Status reflect the current checks, not the last
            // timer run.
            case "Status": Tick(this, EventArgs.Empty); break;
            // An unknown command echoes the current state with an error and leaves Status
            // unchanged.
            default: return new(Status.State, Error: "UnknownCommand");
        }
        return Status;
    }
    internal static TimeSpan MonitoringInterval(bool paused) =>
        paused ? TimeSpan.FromSeconds(2) : TimeSpan.FromMilliseconds(500);
    private void Tick(object? sender, EventArgs e)
    {
        if (_closed) return;
        // Comparing with true also treats a missing attachment as lost.
        if (_desktop?.IsValid != true)
        {
            Fail("DesktopLost");
            return;
        }
        var display = Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _screen?.DeviceName);
        // A display that disappeared yields null bounds and fails the same way as a moved or
        // resized one.
        if (display?.Bounds != _screen!.Bounds) { Fail("DisplayLost"); return; }
        var now = _video.Position.TotalSeconds;
        // _opened stands in for the has-video argument, so nothing counts as progress before
        // MediaOpened succeeds.
        var progressed = WallpaperProtocol.HasProgress(true, _opened, _position, now);
        _position = now;
        if (progressed) _lastProgress = DateTime.UtcNow;
        if (!_hasEvidence)
        {
            // The deadline is checked only until playback is confirmed.
            if (progressed) { _hasEvidence = true; Status = new(WallpaperState.Playing); }
            else if (DateTime.UtcNow >= _deadline) { Fail("NoProgress"); return; }
        }
        var reason = WallpaperProtocol.PauseReason(_userPaused, _locked, DesktopAttachment.ForegroundCovers(_screen.Bounds));
        if (_hasEvidence)
        {
            // The player is paused or resumed only when the state changes. Resuming resets
            // _lastProgress so time spent paused does not count toward a stall.
            if (reason.Length > 0 && Status.State != WallpaperState.Paused) _video.Pause();
            else if (reason.Length == 0 && Status.State == WallpaperState.Paused) { _lastProgress = DateTime.UtcNow; _video.Play(); }
            // Six seconds of unpaused playback with no position change ends the window; at the 500
            // ms interval that is about 12 ticks.
            if (reason.Length == 0 && DateTime.UtcNow - _lastProgress > TimeSpan.FromSeconds(6)) { Fail("PlaybackStalled"); return; }
            Status = new(reason.Length > 0 ? WallpaperState.Paused : WallpaperState.Playing, Reason: reason);
            _timer.Interval = MonitoringInterval(reason.Length > 0);
            // The first pass after progress completes LoadAsync with Playing or Paused.
            _opening?.TrySetResult(Status);
        }
    }
    private void SessionChanged(object? sender, SessionSwitchEventArgs e) =>
        _dispatcher.BeginInvoke(() =>
        {
            // Lock-type reasons set _locked, unlock-type reasons clear it, and any other reason
            // keeps the current value. Everything runs on the dispatcher, where the other fields
            // are used.
            _locked = e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLogoff
                ? true : e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect
                    or SessionSwitchReason.RemoteConnect or SessionSwitchReason.SessionLogon ? false : _locked;
            // Pausing here acts at once instead of waiting for the timer; the Tick that follows
            // records the "Session" reason.
            if (_locked && _hasEvidence) _video.Pause();
            Tick(this, EventArgs.Empty);
        });
    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only suspend is handled, and it is treated as fatal.
        if (e.Mode == PowerModes.Suspend)
            _dispatcher.BeginInvoke(() => Fail("Suspended"));
    }
    private static nint WindowMessage(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
    {
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE stops clicks from activating the wallpaper
        // window; all other messages are left unhandled.
        if (msg == WmMouseActivate)
        {
            handled = true;
            return MaNoActivate;
        }
        return 0;
    }
    /// <summary>
    /// Unlike Fail, a load failure returns the reply directly and does not shut the application
    /// down.
    /// </summary>
    private Task<WallpaperReply> FailedLoad(WallpaperReply failure)
    {
        Status = failure;
        Release();
        return Task.FromResult(failure);
    }
    internal void Close() => Release();
    private void Fail(string error) => Fail(new(WallpaperState.Failed, error));
    private void Fail(WallpaperReply failure)
    {
        Status = failure;
        _opening?.TrySetResult(Status);
        Release();
        // One second after the failure is recorded, the application, if one exists, is shut down
        // with exit code 20.
        var exit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        exit.Tick += (_, _) => { exit.Stop(); System.Windows.Application.Current?.Shutdown(20); };
        exit.Start();
    }
    private void Release()
    {
        // Repeated calls do nothing after the first.
        if (_closed) return;
        _closed = true;
        _timer.Stop();
        SystemEvents.SessionSwitch -= SessionChanged;
        SystemEvents.PowerModeChanged -= PowerChanged;
        _surface?.RenderSource?.RemoveHook(WindowMessage);
        _video.Close();
        _drawing.Player = null;
        _presentation.Source = null;
        _glassFrame = null;
        _surface?.Dispose();
        _surface = null;
        // A load still pending resolves to Stopped; Fail sets its failure first, so the failure is
        // what the caller sees.
        _opening?.TrySetResult(new(WallpaperState.Stopped));
    }
    private void MediaOpened(object? sender, EventArgs e)
    {
        // Audio-only media, or a video of unknown size, fails with NoVideo.
        _opened = _video.HasVideo && _video.NaturalVideoWidth > 0 && _video.NaturalVideoHeight > 0;
        if (!_opened) { Fail("NoVideo"); return; }
        _drawing.Rect = new(0, 0, _video.NaturalVideoWidth, _video.NaturalVideoHeight);
    }
    private void MediaFailed(object? sender, ExceptionEventArgs e) => Fail("DecodeFailed");
    private void MediaEnded(object? sender, EventArgs e)
    {
        if (_closed) return;
        // Looping is done by rewinding to zero. A paused player stays paused, and the backward
        // jump still counts as progress.
        _video.Position = TimeSpan.Zero;
        if (Status.State != WallpaperState.Paused) _video.Play();
    }
}
