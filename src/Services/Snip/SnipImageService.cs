/*
 * Builds the bitmaps for the snip feature: it crops a screen capture and draws annotations over
 * it, pixelates an image, renders a text note or a color swatch at double resolution, and sends
 * results to the clipboard or to a timestamped file. Every rendering path draws into a
 * DrawingVisual and renders it into a frozen Pbgra32 RenderTargetBitmap. TryParseColor, helped by
 * ToByte, turns hex or comma-separated color text into a Color.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Models;
using SydaFen.Views.Snip;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using FontFamily = System.Windows.Media.FontFamily;
using FlowDirection = System.Windows.FlowDirection;
using DataObject = System.Windows.DataObject;

namespace SydaFen.Services.Snip;

/// <summary>
/// 截图图像处理服务
/// </summary>
public static class SnipImageService
{
    /// <summary>
    /// 渲染最终图像（裁剪 + 标注）
    /// </summary>
    public static BitmapSource RenderFinal(BitmapSource screen, Int32Rect cropPhys, AnnotationDocument? doc)
    {
        var cropped = new CroppedBitmap(screen, cropPhys);
        var visual = new DrawingVisual();

        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawImage(cropped, new Rect(0, 0, cropPhys.Width, cropPhys.Height));
            if (doc is not null && doc.Items.Count > 0)
            {
                // Annotation items draw in the full capture's coordinates, so translating by the
                // negative crop origin moves a point at (cropX+10, cropY+5) to (10, 5) in the
                // output.
                ctx.PushTransform(new System.Windows.Media.TranslateTransform(-cropPhys.X, -cropPhys.Y));
                foreach (var item in doc.Items)
                    item.Draw(ctx);
                ctx.Pop();
            }
        }

        // At 96 DPI one device-independent unit equals one pixel, so the output has exactly
        // cropPhys.Width × cropPhys.Height pixels.
        var rtb = new RenderTargetBitmap(cropPhys.Width, cropPhys.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// 马赛克处理
    /// </summary>
    public static BitmapSource Pixelate(BitmapSource src, int block)
    {
        // A block below 2 would not reduce the image, so the size is raised to at least 2.
        block = Math.Max(2, block);

        // The image is shrunk by 1/block and then stretched back with nearest-neighbor sampling,
        // so each kept pixel covers about a block×block square. For example, a 100×60 image with
        // block 10 becomes 10×6 and is drawn back at 100×60.
        var smalled = new TransformedBitmap(
            src,
            new ScaleTransform(1.0 / block, 1.0 / block));

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawImage(smalled, new Rect(0, 0, src.PixelWidth, src.PixelHeight));
        }

        var rtb = new RenderTargetBitmap(
            src.PixelWidth, src.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// 复制到剪贴板
    /// </summary>
    public static void CopyToClipboard(BitmapSource img)
    {
        var data = new DataObject();
        // SetImage supplies the standard bitmap format. An encoded PNG stream is also added under
        // the "PNG" name for applications that read that format, and if that step fails, only the
        // bitmap is placed.
        data.SetImage(img);
        try
        {
            var ms = new MemoryStream();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            enc.Save(ms);
            data.SetData("PNG", ms, false);
        }
        catch { /* 格式扩展失败, CF_BITMAP 已足够 */ }
        // Passing true keeps the data on the clipboard after the application exits.
        System.Windows.Clipboard.SetDataObject(data, true);
    }

    /// <summary>
    /// 自动保存
    /// </summary>
    public static string SaveAuto(BitmapSource img, AppSettings s)
    {
        var dir = s.SnipSaveDirectory;
        // An empty or whitespace setting falls back to a folder under the user's Pictures folder,
        // which CreateDirectory makes if it is missing.
        if (string.IsNullOrWhiteSpace(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MomiDesk");
        Directory.CreateDirectory(dir);

        var fmt = (s.SnipImageFormat ?? "png").Trim().ToLowerInvariant();
        // The format text is trimmed and lowercased, so " JPG " becomes "jpg". Any other value,
        // including "jpeg", falls back to png.
        if (fmt != "png" && fmt != "jpg" && fmt != "bmp") fmt = "png";
        // The name carries milliseconds, so saves made within the same second still differ.
        // FileMode.Create overwrites the file if a name does repeat.
        var path = Path.Combine(dir, $"snip_{DateTime.Now:yyyyMMdd_HHmmss_fff}.{fmt}");

        BitmapEncoder enc = fmt switch
        {
            "jpg" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(s.SnipJpegQuality, 10, 100) },
            "bmp" => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        enc.Frames.Add(BitmapFrame.Create(img));
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            enc.Save(fs);
        return path;
    }

    /// <summary>
    /// 将文本渲染为便签图像（上限约 460×664 DIP，2x 采样）
    /// </summary>
    public static BitmapSource RenderTextToImage(string text)
    {
        var brush = new SolidColorBrush(Color.FromRgb(36, 41, 51));
        brush.Freeze();
        // Text wraps at 428 DIP and is cut past 640 DIP. The card adds 16 DIP of padding on each
        // side (428 + 32 = 460) and 12 DIP above and below (640 + 24 = 664), which gives the caps
        // used next.
        var ft = new FormattedText(
            text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 14, brush, 1.0)
        { MaxTextWidth = 428, MaxTextHeight = 640 };

        // Short text still gets an 80 DIP card. For example, text measuring 30 DIP wide gives
        // max(80, 62) = 80.
        double wDip = Math.Min(460, Math.Max(80, ft.Width + 32));
        double hDip = Math.Min(664, ft.Height + 24);
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRoundedRectangle(System.Windows.Media.Brushes.White,
                new System.Windows.Media.Pen(new SolidColorBrush(Color.FromRgb(224, 228, 236)), 1), new Rect(0, 0, wDip, hDip), 10, 10);
            ctx.DrawText(ft, new Point(16, 12));
        }
        return Render2x(visual, wDip, hDip);
    }

    /// <summary>
    /// 生成 240×140 DIP (2x 采样) 颜色预览标签
    /// </summary>
    public static BitmapSource RenderColorCard(Color c)
    {
        // The label shows only RGB, and the alpha channel is left out.
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        // IsDark picks white or black text so the label stays readable against the swatch color.
        var textBrush = new SolidColorBrush(IsDark(c) ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black);
        textBrush.Freeze();
        var ft = new FormattedText(hex, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 20, textBrush, 1.0);
            
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRoundedRectangle(new SolidColorBrush(c), null, new Rect(0, 0, 240, 140), 12, 12);
            // Centers the label inside the 240×140 card.
            ctx.DrawText(ft, new Point((240 - ft.Width) / 2, (140 - ft.Height) / 2));
        }
        return Render2x(visual, 240, 140);
    }

    /// <summary>
    /// 按感知亮度判断是否为深色
    /// </summary>
    private static bool IsDark(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 140;

    /// <summary>
    /// 以 2 倍采样渲染
    /// </summary>
    private static BitmapSource Render2x(Visual v, double wDip, double hDip)
    {
        // At 192 DPI each DIP maps to two pixels, so a 240×140 card becomes 480×280 pixels while
        // keeping its 240×140 layout size. Sizes are rounded up and kept at least 1 pixel.
        var rtb = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(wDip * 2)), Math.Max(1, (int)Math.Ceiling(hDip * 2)), 192, 192, PixelFormats.Pbgra32);
        rtb.Render(v);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// 解析颜色文本
    /// </summary>
    public static bool TryParseColor(string text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        try
        {
            if (text.StartsWith('#'))
            {
                var h = text[1..];
                // #RGB / #RRGGBB 规范化为 #AARRGGBB 后解析
                if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
                if (h.Length == 6) h = "FF" + h;
                if (h.Length != 8) return false;
                color = Color.FromArgb(Convert.ToByte(h[..2], 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16), Convert.ToByte(h.Substring(6, 2), 16));
                return true;
            }
            // For "rgb(...)" or "rgba(...)", only the text after the first "(" is kept, with
            // trailing ")" removed. It is then parsed like a bare "r, g, b[, a]" list.
            if (text.StartsWith("rgb", StringComparison.OrdinalIgnoreCase) && text.Contains('('))
                text = text[(text.IndexOf('(') + 1)..].TrimEnd(')').Trim();

            var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length is < 3 or > 4) return false;

            // If any part has a decimal point or an exponent, the whole list counts as fractional,
            // and ToByte then reads integer 0 and 1 as 0 and 255.
            bool frac = parts.Any(p => p.Contains('.') || p.Contains('E') || p.Contains('e'));
            byte R = ToByte(parts[0], frac), G = ToByte(parts[1], frac), B = ToByte(parts[2], frac);
            byte A = parts.Length == 4 ? ToByte(parts[3], frac) : (byte)255;
            color = Color.FromArgb(A, R, G, B);
            return true;
        }
        catch { color = default; return false; }
    }

    /// <summary>
    /// Decimal values at or below 1.0 are scaled by 255, larger ones are kept, and the result is
    /// rounded and clamped to 0–255. For example, "0.5" gives 127.5, which rounds to 128, and
    /// "300.0" gives 255. Plain integers go through byte.Parse, which throws above 255, and
    /// TryParseColor catches that and returns false.
    /// </summary>
    private static byte ToByte(string s, bool fractionStyle)
    {
        if (s.Contains('.') || s.Contains('E') || s.Contains('e'))
        {
            double d = double.Parse(s, CultureInfo.InvariantCulture);
            return (byte)Math.Clamp(Math.Round(d <= 1.0 ? d * 255.0 : d), 0, 255);
        }
        // 与小数写法混用时，整数 0 / 1 也视作比例
        if (fractionStyle && byte.TryParse(s, out var rawSmall) && rawSmall <= 1)
            return (byte)Math.Round(rawSmall * 255.0);
        return byte.Parse(s);
    }
}
