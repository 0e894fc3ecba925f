/*
 * Points weakly held, unfrozen ImageBrushes at the latest published bitmap, and separately decides
 * whether a window fills a screen. Track registers a brush once and shows it the current bitmap at
 * once. Publish stores the new bitmap and pushes it to each live brush whose owner window, if any,
 * is visible and not minimized. Track, Untrack, HasOwner and Publish all drop collected or frozen
 * brushes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services;

internal sealed class LiveVideoSurface
{
    /// <summary>
    /// Weak references let tracked brushes and windows be collected; a null Owner means the brush
    /// is updated unconditionally.
    /// </summary>
    private sealed record Client(WeakReference<ImageBrush> Brush, WeakReference<Window>? Owner);

    private readonly List<Client> _clients = [];

    internal BitmapSource? Bitmap { get; private set; }
    internal int ClientCount => _clients.Count;

    internal void Track(ImageBrush brush, Window? owner = null)
    {
        // A frozen brush cannot take a new ImageSource, so it is never tracked.
        if (brush.IsFrozen) return;
        _clients.RemoveAll(w => !w.Brush.TryGetTarget(out var b) || b.IsFrozen);
        // Matching is by reference, so tracking the same brush twice keeps one entry.
        if (!_clients.Any(w => w.Brush.TryGetTarget(out var b) && ReferenceEquals(b, brush)))
        {
            _clients.Add(new Client(
                new WeakReference<ImageBrush>(brush),
                owner is null ? null : new WeakReference<Window>(owner)));
        }
        if (Bitmap is not null && !ReferenceEquals(brush.ImageSource, Bitmap))
        {
            brush.ImageSource = Bitmap;
        }
    }

    internal void Untrack(ImageBrush brush)
        => _clients.RemoveAll(w =>
            !w.Brush.TryGetTarget(out var b) || b.IsFrozen || ReferenceEquals(b, brush));

    internal bool HasOwner(Window owner)
    {
        _clients.RemoveAll(w => !w.Brush.TryGetTarget(out var b) || b.IsFrozen);
        return _clients.Any(w =>
            w.Owner is not null && w.Owner.TryGetTarget(out var live) && ReferenceEquals(live, owner));
    }

    internal bool Publish(BitmapSource bitmap)
    {
        // True only when no bitmap had been published before.
        bool first = Bitmap is null;
        Bitmap = bitmap;
        // Walking backwards lets RemoveAt run without skipping entries.
        for (int i = _clients.Count - 1; i >= 0; i--)
        {
            var client = _clients[i];
            if (!client.Brush.TryGetTarget(out var b) || b.IsFrozen) { _clients.RemoveAt(i); continue; }
            if (client.Owner is not null)
            {
                if (!client.Owner.TryGetTarget(out var owner)) { _clients.RemoveAt(i); continue; }
                // A hidden owner keeps its entry but shows the old bitmap until a later Publish or
                // Track.
                if (!owner.IsVisible || owner.WindowState == WindowState.Minimized) continue;
            }
            if (!ReferenceEquals(b.ImageSource, bitmap)) b.ImageSource = bitmap;
        }
        return first;
    }
}

internal static class MemoryForegroundPolicy
{
    internal static bool BlocksReclamation(
        string windowClass,
        bool visible,
        bool minimized,
        double left,
        double top,
        double width,
        double height,
        double screenLeft,
        double screenTop,
        double screenWidth,
        double screenHeight,
        bool caption)
    {
        if (!visible || minimized || windowClass is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        // Screen 0,0 1920x1080 with a captionless window at 0,0 sized 1920x1080 blocks; with a
        // caption it does not.
        return !caption
               && double.IsFinite(width) && double.IsFinite(height)
               && width >= screenWidth && height >= screenHeight
               && left <= screenLeft && top <= screenTop;
    }
}
