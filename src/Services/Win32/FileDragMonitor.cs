using System.Runtime.InteropServices;

namespace SydaFen.Services.Win32;

/// <summary>
/// Watches for file drags anywhere on the desktop so the island can open its file shelf.
/// A drag started by Explorer shows the shell's drag-image window while the left button is
/// held; a drag started by this app is announced through <see cref="BeginInternalFileDrag"/>.
/// <see cref="DragStateChanged"/> may be raised off the UI thread.
/// </summary>
internal static class FileDragMonitor
{
    private static readonly object Gate = new();
    private static Action<bool>? _handlers;
    private static Timer? _timer;
    private static int _internalDrags;
    private static int _suppressed;
    private static bool _active;

    /// <summary>Raised with true when a file drag starts and false when it ends.</summary>
    public static event Action<bool>? DragStateChanged
    {
        add
        {
            lock (Gate)
            {
                _handlers += value;
                _timer ??= new Timer(_ => Poll(), null, 150, 150);
            }
        }
        remove
        {
            lock (Gate)
            {
                _handlers -= value;
                if (_handlers == null)
                {
                    _timer?.Dispose();
                    _timer = null;
                    _active = false;
                }
            }
        }
    }

    /// <summary>True while Explorer (or another shell drag source) is dragging with the left button down.</summary>
    public static bool PollExternalShellDrag()
    {
        if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) return false;
        var dragImage = NativeMethods.FindWindow("SysDragImage", null);
        return dragImage != IntPtr.Zero && NativeMethods.IsWindowVisible(dragImage);
    }

    /// <summary>Marks a drag started by this app as a file drag until the scope is disposed.</summary>
    public static IDisposable BeginInternalFileDrag()
    {
        Interlocked.Increment(ref _internalDrags);
        Poll();
        return new Scope(() => { Interlocked.Decrement(ref _internalDrags); Poll(); });
    }

    /// <summary>Keeps the monitor from switching the island while the scope lives (a drag out of the shelf).</summary>
    public static IDisposable SuppressAutoSwitch()
    {
        Interlocked.Increment(ref _suppressed);
        return new Scope(() => Interlocked.Decrement(ref _suppressed));
    }

    private static void Poll()
    {
        Action<bool>? raise;
        bool now;
        lock (Gate)
        {
            if (_handlers == null || Volatile.Read(ref _suppressed) > 0) return;
            now = Volatile.Read(ref _internalDrags) > 0 || PollExternalShellDrag();
            if (now == _active) return;
            _active = now;
            raise = _handlers;
        }
        try { raise?.Invoke(now); } catch (Exception ex) { App.Log("FileDragMonitor handler failed: " + ex.Message); }
    }

    private sealed class Scope : IDisposable
    {
        private Action? _onDispose;
        public Scope(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }

    private const int VK_LBUTTON = 0x01;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
