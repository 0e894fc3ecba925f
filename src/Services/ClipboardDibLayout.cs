/*
 * Reads a device-independent bitmap from the Windows clipboard and turns it into a frozen WPF
 * BitmapSource inside a history entry. Read opens the clipboard, prefers the V5 DIB format, and
 * passes the global memory handle to ReadDibHandle. ReadDibHandle validates the header with
 * TryGetLayout before copying any pixels. TryGetLayout accepts only uncompressed 24- or 32-bit
 * images, or 32-bit bitfields with standard BGR masks, within size caps, and records the stride
 * and pixel offset that the copy loop and CreateBitmap rely on. Rejected data yields a status
 * message instead of an entry, while open failures and certain native errors are thrown.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services;

internal readonly record struct ClipboardDibLayout(int Width, int Height, int Stride, int Offset, bool TopDown, int Bits, bool Alpha)
{ internal int PixelBytes => Stride * Height; internal long AccountedBytes => (long)Width * Height * 4; }

internal static class ClipboardDibReader
{
    internal const int MaxDecodedBytes = 8 * 1024 * 1024, MaxDimension = 8192;
    /// <summary>
    /// The limit for the whole handle is the decoded cap, plus 1024 bytes of headroom, plus a full
    /// 256-entry palette at 4 bytes per entry.
    /// </summary>
    internal const ulong MaxDibBytes = MaxDecodedBytes + 1024UL + 256 * 4;
    private const uint CfDib = 8, CfDibV5 = 17;
    private const string Unsupported = "图片过大、数据损坏或格式不支持，已跳过；原剪贴板未改变。";

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetClipboardData(uint format);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nuint GlobalSize(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GlobalLock(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr handle);

    internal static ClipboardReadResult Read(IntPtr hwnd)
    {
        // Thrown as ExternalException so that it matches the busy-clipboard filter in
        // ClipboardCaptureSession.Capture, which retries.
        if (!OpenClipboard(hwnd)) throw new System.Runtime.InteropServices.ExternalException("Clipboard is busy", unchecked((int)0x800401D0));
        try
        {
            var format = IsClipboardFormatAvailable(CfDibV5) ? CfDibV5 : IsClipboardFormatAvailable(CfDib) ? CfDib : 0u;
            if (format == 0) return new(null, "该剪贴板格式暂不支持；原剪贴板未改变。");
            var handle = GetClipboardData(format);
            if (handle == IntPtr.Zero) { ThrowIfNativeOutOfMemory(); return new(null, Unsupported); }
            return ReadDibHandle(handle);
        }
        finally { CloseClipboard(); }
    }

    internal static ClipboardReadResult ReadDibHandle(IntPtr handle)
    {
        var reportedSize = GlobalSize(handle);
        var size = reportedSize.ToUInt64();
        if (size is < 40UL or > MaxDibBytes) return new(null, Unsupported);
        var pointer = GlobalLock(handle);
        if (pointer == IntPtr.Zero) { ThrowIfNativeOutOfMemory(); return new(null, Unsupported); }

        try
        {
            // Copies at most 124 bytes, the largest accepted header, and never more than the
            // reported size.
            var headerLength = (int)Math.Min(size, 124UL);
            var header = new byte[headerLength];
            Marshal.Copy(pointer, header, 0, headerLength);
            if (!TryGetLayout(header, size, out var layout)) return new(null, Unsupported);

            var decoded = new byte[layout.PixelBytes];
            for (var y = 0; y < layout.Height; y++)
            {
                // Bottom-up DIBs store the last row first, so rows are flipped into the top-down
                // order that BitmapSource.Create expects.
                var source = layout.TopDown ? y : layout.Height - 1 - y;
                Marshal.Copy(IntPtr.Add(pointer, layout.Offset + source * layout.Stride), decoded, y * layout.Stride, layout.Stride);
            }

            var bitmap = CreateBitmap(layout, decoded);
            return new(new ClipboardHistoryEntry(DateTime.Now, "图片", $"{layout.Width} × {layout.Height}", bitmap, null, layout.AccountedBytes, null), null);
        }
        finally { GlobalUnlock(handle); }
    }

    private static void ThrowIfNativeOutOfMemory()
    {
        var error = Marshal.GetLastWin32Error();
        if (error is 8 or 14) throw new OutOfMemoryException();
    }

    internal static bool TryGetLayout(ReadOnlySpan<byte> header, ulong availableBytes, out ClipboardDibLayout layout)
    {
        layout = default;
        if (header.Length < 40 || availableBytes < 40 || availableBytes > MaxDibBytes) return false;
        var infoSize = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // Only the standard info header sizes are accepted, and the whole header must fit both in
        // the copied bytes and in the handle.
        if (infoSize is not 40 and not 52 and not 56 and not 108 and not 124 || header.Length < infoSize || availableBytes < infoSize) return false;

        var width = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        var rawHeight = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
        // A negative height marks a top-down image; widening to long keeps int.MinValue from
        // overflowing in Math.Abs.
        var height = Math.Abs((long)rawHeight);
        var planes = BinaryPrimitives.ReadUInt16LittleEndian(header[12..]);
        var bits = BinaryPrimitives.ReadUInt16LittleEndian(header[14..]);
        var compression = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
        var imageSize = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        var colorsUsed = BinaryPrimitives.ReadUInt32LittleEndian(header[32..]);

        if (planes != 1 || width is <= 0 or > MaxDimension || height is <= 0 or > MaxDimension || width * height * 4L > MaxDecodedBytes) return false;
        if (bits is not 24 and not 32 || colorsUsed > 256) return false;
        if (compression != 0 && compression != 3) return false;
        if (compression == 3 && bits != 32) return false;

        // Pixels start after the header and any palette entries; the palette itself is never read,
        // since only 24- and 32-bit data passes.
        var paletteOffset = infoSize + colorsUsed * 4L;
        var extraMaskAlpha = false;
        if (compression == 3)
        {
            if (header.Length < 52) return false;
            if (BinaryPrimitives.ReadUInt32LittleEndian(header[40..]) != 0x00FF0000u ||
                BinaryPrimitives.ReadUInt32LittleEndian(header[44..]) != 0x0000FF00u ||
                BinaryPrimitives.ReadUInt32LittleEndian(header[48..]) != 0x000000FFu) return false;
            // With a 40-byte header, the three masks follow the header as 12 extra bytes; larger
            // headers contain them.
            if (infoSize == 40) paletteOffset += 12;
            if (infoSize >= 56)
            {
                var alphaMask = BinaryPrimitives.ReadUInt32LittleEndian(header[52..]);
                if (alphaMask is not 0u and not 0xFF000000u) return false;
                extraMaskAlpha = alphaMask != 0;
            }
        }
        // In the 124-byte header, these fields are the embedded profile offset and size, so any
        // image that carries a profile is rejected.
        if (infoSize == 124 && (BinaryPrimitives.ReadUInt32LittleEndian(header[112..]) != 0 || BinaryPrimitives.ReadUInt32LittleEndian(header[116..]) != 0)) return false;

        // Rows are padded to 4 bytes: width 3 at 24 bits gives (72 + 31) / 32 * 4 = 12 bytes, of
        // which 9 hold pixels.
        var stride = ((long)width * bits + 31) / 32 * 4;
        var pixelBytes = stride * height;
        if (pixelBytes > MaxDecodedBytes || paletteOffset + pixelBytes > (long)availableBytes) return false;
        // A nonzero declared image size must cover the computed pixels and must fit in the bytes
        // after the palette.
        if (imageSize != 0 && (imageSize < pixelBytes || imageSize > (long)availableBytes - paletteOffset)) return false;

        layout = new(width, (int)height, (int)stride, (int)paletteOffset, rawHeight < 0, bits, extraMaskAlpha);
        return true;
    }

    private static BitmapSource CreateBitmap(ClipboardDibLayout layout, byte[] pixels)
    {
        // 32-bit data counts as opaque unless the header gave an explicit 0xFF000000 alpha mask.
        var format = layout.Bits == 24 ? PixelFormats.Bgr24 : layout.Alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr32;
        var image = BitmapSource.Create(layout.Width, layout.Height, 96, 96, format, null, pixels, layout.Stride);
        // Freezing makes the bitmap immutable and usable from other threads.
        image.Freeze();
        return image;
    }
}
