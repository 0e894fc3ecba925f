/*
 * Three risk grades. Green has value zero, so it is the default.
 */
namespace SydaFen.Services.SystemTweak
{
    public enum ContextMenuRisk
    {
        Green,
        Yellow,
        Red
    }
}
