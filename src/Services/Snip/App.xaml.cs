/*
 * Coordinates two parts of snip entry handling: a nesting counter with a version stamp that tells
 * callers whether a dismissal they observed earlier is still allowed, and a registry of UI
 * elements whose press should prepare a snip. Registered elements run their preparation on a left
 * mouse press or on Enter/Space. ProtectMouseDown lets a mouse-down given in screen coordinates
 * run the same preparation, but only when it lands on a visible registered element whose own
 * top-level window is the one under the point.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Services.Snip;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace SydaFen.Services.Snip;

internal static class SnipDismissalGuard
{
    /// <summary>
    /// Counts open leases; Version changes on every Enter and every lease release, so a version
    /// captured before either event no longer matches.
    /// </summary>
    private static int _depth;

    internal static long Version { get; private set; }
    internal static bool IsSuppressed => _depth > 0;

    internal static IDisposable Enter()
    {
        _depth++;
        Version++;
        return new Lease();
    }

    /// <summary>
    /// Dismissal needs no open lease and no Enter or release since observedVersion was read; e.g.
    /// reading 4, then entering and disposing a lease, makes Version 6 and CanDismiss(4) false.
    /// </summary>
    internal static bool CanDismiss(long observedVersion) => !IsSuppressed && observedVersion == Version;

    private sealed class Lease : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A repeated Dispose is ignored, so one lease lowers the depth and bumps the version
            // at most once.
            if (_disposed)
                return;
            _disposed = true;
            _depth = Math.Max(0, _depth - 1);
            Version++;
        }
    }
}

internal static class SnipEntryPoints
{
    /// <summary>
    /// Weak references keep registration from holding elements alive, and dead entries are pruned
    /// in ProtectMouseDown; Preparations also serves as the record of which elements are
    /// registered.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Entries = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, Action> Preparations = new();
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(PointI point);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint window, uint flags);
    [StructLayout(LayoutKind.Sequential)] private struct PointI { public int x, y; }
    internal static void Register(FrameworkElement element, Action? prepare = null)
    {
        // A second registration of the same element is ignored, keeping its first action and
        // avoiding duplicate handlers.
        if (Preparations.TryGetValue(element, out _)) return;
        var action = prepare ?? Prepare;
        Preparations.Add(element, action);
        Entries.Add(new WeakReference<FrameworkElement>(element));
        // Preview events run the action before the element's own click or key handling.
        element.PreviewMouseLeftButtonDown += (_, _) => action();
        element.PreviewKeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) action(); };
    }
    private static void Prepare()
    {
        if (System.Windows.Application.Current is App app) app.Snip.PrepareEntry();
    }

    internal static bool ProtectMouseDown(int x, int y)
    {
        // Walks backwards so RemoveAt does not skip entries; the newest registrations are tested
        // first and the first hit wins.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            if (!Entries[i].TryGetTarget(out var element)) { Entries.RemoveAt(i); continue; }
            // PointToScreen needs dispatcher access, so elements owned by another thread are
            // skipped, as are hidden, disabled or zero-size ones.
            if (!element.Dispatcher.CheckAccess() || !element.IsVisible || !element.IsEnabled
                || element.ActualWidth <= 0 || element.ActualHeight <= 0) continue;
            var origin = element.PointToScreen(new WpfPoint(0, 0));
            var end = element.PointToScreen(new WpfPoint(element.ActualWidth, element.ActualHeight));
            // Half-open test against the screen positions of the element's top-left and
            // bottom-right corners.
            if (x < origin.X || x >= end.X || y < origin.Y || y >= end.Y) continue;
            if (PresentationSource.FromVisual(element) is not HwndSource source) continue;
            const uint GA_ROOT = 2;
            // Inside the bounds is not enough: the root ancestor of the window under the point
            // must be the element's own window, so another window covering the element does not
            // count.
            var hit = WindowFromPoint(new PointI { x = x, y = y });
            var root = GetAncestor(hit, GA_ROOT);
            if (root != source.Handle) continue;
            if (Preparations.TryGetValue(element, out var prepare)) prepare();
            return true;
        }
        return false;
    }
}
