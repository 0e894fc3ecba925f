/*
 * Grabs the current MediaPlayer frame as a small JPEG. The frame is crop-filled to the screen's
 * aspect ratio and re-encoded at shrinking sizes until it fits the protocol's glass-frame limit.
 * Render targets are cached per thread and keyed by pixel size, so repeated captures at the same
 * screen size reuse their bitmaps. ReleaseCachedBuffers drops the calling thread's cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.WallpaperRuntime {
    static class WallpaperVideoFrame {
        /// <summary>
        /// Each thread has its own cache. Because a thread-static field cannot rely on an
        /// initializer, Capture creates the dictionary lazily.
        /// </summary>
        [ThreadStatic] static Dictionary<(int W, int H), (RenderTargetBitmap B, DrawingVisual V)>? _buffers;

        /// <summary>
        /// Scales by the larger ratio so the video covers the target, then centers the overflow.
        /// For example, a 1000x1000 source into 256x144 uses scale 0.256, which gives a 256x256
        /// draw rectangle at y = -56.
        /// </summary>
        internal static Rect FillRect(double sourceWidth, double sourceHeight, double width, double height) {
            double scale = Math.Max(width / sourceWidth, height / sourceHeight);
            double drawWidth = sourceWidth * scale, drawHeight = sourceHeight * scale;
            return new Rect((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight);
        }

        internal static byte[]? Capture(MediaPlayer player, int screenWidth, int screenHeight) {
            if (!player.HasVideo || player.NaturalVideoWidth < 1 || player.NaturalVideoHeight < 1 ||
                screenWidth < 4 || screenHeight < 4) return null;
            _buffers ??= [];
            // For a 1920x1080 screen the first pass gives scale 0.1333 and a 256x144 target. Later
            // passes shrink toward a longest edge of 128.
            foreach (int maxEdge in new[] { 256, 192, 128 }) {
                double scale = maxEdge / (double)Math.Max(screenWidth, screenHeight);
                int w = Math.Max(4, (int)Math.Round(screenWidth * scale));
                int h = Math.Max(4, (int)Math.Round(screenHeight * scale));
                if (!_buffers.TryGetValue((w, h), out var buffer))
                    _buffers[(w, h)] = buffer = (new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32), new DrawingVisual());
                using (var dc = buffer.V.RenderOpen()) {
                    // The clip crops the part of the cover rectangle that falls outside the
                    // bitmap.
                    dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
                    dc.DrawVideo(player, FillRect(player.NaturalVideoWidth, player.NaturalVideoHeight, w, h));
                    dc.Pop();
                }
                // Clear before rendering to avoid blending a new video frame over the previous target.
                buffer.B.Clear();
                buffer.B.Render(buffer.V);
                var encoder = new JpegBitmapEncoder { QualityLevel = 45 };
                encoder.Frames.Add(BitmapFrame.Create(buffer.B));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                // The first encoding under the limit is returned. If even the 128-edge attempt is
                // too large, the method returns null.
                if (stream.Length <= WallpaperProtocol.MaxGlassFrameBytes) return stream.ToArray();
            }
            return null;
        }

        internal static void ReleaseCachedBuffers() {
            _buffers?.Clear();
            _buffers = null;
        }
    }
}
