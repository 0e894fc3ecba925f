/*
 * Runs wallpaper playback on several displays by keeping one worker per display key, sending each
 * request to all of them and merging their per-screen replies into one status. Every command goes
 * through ExecuteAsync under a one-slot semaphore, so the worker dictionary, Status and
 * Preferences change only while that gate is held. Preferences are read from a JSON file on first
 * use and rewritten after a successful Load or Mute and on every Stop. When the set of live
 * displays changes, or a Load succeeds, PresentationVersion rises and PresentationChanged fires
 * once the gate is free.
 */
using System.IO;
using System.Text.Json;
using SydaFen.WallpaperRuntime;
namespace SydaFen.Services.Wallpaper;
// One service owns every display worker and the persisted playback state. Commands are
// serialized; every file, process, and native failure is converted into bounded status data.
internal sealed class WallpaperService : IDisposable
{
    private readonly Func<IWallpaperWorker> _factory;
    private readonly string _file;
    /// <summary>
    /// Capacity of one makes this a mutex around all worker and state changes, including the
    /// shutdown close.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The empty key stands for a worker with no specific display, which is used only by a Diagnose
    /// that finds no workers.
    /// </summary>
    private readonly Dictionary<string,IWallpaperWorker> _workers = new(StringComparer.OrdinalIgnoreCase);
    internal WallpaperPreferences Preferences { get; private set; } = new(null,null,true,null,true);
    internal WallpaperReply Status { get; private set; } = new(WallpaperState.Stopped,"","","",0,"",null,null,0);
    private bool _loaded;
    private int _sampling;
    internal bool IsBusy { get; private set; }
    internal long PresentationVersion { get; private set; }
    internal event System.Action? PresentationChanged;
    // Exact live authority that must be released before the desktop is prepared.
    internal bool IsActiveOnDisplay(string display)
        => Status.Screens?.Any(s => string.Equals(s.Display, display, StringComparison.OrdinalIgnoreCase)
            && s.Result.State is WallpaperState.Playing or WallpaperState.Paused) == true;
    /// <summary>
    /// Builds a canonical key so that order and casing in Screens do not matter: Playing on "b" and
    /// Paused on "A" both give "A|B". ExecuteAsync compares this key before and after a command.
    /// </summary>
    private string ActiveDisplays() => string.Join("|", (Status.Screens ?? Array.Empty<WallpaperScreenReply>())
        .Where(s => s.Result.State is WallpaperState.Playing or WallpaperState.Paused)
        .Select(s => s.Display.ToUpperInvariant()).OrderBy(s => s, StringComparer.Ordinal));
internal WallpaperService() : this(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"FenriNor","wallpaper.json")) { }

    internal WallpaperService(string settingsFile, Func<IWallpaperWorker>? factory = null)
    {
        _file = settingsFile; _factory = factory ?? (() => new WallpaperWorkerClient());
    }

    // Startup restores only a still-existing validated file. A missing helper, file, or native
    // error remains visible without blocking the dock or any unrelated desktop feature.
    internal async Task RestoreAsync(CancellationToken token = default)
    {
        if (!_loaded) { LoadPreferences(); _loaded = true; }
        var p = Preferences;
        // Restore runs only when the saved flag is set and the saved path still passes the video
        // check and exists on disk.
        if (!p.RestoreOnStartup || !WallpaperProtocol.IsLocalVideo(p.Path) || !File.Exists(p.Path)) return;
        await ExecuteAsync(new(
            "Load",p.Path,p.Display,p.Muted,p.Displays),token).ConfigureAwait(false);
    }

    internal async Task<WallpaperReply> ExecuteAsync(WallpaperRequest request,
        CancellationToken token = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token,_lifetime.Token);
        // Tries the gate without waiting first, so a Status poll during a long command returns the
        // cached Status at once. Every other operation waits its turn.
        if (!await _gate.WaitAsync(0,linked.Token).ConfigureAwait(false))
        {
            if (Volatile.Read(ref _sampling) == 0 && request.Operation=="Status")
                return Status;
            await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        IsBusy = true;
        var previousDisplays = ActiveDisplays();
        try { return await Task.Run(async () =>
        {
            linked.Token.ThrowIfCancellationRequested();
            if (!_loaded) { _loaded = true; LoadPreferences(); }
            if (request.Operation=="Load")
            {
                if (!WallpaperProtocol.IsLocalVideo(request.Path) || !File.Exists(request.Path))
                {
                    return Status with {Error="InvalidFile"};
                }
                // An explicit Displays list wins. Otherwise the single Display is used, and null
                // becomes the empty key.
                var targets = request.Displays ?? new[]{request.Display??""};
                // Requires 1 to 8 entries, none null, "*" or longer than 128 characters, and no
                // duplicates ignoring case, so ["A","a"] is rejected. A rejected Load leaves the
                // running workers untouched.
                if (targets.Length < 1 || targets.Length > 8
                    || targets.Any(d => d is null || d.Length > 128 || d=="*")
                    || targets.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=targets.Length)
                    return Status with {Error="InvalidDisplays"};
                // The old workers are closed before new ones are created, so only the requested
                // displays remain.
                await CloseWorkersAsync().ConfigureAwait(false);
                foreach (var display in targets) _workers.Add(display,_factory());
            }
            if (request.Operation=="Stop")
            {
                // Clearing the restore flag before the stop is sent means a later startup will not
                // replay the video, even if the stop itself fails.
                Preferences = Preferences with {RestoreOnStartup=false};
                SavePreferences();
            }
            // The temporary worker is closed again below when the combined state comes back
            // Stopped or Failed.
            if (_workers.Count == 0 && request.Operation=="Diagnose")
                _workers.Add("",_factory());
            if (_workers.Count == 0) return Status = new(WallpaperState.Stopped,"","","",0,"");
            var replies = await Task.WhenAll(_workers.Select(async pair =>
            {
                try
                {
                    // A dead worker is started again only by Load or Diagnose. Other operations
                    // report WorkerExited without calling it.
                    if (!pair.Value.IsAlive && request.Operation is not ("Load" or "Diagnose"))
                        return new WallpaperScreenReply(pair.Key,
                            new(WallpaperState.Failed,"WorkerExited","","",0,""));
                    // Each worker receives its own key as Display (null for the empty key) and no
                    // Displays list.
                    var value = await pair.Value.SendAsync(
                        request with {Display=pair.Key.Length==0?null:pair.Key,Displays=null},
                        linked.Token).ConfigureAwait(false);
                    // A Load counts only if it reaches Playing or Paused. Any other state becomes
                    // Failed, keeping the worker's error or else "NoProgress".
                    if (request.Operation=="Load" && value.State
                        is not (WallpaperState.Playing or WallpaperState.Paused))
                        value = value with {
                            State=WallpaperState.Failed,Error=value.Error.Length>0?value.Error:"NoProgress"
                        };
                    return new WallpaperScreenReply(pair.Key,value);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    App.Log("(wallpaper) screen worker failed: "+e.GetType().Name);
                    return new WallpaperScreenReply(pair.Key,
                        new(WallpaperState.Failed,"WorkerFailed","","",0,""));
                }
            })).ConfigureAwait(false);
            Status = Combine(replies);
            if (request.Operation=="Load" && Status.State is WallpaperState.Playing or WallpaperState.Paused)
            {
                // A successful Load replaces the saved preferences completely and turns startup
                // restore back on.
                Preferences = new WallpaperPreferences(
                    request.Path,request.Display,request.Muted,request.Displays,true);
                SavePreferences();
            }
            if (request.Operation=="Mute" && Status.Error.Length==0
                && Status.State is WallpaperState.Playing or WallpaperState.Paused)
            {
                Preferences = Preferences with {Muted=request.Muted};
                SavePreferences();
            }
            // Any stop or failure tears down every worker. With several screens and one failure,
            // the healthy screens are shown as Stopped with GroupStopped, so the caller can tell
            // which screen caused it.
            if (Status.State is WallpaperState.Stopped or WallpaperState.Failed)
            {
                await CloseWorkersAsync().ConfigureAwait(false);
                if (replies.Length > 1 && Status.State == WallpaperState.Failed)
                    Status = Status with {Screens=replies.Select(
                        s=>s.Result.State == WallpaperState.Failed?s:
                        s with {Result=new(WallpaperState.Stopped,"","GroupStopped","",0,"")}).ToArray()};
            }
            return Status;
        }, linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            await CloseWorkersAsync().ConfigureAwait(false);
            // "Cancelled" only when the caller's own token fired. Cancellation from the lifetime
            // source is reported as "Timeout".
            Status = new(WallpaperState.Failed,token.IsCancellationRequested?"Cancelled":"Timeout",
                "","",0,"");
            return Status;
        }
        catch (Exception e)
        {   // an unexpected service defect must not escape the command boundary
            App.Log("(wallpaper) child operation failed: "+e.GetType().Name);
            await CloseWorkersAsync().ConfigureAwait(false);
            return Status = new(WallpaperState.Failed,"WorkerFailed","","",0,"");
        }
        finally
        {
            // A successful Load counts as a switch even on the same displays, because the shown
            // video changed. The version is raised before the gate is released. The event is
            // raised after it, so a handler that issues another command does not wait on this one.
            var switched = previousDisplays != ActiveDisplays()
                || request.Operation=="Load" && Status.State is WallpaperState.Playing or WallpaperState.Paused;
            if (switched) PresentationVersion++;
            IsBusy = false; _gate.Release();
            if (switched) PresentationChanged?.Invoke();
        }
    }

    private static WallpaperReply Combine(WallpaperScreenReply[] screens)
    {
        // Priority order: the first screen that failed or carries an error, then the first Playing
        // screen, then the first screen. For example, [Paused, Playing] selects Playing. The array
        // is never empty here, because it is only called when workers exist.
        var selected=screens.FirstOrDefault(s=>s.Result.State==WallpaperState.Failed
            || s.Result.Error.Length>0)?.Result??
            screens.FirstOrDefault(s=>s.Result.State==WallpaperState.Playing)?.Result??
            screens[0].Result;
        // A single screen keeps its own diagnostic. Several screens get a JSON array of each
        // display's stage, native error and diagnostic.
        var diagnostic=screens.Length==1?selected.Diagnostic:JsonSerializer.Serialize(screens.Select(
            s=>new{s.Display,s.Result.Stage,s.Result.NativeError,s.Result.Diagnostic}));
        return selected with {Diagnostic=diagnostic,Screens=screens};
    }

    private async Task CloseWorkersAsync()
    {
        // The dictionary is cleared before disposal, so it is empty even when a worker fails to
        // close. Each failure is only logged.
        var old=_workers.Values.ToArray(); _workers.Clear();
        await Task.WhenAll(old.Select(async worker=>
        {
            try { await worker.DisposeAsync().ConfigureAwait(false); }
            catch (Exception e) { App.Log("(wallpaper) close: "+e.GetType().Name); }
        })).ConfigureAwait(false);
    }

    private void LoadPreferences()
    {
        // Files larger than 64 KiB are ignored, and a JSON null gives the defaults. Read or parse
        // errors keep the current Preferences.
        try { if (File.Exists(_file) && new FileInfo(_file).Length<=65536)
            Preferences = JsonSerializer.Deserialize<WallpaperPreferences>(File.ReadAllText(_file))
                ?? new(null,null,true,null,true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private void SavePreferences()
    {
        // Writing to a temporary file and then moving it over the target means a reader never sees
        // half a file. The finally block removes any leftover temporary file.
        var temp=_file+".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(temp,JsonSerializer.Serialize(Preferences));
            File.Move(temp,_file,true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { App.Log("(wallpaper) preferences not saved: "+e.GetType().Name); }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Cancelling the lifetime aborts a running command. The workers are closed in the background
    /// once the gate is free, so Dispose does not block.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _ = CloseAfterExitAsync(); }
    private async Task CloseAfterExitAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await CloseWorkersAsync().ConfigureAwait(false); }
        catch (Exception e) { App.Log("(wallpaper) shutdown: "+e.GetType().Name); }
        finally { _gate.Release(); }
    }
}
