/*
 * Queries the Everything search program over WM_COPYDATA and turns its binary replies into
 * EverythingResultItem records. InitializeAsync starts an STA thread that owns a hidden
 * HwndSource, and that window receives replies through MessageHook. SearchAsync files a
 * TaskCompletionSource under a fresh query id, builds the request with BuildQueryPacket, sends it
 * and waits for the reply. MessageHook matches the reply's dwData to that id, parses the bytes
 * with ParseReplyPacket and completes the task. _pendingQueries is shared by caller threads, the
 * pump thread and cancellation callbacks, so every access locks it. TeardownOrSuspendAsync stops
 * the pump and cancels pending queries, and a later search initializes again because State is no
 * longer Ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.Services.Abstractions;
using SydaFen.Services.Win32;
using System.Windows.Interop;
using System.Windows.Threading;

namespace SydaFen.Services.Search;

/// <summary>中心聚合搜索的单条结果</summary>
public record EverythingResultItem(
    /// <summary>显示名（含扩展名）</summary>
    string FileName,
    /// <summary>磁盘绝对路径</summary>
    string FullPath,
    /// <summary>文件长度；IPC 回复不含长度时为 0</summary>
    long FileSize,
    /// <summary>是否为文件夹</summary>
    bool IsDirectory);

/// <summary>
/// 进程内「Everything IPC 客户端」——
/// 通过 <c>WM_COPYDATA</c> 向 Everything 窗口发送查询，
/// 在隐藏回复窗口上等待 Everything 的 <c>WM_COPYDATA</c> 回复，并把结果投影成
/// <see cref="EverythingResultItem"/>。
/// 生命周期：<see cref="InitializeAsync"/> → <see cref="TeardownOrSuspendAsync"/>，
/// 状态通过 <see cref="IUtilityService"/> 的 <c>State</c> 对外暴露。
/// </summary>
public sealed class EverythingIpcClient : IUtilityService, IDisposable
{
    /// <summary>
    /// Default limit for SearchAsync. BuildQueryPacket clamps negative values to 0.
    /// </summary>
    private const int DefaultMaxResults = 30;
    /// <summary>
    /// Timeout for SendMessageTimeout only; the wait for the reply is a separate 1500 ms delay in
    /// SearchAsync.
    /// </summary>
    private const uint DefaultQueryTimeoutMs = 1500;

    /// <summary>
    /// Checked in this order by FindEverythingHwnd, and the first class that has a window wins.
    /// </summary>
    private static readonly string[] PossibleEverythingClasses =
    {
        // Everything 的 IPC 窗口类名。
        "EVERYTHING_TASKBAR_NOTIFICATION",
        // Everything 1.5a 的 IPC 窗口类名。
        "EVERYTHING_TASKBAR_NOTIFICATION(1.5a)",
        // 旧窗口类名。
        "EVERYTHING",
    };

    /// <summary>按已知窗口类名查找 Everything 的 IPC 窗口；未找到时返回 0</summary>
    public static nint FindEverythingHwnd()
    {
        // FindWindow is called with a null title, so any window of the class matches.
        foreach (var cls in PossibleEverythingClasses)
        {
            nint h = NativeMethodsShell.FindWindow(cls, null);
            if (h != IntPtr.Zero)
                return h;
        }
        return IntPtr.Zero;
    }

    /// <summary>尝试从常见安装位置以后台模式启动 Everything；检测到其 IPC 窗口即返回 true</summary>
    public static bool TryStartEverything()
    {
        // Returns at once if a window already exists, so nothing is launched twice.
        if (FindEverythingHwnd() != nint.Zero)
            return true;

        // Tried in order; the first two depend on the machine's Program Files folders, the last
        // two are fixed drive paths.
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),    @"Everything\Everything.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Everything\Everything.exe"),
            @"D:\Everything\Everything.exe",
            @"C:\Everything\Everything.exe",
        };

        foreach (var exe in candidates)
        {
            try
            {
                if (File.Exists(exe))
                {
                    // UseShellExecute is set so the Hidden window style is honoured; "-startup" is
                    // passed unchanged to the program.
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        Arguments = "-startup",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    });

                    // Gives the new process 300 ms to create its window before the check. A slow
                    // start fails this candidate, and the loop goes on to the next path.
                    Thread.Sleep(300);
                    if (FindEverythingHwnd() != nint.Zero)
                        return true;
                }
            }
            catch
            {
            }
        }

        // Reached when no candidate exists, or none produced a window in time. Errors from
        // File.Exists or Process.Start are swallowed per candidate.
        return false;
    }

    // ---- IUtilityService -----------------------------------------------

    public string ServiceId => "everything_search";
    public string DisplayName => "Everything 极速文件检索";
    /// <summary>
    /// Set only under _stateLock: Loading, then Ready in InitializeAsync, and Suspended in
    /// TeardownOrSuspendAsync. The default value means the client was never initialized.
    /// </summary>
    public UtilityServiceState State { get; private set; }

    private readonly object _stateLock = new();

    // ---- IPC 状态 --------------------------------------------------------
    private Thread? _pumpThread;
    /// <summary>
    /// Captured on the pump thread so TeardownOrSuspendAsync can shut down its message loop from
    /// another thread.
    /// </summary>
    private Dispatcher? _pumpDispatcher;

    /// <summary>反向接收 Everything 回复的隐藏 WPF HwndSource（需 STA + 消息泵）</summary>
    private HwndSource? _replyHwndSource;

    /// <summary>
    /// Placed in each request packet as the reply target. IntPtr.Zero means no reply window, and
    /// SearchAsync then initializes.
    /// </summary>
    private nint _replyHwnd = IntPtr.Zero;
    /// <summary>
    /// Incremented atomically; its value, cast to uint, becomes the query id echoed back in the
    /// reply's dwData.
    /// </summary>
    private int _queryCounter;

    /// <summary>
    /// Queries awaiting a reply, keyed by query id. An entry is removed by whoever finishes it
    /// first: the reply hook, the cancellation callback, the timeout path or teardown.
    /// </summary>
    private readonly Dictionary<uint, TaskCompletionSource<List<EverythingResultItem>>> _pendingQueries = new();

    private DateTime _lastHealthCheck = DateTime.MinValue;
    /// <summary>
    /// Result of the last window lookup, reused for 5 seconds after _lastHealthCheck.
    /// </summary>
    private bool _cachedRunning;

    public EverythingIpcClient() { }

    /// <summary>
    /// 检查 Everything 是否在运行（结果缓存 5 秒）；未运行时尝试启动一次（startIfNotRunning 为 false 时不启动）。
    /// </summary>
    public bool IsEverythingRunning(bool forceRefresh = false, bool startIfNotRunning = true)
    {
        lock (_stateLock)
        {
            var now = DateTime.UtcNow;
            // Example: checks at t=0 s and t=3 s return the cached value; at t=6 s the lookup runs
            // again. forceRefresh skips the cache.
            if (!forceRefresh && now - _lastHealthCheck < TimeSpan.FromSeconds(5))
                return _cachedRunning;

            // Stamped before the lookup, so even a failed start attempt is cached for 5 seconds.
            _lastHealthCheck = now;
            nint hwnd = FindEverythingHwnd();
            if (hwnd == IntPtr.Zero && startIfNotRunning)
            {
                // Runs while _stateLock is held, so other callers of IsEverythingRunning or
                // InitializeAsync wait through the 300 ms sleeps per candidate.
                TryStartEverything();
                hwnd = FindEverythingHwnd();
            }
            _cachedRunning = hwnd != IntPtr.Zero;
            return _cachedRunning;
        }
    }

    /// <summary>
    /// 初始化 IPC 回复窗口与消息泵。
    /// 在独立 STA 消息泵线程中创建隐藏 <see cref="HwndSource"/>，注册 <c>WM_COPYDATA</c> 接收回调。
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        lock (_stateLock)
        {
            // Already running, so the pump thread is not started again.
            if (State == UtilityServiceState.Ready && _replyHwnd != IntPtr.Zero)
                return Task.CompletedTask;
            State = UtilityServiceState.Loading;
        }

        var tcs = new TaskCompletionSource<bool>();
        var pumpThread = new Thread(() =>
        {
            try
            {
                // A zero-size window with no style bits, used only to receive WM_COPYDATA through
                // MessageHook.
                var parameters = new HwndSourceParameters("MomiDesk_EverythingReply")
                {
                    HwndSourceHook = MessageHook,
                    Width = 0,
                    Height = 0,
                    WindowStyle = 0,
                };
                _replyHwndSource = new HwndSource(parameters);
                _replyHwnd = _replyHwndSource.Handle;
                _pumpDispatcher = Dispatcher.CurrentDispatcher;
                // Releases the waiting caller only after the handle and dispatcher are stored, so
                // _replyHwnd is valid when InitializeAsync returns.
                tcs.TrySetResult(true);
                // Blocks this thread in the message loop until TeardownOrSuspendAsync calls
                // BeginInvokeShutdown. The HwndSource is disposed on this same thread afterwards.
                Dispatcher.Run();

                try { _replyHwndSource?.Dispose(); } catch { /* 泵线程收尾吞异常 */ }
                _replyHwndSource = null;
            }
            catch (Exception ex)
            {
                // Passes the error to the waiting caller, so GetResult below rethrows it and State
                // stays Loading.
                tcs.TrySetException(ex);
            }
        })
        {
            // Background thread, so a pump that is never shut down does not keep the process
            // alive.
            IsBackground = true,
            Name = "MomiDesk_EverythingIpcPump",
        };
        // HwndSource needs an STA thread.
        pumpThread.SetApartmentState(ApartmentState.STA);
        pumpThread.Start();

        // Blocks the calling thread synchronously until the window exists or creation failed. The
        // returned Task is always already completed.
        tcs.Task.GetAwaiter().GetResult();
        lock (_stateLock)
        {
            _pumpThread = pumpThread;
            State = UtilityServiceState.Ready;
        }
        App.Log($"Everything IPC 客户端已就绪（消息回复窗口 HWND: 0x{_replyHwnd:X}）");
        return Task.CompletedTask;
    }

    /// <summary>向 Everything 发送查询并等待回复；未运行、超时、取消或出错时返回空列表。</summary>
    public async Task<List<EverythingResultItem>> SearchAsync(string query, int maxResults = DefaultMaxResults, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return new List<EverythingResultItem>();

        // Uses the 5-second cache and may try to launch the program, because startIfNotRunning
        // keeps its default of true.
        if (!IsEverythingRunning(false))
            return new List<EverythingResultItem>();

        // 如果 IPC 泵线程尚未就绪，先初始化回复窗口
        if (_replyHwnd == IntPtr.Zero || State != UtilityServiceState.Ready)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        // Looked up again because the cached answer can be up to 5 seconds old; a missing window
        // clears the cache so the next check reports not running.
        nint hwnd = FindEverythingHwnd();
        if (hwnd == IntPtr.Zero)
        {
            lock (_stateLock) { _cachedRunning = false; }
            return new List<EverythingResultItem>();
        }

        uint queryId = (uint)Interlocked.Increment(ref _queryCounter);
        // Skips 0 when the counter wraps. Example: the counter at -1 increments to 0, which casts
        // to query id 0, so it is incremented again to 1.
        if (queryId == 0) queryId = (uint)Interlocked.Increment(ref _queryCounter);

        // Continuations run asynchronously, so code after the await does not run inline on the
        // pump thread when MessageHook completes the task.
        var queryTcs = new TaskCompletionSource<List<EverythingResultItem>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Registered before sending, so a reply that arrives while SendMessageTimeout is still
        // blocked finds its entry.
        lock (_pendingQueries) _pendingQueries[queryId] = queryTcs;

        byte[] packet = BuildQueryPacket(_replyHwnd, queryId, query, maxResults);
        // Pinned so lpData stays a valid address while the message is being sent. It is freed in
        // finally.
        var gcHandle = GCHandle.Alloc(packet, GCHandleType.Pinned);
        try
        {
            var cds = new NativeMethodsShell.COPYDATASTRUCT
            {
                dwData = 2, // 查询请求（UTF-16）
                cbData = packet.Length,
                lpData = gcHandle.AddrOfPinnedObject(),
            };

            nint sendResult = NativeMethodsShell.SendMessageTimeout(
                hwnd,
                NativeMethodsShell.WM_COPYDATA,
                _replyHwnd,
                ref cds,
                0x0002u, // SMTO_ABORTIFHUNG
                DefaultQueryTimeoutMs,
                out _);

            // Zero means the send failed or timed out, and no reply will be matched, so the entry
            // is dropped.
            if (sendResult == IntPtr.Zero)
            {
                lock (_pendingQueries) _pendingQueries.Remove(queryId);
                return new List<EverythingResultItem>();
            }

            // Cancelling the token removes the entry and cancels its task. Awaiting that task then
            // throws OperationCanceledException, which the catch below turns into an empty list.
            using var reg = ct.Register(() =>
            {
                lock (_pendingQueries)
                {
                    if (_pendingQueries.Remove(queryId, out var tcs))
                        tcs.TrySetCanceled(ct);
                }
            });

            // Waits up to 1500 ms for the reply. A cancelled token also ends the delay early;
            // WhenAny does not throw for that.
            var completion = await Task.WhenAny(queryTcs.Task, Task.Delay(1500, ct)).ConfigureAwait(false);
            if (completion == queryTcs.Task)
            {
                return await queryTcs.Task.ConfigureAwait(false);
            }

            // Timeout: the entry is removed so a late reply finds nothing and is ignored by
            // MessageHook.
            lock (_pendingQueries) _pendingQueries.Remove(queryId);
            return new List<EverythingResultItem>();
        }
        catch (OperationCanceledException)
        {
            return new List<EverythingResultItem>();
        }
        catch (Exception ex)
        {
            App.Log($"Everything IPC 查询异常: {ex.Message}");
            return new List<EverythingResultItem>();
        }
        finally
        {
            if (gcHandle.IsAllocated) gcHandle.Free();
        }
    }

    /// <summary>
    /// Request layout, all little-endian: the reply window handle, the id to echo back, two zero
    /// words, the result limit, then the UTF-16 text and a two-byte terminator. Example: "ab" gives
    /// 20 + 4 + 2 = 26 bytes.
    /// </summary>
    public static byte[] BuildQueryPacket(nint replyHwnd, uint replyCopyDataMessage, string searchString, int maxResults)
    {
        if (searchString == null) searchString = string.Empty;

        byte[] textUtf16 = Encoding.Unicode.GetBytes(searchString);

        // 请求头 20 字节，后接 UTF-16 查询文本，结尾必须包含 UTF-16 null 终止符
        byte[] buffer = new byte[20 + textUtf16.Length + 2];
        using var ms = new MemoryStream(buffer);
        using var bw = new BinaryWriter(ms);

        // Only the low 32 bits of the handle fit into the 4-byte field.
        bw.Write((uint)(replyHwnd.ToInt64() & 0xFFFFFFFF));
        // SearchAsync passes its query id here; MessageHook expects it back as the reply's dwData.
        bw.Write(replyCopyDataMessage);
        bw.Write((uint)0);
        bw.Write((uint)0);
        // Negative limits become 0.
        bw.Write((uint)Math.Max(0, maxResults));
        bw.Write(textUtf16);
        bw.Write((short)0); // null terminator

        return buffer;
    }

    /// <summary>
    /// Reads a 28-byte header of seven 32-bit words, then 12-byte item records from offset 28. Each
    /// record holds flags, a name offset and a path offset, and the two offsets are byte positions
    /// into the same buffer.
    /// </summary>
    public static List<EverythingResultItem> ParseReplyPacket(byte[] data)
    {
        var results = new List<EverythingResultItem>();
        // Shorter than the header: no results.
        if (data == null || data.Length < 28) return results;

        using var ms = new MemoryStream(data);
        using var br = new BinaryReader(ms);

        br.ReadUInt32();
        br.ReadUInt32();
        br.ReadUInt32();
        br.ReadUInt32();
        br.ReadUInt32();

        uint numFolders = br.ReadUInt32();
        br.ReadUInt32();

        // Only the sixth header word is used as the record count; the other header words are read
        // and discarded.
        int itemsCount = (int)numFolders;
        int headerSize = 28;

        for (int i = 0; i < itemsCount; i++)
        {
            // Example: record 2 (i = 2) starts at 28 + 2 × 12 = 52. Parsing stops at the first
            // record that would run past the buffer.
            int itemOffset = headerSize + i * 12;
            if (itemOffset + 12 > data.Length) break;

            // 跳转到 item 结构体偏移
            ms.Position = itemOffset;
            uint flags = br.ReadUInt32();
            uint filenameOffset = br.ReadUInt32();
            uint pathOffset = br.ReadUInt32();

            // Offsets outside the buffer come back as empty strings instead of throwing.
            string fileName = ReadNullTerminatedUnicodeString(data, (int)filenameOffset);
            string path = ReadNullTerminatedUnicodeString(data, (int)pathOffset);

            // Records whose name and path are both empty are dropped.
            if (!string.IsNullOrEmpty(fileName) || !string.IsNullOrEmpty(path))
            {
                // With no path, the name alone becomes FullPath.
                string fullPath = string.IsNullOrEmpty(path) ? fileName : System.IO.Path.Combine(path, fileName);
                // Either of the two lowest flag bits marks the item as a folder.
                bool isDir = (flags & 0x00000001) != 0 || (flags & 0x00000002) != 0;

                results.Add(new EverythingResultItem(
                    FileName: fileName,
                    FullPath: fullPath,
                    FileSize: 0,
                    IsDirectory: isDir
                ));
            }
        }

        return results;
    }

    /// <summary>
    /// Scans forward two bytes at a time from byteOffset until a zero UTF-16 unit or the end of the
    /// buffer, and decodes what lies between. Without a terminator it decodes up to the last whole
    /// two-byte unit.
    /// </summary>
    private static string ReadNullTerminatedUnicodeString(byte[] buffer, int byteOffset)
    {
        if (byteOffset < 0 || byteOffset >= buffer.Length) return string.Empty;

        int endOffset = byteOffset;
        while (endOffset + 1 < buffer.Length)
        {
            if (buffer[endOffset] == 0 && buffer[endOffset + 1] == 0)
                break;
            endOffset += 2;
        }

        int byteLength = endOffset - byteOffset;
        if (byteLength > 0)
        {
            return Encoding.Unicode.GetString(buffer, byteOffset, byteLength);
        }
        return string.Empty;
    }

    /// <summary>
    /// Runs on the pump thread for every message the hidden window receives; only WM_COPYDATA is
    /// handled.
    /// </summary>
    private nint MessageHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethodsShell.WM_COPYDATA && lParam != IntPtr.Zero)
        {
            try
            {
                // The data pointed to by lParam is valid only while this message is being handled,
                // so the payload is copied into a managed array before parsing.
                var replyData = Marshal.PtrToStructure<NativeMethodsShell.COPYDATASTRUCT>(lParam);
                uint queryId = (uint)replyData.dwData.ToInt64();

                TaskCompletionSource<List<EverythingResultItem>>? tcs = null;
                lock (_pendingQueries)
                {
                    // The entry is removed even if the payload below is empty. In that case the
                    // task is never completed, and SearchAsync ends on its timeout.
                    _pendingQueries.Remove(queryId, out tcs);
                }

                if (tcs != null && replyData.lpData != IntPtr.Zero && replyData.cbData > 0)
                {
                    byte[] buffer = new byte[replyData.cbData];
                    Marshal.Copy(replyData.lpData, buffer, 0, replyData.cbData);

                    var results = ParseReplyPacket(buffer);
                    tcs.TrySetResult(results);

                    handled = true;
                    // Only a matched, non-empty reply is marked handled. Every other case falls
                    // through and returns zero.
                    return 1; // 返回 TRUE 表示已处理
                }
            }
            catch (Exception ex)
            {
                App.Log($"Everything IPC 回复处理异常: {ex.Message}");
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// 关闭消息泵线程与回复窗口，并取消所有尚未完成的查询。
    /// </summary>
    public Task TeardownOrSuspendAsync()
    {
        Dispatcher? dispatcher;
        Thread? pumpThread;
        lock (_stateLock)
        {
            // Nothing to stop if teardown already ran or the client was never initialized.
            if (State == UtilityServiceState.Suspended || State == default)
                return Task.CompletedTask;
            State = UtilityServiceState.Suspended;
        }

        dispatcher = _pumpDispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted)
        {
            // Queued on the pump thread, so Dispatcher.Run there returns and the thread disposes
            // its HwndSource.
            dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        pumpThread = _pumpThread;
        // Not joined when called from the pump thread itself, because it would wait on itself.
        if (pumpThread != null && pumpThread.IsAlive &&
            Environment.CurrentManagedThreadId != pumpThread.ManagedThreadId)
        {
            if (!pumpThread.Join(TimeSpan.FromSeconds(2)))
            {
                // 泵线程未能 2 秒内退出：不再阻塞调用方，记录日志后继续收尾。
                App.Log("Everything IPC 泵线程 2 秒内未退出（继续后台收尾，不再阻塞调用方）");
            }
        }

        lock (_stateLock)
        {
            _pumpDispatcher = null;
            _pumpThread = null;
            // Cleared so the next SearchAsync calls InitializeAsync and creates a new window.
            _replyHwnd = IntPtr.Zero;
        }

        lock (_pendingQueries)
        {
            // Wakes every waiting SearchAsync, which then returns an empty list.
            foreach (var kv in _pendingQueries)
                kv.Value.TrySetCanceled();
            _pendingQueries.Clear();
        }

        return Task.CompletedTask;
    }

    /// <summary>本客户端不处理空闲通知。</summary>
    public void OnIdle(TimeSpan idleFor) { }

    /// <summary>释放资源（程序退出时调用）</summary>
    public void Dispose()
    {
        // Blocks synchronously; TeardownOrSuspendAsync always returns a completed task.
        TeardownOrSuspendAsync().GetAwaiter().GetResult();
    }
}
