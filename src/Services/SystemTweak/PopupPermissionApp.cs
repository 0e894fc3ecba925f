/*
 * Holds one app's popup and notification state: identity fields are fixed at creation, while
 * counts and toggles can change afterward.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SydaFen.Services.SystemTweak;

public sealed class PopupPermissionApp
{
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ExePath { get; init; }
    public string NotificationAppId { get; init; }
    public string Publisher { get; init; }
    public ImageSource? Icon { get; init; }
    public bool IsRunning { get; init; }
    /// <summary>
    /// Nullable, so the notification state can be left unknown instead of on or off.
    /// </summary>
    public bool? NotificationEnabled { get; set; }
    public bool PopupBlocked { get; set; }
    public int BlockedCount { get; set; }
    public int RecentPopupCount { get; set; }
    /// <summary>
    /// Needs a nonempty path and the TrayProcessSafety check, which gets the path and its
    /// extensionless name ("Foo" for …\Foo.exe).
    /// </summary>
    public bool CanManagePopup => !string.IsNullOrEmpty(ExePath) &&
                                  TrayProcessSafety.CanManagePath(ExePath, Path.GetFileNameWithoutExtension(ExePath));
    public bool CanManageNotification => !string.IsNullOrEmpty(NotificationAppId);
}
