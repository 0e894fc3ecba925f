using SydaFen.Views;

namespace SydaFen;

/// <summary>[dock] The strip at the screen's bottom edge that reveals the auto-hidden dock.</summary>
public partial class App
{
    private BottomHotZoneWindow? _bottomHotZone;

    partial void CreateBottomHotZone()
    {
        _bottomHotZone = new BottomHotZoneWindow();
        _bottomHotZone.Show();
        OnExit(_bottomHotZone.Close);
    }
}
