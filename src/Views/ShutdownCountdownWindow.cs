/*
 * Shows a single topmost, non-activating card near the top-right corner of the work area that
 * counts down to a scheduled shutdown or sleep owned by ScheduledShutdownService. ShowFor
 * refreshes the visible instance tracked in a static field, or creates a new one if there is none.
 * Service and appearance events are queued through the dispatcher into SyncFromService and
 * ApplyMaterial, and the _closing flag turns those queued calls into no-ops once closing has
 * begun. SyncFromService closes the card when the plan is inactive, has no target, or is still
 * further away than the warning lead time. Texts change only when SyncFromService runs: on Loaded,
 * on a service Changed event, or from ShowFor; this class has no timer of its own.
 */
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace SydaFen.Views;

/// <summary>
/// Persistent warning window for the scheduled shutdown.
/// Only one instance is shown at a time.
/// </summary>
public sealed class ShutdownCountdownWindow : Window
{
    /// <summary>
    /// Cleared in Closed only when it still points at the instance being closed, so an older window
    /// closing late cannot clear a newer one.
    /// </summary>
    private static ShutdownCountdownWindow? _activeWindow;

    private readonly ScheduledShutdownService _service;

    private readonly Border _card;
    private readonly Border _badge;
    private readonly TextBlock _badgeGlyph;
    private readonly TextBlock _titleText;
    private readonly TextBlock _countdownText;
    private readonly TextBlock _targetText;
    private readonly TextBlock _tipText;
    private readonly Button _cancelBtn;
    private readonly Button _nowBtn;

