using System.Windows.Media.Imaging;

namespace SydaFen.Services;

/// <summary>
/// One clipboard history record. Kind is 文本, 图片 or 文件; Text holds the text, the image size
/// or the file paths (one a line). An image is kept either in Image or, once written to the
/// history's image cache, under CacheKey.
/// </summary>
public sealed record ClipboardHistoryEntry(
    DateTime CapturedAt,
    string Kind,
    string Text,
    BitmapSource? Image,
    IReadOnlyList<string>? Files,
    long Bytes,
    string? CacheKey)
{
    public string CapturedAtDisplay => CapturedAt.Date == DateTime.Today
        ? CapturedAt.ToString("HH:mm:ss")
        : CapturedAt.ToString("MM-dd HH:mm");

    /// <summary>One line for lists and search: the first text line, or the file count and first name.</summary>
    public string SummaryLine
    {
        get
        {
            if (Kind == "文件" && Files is { Count: > 0 })
                return Files.Count == 1 ? System.IO.Path.GetFileName(Files[0]) : $"{Files.Count} 个文件：{System.IO.Path.GetFileName(Files[0])} 等";
            var line = Text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
            return line.Length > 80 ? line[..80] + "…" : line;
        }
    }
}
