using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

/// <summary>
/// Screen projection for the quick settings: the tile's status (how a second display is used),
/// the Cast and Project flyouts and the display settings pages.
/// </summary>
internal static class ScreenCastService
{
    private static readonly IScreenCastBackend Backend = new WindowsScreenCastBackend();

    /// <summary>The projection in effect while more than one display is attached, else ("", false).</summary>
    public static (string Summary, bool Active) GetTileStatus()
    {
        try
        {
            if (Backend.GetScreenCount() <= 1) return (string.Empty, false);
            return WindowsScreenCastBackend.ReadProjectionMode() switch
            {
                DisplayProjectionMode.Clone => ("复制", true),
                DisplayProjectionMode.Extend => ("扩展", true),
                DisplayProjectionMode.External => ("仅第二屏幕", true),
                _ => ("仅电脑屏幕", true)
            };
        }
        catch (Exception ex)
        {
            App.Log("ScreenCastService status failed: " + ex.Message);
            return (string.Empty, false);
        }
    }

    public static void OpenWirelessCast() => Backend.OpenWirelessCast();
    public static void OpenProjectFlyout() => Backend.OpenProjectFlyout();
    public static void OpenDisplaySettings() => Backend.OpenDisplaySettings();
    public static void OpenWirelessDisplaySettings() => Backend.OpenWirelessDisplaySettings();
}

/// <summary>Projection through the Windows shell: DisplaySwitch.exe, the ms-settings pages and the display database.</summary>
internal sealed class WindowsScreenCastBackend : IScreenCastBackend
{
    public int GetScreenCount() => DisplayScreen.AllScreens.Length;

    public void OpenWirelessCast() => Launch("ms-settings-connectabledevices:devicediscovery", "ms-settings:project");

    public void OpenProjectFlyout() => Launch(Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe"), "ms-settings:display");

    public bool SwitchProjectionMode(DisplayProjectionMode mode)
    {
        var arg = mode switch
        {
            DisplayProjectionMode.Clone => "/clone",
            DisplayProjectionMode.Extend => "/extend",
            DisplayProjectionMode.External => "/external",
            _ => "/internal"
        };
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "DisplaySwitch.exe"), arg)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            return p != null;
        }
        catch (Exception ex)
        {
            App.Log("DisplaySwitch failed: " + ex.Message);
            return false;
        }
    }

    public void OpenDisplaySettings() => Launch("ms-settings:display", null);

    public void OpenWirelessDisplaySettings() => Launch("ms-settings:project", "ms-settings:display");

    /// <summary>The current topology from the display database.</summary>
    internal static DisplayProjectionMode ReadProjectionMode()
    {
        if (GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out var pathCount, out var modeCount) != 0)
            return DisplayProjectionMode.Extend;
        // DISPLAYCONFIG_PATH_INFO is 72 bytes and DISPLAYCONFIG_MODE_INFO 64.
        var paths = Marshal.AllocHGlobal((int)Math.Max(1, pathCount) * 72);
        var modes = Marshal.AllocHGlobal((int)Math.Max(1, modeCount) * 64);
        try
        {
            if (QueryDisplayConfig(QDC_DATABASE_CURRENT, ref pathCount, paths, ref modeCount, modes, out var topology) != 0)
                return DisplayProjectionMode.Extend;
            return topology switch
            {
                1 => DisplayProjectionMode.Internal,
                2 => DisplayProjectionMode.Clone,
                8 => DisplayProjectionMode.External,
                _ => DisplayProjectionMode.Extend
            };
        }
        finally
        {
            Marshal.FreeHGlobal(paths);
            Marshal.FreeHGlobal(modes);
        }
    }

    private static void Launch(string target, string? fallback)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log($"Could not open {target}: {ex.Message}");
            if (fallback != null) Launch(fallback, null);
        }
    }

    private const uint QDC_DATABASE_CURRENT = 0x00000004;

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, IntPtr pathArray,
        ref uint numModeInfoArrayElements, IntPtr modeInfoArray, out int currentTopologyId);
}
