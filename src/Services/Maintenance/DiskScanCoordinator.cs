/*
 * Runs directory listing in a child copy of the current executable and talks to it over a per-user
 * named pipe, one JSON object per line. On the parent side, DiskDirectoryWorker starts the child
 * lazily and sends a request for one directory or a batch of up to 64. It then streams back
 * entries in chunks of at most 128 until a reply marked Done. A timeout, a cancellation, an I/O
 * error or bad JSON kills the child and clears batch state, so the next call starts a fresh child;
 * five non-cancellation failures disable the worker. Serve is the child side: it checks its
 * parent's identity, then answers requests limited to the root, and Smoke runs the round trip end
 * to end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;

namespace SydaFen.Services.Maintenance;

/// <summary>
/// Keeps only the latest report; the volatile read and write let another thread poll Latest while
/// the scan overwrites it, and earlier reports are replaced rather than queued.
/// </summary>
internal sealed class DiskProgressMailbox : IProgress<DiskScanProgress>
{
    private DiskScanProgress? _latest;
    public DiskScanProgress? Latest => Volatile.Read(ref _latest);
    public void Report(DiskScanProgress value) => Volatile.Write(ref _latest, value);
}

internal sealed class DiskDirectoryWorker : IBatchedDiskDirectorySource, IDiskDirectorySource, IDisposable
{
    /// <summary>
    /// Default wait, in milliseconds, for one pipe write or one reply line before the child counts
    /// as stuck.
    /// </summary>
    internal const int IdleTimeoutMs = 10000;
    private readonly string _root;
    private readonly bool _diagnostic;
    private readonly int _timeout;
    private Process? _process;
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Request to the child: Paths, when set, is a batch whose first item is also Path; DelayMs
    /// only takes effect in the child's smoke mode.
    /// </summary>
    private sealed record Request(string Path, int DelayMs = 0, string[]? Paths = null);
    /// <summary>
    /// Reply from the child: Entries is one chunk of one directory, Done marks that directory's
    /// last chunk, and Error is rethrown by the parent as IOException after the chunk is yielded.
    /// </summary>
    private sealed record Reply(DiskEntry[] Entries, bool Done, string? Error = null);
    /// <summary>
    /// Counts timeouts, I/O and JSON failures but not cancellations; it is never cleared, so five
    /// such failures over the worker's life set _unavailable.
    /// </summary>
    private int _communicationFailures;
    private bool _unavailable;
    /// <summary>
    /// Batched paths whose replies have not finished, in send order; reads must come in exactly
    /// this order.
    /// </summary>
    private readonly Queue<string> _prepared = new();

    internal DiskDirectoryWorker(string root, bool diagnostic = false, int timeout = IdleTimeoutMs)
    { _root = Path.GetFullPath(root); _diagnostic = diagnostic; _timeout = timeout; }

    /// <summary>
    /// Sends up to 64 directories in one request so the child streams their listings back to back;
    /// for PrepareBatch([a, b, c]) the caller must then call Read(a), Read(b), Read(c). A new batch
    /// is refused while an earlier path is still queued.
    /// </summary>
    public void PrepareBatch(IReadOnlyList<string> paths, CancellationToken ct)
    {
        if (_unavailable) throw new DiskWorkerUnavailableException("扫描辅助进程无法继续，已停止并保留部分结果。");
        if (paths.Count == 0) return;
        if (paths.Count > 64 || _prepared.Count != 0)
            throw new InvalidOperationException("扫描批次状态无效。");
        EnsureStarted(ct);
        // The first path fills Path so the request has one; the child reads Paths when present.
        Send(new Request(paths[0], 0, paths.ToArray()), ct);
        foreach (var path in paths) _prepared.Enqueue(path);
    }

    private void Send(Request request, CancellationToken ct)
    {
        try { _writer!.WriteLineAsync(JsonSerializer.Serialize(request)).WaitAsync(TimeSpan.FromMilliseconds(_timeout), ct).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException || ex is IOException)
        {
            Reset();
            // OnTimeout always throws, so for a timeout the caller gets
            // DiskDirectoryTimeoutException, not the original exception.
            if (ex is TimeoutException) OnTimeout(request.Path);
            if (ex is not OperationCanceledException && ++_communicationFailures >= 5) _unavailable = true;
            throw;
        }
    }

    public IEnumerable<DiskEntry> Read(string path, CancellationToken ct)
        => ReadCore(path, ct, 0);

    /// <summary>
    /// This is an iterator, so nothing, including starting the child, happens until enumeration
    /// begins. With a pending batch no request is sent, because the child is already answering and
    /// the path must equal the queue's head.
    /// </summary>
    private IEnumerable<DiskEntry> ReadCore(string path, CancellationToken ct, int delay)
    {
        if (_unavailable) throw new DiskWorkerUnavailableException("扫描辅助进程无法继续，已停止并保留部分结果。");
        EnsureStarted(ct);
        if (_prepared.Count == 0) Send(new Request(path, delay), ct);
        else if (!string.Equals(_prepared.Peek(), path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("扫描目录批次顺序不一致。");
        Reply reply;
        // Loops over chunks until Done; each line wait is bounded by _timeout, so a directory that
        // goes quiet that long is abandoned even after earlier chunks arrived.
        do
        {
            try
            {
                var line = _reader!.ReadLineAsync(ct).AsTask().WaitAsync(TimeSpan.FromMilliseconds(_timeout), ct).GetAwaiter().GetResult();
                // A null line means the child closed the pipe; the 8 MiB cap bounds one reply.
                if (line is null || line.Length > 8 * 1024 * 1024) throw new IOException("扫描辅助进程通信中断。");
                reply = JsonSerializer.Deserialize<Reply>(line) ?? throw new IOException("扫描辅助进程响应无效。");
                if (reply.Entries.Length > 128) throw new IOException("扫描批次超过上限。");
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException || ex is IOException || ex is JsonException)
            {
                Reset();
                if (ex is TimeoutException) OnTimeout(path);
                if (ex is not OperationCanceledException && ++_communicationFailures >= 5) _unavailable = true;
                throw;
            }
            foreach (var entry in reply.Entries)
            {
                // Cancelling mid-stream kills the child, because replies left unread in the pipe
                // would be taken as the answer to the next request.
                if (ct.IsCancellationRequested) { Reset(); ct.ThrowIfCancellationRequested(); }
                // Each entry must sit directly in the requested directory; trailing separators are
                // trimmed, so "C:\a\" and "C:\a" compare equal.
                if (!string.Equals(Path.GetDirectoryName(entry.Path)?.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("扫描辅助进程返回了范围外路径。");
                yield return entry;
            }
            // Dequeues only on Done, so a partly read batch path stays at the head.
            if (reply.Done && _prepared.Count > 0) _prepared.Dequeue();
            // Throwing after the loop lets the final chunk's entries reach the caller before the
            // error.
            if (reply.Error is not null) throw new IOException(reply.Error);
        } while (!reply.Done);
    }
    /// <summary>
    /// The seconds use one decimal: a _timeout of 600 shows "0.6" and 10000 shows "10".
    /// </summary>
    private void OnTimeout(string path)
        => throw new DiskDirectoryTimeoutException($"此目录连续 {_timeout / 1000d:0.#} 秒未返回数据，已隔离并跳过；其余目录继续扫描。");

    private void EnsureStarted(CancellationToken ct)
    {
        if (_process is not null) return;
        ct.ThrowIfCancellationRequested();
        // A fresh 32-hex-digit name for each child, which Serve checks.
        var pipeName = "MomiDeskDisk-" + Guid.NewGuid().ToString("N");
        _pipe = new(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // The parent's id and start time go to the child so it can confirm who launched it.
        using var parent = Process.GetCurrentProcess();
        var exe = Environment.ProcessPath
            ?? throw new DiskWorkerUnavailableException("无法定位扫描辅助进程入口。");
        var startInfo = new ProcessStartInfo(exe)
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        // 禁止以字符串为辅助 CLI 拼命令行；参数数组形态避免路径、空格与引号注入。
        if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            startInfo.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
        // Serve expects this order: args[1] pipe name, args[2] process id, args[3] UTC start
        // ticks, args[4] root, args[5] mode. When the host is dotnet, the assembly path added
        // above comes before these.
        foreach (var argument in new[] { "--disk-directory-worker", pipeName, parent.Id.ToString(),
                parent.StartTime.ToUniversalTime().Ticks.ToString(), _root, _diagnostic ? "diagnostic" : "normal" })
            startInfo.ArgumentList.Add(argument);
        // Cancellation only resets, while any other start failure also disables the worker for
        // good.
        try
        {
            _process = Process.Start(startInfo) ?? throw new IOException("扫描辅助进程无法启动。");
            // The child gets at most 8 seconds to connect.
            _pipe.WaitForConnectionAsync(ct).WaitAsync(TimeSpan.FromSeconds(8), ct).GetAwaiter().GetResult();
            // UTF-8 without a byte order mark, so no preamble comes before the first JSON line;
            // leaveOpen lets Reset dispose the pipe on its own.
            _reader = new StreamReader(_pipe, new System.Text.UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
            _writer = new StreamWriter(_pipe, new System.Text.UTF8Encoding(false), 64 * 1024, leaveOpen: true)
            { AutoFlush = true };
        }
        catch (OperationCanceledException) { Reset(); throw; }
        catch (Exception ex) { Reset(); _unavailable = true; throw new DiskWorkerUnavailableException("扫描辅助进程启动失败：" + ex.GetType().Name); }
    }

    /// <summary>
    /// Kills the child's process tree, disposes the pipe and streams, and drops the batch queue,
    /// but keeps the failure count; if the child can't be confirmed dead within 1.5 s, the worker
    /// is disabled.
    /// </summary>
    private void Reset()
    {
        _prepared.Clear();
        var p = _process; _process = null;
        try { if (p is not null && !p.HasExited) { p.Kill(entireProcessTree: true); if (!p.WaitForExit(1500)) _unavailable = true; } }
        catch { _unavailable = true; }
        try { _pipe?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        _reader = null; _writer = null; _pipe = null;
        p?.Dispose();
    }

    public void Dispose() => Reset();

    /// <summary>
    /// Returns quietly on malformed arguments or a parent that fails the identity checks, so the
    /// parent sees a failed connection or a closed pipe.
    /// </summary>
    internal static void Serve(string[] args)
    {
        var diagnostic = args.Length > 5 && args[5] == "diagnostic";
        static void Trace(bool enabled, string message)
        {
            if (enabled) Console.Error.WriteLine("disk-helper: " + message);
        }
        Trace(diagnostic, $"start, arguments={args.Length}");
        // Either of two name prefixes is accepted, followed by a GUID in "N" form.
        var expectedPrefix = args.Length > 1 && args[1].StartsWith("MomiDeskDisk-", StringComparison.Ordinal)
            ? "MomiDeskDisk-" : "SydaFenDisk-";
        if (args.Length != 6 || !args[1].StartsWith(expectedPrefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(args[1][expectedPrefix.Length..], "N", out _)
            || !int.TryParse(args[2], out var parentId) || !long.TryParse(args[3], out var startTicks)) return;
        try
        {
            using var parent = Process.GetProcessById(parentId);
            using var current = Process.GetCurrentProcess();
            var delta = parent.StartTime.ToUniversalTime().Ticks - startTicks;
            // On Windows the parent's start time must match exactly; elsewhere a 20 ms gap,
            // 200,000 ticks, is tolerated.
            var exactMatch = OperatingSystem.IsWindows() ? delta == 0
                : Math.Abs(delta) <= TimeSpan.FromMilliseconds(20).Ticks;
            if (parent.HasExited || !exactMatch
                || parent.SessionId != current.SessionId
                || !string.Equals(parent.MainModule?.FileName, current.MainModule?.FileName, StringComparison.OrdinalIgnoreCase))
            {
                Trace(diagnostic, $"parent identity rejected; exited={parent.HasExited}; start delta ticks={parent.StartTime.ToUniversalTime().Ticks - startTicks}; session match={parent.SessionId == current.SessionId}; module match={string.Equals(parent.MainModule?.FileName, current.MainModule?.FileName, StringComparison.OrdinalIgnoreCase)}");
                return;
            }
            var rootText = Path.GetFullPath(args[4]);
            // Smoke mode needs diagnostic mode and a smoke-prefixed root under the temp folder;
            // only then is DelayMs honoured.
            var smoke = diagnostic && (Path.GetFileName(rootText).StartsWith("MomiDeskDiskSmoke-", StringComparison.Ordinal)
                || Path.GetFileName(rootText).StartsWith("SydaFenDiskSmoke-", StringComparison.Ordinal))
                && DiskAnalysisService.Under(Path.GetTempPath(), rootText);
            // Polls every second and exits this process once the parent has exited or can't be
            // queried.
            using var orphanGuard = new System.Threading.Timer(_ =>
            {
                try { if (parent.HasExited) Environment.Exit(0); }
                catch { Environment.Exit(0); }
            }, null, 1000, 1000);
            using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            pipe.ConnectAsync(connectTimeout.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false), false, 64 * 1024, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 64 * 1024, leaveOpen: true)
            { AutoFlush = true };
            using var source = new ManagedDiskDirectorySource();
            // Handles requests one at a time until the pipe closes; any invalid request ends the
            // child instead of getting a reply.
            while (true)
            {
                var line = reader.ReadLine();
                if (line is null) break;
                if (line.Length > 16 * 1024 * 1024) return;
                var request = JsonSerializer.Deserialize<Request>(line);
                if (request is null) return;
                var paths = request.Paths ?? [request.Path];
                if (paths.Length is < 1 or > 64) return;
                foreach (var pathText in paths)
                {
                    var path = Path.GetFullPath(pathText);
                    // Each path must be the root itself or lie under it.
                    if (!string.Equals(path.TrimEnd('\\', '/'), rootText.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) && !DiskAnalysisService.Under(rootText, path)) return;
                    var batch = new List<DiskEntry>(128);
                    var flushWatch = System.Diagnostics.Stopwatch.StartNew();
                    string? localError = null;
                    try
                    {
                        if (smoke && request.DelayMs > 0) Thread.Sleep(Math.Min(request.DelayMs, 60000));
                        foreach (var entry in source.Read(path, default))
                        {
                            batch.Add(entry);
                            // Flushes every 128 entries, matching the parent's cap, or once 100 ms
                            // have passed, checked only as each entry arrives.
                            if (batch.Count == 128 || flushWatch.ElapsedMilliseconds >= 100)
                            {
                                writer.WriteLine(JsonSerializer.Serialize(new Reply([.. batch], false)));
                                batch.Clear();
                                flushWatch.Restart();
                            }
                        }
                    }
                    catch (Exception exposedError) when (DiskAnalysisService.IsFileError(exposedError))
                    {
                        localError = "目录无法访问、已变化或为链接/联接点。";
                    }
                    // Each path always ends with a Done reply, so an empty directory yields one
                    // reply with zero entries.
                    writer.WriteLine(JsonSerializer.Serialize(new Reply([.. batch], true, localError)));
                }
            }
        }
        catch (Exception ex) { Trace(diagnostic, ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Returns 0 on success, or a distinct code for the step that failed.
    /// </summary>
    internal static int Smoke()
    {
        var root = Path.Combine(Path.GetTempPath(), "MomiDeskDiskSmoke-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            File.WriteAllText(Path.Combine(root, "sample.bin"), "1234");
            using var worker = new DiskDirectoryWorker(root, diagnostic: true, timeout: 600);
            Console.WriteLine("disk-smoke: initial isolated directory read");
            if (worker.Read(root, default).Single().Bytes != 4) return 60;
            Console.WriteLine("disk-smoke: batched empty and non-empty directories stay ordered");
            var empty = Path.Combine(root, "empty");
            var sibling = Path.Combine(root, "sibling");
            Directory.CreateDirectory(empty);
            Directory.CreateDirectory(sibling);
            File.WriteAllText(Path.Combine(sibling, "next.bin"), "123456");
            worker.PrepareBatch([empty, sibling, root], default);
            if (worker.Read(empty, default).Any()
                || worker.Read(sibling, default).Single().Bytes != 6
                || worker.Read(root, default).Count() != 3) return 66;
            Console.WriteLine("disk-smoke: terminate blocked directory and restart");
            // The 30 s delay outlasts the 600 ms timeout; the step passes only if an IOException
            // escapes, and the next Read must start a new child.
            try { worker.ReadCore(root, default, 30000).ToList(); return 61; }
            catch (IOException) { }
            if (worker.Read(root, default).Count() != 3) return 62;
            Console.WriteLine("disk-smoke: cancellation during blocked read");
            // Cancels after 150 ms; finishing within 3 s shows the blocked child is killed, not
            // waited on.
            using var cts = new CancellationTokenSource(150);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try { worker.ReadCore(root, cts.Token, 30000).ToList(); return 63; }
            catch (OperationCanceledException) { }
            if (watch.Elapsed.TotalSeconds > 3) return 64;
            Console.WriteLine("disk-smoke: all passed");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("disk-smoke: " + ex.GetType().Name + ": " + ex.Message); return 65; }
        finally { try { Directory.Delete(root, true); } catch { } }
    }
}
