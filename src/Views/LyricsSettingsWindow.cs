/*
 * Builds a borderless, transparent settings window that hosts a LyricsPanel inside a rounded
 * shell, with a custom header used to drag, minimize and close it. The constructor lays out a
 * two-row grid, made of a fixed header and a scrolling body, merges theme dictionaries and
 * subscribes to several static appearance events. Those events go through QueueShellRefresh, which
 * folds bursts into one background-priority dispatcher call to RefreshShellMaterial. Loading,
 * moving, resizing and header drags call RefreshShellMaterial directly. On close, every static
 * subscription is removed and the panel is disposed, because the static events would otherwise
 * keep holding this window's handler.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

/// <summary>
/// Standalone settings window for the media/desktop lyrics component. It
/// deliberately uses a separate <see cref="LyricsPanel"/> instance so the
/// settings scroll position, hover preview and search text never leak into
/// the desktop overlay.
/// </summary>
public sealed class LyricsSettingsWindow : Window
{
    private readonly Border _shell;
    private readonly Border _headerAccent;
    private readonly TextBlock _titleText;
    private readonly TextBlock _subtitleText;
    private readonly LyricsPanel _panel;
    /// <summary>
    /// True while a refresh is posted to the dispatcher but has not yet run. QueueShellRefresh
    /// drops further requests while it is set, so many events in a row produce a single refresh.
    /// </summary>
    private bool _refreshQueued;

    /// <summary>
    /// Forwards null as the lyrics service, so LyricsPanel is constructed without one.
    /// </summary>
    public LyricsSettingsWindow() : this(null)
    {
    }

    internal LyricsSettingsWindow(DesktopLyricsService? lyricsService)
    {
        var work = SystemParameters.WorkArea;
        Title = "音乐与歌词 · 小组件设置";
        // Work-area width minus 28, clamped to 540..680. For example, a 1366-wide work area gives
        // 1338, which becomes 680, and a 500-wide one gives 472, which becomes 540.
        Width = Math.Min(680, Math.Max(540, work.Width - 28));
        // Same clamp for height, within 560..780. A 728-high work area gives 700, which is kept.
        // MinHeight is lower than 560, so the user can shrink the window after it opens.
        Height = Math.Min(780, Math.Max(560, work.Height - 28));
        MinWidth = 540;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // WPF requires WindowStyle.None when AllowsTransparency is true, so these two settings go
        // together.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // The shell Panel owns the real material. Keep the native HWND clear so
        // no private backdrop leaks around the rounded edges.
        Background = Brushes.Transparent;
        // Keep the resize thumb for mouse users, but the shell remains a
        // compact three-region settings surface rather than a sidebar pile.
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;

        // Both dictionaries are optional: TryMergeDictionary swallows load failures. The palette
        // is applied here once and again on every shell refresh.
        TryMergeDictionary("/FenriNor;component/Themes/ClearGlassControls.xaml");
        TryMergeDictionary("/FenriNor;component/Themes/ScheduleControls.xaml");
        DesktopSurfacePalette.Apply(this, solidDefaultThisSession: true);

        // The 6px margin keeps the shell inset from the window edge, so part of the drop shadow
        // renders inside the transparent window area instead of being cut off at the edge.
        _shell = new Border
        {
            Name = "LyricsSettingsShell",
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Margin = new Thickness(6),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 4,
                Opacity = 0.28
            }
        };
        // A resource reference, unlike a one-time lookup, makes the border follow later
        // replacements of the "Glass.Border" resource. The other SetResourceReference calls here
        // work the same way.
        _shell.SetResourceReference(Border.BorderBrushProperty, "Glass.Border");
        StableGlassInk.SetEnabled(_shell, false);

        var root = new Grid();
        // Row 0 is the fixed 56px header; row 1 takes all remaining height for the scrolling
        // panel.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The explicit Transparent background makes the whole header hit-testable, so a press on
        // empty header space reaches the drag handler; a null background would let it fall
        // through.
        var header = new Border
        {
            Padding = new Thickness(20, 0, 14, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent
        };
        header.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
        header.MouseLeftButtonDown += OnHeaderMouseLeftButtonDown;

        var headerGrid = new Grid();
        // Three columns: accent icon (auto), title texts (star, fills the gap) and action buttons
        // (auto, right edge).
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _headerAccent = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            BorderThickness = new Thickness(1)
        };
        _headerAccent.SetResourceReference(Border.BackgroundProperty, "Desktop.AccentSoft");
        _headerAccent.SetResourceReference(Border.BorderBrushProperty, "Desktop.Accent");
        _headerAccent.Child = new TextBlock
        {
            Text = "\uE8D6",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White
        };
        headerGrid.Children.Add(_headerAccent);

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        _titleText = new TextBlock
        {
            Text = "音乐与歌词 · 小组件设置",
            FontSize = 15.5,
            FontWeight = FontWeights.SemiBold
        };
        _titleText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Text");
        _subtitleText = new TextBlock
        {
            Text = "媒体源控制 · 桌面悬浮歌词 · 视觉样式与同步微调",
            FontSize = 11.5,
            Margin = new Thickness(0, 2, 0, 0)
        };
        _subtitleText.SetResourceReference(TextBlock.ForegroundProperty, "Desktop.Muted");
        texts.Children.Add(_titleText);
        texts.Children.Add(_subtitleText);
        Grid.SetColumn(texts, 1);
        headerGrid.Children.Add(texts);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var minimize = CreateHeaderButton("\uE921", "最小化");
        minimize.Margin = new Thickness(0, 0, 6, 0);
        minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        var close = CreateHeaderButton("\uE8BB", "关闭 (Esc)", isClose: true);
        close.Click += (_, _) => Close();
        actions.Children.Add(minimize);
        actions.Children.Add(close);
        Grid.SetColumn(actions, 2);
        headerGrid.Children.Add(actions);

        header.Child = headerGrid;
        root.Children.Add(header);

        // The panel sits in a ScrollViewer with horizontal scrolling disabled, so its width
        // follows the viewport and only vertical scrolling happens.
        _panel = new LyricsPanel(lyricsService);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _panel
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        _shell.Child = root;

        // Gives the shell content its own adorner layer directly above it, for things such as
        // focus visuals.
        var adornerHost = new AdornerDecorator { Child = _shell };
        Content = adornerHost;

        // Disable the stock DWM backdrop before the first paint; the shell
        // border provides the material.
        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);
        Loaded += OnLoaded;
        LocationChanged += OnMovedOrResized;
        SizeChanged += OnMovedOrResized;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
        // All five static subscriptions go through the coalescing queue and are removed again in
        // OnWindowClosed.
        ClearGlassService.Changed += QueueShellRefresh;
        ClearGlassService.SurfacePolicyChanged += QueueShellRefresh;
        WallpaperGlassService.Updated += QueueShellRefresh;
        AppearanceService.Changed += QueueShellRefresh;
        ThemeService.ThemeChanged += QueueShellRefresh;
        Closed += OnWindowClosed;
        // Runs synchronously in the constructor so the shell has a background before the window is
        // first shown.
        RefreshShellMaterial();
    }

    /// <summary>
    /// Adds a relative resource-dictionary URI to this window's merged dictionaries. Any exception
    /// while creating or adding it is caught and ignored.
    /// </summary>
    private void TryMergeDictionary(string uri)
    {
        try
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
        }
        catch
        {
            // Missing theme files are not fatal: implicit styles simply fall back.
        }
    }

    /// <summary>
    /// Builds a 30x30 round button with its own template: a Border named "bd" with a corner radius
    /// of 15 (half the size, so it renders as a circle), holding a centred ContentPresenter. The
    /// tooltip also becomes the automation name. isClose selects only the hover colour.
    /// </summary>
    private static Button CreateHeaderButton(string glyph, string toolTip, bool isClose = false)
    {
        var button = new Button
        {
            Width = 30,
            Height = 30,
            ToolTip = toolTip,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1)
        };
        button.Content = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.SetResourceReference(Control.ForegroundProperty, "Desktop.Text");
        button.SetResourceReference(Control.BorderBrushProperty, "Desktop.Border");
        button.SetResourceReference(Control.BackgroundProperty, "Glass.Inset");
        AutomationProperties.SetName(button, toolTip);
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        // TemplatedParent bindings pass the button's own Background, BorderBrush and
        // BorderThickness into the template, so the resource references set above still take
        // effect.
        border.SetBinding(Border.BackgroundProperty, new Binding("Background")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        var hoverBackground = isClose
            ? new SolidColorBrush(Color.FromArgb(0xBE, 0xEF, 0x44, 0x44))
            : new SolidColorBrush(Color.FromArgb(0x48, 0xFF, 0xFF, 0xFF));
        // A frozen brush is immutable and can be shared by the trigger without change tracking.
        hoverBackground.Freeze();
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The setter targets the "bd" border by name and overrides the bound background only while
        // the mouse is over the button; it reverts when the mouse leaves.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBackground, "bd"));
        template.Triggers.Add(hover);
        button.Template = template;
        return button;
    }

    /// <summary>
    /// Starts a window drag from a header press unless the press came from inside a button.
    /// </summary>
    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        // Walks up the visual tree from the element actually hit; finding any ButtonBase ancestor
        // returns early, so clicking minimize or close does not start a drag.
        var source = e.OriginalSource as DependencyObject;
        while (source != null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
            try
            {
                // VisualTreeHelper.GetParent throws for objects that are not visuals, such as text
                // content elements. In that case the walk stops and the drag proceeds.
                source = VisualTreeHelper.GetParent(source);
            }
            catch
            {
                break;
            }
        }
        try
        {
            // DragMove returns only after the mouse button is released, so the refresh runs once,
            // for the final position.
            DragMove();
            RefreshShellMaterial();
        }
        catch (InvalidOperationException)
        {
            // Mouse capture can end before DragMove runs on a fast release.
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on Loaded, so placement works with the window's actual size before the material is
        // refreshed.
        WorkbenchPlacement.Fit(this);
        RefreshShellMaterial();
    }

    private void OnMovedOrResized(object? sender, EventArgs e)
    {
        // Skips refreshes while the window is hidden; OnLoaded covers the first visible refresh.
        if (IsVisible)
        {
            RefreshShellMaterial();
        }
    }

    private void QueueShellRefresh()
    {
        // Refuses to post work to a dispatcher that is shutting down, and ignores the request if a
        // refresh is already pending.
        if (_refreshQueued || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        _refreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                // The flag is cleared before refreshing, so an event raised during the refresh
                // queues another pass instead of being lost.
                _refreshQueued = false;
                RefreshShellMaterial();
            }));
    }

    /// <summary>
    /// Reapplies the palette, then replaces the shell background with ClearGlassService.PanelBrush,
    /// then re-themes the panel, all on the UI thread.
    /// </summary>
    private void RefreshShellMaterial()
    {
        DesktopSurfacePalette.Apply(this, solidDefaultThisSession: true);
        _shell.Background = ClearGlassService.PanelBrush(_shell);
        _panel.ApplyTheme();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        ClearGlassService.Changed -= QueueShellRefresh;
        ClearGlassService.SurfacePolicyChanged -= QueueShellRefresh;
        WallpaperGlassService.Updated -= QueueShellRefresh;
        AppearanceService.Changed -= QueueShellRefresh;
        ThemeService.ThemeChanged -= QueueShellRefresh;
        LocationChanged -= OnMovedOrResized;
        SizeChanged -= OnMovedOrResized;
        // The panel is disposed only here, after every subscription that could trigger a refresh
        // has been removed.
        _panel.Dispose();
    }
}
