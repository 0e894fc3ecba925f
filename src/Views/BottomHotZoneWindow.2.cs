/*
 * Keeps a nearly invisible, topmost strip along the bottom of the primary screen that reveals the
 * app's dock when the pointer enters or moves over it, passing each cursor position to the taskbar
 * service. A 150 ms background timer backs this up. Once the cursor is low enough and the dock is
 * auto-hidden, it tests the cursor against a bottom band on every screen, using per-screen scales
 * cached for up to three seconds. The strip stays off the taskbar, is not activated when shown,
 * and is repositioned when display settings change.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;

namespace SydaFen.Views;

public class BottomHotZoneWindow : Window
{
    private const double ZoneHeight = 3;
    private const double BottomBandDip = 6;
    /// <summary>
    /// Runs for the window's lifetime and is stopped only when the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _fallbackPoll;

    public BottomHotZoneWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // WPF 透明窗口仅接收 alpha>0 的点击；1/255 肉眼透明。
        Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Height = ZoneHeight;
        Title = "FenriNor BottomHotZone";

        SourceInitialized += (_, _) => BackdropService.DisableDwmBackdrop(this);

        Reposition();
        SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.Invoke(Reposition);

        MouseEnter += (_, _) =>
        {
            if (NativeMethods.GetCursorPos(out var pt))
            {
                TaskbarService.UpdatePointer(pt.X, pt.Y);
                App.CurrentApp.Dock?.RevealFromHotZone();
            }
        };
        MouseMove += (_, _) =>
        {
            if (NativeMethods.GetCursorPos(out var pt))
            {
                TaskbarService.UpdatePointer(pt.X, pt.Y);
                App.CurrentApp.Dock?.RevealFromHotZone();
            }
        };

        // Captured by the tick handler; each entry pairs a screen's physical bounds with the scale
        // found at that screen's centre.
        var cachedScreens = new List<(System.Drawing.Rectangle Bounds, double Scale)>();
        long lastScreenRefresh = 0;

        _fallbackPoll = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        _fallbackPoll.Tick += (_, _) =>
        {
            var dock = App.CurrentApp.Dock;

            if (!NativeMethods.GetCursorPos(out var pt)) return;
            // Cursors above physical Y 400 return before any pointer update or band test.
            if (pt.Y < 400) return;

            TaskbarService.UpdatePointer(pt.X, pt.Y);
            if (dock == null || !dock.IsAutoHidden) return;

            long now = Environment.TickCount64;
            // Rebuilt when empty or older than 3000 ms, so monitor changes reach the band test
            // within about three seconds.
            if (cachedScreens.Count == 0 || now - lastScreenRefresh > 3000)
            {
                cachedScreens.Clear();
                foreach (var scr in System.Windows.Forms.Screen.AllScreens)
                {
                    var b = scr.Bounds;
                    double scale = GetScreenScale(b.Left + b.Width / 2, b.Top + b.Height / 2);
                    cachedScreens.Add((b, scale));
                }
                lastScreenRefresh = now;
            }

            foreach (var (b, scale) in cachedScreens)
            {
                if (IsInRevealBand(pt.X, pt.Y, b.Left, b.Top, b.Width, b.Height, scale))
                {
                    dock.RevealFromHotZone();
                    // The first matching screen reveals the dock once per tick.
                    break;
                }
            }
        };
        _fallbackPoll.Start();
        Closed += (_, _) => _fallbackPoll.Stop();
    }

    /// <summary>
    /// 判断物理坐标是否落在屏幕下边缘的触发带内；触发带高度为 bottomBandDip 按缩放换算后的物理像素。
    /// </summary>
    public static bool IsInRevealBand(
        int physX, int physY,
        double boundsLeft, double boundsTop,
        double boundsWidth, double boundsHeight,
        double scale,
        double bottomBandDip = BottomBandDip)
    {
        // Example: bottomBandDip 6 at scale 1.5 gives 9 physical pixels; for a screen at top 0
        // with height 1080 the band is Y 1071 to 1080 inclusive, and X must lie from left to left
        // plus width inclusive.
        double bandPhys = bottomBandDip * scale;
        double bottom = boundsTop + boundsHeight;
        bool inBand = physY <= bottom && physY >= bottom - bandPhys;
        bool inX = physX >= boundsLeft && physX <= boundsLeft + boundsWidth;
        return inBand && inX;
    }

    private static double GetScreenScale(int physX, int physY)
    {
        try
        {
            var snap = NativeMethods.MonitorFromPoint(new NativeMethods.POINT { X = physX, Y = physY }, NativeMethods.MONITOR_DEFAULTTONEAREST);
            {
                // A zero result with a positive horizontal DPI gives its ratio to 96, so 144 gives
                // 1.5; any failure or exception falls back to 1.0.
                if (snap != IntPtr.Zero && NativeMethods.GetDpiForMonitor(snap, 0, out uint dx, out _) == 0 && dx > 0)
                    return dx / 96d;
            }
        }
        catch { }
        return 1.0;
    }

    private void Reposition()
    {
        // Primary-screen sizes are in device-independent units, so the strip sits on that screen's
        // bottom edge only.
        Left = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Top = SystemParameters.PrimaryScreenHeight - ZoneHeight;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The existing extended style bits are kept and two more are ORed in once the native
        // handle exists.
        var ex = (int)NativeMethods.GetWindowLong(hwnd, -20);
        NativeMethods.SetWindowLong(hwnd, -20, ex | 0x00000080 | 0x08000000);
    }
}
