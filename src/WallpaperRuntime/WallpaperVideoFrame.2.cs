/*
 * Grabs the video's current frame as a small JPEG that fits the glass-frame byte limit. The frame
 * is scaled to cover the whole screen area, cropped around its centre, and encoded at shrinking
 * sizes until the result is small enough.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.WallpaperRuntime;

internal static class WallpaperVideoFrame
{
    /// <summary>
    /// Uses the larger of the two scale factors so the target area is fully covered, then centres
    /// the overflow with a negative offset. For a 1920x1080 source into 256x256, the scale is
    /// max(0.133, 0.237) = 0.237, which gives a 455x256 rect at x ≈ -99.6.
    /// </summary>
    internal static Rect FillRect(double sourceWidth, double sourceHeight, double width, double height)
    {
        var scale = Math.Max(width / sourceWidth, height / sourceHeight);
        var drawWidth = sourceWidth * scale;
        var drawHeight = sourceHeight * scale;
        return new((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight);
    }
    internal static byte[]? Capture(MediaPlayer player, int screenWidth, int screenHeight)
    {
        // Returns null with no video, an unknown video size, or a screen too small to scale.
        if (!player.HasVideo || player.NaturalVideoWidth < 1 || player.NaturalVideoHeight < 1 || screenWidth < 4 || screenHeight < 4) return null;
        foreach (var target in new[] { 256, 192, 128 })
        {
            // The screen's longer side is scaled to the target and the aspect ratio is kept; at a
            // target of 256, a 2560x1440 screen gives 256x144.
            var scale = (double)target / Math.Max(screenWidth, screenHeight);
            var width = Math.Max(4, (int)Math.Round(screenWidth * scale));
            var height = Math.Max(4, (int)Math.Round(screenHeight * scale));
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The clip discards the parts of the cover rect that fall outside the bitmap.
                context.PushClip(new RectangleGeometry(new(0, 0, width, height)));
                context.DrawVideo(player, FillRect(player.NaturalVideoWidth, player.NaturalVideoHeight, width, height));
                context.Pop();
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new JpegBitmapEncoder { QualityLevel = 45 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            // The first size whose JPEG fits is returned. If even the 128-pixel version is too
            // large, the loop ends and the method returns null.
            if (stream.Length <= WallpaperProtocol.MaxGlassFrameBytes) return stream.ToArray();
        }
        return null;
    }
}
