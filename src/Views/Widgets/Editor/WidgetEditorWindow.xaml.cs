/*
 * A reusable glass window shell for widget editors that hosts a caller-supplied body and an
 * optional footer. Keyboard shortcuts close the window or raise SaveRequested and UndoRequested
 * for the owner to handle. On load it repaints the Shell border for the current theme and plays a
 * short scale-and-fade entrance. It subscribes to three static appearance events and repaints
 * whenever one fires. All three subscriptions are released when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets.Editor
{
    /// <summary>
    /// 可复用的组件编辑器窗口外壳。
    /// </summary>
    public sealed partial class WidgetEditorWindow : Window
    {
        public event Action? SaveRequested;
        public event Action? UndoRequested;

        public WidgetEditorWindow(string title, string subtitle,
            System.Windows.Media.Color dotColor, FrameworkElement? body = null,
            FrameworkElement? footer = null)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            SubtitleText.Text = subtitle;
            Dot.Fill = new System.Windows.Media.SolidColorBrush(dotColor);
            Body.Content = body;
            Footer.Content = footer;
            // Collapsing the footer removes its space entirely when no footer is supplied.
            if (footer == null) Footer.Visibility = Visibility.Collapsed;

            // 毛玻璃
            SourceInitialized += (_, _) =>
                BackdropService.ApplyGlass(this,
                    BackdropService.BackdropKind.Acrylic,
                    transparentBackground: true);

            // PreviewKeyDown tunnels from the window before controls in the body see the key. A
            // handled Escape therefore closes the window, and a bubbling Escape handler inside the
            // body, such as the list item's inline edit, does not run.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                    e.Handled = true;
                    return;
                }

                // The check is a bitwise test, so Ctrl+Shift+Enter also saves. Each branch
                // returns, so one key press triggers at most one action.
                if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    SaveRequested?.Invoke();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    UndoRequested?.Invoke();
                    e.Handled = true;
                }
            };

            Loaded += (_, _) =>
            {
                ApplyTheme();
                PlayEntrance();
            };
            // The services are static and outlive the window, so the Closed handler must remove
            // these subscriptions. Otherwise the window stays referenced and gets repainted after
            // it has closed.
            ThemeService.ThemeChanged += OnThemeChanged;
            AppearanceService.Changed += OnThemeChanged;
            ClearGlassService.SurfacePolicyChanged += OnThemeChanged;
            Closed += (_, _) =>
            {
                ThemeService.ThemeChanged -= OnThemeChanged;
                AppearanceService.Changed -= OnThemeChanged;
                ClearGlassService.SurfacePolicyChanged -= OnThemeChanged;
            };
        }

        private void OnThemeChanged()
        {
            // Theme events may be raised off the UI thread. Invoke runs ApplyTheme synchronously
            // on the dispatcher, because Shell may only be touched there.
            if (Dispatcher.CheckAccess())
                ApplyTheme();
            else
                Dispatcher.Invoke(ApplyTheme);
        }

        /// <summary>按当前主题把宿主 Shell 染成对应色系（深蓝 / 清透浅色）。</summary>
        public void ApplyTheme()
        {
            // When clear glass repaints the window successfully, the theme-based colours below are
            // skipped.
            if (ClearGlassService.Enabled && ClearGlassService.TryRepaintWindow(this))
                return;

            var dark = ThemeService.IsDark;
            // Theme ids are lowercased so the switch matches regardless of case. An unknown light
            // id falls through to the default colour.
            var id = ThemeService.CurrentTheme.Id.ToLowerInvariant();
            if (dark)
            {
                Shell.Background = ClearGlassService.Background(new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xEA, 0x16, 0x1E, 0x2B)));
                Shell.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            }
            else
            {
                var shellBg = id switch
                {
                    "mint" => System.Windows.Media.Color.FromArgb(0xF2, 0xEE, 0xF9, 0xF4),
                    "sakura" => System.Windows.Media.Color.FromArgb(0xF2, 0xFF, 0xF2, 0xF6),
                    "azure" => System.Windows.Media.Color.FromArgb(0xF2, 0xF0, 0xF6, 0xFF),
                    "liquid" => System.Windows.Media.Color.FromArgb(0xEB, 0xED, 0xF7, 0xFF),
                    "lavender" => System.Windows.Media.Color.FromArgb(0xF2, 0xF5, 0xF0, 0xFA),
                    _ => System.Windows.Media.Color.FromArgb(0xF0, 0xF6, 0xF9, 0xFD)
                };
                Shell.Background = ClearGlassService.Background(
                    new System.Windows.Media.SolidColorBrush(shellBg));
                Shell.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF));
            }
        }

        private void PlayEntrance()
        {
            // Scale and fade start and end at the same moments: both last 180ms, use the same
            // easing, and scale from the centre.
            var transform = new System.Windows.Media.ScaleTransform(0.98, 0.98);
            Shell.RenderTransform = transform;
            Shell.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            var scaleAnim = new DoubleAnimation(0.98, 1.0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = ease
            };
            var opacityAnim = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = ease
            };

            transform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnim);
            transform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnim);
            // Opacity is zeroed before the animation begins so no full-opacity frame shows. The
            // animation then holds the final value of 1.
            Shell.Opacity = 0.0;
            Shell.BeginAnimation(Border.OpacityProperty, opacityAnim);
        }

        private void OnDragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException when the left button is no longer down
                // by the time it runs; that case is ignored.
                try { DragMove(); } catch (InvalidOperationException) { }
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
