/*
 * Switches between a power-saving mode and a balanced mode. It first sets the power overlay, using
 * the better-battery overlay or the empty overlay. If that call fails or throws, it activates the
 * saver or balanced power scheme instead. IsSaverActive reads the effective overlay and compares
 * the active scheme only when that read fails. Failures are logged or turned into false instead of
 * being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

/// <summary>
/// 省电模式:优先切换「最佳能效」电源覆盖;清除覆盖即「平衡」。
/// 覆盖不可用时回退切「节能」/「平衡」电源计划。
/// </summary>
internal static class PowerPlanService
{
    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    // 「节能」与「平衡」电源计划 GUID,覆盖不可用时回退使用。
    private static readonly Guid SchemeSaver = new("a1841308-3541-4fab-bc81-f71556f20b4a");
    private static readonly Guid SchemeBalanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    // 「最佳能效」覆盖 GUID;空 GUID 表示无覆盖,即平衡。
    private static readonly Guid OverlayBetterBattery = new("961cc777-2547-4f9d-8174-7d86181b8a7a");
    private static readonly Guid OverlayBalanced = Guid.Empty;

    // 是否处于「最佳能效」覆盖(节能);覆盖查询失败时按当前电源计划判断。
    /// <summary>当前是否启用省电模式。</summary>
    /// <returns>启用返回 true。</returns>
    public static bool IsSaverActive()
    {
        try
        {
            // A nonzero return code, not only an exception, falls through to the scheme check.
            if (PowerGetEffectiveOverlayScheme(out var over) == 0)
            {
                return over == OverlayBetterBattery;
            }
        }
        catch
        {
            // 覆盖查询失败则回退。
        }

        return ActiveScheme() == SchemeSaver;
    }

    // 切省电(最佳能效覆盖)或平衡(清覆盖)。成功返回 true;失败回退切计划。
    /// <summary>切换省电模式。</summary>
    /// <param name="on">true=省电,false=平衡。</param>
    /// <returns>切换成功返回 true。</returns>
    public static bool SetSaver(bool on)
    {
        try
        {
            // A nonzero return code falls through to the scheme fallback just like an exception
            // does.
            var rc = PowerSetActiveOverlayScheme(on ? OverlayBetterBattery : OverlayBalanced);
            if (rc == 0)
            {
                App.Log("电源模式已切换: " + (on ? "最佳能效" : "平衡"));
                return true;
            }
        }
        catch
        {
            // 覆盖不可用则回退到切计划。
        }

        try
        {
            var target = on ? SchemeSaver : SchemeBalanced;
            var rc = PowerSetActiveScheme(IntPtr.Zero, ref target);
            if (rc == 0)
            {
                App.Log("电源计划已切换: " + (on ? "节能" : "平衡"));
                return true;
            }
        }
        catch (Exception ex)
        {
            App.Log("省电模式切换失败: " + ex.Message);
        }

        // Reached only when both the overlay switch and the scheme switch have failed.
        return false;
    }

    // 打开「设置」中的电源和睡眠页面。
    /// <summary>打开系统电源设置。</summary>
    public static void OpenSystemSettings()
    {
        try
        {
            // UseShellExecute lets the shell open the ms-settings URI instead of treating it as an
            // executable path.
            Process.Start(new ProcessStartInfo("ms-settings:powersleep") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("打开电源设置失败: " + ex.Message);
        }
    }

    private static Guid ActiveScheme()
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            // PowerGetActiveScheme allocates the returned GUID, and the finally block releases it
            // with LocalFree whenever a pointer was set.
            if (PowerGetActiveScheme(IntPtr.Zero, out buf) != 0 || buf == IntPtr.Zero)
            {
                // Guid.Empty never equals SchemeSaver, so a failed read counts as not saving.
                return Guid.Empty;
            }

            return Marshal.PtrToStructure<Guid>(buf);
        }
        catch
        {
            return Guid.Empty;
        }
        finally
        {
            if (buf != IntPtr.Zero)
            {
                LocalFree(buf);
            }
        }
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);
    [DllImport("powrprof.dll")]
    private static extern uint PowerGetEffectiveOverlayScheme(out Guid effectiveOverlayGuid);
    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveOverlayScheme(Guid overlaySchemeGuid);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);
}
