/*
 * Holds a BGRA image and a full mip chain built down to 1×1 by averaging 2×2 blocks, and samples
 * it trilinearly at level-0 pixel coordinates. FromBgra validates the buffer, builds every level
 * and hands the arrays to the private constructor. Sample picks two adjacent levels by lod and
 * blends the Bilerp results from them. Each instance gets a process-wide increasing Identity.
 * Levels above 0 always have alpha 255, while level 0 is stored as passed in.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Threading.Tasks;

namespace SydaFen.Services.Appearance;

internal sealed class AtriumBackdrop
{
    /// <summary>
    /// Shared counter; Interlocked.Increment keeps identities unique when instances are built on
    /// several threads.
    /// </summary>
    private static int _nextIdentity;

    public int Identity { get; }

    public bool IsLive { get; }

    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// Mips[0] is the caller's level-0 array, and Mips[i] holds MipW[i] × MipH[i] pixels of 4 bytes
    /// each.
    /// </summary>
    public byte[][] Mips { get; }

    public int[] MipW { get; }
    public int[] MipH { get; }

    public byte[] Base => Mips[0];
    private AtriumBackdrop(int width, int height, byte[][] mips, int[] mw, int[] mh, bool isLive)
    {
        Identity = System.Threading.Interlocked.Increment(ref _nextIdentity);
        IsLive = isLive;
        Width = width; Height = height;
        Mips = mips; MipW = mw; MipH = mh;
    }

    public static AtriumBackdrop FromBgra(byte[] level0, int width, int height,
        bool isLive = false)
    {
        // Both dimensions must be at least 1, and the buffer must hold at least width × height × 4
        // bytes; longer buffers are accepted.
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (level0.Length < width * height * 4)
            throw new ArgumentException("Pixel buffer smaller than declared dimensions.", nameof(level0));

        var mips = new List<byte[]> { level0 };
        var mw = new List<int> { width };
        var mh = new List<int> { height };

        // Levels halve, rounding up, until both sides are 1. Example: 1920×1080 yields 960×540,
        // 480×270, 240×135, 120×68, 60×34, 30×17, 15×9, 8×5, 4×3, 2×2 and 1×1, twelve levels in
        // all.
        while (mw[^1] > 1 || mh[^1] > 1)
        {
            int sw = mw[^1], sh = mh[^1];
            byte[] src = mips[^1];
            int nw = Math.Max(1, (sw + 1) / 2);
            int nh = Math.Max(1, (sh + 1) / 2);
            var dst = new byte[nw * nh * 4];

            void Row(int y)
            {
                // On odd sizes the last row or column is clamped, so the edge pixel is averaged
                // with itself. Adding 2 before shifting right by 2 rounds the four-sample average
                // to the nearest value.
                int y0 = Math.Min(2 * y, sh - 1), y1 = Math.Min(2 * y + 1, sh - 1);
                int r0 = y0 * sw, r1 = y1 * sw, rd = y * nw;
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1);
                    int i00 = (r0 + x0) * 4, i01 = (r0 + x1) * 4, i10 = (r1 + x0) * 4, i11 = (r1 + x1) * 4, id = (rd + x) * 4;
                    dst[id] = (byte)((src[i00] + src[i01] + src[i10] + src[i11] + 2) >> 2);
                    dst[id + 1] = (byte)((src[i00 + 1] + src[i01 + 1] + src[i10 + 1] + src[i11 + 1] + 2) >> 2);
                    dst[id + 2] = (byte)((src[i00 + 2] + src[i01 + 2] + src[i10 + 2] + src[i11 + 2] + 2) >> 2);
                    dst[id + 3] = 255;
                }
            }
            // Rows write separate ranges of dst, so they can run concurrently. Live images go
            // parallel only above 65536 output pixels and use at most two threads; other images go
            // parallel above 16384 with default parallelism.
            if (isLive)
            {
                if (nw * nh > 65536)
                    Parallel.For(0, nh, new ParallelOptions { MaxDegreeOfParallelism = 2 }, Row);
                else
                    for (int y = 0; y < nh; y++) Row(y);
            }
            else
            {
                if (nw * nh > 16384)
                    Parallel.For(0, nh, y =>
                    {
                        int y0 = Math.Min(2 * y, sh - 1), y1 = Math.Min(2 * y + 1, sh - 1);
                        int r0 = y0 * sw, r1 = y1 * sw, rd = y * nw;
                        for (int x = 0; x < nw; x++)
                        {
                            int x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1);
                            int i00 = (r0 + x0) * 4, i01 = (r0 + x1) * 4, i10 = (r1 + x0) * 4, i11 = (r1 + x1) * 4, id = (rd + x) * 4;
                            dst[id] = (byte)((src[i00] + src[i01] + src[i10] + src[i11] + 2) >> 2);
                            dst[id + 1] = (byte)((src[i00 + 1] + src[i01 + 1] + src[i10 + 1] + src[i11 + 1] + 2) >> 2);
                            dst[id + 2] = (byte)((src[i00 + 2] + src[i01 + 2] + src[i10 + 2] + src[i11 + 2] + 2) >> 2);
                            dst[id + 3] = 255;
                        }
                    });
                else
                    for (int y = 0; y < nh; y++) Row(y);
            }

            // The next pass reads this level as its source.
            mips.Add(dst); mw.Add(nw); mh.Add(nh);
        }

        return new AtriumBackdrop(width, height,
            mips.ToArray(), mw.ToArray(), mh.ToArray(), isLive);
    }

    /// <summary>
    /// Trilinear sample in level-0 pixel coordinates; lod selects and blends between mip levels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public Vector3 Sample(float x, float y, float lod)
    {
        // A lod at or below 0, or at or above the last level, clamps to that level. Example: lod
        // 2.25 blends level 2 and level 3 with a weight of 0.25 on level 3.
        int top = Mips.Length - 1;
        if (lod <= 0f) return Bilerp(0, x, y);
        if (lod >= top) return Bilerp(top, x, y);
        int l0 = (int)lod;
        float f = lod - l0;
        var c0 = Bilerp(l0, x, y);
        // A fraction under 0.001 skips the second lookup.
        if (f < 0.001f) return c0;
        return c0 + (Bilerp(l0 + 1, x, y) - c0) * f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector3 Bilerp(int level, float x, float y)
    {
        var pixels = Mips[level];
        int lw = MipW[level], lh = MipH[level];
        // Level-0 coordinates are scaled down by 2^level and shifted by half a texel, so integer
        // positions address texel centres. Example: x 10 at level 1 becomes 4.5, which blends
        // texels 4 and 5 equally.
        float scale = 1f / (1 << level);
        x = x * scale - 0.5f; y = y * scale - 0.5f;
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        float tx = x - fx, ty = y - fy;
        int x0 = (int)fx, y0 = (int)fy;
        // Neighbours outside the level are clamped to the edge texel, which also covers negative
        // coordinates.
        int x1 = Math.Clamp(x0 + 1, 0, lw - 1), y1 = Math.Clamp(y0 + 1, 0, lh - 1);
        x0 = Math.Clamp(x0, 0, lw - 1); y0 = Math.Clamp(y0, 0, lh - 1);

        int i00 = (y0 * lw + x0) * 4, i01 = (y0 * lw + x1) * 4,
            i10 = (y1 * lw + x0) * 4, i11 = (y1 * lw + x1) * 4;
        var c00 = Pixel(pixels, i00); var c01 = Pixel(pixels, i01);
        var c10 = Pixel(pixels, i10); var c11 = Pixel(pixels, i11);
        c00 += (c01 - c00) * tx;
        c10 += (c11 - c10) * tx;
        // Channels are scaled from 0–255 to 0–1.
        var c = (c00 + (c10 - c00) * ty) * (1f / 255f);
        // Pixels are stored B,G,R,A; return them as (R, G, B).
        return new Vector3(c.Z, c.Y, c.X);
    }

    /// <summary>
    /// Reads the 4 bytes at offset as one unaligned uint, widens them to four 32-bit integers and
    /// converts those to floats, giving B, G, R, A in 0–255. Callers must pass an offset with 4
    /// bytes left in the array, and Bilerp's clamped indices stay within that.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static System.Numerics.Vector4 Pixel(byte[] pixels, int offset)
        => Vector128.AsVector4(Vector128.ConvertToSingle(
            Vector128.WidenLower(Vector128.WidenLower(Vector128.AsByte(
                Vector128.CreateScalarUnsafe(Unsafe.ReadUnaligned<uint>(
                    ref pixels[offset])))))));
}
