using System.IO;
using System.Windows.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace SydaFen.Services.Wallpaper;

/// <summary>Poster frames for video files from the shell's thumbnail cache.</summary>
internal static class ShellThumbnailHelper
{
    /// <summary>A frozen poster about <paramref name="size"/> pixels wide, or null when the shell has none.</summary>
    internal static async Task<BitmapSource?> GetVideoPosterAsync(string path, int size)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var file = await StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
            using var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.VideosView, (uint)Math.Max(32, size),
                ThumbnailOptions.ResizeThumbnail).AsTask().ConfigureAwait(false);
            if (thumbnail is null || thumbnail.Size == 0 || thumbnail.Type != ThumbnailType.Image) return null;
            using var source = thumbnail.AsStreamForRead();
            var memory = new MemoryStream();
            await source.CopyToAsync(memory).ConfigureAwait(false);
            memory.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = size;
            bitmap.StreamSource = memory;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
