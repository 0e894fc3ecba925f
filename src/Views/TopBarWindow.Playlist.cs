/*
 * Drives the music playlist carousel of the top bar window. It picks the lyrics service (a test
 * override first, else the app's), shows or hides the playlist panel to match the island page and
 * the open flag, and rebuilds the strip of cards only when the window of tracks around the focus
 * changes. Card looks come from static helpers: ComputeCardVisualMetrics maps a card's distance
 * from focus to a set of values, and ExtractCoverAccentColor samples a cover into a saturated
 * accent that GetCachedCoverAccent memoizes per bitmap. Stage-lighting gradient stops are bound
 * lazily so their colors can be rewritten later. Height changes of the expanded card are committed
 * at once and shown with a vertical scale animation, guarded by a generation counter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;

namespace SydaFen.Views;

public partial class TopBarWindow
{
    /// <summary>
    /// Clear and partly cloudy weather pick a glyph by day or night, and any kind not listed falls
    /// through to the thermometer glyph.
    /// </summary>
    private static string FormatWeatherGlyph(WeatherData w) => w.Kind switch
    {
        WeatherKind.Clear => w.IsDay ? "☀" : "🌙",
        WeatherKind.PartlyCloudy => w.IsDay ? "⛅" : "☁",
        WeatherKind.Overcast or WeatherKind.Fog => "☁",
        WeatherKind.Drizzle or WeatherKind.Rain => "🌧",
        WeatherKind.Snow => "❄",
        WeatherKind.Thunder => "⛈",
        _ => "🌡",
    };

    internal static PlaylistCardVisualMetrics ComputeCardVisualMetrics(
        double normalizedDistance,
        bool isHovered)
    {
        // The absolute value makes cards on either side of focus look alike, and NaN or infinity
        // counts as distance 4, which drives focus close to zero.
        var distance = double.IsFinite(normalizedDistance)
            ? Math.Abs(normalizedDistance)
            : 4.0;
        // Gaussian falloff: distance 0 gives 1, distance 1 gives exp(-0.85) ≈ 0.43, and distance 2
        // gives exp(-3.4) ≈ 0.033.
        var focus = Math.Exp(-distance * distance * 0.85);
        // Linear falloff that reaches 0 at distance 2.6 and stays there. It feeds only the seventh
        // value, so that value fades more gently than the Gaussian ones.
        var forward_focus = Math.Max(0.0, 1.0 - distance / 2.6);
        // At the centre (focus 1, not hovered) the values are 1, 1.12, -1.6, -1.4, 1.0, 0.88, 1.0,
        // 1.0, 1.08 and 0.46. Hover adds small bumps, and the clamps keep those values inside
        // fixed ranges even at full focus with hover.
        return new PlaylistCardVisualMetrics(
            focus,
            0.78 + 0.34 * focus + (isHovered ? 0.035 : 0.0),
            2.0 - 3.6 * focus - (isHovered ? 0.7 : 0.0),
            1.6 - 3.0 * focus,
            Math.Clamp(0.42 + 0.58 * focus + (isHovered ? 0.14 : 0.0), 0.42, 1.0),
            Math.Clamp(0.30 + 0.58 * focus + (isHovered ? 0.12 : 0.0), 0.30, 0.88),
            Math.Clamp(0.50 + 0.50 * forward_focus + (isHovered ? 0.12 : 0.0), 0.48, 1.0),
            Math.Clamp(0.16 + 0.84 * focus + (isHovered ? 0.14 : 0.0), 0.16, 1.0),
            0.86 + 0.22 * focus,
            Math.Clamp(0.10 + 0.36 * focus + (isHovered ? 0.08 : 0.0), 0.10, 0.52));
    }

    internal static Color ExtractCoverAccentColor(BitmapSource? cover)
    {
        // Missing or empty covers go straight to the default accent.
        if (cover is null || cover.PixelWidth <= 0 || cover.PixelHeight <= 0)
            return DefaultPlaylistAccentColor;

        try
        {
            var bgra = cover;
            // Other pixel formats are converted to Bgra32, so every sampled pixel reads as blue,
            // green, red, alpha bytes in that order.
            if (bgra.Format != System.Windows.Media.PixelFormats.Bgra32 &&
                bgra.Format != System.Windows.Media.PixelFormats.Pbgra32)
            {
                bgra = new FormatConvertedBitmap(
                    bgra,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    0.0);
            }

            // Reads the centres of a 6 by 6 grid, 36 single-pixel reads in all, instead of the
            // whole image.
            const int sampleGrid = 6;
            var (w, h) = (bgra.PixelWidth, bgra.PixelHeight);
            var pixel = new byte[4];
            double sumR = 0, sumG = 0, sumB = 0, weight = 0;

            // 先用「饱和度优先」的学权色做歌单卡片基调，而不是把整张封面直接
            // 平均——封面里任何黑/灰区块（常见背景、bg 纯度低）都会
            // 轻易把平均值拉得很暗，导致整条投影看起来发灰。
            for (var row = 0; row < sampleGrid; row++)
            {
                // Cell-centre row. For h = 120, row 0 gives y = 10 and row 5 gives y = 110, and
                // the clamp keeps tiny images in range.
                var y = Math.Clamp((int)((row + 0.5) * h / sampleGrid), 0, h - 1);
                for (var col = 0; col < sampleGrid; col++)
                {
                    var x = Math.Clamp((int)((col + 0.5) * w / sampleGrid), 0, w - 1);
                    // Copies one pixel into the 4-byte buffer with stride 4; alpha in pixel[3] is
                    // not used.
                    bgra.CopyPixels(new System.Windows.Int32Rect(x, y, 1, 1), pixel, 4, 0);
                    byte b = pixel[0], gCh = pixel[1], r = pixel[2];
                    var max = Math.Max(r, Math.Max(gCh, b));
                    var min = Math.Min(r, Math.Min(gCh, b));
                    // 极暗像素几乎没信息（也常常是背景/边缘）：直接排除，避免把平均拖黑。
                    if (max < 18)
                        continue;

                    // 饱和度 × 亮度加权，同时保留少量环境色的权重，避免真彩色单调图片被压得过灰。
                    var saturation = (max - min) / 255.0;
                    var luma = (0.299 * r + 0.587 * gCh + 0.114 * b) / 255.0;
                    // Pure red (255,0,0) has saturation 1 and luma 0.299, so its weight is 0.2 +
                    // 2.4 × 0.649 ≈ 1.76. Mid grey has saturation 0 and weight 0.2.
                    var pixelWeight = 0.2 + saturation * 2.4 * (0.35 + luma);
                    sumR += r * pixelWeight;
                    sumG += gCh * pixelWeight;
                    sumB += b * pixelWeight;
                    weight += pixelWeight;
                }
            }

            // Reached when every sample's brightest channel was under 18, which leaves the weight
            // at 0.
            if (weight <= 0.001)
                return DefaultPlaylistAccentColor;

            var rr = sumR / weight;
            var gg = sumG / weight;
            var bb = sumB / weight;

            var maxC = Math.Max(rr, Math.Max(gg, bb));
            var minC = Math.Min(rr, Math.Min(gg, bb));
            // A near-grey mean (channel spread under 14) is pulled 55% toward the default accent
            // so the card still gets a hue. Only maxC is recomputed, because minC is not read
            // again.
            if (maxC - minC < 14.0)
            {
                rr = rr * 0.45 + DefaultPlaylistAccentColor.R * 0.55;
                gg = gg * 0.45 + DefaultPlaylistAccentColor.G * 0.55;
                bb = bb * 0.45 + DefaultPlaylistAccentColor.B * 0.55;
                maxC = Math.Max(rr, Math.Max(gg, bb));
            }

            // Dim results are scaled so the brightest channel reaches 178 and the ratios are kept;
            // for example, (60,90,120) becomes (89,133.5,178).
            if (maxC > 1.0 && maxC < 178.0)
            {
                var boost = 178.0 / maxC;
                rr = Math.Min(255.0, rr * boost);
                gg = Math.Min(255.0, gg * boost);
                bb = Math.Min(255.0, bb * boost);
            }

            // Each channel is rounded and clamped to 45..250, so the accent is never fully black
            // or white.
            return Color.FromRgb(
                (byte)Math.Clamp(Math.Round(rr), 45.0, 250.0),
                (byte)Math.Clamp(Math.Round(gg), 45.0, 250.0),
                (byte)Math.Clamp(Math.Round(bb), 45.0, 250.0));
        }
        catch
        {
            // Any exception while converting or copying pixels yields the default accent instead
            // of propagating.
            return DefaultPlaylistAccentColor;
        }
    }

    private Color GetCachedCoverAccent(BitmapSource? cover)
    {
        if (cover is null)
            return DefaultPlaylistAccentColor;
        // Keyed by bitmap instance; a hit skips sampling entirely.
        if (_playlistAccentCache.TryGetValue(cover, out var cached))
            return cached;

        var color = ExtractCoverAccentColor(cover);
        // The cache is bounded by dropping every entry once it holds 64, then storing the new
        // color.
        if (_playlistAccentCache.Count >= 64)
            _playlistAccentCache.Clear();
        _playlistAccentCache[cover] = color;
        return color;
    }

    private static LinearGradientBrush CreateFrozenPlaylistFallbackBrush()
    {
        var brush = new LinearGradientBrush(
            Color.FromArgb(118, 56, 189, 248),
            Color.FromArgb(118, 129, 140, 248),
            new Point(0.0, 0.0),
            new Point(1.0, 1.0));
        // Frozen, so a single instance can be shared by many elements.
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush CreateFrozenBottomVignetteBrush()
    {
        var stops = new GradientStopCollection();
        // Transparent down to 60% of the height, then darkening to a near-black at alpha 72 at the
        // bottom edge.
        stops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.60));
        stops.Add(new GradientStop(Color.FromArgb(72, 2, 6, 23), 1.00));
        var brush = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return brush;
    }

    private static RectangleGeometry CreateFrozenCoverClip()
    {
        // A 46 by 46 clip with corner radii of 10.
        var geometry = new RectangleGeometry(new Rect(0, 0, 46.0, 46.0), 10.0, 10.0);
        geometry.Freeze();
        return geometry;
    }

    private static System.Windows.Media.Transform CreateFrozenGlintAngleTransform()
    {
        var transform = new RotateTransform(-24.0);
        transform.Freeze();
        return transform;
    }

    private static RadialGradientBrush BuildCardAuraBrush(Color accent, bool isCurrent)
    {
        // The current track gets a stronger accent ring (alpha 130 vs 96 mid-way, 54 vs 34 further
        // out). The centre is always a dark fill at alpha 150, and the rim fades to transparent.
        var alpha = isCurrent ? (byte)130 : (byte)96;
        var edgeAlpha = isCurrent ? (byte)54 : (byte)34;
        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(Color.FromArgb(150, 2, 6, 18), 0.0));
        stops.Add(new GradientStop(Color.FromArgb(alpha, accent.R, accent.G, accent.B), 0.56));
        stops.Add(new GradientStop(Color.FromArgb(edgeAlpha, accent.R, accent.G, accent.B), 0.78));
        stops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1.0));
        return new RadialGradientBrush(stops)
        {
            GradientOrigin = new Point(0.5, 0.45),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.55,
            RadiusY = 0.55,
        };
    }

    private static LinearGradientBrush BuildCoverRimBrush(Color accent, bool isCurrent)
    {
        // Current covers get a bright rim running from near-opaque white into the accent; other
        // covers get a faint white, accent, white rim.
        if (isCurrent)
        {
            var stops = new GradientStopCollection();
            stops.Add(new GradientStop(Color.FromArgb(245, 255, 255, 255), 0.0));
            stops.Add(new GradientStop(Color.FromArgb(225, accent.R, accent.G, accent.B), 0.52));
            stops.Add(new GradientStop(Color.FromArgb(165, accent.R, accent.G, accent.B), 1.0));
            return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
        }
        var offStops = new GradientStopCollection();
        offStops.Add(new GradientStop(Color.FromArgb(148, 255, 255, 255), 0.0));
        offStops.Add(new GradientStop(Color.FromArgb(46, accent.R, accent.G, accent.B), 0.48));
        offStops.Add(new GradientStop(Color.FromArgb(72, 255, 255, 255), 1.0));
        return new LinearGradientBrush(offStops, new Point(0, 0), new Point(1, 1));
    }

    private DesktopLyricsService? CurrentLyricsService()
    {
        // A test override, when set, wins over the application's service.
        var test_service = _musicLyricsOverride;
        if (test_service is not null)
            return test_service;
        return App.CurrentApp?.Lyrics;
    }

    internal void SetPlaylistTestService(DesktopLyricsService? lyrics)
    {
        // Moves the PlaylistChanged subscription from the old override to the new one, so the
        // window listens to only one override at a time.
        if (_musicLyricsOverride is not null)
            _musicLyricsOverride.PlaylistChanged -= OnIslandPlaylistChanged;
        _musicLyricsOverride = lyrics;
        if (lyrics is not null)
            lyrics.PlaylistChanged += OnIslandPlaylistChanged;
        // Clearing the signature and indices makes the next refresh rebuild the strip and take
        // focus from the new service's current index.
        _playlistRenderedSignature = string.Empty;
        _playlistFocusGlobalIndex = -1;
        _playlistLastObservedCurrentIndex = -1;
        _playlistLastGlintIndex = -1;
    }

    internal void SetMusicPlaylistOpenForTest(
        bool open,
        DesktopLyricsService? lyrics = null)
    {
        if (lyrics is not null)
            SetPlaylistTestService(lyrics);
        // Forces the music page with the clipboard closed. It then reveals the window if it is
        // hidden, or applies the state without animation.
        _musicPlaylistOpen = open;
        _currentPage = DynamicIslandPage.Music;
        _clipboardOpen = false;
        CurrentLyricsService()?.EnsurePlaylistLoaded();
        if (!_revealed)
        {
            Reveal();
            return;
        }
        ApplyIslandState(animate: false);
    }

    private void WirePlaylistInteractions()
    {
        EnsureStageLightingStopsBound();
        IslandPlaylistBtn.Click += (_, _) => ToggleMusicPlaylist();
        // The resize handler repositions the strip only while the playlist is showing, and losing
        // mouse capture ends a drag without snapping.
        IslandPlaylistViewport.PreviewMouseWheel += OnPlaylistViewportPreviewMouseWheel;
        IslandPlaylistViewport.SizeChanged += (_, _) =>
        {
            if (_musicPlaylistOpen && _currentPage == DynamicIslandPage.Music)
                UpdatePlaylistStripPosition(animate: false);
        };
        IslandPlaylistViewport.PreviewMouseLeftButtonDown += OnPlaylistViewportMouseDown;
        IslandPlaylistViewport.PreviewMouseMove += OnPlaylistViewportMouseMove;
        IslandPlaylistViewport.PreviewMouseLeftButtonUp += OnPlaylistViewportMouseUp;
        IslandPlaylistViewport.LostMouseCapture += (_, _) => EndPlaylistDrag(commitSnap: false);
        Closed += (_, _) => StopPlaylistSpring();
    }

    /// <summary>
    /// 首次调用时取出光晕、地面光束和分隔线画刷上的渐变 stop；画刷若已冻结则先换成可修改的副本，
    /// 之后即可直接改写这些 stop 的颜色。</summary>
    private void EnsureStageLightingStopsBound()
    {
        // The halo centre stop doubles as the "already bound" marker. If the halo lacks four
        // stops, it stays null and binding is retried on every call.
        if (_haloCenterStop is not null)
            return;

        if (IslandPlaylistCenterHalo.Fill is RadialGradientBrush halo && halo.GradientStops.Count >= 4)
        {
            // Cloning a frozen brush and assigning the clone back is what makes its stops
            // writable.
            if (halo.IsFrozen)
            {
                halo = halo.Clone();
                IslandPlaylistCenterHalo.Fill = halo;
            }
            _haloCenterStop = halo.GradientStops[0];
            _haloMidStop = halo.GradientStops[1];
            _haloOuterStop = halo.GradientStops[2];
            _haloEdgeStop = halo.GradientStops[3];
        }

        if (IslandPlaylistStageFloorBeam.Background is LinearGradientBrush floor && floor.GradientStops.Count >= 3)
        {
            if (floor.IsFrozen)
            {
                floor = floor.Clone();
                IslandPlaylistStageFloorBeam.Background = floor;
            }
            // Only the second stop of the floor beam is kept for recoloring.
            _floorCenterStop = floor.GradientStops[1];
        }

        if (IslandPlaylistDividerRect.Fill is LinearGradientBrush divider && divider.GradientStops.Count >= 5)
        {
            if (divider.IsFrozen)
            {
                divider = divider.Clone();
                IslandPlaylistDividerRect.Fill = divider;
            }
            // Only the third stop of the divider is kept.
            _dividerCenterStop = divider.GradientStops[2];
        }
    }

    private void ToggleMusicPlaylist()
    {
        // Loading is requested only on opening; closing just applies the new state.
        _musicPlaylistOpen = !_musicPlaylistOpen;
        if (_musicPlaylistOpen)
            CurrentLyricsService()?.EnsurePlaylistLoaded();
        ApplyIslandState(animate: true);

        // 展开时歌单面板从上方轻微滑入并淡入
        if (_musicPlaylistOpen && !ClearGlassService.ReducedMotion && IsVisible)
        {
            // Skipped under reduced motion or while hidden. These animations use the default fill
            // behaviour, so they hold their end values.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            IslandPlaylistPanelShift.BeginAnimation(
                TranslateTransform.YProperty,
                new DoubleAnimation(-10.0, 0.0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            IslandMusicPlaylistPanel.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(0.08, 1.0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        }
        // Queued at Loaded priority, so it runs after pending layout and render work from the
        // state change.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshCachedWheelHitRects));
    }

    private static CubicEase CreatePlaylistHeightEase()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        ease.Freeze();
        return ease;
    }

    private void ApplyExpandedCardHeight(double cardH, bool animate)
    {
        // Each call bumps the generation, so the completion handler of an earlier animation sees a
        // different value and does nothing.
        var gen = ++_playlistHeightAnimGen;
        // Falls back to the target height when the bar's height is unusable, which makes the
        // change count as zero.
        var fromH = double.IsFinite(Bar.Height) && Bar.Height > 0.0 ? Bar.Height : cardH;
        // Removes any height animation so the local value set next takes effect.
        Bar.BeginAnimation(FrameworkElement.HeightProperty, null);
        Bar.Height = cardH;
        Height = cardH + 6.0;

        // With animation off, hidden, reduced motion or a change of 1 or less, any running scale
        // is cancelled and reset to 1.
        if (!animate || !IsVisible || ClearGlassService.ReducedMotion || Math.Abs(fromH - cardH) <= 1.0)
        {
            if (Bar.RenderTransform is ScaleTransform settled)
            {
                settled.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                settled.ScaleY = 1.0;
            }
            RefreshCachedWheelHitRects();
            return;
        }

        // 高度立即定型，视觉上用纵向缩放从旧高度过渡到新高度
        var scale = Bar.RenderTransform as ScaleTransform;
        if (scale is null)
        {
            scale = new ScaleTransform(1.0, 1.0);
            // A top-centre origin makes the scale grow or shrink from the top edge.
            Bar.RenderTransformOrigin = new Point(0.5, 0.0);
            Bar.RenderTransform = scale;
        }

        // Starts at the old/new height ratio and eases to 1. For example, 120 to 200 starts at
        // 0.6, and 100 to 200 gives 0.5, which is clamped to 0.55.
        var anim = new DoubleAnimation(
            Math.Clamp(fromH / Math.Max(1.0, cardH), 0.55, 1.65),
            1.0,
            TimeSpan.FromMilliseconds(180))
        {
            // FillBehavior.Stop drops the animated value at the end, so the handler writes ScaleY
            // = 1 as the base value.
            EasingFunction = PlaylistHeightEase,
            FillBehavior = FillBehavior.Stop,
        };
        anim.Completed += (_, _) =>
        {
            if (gen != _playlistHeightAnimGen)
                return;
            scale.ScaleY = 1.0;
            RefreshCachedWheelHitRects();
        };
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private void OnIslandPlaylistChanged()
    {
        // Work is queued onto the window's dispatcher at Background priority, and nothing is
        // queued once shutdown has started.
        if (Dispatcher.HasShutdownStarted)
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Refreshes only while the expanded music page shows the open playlist.
            if (_lastAppliedState == DynamicIslandState.Expanded
                && _currentPage == DynamicIslandPage.Music
                && !_clipboardOpen
                && _musicPlaylistOpen)
            {
                RefreshMusicPlaylistCarousel(CurrentLyricsService());
            }
        }));
    }

    private void SyncMusicPlaylistVisibilityAndContent(DesktopLyricsService? lyrics)
    {
        // Any state other than an open playlist on the music page with the clipboard closed
        // collapses the panel and stops the spring.
        if (!(_musicPlaylistOpen && _currentPage == DynamicIslandPage.Music && !_clipboardOpen))
        {
            StopPlaylistSpring();
            IslandMusicPlaylistPanel.Visibility = Visibility.Collapsed;
            return;
        }

        EnsureStageLightingStopsBound();
        IslandMusicPlaylistPanel.Visibility = Visibility.Visible;
        lyrics?.EnsurePlaylistLoaded();
        RefreshMusicPlaylistCarousel(lyrics);
    }

    private void RefreshMusicPlaylistCarousel(DesktopLyricsService? lyrics)
    {
        // A missing service is treated as an empty list with no current index.
        IReadOnlyList<PlaylistTrackItem> tracks = lyrics?.PlaylistTracks ?? Array.Empty<PlaylistTrackItem>();
        var currentIndex = lyrics?.CurrentPlaylistIndex ?? -1;
        // With no tracks, the strip and slots are emptied and the signature is reset so a later
        // list rebuilds. The stage ambient falls back to the default accent.
        if (tracks.Count == 0)
        {
            StopPlaylistSpring();
            _playlistRenderedSignature = string.Empty;
            _playlistCardSlots.Clear();
            IslandPlaylistStrip.Children.Clear();
            IslandPlaylistEmptyText.Visibility = Visibility.Visible;
            SetStageAmbientTarget(DefaultPlaylistAccentColor, true);
            return;
        }

        IslandPlaylistEmptyText.Visibility = Visibility.Collapsed;
        var currentChanged = _playlistLastObservedCurrentIndex != currentIndex;
        // Focus resets to the current track when it is unset, out of range after the list shrank,
        // or when the current index changed; otherwise a focus moved by the user is kept. A
        // current index of -1 focuses the first track.
        if (_playlistFocusGlobalIndex < 0 || _playlistFocusGlobalIndex >= tracks.Count || currentChanged)
        {
            _playlistFocusGlobalIndex = currentIndex >= 0 ? Math.Clamp(currentIndex, 0, tracks.Count - 1) : 0;
            _playlistLastObservedCurrentIndex = currentIndex;
        }

        var (start, end) = DynamicIslandPolicy.SlicePlaylistWindow(tracks.Count, _playlistFocusGlobalIndex, PlaylistWindowSize);
        var signature = BuildPlaylistWindowSignature(tracks, start, end);
        // When the window's signature matches, the existing card slots are reused and only their
        // media and badges are updated.
        var rebuilt = !string.Equals(_playlistRenderedSignature, signature, StringComparison.Ordinal);
        if (rebuilt)
        {
            _playlistRenderedSignature = signature;
            _playlistWindowStart = start;
            _playlistCardSlots.Clear();
            IslandPlaylistStrip.Children.Clear();
            // Slots and strip children are added in the same order, so slot i is child i and shows
            // track start + i.
            for (var index = start; index < end; index++)
            {
                var slot = BuildPlaylistCardSlot(index, tracks[index]);
                _playlistCardSlots.Add(slot);
                IslandPlaylistStrip.Children.Add(slot.RootBox);
            }
        }

        UpdatePlaylistCardMediaAndBadges(lyrics, currentIndex);
        // Repositions after a rebuild or a change of current track, or when neither the spring nor
        // a drag is moving the strip. It animates only when the current track changed without a
        // rebuild.
        if (rebuilt || currentChanged || (!_playlistSpringActive && !_playlistDragging))
            UpdatePlaylistStripPosition(currentChanged && !rebuilt);
    }
}
