/*
 * Lifecycle states a utility service can report, including busy and suspended.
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
