/*
 * Reads and toggles a power-saving mode, preferring the power-mode overlay API in powrprof.dll and
 * falling back to switching the whole power scheme when the overlay call fails or throws.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

internal static class PowerPlanService
{
    private static readonly Guid SchemeSaver = new("a1841308-3541-4fab-bc81-f71556f20b4a");
    private static readonly Guid SchemeBalanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");
    private static readonly Guid OverlayBetterBattery = new("961cc777-2547-4f9d-8174-7d86181b8a7a");
    /// <summary>
    /// Guid.Empty is passed as the overlay for the non-saver state.
    /// </summary>
    private static readonly Guid OverlayBalanced = Guid.Empty;

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetEffectiveOverlayScheme(out Guid effectiveOverlayGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveOverlayScheme(Guid overlaySchemeGuid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);

    public static bool IsSaverActive()
    {
        try
        {
            // When the overlay can be read, its value alone decides the answer; the active scheme
            // is consulted only if the overlay query fails or throws.
            if (PowerGetEffectiveOverlayScheme(out var overlay) == 0)
                return overlay == OverlayBetterBattery;
        }
        catch
        {
        }

        return ActiveScheme() == SchemeSaver;
    }

    public static bool SetSaver(bool on)
    {
        try
        {
            // Overlay switching is tried first; a non-zero result or an exception falls through to
            // the scheme change below.
            if (PowerSetActiveOverlayScheme(on ? OverlayBetterBattery : OverlayBalanced) == 0)
            {
                App.Log("电源模式已切换: " + (on ? "最佳能效" : "平衡"));
                return true;
            }
        }
        catch
        {
        }

        try
        {
            var scheme = on ? SchemeSaver : SchemeBalanced;
            // Fallback: on selects SchemeSaver and off selects SchemeBalanced, rather than
            // restoring whatever scheme was active before.
            if (PowerSetActiveScheme(IntPtr.Zero, ref scheme) == 0)
            {
                App.Log("电源计划已切换: " + (on ? "节能" : "平衡"));
                return true;
            }
        }
        catch (Exception ex)
        {
            App.Log("省电模式切换失败: " + ex.Message);
        }

        return false;
    }

    public static void OpenSystemSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:powersleep") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("打开电源设置失败: " + ex.Message);
        }
    }

    private static Guid ActiveScheme()
    {
        var ptr = IntPtr.Zero;
        try
        {
            // PowerGetActiveScheme allocates the GUID it returns, so the finally block releases it
            // with LocalFree. Any failure yields Guid.Empty, which never equals SchemeSaver.
            if (PowerGetActiveScheme(IntPtr.Zero, out ptr) != 0 || ptr == IntPtr.Zero)
                return Guid.Empty;

            return Marshal.PtrToStructure<Guid>(ptr);
        }
        catch
        {
            return Guid.Empty;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                LocalFree(ptr);
        }
    }
}
