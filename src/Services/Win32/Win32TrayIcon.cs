/*
 * Keeps one notification-area icon in sync with the shell. A hidden message-only HwndSource
 * identifies the icon and receives its callback message. Visible adds or deletes the icon, and
 * icon or tooltip changes resend it only while it is shown; otherwise they wait for the next add.
 * Each send carries the full NOTIFYICONDATAW, and mouse-up callbacks become LeftClick or the
 * context menu.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace SydaFen.Services.Win32;

/// <summary>
/// 通知区域图标（Shell_NotifyIcon）：左键单击触发 LeftClick，右键弹出 WPF ContextMenu。
/// 回调消息由一个仅消息窗口（HWND_MESSAGE）接收，须在 UI 线程创建与使用。
/// </summary>
public sealed class Win32TrayIcon : IDisposable
{
    /// <summary>
    /// WM_APP (0x8000) plus an offset: the private message the shell posts to this window for mouse
    /// events on the icon.
    /// </summary>
    private const int WM_APP_TRAY = 0x8000 + 0x51;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4;

    private static int _nextId;
    private readonly HwndSource _window;
    /// <summary>
    /// A process-wide counter gives each instance its own id; the shell identifies an icon by
    /// window handle and id together.
    /// </summary>
    private readonly uint _id = (uint)Interlocked.Increment(ref _nextId);
    private IntPtr _icon;
    private string _text = "";
    private bool _visible;
    private bool _disposed;

    public event Action? LeftClick;

    public ContextMenu? ContextMenu { get; set; }

    public IntPtr IconHandle
    {
        get => _icon;
        // The handle is only stored. The caller keeps ownership of both the old and the new icon,
        // and neither is destroyed here.
        set { _icon = value; if (_visible) Notify(NIM_MODIFY); }
    }

    /// <summary>Tooltip; the shell keeps at most 127 characters.</summary>
    public string Text
    {
        get => _text;
        set { _text = value ?? ""; if (_visible) Notify(NIM_MODIFY); }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            // Repeated values and calls after disposal send nothing, so NIM_ADD is not sent twice
            // for one id.
            if (_disposed || value == _visible) return;
            _visible = value;
            Notify(value ? NIM_ADD : NIM_DELETE);
        }
    }

    public Win32TrayIcon()
    {
        // ParentWindow -3 is HWND_MESSAGE. The window is invisible and exists only to have a
        // handle for the shell's callbacks.
        var p = new HwndSourceParameters("FenriNorTrayIcon") { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) };
        _window = new HwndSource(p);
        _window.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_APP_TRAY) return IntPtr.Zero;
        handled = true;
        // The notify version is never set, so the shell uses its default, in which the low word of
        // lParam carries the mouse message.
        switch ((int)(lParam.ToInt64() & 0xFFFF))
        {
            case WM_LBUTTONUP:
                LeftClick?.Invoke();
                break;
            case WM_RBUTTONUP when ContextMenu is { } menu:
                // The menu opens at the cursor; bringing this process forward lets a click
                // elsewhere close it.
                SetForegroundWindow(_window.Handle);
                menu.Placement = PlacementMode.MousePoint;
                menu.IsOpen = true;
                break;
        }
        return IntPtr.Zero;
    }

    private void Notify(uint message)
    {
        // Every message carries the icon, the tooltip and the callback together, so add and modify
        // send the same full state. szTip holds 128 characters including the terminator, so a
        // 200-character text is cut to its first 127.
        var data = new NOTIFYICONDATAW
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _window.Handle,
            uID = _id,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_APP_TRAY,
            hIcon = _icon,
            szTip = _text.Length > 127 ? _text[..127] : _text,
        };
        Shell_NotifyIcon(message, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Hiding must come before _disposed is set. The Visible setter does nothing once disposed,
        // so the icon would otherwise stay in the notification area.
        Visible = false;
        _disposed = true;
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }

    /// <summary>A filled circle icon of the given colour; the caller destroys it with DestroyIconHandle.</summary>
    public static IntPtr CreateCircleIcon(byte r, byte g, byte b, int size)
    {
        try
        {
            using var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, r, g, b)))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(System.Drawing.Color.Transparent);
                // The inset is an eighth of the size on each side: size 16 gives a 12-pixel circle
                // starting at 2,2.
                float inset = size / 8f;
                graphics.FillEllipse(brush, inset, inset, size - 2 * inset, size - 2 * inset);
            }
            // The icon handle does not depend on the bitmap, so it stays valid after the using
            // block disposes the bitmap.
            return bitmap.GetHicon();
        }
        catch (Exception ex)
        {
            App.Log("托盘图标创建失败: " + ex.Message);
            // A zero handle signals failure, and DestroyIconHandle ignores it.
            return IntPtr.Zero;
        }
    }

    public static void DestroyIconHandle(IntPtr handle)
    {
        if (handle != IntPtr.Zero) DestroyIcon(handle);
    }

    /// <summary>
    /// Field order and sizes mirror the native structure, and cbSize from Marshal.SizeOf tells the
    /// shell which layout it receives. The balloon fields are left at their defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATAW lpData);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
