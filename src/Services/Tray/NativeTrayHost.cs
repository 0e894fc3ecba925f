using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Tray;

/// <summary>
/// Hosts tray icons forwarded to it in the shell's own tray-message form: WM_COPYDATA with
/// dwData 1 carrying the Shell_NotifyIcon payload (signature, NIM_* command, NOTIFYICONDATA).
/// The forwarder that copies those messages out of the shell is not part of this program; while
/// nothing forwards, the host stays empty and NativeTrayModel lists the shell's icons instead.
/// Actions are delivered the way the shell delivers them: the icon's callback message posted to
/// its owner window.
/// </summary>
internal sealed class NativeTrayHost : IDisposable
{
    private const int TrayDataSignature = 0x34753423;
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    private const uint NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifState = 0x08, NifGuid = 0x20, NifShowTip = 0x80;
    private const uint NisHidden = 0x01;
    private const uint WmMouseMove = 0x200, WmLButtonDown = 0x201, WmLButtonUp = 0x202, WmLButtonDblClk = 0x203;
    private const uint WmRButtonDown = 0x204, WmRButtonUp = 0x205, WmMButtonDown = 0x207, WmMButtonUp = 0x208;
    private const uint WmContextMenu = 0x7B, NinSelect = 0x400, NinPopupOpen = 0x406, NinPopupClose = 0x407;

    private readonly object _gate = new();
    private readonly Dictionary<string, HostedTrayIcon> _icons = new(StringComparer.Ordinal);
    private HwndSource? _window;
    private long _seq;
    private string? _hoverKey;
    private Rectangle _anchor;

    public event Action? IconsChanged;

    /// <summary>(host key, owner window, pid, exe path) of an icon its app deleted.</summary>
    public event Action<string, IntPtr, int, string>? IconRemoved;

    /// <summary>Creates the message-only window the forwarded tray messages arrive at.</summary>
    public void Start()
    {
        if (_window != null) return;
        var parameters = new HwndSourceParameters("FenriNorTrayHost") { ParentWindow = new IntPtr(-3) /* HWND_MESSAGE */ };
        _window = new HwndSource(parameters);
        _window.AddHook(WndProc);
    }

    public IReadOnlyList<HostedTrayIcon> GetSnapshot()
    {
        lock (_gate)
            return _icons.Values.Where(i => !i.Hidden).OrderByDescending(i => i.AddedSeq).ToList();
    }

    /// <summary>The dock's tray button in screen pixels; apps ask for it (NIN_POPUPOPEN placement).</summary>
    public void SetAnchorRect(Rectangle rect) => _anchor = rect;

    /// <summary>Remembers the hovered icon; leaving it tells its app the pointer is gone.</summary>
    public void SetHover(string? key, Rectangle cellRect)
    {
        var previous = _hoverKey;
        _hoverKey = key;
        if (previous != null && previous != key)
            SendAction(previous, TrayHostAction.PopupClose, new Point(cellRect.Left, cellRect.Top), cellRect);
    }

