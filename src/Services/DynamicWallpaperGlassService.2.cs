/*
 * Samples small JPEG frames of an active video wallpaper for each monitor, renders each into a
 * blurred glass backdrop, and publishes it through that monitor's surface. GetFrame runs on the UI
 * dispatcher. It creates or refreshes a per-device entry, records owner windows weakly, starts a
 * background-priority timer and kicks a sample, then returns whatever bitmap the surface already
 * holds. On each Tick, entries whose owners are hidden or minimized, or whose screen no longer
 * shows video, are removed, and the remaining entries are tried round-robin. Only one capture and
 * render runs at a time, and its results are applied back on the dispatcher only if the entry is
 * still current.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services.Appearance;
using SydaFen.Services.Wallpaper;
using WinForms = System.Windows.Forms;

namespace SydaFen.Services
{
    /// <summary>
    /// Samples small JPEG frames of a moving wallpaper per monitor and publishes the
    /// rendered glass backdrop through <see cref="LiveVideoSurface"/>.
    /// </summary>
    internal static class DynamicWallpaperGlassService
    {
        /// <summary>
        /// Minimum gap between frame captures for one entry; a dirty entry inside this gap is
        /// re-rendered from its cached JPEG instead.
        /// </summary>
        internal const int CaptureIntervalMilliseconds = 2500;
        internal const int PollIntervalMilliseconds = 800;
        /// <summary>
        /// Keyed by monitor device name, case-insensitively; GetFrame caps it at 8 devices.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Set before background work starts and cleared on the dispatcher afterwards; while set,
        /// Kick refuses every entry, so sampling never overlaps.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Round-robin position kept across ticks; it is reduced modulo the current entry count
        /// before each use, so a shrunken set cannot overrun it.
        /// </summary>
        private static int _cursor;
        /// <summary>
        /// Remembers windows whose StateChanged is already hooked, so each window is subscribed
        /// once without being kept alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, object> ObservedOwners = new();
        internal static string LastStatus { get; private set; } = "idle";

        private sealed class Entry
        {
            internal required WinForms.Screen Screen;
            /// <summary>
            /// Wallpaper PresentationVersion at creation; a mismatch makes GetFrame replace the
            /// entry and makes pending results be dropped.
            /// </summary>
            internal required long SourceVersion;
            internal double Radius;
            /// <summary>
            /// Bumped on radius change; a render started under an older revision is not published.
            /// </summary>
            internal int Revision;
            internal BitmapSource? Bitmap => Surface.Bitmap;
            internal readonly LiveVideoSurface Surface = new();
            /// <summary>
            /// Starts at -1 so the first captured frame version counts as new.
            /// </summary>
            internal long FrameVersion = -1;
            internal byte[]? Jpeg;
            /// <summary>
            /// Starts dirty so the first Kick ignores the capture interval.
            /// </summary>
            internal bool Dirty = true;
            internal long LastCapture;
            /// <summary>
            /// Tick-count time before which Kick skips this entry; set 2000 ms ahead after a failed
            /// sample.
            /// </summary>
            internal long RetryAfter;
            internal readonly List<WeakReference<Window>> Owners = new();
        }

        /// <summary>
        /// The primary screen also counts as video when the service is active for the empty display
        /// name.
        /// </summary>
        internal static bool IsVideo(WinForms.Screen screen) =>
            Application.Current is App app
            && app.Wallpaper is { } service
            && (service.IsActiveOnDisplay(screen.DeviceName)
                || (screen.Primary && service.IsActiveOnDisplay(string.Empty)));

        internal static bool IsVideoAt(FrameworkElement element)
        {
            // PointToScreen throws InvalidOperationException for an element not connected to a
            // presentation source; that case is treated as no video.
            try { return IsVideo(ScreenAt(element)); }
            catch (InvalidOperationException) { return false; }
        }

        internal static WinForms.Screen ScreenAt(FrameworkElement element)
        {
            var point = element.PointToScreen(new Point(element.ActualWidth / 2,
                element.ActualHeight / 2));
            return WinForms.Screen.FromPoint(new System.Drawing.Point((int)point.X, (int)point.Y));
        }

        /// <summary>Returns the monitor's current dynamic-video frame and schedules
        /// further sampling.</summary>
        internal static BitmapSource? GetFrame(WinForms.Screen screen, double rawRadius,
            double dpi, Window? owner)
        {
            // Null means the caller gets no video frame: no App, a non-positive radius, or a
            // screen without video.
            if (!(System.Windows.Application.Current is App app)
                || rawRadius <= 0
                || !IsVideo(screen)) return null;
            // All static state here is touched only on the dispatcher thread.
            app.Dispatcher.VerifyAccess();
            // Example: an effective radius of 10 at dpi 1.5 gives 15 physical pixels.
            var radius = GlassBlurResponse.EffectiveRadius(rawRadius) * dpi;
            if (!Entries.TryGetValue(screen.DeviceName, out var entry)
                || entry.SourceVersion != app.Wallpaper.PresentationVersion
                || entry.Screen.Bounds != screen.Bounds)
            {
                // A ninth distinct device gets null; replacing an existing device's entry is still
                // allowed.
                if (Entries.Count >= 8 && !Entries.ContainsKey(screen.DeviceName))
                    return null;
                entry = new Entry { Screen = screen, SourceVersion = app.Wallpaper.PresentationVersion, Radius = radius };
                Entries[screen.DeviceName] = entry;
            }
            // Changes of .01 or less are ignored, e.g. 15 to 15.005; a real change forces a
            // re-render and clears any retry delay.
            if (Math.Abs(entry.Radius - radius) > .01)
            {
                entry.Radius = radius;
                entry.Revision++;
                entry.Dirty = true;
                entry.RetryAfter = 0;
            }
            if (owner is not null && !ObservedOwners.TryGetValue(owner, out _))
            {
                ObservedOwners.Add(owner, new object());
                owner.StateChanged += static (_, _) => WallpaperGlassService.Notify();
            }
            // An owner is added to an entry only once, compared by reference.
            if (owner is not null
                && !entry.Owners.Any(w => w.TryGetTarget(out var existing) && ReferenceEquals(existing, owner)))
                entry.Owners.Add(new WeakReference<Window>(owner));
            // The timer and the Exit hook are created once; Start is called every time because
            // Tick stops the timer when no entries remain.
            if (_timer is null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(PollIntervalMilliseconds)
                };
                _timer.Tick += static (_, _) => Tick();
                app.Exit += static (_, _) => Invalidate();
            }
            _timer.Start();
            Kick(entry);
            // May be null until the first render publishes; later frames reach callers through
            // PublishDynamicFrame.
            return entry.Bitmap;
        }

        private static bool Visible(Entry e)
        {
            // Dead references are pruned first; an entry with no live visible, non-minimized owner
            // is invisible, and Tick removes it.
            e.Owners.RemoveAll(w => !w.TryGetTarget(out _));
            return e.Owners.Any(w => w.TryGetTarget(out var o) && o.IsVisible
                && o.WindowState != WindowState.Minimized);
        }

        private static void Tick()
        {
            var app = Application.Current as App;
            var mode = app?.Settings;
            // Disabled effects, missing settings or zero blur clear all state and stop sampling.
            if (!ClearGlassService.EffectsAllowed || mode is null
                || ClearGlassService.MaterialParameters(GlassParameters.Read(mode)).Blur <= 0)
            {
                Invalidate();
                return;
            }
            foreach (var key in Entries.Where(p => !Visible(p.Value) || !IsVideo(p.Value.Screen))
                .Select(p => p.Key).ToArray()) Entries.Remove(key);
            if (Entries.Count == 0)
            {
                _timer?.Stop();
                LastStatus = "idle";
                return;
            }
            var entries = Entries.Values.ToArray();
            // Each entry is tried at most once per tick, starting at the cursor; the loop ends
            // after the first one that starts work.
            for (var n = 0; n < entries.Length; n++)
            {
                _cursor %= entries.Length;
                if (Kick(entries[_cursor++])) break;
            }
        }

        private static bool Kick(Entry entry)
        {
            var now = Environment.TickCount64;
            // Example: a clean entry last captured 1000 ms ago is skipped; a dirty one proceeds
            // but may reuse its cached JPEG.
            if (_busy || !Visible(entry) || now < entry.RetryAfter
                || !entry.Dirty && now - entry.LastCapture < CaptureIntervalMilliseconds) return false;
            var app = Application.Current as App;
            if (app is null || app.Dispatcher.HasShutdownStarted) return false;
            _busy = true;
            var revision = entry.Revision;
            var radius = entry.Radius;
            var frameVersion = entry.FrameVersion;
            var jpeg = entry.Jpeg;
            // A new capture is needed only without a cached JPEG or once the interval has elapsed;
            // otherwise only the cached frame is re-rendered.
            var capture = jpeg is null || now - entry.LastCapture >= CaptureIntervalMilliseconds;
            _ = Task.Run(async () =>
            {
                BitmapSource? bitmap = null;
                var version = frameVersion;
                var attempted = false;
                try
                {
                    if (capture)
                    {
                        attempted = true;
                        var reply = await app.Wallpaper.CaptureGlassFrameAsync(
                            entry.Screen.DeviceName, entry.Screen.Primary).ConfigureAwait(false);
                        var bytes = reply?.GlassFrame;
                        // Replies outside 1 to 10,000 bytes are ignored and the cached JPEG is
                        // kept.
                        if (bytes is { Length: > 0 and <= 10_000 })
                        {
                            jpeg = bytes;
                            version = reply!.GlassFrameVersion;
                        }
                    }
                    // Rendering is skipped when the entry is clean, the frame version is unchanged
                    // and a bitmap already exists.
                    if (jpeg is not null && (entry.Dirty || version != frameVersion
                        || entry.Bitmap is null))
                        bitmap = RenderFrame(jpeg, entry.Screen.Bounds.Width,
                            entry.Screen.Bounds.Height, radius);
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or FormatException
                        or InvalidOperationException or System.Runtime.InteropServices.ExternalException
                        or NotSupportedException or OutOfMemoryException)
                {
                    // A null JPEG makes the dispatcher step set the retry delay and an unavailable
                    // status.
                    jpeg = null;
                }
                finally
                {
                    // If shutdown has begun, only the busy flag is cleared.
                    if (!app.Dispatcher.HasShutdownStarted)
                        await app.Dispatcher.InvokeAsync(() =>
                        {
                            _busy = false;
                            // The busy flag is cleared before this check, so stale results never
                            // leave sampling blocked.
                            if (!Entries.TryGetValue(entry.Screen.DeviceName, out var current)
                                || !ReferenceEquals(current, entry)
                                || entry.SourceVersion != app.Wallpaper.PresentationVersion) return;
                            // Recorded even for failed captures, so failures also wait out the
                            // capture interval.
                            if (attempted) entry.LastCapture = Environment.TickCount64;
                            if (jpeg is null)
                            {
                                entry.RetryAfter = Environment.TickCount64 + 2000;
                                LastStatus = "video-sample-unavailable";
                                return;
                            }
                            // Stored even when the revision is stale, so the next Kick can
                            // re-render this frame at the new radius without capturing.
                            entry.Jpeg = jpeg;
                            if (revision != entry.Revision) return;
                            if (bitmap is not null)
                            {
                                // Listeners are notified only when Publish reports that the
                                // surface changed.
                                var changed = entry.Surface.Publish(bitmap);
                                entry.FrameVersion = version;
                                entry.Dirty = false;
                                LastStatus = "live-video-ready";
                                if (changed) WallpaperGlassService.PublishDynamicFrame();
                            }
                        });
                    else _busy = false;
                }
            });
            return true;
        }

        internal static void TrackBrush(WinForms.Screen screen, ImageBrush brush, Window? owner = null)
        {
            // Does nothing until GetFrame has created an entry for the screen.
            if (Entries.TryGetValue(screen.DeviceName, out var entry))
                entry.Surface.Track(brush, owner);
        }

        internal static BitmapSource? RenderFrame(byte[] jpeg, int physicalWidth,
            int physicalHeight, double radius)
        {
            // Accepts only single-frame images up to 10,000 bytes and between 4 and 384 pixels on
            // each side.
            if (jpeg.Length is < 1 or > 10_000) return null;
            using var stream = new MemoryStream(jpeg, writable: false);
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            if (decoder.Frames.Count != 1) return null;
            var width = decoder.Frames[0].PixelWidth;
            var height = decoder.Frames[0].PixelHeight;
            if (width is < 4 or > 384 || height is < 4 or > 384) return null;
            // Rewound because the decoder has read the header.
            stream.Position = 0;
            return WallpaperGlassService.Render(stream,
                WallpaperSampleQuality.LiquidGlass, width, height,
                physicalWidth, physicalHeight, radius, Colors.Black,
                FrostMaterial.BackdropSaturation(ThemeService.IsDark),
                FrostMaterial.BackdropGain(ThemeService.IsDark));
        }

        internal static void Invalidate()
        {
            // Calls from other threads are re-posted to the dispatcher, which owns the static
            // state.
            if (Application.Current is { } app && !app.Dispatcher.CheckAccess())
            { app.Dispatcher.BeginInvoke(Invalidate); return; }
            Entries.Clear();
            _timer?.Stop();
            LastStatus = "idle";
        }
    }
}
