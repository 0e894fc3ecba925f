/*
 * Four power actions, run through a backend that returns a result for each call.
 */
namespace SydaFen.Services.Win32
{
    public enum SystemPowerAction
    {
        Shutdown,
        Restart,
        Sleep,
        Lock
    }

    internal interface ISystemPowerBackend
    {
        PowerActionResult Execute(SystemPowerAction action);
    }
}
