/*
 * Captures the screen area behind registered UI panels through the Windows Magnification API and
 * keeps a downsampled BGRA snapshot per panel key for callers to fetch. Callers register a panel's
 * physical-pixel rectangle. A dedicated STA worker keeps one hidden host window and magnifier
 * child per target and points the magnifier at the padded capture bounds. The pixels arrive in a
 * scaling callback that filters black frames, shrinks them, fingerprints them and stores only
 * changed frames in a concurrent map. Window events, session unlocks, display changes and target
 * updates arm a short burst of fast recapture; otherwise the worker falls back to slow idle
 * passes, and changed keys are batched into FramesUpdated on the UI dispatcher. No capture happens
 * until Initialize has started the worker, and Shutdown stops it and releases any blocked
 * synchronous callers.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using SydaFen.Services.Win32;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace SydaFen.Services.Appearance;

/// <summary>
/// Panel-only live backdrop capture using a ScreenToGif-style Magnification pipeline:
///  - Persistent offscreen Magnification host per registered panel target
///  - Event-driven burst recapture on window show/hide/foreground/move/desktop switch, with idle cadence otherwise
///  - Upload-time delta detection (FNV-1a sampled fingerprint) so identical frames
///    are not published again.
/// </summary>
internal static class LiveBackdropCaptureService
{
    /// <summary>
    /// Margin in physical pixels added on every side of a panel before clamping to its monitor, so
    /// the captured image extends past the panel edges; see ComputeCaptureBounds.
    /// </summary>
    private const int PadPx = 24;
    /// <summary>
    /// The callback halves a frame until its longer side is at most this: 1200x300 becomes 600x150,
    /// then 300x75, and stops there.
    /// </summary>
    private const int MaxCaptureDim = 512; // cap WPF backdrop texture size
    /// <summary>
    /// Upper bound on handles passed to MagSetWindowFilterList; SetExcludedWindows keeps one fewer,
    /// and ApplyExcludeFilter stops filling at this count.
    /// </summary>
    private const int MaxFilterHwnds = 25;

    /// <summary>
    /// Worker wait timeouts: inside a burst it wakes every 220 ms when any target is high priority,
    /// else every 300 ms; outside a burst every 2500 ms with targets, or 30000 ms with none or
    /// while the session is locked. Each burst arm lasts BurstDurationMs.
    /// </summary>
    private const int HighPriorityCadenceMs = 220;
    private const int StandardCadenceMs = 300;
    private const uint IdleReconcileMs = 2500;
    private const uint IdleSleepMs = 30000;
    private const int BurstDurationMs = 1300;

    /// <summary>
    /// The only source pixel formats the callback accepts; IsSupportedMagFormat compares the frame
    /// header against these four, and any other format is skipped.
    /// </summary>
    private static readonly Guid Format32bppRGBA = new("f5c7ad2d-6a8d-43dd-a7a8-a29935261ae9");
    private static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    private static readonly Guid Format32bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    private static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");

    /// <summary>
    /// True only between the worker's successful MagInitialize and the end of its loop;
    /// CaptureNowSync refuses to queue requests while it is false.
    /// </summary>
    internal static bool IsWorkerReady => _workerReady;

    /// <summary>
    /// Magnification entry points, called only from the worker thread, which both initializes and
    /// uninitializes the library.
    /// </summary>
    [DllImport("magnification.dll")]
    private static extern bool MagInitialize();

    [DllImport("magnification.dll")]
    private static extern bool MagUninitialize();

    [DllImport("magnification.dll")]
    private static extern bool MagSetWindowSource(IntPtr hwnd, RECT rect);

    [DllImport("magnification.dll")]
    private static extern bool MagSetWindowFilterList(IntPtr hwnd, int dwFilterMode, int count, IntPtr[] pHWND);

    [DllImport("magnification.dll")]
    private static extern bool MagSetImageScalingCallback(IntPtr hwnd, MagImageScalingCallback cb);

    /// <summary>
    /// Used by the worker to create each target's hidden host popup and its magnifier child.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(
        uint exStyle,
        string lpClassName,
        string lpWindowName,
        uint style,
        int x,
        int y,
        int nWidth,
        int nHeight,
        IntPtr hWndParent,
        IntPtr hMenu,
        IntPtr hInstance,
        IntPtr lpParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

    private const uint WS_POPUP = 0x80000000;
    private const uint WS_CHILD = 0x40000000;
    private const uint WS_VISIBLE = 0x10000000;
    private const uint WS_EX_LAYERED = 0x00080000;
    private const uint WS_EX_TOOLWINDOW = 0x00000080;
    private const uint WS_EX_TRANSPARENT = 0x00000020;
    private const uint WS_EX_NOACTIVATE = 0x08000000;
    private const uint LWA_ALPHA = 0x00000002;
    private const int SW_SHOWNA = 8;   // must not be SW_SHOW

    // Used for SetWindowPos calls
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_NOSENDCHANGING = 0x0400;

    /// <summary>
    /// Lets the worker sleep on the wake event while still waking for queued window messages, which
    /// the windows this thread owns need pumped.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint MsgWaitForMultipleObjectsEx(
        uint nCount,
        IntPtr[] pHandles,
        uint dwMilliseconds,
        uint dwWakeMask,
        uint dwFlags);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool PeekMessage(
        out MSG lpMsg,
        IntPtr hWnd,
        uint wMsgFilterMin,
        uint wMsgFilterMax,
        uint wRemoveMsg);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    /// <summary>
    /// A wait result of WAIT_OBJECT_0 means the wake event was set, and WAIT_OBJECT_0 + 1 means
    /// input matching QS_ALLINPUT is queued.
    /// </summary>
    private const uint QS_ALLINPUT = 0x04FF;
    private const uint PM_REMOVE = 0x0001;
    private const uint WAIT_OBJECT_0 = 0x00000000;

    /// <summary>
    /// Lock for Targets, PendingNotifyKeys and SyncRequests; each SyncCaptureRequest is also used
    /// as its own monitor for Wait and PulseAll.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Registered panels by caller key, written from UI-side calls and copied into a snapshot by
    /// the worker at the start of each pass.
    /// </summary>
    private static readonly Dictionary<string, TargetSpec> Targets = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest accepted frame per key; concurrent because the worker callback writes it while UI
    /// callers read it without taking Gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LivePanelCapture> Captures = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys whose stored frame changed since the last FramesUpdated dispatch; a key that changes
    /// several times is reported once.
    /// </summary>
    private static readonly HashSet<string> PendingNotifyKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// FIFO of blocked CaptureNowSync calls; the worker drains it before each regular pass.
    /// </summary>
    private static readonly Queue<SyncCaptureRequest> SyncRequests = new();

    private static WpfApplication? _app;
    private static System.Windows.Threading.Dispatcher? _uiDispatcher;
    private static Thread? _workerThread;
    private static AutoResetEvent? _wakeEvent;
    private static volatile bool _initialized;
    private static volatile bool _workerReady;
    /// <summary>
    /// Set by Shutdown and checked between worker steps, so the loop exits at its next wake.
    /// </summary>
    private static volatile bool _stopRequested;

    /// <summary>
    /// Replaced as a whole array by SetExcludedWindows; readers copy the reference once, so they
    /// never see a partly built list.
    /// </summary>
    private static nint[] _excludedHwnds = Array.Empty<nint>();
    /// <summary>
    /// While true, capture and burst requests are ignored, and the worker skips capturing and drops
    /// its scratch buffers.
    /// </summary>
    private static volatile bool _sessionLocked;
    /// <summary>
    /// Holds 1 while a FramesUpdated dispatch is posted but not yet run, so a run of changes queues
    /// only one dispatcher item.
    /// </summary>
    private static int _notifyQueued;

    // Burst window armed by WinEvents and RequestImmediateCapture callers. During a
    // burst the worker drives capture at the high-priority / standard cadence; outside
    // the burst it falls back to the idle cadences.
    private static long _burstUntilTick;

    /// <summary>
    /// Hook handles kept so UninstallWinEventHooks can release each one; zero means not installed.
    /// </summary>
    private static IntPtr _winEventHookForeground;
    private static IntPtr _winEventHookMoveSize;
    private static IntPtr _winEventHookMinStart;
    private static IntPtr _winEventHookMinEnd;
    private static IntPtr _winEventHookDesktopSwitch;
    private static IntPtr _winEventHookObjectShowHide;
    private static IntPtr _winEventHookObjectCloak;
    /// <summary>
    /// Holds the hook callback delegate for as long as the hooks exist, because native code keeps
    /// only a function pointer and the delegate must stay reachable.
    /// </summary>
    private static NativeMethods.WinEventDelegate? _winEventProc;

    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
    private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    private const uint EVENT_SYSTEM_DESKTOPSWITCH = 0x0020;
    private const uint EVENT_OBJECT_DESTROY = 0x8001;
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint EVENT_OBJECT_HIDE = 0x8003;
    private const uint EVENT_OBJECT_CLOAKED = 0x8017;
    private const uint EVENT_OBJECT_UNCLOAKED = 0x8018;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;

    /// <summary>
    /// Debounce timer on the UI dispatcher for the delayed re-capture after window animations
    /// settle.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _followUpCaptureTimer;

    // State shared with the Magnification callback for the capture currently in flight.
    private static string? _activeCaptureKey;
    /// <summary>
    /// CaptureTargetOnWorker sets these before each MagSetWindowSource call and reads them back
    /// after it; _activeConsecutiveBlack and _activeCallbackUpdated carry the callback's results
    /// out to the caller.
    /// </summary>
    private static Rect _activeCaptureBounds;
    private static ulong _activePrevFingerprint;
    private static bool _activeHasPrevFingerprint;
    private static bool _activePrevHasContent;
    private static int _activeConsecutiveBlack;
    private static bool _activeCallbackUpdated;

    // Reusable buffers to reduce GC pressure and large allocations on the worker thread.
    // These are safe because the worker thread is single-threaded, captures are done serially
    // per target, and frames are copied before they are published.
    private static byte[]? _magScratch;
    /// <summary>
    /// Receives the first halving step's output; any further halving allocates a fresh array.
    /// </summary>
    private static byte[]? _magDownsampleScratch;

    /// <summary>
    /// Raised on the UI dispatcher at Background priority with the batched keys whose stored frame
    /// was replaced; see QueueNotify.
    /// </summary>
    internal static event Action<IReadOnlyCollection<string>>? FramesUpdated;

    /// <summary>
    /// Starts the STA worker, then installs WinEvent hooks and system event handlers; a second call
    /// while initialized does nothing.
    /// </summary>
    internal static void Initialize(WpfApplication app)
    {
        if (_initialized)
            return;

        _app = app;
        _uiDispatcher = app.Dispatcher;
        _stopRequested = false;
        _sessionLocked = false;
        _initialized = true;

        // The wake event is created before the thread starts, because WorkerLoop dereferences it
        // right after MagInitialize succeeds.
        _wakeEvent = new AutoResetEvent(false);
        _workerThread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "FenriNor.LiveBackdrop"
        };
        // STA with its own message pump through PumpMessages; the magnifier windows are created,
        // pumped and destroyed on this thread only.
        _workerThread.SetApartmentState(ApartmentState.STA);
        _workerThread.Start();

        // Hooks go in after _initialized is true, because their callbacks call
        // RequestImmediateCapture, which returns early otherwise.
        InstallWinEventHooks();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    internal static void Shutdown()
    {
        if (!_initialized)
            return;

        // The flags flip first so hook callbacks, session events and capture calls that race with
        // shutdown return early.
        _initialized = false;
        _workerReady = false;
        _stopRequested = true;

        UninstallWinEventHooks();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

        _followUpCaptureTimer?.Stop();
        _followUpCaptureTimer = null;

        try
        {
            // Wakes the worker from its wait so it sees _stopRequested; Join then waits up to 500
            // ms for the loop to leave and destroy its windows.
            _wakeEvent?.Set();
        }
        catch
        {
        }

        try
        {
            _workerThread?.Join(500);
        }
        catch
        {
        }

        _wakeEvent?.Dispose();
        _wakeEvent = null;
        _workerThread = null;
        _app = null;
        _uiDispatcher = null;

        // Releases any CaptureNowSync callers still waiting; they then answer from Captures, which
        // is emptied just after.
        lock (Gate)
        {
            Targets.Clear();
            PendingNotifyKeys.Clear();
            while (SyncRequests.Count > 0)
            {
                var c = SyncRequests.Dequeue();
                lock (c)
                {
                    c.Completed = true;
                    Monitor.PulseAll(c);
                }
            }
        }

        Captures.Clear();
        _excludedHwnds = Array.Empty<nint>();
    }

    /// <summary>
    /// Synchronous capture trigger from the UI thread. Waits (bounded by the timeout) until
    /// the worker has serviced the capture request for this target.
    /// </summary>
    internal static bool CaptureNowSync(
        string key,
        Rect elementPhysRect,
        bool highPriority,
        int timeoutMs = 80)
    {
        // Returns false at once when the worker cannot serve a request. Registering first lets a
        // newly shown or moved panel create or refresh its spec before the request is queued.
        if (!_initialized || !_workerReady || _stopRequested || _sessionLocked || string.IsNullOrEmpty(key))
            return false;

        RegisterOrUpdateTarget(key, elementPhysRect, highPriority);

        var request = new SyncCaptureRequest(key);
        lock (Gate)
        {
            // Re-checked under Gate because Shutdown may have run, or registration may have been
            // rejected (for example a rect under 4x4); the result then only says whether an older
            // frame exists.
            if (!_workerReady || _stopRequested || !Targets.ContainsKey(key))
                return Captures.ContainsKey(key);

            SyncRequests.Enqueue(request);
        }

        try
        {
            _wakeEvent?.Set();
        }
        catch
        {
        }

        // Waits at most the timeout clamped to 10..200 ms: the default 80 stays 80, and 1000
        // becomes 200. Completed is read under the same lock the worker pulses, so a completion
        // that lands before the wait is not missed.
        lock (request)
        {
            if (!request.Completed)
                Monitor.Wait(request, Math.Clamp(timeoutMs, 10, 200));
        }

        // True means some frame exists for the key. It may be one published before this call, if
        // the wait timed out or the new frame matched the old fingerprint.
        return Captures.ContainsKey(key);
    }

    internal static void RegisterOrUpdateTarget(
        string key,
        Rect elementPhysRect,
        bool highPriority)
    {
        // Rejects empty keys and non-finite or tiny sizes; a rejected call leaves any earlier spec
        // for the key in place.
        if (string.IsNullOrEmpty(key) ||
            !double.IsFinite(elementPhysRect.Width) ||
            !double.IsFinite(elementPhysRect.Height) ||
            elementPhysRect.Width < 4 ||
            elementPhysRect.Height < 4)
        {
            return;
        }

        // Clamps to the monitor that contains the panel's centre, so a panel spanning two monitors
        // is captured only on that one.
        var ds = SydaFen.Services.Win32.DisplayScreen.FromPoint(
            new System.Drawing.Point(
                (int)Math.Round(elementPhysRect.X + elementPhysRect.Width * 0.5),
                (int)Math.Round(elementPhysRect.Y + elementPhysRect.Height * 0.5)));
        var monitorBounds = new Rect(ds.Bounds.X, ds.Bounds.Y, ds.Bounds.Width, ds.Bounds.Height);
        var captureBounds = ComputeCaptureBounds(elementPhysRect, monitorBounds);
        if (captureBounds.Width < 4 || captureBounds.Height < 4)
            return;

        bool changed = false;
        lock (Gate)
        {
            // The spec is replaced only when a bound moves by at least one pixel or the priority
            // flips, so sub-pixel layout jitter does not arm a burst on every call.
            if (!Targets.TryGetValue(key, out var existing) ||
                Math.Abs(existing.CaptureBoundsPhys.X - captureBounds.X) >= 1.0 ||
                Math.Abs(existing.CaptureBoundsPhys.Y - captureBounds.Y) >= 1.0 ||
                Math.Abs(existing.CaptureBoundsPhys.Width - captureBounds.Width) >= 1.0 ||
                Math.Abs(existing.CaptureBoundsPhys.Height - captureBounds.Height) >= 1.0 ||
                existing.HighPriority != highPriority)
            {
                Targets[key] = new TargetSpec(key, captureBounds, highPriority);
                changed = true;
            }
        }

        // The burst wakes the worker, whose next pass snapshots the new bounds.
        if (changed && _initialized)
            RequestImmediateCapture();
    }

    /// <summary>
    /// The cached frame is dropped at once; the worker notices the missing key on its next pass and
    /// destroys that target's windows.
    /// </summary>
    internal static void RemoveTarget(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;

        lock (Gate)
            Targets.Remove(key);

        Captures.TryRemove(key, out _);
    }

    /// <summary>
    /// Keeps at most MaxFilterHwnds - 1 (24) distinct non-zero handles, in input order; a null or
    /// empty array clears the list. The change takes effect at the next capture, when
    /// ApplyExcludeFilter reads the array.
    /// </summary>
    internal static void SetExcludedWindows(nint[] hwnds)
    {
        if (hwnds == null || hwnds.Length == 0)
        {
            _excludedHwnds = Array.Empty<nint>();
            return;
        }

        var list = new List<nint>(Math.Min(hwnds.Length, MaxFilterHwnds));
        for (int i = 0; i < hwnds.Length && list.Count < MaxFilterHwnds - 1; i++)
        {
            var h = hwnds[i];
            if (h != nint.Zero && !list.Contains(h))
                list.Add(h);
        }

        _excludedHwnds = list.ToArray();
    }

    internal static void RequestImmediateCapture()
    {
        if (!_initialized || _stopRequested || _sessionLocked)
            return;

        // Programmatic nudge (transparency/theme change, target registration): short
        // burst only, so we do not pay high-priority cadence indefinitely.
        ArmBurst(BurstDurationMs);
    }

    /// <summary>
    /// Only moves the burst end later. With the end at tick 10000, a call at tick 9500 with 1300 ms
    /// moves it to 10800, while a call that would end earlier leaves it alone. Setting the wake
    /// event makes the worker recompute its cadence at once.
    /// </summary>
    private static void ArmBurst(int durationMs = BurstDurationMs)
    {
        if (!_initialized || _stopRequested || _sessionLocked)
            return;

        long until = Environment.TickCount64 + durationMs;
        long current = Interlocked.Read(ref _burstUntilTick);
        if (until > current)
            Interlocked.Exchange(ref _burstUntilTick, until);

        try
        {
            _wakeEvent?.Set();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drop cached captures when no panel needs live backdrop.
    /// </summary>
    internal static void TrimIdleResources()
    {
        // Does nothing while any target is registered. Slot windows and scratch buffers are
        // released by the worker, not here.
        lock (Gate)
        {
            if (Targets.Count > 0)
                return;

            Captures.Clear();
        }
    }

    internal static bool TryGetBackdrop(
        string key,
        Rect elementPhysRect,
        out AtriumBackdrop? backdrop,
        out Rect normalizedRect)
    {
        backdrop = null;
        normalizedRect = Rect.Empty;

        // Fails when there is no frame for the key, when the element lies outside the captured
        // area, or when the overlap is at most 0.1% of the capture in either axis.
        if (string.IsNullOrEmpty(key) || !Captures.TryGetValue(key, out var capture))
            return false;

        if (!capture.CaptureBoundsPhys.IntersectsWith(elementPhysRect))
            return false;

        // The normalized rect is in 0..1 coordinates of the captured image, which still fits after
        // downsampling because the image always covers the same bounds.
        normalizedRect = ComputeNormalizedSubRect(elementPhysRect, capture.CaptureBoundsPhys);
        if (normalizedRect.Width <= 0.001 || normalizedRect.Height <= 0.001)
            return false;

        backdrop = capture.Backdrop;
        return true;
    }

    /// <summary>
    /// Injects a frame directly, bypassing the worker; the default fingerprint is 1 and HasContent
    /// takes its default.
    /// </summary>
    internal static void SetCaptureForTesting(string key, AtriumBackdrop backdrop, Rect captureBoundsPhys, ulong fingerprint = 1)
    {
        Captures[key] = new LivePanelCapture(backdrop, captureBoundsPhys, fingerprint);
    }

    internal static void ClearCapturesForTesting() => Captures.Clear();

    /// <summary>
    /// Pads the element and clamps it to the monitor. With element (100,100,200,50), pad 24 and
    /// monitor (0,0,1920,1080) the result is (76,76,248,98); an element at X=10 gets left edge
    /// max(0,-14) = 0.
    /// </summary>
    internal static Rect ComputeCaptureBounds(Rect elementPhysRect, Rect monitorBoundsPhys, int padPx = PadPx)
    {
        if (monitorBoundsPhys.Width < 4 ||
            monitorBoundsPhys.Height < 4 ||
            !double.IsFinite(elementPhysRect.X) ||
            !double.IsFinite(elementPhysRect.Y) ||
            !double.IsFinite(elementPhysRect.Width) ||
            !double.IsFinite(elementPhysRect.Height))
        {
            return Rect.Empty;
        }

        // Floor on the near edges and Ceiling on the far edges land on whole pixels and never
        // shrink the padded area before the monitor clamp.
        double left = Math.Max(monitorBoundsPhys.Left, Math.Floor(elementPhysRect.Left - padPx));
        double top = Math.Max(monitorBoundsPhys.Top, Math.Floor(elementPhysRect.Top - padPx));
        double right = Math.Min(monitorBoundsPhys.Right, Math.Ceiling(elementPhysRect.Right + padPx));
        double bottom = Math.Min(monitorBoundsPhys.Bottom, Math.Ceiling(elementPhysRect.Bottom + padPx));
        double width = right - left;
        double height = bottom - top;
        // Empty when clamping leaves under 4 px, for example for an element lying off its monitor.
        if (width < 4 || height < 4)
            return Rect.Empty;

        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Maps the element into 0..1 capture space. With element (100,100,200,50) and capture
    /// (76,76,248,98): x = 24/248 ≈ 0.097, y = 24/98 ≈ 0.245, w = 200/248 ≈ 0.806, h = 50/98 ≈
    /// 0.510.
    /// </summary>
    internal static Rect ComputeNormalizedSubRect(Rect elementPhysRect, Rect captureBoundsPhys)
    {
        if (captureBoundsPhys.Width <= 0 || captureBoundsPhys.Height <= 0)
            return Rect.Empty;

        double x = (elementPhysRect.X - captureBoundsPhys.X) / captureBoundsPhys.Width;
        double y = (elementPhysRect.Y - captureBoundsPhys.Y) / captureBoundsPhys.Height;
        double w = elementPhysRect.Width / captureBoundsPhys.Width;
        double h = elementPhysRect.Height / captureBoundsPhys.Height;

        // Clamping handles elements partly outside the capture, such as after the monitor clamp;
        // the width and height become those of the clipped overlap.
        double x0 = Math.Clamp(x, 0.0, 1.0);
        double y0 = Math.Clamp(y, 0.0, 1.0);
        double x1 = Math.Clamp(x + w, 0.0, 1.0);
        double y1 = Math.Clamp(y + h, 0.0, 1.0);
        return new Rect(x0, y0, Math.Max(0.0, x1 - x0), Math.Max(0.0, y1 - y0));
    }

    internal static bool IsSupportedMagFormat(Guid format)
    {
        return format == Format32bppRGBA ||
               format == Format32bppBGRA ||
               format == Format32bppBGR ||
               format == Format32bppPBGRA;
    }

    /// <summary>
    /// Samples about 256 evenly spaced pixels: for 400x300 = 120000 pixels the step is 468. Returns
    /// false for empty sizes or a buffer shorter than width*height*4.
    /// </summary>
    internal static bool HasVisibleContent(byte[] bgra, int width, int height)
    {
        int pixels = width * height;
        if (pixels <= 0 || bgra.Length < pixels * 4)
            return false;

        int step = Math.Max(1, pixels / 256);
        for (int i = 0; i < pixels; i += step)
        {
            int o = i * 4;
            // Any blue, green or red value above 2 counts as content, so near-black values of 0..2
            // still read as a black frame. Alpha is ignored.
            if (bgra[o + 0] > 2 || bgra[o + 1] > 2 || bgra[o + 2] > 2)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Accept a non-content Magnification frame only after several consecutive black frames
    /// (one more when the previous capture had content).
    /// </summary>
    internal static bool ShouldAcceptCapturedFrame(
        bool frameHasContent,
        bool hadPreviousCapture,
        bool previousHadContent,
        ref int consecutiveBlackCount)
    {
        // Any frame with content resets the count and is accepted at once.
        if (frameHasContent)
        {
            consecutiveBlackCount = 0;
            return true;
        }

        consecutiveBlackCount++;
        // With no previous frame, the first black frame (count 1) is rejected and the second is
        // accepted. After a frame with content, only the third consecutive black one is accepted.
        // The count lives in the caller's slot between captures.
        int requiredBlackFrames = hadPreviousCapture && previousHadContent ? 3 : 2;
        return consecutiveBlackCount >= requiredBlackFrames;
    }

    internal static ulong ComputePixelFingerprint(byte[] bgra, int width, int height, int capX, int capY)
    {
        // unchecked lets the multiply wrap modulo 2^64 instead of throwing.
        unchecked
        {
            // FNV-1a style: each value is XORed in and the hash is multiplied by the 64-bit FNV
            // prime, starting from the 64-bit offset basis. Whole 32-bit values are mixed in
            // rather than single bytes.
            ulong hash = 14695981039346656037UL;

            void MixInt(int v)
            {
                hash ^= (uint)v;
                hash *= 1099511628211UL;
            }

            // Size and origin go in first, so the same pixels captured at a new position or size
            // still give a new fingerprint and get published.
            MixInt(width); MixInt(height); MixInt(capX); MixInt(capY);

            int pixels = width * height;
            // With an empty size or a short buffer, the hash covers only the geometry.
            if (pixels <= 0 || bgra.Length < pixels * 4)
                return hash;

            // Uses the same sampling step as HasVisibleContent. Blue, green and red pack into one
            // 24-bit value; alpha is left out, so alpha-only changes are not detected.
            int step = Math.Max(1, pixels / 256);
            for (int i = 0; i < pixels; i += step)
            {
                int offset = i * 4;
                uint packed = (uint)(bgra[offset + 0] | (bgra[offset + 1] << 8) | (bgra[offset + 2] << 16));
                hash ^= packed;
                hash *= 1099511628211UL;
            }

            return hash;
        }
    }

    /// <summary>
    /// Allocating 2x box filter. Each output pixel averages a 2x2 block, and an odd last row or
    /// column is dropped: 5x3 becomes 2x1. Sizes of 1 clamp to the last source pixel and still give
    /// 1.
    /// </summary>
    internal static byte[] Downsample2xBgra(byte[] src, int srcW, int srcH, out int dstW, out int dstH)
    {
        dstW = Math.Max(1, srcW / 2);
        dstH = Math.Max(1, srcH / 2);
        var dst = new byte[dstW * dstH * 4];

        for (int y = 0; y < dstH; y++)
        {
            // The clamp reuses the last row when the source height is 1; sx0 and sx1 do the same
            // for columns.
            int sy0 = Math.Min(y * 2, srcH - 1);
            int sy1 = Math.Min(sy0 + 1, srcH - 1);
            int row0 = sy0 * srcW * 4;
            int row1 = sy1 * srcW * 4;
            int dstRow = y * dstW * 4;
            for (int x = 0; x < dstW; x++)
            {
                int sx0 = Math.Min(x * 2, srcW - 1) * 4;
                int sx1 = Math.Min(x * 2 + 1, srcW - 1) * 4;
                int p00 = row0 + sx0;
                int p10 = row0 + sx1;
                int p01 = row1 + sx0;
                int p11 = row1 + sx1;
                int di = dstRow + x * 4;
                // Adding 2 before the shift rounds to nearest. Values 10, 11, 11 and 11 sum to 43,
                // plus 2 is 45, and 45 >> 2 is 11, where plain truncation would give 10.
                dst[di + 0] = (byte)((src[p00] + src[p10] + src[p01] + src[p11] + 2) >> 2);
                dst[di + 1] = (byte)((src[p00 + 1] + src[p10 + 1] + src[p01 + 1] + src[p11 + 1] + 2) >> 2);
                dst[di + 2] = (byte)((src[p00 + 2] + src[p10 + 2] + src[p01 + 2] + src[p11 + 2] + 2) >> 2);
                // Output is always fully opaque, whatever the source alpha.
                dst[di + 3] = 255;
            }
        }

        return dst;
    }

    /// <summary>
    /// Each pass pumps messages, serves blocked sync requests, snapshots targets and destroys
    /// windows for removed ones, captures when a burst, a missing frame or the idle timer calls for
    /// it, and then waits on the wake event or window input.
    /// </summary>
    private static void WorkerLoop()
    {
        // On failure the worker exits with _workerReady never set, so CaptureNowSync keeps
        // returning false and nothing is captured.
        if (!MagInitialize())
        {
            App.Log("(glass) MagInitialize failed; falling back to static wallpaper");
            return;
        }

        // Slots belong to this thread alone; their windows are created, resized and destroyed only
        // here.
        var slots = new Dictionary<string, MagHostSlot>(StringComparer.Ordinal);
        nint hInst = NativeMethods.GetModuleHandle(null);
        // One delegate instance serves every magnifier; GC.KeepAlive after the loop keeps it
        // reachable while native code may call it.
        MagImageScalingCallback cb = OnMagImageScaling;

        try
        {
            _workerReady = true;
            // Raw handle for MsgWaitForMultipleObjectsEx; _wakeEvent must stay undisposed while
            // the loop waits on it.
            var wakeHandle = _wakeEvent!.SafeWaitHandle.DangerousGetHandle();

            var changed = new List<string>(8);
            var staleKeys = new List<string>(4);
            long nextIdleTick = 0;

            while (!_stopRequested)
            {
                PumpMessages();
                if (_stopRequested)
                    break;

                // Service any synchronous capture requests first (UI thread
                // is blocked waiting on these via Monitor.Wait).
                while (!_stopRequested)
                {
                    // Each request is dequeued under Gate but captured outside it, so UI calls
                    // that register targets are not blocked during a capture. Sync captures allow
                    // the black-frame retry.
                    SyncCaptureRequest? req = null;
                    TargetSpec? target = null;
                    lock (Gate)
                    {
                        if (SyncRequests.Count > 0)
                        {
                            req = SyncRequests.Dequeue();
                            Targets.TryGetValue(req.Key, out target);
                        }
                    }

                    if (req == null)
                        break;

                    try
                    {
                        if (target != null && !_sessionLocked)
                            CaptureTargetOnWorker(target, slots, hInst, cb, true);
                    }
                    finally
                    {
                        // Completed is set in finally, so the waiting caller wakes even if the
                        // capture throws; a request whose target vanished completes without a
                        // capture.
                        lock (req)
                        {
                            req.Completed = true;
                            Monitor.PulseAll(req);
                        }
                    }
                }

                // The snapshot is taken under Gate, and the rest of the pass works from it without
                // holding the lock.
                bool hasHighPriority = false;
                TargetSpec[] targetsSnapshot;
                lock (Gate)
                {
                    if (Targets.Count == 0)
                    {
                        targetsSnapshot = Array.Empty<TargetSpec>();
                    }
                    else
                    {
                        targetsSnapshot = new TargetSpec[Targets.Count];
                        int i = 0;
                        foreach (var kv in Targets)
                        {
                            targetsSnapshot[i++] = kv.Value;
                            if (kv.Value.HighPriority)
                                hasHighPriority = true;
                        }
                    }
                }

                staleKeys.Clear();
                // Slots whose key is no longer registered are collected first and removed after,
                // because a dictionary cannot be changed while it is enumerated.
                foreach (var key in slots.Keys)
                {
                    bool alive = false;
                    for (int i = 0; i < targetsSnapshot.Length; i++)
                    {
                        if (string.Equals(targetsSnapshot[i].Key, key, StringComparison.Ordinal))
                        {
                            alive = true;
                            break;
                        }
                    }
                    if (!alive)
                        staleKeys.Add(key);
                }

                foreach (var stale in staleKeys)
                {
                    if (!slots.Remove(stale, out var slot))
                        continue;
                    // The magnifier child is destroyed before its host.
                    if (slot.Mag != nint.Zero) DestroyWindow(slot.Mag);
                    if (slot.Host != nint.Zero) DestroyWindow(slot.Host);
                }

                // With nothing to capture or a locked session, both scratch buffers are dropped so
                // their memory can be reclaimed.
                if (targetsSnapshot.Length == 0 || _sessionLocked)
                {
                    _magScratch = null;
                    _magDownsampleScratch = null;
                }
                else
                {
                    // A capture scratch over 2 MB is dropped when no target needs more than 1 MB
                    // of BGRA (about 512x512 pixels); the callback reallocates it at the needed
                    // size on the next frame.
                    if (_magScratch is { Length: > 2 * 1024 * 1024 })
                    {
                        bool anyPanelBig = false;
                        for (int ti = 0; ti < targetsSnapshot.Length; ti++)
                        {
                            var b = targetsSnapshot[ti].CaptureBoundsPhys;
                            if (b.Width * b.Height * 4 > 1024 * 1024.0)
                            {
                                anyPanelBig = true;
                                break;
                            }
                        }

                        if (!anyPanelBig)
                        {
                            _magScratch = null;
                            _magDownsampleScratch = null;
                        }
                    }

                    long tick = Environment.TickCount64;

                    // The burst check uses this pass's tick; a burst armed during the pass
                    // shortens the wait below, not this pass.
                    bool inBurst = tick <= Interlocked.Read(ref _burstUntilTick);
                    bool needFirstCapture = false;
                    if (!inBurst)
                    {
                        // Outside a burst, any target without a stored frame forces a pass at
                        // once, for example after OnDisplaySettingsChanged empties Captures.
                        for (int i = 0; i < targetsSnapshot.Length; i++)
                        {
                            if (!Captures.ContainsKey(targetsSnapshot[i].Key))
                            {
                                needFirstCapture = true;
                                break;
                            }
                        }
                    }
                    // Otherwise an idle pass runs only after 2500 ms since the previous pass of
                    // any kind, because nextIdleTick is reset on every pass.
                    bool needIdleReconcile = !inBurst && !needFirstCapture && tick - nextIdleTick >= IdleReconcileMs;

                    if (inBurst || needFirstCapture || needIdleReconcile)
                    {
                        changed.Clear();
                        nextIdleTick = tick;
                        foreach (var target in targetsSnapshot)
                        {
                            // Stops mid-pass on shutdown or lock; targets already captured in this
                            // pass are still reported.
                            if (_stopRequested || _sessionLocked)
                                break;
                            if (CaptureTargetOnWorker(target, slots, hInst, cb, false))
                                changed.Add(target.Key);
                        }

                        // Only keys whose stored frame was replaced reach QueueNotify; matching
                        // fingerprints and rejected black frames are not reported.
                        if (changed.Count > 0)
                            QueueNotify(changed);
                    }
                }

                // The burst is re-read after the pass, so a burst armed while capturing still
                // picks the fast cadence for this wait.
                uint timeout = targetsSnapshot.Length == 0 || _sessionLocked
                    ? IdleSleepMs
                    : Environment.TickCount64 <= Interlocked.Read(ref _burstUntilTick)
                        ? (hasHighPriority ? HighPriorityCadenceMs : (uint)StandardCadenceMs)
                        : (targetsSnapshot.Length > 0 && !_sessionLocked) ? IdleReconcileMs : IdleSleepMs;

                // A timeout or a set wake event just starts the next pass; queued input is pumped
                // first. A new array is built for each wait.
                if (MsgWaitForMultipleObjectsEx(1, new[] { wakeHandle }, timeout, QS_ALLINPUT, 0) == WAIT_OBJECT_0 + 1)
                    PumpMessages();
            }

            GC.KeepAlive(cb);
        }
        catch (Exception ex)
        {
            // Any exception ends the worker; the finally block still cleans up, and _workerReady
            // becomes false so later sync captures return false.
            App.Log($"(glass) live backdrop worker error: {ex.Message}");
        }
        finally
        {
            _workerReady = false;

            // Wakes any callers still blocked in CaptureNowSync, since no worker will serve them
            // any more.
            lock (Gate)
            {
                while (SyncRequests.Count > 0)
                {
                    var req = SyncRequests.Dequeue();
                    lock (req)
                    {
                        req.Completed = true;
                        Monitor.PulseAll(req);
                    }
                }
            }

            // Windows are destroyed before MagUninitialize, on the thread that created them.
            foreach (var slot in slots.Values)
            {
                if (slot.Mag != nint.Zero) DestroyWindow(slot.Mag);
                if (slot.Host != nint.Zero) DestroyWindow(slot.Host);
            }

            slots.Clear();
            MagUninitialize();
        }
    }

    /// <summary>
    /// Creates or resizes the target's slot, points its magnifier at the capture rect and returns
    /// true only when the callback stored a new frame.
    /// </summary>
    private static bool CaptureTargetOnWorker(
        TargetSpec target,
        Dictionary<string, MagHostSlot> slots,
        nint hInst,
        MagImageScalingCallback callbackKeepAlive,
        bool retryOnceOnInitialBlack)
    {
        // Bounds are rounded to whole pixels with a minimum of 4x4; the same values form the
        // source rectangle below.
        int capX = (int)Math.Round(target.CaptureBoundsPhys.X);
        int capY = (int)Math.Round(target.CaptureBoundsPhys.Y);
        int w = Math.Max(4, (int)Math.Round(target.CaptureBoundsPhys.Width));
        int h = Math.Max(4, (int)Math.Round(target.CaptureBoundsPhys.Height));

        if (!slots.TryGetValue(target.Key, out var slot))
        {
            // The host is a layered, click-through, non-activating tool popup, made fully
            // transparent by alpha 0 below; it exists only to parent the magnifier child.
            nint hostHwnd = CreateWindowEx(
                WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                "Static",
                "",
                WS_POPUP,
                0,
                0,
                w,
                h,
                nint.Zero,
                nint.Zero,
                hInst,
                nint.Zero);

            if (hostHwnd == nint.Zero)
                return false;

            SetLayeredWindowAttributes(hostHwnd, 0, 0, LWA_ALPHA);
            // Shown without activating, so creating a slot never takes focus from the user's
            // window.
            NativeMethods.ShowWindow(hostHwnd, SW_SHOWNA);

            nint magHwnd = CreateWindowEx(
                0,
                "Magnifier",
                "",
                WS_CHILD | WS_VISIBLE,
                0,
                0,
                w,
                h,
                hostHwnd,
                nint.Zero,
                hInst,
                nint.Zero);

            // A failed child creation destroys the host, and no slot is stored, so the next
            // capture tries creation again.
            if (magHwnd == nint.Zero)
            {
                DestroyWindow(hostHwnd);
                return false;
            }

            // Without the callback no pixels could be read, so both windows are destroyed and
            // creation is retried on the next capture.
            if (!MagSetImageScalingCallback(magHwnd, callbackKeepAlive))
            {
                DestroyWindow(magHwnd);
                DestroyWindow(hostHwnd);
                return false;
            }

            slot = new MagHostSlot { Host = hostHwnd, Mag = magHwnd, Width = w, Height = h };
            slots[target.Key] = slot;
        }
        else if (w != slot.Width || h != slot.Height)
        {
            // Host and child are resized to the new size at 0,0; the source rectangle, not the
            // window position, selects the captured area.
            NativeMethods.SetWindowPos(slot.Host, nint.Zero, 0, 0, w, h,
                SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOSENDCHANGING);
            NativeMethods.SetWindowPos(slot.Mag, nint.Zero, 0, 0, w, h,
                SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOSENDCHANGING);
            slot.Width = w;
            slot.Height = h;
        }

        // The filter is reapplied on every capture, so hosts of newly added targets and changes
        // from SetExcludedWindows take effect.
        ApplyExcludeFilter(slot.Mag, slots);
        // Sync captures get a second try. With no previous frame, a first black frame raises the
        // count to 1 and is rejected; the retry raises it to 2 and the frame is accepted.
        int attempts = retryOnceOnInitialBlack ? 2 : 1;
        bool accepted = false;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            _activeCaptureKey = target.Key;
            _activeCaptureBounds = target.CaptureBoundsPhys;
            // The previous frame's fingerprint and content flag go to the callback through static
            // fields, since its signature carries no user state.
            if (Captures.TryGetValue(target.Key, out var prior))
            {
                _activePrevFingerprint = prior.Fingerprint;
                _activeHasPrevFingerprint = true;
                _activePrevHasContent = prior.HasContent;
            }
            else
            {
                _activePrevFingerprint = 0UL;
                _activeHasPrevFingerprint = false;
                _activePrevHasContent = false;
            }
            // The black-frame count lives in the slot between captures and travels through the
            // static field for the callback to update.
            _activeConsecutiveBlack = slot.ConsecutiveBlackCount;
            _activeCallbackUpdated = false;

            RECT src = new()
            {
                left = capX,
                top = capY,
                right = capX + w,
                bottom = capY + h
            };

            // The flags are read right after this call, so the code depends on the callback
            // running during it, on this thread.
            MagSetWindowSource(slot.Mag, src);
            slot.ConsecutiveBlackCount = _activeConsecutiveBlack;
            if (_activeCallbackUpdated)
            {
                accepted = true;
                break;
            }

            // Ends early unless a black frame was just rejected. A zero count means the frame had
            // content but matched the previous fingerprint, or no callback ran while the count was
            // already 0.
            if (slot.ConsecutiveBlackCount == 0)
                break;
        }

        return accepted;
    }

    /// <summary>
    /// Lists every slot's host first, then the exclusions not already present, skipping handles
    /// that are no longer windows; at most MaxFilterHwnds in total.
    /// </summary>
    private static void ApplyExcludeFilter(nint mag, Dictionary<string, MagHostSlot> slots)
    {
        var exclude = _excludedHwnds;
        // Sized for the worst case, capped at MaxFilterHwnds; only the first count entries are
        // passed on.
        var filter = new nint[Math.Min(exclude.Length + slots.Count, MaxFilterHwnds)];
        int count = 0;

        foreach (var s in slots.Values)
        {
            if (count >= MaxFilterHwnds)
                break;
            if (s.Host != nint.Zero && NativeMethods.IsWindow(s.Host))
                filter[count++] = s.Host;
        }

        for (int i = 0; i < exclude.Length && count < MaxFilterHwnds; i++)
        {
            var h = exclude[i];
            if (h != nint.Zero && NativeMethods.IsWindow(h) && Array.IndexOf(filter, h, 0, count) < 0)
                filter[count++] = h;
        }

        // When no handle is valid the call is skipped, and the magnifier keeps whatever list it
        // had before.
        if (count > 0)
            MagSetWindowFilterList(mag, MW_FILTERMODE_EXCLUDE, count, filter);
    }

    /// <summary>
    /// Filter mode that leaves the listed windows out of the magnified image.
    /// </summary>
    private const int MW_FILTERMODE_EXCLUDE = 0;

    /// <summary>
    /// Signature and calling convention must match the native image scaling callback, since the
    /// magnifier calls it through a function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool MagImageScalingCallback(
        nint hwnd,
        nint srcdata,
        MAGIMAGEHEADER srcheader,
        nint destdata,
        MAGIMAGEHEADER destheader,
        RECT unclipped,
        RECT clipped,
        nint dirty);

    /// <summary>
    /// Copies the frame into packed BGRA, forces it opaque, downsamples it, filters black frames
    /// and repeats, and publishes the rest into Captures. Returns true on every path, including
    /// skipped frames.
    /// </summary>
    private static bool OnMagImageScaling(
        nint hwnd,
        nint srcdata,
        MAGIMAGEHEADER srcheader,
        nint destdata,
        MAGIMAGEHEADER destheader,
        RECT unclipped,
        RECT clipped,
        nint dirty)
    {
        // A null key means no capture is in flight, for example a render not started by
        // CaptureTargetOnWorker; the frame is ignored.
        var key = _activeCaptureKey;
        if (key == null)
            return true;

        if (srcdata == nint.Zero || srcheader.Width < 4 || srcheader.Height < 4)
            return true;

        if (!IsSupportedMagFormat(srcheader.Format))
            return true;

        int w = (int)srcheader.Width;
        int h = (int)srcheader.Height;
        int srcStride = (int)srcheader.Stride;
        int packedStride = w * 4;
        // A stride below w*4 cannot hold a full row of pixels, so the frame is skipped.
        if (srcStride < packedStride)
            return true;

        // checked makes an overflowing size throw instead of wrapping. The scratch only grows, and
        // smaller frames reuse it.
        int packedSize = checked(w * h * 4);
        var bgra = _magScratch != null && _magScratch.Length >= packedSize
            ? _magScratch
            : (_magScratch = new byte[packedSize]);
        // Tightly packed rows copy in one block; padded rows are copied one by one, dropping the
        // padding.
        if (srcStride == packedStride)
        {
            Marshal.Copy(srcdata, bgra, 0, packedSize);
        }
        else
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(srcdata + y * srcStride, bgra, y * packedStride, packedStride);
        }

        // Alpha is forced to 255 whatever the source format carried.
        for (int i = 3; i < packedSize; i += 4)
            bgra[i] = 255;

        byte[] upload = bgra;
        int uw = w;
        int uh = h;
        // Stops once the longer side is at most MaxCaptureDim, or when a side is below 2 and
        // cannot be halved.
        while (Math.Max(uw, uh) > MaxCaptureDim && uw >= 2 && uh >= 2)
        {
            int nextWidth = Math.Max(1, uw / 2);
            int nextHeight = Math.Max(1, uh / 2);
            int nextSize = checked(nextWidth * nextHeight * 4);
            // Output from the capture scratch goes into the downsample scratch; from the second
            // step on, a fresh array is used so the same buffer is never both read and written.
            var next = upload != bgra
                ? new byte[nextSize]
                : _magDownsampleScratch != null && _magDownsampleScratch.Length >= nextSize
                    ? _magDownsampleScratch
                    : (_magDownsampleScratch = new byte[nextSize]);
            Downsample2xBgraInto(upload, uw, uh, next);
            upload = next;
            uw = nextWidth;
            uh = nextHeight;
        }

        int capX = (int)Math.Round(_activeCaptureBounds.X);
        int capY = (int)Math.Round(_activeCaptureBounds.Y);
        // The content test and the fingerprint both run on the downscaled image that will be
        // published.
        bool frameHasContent = HasVisibleContent(upload, uw, uh);
        // A rejected black frame leaves _activeCallbackUpdated false, but its raised count still
        // flows back to the slot.
        if (!ShouldAcceptCapturedFrame(
                frameHasContent,
                _activeHasPrevFingerprint,
                _activePrevHasContent,
                ref _activeConsecutiveBlack))
            return true;
        ulong fp = ComputePixelFingerprint(upload, uw, uh, capX, capY);
        // An identical fingerprint stores nothing and reports no change.
        if (_activeHasPrevFingerprint && fp == _activePrevFingerprint)
            return true;

        // Copies exactly uw*uh*4 bytes, because upload may be a scratch buffer that is larger than
        // the frame and is reused on the next frame.
        var copyNeeded = uw * uh * 4;
        var copy = new byte[copyNeeded];
        Buffer.BlockCopy(upload, 0, copy, 0, copyNeeded);
        var snap = AtriumBackdrop.FromBgra(copy, uw, uh, isLive: true);

        // Stores the bounds used for this capture, which TryGetBackdrop uses to map elements into
        // the image.
        Captures[key] = new LivePanelCapture(
            snap,
            _activeCaptureBounds,
            fp,
            frameHasContent);

        _activeCallbackUpdated = true;
        return true;
    }

    /// <summary>
    /// Same 2x box filter as Downsample2xBgra, written into a caller buffer.
    /// </summary>
    private static void Downsample2xBgraInto(byte[] src, int srcW, int srcH, byte[] dst)
    {
        int dstW = Math.Max(1, srcW / 2);
        int dstH = Math.Max(1, srcH / 2);
        // Caller has already validated src. dst may be reused scratch with extra capacity;
        // only the first dstW*dstH*4 bytes are written, which matches the FromBgra slice.
        for (int y = 0; y < dstH; y++)
        {
            int sy0 = Math.Min(y * 2, srcH - 1);
            int sy1 = Math.Min(sy0 + 1, srcH - 1);
            int row0 = sy0 * srcW * 4;
            int row1 = sy1 * srcW * 4;
            int dstRow = y * dstW * 4;
            for (int x = 0; x < dstW; x++)
            {
                int sx0 = Math.Min(x * 2, srcW - 1) * 4;
                int sx1 = Math.Min(x * 2 + 1, srcW - 1) * 4;
                int p00 = row0 + sx0;
                int p10 = row0 + sx1;
                int p01 = row1 + sx0;
                int p11 = row1 + sx1;
                int di = dstRow + x * 4;
                dst[di + 0] = (byte)((src[p00] + src[p10] + src[p01] + src[p11] + 2) >> 2);
                dst[di + 1] = (byte)((src[p00 + 1] + src[p10 + 1] + src[p01 + 1] + src[p11 + 1] + 2) >> 2);
                dst[di + 2] = (byte)((src[p00 + 2] + src[p10 + 2] + src[p01 + 2] + src[p11 + 2] + 2) >> 2);
                dst[di + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Batches change reports: three frames changing before the UI thread runs the posted item
    /// produce a single FramesUpdated with all three keys.
    /// </summary>
    private static void QueueNotify(List<string> changedKeys)
    {
        var dispatcher = _uiDispatcher;
        // Skipped once the UI dispatcher is gone or shutting down.
        if (dispatcher == null || dispatcher.HasShutdownStarted)
            return;

        lock (Gate)
        {
            foreach (var k in changedKeys)
                PendingNotifyKeys.Add(k);
        }

        // Only the caller that moves the flag from 0 to 1 posts a dispatcher item; later callers
        // just add keys.
        if (Interlocked.CompareExchange(ref _notifyQueued, 1, 0) != 0)
            return;

        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the keys are taken, so keys added after this point post a
            // new item instead of waiting.
            Interlocked.Exchange(ref _notifyQueued, 0);
            string[] keys;
            lock (Gate)
            {
                if (PendingNotifyKeys.Count == 0)
                    return;
                keys = PendingNotifyKeys.ToArray();
                PendingNotifyKeys.Clear();
            }

            // Runs on the UI thread with a copy of the keys, so handlers never see the shared set.
            FramesUpdated?.Invoke(keys);
        });
    }

    /// <summary>
    /// Returns at once when the hooks are already in place; _winEventProc marks that state.
    /// </summary>
    private static void InstallWinEventHooks()
    {
        if (_winEventProc != null)
            return;
        _winEventProc = OnWinEvent;
        // Out-of-context hooks that skip this process, so the app's own windows never trigger
        // bursts.
        uint flags = WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS;

        _winEventHookForeground = NativeMethods.SetWinEventHook(
            EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _winEventProc, 0, 0, flags);

        _winEventHookMoveSize = NativeMethods.SetWinEventHook(
            EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND,
            nint.Zero, _winEventProc, 0, 0, flags);

        _winEventHookMinStart = NativeMethods.SetWinEventHook(
            EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZESTART,
            nint.Zero, _winEventProc, 0, 0, flags);

        _winEventHookMinEnd = NativeMethods.SetWinEventHook(
            EVENT_SYSTEM_MINIMIZEEND, EVENT_SYSTEM_MINIMIZEEND,
            nint.Zero, _winEventProc, 0, 0, flags);

        _winEventHookDesktopSwitch = NativeMethods.SetWinEventHook(
            EVENT_SYSTEM_DESKTOPSWITCH, EVENT_SYSTEM_DESKTOPSWITCH,
            nint.Zero, _winEventProc, 0, 0, flags);

        // This range covers destroy, show and hide.
        _winEventHookObjectShowHide = NativeMethods.SetWinEventHook(
            EVENT_OBJECT_DESTROY, EVENT_OBJECT_HIDE,
            nint.Zero, _winEventProc, 0, 0, flags);

        // This range covers cloak and uncloak.
        _winEventHookObjectCloak = NativeMethods.SetWinEventHook(
            EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED,
            nint.Zero, _winEventProc, 0, 0, flags);
    }

    /// <summary>
    /// Each handle is released and zeroed, so a second call does nothing and InstallWinEventHooks
    /// can run again.
    /// </summary>
    private static void UninstallWinEventHooks()
    {
        if (_winEventHookForeground != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookForeground); _winEventHookForeground = nint.Zero; }
        if (_winEventHookMoveSize != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookMoveSize); _winEventHookMoveSize = nint.Zero; }
        if (_winEventHookMinStart != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookMinStart); _winEventHookMinStart = nint.Zero; }
        if (_winEventHookMinEnd != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookMinEnd); _winEventHookMinEnd = nint.Zero; }
        if (_winEventHookDesktopSwitch != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookDesktopSwitch); _winEventHookDesktopSwitch = nint.Zero; }
        if (_winEventHookObjectShowHide != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookObjectShowHide); _winEventHookObjectShowHide = nint.Zero; }
        if (_winEventHookObjectCloak != nint.Zero) { NativeMethods.UnhookWinEvent(_winEventHookObjectCloak); _winEventHookObjectCloak = nint.Zero; }
        _winEventProc = null;
    }

    /// <summary>
    /// Turns window events from other processes into a burst, plus a delayed follow-up for events
    /// that start a window animation.
    /// </summary>
    private static void OnWinEvent(
        nint hWinEventHook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint dwEventThread,
        uint dwmsEventTime)
    {
        if (!_initialized || _stopRequested || _sessionLocked)
            return;

        // Only filter on the generic object events, which carry an idObject/idChild.
        if (eventType >= 0x8000u)
        {
            // Object events count only for whole windows (idObject 0, idChild 0); system events
            // pass unfiltered.
            if (idObject != 0 || idChild != 0)
                return;
        }

        RequestImmediateCapture();

        // Debounced follow-up re-capture on the UI thread once the window animation settles.
        bool wantsFollowUp = eventType is EVENT_SYSTEM_FOREGROUND
            or EVENT_SYSTEM_MINIMIZESTART
            or EVENT_SYSTEM_MINIMIZEEND
            or EVENT_OBJECT_DESTROY
            or EVENT_OBJECT_HIDE
            or EVENT_OBJECT_CLOAKED;

        // Each qualifying event restarts the 350 ms timer, so a run of events gives one follow-up
        // after the last.
        if (wantsFollowUp)
        {
            // Created lazily on the UI dispatcher, so its ticks run on the UI thread.
            _followUpCaptureTimer ??= new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                _uiDispatcher!)
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };

            // Removing before adding keeps exactly one handler attached, however many events
            // arrive.
            _followUpCaptureTimer.Tick -= OnFollowUpTick;
            _followUpCaptureTimer.Tick += OnFollowUpTick;

            _followUpCaptureTimer.Stop();
            _followUpCaptureTimer.Start();
        }
    }

    /// <summary>
    /// One-shot: stops the timer and arms one more burst.
    /// </summary>
    private static void OnFollowUpTick(object? sender, EventArgs e)
    {
        _followUpCaptureTimer?.Stop();
        RequestImmediateCapture();
    }

    /// <summary>
    /// A lock pauses all capture; an unlock clears the pause and arms a burst so frames catch up.
    /// </summary>
    private static void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _sessionLocked = true;
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            _sessionLocked = false;
            RequestImmediateCapture();
        }
    }

    /// <summary>
    /// Every stored frame is dropped because monitor bounds may have changed; TryGetBackdrop fails
    /// until the worker recaptures, which the missing frames force outside a burst too.
    /// </summary>
    private static void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        Captures.Clear();
        RequestImmediateCapture();
    }

    /// <summary>
    /// Drains all queued messages for this thread without blocking.
    /// </summary>
    private static void PumpMessages()
    {
        while (PeekMessage(out var msg, nint.Zero, 0, 0, PM_REMOVE))
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
    }

    /// <summary>
    /// Per-target windows owned by the worker; Width and Height record the current window size, and
    /// ConsecutiveBlackCount carries the black-frame count between captures.
    /// </summary>
    private sealed class MagHostSlot
    {
        public nint Host;
        public nint Mag;
        public int Width;
        public int Height;
        public int ConsecutiveBlackCount;
    }

    /// <summary>
    /// Immutable; RegisterOrUpdateTarget replaces the whole spec instead of editing it.
    /// </summary>
    private sealed record TargetSpec(string Key, Rect CaptureBoundsPhys, bool HighPriority);

    /// <summary>
    /// Published frame with the bounds it covers and its fingerprint; HasContent says whether the
    /// frame passed the visible-content test.
    /// </summary>
    internal sealed record LivePanelCapture(
        AtriumBackdrop? Backdrop,
        Rect CaptureBoundsPhys,
        ulong Fingerprint,
        bool HasContent = true);

    /// <summary>
    /// Completed is read and written only under a lock on the request itself.
    /// </summary>
    private sealed class SyncCaptureRequest
    {
        public readonly string Key;
        public bool Completed;
        public SyncCaptureRequest(string key) { Key = key; }
    }

    /// <summary>
    /// Field order and types must match the native image header, because the structure is passed by
    /// value to the callback.
    /// </summary>
    private struct MAGIMAGEHEADER
    {
        public uint Width;
        public uint Height;
        public Guid Format;
        public uint Stride;
        public uint Offset;
        public nuint CbSize;
    }

    /// <summary>
    /// Native rectangle with inclusive left and top and exclusive right and bottom, as the source
    /// rect built in CaptureTargetOnWorker uses.
    /// </summary>
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Native message layout, filled by PeekMessage and passed on to TranslateMessage and
    /// DispatchMessage.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public NativeMethods.POINT pt;
    }
}