    /// <summary>
    /// Set both by CloseSafely, before Close is called, and by the Closed handler.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Internal, so ShowFor is the public path and keeps the single-instance tracking.
    /// </summary>
    internal ShutdownCountdownWindow(ScheduledShutdownService service)
    {
        _service = service;

        Width = 344;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None when AllowsTransparency is true. The transparent window
        // lets only the rounded card and its shadow show; the card's 10-unit margin leaves space
        // for the shadow.
        AllowsTransparency = true;
        Background = ClearGlassService.Background(Brushes.Transparent, "ShutdownCountdownWindow:Background:Transparent");
        Topmost = true;
        ShowInTaskbar = false;
        // Together with WS_EX_NOACTIVATE, this keeps focus on the user's current window when the
        // card appears.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;

        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
                // The bits are ORed into the existing extended style so other style bits are kept.
                // WS_EX_TOOLWINDOW keeps the window out of the Alt+Tab list.
                NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE,
                    ex | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
            }
            BackdropService.DisableDwmBackdrop(this);
        };

        _card = new Border
        {
            Name = "ShutdownCountdownCard",
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(10)
        };
        _card.SetResourceReference(Border.BorderBrushProperty, "Glass.Border");
        _card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 20,
            ShadowDepth = 4,
            Opacity = 0.28
        };

        var rootPanel = new StackPanel();

        // Header row: [circle badge with warning glyph][title + target stack]
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal };

        _badgeGlyph = new TextBlock
        {
            Text = "\uE7E8",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A 26×26 box with a corner radius of 13 renders as a circle.
        _badge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = ClearGlassService.Background(new SolidColorBrush(System.Windows.Media.Color.FromArgb(56, 239, 68, 68)), "ShutdownBadge"),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _badgeGlyph
        };
        headerRow.Children.Add(_badge);

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _titleText = new TextBlock
        {
            Text = "即将自动关机",
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold
        };
        _titleText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        titleStack.Children.Add(_titleText);
        _targetText = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0) };
        _targetText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        titleStack.Children.Add(_targetText);
        headerRow.Children.Add(titleStack);

        rootPanel.Children.Add(headerRow);

        // Countdown line — dominant.
        _countdownText = new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 4)
        };
        _countdownText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
        rootPanel.Children.Add(_countdownText);

        _tipText = new TextBlock
        {
            Text = "请及时保存未完成的工作。点击“取消关机”可立即中止本次计划。",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        _tipText.SetResourceReference(TextBlock.ForegroundProperty, "Text.Secondary");
        rootPanel.Children.Add(_tipText);

        // Compact action row: cancel wins, the delay option stays in the
        // middle, and execute-now anchors the right edge as the only danger action.
        var actionGrid = new Grid();
        // The star weights are 1.1:1:0.9, with two fixed 6-unit gaps. Example: 344 minus the card
        // margin (20), border (2) and padding (32) leaves 290; minus the gaps, 278 is split into
        // about 101.9, 92.7 and 83.4.
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

        _cancelBtn = MakeActionButton("取消关机", accent: true, danger: false);
        _cancelBtn.Click += (_, _) =>
        {
            _service.Cancel();
            CloseSafely();
        };
        Grid.SetColumn(_cancelBtn, 0);
        actionGrid.Children.Add(_cancelBtn);

        var snoozeBtn = MakeActionButton("推迟15分", accent: false, danger: false);
        snoozeBtn.Click += (_, _) =>
        {
            // 15 is passed through unchanged; its unit is whatever Snooze defines.
            _service.Snooze(15);
            CloseSafely();
        };
        Grid.SetColumn(snoozeBtn, 2);
        actionGrid.Children.Add(snoozeBtn);

        _nowBtn = MakeActionButton("立即关机", accent: false, danger: true);
        _nowBtn.Click += (_, _) =>
        {
            // The card closes first and sets _closing, so any Changed events raised while the
            // action runs are dropped.
            CloseSafely();
            _service.ExecuteScheduledNow();
        };
        Grid.SetColumn(_nowBtn, 4);
        actionGrid.Children.Add(_nowBtn);

        rootPanel.Children.Add(actionGrid);

        _card.Child = rootPanel;
        Content = _card;

        var wa = SystemParameters.WorkArea;
        // Pins the right edge 16 units inside the work area, but never left of it. Example: an
        // area from 0 to 1920 gives Left = 1920 − 344 − 16 = 1560.
        Left = Math.Max(wa.Left, wa.Right - Width - 16);
        Top = wa.Top + 18;

        // The countdown and target texts stay empty until this first sync.
        Loaded += (_, _) =>
        {
            ApplyMaterial();
            SyncFromService();
        };

        // Service and static events are subscribed here, and the Closed handler removes them.
        _service.Changed += OnServiceChanged;
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        ClearGlassService.Changed += OnThemeChanged;
        ClearGlassService.SurfacePolicyChanged += OnThemeChanged;
        WallpaperGlassService.Updated += OnThemeChanged;
        Closed += (_, _) =>
        {
            // Makes callbacks already queued by BeginInvoke return at once.
            _closing = true;
            _service.Changed -= OnServiceChanged;
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            ClearGlassService.Changed -= OnThemeChanged;
            ClearGlassService.SurfacePolicyChanged -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnThemeChanged;
            if (ReferenceEquals(_activeWindow, this)) _activeWindow = null;
        };
    }

    /// <summary>
    /// Accent takes precedence over danger when both are set. The replacement template draws a
    /// border with a 10-unit radius around centred content, and template-binds Background,
    /// BorderBrush and BorderThickness so that the colours set here show. The template has no
    /// triggers, so hover and press produce no visual change.
    /// </summary>
    private static Button MakeActionButton(string text, bool accent, bool danger)
    {
        var btn = new Button
        {
            Content = text,
            Height = 32,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 12,
            FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderThickness = new Thickness(1)
        };
        if (accent)
        {
            btn.Background = ClearGlassService.Background(new SolidColorBrush(System.Windows.Media.Color.FromArgb(224, 10, 132, 255)), "ShutdownCancelBadge");
            btn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 255, 255, 255));
            btn.Foreground = Brushes.White;
        }
        else if (danger)
        {
            btn.Background = ClearGlassService.Background(new SolidColorBrush(System.Windows.Media.Color.FromArgb(54, 239, 68, 68)), "ShutdownDangerBadge");
            btn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 248, 113, 113));
            btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        }
        else
        {
            // Resource references follow theme resource swaps without reassignment.
            btn.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
            btn.SetResourceReference(Control.BorderBrushProperty, "Glass.Border");
            btn.SetResourceReference(Control.ForegroundProperty, "Text.Primary");
        }

        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);
        tpl.VisualTree = border;
        btn.Template = tpl;

        return btn;
    }

    private void OnThemeChanged()
    {
        // Skipped once closing or dispatcher shutdown has begun, so no repaint is queued against a
        // dead window.
        if (_closing || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(ApplyMaterial);
    }

    private void ApplyMaterial()
    {
        if (_closing) return;
        if (!ClearGlassService.Enabled)
        {
            // With glass off, the card uses a theme face tint at a fixed 0.9.
            _card.Background = new SolidColorBrush(StableGlassInk.FaceTint(ThemeService.PanelBackground, 0.9));
        }
        else
        {
            // Use the actual clear/liquid/frost brush, but keep a too-transparent
            // backdrop at least opaque enough for its text.
            var clearPanel = ClearGlassService.PanelBrush(_card);
            // Solid glass brushes with alpha below 190 of 255 are replaced by a tint at max(0.84,
            // GlobalOpacity): a GlobalOpacity of 0.6 gives 0.84, and 0.95 stays 0.95. Non-solid
            // brushes are always used as they are.
            if (clearPanel is SolidColorBrush cs &&
                cs.Color.A < 190)
            {
                _card.Background = new SolidColorBrush(StableGlassInk.FaceTint(
                    ThemeService.PanelBackground,
                    Math.Max(0.84, AppearanceService.GlobalOpacity)));
            }
            else
            {
                _card.Background = clearPanel;
            }
        }
        // Forces a layout pass so that the readability pass runs on a measured card that already
        // has its new background.
        _card.UpdateLayout();
        GlassReadability.Apply(_card);
    }

    private void OnServiceChanged()
    {
        if (_closing || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(SyncFromService);
    }

    internal void SyncFromService()
    {
        if (_closing) return;
        // The property pattern both rejects a null TargetAt and binds its value to target.
        if (!_service.IsActive || _service.TargetAt is not { } target)
        {
            CloseSafely();
            return;
        }

        var remaining = _service.Remaining;
        // The card exists only inside the warning window, so a snooze that moves the target beyond
        // the lead time closes it on the next sync.
        if (remaining > ScheduledShutdownPolicy.WarningLeadTime)
        {
            CloseSafely();
            return;
        }

        // Any action other than Sleep takes the shutdown texts, glyph and colours.
        bool isSleep = _service.TargetAction == ScheduledPowerTarget.Sleep;
        string verb = isSleep ? "休眠" : "关机";
        _titleText.Text = isSleep ? "即将自动休眠" : "即将自动关机";
        _badgeGlyph.Text = isSleep ? "\uE708" : "\uE7E8";

        // Keep the state colours inside the dialog rather than making urgency
        // jump to an unrelated screen corner or a native MessageBox.
        _badgeGlyph.Foreground = new SolidColorBrush(isSleep
            ? System.Windows.Media.Color.FromRgb(196, 181, 253)
            : System.Windows.Media.Color.FromRgb(248, 113, 113));
        _badge.Background = ClearGlassService.Background(new SolidColorBrush(isSleep
            ? System.Windows.Media.Color.FromArgb(62, 139, 92, 246)
            : System.Windows.Media.Color.FromArgb(56, 239, 68, 68)), "ShutdownBadge");
        _tipText.Text = "请留意当前任务进度。点击“取消" + verb + "”可立即中止本次计划。";
        _cancelBtn.Content = "取消" + verb;
        _nowBtn.Content = "立即" + verb;
        // Rounds up with a floor of 1. For example, 4.2 s shows 5, 0.3 s shows 1, and an already
        // passed target (−2 s) also shows 1.
        int seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
        _countdownText.Text = $"{seconds} 秒后{verb}";
        _targetText.Text = $"预计 {ScheduledShutdownPolicy.FormatTargetLabel(DateTimeOffset.Now, target)} 执行{verb} · 仅本次运行有效";
    }

    /// <summary>
    /// Repeated calls return early, and exceptions from Close are swallowed.
    /// </summary>
    private void CloseSafely()
    {
        if (_closing) return;
        _closing = true;
        try { Close(); } catch { /* shutdown edge */ }
    }

    public static void ShowFor(ScheduledShutdownService service)
    {
        try
        {
            // A visible instance is refreshed instead of opening a second card.
            if (_activeWindow is not null && _activeWindow.IsVisible)
            {
                _activeWindow.SyncFromService();
                return;
            }
            _activeWindow = new ShutdownCountdownWindow(service);
            _activeWindow.Show();
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown to the caller.
            App.Log($"定时关机提醒弹窗失败: {ex.Message}");
        }
    }
}
