/*
 * Builds a now-playing card whose whole visual tree is rebuilt whenever the size preset changes:
 * preset 0 gives a compact stacked layout, 2 a tall one, and any other value the wide one used by
 * default. Each layout is assembled from the same static factories for artwork, progress bar, text
 * and transport buttons, and only sizes and margins differ between them. Title, artist, times and
 * progress fill are fixed placeholder values here. Transport clicks go through TriggerTransport,
 * which tries the test hook, then the lyrics service, then the fallback media controller.
 */
using System;
using SydaFen.Services.Appearance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SydaFen.Services.Lyrics;

namespace SydaFen.Views.Widgets;

/// <summary>
/// Now-playing surface: the size preset selects a compact, wide or tall layout
/// of the same artwork, progress and transport controls.
/// </summary>
public sealed class MusicWidget : UserControl, IWidgetSizeAware
{
    private static readonly FontFamily Mdl2 = new("Segoe MDL2 Assets");

    private readonly Grid _root;
    /// <summary>
    /// The value starts at 1 so that the constructor's RebuildLayout produces the medium layout;
    /// OnSizeChanged compares against it to skip redundant rebuilds.
    /// </summary>
    private int _preset = 1; // body medium by default

    /// <summary>Test seam; production never sets this and uses the live controller.</summary>
    internal static Action<string>? TransportOverrideForTest;

    public MusicWidget()
    {
        _root = new Grid();
        Content = _root;
        Background = ClearGlassService.Background<SolidColorBrush>(Brushes.Transparent, "MusicWidget:Background:Brushes.Transparent");
        // The layout is built once here because OnSizeChanged returns early when the preset it
        // receives equals the current one, so a first call with 1 would otherwise never populate
        // the grid.
        RebuildLayout();
    }

    public void OnSizeChanged(int preset)
    {
        // Skipping equal presets avoids tearing down and recreating every child, and restarting
        // the button animations, when the host repeats the same size.
        if (_preset == preset) return;
        _preset = preset;
        RebuildLayout();
    }

    private void RebuildLayout()
    {
        // Rows and columns are cleared as well as children because BuildMedium adds two column
        // definitions; without this, a later small or large layout would inherit them. Each Build
        // method sets its own root margin for the same reason.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();

        switch (_preset)
        {
            // Only 0 and 2 are special-cased, so an unexpected preset such as 5 or -1 falls back
            // to the medium layout.
            case 0: BuildSmall(); break;
            case 2: BuildLarge(); break;
            default: BuildMedium(); break;
        }
    }

    // ---------- artwork ----------

    private static FrameworkElement CreateArtwork(double size)
    {
        // macOS artwork radius is ~18% of side; placeholder in gradient.
        var radius = Math.Max(10, size * 0.18);
        // The radius is size × 0.18 with a floor of 10, for example 62 → 11.16, 104 → 18.72 and
        // 158 → 28.44; the floor only applies below about 55.6.
        var art = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = ClearGlassService.Background<LinearGradientBrush>(new LinearGradientBrush(
                Color.FromRgb(0xFF, 0x5E, 0x7E),
                Color.FromRgb(0x7A, 0x5C, 0xFF),
                new Point(0, 0), new Point(1, 1)), "CreateArtwork:Background:new LinearGradientBrush(\r\n                Color.FromRgb(0xFF, 0x5E, 0x7E),\r\n                Color.FromRgb(0x7A, 0x5C, 0xFF),\r\n                new Point(0, 0), new Point(1, 1))")
        };

