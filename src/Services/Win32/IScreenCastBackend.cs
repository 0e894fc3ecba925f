/*
 * Casting and projection operations; only SwitchProjectionMode reports an outcome, as a bool,
 * while the Open methods return nothing.
 */
using Windows.Devices.Enumeration;
using Windows.Media.Casting;
using Windows.UI.WindowManagement;
using WinRT;

namespace SydaFen.Services.Win32;

internal interface IScreenCastBackend
{
    int GetScreenCount();
    void OpenWirelessCast();
    void OpenProjectFlyout();
    bool SwitchProjectionMode(DisplayProjectionMode mode);
    void OpenDisplaySettings();
    void OpenWirelessDisplaySettings();
}
