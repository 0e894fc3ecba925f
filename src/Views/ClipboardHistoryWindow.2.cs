/*
 * Hosts the clipboard history view in a reusable top-level window and supplies the converter that
 * makes fully transparent 32-bit snapshots show as opaque bitmaps. Until the application shuts
 * down, the window hides instead of closing. Only a real close detaches it from theme changes and
 * disposes the view. The converter stores one display bitmap per source and returns the source
 * itself when no conversion is needed or one fails.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services;
using SydaFen.Services.Appearance;

namespace SydaFen.Views;


/// <summary>Windows 剪贴板图片历史的独立历史面板窗口。</summary>
public sealed class ClipboardHistoryWindow : Window
{
    private readonly ClipboardHistoryView _view;

    /// <summary>创建承载剪贴板历史页面的独立窗口。</summary>
    public ClipboardHistoryWindow(ClipboardHistoryService history)
    {
        Title = "剪贴板 · SydaFen 工作台"; Width = 920; Height = 650; MinWidth = 440; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BackdropService.ApplyGlass(this, BackdropService.BackdropKind.Acrylic, adaptsToColorScheme: true);
        DesktopSurfacePalette.Apply(this, materialOpaque: true);
        SetResourceReference(BackgroundProperty, "Desktop.Surface");
        _view = new ClipboardHistoryView(history);
        Content = _view;
        ThemeService.ThemeChanged += OnThemeChanged;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Hide(); };
        // Cancelling keeps the window and its view alive for the next show; once dispatcher
        // shutdown has started, the close goes through so Closed can clean up.
        Closing += (_, e) => { if (!Application.Current.Dispatcher.HasShutdownStarted) { e.Cancel = true; Hide(); } };
        Closed += (_, _) => { ThemeService.ThemeChanged -= OnThemeChanged; _view.Dispose(); };
    }

    /// <summary>在 Dispatcher 上延迟重做背景重映射。</summary>
    private void OnThemeChanged()
    {
        Dispatcher.BeginInvoke(() => DesktopSurfacePalette.Apply(this, materialOpaque: true));
    }
}

/// <summary>将兼容型 JPEG/RGB32 历史快照转换为 WPF 可安全显示的无透明位图。</summary>
public sealed class ClipboardImagePreviewConverter : IValueConverter
{
    /// <summary>
    /// Weak keys: a cached display bitmap lives only as long as its source, and each source maps to
    /// a single stored result.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, BitmapSource> Cache = new();

    internal static BitmapSource? ForDisplay(BitmapSource? image) =>
        image is null ? null : Cache.GetValue(image, Build);

    private static BitmapSource Build(BitmapSource source)
    {
        try
        {
            if (source.Format != PixelFormats.Bgra32 && source.Format != PixelFormats.Pbgra32) return source;

            long requiredBytes = (long)source.PixelWidth * source.PixelHeight * 4L;
            // Skips empty images and anything above 8 MiB of pixel data; for example, 1024 x 2048
            // is exactly 8 MiB and is still converted.
            if (requiredBytes <= 0 || requiredBytes > 8L * 1024 * 1024) return source;

            int stride = checked(source.PixelWidth * 4);
            var pixels = new byte[(int)requiredBytes];
            source.CopyPixels(pixels, stride, 0);
            // Starting at index 3 and stepping by 4 reads only the alpha byte of each BGRA pixel.
            // Any non-zero alpha means the image already displays correctly.
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 0) return source;
            }

            // alpha 全 0 的 Bgra32 快照映射为对应 RGB32。
            var opaque = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96, 96,
                PixelFormats.Bgr32, null, pixels, stride);
            // Bgr32 reuses the same bytes and ignores the fourth one, so the image shows as
            // opaque. Freezing lets the result be cached and shared across threads.
            opaque.Freeze();
            return opaque;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ExternalException or
            ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Each listed failure falls back to the unconverted source instead of breaking the
            // binding.
            return source;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ForDisplay(value as BitmapSource);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
