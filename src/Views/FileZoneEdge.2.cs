/*
 * None has value zero, so it is also the default for an unset field.
 */
namespace SydaFen.Views;

internal enum FileZoneEdge
{
    None = 0,
    Left = 1,
    Right = 2
}
