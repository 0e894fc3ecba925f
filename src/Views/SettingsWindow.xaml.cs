/*
 * Hosts a SettingsPanel in a window that is hidden rather than closed, so one panel instance is
 * reused each time ShowSettings reloads its state and re-centres the window. The window hides on
 * an outside click, on the close button, or when it loses activation, and each of these paths
 * resumes the app's hotkeys first; the outside-click and deactivation paths skip hiding while a
 * snip is in progress. Theme and appearance events are queued onto the dispatcher and repaint both
 * the window and the panel. The Closed handler unsubscribes the static events and disposes the
 * panel.
 */
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SydaFen.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsPanel _panel;

    private void InitializeOutsideDismiss()
    {
        // The scope object is not stored. The predicate is false only while a snip is running, and
        // true when no app instance exists.
        new OutsideClickScope(
            this,
            () =>
            {
                App.CurrentApp?.ResumeHotkeys();
                Hide();
            },
            () => !(App.CurrentApp?.Snip.IsSnipping ?? false),
            SettingsShell);
    }

    public SettingsWindow()
    {
        InitializeComponent();
        InitializeOutsideDismiss();
        // The panel does not exist yet here, so this paints only the window; ApplyTheme repeats it
        // together with the panel on Loaded.
        DesktopSurfacePalette.Apply(this, true);

        _panel = new SettingsPanel(
            onRequestWidgets: () =>
            {
                Hide();
                App.CurrentApp?.ShowWidgetGallery();
            },
            onRequestOpenGlassStudio: () => App.CurrentApp?.OpenGlassStudio());

        SettingsHost.Content = _panel;

        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);

        Loaded += (_, _) =>
        {
            ApplyTheme();
            SydaFen.Services.Appearance.GlassReadability.Apply(this);
        };

        Deactivated += (_, _) =>
        {
            // The snip version is read before deferring so that CanDismiss can tell, at
            // ContextIdle, whether the snip state changed in between. IsVisible and IsActive are
            // checked again because the window may have been hidden or reactivated in the
            // meantime.
            if (SydaFen.Services.Snip.SnipDismissalGuard.IsSuppressed)
                return;
            long snipVersion = SydaFen.Services.Snip.SnipDismissalGuard.Version;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (IsVisible && !IsActive && SydaFen.Services.Snip.SnipDismissalGuard.CanDismiss(snipVersion))
                {
                    if (App.CurrentApp?.Snip.IsSnipping ?? false)
                        return;
                    App.CurrentApp?.ResumeHotkeys();
                    Hide();
                }
            });
        };

        // These are static events, so they are removed on Closed to let the window be collected.
        ThemeService.ThemeChanged += OnThemeChanged;
        AppearanceService.Changed += OnThemeChanged;
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= OnThemeChanged;
            AppearanceService.Changed -= OnThemeChanged;
            _panel.Dispose();
        };
    }

    public void ShowSettings()
    {
        _panel.LoadState();
        ApplyTheme();

        // Example: a 1920×1040 work area gives 920×720 at Left 500. A 300-wide area still yields
        // Width 360, which is wider than the area, so Left lands 30 left of it.
        var wa = SystemParameters.WorkArea;
        Width = Math.Min(920, Math.Max(360, wa.Width - 32));
        Height = Math.Min(720, Math.Max(320, wa.Height - 32));
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
        Show();
        WindowChromeService.ActivateForeground(this);
    }

    /// <summary>
    /// Deferred through the dispatcher so the handler also works when the event is raised off the
    /// UI thread.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.BeginInvoke(ApplyTheme);

    private void ApplyTheme()
    {
        DesktopSurfacePalette.Apply(this, true);
        // The shell gets a fallback panel brush only when the whole-window repaint reports
        // failure.
        if (!ClearGlassService.TryRepaintWindow(this))
            SettingsShell.Background = ClearGlassService.PanelBrush(SettingsShell);
        _panel.ApplyTheme();
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed;
            // that case is ignored.
            try { DragMove(); }
            catch (InvalidOperationException) { /* ignore drag race */ }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        App.CurrentApp?.ResumeHotkeys();
        Hide();
    }
}
