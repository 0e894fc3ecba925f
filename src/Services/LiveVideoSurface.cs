/*
 * Shares the latest video frame among image brushes that are held only weakly. Track registers a
 * brush once and gives it the current frame at once. Publish stores a new frame and pushes it to
 * each live brush, dropping brushes that were collected or frozen. A brush whose owner window is
 * hidden or minimized keeps its old frame.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaFen.Services;

internal sealed class LiveVideoSurface
{
    private readonly List<Client> _clients = [];
    internal BitmapSource? Bitmap { get; private set; }
    internal int ClientCount => _clients.Count;

    internal void Track(ImageBrush brush, Window? owner = null)
    {
        if (brush.IsFrozen) return;
        _clients.RemoveAll(w => !w.Brush.TryGetTarget(out var b) || b.IsFrozen);
        if (!_clients.Any(w => w.Brush.TryGetTarget(out var b) && ReferenceEquals(b, brush)))
            _clients.Add(new(new(brush), owner is null ? null : new(owner)));
        if (Bitmap is not null && !ReferenceEquals(brush.ImageSource, Bitmap))
            brush.ImageSource = Bitmap;
    }

    internal bool Publish(BitmapSource bitmap)
    {
        var first = Bitmap is null;
        Bitmap = bitmap;
        // Walking backward lets RemoveAt run without skipping the next entry.
        for (var i = _clients.Count - 1; i >= 0; i--)
        {
            var client = _clients[i];
            if (!client.Brush.TryGetTarget(out var brush) || brush.IsFrozen) { _clients.RemoveAt(i); continue; }
            if (client.Owner is not null && (!client.Owner.TryGetTarget(out var owner) || !owner.IsVisible || owner.WindowState == WindowState.Minimized))
            {
                // A hidden or minimized owner only skips this frame. The entry is dropped only
                // when the owner window itself was collected.
                if (client.Owner is not null && !client.Owner.TryGetTarget(out _)) _clients.RemoveAt(i);
                continue;
            }
            if (!ReferenceEquals(brush.ImageSource, bitmap)) brush.ImageSource = bitmap;
        }
        return first;
    }

    private sealed record Client(WeakReference<ImageBrush> Brush, WeakReference<Window>? Owner);
}
