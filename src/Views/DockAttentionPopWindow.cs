/*
 * Pops an app icon up from a dock slot, bounces it, and fades it away, running the caller's action
 * if it is clicked first. Pop finds where the dock icon sits from the screen height and scale,
 * clamps the window onto the primary screen, then builds and shows the window. The constructor and
 * Pop both get their geometry from DockAttentionLayout.Create with the same size, so the window
 * size and the landing point agree. Loaded starts the bounce and a dismiss timer; the timer, a
 * click or an outside Close all end in Close. The _closing flag is shared by these paths so that
 * only one of them acts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using SydaFen.Services.Win32;

namespace SydaFen.Views
{
    /// <summary>
    /// 把一个 app 的图标"弹出"到坞站图标正上方：上浮、Q 弹落回，然后渐隐。
    /// 点击图标即执行打开动作。
    /// 窗口带 WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW：不抢焦点、不出现在任务切换里。
    /// </summary>
    public sealed class DockAttentionPopWindow : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _closeTimer;
        /// <summary>
        /// Set by OnDismiss or by the Closed handler; once true, clicks are ignored and a second
        /// dismiss does nothing.
        /// </summary>
        private bool _closing;

        private DockAttentionPopWindow(ImageSource? icon, string appName, double iconSize, Action onClick)
        {
            var layout = DockAttentionLayout.Create(iconSize);
            // From here on the clamped size is used, e.g. a request of 120 becomes 96 and NaN
            // becomes 36.
            iconSize = layout.IconSize;

            Width = layout.Width;
            Height = layout.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;

            // The extended style is changed here because this is the first event at which the HWND
            // exists; OR-ing keeps the styles WPF already set.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
                NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
                    ex | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
            };

            // Content — image if available, otherwise a letter avatar on a blue
            // rounded square.
            var shift = new TranslateTransform();
            UIElement content;
            if (icon is not null)
            {
                var img = new Image { Source = icon, Stretch = Stretch.Uniform };
                img.RenderTransform = shift;
                img.Effect = new DropShadowEffect
                {
                    BlurRadius = 8, ShadowDepth = 1, Opacity = 0.35, Color = Colors.Black
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                content = img;
            }
            else
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(Math.Max(6, iconSize * 0.22)),
                    Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7C, 0xF6)),
                    RenderTransform = shift
                };
                // GetNextTextElement takes the first whole text element, so a surrogate pair or a
                // base letter with combining marks stays intact; null or blank names show "?".
                border.Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(appName)
                      ? "?"
                      : System.Globalization.StringInfo.GetNextTextElement(appName),
                    Foreground = Brushes.White,
                    FontSize = iconSize * 0.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                content = border;
            }

            // Both branches build a FrameworkElement, so this always applies.
            if (content is FrameworkElement fe)
            {
                fe.Width = iconSize;
                fe.Height = iconSize;
                fe.HorizontalAlignment = HorizontalAlignment.Left;
                fe.VerticalAlignment = VerticalAlignment.Top;
                // The icon sits at (Padding, Padding + Rise). For size 36, Rise is 14.4, so it
                // sits at (12, 26.4) in a 60 × 74.4 window.
                fe.Margin = new Thickness(layout.Padding, layout.IconTop, 0, 0);
            }

            // 窗口是图标大小 + 四周边距 + 抬升空间；内容放在 (边距, 边距 + 抬升) 处，
            // 静止时正好落在窗口底部的图标位置上。
            var host = new Grid
            {
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "打开 " + appName
            };
            host.Children.Add(content);
            Content = host;
            // The handler is on the icon rather than the host, so only clicks on the icon open the
            // app. The finally block closes the window even if onClick throws.
            content.MouseLeftButtonUp += (_, _) =>
            {
                if (_closing) return;
                try { onClick(); } finally { Close(); }
            };

            // The dismiss timer starts on Loaded. At 2600 ms it fires after the 1800 ms bounce has
            // finished.
            _closeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2600)
            };
            _closeTimer.Tick += OnDismiss;

            // Removes the timer handler and both animations so nothing keeps running on the closed
            // window.
            Closed += (_, _) =>
            {
                _closing = true;
                _closeTimer.Stop();
                _closeTimer.Tick -= OnDismiss;
                shift.BeginAnimation(TranslateTransform.YProperty, null);
                host.BeginAnimation(OpacityProperty, null);
            };

            Loaded += (_, _) =>
            {
                _closeTimer.Start();
                if (SystemParameters.ClientAreaAnimation)
                {
                    host.BeginAnimation(OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
                }
                StartBounce(shift, layout.Rise);
            };
        }

        private void OnDismiss(object? sender, EventArgs e)
        {
            // The timer is stopped first so the dismiss runs only once.
            _closeTimer.Stop();
            if (_closing) return;
            _closing = true;
            if (!SystemParameters.ClientAreaAnimation)
            {
                Close();
                return;
            }
            // The 160 ms fade runs on the host grid, and Close waits for it to finish.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
            fade.Completed += (_, _) => Close();
            ((UIElement)Content!).BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// 弹出动画 — 抬起、下落、回弹落地：0 → 上冲（缓动）→ 落下
        /// （加速）→ 轻微回弹（矮弹跳）→ 静止。关闭了客户区动画时跳过。
        /// </summary>
        private static void StartBounce(TranslateTransform shift, double rise)
        {
            if (!SystemParameters.ClientAreaAnimation) return;
            // FillBehavior.Stop returns Y to its base value of 0, which matches the last keyframe.
            var animation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(1800),
                FillBehavior = FillBehavior.Stop
            };
            void Frame(double value, int ms, IEasingFunction ease)
                => animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                    value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));
            // Negative Y moves the icon up. For a Rise of 14.4 the peaks are at -14.4, -7.92 and
            // -3.456 px, and the last frame holds still from 1520 to 1800 ms.
            Frame(0, 0, new QuadraticEase());
            // 上抬 + 落下：下落用 EaseIn，着地时正好落在图标位置。
            Frame(-rise, 280, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(0, 560, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            // 两下矮弹（越弹越小）。
            Frame(-rise * 0.55, 820, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(0, 1080, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            Frame(-rise * 0.24, 1300, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(0, 1520, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            Frame(0, 1800, new QuadraticEase());
            shift.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        /// <summary>
        /// Size and top edge of a dock icon scaled by <c>DockIconScale</c>.
        /// At 1.0 this is a 36 px icon with a 20 px margin below it.
        /// </summary>
        public static (double IconSize, double Top) DockIconGeometry(double screenHeight, double dockIconScale)
        {
            // A scale that is not a finite number falls back to 1.0. At scale 1.5 the icon is 54
            // px with a 28 px margin, so on a 1080-high screen its top is 998.
            var scale = double.IsFinite(dockIconScale) ? Math.Clamp(dockIconScale, 0.75, 1.5) : 1.0;
            var icon = 36.0 * scale;
            var margin = 4.0 + 16.0 * scale;
            return (icon, screenHeight - margin - icon);
        }

        /// <summary>
        /// 在 <paramref name="centerX"/> 处（坞站图标中心的屏幕 X）弹出窗口，
        /// 让抬升图标的底边落在坞站图标上。
        /// 把抬升空间内嵌进窗口而不是提前上移，这样窗口永远不会被
        /// 屏幕外的坐标夹住。
        /// </summary>
        public static DockAttentionPopWindow Pop(ImageSource? icon, string appName,
            double centerX, double iconSize, double dockIconScale, Action onClick)
        {
            // Only the primary screen's size is used, in WPF device-independent units.
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            // The landing height follows the scaled dock geometry.
            var dockIcon = DockIconGeometry(screenHeight, dockIconScale);
            double iconTop = dockIcon.Top;
            var layout = DockAttentionLayout.Create(iconSize);
            // A non-finite centerX centres the window on the screen. The Math.Max keeps the clamp
            // range valid when the screen is narrower than the window, since Math.Clamp throws if
            // min exceeds max. For example, centerX 10 with a width of 60 gives -20, which is
            // clamped to 0.
            double left = Math.Clamp(
                (double.IsFinite(centerX) ? centerX : screenWidth / 2) - layout.Width / 2,
                0, Math.Max(0, screenWidth - layout.Width));
            // Subtracting IconTop makes the icon's resting position line up with the dock icon's
            // top.
            double top = Math.Max(0, iconTop - layout.IconTop);
            var window = new DockAttentionPopWindow(icon, appName, iconSize, onClick)
            {
                Left = left,
                Top = top
            };
            // Show is non-modal, so the returned window can be closed by the caller before the
            // timer fires.
            window.Show();
            return window;
        }
    }

    internal readonly record struct DockAttentionLayout(
        double IconSize,
        double Padding,
        double Rise)
    {
        public static DockAttentionLayout Create(double iconSize)
        {
            // The icon size is clamped to 24–96, and values that are not finite become 36. Rise is
            // 40% of the size, kept within 12–28, e.g. 96 gives 38.4, which becomes 28.
            var safeIcon = double.IsFinite(iconSize) ? Math.Clamp(iconSize, 24, 96) : 36;
            return new DockAttentionLayout(safeIcon, 12, Math.Clamp(safeIcon * 0.4, 12, 28));
        }

        public double Width => IconSize + Padding * 2;
        /// <summary>
        /// The extra Rise above the icon gives room for the bounce inside the window.
        /// </summary>
        public double Height => IconSize + Padding * 2 + Rise;
        public double IconTop => Padding + Rise;
    }
}
