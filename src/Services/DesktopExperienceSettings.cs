namespace SydaFen.Services;

/// <summary>
/// The desktop glass values the workbench home and the settings page change live, and the write
/// that makes them last. The blur is the desktop glass blur (GlassBlurRadius) that GlassTuning.Blur
/// reads back.
/// </summary>
internal static class DesktopExperienceSettings
{
    /// <summary>Without a running App there is nothing to hold the value; 36 is the default.</summary>
    public static double BlurRadius
    {
        get => App.CurrentApp?.Settings.GlassBlurRadius ?? 36;
        set
        {
            if (App.CurrentApp?.Settings is { } settings)
                settings.GlassBlurRadius = value;
        }
    }

    /// <summary>
    /// Writes the settings now instead of after the debounce. The write runs on the UI thread,
    /// which owns the settings object, so callers on any thread can await it.
    /// </summary>
    public static Task SaveAsync()
    {
        var app = App.CurrentApp;
        if (app is null || app.Dispatcher.HasShutdownStarted) return Task.CompletedTask;
        return app.Dispatcher.InvokeAsync(app.SaveSettingsImmediate).Task;
    }
}
