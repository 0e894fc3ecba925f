/*
 * Registers the UI elements that start a screen snip, so that their preparation action runs on a
 * left mouse press or on Enter or Space. A low-level mouse check can ask ProtectMouseDown whether
 * a screen point hits one of these elements, and a hit runs that element's preparation and
 * swallows the press. SnipDismissalGuard is a separate counter that blocks overlay dismissal while
 * any lease returned by Enter is still open.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using MediaPoint = System.Windows.Point;
using SydaFen.Views.Snip;

namespace SydaFen.Services.Snip;

/// <summary>截图浮层关闭抑制：Enter 期间禁止关闭，Version 用于判断观察期间状态是否变化。</summary>
internal static class SnipDismissalGuard
{
    /// <summary>
    /// This counts the nesting of open leases. Version changes on every Enter and on the first
    /// Dispose of each lease, so a caller that saved Version earlier can tell through CanDismiss
    /// whether any lease opened or closed since then.
    /// </summary>
    private static int _depth;
    internal static long Version { get; private set; }
    internal static bool IsSuppressed => _depth > 0;
    internal static IDisposable Enter() { _depth++; Version++; return new Lease(); }
    internal static bool CanDismiss(long observedVersion) => !IsSuppressed && observedVersion == Version;
    private sealed class Lease : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // Each lease decrements only once, even if it is disposed twice, and the Math.Max
            // clamp keeps the depth from going below zero.
            if (_disposed) return;
            _disposed = true;
            _depth = Math.Max(0, _depth - 1);
            Version++;
        }
    }
}

/// <summary>截图入口登记：按下入口时先执行准备动作，并在鼠标按下时保护命中的入口表面。</summary>
internal static class SnipEntryPoints
{
    /// <summary>
    /// Weak references let registered elements be garbage-collected, and ProtectMouseDown removes
    /// the dead entries as it scans.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Entries = new();
    private static readonly ConditionalWeakTable<FrameworkElement, Action> Preparations = new();

    internal static void Register(FrameworkElement element, Action? prepare = null)
    {
        // Registering the same element again is ignored, so its handlers are never attached twice.
        if (Preparations.TryGetValue(element, out _)) return;
        var action = prepare ?? Prepare;
        Preparations.Add(element, action);
        Entries.Add(new WeakReference<FrameworkElement>(element));
        element.PreviewMouseLeftButtonDown += (_, _) => action();
        element.PreviewKeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) action(); };
    }
    private static void Prepare() { if (System.Windows.Application.Current is App app) app.Snip.PrepareEntry(); }

    internal static bool ProtectMouseDown(int x, int y)
    {
        // The scan walks backward so that RemoveAt does not skip the next entry, and the first
        // live, visible, enabled element that contains the point wins.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            if (!Entries[i].TryGetTarget(out var element)) { Entries.RemoveAt(i); continue; }
            if (!element.Dispatcher.CheckAccess() || !element.IsVisible || !element.IsEnabled || element.ActualWidth <= 0 || element.ActualHeight <= 0) continue;
            var min = element.PointToScreen(default);
            var max = element.PointToScreen(new MediaPoint(element.ActualWidth, element.ActualHeight));
            // The screen bounds are half-open, so a point with x equal to max.X lies outside the
            // element.
            if (x < min.X || x >= max.X || y < min.Y || y >= max.Y) continue;
            if (PresentationSource.FromVisual(element) is not System.Windows.Interop.HwndSource source) continue;
            // Flag 2 is GA_ROOT, which gives the top-level window under the point. The press
            // counts only if that window is the element's own window, so another window lying over
            // the element does not trigger it.
            var topHandle = GetAncestor(WindowFromPoint(new PointI { x = x, y = y }), 2);
            if (topHandle != source.Handle) continue; // 只保护真正命中该表面的输入
            if (Preparations.TryGetValue(element, out var prepare)) prepare();
            return true; // 吞掉该次按下
        }
        return false;
    }

    [StructLayout(LayoutKind.Sequential)] private struct PointI { public int x, y; }
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(PointI point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
}
