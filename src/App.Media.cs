/*
 * Keeps the desktop lyrics service and its two windows. The service starts with the shell after
 * its settings load. The overlay is built on first show and reused after hiding, while the
 * settings window is dropped on close and rebuilt. Each setter saves DesktopLyricsSettings.
 */
using SydaFen.Services.Lyrics;
using SydaFen.Views;

namespace SydaFen;

/// <summary>[media]: now playing and lyrics (App.Lyrics), the desktop lyrics overlay and its settings window.</summary>
public partial class App
{
    private LyricsOverlayWindow? _lyricsOverlay;
    private LyricsSettingsWindow? _lyricsSettingsWindow;

    public DesktopLyricsService Lyrics { get; private set; } = null!;

    public bool LyricsVisible => _lyricsOverlay?.IsVisible == true;

    partial void StartLyrics()
    {
        // Loaded first, so the Enabled flag read at start and later edits work on saved values.
        DesktopLyricsSettings.Load();
        Lyrics = new DesktopLyricsService();
        Lyrics.Start();
    }

    partial void ShowLyricsOverlayAtStart()
    {
        if (DesktopLyricsSettings.Current.Enabled)
        {
            SetLyricsOverlay(true);
        }
    }

    /// <summary>Shows or hides the desktop lyrics overlay and saves that as the overlay's setting.</summary>
    public void SetLyricsOverlay(bool visible)
    {
        if (visible)
        {
            _lyricsOverlay ??= new LyricsOverlayWindow(Lyrics);
            _lyricsOverlay.Show();
            Lyrics.SetFullLyricsWanted(true);
        }
        else
        {
            _lyricsOverlay?.Hide();
        }
        // Saved on hide too, so the next start's ShowLyricsOverlayAtStart follows the last choice.
        DesktopLyricsSettings.Current.Enabled = visible;
        DesktopLyricsSettings.Save();
    }

    public void SetLyricsStyle(int stylePreset)
    {
        // The saved preset is clamped, e.g. 5 is stored as 1.
        DesktopLyricsSettings.Current.StylePreset = Math.Clamp(stylePreset, 0, 1);
        DesktopLyricsSettings.Save();
        _lyricsOverlay?.ApplyStyle(stylePreset);
    }

    public void SetLyricsScale(double scale)
    {
        if (_lyricsOverlay != null)
        {
            // ApplySize stores the bounded scale, keeps the window on its screen and saves.
            _lyricsOverlay.ApplySize(scale);
            return;
        }
        // With no overlay yet, the bounded scale is only stored for the overlay built later.
        DesktopLyricsSettings.Current.Scale = LyricsVisualPolicy.Scale(scale);
        DesktopLyricsSettings.Save();
    }

    public void ShowLyricsSettings()
    {
        if (_lyricsSettingsWindow != null)
        {
            _lyricsSettingsWindow.Activate();
            return;
        }
        _lyricsSettingsWindow = new LyricsSettingsWindow(Lyrics);
        // Clearing the field makes the next call build a new window instead of activating a closed
        // one.
        _lyricsSettingsWindow.Closed += (_, _) => _lyricsSettingsWindow = null;
        _lyricsSettingsWindow.Show();
    }
}
