/*
 * Builds a borderless sign-in gate window that hosts an AccountPanel in gate mode, under a
 * draggable header with a close button. When the panel raises AuthenticatedSuccessfully, or when a
 * service passed in is already authenticated at construction, OnBypassOrSuccess sets
 * _authenticatedOrBypassed once, closes the window and then calls App.CurrentApp.OnAuthCompleted.
 * If the window closes without that flag and the app's own auth service is still unauthenticated,
 * the Closed handler exits the app. The window subscribes to several static appearance events and
 * removes them on close; every one of them ends up reapplying the fixed white palette rather than
 * following the theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

/// <summary>纯白登录与访问授权窗口。</summary>
public sealed class AuthGateWindow : Window
{
    /// <summary>
    /// Created in gate mode; its AuthenticatedSuccessfully event is the normal route into
    /// OnBypassOrSuccess.
    /// </summary>
    private readonly AccountPanel _accountPanel;
    /// <summary>
    /// Kept so ApplyMaterial can reset its background and check that it is attached to a
    /// presentation source.
    /// </summary>
    private readonly Border _windowFrame;
    /// <summary>
    /// Set once by OnBypassOrSuccess so repeated signals act once and so the Closed handler treats
    /// the close as a success rather than an exit; UpdateNoticeAndRefresh clears it again.
    /// </summary>
    private bool _authenticatedOrBypassed;

    private static readonly SolidColorBrush PureWhite = Brushes.White;
    private static readonly SolidColorBrush PureBlack = Brushes.Black;
    /// <summary>
    /// Frozen brushes are immutable, so these static instances can be shared by every window and
    /// read from any thread.
    /// </summary>
    private static readonly SolidColorBrush LightBorder = FreezeBrush(new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)));
    private static readonly SolidColorBrush PlaceholderBlack =
        FreezeBrush(new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)));

    /// <summary>
    /// Returns the same brush after freezing it so it can be used inline in the static field
    /// initializers.
    /// </summary>
    private static SolidColorBrush FreezeBrush(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Writes the Desktop.* keys into the target's own resources, so lookups from inside the target
    /// find white surfaces, black text and a light grey border before any app-level values. It runs
    /// at construction and again on every appearance event, which keeps the gate white whatever
    /// theme is active.
    /// </summary>
    internal static void ApplyPureWhitePalette(FrameworkElement target)
    {
        target.Resources["Desktop.Surface"] = PureWhite;
        target.Resources["Desktop.Card"] = PureWhite;
        target.Resources["Desktop.AccentSoft"] = PureWhite;
        target.Resources["Desktop.Border"] = LightBorder;
        target.Resources["Desktop.Text"] = PureBlack;
        target.Resources["Desktop.Muted"] = PureBlack;
        target.Resources["Desktop.Placeholder"] = PlaceholderBlack;
        target.Resources["Desktop.Action"] = PureBlack;
        target.Resources["Desktop.Accent"] = PureBlack;
        target.Resources["Desktop.OnAccent"] = PureWhite;
    }

    public AuthGateWindow(SydaFen.Services.Account.ISupabaseAuthService? authService = null, string? initialNotice = null)
    {
        Title = "Momi Desk 登录与访问授权";
        // No chrome plus transparency leaves only the rounded, shadowed frame visible; the outer
        // grid's 28-unit margin gives the drop shadow room to draw inside the window bounds.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = false;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 508;
        Height = 710;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");

        ApplyPureWhitePalette(this);

        var outerGrid = new Grid { Margin = new Thickness(28) };

        var windowFrame = new Border
        {
            Name = "AuthGateFrame",
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            Background = PureWhite,
            BorderBrush = LightBorder
        };
        // RegisterName needs a name scope, and a window built in code has none of its own, so one
        // is attached first.
        NameScope.SetNameScope(this, new NameScope());
        RegisterName(windowFrame.Name, windowFrame);
        _windowFrame = windowFrame;
        windowFrame.Effect = new DropShadowEffect
        {
            BlurRadius = 20,
            ShadowDepth = 3,
            Opacity = 0.24,
            Color = Colors.Black
        };

        var contentGrid = new Grid();
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var headerPanel = new Grid
        {
            Height = 44,
            Margin = new Thickness(18, 12, 14, 0),
            Background = Brushes.Transparent
        };
        // The header stands in for a title bar. DragMove throws when the primary button is not
        // down, so the state check and the empty catch keep the handler from failing.
        headerPanel.MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        };
        headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        UIElement logoIcon;
        // If building the packed app image throws, a white glyph on the gradient tile is shown
        // instead.
        try
        {
            var bg = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/FenriNor;component/Resources/app.png")),
                Stretch = Stretch.Uniform,
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(bg,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            logoIcon = bg;
        }
        catch
        {
            logoIcon = new TextBlock
            {
                Text = "\uE80F",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        var logoIconContainer = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            Background = new LinearGradientBrush(
                Color.FromRgb(0x38, 0xBD, 0xF8), Color.FromRgb(0x4F, 0x46, 0xE5),
                new Point(0, 0), new Point(1, 1)),
            Child = logoIcon,
            Margin = new Thickness(0, 0, 9, 0)
        };
        titlePanel.Children.Add(logoIconContainer);

        var titleText = new TextBlock
        {
            Text = "Momi Desk",
            FontSize = 16.5,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = PureBlack
        };
        titlePanel.Children.Add(titleText);

        var subtitle = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 2.5, 9, 2.5),
            Margin = new Thickness(10, 0, 0, 0),
            BorderThickness = new Thickness(0.8),
            VerticalAlignment = VerticalAlignment.Center,
            Background = PureWhite,
            BorderBrush = LightBorder,
            Child = new TextBlock
            {
                Text = "登录与访问授权",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = PureBlack
            }
        };
        titlePanel.Children.Add(subtitle);

        Grid.SetColumn(titlePanel, 0);
        headerPanel.Children.Add(titlePanel);

        var closeButton = new Button
        {
            Width = 28,
            Height = 28,
            Cursor = Cursors.Hand,
            ToolTip = "关闭并退出 SydaFen",
            Foreground = PureBlack,
            Background = PureWhite,
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        // Replaces the button chrome with a rounded Border named "frame" whose background is
        // template-bound to the button; the hover trigger targets that name to apply a translucent
        // tint and turns the foreground white.
        var closeTemplate = new ControlTemplate(typeof(Button));
        var frameBorderFactory = new FrameworkElementFactory(typeof(Border), "frame");
        frameBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        frameBorderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frameBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        frameBorderFactory.AppendChild(contentPresenterFactory);
        closeTemplate.VisualTree = frameBorderFactory;
        var mouseOverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x48, 0xEF, 0x44, 0x44)), "frame"));
        mouseOverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        closeTemplate.Triggers.Add(mouseOverTrigger);
        closeButton.Template = closeTemplate;
        // Closing here goes through the Closed handler, which exits the app unless authentication
        // has completed.
        closeButton.Click += (_, _) => Close();

        Grid.SetColumn(closeButton, 1);
        headerPanel.Children.Add(closeButton);

        Grid.SetRow(headerPanel, 0);
        contentGrid.Children.Add(headerPanel);

        _accountPanel = new AccountPanel(authService, isGateMode: true, initialNotice: initialNotice)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The same handler is reached from the already-authenticated check below; its guard makes
        // the two paths act once.
        _accountPanel.AuthenticatedSuccessfully += OnBypassOrSuccess;
        Grid.SetRow(_accountPanel, 1);
        contentGrid.Children.Add(_accountPanel);

        windowFrame.Child = contentGrid;
        outerGrid.Children.Add(windowFrame);
        Content = outerGrid;

        // Each of these ends in ApplyMaterial, which only sets the frame back to white.
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        Loaded += (_, _) => ApplyMaterial();
        LocationChanged += (_, _) => ApplyMaterial();
        SizeChanged += (_, _) => ApplyMaterial();
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        ClearGlassService.Changed += OnThemeChanged;
        ClearGlassService.SurfacePolicyChanged += OnThemeChanged;
        WallpaperGlassService.Updated += OnWallpaperUpdated;

        // Queued rather than called directly, so Close and OnAuthCompleted run after the
        // constructor has returned.
        if (authService is not null && authService.IsAuthenticated)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(OnBypassOrSuccess));
        }

        // The static events would otherwise keep this window alive and call into it after closing.
        // A close without success exits the app only if the app's auth service also reports no
        // session.
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            ClearGlassService.Changed -= OnThemeChanged;
            ClearGlassService.SurfacePolicyChanged -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperUpdated;
            if (!_authenticatedOrBypassed)
            {
                // Checked against the app's own service because the service given to the
                // constructor may be null or a different instance.
                var app = App.CurrentApp;
                if (app is not null && !app.AuthService.IsAuthenticated)
                {
                    app.ExitApp();
                }
            }
        };
    }

    /// <summary>
    /// Lets the same gate be reused with a new notice: with the flag cleared, a later success
    /// closes and completes again, and a plain close exits again.
    /// </summary>
    internal void UpdateNoticeAndRefresh(string? notice)
    {
        _authenticatedOrBypassed = false;
        _accountPanel.ApplyExternalGateNotice(notice);
    }

    private void ApplyMaterial()
    {
        // Skips while hidden or before the frame has a presentation source, for example when
        // LocationChanged fires before Loaded.
        if (!IsVisible || PresentationSource.FromVisual(_windowFrame) is null)
        {
            return;
        }

        _windowFrame.Background = PureWhite;
    }

    /// <summary>
    /// Queues ApplyMaterial on the window's dispatcher without waiting, and does nothing once
    /// dispatcher shutdown has begun.
    /// </summary>
    private void OnWallpaperUpdated()
    {
        if (Dispatcher.HasShutdownStarted)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(ApplyMaterial));
    }

    private void OnThemeChanged()
    {
        // Invoke is synchronous: a caller on another thread waits until the palette is applied,
        // while a call on the UI thread runs inline.
        Dispatcher.Invoke(new Action(() =>
        {
            ApplyPureWhitePalette(this);
            ApplyMaterial();
        }));
    }

    /// <summary>
    /// Sets the flag before queuing the close, so the Closed handler sees success and does not exit
    /// the app. Errors from Close are swallowed so OnAuthCompleted still runs afterwards.
    /// </summary>
    private void OnBypassOrSuccess()
    {
        if (_authenticatedOrBypassed)
        {
            return;
        }
        _authenticatedOrBypassed = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            try
            {
                Close();
            }
            catch
            {
            }

            App.CurrentApp?.OnAuthCompleted();
        }));
    }
}
