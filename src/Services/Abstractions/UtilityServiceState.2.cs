/*
 * Names five service states, with Unloaded as the zero default.
 */
namespace SydaFen.Services.Abstractions;

public enum UtilityServiceState
{
    Unloaded,
    Loading,
    Ready,
    Busy,
    Suspended
}
