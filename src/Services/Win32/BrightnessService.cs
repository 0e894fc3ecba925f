using System.Management;

namespace SydaFen.Services.Win32;

/// <summary>
/// Brightness of the built-in display, through WMI (root\WMI WmiMonitorBrightness). External
/// monitors do not expose it there; Get then returns -1 and Set does nothing.
/// </summary>
internal static class BrightnessService
{
    private const string Scope = @"root\WMI";

    /// <summary>Current brightness in percent, or -1 when it cannot be read.</summary>
    public static int Get()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT CurrentBrightness FROM WmiMonitorBrightness WHERE Active=TRUE");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    return Convert.ToInt32(mo["CurrentBrightness"]);
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("BrightnessService.Get failed: " + ex.Message);
        }
        return -1;
    }

    /// <summary>Sets the brightness (0..100). Returns false when no display accepts it.</summary>
    public static bool Set(int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        bool any = false;
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT * FROM WmiMonitorBrightnessMethods WHERE Active=TRUE");
            foreach (ManagementObject mo in searcher.Get())
            {
                using (mo)
                {
                    mo.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, (byte)percent });
                    any = true;
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("BrightnessService.Set failed: " + ex.Message);
        }
        return any;
    }
}
