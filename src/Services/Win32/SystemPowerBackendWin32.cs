/*
 * Maps each SystemPowerAction to a Windows call and always reports the outcome as a
 * PowerActionResult instead of throwing. Shutdown and restart start shutdown.exe and judge it by
 * its exit code. Sleep and lock call native APIs, and their failures are read from the last Win32
 * error.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

/// <summary>Outcome of a power action: whether Windows accepted it, and why not.</summary>
internal sealed record PowerActionResult(bool Succeeded, string? Error = null)
{
    public static PowerActionResult Ok { get; } = new(true);
    public static PowerActionResult Fail(string error) => new(false, error);
}

/// <summary>
/// Runs shutdown, restart, sleep and lock through Windows: shutdown.exe for the session-ending
/// actions, SetSuspendState for sleep and LockWorkStation for lock.
/// </summary>
internal sealed class SystemPowerBackend : ISystemPowerBackend
{
    public PowerActionResult Execute(SystemPowerAction action)
    {
        try
        {
            switch (action)
            {
                case SystemPowerAction.Shutdown:
                    // /s shuts down and /t 0 sets a zero-second delay.
                    return RunShutdown("/s /t 0");
                case SystemPowerAction.Restart:
                    // /r restarts, again with a zero-second delay.
                    return RunShutdown("/r /t 0");
                case SystemPowerAction.Sleep:
                    // hibernate false asks for sleep rather than hibernation; GetLastWin32Error is
                    // meaningful here only because the import sets SetLastError.
                    return SetSuspendState(false, false, false)
                        ? PowerActionResult.Ok
                        : PowerActionResult.Fail($"睡眠失败 (错误 {Marshal.GetLastWin32Error()})");
                case SystemPowerAction.Lock:
                    return LockWorkStation()
                        ? PowerActionResult.Ok
                        : PowerActionResult.Fail($"锁屏失败 (错误 {Marshal.GetLastWin32Error()})");
                default:
                    return PowerActionResult.Fail("未知的电源操作");
            }
        }
        catch (Exception ex)
        {
            // Catches everything thrown in the switch, for example Process.Start failing to find
            // the executable, so callers only ever receive a result.
            return PowerActionResult.Fail(ex.Message);
        }
    }

    private static PowerActionResult RunShutdown(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("shutdown.exe", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false
        });
        if (process == null) return PowerActionResult.Fail("无法启动 shutdown.exe");
        // Waits at most 5 seconds. A shutdown.exe that is still running then counts as success,
        // and ExitCode is read only after the process has exited, because reading it earlier would
        // throw.
        process.WaitForExit(5000);
        return !process.HasExited || process.ExitCode == 0
            ? PowerActionResult.Ok
            : PowerActionResult.Fail($"shutdown.exe 返回 {process.ExitCode}");
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();
}
