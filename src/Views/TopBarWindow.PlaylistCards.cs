/*
 * Builds and drives the playlist carousel of cover cards in the island window.
 * BuildPlaylistCardSlot creates one card's visual tree and returns a slot that keeps references to
 * the transforms and layers changed later. UpdatePlaylistCardMediaAndBadges applies cached covers,
 * accents and the now-playing badge. UpdatePlaylistStripPosition sets a target offset, and a
 * per-frame spring moves the strip and blends the stage color toward it. Each frame, or each
 * immediate jump, then calls UpdateContinuousPlaylistLighting, which scales and fades every card
 * by its distance from the viewport center.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;

namespace SydaFen.Views;

public partial class TopBarWindow : System.Windows.Window
{
    /// <summary>
    /// Returns a slot holding every element and transform that later updates touch, so cards never
    /// have to be looked up in the visual tree again. Layers in coverContent are stacked in the
    /// order added. The fallback glyph sits at the bottom and is hidden once a cover arrives, and
    /// the badge sits on top.
    /// </summary>
    private TopBarWindow.PlaylistCardSlot BuildPlaylistCardSlot(int globalIndex, PlaylistTrackItem item)
    {
        TextBlock titleText = new TextBlock()
        {
            Text = DynamicIslandPolicy.TruncateLabel(item.Title, 24),
            FontSize = 10.0,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        // Blank or whitespace artists get a fixed placeholder label, so the second line never
        // collapses and the header height stays at 25.
        string text = string.IsNullOrWhiteSpace(item.Artist) ? "未知歌手" : item.Artist;
        TextBlock artistText = new TextBlock()
        {
            Text = DynamicIslandPolicy.TruncateLabel(text, 24),
            FontSize = 8.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0.0, 0.5, 0.0, 0.0),
            Opacity = 0.85
        };
        artistText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");

        // HeaderShift is driven per frame by UpdateContinuousPlaylistLighting, so the header moves
        // through a transform rather than through layout.
        TranslateTransform headerShift = new TranslateTransform();
        StackPanel headerStack = new StackPanel()
        {
            Height = 25.0,
            Margin = new Thickness(2.0, 0.0, 2.0, 3.5),
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = headerShift
        };
        headerStack.Children.Add(titleText);
        headerStack.Children.Add(artistText);

        TextBlock fallbackGlyph = new TextBlock()
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            Text = "\uE8D6", // Segoe MDL2 Assets icon
            FontSize = 16.0,
            Foreground = TopBarWindow.ActiveDotBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Stays collapsed until UpdatePlaylistCardMediaAndBadges assigns a cached cover, so an
        // empty image never covers the fallback glyph.
        Image coverImage = new Image()
        {
            Stretch = Stretch.UniformToFill,
            Visibility = Visibility.Collapsed
        };
        RenderOptions.SetBitmapScalingMode(coverImage, BitmapScalingMode.HighQuality);

        // The overlays are not hit-test visible, so clicks pass through them to rootBox, which
        // owns the hover and click handlers.
        Border coverSheen = new Border()
        {
            IsHitTestVisible = false,
            Opacity = 0.28,
            Background = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(Color.FromArgb(100, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(24, 255, 255, 255), 0.44),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.84)
            }, new Point(0.0, 0.0), new Point(0.9, 0.95))
        };
        Border bottomVignette = new Border()
        {
            IsHitTestVisible = false,
            Background = TopBarWindow.PlaylistBottomVignetteBrush
        };

        // Starts at -28 with opacity 0 so the beam sits hidden off the left edge until
        // TriggerFocusedGlintSweep animates it.
        TranslateTransform glintShift = new TranslateTransform(-28.0, 0.0);
        TransformGroup glintTransform = new TransformGroup();
        // The shared angle transform is applied before the per-card shift, so each card's X sweep
        // runs along the tilted axis.
        glintTransform.Children.Add(TopBarWindow.PlaylistGlintAngleTransform);
        glintTransform.Children.Add(glintShift);
        Rectangle glintBeam = new Rectangle()
        {
            Width = 20.0,
            Height = 76.0,
            Margin = new Thickness(0.0, -14.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Opacity = 0.0,
            RenderTransform = glintTransform,
            Fill = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                new GradientStop(Color.FromArgb(128, 255, 255, 255), 0.5),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
            }, new Point(0.0, 0.5), new Point(1.0, 0.5))
        };

        Border playingBadge = new Border()
        {
            Width = 14.0,
            Height = 14.0,
            CornerRadius = new CornerRadius(7.0),
            Background = TopBarWindow.PlaylistActiveBadgeBg,
            BorderBrush = TopBarWindow.PlaylistActiveBadgeBorder,
            BorderThickness = new Thickness(0.9),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0.0, 0.0, 2.5, 2.5),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock()
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                Text = "\uE8D6", // Segoe MDL2 Assets icon
                FontSize = 7.0,
                Foreground = TopBarWindow.ActiveDotBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // The shared clip geometry rounds the cover content. The rim is kept outside this clip in
        // coverLayers, so its stroke is not cut off.
        Grid coverContent = new Grid()
        {
            Clip = TopBarWindow.PlaylistCoverClipGeometry,
            Background = TopBarWindow.PlaylistFallbackCoverBrush
        };
        coverContent.Children.Add(fallbackGlyph);
        coverContent.Children.Add(coverImage);
        coverContent.Children.Add(bottomVignette);
        coverContent.Children.Add(coverSheen);
        coverContent.Children.Add(glintBeam);
        coverContent.Children.Add(playingBadge);

        // Starts with the default accent and the non-current style. The rim brush and thickness
        // are rebuilt in UpdatePlaylistCardMediaAndBadges once a cover accent or the current track
        // is known.
        Border coverRim = new Border()
        {
            CornerRadius = new CornerRadius(10.0),
            BorderBrush = TopBarWindow.BuildCoverRimBrush(TopBarWindow.DefaultPlaylistAccentColor, false),
            BorderThickness = new Thickness(1.0),
            IsHitTestVisible = false
        };
        Grid coverLayers = new Grid();
        coverLayers.Children.Add(coverContent);
        coverLayers.Children.Add(coverRim);

        // Scale is applied before translate, around the center origin, so a card grows in place
        // and then shifts vertically by CoverOffsetY.
        ScaleTransform coverScale = new ScaleTransform(1.0, 1.0);
        TranslateTransform coverShift = new TranslateTransform(0.0, 0.0);
        TransformGroup coverTransform = new TransformGroup();
        coverTransform.Children.Add(coverScale);
        coverTransform.Children.Add(coverShift);
        Border coverFrame = new Border()
        {
            Width = 46.0,
            Height = 46.0,
            CornerRadius = new CornerRadius(10.0),
            Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = coverTransform,
            Child = coverLayers
        };

        ScaleTransform auraScale = new ScaleTransform(1.0, 1.0);
        Border auraLayer = new Border()
        {
            Width = 56.0,
            Height = 52.0,
            CornerRadius = new CornerRadius(16.0),
            Margin = new Thickness(0.0, 3.0, 0.0, -3.0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = auraScale,
            Background = TopBarWindow.BuildCardAuraBrush(TopBarWindow.DefaultPlaylistAccentColor, false),
            IsHitTestVisible = false
        };

        // ClipToBounds is off so the aura, which is wider than the stage and offset by 3, can
        // spill past it when scaled up.
        Grid coverStage = new Grid()
        {
            Width = 54.0,
            Height = 52.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0.0, 0.0, 0.0, 2.0),
            ClipToBounds = false
        };
        coverStage.Children.Add(auraLayer);
        coverStage.Children.Add(coverFrame);

        StackPanel cardContent = new StackPanel()
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        cardContent.Children.Add(headerStack);
        cardContent.Children.Add(coverStage);

        // The tooltip shows the full title and artist, because the visible labels are cut to 24
        // characters and may also be ellipsized.
        string str = string.IsNullOrWhiteSpace(item.Artist) ? item.Title : $"{item.Title} - {item.Artist}";
        Border rootBox = new Border()
        {
            Width = TopBarWindow.PlaylistSlotWidth,
            Height = 88.0,
            Padding = new Thickness(2.0, 1.0, 2.0, 1.0),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = str,
            Child = cardContent
        };

        TopBarWindow.PlaylistCardSlot playlistCardSlot = new TopBarWindow.PlaylistCardSlot()
        {
            GlobalIndex = globalIndex,
            Item = item,
            RootBox = rootBox,
            HeaderStack = headerStack,
            HeaderShift = headerShift,
            TitleText = titleText,
            ArtistText = artistText,
            AuraLayer = auraLayer,
            AuraScale = auraScale,
            CoverFrame = coverFrame,
            CoverScale = coverScale,
            CoverShift = coverShift,
            CoverRim = coverRim,
            CoverSheen = coverSheen,
            GlintBeam = glintBeam,
            GlintShift = glintShift,
            CoverImage = coverImage,
            FallbackGlyph = fallbackGlyph,
            PlayingBadge = playingBadge,
            AccentColor = TopBarWindow.DefaultPlaylistAccentColor
        };
        // Hover only flips a flag and recomputes all cards. Emphasis and z-order for the hovered
        // card come from UpdateContinuousPlaylistLighting.
        rootBox.MouseEnter += (_, __) =>
        {
            playlistCardSlot.IsHovered = true;
            UpdateContinuousPlaylistLighting();
        };
        rootBox.MouseLeave += (_, __) =>
        {
            playlistCardSlot.IsHovered = false;
            UpdateContinuousPlaylistLighting();
        };
        // A release that ends a drag must not also select a card. Marking the event handled stops
        // it from reaching outer handlers.
        rootBox.MouseLeftButtonUp += (_, e) =>
        {
            if (this._playlistDragging)
                return;
            e.Handled = true;
            // Focuses the card's global index, not its slot position, so the click still works
            // after the window has been rebuilt.
            FocusPlaylistIndex(playlistCardSlot.GlobalIndex, true, 0.0);
        };
        return playlistCardSlot;
    }

    /// <summary>
    /// Only cards within six slots of the focus get covers. For example, focus at slot 2 of 20
    /// covers slots 0 to 8. Misses are gathered into one request instead of one call per card.
    /// </summary>
    private void UpdatePlaylistCardMediaAndBadges(DesktopLyricsService? lyrics, int currentIdx)
    {
        if (this._playlistCardSlots.Count == 0)
            return;
        // The focused global index is mapped into this window of slots and clamped, so a focus
        // outside the window still maps to an edge card.
        int focusSlot = Math.Clamp(this._playlistFocusGlobalIndex - this._playlistWindowStart, 0, this._playlistCardSlots.Count - 1);
        int firstCoverSlot = Math.Max(0, focusSlot - 6);
        int lastCoverSlot = Math.Min(this._playlistCardSlots.Count - 1, focusSlot + 6);
        List<PlaylistTrackItem>? visibleTracks = null;
        for (int index = 0; index < this._playlistCardSlots.Count; ++index)
        {
            TopBarWindow.PlaylistCardSlot playlistCardSlot = this._playlistCardSlots[index];
            bool isCurrent = playlistCardSlot.GlobalIndex == currentIdx;
            playlistCardSlot.PlayingBadge.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
            playlistCardSlot.CoverRim.BorderThickness = new Thickness(isCurrent ? 1.45 : 1.0);
            if (index >= firstCoverSlot && index <= lastCoverSlot && lyrics != null)
            {
                BitmapSource cachedCover = lyrics.TryGetPlaylistCover(playlistCardSlot.Item);
                if (cachedCover != null)
                {
                    // The reference check skips reassigning the same bitmap and recomputing its
                    // accent on every refresh.
                    if (!object.ReferenceEquals(playlistCardSlot.AppliedCover, cachedCover))
                    {
                        playlistCardSlot.AppliedCover = cachedCover;
                        playlistCardSlot.CoverImage.Source = cachedCover;
                        playlistCardSlot.CoverImage.Visibility = Visibility.Visible;
                        playlistCardSlot.FallbackGlyph.Visibility = Visibility.Collapsed;
                        playlistCardSlot.AccentColor = this.GetCachedCoverAccent(cachedCover);
                    }
                }
                else
                {
                    // A card without a cached cover keeps its previous accent, or the default,
                    // until a later call finds the bitmap.
                    if (visibleTracks == null)
                        visibleTracks = new List<PlaylistTrackItem>();
                    visibleTracks.Add(playlistCardSlot.Item);
                }
            }
            // Aura and rim are rebuilt for every slot, not only covered ones, so current-track
            // styling also moves to cards outside the cover range.
            playlistCardSlot.AuraLayer.Background = TopBarWindow.BuildCardAuraBrush(playlistCardSlot.AccentColor, isCurrent);
            playlistCardSlot.CoverRim.BorderBrush = TopBarWindow.BuildCoverRimBrush(playlistCardSlot.AccentColor, isCurrent);
        }
        if (visibleTracks != null)
            lyrics?.RequestPlaylistCovers(visibleTracks);
        // Animates the stage color only when the window is shown and reduced motion is off.
        // Otherwise the color is applied at once.
        this.UpdateFocusedStageAccent(this.IsVisible && !ClearGlassService.ReducedMotion);
        this.UpdateContinuousPlaylistLighting();
    }

    /// <summary>
    /// Cards are not positioned here. Their transforms and opacities are derived from where the
    /// strip currently sits, so running this every spring frame keeps the effect continuous between
    /// slots.
    /// </summary>
    private void UpdateContinuousPlaylistLighting()
    {
        if (this._playlistCardSlots.Count == 0)
            return;
        double halfViewport = this.ResolvePlaylistViewportWidth() / 2.0;
        for (int index = 0; index < this._playlistCardSlots.Count; ++index)
        {
            TopBarWindow.PlaylistCardSlot playlistCardSlot = this._playlistCardSlots[index];
            // Adds the strip offset to the card's slot position and a fixed 33 offset. Subtracting
            // half the viewport and dividing by slot width gives the distance from center in
            // slots: 0 is centered and 1 is one slot to the right.
            double logicalX = this._playlistVisualX + index * TopBarWindow.PlaylistSlotWidth + 33.0;
            double normalized = (logicalX - halfViewport) / TopBarWindow.PlaylistSlotWidth;
            TopBarWindow.PlaylistCardVisualMetrics visualMetrics = TopBarWindow.ComputeCardVisualMetrics(normalized, playlistCardSlot.IsHovered);
            playlistCardSlot.CoverScale.ScaleX = visualMetrics.CoverScale;
            playlistCardSlot.CoverScale.ScaleY = visualMetrics.CoverScale;
            playlistCardSlot.CoverShift.Y = visualMetrics.CoverOffsetY;
            playlistCardSlot.HeaderShift.Y = visualMetrics.HeaderOffsetY;
            playlistCardSlot.TitleText.Opacity = visualMetrics.TitleOpacity;
            playlistCardSlot.ArtistText.Opacity = visualMetrics.ArtistOpacity;
            playlistCardSlot.RootBox.Opacity = visualMetrics.CardOpacity;
            playlistCardSlot.AuraLayer.Opacity = visualMetrics.AuraOpacity;
            playlistCardSlot.AuraScale.ScaleX = visualMetrics.AuraScale;
            playlistCardSlot.AuraScale.ScaleY = visualMetrics.AuraScale;
            playlistCardSlot.CoverSheen.Opacity = visualMetrics.SheenOpacity;
            // A FocusWeight of 0.72 or more, or hover, switches the title to semibold.
            bool emphasize = visualMetrics.FocusWeight >= 0.72 || playlistCardSlot.IsHovered;
            playlistCardSlot.TitleText.FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Medium;
            // Z-order rises with focus weight, from 0 to 100, and hovered cards add MaxShelfItems,
            // so a hovered neighbour can overlap the focused card.
            Panel.SetZIndex(playlistCardSlot.RootBox, (int)Math.Round(visualMetrics.FocusWeight * 100.0) + (playlistCardSlot.IsHovered ? MaxShelfItems : 0));
        }
    }

    /// <summary>
    /// Takes the focused card's accent as the stage color target, or the default when there are no
    /// cards. The animate flag is inverted into SetStageAmbientTarget's immediate flag.
    /// </summary>
    private void UpdateFocusedStageAccent(bool animate)
    {
        Color target = TopBarWindow.DefaultPlaylistAccentColor;
        if (this._playlistCardSlots.Count > 0)
        {
            int index = Math.Clamp(this._playlistFocusGlobalIndex - this._playlistWindowStart, 0, this._playlistCardSlots.Count - 1);
            target = this._playlistCardSlots[index].AccentColor;
        }
        this.SetStageAmbientTarget(target, !animate);
    }

    /// <summary>
    /// The target is always stored. In the animated case the spring loop blends toward it, but it
    /// does not start while hidden, under reduced motion or mid-drag, so the stored target waits
    /// for a later jump or spring run.
    /// </summary>
    private void SetStageAmbientTarget(Color target, bool immediate)
    {
        this._playlistStageColorTarget = target;
        if (immediate)
        {
            this._playlistStageColorCurrent = target;
            this.ApplyStageAmbientColor(target);
        }
        else
        {
            if (!this.IsVisible || ClearGlassService.ReducedMotion || this._playlistDragging)
                return;
            this.EnsurePlaylistSpringRunning();
        }
    }

    /// <summary>
    /// Applies one accent to several gradient stops at fixed alphas, fading from center to edge.
    /// Stops that are still unbound are skipped.
    /// </summary>
    private void ApplyStageAmbientColor(Color c)
    {
        this.EnsureStageLightingStopsBound();
        if (this._haloCenterStop != null)
            this._haloCenterStop.Color = Color.FromArgb(92, c.R, c.G, c.B);
        if (this._haloMidStop != null)
            this._haloMidStop.Color = Color.FromArgb(40, c.R, c.G, c.B);
        if (this._haloOuterStop != null)
            this._haloOuterStop.Color = Color.FromArgb(14, c.R, c.G, c.B);
        if (this._haloEdgeStop != null)
            this._haloEdgeStop.Color = Color.FromArgb(0, c.R, c.G, c.B);
        if (this._floorCenterStop != null)
        {
            // The floor stop brightens each channel by 48, capped at 255 before the byte cast. For
            // example, R 230 becomes 255 and R 100 becomes 148.
            byte red = (byte)Math.Min(255, c.R + 48);
            byte green = (byte)Math.Min(255, c.G + 48);
            byte blue = (byte)Math.Min(255, c.B + 48);
            this._floorCenterStop.Color = Color.FromArgb(196, red, green, blue);
        }
        if (this._dividerCenterStop == null)
            return;
        this._dividerCenterStop.Color = Color.FromArgb(145, c.R, c.G, c.B);
    }

    /// <summary>
    /// Runs at most once per focus change, because the last glint index is remembered. Repeated
    /// repositioning on the same card does not replay the sweep.
    /// </summary>
    private void TriggerFocusedGlintSweep()
    {
        if (!this.IsVisible || ClearGlassService.ReducedMotion || this._playlistCardSlots.Count == 0)
            return;
        if (this._playlistLastGlintIndex == this._playlistFocusGlobalIndex)
            return;
        this._playlistLastGlintIndex = this._playlistFocusGlobalIndex;
        int focusSlot = Math.Clamp(this._playlistFocusGlobalIndex - this._playlistWindowStart, 0, this._playlistCardSlots.Count - 1);
        TopBarWindow.PlaylistCardSlot playlistCardSlot = this._playlistCardSlots[focusSlot];
        // The beam moves from -26 to 72 in 420 ms with ease-out, while opacity rises to 0.85 at
        // 140 ms and falls back to 0 by the end.
        DoubleAnimation sweepAnimation = new DoubleAnimation(-26.0, 72.0, TimeSpan.FromMilliseconds(420.0))
        {
            EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseOut }
        };
        DoubleAnimationUsingKeyFrames fadeAnimation = new DoubleAnimationUsingKeyFrames();
        fadeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fadeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.85, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(140.0))));
        fadeAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420.0))));
        playlistCardSlot.GlintShift.BeginAnimation(TranslateTransform.XProperty, sweepAnimation);
        playlistCardSlot.GlintBeam.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
    }

    /// <summary>
    /// Sets the spring target for the focused slot. With no cards, it resets all motion state and
    /// the strip transform to zero so a later fill starts from rest.
    /// </summary>
    private void UpdatePlaylistStripPosition(bool animate, double initialVelocityBoost = 0.0)
    {
        if (this._playlistCardSlots.Count == 0)
        {
            this.StopPlaylistSpring();
            this._playlistVisualX = 0.0;
            this._playlistTargetX = 0.0;
            this._playlistVelocityX = 0.0;
            this.IslandPlaylistStripShift.X = 0.0;
        }
        else
        {
            double viewportWidth = this.ResolvePlaylistViewportWidth();
            double offsetX = DynamicIslandPolicy.CalculatePlaylistStripOffset(Math.Clamp(this._playlistFocusGlobalIndex - this._playlistWindowStart, 0, this._playlistCardSlots.Count - 1), this._playlistCardSlots.Count, viewportWidth, TopBarWindow.PlaylistSlotWidth);
            this._playlistTargetX = offsetX;
            this.UpdateFocusedStageAccent(animate && this.IsVisible && !ClearGlassService.ReducedMotion);
            // Hidden, non-animated or reduced-motion updates jump straight to the target. They
            // also finish the color blend and relayout cards, because no frame loop will run.
            if (!animate || !this.IsVisible || ClearGlassService.ReducedMotion)
            {
                this.StopPlaylistSpring();
                this._playlistVisualX = offsetX;
                this._playlistVelocityX = 0.0;
                this.IslandPlaylistStripShift.X = offsetX;
                this._playlistStageColorCurrent = this._playlistStageColorTarget;
                this.ApplyStageAmbientColor(this._playlistStageColorCurrent);
                this.UpdateContinuousPlaylistLighting();
            }
            else
            {
                // The boost adds to the current velocity, not replaces it, so quick repeated steps
                // build momentum.
                this._playlistVelocityX += initialVelocityBoost;
                this.EnsurePlaylistSpringRunning();
                this.TriggerFocusedGlintSweep();
            }
        }
    }

    /// <summary>
    /// Guarded by the active flag, so the Rendering handler is attached only once. The timestamp is
    /// reset so the first frame does not see a long gap.
    /// </summary>
    private void EnsurePlaylistSpringRunning()
    {
        if (this._playlistSpringActive)
            return;
        this._playlistSpringActive = true;
        this._playlistLastFrameTimestamp = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += new EventHandler(this.OnPlaylistRenderingFrame);
    }

    private void StopPlaylistSpring()
    {
        if (!this._playlistSpringActive)
            return;
        this._playlistSpringActive = false;
        // Detaching with a new delegate works because delegate equality compares target and
        // method.
        CompositionTarget.Rendering -= new EventHandler(this.OnPlaylistRenderingFrame);
    }

    /// <summary>
    /// Interpolates only RGB. FromRgb always yields alpha 255, and each channel is rounded, so
    /// small differences can stop shrinking.
    /// </summary>
    private static Color LerpColor(Color from, Color to, double t) =>
        Color.FromRgb((byte)Math.Round(from.R + (to.R - from.R) * t), (byte)Math.Round(from.G + (to.G - from.G) * t), (byte)Math.Round(from.B + (to.B - from.B) * t));

    private void OnPlaylistRenderingFrame(object? sender, EventArgs e)
    {
        if (!this._playlistSpringActive || this.Dispatcher.HasShutdownStarted)
        {
            this.StopPlaylistSpring();
        }
        else
        {
            long timestamp = Stopwatch.GetTimestamp();
            // Frame time is clamped to 1 to 32 ms, so a stall cannot make the integration jump. A
            // 100 ms hitch integrates as 32 ms, split into two 16 ms substeps.
            double secs = (double)(timestamp - this._playlistLastFrameTimestamp) / Stopwatch.Frequency;
            this._playlistLastFrameTimestamp = timestamp;
            double frameSeconds = Math.Clamp(secs, 0.001, 0.032);
            double subStep = frameSeconds / 2.0;
            for (int index = 0; index < 2; ++index)
            {
                // A damped spring: force pulls toward the target and is reduced by velocity.
                // Velocity is updated before position in each substep.
                double force = (this._playlistTargetX - this._playlistVisualX) * PlaylistSpringStiffness - this._playlistVelocityX * PlaylistSpringDamping;
                this._playlistVelocityX += force * subStep;
                this._playlistVisualX += this._playlistVelocityX * subStep;
            }
            // The blend is frame-rate independent: at 16 ms it is 1 - e^-0.16, about 0.15 of the
            // remaining gap per frame.
            double blend = Math.Clamp(1.0 - Math.Exp(-10.0 * frameSeconds), 0.0, 1.0);
            this._playlistStageColorCurrent = TopBarWindow.LerpColor(this._playlistStageColorCurrent, this._playlistStageColorTarget, blend);
            int colorDistance = Math.Abs(this._playlistStageColorTarget.R - this._playlistStageColorCurrent.R) + Math.Abs(this._playlistStageColorTarget.G - this._playlistStageColorCurrent.G) + Math.Abs(this._playlistStageColorTarget.B - this._playlistStageColorCurrent.B);
            // Snaps and stops only when position, speed and color have all arrived. The summed
            // color tolerance of 3 lets rounding residue from LerpColor count as arrived.
            if (Math.Abs(this._playlistTargetX - this._playlistVisualX) < PlaylistSpringSnapEpsilon && Math.Abs(this._playlistVelocityX) < 1.2 && colorDistance <= 3)
            {
                this._playlistVisualX = this._playlistTargetX;
                this._playlistVelocityX = 0.0;
                this._playlistStageColorCurrent = this._playlistStageColorTarget;
                this.StopPlaylistSpring();
            }
            // The frame's results are applied even on the snapping frame, so the final resting
            // state is drawn.
            this.IslandPlaylistStripShift.X = this._playlistVisualX;
            this.ApplyStageAmbientColor(this._playlistStageColorCurrent);
            this.UpdateContinuousPlaylistLighting();
        }
    }

    /// <summary>
    /// Before layout, ActualWidth can be 0. The fallback is the expanded island width minus 80, but
    /// never below 220.
    /// </summary>
    private double ResolvePlaylistViewportWidth()
    {
        if (this.IslandPlaylistViewport.ActualWidth > 20.0)
            return this.IslandPlaylistViewport.ActualWidth;
        return Math.Max(220.0, DynamicIslandPolicy.ExpandedWidth(this._screenWidthDip, this._currentPage, this._clipboardOpen) - 80.0);
    }

    /// <summary>
    /// Moves exactly one track whatever the delta's size, clamped to the playlist. A forward step
    /// seeds -90 velocity, the direction the strip travels to reveal the next card.
    /// </summary>
    internal void StepPlaylistFocus(int delta)
    {
        int trackCount = this.CurrentLyricsService()?.PlaylistTracks.Count ?? 0;
        if (trackCount == 0)
            return;
        int targetGlobalIndex = Math.Clamp(this._playlistFocusGlobalIndex + Math.Sign(delta), 0, trackCount - 1);
        this.FocusPlaylistIndex(targetGlobalIndex, true, Math.Sign(delta) * -90.0);
    }

    /// <summary>
    /// Changing focus may rebuild the slot window. If the index is unchanged and cards exist, only
    /// the strip position is refreshed.
    /// </summary>
    private void FocusPlaylistIndex(int targetGlobalIndex, bool animate, double carryVelocity = 0.0)
    {
        DesktopLyricsService? lyrics = this.CurrentLyricsService();
        IReadOnlyList<PlaylistTrackItem> playlistTracks = lyrics?.PlaylistTracks ?? Array.Empty<PlaylistTrackItem>();
        if (playlistTracks.Count == 0)
            return;
        int clampedIndex = Math.Clamp(targetGlobalIndex, 0, playlistTracks.Count - 1);
        if (clampedIndex == this._playlistFocusGlobalIndex && this._playlistCardSlots.Count > 0)
        {
            this.UpdatePlaylistStripPosition(animate, carryVelocity);
        }
        else
        {
            int windowStart = this._playlistWindowStart;
            this._playlistFocusGlobalIndex = clampedIndex;
            int slotOffset = clampedIndex - this._playlistWindowStart;
            // The window is rebuilt when the focus comes within 3 slots of the start while earlier
            // tracks exist, or within 4 of the end while later tracks exist.
            if (this._playlistWindowStart > 0 && slotOffset <= 3 || this._playlistWindowStart + this._playlistCardSlots.Count < playlistTracks.Count && slotOffset >= this._playlistCardSlots.Count - 4)
            {
                double visualX = this._playlistVisualX;
                int oldSlot = clampedIndex - windowStart;
                this.RefreshMusicPlaylistCarousel(lyrics);
                int newSlot = clampedIndex - this._playlistWindowStart;
                // Rebuilding moves the focused card to a new slot, so the strip offset shifts by
                // the slot difference to stay visually in place. Start 10 to 5 with focus 13 gives
                // old slot 3, new slot 8, and a shift of -5 slot widths.
                double shiftedX = visualX + (oldSlot - newSlot) * TopBarWindow.PlaylistSlotWidth;
                this._playlistVisualX = shiftedX;
                this.IslandPlaylistStripShift.X = shiftedX;
                this.UpdatePlaylistStripPosition(animate, carryVelocity);
            }
            else
            {
                // Without a rebuild, covers and badges are refreshed for the new focus range
                // before the strip moves.
                this.UpdatePlaylistCardMediaAndBadges(lyrics, lyrics?.CurrentPlaylistIndex ?? -1);
                this.UpdatePlaylistStripPosition(animate, carryVelocity);
            }
        }
    }

    private void OnPlaylistViewportPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only reacts on the music page with the playlist open. Wheel down, a negative delta,
        // steps forward.
        if (!this._musicPlaylistOpen || this._currentPage != DynamicIslandPage.Music || e.Delta == 0)
            return;
        this.StepPlaylistFocus(e.Delta < 0 ? 1 : -1);
        e.Handled = true;
    }

    /// <summary>
    /// Pressing stops the spring and zeroes velocity, so the strip freezes under the pointer. The
    /// drag base is read from the live transform, so a press mid-animation starts from where the
    /// strip is drawn.
    /// </summary>
    private void OnPlaylistViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!this._musicPlaylistOpen || this._playlistCardSlots.Count == 0)
            return;
        this.StopPlaylistSpring();
        this._playlistVelocityX = 0.0;
        this._playlistPointerDown = true;
        // Dragging starts false, so a plain press and release still counts as a card click in the
        // card's button-up handler.
        this._playlistDragging = false;
        this._playlistDragStartX = e.GetPosition(this.IslandPlaylistViewport).X;
        this._playlistDragPrevX = this._playlistDragStartX;
        this._playlistDragPrevTimestamp = Stopwatch.GetTimestamp();
        this._playlistDragVelocityX = 0.0;
        this._playlistVisualX = this.IslandPlaylistStripShift.X;
        this._playlistDragBaseShiftX = this._playlistVisualX;
    }
}
