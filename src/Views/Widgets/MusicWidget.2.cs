/*
 * Builds a music card in code whose layout follows a size preset: 0 gives a compact stacked card,
 * 2 a large stacked card, and any other value the medium side-by-side card, which is also the
 * starting layout. OnSizeChanged stores a new preset, and RebuildLayout empties the one shared
 * root grid before a single Build method refills it from the static helpers for artwork, progress
 * bar, text and transport row. Titles, progress ratio and times are fixed values. The only live
 * behavior is the transport row, whose buttons animate their scale and send previous, play/pause
 * or next media keys through the Win32 keybd_event call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 音乐小组件 —— 三种尺寸预设：
///   - Small  唱片封面 + 标题 + 一排传输控件
///   - Medium 唱片 + 歌名艺人 + 进度条 + 传输控件
///   - Large  大唱片 + 文案 + 进度条 + 时间 + 传输控件
/// 内容为静态占位，传输按钮发送系统媒体按键。
/// </summary>
public sealed class MusicWidget : UserControl, IWidgetSizeAware
{
    // 媒体按键虚拟键码
    private const byte VkMediaNextTrack = 0xB0;
    private const byte VkMediaPrevTrack = 0xB1;
    private const byte VkMediaPlayPause = 0xB3;
    /// <summary>
    /// Passed as the flags argument to mark a key release; a flags value of 0 sends the press.
    /// </summary>
    private const uint KeyEventKeyUp = 0x0002;

    /// <summary>
    /// Binds the Win32 keybd_event function under a different managed name; the last argument is
    /// the extra-info pointer, always zero here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void SendKeyEvent(byte vk, byte scan, uint flags, IntPtr extraInfo);

    /// <summary>
    /// Starts at 1, which falls into the default branch of RebuildLayout and so shows the medium
    /// layout.
    /// </summary>
    private int _preset = 1;
    /// <summary>
    /// Created once and kept as Content; each rebuild replaces only its children and its row and
    /// column definitions, and each Build method resets its Margin.
    /// </summary>
    private readonly Grid _root;

    public MusicWidget()
    {
        _root = new Grid();
        Content = _root;
        Background = ClearGlassService.Background(Brushes.Transparent, "MusicWidget:Background:Brushes.Transparent");
        RebuildLayout();
    }

    public void OnSizeChanged(int preset)
    {
        // Skips the rebuild when the preset is unchanged, so repeated notifications for the same
        // size do not discard and recreate every element.
        if (_preset == preset) return;
        _preset = preset;
        RebuildLayout();
    }

    private void RebuildLayout()
    {
        // Rows and columns must be cleared as well as children, because BuildMedium adds two
        // columns; without this, a later Small or Large build would inherit them, and repeated
        // Medium builds would pile up extra columns.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        // Only 0 and 2 are matched explicitly; 1 and any out-of-range value build the medium
        // layout.
        switch (_preset)
        {
            case 0: BuildSmall(); break;
            case 2: BuildLarge(); break;
            default: BuildMedium(); break;
        }
    }

    // ===== 构造件 =====

    private static readonly FontFamily Mdl2 = new("Segoe MDL2 Assets");

    /// <summary>粉紫封面渐变 + 高光光泽 + 音符。</summary>
    private static FrameworkElement CreateArtwork(double size)
    {
        // Corner radius scales with size but never drops below 10: size 62 gives 11.16, 104 gives
        // 18.72, 158 gives 28.44, and anything under about 55.6 is held at 10.
        var radius = Math.Max(10, size * 0.18);
        var cover = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = ClearGlassService.Background(new LinearGradientBrush(
                Color.FromRgb(0xFF, 0x5E, 0x7E),
                Color.FromRgb(0x7A, 0x5C, 0xFF),
                new Point(0, 0), new Point(1, 1)), "CreateArtwork:Background:new LinearGradientBrush(\r\n                Color.FromRgb(0xFF, 0x5E, 0x7E),\r\n                Color.FromRgb(0x7A, 0x5C, 0xFF),\r\n                new Point(0, 0), new Point(1, 1))")
        };
        // Highlight layer over the cover, using the same radius; its white stops fade to fully
        // transparent by offset 0.62 along a diagonal ending at (0.55, 1).
        var sheen = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = ClearGlassService.Background(new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0.0),
                    new(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF), 0.42),
                    new(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.62)
                },
                new Point(0, 0), new Point(0.55, 1)), "CreateArtwork:Background:new LinearGradientBrush(\r\n                new GradientStopCollection\r\n                {\r\n                    new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0),\r\n                    new GradientStop(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF), 0.42),\r\n                    new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.62)\r\n                },\r\n                new Point(0, 0), new Point(0.55, 1))")
        };
        // Glyph is 30% of the artwork size, so 62 gives 18.6 and 158 gives 47.4, centered in the
        // square.
        var note = new TextBlock
        {
            Text = "\uE8D6",
            FontFamily = Mdl2,
            FontSize = size * 0.30,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.35, Color = Colors.Black }
        };
        // Children are added in z-order: cover at the bottom, then the highlight, then the glyph
        // on top.
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(cover);
        grid.Children.Add(sheen);
        grid.Children.Add(note);

        // The outer border adds the 1-px translucent edge and a drop shadow that scales with size;
        // Direction 270 casts it downward. For size 158 the blur radius is 34.76 and the depth
        // 7.9. ClipToBounds clips the inner grid to the border's rectangular bounds.
        var outer = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0xFF, 0xFF, 0xFF)),
            ClipToBounds = true,
            Child = grid,
            Effect = new DropShadowEffect
            {
                BlurRadius = size * 0.22,
                ShadowDepth = size * 0.05,
                Direction = 270,
                Opacity = 0.28,
                Color = Colors.Black
            }
        };
        return outer;
    }

    /// <summary>细进度轨 + 粉紫渐变填充 + 白色拖动圆点。fillRatio 0..1。</summary>
    private static FrameworkElement CreateProgress(double fillRatio)
    {
        // Height 12 leaves room for the 9-px dot centered over the 4-px track.
        var grid = new Grid { Height = 12 };
        var track = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x2E, 0x8C, 0x9E, 0xBE)), "CreateProgress:Background:new SolidColorBrush(Color.FromArgb(0x2E, 0x8C, 0x9E, 0xBE))")
        };
        var fillGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Two star columns split the width in proportion. For 0.34 the columns are 0.34* and
        // 0.66*, so the fill covers 34%. For 0 they clamp to 0.02* and 0.98*, keeping a sliver and
        // the dot visible; for 1 they become 1* and 0*.
        fillGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(fillRatio, 0.02, 1), GridUnitType.Star) });
        fillGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(1 - fillRatio, 0, 0.98), GridUnitType.Star) });
        var fill = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = ClearGlassService.Background(new LinearGradientBrush(
                Color.FromRgb(0xFF, 0x5E, 0x7E),
                Color.FromRgb(0x7A, 0x5C, 0xFF),
                new Point(0, 0), new Point(1, 0)), "CreateProgress:Background:new LinearGradientBrush(\r\n                Color.FromRgb(0xFF, 0x5E, 0x7E),\r\n                Color.FromRgb(0x7A, 0x5C, 0xFF),\r\n                new Point(0, 0), new Point(1, 0))")
        };
        fillGrid.Children.Add(fill);
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -4, 0),
            Effect = new DropShadowEffect { BlurRadius = 5, ShadowDepth = 0, Opacity = 0.4, Color = Colors.Black }
        };
        // The dot shares column 0 with the fill, right-aligned with a -4 right margin, so it
        // overhangs the end of the fill by roughly half its 9-px width.
        Grid.SetColumn(dot, 0);
        fillGrid.Children.Add(dot);
        // The track is added first so the fill and dot draw over it.
        grid.Children.Add(track);
        grid.Children.Add(fillGrid);
        return grid;
    }

    /// <summary>传输按钮：圆形玻璃底，悬停 scale-up，按下反馈。</summary>
    private static Border CreateTransportButton(string glyph, double size, double fontSize, bool primary, Action onClick)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = Mdl2,
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush, so the icon color follows later changes
        // to the Widget.Text.Primary resource.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        // One transform per button, captured by all four handlers below and centered by
        // RenderTransformOrigin so the circle scales about its middle.
        var scale = new ScaleTransform(1, 1);
        var circle = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = ClearGlassService.Background(primary
                ? new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF))
                : new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)), "CreateTransportButton:Background:primary\r\n                ? new SolidColorBrush(Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF))\r\n                : new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF))"),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(primary ? (byte)0x59 : (byte)0x2E, 0xFF, 0xFF, 0xFF)),
            Margin = new Thickness(5, 0, 5, 0),
            Cursor = Cursors.Hand,
            Child = icon,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale
        };
        // Scale states: 1.12 while hovered, back to 1.0 on leave, 0.92 while pressed, and 1.12
        // again on release, when the click action runs.
        circle.MouseEnter += (_, _) => Animate(scale, 1.12);
        circle.MouseLeave += (_, _) => Animate(scale, 1.0);
        circle.MouseLeftButtonDown += (_, _) => Animate(scale, 0.92);
        circle.MouseLeftButtonUp += (_, e) =>
        {
            // Marks the release handled so it does not bubble to ancestor elements.
            e.Handled = true;
            Animate(scale, 1.12);
            onClick.Invoke();
        };
        return circle;
    }

    private static void Animate(ScaleTransform scale, double to)
    {
        // A new 140 ms ease-out animation is started on each call. It replaces any running one on
        // the same property, so rapid hover and press changes retarget smoothly from the current
        // scale.
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
        // The same animation object drives both axes, keeping the scale uniform.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>传输行：上一曲 / 播放暂停（主按钮）/ 下一曲。</summary>
    private static StackPanel CreateTransport(double size, double fontSize)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The middle button is 1.24 times larger with a 1.10 times larger glyph: for size 32 and
        // font 15 it is 39.68 wide with a 16.5 glyph; for size 20 it is 24.8 wide.
        panel.Children.Add(CreateTransportButton("\uE892", size, fontSize, primary: false, onClick: () => TapMediaKey(VkMediaPrevTrack)));
        panel.Children.Add(CreateTransportButton("\uE768", size * 1.24, fontSize * 1.10, primary: true, onClick: () => TapMediaKey(VkMediaPlayPause)));
        panel.Children.Add(CreateTransportButton("\uE893", size, fontSize, primary: false, onClick: () => TapMediaKey(VkMediaNextTrack)));
        return panel;
    }

    /// <summary>发送系统媒体按键（按下 + 抬起）。</summary>
    private static void TapMediaKey(byte vk)
    {
        // Sends a press followed immediately by a release of the same virtual key.
        try
        {
            SendKeyEvent(vk, 0, 0, IntPtr.Zero);
            SendKeyEvent(vk, 0, KeyEventKeyUp, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            // Any exception from the interop call is logged and swallowed, so a failed click does
            // not escape the mouse handler.
            App.Log("媒体按键发送失败: " + ex.Message);
        }
    }

    private static TextBlock Primary(string text, double size, FontWeight weight)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Both text helpers trim with an ellipsis and bind their color by resource reference; they
        // differ in the resource key, and only this one takes a font weight.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Primary");
        return tb;
    }

    private static TextBlock Secondary(string text, double size)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Widget.Text.Secondary");
        return tb;
    }

    // ============================================================
    // 三预设布局 —— 静态占位
    // ============================================================

    private void BuildSmall()
    {
        // Small layout: everything is centered in one stack — 62-px artwork, title, then a 20-px
        // transport row.
        _root.Margin = new Thickness(10);
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var art = CreateArtwork(62);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(art);
        var title = Primary("未在播放", 11.5, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 9, 0, 7);
        stack.Children.Add(title);
        stack.Children.Add(CreateTransport(20, 11));
        _root.Children.Add(stack);
    }

    private void BuildMedium()
    {
        // Medium layout: an Auto column sized to the 104-px artwork and a star column that takes
        // the remaining width for the text stack.
        _root.Margin = new Thickness(14, 12, 14, 12);
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var art = CreateArtwork(104);
        art.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(art, 0);
        _root.Children.Add(art);

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        var title = Primary("未在播放", 14, FontWeights.SemiBold);
        stack.Children.Add(title);
        var artist = Secondary("点击播放控制任意媒体应用", 10.5);
        artist.Margin = new Thickness(0, 3, 0, 0);
        stack.Children.Add(artist);
        var progress = CreateProgress(0.34);
        // The 2-px right margin keeps the dot's -4 overhang at full progress from running into the
        // edge of the column.
        progress.Margin = new Thickness(0, 12, 2, 10);
        stack.Children.Add(progress);
        var transport = CreateTransport(24, 12);
        transport.HorizontalAlignment = HorizontalAlignment.Left;
        // The -5 left margin cancels the first button's 5-px left margin, so the row lines up with
        // the text above it.
        transport.Margin = new Thickness(-5, 0, 0, 0);
        stack.Children.Add(transport);
        Grid.SetColumn(stack, 1);
        _root.Children.Add(stack);
    }

    private void BuildLarge()
    {
        _root.Margin = new Thickness(20, 18, 20, 18);
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        var art = CreateArtwork(158);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(art);
        var title = Primary("未在播放", 16.5, FontWeights.SemiBold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 16, 0, 2);
        stack.Children.Add(title);
        var artist = Secondary("网易云 / QQ 音乐 / Spotify / 浏览器媒体", 11);
        artist.HorizontalAlignment = HorizontalAlignment.Center;
        artist.Margin = new Thickness(0, 0, 0, 14);
        stack.Children.Add(artist);
        stack.Children.Add(CreateProgress(0.34));

        // A star column followed by an Auto column pushes the end time to the right edge while the
        // current time stays at the left.
        var times = new Grid { Margin = new Thickness(0, 4, 0, 14) };
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        times.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tnow = Secondary("0:00", 10);
        var tend = Secondary("--:--", 10);
        Grid.SetColumn(tend, 1);
        times.Children.Add(tnow);
        times.Children.Add(tend);
        stack.Children.Add(times);

        // Large layout uses the biggest transport row, 32-px buttons with 15-px glyphs.
        stack.Children.Add(CreateTransport(32, 15));
        _root.Children.Add(stack);
    }
}
