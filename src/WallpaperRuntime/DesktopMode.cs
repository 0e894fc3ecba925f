/*
 * Three desktop modes. LegacyWorker is the zero default value.
 */
namespace SydaFen.WallpaperRuntime
{
    internal enum DesktopMode
    {
        LegacyWorker,
        NestedWorker,
        RaisedDesktop
    }
}
