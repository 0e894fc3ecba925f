/*
 * Shared static brushes, fonts, easing curves and record structs for the top bar window, plus
 * small reference-holder classes and a builder for a vertical pill slider. The holder classes keep
 * references to elements created in code, so later updates can change them directly without
 * searching the visual tree. BuildVerticalPillSlider stacks a fill, an icon and a value label
 * inside a rounded Border, and uses a hidden Slider to store the value. Mouse drag and the wheel
 * write to that Slider, and its ValueChanged handler is the one place that redraws the fill,
 * updates the label and calls the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Services.Audio;
using SydaFen.Services.Lyrics;
using SydaFen.Views.ControlCenter;

namespace SydaFen.Views
{
    // UI 线程
    public partial class TopBarWindow
    {
        /// <summary>
        /// Page-indicator dot colours. Because these are static readonly instances, every dot that
        /// uses the same state shares one brush instead of allocating a new one on each refresh.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush AccentDotBrush  = CreateFrozen(255,  52, 211, 153);
        private static readonly System.Windows.Media.SolidColorBrush PomodoroDotBrush= CreateFrozen(255, 255, 107, 107);
        private static readonly System.Windows.Media.SolidColorBrush ActiveDotBrush  = CreateFrozen(255, 255, 255, 255);
        private static readonly System.Windows.Media.SolidColorBrush InactiveDotBrush= CreateFrozen( 96, 255, 255, 255);

        // Reusable brushes / shared helpers must live up here — static fields initialise in
        // source order, so a `static readonly` declared *after* the constructor would be null
        // when these methods run later.
        // Frequently-reassigned cached brushes that don't fit a static frozen helper.
        private static readonly System.Windows.Media.SolidColorBrush ActiveChipBg   = CreateFrozen( 80,  56, 189, 248);   // active Quick tile bg
        /// <summary>
        /// Each of these is meant to be swapped into a Background as state changes. Keeping one
        /// shared instance per state makes every swap a plain reference assignment with no
        /// allocation.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush CoralBtnBg     = CreateFrozen(200, 239,  68,  68);   // expanded timer red Start/End
        private static readonly System.Windows.Media.SolidColorBrush SoftChipBg     = CreateFrozen( 36, 255, 255, 255);   // light gray chip
        private static readonly System.Windows.Media.SolidColorBrush PausedAmberBg  = CreateFrozen( 85, 245, 158,  11);   // paused Pause-button bg (transparent → translucent amber)
        private static readonly System.Windows.Media.SolidColorBrush TodoRunningRowBg = CreateFrozen( 56, 239,  68,  68); // todo row tint while running
        private static readonly System.Windows.Media.SolidColorBrush TodoPausedRowBg  = CreateFrozen( 44, 245, 158,  11); // todo row tint while paused

        /// <summary>
        /// Battery and device colours sit beside the ring track brush, so level and charging states
        /// pick from a fixed set of shared instances.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush BatteryGreenBrush = CreateFrozen(255,  52, 211, 153);
        private static readonly System.Windows.Media.SolidColorBrush BatteryAmberBrush = CreateFrozen(255, 251, 191,  36);
        private static readonly System.Windows.Media.SolidColorBrush BatteryRedBrush   = CreateFrozen(255, 239,  68,  68);
        private static readonly System.Windows.Media.SolidColorBrush BatteryAcBrush    = CreateFrozen(255,  56, 189, 248);
        private static readonly System.Windows.Media.SolidColorBrush DevicePurpleBrush = CreateFrozen(255, 192, 132, 252);
        private static readonly System.Windows.Media.SolidColorBrush RingTrackBrush    = CreateFrozen( 40, 255, 255, 255);
        /// <summary>
        /// As a record struct, this gets value equality generated for every listed field. Two
        /// snapshots compare equal only when the state, the three screen metrics and all seven
        /// flags match.
        /// </summary>
        private readonly record struct IslandSurfaceSignature(
            DynamicIslandState State,
            double ScreenLeft,
            double ScreenTop,
            double ScreenWidth,
            bool HasBattery,
            bool HasWeather,
            bool HasPomo,
            bool MediaActive,
            bool ShowCompactLyric,
            bool ClipboardOpen,
            bool MusicPlaylistOpen);

        /// <summary>
        /// The page-title accent is one of two shared brushes, the rose default or the sky colour
        /// for the copied state, so switching between them only reassigns a reference.
        /// </summary>
        private static readonly SolidColorBrush PageTitleDefaultBrush   = CreateFrozen(255, 251, 113, 133); // rose default
        private static readonly SolidColorBrush PageTitleClipboardBrush = CreateFrozen(255,  56, 189, 248); // sky when copied
        private static readonly SolidColorBrush CompactPomoFocusBrush = CreateFrozen(255, 255, 120,  90);
        private static readonly SolidColorBrush CompactPomoBreakBrush = CreateFrozen(255, 110, 231, 183);

        // Per-tab accents for the health pomo.
        private static readonly SolidColorBrush HealthPinkBrush = CreateFrozen(255, 244, 114, 182);
        /// <summary>
        /// The health accents are kept as separate instances even where their colours match other
        /// brushes, so each tab can be given its own brush on its own terms.
        /// </summary>
        private static readonly SolidColorBrush HealthBlueBrush = CreateFrozen(255,  56, 189, 248);
        private static readonly SolidColorBrush HealthMintBrush = CreateFrozen(255,  52, 211, 153);

        // Health reminder controls used cached brushes for sleep/notification state changes.
        private static readonly SolidColorBrush HealthBellOffBg   = CreateFrozen( 44, 255, 255, 255); // toggle track, off
        /// <summary>
        /// Toggle-off colours for the track and knob of the bell switch, plus the pill backgrounds
        /// for the inactive and active tabs.
        /// </summary>
        private static readonly SolidColorBrush HealthBellOffKnob = CreateFrozen(190, 226, 232, 240); // toggle knob, off
        private static readonly SolidColorBrush HealthInactiveTabBg = CreateFrozen( 0, 0, 0, 0);      // inactive pill bg
        private static readonly SolidColorBrush HealthActiveWaterTabBg    = CreateFrozen( 76,  56, 189, 248); // sky 30% — active Water tab bg
        private static readonly SolidColorBrush HealthActiveStandTabBg    = CreateFrozen( 76,  52, 211, 153); // mint 30% — active Stand tab bg
        // ── Equalizer easing (swing-down physics on bar drain) ──
        // Fast in (tension) → hang → slow out (inertia) gives the nostalgic barber-pole EQ feel.
        private static readonly System.Windows.Media.Animation.CubicEase EqEase = CreateEqEase();

        // ── Dynamic-Island playlist UI helpers (non-shader only: cover shell + vignettes) ──
        private static readonly Color DefaultPlaylistAccentColor = Color.FromRgb(56, 189, 248);
        /// <summary>
        /// Badge background and border for the playlist card of the track that is playing.
        /// </summary>
        private static readonly SolidColorBrush PlaylistActiveBadgeBg = CreateFrozen( 232,  14, 165, 233);
        private static readonly SolidColorBrush PlaylistActiveBadgeBorder = CreateFrozen( 255, 125, 211, 252);

        /// <summary>
        /// The gradients and the cover clip are built once by helper methods and shared by every
        /// playlist card, so no card allocates its own copy.
        /// </summary>
        private static readonly LinearGradientBrush PlaylistFallbackCoverBrush = CreateFrozenPlaylistFallbackBrush();
        private static readonly LinearGradientBrush PlaylistBottomVignetteBrush = CreateFrozenBottomVignetteBrush();
        private static readonly RectangleGeometry PlaylistCoverClipGeometry = CreateFrozenCoverClip();

        // Shared rainbow accent angle for the traveling cover-glint stripe.
        private static readonly Transform PlaylistGlintAngleTransform = CreateFrozenGlintAngleTransform();
        /// <summary>
        /// The easing for the playlist height is created once, so every animation that uses it
        /// shares one curve.
        /// </summary>
        private static readonly System.Windows.Media.Animation.CubicEase PlaylistHeightEase = CreatePlaylistHeightEase();
        /// <summary>
        /// A single FontFamily instance for the MDL2 icon font, reused for every glyph TextBlock,
        /// including the pill slider icon.
        /// </summary>
        private static readonly FontFamily MdlFont = new FontFamily("Segoe MDL2 Assets");
        /// <summary>
        /// Per-card visual values grouped into one struct. Value equality means two results compare
        /// equal only when all ten numbers match.
        /// </summary>
        internal readonly record struct PlaylistCardVisualMetrics(
            double FocusWeight,
            double CoverScale,
            double CoverOffsetY,
            double HeaderOffsetY,
            double TitleOpacity,
            double ArtistOpacity,
            double CardOpacity,
            double AuraOpacity,
            double AuraScale,
            double SheenOpacity);

        // ── CC: a uniform grid of quick-action tiles. Plain idle-gray → translucent fill
        // on hover; state is carried by the pill badge ──
        private static readonly System.Windows.Media.SolidColorBrush TileIdle     = Frozen( 43, 140, 158, 190);
        /// <summary>
        /// Tile and chip colours come from the Frozen helper rather than CreateFrozen. The off, on,
        /// busy and saver pills each have their own shared brush.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush TileHover    = Frozen( 74, 140, 158, 190);
        private static readonly System.Windows.Media.SolidColorBrush TileEdge     = Frozen( 51, 255, 255, 255);
        private static readonly System.Windows.Media.SolidColorBrush ChipOff      = Frozen( 58, 124, 138, 166); // off-state pill track
        private static readonly System.Windows.Media.SolidColorBrush ChipOn        = Frozen(255,  10, 132, 255); // active pill: iOS accent blue
        private static readonly System.Windows.Media.SolidColorBrush ChipBusy      = Frozen(255, 255, 159,  10); // mid-transition knob: warm amber
        private static readonly System.Windows.Media.SolidColorBrush ChipSaver    = Frozen(255,  48, 209,  88);

        /// <summary>
        /// The weekday labels run Sunday first, which matches the numbering of System.DayOfWeek,
        /// where Sunday is 0.
        /// </summary>
        static readonly string[] WeekNames = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

        /// <summary>
        /// Holds every element of one playlist card. The required members must be set in the object
        /// initializer, while the index, accent colour, hover flag and cover stay optional.
        /// AppliedCover is nullable, so a card can exist without a cover.
        /// </summary>
        private sealed class PlaylistCardSlot
        {
            public int GlobalIndex;
            public required PlaylistTrackItem Item;
            public required Border RootBox;
            public required StackPanel HeaderStack;
            public required TranslateTransform HeaderShift;
            public required TextBlock TitleText;
            public required TextBlock ArtistText;
            public required Border AuraLayer;
            public required ScaleTransform AuraScale;
            public required Border CoverFrame;
            public required ScaleTransform CoverScale;
            public required TranslateTransform CoverShift;
            public required Border CoverRim;
            public required Border CoverSheen;
            public required Rectangle GlintBeam;
            public required TranslateTransform GlintShift;
            public required Image CoverImage;
            public required TextBlock FallbackGlyph;
            public required Border PlayingBadge;
            public System.Windows.Media.Color AccentColor;
            public bool IsHovered;
            public System.Windows.Media.Imaging.BitmapSource? AppliedCover;
        }
        /// <summary>
        /// Quick-tile references start as null! and must be assigned right after the tile is built,
        /// before any state update reads them.
        /// </summary>
        private sealed class QuickTile
        {
            public Button Root = null!;
            public Border Chip = null!;
            public TextBlock Glyph = null!;
            public TextBlock State = null!;
            public bool Highlighted;
        }
        /// <summary>
        /// Returned by BuildVerticalPillSlider. UpdateVisual points to that method's local
        /// UpdateFillVisual, so it acts on this slider's own fill and icon.
        /// </summary>
        private sealed class VerticalPillSlider
        {
            public Border Root = null!;
            public Border Fill = null!;
            public TextBlock Icon = null!;
            public TextBlock ValueText = null!;
            public Slider BackingSlider = null!;  // Hidden, for value state
            public double PillHeight;
            public Action<double, bool> UpdateVisual = null!;
        }

        /// <summary>
        /// Element references for one per-app volume row, together with the audio group that row
        /// controls.
        /// </summary>
        private sealed class AppRowRefs
        {
            public Grid Root = null!;
            public TextBlock Name = null!;
            public GlassHSlider Slider = null!;
            public TextBlock Percent = null!;
            public TextBlock MuteGlyph = null!;
            public AppAudioGroup Group = null!;
        }
    }
    // UI 线程
    public partial class TopBarWindow
    {
        /// <summary>
        /// Build the vertical pill slider with icon layer architecture.
        /// Three layers: Root(Background) → Fill(height-driven accent) → Icon+ValueText(Grid composite).
        /// Vertical drag uses direct CaptureMouse + MouseMove handling.
        /// </summary>
        /// <param name="absoluteY">Root 在父 Canvas 中的绝对 Canvas.Top（视口 Y 坐标）。</param>
        private VerticalPillSlider BuildVerticalPillSlider(
            string glyph,
            Brush accentBrush,
            double min, double max, double initial,
            Action<double> onValueChanged,
            Action? onQuickToggle = null,
            Action? onDragCompleted = null,
            Dictionary<string, string>? iconColorsByName = null,
            double absoluteY = 0)
        {
            // A corner radius of 22 is half the 44 px width, which gives the pill fully rounded
            // ends. ClipToBounds keeps the fill inside that outline.
            const double W = 44, H = 150;
            var root = new Border
            {
                Width = W, Height = H,
                Background = TileIdle,
                BorderBrush = TileEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(22),
                ClipToBounds = true
            };
            // Top-left anchor + absolute Canvas.Top.
            Canvas.SetLeft(root, 0);
            // The pill is placed at x 0 and at the caller's absoluteY on its parent Canvas.
            Canvas.SetTop(root, absoluteY);

            // Background Grid is the single layout host that segregates the 3 sub-layers.
            var background = new Grid
            {
                Margin = new Thickness(0),
            };
            // A single Grid hosts every layer. Children added later draw on top of earlier ones,
            // so the order of the Add calls below sets the stacking.
            root.Child = background;

            // Layer 1 (Bottom): Full pill fill.
            var fill = new Border
            {
                Background = accentBrush,
                Width = W,
                CornerRadius = new CornerRadius(22),
                Height = Math.Max(2, (initial / (max - min)) * H),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // The initial height is initial/(max-min) of the pill, with a 2 px floor so a zero
            // value still shows a sliver. For a 0..100 range and initial 40, this gives 0.4 × 150
            // = 60 px. Every later change goes through UpdateFillVisual instead.
            background.Children.Add(fill);

            // Icon tint for the muted / normal states.
            var mutedIconBrush = CreateFrozen(128, 255, 255, 255);
            // The muted brush is built on each call, while the active tint is the shared system
            // white.
            var activeIconBrush = Brushes.White;

            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = MdlFont,
                FontSize = 15,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };

            // The label shows the rounded initial value until the first ValueChanged replaces it.
            var valueText = new TextBlock
            {
                Text = Math.Round(initial).ToString(),
                FontSize = 11,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 6),
                Opacity = 0.85,
                IsHitTestVisible = false,
            };

            // The hidden Slider stores the value. As a RangeBase it keeps Value within Minimum and
            // Maximum and raises ValueChanged. Because it is not hit-testable, it never takes
            // input itself.
            var backingSlider = new Slider
            {
                Minimum = min, Maximum = max, Value = initial,
                Orientation = Orientation.Vertical,
                Visibility = Visibility.Hidden,
                IsHitTestVisible = false,
            };

            // Order: the hidden slider, then the icon and label above the fill, so the text stays
            // readable over any fill height.
            background.Children.Add(backingSlider);

            background.Children.Add(icon);
            background.Children.Add(valueText);

            // The closures below all read this local. The same number is exposed as PillHeight.
            double pillHeight = H;

            void UpdateFillVisual(double val, bool isMuted = false)
            {
                // Values are read on a 0..100 scale, and NaN or infinity counts as 0. A value of
                // 75 gives 0.75 × 150 = 112.5 px. The icon goes white unless isMuted is passed, so
                // every ValueChanged redraw clears a muted tint.
                double ratio = double.IsFinite(val) ? System.Math.Clamp(val, 0, 100) : 0;
                fill.Height = (ratio / 100.0) * pillHeight;
                if (isMuted) icon.Foreground = mutedIconBrush;
                else icon.Foreground = activeIconBrush;
            }

            void HandleVerticalDrag(Point pt)
            {
                // Disabling BackingSlider turns off both dragging and the wheel, since both check
                // this flag.
                if (!backingSlider.IsEnabled) return;
                // Y grows downward, so the ratio is inverted: a press at y 30 gives 1 − 30/150 =
                // 0.8, which is value 80. Clamping holds the value at 0..1 when a captured drag
                // leaves the pill.
                var ratio = System.Math.Clamp(1.0 - (pt.Y / pillHeight), 0.0, 1.0);
                // Rounding keeps the value whole, so small moves within one step raise no
                // ValueChanged and no callback.
                backingSlider.Value = System.Math.Round(ratio * 100);
            }

            // Drag, wheel and any outside write to BackingSlider.Value all pass through here.
            // Redrawing, relabelling and notifying therefore stay in step.
            backingSlider.ValueChanged += (_, e) =>
            {
                UpdateFillVisual(e.NewValue);
                valueText.Text = Math.Round(e.NewValue).ToString();
                onValueChanged(e.NewValue);
            };

            root.MouseLeftButtonDown += (_, e) =>
            {
                // On a double-click, the first press of the pair has already set a value and
                // captured the mouse, and its release has already ended that capture. The second
                // press only toggles and captures nothing.
                if (e.ClickCount == 2 && onQuickToggle != null)
                {
                    onQuickToggle();
                    e.Handled = true;
                    return;
                }
                root.Focus();
                // Capture keeps MouseMove and MouseLeftButtonUp arriving even when the pointer
                // leaves the pill during a drag.
                root.CaptureMouse();
                HandleVerticalDrag(e.GetPosition(root));
                e.Handled = true;
            };
            root.MouseMove += (_, e) =>
            {
                // Moves count only while this pill holds capture and the left button is still
                // down.
                if (root.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
                    HandleVerticalDrag(e.GetPosition(root));
            };
            root.MouseLeftButtonUp += (_, e) =>
            {
                // onDragCompleted runs only for a press that captured the mouse, so the release
                // after a double-click toggle reports nothing.
                if (root.IsMouseCaptured)
                {
                    root.ReleaseMouseCapture();
                    onDragCompleted?.Invoke();
                    e.Handled = true;
                }
            };
            // A right-click always toggles when a callback is given, and the event is marked
            // handled either way.
            root.MouseRightButtonDown += (_, e) => { onQuickToggle?.Invoke(); e.Handled = true; };
            root.MouseWheel += (_, e) =>
            {
                if (!backingSlider.IsEnabled) return;
                // Each wheel event moves the value by exactly 5, whatever the size of Delta. The
                // result is rounded and clamped, so 98 + 5 becomes 100.
                var delta = e.Delta > 0 ? 5 : -5;
                backingSlider.Value = System.Math.Clamp(System.Math.Round(backingSlider.Value + delta), 0, 100);
                // Each wheel step counts as a finished edit, so onDragCompleted runs once for
                // every notch.
                onDragCompleted?.Invoke();
                e.Handled = true;
            };
            // Enter and Space toggle only when onQuickToggle was supplied. Other keys pass through
            // unhandled.
            root.KeyDown += (_, e) => { if ((e.Key is Key.Enter or Key.Space) && onQuickToggle != null) { onQuickToggle(); e.Handled = true; } };

            // Callers can use UpdateVisual to redraw, for example to show a muted icon, without
            // touching Value. That way no ValueChanged fires and onValueChanged is not called.
            return new VerticalPillSlider
            {
                Root = root,
                Fill = fill,
                Icon = icon,
                ValueText = valueText,
                BackingSlider = backingSlider,
                PillHeight = pillHeight,
                UpdateVisual = UpdateFillVisual,
            };
        }
    }
}
