/*
 * Builds the overlay's visual tree in one of two layouts, a compact capsule bar or a larger
 * turntable panel with five lyric lines, and pushes service state into it. BuildUI is the entry
 * point: it resets the disc and needle state, runs one layout builder that stores its controls in
 * the _c or _t fields, then wraps the result in the background layer, attaches the context menu
 * and applies the theme. Both layouts share the turntable module, the progress bar and the button
 * factories, so a change to those helpers affects both. Refresh later reads the service and writes
 * text, progress and icons into the field set matching _currentStyle, then updates the disc label,
 * spin and needle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;

namespace SydaFen.Views;

public sealed partial class LyricsOverlayWindow
{
    /// <summary>
    /// Icon outlines parsed once and shared by every button that shows them; each Path using them
    /// has Stretch.Uniform, so these coordinates fix only the shape, never the on-screen size.
    /// </summary>
    private static readonly Geometry PrevGeo = Geometry.Parse("M 5,5 L 5,15 M 5,10 L 15,4 L 15,16 Z");
    private static readonly Geometry PlayGeo = Geometry.Parse("M 7,4 L 17,10 L 7,16 Z");
    private static readonly Geometry PauseGeo = Geometry.Parse("M 7,4 L 7,16 M 13,4 L 13,16");
    private static readonly Geometry NextGeo = Geometry.Parse("M 15,5 L 15,15 M 15,10 L 5,4 L 5,16 Z");
    private static readonly Geometry ShuffleGeo = Geometry.Parse("M 3,6 H 6.5 L 13.5,14 H 17 M 14.5,11.8 L 17,14 L 14.5,16.2 M 3,14 H 6.5 L 9,11.2 M 11,8.8 L 13.5,6 H 17 M 14.5,3.8 L 17,6 L 14.5,8.2");
    private static readonly Geometry RepeatListGeo = Geometry.Parse("M 14.5,3.5 L 17,6 L 14.5,8.5 M 17,6 H 6.5 A 3.5,3.5 0 0,0 3,9.5 V 10.5 M 5.5,16.5 L 3,14 L 5.5,11.5 M 3,14 H 13.5 A 3.5,3.5 0 0,0 17,10.5 V 9.5");
    private static readonly Geometry RepeatOneGeo = Geometry.Parse("M 14.5,3.5 L 17,6 L 14.5,8.5 M 17,6 H 6.5 A 3.5,3.5 0 0,0 3,9.5 V 10.5 M 5.5,16.5 L 3,14 L 5.5,11.5 M 3,14 H 13.5 A 3.5,3.5 0 0,0 17,10.5 V 9.5 M 9.5,8.5 L 10.7,7.5 V 12.8");
    private static readonly Geometry LockOpenGeo = Geometry.Parse("M 6,9 V 5 A 4,4 0 0,1 14,5 M 4,9 H 16 V 17 H 4 Z");
    private static readonly Geometry LockClosedGeo = Geometry.Parse("M 6,9 V 5 A 4,4 0 0,1 14,5 V 9 M 4,9 H 16 V 17 H 4 Z");

    /// <summary>
    /// Rebuilds the whole window for a style; the constructor and ApplyStyle call it. The order
    /// matters: the old exchange and spin are stopped while _activeRotation and the disc fields
    /// still point at the old visuals, and the layout builder must run before
    /// InstallBackgroundLayer, which takes _surface apart, and before ApplyTheme, which paints its
    /// background through ApplyOpacity.
    /// </summary>
    private void BuildUI(int stylePreset)
    {
        StopDiscExchange();
        SetSpin(false);
        // Forgetting the track, cover and needle state makes the next Refresh treat everything as
        // new: RefreshDisc paints the new label directly, because a null previous identity never
        // qualifies for the exchange animation, and UpdatePlaybackVisuals animates the new tonearm
        // because null differs from both true and false.
        _trackIdentity = null;
        _discCoverArt = null;
        _discPlaceholder = null;
        _needleEngaged = null;
        // Only preset 1 builds the turntable; 0 and any other value fall back to the capsule,
        // which matches the 0..1 clamp applied by the callers.
        if (stylePreset == 1)
        {
            BuildStyle2Turntable();
        }
        else
        {
            BuildStyle1Capsule();
        }
        // Must follow the builder: it needs _surface with its Child set, and it binds theme
        // resources on controls the builder has just created.
        InstallBackgroundLayer();
        // The menu is recreated so its check marks start from the current style and lock state.
        AttachContextMenu();
        ApplyTheme();
    }

    /// <summary>
    /// Maps a loop mode to icon, tooltip and whether the button is drawn in the accent colour.
    /// Shuffle and RepeatOne are highlighted; RepeatList and any other value fall to the default
    /// arm and show the list-loop icon without highlight.
    /// </summary>
    private static (Geometry Icon, string Tip, bool Highlight) ResolvePlayModeVisual(PlaybackLoopMode mode)
        => mode switch
        {
            PlaybackLoopMode.Shuffle => (ShuffleGeo, "随机播放（点击切换单曲循环）", true),
            PlaybackLoopMode.RepeatOne => (RepeatOneGeo, "单曲循环（点击切换列表循环）", true),
            _ => (RepeatListGeo, "列表循环（点击切换随机播放）", false),
        };

    /// <summary>
    /// Builds the disc, its halo and the tonearm inside a fixed-size grid and returns the two
    /// rotations the animation code drives. Every size is a fraction of discDiameter, with Math.Max
    /// floors that keep the small 46-unit disc legible, and positions are absolute margins or
    /// Canvas offsets from the container's top-left. pivotY is the height of the tonearm pivot, and
    /// the disc centre sits 0.768 diameters below it. As a side effect this disc becomes the one
    /// the spin and exchange code act on.
    /// </summary>
    private FrameworkElement BuildTurntableModule(double discDiameter, double containerWidth, double containerHeight, double pivotY, out RotateTransform discRotate, out RotateTransform tonearmRotate)
    {
        var module = new Grid { Width = containerWidth, Height = containerHeight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // Disc and pivot share this horizontal centre. Capsule example: diameter 46, width 56 and
        // pivotY 7.5 give cx 28 and lpy 7.5 + 35.328 = 42.828, so the disc spans about y 19.8 to
        // 65.8 of the 70-high container.
        double cx = containerWidth / 2;
        double lpy = pivotY + 0.768 * discDiameter;

        // Halo ring 9.4% wider than the disc, centred on the same point; at 46 its diameter rounds
        // to 50.3, so it shows about 2.15 units beyond the disc on each side.
        var shadow = new Ellipse { Width = Math.Round(discDiameter * 1.094,1), Height = Math.Round(discDiameter * 1.094,1) };
        shadow.Fill = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
        shadow.Stroke = new SolidColorBrush(Color.FromArgb(0x2C, 0xFF, 0xFF, 0xFF));
        shadow.StrokeThickness = 1;
        shadow.HorizontalAlignment = HorizontalAlignment.Left;
        shadow.VerticalAlignment = VerticalAlignment.Top;
        shadow.Margin = new Thickness(cx - Math.Round(discDiameter * 1.094,1) / 2, lpy - Math.Round(discDiameter * 1.094,1) / 2, 0, 0);
        shadow.IsHitTestVisible = false;
        module.Children.Add(shadow);

        // Left/Top alignment plus this margin puts the disc's top-left corner where its centre
        // lands on (cx, lpy), the same point as the halo.
        var disc = new Grid { Width = discDiameter, Height = discDiameter, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(cx - discDiameter / 2, lpy - discDiameter / 2, 0, 0) };
        // Rotates about the disc's own centre; SetSpin animates this transform once ConfigureDisc
        // has made it _activeRotation.
        discRotate = new RotateTransform(0, discDiameter / 2, discDiameter / 2);
        // Called before the disc has children; it installs only transforms, the click handler and
        // the active-disc fields, none of which depend on the content.
        ConfigureDisc(disc, discRotate);

        // Near-black radial gradient for the record body, frozen because it is never changed after
        // construction.
        var bodyBrush = new RadialGradientBrush 
        { 
            GradientOrigin = new Point(0.45, 0.42), 
            Center = new Point(0.5, 0.5), 
            RadiusX = 0.55, 
            RadiusY = 0.55 
        };
        bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(18, 20, 25), 0.68));
        bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(9, 10, 13), 0.9));
        bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(15, 17, 22), 1.0));
        bodyBrush.Freeze();

        // Body ellipse filling the disc; its outline scales at 0.8% of the diameter with a 0.8
        // floor.
        disc.Children.Add(new Ellipse { Width = discDiameter, Height = discDiameter, Fill = bodyBrush, Stroke = new SolidColorBrush(Color.FromRgb(4, 5, 7)), StrokeThickness = Math.Max(0.8, discDiameter * 0.008) });

        // Decorative groove rings: five on a disc of 100 units or more, three below that. They are
        // spread evenly from 75% to 95% of the diameter: with 3 grooves the step is 0.20 / 2 =
        // 0.10, giving 0.75, 0.85 and 0.95; with 5 it is 0.05. Math.Max keeps the divisor at least
        // 1.
        int grooves = discDiameter >= 100 ? 5 : 3;
        for (int gi = 0; gi < grooves; gi++)
        {
            double factor = 0.75 + gi * (0.20 / Math.Max(1, grooves - 1));
            double gd = Math.Round(discDiameter * factor, 1);
            disc.Children.Add(new Ellipse { Width = gd, Height = gd, Stroke = new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)), StrokeThickness = 0.65, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
        }

        // Translucent diagonal sheen, at least 10 units wide on very small discs and excluded from
        // hit testing.
        var sheen = new Ellipse { Width = Math.Max(10, discDiameter - 2), Height = Math.Max(10, discDiameter - 2), IsHitTestVisible = false };
        var sheenBrush = new LinearGradientBrush(
        new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(20, 255, 255, 255), 0.45),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.65),
            new GradientStop(Color.FromArgb(14, 255, 255, 255), 0.92),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
        },
        new Point(0.1, 0), new Point(0.9, 1));
        sheen.Fill = sheenBrush;
        disc.Children.Add(sheen);

        // Centre label at 70% of the diameter (32.2 at 46, 103.6 at 148). It starts with the
        // fallback gradient for an empty key and is kept as _discLabel so RefreshDisc and the
        // exchange animation can replace its Fill with a cover image or a hashed gradient.
        var label = new Ellipse { Width = LabelDiameter(discDiameter), Height = LabelDiameter(discDiameter), Fill = MakeFallbackLabelBrush(""), Stroke = new SolidColorBrush(Color.FromArgb(0xDC, 7, 8, 11)), StrokeThickness = Math.Max(1, discDiameter * 0.010), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        static double LabelDiameter(double d) => Math.Round(d * 0.70, 1);
        disc.Children.Add(label);
        _discLabel = label;

        // Note glyph over the label while no cover is shown; the disc code collapses it once a
        // cover brush is applied. Its font size is 19% of the diameter with an 11 floor.
        var placeholder = new TextBlock { Text = "♫", FontSize = Math.Max(11, Math.Round(discDiameter * 0.19)), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromArgb(0xD7, 0xFF, 0xFF, 0xFF)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        disc.Children.Add(placeholder);
        _discPlaceholder = placeholder;

        module.Children.Add(disc);

        // Overlay canvas for the tonearm parts covering the whole module; excluding it from hit
        // testing keeps the arm from blocking clicks on the disc below.
        var armCanvas = new Canvas { Width = containerWidth, Height = containerHeight, IsHitTestVisible = false };
        // Used directly as the ellipse's width and height, so offsetting by half of it centres the
        // ellipse on (cx, pivotY); armHubR and hubR below work the same way.
        double pivotRadius = Math.Max(7.0, 0.105 * discDiameter);
        var pivot = new Ellipse { Width = pivotRadius, Height = pivotRadius, Fill = new SolidColorBrush(Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)) };
        Canvas.SetLeft(pivot, cx - pivotRadius / 2);
        Canvas.SetTop(pivot, pivotY - pivotRadius / 2);
        armCanvas.Children.Add(pivot);

        var arm = new Canvas { Width = containerWidth, Height = containerHeight };
        // The arm rests at 0 degrees while playing and -24 when stopped, turning about the pivot;
        // UpdatePlaybackVisuals later animates between exactly these two angles.
        tonearmRotate = new RotateTransform(_service.IsPlaying ? 0 : -24, cx, pivotY);
        arm.RenderTransform = tonearmRotate;

        // Arm points as offsets from the disc centre (cx, lpy): a cubic Bezier starts at the
        // pivot, uses the bend and tip as control points and ends at the needle, then a straight
        // segment runs to the head. At diameter 148 the head lands 30.8 right of and 54.0 above
        // the disc centre.
        double pivotX = cx, pivotY2 = pivotY, bendX = cx + 0.022 * discDiameter, bendY = lpy - 0.660 * discDiameter;
        double tipX = cx + 0.044 * discDiameter, tipY = lpy - 0.556 * discDiameter;
        double needleX = cx + 0.072 * discDiameter, needleY = lpy - 0.492 * discDiameter;
        double headX = cx + 0.208 * discDiameter, headY = lpy - 0.365 * discDiameter;

        var armGeo = new PathGeometry();
        var figure = new PathFigure { StartPoint = new Point(pivotX, pivotY2), IsClosed = false };
        figure.Segments.Add(new BezierSegment(new Point(bendX, bendY), new Point(tipX, tipY), new Point(needleX, needleY), true));
        figure.Segments.Add(new LineSegment(new Point(headX, headY), true));
        armGeo.Figures.Add(figure);
        armGeo.Freeze();

        // One shadow instance serves both the arm canvas and the hub below; blur and depth scale
        // with the disc so small and large turntables look alike.
        var armShadow = new DropShadowEffect { BlurRadius = Math.Max(4, discDiameter * 0.068), ShadowDepth = Math.Max(1.6, discDiameter * 0.026), Direction = 300, Color = Colors.Black, Opacity = 0.42 };
        arm.Effect = armShadow;

        var linkBrush = new LinearGradientBrush(
        new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(255, 255, 255), 0),
            new GradientStop(Color.FromRgb(230, 236, 244), 0.55),
            new GradientStop(Color.FromRgb(203, 213, 225), 1)
        },
        new Point(0, 0), new Point(1, 0.4));

        arm.Children.Add(new Path { Data = armGeo, Stroke = linkBrush, StrokeThickness = Math.Max(1.3, 0.024 * discDiameter), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Flat });

        // Direction of the needle-to-head segment in degrees; the headshell and cartridge turn by
        // it about their left-middle point so they continue the arm's last straight run.
        double headAng = Math.Atan2(headY - needleY, headX - needleX) * 180.0 / Math.PI;
        double headW = Math.Max(2.2, 0.036 * discDiameter), headH = Math.Max(2.0, 0.032 * discDiameter);
        var headshell = new Border { Width = headW, Height = headH, CornerRadius = new CornerRadius(Math.Max(0.5, headH * 0.15)), Background = new LinearGradientBrush(Color.FromRgb(218, 226, 236), Color.FromRgb(148, 163, 184), new Point(0, 0), new Point(0, 1)), RenderTransformOrigin = new Point(0, 0.5), RenderTransform = new RotateTransform(headAng) };
        Canvas.SetLeft(headshell, headX - 0.5);
        Canvas.SetTop(headshell, headY - headH / 2);
        arm.Children.Add(headshell);

        // Cartridge start: 72% of the headshell width further along the same direction from the
        // head, using cos and sin of headAng converted back to radians.
        double cartW = headW * 0.72, cartCx = headX + cartW * Math.Cos(headAng * Math.PI / 180), cartCy = headY + cartW * Math.Sin(headAng * Math.PI / 180);
        double cartridgeW = Math.Max(3.6, 0.072 * discDiameter), cartridgeH = Math.Max(2.8, 0.056 * discDiameter);
        var cartridge = new Border { Width = cartridgeW, Height = cartridgeH, CornerRadius = new CornerRadius(Math.Max(0.8, 0.011 * discDiameter)), Background = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(216, 224, 234), new Point(0, 0), new Point(0.2, 1)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x6E, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(0.5), RenderTransformOrigin = new Point(0, 0.5), RenderTransform = new RotateTransform(headAng) };
        Canvas.SetLeft(cartridge, cartCx);
        Canvas.SetTop(cartridge, cartCy - cartridgeH / 2);
        arm.Children.Add(cartridge);

        armCanvas.Children.Add(arm);

        double armHubR = Math.Max(5.2, 0.068 * discDiameter);

        // The hub is added after the arm so it covers the arm's start at the pivot, and it reuses
        // the arm's shadow.
        var hub = new Ellipse { Width = armHubR, Height = armHubR, Fill = new RadialGradientBrush(new GradientStopCollection { new GradientStop(Color.FromRgb(255, 255, 255), 0), new GradientStop(Color.FromRgb(226, 232, 240), 0.72), new GradientStop(Color.FromRgb(185, 196, 210), 1) }){GradientOrigin = new Point(0.35, 0.35), Center = new Point(0.5, 0.5), RadiusX = 0.65, RadiusY = 0.65 }, Stroke = new SolidColorBrush(Color.FromArgb(0x41, 15, 23, 42)), StrokeThickness = Math.Max(0.4, discDiameter * 0.0035), Effect = armShadow };
        Canvas.SetLeft(hub, cx - armHubR / 2);
        Canvas.SetTop(hub, pivotY - armHubR / 2);
        armCanvas.Children.Add(hub);

        double hubR = Math.Max(1.8, 0.024 * discDiameter);
        var hubDot = new Ellipse { Width = hubR, Height = hubR, Fill = new RadialGradientBrush(Color.FromRgb(100, 116, 139), Color.FromRgb(51, 65, 85)) };
        Canvas.SetLeft(hubDot, cx - hubR / 2);
        Canvas.SetTop(hubDot, pivotY - hubR / 2);
        armCanvas.Children.Add(hubDot);

        // Added after the disc, so the arm renders above it in the module grid.
        module.Children.Add(armCanvas);
        return module;
    }

    /// <summary>
    /// Builds the loop-mode button from the service's current mode. CreateButtonFromPath rebinds
    /// the icon stroke to the theme foreground, so the stroke set here is replaced and the accent
    /// highlight first appears when Refresh calls UpdatePlayModeControl. The click starts
    /// CyclePlayModeAsync and discards the returned task.
    /// </summary>
    private Button CreatePlayModeButton(out Path iconPath, double size = 26)
    {
        var visual = ResolvePlayModeVisual(_service.PlayMode);
        var icon = new Path
        {
            Data = visual.Icon,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconPath = icon;
        return CreateButtonFromPath(iconPath, visual.Tip,
            () => _ = _service.CyclePlayModeAsync(), size, size);
    }

    /// <summary>
    /// Applied on every Refresh. A highlighted mode gets a new brush holding the accent colour as
    /// it is at that moment, so an accent change shows on the next Refresh; the plain mode returns
    /// to the themed resource reference and dims the button to 85%.
    /// </summary>
    private void UpdatePlayModeControl(Button btn, Path icon, PlaybackLoopMode mode)
    {
        var visual = ResolvePlayModeVisual(mode);
        icon.Data = visual.Icon;
        btn.ToolTip = visual.Tip;
        if (visual.Highlight)
        {
            icon.Stroke = new SolidColorBrush(ThemeService.Accent);
            btn.Opacity = 1;
        }
        else
        {
            icon.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
            btn.Opacity = 0.85;
        }
    }

    /// <summary>
    /// One lyric line: a single left-aligned line trimmed with an ellipsis, in fixed white, with
    /// the size, weight, opacity and optional effect that mark its distance from the current line.
    /// </summary>
    private static TextBlock CreateLyricLineTextBlock(double fontSize, FontWeight fontWeight, double opacity, Effect? effect)
    {
        var tb = new TextBlock
        {
            FontSize = fontSize,
            FontWeight = fontWeight,
            Opacity = opacity,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Effect = effect
        };
        // Grayscale rendering avoids ClearType colour fringes over the
        // translucent glass background.
        TextOptions.SetTextRenderingMode(tb, TextRenderingMode.Grayscale);
        TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Ideal);
        return tb;
    }

    /// <summary>
    /// Builds a seekable bar. The track stretches across the container, the fill grows from the
    /// left to the width Refresh gives it, and the 7-unit thumb's -3.5 left margin centres it on x
    /// = 0, so Refresh places it at the fill's end by subtracting the same 3.5.
    /// </summary>
    private Grid CreateProgressBar(double containerHeight, out Border track, out Border fill, out Ellipse thumb)
    {
        // The container is taller than the 2.2-unit rail, which enlarges the click target without
        // thickening the line.
        var container = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Height = containerHeight, Cursor = Cursors.Hand };
        track = new Border { Height = 2.2, CornerRadius = new CornerRadius(1.1), Background = new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        container.Children.Add(track);

        // Width 0 until the first Refresh sets it from the played fraction.
        fill = new Border { Height = 2.2, CornerRadius = new CornerRadius(1.1), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Width = 0 };
        container.Children.Add(fill);

        thumb = new Ellipse { Width = 7, Height = 7, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(-3.5, 0, 0, 0), Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Color = Colors.Black, Opacity = 0.35 } };
        container.Children.Add(thumb);

        // OnProgressSeek marks the press handled, so the window-level drag handler never sees
        // clicks on the bar.
        container.MouseLeftButtonDown += OnProgressSeek;
        return container;
    }

    /// <summary>
    /// Capsule layout in a 680x90 window: drag handle and small turntable, a lyric stack with
    /// current line, next line and a progress row, then the transport buttons. Its controls go into
    /// the _c fields, which Refresh fills while _currentStyle is 0.
    /// </summary>
    private void BuildStyle1Capsule()
    {
        // Fixed hierarchy: 19/11.5px lyric lines, 10.5px time at 85%;
        // play button 30px.
        Width = 680;
        // Design dimensions: InstallBackgroundLayer copies them into _visualRoot, and
        // ResizeVisuals then rescales the window from them.
        Height = 90;

        // Auto-sized art column, star-sized lyrics taking the remaining width, auto-sized buttons.
        var rootGrid = new Grid();
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // [1] Disc module
        var artStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var handle = new TextBlock { Text = "⋮⋮", FontSize = 14, Opacity = 0.55, Cursor = Cursors.SizeAll, ToolTip = "按住拖动歌词浮窗", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        handle.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
        // Dragging from the handle is refused while locked; marking the press handled keeps the
        // window-level handler from calling DragMove a second time.
        handle.MouseLeftButtonDown += (_, e) => { if (!_locked && e.ButtonState == MouseButtonState.Pressed) { DragMove(); e.Handled = true; } };
        artStack.Children.Add(handle);

        // 46-unit disc in a 56x70 module with the pivot 7.5 from the top; the rotations land in
        // the _c fields, which UpdatePlaybackVisuals uses whenever _currentStyle is not 1.
        var module = BuildTurntableModule(46, 56, 70, 7.5, out _cVinylRotate, out _cTonearmRotate);
        artStack.Children.Add(module);
        Grid.SetColumn(artStack, 0);
        rootGrid.Children.Add(artStack);

        // [2] Stack of lines
        var lyricsStack = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // StableGlassInk is switched off for the lyric lines here, as it is for the turntable's
        // lyric panel.
        StableGlassInk.SetEnabled(lyricsStack, false);

        lyricsStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lyricsStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lyricsStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The current line is bold at full opacity; the next line below it is smaller and 56%
        // opaque.
        _cCurrent = CreateLyricLineTextBlock(19, FontWeights.Bold, 1.0, null);
        Grid.SetRow(_cCurrent, 0);
        lyricsStack.Children.Add(_cCurrent);

        _cNext = CreateLyricLineTextBlock(11.5, FontWeights.Normal, 0.56, null);
        _cNext.Margin = new Thickness(0, 2, 0, 4);
        Grid.SetRow(_cNext, 1);
        lyricsStack.Children.Add(_cNext);

        // [2c] Progress + time: time reads as a label beside the seekable rail.
        var progressGrid = new Grid { Margin = new Thickness(0, 1, 0, 0) };
        progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 14-unit hit area around the rail; Refresh reads this track's ActualWidth for the fill,
        // using 260 before the first layout.
        var progressContainer = CreateProgressBar(14, out _cProgressTrack, out _cProgressFill, out _cProgressThumb);
        Grid.SetColumn(progressContainer, 0);
        progressGrid.Children.Add(progressContainer);

        _cTimeText = new TextBlock { FontSize = 10.5, Opacity = 0.85, Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // Tabular digits give every digit the same advance width, so the label does not shift as
        // the seconds change.
        Typography.SetNumeralAlignment(_cTimeText, FontNumeralAlignment.Tabular);
        Grid.SetColumn(_cTimeText, 1);
        progressGrid.Children.Add(_cTimeText);

        Grid.SetRow(progressGrid, 2);
        lyricsStack.Children.Add(progressGrid);

        Grid.SetColumn(lyricsStack, 1);
        rootGrid.Children.Add(lyricsStack);

        // [3] Control Buttons
        var controlStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        // Default 26-unit size; the icon is kept so Refresh can swap its geometry and colour.
        _cModeBtn = CreatePlayModeButton(out _cModeIcon);

        // Transport commands are sent to the service as strings, and the returned tasks are
        // discarded.
        var prevBtn = CreateOutlineButton(PrevGeo, "上一首", () => _ = _service.ControlAsync("previous"), width: 26, height: 26);

        // The play icon is shifted right to visually center its triangle.
        _cPlayIcon = CreatePlayPausePath();
        // The command is chosen from IsPlaying at the moment of the click, not when the button is
        // built.
        var playBtn = CreateHighlightPlayButton(_cPlayIcon, "播放 / 暂停",
            () => _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play"),
            size: 30);
        playBtn.Margin = new Thickness(6, 0, 6, 0);

        var nextBtn = CreateOutlineButton(NextGeo, "下一首", () => _ = _service.ControlAsync("next"), width: 26, height: 26);

        var separator = new System.Windows.Shapes.Rectangle { Width = 1, Height = 16, Fill = new SolidColorBrush(Color.FromArgb(0x41, 0xFF, 0xFF, 0xFF)), Margin = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };

        // The icon starts amber when locked; CreateButtonFromPath then rebinds its stroke to the
        // theme, and InstallBackgroundLayer later calls ApplyLockColor to restore the locked
        // colour.
        _cLockIcon = new Path { Data = _locked ? LockClosedGeo : LockOpenGeo, Width = 13, Height = 13, Stretch = Stretch.Uniform, Stroke = _locked ? new SolidColorBrush(Color.FromRgb(245, 158, 11)) : new SolidColorBrush(Color.FromRgb(226, 232, 240)), StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Fill = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Toggles through SetLocked, which also persists the setting.
        var lockBtn = CreateButtonFromPath(_cLockIcon, "锁定位置（右键解锁）", () => SetLocked(!_locked), width: 25, height: 25);

        // Row order: mode, previous, play, next, separator, lock.
        controlStack.Children.Add(_cModeBtn);
        controlStack.Children.Add(prevBtn);
        controlStack.Children.Add(playBtn);
        controlStack.Children.Add(nextBtn);
        controlStack.Children.Add(separator);
        controlStack.Children.Add(lockBtn);

        Grid.SetColumn(controlStack, 2);
        rootGrid.Children.Add(controlStack);

        // The surface is named so EnsureSurfaceRegistered can register it under that name;
        // ApplyOpacity replaces its transparent background, and InstallBackgroundLayer moves its
        // Child into a separate layer.
        _surface = new Border
        {
            Name = "Glass",
            CornerRadius = new CornerRadius(22),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 8, 16, 8),
            Child = rootGrid
        };
        // Temporary: InstallBackgroundLayer clears Content and rebuilds it around this surface.
        Content = _surface;
    }

    /// <summary>
    /// Starts as the play glyph; its left margin must equal the one UpdatePlayPauseIcon restores
    /// for play, or the icon would jump when toggled.
    /// </summary>
    private static Path CreatePlayPausePath()
    {
        var p = new Path
        {
            Data = PlayGeo,
            Width = 13,
            Height = 13,
            Margin = new Thickness(1.5, 0, 0, 0),
            Stretch = Stretch.Uniform,
            Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            StrokeThickness = 1.7,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return p;
    }

    /// <summary>
    /// Swaps glyph and margin together on every Refresh; the pause glyph gets no offset.
    /// </summary>
    private static void UpdatePlayPauseIcon(Path p, bool isPlaying)
    {
        p.Data = isPlaying ? PauseGeo : PlayGeo;
        p.Margin = isPlaying ? new Thickness(0) : new Thickness(1.5, 0, 0, 0);
    }

    // Highlight circle: translucent white fill with a thin white outline.
    private Button CreateHighlightPlayButton(Path iconPath, string tooltip, Action onClick, double size)
    {
        // Starts from CreateButtonFromPath for size, tooltip, click handler and themed stroke,
        // then replaces the template with a round border (corner radius size / 2); the hover
        // trigger reaches that border through its factory name btnBorder.
        var btn = CreateButtonFromPath(iconPath, tooltip, onClick, size, size);
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "btnBorder");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0x58, 0xFF, 0xFF, 0xFF)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        template.VisualTree = border;
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF)), "btnBorder"));
        template.Triggers.Add(trigger);
        btn.Template = template;
        return btn;
    }

    /// <summary>
    /// Turntable layout in a 760x350 window: a 282-wide left column with the large disc, title,
    /// artist, progress, times and transport buttons, a thin divider, then a five-line lyric panel.
    /// Its controls fill the _t fields Refresh uses while _currentStyle is 1; there is no lock
    /// button in this layout.
    /// </summary>
    private void BuildStyle2Turntable()
    {
        // Secondary text is 78% opacity.
        Width = 760;
        Height = 350;

        var rootGrid = new Grid();
        // Not placed in this layout, but SetLocked and InstallBackgroundLayer update both styles'
        // lock icons, so it must exist to receive geometry and colour.
        _tLockIcon = new Path { Data = _locked ? LockClosedGeo : LockOpenGeo, Width = 13, Height = 13, Stretch = Stretch.Uniform };

        var contentGrid = new Grid();
        // Fixed 282-unit left column, auto-sized divider, lyrics in the remaining width.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(282) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // [1] Turntable & Track Info
        var leftGrid = new Grid { Margin = new Thickness(0, 0, 12, 0) };
        // The disc row takes the spare height; track info, progress and buttons size to their
        // content beneath it.
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The drag handle sits at the top-left of the same cell as the turntable module, over it.
        var dragArea = new Grid { VerticalAlignment = VerticalAlignment.Center };
        var dragHandle = new TextBlock { Text = "⋮⋮", FontSize = 14, Opacity = 0.55, Cursor = Cursors.SizeAll, ToolTip = "按住拖动小组件", HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-2, 0, 0, 0) };
        dragHandle.SetResourceReference(TextBlock.ForegroundProperty, "Lyrics.Secondary");
        dragHandle.MouseLeftButtonDown += (_, e) => { if (!_locked && e.ButtonState == MouseButtonState.Pressed) { DragMove(); e.Handled = true; } };
        dragArea.Children.Add(dragHandle);

        // 148-unit disc in a 178x210 module with the pivot 13 from the top, which puts the disc
        // centre at 13 + 113.664 = 126.664.
        var module = BuildTurntableModule(148, 178, 210, 13, out _tVinylRotate, out _tTonearmRotate);
        dragArea.Children.Add(module);
        Grid.SetRow(dragArea, 0);
        leftGrid.Children.Add(dragArea);

        var trackInfoStack = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(6, 2, 6, 4) };
        // Title and artist are centred and trimmed; InstallBackgroundLayer later binds their
        // foregrounds to the theme resources.
        _tTrackTitle = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        _tTrackArtist = new TextBlock { FontSize = 11.5, Opacity = 0.78, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 1, 0, 0) };
        trackInfoStack.Children.Add(_tTrackTitle);
        trackInfoStack.Children.Add(_tTrackArtist);
        Grid.SetRow(trackInfoStack, 1);
        leftGrid.Children.Add(trackInfoStack);

        var progressWithTime = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(8, 0, 8, 2) };
        // 12-unit hit area; Refresh uses 220 as this bar's width before the first layout.
        var progressContainer = CreateProgressBar(12, out _tProgressTrack, out _tProgressFill, out _tProgressThumb);
        progressWithTime.Children.Add(progressContainer);

        // Start and end times share one cell and are pinned to opposite edges by their alignments.
        var timeRow = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        _tTimeStartText = new TextBlock { FontSize = 10.5, Opacity = 0.78, HorizontalAlignment = HorizontalAlignment.Left };
        Typography.SetNumeralAlignment(_tTimeStartText, FontNumeralAlignment.Tabular);
        _tTimeText = new TextBlock { FontSize = 10.5, Opacity = 0.78, HorizontalAlignment = HorizontalAlignment.Right };
        Typography.SetNumeralAlignment(_tTimeText, FontNumeralAlignment.Tabular);
        timeRow.Children.Add(_tTimeStartText);
        timeRow.Children.Add(_tTimeText);
        progressWithTime.Children.Add(timeRow);
        Grid.SetRow(progressWithTime, 2);
        leftGrid.Children.Add(progressWithTime);

        // [1c] Bottom Buttons: three flex columns put play at the center.
        var turntableControls = new Grid
        {
            Name = "Style2TransportRow",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        turntableControls.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        turntableControls.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        turntableControls.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The left group aligns right and Next aligns left, so both sides hug the play button
        // whatever width their columns receive.
        var controlStackLeft = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // A larger 28-unit mode button; its right margin separates it from Previous.
        _tModeBtn = CreatePlayModeButton(out _tModeIcon, size: 28);
        _tModeBtn.Margin = new Thickness(0, 0, 10, 0);
        var prevBtn = CreateOutlineButton(PrevGeo, "上一首", () => _ = _service.ControlAsync("previous"), width: 28, height: 28);
        prevBtn.Margin = new Thickness(0);
        controlStackLeft.Children.Add(_tModeBtn);
        controlStackLeft.Children.Add(prevBtn);
        Grid.SetColumn(controlStackLeft, 0);
        turntableControls.Children.Add(controlStackLeft);

        _tPlayIcon = CreatePlayPausePath();
        var playBtn = CreateHighlightPlayButton(_tPlayIcon, "播放 / 暂停",
            () => _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play"),
            34);
        playBtn.Name = "Style2PlayButton";
        playBtn.HorizontalAlignment = HorizontalAlignment.Center;
        playBtn.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(playBtn, 1);
        turntableControls.Children.Add(playBtn);

        var nextBtn = CreateOutlineButton(NextGeo, "下一首", () => _ = _service.ControlAsync("next"), width: 28, height: 28);
        nextBtn.HorizontalAlignment = HorizontalAlignment.Left;
        nextBtn.Margin = new Thickness(0);
        Grid.SetColumn(nextBtn, 2);
        turntableControls.Children.Add(nextBtn);

        Grid.SetRow(turntableControls, 3);
        leftGrid.Children.Add(turntableControls);

        Grid.SetColumn(leftGrid, 0);
        contentGrid.Children.Add(leftGrid);

        // Divider
        var contentDivider = new Border { Width = 1, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(2, 20, 6, 20),
            Background = new SolidColorBrush(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)) };
        Grid.SetColumn(contentDivider, 1);
        contentGrid.Children.Add(contentDivider);

        // [2] Lyrics Panel
        var lyricsPanel = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(24, 14, 14, 14) };
        // Fades the top and bottom 16% of the panel down to about 10% alpha, so the outer lines
        // dissolve toward the edges.
        lyricsPanel.OpacityMask = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0x1A, 255, 255, 255), 0),
                new GradientStop(Colors.White, 0.16),
                new GradientStop(Colors.White, 0.84),
                new GradientStop(Color.FromArgb(0x1A, 255, 255, 255), 1)
            },
            new Point(0, 0), new Point(0, 1));
        StableGlassInk.SetEnabled(lyricsPanel, false);

        // Lines two away from the current one are smallest, 32% opaque and blurred, the direct
        // neighbours 62% opaque; the margins give the current line more space than the outer
        // lines.
        _tLineMinus2 = CreateLyricLineTextBlock(12.5, FontWeights.Normal, 0.32, new BlurEffect { Radius = 2 });
        _tLineMinus2.Margin = new Thickness(0, 0, 0, 9);
        lyricsPanel.Children.Add(_tLineMinus2);

        _tLineMinus1 = CreateLyricLineTextBlock(14.5, FontWeights.Normal, 0.62, null);
        _tLineMinus1.Margin = new Thickness(0, 0, 0, 13);
        lyricsPanel.Children.Add(_tLineMinus1);

        // The current line is the largest and only bold line, at full opacity.
        _tCurrent = CreateLyricLineTextBlock(24, FontWeights.Bold, 1.0, null);
        _tCurrent.Margin = new Thickness(0, 0, 0, 13);
        lyricsPanel.Children.Add(_tCurrent);

        _tLinePlus1 = CreateLyricLineTextBlock(14.5, FontWeights.Normal, 0.62, null);
        _tLinePlus1.Margin = new Thickness(0, 0, 0, 9);
        lyricsPanel.Children.Add(_tLinePlus1);

        _tLinePlus2 = CreateLyricLineTextBlock(12.5, FontWeights.Normal, 0.32, new BlurEffect { Radius = 2 });
        lyricsPanel.Children.Add(_tLinePlus2);

        Grid.SetColumn(lyricsPanel, 2);
        contentGrid.Children.Add(lyricsPanel);

        rootGrid.Children.Add(contentGrid);

        // Same named surface as the capsule with slightly more padding, which
        // InstallBackgroundLayer moves onto the foreground layer.
        _surface = new Border
        {
            Name = "Glass",
            CornerRadius = new CornerRadius(22),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 12, 18, 12),
            Child = rootGrid
        };
        Content = _surface;
    }

    /// <summary>
    /// Standard transport button: a 13-unit stroked icon from a shared geometry, with everything
    /// else left to CreateButtonFromPath.
    /// </summary>
    private Button CreateOutlineButton(Geometry geometry, string tooltip, Action onClick, double width = 28, double height = 28)
    {
        var path = new Path
        {
            Data = geometry,
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return CreateButtonFromPath(path, tooltip, onClick, width, height);
    }

    /// <summary>
    /// Common button factory. It binds the icon stroke to the Lyrics.Foreground resource, so
    /// ApplyTheme recolours every button by replacing that resource, and swaps in a minimal
    /// template: a round transparent border with a hover tint. The button is not focusable, so a
    /// click leaves keyboard focus where it was, and Click simply invokes onClick.
    /// </summary>
    private Button CreateButtonFromPath(Path path, string tooltip, Action onClick, double width = 28, double height = 28)
    {
        path.SetResourceReference(Shape.StrokeProperty, "Lyrics.Foreground");
        var btn = new Button
        {
            Width = width,
            Height = height,
            Margin = new Thickness(2, 0, 2, 0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tooltip,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            Content = path
        };

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "btnBorder");
        // The radius comes from width alone; with the square sizes passed by the callers this
        // makes a circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(width / 2));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        template.VisualTree = border;

        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x5A, 0x33, 0x41, 0x55)), "btnBorder"));
        template.Triggers.Add(trigger);

        btn.Template = template;
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Builds a new context menu and assigns it to the window; BuildUI and ApplySize both call it.
    /// Style, settings and hide choices go to App.CurrentApp, while lock, retry and size act on
    /// this window or its service.
    /// </summary>
    private void AttachContextMenu()
    {
        var menu = new ContextMenu();

        // Style checks reflect _currentStyle only when the menu is built; they are not checkable,
        // and they change when BuildUI rebuilds the menu.
        var style1Item = new MenuItem { Header = "风格一：极简胶囊悬浮条 (图一)", IsChecked = _currentStyle == 0 };
        style1Item.Click += (_, _) => App.CurrentApp.SetLyricsStyle(0);

        var style2Item = new MenuItem { Header = "风格二：复古黑胶多行唱机 (图二)", IsChecked = _currentStyle == 1 };
        style2Item.Click += (_, _) => App.CurrentApp.SetLyricsStyle(1);

        var lockItem = new MenuItem { Header = "锁定位置（仍可右键设置）", IsChecked = _locked };
        lockItem.Click += (_, _) => SetLocked(!_locked);

        // The task returned by Retry is discarded.
        var retryItem = new MenuItem { Header = "重试匹配歌词 (Retry)" };
        retryItem.Click += (_, _) => _ = _service.Retry();

        var appearanceItem = new MenuItem { Header = "小组件设置…" };
        appearanceItem.Click += (_, _) => App.CurrentApp.ShowLyricsSettings();

        var hideItem = new MenuItem { Header = "隐藏悬浮歌词" };
        hideItem.Click += (_, _) => App.CurrentApp.SetLyricsOverlay(false);

        menu.Items.Add(style1Item);
        menu.Items.Add(style2Item);
        menu.Items.Add(new Separator());
        menu.Items.Add(lockItem);
        menu.Items.Add(retryItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(appearanceItem);
        menu.Items.Add(hideItem);

        // Three fixed scales. An item is checked when the normalized stored scale is within 0.01
        // of its value, so a stored 1.0 checks the middle entry.
        var sizeRoot = new MenuItem { Header = "小组件大小" };
        var sizeItems = new List<(MenuItem Item, double Scale)>();
        foreach (var (title, scale) in new[]
        {
            ("小", 0.80), ("标准", 1.00), ("大", 1.20)
        })
        {
            var item = new MenuItem { Header = title, IsCheckable = true,
                IsChecked = Math.Abs(LyricsVisualPolicy.Scale(DesktopLyricsSettings.Current.Scale) - scale) < .01 };
            // Each closure captures its own loop variable, so every item applies its own scale.
            item.Click += (_, _) => ApplySize(scale);
            sizeRoot.Items.Add(item);
            sizeItems.Add((item, scale));
        }
        // Inserted at index 2, after the two style items and before the first separator.
        menu.Items.Insert(2, sizeRoot);

        // Re-syncs the checks on every opening: a checkable item toggles itself when clicked, and
        // the lock or scale can change elsewhere without the menu being rebuilt.
        menu.Opened += (_, _) =>
        {
            lockItem.IsChecked = _locked;
            var scale = LyricsVisualPolicy.Scale(DesktopLyricsSettings.Current.Scale);
            foreach (var (item, value) in sizeItems)
            {
                item.IsChecked = Math.Abs(scale - value) < .01;
            }
        };
        ContextMenu = menu;
    }

    /// <summary>
    /// Seeks to the clicked fraction of the bar. Example: a click at x = 65 on a 260-wide container
    /// gives 0.25, which on a 4:00 track seeks to 1:00. Math.Max(1, width) avoids dividing by zero
    /// before layout, and the clamp keeps clicks at the very edges within 0..1.
    /// </summary>
    private void OnProgressSeek(object sender, MouseButtonEventArgs e)
    {
        // Handled before any early return, so a click on the bar never turns into a window drag
        // even when no seek happens.
        e.Handled = true;

        // Without a known duration there is nothing to scale the fraction against.
        if (_service.Duration <= TimeSpan.Zero)
        {
            return;
        }

        if (sender is not FrameworkElement container)
        {
            return;
        }

        var pos = e.GetPosition(container);
        var frac = Math.Clamp(pos.X / Math.Max(1, container.ActualWidth), 0.0, 1.0);
        // The tick count is scaled as a double and truncated back to a long.
        var target = TimeSpan.FromTicks((long)(frac * _service.Duration.Ticks));
        _ = _service.SeekAsync(target);
    }

    /// <summary>
    /// Hours appear only when needed: 3725 s formats as 1:02:05, 247 s as 04:07.
    /// </summary>
    private static string FormatTime(TimeSpan t)
    {
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss")
            : t.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Pushes the service's current state into the active layout. The service's Changed event calls
    /// it, so it re-posts itself to the dispatcher when off the UI thread, and after closing it
    /// does nothing. It ends by updating the disc label and the spin and needle.
    /// </summary>
    private void Refresh()
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Refresh);
            return;
        }

        var playing = _service.IsPlaying;
        // Without a duration the time label and the progress both fall back to zero.
        var timeText = _service.Duration > TimeSpan.Zero
            ? FormatTime(_service.Position) + " / " + FormatTime(_service.Duration)
            : "00:00 / 00:00";
        // Fraction played, clamped to 0..1 so a position past the duration cannot overfill the
        // bar.
        var pct = _service.Duration > TimeSpan.Zero
            ? Math.Clamp(_service.Position.TotalSeconds / _service.Duration.TotalSeconds, 0.0, 1.0)
            : 0.0;

        // Only the active layout's fields are written; the other set may be null or belong to an
        // earlier build.
        if (_currentStyle == 0)
        {
            // Style 1
            _cCurrent.Text = _service.CurrentLine;
            _cNext.Text = _service.NextLine;
            _cTimeText.Text = timeText;
            // Before the first layout ActualWidth is 0, so a fixed 260 is used. Example: 90 s of
            // 180 s gives 0.5, a 130-wide fill and a thumb margin of 126.5, which centres the
            // 7-unit thumb on the fill's end.
            var barW = _cProgressTrack.ActualWidth > 0 ? _cProgressTrack.ActualWidth : 260;
            _cProgressFill.Width = pct * barW;
            _cProgressThumb.Margin = new Thickness(pct * barW - 3.5, 0, 0, 0);
            UpdatePlayPauseIcon(_cPlayIcon, playing);
            UpdatePlayModeControl(_cModeBtn, _cModeIcon, _service.PlayMode);
        }
        else
        {
            // Style 2
            _tTrackTitle.Text = string.IsNullOrWhiteSpace(_service.Title)
                ? "尚未检测到播放会话"
                : _service.Title;
            // The artist fallback tells an active session with no artist apart from no session at
            // all.
            _tTrackArtist.Text = string.IsNullOrWhiteSpace(_service.Artist)
                ? (_service.HasActiveSession ? "未知艺术家" : "打开音乐播放器开始播放")
                : _service.Artist;
            // The five lines around CurrentLine come straight from the service, which decides
            // their content.
            _tLineMinus2.Text = _service.LineMinus2;
            _tLineMinus1.Text = _service.LineMinus1;
            _tCurrent.Text = _service.CurrentLine;
            _tLinePlus1.Text = _service.LinePlus1;
            _tLinePlus2.Text = _service.LinePlus2;
            _tTimeStartText.Text = _service.Duration > TimeSpan.Zero
                ? FormatTime(_service.Position)
                : "00:00";
            _tTimeText.Text = _service.Duration > TimeSpan.Zero
                ? FormatTime(_service.Duration)
                : "00:00";
            // Same progress arithmetic as the capsule, with 220 as the width before layout.
            var barW = _tProgressTrack.ActualWidth > 0 ? _tProgressTrack.ActualWidth : 220;
            _tProgressFill.Width = pct * barW;
            _tProgressThumb.Margin = new Thickness(pct * barW - 3.5, 0, 0, 0);
            UpdatePlayPauseIcon(_tPlayIcon, playing);
            UpdatePlayModeControl(_tModeBtn, _tModeIcon, _service.PlayMode);
        }

        // RefreshDisc swaps the label when the track or cover changed, and UpdatePlaybackVisuals
        // brings the spin and needle in line with IsPlaying.
        RefreshDisc();
        UpdatePlaybackVisuals();

        // Clears any tooltip set on the window itself; child controls keep their own.
        ToolTip = null;
    }
}
