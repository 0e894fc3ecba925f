using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

internal readonly record struct DockAttentionLayout(double IconSize, double Padding, double Rise)
{
    public double Width => IconSize + Padding * 2;
    public double Height => IconSize + Padding * 2 + Rise;
    /// <summary>
    /// The rise sits above the icon, so the resting icon is at the bottom of the window and can hop
    /// up into the empty band.
    /// </summary>
    public double IconTop => Padding + Rise;

    public static DockAttentionLayout Create(double iconSize)
    {
        // Non-finite sizes fall back to 36, and other sizes are clamped to 24..96. For example, 36
        // gives a 60-wide, 74.4-tall window with a rise of 14.4 and an IconTop of 26.4. A size of
        // 100 becomes 96, whose rise of 38.4 is capped at 28.
        double size = double.IsFinite(iconSize) ? Math.Clamp(iconSize, 24, 96) : 36;
        return new DockAttentionLayout(size, 12, Math.Clamp(size * 0.4, 12, 28));
    }
}

public sealed class DockAttentionPopWindow : Window
{
    private readonly DispatcherTimer _closeTimer;
    private bool _closing;

    // Shows the given dock icon, or a glyph with the first letter of the app name
    // when there is no icon.
    private DockAttentionPopWindow(ImageSource? icon, string appName, double iconSize, Action onClick)
    {
        DockAttentionLayout layout = DockAttentionLayout.Create(iconSize);
        // This reuses the clamped size so that the glyph's corner radius, font and element size
        // match the window layout.
        iconSize = layout.IconSize;
        Width = layout.Width;
        Height = layout.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;     // never steals focus — the app keeps it
        ResizeMode = ResizeMode.NoResize;

        SourceInitialized += (_, _) =>
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
            // NOACTIVATE keeps focus on the app that owns the attention (e.g. WeChat);
            // TOOLWINDOW keeps this transient bounce out of Alt+Tab.
            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
                ex | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
        };

