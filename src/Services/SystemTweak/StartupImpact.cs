/*
 * Low, Medium and High run in ascending numeric order, so values compare directly.
 */
namespace SydaFen.Services.SystemTweak
{
    public enum StartupImpact
    {
        Low,
        Medium,
        High
    }
}
