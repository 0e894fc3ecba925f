/*
 * Turns a WPF screenshot bitmap into plain text with the built-in Windows OCR engine.
 * RecognizeAsync rejects empty images and picks an engine through CreateEngine, which tries an
 * explicit tag first, then Simplified Chinese, other Chinese, the user profile languages and
 * finally any installed language. It then converts the bitmap with ToSoftwareBitmap, which
 * downscales it if needed and produces a Bgra8 premultiplied buffer, and cleans the recognized
 * lines with NormalizeOcrText. GetAvailableLanguages lists installed recognizer languages for a
 * settings choice, using the same Chinese-first ranking. Recognition failures come back as an
 * OcrOutcome with Success false rather than as exceptions.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;

namespace SydaFen.Services.Snip;

/// <summary>
/// 截图文字识别（OCR）服务。基于 Windows 内置 OCR 引擎
/// <see cref="OcrEngine"/>（由操作系统提供，不依赖第三方运行时或模型下载），
/// 离线运行、识别结果留在本地。
/// 中文识别需 Windows 已安装「中文(简体)」OCR 语言包；未安装时引擎自动
/// 回退到可用的识别语言（语言优先级：简体中文 → 其他 zh → 系统区域语言 → 任意可用）。
/// </summary>
public static partial class SnipOcrService
{
    // 汉字/全角标点之间的排版空格在识别后会变成多余空格，这里合并它们
    [GeneratedRegex(@"(?<=[\u4e00-\u9fff\u3400-\u4dbf\u3000-\u303f\uff00-\uffef])[ \t]+(?=[\u4e00-\u9fff\u3400-\u4dbf\u3000-\u303f\uff00-\uffef])")]
    private static partial Regex CjkInnerSpacesRegex();

    /// <summary>
    /// Matches runs of two or more spaces or tabs. It runs after the CJK pass, so only gaps around
    /// non-CJK text are left to collapse, e.g. "ab   cd" becomes "ab cd".
    /// </summary>
    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex MultiSpacesRegex();

    /// <summary>识别结果。</summary>
    /// <param name="Success">识别是否成功（文字可能为空）。</param>
    /// <param name="Text">识别出的纯文本，多行以换行符分隔。</param>
    /// <param name="LanguageTag">实际使用的识别语言。</param>
    /// <param name="ErrorMessage">失败原因。</param>
    public sealed record OcrOutcome(bool Success, string Text, string LanguageTag, string? ErrorMessage);

    /// <summary>可供用户选择的识别语言选项。</summary>
    /// <param name="Tag">语言标签（如 zh-Hans-CN、en-US）。</param>
    /// <param name="DisplayName">设置界面显示名称。</param>
    public sealed record OcrLanguageOption(string Tag, string DisplayName);

    /// <summary>枚举 Windows 已安装的 OCR 识别语言（受语言包控制）。</summary>
    public static IReadOnlyList<OcrLanguageOption> GetAvailableLanguages()
    {
        // If enumerating recognizer languages throws, the caller gets an empty list instead of an
        // exception.
        try
        {
            // Sorts by rank first and then by display name, ignoring case. Simplified Chinese
            // therefore leads, followed by other zh tags, then English, then the rest
            // alphabetically.
            return OcrEngine.AvailableRecognizerLanguages
                .Select(l => new OcrLanguageOption(l.LanguageTag, FormatLanguageName(l)))
                .OrderBy(o => LanguageSortRank(o.Tag))
                .ThenBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<OcrLanguageOption>();
        }
    }

    /// <summary>语言标签在列表中的排序权重（简体中文优先）。</summary>
    private static int LanguageSortRank(string tag)
    {
        // The zh-Hans check must come before the bare "zh" prefix, or Simplified Chinese would
        // fall into rank 1. zh-CN is matched separately because it carries no script subtag.
        if (tag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)) return 0;
        if (tag.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return 1;
        if (tag.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return 2;
        return 3;
    }

    /// <summary>得到识别语言的中文显示名称。</summary>
    private static string FormatLanguageName(Windows.Globalization.Language lang)
    {
        string tag = lang.LanguageTag;
        if (tag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
            return "简体中文（含英文）";
        // Only zh-Hant, zh-TW and zh-HK get the Traditional label. Other zh tags fall through to
        // the generic "DisplayName (tag)" form.
        if (tag.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) ||
            tag.Equals("zh-HK", StringComparison.OrdinalIgnoreCase))
            return "繁体中文（含英文）";
        if (tag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return "English (" + tag + ")";
        return lang.DisplayName + " (" + tag + ")";
    }

    /// <summary>
    /// 对截图执行 OCR 识别。
    /// </summary>
    /// <param name="source">截图图像（物理像素）。</param>
    /// <param name="preferredLanguageTag">优先识别语言（如 zh-Hans-CN）；空表示自动按系统语言。</param>
    public static async Task<OcrOutcome> RecognizeAsync(BitmapSource source, string? preferredLanguageTag = null)
    {
        // Null or zero-sized images return before any engine is created. That failure outcome has
        // an empty language tag.
        if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
            return new OcrOutcome(false, string.Empty, string.Empty, "没有可识别的图像内容。");

        // A null engine means no installed recognizer language could be created, so the message
        // points the user to installing a language pack.
        OcrEngine? engine = CreateEngine(preferredLanguageTag);
        if (engine == null)
            return new OcrOutcome(false, string.Empty, string.Empty,
                "未检测到 Windows OCR 语言包，请在 Windows 设置 → 时间和语言 → 语言 中安装中文（简体）语言包。");

        try
        {
            using SoftwareBitmap softwareBitmap = ToSoftwareBitmap(source);
            // The using declaration disposes the SoftwareBitmap only after the awaited recognition
            // has completed.
            OcrResult result = await engine.RecognizeAsync(softwareBitmap);
            // Blank lines are dropped, so a successful outcome can still carry empty text when
            // nothing readable was found.
            string text = NormalizeOcrText(result.Lines.Select(l => l.Text));
            return new OcrOutcome(true, text, engine.RecognizerLanguage.LanguageTag, null);
        }
        catch (Exception ex)
        {
            // The engine already exists at this point, so the failure still reports which language
            // was attempted.
            return new OcrOutcome(false, string.Empty, engine.RecognizerLanguage.LanguageTag,
                "文字识别失败：" + ex.Message);
        }
    }

    /// <summary>按语言优先级创建 OCR 引擎（简体中文 → 其他中文 → 系统语言 → 任意可用）。</summary>
    private static OcrEngine? CreateEngine(string? preferredLanguageTag)
    {
        // 用户显式选择的语言优先级最高（需已安装对应语言包）
        if (!string.IsNullOrWhiteSpace(preferredLanguageTag))
        {
            // A malformed tag can make the Language constructor throw. The exception is swallowed,
            // and selection falls through to the automatic order below.
            try
            {
                OcrEngine? chosen = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(preferredLanguageTag!));
                if (chosen != null) return chosen;
            }
            catch { }
        }

        // The automatic order is Simplified Chinese, then any other zh tag, then user profile
        // languages, then the first installed language that yields an engine.
        IReadOnlyList<Windows.Globalization.Language> available = OcrEngine.AvailableRecognizerLanguages;

        // 1) 简体中文
        Windows.Globalization.Language? lang = available.FirstOrDefault(l =>
            l.LanguageTag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
            l.LanguageTag.Equals("zh-CN", StringComparison.OrdinalIgnoreCase));

        // 2) 其他中文（繁体/周边）
        lang ??= available.FirstOrDefault(l => l.LanguageTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase));

        // If the chosen Chinese language cannot produce an engine, selection continues to the
        // profile fallback instead of returning null.
        if (lang != null)
        {
            OcrEngine? e = OcrEngine.TryCreateFromLanguage(lang);
            if (e != null) return e;
        }

        // 3) 用户 UI 语言中可用的识别语言
        OcrEngine? profile = OcrEngine.TryCreateFromUserProfileLanguages();
        // The profile attempt comes before the loop, so a user whose UI language is installed gets
        // it ahead of an arbitrary language.
        if (profile != null) return profile;

        // 4) 任意可用的识别语言（如只装了英文包）
        foreach (Windows.Globalization.Language l in available)
        {
            // This is the last resort. It returns the first installed language that actually
            // yields an engine.
            OcrEngine? e = OcrEngine.TryCreateFromLanguage(l);
            if (e != null) return e;
        }

        // A null result reaches RecognizeAsync, which turns it into the missing-language-pack
        // message.
        return null;
    }

    /// <summary>将任意像素格式的 BitmapSource 转为 OCR 引擎可接受的 Bgra8/Premul SoftwareBitmap。</summary>
    private static SoftwareBitmap ToSoftwareBitmap(BitmapSource source)
    {
        BitmapSource work = source;
        // Both axes use one scale factor, so the aspect ratio is kept. For a limit of 4000, an
        // 8000×2000 image gets scale min(0.5, 2) = 0.5 and becomes 4000×1000.
        uint maxDim = OcrEngine.MaxImageDimension;
        if (work.PixelWidth > maxDim || work.PixelHeight > maxDim)
        {
            double scale = Math.Min((double)maxDim / work.PixelWidth, (double)maxDim / work.PixelHeight);
            TransformedBitmap scaled = new(work, new System.Windows.Media.ScaleTransform(scale, scale));
            // Freezing makes the transformed bitmap read-only before its pixels are copied.
            scaled.Freeze();
            work = scaled;
        }

        // SoftwareBitmap 接受 Bgra8 / Pbgra32
        if (work.Format != System.Windows.Media.PixelFormats.Pbgra32 && work.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            // Formats other than Pbgra32 and Bgra32 are converted to Pbgra32, so every path below
            // reads 4 bytes per pixel.
            FormatConvertedBitmap converted = new(work, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            converted.Freeze();
            work = converted;
        }

        int width = work.PixelWidth;
        int height = work.PixelHeight;
        // The stride assumes 4 bytes per pixel and no row padding. A 100×50 image gives a stride
        // of 400 and a buffer of 20000 bytes.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        work.CopyPixels(pixels, stride, 0);

        // The byte array is wrapped as an IBuffer, which CreateCopyFromBuffer copies into the new
        // SoftwareBitmap.
        Windows.Storage.Streams.IBuffer buffer = CryptographicBuffer.CreateFromByteArray(pixels);
        return SoftwareBitmap.CreateCopyFromBuffer(
            buffer, BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
    }

    /// <summary>清理 OCR 结果：合并汉字间多余排版空格，保留换行。</summary>
    public static string NormalizeOcrText(IEnumerable<string> lines)
    {
        // Each non-blank line is trimmed, spaces between CJK characters or full-width punctuation
        // are removed, and remaining runs of spaces are collapsed.
        List<string> normalized = new();
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string t = line.Trim();
            // For example, "中 文 ， 测试" becomes "中文，测试", while "Hello world" is left alone.
            t = CjkInnerSpacesRegex().Replace(t, string.Empty);
            t = MultiSpacesRegex().Replace(t, " ");
            if (t.Length > 0)
                normalized.Add(t);
        }
        // Kept lines are joined with the platform newline, so line structure survives while empty
        // lines do not.
        return string.Join(Environment.NewLine, normalized);
    }
}
