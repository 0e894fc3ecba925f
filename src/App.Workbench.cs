using SydaFen.Views;

namespace SydaFen;

/// <summary>
/// [workbench]: the settings window and the ways into the workbench. The workbench window itself
/// belongs to the top bar (TopBarWindow.EnsureUtilityHub), so the workbench actions forward to it.
/// </summary>
public partial class App
{
    private SettingsWindow? _settingsWindow;

    /// <summary>The settings window hides when dismissed and is reused; a closed one is rebuilt.</summary>
    public void ShowSettings()
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.ShowSettings();
    }

    /// <summary>Opens the workbench on its settings page at one section (e.g. "general").</summary>
    public void OpenWorkbenchSettings(string section) => TopBar?.OpenUtilityHub("settings:" + section);

    public void OpenWorkbenchTab(string tab) => TopBar?.OpenUtilityHub(tab);

    public void OpenUtilityHub(string? tab = null) => TopBar?.OpenUtilityHub(tab);

    public void ToggleUtilityHub() => TopBar?.ToggleUtilityHub();
}
