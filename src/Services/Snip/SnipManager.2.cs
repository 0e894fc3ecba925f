/*
 * Runs a screen-snip session from hotkey to output. It records which application windows are
 * visible and which top-bar popups are open, waits for desktop composition to settle, captures the
 * virtual screen, and hands the capture to an overlay window that reports back a SnipResult. The
 * result is copied, saved or pinned into a floating window, and added to a short history. Every
 * way out (capture failure, overlay failure, overlay closed, finished snip) goes through
 * FinishWindowRestore, which replays the saved state at ContextIdle priority and only then
 * releases the dismissal-guard lease. PrepareEntry may run before BeginSnip to claim that state
 * early, and a five-second timer releases it if no snip follows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SydaFen.Services.Win32;
using SydaFen.Views;
using SydaFen.Views.Snip;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Snip
{
    /// <summary>
    /// Payload of the overlay's SnipFinished event: the chosen exit action, the cropped image and
    /// the selected region, which OnSnipFinished uses for history and notifications.
    /// </summary>
    public sealed record SnipResult(SnipExitAction Action, BitmapSource Image, System.Windows.Int32Rect RegionPhys);

    public sealed class SnipManager
    {
        public IReadOnlyList<SnipRecord> History => _history;
        public sealed record SnipRecord(System.Windows.Int32Rect RegionPhys, BitmapSource Image, DateTime Time);
        private readonly List<SnipRecord> _history = new();
        /// <summary>
        /// AddHistory keeps at most this many records by dropping the oldest, so the 11th added
        /// record removes the one at index 0.
        /// </summary>
        private const int HistoryCap = 10;
        /// <summary>
        /// Milliseconds that WaitForCompose sleeps between its two DwmFlush calls, or on its own if
        /// flushing throws.
        /// </summary>
        private const int ComposeSettleMs = 70;
        private SnipOverlayWindow? _overlay;
        private bool _isSnipping;
        /// <summary>
        /// Token from SnipDismissalGuard.Enter. It is released either by FinishWindowRestore after
        /// the deferred restore, or by the entry timer when no snip follows PrepareEntry.
        /// </summary>
        private IDisposable? _dismissalLease;
        private SnipWindowState? _windowState;
        private System.Windows.Threading.DispatcherTimer? _entryTimer;
        /// <summary>
        /// True between PrepareEntry and either BeginSnip or the entry timer's tick; it tells
        /// BeginSnip that the lease and window snapshot already exist.
        /// </summary>
        private bool _entryPrepared;
        /// <summary>
        /// Popup states recorded at capture time, so FinishWindowRestore can reopen the popups that
        /// were open.
        /// </summary>
        private bool _wasControlCenterOpen;
        private bool _wasThemingCenterOpen;
        private readonly List<PinImageWindow> _pins = new();

        /// <summary>
        /// Combines the manager's own flag with the guard and overlay states, so it can stay true
        /// after _isSnipping is cleared while either of the others still reports a session.
        /// </summary>
        public bool IsSnipping => _isSnipping || SnipDismissalGuard.IsSuppressed || _overlay?.Snipping == true;

        internal void PrepareEntry()
        {
            // Taskbar / system menu clicks run in their own source frame, so
            // this dispatcher event can close those surfaces first. The lease
            // keeps SydaFen transparent for up to five seconds without
            // treating the Snip hotkey itself as an explicit user dismissal.
            if (_isSnipping || _entryPrepared || SnipDismissalGuard.IsSuppressed)
                return;

            // Set before CaptureWindowState; the timer tick and BeginSnip both read it to decide
            // who owns the captured state.
            _entryPrepared = true;
            CaptureWindowState();
            _entryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // When the hotkey never becomes a snip within five seconds, the prepared state is
            // released so SydaFen stops being transparent. The check on _entryPrepared skips this
            // if BeginSnip has already claimed the state.
            _entryTimer.Tick += (_, _) =>
            {
                _entryTimer?.Stop();
                _entryTimer = null;
                if (_entryPrepared)
                {
                    _entryPrepared = false;
                    _wasControlCenterOpen = false;
                    _wasThemingCenterOpen = false;
                    _windowState?.Dispose();
                    _windowState = null;
                    _dismissalLease?.Dispose();
                    _dismissalLease = null;
                }
            };
            _entryTimer.Start();
        }

        /// <summary>
        /// Takes the lease, then snapshots the application's windows other than the overlay and
        /// hot-zone windows; with no current Application the snapshot is empty. Popup flags are
        /// recorded only when the App has a TopBar.
        /// </summary>
        private void CaptureWindowState()
        {
            _dismissalLease = SnipDismissalGuard.Enter();
            _windowState = new SnipWindowState(System.Windows.Application.Current?.Windows
                .Cast<System.Windows.Window>()
                .Where(w => w is not SnipOverlayWindow
                         && w is not TopHotZoneWindow
                         && w is not BottomHotZoneWindow)
                ?? Enumerable.Empty<System.Windows.Window>());

            if ((System.Windows.Application.Current as App) is { TopBar: { }} app)
            {
                _wasControlCenterOpen = app.TopBar.ControlCenterPopup.IsOpen;
                _wasThemingCenterOpen = app.TopBar.ThemingCenterPopup.IsOpen;
            }
        }

        public void BeginSnip()
        {
            // A suppressed guard without a prepared entry means an earlier lease is still held,
            // for example while a deferred restore is pending, so no new session starts.
            if (_isSnipping || _overlay?.Snipping == true || (!_entryPrepared && SnipDismissalGuard.IsSuppressed)) return;
            _isSnipping = true;
            _entryTimer?.Stop();
            _entryTimer = null;
            // Without PrepareEntry the state is captured now; with it, the earlier snapshot is
            // reused, taken before the hotkey's own frame could close other surfaces.
            if (!_entryPrepared)
                CaptureWindowState();
            _entryPrepared = false;

            // The returned list is handed to RestoreWindows on every path below.
            var hidden = HideOwnWindows();
            ScreenCaptureService.CaptureResult captured;
            try
            {
                WaitForCompose();
                captured = ScreenCaptureService.CaptureVirtualScreen();
            }
            catch (Exception ex)
            {
                // On capture failure no overlay is shown; restore and lease release happen right
                // away.
                RestoreWindows(hidden);
                FinishWindowRestore();
                App.Log($"截图采集失败: {ex.Message}");
                return;
            }

            try
            {
                // One overlay instance is reused across sessions; a new one is built only after
                // its Closed handler has cleared the field.
                _overlay ??= CreateOverlay();
                _overlay.Begin(captured);

                // Restore only the windows that were temporarily hidden to let
                // DWM compose their current pixels into the capture. The Snip
                // owns the foreground afterwards.
                RestoreWindows(hidden);
                _overlay.ApplySessionFixes();
            }
            catch (Exception ex)
            {
                // Hiding the overlay may itself throw, so that error is swallowed to make sure
                // restore and logging still run.
                try { _overlay?.Hide(); } catch { }
                RestoreWindows(hidden);
                FinishWindowRestore();
                App.Log($"截图覆盖层启动失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Flushes composition, waits ComposeSettleMs, and flushes again. This blocks the calling
        /// thread for about 70 ms. If a flush throws, it falls back to the plain sleep.
        /// </summary>
        private static void WaitForCompose()
        {
            try
            {
                NativeMethodsShell.DwmFlush();
                Thread.Sleep(ComposeSettleMs);
                NativeMethodsShell.DwmFlush();
            }
            catch
            {
                try { Thread.Sleep(ComposeSettleMs); } catch { }
            }
        }

        public void PinCurrentSnip()
        {
            // Ends the active overlay with the Pin action, which comes back through
            // OnSnipFinished; with no overlay this does nothing.
            _overlay?.FinishWith(SnipExitAction.Pin);
        }

        public void PinBitmap(BitmapSource img)
        {
            var pin = new PinImageWindow();
            // _pins holds a reference to each open pin window until that window closes.
            pin.Closed += (_, _) => _pins.Remove(pin);
            _pins.Add(pin);
            pin.SetImage(img);
            pin.Show();
        }

        /// <summary>
        /// Tries the clipboard in order: a bitmap, then the first file in the drop list that loads
        /// as an image, then text. Text that parses as a colour becomes a colour card, and any
        /// other text is rendered as an image. It stops at the first pin; whitespace-only text pins
        /// nothing, and any exception is logged.
        /// </summary>
        public void PinFromClipboard()
        {
            try
            {
                if (System.Windows.Clipboard.ContainsImage())
                {
                    var img = System.Windows.Clipboard.GetImage();
                    if (img is not null)
                    {
                        PinBitmap(img);
                        return;
                    }
                }
                if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    foreach (var path in System.Windows.Clipboard.GetFileDropList())
                    {
                        if (TryLoadImageFile(path, out var fileImg))
                        {
                            PinBitmap(fileImg);
                            return;
                        }
                    }
                }
                if (System.Windows.Clipboard.ContainsText())
                {
                    var text = System.Windows.Clipboard.GetText().Trim();
                    if (text.Length == 0) return;

                    PinBitmap(SnipImageService.TryParseColor(text, out var col)
                        ? SnipImageService.RenderColorCard(col)
                        : SnipImageService.RenderTextToImage(text));
                }
            }
            catch (Exception ex)
            {
                App.Log($"贴图失败: {ex.Message}");
            }
        }

        private static bool TryLoadImageFile(string path, out BitmapSource? img)
        {
            img = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // The extension check ignores case because the extension was lowercased; files
                // with other extensions are skipped without being opened.
                if (ext is not ".png" and not ".jpg" and not ".bmp" and not ".gif"
                    and not ".ico" and not ".jpeg" and not ".webp")
                    return false;

                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // OnLoad decodes the whole stream before the using block disposes the file, and
                // Freeze lets the bitmap be used off this thread. A decode error returns false, so
                // the caller moves on to the next file.
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(
                    fs,
                    System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                frame.Freeze();
                img = frame;
                return true;
            }
            catch { return false; }
        }

        private SnipOverlayWindow CreateOverlay()
        {
            var o = new SnipOverlayWindow();
            o.SnipFinished += OnSnipFinished;
            // Clears the field only if it still points at this instance. If the overlay closes
            // mid-session without raising SnipFinished, the restore still runs.
            o.Closed += (_, _) =>
            {
                if (ReferenceEquals(_overlay, o)) _overlay = null;
                if (_isSnipping) FinishWindowRestore();
            };
            return o;
        }

        private void OnSnipFinished(SnipResult r)
        {
            FinishWindowRestore();

            // Cancel or a null image restores the windows but records nothing.
            if (r.Action == SnipExitAction.Cancel || r.Image is null) return;

            try
            {
                switch (r.Action)
                {
                    case SnipExitAction.Copy:
                        SnipImageService.CopyToClipboard(r.Image);
                        AddHistory(r);
                        App.Log($"截图已复制到剪贴板（{r.RegionPhys.Width}×{r.RegionPhys.Height}）");
                        App.CurrentApp?.NotifyIsland("\uE73E", "截图已复制", $"{r.RegionPhys.Width}×{r.RegionPhys.Height}");
                        break;
                    case SnipExitAction.Save:
                        try
                        {
                            // If saving throws, including when CurrentApp is null, the image is
                            // copied to the clipboard instead and is still added to history.
                            var path = SnipImageService.SaveAuto(r.Image, App.CurrentApp!.Settings);
                            AddHistory(r);
                            App.Log($"截图已保存: {path}");
                            App.CurrentApp?.NotifyIsland("\uE74E", "截图已保存", Path.GetFileName(path));
                        }
                        catch (Exception exSave)
                        {
                            App.Log($"截图保存失败，已回退为复制到剪贴板: {exSave.Message}");
                            SnipImageService.CopyToClipboard(r.Image);
                            AddHistory(r);
                        }
                        break;
                    case SnipExitAction.Pin:
                        PinBitmap(r.Image);
                        AddHistory(r);
                        break;
                }
            }
            catch (Exception ex)
            {
                App.Log($"截图输出失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies each piece of session state to a local and clears the field first, so a session
        /// started before the deferred action runs gets fresh state. During dispatcher shutdown the
        /// state and lease are disposed without restoring.
        /// </summary>
        private void FinishWindowRestore()
        {
            _isSnipping = false;
            var lease = _dismissalLease;
            _dismissalLease = null;
            var state = _windowState;
            _windowState = null;
            var restoreCc = _wasControlCenterOpen;
            _wasControlCenterOpen = false;
            var restoreTc = _wasThemingCenterOpen;
            _wasThemingCenterOpen = false;

            // Keep the lease until the deferred restore has run, so input
            // generated while the overlay goes away still observes the Snip exit.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                state?.Dispose();
                lease?.Dispose();
                return;
            }

            // Async lambda: the 250 ms delay after restoring keeps the lease held a little longer,
            // and finally releases it even when restore throws InvalidOperationException.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(async () =>
            {
                try
                {
                    state?.Restore();

                    // Popups are topmost children, not plain Windows—the
                    // window state restore above does not touch them.
                    if ((System.Windows.Application.Current as App) is { TopBar: { } appRef })
                    {
                        // Reopens a popup only if it was open at capture and is not open now.
                        if (restoreCc && !appRef.TopBar.ControlCenterPopup.IsOpen)
                            appRef.TopBar.ControlCenterPopup.IsOpen = true;
                        if (restoreTc && !appRef.TopBar.ThemingCenterPopup.IsOpen)
                            appRef.TopBar.ThemingCenterPopup.IsOpen = true;
                    }

                    await System.Threading.Tasks.Task.Delay(250);
                }
                catch (InvalidOperationException) { }
                finally
                {
                    lease?.Dispose();
                }
            }));
        }

        private void AddHistory(SnipResult r)
        {
            _history.Add(new SnipRecord(r.RegionPhys, r.Image, DateTime.Now));
            if (_history.Count > HistoryCap)
                _history.RemoveAt(0);
        }

        private static List<IntPtr> HideOwnWindows()
        {
            // Nothing is hidden before the capture; the list stays empty.
            return new List<IntPtr>();
        }

        private static void RestoreWindows(List<IntPtr> hidden)
        {
            foreach (var h in hidden)
            {
                try
                {
                    // SW_SHOWNOACTIVATE reshows a window without taking focus from the overlay.
                    NativeMethodsShell.ShowWindow(h, NativeMethodsShell.SW_SHOWNOACTIVATE);
                }
                catch { }
            }
        }

    }

    /// <summary>
    /// Snapshot of which windows were visible and which one was active. It subscribes to Closed on
    /// each so Restore can skip windows closed in the meantime. Restore reshows and reactivates,
    /// then unsubscribes through Dispose; code that does not restore must call Dispose directly.
    /// </summary>
    internal sealed class SnipWindowState : IDisposable
    {
        private readonly System.Windows.Window[] _visible;
        private readonly System.Windows.Window? _active;
        private readonly HashSet<System.Windows.Window> _closed = new();

        internal SnipWindowState(IEnumerable<System.Windows.Window> windows)
        {
            _visible = windows.Where(w => w.IsVisible).ToArray();
            // The active window is the first visible one reporting IsActive, or null if none does.
            _active = _visible.FirstOrDefault(w => w.IsActive);
            foreach (var w in _visible) w.Closed += OnClosed;
        }

        private void OnClosed(object? sender, System.EventArgs e)
        {
            if (sender is System.Windows.Window w) _closed.Add(w);
        }

        internal int Count => _visible.Length;
        internal System.Windows.Window? Active => _active;

        internal void Restore()
        {
            try
            {
                foreach (var w in _visible)
                {
                    // Windows that are still visible are left alone; only those hidden since the
                    // snapshot are shown again.
                    if (!_closed.Contains(w) && !w.IsVisible)
                    {
                        var wasShowActivated = w.ShowActivated;
                        try
                        {
                            // Showing with ShowActivated off keeps focus where it is; the original
                            // value is put back in finally.
                            w.ShowActivated = false;
                            w.Show();
                        }
                        catch (InvalidOperationException)
                        {
                            // The window was closed between the closed check
                            // and Show(); ignore the race.
                        }
                        finally
                        {
                            w.ShowActivated = wasShowActivated;
                        }
                    }
                }

                // The previously active window is reactivated only after every window is shown,
                // and only if it is visible and was not closed.
                if (_active is { IsVisible: true } && !_closed.Contains(_active))
                {
                    try { _active.Activate(); } catch (InvalidOperationException) { }
                }
            }
            finally
            {
                // Restore always ends by unsubscribing, so each snapshot restores at most once
                // with close tracking in place.
                Dispose();
            }
        }

        public void Dispose()
        {
            // Only detaches the Closed handlers; it does not show or hide any window.
            foreach (var w in _visible) w.Closed -= OnClosed;
        }
    }
}