    /// <summary>Posts the icon's callback message for the action; false when the icon or its window is gone.</summary>
    public bool SendAction(string key, TrayHostAction action, Point screenPt, Rectangle cellRect)
    {
        HostedTrayIcon? icon;
        lock (_gate) _icons.TryGetValue(key, out icon);
        if (icon == null || icon.CallbackMessage == 0 || !NativeMethods.IsWindow(icon.Hwnd)) return false;
        var v4 = icon.Version >= 4;
        var messages = action switch
        {
            TrayHostAction.HoverIn => v4 && !icon.ShowTip ? new[] { WmMouseMove, NinPopupOpen } : new[] { WmMouseMove },
            TrayHostAction.PopupOpen => new[] { NinPopupOpen },
            TrayHostAction.PopupClose => new[] { NinPopupClose },
            TrayHostAction.Left => v4 ? new[] { WmLButtonDown, WmLButtonUp, NinSelect } : new[] { WmLButtonDown, WmLButtonUp },
            TrayHostAction.DoubleContinuation or TrayHostAction.Double => new[] { WmLButtonDblClk, WmLButtonUp },
            TrayHostAction.Right => v4 ? new[] { WmRButtonDown, WmRButtonUp, WmContextMenu } : new[] { WmRButtonDown, WmRButtonUp },
            TrayHostAction.Middle => new[] { WmMButtonDown, WmMButtonUp },
            _ => Array.Empty<uint>()
        };
        if (action is TrayHostAction.Left or TrayHostAction.Right or TrayHostAction.Double or TrayHostAction.DoubleContinuation && icon.Pid > 0)
            NativeMethods.AllowSetForegroundWindow(icon.Pid);
        var ok = true;
        foreach (var msg in messages)
        {
            // Version 4 packs the point into wParam and the icon id into lParam's high word.
            var wParam = v4 ? (screenPt.X & 0xFFFF) | ((screenPt.Y & 0xFFFF) << 16) : (IntPtr)icon.Uid;
            var lParam = v4 ? (IntPtr)((msg & 0xFFFF) | ((icon.Uid & 0xFFFF) << 16)) : (IntPtr)msg;
            ok &= NativeMethods.PostMessage(icon.Hwnd, icon.CallbackMessage, wParam, lParam);
        }
        return ok;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != NativeMethodsShell.WM_COPYDATA) return IntPtr.Zero;
        var cds = Marshal.PtrToStructure<CopyDataStruct>(lParam);
        if (cds.dwData != 1 || cds.cbData < 8 + 288 || cds.lpData == IntPtr.Zero) return IntPtr.Zero;
        var data = new byte[cds.cbData];
        Marshal.Copy(cds.lpData, data, 0, data.Length);
        handled = true;
        return Apply(data) ? 1 : IntPtr.Zero;
    }

    /// <summary>Applies one tray message; the layout is the shell's 32-bit NOTIFYICONDATAW.</summary>
    private bool Apply(byte[] d)
    {
        if (BitConverter.ToInt32(d, 0) != TrayDataSignature) return false;
        var command = BitConverter.ToInt32(d, 4);
        var hwnd = (IntPtr)BitConverter.ToUInt32(d, 12);
        var uid = BitConverter.ToUInt32(d, 16);
        var flags = BitConverter.ToUInt32(d, 20);
        var guid = d.Length >= 960 && (flags & NifGuid) != 0 ? new Guid(d.AsSpan(944, 16)) : Guid.Empty;
        var key = guid != Guid.Empty ? guid.ToString("B") : $"{hwnd.ToInt64()}:{uid}";
        var now = Environment.TickCount64;
        HostedTrayIcon? removed = null;
        lock (_gate)
        {
            _icons.TryGetValue(key, out var icon);
            switch (command)
            {
                case NimAdd:
                case NimModify:
                    if (icon == null)
                    {
                        if (command == NimModify) return false;
                        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
                        icon = new HostedTrayIcon { Key = key, AddedSeq = ++_seq, Hwnd = hwnd, Uid = uid, Guid = guid, Pid = (int)pid, ExePath = ExePath((int)pid) };
                        _icons[key] = icon;
                    }
                    if ((flags & NifMessage) != 0) icon.CallbackMessage = BitConverter.ToUInt32(d, 24);
                    if ((flags & NifIcon) != 0) icon.Image = IconImage((IntPtr)BitConverter.ToUInt32(d, 28)) ?? icon.Image;
                    if ((flags & NifTip) != 0) icon.Tip = System.Text.Encoding.Unicode.GetString(d, 32, 256).Split('\0')[0];
                    icon.ShowTip = (flags & NifShowTip) != 0;
                    if ((flags & NifState) != 0)
                    {
                        var mask = BitConverter.ToUInt32(d, 292);
                        if ((mask & NisHidden) != 0) icon.Hidden = (BitConverter.ToUInt32(d, 288) & NisHidden) != 0;
                    }
                    // An app flashing its icon hides and shows it in turns.
                    if (icon.Flash.Observe(icon.Hidden, now)) icon.FlashUntilMs = now + TrayProtocol.IconFlashTracker.WindowMs;
                    break;
                case NimSetVersion:
                    if (icon == null || d.Length < 812) return false;
                    icon.Version = BitConverter.ToUInt32(d, 808);
                    break;
                case NimDelete:
                    if (icon == null) return false;
                    _icons.Remove(key);
                    removed = icon;
                    break;
                default:
                    return false;
            }
        }
        if (removed != null) IconRemoved?.Invoke(removed.Key, removed.Hwnd, removed.Pid, removed.ExePath);
        IconsChanged?.Invoke();
        return true;
    }

    private static System.Windows.Media.Imaging.BitmapSource? IconImage(IntPtr hIcon)
    {
        if (hIcon == IntPtr.Zero) return null;
        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(hIcon, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    private static string ExePath(int pid)
    {
        try { return pid > 0 ? RunningAppsService.GetProcessExePath((uint)pid) : ""; }
        catch { return ""; }
    }

    public void Dispose()
    {
        _window?.RemoveHook(WndProc);
        _window?.Dispose();
        _window = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }
}
