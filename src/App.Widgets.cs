/*
 * Starts the weather service, the desktop widget manager and the daily quote service, each
 * disposed at exit. It also opens the widget gallery and reuses one window until that window
 * closes.
 */
using SydaFen.Services;
using SydaFen.Views;

namespace SydaFen;

/// <summary>[widgets] Weather, the desktop widgets and their gallery.</summary>
public partial class App
{
    private WidgetGalleryWindow? _widgetGallery;

    public WeatherService Weather { get; private set; } = null!;
    public WidgetManager Widgets { get; private set; } = null!;

    partial void StartWeather()
    {
        Weather = new WeatherService();
        Weather.EnsureStarted();
        OnExit(Weather.Dispose);
    }

    partial void StartWidgets()
    {
        Widgets = new WidgetManager();
        OnExit(Widgets.Dispose);
        DailyQuoteService.Instance.Start();
        OnExit(DailyQuoteService.Instance.Dispose);
        WidgetManager.Migrate();
        Widgets.ApplyFromSettingsStaggered();
    }

    public void ShowWidgetGallery()
    {
        if (_widgetGallery == null)
        {
            _widgetGallery = new WidgetGalleryWindow();
            // Clearing the field on close makes the next call build a new window, since WPF cannot
            // show a closed window again.
            _widgetGallery.Closed += (_, _) => _widgetGallery = null;
        }
        _widgetGallery.ShowGallery();
    }
}
