/*
 * Green, yellow or red risk grade for a context menu entry.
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
