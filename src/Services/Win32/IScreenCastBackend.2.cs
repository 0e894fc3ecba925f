/*
 * Screen-cast backend that counts screens, opens the cast, flyout and settings panels, and
 * switches projection mode, returning a bool from the switch.
 */
namespace SydaFen.Services.Win32
{
    internal interface IScreenCastBackend
    {
        int GetScreenCount();
        void OpenWirelessCast();
        void OpenProjectFlyout();
        bool SwitchProjectionMode(DisplayProjectionMode mode);
        void OpenDisplaySettings();
        void OpenWirelessDisplaySettings();
    }
}
