/*
 * Drives the top-bar window's island surface: accepting file drops onto the shelf, choosing and
 * rendering the current island state, and animating the small equalizer bars. ApplyIslandState is
 * the hub. It reads app services and settings, asks DynamicIslandPolicy for a state, and builds a
 * signature of everything that affects layout. It then dispatches to one renderer (fullscreen
 * hide, compact pill, toast or expanded card). Renderers refresh text and icons on every pass but
 * redo window geometry only when that signature changed. The equalizer timer, lyrics sync and
 * monitor services are switched on or off in the same pass, so each follows the state.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Hardware;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsDataObject = System.Windows.Forms.DataObject;
using WinClipboardDataFormats = System.Windows.Forms.DataFormats;
using DWM = System.Windows.Media;
using Drawing = System.Drawing;

namespace SydaFen.Views
{
    public partial class TopBarWindow
    {
        // ---------------------- Top bar (global surface) ----------------------

        private void OnBarDrop(object sender, System.Windows.DragEventArgs e)
        {
            // Refuse drops while one of the shelf's own items is being dragged out, so an outgoing
            // drag released over the bar is not re-added to the shelf.
            if (_activeShelfOutgoingDragPath != null)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Only file-system drops are accepted; any other payload leaves the event unhandled.
            string[]? paths = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;

            foreach (string path in paths)
            {
                // Blank paths, paths that no longer exist on disk, and paths already on the shelf
                // (compared case-insensitively) are skipped silently.
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!File.Exists(path) && !Directory.Exists(path)) continue;
                if (_shelfFiles.Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
                // When full, the oldest entry at index 0 is evicted for each new path, so the list
                // never grows beyond MaxShelfItems.
                if (_shelfFiles.Count >= MaxShelfItems) _shelfFiles.RemoveAt(0);
                _shelfFiles.Add(path);
            }

            // Any non-empty drop switches to and reveals the shelf page, even if every path was
            // skipped.
            _shelfDirty = true;
            _shelfDroppedDuringAutoDrag = true;
            SelectIslandPage(DynamicIslandPage.Shelf);
            Reveal();
            RefreshShelfPage();
            e.Handled = true;
        }

        internal void ApplyIslandState(bool animate = true)
        {
            // Reentrancy guard: a render step that triggers another state change returns here
            // instead of recursing. The finally block always clears the flag.
            if (!_islandInited || _applyingState) return;
            _applyingState = true;
            try
            {
                // Any of these may be null. Missing settings make the show-pomodoro, show-media
                // and inline-lyrics options default to on below.
                var app = App.CurrentApp;
                var settings = app?.Settings;
                var pomodoro = app?.Pomodoro;
                var lyrics = app?.Lyrics;

                var state = DynamicIslandPolicy.SelectState(
                    DynamicIslandPolicy.NormalizeMode(settings?.TopBarMode),
                    _fullscreenSuppressed, _revealed,
                    HasTopBarAnchoredPopupOpen, _hasToast);
                // Leaving the expanded card closes the clipboard preview, drops keyboard focus and
                // returns the window to its non-activating mode, so the bar does not keep focus
                // while collapsed.
                if (state != DynamicIslandState.Expanded)
                {
                    if (_clipboardOpen) { _clipboardOpen = false; DetachIslandClipboardPreview(); }
                    if (IsKeyboardFocusWithin) System.Windows.Input.Keyboard.ClearFocus();
                    WindowChromeService.RestoreNoActivate(this);
                }
                bool activePomo = (settings?.TopIslandShowPomodoro ?? true)
                                  && pomodoro != null && pomodoro.Running;
                bool mediaActive = (settings?.TopIslandShowMedia ?? true)
                                   && lyrics != null && lyrics.HasActiveSession;
                bool mediaPlaying = mediaActive && lyrics!.IsPlaying;
                bool compactLyricActive = mediaPlaying && (settings?.TopIslandInlineLyrics ?? true);
                var sysInfo = app?.SystemInfo;
                // A battery counts as present if a snapshot exists or a non-negative percentage
                // was reported.
                bool hasBattery = sysInfo != null && (sysInfo.Snapshot != null || sysInfo.BatteryPercent >= 0);
                bool inCompact = state == DynamicIslandState.CompactPill;
                // Captures everything that changes the surface's layout. Screen geometry is
                // rounded to 0.1 DIP, so sub-pixel jitter does not count as a change.
                var signature = new IslandSurfaceSignature(
                    state,
                    System.Math.Round(_screenLeftDip, 1),
                    System.Math.Round(_screenTopDip, 1),
                    System.Math.Round(_screenWidthDip, 1),
                    hasBattery,
                    inCompact && app?.Weather.Current != null,
                    inCompact && activePomo,
                    inCompact && mediaActive,
                    inCompact && compactLyricActive,
                    state == DynamicIslandState.Expanded && _clipboardOpen);
                // Renderers use surfaceChanged to skip repositioning and background work when
                // nothing layout-related differs from the previous pass.
                bool surfaceChanged = !Equals(_lastSurfaceSignature, signature);
                _lastSurfaceSignature = signature;
                SyncLyricsResolutionMode(state);
                SyncEqualizerTimer(state, mediaPlaying);
                // Fast health sampling runs only while the expanded card shows the health page
                // without the clipboard overlay.
                CurrentHealthService()?.SetFastDisplayActive(
                    state == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Health && !_clipboardOpen);
                // The system monitor runs under the same rule for its own page. Otherwise
                // whichever monitor exists (the app's or the fallback) is deactivated.
                if (state == DynamicIslandState.Expanded &&
                    _currentPage == DynamicIslandPage.SystemMonitor &&
                    !_clipboardOpen)
                {
                    CurrentSystemMonitorService(create: true)?.SetActive(true);
                }
                else
                {
                    (app?.IslandMonitor ?? _sysMonFallback)?.SetActive(false);
                }

                switch (state)
                {
                    case DynamicIslandState.FullscreenHidden:
                        HideToFullscreen(animate, surfaceChanged);
                        // The wheel hook is removed while hidden for fullscreen.
                        UninstallWheelHook();
                        break;

                    case DynamicIslandState.CompactPill:
                        RenderCompactPill(app?.Weather.Current,
                            activePomo ? pomodoro : null, sysInfo, lyrics,
                            hasBattery, mediaActive, compactLyricActive, animate, surfaceChanged);
                        break;

                    case DynamicIslandState.Toast:
                        RenderToast(animate, surfaceChanged);
                        break;

                    case DynamicIslandState.Expanded:
                        RenderExpandedCard(app, mediaPlaying, hasBattery, animate, surfaceChanged);
                        break;
                }

                // Recorded after rendering; OnEqualizerTick and UpdateCompactLyricMode read this
                // field to decide what to animate.
                _lastAppliedState = state;
                // Wheel hit rectangles are refreshed at Loaded priority, after the new layout has
                // been measured, so they match the rendered pill or card.
                if (state == DynamicIslandState.CompactPill || state == DynamicIslandState.Expanded)
                    Dispatcher.BeginInvoke(
                        DispatcherPriority.Loaded,
                        new Action(RefreshCachedWheelHitRects));
            }
            finally
            {
                _applyingState = false;
            }
        }

        /// <summary>Asks the lyrics service for full lyrics only while the
        /// current surface and page can show them.</summary>
        private void SyncLyricsResolutionMode(DynamicIslandState state)
        {
            // Computes its own media-playing flag from settings and the lyrics service, rather
            // than using the caller's value.
            App? app = App.CurrentApp;
            if (app == null) return;
            bool mediaPlaying = app.Settings.TopIslandShowMedia && app.Lyrics.HasActiveSession && app.Lyrics.IsPlaying;
            bool wanted = DynamicIslandPolicy.ShouldEnableLyricsSync(
                state, _currentPage, app.Settings.TopIslandInlineLyrics,
                app.LyricsVisible, mediaPlaying);
            app.Lyrics.SetFullLyricsWanted(wanted);
        }

        /// <summary>
        /// Only starts or stops on a change of need, so repeated ApplyIslandState calls leave a
        /// running timer untouched.
        /// </summary>
        private void SyncEqualizerTimer(DynamicIslandState state, bool mediaPlaying)
        {
            if (_eqTimer == null) return;
            bool shouldRun = DynamicIslandPolicy.ShouldRunEqualizerAnimation(state, mediaPlaying, ClearGlassService.ReducedMotion);
            if (shouldRun && !_eqTimer.IsEnabled)
            {
                _eqTimer.Start();
            }
            else if (!shouldRun && _eqTimer.IsEnabled)
            {
                // Stopping also restores the resting bar shapes, so bars do not freeze at whatever
                // height the last tick left.
                _eqTimer.Stop();
                ResetEqHeights();
            }
        }

        private void ResetEqHeights()
        {
            EqBar1.Height = 4;
            EqBar2.Height = 8;
            EqBar3.Height = 6;
            EqBar4.Height = 3.5;
            HeadEq1.Height = 5;
            HeadEq2.Height = 10;
            HeadEq3.Height = 7;
            // Removing each animation first is required: an active WPF animation overrides the
            // local ScaleY, so the assignments below would otherwise have no visible effect.
            CompactEqScale1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CompactEqScale2.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CompactEqScale3.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CompactEqScale4.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CompactEqScale5.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            CompactEqScale1.ScaleY = 0.4;
            CompactEqScale2.ScaleY = 0.85;
            CompactEqScale3.ScaleY = 0.6;
            CompactEqScale4.ScaleY = 0.95;
            CompactEqScale5.ScaleY = 0.5;
        }

        private static void AnimateEqScale(ScaleTransform scale, double targetY)
        {
            // No From value is given, so each animation starts from the current, possibly
            // mid-animation, scale, and successive ticks blend smoothly.
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(185))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });
        }

        private void OnEqualizerTick(object? sender, EventArgs e)
        {
            // Cycles through six fixed frames (0 to 5); the discard arm covers step 5.
            _eqStep = (_eqStep + 1) % 6;
            (double a, double b, double c, double d, double f) = _eqStep switch
            {
                0 => (0.42, 0.96, 0.58, 0.88, 0.36),
                1 => (0.86, 0.48, 1.00, 0.62, 0.78),
                2 => (0.54, 0.82, 0.40, 0.94, 0.64),
                3 => (0.94, 0.60, 0.86, 0.44, 0.90),
                4 => (0.64, 1.00, 0.52, 0.76, 0.46),
                _ => (0.78, 0.56, 0.92, 0.68, 0.84)
            };

            // Which bars move depends on the last applied state. In any other state the tick
            // changes nothing.
            if (_lastAppliedState == DynamicIslandState.CompactPill)
            {
                if (IslandCompactLyricPanel.Visibility == Visibility.Visible)
                {
                    // When the lyric panel is shown in compact mode, its five scale bars are
                    // animated. Otherwise the idle equalizer's four bars are resized directly.
                    AnimateEqScale(CompactEqScale1, a);
                    AnimateEqScale(CompactEqScale2, b);
                    AnimateEqScale(CompactEqScale3, c);
                    AnimateEqScale(CompactEqScale4, d);
                    AnimateEqScale(CompactEqScale5, f);
                }
                else
                {
                    // Heights map a frame value from 0 to 1 onto 2.5 to 10 DIP. For example, frame
                    // 0 gives EqBar1 2.5 + 0.42 × 7.5 = 5.65.
                    EqBar1.Height = 2.5 + (a * 7.5);
                    EqBar2.Height = 2.5 + (b * 7.5);
                    EqBar3.Height = 2.5 + (c * 7.5);
                    EqBar4.Height = 2.5 + (d * 7.5);
                }
            }
            else if (_lastAppliedState == DynamicIslandState.Expanded)
            {
                // The expanded header uses three bars spanning 3 to 12 DIP. For example, 0.96
                // gives 3 + 8.64 = 11.64.
                HeadEq1.Height = 3 + a * 9;
                HeadEq2.Height = 3 + b * 9;
                HeadEq3.Height = 3 + c * 9;
            }
        }

        /// <summary>Fades the bar out and lifts it above the screen edge when the
        /// surface switches to the fullscreen-hidden state.</summary>
        private void HideToFullscreen(bool animate, bool surfaceChanged)
        {
            // Runs only on the transition into this state, so repeated passes do not restart the
            // fade.
            if (!surfaceChanged) return;

            // Hit-testing is disabled at once, before any fade, so the fading bar cannot take
            // clicks.
            base.IsHitTestVisible = false;
            if (!animate || ClearGlassService.ReducedMotion)
            {
                // Without animation, running animations are cleared first so the hidden values
                // (opacity 0, 200 DIP up) actually apply.
                Bar.BeginAnimation(UIElement.OpacityProperty, null);
                Bar.Opacity = 0;
                _pillShift.BeginAnimation(TranslateTransform.YProperty, null);
                _pillShift.Y = -200;
                return;
            }

            // If the bar is already effectively invisible, no animation is started.
            if (Bar.Opacity > 0.01)
            {
                Bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                });
                _pillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-64, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                });
            }
        }

        // ----------------------------------------------------------------
        //  VIEW RENDERERS
        // ----------------------------------------------------------------

        private void RenderCompactPill(WeatherData? weather,
                                       PomodoroService? activePomo,
                                       SystemInfoService? sysInfo,
                                       DesktopLyricsService? lyrics,
                                       bool hasBattery, bool mediaActive,
                                       bool showCompactLyric,
                                       bool animate, bool surfaceChanged)
        {
            bool hasWeather = weather != null;
            bool hasPomo = activePomo != null;

            // The dot brush is assigned only when it differs by reference: the accent brush
            // without a running pomodoro, the pomodoro brush with one.
            if (ReferenceEquals(IslandStatusDot.Fill, AccentDotBrush) == false && !hasPomo)
                IslandStatusDot.Fill = AccentDotBrush;
            if (ReferenceEquals(IslandStatusDot.Fill, PomodoroDotBrush) == false && hasPomo)
                IslandStatusDot.Fill = PomodoroDotBrush;

            if (hasBattery) UpdateBatteryIndicators(sysInfo);
            if (hasWeather)
            {
                IslandWeatherGlyph.Text = FormatWeatherGlyph(weather!);
                // Math.Round uses round-half-to-even, so 22.5° shows as 22° and 23.5° as 24°.
                IslandWeatherTemp.Text = $"{System.Math.Round(weather!.Temperature):0}°";
            }
            if (hasPomo)
            {
                // The focus phase shows the tomato icon and focus colour; any other phase shows
                // the break dot and break colour.
                bool isFocus = activePomo!.Phase == PomodoroPhase.Focus;
                IslandCompactTomatoIcon.Visibility = isFocus ? Visibility.Visible : Visibility.Collapsed;
                IslandCompactBreakDot.Visibility   = isFocus ? Visibility.Collapsed : Visibility.Visible;
                IslandCompactPomoText.Foreground   = isFocus ? CompactPomoFocusBrush : CompactPomoBreakBrush;
                IslandCompactPomoText.Text         = PomodoroService.Format(activePomo.Remaining);
            }
            // Lyric content is refreshed on every pass while the lyric panel is shown. Panel
            // visibility follows below.
            if (showCompactLyric)
                UpdateCompactLyricMode(lyrics, activePomo, sysInfo, hasBattery);

            IslandCompactPanel.Visibility = Visibility.Visible;
            IslandToastPanel.Visibility = Visibility.Collapsed;
            IslandExpandedPanel.Visibility = Visibility.Collapsed;
            IslandCompactIdlePanel.Visibility = showCompactLyric ? Visibility.Collapsed : Visibility.Visible;
            IslandCompactLyricPanel.Visibility = showCompactLyric ? Visibility.Visible : Visibility.Collapsed;
            IslandCompactBattery.Visibility = hasBattery ? Visibility.Visible : Visibility.Collapsed;
            IslandCompactWeather.Visibility = hasWeather ? Visibility.Visible : Visibility.Collapsed;
            // The idle equalizer appears only when media is active but the lyric panel is not
            // shown, since that panel has its own bars.
            IslandEqualizer.Visibility = mediaActive && !showCompactLyric ? Visibility.Visible : Visibility.Collapsed;
            IslandCompactPomodoro.Visibility = hasPomo ? Visibility.Visible : Visibility.Collapsed;

            // The policy width is used as-is in lyric mode. In idle mode it is a fallback,
            // replaced when the idle panel measures wider than 1 DIP.
            double width = DynamicIslandPolicy.CompactPillWidth(
                hasWeather, hasPomo, mediaActive, false, _screenWidthDip, hasBattery, showCompactLyric);
            if (!showCompactLyric)
            {
                // The idle pill sizes itself to its content, within the screen width.
                Bar.Padding = new Thickness(12, 0, 12, 0);
                // Measured with unlimited width and the 24 DIP bar height, to get the content's
                // natural width.
                IslandCompactIdlePanel.Measure(new Size(double.PositiveInfinity, 24));
                double measured = IslandCompactIdlePanel.DesiredSize.Width;
                if (measured > 1)
                {
                    // The cap is the screen width minus 24 (at least 88) when the screen is known
                    // and wider than 160; otherwise it is 340.
                    double maxWidth = double.IsFinite(_screenWidthDip) && _screenWidthDip > 160
                        ? System.Math.Max(88, _screenWidthDip - 24)
                        : 340;
                    // Adds 30 for padding and chrome. For example, a 57.3 DIP measure gives ceil
                    // 58 + 30 = 88, which is also the minimum.
                    width = System.Math.Clamp(
                        System.Math.Ceiling(measured) + 30,
                        88, maxWidth);
                }
            }
            else
            {
                Bar.Padding = new Thickness(11, 0, 11, 0);
            }
            // The window is 8 DIP wider than the bar because of the bar's 4 DIP side margins.
            // Changes within 1.5 DIP are ignored to avoid relayout churn.
            bool widthChanged = System.Math.Abs(base.Width - (width + 8)) > 1.5;
            if (surfaceChanged || widthChanged)
            {
                base.Width = width + 8;
                base.Height = 28;
                // Centres the window on the screen. For example, a 1920 DIP screen at left 0 with
                // a 128 DIP window gives Left = 896.
                base.Left = _screenLeftDip + (_screenWidthDip - base.Width) / 2;
                base.Top = _screenTopDip;
                Bar.Height = 24;
                Bar.CornerRadius = new CornerRadius(12);
                Bar.Margin = new Thickness(4, 2, 4, 2);
                base.IsHitTestVisible = true;
                RevealSurface(0, animate);
                // The background is reapplied only on a real surface change, not when the width
                // alone changed.
                if (surfaceChanged) ApplyPillBackground();
            }
        }

        private void UpdateCompactLyricMode(DesktopLyricsService? lyrics,
                                            PomodoroService? activePomo,
                                            SystemInfoService? sysInfo,
                                            bool hasBattery)
        {
            var cover = lyrics?.CoverArt;
            bool hasCover = cover != null;
            // The cover source is reassigned only when the object differs, so an unchanged cover
            // is not reset each pass.
            if (!ReferenceEquals(IslandCompactCoverImage.Source, cover))
                IslandCompactCoverImage.Source = cover;
            IslandCompactCoverImage.Visibility = hasCover ? Visibility.Visible : Visibility.Collapsed;
            IslandCompactNoteGlyph.Visibility = hasCover ? Visibility.Collapsed : Visibility.Visible;
            string line = lyrics?.CurrentLine ?? "";
            // An empty line, or one containing the fixed marker substring, is replaced by "title ·
            // artist" (24 chars), the bare title (22 chars), or the fixed placeholder when there
            // is no title.
            string shownLyric = string.IsNullOrWhiteSpace(line)
                                || line.Contains("播放器", StringComparison.Ordinal)
                ? (lyrics != null && !string.IsNullOrWhiteSpace(lyrics.Title)
                    ? (string.IsNullOrWhiteSpace(lyrics.Artist)
                        ? DynamicIslandPolicy.TruncateLabel(lyrics.Title, 22)
                        : DynamicIslandPolicy.TruncateLabel($"{lyrics.Title} · {lyrics.Artist}", 24))
                    : "正在播放")
                : DynamicIslandPolicy.TruncateLabel(line, 24);
            // Text and animation update only when the displayed string changes.
            if (!string.Equals(_lastCompactLyric, shownLyric, StringComparison.Ordinal))
            {
                // The first lyric shown is not animated, nor is one shown while switching into
                // compact mode or under reduced motion.
                bool animateChange = _lastCompactLyric.Length > 0
                                     && _lastAppliedState == DynamicIslandState.CompactPill
                                     && !ClearGlassService.ReducedMotion;
                _lastCompactLyric = shownLyric;
                IslandCompactLyricText.Text = shownLyric;
                if (animateChange) AnimateLyricEntrance(IslandCompactLyricText, IslandCompactLyricShift, 9);
            }

            if (activePomo != null)
            {
                bool isFocus = activePomo.Phase == PomodoroPhase.Focus;
                IslandCompactLyricTomatoIcon.Visibility = isFocus ? Visibility.Visible : Visibility.Collapsed;
                IslandCompactLyricBreakDot.Visibility = isFocus ? Visibility.Collapsed : Visibility.Visible;
                IslandCompactLyricPomoText.Foreground = isFocus ? CompactPomoFocusBrush : CompactPomoBreakBrush;
                IslandCompactLyricPomoText.Text = PomodoroService.Format(activePomo.Remaining);
                IslandCompactLyricPomo.Visibility = Visibility.Visible;
            }
            else
            {
                IslandCompactLyricPomo.Visibility = Visibility.Collapsed;
            }

            string clock = ClockText.Text;
            if (hasBattery && sysInfo != null)
            {
                // A negative percentage shows just the bolt glyph. Charging or AC power prefixes
                // the bolt, so 80% on AC shows "⚡80%".
                string power = sysInfo.BatteryPercent < 0
                    ? "⚡"
                    : (sysInfo.IsCharging || sysInfo.OnAcPower
                        ? $"⚡{sysInfo.BatteryPercent}%"
                        : $"{sysInfo.BatteryPercent}%");
                IslandCompactLyricMetaText.Text = clock + " · " + power;
            }
            else
            {
                IslandCompactLyricMetaText.Text = clock;
            }
        }

        private void RenderToast(bool animate, bool surfaceChanged)
        {
            // Text is refreshed on every pass, so a new toast replaces the content even when the
            // toast surface is already visible.
            IslandToastGlyph.Text = _toastGlyph;
            IslandToastTitle.Text = DynamicIslandPolicy.TruncateLabel(_toastTitle, 20);
            if (string.IsNullOrWhiteSpace(_toastSubtitle))
            {
                IslandToastSubtitle.Visibility = Visibility.Collapsed;
            }
            else
            {
                IslandToastSubtitle.Text = DynamicIslandPolicy.TruncateLabel(_toastSubtitle, 30);
                IslandToastSubtitle.Visibility = Visibility.Visible;
            }
            // Panel visibility and window geometry change only on a surface transition.
            if (!surfaceChanged) return;

            IslandToastPanel.Visibility = Visibility.Visible;
            IslandCompactPanel.Visibility = Visibility.Collapsed;
            IslandExpandedPanel.Visibility = Visibility.Collapsed;
            // Sized by the policy in its toast case, with no content flags set.
            double width = DynamicIslandPolicy.CompactPillWidth(false, false, false, true, _screenWidthDip);
            base.Width = width + 8;
            base.Height = 34;
            base.Left = _screenLeftDip + (_screenWidthDip - base.Width) / 2;
            base.Top = _screenTopDip;
            Bar.Height = 30;
            // A radius of half the 30 DIP bar height rounds the ends into a full pill. The 34 DIP
            // window adds the 2 DIP top and bottom margins.
            Bar.CornerRadius = new CornerRadius(15);
            Bar.Margin = new Thickness(4, 2, 4, 2);
            Bar.Padding = new Thickness(12, 0, 12, 0);
            base.IsHitTestVisible = true;
            RevealSurface(0, animate);
            ApplyPillBackground();
        }

    }
}
