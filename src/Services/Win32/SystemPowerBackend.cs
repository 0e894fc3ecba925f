/*
 * Power actions, and a backend that executes one of them and returns a PowerActionResult.
 */
using System.Security.Principal;

namespace SydaFen.Services.Win32;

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
