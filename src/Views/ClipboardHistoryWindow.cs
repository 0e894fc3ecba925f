/*
 * Hosts ClipboardHistoryView in an acrylic-backed window that hides instead of closing. Closing is
 * cancelled unless the dispatcher is shutting down, so the same window and view are reused, and
 * only a real Closed unhooks the theme handler and disposes the view.
 */
using SydaFen.Services;
using SydaFen.Services.Appearance;
using System.Windows;
using System.Windows.Input;

namespace SydaFen.Views;

public sealed class ClipboardHistoryWindow : Window
{
    private readonly ClipboardHistoryView _view;

    public ClipboardHistoryWindow(ClipboardHistoryService history)
    {
        Title = "剪贴板 · SydaFen 工作台";
        Width = 920;
        Height = 650;
        MinWidth = 440;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BackdropService.ApplyGlass(this, BackdropService.BackdropKind.Acrylic, transparentBackground: true);
        DesktopSurfacePalette.Apply(this, true);
        // A resource reference, so the background follows Desktop.Surface whenever the palette is
        // reapplied.
        this.SetResourceReference(BackgroundProperty, "Desktop.Surface");
        _view = new ClipboardHistoryView(history);
        Content = _view;
        ThemeService.ThemeChanged += OnThemeChanged;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
        Closing += (_, e) => { if (!Application.Current!.Dispatcher.HasShutdownStarted) { e.Cancel = true; Hide(); } };
        Closed += (_, _) =>
        {
            ThemeService.ThemeChanged -= OnThemeChanged;
            _view.Dispose();
        };
    }

    private void OnThemeChanged()
    {
        // Queues the palette reapplication on the window's dispatcher instead of running it inside
        // the ThemeChanged callback.
        _ = Dispatcher.BeginInvoke(() => DesktopSurfacePalette.Apply(this, true));
    }
}
