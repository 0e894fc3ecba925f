using SydaFen.Models;

namespace SydaFen.Services.Win32;

/// <summary>
/// Loads launchpad icons one at a time on a background STA thread (shell icon extraction wants a
/// single-threaded apartment): the launchpad icon cache first, then the shell, whose icon is then
/// stored in the cache. Items are handled in queue order; <see cref="ClearPending"/> drops what a
/// page turn or hide no longer needs.
/// </summary>
internal static class StaIconLoader
{
    private static readonly object Gate = new();
    private static readonly Queue<AppItem> Pending = new();
    private static readonly HashSet<AppItem> Queued = new(ReferenceEqualityComparer.Instance);
    private static readonly AutoResetEvent Signal = new(false);
    private static Thread? _worker;

    public static void Queue(AppItem app)
    {
        if (app == null || app.Icon != null) return;
        lock (Gate)
        {
            if (!Queued.Add(app)) return;
            Pending.Enqueue(app);
            if (_worker == null)
            {
                _worker = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "FenriNor_LaunchpadIcons",
                    Priority = ThreadPriority.BelowNormal,
                };
                _worker.SetApartmentState(ApartmentState.STA);
                _worker.Start();
            }
        }
        Signal.Set();
    }

    public static void ClearPending()
    {
        lock (Gate)
        {
            Pending.Clear();
            Queued.Clear();
        }
    }

    private static void Run()
    {
        while (true)
        {
            AppItem? app = null;
            lock (Gate)
            {
                if (Pending.TryDequeue(out var next))
                {
                    Queued.Remove(next);
                    app = next;
                }
            }
            if (app == null)
            {
                Signal.WaitOne();
                continue;
            }
            Load(app);
        }
    }

    private static void Load(AppItem app)
    {
        if (app.Icon != null) return;
        try
        {
            var key = LaunchpadIconCache.KeyOf(app);
            if (LaunchpadIconCache.TryGet(key, out var cached) && cached != null)
            {
                app.Icon = cached;
                return;
            }
            // Sets app.Icon itself; the fallback icon is not stored, so a later load can still
            // find the real one.
            var icon = IconService.GetIconForApp(app);
            if (icon != null && !IconService.IsFallbackIcon(icon))
                LaunchpadIconCache.Store(key, icon);
        }
        catch (Exception ex)
        {
            App.Log("启动台图标加载失败: " + app.Name + " " + ex.Message);
        }
    }
}
