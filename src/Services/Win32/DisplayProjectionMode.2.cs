/*
 * Four display projection modes. Internal is the zero default.
 */
namespace SydaFen.Services.Win32
{
    internal enum DisplayProjectionMode
    {
        Internal,
        Clone,
        Extend,
        External
    }
}