        var shift = new TranslateTransform();             // animates the bounce offset
        FrameworkElement content;
        if (icon is not null)
        {
            var image = new Image
            {
                Source = icon,
                Stretch = Stretch.Uniform,
                RenderTransform = shift,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8, ShadowDepth = 1, Opacity = 0.35, Color = Colors.Black
                }
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            content = image;
        }
        else
        {
            var glyph = new Border
            {
                CornerRadius = new CornerRadius(Math.Max(6, iconSize * 0.22)),
                Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7C, 0xF6)),
                RenderTransform = shift,
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(appName)
                        ? "?"
                        : System.Globalization.StringInfo.GetNextTextElement(appName),
                    Foreground = Brushes.White,
                    FontSize = iconSize * 0.50,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            content = glyph;
        }

        if (content is FrameworkElement frameworkElement)
        {
            frameworkElement.Width = iconSize;
            frameworkElement.Height = iconSize;
            frameworkElement.HorizontalAlignment = HorizontalAlignment.Left;
            frameworkElement.VerticalAlignment = VerticalAlignment.Top;
            frameworkElement.Margin = new Thickness(layout.Padding, layout.IconTop, 0, 0);
        }

        var host = new Grid
        {
            Background = Brushes.Transparent, // hittable
            Cursor = Cursors.Hand,
            ToolTip = "打开 " + appName
        };
        host.Children.Add(content);
        Content = host;

        content.MouseLeftButtonUp += (_, _) =>
        {
            // This ignores clicks once the fade-out or the close has begun, so onClick runs at
            // most once.
            if (_closing) return;
            // The window closes even when onClick throws.
            try { onClick(); }
            finally { Close(); }
        };

        // 2600 ms outlasts the 1800 ms bounce, so the icon rests for a moment before fading.
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2600) };
        _closeTimer.Tick += OnDismiss;
        Closed += (_, _) =>
        {
            // This is set in Closed so that a Tick still queued after closing returns early in
            // OnDismiss.
            _closing = true;       // guards against OnDismiss racing the close
            _closeTimer.Stop();
            _closeTimer.Tick -= OnDismiss;
            // Passing null removes any running animation from the transform and the host once the
            // window is gone.
            shift.BeginAnimation(TranslateTransform.YProperty, null);
            host.BeginAnimation(OpacityProperty, null);
        };
        Loaded += (_, _) =>
        {
            _closeTimer.Start();
            if (SystemParameters.ClientAreaAnimation)
            {
                host.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(140)));
            }
            StartBounce(shift, layout.Rise);
        };
    }

    // Fade out, then close — only on an unanswered timeout. A click closes the
    // window right away instead.
    private void OnDismiss(object? sender, EventArgs e)
    {
        // Stopping first makes the timeout fire only once, even if the close is skipped.
        _closeTimer.Stop();
        if (_closing) return;
        _closing = true;
        if (!SystemParameters.ClientAreaAnimation)
        {
            Close();
            return;
        }
        var fade = new DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(160));
        // Close waits for the fade to finish. The _closing flag already blocks clicks during the
        // fade.
        fade.Completed += (_, _) => Close();
        ((UIElement)Content).BeginAnimation(OpacityProperty, fade);
    }

    // The macOS-style attention bounce: up, down, a smaller hop, down, a small hop, rest.
    // Keyframed on a single TranslateTransform so the whole 1.8s loop is one property animation.
    private static void StartBounce(TranslateTransform shift, double rise)
    {
        // With client-area animation off, the icon stays still and the timer alone closes the
        // window.
        if (!SystemParameters.ClientAreaAnimation) return; // skip decorative motion

        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromMilliseconds(1800),
            FillBehavior = FillBehavior.Stop
        };
        // Each key frame eases into its value from the previous frame. Negative Y moves upward.
        void Frame(double value, int ms, IEasingFunction ease) =>
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));

        Frame(0, 0, new QuadraticEase());
        Frame(-rise, 280, new QuadraticEase { EasingMode = EasingMode.EaseOut });        // up (decelerate at apex)
        Frame(0, 560, new QuadraticEase { EasingMode = EasingMode.EaseIn });             // down (free fall, macOS-like weight)
        Frame(-rise * 0.55, 820, new QuadraticEase { EasingMode = EasingMode.EaseOut }); // hop (decelerate at apex)
        Frame(0, 1080, new QuadraticEase { EasingMode = EasingMode.EaseIn });
        Frame(-rise * 0.24, 1300, new QuadraticEase { EasingMode = EasingMode.EaseOut });// small hop
        Frame(0, 1520, new QuadraticEase { EasingMode = EasingMode.EaseIn });
        // This holds at rest for the final 280 ms. With FillBehavior.Stop the offset returns to
        // its base value of 0, where the frames already end.
        Frame(0, 1800, new QuadraticEase());

        shift.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    /// <summary>
    /// Size of the dock icon at the given scale and the screen Y (in DIPs) of its top
    /// edge, which sits 4 + 16 * scale above the screen bottom plus the icon size.
    /// </summary>
    public static (double Size, double Bottom) DockIconGeometry(double screenHeight, double dockIconScale)
    {
        // Non-finite scales use 1, and other scales are clamped to 0.75..1.5. At a scale of 1 the
        // size is 36 and the gap below is 20, so the icon top is the screen height minus 56.
        double scale = double.IsFinite(dockIconScale) ? Math.Clamp(dockIconScale, 0.75, 1.5) : 1;
        double size = 36 * scale;
        double footprint = 4 + 16 * scale;
        return (size, screenHeight - footprint - size);
    }

    /// <summary>
    /// Spawn a window over the real dock icon. Pass the snapshot captured when the
    /// attention arrived so a still-fading icon doesn't get re-captured mid-blur.
    /// </summary>
    public static DockAttentionPopWindow Pop(ImageSource? icon, string appName, double centerX,
        double iconSize, double dockIconScale, Action onClick)
    {
        double screenHeight = SystemParameters.PrimaryScreenHeight;
        double screenWidth = SystemParameters.PrimaryScreenWidth;

        // Place the popup so its icon lies over the real dock icon, centered on that
        // icon's X and kept on screen.
        (_, double iconBottom) = DockIconGeometry(screenHeight, dockIconScale);
        DockAttentionLayout layout = DockAttentionLayout.Create(iconSize);
        double left = (double.IsFinite(centerX) ? centerX : screenWidth / 2) - layout.Width / 2;
        // The icon's top edge sits on the real icon's top edge, so the resting copy covers it. For
        // example, at a height of 1080 and a scale of 1, the icon top is 1024, so the window top
        // is 1024 - 26.4 = 997.6. Clamping to 0 keeps the window on screen for tiny screens.
        double top = Math.Max(0, iconBottom - layout.IconTop);

        var window = new DockAttentionPopWindow(icon, appName, iconSize, onClick)
        {
            Left = Math.Clamp(left, 0, Math.Max(0, screenWidth - layout.Width)),
            Top = top
        };
        window.Show();
        return window;
    }
}
