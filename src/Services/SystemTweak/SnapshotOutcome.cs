/*
 * Result of a snapshot attempt: captured, nothing to capture, or failed.
 */
namespace SydaFen.Services.SystemTweak
{
    public enum SnapshotOutcome
    {
        Captured,
        NothingToCapture,
        Failed
    }
}
