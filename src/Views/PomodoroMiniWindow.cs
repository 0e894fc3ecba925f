/*
 * Two borderless, topmost WPF windows on top of the application's Pomodoro service.
 * PomodoroMiniWindow is a single floating pill that Toggle opens or closes; it shows the remaining
 * time, running state, phase colour and daily count, redraws whenever the service raises Changed,
 * and saves its dragged position back to the service. PomodoroNotifyWindow is a short-lived toast,
 * created through ShowFor or ShowAllocationFinished, that sits at the top-right of the work area
 * and closes itself after 12 seconds unless the pointer is over it. Buttons in both windows
 * forward their actions straight to the service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views
{
    /// <summary>番茄钟小窗（无边框置顶，用户自行放置）。</summary>
    public sealed class PomodoroMiniWindow : Window
    {
        /// <summary>
        /// Holds the one open mini window; it is cleared from Closed, so IsOpen and Toggle stay
        /// correct however the window is closed.
        /// </summary>
        private static PomodoroMiniWindow _current;
        private static readonly FontFamily Mdl = new("Segoe MDL2 Assets");
        private readonly TextBlock _time;
        private readonly TextBlock _playGlyph;
        private readonly Border _dot;

        public static bool IsOpen => _current != null;
        private PomodoroService Svc => App.CurrentApp.Pomodoro;

        public static void Toggle()
        {
            // A second Toggle closes the open window, and the Closed handler then resets _current.
            if (_current != null) { _current.Close(); return; }
            _current = new PomodoroMiniWindow();
            _current.Closed += (_, _) => _current = null;
            _current.Show();
        }

        private PomodoroMiniWindow()
        {
            Height = 42;
            // Height is fixed, and the width grows when the hover buttons are shown and shrinks
            // when they collapse.
            SizeToContent = SizeToContent.Width;  // 宽随内容(悬停时控制按钮出现会变宽)
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = ClearGlassService.Background(Brushes.Transparent);
            Topmost = true;
            ShowInTaskbar = false;
            // Together with non-focusable buttons, this lets the pill appear and be clicked
            // without taking focus from the user's current window.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;

            var card = new Border
            {
                CornerRadius = new CornerRadius(21),
                Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0xCC, 0x1C, 0x1C, 0x20))),
                Padding = new Thickness(12, 0, 10, 0)
            };
            var root = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _dot = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            root.Children.Add(_dot);
            _time = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 44
            };
            root.Children.Add(_time);

            var controls = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 0) };
            // Kept in a field so that OnChanged can swap the glyph between the running and paused
            // states.
            _playGlyph = MdlText("\uE768");
            controls.Children.Add(MiniButton(_playGlyph, "开始 / 暂停", () => Svc.ToggleRunning()));
            controls.Children.Add(MiniButton(MdlText("\uE893"), "跳过当前阶段", () => Svc.Skip()));
            controls.Children.Add(MiniButton(MdlText("\uE7A7"), "重置本阶段", () => Svc.Reset()));
            root.Children.Add(controls);
            card.Child = root;
            Content = card;

            // A press on a button must not start a drag, or the button would not receive its
            // click; DragMove returns after the mouse is released, so the position saved
            // afterwards is the final one.
            card.MouseLeftButtonDown += (_, e) =>
            {
                if (InButton(e.OriginalSource as DependencyObject)) return;
                DragMove();
                Svc.SetMiniPosition(Left, Top);
            };
            card.MouseEnter += (_, _) => controls.Visibility = Visibility.Visible;
            card.MouseLeave += (_, _) => controls.Visibility = Visibility.Collapsed;

            var wa = SystemParameters.WorkArea;
            // Saved coordinates win; otherwise the pill goes 180 px in from the work area's right
            // edge, but never less than 8 px from its left edge.
            Left = Svc.MiniLeft ?? Math.Max(wa.Left + 8, wa.Right - 160 - 20);
            Top = Svc.MiniTop ?? wa.Top + 20;

            // The handler is removed on close so the service does not keep updating a closed
            // window, and the direct call paints the first state.
            Svc.Changed += OnChanged;
            Closed += (_, _) => Svc.Changed -= OnChanged;
            OnChanged();
        }

        private void OnChanged()
        {
            // The service may raise Changed from a non-UI thread, so the update is re-posted to
            // this window's dispatcher.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnChanged); return; }
            _time.Text = PomodoroService.Format(Svc.Remaining);
            _playGlyph.Text = Svc.Running ? "\uE769" : "\uE768";
            // Focus and ShortBreak each have their own dot colour, and every other phase shares
            // the third colour.
            _dot.Background = ClearGlassService.Background(new SolidColorBrush(Svc.Phase switch
            {
                PomodoroPhase.Focus => Color.FromRgb(0xE8, 0x56, 0x3F),
                PomodoroPhase.ShortBreak => Color.FromRgb(0x34, 0xC7, 0x59),
                _ => Color.FromRgb(0x2E, 0x7C, 0xF6)
            }));
            ToolTip = $"番茄钟 · {PomodoroService.PhaseName(Svc.Phase)}{(Svc.Running ? "" : "（已暂停）")} · 今日 {Svc.TodayCount} 个";
        }

        private static TextBlock MdlText(string glyph) => new() { Text = glyph, FontFamily = Mdl, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };

        private static Button MiniButton(TextBlock glyph, string tip, Action action)
        {
            var b = new Button
            {
                Content = glyph,
                MinWidth = 26,
                MinHeight = 24,
                Margin = new Thickness(1, 0, 1, 0),
                Background = ClearGlassService.Background(Brushes.Transparent),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Focusable = false
            };
            // The click is marked handled so that ancestor Click handlers do not also react to it.
            b.Click += (_, e) => { e.Handled = true; action(); };
            return b;
        }

        /// <summary>
        /// Walks up from the element that was hit, using the visual parent for Visual nodes and the
        /// logical parent for others, such as text elements inside a TextBlock.
        /// </summary>
        private static bool InButton(DependencyObject node)
        {
            while (node != null)
            {
                if (node is Button) return true;
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
    }

    /// <summary>专注/休息结束时的自动关闭通知。</summary>
    public sealed class PomodoroNotifyWindow : Window
    {
        private readonly DispatcherTimer _autoClose;

        /// <summary>
        /// When allocationComplete is true, it replaces the title and body text, relabels the
        /// dismiss button, and leaves out the start button.
        /// </summary>
        private PomodoroNotifyWindow(PomodoroPhase finished, PomodoroPhase next, bool allocationComplete = false)
        {
            Width = 300;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = ClearGlassService.Background(Brushes.Transparent);
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;

            // 跟随系统主题配色
            bool dark = ThemeService.IsDark;
            var cardBg = ClearGlassService.Background(new SolidColorBrush(dark ? Color.FromRgb(0x25, 0x25, 0x28) : Colors.White));
            var titleFg = dark ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x22));
            var textFg = dark ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x40));
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = cardBg,
                BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x30, 0x00, 0x00, 0x00)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.25 }
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = allocationComplete ? "✓ 分配专注已完成" : finished == PomodoroPhase.Focus ? "🍅 专注完成，休息一下" : "⏰ 休息结束",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleFg
            });
            // Remaining is read once, when the toast is built, so the minutes shown do not update
            // while it is open.
            panel.Children.Add(new TextBlock
            {
                Text = allocationComplete
                    ? "本次分配时间已用完，事项不会自动标记完成。"
                    : $"下一阶段：{PomodoroService.PhaseName(next)} {App.CurrentApp.Pomodoro.Remaining.TotalMinutes:0.#} 分钟",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = textFg,
                Margin = new Thickness(0, 4, 0, 10)
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var start = new Button { Content = "开始" + PomodoroService.PhaseName(next), Padding = new Thickness(14, 6, 14, 6), Cursor = Cursors.Hand };
            // Toggles the service's running state and then closes the toast.
            start.Click += (_, _) => { App.CurrentApp.Pomodoro.ToggleRunning(); Close(); };
            var later = new Button { Content = allocationComplete ? "知道了" : "稍后", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand };
            later.Click += (_, _) => Close();
            if (!allocationComplete)
            {
                actions.Children.Add(start);
            }
            actions.Children.Add(later);
            panel.Children.Add(actions);
            card.Child = panel;
            Content = card;

            var wa = SystemParameters.WorkArea;
            // Uses the fixed Width of 300 to keep an 18 px margin from the work area's right and
            // top edges.
            Left = wa.Right - Width - 18;
            Top = wa.Top + 18;

            // The countdown starts on Loaded, stops while the pointer is over the toast, resumes
            // when it leaves, and is stopped on close so it cannot fire on a closed window.
            _autoClose = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _autoClose.Tick += (_, _) => Close();
            MouseEnter += (_, _) => _autoClose.Stop();
            MouseLeave += (_, _) => _autoClose.Start();
            Loaded += (_, _) => _autoClose.Start();
            Closed += (_, _) => _autoClose.Stop();
        }

        public static void ShowAllocationFinished()
        {
            // The phase arguments only feed the start button's label, which is not shown in this
            // mode; failures are logged rather than thrown back to the caller.
            try { new PomodoroNotifyWindow(PomodoroPhase.Focus, PomodoroPhase.Focus, true).Show(); }
            catch (Exception ex) { App.Log("分配专注通知失败: " + ex.Message); }
        }

        public static void ShowFor(PomodoroPhase finished, PomodoroPhase next)
        {
            try { new PomodoroNotifyWindow(finished, next).Show(); }
            catch (Exception ex) { App.Log("番茄通知失败: " + ex.Message); }
        }
    }
}
