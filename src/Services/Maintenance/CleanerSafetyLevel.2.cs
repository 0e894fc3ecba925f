/*
 * Three safety levels. Green has value zero, so it is the default.
 */
namespace SydaFen.Services.Maintenance
{
    public enum CleanerSafetyLevel
    {
        Green,
        Yellow,
        Red
    }
}
