using System.Windows;
using SydaFen.Views;

namespace SydaFen;

/// <summary>[topbar]: the top bar (island, control center, theming popup) with the proximity
/// window that reveals and hides it, and the shell actions that reach it.</summary>
public partial class App
{
    public TopBarWindow? TopBar { get; private set; }
    private TopHotZoneWindow? _topHotZone;

    /// <summary>After sign-in: the bar, its quick settings and attention switch in the control
    /// center, then the proximity window that owns reveal and hide.</summary>
    partial void CreateTopBar()
    {
        TopBar = new TopBarWindow();
        TopBar.Show();
        TopBar.InitQuickSettings();
        TopBar.InitAttentionPopSwitch();
        _topHotZone = new TopHotZoneWindow();
        _topHotZone.Show();
        OnExit(() =>
        {
            _topHotZone?.Close();
            TopBar?.Close();
        });
    }

    public void NotifyIsland(string glyph, string title, string? subtitle = null, int durationMs = 2600) =>
        TopBar?.ShowIslandToast(glyph, title, subtitle, durationMs);

    public void ApplyTopBarMode() => TopBar?.ApplyIslandModeFromSettings();

    public void ToggleControlCenterFromDock(FrameworkElement? anchor) => TopBar?.ToggleControlCenterFromDock(anchor);
}
