/*
 * Builds, in code, a borderless sign-in window whose card holds the account panel in login-gate
 * mode below a draggable title bar with brand and close button. The window repaints its card on
 * theme, appearance, glass and wallpaper events and drops those static subscriptions when it
 * closes. Success comes either from the panel's event or from an already authenticated service
 * found once loaded. It sets a one-shot flag and closes the window asynchronously before handing
 * control back to the app. Closing without that flag while the app is still unauthenticated shuts
 * the application down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using SydaFen.Services;
using SydaFen.Services.Account;
using SydaFen.Services.Appearance;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

/// <summary>Full-window sign-in surface shown while FenriNor's main interface is locked.</summary>
public sealed class AuthGateWindow : Window
{
    private readonly AccountPanel _accountPanel;
    /// <summary>
    /// Kept so ApplyMaterial can repaint the card after construction.
    /// </summary>
    private readonly Border _windowFrame;
    /// <summary>
    /// Set before the close is queued, so the Closed handler can tell a successful exit from a user
    /// close and skip shutdown.
    /// </summary>
    private bool _authenticatedOrBypassed;

    public AuthGateWindow(ISupabaseAuthService? authService = null)
    {
        Title = "FenriNor 登录与访问授权";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = false;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 480;
        Height = 670;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
        // The palette is always applied in dark mode, here and again on every theme change.
        DesktopSurfacePalette.Apply(this, isInDarkMode: true);

        // The 14-unit margin leaves a transparent edge around the card in which its drop shadow
        // can draw inside the window bounds.
        var root = new Grid { Margin = new Thickness(14) };
        var frame = new Border
        {
            Name = "AuthGateFrame",
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.28, Color = Colors.Black }
        };
        _windowFrame = frame;
        // These dynamic references follow palette changes until ApplyMaterial replaces the
        // background with a local brush.
        frame.SetResourceReference(Border.BackgroundProperty, "Desktop.Card");
        frame.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var titleBar = new Grid
        {
            Height = 44,
            Margin = new Thickness(18, 12, 14, 0),
            Background = Brushes.Transparent
        };
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws if the left button is not down, so the state is checked first and
            // any failure is ignored, leaving the window where it is.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            try { DragMove(); }
            catch { }
        };
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleCluster = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        UIElement logo;
        // If building the bundled image throws, a font glyph on the gradient badge stands in so
        // the title bar still renders.
        try
        {
            logo = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/FenriNor;component/Resources/app.png")),
                Stretch = Stretch.UniformToFill
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
        }
        catch
        {
            logo = new TextBlock
            {
                Text = "\uE80F",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        var badge = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(7), ClipToBounds = true, Margin = new Thickness(0, 0, 9, 0),
            Background = new LinearGradientBrush(Color.FromRgb(56, 189, 248), Color.FromRgb(79, 70, 229), new Point(0, 0), new Point(1, 1)),
            Child = logo
        };
        titleCluster.Children.Add(badge);
        var brandText = new TextBlock
        {
            Text = "FenriNor",
            FontSize = 16.5,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        brandText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        titleCluster.Children.Add(brandText);
        var kickerPill = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(9, 2.5, 9, 2.5),
            Margin = new Thickness(10, 0, 0, 0),
            BorderThickness = new Thickness(0.8),
            VerticalAlignment = VerticalAlignment.Center
        };
        kickerPill.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
        kickerPill.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        var kickerBadge = new TextBlock { Text = "登录与访问授权", FontSize = 11, FontWeight = FontWeights.SemiBold };
        kickerBadge.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        kickerPill.Child = kickerBadge;
        titleCluster.Children.Add(kickerPill);
        Grid.SetColumn(titleCluster, 0);
        titleBar.Children.Add(titleCluster);

        var closeButton = new Button
        {
            Width = 28,
            Height = 28,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "关闭并退出 SydaFen",
            Content = new TextBlock
            {
                Text = "✕",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        closeButton.SetResourceReference(Control.ForegroundProperty, "Desktop.Muted");
        closeButton.SetResourceReference(Control.BackgroundProperty, "Desktop.Card");

        // The template replaces the standard button chrome with a round border that takes the
        // button's background by template binding and centres the content.
        var closeTemplate = new ControlTemplate(typeof(Button));
        var closeFrame = new FrameworkElementFactory(typeof(Border), "frame");
        closeFrame.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
        closeFrame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        closeFrame.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        var closePresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        closePresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        closePresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        closeFrame.AppendChild(closePresenter);
        closeTemplate.VisualTree = closeFrame;
        // On hover the named frame gets a translucent red brush and the button's foreground turns
        // white, which the glyph text inherits through the presenter.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(72, 239, 68, 68)), "frame"));
        hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        closeTemplate.Triggers.Add(hoverTrigger);
        closeButton.Template = closeTemplate;

        // Closing here goes through the Closed handler below, which exits the app if sign-in has
        // not completed.
        closeButton.Click += (_, _) => Close();
        Grid.SetColumn(closeButton, 1);
        titleBar.Children.Add(closeButton);
        Grid.SetRow(titleBar, 0);
        layout.Children.Add(titleBar);

        _accountPanel = new AccountPanel(authService, loginGateMode: true)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The panel reports success here; the flag in OnBypassOrSuccess stops this event and the
        // constructor's posted check from both acting.
        _accountPanel.AuthenticatedSuccessfully += OnBypassOrSuccess;
        Grid.SetRow(_accountPanel, 1);
        layout.Children.Add(_accountPanel);

        frame.Child = layout;
        root.Children.Add(frame);
        Content = root;
        // SourceInitialized is the first point at which the native handle exists for the backdrop
        // call.
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        // The panel brush is recomputed from the frame on load, on each move and on each resize.
        Loaded += (_, _) => ApplyMaterial();
        LocationChanged += (_, _) => ApplyMaterial();
        SizeChanged += (_, _) => ApplyMaterial();
        // These static events hold references to this window, so every subscription is removed in
        // the Closed handler.
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        ClearGlassService.Changed += OnThemeChanged;
        ClearGlassService.SurfacePolicyChanged += OnThemeChanged;
        WallpaperGlassService.Updated += OnWallpaperUpdated;

        if (authService is not null && authService.IsAuthenticated)
        {
            // The app may authenticate and leave this guard instance alive while hidden.
            // Handle that invariant when the gate is finally shown, not merely at construction.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(OnBypassOrSuccess));
        }

        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            ClearGlassService.Changed -= OnThemeChanged;
            ClearGlassService.SurfacePolicyChanged -= OnThemeChanged;
            WallpaperGlassService.Updated -= OnWallpaperUpdated;
            // Only a close before success, with the app still unauthenticated, shuts the app down;
            // after success the flag skips this.
            if (!_authenticatedOrBypassed && App.CurrentApp is { AuthService.IsAuthenticated: false } app)
                app.Shutdown();
        };
    }

    private void ApplyMaterial()
    {
        // Skipped while hidden or before the frame is connected to a presentation source; the next
        // load, move or resize applies the brush instead.
        if (!IsVisible || PresentationSource.FromVisual(_windowFrame) is null)
            return;
        // This local value replaces the Desktop.Card resource reference set in the constructor, so
        // later card repaints come only through this method.
        _windowFrame.Background = ClearGlassService.PanelBrush(_windowFrame);
    }

    private void OnWallpaperUpdated()
    {
        // The repaint is posted asynchronously, and nothing is queued once the dispatcher has
        // begun shutting down.
        if (Dispatcher.HasShutdownStarted)
            return;
        _ = Dispatcher.BeginInvoke(new Action(ApplyMaterial));
    }

    private void OnThemeChanged()
        => Dispatcher.Invoke(() =>
        {
            DesktopSurfacePalette.Apply(this, isInDarkMode: true);
            ApplyMaterial();
        });

    private void OnBypassOrSuccess()
    {
        // Both the panel event and the constructor's posted check can call this; only the first
        // call acts.
        if (_authenticatedOrBypassed)
            return;

        _authenticatedOrBypassed = true;
        // Run outside the complete Account.Client event stack. Closing this WPF window or
        // disposing its view synchronously from that point would be a re-entrant teardown.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            try { Close(); } catch { }
            // Runs after Close, so the app continues with the gate already closing.
            App.CurrentApp?.OnAuthCompleted();
        }));
    }
}
