/*
 * Renders rounded glass panels on the CPU into frozen premultiplied Pbgra32 bitmaps, in three
 * kinds: a refracting rim ring sampled from an ImageBrush bitmap, a lighting overlay that reads no
 * background, and a full panel that also blurs and tints through an AtriumBackdrop. Each render
 * scales the requested size down to a pixel buffer, builds a quantized key, and checks its LRU
 * list under RenderCacheGate. On a miss it fills a pooled buffer row by row, in parallel above
 * 16384 pixels, then freezes the result and stores it. All three lists share one byte counter,
 * which EnforceByteBudgetLocked keeps under MaxTotalCacheBytes.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Appearance;

/// <summary>Atrium 玻璃效果的 CPU 软件渲染：边缘折射 + 通道色散 + 高光/阴影 + 磨砂（多级 LOD 采样）。
/// 圆角几何由 <see cref="AtriumCornerProfile"/> 的 SDF 给出；结果为冻结的 Pbgra32 位图。
/// 三级 LRU 缓存（Rim / Lighting / 全折射面板）共享同一字节预算。</summary>
internal static class AtriumGlassRenderer
{
    /// <summary>Rim 折射层长边像素上限（越大折射越细腻，成本近似按像素² 增长）。</summary>
    private const int MaxBufferDimension = 512;
    /// <summary>Rim / Lighting 缓存各自的条目数上限。</summary>
    private const int MaxRenderCacheEntries = 8;

    /// <summary>
    /// Light direction used by every edge highlight. It has unit length, so a normal facing up
    /// (0,-1) gives an alignment of 0.8, and one facing left (-1,0) gives 0.6.
    /// </summary>
    private static readonly Vector2 Light = new(-0.6f, -0.8f);

    /// <summary>
    /// Holds decoded pixels keyed by bitmap instance. Each entry lives only as long as its bitmap,
    /// so a frozen background is decoded at most once while it exists.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, CachedBitmapPixels> BitmapPixelCache = new();
    /// <summary>
    /// The single lock for all three LRU lists, their maps and _totalCacheBytes. Every read or
    /// write of these happens while holding it.
    /// </summary>
    private static readonly object RenderCacheGate = new();
    /// <summary>
    /// Each cache is a list ordered most-recent-first plus a map from key to list node. This makes
    /// lookup, move-to-front and tail eviction constant time, and the list and map must always be
    /// changed together.
    /// </summary>
    private static readonly LinkedList<(RimCacheKey Key, BitmapSource Bmp, long Bytes)> RimCacheLru = new();
    private static readonly Dictionary<RimCacheKey, LinkedListNode<(RimCacheKey Key, BitmapSource Bmp, long Bytes)>> RimCacheMap = new();
    private static readonly LinkedList<(LightingCacheKey Key, BitmapSource Bmp, long Bytes)> LightCacheLru = new();
    private static readonly Dictionary<LightingCacheKey, LinkedListNode<(LightingCacheKey Key, BitmapSource Bmp, long Bytes)>> LightCacheMap = new();
    private static readonly LinkedList<(FullPanelCacheKey Key, BitmapSource Bmp, float Luma, long Bytes)> FullCacheLru = new();
    private static readonly Dictionary<FullPanelCacheKey, LinkedListNode<(FullPanelCacheKey Key, BitmapSource Bmp, float Luma, long Bytes)>> FullCacheMap = new();
    /// <summary>全折射静态面板条目数上限，另受下方字节预算约束。</summary>
    private const int MaxFullPanelCacheEntries = 10;
    /// <summary>保守总字节预算：全折射静态面板 / Rim 折射 / 采光 Lighting 位图合计上限。</summary>
    private const long MaxTotalCacheBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Sum of the Bytes field of every node in the three lists, counted as width × height × 4 per
    /// bitmap. Every subtraction clamps it at zero.
    /// </summary>
    private static long _totalCacheBytes;

    /// <summary>当前全折射 LRU 条目数（诊断/测试读数；线程安全）。</summary>
    internal static int FullCacheCountForTesting
    {
        get { lock (RenderCacheGate) { return FullCacheMap.Count; } }
    }

    /// <summary>按三级 LRU（Rim / Lighting / FullPanel 分别）裁剪，每级只保留最近使用的
    /// <paramref name="keepEntries"/> 条，并同步扣减字节计数。</summary>
    internal static void TrimCache(int keepEntries = 3)
    {
        // A negative request counts as zero, which empties all three caches. With keep = 3 and
        // eight Rim entries, five are dropped from the tail.
        int keep = Math.Max(0, keepEntries);
        lock (RenderCacheGate)
        {
            // Each loop evicts from the least-recent end and removes the map entry by the key
            // stored in the node, so the map and list stay in step. The byte counter is
            // decremented before each removal.
            while (RimCacheMap.Count > keep && RimCacheLru.Last is { } e)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - e.Value.Bytes);
                RimCacheLru.RemoveLast();
                RimCacheMap.Remove(e.Value.Key);
            }
            while (LightCacheMap.Count > keep && LightCacheLru.Last is { } f)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - f.Value.Bytes);
                LightCacheLru.RemoveLast();
                LightCacheMap.Remove(f.Value.Key);
            }
            while (FullCacheMap.Count > keep && FullCacheLru.Last is { } g)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - g.Value.Bytes);
                FullCacheLru.RemoveLast();
                FullCacheMap.Remove(g.Value.Key);
            }
        }
    }

    /// <summary>依次淘汰全折射、Rim、Lighting 的 LRU 末端条目，将合计字节压回 <see cref="MaxTotalCacheBytes"/>
    /// （要求已持有 <see cref="RenderCacheGate"/>）。</summary>
    private static void EnforceByteBudgetLocked()
    {
        // Full panels are evicted first, then Rim, then Lighting. Each pass removes one tail node
        // and tests the total again.
        while (_totalCacheBytes > MaxTotalCacheBytes)
        {
            if (FullCacheLru.Last is { } g)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - g.Value.Bytes);
                FullCacheLru.RemoveLast();
                FullCacheMap.Remove(g.Value.Key);
                continue;
            }
            if (RimCacheLru.Last is { } e)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - e.Value.Bytes);
                RimCacheLru.RemoveLast();
                RimCacheMap.Remove(e.Value.Key);
                continue;
            }
            if (LightCacheLru.Last is { } f)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - f.Value.Bytes);
                LightCacheLru.RemoveLast();
                LightCacheMap.Remove(f.Value.Key);
                continue;
            }

            // Reached only when every list is empty but the counter is still over budget.
            // Resetting it to zero ends the loop instead of letting it spin.
            _totalCacheBytes = 0;
            break;
        }
    }

    /// <summary>
    /// A hit moves the node to the front, so it becomes the last candidate for eviction. A miss
    /// returns null and the caller renders.
    /// </summary>
    private static BitmapSource? TryGetRimCached(in RimCacheKey key)
    {
        lock (RenderCacheGate)
        {
            if (RimCacheMap.TryGetValue(key, out var node))
            {
                RimCacheLru.Remove(node);
                RimCacheLru.AddFirst(node);
                return node.Value.Bmp;
            }
        }
        return null;
    }

    private static void PutRimCached(in RimCacheKey key, BitmapSource bitmap)
    {
        // The size is computed outside the lock, and checked arithmetic throws instead of storing
        // a wrapped value. For example, a 512×300 bitmap counts as 614400 bytes.
        long bytes = checked((long)bitmap.PixelWidth * bitmap.PixelHeight * 4);
        lock (RenderCacheGate)
        {
            if (RimCacheMap.TryGetValue(key, out var existing))
            {
                // Replacing an entry swaps the old size for the new one in the counter and reuses
                // the same node. The map still points at that node, and the entry count does not
                // change.
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - existing.Value.Bytes) + bytes;
                RimCacheLru.Remove(existing);
                existing.Value = (key, bitmap, bytes);
                RimCacheLru.AddFirst(existing);
                EnforceByteBudgetLocked();
                return;
            }

            var node = RimCacheLru.AddFirst((key, bitmap, bytes));
            RimCacheMap[key] = node;
            _totalCacheBytes += bytes;
            // A new entry can push the list past MaxRenderCacheEntries; tail entries are dropped
            // until eight remain. The shared byte budget may then evict more, including entries
            // from the other caches.
            while (RimCacheMap.Count > MaxRenderCacheEntries && RimCacheLru.Last is { } tail)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - tail.Value.Bytes);
                RimCacheLru.RemoveLast();
                RimCacheMap.Remove(tail.Value.Key);
            }
            EnforceByteBudgetLocked();
        }
    }

    /// <summary>
    /// Same move-to-front lookup as TryGetRimCached, applied to the Lighting list.
    /// </summary>
    private static BitmapSource? TryGetLightCached(in LightingCacheKey key)
    {
        lock (RenderCacheGate)
        {
            if (LightCacheMap.TryGetValue(key, out var node))
            {
                LightCacheLru.Remove(node);
                LightCacheLru.AddFirst(node);
                return node.Value.Bmp;
            }
        }
        return null;
    }

    private static void PutLightCached(in LightingCacheKey key, BitmapSource bitmap)
    {
        // Mirrors PutRimCached on the Lighting list and map, with the same size accounting and
        // eviction order.
        long bytes = checked((long)bitmap.PixelWidth * bitmap.PixelHeight * 4);
        lock (RenderCacheGate)
        {
            if (LightCacheMap.TryGetValue(key, out var existing))
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - existing.Value.Bytes) + bytes;
                LightCacheLru.Remove(existing);
                existing.Value = (key, bitmap, bytes);
                LightCacheLru.AddFirst(existing);
                EnforceByteBudgetLocked();
                return;
            }

            var node = LightCacheLru.AddFirst((key, bitmap, bytes));
            LightCacheMap[key] = node;
            _totalCacheBytes += bytes;
            while (LightCacheMap.Count > MaxRenderCacheEntries && LightCacheLru.Last is { } tail)
            {
                _totalCacheBytes = Math.Max(0L, _totalCacheBytes - tail.Value.Bytes);
                LightCacheLru.RemoveLast();
                LightCacheMap.Remove(tail.Value.Key);
            }
            EnforceByteBudgetLocked();
        }
    }

    /// <summary>冻结的背景位图通过 ConditionalWeakTable 缓存解码像素，随位图一起存活；
    /// 可变背景绝不登记弱表（否则逐帧截图字节会泄漏进缓存），每次重新提取。</summary>
    private static CachedBitmapPixels GetCachedPixels(BitmapSource bmp)
    {
        // Only frozen bitmaps are cached. GetValue runs ExtractPixels once per bitmap and returns
        // the stored result on later calls.
        if (bmp.IsFrozen)
            return BitmapPixelCache.GetValue(bmp, ExtractPixels);
        return ExtractPixels(bmp);
    }

    /// <summary>提取背景 BGRA 逐像素字节，非 Bgra32 格式先行转换。</summary>
    private static CachedBitmapPixels ExtractPixels(BitmapSource bmp)
    {
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        // Sources that are not Bgra32 are wrapped in a conversion, so the buffer always holds four
        // bytes per pixel in B, G, R, A order, which SampleBilinear relies on.
        var src = bmp.Format == PixelFormats.Bgra32
            ? bmp
            : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
        // The checked multiply throws OverflowException for images whose byte size exceeds int
        // range. The stride is w × 4 with no padding.
        var pix = new byte[checked(w * h * 4)];
        src.CopyPixels(pix, w * 4, 0);
        return new CachedBitmapPixels(pix, w, h);
    }

    /// <summary>渲染 Rim 折射光环层（预乘 BGRA）。
    /// 以圆角矩形 SDF 求外指法线与离边距离 u；在边缘带内按隆起曲线 1-√(1-t²)
    /// 沿法线反向偏移背景采样坐标，色散时 R/B 通道按 (1±Dispersion) 缩放偏移。
    /// 采样后提升饱和度与亮度、按着色色 Alpha 混合 tint，叠加朝光向 (-0.6,-0.8) 的高光
    /// 与背光侧阴影带；远离边缘的内部区域只输出顶部光泽。
    /// 冻结背景的结果进入 Rim LRU 缓存。</summary>
    internal static BitmapSource? RenderRefractedRimLayer(ImageBrush source, Color tint, Size size, double radius, AtriumGlassSpec spec)
    {
        // Returns null, so nothing is drawn, when the brush has no BitmapSource, the size is
        // non-finite or under 4 DIPs on either side, or the bitmap has no pixels.
        if (source.ImageSource is not BitmapSource bg) return null;
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width < 4 || size.Height < 4)
            return null;
        if (bg.PixelWidth < 1 || bg.PixelHeight < 1)
            return null;

        float w = (float)size.Width, h = (float)size.Height;
        // The scale caps the longer side at MaxBufferDimension and never upscales. For example,
        // 1024×600 gives scale 0.5 and a 512×300 buffer, while 300×200 keeps scale 1. Radius, edge
        // and refract are converted into buffer pixels by the same factor.
        float scale = MathF.Min(1f, MaxBufferDimension / MathF.Max(w, h));
        int pw = Math.Max(4, (int)MathF.Round(w * scale));
        int ph = Math.Max(4, (int)MathF.Round(h * scale));
        // The radius is clamped to half the shorter side in DIPs before scaling. A NaN or infinite
        // radius becomes 0, which gives square corners.
        float r = (float)Math.Clamp(double.IsFinite(radius) ? radius : 0, 0, Math.Min(w, h) * 0.5) * scale;
        // Edge is kept at one buffer pixel or more, so the later u / edge divisions stay finite.
        float edge = MathF.Max(spec.Edge * scale, 1f);
        float refract = spec.Refract * scale;
        float dispersion = spec.Dispersion;
        float highlight = spec.Highlight;

        var cached = GetCachedPixels(bg);
        byte[] srcPixels = cached.Pixels;
        int bmpW = cached.Width, bmpH = cached.Height;

        var viewbox = source.Viewbox;
        float vx, vy, vw, vh;
        // Relative viewboxes are converted to source-pixel units, so the coordinate mapping below
        // works in a single space.
        if (source.ViewboxUnits == BrushMappingMode.RelativeToBoundingBox)
        { vx = (float)viewbox.X * bmpW; vy = (float)viewbox.Y * bmpH; vw = (float)viewbox.Width * bmpW; vh = (float)viewbox.Height * bmpH; }
        else
        { vx = (float)viewbox.X; vy = (float)viewbox.Y; vw = (float)viewbox.Width; vh = (float)viewbox.Height; }
        // 非有限或非正视口宽高退化为整幅源图，防止 NaN 按比例指数泄漏进采样坐标。
        if (!float.IsFinite(vw) || vw <= 0) { vx = 0; vw = bmpW; }
        if (!float.IsFinite(vh) || vh <= 0) { vy = 0; vh = bmpH; }

        // Packs the tint as 0xAARRGGBB for the cache key.
        uint tintArgb = (uint)tint.A << 24 | (uint)tint.R << 16 | (uint)tint.G << 8 | tint.B;
        RimCacheKey rimKey = default;
        // Only frozen backgrounds are cached; a mutable bitmap is rendered fresh on every call.
        bool cacheRim = bg.IsFrozen;
        if (cacheRim)
        {
            // RuntimeHelpers.GetHashCode gives the instance's identity hash, so the key follows
            // the bitmap object rather than its contents. Floats are quantized before keying:
            // viewbox and radius in half units, edge and refract in quarter pixels, spec ratios in
            // hundredths. As a result, tiny layout jitter reuses the same entry.
            rimKey = new RimCacheKey(
                RuntimeHelpers.GetHashCode(bg),
                bmpW, bmpH,
                (int)MathF.Round(vx * 2), (int)MathF.Round(vy * 2), (int)MathF.Round(vw * 2), (int)MathF.Round(vh * 2),
                tintArgb,
                pw, ph,
                (int)MathF.Round(r * 2),
                (int)MathF.Round(edge * 4),
                (int)MathF.Round(refract * 4),
                (int)MathF.Round(dispersion * 100),
                (int)MathF.Round(highlight * 100),
                (int)MathF.Round(spec.Shadow * 100), spec.IsHyalite, spec.PureFrosted);
            var cachedRim = TryGetRimCached(rimKey);
            if (cachedRim != null)
                return cachedRim;
        }

        // tintMix is the tint's alpha on a 0..1 scale. An opaque tint fully replaces the sampled
        // colour in the blend below.
        float tintMix = tint.A / 255f;
        var tintRgb = new Vector3(tint.R / 255f, tint.G / 255f, tint.B / 255f);

        float bx = pw * 0.5f, by = ph * 0.5f;
        // Clamps the scaled radius again, to the buffer's half extents, because rounding pw and ph
        // can leave them slightly below the scaled size.
        r = MathF.Min(r, MathF.Min(bx, by));
        var corner = AtriumCornerProfile.For(pw, ph, r);
        // Pixels deeper than rimCutoff get no refraction. With edge 6 and scale 0.5, rimCutoff =
        // max(9.9, 4) = 9.9 buffer pixels.
        float rimCutoff = MathF.Max(edge * 1.65f, 8f * scale);
        // The top sheen covers the upper 28% of the buffer; for ph = 300 it ends at y = 84.
        float sheenMaxY = ph * 0.28f;

        int dstStride = pw * 4;
        int dstLen = dstStride * ph;
        // The rented array may be longer than dstLen and may hold old data, so the first dstLen
        // bytes are cleared. Pixels the loop skips therefore stay fully transparent.
        byte[] dst = ArrayPool<byte>.Shared.Rent(dstLen);
        try
        {
            dst.AsSpan(0, dstLen).Clear();

            // Each call fills one row and writes only that row's bytes of dst, so rows can run in
            // parallel without locking.
            Action<int> row = ly =>
            {
                float py = ly + 0.5f;
                float ry = py - by;
                bool hotTop = py < sheenMaxY && highlight > 0;
                float sheenBase = 0;
                if (hotTop)
                {
                    // The sheen fades quadratically toward sheenMaxY. At py = 0.5 with sheenMaxY
                    // 84 and highlight 1, t ≈ 0.994 and sheenBase ≈ 0.045 × 0.988 ≈ 0.044.
                    float t = Sat(1f - py / sheenMaxY);
                    sheenBase = Sat(highlight * 0.045f * t * t);
                }
                for (int lx = 0; lx < pw; lx++)
                {
                    float px = lx + 0.5f;
                    float rx = px - bx;
                    int di = ly * dstStride + lx * 4;

                    // Fast path for pixels farther than rimCutoff from both the vertical and the
                    // horizontal sides. The Sd work is skipped and only the sheen is written, as
                    // premultiplied white with equal colour and alpha.
                    if (bx - MathF.Abs(rx) > rimCutoff && by - MathF.Abs(ry) > rimCutoff)
                    {
                        if (sheenBase > 0)
                        {
                            byte g = To8(sheenBase);
                            dst[di] = g; dst[di + 1] = g; dst[di + 2] = g; dst[di + 3] = g;
                        }
                        continue;
                    }

                    float signed = AtriumCornerProfile.Sd(rx, ry, bx, by, r);
                    // Values above 1.5 are left transparent. Smaller values go on to the coverage
                    // test, which shapes the antialiased fringe.
                    if (signed > 1.5f) continue;

                    // Central differences of Sd over ±1 pixel give a gradient, which is normalised
                    // into nx, ny. Where the gradient vanishes the normal stays zero, and the
                    // offset and light-alignment terms for that pixel become zero too.
                    float gx = AtriumCornerProfile.Sd(rx + 1, ry, bx, by, r) - AtriumCornerProfile.Sd(rx - 1, ry, bx, by, r);
                    float gy = AtriumCornerProfile.Sd(rx, ry + 1, bx, by, r) - AtriumCornerProfile.Sd(rx, ry - 1, bx, by, r);
                    float gn = MathF.Sqrt(gx * gx + gy * gy);
                    float nx = 0, ny = 0;
                    if (gn > 1e-5f) { nx = gx / gn; ny = gy / gn; }
                    // overall is the L1 length of the unit normal: 1 on straight sides and about
                    // 1.41 on a 45° diagonal. Dividing by it flattens the coverage ramp where the
                    // normal is diagonal.
                    float overall = MathF.Max(MathF.Abs(nx) + MathF.Abs(ny), 0.001f);
                    // Taking absolute values folds all four quadrants onto one corner, and adding
                    // corner.Reach shifts the coordinates before corner.Edge is evaluated. cov is
                    // clamped to 0..1, and zero coverage skips the pixel.
                    float edgeDist = corner.Edge(MathF.Abs(rx) - bx + corner.Reach, MathF.Abs(ry) - by + corner.Reach);
                    float cov = Sat(0.5f - edgeDist / overall);
                    if (cov <= 0) continue;

                    // u is the negated Sd value floored at zero. It is the depth measure compared
                    // against edge and rimCutoff below.
                    float u = MathF.Max(-signed, 0f);
                    // Pixels deeper than rimCutoff that the fast path did not catch receive only
                    // the sheen, scaled by coverage.
                    if (u > rimCutoff)
                    {
                        if (sheenBase > 0)
                        {
                            byte g = To8(sheenBase * cov);
                            dst[di] = g; dst[di + 1] = g; dst[di + 2] = g; dst[di + 3] = g;
                        }
                        continue;
                    }
                    // Bulge profile w = 1 − √(1 − t²) with t = 1 − u/edge. w is 1 at u = 0, about
                    // 0.134 at u = edge/2 (t = 0.5), and 0 for u ≥ edge, so the offset grows
                    // steeply toward the outline.
                    float t = Sat(1f - u / edge);
                    float w = 1f - MathF.Sqrt(Sat(1f - t * t));
                    // The offset runs against the normal, scaled by refract and w. With refract 8,
                    // w = 1 and a normal of (0,-1), dy = +8 buffer pixels.
                    float dx = -nx * refract * w;
                    float dy = -ny * refract * w;

                    Vector3 rgb;
                    // Without an offset, or with negligible dispersion, one sample serves all
                    // channels; otherwise three samples are taken.
                    if ((dx == 0 && dy == 0) || dispersion <= 0.0001f)
                    {
                        // Buffer coordinates map linearly into the viewbox: px / pw is the
                        // fraction across, scaled by vw and offset by vx.
                        float pxDst = vx + (px + dx) / pw * vw;
                        float pyDst = vy + (py + dy) / ph * vh;
                        rgb = SampleBilinear(srcPixels, bmpW, bmpH, pxDst, pyDst);
                    }
                    else
                    {
                        // Red is pushed further and blue less along the same offset. With
                        // dispersion 0.1 and dx = -4, red samples at -4.4, green at -4 and blue at
                        // -3.6, and each sample contributes only its own channel.
                        float sR = 1f + dispersion;
                        float sB = 1f - dispersion;
                        float pxR = vx + (px + dx * sR) / pw * vw;
                        float pyR = vy + (py + dy * sR) / ph * vh;
                        float pxG = vx + (px + dx) / pw * vw;
                        float pyG = vy + (py + dy) / ph * vh;
                        float pxB = vx + (px + dx * sB) / pw * vw;
                        float pyB = vy + (py + dy * sB) / ph * vh;
                        var sampledR = SampleBilinear(srcPixels, bmpW, bmpH, pxR, pyR);
                        var sampledG = SampleBilinear(srcPixels, bmpW, bmpH, pxG, pyG);
                        var sampledB = SampleBilinear(srcPixels, bmpW, bmpH, pxB, pyB);
                        rgb = new Vector3(sampledR.X, sampledG.Y, sampledB.Z);
                    }

                    // Uses Rec. 709 luma weights. Colour is pushed away from luma by up to 20% ×
                    // highlight and brightened by up to 4% × highlight, both scaled by w, so the
                    // effect is strongest where w peaks.
                    float lum = 0.2126f * rgb.X + 0.7152f * rgb.Y + 0.0722f * rgb.Z;
                    float satBoost = 0.2f * highlight * w;
                    rgb = (new Vector3(lum) + (rgb - new Vector3(lum)) * (1f + satBoost)) * (1f + 0.04f * highlight * w);
                    // Linear blend toward the tint colour, weighted by the tint's alpha.
                    rgb += (tintRgb - rgb) * tintMix;

                    // lightAlign is the clamped dot product of the normal with Light, and oppAlign
                    // the clamped negative of it. Sides facing Light get the full rim term, and
                    // opposite sides a weaker 0.35 counter-highlight.
                    float lightAlign = Sat(nx * Light.X + ny * Light.Y);
                    float oppAlign = Sat(-(nx * Light.X + ny * Light.Y));
                    // hotH is a thin line: 1 at u = 0, falling to 0 at 1.6 × scale buffer pixels.
                    // outerHot fades over 1.6 × edge and is squared to give a broader, softer glow
                    // on the lit side.
                    float hotH = 1f - Smoothstep(0f, 1.6f * scale, u);
                    float outerHot = Sat(1f - u / (edge * 1.6f));
                    float highlightAdd = highlight * hotH * (0.22f + 0.78f * lightAlign + 0.35f * oppAlign)
                                       + highlight * outerHot * outerHot * lightAlign * 0.16f;
                    // The shadow band rises over the first half-edge and falls between 0.5 and 1.3
                    // edges, peaking near u = edge/2. It darkens only as far as the normal faces
                    // away from Light.
                    float shadowBand = Smoothstep(0f, edge * 0.5f, u) * (1f - Smoothstep(edge * 0.5f, edge * 1.3f, u));
                    float shadowDark = 0.18f * spec.Shadow;
                    var outC = Vector3.Clamp(rgb * (1f - shadowDark * shadowBand * (1f - lightAlign)) + new Vector3(highlightAdd), Vector3.Zero, Vector3.One);
                    // edgeFade takes the rim from full strength at 1.15 × edge down to zero at
                    // rimCutoff, so the refracted band blends into the transparent interior.
                    float edgeFade = 1f - Smoothstep(edge * 1.15f, rimCutoff, u);
                    float thermalCov = cov * edgeFade;
                    // Output is premultiplied. The rim colour is weighted by thermalCov × (1 −
                    // sheen), and the white sheen adds cov × sheen to every channel. Alpha is
                    // thermalCov + cov × sheen × (1 − thermalCov).
                    float outA = thermalCov + cov * sheenBase * (1f - thermalCov);
                    float oneMinusSheen = 1f - sheenBase;
                    dst[di] = To8(outC.Z * thermalCov * oneMinusSheen + cov * sheenBase);
                    dst[di + 1] = To8(outC.Y * thermalCov * oneMinusSheen + cov * sheenBase);
                    dst[di + 2] = To8(outC.X * thermalCov * oneMinusSheen + cov * sheenBase);
                    dst[di + 3] = To8(outA);
                }
            };

            // Above 16384 buffer pixels (128×128), rows are spread across Parallel.For; smaller
            // buffers run on the calling thread.
            if (pw * ph > 16384)
                Parallel.For(0, ph, row);
            else
                for (int ly = 0; ly < ph; ly++)
                    row(ly);

            // Freezing makes the bitmap read-only, so it can be returned to any thread and held in
            // the cache.
            var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Pbgra32, null, dst, dstStride);
            bmp.Freeze();
            if (cacheRim)
                PutRimCached(rimKey, bmp);
            return bmp;
        }
        finally
        {
            // Return runs after both success and exceptions, so the rented buffer always goes back
            // to the shared pool.
            ArrayPool<byte>.Shared.Return(dst);
        }
    }

    /// <summary>渲染采光 Lighting 层（预乘 BGRA）。
    /// 与 <see cref="RenderRefractedRimLayer"/> 共享同一 SDF、顶部光泽、边缘高光与阴影带，
    /// 但不采样背景：颜色为灰度高光覆盖，Alpha 另含背光侧阴影。结果进入 Lighting LRU 缓存。</summary>
    internal static BitmapSource? RenderLightingOverlay(Size size, double radius, AtriumGlassSpec spec)
    {
        // Same size checks as the rim layer. No background is involved, so only geometry and spec
        // values key the cache.
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width < 4 || size.Height < 4)
            return null;

        float w = (float)size.Width, h = (float)size.Height;
        float scale = MathF.Min(1f, MaxBufferDimension / MathF.Max(w, h));
        int pw = Math.Max(4, (int)MathF.Round(w * scale));
        int ph = Math.Max(4, (int)MathF.Round(h * scale));
        float r = (float)Math.Clamp(double.IsFinite(radius) ? radius : 0, 0, Math.Min(w, h) * 0.5) * scale;
        float edge = MathF.Max(spec.Edge * scale, 1f);
        float highlight = spec.Highlight;

        // The key holds only buffer size, radius, edge and spec ratios, so all panels of the same
        // size and style share one overlay.
        var lightKey = new LightingCacheKey(
            pw, ph,
            (int)MathF.Round(r * 2),
            (int)MathF.Round(edge * 4),
            (int)MathF.Round(highlight * 100),
            (int)MathF.Round(spec.Shadow * 100), spec.IsHyalite, spec.PureFrosted);
        var cachedLight = TryGetLightCached(lightKey);
        if (cachedLight != null)
            return cachedLight;

        float bx = pw * 0.5f, by = ph * 0.5f;
        r = MathF.Min(r, MathF.Min(bx, by));
        var corner = AtriumCornerProfile.For(pw, ph, r);
        float rimCutoff = MathF.Max(edge * 1.65f, 8f * scale);
        float sheenMaxY = ph * 0.28f;

        int dstStride = pw * 4;
        int dstLen = dstStride * ph;
        byte[] dst = ArrayPool<byte>.Shared.Rent(dstLen);
        try
        {
            dst.AsSpan(0, dstLen).Clear();

            Action<int> row = ly =>
            {
                float py = ly + 0.5f;
                float ry = py - by;
                bool hotTop = py < sheenMaxY && highlight > 0;
                float sheenBase = 0;
                if (hotTop)
                {
                    float t = Sat(1f - py / sheenMaxY);
                    sheenBase = Sat(highlight * 0.045f * t * t);
                }
                for (int lx = 0; lx < pw; lx++)
                {
                    float px = lx + 0.5f;
                    float rx = px - bx;
                    int di = ly * dstStride + lx * 4;

                    if (bx - MathF.Abs(rx) > rimCutoff && by - MathF.Abs(ry) > rimCutoff)
                    {
                        if (sheenBase > 0)
                        {
                            byte g = To8(sheenBase);
                            dst[di] = g; dst[di + 1] = g; dst[di + 2] = g; dst[di + 3] = g;
                        }
                        continue;
                    }

                    float signed = AtriumCornerProfile.Sd(rx, ry, bx, by, r);
                    if (signed > 1.5f) continue;

                    float gx = AtriumCornerProfile.Sd(rx + 1, ry, bx, by, r) - AtriumCornerProfile.Sd(rx - 1, ry, bx, by, r);
                    float gy = AtriumCornerProfile.Sd(rx, ry + 1, bx, by, r) - AtriumCornerProfile.Sd(rx, ry - 1, bx, by, r);
                    float gn = MathF.Sqrt(gx * gx + gy * gy);
                    float nx = 0, ny = 0;
                    if (gn > 1e-5f) { nx = gx / gn; ny = gy / gn; }
                    float overall = MathF.Max(MathF.Abs(nx) + MathF.Abs(ny), 0.001f);
                    float edgeDist = corner.Edge(MathF.Abs(rx) - bx + corner.Reach, MathF.Abs(ry) - by + corner.Reach);
                    float cov = Sat(0.5f - edgeDist / overall);
                    if (cov <= 0) continue;

                    float u = MathF.Max(-signed, 0f);
                    if (u > rimCutoff)
                    {
                        if (sheenBase > 0)
                        {
                            byte g = To8(sheenBase * cov);
                            dst[di] = g; dst[di + 1] = g; dst[di + 2] = g; dst[di + 3] = g;
                        }
                        continue;
                    }

                    float lightAlign = Sat(nx * Light.X + ny * Light.Y);
                    float oppAlign = Sat(-(nx * Light.X + ny * Light.Y));
                    float hotH = 1f - Smoothstep(0f, 1.6f * scale, u);
                    float outerHot = Sat(1f - u / (edge * 1.6f));
                    // Unlike the rim layer, the sheen is added into highlightAdd here and the sum
                    // is clamped to 0..1.
                    float highlightAdd = Sat(highlight * hotH * (0.22f + 0.78f * lightAlign + 0.35f * oppAlign)
                                       + highlight * outerHot * outerHot * lightAlign * 0.16f + sheenBase);
                    float shadowBand = Smoothstep(0f, edge * 0.5f, u) * (1f - Smoothstep(edge * 0.5f, edge * 1.3f, u));
                    // shadowDark is an opacity for black rather than a colour multiplier, clamped
                    // to keep alpha in range.
                    float shadowDark = Sat(0.18f * spec.Shadow * shadowBand * (1f - lightAlign));
                    // The result is premultiplied grey: colour channels equal cov × highlightAdd,
                    // and alpha adds the shadow underneath. With highlightAdd 0 and shadowDark
                    // 0.1, the pixel is black at 10% opacity. With highlightAdd 0.5 it is
                    // half-strength white with alpha 0.5 + 0.1 × 0.5 = 0.55.
                    float outA = cov * Sat(highlightAdd + shadowDark * (1f - highlightAdd));
                    float contentCov = cov * highlightAdd;
                    dst[di] = To8(contentCov);
                    dst[di + 1] = To8(contentCov);
                    dst[di + 2] = To8(contentCov);
                    dst[di + 3] = To8(outA);
                }
            };

            if (pw * ph > 16384)
                Parallel.For(0, ph, row);
            else
                for (int ly = 0; ly < ph; ly++)
                    row(ly);

            var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Pbgra32, null, dst, dstStride);
            bmp.Freeze();
            // Always cached, since nothing outside the key fields feeds this render.
            PutLightCached(lightKey, bmp);
            return bmp;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(dst);
        }
    }

    /// <summary>
    /// Cache-only probe for a full panel that never renders. It builds the same key as
    /// RenderFullGlassPanel; on a hit it moves the entry to the front and returns true with the
    /// bitmap and stored mean luma. Live backdrops and invalid sizes return false with meanLuma
    /// 0.5.
    /// </summary>
    internal static bool TryGetFullCached(AtriumBackdrop backdrop, Rect normalizedRect, Size dipSize,
        double cornerRadius, AtriumFullGlassSpec spec, int maxBufferDim, out BitmapSource? bitmap, out float meanLuma)
    {
        bitmap = null;
        meanLuma = 0.5f;
        if (backdrop.IsLive || !double.IsFinite(dipSize.Width) || !double.IsFinite(dipSize.Height) || dipSize.Width < 4 || dipSize.Height < 4)
            return false;
        float w = (float)dipSize.Width, h = (float)dipSize.Height;
        float scale = MathF.Min(1f, maxBufferDim / MathF.Max(w, h));
        int pw = Math.Max(4, (int)MathF.Round(w * scale));
        int ph = Math.Max(4, (int)MathF.Round(h * scale));
        float r = (float)Math.Clamp(double.IsFinite(cornerRadius) ? cornerRadius : 0, 0, Math.Min(w, h) * 0.5) * scale;
        // The tint is reduced to 8 bits per channel, so tints differing by less than one step
        // share a key.
        uint tintKey = (uint)To8(spec.TintRgb.X) << 16 | (uint)To8(spec.TintRgb.Y) << 8 | To8(spec.TintRgb.Z);
        // Every field and every quantization step must match the key built in
        // RenderFullGlassPanel. Normalized rects use steps of 1/2000, and Blur01 and TintMix use
        // steps of 1/200.
        var key = new FullPanelCacheKey(
            backdrop.Identity,
            (int)MathF.Round((float)normalizedRect.X * 2000),
            (int)MathF.Round((float)normalizedRect.Y * 2000),
            (int)MathF.Round((float)normalizedRect.Width * 2000),
            (int)MathF.Round((float)normalizedRect.Height * 2000),
            pw, ph,
            (int)MathF.Round(r * 2), (int)MathF.Round(spec.Edge * 2), (int)MathF.Round(spec.Refract * 2),
            (int)MathF.Round(spec.Dispersion * 100), (int)MathF.Round(spec.Blur01 * 200),
            (int)MathF.Round(spec.TintMix * 200), tintKey, (int)MathF.Round(spec.Highlight * 100), (int)MathF.Round(spec.Shadow * 100),
            spec.IsHyalite);
        lock (RenderCacheGate)
        {
            if (FullCacheMap.TryGetValue(key, out var cachedNode))
            {
                FullCacheLru.Remove(cachedNode);
                FullCacheLru.AddFirst(cachedNode);
                meanLuma = cachedNode.Value.Luma;
                bitmap = cachedNode.Value.Bmp;
                return true;
            }
        }
        return false;
    }

    /// <summary>渲染 Panel 全折射静态面板：折射 + 对称色散 + 磨砂 + 着色 + 光泽/阴影一体化。</summary>
    internal static BitmapSource? RenderFullGlassPanel(AtriumBackdrop backdrop, Rect normalizedRect, Size dipSize,
        double cornerRadius, AtriumFullGlassSpec spec, out float meanLuma, int maxBufferDim = 640)
    {
        // meanLuma stays 0.5 whenever nothing is rendered.
        meanLuma = 0.5f;
        if (!double.IsFinite(dipSize.Width) || !double.IsFinite(dipSize.Height) || dipSize.Width < 4 || dipSize.Height < 4)
            return null;
        if (backdrop.Width < 1 || backdrop.Height < 1)
            return null;

        float w = (float)dipSize.Width, h = (float)dipSize.Height;
        // Same down-scaling as the other layers, but capped by maxBufferDim, which is 640 by
        // default.
        float scale = MathF.Min(1f, maxBufferDim / MathF.Max(w, h));
        int pw = Math.Max(4, (int)MathF.Round(w * scale));
        int ph = Math.Max(4, (int)MathF.Round(h * scale));
        float r = (float)Math.Clamp(double.IsFinite(cornerRadius) ? cornerRadius : 0, 0, Math.Min(w, h) * 0.5) * scale;
        float edge = MathF.Max(spec.Edge * scale, 1f);
        float refract = spec.Refract * scale;
        float dispersion = spec.Dispersion;
        float highlight = spec.Highlight;
        float tintMix = spec.TintMix;
        var tintRgb = spec.TintRgb;

        float bx = pw * 0.5f, by = ph * 0.5f;
        r = MathF.Min(r, MathF.Min(bx, by));
        var corner = AtriumCornerProfile.For(pw, ph, r);
        // The normalized rect is mapped into backdrop pixels. Width and height are at least 1, so
        // mapX and mapY (backdrop pixels per buffer pixel) stay positive. For example, a rect 0.5
        // wide on a 1920-pixel backdrop with pw 480 gives mapX = 2.
        float roiX = (float)(normalizedRect.X * backdrop.Width);
        float roiY = (float)(normalizedRect.Y * backdrop.Height);
        float roiW = MathF.Max(1f, (float)(normalizedRect.Width * backdrop.Width));
        float roiH = MathF.Max(1f, (float)(normalizedRect.Height * backdrop.Height));
        float mapX = roiW / pw, mapY = roiH / ph;

        // 模糊 LOD 随面板缩小倍率（minify）一起增大。
        float minify = MathF.Min(roiW / pw, roiH / ph);
        // blurLod adds log2 of the minification, with minify floored at 0.25 so that term is at
        // least −2. With Blur01 0.5 and minify 2, blurLod = 1 + 2.25 + 1 = 4.25, and blurStep =
        // 2^4.25 × 0.75 ≈ 14.3 backdrop pixels.
        float blurLod = MathF.Max(0f, 1f + 4.5f * spec.Blur01 + MathF.Log2(MathF.Max(0.25f, minify)));
        // blurMix reaches 1 at Blur01 = 0.25, after which only soft samples are taken; at 0 only
        // sharp ones are taken. In between both are computed, e.g. Blur01 0.1 gives blurMix 0.4.
        float blurMix = MathF.Min(1f, spec.Blur01 * 4f);
        float blurStep = MathF.Pow(2f, blurLod) * 0.75f;
        bool needSharp = blurMix < 1f, needSoft = blurMix > 0f;

        uint tintKey = (uint)To8(tintRgb.X) << 16 | (uint)To8(tintRgb.Y) << 8 | To8(tintRgb.Z);

        FullPanelCacheKey fullKey = default;
        // Live backdrops skip the cache both on lookup and on store.
        bool cacheFull = !backdrop.IsLive;

        if (cacheFull)
        {
            fullKey = new FullPanelCacheKey(
                backdrop.Identity,
                (int)MathF.Round((float)normalizedRect.X * 2000),
                (int)MathF.Round((float)normalizedRect.Y * 2000),
                (int)MathF.Round((float)normalizedRect.Width * 2000),
                (int)MathF.Round((float)normalizedRect.Height * 2000),
                pw, ph,
                (int)MathF.Round(r * 2), (int)MathF.Round(spec.Edge * 2), (int)MathF.Round(spec.Refract * 2),
                (int)MathF.Round(dispersion * 100), (int)MathF.Round(spec.Blur01 * 200), (int)MathF.Round(tintMix * 200), tintKey, (int)MathF.Round(highlight * 100), (int)MathF.Round(spec.Shadow * 100),
                spec.IsHyalite);
            lock (RenderCacheGate)
            {
                if (FullCacheMap.TryGetValue(fullKey, out var cachedNode))
                {
                    FullCacheLru.Remove(cachedNode);
                    FullCacheLru.AddFirst(cachedNode);
                    meanLuma = cachedNode.Value.Luma;
                    return cachedNode.Value.Bmp;
                }
            }
        }

        int dstStride = pw * 4, dstLen = dstStride * ph;
        byte[] dst = ArrayPool<byte>.Shared.Rent(dstLen);
        try
        {
            dst.AsSpan(0, dstLen).Clear();

            // interiorVeilScale grows with tint strength: tintMix 0 gives 0.2, and any tintMix of
            // about 0.267 or more gives 1. It scales the sheen and the brightness lift.
            float interiorVeilScale = MathF.Min(1f, 0.2f + tintMix * 3f);

            Action<int> row = ly =>
            {
                float py = ly + 0.5f;
                float ry = py - by;
                // Here the sheen spans the whole height, from full strength at the top to zero at
                // the bottom, and applies to every covered pixel.
                float t = Sat(1f - py / MathF.Max(ph, 1f));
                float sheenBase = highlight * 0.045f * interiorVeilScale * t * t;
                for (int lx = 0; lx < pw; lx++)
                {
                    float px = lx + 0.5f;
                    float rx = px - bx;
                    int di = ly * dstStride + lx * 4;
                    float signed = AtriumCornerProfile.Sd(rx, ry, bx, by, r);
                    if (signed > 1.5f) continue;

                    float layerCov, nx = 0, ny = 0;
                    // Pixels with Sd below −2 are fully covered, so the gradient and coverage work
                    // is skipped. Their normal stays zero unless the refraction band below needs
                    // it.
                    if (signed < -2f)
                    {
                        layerCov = 1f;
                    }
                    else
                    {
                        float gx = AtriumCornerProfile.Sd(rx + 1, ry, bx, by, r) - AtriumCornerProfile.Sd(rx - 1, ry, bx, by, r);
                        float gy = AtriumCornerProfile.Sd(rx, ry + 1, bx, by, r) - AtriumCornerProfile.Sd(rx, ry - 1, bx, by, r);
                        float gn = MathF.Sqrt(gx * gx + gy * gy);
                        if (gn > 1e-5f) { nx = gx / gn; ny = gy / gn; }
                        float overall = MathF.Max(MathF.Abs(nx) + MathF.Abs(ny), 0.001f);
                        float edgeDist = corner.Edge(MathF.Abs(rx) - bx + corner.Reach, MathF.Abs(ry) - by + corner.Reach);
                        layerCov = Sat(0.5f - edgeDist / overall);
                        if (layerCov <= 0) continue;
                    }

                    float u = MathF.Max(-signed, 0f);
                    float dxSd = 0, dySd = 0, w2 = 0;
                    if (u < edge)
                    {
                        // Deep pixels skipped the normal above, so it is computed here only when
                        // refraction within the edge band needs it.
                        if (signed < -2f)
                        {
                            float gx = AtriumCornerProfile.Sd(rx + 1, ry, bx, by, r) - AtriumCornerProfile.Sd(rx - 1, ry, bx, by, r);
                            float gy = AtriumCornerProfile.Sd(rx, ry + 1, bx, by, r) - AtriumCornerProfile.Sd(rx, ry - 1, bx, by, r);
                            float gn = MathF.Sqrt(gx * gx + gy * gy);
                            if (gn > 1e-5f) { nx = gx / gn; ny = gy / gn; }
                        }
                        // Same bulge profile as the rim layer. w2 stays 0 outside the edge band,
                        // which also turns off dispersed soft sampling below.
                        float edgeT = Sat(1f - u / edge);
                        w2 = 1f - MathF.Sqrt(Sat(1f - edgeT * edgeT));
                        dxSd = -nx * refract * w2;
                        dySd = -ny * refract * w2;
                    }

                    // Buffer coordinates map into the backdrop region. The offset is converted
                    // from buffer pixels to backdrop pixels with the same mapX and mapY.
                    float cx = roiX + px * mapX, cy = roiY + py * mapY;
                    float vx = dxSd * mapX, vySd = dySd * mapY;

                    Vector3 sharp = default;
                    Vector3 soft = default;
                    if (needSharp)
                    {
                        // Sharp path: one bilinear sample at level 0, or three when dispersion
                        // applies, each keeping only its own channel.
                        if ((vx == 0 && vySd == 0) || dispersion <= 0.0001f)
                            sharp = backdrop.Bilerp(0, cx + vx, cy + vySd);
                        else
                        {
                            var sR = backdrop.Bilerp(0, cx + vx * (1f + dispersion), cy + vySd * (1f + dispersion));
                            var sG = backdrop.Bilerp(0, cx + vx, cy + vySd);
                            var sB = backdrop.Bilerp(0, cx + vx * (1f - dispersion), cy + vySd * (1f - dispersion));
                            sharp = new Vector3(sR.X, sG.Y, sB.Z);
                        }
                    }
                    if (needSoft)
                    {
                        float sx = cx + vx, sy = cy + vySd;
                        if (dispersion > 0.0001f && w2 > 0.001f)
                        {
                            if (vx != 0 || vySd != 0)
                            {
                                // Soft samples use 65% of the dispersion, so colour fringing in
                                // the blurred layer is weaker than in the sharp one.
                                float ca = dispersion * 0.65f;
                                float sxr = cx + vx * (1f + ca), syr = cy + vySd * (1f + ca);
                                float sxg = cx + vx, syg = cy + vySd;
                                float sxb = cx + vx * (1f - ca), syb = cy + vySd * (1f - ca);
                                float rr = SampleSoft5Tap(backdrop, sxr, syr, blurLod, blurStep).X;
                                float gg = SampleSoft5Tap(backdrop, sxg, syg, blurLod, blurStep).Y;
                                float bb = SampleSoft5Tap(backdrop, sxb, syb, blurLod, blurStep).Z;
                                soft = new Vector3(rr, gg, bb);
                            }
                            else soft = SampleSoft5Tap(backdrop, sx, sy, blurLod, blurStep);
                        }
                        else soft = SampleSoft5Tap(backdrop, sx, sy, blurLod, blurStep);
                    }

                    // Blends sharp and soft by blurMix. When one side was not computed, its weight
                    // is zero, so its default value has no effect.
                    var rgb = sharp + (soft - sharp) * blurMix;
                    float lum = 0.2126f * rgb.X + 0.7152f * rgb.Y + 0.0722f * rgb.Z;
                    // The saturation boost here is a uniform 22% × highlight over the whole panel,
                    // unlike the rim layer's w-weighted boost.
                    rgb = (new Vector3(lum) + (rgb - new Vector3(lum)) * (1f + 0.22f * highlight)) * (1f + 0.04f * highlight * interiorVeilScale);
                    rgb += (tintRgb - rgb) * tintMix;

                    // Rim highlight and shadow apply only within 1.6 edges of the outline; deeper
                    // pixels receive only the sheen.
                    if (u < edge * 1.6f)
                    {
                        float lightAlign = Sat(nx * Light.X + ny * Light.Y);
                        float oppAlign = Sat(-(nx * Light.X + ny * Light.Y));
                        float hotH = 1f - Smoothstep(0f, 1.6f * scale, u);
                        float outerHot = Sat(1f - u / (edge * 1.6f));
                        float full = highlight * hotH * (0.22f + 0.78f * lightAlign + 0.35f * oppAlign)
                                   + highlight * outerHot * outerHot * lightAlign * 0.16f + sheenBase;
                        rgb += new Vector3(full);

                        float shadowBand = Smoothstep(0f, edge * 0.5f, u) * (1f - Smoothstep(edge * 0.5f, edge * 1.3f, u));
                        float lumR = 0.2126f * rgb.X + 0.7152f * rgb.Y + 0.0722f * rgb.Z;
                        // The shadow base is 0.025 + 0.065 × Shadow. It weakens as the lit colour
                        // brightens, vanishing above luma 0.92, and is cut by up to 65% with full
                        // tint.
                        float shadowDark = (0.025f + 0.065f * spec.Shadow) * (1f - Smoothstep(0.55f, 0.92f, lumR)) * (1f - 0.65f * tintMix);
                        rgb *= 1f - shadowDark * shadowBand * (1f - lightAlign);
                    }
                    else
                    {
                        rgb += new Vector3(sheenBase);
                    }

                    // Colour is clamped and then premultiplied by layerCov.
                    rgb = Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);
                    dst[di] = To8(rgb.Z * layerCov);
                    dst[di + 1] = To8(rgb.Y * layerCov);
                    dst[di + 2] = To8(rgb.X * layerCov);
                    dst[di + 3] = To8(layerCov);
                }
            };

            if (pw * ph > 16384)
                Parallel.For(0, ph, row);
            else
                for (int ly = 0; ly < ph; ly++)
                    row(ly);

            // Mean luma is estimated from the finished buffer over its central two-thirds, every
            // second row and third column, counting only pixels with alpha ≥ 128. With pw = 600,
            // columns 100 to 499 are sampled. It falls back to 0.5 when no pixel qualifies.
            double sampledTot = 0; int sampledCnt = 0;
            int rysStart = Math.Max(0, pw / 6), rysEnd = Math.Min(pw, pw - pw / 6);
            for (int ry = Math.Max(0, ph / 6), yEnd = Math.Min(ph, ph - ph / 6); ry < yEnd; ry += 2)
                for (int x = rysStart; x < rysEnd; x += 3)
                {
                    int di = (ry * pw + x) * 4;
                    if (dst[di + 3] < 128) continue;
                    sampledTot += 0.0722 * dst[di] + 0.7152 * dst[di + 1] + 0.2126 * dst[di + 2];
                    sampledCnt++;
                }
            meanLuma = sampledCnt == 0 ? 0.5f : (float)(sampledTot / sampledCnt / 255d);

            var bmp = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Pbgra32, null, dst, dstStride);
            bmp.Freeze();
            if (cacheFull)
            {
                // The size is dstLen, which is pw × ph × 4, the same measure used for rim and
                // lighting entries.
                long fullBytes = dstLen;
                lock (RenderCacheGate)
                {
                    // Another render of the same key may have stored its result since the lookup.
                    // In that case the entry is replaced in place with this one.
                    if (FullCacheMap.TryGetValue(fullKey, out var existing))
                    {
                        _totalCacheBytes = Math.Max(0L, _totalCacheBytes - existing.Value.Bytes) + fullBytes;
                        FullCacheLru.Remove(existing);
                        existing.Value = (fullKey, bmp, meanLuma, fullBytes);
                        FullCacheLru.AddFirst(existing);
                    }
                    else
                    {
                        var node = FullCacheLru.AddFirst((fullKey, bmp, meanLuma, fullBytes));
                        FullCacheMap[fullKey] = node;
                        _totalCacheBytes += fullBytes;
                        // The count limit for full panels is ten; the shared byte budget is
                        // enforced afterwards.
                        while (FullCacheMap.Count > MaxFullPanelCacheEntries && FullCacheLru.Last is { } tail)
                        {
                            _totalCacheBytes = Math.Max(0L, _totalCacheBytes - tail.Value.Bytes);
                            FullCacheLru.RemoveLast();
                            FullCacheMap.Remove(tail.Value.Key);
                        }
                    }
                    EnforceByteBudgetLocked();
                }
            }
            return bmp;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(dst);
        }
    }

    /// <summary>5-tap soft sampling on the backdrop LOD: center 0.4 plus four neighbours at ±blurStep, 0.15 each.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 SampleSoft5Tap(AtriumBackdrop bg, float qx, float qy, float blurLod, float blurStep)
    {
        // The weights 0.4 + 4 × 0.15 sum to 1, so a flat area keeps its brightness.
        return bg.Sample(qx, qy, blurLod) * 0.4f
            + (bg.Sample(qx + blurStep, qy, blurLod) + bg.Sample(qx - blurStep, qy, blurLod)
             + bg.Sample(qx, qy + blurStep, blurLod) + bg.Sample(qx, qy - blurStep, blurLod)) * 0.15f;
    }

    /// <summary>像素中心对齐（坐标减 0.5）的 BGRA 双线性采样，按原图尺寸钳制，返回 RGB。</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector3 SampleBilinear(byte[] pixels, int w, int h, float x, float y)
    {
        // The 0.5 shift aligns with pixel centres: x = 10.5 lands exactly on pixel 10 with tx = 0.
        // Indices are clamped, so samples outside the image repeat the border pixels.
        x -= 0.5f;
        y -= 0.5f;
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        float tx = x - fx, ty = y - fy;
        int x0 = Math.Clamp((int)fx, 0, w - 1), y0 = Math.Clamp((int)fy, 0, h - 1);
        int x1 = Math.Clamp(x0 + 1, 0, w - 1), y1 = Math.Clamp(y0 + 1, 0, h - 1);
        int i00 = (y0 * w + x0) * 4, i10 = (y0 * w + x1) * 4, i01 = (y1 * w + x0) * 4, i11 = (y1 * w + x1) * 4;
        float w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
        // Bytes are read in B, G, R order and alpha is ignored. The result is returned as (r, g,
        // b) in 0..1.
        float b = (pixels[i00] * w00 + pixels[i10] * w10 + pixels[i01] * w01 + pixels[i11] * w11) * (1f / 255f);
        float g = (pixels[i00 + 1] * w00 + pixels[i10 + 1] * w10 + pixels[i01 + 1] * w01 + pixels[i11 + 1] * w11) * (1f / 255f);
        float r = (pixels[i00 + 2] * w00 + pixels[i10 + 2] * w10 + pixels[i01 + 2] * w01 + pixels[i11 + 2] * w11) * (1f / 255f);
        return new Vector3(r, g, b);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Sat(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Smoothstep(float a, float b, float x)
    {
        // A zero-width range becomes a hard step at b instead of a division by zero.
        float denom = b - a;
        if (MathF.Abs(denom) < 1e-6f)
            return x >= b ? 1f : 0f;
        float t = Sat((x - a) / denom);
        // Cubic smoothstep 3t² − 2t³, with t clamped to 0..1.
        return t * t * (3f - 2f * t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte To8(float v) => (byte)(Sat(v) * 255f + 0.5f);

    /// <summary>
    /// The fields after the bitmap size hold the quantized values built in RenderRefractedRimLayer.
    /// </summary>
    private readonly record struct RimCacheKey(
        int BmpHash, int BmpW, int BmpH,
        int Vx, int Vy, int Vw, int Vh,
        uint TintArgb,
        int Pw, int Ph, int RadiusQ, int EdgeQ, int RefractQ, int DispQ, int HighQ, int ShadowQ, bool IsHyalite, bool PureFrosted);

    /// <summary>
    /// Pixels are BGRA, four bytes each, with a stride of Width × 4.
    /// </summary>
    private sealed record CachedBitmapPixels(byte[] Pixels, int Width, int Height);

    private readonly record struct LightingCacheKey(
        int Pw, int Ph, int RadiusQ, int EdgeQ, int HighQ, int ShadowQ, bool IsHyalite, bool PureFrosted);

    /// <summary>
    /// The rect fields hold the normalized rect in 1/2000 steps; BackdropId comes from
    /// backdrop.Identity.
    /// </summary>
    private readonly record struct FullPanelCacheKey(
        int BackdropId, int NxQ, int NyQ, int NwQ, int NhQ,
        int Pw, int Ph, int RadiusQ, int EdgeQ, int RefractQ, int DispQ, int BlurQ, int TintMixQ, uint TintRgbKey, int HighQ, int ShadowQ, bool IsHyalite);
}
