using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Wallpaper;
using SydaFen.Views;

namespace SydaFen;

/// <summary>[glass] Theme, glass materials and wallpapers.</summary>
public partial class App
{
    private GlassStudioWindow? _glassStudio;

    /// <summary>Video wallpaper service; made before the glass services, which follow its presentation.</summary>
    internal WallpaperService Wallpaper { get; private set; } = null!;

    partial void InitAppearance()
    {
        ThemeService.Initialize();
        ThemeService.ApplyToResources(this);
        AppearanceService.InitFromSettings();
        Wallpaper = new WallpaperService();
        OnExit(Wallpaper.Dispose);
        // Also starts LiveBackdropCaptureService.
        ClearGlassService.Initialize(this);
    }

    partial void StartWallpaper()
    {
        _ = RestoreWallpaperAsync();
    }

    private async Task RestoreWallpaperAsync()
    {
        try
        {
            await Wallpaper.RestoreAsync();
            // First start without a video wallpaper: the built-in default becomes the desktop image once.
            if (string.IsNullOrWhiteSpace(Wallpaper.Preferences.Path))
                await new StaticWallpaperService().EnsureDefaultWallpaperAppliedAsync();
        }
        catch (Exception ex)
        {
            Log("(wallpaper) restore failed: " + ex.GetType().Name);
        }
    }

    /// <summary>The wallpaper or theme changed: drop the sampled wallpaper and repaint every glass surface.</summary>
    public void RefreshGlassSurfaces()
    {
        WallpaperGlassService.Invalidate();
        ClearGlassService.Refresh();
    }

    public void OpenGlassStudio()
    {
        if (_glassStudio is { IsLoaded: true })
        {
            _glassStudio.Activate();
            return;
        }
        _glassStudio = new GlassStudioWindow();
        _glassStudio.Closed += (_, _) => _glassStudio = null;
        _glassStudio.Show();
        _glassStudio.Activate();
    }
}
