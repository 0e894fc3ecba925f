/*
 * Stitches equally sized frames captured while a page scrolls into one tall Bgr32 image. The first
 * frame is stored whole; each later frame is compared with the previous accepted frame, rows that
 * stay fixed at top and bottom are set aside, the vertical shift is found by a coarse
 * bucket-signature search and a per-pixel refinement, and only the newly revealed bottom rows of
 * the content band are appended. The previous frame, the strip list, the running content height
 * and the latest sticky footer are state shared between calls. BuildBitmap joins the strips and
 * that footer under MaxTotalHeight, and Clear starts a new sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services.Snip;

/// <summary>
/// 把一段滚轮滚动过程中拍下的帧，沿竖直方向无缝拼成一张完整的长截图。
/// 纯粹的图像层节点，零窗口 / 控件依赖。
/// </summary>
public sealed class LongCaptureStitcher
{
    /// <summary>
    /// Hard cap on stitched rows: AddFrameBytes clips appended strips to it and BuildBitmap clips
    /// the footer to it.
    /// </summary>
    public const int MaxTotalHeight = 24000;

    /// <summary>
    /// Row-major Bgr32 blocks in top-to-bottom order; their rows add up to _totalContentHeight.
    /// </summary>
    private readonly List<byte[]> _strips = new();
    private int _width;       // 第一帧的宽度（也是拼图的宽度）
    private int _frameHeight; // 帧高（同一次滚轮长截图里各帧等高；后续帧若不等高则该帧被拒绝）
    /// <summary>
    /// Bytes per row, width * 4, because every frame is handled as 4-byte Bgr32 pixels.
    /// </summary>
    private int _stride;
    /// <summary>
    /// Latest accepted frame, held by reference rather than copied, used as the baseline for
    /// matching the next frame.
    /// </summary>
    private byte[]? _prevFrame;
    private byte[]? _lastStickyFooter; // 最近一帧的吸底条像素（Bgr32）
    private int _lastStickyFooterRows;
    private int _totalContentHeight;   // 不含 sticky footer 的内容高度
    private int _frameCount;
    /// <summary>
    /// Set at the first footer detection while only the first strip exists, so the first frame is
    /// trimmed at most once.
    /// </summary>
    private bool _firstFrameTrimmedBottom;

    public int Width => _width;

    // TotalHeight 包含末尾的 sticky footer（仅供预览用）；内存里的 _strips 只含真实内容，BuildBitmap 把 footer 拼到底部
    public int TotalHeight => Math.Min(
        MaxTotalHeight,
        _totalContentHeight + (_lastStickyFooter is not null ? _lastStickyFooterRows : 0));
    public int FrameCount => _frameCount;

    /// <summary>
    /// Converts any format to Bgr32 and copies rows tightly packed (stride width * 4), the layout
    /// AddFrameBytes and its helpers index.
    /// </summary>
    public StitchStepResult AddFrame(BitmapSource frame)
    {
        var bgra = frame.Format == PixelFormats.Bgr32
            ? frame
            : new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        int w = bgra.PixelWidth;
        int h = bgra.PixelHeight;
        int stride = w * 4;
        var buf = new byte[stride * h];
        bgra.CopyPixels(buf, stride, 0);
        return AddFrameBytes(buf, w, h);
    }

    public StitchStepResult AddFrameBytes(byte[] curr, int width, int height)
    {
        // Bad sizes or a short buffer return NoMatch without touching any state.
        if (width <= 0 || height <= 0 || curr.Length < width * height * 4)
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);

        // First frame sets the dimensions; the strip gets a copy while _prevFrame keeps the
        // caller's array.
        if (_prevFrame is null)
        {
            _width      = width;
            _frameHeight = height;
            _stride     = width * 4;
            _prevFrame  = curr;
            var full = new byte[curr.Length];
            Buffer.BlockCopy(curr, 0, full, 0, curr.Length);
            _strips.Add(full);
            _totalContentHeight = height;
            _frameCount   = 1;
            return new StitchStepResult(StitchStatus.Initialized, height, TotalHeight, _frameCount);
        }

        // 帧必须与第一帧等宽等高。若帧高变化，把它当作无法对齐拒绝——避免把 footer 当成内容接进来。
        if (width != _width || height != _frameHeight)
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);
        // Once the cap is reached, later frames are refused before any comparison.
        if (_totalContentHeight >= MaxTotalHeight)
            return new StitchStepResult(StitchStatus.ReachedLimit, 0, TotalHeight, _frameCount);

        // E.g. width 1000 gives usableW 24, usableRight 976 and stepX 6, about 163 samples per
        // row; width 100 leaves out only 10 columns.
        int usableW = Math.Min(24, width / 10);   // 右侧留出最多 24px（滚动条区域）不参与比较
        int usableRight = Math.Max(8, width - usableW);
        int stepX = Math.Max(1, usableRight / 160);

        var rowDiffArr = new double[height];
        var diffCountArr = new int[height];

        int movingRows = 0;
        long totalDiff = 0, totalSamples = 0;
        // Each row is compared with the same row of the previous frame; a sample counts as bad
        // when its B+G+R difference exceeds 24.
        for (int y = 0; y < height; y++)
        {
            var (meanAbs, badCols, samples) = ComputeRowDiff(_prevFrame, curr, y, y, usableRight, stepX);
            rowDiffArr[y] = meanAbs;
            diffCountArr[y] = badCols;
            if (badCols >= 1) movingRows++;
            totalDiff += badCols;
            totalSamples += samples;
        }

        double signalRatio = totalSamples > 0 ? (double)totalDiff / totalSamples : 0;
        // Fewer than 3 changed rows and under 0.1% bad samples means the page did not move, so the
        // frame is dropped and _prevFrame stays.
        if (movingRows < 3 && signalRatio < 0.001)
            return new StitchStepResult(StitchStatus.NoChange, 0, TotalHeight, _frameCount);

        // 先把 sticky header / footer 修齐，再把它视为已知不变区处理。
        int maxHeaderToCheck = Math.Min((int)(height * 0.25), 220);
        int headerHeight = 0;
        // The header grows from the top while rows are unchanged between frames: no bad samples
        // and a mean per-channel difference under 1.
        for (; headerHeight < maxHeaderToCheck; headerHeight++)
        {
            if (diffCountArr[headerHeight] != 0) break;
            if (rowDiffArr[headerHeight] >= 1.0) break;
        }
        // It then shrinks while its last row is flat and matches the row below at both ends,
        // handing plain background back to the content band.
        for (; headerHeight > 0; headerHeight--)
        {
            int bNextY = headerHeight;
            if (bNextY >= height) break;
            // 边界行有真实内容 texture 时，不再向内收缩。
            if (HasRowTexture(curr, headerHeight - 1, usableRight)) break;
            // 上一行和下一行的左右像素都几乎一样才继续收缩
            if (!RowsMatchBackground(curr, headerHeight - 1, bNextY, usableRight)) break;
        }

        int footerHeight = 0;
        // The footer grows upward from the bottom by the same unchanged-row test.
        for (; footerHeight < maxHeaderToCheck; footerHeight++)
        {
            if (diffCountArr[height - 1 - footerHeight] != 0) break;
            if (rowDiffArr[height - 1 - footerHeight] >= 1.0) break;
        }
        // Row height - footerHeight is the footer's top row; it goes back to content while flat
        // and edge-matching the row above.
        for (; footerHeight > 0; footerHeight--)
        {
            if (footerHeight >= height) break;
            if (HasRowTexture(curr, height - footerHeight, usableRight)) break;
            if (!RowsMatchBackground(curr, height - footerHeight, height - footerHeight - 1, usableRight)) break;
        }

        // 如果内容区太短（不足 60px 或半个帧高）说明其实是 motion 或者把整屏识别成 sticky；这种情况退回不识别 sticky，避免误杀
        if (height - headerHeight - footerHeight < Math.Max(60, height / 2))
        {
            // E.g. an 800-row frame needs at least 400 rows between the bands, otherwise both
            // bands are dropped.
            headerHeight = 0;
            footerHeight = 0;
        }

        int contentStart = headerHeight;
        int contentEnd = height - footerHeight;
        int contentLen = contentEnd - contentStart;

        // Keeps at least minDy overlapping rows: contentLen / 8 clamped to 24..80, e.g. contentLen
        // 600 gives 75 and dy up to 525. A shift dy means current row y pairs with previous row y
        // + dy.
        int minDy = Math.Max(24, Math.Min(80, contentLen / 8));
        int maxDyEffective = contentLen - minDy;
        if (maxDyEffective < 6)
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);

        // Signatures cover the full frame height, but only rows inside the content band are
        // sampled below.
        var prevSig = BuildBucketSignatures(_prevFrame!, height, usableRight, 64);
        var currSig = BuildBucketSignatures(curr, height, usableRight, 64);
        int sigStepY = Math.Max(1, contentLen / 80);
        var coarseCandidates = new List<(int dy, double sigDiff)>();
        // The coarse pass tries every even dy from 6; textured rows (RowInfo sum over 16) weigh 3
        // against 1, because blank rows match at any shift.
        for (int dy = 6; dy <= maxDyEffective; dy += 2)
        {
            int overlap = contentLen - dy;
            // Row stride is min(sigStepY, overlap / 16) and at least 1, so small overlaps are
            // sampled more densely.
            int sampleCount = Math.Max(1, Math.Min(sigStepY, overlap / 16));
            double weightedSigDiff = 0;
            double totalWeight = 0;
            for (int sampleCurrRow = contentStart; sampleCurrRow < contentEnd - dy; sampleCurrRow += sampleCount)
            {
                int sampleZ = sampleCurrRow + dy;
                double weight = currSig.RowInfo[sampleCurrRow] + prevSig.RowInfo[sampleZ] > 16 ? 3.0 : 1.0;
                double v = SignatureDiff(currSig, sampleCurrRow, prevSig, sampleZ, 64);
                weightedSigDiff += weight * v;
                totalWeight += weight;
            }

            if (totalWeight <= 0.0)
                continue;

            coarseCandidates.Add((dy, weightedSigDiff / totalWeight));
        }

        if (coarseCandidates.Count == 0)
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);

        // Keeps up to three lowest-scoring shifts at least 6 rows apart, so refinement tests
        // distinct alternatives rather than neighbours of one minimum.
        coarseCandidates.Sort((a, b) => a.sigDiff.CompareTo(b.sigDiff));
        var refinementSeeds = new List<int>(3);
        foreach (var candidate in coarseCandidates)
        {
            bool duplicate = false;
            for (int i = 0; i < refinementSeeds.Count; i++)
            {
                if (Math.Abs(refinementSeeds[i] - candidate.dy) < 6)
                {
                    duplicate = true;
                    break;
                }
            }

            if (duplicate)
                continue;

            refinementSeeds.Add(candidate.dy);
            if (refinementSeeds.Count == 3)
                break;
        }

        int refinementStepX = Math.Max(1, usableRight / 180);
        double bestPair = double.MaxValue;
        int bestDy = -1;
        foreach (int seed in refinementSeeds)
        {
            // Each seed is refined at every dy within ±2, covering the odd shifts the coarse pass
            // skipped, clamped to 6..maxDyEffective.
            int start = Math.Max(6, seed - 2);
            int end = Math.Min(maxDyEffective, seed + 2);
            for (int dy = start; dy <= end; dy++)
            {
                int overlap = contentLen - dy;
                int y2Step = Math.Max(1, overlap / 100);
                double pairMatch = ComputeWeightedRgbMad(
                    curr,
                    _prevFrame!,
                    currSig.RowInfo,
                    prevSig.RowInfo,
                    contentStart,
                    contentEnd - dy,
                    dy,
                    usableRight,
                    refinementStepX,
                    y2Step);

                if (pairMatch < bestPair)
                {
                    bestPair = pairMatch;
                    bestDy = dy;
                }
            }
        }

        // bestDy stays -1 when no refined score beat double.MaxValue.
        if (bestDy < 6)
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);

        // Scores the content band with no shift, i.e. the two frames simply laid over each other.
        int y3Step = Math.Max(1, contentLen / 100);
        double fullMotionMad = ComputeWeightedRgbMad(
            curr,
            _prevFrame!,
            currSig.RowInfo,
            prevSig.RowInfo,
            contentStart,
            contentEnd,
            0,
            usableRight,
            refinementStepX,
            y3Step);

        // Accepts only a score under 18 that is also under 4 or at least 15% better than the
        // unshifted score; e.g. fullMotionMad 10 with bestPair 9 is rejected, while bestPair 3
        // passes.
        if (bestPair >= 18.0 || (bestPair >= fullMotionMad * 0.85 && bestPair >= 4.0))
            return new StitchStepResult(StitchStatus.NoMatch, 0, TotalHeight, _frameCount);

        // 首帧入栈时还带着 footer；识别出 footer 后把它从首帧裁掉，
        // 让 totalContentHeight 不含 footer，避免 footer 被当成内容重复。
        if (!_firstFrameTrimmedBottom && footerHeight > 0 && _strips.Count == 1)
        {
            // Keeps rows 0 up to height - footerHeight of the first strip; the flag is set even if
            // nothing was cut, so this is tried only once.
            int trimmed = (height - footerHeight) * _stride;
            if (trimmed > 0 && trimmed < _strips[0].Length)
            {
                var cut = new byte[trimmed];
                Buffer.BlockCopy(_strips[0], 0, cut, 0, trimmed);
                _strips[0] = cut;
                _totalContentHeight -= footerHeight;
            }
            _firstFrameTrimmedBottom = true;
        }

        // Clips to the remaining budget; e.g. 23950 content rows and bestDy 120 add only 50 rows.
        int maxCanAdd = Math.Min(bestDy, MaxTotalHeight - _totalContentHeight);
        if (maxCanAdd <= 0)
            return new StitchStepResult(StitchStatus.ReachedLimit, 0, TotalHeight, _frameCount);

        // New rows are the bottom bestDy rows of the content band; when clipped, only the upper
        // maxCanAdd of them are copied.
        int newTailStart = contentEnd - bestDy;
        var tail = new byte[maxCanAdd * _stride];
        Buffer.BlockCopy(curr, newTailStart * _stride, tail, 0, tail.Length);
        _strips.Add(tail);

        // 记录本帧底部的 footer 像素；BuildBitmap 会把它附加到总图的最底部
        if (footerHeight > 0)
        {
            _lastStickyFooter = new byte[footerHeight * _stride];
            Buffer.BlockCopy(curr, contentEnd * _stride, _lastStickyFooter, 0, _lastStickyFooter.Length);
            _lastStickyFooterRows = footerHeight;
        }
        else
        {
            _lastStickyFooter = null;
            _lastStickyFooterRows = 0;
        }

        // Only accepted frames become the baseline; rejected ones leave the previous frame in
        // place.
        _prevFrame = curr;
        _totalContentHeight += maxCanAdd;
        _frameCount++;

        // ReachedLimit is also reported by the call that fills the budget.
        var status = _totalContentHeight >= MaxTotalHeight
            ? StitchStatus.ReachedLimit
            : StitchStatus.Appended;
        return new StitchStepResult(status, maxCanAdd, TotalHeight, _frameCount);
    }

    public BitmapSource BuildBitmap()
    {
        if (_strips.Count == 0 || _width <= 0)
            throw new InvalidOperationException("没有可合成的长截图帧");

        // 把最近一帧的 sticky footer（如果有）拼到内容底部
        int footerRows = _lastStickyFooter is not null
            ? Math.Min(_lastStickyFooterRows, Math.Max(0, MaxTotalHeight - _totalContentHeight))
            : 0;
        // Footer rows were already limited to the space left under the cap.
        int totalH = Math.Min(MaxTotalHeight, _totalContentHeight + footerRows);
        var pixels = new byte[totalH * _stride];
        int offset = 0;
        foreach (var strip in _strips)
        {
            // Strips are copied in order, each clamped to the room left in the buffer.
            int copy = Math.Min(strip.Length, pixels.Length - offset);
            if (copy <= 0) break;
            Buffer.BlockCopy(strip, 0, pixels, offset, copy);
            offset += copy;
        }
        if (footerRows > 0 && _lastStickyFooter is not null && offset < pixels.Length)
        {
            int footerCopy = Math.Min(footerRows * _stride, pixels.Length - offset);
            Buffer.BlockCopy(_lastStickyFooter, 0, pixels, offset, footerCopy);
        }
        var result = BitmapSource.Create(
            _width, totalH,
            96d, 96d,
            PixelFormats.Bgr32, null,
            pixels, _stride);
        // Freezing makes the bitmap immutable and usable from threads other than the creating one.
        result.Freeze();
        return result;
    }

    public void Clear()
    {
        // _width and _frameHeight are left as they are; the next first frame overwrites them.
        _strips.Clear();
        _prevFrame = null;
        _lastStickyFooter = null;
        _lastStickyFooterRows = 0;
        _totalContentHeight = 0;
        _frameCount = 0;
        _firstFrameTrimmedBottom = false;
    }

    // 检查某一行是否有像素 texture（不是纯色行）
    // 沿行采样，任一采样点与行首像素相差超过阈值则认为有内容
    private bool HasRowTexture(byte[] frame, int y, int usableW)
    {
        int rowStart = y * _stride;
        // Samples about 120 points across the usable width, comparing each pixel's B+G+R with the
        // row's first pixel; a difference over 12 counts as texture.
        int step = Math.Max(1, usableW / 120);
        byte firstP = frame[rowStart];
        byte firstP2 = frame[rowStart + 1];
        byte firstP3 = frame[rowStart + 2];
        int sampleIdx = step;
        while (sampleIdx < usableW)
        {
            int off = rowStart + sampleIdx * 4;
            int dis = Math.Abs(frame[off]     - firstP)
                    + Math.Abs(frame[off + 1] - firstP2)
                    + Math.Abs(frame[off + 2] - firstP3);
            if (dis > 12) return true;

            sampleIdx += step;
        }
        return false;
    }

    // 检查两行在最左端与最右端的像素颜色是否相符
    private bool RowsMatchBackground(byte[] frame, int rowA, int rowB, int usableW)
    {
        int a = rowA * _stride;
        int b = rowB * _stride;
        // Offset of the last usable pixel; both ends must differ by at most 12 in summed B+G+R.
        int endOffset = Math.Max(0, usableW - 1) * 4;
        int leftDiff = Math.Abs(frame[a] - frame[b])
                     + Math.Abs(frame[a + 1] - frame[b + 1])
                     + Math.Abs(frame[a + 2] - frame[b + 2]);
        int rightDiff = Math.Abs(frame[a + endOffset] - frame[b + endOffset])
                      + Math.Abs(frame[a + endOffset + 1] - frame[b + endOffset + 1])
                      + Math.Abs(frame[a + endOffset + 2] - frame[b + endOffset + 2]);
        return leftDiff <= 12 && rightDiff <= 12;
    }

    private (double meanAbs, int badCols, int samples) ComputeRowDiff(
        byte[] a, byte[] b,
        int rowA, int rowB,
        int usableW, int stepX)
    {
        int rowStartA = rowA * _stride;
        int rowStartB = rowB * _stride;
        long total = 0;
        int bad = 0, samples = 0;
        for (int x = 0; x < usableW; x += stepX)
        {
            int pa = rowStartA + x * 4;
            int pb = rowStartB + x * 4;
            int diff = Math.Abs(a[pa]     - b[pb])
                     + Math.Abs(a[pa + 1] - b[pb + 1])
                     + Math.Abs(a[pa + 2] - b[pb + 2]);
            total += diff;
            if (diff > 24) bad++;
            samples++;
        }
        // meanAbs is the per-channel average, e.g. one sample with summed difference 30 gives 10.
        return (samples == 0 ? 0 : (double)total / (samples * 3), bad, samples);
    }

    private double ComputeWeightedRgbMad(
        byte[] curr, byte[] prev,
        int[] currRowInfo, int[] prevRowInfo,
        int startY, int endY, int dy,
        int usableW, int stepX, int stepY)
    {
        double weightedSum = 0;
        double totalWeight = 0;
        for (int y = startY; y < endY; y += stepY)
        {
            int zY = y + dy;
            var (meanAbs, _, _) = ComputeRowDiff(curr, prev, y, zY, usableW, stepX);
            // Textured row pairs weigh 3 and flat ones 0.5, so uniform background barely sways the
            // score.
            double rowWeight = currRowInfo[y] + prevRowInfo[zY] > 16 ? 3.0 : 0.5;
            weightedSum += rowWeight * meanAbs;
            totalWeight += rowWeight;
        }
        // With no sampled rows the result is MaxValue, which never wins a minimum search.
        return totalWeight > 0 ? weightedSum / totalWeight : double.MaxValue;
    }

    /// <summary>
    /// Per row and bucket: mean gray and mean horizontal gray change; RowInfo is the row's summed
    /// edge strength, used as a texture measure.
    /// </summary>
    private sealed class BucketSignature
    {
        public required byte[] Mean;
        public required byte[] Edge;
        public required int[] RowInfo;
    }

    private BucketSignature BuildBucketSignatures(
        byte[] frame, int height, int usableW, int sigCols)
    {
        var mean = new byte[height * sigCols];
        var edge = new byte[height * sigCols];
        var rowInfo = new int[height];

        // Samples about 320 points per row.
        int baseStep = Math.Max(1, usableW / 320);
        var meanSum = new int[sigCols];
        var edgeSum = new int[sigCols];
        var bucketCnt = new int[sigCols];

        for (int y = 0; y < height; y++)
        {
            Array.Clear(meanSum, 0, sigCols);
            Array.Clear(edgeSum, 0, sigCols);
            Array.Clear(bucketCnt, 0, sigCols);

            int rowStart = y * _stride;
            int prevGray = 0;
            bool prevStored = false;
            for (int x = 0; x < usableW; x += baseStep)
            {
                int p = rowStart + x * 4;
                // Integer luminance whose weights sum to 256, so the shift yields 0..255.
                int gray = (frame[p] * 29 + frame[p + 1] * 150 + frame[p + 2] * 77) >> 8;
                // E.g. usableW 976, x 500 and 64 buckets give bucket 500 * 64 / 976 = 32.
                int rawBucket = Math.Min(sigCols - 1, x * sigCols / usableW);

                meanSum[rawBucket] += gray;
                // The first sample of a row has no edge; later samples add their gray change to
                // the current bucket, even across a bucket boundary.
                if (prevStored) edgeSum[rawBucket] += Math.Abs(gray - prevGray);
                bucketCnt[rawBucket]++;
                prevGray = gray;
                prevStored = true;
            }

            int outBase = y * sigCols;
            int tex = 0;
            for (int k = 0; k < sigCols; k++)
            {
                int c = bucketCnt[k];
                if (c > 0)
                {
                    mean[outBase + k] = (byte)(meanSum[k] / c);
                    int edges = Math.Min(255, edgeSum[k] / c);
                    edge[outBase + k] = (byte)edges;
                    tex += edges;
                }
            }
            rowInfo[y] = tex;
        }

        return new BucketSignature { Mean = mean, Edge = edge, RowInfo = rowInfo };
    }

    private static double SignatureDiff(BucketSignature sigA, int rowA, BucketSignature sigB, int rowB, int sigCols)
    {
        int a = rowA * sigCols, b = rowB * sigCols;
        int meanDiff = 0, edgeDiff = 0;
        for (int k = 0; k < sigCols; k++)
        {
            meanDiff += Math.Abs(sigA.Mean[a + k] - sigB.Mean[b + k]);
            edgeDiff += Math.Abs(sigA.Edge[a + k] - sigB.Edge[b + k]);
        }
        // Edge differences weigh 1.5 times mean differences, averaged over the buckets.
        return (meanDiff + 1.5 * edgeDiff) / sigCols;
    }

    /// <summary>
    /// Every path returns one; AppendedRows is the rows added by that call and TotalHeight includes
    /// the footer.
    /// </summary>
    public sealed record StitchStepResult(
        StitchStatus Status,
        int AppendedRows,
        int TotalHeight,
        int FrameCount);

    public enum StitchStatus
    {
        /// <summary>
        /// Initialized for the first frame, Appended after a match, NoChange for a still page,
        /// NoMatch for no usable shift, ReachedLimit at the cap.
        /// </summary>
        Initialized,
        Appended,
        NoChange,
        NoMatch,
        ReachedLimit
    }
}
