/*
 * Produces blurred bitmaps of a live video wallpaper for each display, for use as glass brushes.
 * GetFrame finds or creates per-screen state and a per-radius variant, starts a polling timer and
 * calls Kick. Kick copies what it needs and starts a background job. The job captures a small
 * encoded frame from the wallpaper service, renders each radius that needs it, and publishes the
 * results back on the dispatcher. TrackBrush and UntrackElement tie ImageBrushes to variants, and
 * the _busy flag limits the service to one job in flight. Invalidate drops all cached state and
 * stops the timer, and a test host can replace the App-provided wallpaper, settings and
 * dispatcher.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Services.Wallpaper;
using SydaFen.Models;
namespace SydaFen.Services;
internal static class DynamicWallpaperGlassService
{
    /// <summary>
    /// Supplies the dependencies that otherwise come from the running App. SubscribeExit, when
    /// given, receives the callback to run at shutdown.
    /// </summary>
    internal sealed record RuntimeHost(WallpaperService Wallpaper,
        AppSettings Settings,
        Dispatcher Dispatcher,
        Action<Action>? SubscribeExit = null);
    private static RuntimeHost? _testHost;
    /// <summary>
    /// Clearing the host also invalidates the caches, so no screen state built against the test
    /// host outlives it.
    /// </summary>
    internal static void SetTestHost(RuntimeHost? host)
    {
        _testHost = host;
        if (host is null)
            Invalidate();
    }
    private static WallpaperService? CurrentWallpaper()
    {
        // The test host takes precedence. Without one, this yields null whenever
        // Application.Current is not an App.
        return _testHost?.Wallpaper ?? (System.Windows.Application.Current as App)?.Wallpaper;
    }
    private static AppSettings? CurrentSettings()
    {
        return _testHost?.Settings ?? (System.Windows.Application.Current as App)?.Settings;
    }
    private static Dispatcher? CurrentDispatcher()
    {
        return _testHost?.Dispatcher ?? System.Windows.Application.Current?.Dispatcher;
    }
    /// <summary>
    /// Under a test host the exit hook goes to the host's callback, or nowhere if it has none.
    /// Otherwise Exit is attached once per App instance, tracked in the weak ObservedApps table, so
    /// recreating the timer never stacks handlers.
    /// </summary>
    private static void SubscribeExit(Action onExit)
    {
        if (_testHost is not null)
            _testHost.SubscribeExit?.Invoke(onExit);
        else
            if ((System.Windows.Application.Current is App app) && !ObservedApps.TryGetValue(app, out _))
        {
            ObservedApps.Add(app, new object());
            app.Exit += (_, _) => onExit();
        }
    }
    /// <summary>
    /// The minimum gap between fresh captures of one screen. Between captures, variants re-render
    /// from the cached frame.
    /// </summary>
    internal const int CaptureIntervalMilliseconds = 2500;
    /// <summary>
    /// The timer tick period, which is also the base of the failure back-off in Kick.
    /// </summary>
    internal const int PollIntervalMilliseconds = 800;
    /// <summary>
    /// GetOrCreateVariant enforces this cap by eviction.
    /// </summary>
    private const int MaxVariantsPerScreen = 6;

    /// <summary>
    /// One blur radius rendered for one screen. Dirty starts true and FrameVersion starts at -1, so
    /// the first Kick always renders it. Owners are weak references to the windows that decide
    /// whether it is visible.
    /// </summary>
    private sealed class BlurVariant
    {
        internal required double Radius;
        internal BitmapSource? Bitmap => Surface.Bitmap;
        internal readonly LiveVideoSurface Surface = new();
        internal long FrameVersion = -1;
        internal bool Dirty = true;
        internal long LastUsedTick = Environment.TickCount64;
        internal readonly List<WeakReference<Window>> Owners = [];
    }
    /// <summary>
    /// Keyed by device name. SourceVersion is the wallpaper PresentationVersion at creation. Jpeg
    /// holds the last accepted captured frame, kept so variants can re-render without a new
    /// capture. LastCapture and RetryAfter are TickCount64 values.
    /// </summary>
    private sealed class ScreenState
    {
        internal required DisplayScreen Screen;
        internal required long SourceVersion;
        internal byte[]? Jpeg;
        internal long FrameVersion = -1;
        internal long LastCapture;
        internal long RetryAfter;
        internal readonly List<BlurVariant> Variants = [];
    }
    /// <summary>
    /// Uses weak references so a binding never keeps its screen, variant, brush or bitmap alive.
    /// GetFrame reads it as a fallback.
    /// </summary>
    private sealed class ElementBinding
    {
        internal WeakReference<ScreenState>? Screen;
        internal WeakReference<BlurVariant>? Variant;
        internal WeakReference<ImageBrush>? Brush;
        internal WeakReference<BitmapSource>? LastBitmap;
    }
    /// <summary>
    /// Device names match case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, ScreenState> Screens = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConditionalWeakTable<FrameworkElement, ElementBinding> ElementBindings = new();
    private static readonly ConditionalWeakTable<Window, object> ObservedOwners = new();
    private static readonly ConditionalWeakTable<Application, object> ObservedApps = new();
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Set by Kick and cleared only on the dispatcher when the job ends, so at most one
    /// capture/render job runs at a time.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Round-robin position used by Tick across the screens.
    /// </summary>
    private static int _cursor;
    internal static string LastStatus { get; private set; } = "idle";
    /// <summary>
    /// The primary screen also counts as video when the wallpaper is active under an empty device
    /// name.
    /// </summary>
    internal static bool IsVideo(DisplayScreen screen)
    {
        WallpaperService? host = CurrentWallpaper();
        return host is not null &&
               (host.IsActiveOnDisplay(screen.DeviceName) ||
                (screen.Primary && host.IsActiveOnDisplay(string.Empty)));
    }
    internal static bool IsVideoAt(FrameworkElement element)
    {
        // ScreenAt fails through PointToScreen when the element is not connected to a presentation
        // source. That case is treated as no video.
        try { return IsVideo(ScreenAt(element)); }
        catch (InvalidOperationException) { return false; }
    }
    internal static DisplayScreen ScreenAt(FrameworkElement element)
    {
        // The element's center is converted to device coordinates and truncated to whole pixels.
        Point p = element.PointToScreen(new Point(element.ActualWidth / 2, element.ActualHeight / 2));
        return DisplayScreen.FromPoint(new System.Drawing.Point((int)p.X, (int)p.Y));
    }
    /// <summary>
    /// A DPI that is not finite or not positive becomes 1, and other values are clamped to 0.5..4.
    /// The result is rounded to 0.1, so nearby radii share one variant. For example, an effective
    /// radius of 12.34 at dpi 1.25 gives 15.425, which becomes 15.4. Non-positive results return 0,
    /// which callers treat as no blur.
    /// </summary>
    private static double QuantizeRadius(double rawRadius, double dpi)
    {
        double safeDpi = double.IsFinite(dpi) && dpi > 0 ? Math.Clamp(dpi, .5, 4) : 1;
        double value = GlassBlurResponse.EffectiveRadius(rawRadius) * safeDpi;
        if (!double.IsFinite(value) || value <= 0) return 0;
        return Math.Clamp(Math.Max(.1, Math.Round(value, 1)), .1, 576);
    }
    /// <summary>
    /// The entry is replaced, which discards its variants and cached frame, when the wallpaper
    /// version or the screen bounds change. The cap of 8 only refuses new device names; an existing
    /// name can always be replaced.
    /// </summary>
    private static ScreenState? GetOrCreateScreen(DisplayScreen screen, long sourceVersion)
    {
        if (!Screens.TryGetValue(screen.DeviceName, out ScreenState? state) ||
            state.SourceVersion != sourceVersion || state.Screen.Bounds != screen.Bounds)
        {
            if (Screens.Count >= 8 && !Screens.ContainsKey(screen.DeviceName)) return null;
            state = new ScreenState { Screen = screen, SourceVersion = sourceVersion };
            Screens[screen.DeviceName] = state;
        }
        return state;
    }

    /// <summary>
    /// Because radii are quantized to 0.1, the 0.05 tolerance acts as an exact match. Eviction
    /// picks the oldest variant with no brush clients, then the oldest invisible one, then the
    /// oldest overall. The loop therefore leaves room for the new one, keeping at most six.
    /// </summary>
    private static BlurVariant? GetOrCreateVariant(ScreenState state, double radius)
    {
        BlurVariant? existing = state.Variants.FirstOrDefault(v => Math.Abs(v.Radius - radius) < .05);
        if (existing is not null)
        {
            existing.LastUsedTick = Environment.TickCount64;
            return existing;
        }
        while (state.Variants.Count >= MaxVariantsPerScreen)
        {
            BlurVariant? victim = state.Variants.Where(v => v.Surface.ClientCount == 0)
                                  .OrderBy(v => v.LastUsedTick).FirstOrDefault()
                              ?? state.Variants.Where(v => !Visible(v)).OrderBy(v => v.LastUsedTick).FirstOrDefault()
                              ?? state.Variants.OrderBy(v => v.LastUsedTick).FirstOrDefault();
            if (victim is null) break;
            state.Variants.Remove(victim);
        }
        BlurVariant fresh = new() { Radius = radius, LastUsedTick = Environment.TickCount64 };
        state.Variants.Add(fresh);
        return fresh;
    }
    /// <summary>
    /// StateChanged is hooked once per window, so minimizing or restoring it triggers
    /// WallpaperGlassService.Notify. The same window is never added twice to one variant.
    /// </summary>
    private static void RegisterOwner(BlurVariant variant, Window? owner)
    {
        if (owner is null) return;
        if (!ObservedOwners.TryGetValue(owner, out _))
        {
            ObservedOwners.Add(owner, new object());
            owner.StateChanged += (_, _) => WallpaperGlassService.Notify();
        }
        if (!variant.Owners.Any(w => w.TryGetTarget(out Window? existing) && ReferenceEquals(existing, owner)))
            variant.Owners.Add(new WeakReference<Window>(owner));
    }
    /// <summary>
    /// Returns null without doing any work when there is no wallpaper service or dispatcher, the
    /// radius is not positive, or the screen has no video. VerifyAccess throws when called off the
    /// dispatcher thread.
    /// </summary>
    internal static BitmapSource? GetFrame(DisplayScreen screen, double rawRadius, double dpi, Window? owner,
        FrameworkElement? element = null)
    {
        var host = CurrentWallpaper();
        var dispatcher = CurrentDispatcher();
        if (host is null || dispatcher is null || rawRadius <= 0 || !IsVideo(screen)) return null;
        dispatcher.VerifyAccess();
        double radius = QuantizeRadius(rawRadius, dpi);
        if (radius <= 0) return null;
        ScreenState? state = GetOrCreateScreen(screen, host.PresentationVersion);
        if (state is null) return null;
        BlurVariant? variant = GetOrCreateVariant(state, radius);
        RegisterOwner(variant, owner);
        // The timer is rebuilt when the dispatcher changes, and the exit hook is registered at
        // that moment.
        if (_timer is null || !ReferenceEquals(_timer.Dispatcher, dispatcher))
        {
            _timer?.Stop();
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                     { Interval = TimeSpan.FromMilliseconds(PollIntervalMilliseconds) };
            _timer.Tick += (_, _) => Tick();
            SubscribeExit(Invalidate);
        }
        // Called on every request, because Tick stops the timer once no screens remain.
        _timer.Start();
        // Rendering is asynchronous, so a first request usually returns null or the fallback
        // below. The bitmap shows up on a later call after PublishDynamicFrame.
        Kick(state);
        if (variant.Bitmap is not null) return variant.Bitmap;
        // During a brief desktop-owner swap, keep the element's previous live
        // surface instead of flashing through the CLEAR translucent fallback.
        if (element is not null && ElementBindings.TryGetValue(element, out ElementBinding? binding) &&
            binding.Screen?.TryGetTarget(out ScreenState? previousScreen) == true &&
            ReferenceEquals(previousScreen, state) && previousScreen.SourceVersion == host.PresentationVersion)
        {
            // The fallback applies only when the element's earlier binding points at this exact
            // ScreenState object and the wallpaper version is unchanged.
            if (binding.Variant?.TryGetTarget(out BlurVariant? previousVariant) == true &&
                previousVariant.Bitmap is not null)
                return previousVariant.Bitmap;
            if (binding.LastBitmap?.TryGetTarget(out BitmapSource? previousBitmap) == true)
                return previousBitmap;
        }
        return null;
    }
    /// <summary>
    /// Dead weak references are removed as a side effect. A variant with no live owners counts as
    /// invisible.
    /// </summary>
    private static bool Visible(BlurVariant v)
    {
        v.Owners.RemoveAll(w => !w.TryGetTarget(out _));
        return v.Owners.Any(w => w.TryGetTarget(out Window? owner) && owner.IsVisible && owner.WindowState != WindowState.Minimized);
    }
    /// <summary>
    /// Invisible variants go at once. Visible ones with no brush clients go after 5000 ms unused,
    /// so a variant requested without an owner window is dropped by the next Kick.
    /// </summary>
    private static void PruneVariants(ScreenState state, long now)
    {
        state.Variants.RemoveAll(v => !Visible(v) || (v.Surface.ClientCount == 0 && now - v.LastUsedTick > 5000));
    }
    /// <summary>
    /// Under a test host, enablement comes from settings and high contrast; otherwise from
    /// ClearGlassService.EffectsAllowed. If it is disabled, or both the main and secondary blur are
    /// zero, all cached state is discarded.
    /// </summary>
    internal static void Tick()
    {
        var settings = CurrentSettings();
        bool enabled = _testHost is not null
            ? settings?.LiquidGlassEnabled == true && !SystemParameters.HighContrast
            : ClearGlassService.EffectsAllowed;
        GlassMaterialPolicy.MaterialStyle(settings?.GlassMaterialStyle);
        double blur = settings is null ? 0 : GlassParameters.Read(settings).Blur;
        double secondaryBlur = settings is null ? 0 : ClearGlassService.SecondaryWorkspaceBlur(settings);
        if (!enabled || settings is null || (blur <= 0 && secondaryBlur <= 0))
        {
            Invalidate();
            return;
        }

        long now = Environment.TickCount64;
        // Two visible SydaFen windows can require different blur radii on the
        // same screen. Do not require every window's active streamed frame to
        // share a version, or the whole local material health fails on a busy
        // wallpaper and falls back to flat fill.
        foreach (string key in Screens.Keys.ToArray())
        {
            ScreenState state = Screens[key];
            // Screens no longer showing video are dropped, and so are screens whose variants were
            // all pruned.
            if (!IsVideo(state.Screen))
            {
                Screens.Remove(key);
                continue;
            }
            PruneVariants(state, now);
            if (state.Variants.Count == 0) Screens.Remove(key);
        }
        // Nothing is left to animate, so the timer stops until the next GetFrame starts it again.
        if (Screens.Count == 0)
        {
            _timer?.Stop();
            LastStatus = "idle";
            return;
        }
        // Each screen is tried at most once, starting from _cursor, and the loop stops at the
        // first screen that launched a job. With 3 screens and _cursor 4, index 1 is tried first
        // and _cursor becomes 2.
        var attempts = Screens.Values.ToArray();
        for (int i = 0; i < attempts.Length; i++)
        {
            _cursor %= attempts.Length;
            if (Kick(attempts[_cursor++])) break;
        }
    }

    /// <summary>
    /// Runs after a job completes. It starts the first screen, in dictionary order, that has
    /// pending work.
    /// </summary>
    private static void KickAnyPending()
    {
        if (_busy) return;
        foreach (ScreenState state in Screens.Values.ToArray())
            if (Kick(state)) break;
    }

    /// <summary>
    /// Returns true only when a job was launched. A capture happens when no frame is cached or the
    /// capture interval has passed, unless the screen is inside its retry window. Without a
    /// capture, only variants that are dirty, lack a bitmap, or were rendered from an older frame
    /// are rendered again.
    /// </summary>
    private static bool Kick(ScreenState state)
    {
        long now = Environment.TickCount64;
        if (_busy) return false;
        PruneVariants(state, now);
        var visible = state.Variants.Where(Visible).ToArray();
        if (visible.Length == 0) return false;
        bool capture = state.Jpeg is null || now - state.LastCapture >= CaptureIntervalMilliseconds;
        if (capture && now < state.RetryAfter) capture = false;
        var work = capture ? visible : visible.Where(v => v.Dirty || v.Bitmap is null || v.FrameVersion != state.FrameVersion).ToArray();
        // There is no cached frame and no capture is allowed, so there is nothing to render from.
        if (!capture && state.Jpeg is null) return false;
        if (work.Length == 0) return false;
        var wallpaper = CurrentWallpaper();
        var dispatcher = CurrentDispatcher();
        if (wallpaper is null || dispatcher is null || dispatcher.HasShutdownStarted) return false;
        // The values are copied into locals so the background job does not read ScreenState fields
        // off the dispatcher. Each job records its flags as they were at this moment.
        _busy = true;
        string device = state.Screen.DeviceName;
        bool primary = state.Screen.Primary;
        int physW = state.Screen.Bounds.Width, physH = state.Screen.Bounds.Height;
        byte[]? jpeg = state.Jpeg;
        long version = state.FrameVersion;
        var jobs = work.Select(v => (variant: v, radius: v.Radius, frame: v.FrameVersion, dirty: v.Dirty, bitmap: v.Bitmap is not null)).ToArray();
        Task.Run(async () =>
        {
            var rendered = new List<(BlurVariant variant, BitmapSource? bitmap)>(jobs.Length);
            long renderedVersion = version;
            bool attempted = false;
            try
            {
                if (capture)
                {
                    attempted = true;
                    var frame = await wallpaper.CaptureGlassFrameAsync(device, primary).ConfigureAwait(false);
                    byte[]? framePixels = frame?.GlassFrame;
                    // Only frames of 1 to 10000 bytes are accepted. Otherwise the previous cached
                    // frame and its version are kept, and rendering falls back to it.
                    if (framePixels is { Length: > 0 and <= 10000 })
                    {
                        jpeg = framePixels;
                        renderedVersion = frame!.GlassFrameVersion;
                    }
                }
                if (jpeg is not null)
                {
                    foreach (var job in jobs)
                    {
                        // With a capture, every visible variant is a job, but only those that are
                        // dirty, lack a bitmap or are behind the frame version are re-rendered.
                        if (job.dirty || renderedVersion != job.frame || !job.bitmap)
                            rendered.Add((job.variant, RenderFrame(jpeg, physW, physH, job.radius)));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or FormatException
                                                         or InvalidOperationException or System.Runtime.InteropServices.ExternalException
                                                         or NotSupportedException or OutOfMemoryException)
            {
                // These failures clear the frame, which triggers the back-off. Other exception
                // types are not caught here, but the finally block still runs.
                jpeg = null;
            }
            finally
            {
                // _busy is always cleared, on the dispatcher when it is still running.
                if (!dispatcher.HasShutdownStarted)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        _busy = false;
                        // If the screen entry was replaced or the wallpaper version moved on while
                        // the job ran, the results are discarded and the next pending screen is
                        // kicked.
                        if (!Screens.TryGetValue(device, out ScreenState? still) ||
                            !ReferenceEquals(still, state) || state.SourceVersion != wallpaper.PresentationVersion) { KickAnyPending(); return; }
                        // A failed attempt also counts, so the capture interval paces retries too.
                        if (attempted) state.LastCapture = Environment.TickCount64;
                        if (jpeg is null)
                        {
                            // Blocks captures for 800 + 1200 = 2000 ms. The previously cached
                            // state.Jpeg is left untouched.
                            state.RetryAfter = Environment.TickCount64 + PollIntervalMilliseconds + 1200;
                            LastStatus = "video-sample-unavailable";
                            return;
                        }
                        state.Jpeg = jpeg;
                        state.FrameVersion = renderedVersion;
                        bool anyChanged = false;
                        foreach (var r in rendered)
                        {
                            var variant = r.variant;
                            var bitmap = r.bitmap;
                            // A variant evicted while the job ran is skipped, and so is a render
                            // that RenderFrame rejected.
                            if (state.Variants.Contains(variant) && bitmap is not null)
                            {
                                bool changed = variant.Surface.Publish(bitmap);
                                variant.FrameVersion = renderedVersion;
                                variant.Dirty = false;
                                LastStatus = "live-video-ready";
                                if (changed) anyChanged = true;
                            }
                        }
                        // Notifies only when at least one surface reports that its image actually
                        // changed.
                        if (anyChanged) WallpaperGlassService.PublishDynamicFrame();
                        KickAnyPending();
                    });
                }
                else _busy = false;
            }
        });
        return true;
    }
    /// <summary>
    /// Attaches only to a screen and variant that already exist, so GetFrame must first have run
    /// with the same radius and DPI. When an element is given, its binding is refreshed for
    /// GetFrame's fallback and UntrackElement.
    /// </summary>
    internal static void TrackBrush(DisplayScreen screen, double rawRadius, double dpi, ImageBrush brush, Window? owner = null, FrameworkElement? element = null)
    {
        if (!Screens.TryGetValue(screen.DeviceName, out var state)) return;
        double radius = QuantizeRadius(rawRadius, dpi);
        if (radius <= 0) return;
        var variant = state.Variants.FirstOrDefault(v => Math.Abs(v.Radius - radius) < .05);
        if (variant is null) return;
        if (element is not null)
        {
            ElementBinding binding = ElementBindings.GetOrCreateValue(element);
            // WPF can reuse a WindowChrome control's visual tree across a dock
            // stop/start. If the old ImageBrush is replaced before its tree
            // unloads, WPF dispatcher-detaches that old brush after the control
            // moves to its new owner/desktop, so its Surface.Untrack never
            // reaches the helper. Remove the exact superseded brush immediately
            // instead of relying on an unload event's visual-tree closure.
            if (binding.Variant?.TryGetTarget(out BlurVariant? previous) == true &&
                binding.Brush?.TryGetTarget(out ImageBrush? previousBrush) == true &&
                !ReferenceEquals(previousBrush, brush))
            {
                previous.Surface.Untrack(previousBrush);
                if (owner is not null && !ReferenceEquals(previous, variant) && !previous.Surface.HasOwner(owner))
                    previous.Owners.RemoveAll(w => !w.TryGetTarget(out Window? other) || ReferenceEquals(other, owner));
            }
            binding.Screen = new WeakReference<ScreenState>(state);
            binding.Variant = new WeakReference<BlurVariant>(variant);
            binding.Brush = new WeakReference<ImageBrush>(brush);
            // The last bitmap comes from the variant or, failing that, from the brush's current
            // image, so the GetFrame fallback has something to show.
            BitmapSource? lastBitmap = variant.Bitmap ?? brush.ImageSource as BitmapSource;
            if (lastBitmap is not null) binding.LastBitmap = new WeakReference<BitmapSource>(lastBitmap);
        }
        RegisterOwner(variant, owner);
        variant.Surface.Track(brush, owner);
    }
    /// <summary>
    /// Detaches the element's bound brush from its surface. The owner window is dropped from the
    /// variant only when the surface no longer has that owner. Dead owner references are pruned in
    /// the same pass.
    /// </summary>
    internal static void UntrackElement(FrameworkElement element)
    {
        if (!ElementBindings.TryGetValue(element, out ElementBinding? binding)) return;
        if (binding.Variant?.TryGetTarget(out BlurVariant? variant) == true && binding.Brush?.TryGetTarget(out ImageBrush? brush) == true)
        {
            variant.Surface.Untrack(brush);
            var owner = Window.GetWindow(element);
            if (owner is not null && !variant.Surface.HasOwner(owner))
                variant.Owners.RemoveAll(w => !w.TryGetTarget(out Window? other) || ReferenceEquals(other, owner));
        }
        ElementBindings.Remove(element);
    }
    /// <summary>
    /// Rejects payloads over 10000 bytes, multi-frame images and images outside 4..384 pixels on
    /// either side, returning null. The stream is rewound because the decoder has already read from
    /// it. The "purefrosted" material style selects its own saturation and gain for the current
    /// theme.
    /// </summary>
    internal static BitmapSource? RenderFrame(byte[] jpeg, int physicalWidth, int physicalHeight, double radius)
    {
        if (jpeg.Length is < 1 or > 10_000) return null;
        using var stream = new MemoryStream(jpeg, writable: false);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None);
        if (decoder.Frames.Count != 1) return null;
        int width = decoder.Frames[0].PixelWidth, height = decoder.Frames[0].PixelHeight;
        if (width is < 4 or > 384 || height is < 4 or > 384) return null;
        stream.Position = 0;
        bool purefrosted = GlassMaterialPolicy.MaterialStyle(CurrentSettings()?.GlassMaterialStyle) == "purefrosted";
        double saturation = purefrosted
            ? FrostMaterial.PureFrostedSaturation(ThemeService.IsDark)
            : FrostMaterial.BackdropSaturation(ThemeService.IsDark);
        double gain = purefrosted
            ? FrostMaterial.PureFrostedGain(ThemeService.IsDark)
            : FrostMaterial.BackdropGain(ThemeService.IsDark);
        return WallpaperGlassService.Render(stream, GlassSource.Jpeg, width, height, physicalWidth, physicalHeight, radius, Colors.Black, saturation, gain);
    }
    /// <summary>
    /// When called off the dispatcher thread, it re-queues itself asynchronously. Setting the timer
    /// to null makes the next GetFrame build a new one. An in-flight job is not cancelled; its
    /// results fail the Screens lookup, are discarded, and the job clears _busy.
    /// </summary>
    internal static void Invalidate()
    {
        var dispatcher = CurrentDispatcher();
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Invalidate); return;
        }
        Screens.Clear();
        ElementBindings.Clear();
        _timer?.Stop();
        _timer = null;
        LastStatus = "idle";
    }
}
