/*
 * Checks OCR text cleanup and the long-screenshot stitcher. The stitcher is fed frames cut from
 * one seeded random page, so every overlap is exact.
 */
using SydaFen.Services.Snip;
using static SydaFen.Services.Snip.LongCaptureStitcher;

namespace SydaFen.Tests;

public class SnipTests
{
    [Fact]
    public void OcrTextDropsBlankLinesAndSpacesBetweenChineseCharacters()
    {
        // Runs of whitespace collapse to one space, and the space between two CJK characters
        // disappears. Blank lines are dropped, the rest join with Environment.NewLine, and
        // all-blank input gives an empty string.
        var text = SnipOcrService.NormalizeOcrText(new[] { "  中 文  abc ", "   ", "a\t\tb", "" });
        Assert.Equal("中文 abc" + Environment.NewLine + "a b", text);
        Assert.Equal(string.Empty, SnipOcrService.NormalizeOcrText(new[] { " ", "\t" }));
    }

    private const int W = 200, H = 300;

    /// <summary>A tall textured page: each row has its own pattern of grey blocks (Bgr32).</summary>
    private static byte[] Page(int rows)
    {
        // The fixed seed draws the same page on every run. Blocks 5 pixels wide give each row its
        // own grey pattern to match on, with the alpha byte left at zero.
        var rnd = new Random(7);
        var px = new byte[rows * W * 4];
        for (int y = 0; y < rows; y++)
            for (int bx = 0; bx < W; bx += 5)
            {
                byte v = (byte)rnd.Next(256);
                for (int x = bx; x < Math.Min(W, bx + 5); x++)
                {
                    int o = (y * W + x) * 4;
                    px[o] = px[o + 1] = px[o + 2] = v;
                }
            }
        return px;
    }

    private static byte[] Frame(byte[] page, int firstRow)
    {
        var frame = new byte[W * H * 4];
        // The frame holds H consecutive rows starting at firstRow, so Frame(page, 40) is the first
        // frame scrolled down by 40 rows.
        Buffer.BlockCopy(page, firstRow * W * 4, frame, 0, frame.Length);
        return frame;
    }

    [Fact]
    public void StitcherAppendsTheScrolledRowsOfTheNextFrame()
    {
        var page = Page(H + 100);
        var stitcher = new LongCaptureStitcher();

        Assert.Equal(StitchStatus.Initialized, stitcher.AddFrameBytes(Frame(page, 0), W, H).Status);
        var step = stitcher.AddFrameBytes(Frame(page, 40), W, H);

        Assert.Equal(StitchStatus.Appended, step.Status);
        Assert.Equal(40, step.AppendedRows);
        Assert.Equal(H + 40, stitcher.TotalHeight);
        Assert.Equal(2, stitcher.FrameCount);
    }

    [Fact]
    public void StitcherRefusesUnchangedShortAndResizedFramesWithoutChangingState()
    {
        var page = Page(H + 100);
        var stitcher = new LongCaptureStitcher();
        stitcher.AddFrameBytes(Frame(page, 0), W, H);

        // An identical frame, a buffer too short for its size, and a frame one row shorter are all
        // refused. Height and frame count stay at the first frame's values.
        Assert.Equal(StitchStatus.NoChange, stitcher.AddFrameBytes(Frame(page, 0), W, H).Status);
        Assert.Equal(StitchStatus.NoMatch, stitcher.AddFrameBytes(new byte[10], W, H).Status);
        Assert.Equal(StitchStatus.NoMatch, stitcher.AddFrameBytes(new byte[W * (H - 1) * 4], W, H - 1).Status);
        Assert.Equal(H, stitcher.TotalHeight);
        Assert.Equal(1, stitcher.FrameCount);
    }
}
