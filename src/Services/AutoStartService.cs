/*
 * Turns starting the program at user login on or off through the current user's Run registry key,
 * and reads whether it is on. Windows' StartupApproved key can disable a Run entry separately, so
 * IsEnabled checks it and SetEnabled clears it, and both also handle an older value name.
 */
using Microsoft.Win32;

namespace SydaFen.Services;

/// <summary>
/// 开机自启动服务
/// </summary>
internal static class AutoStartService
{
    // 使用当前用户的注册表键

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    internal const string ValueName = "FenriNor";
    private const string LegacyValueName = "SydaFen";

    /// <summary>
    /// 检查是否已设置开机自启动
    /// </summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // A missing or blank Run value means disabled; only the current name is checked, so an
        // entry under the legacy name alone reads as off.
        if (key?.GetValue(ValueName) is not string value
            || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        using var approvedKey = Registry.CurrentUser.OpenSubKey(StartupApprovedKey);
        // With no StartupApproved entry the Run value alone decides; e.g. a first byte of 0x02
        // reads as enabled and 0x03 as disabled.
        if (approvedKey?.GetValue(ValueName) is not byte[] approvedState || approvedState.Length == 0)
        {
            return true;
        }

        // StartupApproved 首字节最低位为 1 时视为已被禁用
        return (approvedState[0] & 0x01) == 0;
    }

    /// <summary>
    /// 设置开机自启动
    /// </summary>
    /// <param name="enabled">是否启用</param>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                // The path is quoted so a location containing spaces is read as one command.
                key.SetValue(ValueName, $"\"{processPath}\"");
            }

            // The older "SydaFen" entry is removed so the app is not started twice at login.
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);

            // Removing the StartupApproved entries clears any earlier disable, so IsEnabled then
            // reports true.
            using var approvedKey = Registry.CurrentUser.OpenSubKey(StartupApprovedKey, writable: true);
            approvedKey?.DeleteValue(ValueName, throwOnMissingValue: false);
            approvedKey?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }
        else
        {
            // Both the current and legacy names are removed, from Run and from StartupApproved.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);

            using var approvedKey = Registry.CurrentUser.OpenSubKey(StartupApprovedKey, writable: true);
            approvedKey?.DeleteValue(ValueName, throwOnMissingValue: false);
            approvedKey?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }
    }
}
