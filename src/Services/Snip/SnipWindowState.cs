/*
 * Records which of the given windows are visible and which of them is active, and listens for any
 * of them closing. Restore re-shows those still open but hidden without giving them focus, then
 * reactivates the originally active window. It always detaches the Closed handlers at the end, so
 * it is meant to be called once after the capture.
 */
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace SydaFen.Services.Snip;

/// <summary>
/// 截图时临时收起/恢复主窗口的状态记录。
/// 记录截图前可见的窗口及其中处于激活状态的一个；截图结束后重新显示
/// 仍未关闭、但已不可见的窗口，并把焦点交还给原先激活的窗口。
/// </summary>
internal sealed class SnipWindowState : IDisposable
{
    private readonly Window[] _visible;
    private readonly Window? _active;
    /// <summary>
    /// Filled by the Closed handlers, so Restore skips windows closed during the capture instead of
    /// trying to show them again.
    /// </summary>
    private readonly HashSet<Window> _closed = new();

    internal SnipWindowState(IEnumerable<Window> windows)
    {
        _visible = windows.Where(w => w.IsVisible).ToArray();
        // The active window is looked for only among the visible ones, so a hidden active window
        // is not recorded.
        _active = _visible.FirstOrDefault(w => w.IsActive);
        foreach (Window w in _visible)
        {
            // Each visible window is subscribed here, and Dispose unsubscribes the same array.
            w.Closed += OnClosed;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (sender is Window w)
        {
            _closed.Add(w);
        }
    }

    internal int Count => _visible.Length;
    internal Window? Active => _active;

    internal void Restore()
    {
        try
        {
            // 先不抢焦点地重新显示被隐藏的窗口，最后激活
            // 最初处于激活状态的一个，让焦点回到截图前那样
            foreach (Window w in _visible)
            {
                if (_closed.Contains(w)) continue;
                if (!w.IsVisible)
                {
                    // ShowActivated is turned off so that showing does not steal focus. The
                    // finally block puts back the window's own setting even when Show throws.
                    bool prevShowActivated = w.ShowActivated;
                    try
                    {
                        w.ShowActivated = false;
                        w.Show();
                    }
                    catch (InvalidOperationException)
                    {
                        // 窗口句柄在截图期间被销毁；跳过，不影响主功能恢复
                        continue;
                    }
                    finally
                    {
                        w.ShowActivated = prevShowActivated;
                    }
                }
            }

            // Activation happens after all windows are shown, so the original active window ends
            // up with focus.
            if (_active is { IsVisible: true } && !_closed.Contains(_active))
            {
                try
                {
                    _active.Activate();
                }
                catch (InvalidOperationException)
                {
                    // _active 句柄已销毁 — 非关键，跳过激活即可
                }
            }
        }
        finally
        {
            // Dispose in finally removes the Closed handlers even if restoring throws.
            Dispose();
        }
    }

    public void Dispose()
    {
        foreach (Window w in _visible)
            w.Closed -= OnClosed;
    }
}
