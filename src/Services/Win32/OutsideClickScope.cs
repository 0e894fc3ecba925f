using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace SydaFen.Services.Win32;

/// <summary>
/// Dismisses a non-modal panel when the user clicks anywhere outside it, even when another
/// application owns the foreground. A low-level mouse hook runs only while the window is visible;
/// a button press outside the surface (the window when none is given) queues one dismissal, which
/// runs unless <see cref="ResetPending"/> cancels it or <c>canDismiss</c> refuses.
/// </summary>
internal sealed class OutsideClickScope
{
    private readonly Window _window;
    private readonly Action _dismiss;
    private readonly Func<bool>? _canDismiss;
    private readonly FrameworkElement? _surface;
    private NativeMethods.LowLevelMouseProc? _proc;
    private IntPtr _hook;
    private bool _pending;
    private long _lastDismissTick;

    /// <summary>How long after an outside-click dismissal it still counts as recent.</summary>
    private const long RecentDismissalMs = 400;

    public OutsideClickScope(Window window, Action dismiss, Func<bool>? canDismiss = null, FrameworkElement? surface = null)
    {
        _window = window;
        _dismiss = dismiss;
        _canDismiss = canDismiss;
        _surface = surface;
        window.IsVisibleChanged += (_, _) => { if (window.IsVisible) Install(); else Uninstall(); };
        window.Closed += (_, _) => Uninstall();
        if (window.IsVisible) Install();
    }

    /// <summary>Drops a dismissal queued by a click that has not run yet.</summary>
    public void ResetPending() => _pending = false;

    /// <summary>
    /// True while a dismissal is queued or ran moments ago, so the click that dismissed the panel
    /// (for example on the button that toggles it) does not open it again.
    /// </summary>
    public bool PendingOrRecentDismissal =>
        _pending || (_lastDismissTick > 0 && Environment.TickCount64 - _lastDismissTick < RecentDismissalMs);

    private void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _proc = OnMouse;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
    }

    private void Uninstall()
    {
        _pending = false;
        if (_hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private IntPtr OnMouse(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0 && (int)wParam is NativeMethods.WM_LBUTTONDOWN or NativeMethods.WM_RBUTTONDOWN or NativeMethods.WM_MBUTTONDOWN)
            {
                var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                if (!IsInside(info.pt))
                {
                    _pending = true;
                    // The hook must return quickly, so the dismissal runs after it.
                    _window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(RunPending));
                }
            }
        }
        catch { /* a failing hook must never block input */ }
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void RunPending()
    {
        if (!_pending) return;
        _pending = false;
        if (!_window.IsVisible) return;
        if (_canDismiss != null && !_canDismiss()) return;
        _lastDismissTick = Environment.TickCount64;
        _dismiss();
    }

    private bool IsInside(NativeMethods.POINT pt)
    {
        FrameworkElement target = _surface is { IsVisible: true } ? _surface : _window;
        if (!target.IsVisible || PresentationSource.FromVisual(target) == null) return true;
        // PointToScreen gives physical pixels, matching the hook's coordinates.
        var topLeft = target.PointToScreen(new Point(0, 0));
        var bottomRight = target.PointToScreen(new Point(target.ActualWidth, target.ActualHeight));
        return pt.X >= Math.Min(topLeft.X, bottomRight.X) && pt.X <= Math.Max(topLeft.X, bottomRight.X)
            && pt.Y >= Math.Min(topLeft.Y, bottomRight.Y) && pt.Y <= Math.Max(topLeft.Y, bottomRight.Y);
    }
}
