/*
 * Shows a snipped bitmap in its own window. The user can zoom it with the wheel, fade it with
 * Ctrl+wheel, rotate and flip it by key or context menu, drag it, copy it, save it and make it
 * click-through. SetImage records the image and derives a base size in DIPs. After that, every
 * view change edits the zoom, angle or flip fields and calls ApplyTransform, which rebuilds the
 * image's size, layout transform and clip from them. Changes that alter the rendered size go
 * through KeepCenter, so the window keeps its centre on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Services.Snip;
using SydaFen.Services.Win32;
using Microsoft.Win32;

namespace SydaFen.Views.Snip;

/// <summary>
/// 贴图置顶窗口：滚轮缩放、拖动、透明度、旋转/翻转、鼠标穿透、右键菜单。
/// </summary>
public partial class PinImageWindow : Window
{
    /// <summary>
    /// Extended window style bit that SetClickThrough sets or clears to make the window transparent
    /// to hit testing.
    /// </summary>
    private const int WS_EX_TRANSPARENT = 0x20;

    /// <summary>
    /// Null until SetImage runs; ApplyTransform, copy and save do nothing while it is null.
    /// </summary>
    private BitmapSource? _img;
    /// <summary>
    /// Unzoomed display size in DIPs, computed once in SetImage; the zoom factor multiplies these.
    /// </summary>
    private double _baseW, _baseH;
    private double _zoom = 1;
    private double _angle;       // 旋转角度（度），顺时针
    private bool _flipH, _flipV; // 翻转
    private bool _clickThrough;  // 鼠标穿透（点选下层窗口）
    private MenuItem? _throughItem;
    /// <summary>
    /// Static, so it is shared by every pin window; SetImage uses it to offset each new window from
    /// the last.
    /// </summary>
    private static int _cascade;

    public PinImageWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChromeService.ApplyToolWindow(this);
        // Dropping both references on close lets the bitmap be collected.
        Closed += (_, _) => { Img.Source = null; _img = null; };
        ContextMenu = BuildMenu();
    }

    /// <summary>targetWidthDip：横幅贴图等尺寸敏感场景可额外约束首次显示的 DIP 宽度（按屏幕工作区再整体收缩）。</summary>
    public void SetImage(BitmapSource img, double? targetWidthDip = null)
    {
        _img = img;
        Img.Source = img;
        // A DPI of 24 or less is replaced by 96. For example, a 400 px wide image at 192 dpi gets
        // a base width of 200 DIP.
        double dpi = img.DpiX > 24 ? img.DpiX : 96;
        _baseW = targetWidthDip ?? img.PixelWidth * 96.0 / dpi;
        // Height follows the pixel aspect ratio even when a target width is given; Math.Max avoids
        // dividing by zero.
        _baseH = _baseW * img.PixelHeight / Math.Max(1, img.PixelWidth);
        var wa = SystemParameters.WorkArea;
        // Shrinks the image to at most 60% of the work area in each direction and never enlarges
        // it. For a 1920x1040 area and a 2000x1000 base, fit = min(0.576, 0.624), giving 1152x576.
        double fit = Math.Min(1.0, Math.Min(wa.Width * 0.6 / Math.Max(1, _baseW), wa.Height * 0.6 / Math.Max(1, _baseH)));
        if (fit < 1) { _baseW *= fit; _baseH *= fit; }
        // Centres the window in the work area, then offsets it by 26 DIP per window; the offset
        // cycles every five windows, so the sixth lands where the first did.
        Left = wa.Left + (wa.Width - _baseW) / 2 + (_cascade % 5) * 26;
        Top = wa.Top + (wa.Height - _baseH) / 2 + (_cascade % 5) * 26;
        _cascade++;
        ApplyTransform();
    }

    /// <summary>应用 缩放+旋转+翻转 变换（绕图像中心）。</summary>
    private void ApplyTransform()
    {
        if (_img == null) return;
        // The 8 DIP floor keeps the element visible at the smallest zoom.
        Img.Width = Math.Max(8, _baseW * _zoom);
        Img.Height = Math.Max(8, _baseH * _zoom);
        var group = new TransformGroup();
        // A scale of -1 mirrors the image. As a LayoutTransform, the flipped and rotated bounds
        // take part in layout, so a 90 degree turn swaps the element's width and height.
        group.Children.Add(new ScaleTransform(_flipH ? -1 : 1, _flipV ? -1 : 1));
        group.Children.Add(new RotateTransform(_angle));
        Img.LayoutTransform = group;
        // The clip is in the Image's own coordinates, so its 8 DIP rounded corners rotate and flip
        // with the picture.
        Img.Clip = new RectangleGeometry(new Rect(0, 0, Img.Width, Img.Height), 8, 8);
    }

    private void RotateBy(double delta)
    {
        // Normalises the angle to [0, 360): 0 + (-90) gives -90 % 360 = -90, and the next line
        // turns that into 270.
        _angle = (_angle + delta) % 360;
        if (_angle < 0) _angle += 360;
        KeepCenter(ApplyTransform);
    }

    /// <summary>保持窗口中心不动地改变尺寸。</summary>
    private void KeepCenter(Action change)
    {
        // The centre is taken before the change. UpdateLayout forces a layout pass so ActualWidth
        // and ActualHeight already reflect the new size when the window is repositioned.
        double cx = Left + ActualWidth / 2, cy = Top + ActualHeight / 2;
        change();
        UpdateLayout();
        Left = cx - ActualWidth / 2;
        Top = cy - ActualHeight / 2;
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // A double-click closes the window instead of starting a drag.
        if (e.ClickCount == 2) { Close(); return; }
        Activate(); // 把焦点给自己，让快捷键生效
        // DragMove throws if the left button is not down; the exception is swallowed.
        try { DragMove(); } catch { }
    }

    private void OnMouseButton(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && e.ButtonState == MouseButtonState.Pressed)
        {
            // A middle click resets zoom, rotation, both flips and opacity; it leaves
            // click-through as it is.
            _zoom = 1; _angle = 0; _flipH = _flipV = false; Opacity = 1;
            KeepCenter(ApplyTransform);
        }
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Each wheel notch changes opacity by 0.08, kept between 0.1 and 1.0.
            Opacity = Math.Clamp(Opacity + (e.Delta > 0 ? 0.08 : -0.08), 0.1, 1.0);
        }
        else
        {
            // Each notch multiplies or divides the zoom by 1.10, clamped to 0.05 to 10. At a bound
            // the zoom does not change, so the method returns before relayout and before marking
            // the event handled.
            double factor = e.Delta > 0 ? 1.10 : 1 / 1.10;
            double z = Math.Clamp(_zoom * factor, 0.05, 10.0);
            if (Math.Abs(z - _zoom) < 0.0001) return;
            _zoom = z;
            KeepCenter(ApplyTransform);
        }
        e.Handled = true;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Flips keep the element's size, so they call ApplyTransform directly without KeepCenter.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        if (e.Key == Key.D1) { RotateBy(-90); e.Handled = true; return; }   // 逆时针
        if (e.Key == Key.D2) { RotateBy(90); e.Handled = true; return; } // 顺时针
        if (e.Key == Key.D3) { _flipH = !_flipH; ApplyTransform(); e.Handled = true; return; }   // 水平翻转
        if (e.Key == Key.D4) { _flipV = !_flipV; ApplyTransform(); e.Handled = true; return; }     // 垂直翻转
        // Copies the untransformed source bitmap; zoom, rotation and flips affect the display
        // only.
        if (ctrl && e.Key == Key.C && _img != null) { SnipImageService.CopyToClipboard(_img); e.Handled = true; return; }
        if (ctrl && e.Key == Key.S) { SaveAs(); e.Handled = true; }
    }

    // ====== 右键菜单 ======
    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("复制图像", (_, _) => { if (_img != null) SnipImageService.CopyToClipboard(_img); }));
        menu.Items.Add(Item("另存为…", (_, _) => SaveAs()));
        menu.Items.Add(new Separator());

        // 旋转 / 翻转
        menu.Items.Add(Item("顺时针旋转 (2)", (_, _) => RotateBy(90)));
        menu.Items.Add(Item("逆时针旋转 (1)", (_, _) => RotateBy(-90)));
        menu.Items.Add(Item("水平翻转 (3)", (_, _) => { _flipH = !_flipH; ApplyTransform(); }));
        menu.Items.Add(Item("垂直翻转 (4)", (_, _) => { _flipV = !_flipV; ApplyTransform(); }));

        // 透明度子菜单（Ctrl+滚轮调节同一值：0.1~1.0）
        var opacity = new MenuItem { Header = "透明度" };
        foreach (int percent in new[] { 100, 75, 50, 25 })
        {
            int p = percent;
            // These presets set the same Opacity that Ctrl+wheel adjusts; 25% is above the 0.1
            // floor.
            opacity.Items.Add(Item($"{p}%", (_, _) => Opacity = p / 100.0));
        }
        menu.Items.Add(opacity);

        // 鼠标穿透：开启后点击会直接落到下层窗口
        _throughItem = new MenuItem { Header = "鼠标穿透（点选下层窗口）", IsCheckable = true };
        // A checkable MenuItem toggles IsChecked before raising Click, so the new state is passed
        // on.
        _throughItem.Click += (_, _) => SetClickThrough(_throughItem.IsChecked);
        menu.Items.Add(_throughItem);

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("关闭 (Esc)", (_, _) => Close()));
        return menu;
    }

    private static MenuItem Item(string header, System.Windows.RoutedEventHandler onClick)
    {
        var m = new MenuItem { Header = header };
        m.Click += onClick;
        return m;
    }

    /// <summary>WS_EX_TRANSPARENT 使窗口对命中测试透明：开启后鼠标点击直接落到下层窗口。</summary>
    private void SetClickThrough(bool on)
    {
        _clickThrough = on;
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Before the native handle exists, only the field is updated.
        if (hwnd == IntPtr.Zero) return;
        int ex = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE);
        // Read-modify-write keeps the window's other extended style bits.
        ex = on ? (ex | WS_EX_TRANSPARENT) : (ex & ~WS_EX_TRANSPARENT);
        NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, ex);
    }

    private void SaveAs()
    {
        if (_img == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PNG 图片|*.png|JPEG 图片|*.jpg|位图|*.bmp",
            FileName = $"pin_{DateTime.Now:yyyyMMdd_HHmmss}"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The encoder is chosen from the typed extension, not the filter index; JPEG uses
            // quality 95, and any unknown extension falls back to PNG.
            BitmapEncoder enc = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 95 },
                ".bmp" => new BmpBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };
            // Saves the source bitmap without rotation, flips or zoom.
            enc.Frames.Add(BitmapFrame.Create(_img));
            // FileMode.Create overwrites an existing file.
            using var fs = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            enc.Save(fs);
        }
        catch (Exception ex) { App.Log("贴图保存失败: " + ex.Message); }
    }
}
