/*
 * Keeps a glass material painted on the app's windows and keeps the app-wide glass and text
 * brushes up to date. Initialize runs once on the UI thread. It subscribes to theme, appearance,
 * wallpaper, live-capture and system events, registers a Window.Loaded class handler that attaches
 * a WindowMaterial to each listed window type, and calls Publish to rebuild resource brushes.
 * Refresh collapses bursts of change events into one background pass: Publish, then
 * SurfacePolicyChanged, then Changed. Each active WindowMaterial answers Changed by repainting its
 * plates. For each plate, Paint tries a preset face, then a live or wallpaper capture rendered
 * synchronously or on a worker task, then a composed wallpaper brush, then a flat tint. Edge
 * adorners draw the rim unless the rendered image already contains it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Win32;
using SydaFen.Views;

namespace SydaFen.Services.Appearance;

public static class ClearGlassService
{
    /// <summary>
    /// Weak map from each attached window to its WindowMaterial. An entry does not keep its window
    /// alive, so a collected window drops its material without explicit removal. WindowLoaded
    /// creates entries lazily through GetValue, so each window gets at most one material.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowMaterial> Windows = new();
    /// <summary>
    /// Weak map: last mean luma measured on a surface.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, StrongBox<float>> LastMeanLuma = new();
    /// <summary>
    /// One brush token per Resolve key, such as "main" or "edge". Brush(key) creates a token on
    /// first use. Every Publish writes a freshly resolved color into every token created so far, so
    /// brushes handed out earlier follow theme changes.
    /// </summary>
    private static readonly Dictionary<string, GlassBrushToken> LiveBrushes = new();
    /// <summary>
    /// Short type names of the windows that WindowLoaded attaches and that Publish re-applies the
    /// system backdrop to, compared ordinally. Types tested elsewhere, such as SettingsWindow or
    /// LaunchpadWindow, are not in this set, so WindowLoaded never attaches them.
    /// </summary>
    private static readonly HashSet<string> ManagedWindows = new(StringComparer.Ordinal)
    {
        "DockWindow", "TopBarWindow", "WidgetWindow", "FileZoneWindow", "WidgetGalleryWindow",
        "ClipboardHistoryWindow", "ProcessInspectorWindow", "LyricsOverlayWindow", "LyricsSettingsWindow",
        "PomodoroNotifyWindow", "PomodoroMiniWindow", "WindowPreviewWindow", "WidgetEditorWindow",
        "GlassStudioWindow", "AuthGateWindow", "UtilityHubWindow", "TrayPopupWindow"
    };
    /// <summary>
    /// Live-capture keys whose new frames arrived while their surface was animating.
    /// FlushDeferredLiveFrames empties the set once IsKeyDeferred reports the animation idle.
    /// </summary>
    private static readonly HashSet<string> DeferredLiveKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by Initialize and cleared by Exit. While it is null, nearly every entry point returns at
    /// once, and IsInitialized reports false.
    /// </summary>
    private static Application? _application;
    /// <summary>
    /// True while a Refresh pass is pending on the dispatcher, so any number of change events
    /// before that pass runs lead to a single Publish.
    /// </summary>
    private static bool _queued;
    /// <summary>
    /// Bumped by every Publish. Each WindowMaterial keeps its own copy and re-runs GlassReadability
    /// only when the two differ, or after a move, resize or reattach resets its copy to -1.
    /// </summary>
    private static int _inkVersion;
    /// <summary>
    /// Created on the first deferral and restarted on each later one, so it fires 100 ms after the
    /// most recent deferred frame. It stops once no deferred keys remain.
    /// </summary>
    private static DispatcherTimer? _deferredLiveTimer;
    /// <summary>
    /// Guards RepaintAllImmediate the same way _queued guards Refresh: one render-priority pass
    /// pending at a time.
    /// </summary>
    private static bool _immediateRepaintQueued;

    /// <summary>
    /// Opacity given to hub and settings shells. It is also the upper clamp for strength in Tint,
    /// LiquidSurfaceTint and MaterialTint.
    /// </summary>
    internal const double FixedWorkbenchOpacity = 0.95;

    /// <summary>
    /// Recomputed in Initialize and in every Publish. It is true only when the running Application
    /// is App, its LiquidGlassEnabled setting is on and SafeMode is not active.
    /// </summary>
    public static bool Enabled { get; private set; }
    /// <summary>
    /// Set only by Publish: Enabled and not in high-contrast mode. Almost every render path checks
    /// it before using captures or effects.
    /// </summary>
    public static bool EffectsAllowed { get; private set; }
    /// <summary>
    /// Evaluated on every read, never cached. It requires: no high contrast; transparency not
    /// switched off in the user's personalization settings; not a remote session; and a rendering
    /// tier above 0 in the high word of RenderCapability.Tier, meaning at least partial hardware
    /// acceleration.
    /// </summary>
    public static bool NativeEffectsAllowed =>
        !SystemParameters.HighContrast &&
        ReadSystemTransparencyEnabled() &&
        !DisplayScreen.IsTerminalServerSession &&
        System.Windows.Media.RenderCapability.Tier >> 16 > 0;
    /// <summary>
    /// True when the system turns client-area animations off. The top bar's pointer-following
    /// highlight is skipped in that case.
    /// </summary>
    public static bool ReducedMotion => !SystemParameters.ClientAreaAnimation;
    public static event Action? Changed;
    internal static event Action? SurfacePolicyChanged;
    /// <summary>
    /// Raised by RecordPanelLuminance only when a panel's measured mean luma moves by at least
    /// 0.005.
    /// </summary>
    internal static event Action<FrameworkElement, float>? PanelLuminanceChanged;

    internal static bool IsInitialized => _application is not null;

    /// <summary>
    /// These window types paint with the neutral liquid material whatever the theme. The paint
    /// paths use LiquidSurfaceTint(false, …), force the dark and lens-ice flags to false and pass
    /// "liquid" as the theme id for them. They also skip the preset face and theme-based custom
    /// tint.
    /// </summary>
    internal static bool IsExcludedFromThemeMaterial(string? windowTypeName) =>
        windowTypeName is "DockWindow" or "WidgetWindow" or "FileZoneWindow" or "LaunchpadWindow"
            or "TrayPopupWindow";

    /// <summary>
    /// Decides whether a panel registers a live desktop capture target. Either a window-type match
    /// or a panel-name match is enough. For example, the top bar qualifies through its "Bar" panel
    /// name even though its window type is not listed.
    /// </summary>
    internal static bool UsesLiveDesktopBackdrop(string? windowTypeName, string? panelName) =>
        windowTypeName is "DockWindow" or "TrayPopupWindow" or "LaunchpadWindow" or "UtilityHubWindow" ||
        panelName is "DockGlassLayer" or "TrayGlassShell" or "ControlCenterShell" or "ThemingCenterShell"
            or "Bar" or "LauncherShell" or "HubShell";

    /// <summary>
    /// A named element uses its name as the key, so same-named elements in different windows share
    /// one capture target. An unnamed element gets the window type name (or "Window"), a colon and
    /// the runtime identity hash of the element. That key is unique to the element instance for its
    /// lifetime.
    /// </summary>
    internal static string LiveTargetKey(string? windowTypeName, FrameworkElement element) =>
        string.IsNullOrEmpty(element.Name)
            ? $"{windowTypeName ?? "Window"}:{RuntimeHelpers.GetHashCode(element)}"
            : element.Name;

    /// <summary>
    /// Returns the mean luma last recorded for the element by a full-glass render. When no render
    /// has been recorded, it reports a mid-grey 0.5 and returns false, so callers can tell a real
    /// measurement from the default.
    /// </summary>
    internal static bool TryGetMeanLuma(FrameworkElement element, out float meanLuma)
    {
        if (LastMeanLuma.TryGetValue(element, out StrongBox<float> box))
        {
            meanLuma = box.Value;
            return true;
        }
        meanLuma = 0.5f;
        return false;
    }

    /// <summary>
    /// The box starts at -1, so the first measured luma always differs and raises
    /// PanelLuminanceChanged. After that, small jitter is ignored. A move from 0.500 to 0.503 is
    /// dropped; a move from 0.500 to 0.510 updates the box and raises the event.
    /// </summary>
    private static void RecordPanelLuminance(FrameworkElement element, float meanLuma)
    {
        StrongBox<float> box = LastMeanLuma.GetValue(
            element,
            static _ => new StrongBox<float>(-1f));
        if (MathF.Abs(box.Value - meanLuma) < 0.005f)
        {
            return;
        }

        box.Value = meanLuma;
        PanelLuminanceChanged?.Invoke(element, meanLuma);
    }

    /// <summary>
    /// Must run on the application's dispatcher thread; VerifyAccess throws otherwise. A second
    /// call returns immediately. Only windows that raise Loaded after the class handler is
    /// registered reach WindowLoaded.
    /// </summary>
    public static void Initialize(Application app)
    {
        if (_application is not null)
        {
            return;
        }

        app.Dispatcher.VerifyAccess();
        _application = app;
        // Initialized before Publish, which calls StableGlassInk.RememberThemeText.
        StableGlassInk.Initialize();
        Enabled = app is App current && current.Settings.LiquidGlassEnabled && !SafeMode.Active;
        // A class handler sees the Loaded event of every Window instance. WindowLoaded then
        // narrows that down to this app's managed types.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(WindowLoaded));
        ThemeService.ThemeChanged += Refresh;
        AppearanceService.Changed += Refresh;
        WallpaperGlassService.Updated += WallpaperUpdated;
        // The capture service is initialized before its FramesUpdated event is subscribed.
        LiveBackdropCaptureService.Initialize(app);
        LiveBackdropCaptureService.FramesUpdated += OnLiveBackdropFramesUpdated;
        if (app is App wallpaperApp)
        {
            wallpaperApp.Wallpaper.PresentationChanged += VideoChanged;
        }
        SystemEvents.UserPreferenceChanged += PreferenceChanged;
        SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        SystemEvents.SessionSwitch += SessionChanged;
        SystemParameters.StaticPropertyChanged += ParametersChanged;
        app.Exit += Exit;
        // The first Publish fills the resource brushes and sets EffectsAllowed, which nothing else
        // in Initialize sets.
        Publish();
    }

    /// <summary>
    /// Runs for every loaded Window. It ignores windows from other assemblies and types not in
    /// ManagedWindows. Resume returns early when the material is already active, so a repeated
    /// Loaded event on the same window is harmless.
    /// </summary>
    private static void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window ||
            window.GetType().Assembly != typeof(App).Assembly ||
            !ManagedWindows.Contains(window.GetType().Name))
        {
            return;
        }
        try
        {
            WindowMaterial material = Windows.GetValue(window, static current => new WindowMaterial(current));
            material.Resume();
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or ArgumentException or System.Windows.Markup.XamlParseException)
        {
            App.Log("(glass) attach: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A dynamic wallpaper presentation changed: drop the dynamic glass cache first, so the
    /// coalesced refresh samples the new state.
    /// </summary>
    private static void VideoChanged()
    {
        DynamicWallpaperGlassService.Invalidate();
        Refresh();
    }

    /// <summary>
    /// Raises Changed immediately without Publish. Plates repaint, but resource brushes and the
    /// Enabled/EffectsAllowed flags keep their current values; call Refresh when those inputs
    /// changed.
    /// </summary>
    internal static void RepaintThemeNow()
    {
        if (_application is not null)
        {
            EmitChanged();
        }
    }

    /// <summary>
    /// A new wallpaper sample only needs plates repainted, so Changed is raised without
    /// republishing resources.
    /// </summary>
    private static void WallpaperUpdated()
    {
        EmitChanged();
    }

    private static void EmitChanged()
    {
        SafeInvoke(Changed);
    }

    /// <summary>
    /// Invokes each subscriber separately, so one of the listed exception types from a subscriber
    /// is logged and the rest still run. Any other exception type propagates and skips the
    /// remaining subscribers.
    /// </summary>
    private static void SafeInvoke(Action? multicast)
    {
        if (multicast is null)
        {
            return;
        }

        foreach (Action subscriber in multicast.GetInvocationList())
        {
            try
            {
                subscriber();
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or ArgumentException or System.Windows.Markup.XamlParseException)
            {
                App.Log("(glass) surface update: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Only the Desktop preference category is treated as a possible wallpaper change.
    /// </summary>
    internal static bool PreferenceChangesWallpaper(UserPreferenceCategory category) =>
        category == UserPreferenceCategory.Desktop;

    /// <summary>
    /// Every preference category triggers a Refresh. Only Desktop also invalidates the cached
    /// wallpaper sample.
    /// </summary>
    private static void PreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (PreferenceChangesWallpaper(e.Category))
        {
            WallpaperGlassService.Invalidate();
        }
        Refresh();
    }

    /// <summary>
    /// After a session switch, the cached wallpaper sample is discarded before refreshing.
    /// </summary>
    private static void SessionChanged(object sender, SessionSwitchEventArgs e)
    {
        WallpaperGlassService.Invalidate();
        Refresh();
    }

    /// <summary>
    /// Monitor layout or resolution changes alter screen geometry, so the wallpaper sample is
    /// invalidated before refreshing.
    /// </summary>
    private static void DisplaysChanged(object? sender, EventArgs e)
    {
        WallpaperGlassService.Invalidate();
        Refresh();
    }

    private static void ParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// Undoes every subscription made in Initialize, including the static SystemEvents and
    /// SystemParameters handlers. It then drops all subscribers of this class's own events and
    /// nulls _application, so later calls into the service return early. The Window.Loaded class
    /// handler cannot be unregistered and stays in place.
    /// </summary>
    private static void Exit(object sender, ExitEventArgs e)
    {
        ThemeService.ThemeChanged -= Refresh;
        AppearanceService.Changed -= Refresh;
        WallpaperGlassService.Updated -= WallpaperUpdated;
        LiveBackdropCaptureService.FramesUpdated -= OnLiveBackdropFramesUpdated;
        LiveBackdropCaptureService.Shutdown();
        if (_application is App wallpaperApp)
        {
            wallpaperApp.Wallpaper.PresentationChanged -= VideoChanged;
        }
        SystemEvents.UserPreferenceChanged -= PreferenceChanged;
        SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
        SystemEvents.SessionSwitch -= SessionChanged;
        SystemParameters.StaticPropertyChanged -= ParametersChanged;
        Changed = null;
        SurfacePolicyChanged = null;
        PanelLuminanceChanged = null;
        _application = null;
    }

    /// <summary>
    /// Builds the set of native window handles the live capture service must leave out of what it
    /// captures. That set is the app's own visible layered surfaces, plus the top bar's open
    /// Control Center and Theming Center popups, which have their own HWNDs. The full current set
    /// is passed on every call.
    /// </summary>
    internal static void SyncLiveExcludedWindows()
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // 12 is only the initial capacity; the list grows as needed.
        List<IntPtr> excluded = new(12);
        foreach (Window dependencyWindow in app.Windows)
        {
            string typeName = dependencyWindow.GetType().Name;
            // The pattern binds tighter than &&, so this reads as IsVisible && (typeName is one of
            // these names).
            bool layeredSurface = dependencyWindow.IsVisible &&
                                   typeName is "DockWindow" or "TopBarWindow" or "TrayPopupWindow"
                                       or "LaunchpadWindow" or "WindowPreviewWindow"
                                       or "DockAttentionPopWindow" or "UtilityHubWindow";
            if (layeredSurface)
            {
                // The handle is zero until the window's HwndSource exists, so such windows are
                // skipped.
                IntPtr windowHandle = new WindowInteropHelper(dependencyWindow).Handle;
                if (windowHandle != IntPtr.Zero)
                {
                    excluded.Add(windowHandle);
                }
            }

            // Only the top bar hosts the two popups checked below.
            if (typeName != "TopBarWindow")
            {
                continue;
            }

            foreach (string popupName in new[] { "ControlCenterPopup", "ThemingCenterPopup" })
            {
                // A popup's child is rendered in its own HwndSource, so that source's handle is
                // excluded. Closed popups, popups with no child and popups whose source is not yet
                // created are skipped.
                if (dependencyWindow.FindName(popupName) is not Popup popup ||
                    !popup.IsOpen ||
                    popup.Child is null ||
                    PresentationSource.FromVisual(popup.Child) is not HwndSource popupSource ||
                    popupSource.Handle == IntPtr.Zero)
                {
                    continue;
                }
                excluded.Add(popupSource.Handle);
            }
        }
        LiveBackdropCaptureService.SetExcludedWindows(excluded.ToArray());
    }

    /// <summary>
    /// Called when a live surface becomes visible. If no element is given, effects are off, high
    /// contrast is on, or no on-screen rectangle can be computed, it only asks for an immediate
    /// capture and repaints the window. Otherwise it first registers or moves the element's capture
    /// target to its physical rectangle, then requests the capture and repaints. TryRepaintWindow
    /// does nothing when the window has no material or cannot paint.
    /// </summary>
    internal static void NotifyLiveSurfaceOpened(Window window, FrameworkElement? element = null)
    {
        SyncLiveExcludedWindows();
        if (element is null || !EffectsAllowed || SystemParameters.HighContrast ||
            !TryComputePhysicalScreenRect(element, out Rect physicalRect))
        {
            LiveBackdropCaptureService.RequestImmediateCapture();
            TryRepaintWindow(window);
            return;
        }

        string windowTypeName = window.GetType().Name;
        // Tray popups and the two center shells are flagged as submenu targets when registered
        // with the capture service.
        bool submenu = windowTypeName == "TrayPopupWindow" ||
                       element.Name is "ControlCenterShell" or "ThemingCenterShell";
        LiveBackdropCaptureService.RegisterOrUpdateTarget(
            LiveTargetKey(windowTypeName, element),
            physicalRect,
            submenu);
        LiveBackdropCaptureService.RequestImmediateCapture();
        TryRepaintWindow(window);
    }

    /// <summary>
    /// Captures one live frame for the element through the capture service's synchronous call, at
    /// high priority, with timeoutMs (80 by default). It returns false at once when effects are
    /// off, high contrast is on or the element has no usable screen rectangle. Otherwise it returns
    /// the capture service's result. Excluded windows are synced first so the capture omits the
    /// app's current surfaces.
    /// </summary>
    internal static bool CaptureLiveSurfaceNowSync(Window window, FrameworkElement element, int timeoutMs = 80)
    {
        SyncLiveExcludedWindows();
        return EffectsAllowed &&
               !SystemParameters.HighContrast &&
               TryComputePhysicalScreenRect(element, out Rect physicalRect) &&
               LiveBackdropCaptureService.CaptureNowSync(
                   LiveTargetKey(window.GetType().Name, element),
                   physicalRect,
                   highPriority: true,
                   timeoutMs);
    }

    /// <summary>
    /// Animating surfaces (Dock hover, Launchpad sheet slide) defer live repaints until the
    /// animation is idle, then flush once.
    /// </summary>
    private static bool IsKeyDeferred(string key, App? app)
    {
        // With no App instance, nothing is deferred and every key paints immediately.
        if (app is null)
        {
            return false;
        }

        if (string.Equals(key, "DockGlassLayer", StringComparison.Ordinal))
        {
            return app.Dock?.IsHoverAnimating ?? false;
        }

        if (string.Equals(key, "LauncherShell", StringComparison.Ordinal))
        {
            return app.Launchpad?.IsSlideAnimating ?? false;
        }

        // Only the Dock layer and the Launchpad shell keys can be deferred. Any other key is
        // painted as soon as its frame arrives.
        return false;
    }

    /// <summary>Call when the Dock hover or Launchpad slide animation commits.</summary>
    internal static void NotifySmoothAnimationIdle()
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted)
        {
            return;
        }
        // DeferredLiveKeys and the timer are used on the dispatcher thread, so a call from another
        // thread re-posts itself there at Background priority.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(NotifySmoothAnimationIdle));
            return;
        }

        FlushDeferredLiveFrames();
    }

    /// <summary>
    /// Paints only the deferred keys whose animation has ended and leaves the rest pending for the
    /// next timer tick. Example: with DockGlassLayer and LauncherShell deferred, a Dock whose hover
    /// finished and a Launchpad still sliding, only DockGlassLayer is painted and the timer keeps
    /// running. The timer stops once the set is empty.
    /// </summary>
    private static void FlushDeferredLiveFrames()
    {
        if (DeferredLiveKeys.Count == 0)
        {
            _deferredLiveTimer?.Stop();
            return;
        }

        // Prefers the instance given to Initialize and falls back to Application.Current when that
        // one is not App.
        App? paintGateApp = _application as App ?? Application.Current as App;
        // Collected into a separate set because DeferredLiveKeys cannot be modified while it is
        // being enumerated.
        HashSet<string> flush = new(StringComparer.Ordinal);
        foreach (string key in DeferredLiveKeys)
        {
            if (!IsKeyDeferred(key, paintGateApp))
            {
                flush.Add(key);
            }
        }

        if (flush.Count == 0)
        {
            return;
        }

        foreach (string key in flush)
        {
            DeferredLiveKeys.Remove(key);
        }

        if (DeferredLiveKeys.Count == 0)
        {
            _deferredLiveTimer?.Stop();
        }

        PaintLiveKeys(flush);
    }

    /// <summary>
    /// Asks every window material to repaint the plates whose live key is in keySet. A hidden
    /// TopBarWindow is still included, so its popup plates can repaint. Each plate still checks its
    /// own element's visibility. A changed Launchpad key also refreshes the Launchpad directly, but
    /// only while it is shown, not hiding and not sliding.
    /// </summary>
    private static void PaintLiveKeys(HashSet<string> keySet)
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted || keySet.Count == 0)
        {
            return;
        }

        foreach (Window dependencyWindow in app.Windows)
        {
            bool drivesMaterial = dependencyWindow.IsVisible ||
                                  dependencyWindow.GetType().Name == "TopBarWindow";
            if (drivesMaterial &&
                Windows.TryGetValue(dependencyWindow, out WindowMaterial? windowMaterial))
            {
                windowMaterial.PaintMatchingLiveKeys(keySet);
            }
        }

        // The Launchpad is not in ManagedWindows and has no WindowMaterial, so its live background
        // is refreshed here instead.
        if (keySet.Contains("LauncherShell") &&
            app is App launchpadApp &&
            launchpadApp.Launchpad is { IsVisible: true, IsHiding: false } activeLaunchpad &&
            !activeLaunchpad.IsSlideAnimating)
        {
            activeLaunchpad.RefreshLiveBackground();
        }
    }

    /// <summary>
    /// Handler for new capture frames. Keys whose surface is animating go into DeferredLiveKeys,
    /// and all other keys are painted immediately. Any deferral restarts the 100 ms timer through
    /// Stop and Start, so the flush happens 100 ms after the latest deferred frame. Removing and
    /// re-adding the Tick handler keeps exactly one handler attached.
    /// </summary>
    private static void OnLiveBackdropFramesUpdated(IReadOnlyCollection<string> changedKeys)
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted || changedKeys.Count == 0)
        {
            return;
        }

        App? paintGateApp = _application as App ?? Application.Current as App;
        HashSet<string> paintNow = new(StringComparer.Ordinal);
        bool deferredAny = false;
        foreach (string key in changedKeys)
        {
            if (IsKeyDeferred(key, paintGateApp))
            {
                DeferredLiveKeys.Add(key);
                deferredAny = true;
            }
            else
            {
                paintNow.Add(key);
            }
        }

        if (paintNow.Count > 0)
        {
            PaintLiveKeys(paintNow);
        }

        if (deferredAny)
        {
            _deferredLiveTimer ??= new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _deferredLiveTimer.Tick -= OnDeferredLiveTimerTick;
            _deferredLiveTimer.Tick += OnDeferredLiveTimerTick;
            _deferredLiveTimer.Stop();
            _deferredLiveTimer.Start();
        }
    }

    private static void OnDeferredLiveTimerTick(object? sender, EventArgs e)
    {
        FlushDeferredLiveFrames();
    }

    /// <summary>
    /// Schedules one coalesced refresh at Background priority. Calls from other threads are
    /// re-posted to the dispatcher. Further calls while a pass is pending return immediately. The
    /// pass publishes resources first, so SurfacePolicyChanged and Changed subscribers see the new
    /// flags and brushes. _queued is cleared at the start of the pass, so a change raised during
    /// the pass queues another one.
    /// </summary>
    public static void Refresh()
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted)
        {
            return;
        }
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(Refresh);
            return;
        }
        if (_queued)
        {
            return;
        }

        _queued = true;
        app.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            _queued = false;
            Publish();
            SafeInvoke(SurfacePolicyChanged);
            EmitChanged();
        });
    }

    /// <summary>
    /// Like Refresh, but at Render priority. It paints each visible, paintable window synchronously
    /// (preferSync) before raising Changed. Changed then makes those windows paint again through
    /// OnGlassChanged; plates with unchanged signatures return early there without re-rendering.
    /// </summary>
    internal static void RepaintAllImmediate()
    {
        Application? app = _application;
        if (app is null || app.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(RepaintAllImmediate);
            return;
        }

        if (_immediateRepaintQueued)
        {
            return;
        }

        _immediateRepaintQueued = true;
        app.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _immediateRepaintQueued = false;
            Publish();
            foreach (Window window in app.Windows)
            {
                if (window.IsVisible &&
                    Windows.TryGetValue(window, out WindowMaterial? material) &&
                    material.CanPaint)
                {
                    material.Paint(preferSync: true);
                }
            }
            EmitChanged();
        });
    }

    /// <summary>
    /// Reads EnableTransparency from the current user's personalization key. A missing key, a
    /// missing value or a non-integer value counts as enabled; only an integer 0 turns transparency
    /// off. High contrast, or a security, access or I/O error while reading, counts as disabled.
    /// </summary>
    private static bool ReadSystemTransparencyEnabled()
    {
        if (SystemParameters.HighContrast)
        {
            return false;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                writable: false);
            return key?.GetValue("EnableTransparency") is not int value || value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recomputes Enabled and EffectsAllowed first, because Resolve, Brush and the tint helpers
    /// below read them. It then bumps the ink version, rewrites the text brushes outside high
    /// contrast, recolors every existing token, and re-applies the requested system backdrop to
    /// visible non-layered managed windows. Last it writes all surface and control brushes into
    /// application resources. With no application it does nothing.
    /// </summary>
    internal static void Publish()
    {
        if (_application is null)
        {
            return;
        }

        App? current = _application as App;
        Enabled = current is not null && current.Settings.LiquidGlassEnabled && !SafeMode.Active;
        EffectsAllowed = Enabled && !SystemParameters.HighContrast;
        _inkVersion++;
        StableGlassInk.RememberThemeText();
        if (!SystemParameters.HighContrast)
        {
            // Primary and secondary text brushes are shared between the Text.* and
            // Theme.Typography.* keys.
            SolidColorBrush primaryInk = Make(ThemeService.TextPrimary);
            SolidColorBrush secondaryInk = Make(ThemeService.TextSecondary);
            _application.Resources["Text.Primary"] = primaryInk;
            _application.Resources["Text.Secondary"] = secondaryInk;
            _application.Resources["Theme.Typography.Primary"] = primaryInk;
            _application.Resources["Theme.Typography.Secondary"] = secondaryInk;
            // Widget text is black on the clear-white theme and white on every other theme, with
            // the same color for primary and secondary.
            Color widgetInk = ThemeService.IsClearWhite ? Colors.Black : Colors.White;
            _application.Resources["Widget.Text.Primary"] = Make(widgetInk);
            _application.Resources["Widget.Text.Secondary"] = Make(widgetInk);
            AppearanceService.ApplyWidgetTextBrushes();
        }
        // Tokens are recolored before the resources below are reassigned. Brush(key) returns
        // existing tokens and resolves only keys that have no token yet.
        foreach (KeyValuePair<string, GlassBrushToken> item in LiveBrushes)
        {
            item.Value.Color = Resolve(item.Key);
        }
        foreach (Window window in _application.Windows)
        {
            if (window.IsVisible && !window.AllowsTransparency && ManagedWindows.Contains(window.GetType().Name))
            {
                // Passes the window's currently requested backdrop kind back in, so the refresh
                // keeps the user's choice and only updates the result.
                BackdropService.UpdateBackdrop(window, BackdropService.GetStatus(window).Requested);
            }
        }
        ResourceDictionary resources = _application.Resources;
        // The three surface keys always get the "main" token first. When a preset face is active
        // outside high contrast, they are then overwritten with a PresetFaceBrush.
        foreach (string key in new[] { "Glass.Background", "Panel.Background", "Theme.Surface.Background" })
        {
            resources[key] = Brush("main");
        }
        if (UsesPresetFace && !SystemParameters.HighContrast)
        {
            foreach (string key in new[] { "Glass.Background", "Panel.Background", "Theme.Surface.Background" })
            {
                resources[key] = PresetFaceBrush();
            }
        }
        // Card backgrounds are white at alpha 163 (about 64%) on clear white, alpha 122 (about
        // 48%) on lens ice, and the inset token otherwise.
        resources["Card.Background"] = ThemeService.IsClearWhite
            ? Make(Color.FromArgb(163, 255, 255, 255))
            : ThemeService.IsLensIce
                ? Make(Color.FromArgb(122, 255, 255, 255))
                : Brush("inset");
        resources["Glass.Border"] = Brush("edge");
        resources["Theme.Surface.Border"] = Brush("edge");
        foreach (string key in new[] { "Mac.Glass.Fill", "Mac.Track" })
        {
            resources[key] = Brush("inset");
        }
        resources["Mac.Glass.FillHover"] = Brush("hover");
        resources["Mac.Glass.FillPressed"] = Brush("pressed");
        resources["Mac.Glass.Stroke"] = Brush("edge");
        resources["Mac.Glass.StrokeSoft"] = Brush("edge");
        resources["Mac.Scroll.Thumb"] = Brush("scroll");
        resources["Mac.Scroll.ThumbHover"] = Brush("scrollHover");
        resources["Mac.Menu.Background"] = Brush("menu");
        resources["Mac.Menu.Hover"] = Brush("selected");
        resources["Mac.Tooltip.Background"] = Brush("readable");
        resources["Glass.TextBacking"] = Brush("textBacking");
        resources["Glass.Readable"] = Brush("readable");
        resources["Glass.Inset"] = Brush("inset");
        resources["Glass.Hover"] = Brush("hover");
        resources["Glass.Pressed"] = Brush("pressed");
        resources["Glass.Selected"] = Brush("selected");
        resources["Glass.NavigationSelected"] = Brush("navigationSelected");
        resources["Glass.Color.Inset"] = Resolve("inset");
        resources["Glass.Color.Text"] = ThemeService.TextPrimary;
        resources["Glass.Color.Edge"] = Resolve("edge");
        resources["Glass.DisabledText"] = Brush("disabled");
        // Menu text takes black when the resolved menu color's luminance is 0.5 or more and white
        // below that. High contrast uses the system window-text and highlight-text brushes
        // instead.
        Color menuGlassInk = GlassReadability.Luminance(Resolve("menu")) >= 0.5
            ? Colors.Black
            : Colors.White;
        resources["Glass.Menu.Text"] = SystemParameters.HighContrast
            ? SystemColors.WindowTextBrush
            : Make(menuGlassInk);
        resources["Glass.Menu.HighlightText"] = SystemParameters.HighContrast
            ? SystemColors.HighlightTextBrush
            : Make(menuGlassInk);
        // In high contrast, every text key written above, or left from earlier, is replaced with
        // the system window-text brush, and the accent becomes the system highlight.
        if (SystemParameters.HighContrast)
        {
            foreach (string key in

                new[] { "Text.Primary", "Text.Secondary", "Theme.Typography.Primary",
                    "Theme.Typography.Secondary", "Widget.Text.Primary", "Widget.Text.Secondary" })
            {
                resources[key] = SystemColors.WindowTextBrush;
            }
            resources["Accent.Brush"] = SystemColors.HighlightBrush;
        }
    }

    /// <summary>
    /// Returns transparent while glass is disabled. Inset and Readable roles always get their flat
    /// resolved color. Without effects every other role gets the "solid" color. Otherwise it
    /// returns the material tint for the current dark flag at the given strength, or at the global
    /// opacity when none is given.
    /// </summary>
    public static Brush Surface(GlassRole role, double? strength = null)
    {
        if (!Enabled)
        {
            return Brushes.Transparent;
        }

        if (role is GlassRole.Inset or GlassRole.Readable)
        {
            return Make(Resolve(role == GlassRole.Inset ? "inset" : "readable"));
        }

        if (!EffectsAllowed)
        {
            return Make(Resolve("solid"));
        }
        double current = strength ?? AppearanceService.GlobalOpacity;
        return Make(MaterialTint(ThemeService.IsDark, current));
    }

    /// <summary>
    /// Leaves the brush as is when glass is off, when it is not a solid brush, when it is fully
    /// transparent, or when IsSemantic keeps it. Otherwise the context string picks the glass
    /// color. For example, context "ButtonHover" gives "hover", "PressedState" gives "pressed", and
    /// anything else gives "inset".
    /// </summary>
    public static Brush Background(Brush original, string context = "")
    {
        if (!Enabled || original is not SolidColorBrush brush || brush.Color.A == 0)
        {
            return original;
        }
        if (IsSemantic(brush.Color, context))
        {
            return original;
        }
        return Make(Resolve(context.Contains("Hover", StringComparison.OrdinalIgnoreCase) ? "hover" :
            context.Contains("Pressed", StringComparison.OrdinalIgnoreCase) ? "pressed" : "inset"));
    }

    /// <summary>
    /// Generic overload that forwards to the Brush version, so typed brush arguments bind without a
    /// cast.
    /// </summary>
    public static Brush Background<T>(T original, string context = "") where T : Brush
        => Background((Brush)original, context);

    /// <summary>
    /// Listed context words always count as semantic, whatever the color. Otherwise a color is
    /// semantic when its saturation, (max − min) / max, is above 0.38. Example: (200,60,60) scores
    /// 0.70 and is kept; (120,120,130) scores about 0.08 and is replaced; pure black has max 0 and
    /// is not semantic.
    /// </summary>
    public static bool IsSemantic(Color color, string context)
    {
        if (context.Contains("HotZone", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (context.Contains("ThemePreset", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("SelectionCanvas", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("Checker", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("Paper", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("Preview", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("Badge", StringComparison.OrdinalIgnoreCase) ||
            context.Contains("Quadrant", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        int maximum = Math.Max(color.R, Math.Max(color.G, color.B));
        int minimum = Math.Min(color.R, Math.Min(color.G, color.B));
        return maximum > 0 && ((maximum - minimum) / (double)maximum) > 0.38;
    }

    /// <summary>
    /// Strength is clamped to [0.05, 0.95], with 0.62 for NaN or infinity. Alpha rises linearly
    /// across that range: from 0.10 to 0.24 of black when dark, and from 0.06 to 0.18 of white when
    /// light. Example: dark at 0.5 gives 0.10 + 0.5 × 0.14 = 0.17, and 0.17 × 255 rounds to 43.
    /// </summary>
    public static Color Tint(bool dark, double strength)
    {
        double value = double.IsFinite(strength) ? Math.Clamp(strength, 0.05, FixedWorkbenchOpacity) : 0.62;
        double tintAlpha = dark ? 0.10 + ((value - 0.05) / 0.90 * 0.14) : 0.06 + ((value - 0.05) / 0.90 * 0.12);
        return Color.FromArgb((byte)Math.Round(tintAlpha * 255), dark ? (byte)0 : (byte)255, dark ? (byte)0 : (byte)255,
            dark ? (byte)0 : (byte)255);
    }

    /// <summary>
    /// Strength is clamped to [0, 0.95], with 0.18 when not finite. Dark gives a blue-grey
    /// (20,26,36) at alpha 12 + 130·s, clamped to [8, 140]. Light gives white at alpha 10 + 115·s,
    /// clamped to [6, 125]. Example: dark at 0.5 gives alpha 77; light at 0.95 gives 119.
    /// </summary>
    public static Color LiquidSurfaceTint(bool dark, double strength)
    {
        double value = double.IsFinite(strength) ? Math.Clamp(strength, 0d, FixedWorkbenchOpacity) : 0.18;
        if (dark)
        {
            byte darkAlpha = (byte)Math.Clamp(Math.Round(12d + (value * 130d)), 8d, 140d);
            return Color.FromArgb(darkAlpha, 20, 26, 36);
        }
        byte lightAlpha = (byte)Math.Clamp(Math.Round(10d + (value * 115d)), 6d, 125d);
        return Color.FromArgb(lightAlpha, 255, 255, 255);
    }

    /// <summary>
    /// Plain black or white, with the alpha taken from GlassMaterialPolicy.LayeredFallbackAlpha for
    /// the given strength.
    /// </summary>
    internal static Color LayeredFallbackTint(bool dark, double strength)
    {
        byte alpha = GlassMaterialPolicy.LayeredFallbackAlpha(strength);
        return dark ? Color.FromArgb(alpha, 0, 0, 0) : Color.FromArgb(alpha, 255, 255, 255);
    }

    /// <summary>
    /// Reads the live settings of Application.Current each time. When the current application is
    /// not App, it falls back to Enabled.
    /// </summary>
    internal static bool StableLightContent => !SystemParameters.HighContrast &&
                                                !SafeMode.Active &&
                                                ((System.Windows.Application.Current as App)?.Settings.LiquidGlassEnabled ?? Enabled);

    /// <summary>
    /// Normalized by GlassMaterialPolicy. Only "liquid" and "purefrosted" get special handling in
    /// this class; any other value is treated as the flat style.
    /// </summary>
    internal static string MaterialStyle => GlassMaterialPolicy.MaterialStyle(
        (System.Windows.Application.Current as App)?.Settings.GlassMaterialStyle);

    /// <summary>
    /// Liquid returns the parameters untouched. Pure frosted scales refraction by 0.48 within
    /// [0.25, 0.85], shine by 0.9 within [0.4, 1.4] (0.9 when shine is 0 or less), and depth by 0.5
    /// within [1.5, 4.5]. Example: refraction 1.0 becomes 0.48, and depth 2 becomes 1, raised to
    /// 1.5. Every other style zeroes refraction, shine and depth. Blur is kept in all cases.
    /// </summary>
    internal static GlassParameters MaterialParameters(GlassParameters p)
    {
        if (MaterialStyle == "liquid")
        {
            return p;
        }

        if (MaterialStyle == "purefrosted")
        {
            const double PhysicalStrength = 0.48;
            const double DepthStrength = 0.50;
            const double DepthReserve = 1.5;
            return p with
            {
                Refraction = Math.Clamp(p.Refraction * PhysicalStrength, 0.25, 0.85),
                Shine = Math.Clamp(p.Shine > 0 ? p.Shine * 0.9 : 0.9, 0.4, 1.4),
                Depth = Math.Clamp(p.Depth * DepthStrength, DepthReserve, 4.5),
                Blur = p.Blur
            };
        }

        return p with { Refraction = 0, Shine = 0, Depth = 0, Blur = p.Blur };
    }

    /// <summary>
    /// Checks run in this order: the pure-frosted style, then the clear-white, lens-ice and palette
    /// themes, then the liquid style, then stable light content, and finally a panel-background
    /// tint. Theme checks therefore win over the liquid style, but not over pure frosted.
    /// </summary>
    internal static Color MaterialTint(bool dark, double strength)
    {
        if (MaterialStyle == "purefrosted")
        {
            return FrostMaterial.PureFrostedTint(dark, strength);
        }

        double value = double.IsFinite(strength)
            ? Math.Clamp(strength, 0d, FixedWorkbenchOpacity)
            : 0.18;

        if (ThemeService.IsClearWhite)
        {
            // Translucent neutral-white frost.
            byte alpha = (byte)Math.Clamp(Math.Round(24d + value * 196d), 16d, 224d);
            return Color.FromArgb(alpha, 250, 252, 255);
        }

        if (ThemeService.IsLensIce)
        {
            // Frost ice — cool gray-blue frost.
            byte alpha = (byte)Math.Clamp(Math.Round(20d + value * 188d), 14d, 208d);
            return Color.FromArgb(alpha, 226, 240, 255);
        }

        if (ThemeService.IsPalette)
        {
            Color accent = ThemeService.Accent;
            // The palette theme tints with the accent hue at alpha 10 + 125·s, within [6, 140].
            byte alpha = (byte)Math.Clamp(Math.Round(10d + value * 125d), 6d, 140d);
            return Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        }

        if (MaterialStyle == "liquid")
        {
            return LiquidSurfaceTint(dark, strength);
        }
        if (StableLightContent)
        {
            return StableGlassInk.FaceTint(ThemeService.PanelBackground, strength);
        }

        // Alpha is (0.06 + 0.78 × Strength) × 255. For example, a policy strength of 0.5 gives
        // 0.45 × 255 = 114.75, which rounds to 115. The RGB comes from the theme's panel
        // background.
        byte lightShadowAlpha = (byte)Math.Round((0.06d + (0.78d * GlassMaterialPolicy.Strength(strength))) * 255);
        Color lightBackground = ThemeService.PanelBackground;
        return Color.FromArgb(lightShadowAlpha, lightBackground.R, lightBackground.G, lightBackground.B);
    }

    /// <summary>
    /// True for any current theme that GlassMaterialPolicy does not treat as a liquid preset.
    /// </summary>
    internal static bool UsesPresetFace => !GlassMaterialPolicy.IsLiquidPreset(ThemeService.CurrentTheme.Id);

    internal static double SecondaryWorkspaceBlur(AppSettings? settings = null)
    {
        // Uses explicit settings when given, then the running App's settings, then defaults. The
        // blur radius is passed to GlassParameters.Finite with bounds 0 to 80 and a fallback of
        // 36.
        AppSettings current = settings ?? (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        return GlassParameters.Finite(current.WorkbenchBlurRadius, 0d, 80d, 36d);
    }

    /// <summary>
    /// High contrast returns the system window brush. A theme with a pastel texture returns the raw
    /// texture when effects are off. Otherwise it returns the texture material for the blur and
    /// strength, layered over a wallpaper sample when a panel is given, the blur is positive and a
    /// sample exists. A theme without a texture returns its palette face. An opacity override sets
    /// alpha to strength × 255; without one, alpha is 242 + 10 × Strength(global opacity), for
    /// example 252 at policy strength 1.
    /// </summary>
    internal static Brush PresetFaceBrush(
        FrameworkElement? panel = null,
        double? blurOverride = null,
        double? opacityOverride = null)
    {
        if (SystemParameters.HighContrast)
        {
            return SystemColors.WindowBrush;
        }

        double strength = opacityOverride ?? AppearanceService.GlobalOpacity;
        var texture = PastelGlassTextures.Get(ThemeService.CurrentTheme.Id);
        if (texture != null)
        {
            if (!EffectsAllowed)
            {
                return texture;
            }

            double blur = blurOverride ?? ThemeService.SurfaceBlur;
            ImageBrush material = PastelGlassTextures.Material(
                ThemeService.CurrentTheme.Id, blur, strength);
            if (panel is not null && blur > 0)
            {
                ImageBrush? backdrop = WallpaperGlassService.GetPanelBrushFor(panel, blur);
                if (backdrop is not null)
                {
                    return ComposePresetWallpaper(backdrop, material);
                }
            }
            return material;
        }

        Color face = ThemeGlassPalette.Current.Face;
        face.A = opacityOverride.HasValue
            ? (byte)Math.Clamp(Math.Round(strength * 255.0), 0, 255)
            : (byte)Math.Round(242 + 10 * GlassMaterialPolicy.Strength(strength));
        return Make(face);
    }

    /// <summary>
    /// Draws the wallpaper and then the material over a unit square, and the Fill stretch scales
    /// both to the target. The group and brush are frozen only when the wallpaper brush is already
    /// frozen; freezing the group would also freeze an unfrozen wallpaper brush it contains.
    /// </summary>
    internal static DrawingBrush ComposePresetWallpaper(ImageBrush wallpaper, Brush material)
    {
        var group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            context.DrawRectangle(wallpaper, null, new Rect(0, 0, 1, 1));
            context.DrawRectangle(material, null, new Rect(0, 0, 1, 1));
        }

        if (wallpaper.IsFrozen)
        {
            group.Freeze();
        }

        var composite = new DrawingBrush(group) { Stretch = Stretch.Fill };
        if (wallpaper.IsFrozen)
        {
            composite.Freeze();
        }
        return composite;
    }

    /// <summary>Mixes the user's theming tint into the glass face without replacing it.</summary>
    internal static Color ApplyCustomTint(Color baseTint, string? tintHex, double strength)
    {
        if (string.IsNullOrWhiteSpace(tintHex))
        {
            return baseTint;
        }

        try
        {
            // A hex string the converter cannot read as a Color throws FormatException, which the
            // catch below turns into the unchanged base tint.
            if (ColorConverter.ConvertFromString(tintHex.Trim()) is not Color tint)
            {
                return baseTint;
            }

            // Blend amount is 0.32 + 0.45 × Strength, within [0.32, 0.76]. Example: Strength 0.5
            // gives 0.545, so a white base blended toward red gets green 255 − 255 × 0.545 =
            // 116.0, which gives 116. Alpha is the larger of the base alpha and 48 + 90 × Strength
            // (93 at 0.5), clamped to [48, 228].
            double amount = Math.Clamp(0.32 + GlassMaterialPolicy.Strength(strength) * 0.45, 0.32, 0.76);
            byte red = (byte)Math.Round(baseTint.R + ((tint.R - baseTint.R) * amount));
            byte green = (byte)Math.Round(baseTint.G + ((tint.G - baseTint.G) * amount));
            byte blue = (byte)Math.Round(baseTint.B + ((tint.B - baseTint.B) * amount));
            byte alpha = (byte)Math.Clamp(Math.Max(baseTint.A,
                Math.Round(48 + 90 * GlassMaterialPolicy.Strength(strength))), 48, 228);
            return Color.FromArgb(alpha, red, green, blue);
        }
        catch (FormatException)
        {
            return baseTint;
        }
    }

    /// <summary>
    /// Hub and settings shells keep a fixed workbench opacity.
    /// </summary>
    internal static bool UsesFixedWorkbenchOpacity(string? windowTypeName, string? panelName) =>
        panelName is "HubShell" or "SettingsShell" ||
        windowTypeName is "UtilityHubWindow" or "SettingsWindow";

    /// <summary>
    /// Maps the policy strength linearly from [0.05, 0.95] onto [0, 1], then applies a 2.2 power
    /// curve scaled by 0.85. Example: policy strength 0.5 gives 0.5^2.2 ≈ 0.218, times 0.85 ≈
    /// 0.185. Strength 0.95 or more gives 0.85, and 0.05 or less gives 0.
    /// </summary>
    internal static double DesktopTintStrength(double rawOpacity)
    {
        double linear = Math.Clamp(
            (GlassMaterialPolicy.Strength(rawOpacity) - 0.05) / 0.90,
            0d, 1d);
        return Math.Pow(linear, 2.2) * 0.85;
    }

    /// <summary>
    /// Panels and windows matched here take their blur from WorkbenchBlurRadius and their strength
    /// from WorkbenchSurfaceOpacity, instead of the global glass parameters. A match on either the
    /// panel name or the window type is enough.
    /// </summary>
    internal static bool UsesWorkbenchBlur(string? windowTypeName, string? panelName) =>
        panelName is "HubShell" or "SettingsShell" or "AuthGateFrame" or "ControlCenterShell" or "ThemingCenterShell"
            or "EditorMaterial" or "LyricsSettingsShell" or "ShutdownCountdownCard" ||
        windowTypeName is "UtilityHubWindow" or "GlassStudioWindow" or "TopBarWindow" or "ProcessInspectorWindow"
            or "ClipboardHistoryWindow" or "SettingsWindow" or "AuthGateWindow" or "WidgetGalleryWindow"
            or "ScheduleEditorWindow" or "LyricsSettingsWindow" or "WidgetEditorWindow" or "ShutdownCountdownWindow";

    /// <summary>
    /// When settings are passed in, the material style comes from those settings; otherwise it is
    /// the live MaterialStyle. Workbench surfaces return the workbench blur radius directly.
    /// Everything else returns the saved glass blur, converted through FrostMaterial.Blur under
    /// pure frosted.
    /// </summary>
    internal static double ResolveEffectiveBlur(string? windowTypeName, string? panelName, AppSettings? settings = null)
    {
        AppSettings current = settings ?? (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        string materialStyle = settings is null
            ? MaterialStyle
            : GlassMaterialPolicy.MaterialStyle(current.GlassMaterialStyle);
        if (UsesWorkbenchBlur(windowTypeName, panelName))
        {
            return GlassParameters.Finite(current.WorkbenchBlurRadius, 0d, 80d, 36d);
        }

        GlassParameters parameters = GlassParameters.Read(current);
        return materialStyle == "purefrosted" ? FrostMaterial.Blur(parameters.Blur) : parameters.Blur;
    }

    /// <summary>
    /// Fixed-opacity surfaces are checked before workbench blur. UtilityHubWindow is in both lists
    /// and therefore always gets 0.95, not the workbench surface opacity.
    /// </summary>
    internal static double ResolveEffectiveOpacity(string? windowTypeName, string? panelName, AppSettings? settings = null)
    {
        AppSettings current = settings ?? (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        if (UsesFixedWorkbenchOpacity(windowTypeName, panelName))
        {
            return FixedWorkbenchOpacity;
        }
        if (UsesWorkbenchBlur(windowTypeName, panelName))
        {
            return GlassMaterialPolicy.Strength(current.WorkbenchSurfaceOpacity);
        }
        return GlassParameters.Read(current).Opacity;
    }

    /// <summary>
    /// Paints a bordered element from the live capture taken for it over tintRect (physical
    /// pixels) before its window is shown, so the first frame is not an opaque placeholder.
    /// nativeSize is the element's size in DIPs. False when glass is off or no capture is ready;
    /// the caller then keeps its ordinary palette.
    /// </summary>
    public static bool PrePaintLiveElement(Window window, FrameworkElement element, Rect tintRect, Size nativeSize, double blurRadius, out float luma)
    {
        luma = 0.5f;
        string windowTypeName = window.GetType().Name;
        // Windows excluded from theme material still take this path even when a preset face is
        // active.
        bool excludedFromThemeMaterial = IsExcludedFromThemeMaterial(windowTypeName);
        // A preset face is painted by PanelBrush and Plate.Paint, not from the capture.
        if (!Enabled || !EffectsAllowed || element is not Border border || (UsesPresetFace && !excludedFromThemeMaterial) ||
            !LiveBackdropCaptureService.TryGetBackdrop(LiveTargetKey(windowTypeName, element), tintRect, out AtriumBackdrop? backdrop, out Rect rect) ||
            backdrop is null)
        {
            return false;
        }
        // Falls back to default settings when the running application is not App.
        AppSettings saved = (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        // Same strength as PanelBrush, so the first frame matches the later repaint.
        double strength = UsesFixedWorkbenchOpacity(windowTypeName, element.Name) ? FixedWorkbenchOpacity
            : UsesWorkbenchBlur(windowTypeName, element.Name) ? GlassMaterialPolicy.Strength(saved.WorkbenchSurfaceOpacity)
            : DesktopTintStrength(AppearanceService.GlobalOpacity);
        // The caller's blur and the computed strength replace the saved values after the material
        // style has adjusted refraction, shine and depth.
        GlassParameters parameters = MaterialParameters(GlassParameters.Read(saved)) with { Blur = blurRadius, Opacity = strength };
        AtriumFullGlassSpec spec = AtriumFullGlassSpec.FromParameters(parameters, nativeSize,
            !excludedFromThemeMaterial && ThemeService.IsDark, !excludedFromThemeMaterial && ThemeService.IsLensIce);
        // Uses the same 512 maxDim that the Dock, Launchpad and hub windows use in PanelBrush and
        // Plate.Paint.
        BitmapSource? rendered = AtriumGlassRenderer.RenderFullGlassPanel(backdrop, rect, nativeSize, border.CornerRadius.TopLeft, spec, out luma, 512);
        if (rendered is null)
        {
            return false;
        }
        // The measured luma is cached and may raise PanelLuminanceChanged before the window is
        // even shown.
        RecordPanelLuminance(element, luma);
        var brush = new ImageBrush(rendered) { Stretch = Stretch.Fill };
        brush.Freeze();
        border.Background = brush;
        return true;
    }

    /// <summary>
    /// Computes a brush for the panel without assigning it, following the same decision chain as
    /// Plate.Paint. The chain is: high contrast, preset face, disabled tint, full-glass render from
    /// a live or wallpaper capture, composed wallpaper brush, and then flat fallbacks. The auth
    /// gate never receives the preset face, the custom tint or a capture render, and gets fixed
    /// dark slate tints instead.
    /// </summary>
    internal static Brush PanelBrush(FrameworkElement panel)
    {
        if (SystemParameters.HighContrast)
        {
            return SystemColors.WindowBrush;
        }

        string? windowTypeName = Window.GetWindow(panel)?.GetType().Name;
        bool authGateWorkbench = windowTypeName == "AuthGateWindow" || panel.Name == "AuthGateFrame";
        AppSettings saved = (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        double secondaryBlur = GlassParameters.Finite(saved.WorkbenchBlurRadius, 0d, 80d, 36d);
        bool fixedWorkbench = UsesFixedWorkbenchOpacity(windowTypeName, panel.Name);
        bool workbenchBlur = UsesWorkbenchBlur(windowTypeName, panel.Name);
        bool excludedFromThemeMaterial = IsExcludedFromThemeMaterial(windowTypeName);
        // Strength chain: 0.95 for fixed-workbench surfaces, the workbench surface opacity for
        // other workbench-blur surfaces, and otherwise the gamma-curved DesktopTintStrength of the
        // global opacity.
        double materialStrength = fixedWorkbench
            ? FixedWorkbenchOpacity
            : workbenchBlur
                ? GlassMaterialPolicy.Strength(saved.WorkbenchSurfaceOpacity)
                : DesktopTintStrength(AppearanceService.GlobalOpacity);

        // Workbench-blur panels pass the workbench radius as the blur override and null as the
        // opacity, so PresetFaceBrush falls back to the global opacity and its non-override alpha
        // formula.
        if (UsesPresetFace && !authGateWorkbench && !excludedFromThemeMaterial)
        {
            StableGlassInk.SetEnabled(panel, true);
            return PresetFaceBrush(
                panel,
                workbenchBlur ? secondaryBlur : null,
                fixedWorkbench ? FixedWorkbenchOpacity : workbenchBlur ? null : materialStrength);
        }

        // Excluded windows always get the light liquid tint at the curved desktop strength,
        // whatever the dark or theme flags.
        Color tint = excludedFromThemeMaterial
            ? LiquidSurfaceTint(false, DesktopTintStrength(AppearanceService.GlobalOpacity))
            : MaterialTint(ThemeService.IsDark, materialStrength);
        if (!authGateWorkbench)
        {
            tint = ApplyCustomTint(tint, saved.GlassTintHex, materialStrength);
        }
        StableGlassInk.SetEnabled(panel, excludedFromThemeMaterial || StableLightContent);
        // With glass disabled, the flat tint is returned. The auth gate instead gets a fixed slate
        // at alpha 205.
        if (!Enabled)
        {
            if (!authGateWorkbench)
            {
                return Make(tint);
            }

            return Make(Color.FromArgb(205, 42, 54, 72));
        }

        // Saved parameters get the blur and opacity for this surface kind before
        // MaterialParameters adjusts refraction, shine and depth for the style.
        GlassParameters savedParameters = GlassParameters.Read(saved);
        if (fixedWorkbench)
        {
            savedParameters = savedParameters with
            {
                Blur = secondaryBlur,
                Opacity = FixedWorkbenchOpacity
            };
        }
        else if (workbenchBlur)
        {
            savedParameters = savedParameters with
            {
                Blur = secondaryBlur,
                Opacity = materialStrength
            };
        }
        else
        {
            savedParameters = savedParameters with { Opacity = materialStrength };
        }

        // Blur and opacity are set again after the style adjustment. Only the pure-frosted branch
        // converts the blur through FrostMaterial.Blur, and only for non-workbench surfaces.
        GlassParameters activeParameters = MaterialParameters(savedParameters);
        if (authGateWorkbench)
        {
            activeParameters = activeParameters with { Blur = secondaryBlur };
            tint = Color.FromArgb(92, 38, 50, 68);
        }
        else if (fixedWorkbench)
        {
            activeParameters = activeParameters with
            {
                Blur = secondaryBlur,
                Opacity = FixedWorkbenchOpacity
            };
        }
        else if (workbenchBlur)
        {
            activeParameters = activeParameters with
            {
                Blur = secondaryBlur,
                Opacity = materialStrength
            };
        }
        else if (MaterialStyle == "purefrosted")
        {
            activeParameters = activeParameters with
            {
                Blur = FrostMaterial.Blur(activeParameters.Blur),
                Opacity = materialStrength
            };
        }
        else
        {
            activeParameters = activeParameters with { Opacity = materialStrength };
        }

        // Tries a live capture first. The static wallpaper sample is used only when no live frame
        // came back and either the panel is not a live surface or the capture worker is not ready.
        // A live panel whose ready worker has no frame yet skips the wallpaper sample and falls
        // through to the brush paths below.
        if (EffectsAllowed && !SystemParameters.HighContrast && !authGateWorkbench)
        {
            AtriumBackdrop? capturedBackdrop = null;
            Rect capturedRect = Rect.Empty;
            bool useLive = UsesLiveDesktopBackdrop(windowTypeName, panel.Name);

            if (useLive && TryComputePhysicalScreenRect(panel, out Rect physicalRect))
            {
                string liveKey = LiveTargetKey(windowTypeName, panel);
                bool submenu = windowTypeName == "TrayPopupWindow" ||
                               panel.Name is "ControlCenterShell" or "ThemingCenterShell";
                LiveBackdropCaptureService.RegisterOrUpdateTarget(liveKey, physicalRect, submenu);
                LiveBackdropCaptureService.TryGetBackdrop(
                    liveKey, physicalRect, out capturedBackdrop, out capturedRect);
            }

            if (capturedBackdrop is null && (!useLive || !LiveBackdropCaptureService.IsWorkerReady))
            {
                // The wallpaper sample is not used while a video wallpaper is under the panel, or
                // when the panel has no normalized rectangle on the primary screen.
                if (!DynamicWallpaperGlassService.IsVideoAt(panel) &&
                    TryComputeNormalizedScreenRect(panel, out Rect normalized) &&
                    WallpaperGlassService.TryGetBackdrop(out AtriumBackdrop? desktopBackdrop, out _))
                {
                    if (desktopBackdrop is not null)
                    {
                        capturedBackdrop = desktopBackdrop;
                        capturedRect = normalized;
                    }
                }
            }

            if (capturedBackdrop is not null)
            {
                double cornerR = panel is Border b ? b.CornerRadius.TopLeft : 0;
                bool lensIce = !excludedFromThemeMaterial && ThemeService.IsLensIce;
                bool dark = !excludedFromThemeMaterial && ThemeService.IsDark;
                AtriumFullGlassSpec spec = AtriumFullGlassSpec.FromParameters(
                    activeParameters, new Size(panel.ActualWidth, panel.ActualHeight), dark, lensIce);
                // The Dock, Launchpad and hub windows render with maxDim 512; every other window
                // uses 448.
                int maxDim = windowTypeName is "DockWindow" or "LaunchpadWindow" or "UtilityHubWindow"
                    ? 512 : 448;
                BitmapSource? rendered = AtriumGlassRenderer.RenderFullGlassPanel(
                    capturedBackdrop, capturedRect, new Size(panel.ActualWidth, panel.ActualHeight),
                    cornerR, spec, out float meanLuma, maxDim);
                if (rendered is not null)
                {
                    RecordPanelLuminance(panel, meanLuma);
                    var imageBrush = new ImageBrush(rendered) { Stretch = Stretch.Fill };
                    imageBrush.Freeze();
                    return imageBrush;
                }
            }
        }

        // Without a full render, it falls back to the cached wallpaper brush blurred for this
        // panel. When there is none, the panel gets a tint instead.
        ImageBrush? brush = WallpaperGlassService.GetPanelBrushFor(panel, activeParameters.Blur);
        if (brush is null)
        {
            if (authGateWorkbench)
            {
                return Make(Color.FromArgb(205, 42, 54, 72));
            }

            // The center shells keep the composed DrawingBrush they already show. Otherwise they
            // get a tint at strength at least 0.75.
            if (panel.Name is "ControlCenterShell" or "ThemingCenterShell")
            {
                if (panel is Border shell && shell.Background is DrawingBrush priorBrush)
                {
                    return priorBrush;
                }
                if (MaterialStyle == "purefrosted")
                {
                    return Make(FrostMaterial.PureFrostedTint(ThemeService.IsDark, Math.Max(0.75, AppearanceService.GlobalOpacity)));
                }
                return Make(StableGlassInk.FaceTint(ThemeService.PanelBackground, Math.Max(0.75, AppearanceService.GlobalOpacity)));
            }

            // The missing-sample tint is faded by how visible the background is at this blur.
            return FadeBackground(MissingPanelTint(panel), activeParameters.Blur);
        }

        // Excluded windows compose as the "liquid" theme, so clear-white and lens-ice faces never
        // apply to them.
        return ComposeTunedWallpaper(
            brush,
            tint,
            new Size(panel.ActualWidth, panel.ActualHeight),
            panel is Border border ? border.CornerRadius.TopLeft : 0,
            activeParameters,
            themeIdOverride: excludedFromThemeMaterial ? "liquid" : null);
    }

    /// <summary>
    /// Picks the tint for a panel with no wallpaper sample. Liquid and pure frosted use their own
    /// tints at the global opacity. Other styles use the video tint when a video wallpaper is under
    /// the panel and the layered fallback tint otherwise.
    /// </summary>
    private static Brush MissingPanelTint(FrameworkElement panel)
    {
        if (MaterialStyle == "liquid")
        {
            return Make(LiquidSurfaceTint(ThemeService.IsDark, AppearanceService.GlobalOpacity));
        }
        if (MaterialStyle == "purefrosted")
        {
            return Make(FrostMaterial.PureFrostedTint(ThemeService.IsDark, AppearanceService.GlobalOpacity));
        }
        return DynamicWallpaperGlassService.IsVideoAt(panel)
            ? Make(VideoFallbackTint(ThemeService.IsDark))
            : Make(LayeredFallbackTint(ThemeService.IsDark, AppearanceService.GlobalOpacity));
    }

    /// <summary>
    /// Blends 20% of the panel background with 80% of a fixed video surface at alpha 216; the byte
    /// casts truncate. Example: dark with a black background gives (25.6, 33.6, 43.2), which
    /// becomes (25, 33, 43). Stable light content uses the stable face tint instead.
    /// </summary>
    internal static Color VideoFallbackTint(bool dark)
    {
        if (StableLightContent)
        {
            return StableGlassInk.FaceTint(ThemeService.PanelBackground, AppearanceService.GlobalOpacity);
        }
        Color background = ThemeService.PanelBackground;
        Color videoSurface = dark ? Color.FromRgb(32, 42, 54) : Color.FromRgb(160, 172, 184);
        return Color.FromArgb(216,
            (byte)(background.R * 0.2 + videoSurface.R * 0.8),
            (byte)(background.G * 0.2 + videoSurface.G * 0.8),
            (byte)(background.B * 0.2 + videoSurface.B * 0.8));
    }

    /// <summary>
    /// Maps a token key to a color in priority order: high-contrast system colors; fixed
    /// clear-white or lens-ice colors; an opaque preset face for the readable family; themed colors
    /// while glass is disabled; and otherwise the enabled defaults. Unknown keys fall to each
    /// switch's default arm.
    /// </summary>
    private static Color Resolve(string key)
    {
        bool dark = ThemeService.IsDark;
        bool liquid = MaterialStyle == "liquid";
        bool materialContext = dark || liquid;
        if (SystemParameters.HighContrast)
        {
            return key switch
            {
                "text" or "edge" => SystemColors.WindowTextColor,
                "disabled" => SystemColors.GrayTextColor,
                "selected" => SystemColors.HighlightColor,
                _ => SystemColors.WindowColor
            };
        }

        if (ThemeService.IsClearWhite || ThemeService.IsLensIce)
        {
            bool lensIce = ThemeService.IsLensIce;
            Color accent = ThemeService.Accent;
            return key switch
            {
                "text" => ThemeService.TextPrimary,
                "disabled" => ThemeService.TextMuted,
                "textBacking" => lensIce
                    ? Color.FromArgb(236, 232, 244, 255)
                    : Color.FromArgb(242, 250, 252, 255),
                "menu" => lensIce
                    ? Color.FromArgb(240, 232, 244, 255)
                    : Color.FromArgb(242, 250, 252, 255),
                "readable" => lensIce
                    ? Color.FromArgb(240, 232, 244, 255)
                    : Color.FromArgb(242, 250, 252, 255),
                "solid" => lensIce
                    ? Color.FromRgb(235, 246, 255)
                    : Color.FromRgb(250, 252, 255),
                "selected" => Color.FromArgb(36, accent.R, accent.G, accent.B),
                "navigationSelected" => Color.FromArgb(34, accent.R, accent.G, accent.B),
                "scroll" => lensIce
                    ? Color.FromArgb(85, 44, 74, 110)
                    : Color.FromArgb(80, 71, 85, 105),
                "scrollHover" => lensIce
                    ? Color.FromArgb(144, 44, 74, 110)
                    : Color.FromArgb(136, 71, 85, 105),
                "edge" => lensIce
                    ? Color.FromArgb(204, 255, 255, 255)
                    : Color.FromArgb(219, 255, 255, 255),
                "main" => MaterialTint(false, AppearanceService.GlobalOpacity),
                "inset" => lensIce
                    ? Color.FromArgb(19, 12, 42, 78)
                    : Color.FromArgb(14, 15, 23, 42),
                "hover" => lensIce
                    ? Color.FromArgb(32, 12, 42, 78)
                    : Color.FromArgb(24, 15, 23, 42),
                "pressed" => lensIce
                    ? Color.FromArgb(43, 12, 42, 78)
                    : Color.FromArgb(36, 15, 23, 42),
                _ => lensIce
                    ? Color.FromArgb(122, 255, 255, 255)
                    : Color.FromArgb(163, 255, 255, 255)
            };
        }

        // Under a preset face, the readable, solid and text-backing tokens use the palette face
        // made fully opaque. A face darker than luminance 0.35 is replaced by a near-white
        // (245,248,252), so text backing stays light.
        if (UsesPresetFace && key is
            "readable" or "solid" or "textBacking")
        {
            Color face = ThemeGlassPalette.Current.Face;
            if (GlassReadability.Luminance(face) < 0.35)
            {
                face = Color.FromRgb(245, 248, 252);
            }
            face.A = 255;
            return face;
        }

        if (!Enabled)
        {
            return key switch
            {
                "main" => ThemeService.GlassBackground,
                "readable" or "solid" or "textBacking" => WorkspaceColor(),
                "menu" => Color.FromArgb(240, 245, 248, 252),
                "edge" => ThemeService.HighlightBorder,
                "text" => ThemeService.TextPrimary,
                "disabled" => ThemeService.TextSecondary,
                "selected" => ThemeService.Accent,
                "hover" => ThemeService.AccentHover,
                "pressed" => ThemeService.AccentGlow,
                _ => ThemeService.CardBackground
            };
        }
        // Enabled defaults: text is black. Menu and readable backings are near-opaque, at alpha
        // 236 and 232 with effects and 252 without. Overlay tokens use white on dark and black on
        // light at low alpha.
        return key switch
        {
            "text" => Colors.Black,
            "disabled" => Color.FromArgb(180, 0, 0, 0),
            "textBacking" => Color.FromArgb(230, 245, 248, 252),
            "menu" => Color.FromArgb(EffectsAllowed ? (byte)236 : (byte)252, 245, 248, 252),
            "readable" => Color.FromArgb(EffectsAllowed ? (byte)232 : (byte)252, 245, 248, 252),
            "solid" => Color.FromRgb(245, 248, 252),
            "selected" => dark ? Color.FromArgb(60, 255, 255, 255) : Color.FromArgb(40, 0, 0, 0),
            "navigationSelected" => Color.FromArgb(42, dark ? (byte)255 : (byte)20, dark ? (byte)255 : (byte)24,
                dark ? (byte)255 : (byte)32),
            "scroll" => Color.FromArgb(130, 128, 128, 128),
            "scrollHover" => Color.FromArgb(210, 128, 128, 128),
            "edge" => dark ? Color.FromArgb(45, 255, 255, 255) : Color.FromArgb(35, 0, 0, 0),
            "main" => EffectsAllowed ? MaterialTint(dark, AppearanceService.GlobalOpacity) : dark
                ? Color.FromRgb(24, 30, 40)
                : Color.FromArgb(210, 255, 255, 255),
            "inset" => dark ? Color.FromArgb(32, 255, 255, 255) : Color.FromArgb(22, 0, 0, 0),
            "hover" => dark ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(32, 0, 0, 0),
            "pressed" => dark ? Color.FromArgb(64, 255, 255, 255) : Color.FromArgb(45, 0, 0, 0),
            _ => dark ? Color.FromArgb(32, 255, 255, 255) : Color.FromArgb(22, 0, 0, 0)
        };
    }

    /// <summary>
    /// Takes the material tint's color for the global opacity and replaces its alpha with the
    /// policy's workspace alpha for that opacity.
    /// </summary>
    internal static Color WorkspaceColor()
    {
        if (SystemParameters.HighContrast)
        {
            return SystemColors.WindowColor;
        }

        Color tint = MaterialTint(ThemeService.IsDark, AppearanceService.GlobalOpacity);
        tint.A = GlassMaterialPolicy.WorkspaceAlpha(AppearanceService.GlobalOpacity);
        return tint;
    }

    public static Brush WorkspaceBrush() => Make(WorkspaceColor());

    /// <summary>
    /// Cache accessor for shared token brushes. The first call for a key resolves its color and
    /// stores a token. Later calls return the stored token's brush, whose color Publish updates.
    /// </summary>
    private static SolidColorBrush Brush(string key)
    {
        if (!LiveBrushes.TryGetValue(key, out GlassBrushToken? token))
        {
            token = new GlassBrushToken(Resolve(key));
            LiveBrushes.Add(key, token);
        }
        return token.Brush;
    }

    /// <summary>
    /// Unit-square drawing of the source with the tint drawn over it, stretched to fill the target.
    /// It is frozen only when the source is frozen.
    /// </summary>
    internal static DrawingBrush ComposeWallpaper(ImageBrush source, Color tint)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(source, null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
        group.Children.Add(new GeometryDrawing(Make(tint), null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
        if (source.IsFrozen)
        {
            group.Freeze();
        }

        var composite = new DrawingBrush(group) { Stretch = Stretch.Fill };
        if (source.IsFrozen)
        {
            composite.Freeze();
        }
        return composite;
    }

    /// <summary>
    /// Clones the source so the shared brush is not changed, multiplies the clone's opacity by the
    /// blur-dependent background visibility, and freezes the clone.
    /// </summary>
    internal static Brush FadeBackground(Brush source, double blur)
    {
        Brush faded = source.Clone();
        faded.Opacity *= GlassMaterialPolicy.BackgroundVisibility(blur, MaterialStyle);
        faded.Freeze();
        return faded;
    }

    /// <summary>
    /// Builds the wallpaper glass brush: the source image, refraction rings or a rendered rim, a
    /// face layer and a lighting or grain overlay, all clipped to the rounded panel shape. The
    /// composite's opacity is the background visibility at the final blur.
    /// </summary>
    internal static DrawingBrush ComposeTunedWallpaper(
        ImageBrush source,
        Color tint,
        Size size,
        double radius,
        GlassParameters p,
        string? styleOverride = null,
        string? themeIdOverride = null)
    {
        string materialStyle = styleOverride is not null
            ? GlassMaterialPolicy.MaterialStyle(styleOverride)
            : MaterialStyle;
        // Applies the same style adjustment as MaterialParameters, to the parameters exactly as
        // passed in.
        if (materialStyle == "purefrosted")
        {
            p = p with
            {
                Refraction = Math.Clamp(p.Refraction * 0.48, 0.25, 0.85),
                Shine = Math.Clamp(p.Shine > 0 ? p.Shine * 0.9 : 0.9, 0.4, 1.4),
                Depth = Math.Clamp(p.Depth * 0.5, 1.5, 4.5),
                Blur = p.Blur
            };
        }
        else if (materialStyle != "liquid")
        {
            p = p with { Refraction = 0, Shine = 0, Depth = 0, Blur = p.Blur };
        }

        bool liquid = materialStyle == "liquid";
        string themeId = themeIdOverride ?? ThemeService.CurrentTheme?.Id ?? "liquid";
        // Clear-white and lens-ice faces apply only under the liquid style.
        bool clearWhite = liquid && string.Equals(themeId, "clear_white", StringComparison.OrdinalIgnoreCase);
        bool lensIce = liquid && string.Equals(themeId, "lens_ice", StringComparison.OrdinalIgnoreCase);
        // Lens ice sets minimums of 4.5 for depth and 0.85 for refraction.
        if (lensIce)
        {
            p = p with
            {
                Depth = Math.Max(p.Depth, 4.5),
                Refraction = Math.Max(p.Refraction, 0.85)
            };
        }

        bool pureFrosted = materialStyle == "purefrosted";
        if (pureFrosted)
        {
            p = p with { Blur = FrostMaterial.Blur(p.Blur) };
        }

        double visibility = GlassMaterialPolicy.BackgroundVisibility(p.Blur, materialStyle);
        // Width and height are raised to at least 2 DIPs, so the inset geometry never gets a
        // negative size.
        double w = Math.Max(2, size.Width);
        double h = Math.Max(2, size.Height);

        // Local helper: a rounded rectangle inset on every side by the given amount, with its
        // corner radius reduced by the same amount. It is called only after radius is clamped
        // below, so it uses the clamped value.
        RectangleGeometry At(double inset) => new(
            new Rect(inset, inset, w - inset * 2, h - inset * 2),
            Math.Max(0, radius - inset),
            Math.Max(0, radius - inset));

        Rect bounds = new(0, 0, w, h);
        // The radius is limited to half the shorter side; a 40×20 panel asking for 16 gets 10.
        radius = Math.Clamp(radius, 0, Math.Min(w, h) / 2);
        Geometry clip = AtriumCornerProfile.BuildGeometry(bounds, radius);
        var group = new DrawingGroup { ClipGeometry = clip };
        // The bitmap rim renderer is used only for a frozen bitmap source under liquid or pure
        // frosted; otherwise the vector rings below approximate refraction.
        bool refractedRim = source.IsFrozen && source.ImageSource is BitmapSource && (liquid || pureFrosted);
        AtriumGlassSpec glassSpec = AtriumGlassSpec.FromParameters(p, new Size(w, h), liquid, lensIce, pureFrosted);
        using (DrawingContext context = group.Open())
        {
            context.DrawRectangle(source, null, bounds);
            if (!refractedRim)
            {
                // The band is split into 8 rings from the edge inward. Each ring clips a copy of
                // the source scaled around the centre. For a 16-DIP band, the rings cover 0–2, 2–4
                // and so on up to 14–16 DIPs from the edge. The two pushes are popped in reverse
                // order on every step.
                double band = LiquidGlassOptics.BandWidth(w, h, p.Depth, p.Refraction);
                if (band > 0)
                {
                    for (int step = 0; step < 8; step++)
                    {
                        double inner = band * step / 8d;
                        double outer = band * (step + 1) / 8d;
                        var ring = new CombinedGeometry(GeometryCombineMode.Exclude, At(inner), At(outer));
                        context.PushClip(ring);
                        double magnification = LiquidGlassOptics.Magnification(step, p.Depth, p.Refraction, w, h);
                        if (lensIce)
                        {
                            // Lens ice raises the magnification excess by 1.8, so 1.05 becomes
                            // 1.09.
                            magnification = 1 + (magnification - 1) * 1.8;
                        }
                        context.PushTransform(new ScaleTransform(magnification, magnification, w / 2, h / 2));
                        context.DrawRectangle(source, null, bounds);
                        context.Pop();
                        context.Pop();
                    }
                }
            }

            if (lensIce && !pureFrosted)
            {
                // Frost is the tint alpha with a floor of 130. Example: with tint alpha 100, the
                // three stops get alphas 136, 110 and 130 after their clamps.
                double frost = Math.Max(tint.A, (byte)130);
                var iceFace = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0.45, 1)
                };
                iceFace.GradientStops.Add(new GradientStop(
                    Color.FromArgb((byte)Math.Clamp(frost * 1.05, 120d, 215d), 235, 246, 255), 0));
                iceFace.GradientStops.Add(new GradientStop(
                    Color.FromArgb((byte)Math.Clamp(frost * 0.85, 105d, 195d), 214, 235, 255), 0.52));
                iceFace.GradientStops.Add(new GradientStop(
                    Color.FromArgb((byte)Math.Clamp(frost * 1.0, 115d, 210d), 226, 240, 255), 1));
                iceFace.Freeze();
                context.DrawRectangle(iceFace, null, bounds);
            }
            else if (clearWhite && !pureFrosted)
            {
                // The clear-white face uses the tint alpha clamped to [155, 228].
                byte alpha = Math.Clamp(tint.A, (byte)155, (byte)228);
                context.DrawRectangle(Make(Color.FromArgb(alpha, 250, 252, 255)), null, bounds);
            }
            else
            {
                context.DrawRectangle(Make(tint), null, bounds);
            }

            // The rendered rim layer already contains the refraction; pure frosted adds grain
            // above it only for panels larger than 8 DIPs.
            if (refractedRim)
            {
                BitmapSource? rim = AtriumGlassRenderer.RenderRefractedRimLayer(source, tint, new Size(w, h), radius, glassSpec);
                if (rim is not null)
                {
                    var rimBrush = new ImageBrush(rim) { Stretch = Stretch.Fill };
                    rimBrush.Freeze();
                    context.DrawRectangle(rimBrush, null, bounds);
                }
                if (pureFrosted && w > 8 && h > 8)
                {
                    context.DrawRectangle(FrostMaterial.PureFrostedGrainBrush(ThemeService.IsDark), null, bounds);
                }
            }
            else if ((liquid || pureFrosted) && w > 8 && h > 8)
            {
                if (pureFrosted)
                {
                    context.DrawRectangle(FrostMaterial.PureFrostedGrainBrush(ThemeService.IsDark), null, bounds);
                }
                BitmapSource? lighting = AtriumGlassRenderer.RenderLightingOverlay(new Size(w, h), radius, glassSpec);
                if (lighting is not null)
                {
                    var lightingBrush = new ImageBrush(lighting) { Stretch = Stretch.Fill };
                    lightingBrush.Freeze();
                    context.DrawRectangle(lightingBrush, null, bounds);
                }
            }
        }

        if (source.IsFrozen)
        {
            group.Freeze();
        }

        // The absolute viewbox maps the w×h drawing space onto the target, and Opacity applies the
        // background visibility to every layer together.
        var composite = new DrawingBrush(group)
        {
            Opacity = visibility,
            Stretch = Stretch.Fill,
            Viewbox = bounds,
            ViewboxUnits = BrushMappingMode.Absolute
        };
        if (source.IsFrozen)
        {
            composite.Freeze();
        }
        return composite;
    }

    /// <summary>
    /// Every brush made here is frozen, so it is read-only and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Make(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns false without painting when the window has no material or is not active and visible.
    /// </summary>
    internal static bool TryRepaintWindow(Window window, bool preferSync = false)
    {
        if (!Windows.TryGetValue(window, out WindowMaterial? material) || !material.CanPaint)
        {
            return false;
        }

        material.Paint(preferSync);
        return true;
    }

    /// <summary>
    /// Returns false for windows that never got a material. Otherwise it rebuilds the plates
    /// through WindowMaterial.Reattach.
    /// </summary>
    internal static bool ReattachWindow(Window window)
    {
        if (!Windows.TryGetValue(window, out WindowMaterial? material))
        {
            return false;
        }

        material.Reattach();
        return true;
    }

    internal static bool ShouldInvalidateForDpiChange(Window window, DpiChangedEventArgs e) =>
        ShouldInvalidateForDpiChange(window, e.OriginalSource, e.OldDpi, e.NewDpi);

    /// <summary>
    /// Only a DpiChanged raised by the window itself counts, so events bubbling from children are
    /// ignored. The scale must also change by at least 0.001 on either axis. Example: 1.0 to 1.25
    /// invalidates; 1.25 to 1.25 does not.
    /// </summary>
    internal static bool ShouldInvalidateForDpiChange(Window window, object? originalSource, DpiScale oldDpi, DpiScale newDpi) =>
        ReferenceEquals(originalSource, window) &&
        (Math.Abs(oldDpi.DpiScaleX - newDpi.DpiScaleX) >= 0.001 ||
         Math.Abs(oldDpi.DpiScaleY - newDpi.DpiScaleY) >= 0.001);

    /// <summary>
    /// Compares by reference, so any different brush instance counts as a change even if it looks
    /// identical.
    /// </summary>
    internal static bool NeedsMaterialRepaint(Brush? current, Brush? applied) =>
        !ReferenceEquals(current, applied);

    /// <summary>
    /// Gives the edge adorner the same background visibility that the panel's blur produces, so the
    /// rim fades with the face.
    /// </summary>
    internal static double ResolveEdgeVisibility(Window? window, Border border, AppSettings? settings = null)
    {
        AppSettings current = settings ?? (System.Windows.Application.Current as App)?.Settings ?? new AppSettings();
        string materialStyle = settings is null
            ? MaterialStyle
            : GlassMaterialPolicy.MaterialStyle(current.GlassMaterialStyle);
        double blur = ResolveEffectiveBlur(window?.GetType().Name, border.Name, current);
        if (materialStyle == "purefrosted")
        {
            blur = FrostMaterial.Blur(blur);
        }
        return GlassMaterialPolicy.BackgroundVisibility(blur, materialStyle);
    }

    /// <summary>
    /// PointToScreen returns physical pixels. A transformed element whose top corners differ in Y,
    /// or whose right corners differ in X, by more than 2 pixels is rejected. For the Dock layer,
    /// the auto-hide slide and any scale transform are removed, so the target covers the resting
    /// size. The result is clipped to the monitor containing its centre, and anything under 4
    /// pixels wide or tall is rejected.
    /// </summary>
    private static bool TryComputePhysicalScreenRect(FrameworkElement element, out Rect physRect)
    {
        physRect = Rect.Empty;
        if (!element.IsVisible || element.ActualWidth < 4 || element.ActualHeight < 4 ||
            PresentationSource.FromVisual(element) is null)
        {
            return false;
        }

        try
        {
            Point topLeft = element.PointToScreen(new Point(0, 0));
            Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            Point topRight = element.PointToScreen(new Point(element.ActualWidth, 0));
            if (Math.Abs(topRight.Y - topLeft.Y) > 2 || Math.Abs(topRight.X - bottomRight.X) > 2)
            {
                return false;
            }

            double x = topLeft.X;
            double y = topLeft.Y;
            double width = bottomRight.X - topLeft.X;
            double height = bottomRight.Y - topLeft.Y;
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) ||
                width < 4 || height < 4)
            {
                return false;
            }

            if (element.Name == "DockGlassLayer")
            {
                if (Window.GetWindow(element) is DockWindow dock)
                {
                    double slide = dock.AutoHideSlideOffsetY;
                    if (double.IsFinite(slide) && Math.Abs(slide) > 0.01)
                    {
                        // The slide offset is in DIPs and is converted to pixels: a 20-DIP slide
                        // at scale 1.5 moves y by 30 pixels.
                        y -= slide * VisualTreeHelper.GetDpi(element).DpiScaleY;
                    }
                }

                if (element.RenderTransform is ScaleTransform scale &&
                    (Math.Abs(scale.ScaleX - 1) > 0.001 || Math.Abs(scale.ScaleY - 1) > 0.001))
                {
                    // Example: a scaled width of 110 at ScaleX 1.1 is 100 unscaled. With a
                    // transform origin of 0.5, x moves right by (110 − 100) × 0.5 = 5.
                    double unscaledWidth = width / Math.Max(0.1, scale.ScaleX);
                    double unscaledHeight = height / Math.Max(0.1, scale.ScaleY);
                    x += (width - unscaledWidth) * element.RenderTransformOrigin.X;
                    y += (height - unscaledHeight) * element.RenderTransformOrigin.Y;
                    width = unscaledWidth;
                    height = unscaledHeight;
                }
            }

            System.Drawing.Rectangle screen = DisplayScreen.FromPoint(new System.Drawing.Point(
                (int)Math.Round(x + width * 0.5),
                (int)Math.Round(y + height * 0.5))).Bounds;
            double left = Math.Max(screen.Left, x);
            double top = Math.Max(screen.Top, y);
            double right = Math.Min(screen.Right, x + width);
            double bottom = Math.Min(screen.Bottom, y + height);
            if (right - left < 4 || bottom - top < 4)
            {
                return false;
            }

            physRect = new Rect(left, top, right - left, bottom - top);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the element's rectangle as fractions of the primary screen, which must sit at the
    /// origin. Example: on a 1920×1080 primary, a rectangle at (960, 540) sized 480×270 becomes
    /// (0.5, 0.5, 0.25, 0.25). Overhangs of up to 2 pixels past an edge are snapped onto it.
    /// </summary>
    private static bool TryComputeNormalizedScreenRect(FrameworkElement element, out Rect normalized)
    {
        normalized = Rect.Empty;
        if (!element.IsVisible || element.ActualWidth < 4 || element.ActualHeight < 4 ||
            PresentationSource.FromVisual(element) is null)
        {
            return false;
        }

        System.Drawing.Rectangle primary = GlassScreenGeometry.PrimaryBounds();
        if (primary.Width < 4 || primary.Height < 4 || primary.X != 0 || primary.Y != 0)
        {
            return false;
        }

        try
        {
            Point topLeft = element.PointToScreen(new Point(0, 0));
            Point bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            Point topRight = element.PointToScreen(new Point(element.ActualWidth, 0));
            if (Math.Abs(topRight.Y - topLeft.Y) > 2 || Math.Abs(topRight.X - bottomRight.X) > 2)
            {
                return false;
            }

            double x = topLeft.X;
            double y = topLeft.Y;
            double width = bottomRight.X - topLeft.X;
            double height = bottomRight.Y - topLeft.Y;
            if (x >= -2 && x < 0)
            {
                width += x;
                x = 0;
            }
            if (y >= -2 && y < 0)
            {
                height += y;
                y = 0;
            }
            if (x + width > primary.Width && x + width <= primary.Width + 2)
            {
                width = primary.Width - x;
            }
            if (y + height > primary.Height && y + height <= primary.Height + 2)
            {
                height = primary.Height - y;
            }

            // A rectangle that does not fit the primary screen is rejected for a window root. For
            // any other root, such as a popup, it may be clipped to the screen instead; it is
            // rejected if clipping fails.
            if (!WallpaperGlassService.Fits(x, y, width, height, primary.Width, primary.Height) &&
                (PresentationSource.FromVisual(element)?.RootVisual is Window ||
                 !WallpaperGlassService.TryClipPopupRect(x, y, width, height, primary.Width, primary.Height,
                     out x, out y, out width, out height)))
            {
                return false;
            }

            normalized = new Rect(x / primary.Width, y / primary.Height, width / primary.Width, height / primary.Height);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shadow strength is clamped to [0, 1], with 0.3 when not finite. Opacity is 0.72 × strength,
    /// at most 0.75, and blur radius is 10 + 18 × strength. Example: 0.5 gives opacity 0.36 and
    /// radius 19. The values go to the element's own drop shadow and to any of the three named
    /// shadow effects in the window.
    /// </summary>
    private static void ApplyShadowStrength(FrameworkElement element, Window window, double shadow)
    {
        double strength = Math.Clamp(double.IsFinite(shadow) ? shadow : 0.3, 0, 1);
        double opacity = Math.Clamp(strength * 0.72, 0, 0.75);
        double blurRadius = 10 + strength * 18;
        if (element.Effect is DropShadowEffect elementShadow)
        {
            elementShadow.Opacity = opacity;
            elementShadow.BlurRadius = blurRadius;
        }
        foreach (string shadowName in new[] { "HubShellShadow", "TrayShellShadow", "DockGlassShadow" })
        {
            if (window.FindName(shadowName) is DropShadowEffect namedShadow)
            {
                namedShadow.Opacity = opacity;
                namedShadow.BlurRadius = blurRadius;
            }
        }
    }

    /// <summary>
    /// Per-window state: the plates to paint, whether the window is active, and a 160 ms debounce
    /// for moves and resizes. Becoming visible activates it and hiding or closing suspends it. Only
    /// an active material subscribes to Changed and to the window's move, size and DPI events.
    /// </summary>
    private sealed class WindowMaterial
    {
        private readonly Window _window;
        private readonly DispatcherTimer _move;
        private readonly List<Plate> _plates = [];
        private bool _active;
        private bool _resourcesMerged;
        private int _lastInkVersion = -1;

        public WindowMaterial(Window window)
        {
            _window = window;
            _move = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(160) };
            // The tick stops the timer first, so each burst of moves ends in a single paint.
            _move.Tick += (_, _) =>
            {
                _move.Stop();
                Paint();
            };
            // These visibility and close handlers are attached once in the constructor and never
            // removed. Resume and Suspend handle everything else.
            window.IsVisibleChanged += (_, _) =>
            {
                if (window.IsVisible)
                {
                    Resume();
                }
                else
                {
                    Suspend();
                }
            };
            window.Closed += (_, _) => Suspend();
        }

        private void OnGlassChanged() => Paint();

        /// <summary>
        /// Returns early when already active or hidden, so repeated Loaded or visibility events are
        /// harmless. Plates are discovered only when none exist, so a resume after a suspend reuses
        /// them. Excluded windows are synced after attaching, because window handles now exist.
        /// </summary>
        public void Resume()
        {
            if (_active || !_window.IsVisible)
            {
                return;
            }
            _active = true;
            Changed += OnGlassChanged;
            _window.LocationChanged += Moved;
            _window.SizeChanged += Resized;
            _window.DpiChanged += DpiChanged;
            if (_plates.Count == 0)
            {
                Discover();
            }
            foreach (Plate plate in _plates)
            {
                plate.Attach();
            }
            SyncLiveExcludedWindows();
            Paint();
        }

        /// <summary>
        /// Rebuilds the managed plates and repaints them.
        /// </summary>
        public void Reattach()
        {
            foreach (Plate plate in _plates)
            {
                plate.Detach();
            }
            _plates.Clear();
            // Resetting the version forces GlassReadability to run again on the next paint.
            _lastInkVersion = -1;
            // An inactive but visible window goes through Resume, which rediscovers the now-empty
            // plate list.
            if (!_active)
            {
                if (_window.IsVisible)
                {
                    Resume();
                }
                return;
            }
            Discover();
            foreach (Plate plate in _plates)
            {
                plate.Attach();
            }
            SyncLiveExcludedWindows();
            Paint();
        }

        /// <summary>
        /// Detaching plates also removes their live capture targets. The plates stay in the list
        /// for the next Resume, and exclusions are resynced so the hidden window is no longer left
        /// out.
        /// </summary>
        private void Suspend()
        {
            if (!_active)
            {
                return;
            }
            _active = false;
            _move.Stop();
            Changed -= OnGlassChanged;
            _window.LocationChanged -= Moved;
            _window.SizeChanged -= Resized;
            _window.DpiChanged -= DpiChanged;
            foreach (Plate plate in _plates)
            {
                plate.Detach();
            }
            SyncLiveExcludedWindows();
        }

        /// <summary>Repaints plates whose live backdrop key changed.</summary>
        public void PaintMatchingLiveKeys(HashSet<string> changedKeys)
        {
            // An inactive top bar still repaints its matching plates, so its popup plates can
            // follow new frames.
            if (!_active && _window.GetType().Name != "TopBarWindow")
            {
                return;
            }

            foreach (Plate plate in _plates)
            {
                if (plate.Element.IsVisible && changedKeys.Contains(plate.LiveKey))
                {
                    plate.Paint();
                }
            }
        }

        public bool CanPaint => _active && _window.IsVisible;

        /// <summary>
        /// Restarting the timer on every event delays the paint until 160 ms after the last move or
        /// resize. Resetting the ink version makes that paint re-run readability.
        /// </summary>
        private void Moved(object? sender, EventArgs e)
        {
            _lastInkVersion = -1;
            _move.Stop();
            _move.Start();
        }

        private void Resized(object sender, SizeChangedEventArgs e) => Moved(sender, e);

        /// <summary>
        /// A real scale change also invalidates the wallpaper sample, because its mapping to pixels
        /// changed.
        /// </summary>
        private void DpiChanged(object sender, DpiChangedEventArgs e)
        {
            if (!ClearGlassService.ShouldInvalidateForDpiChange(_window, e))
            {
                return;
            }
            WallpaperGlassService.Invalidate();
            Moved(sender, e);
        }

        /// <summary>
        /// Only Border, Panel and Control expose the Background property a plate writes; null and
        /// other element types are ignored.
        /// </summary>
        private void Add(FrameworkElement? element, GlassRole role)
        {
            if (element is Border or Panel or Control)
            {
                _plates.Add(new Plate(_window, element, role));
            }
        }

        /// <summary>
        /// Wraps the window content in an AdornerDecorator when it has no adorner layer, so Edge
        /// adorners can attach. Swapping content drops keyboard focus, so focus is restored at
        /// Input priority. It then adds plates for the named glass elements of this window type, or
        /// falls back to the root content. It also sets up non-layered windows for the acrylic
        /// backdrop, merges the control styles once, and hooks the top bar's popups.
        /// </summary>
        private void Discover()
        {
            if (_window.Content is FrameworkElement content &&
                content is not AdornerDecorator &&
                AdornerLayer.GetAdornerLayer(content) is null)
            {
                IInputElement? focused = Keyboard.FocusedElement;
                _window.Content = null;
                _window.Content = new AdornerDecorator { Child = content };
                if (focused is not null)
                {
                    _window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        (focused as UIElement)?.Focus();
                        Keyboard.Focus(focused);
                    }));
                }
            }

            string typeName = _window.GetType().Name;
            // Named glass elements for each window type. Names not found in the window give null
            // and are skipped by Add.
            string[] names = typeName switch
            {
                "DockWindow" => ["DockGlassLayer"],
                "WidgetWindow" or "LyricsOverlayWindow" => ["Glass"],
                "LyricsSettingsWindow" => ["LyricsSettingsShell"],
                "TopBarWindow" => ["Bar"],
                "UtilityHubWindow" => ["HubShell"],
                "ProcessInspectorWindow" => ["InspectorShell"],
                "GlassStudioWindow" => ["StudioGlass"],
                "SettingsWindow" => ["SettingsShell"],
                "FileZoneWindow" => ["Panel"],
                "AuthGateWindow" => ["AuthGateFrame"],
                "WindowPreviewWindow" => ["PreviewShell"],
                "TrayPopupWindow" => ["TrayGlassShell"],
                _ => []
            };
            foreach (string name in names)
            {
                Add(_window.FindName(name) as FrameworkElement, GlassRole.Main);
            }
            // The widget gallery gets no fallback plate.
            if (typeName == "WidgetGalleryWindow")
            {
                return;
            }
            // With no named plates, the root content becomes the plate after unwrapping the
            // decorator and one UserControl level. The inspector and clipboard windows use the
            // Readable role.
            if (_plates.Count == 0 && _window.Content is FrameworkElement fallback)
            {
                if (fallback is AdornerDecorator decorator &&
                    decorator.Child is FrameworkElement decorated)
                {
                    fallback = decorated;
                }
                if (fallback is UserControl userControl && userControl.Content is FrameworkElement nested)
                {
                    fallback = nested;
                }
                Add(fallback, typeName is "ProcessInspectorWindow" or "ClipboardHistoryWindow"
                    ? GlassRole.Readable : GlassRole.Main);
            }
            // Non-layered windows get a transparent background and a forced acrylic system
            // backdrop, so the plates sit over it.
            if (!_window.AllowsTransparency)
            {
                _window.SetCurrentValue(Control.BackgroundProperty, Brushes.Transparent);
                BackdropService.ApplyGlass(_window, BackdropService.BackdropKind.Acrylic, force: true);
            }
            // Merged at most once per material, and never for the Dock, top bar, widget gallery or
            // preview windows.
            if (!_resourcesMerged && typeName is not ("DockWindow" or "TopBarWindow" or "WidgetGalleryWindow" or "WindowPreviewWindow"))
            {
                _resourcesMerged = true;
                _window.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/FenriNor;component/Themes/ClearGlassControls.xaml", UriKind.Relative)
                });
            }

            if (typeName == "TopBarWindow")
            {
                foreach (string popupName in new[] { "ControlCenterPopup", "ThemingCenterPopup" })
                {
                    if (_window.FindName(popupName) is Popup popup)
                    {
                        // The popup child lives outside the window's content tree, so it is
                        // registered as a plate when the popup opens.
                        popup.Opened += (_, _) =>
                        {
                            if (popup.Child is FrameworkElement child)
                            {
                                AddPopup(child);
                            }
                        };
                        // On close, it detaches every plate whose element is no longer visible,
                        // not only the popup's.
                        popup.Closed += (_, _) =>
                        {
                            foreach (Plate detached in
                                     _plates.Where(item => !item.Element.IsVisible))
                            {
                                detached.Detach();
                            }
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Takes a synchronous capture of up to 90 ms for a visible live popup child first, so its
        /// first paint can use a real frame. Reopening the same popup reuses the existing plate;
        /// otherwise a new Main plate is created. Live children paint with preferSync.
        /// </summary>
        private void AddPopup(FrameworkElement child)
        {
            bool live = ClearGlassService.UsesLiveDesktopBackdrop(_window.GetType().Name, child.Name);
            if (live && child.IsVisible)
            {
                ClearGlassService.CaptureLiveSurfaceNowSync(_window, child, 90);
            }

            List<Plate> existing = _plates.Where(p => ReferenceEquals(p.Element, child)).ToList();
            if (existing.Count > 0)
            {
                foreach (Plate existingPlate in existing)
                {
                    existingPlate.Attach();
                    if (existingPlate.Element.IsVisible)
                    {
                        existingPlate.Paint(preferSync: live);
                    }
                }
                return;
            }

            var plate = new Plate(_window, child, GlassRole.Main);
            _plates.Add(plate);
            plate.Attach();
            if (plate.Element.IsVisible)
            {
                plate.Paint(preferSync: live);
            }
        }

        /// <summary>
        /// Applies window-level ink resources, paints every visible plate, and then runs
        /// readability once per ink version. Readability is skipped for the inspector and lyrics
        /// settings windows, and for hub and settings windows in workbench black-text mode.
        /// </summary>
        internal void Paint(bool preferSync = false)
        {
            if (!_active || !_window.IsVisible)
            {
                return;
            }
            bool hubBlackText = ThemeService.IsWorkbenchBlackText && _window.GetType().Name is
                "UtilityHubWindow" or "SettingsWindow";
            bool excludedFromThemeMaterial = ClearGlassService.IsExcludedFromThemeMaterial(_window.GetType().Name);
            StableGlassInk.ApplyWindowResources(_window,
                excludedFromThemeMaterial || (!hubBlackText && ClearGlassService.StableLightContent && StableGlassInk.IsDesktopWindow(_window)));

            foreach (Plate plate in _plates)
            {
                if (plate.Element.IsVisible)
                {
                    plate.Paint(preferSync);
                }
            }

            if (_lastInkVersion != ClearGlassService._inkVersion)
            {
                _lastInkVersion = ClearGlassService._inkVersion;
                string windowTypeName = _window.GetType().Name;
                if (!hubBlackText && _window.Content is DependencyObject root &&
                    windowTypeName is not "ProcessInspectorWindow" and not "LyricsSettingsWindow")
                {
                    GlassReadability.Apply(root);
                }

                // Discover adds Bar first, so the plates after it on the top bar are popup
                // children. Those are outside the window content tree and need their own
                // readability pass.
                if (windowTypeName == "TopBarWindow")
                {
                    foreach (Plate plate in _plates.Skip(1))
                    {
                        if (plate.Element.IsVisible)
                        {
                            GlassReadability.Apply(plate.Element);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One element whose background is managed. The brush is written with SetCurrentValue, and the
    /// last brush written is remembered, so another assignment can be detected and overridden. The
    /// generation counter discards stale async renders. Cached signatures skip re-rendering when
    /// inputs have not changed.
    /// </summary>
    private sealed class Plate
    {
        private readonly Window _window;
        private readonly GlassRole _role;
        private readonly DependencyProperty _property;
        private readonly System.ComponentModel.DependencyPropertyDescriptor? _descriptor;
        private bool _writing;
        private bool _attached;
        private bool _repaintQueued;
        private Brush? _appliedBrush;
        private string? _lastMode;
        private string? _lastPaintSig;
        private AdornerLayer? _layer;
        private Edge? _edge;
        private DispatcherTimer? _sizePaintDebounce;
        private int _asyncRenderGen;
        private long _lastPointerPaint;

        public FrameworkElement Element { get; }
        public string LiveKey => LiveTargetKey(_window.GetType().Name, Element);
        internal bool UsingAtriumFullShader { get; private set; }

        public Plate(Window window, FrameworkElement element, GlassRole role)
        {
            _window = window;
            Element = element;
            _role = role;
            // Borders, Panels and anything else, treated as a Control, each expose their own
            // Background property.
            _property = element switch
            {
                Border => Border.BackgroundProperty,
                Panel => Panel.BackgroundProperty,
                _ => Control.BackgroundProperty
            };
            _descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(_property, element.GetType());
        }

        /// <summary>
        /// Idempotent. It hooks background reassignment, Loaded and SizeChanged, and tries to
        /// create the rim adorner.
        /// </summary>
        public void Attach()
        {
            if (_attached)
            {
                return;
            }

            _attached = true;
            _descriptor?.AddValueChanged(Element, Reassigned);
            Element.Loaded += Ready;
            Element.SizeChanged += ReadySize;
            EnsureEdge();
        }

        /// <summary>
        /// A rim is created only for an attached Border with four equal corner radii and an
        /// existing adorner layer. Loaded and SizeChanged retry it when the layer is not there yet.
        /// The border brush is made transparent, because the Edge adorner draws the rim. The "Bar"
        /// border also gets pointer handlers for its moving highlight.
        /// </summary>
        private void EnsureEdge()
        {
            if (_edge is not null || !_attached || Element is not Border border)
            {
                return;
            }

            CornerRadius corners = border.CornerRadius;
            if (corners.TopLeft != corners.TopRight ||
                corners.TopLeft != corners.BottomLeft ||
                corners.TopLeft != corners.BottomRight)
            {
                return;
            }

            _layer = AdornerLayer.GetAdornerLayer(Element);
            if (_layer is null)
            {
                return;
            }

            _edge = new Edge(border, this);
            if (border.Name == "Bar")
            {
                border.MouseMove += PointerMoved;
                border.MouseLeave += PointerLeft;
            }
            _layer.Add(_edge);
            _layer.Update(Element);
            border.SetCurrentValue(Border.BorderBrushProperty, Brushes.Transparent);
        }

        /// <summary>
        /// Redraws the rim at most about 30 times a second, at least 32 ms apart. It runs only
        /// under the liquid style with effects allowed and motion not reduced.
        /// </summary>
        private void PointerMoved(object sender, MouseEventArgs e)
        {
            if (!ClearGlassService.EffectsAllowed || ClearGlassService.MaterialStyle != "liquid" || ClearGlassService.ReducedMotion)
            {
                return;
            }
            long now = Environment.TickCount64;
            if (now - _lastPointerPaint < 32)
            {
                return;
            }
            _lastPointerPaint = now;
            _edge?.InvalidateVisual();
        }

        private void PointerLeft(object sender, MouseEventArgs e) => _edge?.InvalidateVisual();

        /// <summary>
        /// Bumping the generation makes any in-flight async render drop its result. Clearing the
        /// signature makes the next Attach and Paint render again. Live surfaces also remove their
        /// capture target and resync excluded windows.
        /// </summary>
        public void Detach()
        {
            if (!_attached)
            {
                return;
            }

            _attached = false;
            _asyncRenderGen++;
            _sizePaintDebounce?.Stop();
            _descriptor?.RemoveValueChanged(Element, Reassigned);
            Element.Loaded -= Ready;
            Element.SizeChanged -= ReadySize;
            if (Element is Border border && border.Name == "Bar")
            {
                border.MouseMove -= PointerMoved;
                border.MouseLeave -= PointerLeft;
            }
            if (_edge is not null)
            {
                _layer?.Remove(_edge);
            }
            _edge = null;
            _layer = null;
            _lastPaintSig = null;
            if (ClearGlassService.UsesLiveDesktopBackdrop(_window.GetType().Name, Element.Name))
            {
                LiveBackdropCaptureService.RemoveTarget(LiveKey);
                ClearGlassService.SyncLiveExcludedWindows();
            }
        }

        private void Ready(object sender, RoutedEventArgs e)
        {
            EnsureEdge();
            Paint();
        }

        /// <summary>
        /// Small top-bar size changes (width under 2 DIPs, height under 40) are debounced for 48
        /// ms, so height animations paint once at the end. Other size changes cancel the debounce
        /// and paint immediately.
        /// </summary>
        private void ReadySize(object sender, SizeChangedEventArgs e)
        {
            EnsureEdge();
            if (_edge is not null)
            {
                _layer?.Update(Element);
                _edge.InvalidateVisual();
            }
            if (Element.Name == "Bar" &&
                Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 2 &&
                Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 40)
            {
                _sizePaintDebounce ??= new DispatcherTimer(DispatcherPriority.Render, Element.Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(48)
                };
                _sizePaintDebounce.Tick -= OnSizePaintDebounceTick;
                _sizePaintDebounce.Tick += OnSizePaintDebounceTick;
                _sizePaintDebounce.Stop();
                _sizePaintDebounce.Start();
                return;
            }
            _sizePaintDebounce?.Stop();
            Paint();
        }

        private void OnSizePaintDebounceTick(object? sender, EventArgs e)
        {
            _sizePaintDebounce?.Stop();
            Paint();
        }

        /// <summary>
        /// Repaints when something else replaced the background brush this plate applied. _writing
        /// suppresses the notification caused by this plate's own SetCurrentValue. _repaintQueued
        /// allows only one pending repaint at a time.
        /// </summary>
        private void Reassigned(object? sender, EventArgs e)
        {
            if (_writing || !_attached || _repaintQueued || !ClearGlassService.NeedsMaterialRepaint(Element.GetValue(_property) as Brush, _appliedBrush))
            {
                return;
            }

            _repaintQueued = true;
            Element.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                _repaintQueued = false;
                if (!_attached || _writing || !Element.IsVisible)
                {
                    return;
                }
                Paint();
            });
        }

        public void Paint()
        {
            Paint(preferSync: false);
        }

        /// <summary>
        /// Re-entrant calls return at once through _writing, which the finally block always clears.
        /// Each branch below ends by writing a brush and refreshing the adorner, or by returning
        /// early when the current brush is still valid.
        /// </summary>
        public void Paint(bool preferSync)
        {
            if (_writing || !_attached || !Element.IsVisible)
            {
                return;
            }

            _writing = true;
            try
            {
            AppSettings activeSettings = App.CurrentApp?.Settings ?? new AppSettings();
            string bgWindowType = _window.GetType().Name;
            bool bgExcludedFromTheme = ClearGlassService.IsExcludedFromThemeMaterial(bgWindowType);
            bool bgFixedWorkbench = ClearGlassService.UsesFixedWorkbenchOpacity(bgWindowType, Element.Name);
            bool bgWorkbenchBlur = ClearGlassService.UsesWorkbenchBlur(bgWindowType, Element.Name);
            double bgSecondaryBlur = GlassParameters.Finite(activeSettings.WorkbenchBlurRadius, 0d, 80d, 36d);
            // Same strength chain as PanelBrush, so panel and plate results match.
            double bgMaterialStrength = bgFixedWorkbench
                ? ClearGlassService.FixedWorkbenchOpacity
                : bgWorkbenchBlur
                    ? GlassMaterialPolicy.Strength(activeSettings.WorkbenchSurfaceOpacity)
                    : ClearGlassService.DesktopTintStrength(AppearanceService.GlobalOpacity);
            // A preset face short-circuits everything below, outside high contrast and excluded
            // windows.
            if (ClearGlassService.UsesPresetFace && !bgExcludedFromTheme &&
                !SystemParameters.HighContrast)
            {
                StableGlassInk.SetEnabled(Element, true);
                Brush presetBrush = ClearGlassService.PresetFaceBrush(
                    Element,
                    bgWorkbenchBlur ? bgSecondaryBlur : null,
                    bgFixedWorkbench
                        ? ClearGlassService.FixedWorkbenchOpacity
                        : bgWorkbenchBlur ? null : bgMaterialStrength);
                _appliedBrush = presetBrush;
                Element.SetCurrentValue(_property, presetBrush);
                _edge?.InvalidateVisual();
                return;
            }

            bool stablePreview = ThemeService.IsWorkbenchBlackText &&
                                 bgWindowType is "UtilityHubWindow" or "SettingsWindow";
            // Excluded windows always use stable ink. Other windows use it for Main plates of
            // desktop windows under stable light content, except hub and settings windows in
            // workbench black-text mode.
            bool stableLight = bgExcludedFromTheme || (!stablePreview && ClearGlassService.StableLightContent &&
                _role == GlassRole.Main && StableGlassInk.IsDesktopWindow(_window));
            StableGlassInk.SetEnabled(Element, stableLight);
            bool allowsTransparency = _window.AllowsTransparency;
            // Native effects count only for a non-layered window whose system backdrop was applied
            // successfully.
            bool nativeEffects = !allowsTransparency && BackdropService.GetStatus(_window).Succeeded;
            GlassParameters activeParameters = ClearGlassService.MaterialParameters(
                GlassParameters.Read(activeSettings));
            if (bgFixedWorkbench)
            {
                activeParameters = activeParameters with
                {
                    Blur = bgSecondaryBlur,
                    Opacity = ClearGlassService.FixedWorkbenchOpacity
                };
            }
            else if (bgWorkbenchBlur)
            {
                activeParameters = activeParameters with
                {
                    Blur = bgSecondaryBlur,
                    Opacity = bgMaterialStrength
                };
            }
            else if (ClearGlassService.MaterialStyle == "purefrosted")
            {
                activeParameters = activeParameters with
                {
                    Blur = FrostMaterial.Blur(activeParameters.Blur),
                    Opacity = bgMaterialStrength
                };
            }
            else
            {
                activeParameters = activeParameters with { Opacity = bgMaterialStrength };
            }
            if (ClearGlassService.EffectsAllowed && !SystemParameters.HighContrast)
            {
                AtriumBackdrop? capturedBackdrop = null;
                Rect capturedRect = Rect.Empty;
                bool useLive = ClearGlassService.UsesLiveDesktopBackdrop(_window.GetType().Name, Element.Name);

                // Live surfaces read a frame for their current physical rectangle.
                if (useLive &&
                    ClearGlassService.TryComputePhysicalScreenRect(Element, out Rect physicalRect))
                {
                    // Target registration is skipped while the Dock hover animation runs.
                    if (_window is not SydaFen.Views.DockWindow dockHover || !dockHover.IsHoverAnimating)
                    {
                        string bgWindowTypeName = _window.GetType().Name;
                        bool submenu = bgWindowTypeName == "TrayPopupWindow" ||
                                       Element.Name is "ControlCenterShell" or "ThemingCenterShell";
                        LiveBackdropCaptureService.RegisterOrUpdateTarget(
                            ClearGlassService.LiveTargetKey(bgWindowTypeName, Element),
                            physicalRect,
                            submenu);
                    }
                    LiveBackdropCaptureService.TryGetBackdrop(
                        ClearGlassService.LiveTargetKey(_window.GetType().Name, Element),
                        physicalRect,
                        out capturedBackdrop,
                        out capturedRect);
                }

                // Same wallpaper fallback rule as in PanelBrush.
                if (capturedBackdrop is null &&
                    (!useLive || !LiveBackdropCaptureService.IsWorkerReady))
                {
                    if (!DynamicWallpaperGlassService.IsVideoAt(Element) &&
                        ClearGlassService.TryComputeNormalizedScreenRect(Element, out Rect normalized) &&
                        WallpaperGlassService.TryGetBackdrop(out AtriumBackdrop? capturedDesktop, out System.Drawing.Rectangle _) &&
                        capturedDesktop is not null)
                    {
                        capturedBackdrop = capturedDesktop;
                        capturedRect = normalized;
                    }
                }

                if (capturedBackdrop is not null)
                {
                    double cornerR = Element is Border b ? b.CornerRadius.TopLeft : 0;

                    bool lensIce = !bgExcludedFromTheme && ThemeService.IsLensIce;
                    bool dark = !bgExcludedFromTheme && ThemeService.IsDark;
                    AtriumFullGlassSpec spec = AtriumFullGlassSpec.FromParameters(
                        activeParameters, new Size(Element.ActualWidth, Element.ActualHeight), dark, lensIce);
                    string materialThemeId = bgExcludedFromTheme
                        ? "liquid"
                        : ThemeService.CurrentTheme?.Id ?? "liquid";

                    // The signature combines the backdrop identity, capture rectangle, element
                    // size, corner radius, theme id and every spec value that shapes the render.
                    // Invariant culture keeps the text stable across locales. A match means the
                    // same image would be produced.
                    string sig = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "atrium|{0}|{1:F4},{2:F4},{3:F4},{4:F4}|{5:F1}x{6:F1}|{7:F1}|{8}|{9:F1}|{10:F1}|{11:F2}|{12:F3}|{13:F3}|{14:F2},{15:F2},{16:F2}|{17:F2}|{18:F2}|{19}",
                        capturedBackdrop.Identity,
                        Math.Round(capturedRect.X, 4), Math.Round(capturedRect.Y, 4),
                        Math.Round(capturedRect.Width, 4), Math.Round(capturedRect.Height, 4),
                        Math.Round(Element.ActualWidth, 1), Math.Round(Element.ActualHeight, 1),
                        Math.Round(cornerR, 1), materialThemeId,
                        spec.Edge, spec.Refract, spec.Dispersion,
                        spec.Blur01, spec.TintMix,
                        spec.TintRgb.X, spec.TintRgb.Y, spec.TintRgb.Z,
                        spec.Highlight, spec.Shadow, spec.IsHyalite);

                    // Reuse: the current image brush matches the signature and is still on the
                    // element, so only the shadow and adorner are refreshed.
                    if (_appliedBrush is ImageBrush && UsingAtriumFullShader &&
                        string.Equals(_lastPaintSig, sig, StringComparison.Ordinal) &&
                        ReferenceEquals(Element.GetValue(_property), _appliedBrush))
                    {
                        ClearGlassService.ApplyShadowStrength(Element, _window, activeParameters.Shadow);
                        _layer?.Update(Element);
                        _edge?.InvalidateVisual();
                        return;
                    }

                    int maxDim = (_window.GetType().Name == "DockWindow" ||
                                  _window.GetType().Name == "LaunchpadWindow" ||
                                  _window.GetType().Name == "UtilityHubWindow")
                        ? 512 : 448;
                    Size dipSize = new(Element.ActualWidth, Element.ActualHeight);
                    // On a cache miss, it renders synchronously when sync is preferred, for the
                    // Dock, or for areas up to 65536 square DIPs, such as 256×256. Larger panels
                    // render on a worker task.
                    if (!AtriumGlassRenderer.TryGetFullCached(
                            capturedBackdrop, capturedRect, dipSize, cornerR, spec, maxDim,
                            out BitmapSource? cachedBmp, out float cachedLuma))
                    {
                        if (preferSync || _window.GetType().Name == "DockWindow" ||
                            (dipSize.Width * dipSize.Height) <= 65536)
                        {
                            cachedBmp = AtriumGlassRenderer.RenderFullGlassPanel(
                                capturedBackdrop, capturedRect, dipSize, cornerR, spec, out cachedLuma,
                                maxDim);
                        }
                    }

                    if (cachedBmp is not null)
                    {
                        // A synchronous result makes any outstanding async render stale.
                        _asyncRenderGen++;
                        ClearGlassService.RecordPanelLuminance(Element, cachedLuma);
                        var ib = new ImageBrush(cachedBmp) { Stretch = Stretch.Fill };
                        ib.Freeze();
                        UsingAtriumFullShader = true;
                        _appliedBrush = ib;
                        _lastPaintSig = sig;
                        Element.SetCurrentValue(_property, ib);
                        ClearGlassService.ApplyShadowStrength(Element, _window, activeParameters.Shadow);

                        string modeC = $"AtriumFull; live={useLive}; role={_role}";
                        if (modeC != _lastMode)
                        {
                            _lastMode = modeC;
                            App.Log($"(glass) {_window.GetType().Name}: {modeC}");
                        }
                        _layer?.Update(Element);
                        _edge?.InvalidateVisual();
                        return;
                    }

                    // A sheer placeholder tint is written only when nothing has been applied yet,
                    // so an existing image stays up while the async render runs.
                    if (_appliedBrush is null)
                    {
                        SolidColorBrush sheerTint = Make(bgExcludedFromTheme ? ClearGlassService.LiquidSurfaceTint(false, AppearanceService.GlobalOpacity) : ClearGlassService.LayeredFallbackTint(ThemeService.IsDark, bgMaterialStrength));
                        _appliedBrush = sheerTint;
                        Element.SetCurrentValue(_property, sheerTint);
                        _layer?.Update(Element);
                        _edge?.InvalidateVisual();
                    }

                    // The inputs are captured in locals for the worker. The result is applied at
                    // Render priority only if no newer paint or detach changed the generation, and
                    // the element is still attached and visible. _writing is set around that
                    // assignment, so Reassigned ignores it.
                    _asyncRenderGen++;
                    int gen = _asyncRenderGen;
                    var capturedBackdropLocal = capturedBackdrop;
                    var capturedRectLocal = capturedRect;
                    var capturedSpec = spec;
                    var capturedSig = sig;
                    _ = Task.Run(() =>
                    {
                        BitmapSource? asyncBmp = AtriumGlassRenderer.RenderFullGlassPanel(
                            capturedBackdropLocal, capturedRectLocal, dipSize, cornerR, capturedSpec,
                            out float asyncLuma, maxDim);
                        if (asyncBmp is null) return;
                        Dispatcher dispatcher = Element.Dispatcher;
                        if (dispatcher.HasShutdownStarted) return;
                        dispatcher.BeginInvoke(
                            DispatcherPriority.Render,
                            () =>
                            {
                                if (gen != _asyncRenderGen || !_attached || !Element.IsVisible)
                                {
                                    return;
                                }
                                _writing = true;
                                try
                                {
                                    ClearGlassService.RecordPanelLuminance(Element, asyncLuma);
                                    var ib = new ImageBrush(asyncBmp) { Stretch = Stretch.Fill };
                                    ib.Freeze();
                                    UsingAtriumFullShader = true;
                                    _appliedBrush = ib;
                                    _lastPaintSig = capturedSig;
                                    Element.SetCurrentValue(_property, ib);
                                    ClearGlassService.ApplyShadowStrength(Element, _window, activeParameters.Shadow);
                                    string mode2 = $"AtriumFull; live={useLive}; role={_role}";
                                    if (mode2 != _lastMode)
                                    {
                                        _lastMode = mode2;
                                        App.Log($"(glass) {_window.GetType().Name}: {mode2}");
                                    }
                                    _layer?.Update(Element);
                                    _edge?.InvalidateVisual();
                                }
                                finally
                                {
                                    _writing = false;
                                }
                            });
                    });
                    return;
                }

                // Capture not ready, but the previous full-shader ImageBrush is still valid.
                if (UsingAtriumFullShader && _appliedBrush is ImageBrush &&
                    ReferenceEquals(Element.GetValue(_property), _appliedBrush))
                {
                    _layer?.Update(Element);
                    _edge?.InvalidateVisual();
                    return;
                }
            }

            // The non-shader path uses the blurred wallpaper brush only when effects are allowed.
            // GlassMaterialPolicy.Select picks the path from the effects, layering,
            // native-backdrop and wallpaper availability.
            UsingAtriumFullShader = false;
            ImageBrush? brush = ClearGlassService.EffectsAllowed
                ? WallpaperGlassService.GetPanelBrushFor(Element, activeParameters.Blur)
                : null;
            GlassMaterialPolicy.Path path = GlassMaterialPolicy.Select(
                ClearGlassService.EffectsAllowed, allowsTransparency, nativeEffects && brush is null, brush is not null);
            Brush nativeTint = bgExcludedFromTheme
                ? Make(ClearGlassService.ApplyCustomTint(
                    ClearGlassService.LiquidSurfaceTint(false, bgMaterialStrength),
                    activeSettings.GlassTintHex,
                    bgMaterialStrength))
                : bgWorkbenchBlur
                    ? Make(ClearGlassService.ApplyCustomTint(
                        ClearGlassService.MaterialTint(ThemeService.IsDark, bgMaterialStrength),
                        activeSettings.GlassTintHex,
                        bgMaterialStrength))
                    : _role == GlassRole.Readable
                        ? Make(ClearGlassService.Resolve(nameof(GlassRole.Readable).ToLowerInvariant()))
                        : ClearGlassService.Surface(GlassRole.Main, bgMaterialStrength);
            if (stableLight && ClearGlassService.MaterialStyle is not ("liquid" or "purefrosted"))
            {
                nativeTint = Make(StableGlassInk.FaceTint(ThemeService.PanelBackground, bgMaterialStrength));
            }
            // Every branch above yields a SolidColorBrush, since Surface returns Make results or
            // transparent, so the cast holds. The custom tint applies only to Main plates outside
            // excluded and workbench surfaces.
            if (!string.IsNullOrWhiteSpace(activeSettings.GlassTintHex) && _role == GlassRole.Main &&
                !bgExcludedFromTheme && !bgWorkbenchBlur)
            {
                nativeTint = Make(ClearGlassService.ApplyCustomTint(
                    ((SolidColorBrush)nativeTint).Color,
                    activeSettings.GlassTintHex,
                    bgMaterialStrength));
            }
            // With glass disabled, the theme's glass background is used, with alpha capped at 232
            // on layered windows. High contrast uses the system window color.
            if (!ClearGlassService.Enabled)
            {
                Color solidForeground = ThemeService.GlassBackground;
                if (allowsTransparency && !SystemParameters.HighContrast)
                {
                    solidForeground.A = Math.Min(solidForeground.A, (byte)232);
                }
                Brush solid = Make(SystemParameters.HighContrast ? SystemColors.WindowColor : solidForeground);
                _appliedBrush = solid;
                Element.SetCurrentValue(_property, solid);
                _edge?.InvalidateVisual();
                return;
            }

            // The wallpaper signature captures the image identity, viewbox, size, tint, style,
            // theme and all parameters. A match with the current DrawingBrush skips recomposing.
            string? wallpaperSig = null;
            if (path == GlassMaterialPolicy.Path.Wallpaper)
            {
                double wallpaperCorner = Element is Border wallpaperBorder ? wallpaperBorder.CornerRadius.TopLeft : 0;
                Color wallpaperTint = ((SolidColorBrush)nativeTint).Color;
                Rect viewbox = brush!.Viewbox;
                string wallpaperThemeId = bgExcludedFromTheme
                    ? "liquid"
                    : ThemeService.CurrentTheme?.Id ?? "liquid";
                wallpaperSig =
                    $"{RuntimeHelpers.GetHashCode(brush.ImageSource)}|{Math.Round(viewbox.X, 4)},{Math.Round(viewbox.Y, 4)},{Math.Round(viewbox.Width, 4)},{Math.Round(viewbox.Height, 4)}|{Math.Round(Element.ActualWidth, 1)}x{Math.Round(Element.ActualHeight, 1)}|{Math.Round(wallpaperCorner, 1)}|{wallpaperTint}|{ClearGlassService.MaterialStyle}|{wallpaperThemeId}|{activeParameters.Blur:F1}|{activeParameters.Refraction:F2}|{activeParameters.Shine:F2}|{activeParameters.Depth:F2}|{activeParameters.RefractionPx:F1}|{activeParameters.EdgeWidthPx:F1}|{activeParameters.Dispersion:F2}|{activeParameters.Shadow:F2}|{activeParameters.TintHex}";
                if (_appliedBrush is DrawingBrush &&
                    string.Equals(_lastPaintSig, wallpaperSig, StringComparison.Ordinal) &&
                    ReferenceEquals(Element.GetValue(_property), _appliedBrush))
                {
                    _layer?.Update(Element);
                    _edge?.InvalidateVisual();
                    return;
                }
            }

            // AccessibleSolid uses the shared "solid" token. Native uses the tint over the system
            // backdrop. Wallpaper composes the tuned brush. LayeredTint picks a style-specific
            // tint, and the center shells keep a prior DrawingBrush. Any other path gets a fixed
            // opaque grey.
            Brush applied = path switch
            {
                GlassMaterialPolicy.Path.AccessibleSolid => ClearGlassService.Brush("solid"),
                GlassMaterialPolicy.Path.Native => nativeTint,
                GlassMaterialPolicy.Path.Wallpaper => ClearGlassService.ComposeTunedWallpaper(
                    brush!,
                    ((SolidColorBrush)nativeTint).Color,
                    new Size(Element.ActualWidth, Element.ActualHeight),
                    Element is Border border ? border.CornerRadius.TopLeft : 0,
                    activeParameters,
                    themeIdOverride: bgExcludedFromTheme ? "liquid" : null),
                GlassMaterialPolicy.Path.LayeredTint when Element.Name is "ControlCenterShell" or "ThemingCenterShell"
                                                      && _appliedBrush is DrawingBrush priorTint => priorTint,
                GlassMaterialPolicy.Path.LayeredTint when Element.Name is "ControlCenterShell" or "ThemingCenterShell" =>
                    Make(ClearGlassService.MaterialStyle == "purefrosted"
                        ? FrostMaterial.PureFrostedTint(ThemeService.IsDark, Math.Max(0.75, bgMaterialStrength))
                        : StableGlassInk.FaceTint(ThemeService.PanelBackground, Math.Max(0.75, bgMaterialStrength))),
                GlassMaterialPolicy.Path.LayeredTint => Make(ClearGlassService.MaterialStyle == "liquid"
                    ? ClearGlassService.LiquidSurfaceTint(ThemeService.IsDark, bgMaterialStrength)
                    : ClearGlassService.MaterialStyle == "purefrosted"
                        ? FrostMaterial.PureFrostedTint(ThemeService.IsDark, bgMaterialStrength)
                        : stableLight
                    ? StableGlassInk.FaceTint(ThemeService.PanelBackground, bgMaterialStrength)
                    : DynamicWallpaperGlassService.IsVideoAt(Element)
                    ? ClearGlassService.VideoFallbackTint(ThemeService.IsDark)
                    : ClearGlassService.LayeredFallbackTint(ThemeService.IsDark, bgMaterialStrength)),
                _ => Make(ThemeService.IsDark ? Color.FromRgb(35, 40, 48) : Color.FromRgb(210, 215, 223))
            };
            // Only the wallpaper path keeps a signature; every other path clears it, so a later
            // wallpaper paint always composes.
            if (path != GlassMaterialPolicy.Path.Wallpaper)
            {
                _lastPaintSig = null;
            }
            else
            {
                _lastPaintSig = wallpaperSig;
            }
            // Wallpaper brush already encodes its background visibility; do not compound.
            bool skipDoubleFade = allowsTransparency && ClearGlassService.EffectsAllowed &&
                                  path != GlassMaterialPolicy.Path.Wallpaper &&
                                  Element.Name is not ("ControlCenterShell" or "ThemingCenterShell");
            if (skipDoubleFade)
            {
                applied = ClearGlassService.FadeBackground(applied, activeParameters.Blur);
            }

            _appliedBrush = applied;
            Element.SetCurrentValue(_property, applied);
            // Logs only when the path or role changes, not on every paint.
            string mode = $"{path}; role={_role}";
            if (mode != _lastMode)
            {
                _lastMode = mode;
                App.Log($"(glass) {_window.GetType().Name}: {mode}");
            }
            _layer?.Update(Element);
            _edge?.InvalidateVisual();
            }
            finally
            {
                _writing = false;
            }
        }
    }

    /// <summary>
    /// Pushes an opacity on the drawing context when created and pops it when disposed, so a using
    /// declaration keeps pushes and pops balanced.
    /// </summary>
    private sealed class BackgroundOpacityScope : IDisposable
    {
        private readonly DrawingContext _context;

        internal BackgroundOpacityScope(DrawingContext context, double value)
        {
            _context = context;
            context.PushOpacity(value);
        }

        public void Dispose() => _context.Pop();
    }

    /// <summary>
    /// Rim adorner drawn over a plate's Border. It ignores hit testing and focus, so it never
    /// intercepts input meant for the border.
    /// </summary>
    private sealed class Edge : Adorner
    {
        private readonly Plate _plate;

        public Edge(Border border, Plate plate) : base(border)
        {
            _plate = plate;
            IsHitTestVisible = false;
            Focusable = false;
        }

        /// <summary>
        /// Branches are checked in order: a full-shader image that already has a rim, too small,
        /// high contrast, pastel preset texture, glass disabled, effects off, and zero edge
        /// visibility. After those come the flat-style wet edge or the liquid rims, plus the top
        /// bar's pointer glow.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // Full-shader plate brushes already bake the frost rim.
            if (_plate.UsingAtriumFullShader &&
                !SystemParameters.HighContrast &&
                ClearGlassService.Enabled &&
                ClearGlassService.EffectsAllowed)
            {
                return;
            }

            var border = (Border)AdornedElement;
            if (border.ActualWidth < 4 || border.ActualHeight < 4)
            {
                return;
            }
            AppSettings? saved = App.CurrentApp?.Settings;
            GlassParameters parameters = GlassParameters.Read(saved ?? new AppSettings());
            double shine = parameters.Shine;
            double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Snaps a 1.2 DIP stroke to whole device pixels, with at least 1 DIP. Scale 1 gives 1,
            // scale 1.5 gives round(1.8) / 1.5 ≈ 1.33, and scale 2 gives round(2.4) / 2 = 1.
            double weight = Math.Max(1.0, Math.Round(1.2 * scale) / scale);
            if (SystemParameters.HighContrast)
            {
                var pen = new Pen(SystemColors.WindowTextBrush, weight);
                pen.Freeze();
                double contrastRadius = Math.Max(0, border.CornerRadius.TopLeft - weight / 2);
                dc.DrawRoundedRectangle(null, pen,
                    new Rect(weight / 2, weight / 2, border.ActualWidth - weight, border.ActualHeight - weight),
                    contrastRadius, contrastRadius);
                return;
            }


            // Pastel preset textures get a fixed white glow rim and a soft inner line, whatever
            // the style.
            if (UsesPresetFace && PastelGlassTextures.Contains(ThemeService.CurrentTheme.Id))
            {
                double faceWidth = border.ActualWidth, faceHeight = border.ActualHeight;
                var rim = Math.Max(0, border.CornerRadius.TopLeft - 1.0);
                var glow = new LinearGradientBrush(
                    Color.FromArgb(210, 255, 255, 255),
                    Color.FromArgb(90, 255, 255, 255),
                    new Point(0, 0), new Point(1, 1));
                dc.DrawRoundedRectangle(null, new Pen(glow, 1.4), new Rect(0.7, 0.7, faceWidth - 1.4, faceHeight - 1.4), rim, rim);
                var inner = new LinearGradientBrush(
                    Color.FromArgb(55, 255, 255, 255), Colors.Transparent,
                    new Point(0, 0), new Point(0.35, 1));
                dc.DrawRoundedRectangle(null, new Pen(inner, 3.0),
                    new Rect(2, 2, faceWidth - 4, faceHeight - 4), Math.Max(0, rim - 1), Math.Max(0, rim - 1));
                return;
            }

            if (!ClearGlassService.Enabled)
            {
                var solid = new Pen(ClearGlassService.Make(ThemeService.HighlightBorder), 1);
                solid.Freeze();
                dc.DrawRoundedRectangle(null, solid,
                    new Rect(.5, .5, border.ActualWidth - 1, border.ActualHeight - 1),
                    border.CornerRadius.TopLeft, border.CornerRadius.TopLeft);
                return;
            }
            if (!ClearGlassService.EffectsAllowed)
            {
                return;
            }

            double edgeVisibility = ClearGlassService.ResolveEdgeVisibility(
                System.Windows.Window.GetWindow(border),
                border,
                saved);
            if (edgeVisibility <= 0)
            {
                return;
            }

            // Everything drawn after this point in OnRender is faded by the edge visibility until
            // the method returns.
            using var materialEdgeVisibility = new BackgroundOpacityScope(dc, edgeVisibility);

            if (ClearGlassService.MaterialStyle != "liquid")
            {
                bool dark = ThemeService.IsDark;
                // Alphas scale with shine, defaulting to 0.85 when shine is 0 or less, clamped to
                // [0.4, 1.4]. Light theme at shine 1 gives 185, 105, 42 and 70; at the 0.85
                // default, the rim alpha becomes 157.
                double multiplier = Math.Clamp(shine > 0 ? shine : 0.85, .4, 1.4);
                var wetEdge = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1)
                };
                byte rimAlpha = (byte)Math.Clamp(Math.Round((dark ? 95 : 185) * multiplier), 0, 255);
                byte upperAlpha = (byte)Math.Clamp(Math.Round((dark ? 50 : 105) * multiplier), 0, 255);
                byte lowerAlpha = (byte)Math.Clamp(Math.Round((dark ? 20 : 42) * multiplier), 0, 255);
                byte floorAlpha = (byte)Math.Clamp(Math.Round((dark ? 34 : 70) * multiplier), 0, 255);
                wetEdge.GradientStops.Add(new GradientStop(Color.FromArgb(rimAlpha, 255, 255, 255), 0));
                wetEdge.GradientStops.Add(new GradientStop(Color.FromArgb(upperAlpha, 255, 255, 255), .28));
                wetEdge.GradientStops.Add(new GradientStop(Color.FromArgb(lowerAlpha, 255, 255, 255), .62));
                wetEdge.GradientStops.Add(new GradientStop(Color.FromArgb(floorAlpha, 255, 255, 255), 1));
                wetEdge.Freeze();
                Rect wetRect = new(.55, .55, border.ActualWidth - 1.1, border.ActualHeight - 1.1);
                double wetRadius = Math.Max(0, border.CornerRadius.TopLeft - .55);
                dc.DrawGeometry(null, new Pen(wetEdge, 1.1), AtriumCornerProfile.BuildGeometry(wetRect, wetRadius));

                // Inner top highlight only for borders larger than 8 DIPs.
                if (border.ActualWidth > 8 && border.ActualHeight > 8)
                {
                    var innerLight = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0, 1)
                    };
                    innerLight.GradientStops.Add(new GradientStop(Color.FromArgb(
                        (byte)(dark ? 32 : 68), 255, 255, 255), 0));
                    innerLight.GradientStops.Add(new GradientStop(Color.FromArgb(
                        (byte)(dark ? 8 : 16), 255, 255, 255), .22));
                    innerLight.GradientStops.Add(new GradientStop(Colors.Transparent, .45));
                    innerLight.Freeze();
                    Rect innerRect = new(1.2, 1.2, border.ActualWidth - 2.4, border.ActualHeight - 2.4);
                    double innerRadius = Math.Max(0, border.CornerRadius.TopLeft - 1.2);
                    dc.DrawGeometry(null, new Pen(innerLight, 1), AtriumCornerProfile.BuildGeometry(innerRect, innerRadius));
                }
                return;
            }

            double w = border.ActualWidth;
            double h = border.ActualHeight;
            double edgeRadius = Math.Max(0, border.CornerRadius.TopLeft - 0.5);
            Geometry liquidEdge = AtriumCornerProfile.BuildGeometry(
                new Rect(0.5, 0.5, w - 1, h - 1), edgeRadius);

            if (ClearGlassService.MaterialStyle == "liquid")
            {
                bool excludedFromTheme = ClearGlassService.IsExcludedFromThemeMaterial(
                    System.Windows.Window.GetWindow(border)?.GetType().Name);
                bool clearChrome = !excludedFromTheme && ThemeService.IsClearWhite;
                bool lensIceChrome = !excludedFromTheme && ThemeService.IsLensIce;
                // Clear-white and lens-ice themes draw fixed white rims, with an inner highlight
                // when the border is large enough. Excluded windows never use them.
                if (clearChrome)
                {
                    dc.DrawGeometry(null, new Pen(ClearGlassService.Make(
                        Color.FromArgb(219, 255, 255, 255)), 1.2), liquidEdge);
                    if (w > 8 && h > 8)
                    {
                        var highlight = ClearGlassService.Make(Color.FromArgb(245, 255, 255, 255));
                        Rect innerRect = new(1.5, 1.5, w - 3, h - 3);
                        double innerRadius = Math.Max(0, edgeRadius - 1);
                        dc.DrawGeometry(null, new Pen(highlight, 1),
                            AtriumCornerProfile.BuildGeometry(innerRect, innerRadius));
                    }
                }
                else if (lensIceChrome)
                {
                    dc.DrawGeometry(null,
                        new Pen(ClearGlassService.Make(Color.FromArgb(204, 255, 255, 255)), 1.2),
                        liquidEdge);
                    if (w > 8 && h > 8)
                    {
                        Rect innerRect = new(1.8, 1.8, w - 3.6, h - 3.6);
                        dc.DrawGeometry(null,
                            new Pen(ClearGlassService.Make(Color.FromArgb(97, 186, 230, 253)), 2.0),
                            AtriumCornerProfile.BuildGeometry(innerRect, Math.Max(0, edgeRadius - 1.3)));
                    }
                }
                else
                {
                    // Shine defaults to 1.1 when 0 or less and is clamped to [0.4, 2.0]. Whiteness
                    // is 185 × that value within [120, 255]: shine 1 gives 185, and the 1.1
                    // default gives 203.5, which rounds to 204. The later stops fade to 65%, 35%,
                    // 15% and 25% of it.
                    double multiplier = Math.Clamp(shine > 0 ? shine : 1.1, 0.4, 2.0);
                    byte whiteness = (byte)Math.Clamp(Math.Round(185 * multiplier), 120, 255);
                    var specularRim = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0.85, 1)
                    };
                    specularRim.GradientStops.Add(new GradientStop(
                        Color.FromArgb(whiteness, 255, 255, 255), 0));
                    specularRim.GradientStops.Add(new GradientStop(
                        Color.FromArgb((byte)(whiteness * 0.65), 255, 255, 255), 0.25));
                    specularRim.GradientStops.Add(new GradientStop(
                        Color.FromArgb((byte)(whiteness * 0.35), 255, 255, 255), 0.5));
                    specularRim.GradientStops.Add(new GradientStop(
                        Color.FromArgb((byte)(whiteness * 0.15), 255, 255, 255), 0.85));
                    specularRim.GradientStops.Add(new GradientStop(
                        Color.FromArgb((byte)(whiteness * 0.25), 255, 255, 255), 1));
                    specularRim.Freeze();
                    dc.DrawGeometry(null, new Pen(specularRim, 1.1), liquidEdge);

                    if (parameters.Shadow > 0.01 && w > 8 && h > 8)
                    {
                        // Inner shadow alpha is shadow × 95, capped at 120; shadow 0.5 gives 47.5,
                        // which rounds to 48.
                        byte innerAlpha = (byte)Math.Clamp(Math.Round(parameters.Shadow * 95), 0, 120);
                        var bottomShadow = new LinearGradientBrush(
                            Color.FromArgb(0, 0, 0, 0),
                            Color.FromArgb(innerAlpha, 0, 0, 0),
                            new Point(0, 0), new Point(0.7, 1));
                        bottomShadow.Freeze();
                        Rect innerRect = new(0.2, 0.2, w - 0.4, h - 0.4);
                        dc.DrawGeometry(null, new Pen(bottomShadow, 1.4),
                            AtriumCornerProfile.BuildGeometry(innerRect, edgeRadius));
                    }
                }
            }
            else if (border.Background is not DrawingBrush)
            {
                var edge = new LinearGradientBrush(Color.FromArgb(135, 255, 255, 255),
                    Color.FromArgb(28, 25, 30, 40), new Point(0, 0), new Point(.85, 1));
                dc.DrawGeometry(null, new Pen(edge, 1), liquidEdge);
            }
            // While the pointer is over the top bar, a radial glow centred on it with radii of 72
            // by 44 strokes only the rim. Its alpha is 90 × shine, at most 180. PointerMoved
            // invalidates this adorner to move it.
            if (border.Name == "Bar" && border.IsMouseOver && !ClearGlassService.ReducedMotion && shine > 0)
            {
                Point point = Mouse.GetPosition(border);
                var light = new RadialGradientBrush(
                    Color.FromArgb((byte)Math.Min(180, 90 * shine), 255, 255, 255),
                    Colors.Transparent)
                {
                    MappingMode = BrushMappingMode.Absolute
                };
                light.Center = point;
                light.GradientOrigin = point;
                light.RadiusX = 72;
                light.RadiusY = 44;
                dc.DrawGeometry(null, new Pen(light, 1.5), liquidEdge);
            }
        }
    }

}
