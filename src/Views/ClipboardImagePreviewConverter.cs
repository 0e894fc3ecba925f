/*
 * Produces the display copy of a clipboard bitmap. BGRA images whose alpha bytes are all zero are
 * copied into an opaque Bgr32 bitmap, and every other image is returned unchanged. Results are
 * cached per source instance in a ConditionalWeakTable, so each source is scanned once and its
 * result lives only as long as the source. The view calls ForDisplay directly, and XAML can use
 * the same logic one-way through the converter.
 */
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Views;

/// <summary>
/// 预览转换器。
/// <para>
/// 剪贴板常见的 32 位图片若 alpha 全为零，预览时按不透明 Bgr32 显示；剪贴板复制路径不受影响，
/// 仍使用原图。带真正透明像素的图片保持原样。
/// </para>
/// </summary>
public sealed class ClipboardImagePreviewConverter : IValueConverter
{
    /// <summary>
    /// Keys are held weakly, so an entry disappears once its source bitmap is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, BitmapSource?> Cache = new();

    internal static BitmapSource? ForDisplay(BitmapSource? image) => image is null ? null : Cache.GetValue(image, Build);

    private static BitmapSource Build(BitmapSource source)
    {
        try
        {
            if (source.Format != PixelFormats.Bgra32 && source.Format != PixelFormats.Pbgra32)
            {
                return source;
            }
            // 像素预算：明确的上界先于分配
            const long MaxPixelBytes = 8 * 1024 * 1024;
            // Computed in long to avoid int overflow. The 8 MiB budget allows 2,097,152 pixels, so
            // 1920×1080 (8,294,400 bytes) is converted and larger images are shown as they are.
            long pixelBytes = (long)source.PixelWidth * source.PixelHeight * 4;
            // Zero-size and over-budget images are returned untouched, before any buffer is
            // allocated.
            if (pixelBytes <= 0 || pixelBytes > MaxPixelBytes)
            {
                return source;
            }
            int stride = checked(source.PixelWidth * 4);
            var pixels = new byte[(int)pixelBytes];
            source.CopyPixels(pixels, stride, 0);
            // 任一非零 alpha 即存在真实透明度，保持原图（保真优先于预览转换）
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0)
                {
                    return source;
                }
            }
            // Reuses the same buffer; Bgr32 ignores the fourth byte, so the pixels render opaque
            // at a fixed 96 DPI.
            var opaque = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96,
                PixelFormats.Bgr32, null, pixels, stride);
            // Freezing makes the cached bitmap immutable and usable from any thread.
            opaque.Freeze();
            return opaque;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or System.Runtime.InteropServices.ExternalException
            or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return source;
        }
    }

    /// <summary>
    /// Values that are not a BitmapSource convert to null.
    /// </summary>
    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        ForDisplay(value as BitmapSource);

    public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
