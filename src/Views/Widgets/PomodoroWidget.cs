/*
 * A desktop pomodoro card that shows the phase and today's count, a centred countdown and a
 * control bar revealed on hover. Presets 1 and 2 add a topic box, and preset 2 adds four cycle
 * dots. All timer state lives in the app's PomodoroService, and the control never runs its own
 * timer. Render rebuilds the whole visual tree and reassigns the element fields, then calls
 * Refresh, which reads the service and writes text, glyphs and dot fills. Buttons, keys and menu
 * items call straight into the service, whose Changed event then drives the refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 番茄钟桌面小组件。
/// 阶段 + 今日计数的状态行、居中倒计时、鼠标悬浮浮出的控制条；M / L 档再加话题行，L 档再加周期刻度点。
/// 阶段倒计时只走 <see cref="PomodoroService"/> 的变更通知；本控件只刷新、不自建定时器。
/// 配色走 <see cref="ApplyAppearance"/> 派生；卡片圆角 22 裁切，表面透明。
/// 右键菜单见 <see cref="AddMenuItems"/>。
/// </summary>
public sealed class PomodoroWidget : UserControl, IDisposable, IWidgetSizeAware, IWidgetMenuProvider
{
    /// <summary>
    /// The 22 radius must match the clip geometry rebuilt on every resize, because the corner
    /// radius alone does not clip child content.
    /// </summary>
    private readonly Border _surface = new() { CornerRadius = new CornerRadius(22) };
    private readonly WidgetInstance _instance;
    private readonly SolidColorBrush _ink = new();        // 主文 / 大字（白玻璃）
    private readonly SolidColorBrush _secondary = new();  // 次级文
    private readonly SolidColorBrush _accent = new();     // 当前阶段色
    private readonly SolidColorBrush _paper = new();      // 卡纸
    private readonly SolidColorBrush _track = new();      // 刻度底
    /// <summary>
    /// Only Render fills this, and only at preset 2, so at smaller presets the loop in Refresh
    /// paints nothing.
    /// </summary>
    private readonly List<Border> _dots = new();
    /// <summary>
    /// Always clamped to 0..2 (S, M, L); Render reads it to pick the time font size and to decide
    /// whether to add the topic box and dots.
    /// </summary>
    private int _preset;
    /// <summary>
    /// Dispose sets this once; event handlers and SetControlsVisible check it so that late
    /// callbacks do nothing after teardown.
    /// </summary>
    private bool _disposed;

    // 引用在 Render() 里赋值；重绘时被替换。
    private TextBlock _time;
    private TextBlock _phase;
    private TextBlock _today;
    private TextBlock _playGlyph;
    private TextBlock _muteGlyph;
    private Border _controlsBar;
    private TextBox _topic;

    private static readonly FontFamily Mdl = new("Segoe MDL2 Assets");
    /// <summary>
    /// This is looked up on every access rather than cached, so Dispose unsubscribes from whatever
    /// instance App holds at that moment.
    /// </summary>
    private PomodoroService Svc => App.CurrentApp.Pomodoro;

    public PomodoroWidget(WidgetInstance instance)
    {
        _instance = instance;
        // A stored preset of 5 becomes 2 and -1 becomes 0, so Render's preset tests only ever see
        // 0, 1 or 2.
        _preset = Math.Clamp(instance.SizePreset, 0, 2);   // S / M / L
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Content = _surface;

        // Rebuilding the clip on each resize keeps children inside the rounded corners; a clip
        // from an earlier size would crop or expose the edges.
        _surface.SizeChanged += delegate
        {
            _surface.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, _surface.ActualWidth, _surface.ActualHeight), 22, 22);
        };
        _surface.MouseEnter += delegate { SetControlsVisible(true); };
        _surface.MouseLeave += delegate { SetControlsVisible(false); };
        PreviewKeyDown += OnPreviewKeyDown;

        // The brushes need colours before Render hands them to labels, and Render ends with
        // Refresh, so the first frame is already filled in.
        ApplyAppearance();
        Render();
        AppearanceService.Changed += OnAppearance;
        ThemeService.ThemeChanged += OnAppearance;
        // This subscription comes after Render because OnServiceChanged calls Refresh, which
        // dereferences the element fields Render assigned.
        Svc.Changed += OnServiceChanged;
    }

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>按专注/短休/长休派生强调色，文字统一白色。</summary>
    private void ApplyAppearance()
    {
        var settings = App.CurrentApp.Settings;
        double textOpacity = AppearanceService.WidgetTextOpacity;
        bool dark = ThemeService.IsDark;

        Color white = Colors.White;

        _ink.Color = white; _ink.Opacity = 1;
        _secondary.Color = white; _secondary.Opacity = 1;
        // Focus, short break and every other phase each get their own accent, and Phase changes
        // over time, which is why OnServiceChanged reapplies appearance before refreshing.
        _accent.Color = C(Svc.Phase == PomodoroPhase.Focus ? "#E8563F" :
                          Svc.Phase == PomodoroPhase.ShortBreak ? "#34C759" : "#2E7CF6");
        _accent.Opacity = textOpacity;
        // The dot track is faint white at 55% of the widget text opacity; a text opacity of 0.8
        // gives 0.44.
        _track.Color = Color.FromArgb(56, 255, 255, 255); _track.Opacity = textOpacity * 0.55;

        _surface.Background = ClearGlassService.Background(Brushes.Transparent, "ApplyAppearance:_surface.Background:Brushes.Transparent");
        _surface.BorderBrush = Brushes.Transparent;
        _surface.BorderThickness = new Thickness(0);
    }

    private static TextBlock Label(string value, double size, Brush brush, bool bold = false) =>
        new() { Text = value, FontSize = size, Foreground = brush,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    private static TextBlock MdlText(string glyph) => new()
    {
        Text = glyph, FontFamily = Mdl, FontSize = 13, Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Builds the entire content from scratch: it clears the dots and nulls the topic and bar
    /// references first, so no field keeps pointing into the previous tree, then assigns fresh
    /// elements.
    /// </summary>
    private void Render()
    {
        _dots.Clear();
        _topic = null;
        _controlsBar = null;

        var root = new Grid { Margin = new Thickness(14, 10, 14, 10) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 状态行
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 计时
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 控制条

        // 状态行：阶段名 + 今日计数（S 档也留）。
        var top = new DockPanel();
        _phase = Label("", 12, _accent, bold: true);
        _today = Label("", 11, _secondary);
        // The last DockPanel child fills the remaining width, so the count is docked right and
        // added first, and the phase label takes the rest.
        DockPanel.SetDock(_today, Dock.Right);
        top.Children.Add(_today);
        top.Children.Add(_phase);
        Grid.SetRow(top, 0);
        root.Children.Add(top);

        // 居中时间。
        var ringHost = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // The font size depends on the preset: 38 at S, 40 at M and 58 at L.
        _time = new TextBlock
        {
            FontSize = _preset == 2 ? 58 : (_preset == 1 ? 40 : 38),
            FontWeight = FontWeights.Light,
            Foreground = _ink,
            TextAlignment = TextAlignment.Center,
        };
        ringHost.Children.Add(_time);
        if (_preset == 2)
        {
            // L 档 4 个刻度点（按 CycleCount 点亮）。
            var dotsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                                             Margin = new Thickness(0, 8, 0, 0) };
            // There are always exactly four dots; Refresh lights the first CycleCount of them.
            for (int i = 0; i < 4; i++)
            {
                var d = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4),
                                     Margin = new Thickness(3, 0, 3, 0), Background = ClearGlassService.Background(_track, "Render:Background:_track") };
                _dots.Add(d);
                dotsPanel.Children.Add(d);
            }
            ringHost.Children.Add(dotsPanel);
        }
        Grid.SetRow(ringHost, 1);
        root.Children.Add(ringHost);

        // 控制条（悬浮浮出；始终占位，靠透明度+HitTest 切显隐，避免“浮出”推动卡片重排）。
        var footer = new StackPanel();
        // Only M and L get a topic box; at S, _topic stays null.
        if (_preset > 0)
        {
            // 话题（M / L 档）：Enter 保存并失焦，失焦自动保存。
            var topic = new TextBox
            {
                Text = Svc.Topic, FontSize = 12,
                Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 6),
                Background = ClearGlassService.Background(Brushes.Transparent, "Render:Background:Brushes.Transparent"), Foreground = _ink,
                BorderBrush = _track, MaxLength = 120,
                ToolTip = "你现在在做什么？（单行，回车保存）",
            };
            topic.KeyDown += delegate(object _, KeyEventArgs e)
            {
                // Only Enter is marked handled, so every other key goes on to normal text editing
                // in the box.
                if (e.Key == Key.Enter)
                {
                    Svc.SetTopic(topic.Text);
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
            };
            // Any focus loss also saves, so clicking elsewhere commits the edited text without
            // pressing Enter.
            topic.LostFocus += delegate { Svc.SetTopic(topic.Text); };
            _topic = topic;
            footer.Children.Add(topic);
        }
        // The control bar is added at every preset, below the topic box when there is one.
        footer.Children.Add(BuildControls());
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        _surface.Child = root;
        Refresh();
    }

    private UIElement BuildControls()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // This glyph is kept in a field so Refresh can swap it whenever Running changes.
        _playGlyph = MdlText("\uE768");
        row.Children.Add(IconButton(_playGlyph, "开始 / 暂停（Space 或 Ctrl+Alt+P）", () => Svc.ToggleRunning()));
        row.Children.Add(IconButton(MdlText("\uE893"), "跳过当前阶段", () => Svc.Skip()));
        row.Children.Add(IconButton(MdlText("\uE7A7"), "重置本阶段（Esc）", () => Svc.Reset()));
        // The starting glyph follows Muted, and Refresh keeps it in step after that.
        _muteGlyph = MdlText(Svc.Muted ? "\uE74F" : "\uE767");
        row.Children.Add(IconButton(_muteGlyph, "完成提示音 开/关", () => Svc.SetMuted(!Svc.Muted)));

        // The bar starts invisible and ignores hit tests, yet it still takes layout space, so
        // showing it on hover only changes opacity and never resizes the card.
        var bar = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(6, 2, 6, 2),
            Background = ClearGlassService.Background(new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0)), "BuildControls:Background:new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0))"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
            Opacity = 0, IsHitTestVisible = false,   // 悬浮时才显示
        };
        _controlsBar = bar;
        return bar;
    }

    private static Button IconButton(TextBlock glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = glyph, MinWidth = 30, MinHeight = 26, Margin = new Thickness(2, 0, 2, 0),
            Background = ClearGlassService.Background(Brushes.Transparent, "IconButton:Background:Brushes.Transparent"), BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = tip,
        };
        // Because the button is not focusable, a click does not move keyboard focus onto it.
        button.Focusable = false;
        // The click is marked handled so it stops at the button, and then the service action runs.
        button.Click += delegate(object _, RoutedEventArgs e) { e.Handled = true; action(); };
        return button;
    }

    private void SetControlsVisible(bool visible)
    {
        // Mouse events can arrive before BuildControls has run or after Dispose; both cases return
        // here.
        if (_controlsBar == null || _disposed) return;
        // 显隐：opacity 150ms 渐变，隐藏时关闭 HitTest（布局占位不动）。
        _controlsBar.IsHitTestVisible = visible;
        // No From value is given, so the animation starts from the current opacity; a leave during
        // a fade-in reverses smoothly from wherever the fade had reached.
        var anim = new DoubleAnimation(visible ? 1 : 0, TimeSpan.FromMilliseconds(150));
        _controlsBar.BeginAnimation(OpacityProperty, anim);
    }

    /// <summary>整块刷新：时间/阶段/按钮图标/今日/刻度点。由服务变更驱动。</summary>
    private void Refresh()
    {
        // Everything shown is read fresh from the service, so repeated calls are harmless; this
        // needs Render to have assigned the time, phase, count and play-glyph fields.
        _time.Text = PomodoroService.Format(Svc.Remaining);
        // The paused suffix is appended whenever the timer is not running.
        _phase.Text = PomodoroService.PhaseName(Svc.Phase) + (Svc.Running ? "" : " · 暂停");
        _today.Text = $"今日 {Svc.TodayCount} 个";
        _playGlyph.Text = Svc.Running ? "\uE769" : "\uE768";
        if (_muteGlyph != null) _muteGlyph.Text = Svc.Muted ? "\uE74F" : "\uE767";

        // A CycleCount of 6 lights all four dots and a negative count lights none.
        int filled = Math.Clamp(Svc.CycleCount, 0, 4);
        for (int i = 0; i < _dots.Count; i++)
            _dots[i].Background = ClearGlassService.Background(i < filled ? _accent : _track, "Refresh:_dots[i].Background:i < filled ? _accent : _track");
    }

    private void OnServiceChanged()
    {
        if (_disposed) return;
        // Service events may arrive on another thread, so the handler re-posts itself to the UI
        // dispatcher and returns; the _disposed check runs again when the posted call executes.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnServiceChanged)); return; }
        // Appearance is applied first because the accent colour depends on the phase that just
        // changed.
        ApplyAppearance();
        Refresh();
    }

    private void OnAppearance()
    {
        if (_disposed) return;
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnAppearance)); return; }
        // Unlike OnServiceChanged, no Refresh follows; labels that hold the shared brush fields
        // pick up the new colours directly.
        ApplyAppearance();
    }

    /// <summary>
    /// As a preview handler, this sees keys from anywhere inside the widget before its children do.
    /// Keys that come from the topic box are left alone, so Space and Esc behave normally while
    /// typing.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space 开始/暂停，Esc 重置；话题框内不抢键。
        if (e.OriginalSource is TextBox) return;
        if (e.Key == Key.Space)
        {
            Svc.ToggleRunning();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Svc.Reset();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The host calls this with the new preset; it clamps the value like the constructor and
    /// rebuilds the whole tree, which also reruns Refresh.
    /// </summary>
    public void OnSizeChanged(int preset)
    {
        _preset = Math.Clamp(preset, 0, 2);
        Render();
    }

    /// <summary>
    /// Adds items to a menu the caller owns; the start/pause header is fixed from Running at the
    /// moment the items are added.
    /// </summary>
    public void AddMenuItems(ContextMenu menu)
    {
        var playing = new MenuItem { Header = Svc.Running ? "暂停" : "开始", FontWeight = FontWeights.SemiBold };
        playing.Click += delegate { Svc.ToggleRunning(); };
        menu.Items.Add(playing);
        var skip = new MenuItem { Header = "跳过当前阶段" };
        skip.Click += delegate { Svc.Skip(); };
        menu.Items.Add(skip);
        var reset = new MenuItem { Header = "重置本阶段" };
        reset.Click += delegate { Svc.Reset(); };
        menu.Items.Add(reset);
        menu.Items.Add(new Separator());
        var mini = new MenuItem { Header = "迷你悬浮窗（Ctrl+Alt+O）" };
        mini.Click += delegate { PomodoroMiniWindow.Toggle(); };
        menu.Items.Add(mini);
        var mute = new MenuItem { Header = "完成提示音", IsCheckable = true, IsChecked = !Svc.Muted };
        // A checkable MenuItem flips IsChecked before Click fires, so the new checked state means
        // sound on and is inverted into Muted.
        mute.Click += delegate { Svc.SetMuted(!mute.IsChecked); };
        menu.Items.Add(mute);
        menu.Items.Add(new Separator());
    }

    /// <summary>
    /// Safe to call more than once; it unhooks the static AppearanceService and ThemeService
    /// events, which would otherwise keep this control reachable, plus the service and key
    /// subscriptions.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        AppearanceService.Changed -= OnAppearance;
        ThemeService.ThemeChanged -= OnAppearance;
        Svc.Changed -= OnServiceChanged;
        PreviewKeyDown -= OnPreviewKeyDown;
    }
}
