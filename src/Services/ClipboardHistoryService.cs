/*
 * Keeps a newest-first, observable history of the system clipboard and stores it on disk. A
 * message-only window receives WM_CLIPBOARDUPDATE. Each update passes the clipboard sequence
 * number to the capture session and starts a short timer. When that timer fires, CaptureNow gives
 * the session the pause flag, a sequence-number reader and Read, then applies the outcome it
 * returns. Add moves images into a PNG cache and calls Trim, which applies the item cap and the
 * retention policy. Every change calls QueueSave, which restarts a one-second timer that rewrites
 * history.json. Copy puts an entry back on the clipboard and passes the resulting sequence number
 * to the session's Discard.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SydaFen.Services;

/// <summary>
/// The system clipboard's history: listens for clipboard updates, records text, images (read
/// through ClipboardDibReader, kept as PNG in an image cache) and file lists, trims them by the
/// retention policy (1d, session, 7d, 30d, forever) and copies an entry back without recording it
/// again. The list and the image cache live under %AppData%\FenriNor\clipboard.
/// </summary>
public sealed class ClipboardHistoryService : IDisposable
{
    /// <summary>
    /// Windows sends this message to every window registered through AddClipboardFormatListener
    /// whenever the clipboard contents change.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// Hard cap on the history: Trim removes every entry at index 300 or beyond, whatever the
    /// retention policy says.
    /// </summary>
    private const int MaxItems = 300;
    private const string Recording = "正在记录剪贴板。";

    [DllImport("user32.dll", SetLastError = true)] private static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Start of this run. The "session" policy expires anything captured before it, which covers
    /// every entry loaded from disk.
    /// </summary>
    private readonly DateTime _sessionStart = DateTime.Now;
    private readonly string _folder;
    private readonly string _cacheFolder;
    private readonly ClipboardCaptureSession _session;
    private readonly DispatcherTimer _captureTimer;
    private readonly DispatcherTimer _saveTimer;
    private readonly HwndSource _source;
    private string _policy;
    private bool _paused;
    private bool _disposed;
    /// <summary>
    /// Single-slot cache for the last image written or decoded, keyed by its cache file name.
    /// DeleteCache and Clear reset it, so a bitmap whose file was deleted is not returned again.
    /// </summary>
    private string? _previewKey;
    private BitmapSource? _previewImage;

    public ObservableCollection<ClipboardHistoryEntry> Items { get; } = new();

    public event Action? StatusChanged;

    public string Status { get; private set; } = Recording;

    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value) return;
            _paused = value;
            SetStatus(value ? "剪贴板记录已暂停。" : Recording);
        }
    }

    public ClipboardHistoryService(string? retentionPolicy)
    {
        // Only null or whitespace falls back to "7d". Any other unknown string is stored
        // unchanged, and IsExpired then treats it as 7d.
        _policy = string.IsNullOrWhiteSpace(retentionPolicy) ? "7d" : retentionPolicy;
        _folder = Path.Combine(App.DataFolder, "clipboard");
        _cacheFolder = Path.Combine(_folder, "images");
        Load();
        // Trim runs before the timers exist, so its count is kept here and the save is queued only
        // at the end of the constructor, once _saveTimer has been created.
        var expired = Trim();

        _session = new ClipboardCaptureSession(GetClipboardSequenceNumber());
        // The tick stops the timer before capturing, so each timer start leads to one capture.
        _captureTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _captureTimer.Tick += (_, _) => { _captureTimer.Stop(); CaptureNow(); };
        // Debounced saving: every QueueSave restarts this one-second countdown, so a burst of
        // changes produces a single write.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Save(); };

        // A message-only window (parent HWND_MESSAGE) receives WM_CLIPBOARDUPDATE.
        _source = new HwndSource(new HwndSourceParameters("FenriNor.ClipboardHistory") { ParentWindow = new nint(-3), Width = 0, Height = 0 });
        _source.AddHook(WndProc);
        // Status is assigned directly instead of through SetStatus, because no handler can be
        // attached to StatusChanged while the constructor is still running.
        if (!AddClipboardFormatListener(_source.Handle)) Status = "剪贴板监听不可用。";
        if (expired > 0) QueueSave();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // This is the only message the hook acts on. It leaves handled false and returns zero for
        // every message.
        if (msg == WM_CLIPBOARDUPDATE)
        {
            _session.Notify(GetClipboardSequenceNumber());
            // Puts the interval back to 80 ms in case a retry set it to 150 ms. The timer is only
            // started when idle; a running countdown is left as it is.
            _captureTimer.Interval = TimeSpan.FromMilliseconds(80);
            if (!_captureTimer.IsEnabled) _captureTimer.Start();
        }
        return nint.Zero;
    }

    private void CaptureNow()
    {
        // Ignores a tick that arrives after Dispose.
        if (_disposed) return;
        // The outcome's parts are applied in this order: pause the history, add the entry, show
        // the status, then schedule a retry.
        var outcome = _session.Capture(_paused, GetClipboardSequenceNumber, Read);
        if (outcome.Pause) Paused = true;
        if (outcome.Entry is { } entry) Add(entry);
        if (outcome.Status is { } status) SetStatus(status);
        if (outcome.Retry)
        {
            // The clipboard is busy or changed during the read: try again shortly.
            _captureTimer.Interval = TimeSpan.FromMilliseconds(150);
            _captureTimer.Start();
        }
    }

    /// <summary>
    /// Checks formats in priority order: a file list first, then text, then an image. A clipboard
    /// holding both text and an image is recorded as text. Bytes is estimated as two bytes per
    /// UTF-16 character, so "C:\a.txt\nC:\b.txt" (17 characters) gives 34.
    /// </summary>
    private ClipboardReadResult Read()
    {
        if (Clipboard.ContainsFileDropList())
        {
            var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
            // An empty drop list returns default instead of producing an entry with no files.
            if (files.Length == 0) return default;
            var text = string.Join("\n", files);
            return new(new ClipboardHistoryEntry(DateTime.Now, "文件", text, null, files, text.Length * 2L, null));
        }
        if (Clipboard.ContainsText())
        {
            var text = Clipboard.GetText();
            return string.IsNullOrEmpty(text)
                ? default
                : new(new ClipboardHistoryEntry(DateTime.Now, "文本", text, null, null, text.Length * 2L, null));
        }
        // Image data is read through ClipboardDibReader using the message window's handle.
        if (Clipboard.ContainsImage()) return ClipboardDibReader.Read(_source.Handle);
        return default;
    }

    private void Add(ClipboardHistoryEntry entry)
    {
        if (entry.Image is { } image)
        {
            // The image goes to the cache so the list holds no bitmaps; it stays in memory only
            // when it cannot be written.
            var key = $"{entry.CapturedAt:yyyyMMdd-HHmmss-fff}.png";
            try
            {
                Directory.CreateDirectory(_cacheFolder);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var stream = File.Create(Path.Combine(_cacheFolder, key))) encoder.Save(stream);
                // The stored entry keeps only the cache key. The bitmap just written becomes the
                // preview slot, so the first preview needs no disk read.
                entry = entry with { Image = null, CacheKey = key };
                _previewKey = key;
                _previewImage = image;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // If the cache write fails, the entry keeps its in-memory Image. Save stores
                // neither the bitmap nor a key for it, so the picture is lost after a restart.
                App.Log("clipboard: image not cached: " + ex.Message);
            }
        }
        // Inserting at index 0 keeps the list newest-first, the same order Load produces. Trim
        // then removes from the tail, so the 301st entry is the one dropped.
        Items.Insert(0, entry);
        Trim();
        QueueSave();
    }

    public void Remove(ClipboardHistoryEntry entry)
    {
        // Does nothing when the entry is not in the list, so its cache file is not deleted and no
        // save is queued.
        if (!Items.Remove(entry)) return;
        DeleteCache(entry);
        QueueSave();
    }

    public void Clear()
    {
        Items.Clear();
        _previewKey = null;
        _previewImage = null;
        // Deletes the whole image folder recursively rather than file by file. A failure is
        // logged, and the list is still cleared and saved empty.
        try { if (Directory.Exists(_cacheFolder)) Directory.Delete(_cacheFolder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log("clipboard: cache not cleared: " + ex.Message); }
        QueueSave();
        SetStatus("剪贴板历史已清空。");
    }

    /// <summary>Puts the entry back on the clipboard; the update this causes is not recorded again.</summary>
    public bool Copy(ClipboardHistoryEntry entry)
    {
        try
        {
            switch (entry.Kind)
            {
                case "图片":
                    // Uses the in-memory bitmap or the cache file. If neither is available, the
                    // copy fails with a status message and the clipboard is left unchanged.
                    var image = GetPreviewImage(entry);
                    if (image is null) { SetStatus("该历史图片没有本地缓存，无法复制。"); return false; }
                    Clipboard.SetImage(image);
                    break;
                case "文件":
                    var files = new StringCollection();
                    // Only paths that still exist as files or folders are put back. Of three paths
                    // with one deleted, two are copied; if none remain, the copy fails.
                    foreach (var file in entry.Files ?? Array.Empty<string>())
                        if (File.Exists(file) || Directory.Exists(file)) files.Add(file);
                    if (files.Count == 0) { SetStatus("这些文件已不存在，无法复制。"); return false; }
                    Clipboard.SetFileDropList(files);
                    break;
                default:
                    Clipboard.SetText(entry.Text);
                    break;
            }
            // Reached only after a successful Set call, so the sequence number passed is the one
            // the write produced.
            _session.Discard(GetClipboardSequenceNumber());
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or OutOfMemoryException)
        {
            SetStatus("剪贴板正被其他应用占用，复制失败，请稍后重试。");
            return false;
        }
    }

    /// <summary>The entry's image, from memory or from the image cache (the last one read is kept).</summary>
    public BitmapSource? GetPreviewImage(ClipboardHistoryEntry? entry)
    {
        if (entry is null) return null;
        if (entry.Image is not null) return entry.Image;
        if (entry.CacheKey is not { } key) return null;
        // A hit on the single-slot cache avoids decoding the PNG again.
        if (_previewKey == key) return _previewImage;
        var path = Path.Combine(_cacheFolder, key);
        if (!File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file and then releases it, so DeleteCache or Clear can delete
            // the file later. Freeze makes the bitmap usable from other threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            _previewKey = key;
            _previewImage = bitmap;
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A file that cannot be decoded returns null and is not kept in the preview slot.
            return null;
        }
    }

    public void SetRetentionPolicy(string policy)
    {
        _policy = string.IsNullOrWhiteSpace(policy) ? "7d" : policy;
        // The new policy is applied to the existing list at once, and the number of removed
        // entries is reported in the status.
        var removed = Trim();
        QueueSave();
        SetStatus(removed > 0 ? $"保留策略已更新，清理了 {removed} 条过期记录。" : "保留策略已更新。");
    }

    /// <summary>
    /// Whether an entry falls outside the policy: 1d, 7d and 30d keep that many days, session keeps
    /// what this run captured, forever keeps all; anything else counts as 7d.
    /// </summary>
    internal static bool IsExpired(DateTime capturedAt, string? policy, DateTime now, DateTime sessionStart) => policy switch
    {
        "forever" => false,
        "session" => capturedAt < sessionStart,
        "1d" => capturedAt < now.AddDays(-1),
        "30d" => capturedAt < now.AddDays(-30),
        _ => capturedAt < now.AddDays(-7),
    };

    /// <summary>
    /// Walks from the end so that RemoveAt never shifts an index not yet visited. With 305 entries,
    /// indices 300 to 304 are removed whatever their age, and older entries go by policy. Returns
    /// the number removed.
    /// </summary>
    private int Trim()
    {
        var now = DateTime.Now;
        var removed = 0;
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            var entry = Items[i];
            if (i < MaxItems && !IsExpired(entry.CapturedAt, _policy, now, _sessionStart)) continue;
            Items.RemoveAt(i);
            DeleteCache(entry);
            removed++;
        }
        return removed;
    }

    private void DeleteCache(ClipboardHistoryEntry entry)
    {
        // Clears the preview slot if it holds this key. A failed delete is ignored, and the file
        // stays in the cache folder.
        if (entry.CacheKey is not { } key) return;
        if (_previewKey == key) { _previewKey = null; _previewImage = null; }
        try { File.Delete(Path.Combine(_cacheFolder, key)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// The form written to history.json. It holds no bitmap: an image can only come back through
    /// its CacheKey.
    /// </summary>
    private sealed record StoredEntry(DateTime CapturedAt, string Kind, string Text, string[]? Files, long Bytes, string? CacheKey);

    private string ListPath => Path.Combine(_folder, "history.json");

    private void Load()
    {
        try
        {
            if (!File.Exists(ListPath)) return;
            var stored = JsonSerializer.Deserialize<List<StoredEntry>>(File.ReadAllText(ListPath)) ?? new();
            // Sorts newest first whatever order the file holds, and replaces a missing Text with
            // an empty string. A read or parse error is logged and leaves the history empty.
            foreach (var s in stored.OrderByDescending(s => s.CapturedAt))
                Items.Add(new ClipboardHistoryEntry(s.CapturedAt, s.Kind, s.Text ?? string.Empty, null, s.Files, s.Bytes, s.CacheKey));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            App.Log("clipboard: history not read: " + ex.Message);
        }
    }

    private void QueueSave()
    {
        // Stop followed by Start restarts the full one-second countdown.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // Under "session" nothing outlives this run, so nothing is written.
            var stored = _policy == "session" ? new() : Items.Select(e => new StoredEntry(e.CapturedAt, e.Kind, e.Text, e.Files?.ToArray(), e.Bytes, e.CacheKey)).ToList();
            // The whole list is written again on every save.
            File.WriteAllText(ListPath, JsonSerializer.Serialize(stored));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("clipboard: history not saved: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _captureTimer.Stop();
        RemoveClipboardFormatListener(_source.Handle);
        _source.Dispose();
        // A pending debounced save is written at once, so changes from the last second are not
        // lost. Capture stops before the listener is removed and the window disposed.
        if (_saveTimer.IsEnabled) { _saveTimer.Stop(); Save(); }
    }
}