        // Glossy top-half sheen (the macOS artwork sheen).
        var sheen = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = ClearGlassService.Background<LinearGradientBrush>(new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0.0),
                    new GradientStop(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF), 0.42),
                    new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.62)
                },
                new Point(0, 0), new Point(0.55, 1)), "CreateArtwork:Background:new LinearGradientBrush(\r\n                new GradientStopCollection\r\n                {\r\n                    new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0),\r\n                    new GradientStop(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF), 0.42),\r\n                    new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.62)\r\n                },\r\n                new Point(0, 0), new Point(0.55, 1))")
        };

        var note = new TextBlock
        {
            Text = "\uE8D6",
            FontFamily = Mdl2,
            FontSize = size * 0.30,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 10, ShadowDepth = 0, Opacity = 0.35, Color = Colors.Black
            }
        };

        // Children of a Grid draw in insertion order, so the gradient sits at the bottom, the
        // translucent sheen over it and the glyph on top.
        var stack = new Grid { Width = size, Height = size };
        stack.Children.Add(art);
        stack.Children.Add(sheen);
        stack.Children.Add(note);

        // The outer shadow scales with size, so at 104 the blur is 22.88 and the offset 5.2; a
        // Direction of 270 places it below the artwork.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0xFF, 0xFF, 0xFF)),
            ClipToBounds = true,
            Child = stack,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = size * 0.22,
                ShadowDepth = size * 0.05,
                Direction = 270,
                Opacity = 0.28,
                Color = Colors.Black
            }
        };
    }

    // ---------- progress ----------

    private static FrameworkElement CreateProgress(double fillRatio)
    {
        // The 12-pixel height leaves room for the 9-pixel knob, which is centred vertically over
        // the 4-pixel track and fill.
        var grid = new Grid { Height = 12 };
        var bar = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = ClearGlassService.Background<SolidColorBrush>(new SolidColorBrush(Color.FromArgb(0x2E, 0x8C, 0x9E, 0xBE)), "CreateProgress:Background:new SolidColorBrush(Color.FromArgb(0x2E, 0x8C, 0x9E, 0xBE))")
        };

        // The fill is sized by two star columns rather than a pixel width, so it follows the
        // available width without any measuring code.
        var fillGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The clamp keeps a 0.02 sliver visible at zero progress: a ratio of 0 gives 0.02* and
        // 0.98*, 0.34 gives 0.34* and 0.66*, and anything at or above 1 gives a full first column
        // and a zero second column.
        fillGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(Math.Clamp(fillRatio, 0.02, 1.0), GridUnitType.Star)
        });
        fillGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(Math.Clamp(1 - fillRatio, 0, 0.98), GridUnitType.Star)
        });
        var fill = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = ClearGlassService.Background<LinearGradientBrush>(new LinearGradientBrush(
                Color.FromRgb(0xFF, 0x5E, 0x7E),
                Color.FromRgb(0x7A, 0x5C, 0xFF),
                new Point(0, 0), new Point(1, 0)), "CreateProgress:Background:new LinearGradientBrush(\r\n                Color.FromRgb(0xFF, 0x5E, 0x7E),\r\n                Color.FromRgb(0x7A, 0x5C, 0xFF),\r\n                new Point(0, 0), new Point(1, 0))")
        };
        Grid.SetColumn(fill, 0);
        fillGrid.Children.Add(fill);

        // The knob is right-aligned inside the fill column, and its −4 right margin pushes about
        // half of its 9-pixel width past the fill's end so it sits centred on the boundary.
        var knob = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -4, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 5, ShadowDepth = 0, Opacity = 0.4, Color = Colors.Black }
        };
        Grid.SetColumn(knob, 0);
        fillGrid.Children.Add(knob);

        grid.Children.Add(bar);
        grid.Children.Add(fillGrid);
        return grid;
    }

    private static Button CreateTransportButton(string glyph, double size, double fontSize, bool primary, Action onClick)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = Mdl2,
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush lets the icon colour follow later changes
        // to the Widget.Text.Primary resource.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");

        var scale = new ScaleTransform(1, 1);
        var fill = ClearGlassService.Background(primary
            ? new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF))
            : new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)), "CreateTransportButton:Background:primary\r\n                ? new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF))\r\n                : new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF))");
        var stroke = new SolidColorBrush(Color.FromArgb(primary ? (byte)0x59 : (byte)0x2E, 0xFF, 0xFF, 0xFF));
        // The template is built in code as a single Border whose corner radius is half the button
        // size; because width and height are equal, the button renders as a circle with the icon
        // centred by the ContentPresenter.
        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(Border))
        };
        template.VisualTree.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
        template.VisualTree.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        template.VisualTree.SetValue(Border.BackgroundProperty, fill);
        template.VisualTree.SetValue(Border.BorderBrushProperty, stroke);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        template.VisualTree.AppendChild(presenter);

        // Focusable is false so clicking a transport button does not take keyboard focus. The
        // ScaleTransform is shared with the event handlers below, which animate it around the
        // button's centre.
        var button = new Button
        {
            Width = size,
            Height = size,
            Margin = new Thickness(5, 0, 5, 0),
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            ClickMode = ClickMode.Release,
            Content = icon,
            Template = template,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale
        };
        // Hover enlarges the button to 1.12, leaving restores 1.0 and pressing shrinks it to 0.92.
        button.MouseEnter += (_, _) => Animate(scale, 1.12);
        button.MouseLeave += (_, _) => Animate(scale, 1.0);
        button.PreviewMouseLeftButtonDown += (_, _) => Animate(scale, 0.92);
        // If the mouse is released outside the button, Click does not fire, so losing capture
        // restores the hover or rest scale depending on where the pointer now is.
        button.LostMouseCapture += (_, _) => Animate(scale, button.IsMouseOver ? 1.12 : 1.0);
        button.Click += (_, _) =>
        {
            // The scale is restored before the action runs, so the press animation ends even if
            // the transport call is slow.
            Animate(scale, button.IsMouseOver ? 1.12 : 1.0);
            onClick();
        };
        return button;
    }

    private static void Animate(ScaleTransform scale, double to)
    {
        // One 140 ms ease-out animation object drives both axes. BeginAnimation replaces any
        // running animation on each property and starts from its current animated value, so quick
        // hover and press changes blend instead of jumping.
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    private static StackPanel CreateTransport(double size, double fontSize)
    {
        // The middle play/pause button is the primary one and is larger: with size 20 and font 11
        // it becomes 24.8 wide with a font size of 12.1.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                CreateTransportButton("\uE892", size, fontSize, false, () => TriggerTransport("previous")),       // Rewind
                CreateTransportButton("\uE768", size * 1.24, fontSize * 1.1, true, () => TriggerTransport("playpause")), // Play
                CreateTransportButton("\uE893", size, fontSize, false, () => TriggerTransport("next"))            // FastForward
            }
        };
        return panel;
    }

    private static void TriggerTransport(string action)
    {
        try
        {
            // When the test hook is set, it receives the raw action string and neither the lyrics
            // service nor the fallback controller is called.
            if (TransportOverrideForTest is not null) { TransportOverrideForTest(action); return; }
            var svc = App.CurrentApp?.Lyrics;
            if (svc is not null)
            {
                // Resolve the generic "playpause" against the session's actual state.
                var cmd = action == "playpause"
                    ? (svc.HasActiveSession && svc.IsPlaying ? "pause" : "play")
                    : action;
                // The returned task is not awaited, so the click handler returns immediately. For
                // example, "playpause" becomes "pause" only when a session is active and playing;
                // otherwise it becomes "play".
                svc.ControlAsync(cmd);
            }
            else
            {
                // No lyrics service available: use the fallback media controller.
                FallbackMediaController.Dispatch(action, null, false);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown while dispatching are logged here rather than propagating out of
            // the button's Click handler.
            App.Log("媒体按键发送失败: " + ex.Message);
        }
    }

    private static TextBlock Primary(string text, double size, FontWeight weight)
    {
        // Character-ellipsis trimming keeps long titles on one line inside the fixed widget width.
        var tb = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        return tb;
    }

    private static TextBlock Secondary(string text, double size)
    {
        var tb = new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Secondary");
        return tb;
    }

    // ---------- layouts ----------

    /// <summary>Compact: artwork, title and transport stacked and centred.</summary>
    private void BuildSmall()
    {
        _root.Margin = new Thickness(10);
        // The panel is centred in both directions, so in the compact preset the artwork, title and
        // buttons form one block in the middle of the widget.
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var art = CreateArtwork(62);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(art);

        var title = Primary("未在播放", 11.5, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 9, 0, 7);
        panel.Children.Add(title);

        panel.Children.Add(CreateTransport(20, 11));
        _root.Children.Add(panel);
    }

    /// <summary>Wide: artwork left, text/transport right.</summary>
    private void BuildMedium()
    {
        _root.Margin = new Thickness(14, 12, 14, 12);
        // The Auto column takes exactly the artwork's 104 pixels plus its margins, and the star
        // column gives the rest to the text, progress and transport stack.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var art = CreateArtwork(104);
        art.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(art, 0);
        _root.Children.Add(art);

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        right.Children.Add(Primary("未在播放", 14, FontWeights.SemiBold));
        var artist = Secondary("点击播放控制任意媒体应用", 10.5);
        artist.Margin = new Thickness(0, 3, 0, 0);
        right.Children.Add(artist);
        var progress = CreateProgress(0.34);
        progress.Margin = new Thickness(0, 12, 2, 10);
        right.Children.Add(progress);
        var transport = CreateTransport(24, 12);
        transport.HorizontalAlignment = HorizontalAlignment.Left;
        // The −5 left margin cancels the first button's 5-pixel left margin, so the transport row
        // lines up with the title text above it.
        transport.Margin = new Thickness(-5, 0, 0, 0);
        right.Children.Add(transport);
        Grid.SetColumn(right, 1);
        _root.Children.Add(right);
    }

    /// <summary>Tall: artwork on top, title, progress, transport.</summary>
    private void BuildLarge()
    {
        _root.Margin = new Thickness(20, 18, 20, 18);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };

        var art = CreateArtwork(158);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(art);

        var title = Primary("未在播放", 16.5, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 16, 0, 2);
        panel.Children.Add(title);

        var artist = Secondary("网易云 / QQ 音乐 / Spotify / 浏览器媒体", 11);
        artist.HorizontalAlignment = HorizontalAlignment.Center;
        artist.Margin = new Thickness(0, 0, 0, 14);
        panel.Children.Add(artist);

        panel.Children.Add(CreateProgress(0.34));

        // Elapsed time sits in the star column and total time in the Auto column, which pushes the
        // total to the right edge under the end of the progress bar.
        var times = new Grid { Margin = new Thickness(0, 4, 0, 14) };
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var elapsed = Secondary("0:00", 10);
        var total = Secondary("--:--", 10);
        Grid.SetColumn(total, 1);
        times.Children.Add(elapsed);
        times.Children.Add(total);
        panel.Children.Add(times);

        panel.Children.Add(CreateTransport(32, 15));
        _root.Children.Add(panel);
    }

}
