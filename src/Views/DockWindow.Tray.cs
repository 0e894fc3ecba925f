using System.Windows;
using SydaFen.Services.Tray;

namespace SydaFen.Views;

/// <summary>The dock's tray button: a popup listing the notification-area icons.</summary>
public partial class DockWindow
{
    private NativeTrayModel? _trayModel;
    private TrayPopupWindow? _trayPopup;

    partial void ToggleTrayPopup(FrameworkElement anchor)
    {
        if (_trayModel == null)
        {
            _trayModel = new NativeTrayModel();
            _trayModel.Start();
            Closed += (_, _) =>
            {
                _trayPopup?.Close();
                _trayModel?.Dispose();
            };
        }
        _trayPopup ??= new TrayPopupWindow(_trayModel);
        // The click that deactivated (and so hid) the popup must not reopen it.
        if (_trayPopup.IsVisible) _trayPopup.HidePopup();
        else if (Environment.TickCount64 - _trayPopup.LastHiddenMs > 250) _trayPopup.OpenAt(anchor);
    }
}
