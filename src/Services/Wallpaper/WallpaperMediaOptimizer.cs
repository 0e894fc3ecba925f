/*
 * Decides whether a wallpaper video goes over a 1080p/30fps-class playback ceiling and, if it
 * does, transcodes a smaller H.264 MP4 copy into a hashed cache file under local app data, leaving
 * the source file as it is. TryGetReadyOptimizedPathAsync reads the video's size and frame rate,
 * asks EvaluateOptimization for targets, and builds the cache path with BuildCachePath, then
 * reports whether a usable cached copy already exists. OptimizeToCacheAsync takes that cache path
 * and the targets, writes to a unique .tmp file, and moves the result into place. PruneCache runs
 * before and after each publish to bound the cache by file count and bytes. Throughout, files of
 * 4096 bytes or less count as missing or unusable.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace SydaFen.Services.Wallpaper;

/// <summary>
/// Optimizes wallpaper videos at the import/start boundary while keeping the
/// original file untouched. The result is a smaller 1080p-class H.264
/// MP4 under LocalAppData.
/// </summary>
internal static class WallpaperMediaOptimizer
{
    /// <summary>Target playback ceiling: 1080p, 30fps.</summary>
    internal const int MaxPlaybackWidth  = 1920;
    internal const int MaxPlaybackHeight = 1080;
    internal const int MaxPlaybackFps    = 30;

    /// <summary>
    /// The probe builds every cache path in this folder, and OptimizeToCacheAsync prunes whichever
    /// folder contains the cache path it is given.
    /// </summary>
    internal static string DefaultCacheDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MomiDesk", "WallpaperCache");

    /// <summary>Pure policy: optimize when source exceeds the ceiling or fps > 31.5.</summary>
    internal static (bool optimize, int targetW, int targetH, int targetFps) EvaluateOptimization(
        uint sourceWidth, uint sourceHeight, double sourceFps,
        int maxDisplayWidth, int maxDisplayHeight)
    {
        // Zero dimensions mean the video properties could not be read, so the video is not
        // optimized and all targets are zero.
        if (sourceWidth == 0 || sourceHeight == 0)
        {
            return (false, 0, 0, 0);
        }

        // Ceiling is 1080p-class, based on the display size; the bounds are
        // swapped for portrait sources.
        var ceilingW = Math.Min(Math.Max(maxDisplayWidth, 1280), MaxPlaybackWidth);
        // Display bounds are raised to at least 1280x720 and capped at 1920x1080; for example, a
        // 3840x2160 display gives 1920x1080 and a 1024x768 display gives 1280x768.
        var ceilingH = Math.Min(Math.Max(maxDisplayHeight, 720), MaxPlaybackHeight);
        // A portrait source swaps the bounds, so a 1080x1920 source on a 1920x1080 display is
        // checked against 1080x1920 and fits.
        bool portrait = sourceHeight > sourceWidth;
        int boundW = portrait ? ceilingH : ceilingW;
        int boundH = portrait ? ceilingW : ceilingH;
        // A threshold of 31.5 lets 30 and 29.97 fps through, and an unknown rate of 0 never counts
        // as too high.
        var fpsHot = sourceFps > 31.5;
        if (sourceWidth <= boundW && sourceHeight <= boundH && !fpsHot)
        {
            // The source plays as it is; an unknown frame rate is reported as 30.
            return (false, (int)sourceWidth, (int)sourceHeight,
                sourceFps > 0 ? (int)Math.Round(sourceFps) : MaxPlaybackFps);
        }

        // The scale is capped at 1.0, so a source that is only over the frame-rate limit keeps its
        // size; a 3840x2160 source with 1920x1080 bounds gets a scale of 0.5 and comes out at
        // 1920x1080.
        var scale = Math.Min(1.0, Math.Min((double)boundW / sourceWidth, (double)boundH / sourceHeight));
        // H.264 encoders prefer even dimensions.
        int tw = Math.Max(16, (int)Math.Round(sourceWidth * scale / 2) * 2);
        int th = Math.Max(16, (int)Math.Round(sourceHeight * scale / 2) * 2);
        // The frame rate is clamped to 24–30, so 60 becomes 30, 15 is raised to 24, and an unknown
        // rate becomes 30.
        int tf = Math.Clamp((int)Math.Round(sourceFps > 0 ? sourceFps : MaxPlaybackFps), 24, MaxPlaybackFps);
        return (true, tw, th, tf);
    }

    /// <summary>Stable cache key from source path + stats + target format.</summary>
    internal static string BuildCachePath(string cacheDir, string sourcePath, long fileSize,
        long lastWriteUtcTicks, int targetW, int targetH, int targetFps)
    {
        // The path is upper-cased so that case-only differences map to one key; any change in
        // size, write time or target format gives a new file name, and older outputs are left for
        // pruning.
        var key = $"{Path.GetFullPath(sourcePath).ToUpperInvariant()}|{fileSize}|{lastWriteUtcTicks}|{targetW}x{targetH}@{targetFps}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        // The file name is 64 lowercase hex characters plus .mp4.
        return Path.Combine(cacheDir, hash + ".mp4");
    }

    /// <summary>Keeps cache disk use bounded.</summary>
    internal static void PruneCache(string cacheDir, int maxFiles = 8, long maxTotalBytes = 512L * 1024 * 1024)
    {
        try
        {
            if (!Directory.Exists(cacheDir))
            {
                return;
            }
            var dir = new DirectoryInfo(cacheDir);
            // Stale .tmp from crashes (>10 min)
            var staleBefore = DateTime.UtcNow.AddMinutes(-10);
            // Only temp files older than ten minutes are removed, so newer ones that may belong to
            // a transcode still running are kept.
            foreach (var tmp in dir.EnumerateFiles("*.tmp"))
            {
                if (tmp.LastWriteTimeUtc < staleBefore)
                {
                    try { tmp.Delete(); } catch { }
                }
            }
            // Files are sorted newest first by the later of write and access time; the probe
            // updates the write time on each cache hit.
            var mp4 = dir.EnumerateFiles("*.mp4")
                .OrderByDescending(f => Math.Max(f.LastWriteTimeUtc.Ticks, f.LastAccessTimeUtc.Ticks))
                .ToList();
            long total = 0;
            for (int i = 0; i < mp4.Count; i++)
            {
                var f = mp4[i];
                total += f.Length;
                // A file that would push the running total over budget is deleted and its size
                // subtracted, so a later, smaller file can still fit; with the 512 MiB default,
                // files of 200, 200 and 200 MiB keep the first two and delete the third.
                if (i >= maxFiles || total > maxTotalBytes)
                {
                    try { total -= f.Length; f.Delete(); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fast analysis + cache probe. Never transcodes. Safe to call at every start.
    /// </summary>
    internal static async Task<WallpaperOptimizationProbe> TryGetReadyOptimizedPathAsync(
        string sourcePath, int maxDisplayW, int maxDisplayH, CancellationToken ct)
    {
        try
        {
            var fi = new FileInfo(sourcePath);
            // Missing or tiny files are not analyzed.
            if (!fi.Exists || fi.Length < 4096)
            {
                // Missing or tiny sources produce a "don't optimize" result with zero targets.
                return new WallpaperOptimizationProbe(false, null, null, 0, 0, 0);
            }
            var file = await StorageFile.GetFileFromPathAsync(sourcePath).AsTask(ct).ConfigureAwait(false);
            var props = await file.Properties.GetVideoPropertiesAsync().AsTask(ct).ConfigureAwait(false);
            // The frame rate stays 0 when the property is missing; System.Video.FrameRate is
            // stored in frames per 1000 seconds, so 29970 becomes 29.97.
            double fps = 0;
            try
            {
                var extra = await file.Properties.RetrievePropertiesAsync(
                    new[] { "System.Video.FrameRate" }).AsTask(ct).ConfigureAwait(false);
                if (extra.TryGetValue("System.Video.FrameRate", out var fr) && fr is uint frameRate && frameRate > 0)
                {
                    fps = frameRate / 1000.0;
                }
            }
            catch { }

            var eval = EvaluateOptimization(props.Width, props.Height, fps, maxDisplayW, maxDisplayH);
            if (!eval.optimize)
            {
                // No optimization is needed, and the targets carry the source's own size.
                return new WallpaperOptimizationProbe(false, null, null, eval.targetW, eval.targetH, eval.targetFps);
            }
            var cached = BuildCachePath(DefaultCacheDirectory, sourcePath,
                fi.Length, fi.LastWriteTimeUtc.Ticks, eval.targetW, eval.targetH, eval.targetFps);
            // A cached file only counts as ready above 4096 bytes, which matches the size check in
            // OptimizeToCacheAsync.
            if (File.Exists(cached))
            {
                var ci = new FileInfo(cached);
                if (ci.Length > 4096)
                {
                    // Touch LRU timestamp on the actual bytes we will play.
                    try { ci.LastWriteTimeUtc = DateTime.UtcNow; } catch { }
                    return new WallpaperOptimizationProbe(true, cached, cached,
                        eval.targetW, eval.targetH, eval.targetFps);
                }
            }
            // Optimization is needed but not ready yet, so the cache path is returned as the place
            // to write.
            return new WallpaperOptimizationProbe(true, null, cached,
                eval.targetW, eval.targetH, eval.targetFps);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // Any failure other than cancellation falls back to "don't optimize", so the source
            // plays instead; cancellation is rethrown.
            return new WallpaperOptimizationProbe(false, null, null, 0, 0, 0);
        }
    }

    /// <summary>Transcode original → cache + .tmp; atomic publish. Never throws to caller.</summary>
    internal static async Task<string?> OptimizeToCacheAsync(
        string sourcePath, string cachePath, int targetW, int targetH, int targetFps, CancellationToken ct)
    {
        // Unique .tmp per transcode so concurrent transcoders never share a temp file.
        var tempPath = $"{cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var dir = Path.GetDirectoryName(cachePath);
            // GetDirectoryName gives null or empty for a root path, and there is nowhere to write
            // then.
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }
            Directory.CreateDirectory(dir);
            // Provisional budget to make room for the incoming file; rechecked
            // after publish with the real output size factored in.
            PruneCache(dir);

            var src = await StorageFile.GetFileFromPathAsync(sourcePath).AsTask(ct).ConfigureAwait(false);
            var dstFolder = await StorageFolder.GetFolderFromPathAsync(dir).AsTask(ct).ConfigureAwait(false);
            // The temp file is created through StorageFolder because the transcoder needs a
            // StorageFile destination.
            var dst = await dstFolder.CreateFileAsync(Path.GetFileName(tempPath),
                CreationCollisionOption.ReplaceExisting).AsTask(ct).ConfigureAwait(false);

            // The profile starts from HD1080p, and its size, frame rate and bitrate are then
            // overwritten with the targets.
            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
            profile.Video.Width = (uint)targetW;
            profile.Video.Height = (uint)targetH;
            profile.Video.FrameRate.Numerator = (uint)targetFps;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.Bitrate = ComputeTargetBitrate(targetW, targetH, targetFps);

            var transcoder = new MediaTranscoder
            {
                HardwareAccelerationEnabled = true,
                VideoProcessingAlgorithm = MediaVideoProcessingAlgorithm.Default,
            };
            var prepared = await transcoder.PrepareFileTranscodeAsync(src, dst, profile)
                .AsTask(ct).ConfigureAwait(false);
            if (!prepared.CanTranscode)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return null;
            }
            await prepared.TranscodeAsync().AsTask(ct).ConfigureAwait(false);
            // This check makes sure a cancel that arrives while the transcode is finishing never
            // publishes the output.
            ct.ThrowIfCancellationRequested();

            // Output of 4096 bytes or less is thrown away, so a published file always passes the
            // probe's ready check.
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length <= 4096)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return null;
            }
            // Overwrite lets a second transcode of the same key replace the first one's output
            // instead of failing.
            File.Move(tempPath, cachePath, overwrite: true);
            // Real-size LRU pass now that the published file's size is known.
            PruneCache(dir);
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            App.Log("(wallpaper) media optimization skipped: " + ex.GetType().Name);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return null;
        }
    }

    private static uint ComputeTargetBitrate(int width, int height, int fps)
    {
        // 1/8 bit per pixel per frame, clamped to 2.5–8 Mbps.
        var pelsPerSec = (long)width * height * fps;
        // At 1920x1080x30, 62,208,000 pixels per second divided by 8 gives 7,776,000 bps; at
        // 1280x720x24 it gives 2,764,800 bps; smaller outputs hit the 2.5 Mbps floor.
        var br = pelsPerSec / 8;
        return (uint)Math.Clamp(br, 2_500_000L, 8_000_000L);
    }
}
