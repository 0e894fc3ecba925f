/*
 * Keeps one WASAPI session manager for the default render/multimedia endpoint, turns its sessions
 * into per-app groups, and applies group-wide volume and mute. Callers pair Acquire and Release;
 * the first Acquire attaches in the background, and the last Release detaches. Snapshot enumerates
 * sessions, rebuilds the _tracked list of live session controls, and hands the snapshots to
 * AudioPolicy.GroupSessions. SetGroupVolume and SetGroupMute act only on controls in _tracked, so
 * they reach only sessions captured by the most recent Snapshot. COM callbacks come in through
 * SessionNotification and SessionEvents, and a 100 ms timer collapses bursts of changes into one
 * SessionsChanged. All shared state (_refCount, _sessionManager, _tracked, the timer) is guarded
 * by _sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SydaFen.Services.Win32;

namespace SydaFen.Services.Audio
{
    /// <summary>
    /// 基于 WASAPI 的应用级音频会话服务。
    ///
    ///   1. 维护"默认输出设备的常驻会话管理器"。
    ///      - 通过 <see cref="AudioDeviceService.Shared"/> 订阅默认设备变更，自动 Detach+Attach 重连。
    ///      - 订阅 <c>IAudioSessionNotification</c>，新会话实时回调到 <see cref="SessionCreated"/>，无需轮询。
    ///   2. 枚举用 GetDefaultAudioEndpoint(eRender, eMultimedia)，即系统默认输出设备。
    ///   3. 枚举结果交给 <see cref="AudioPolicy.GroupSessions"/> 按 App 合并为组。
    ///   4. 用户调音量/静音时遍历组内所有会话同步 SetMasterVolume / SetMute。
    /// </summary>
    internal sealed class AudioSessionService : IDisposable
    {
        #region 事件

        /// <summary>会话列表发生变化（新会话/会话消失/状态变更）。在 UI 线程外触发，订阅者自行 Dispatcher.Invoke。</summary>
        public event Action? SessionsChanged;

        /// <summary>新进程会话创建，携带合并后的 AppAudioGroup。</summary>
        public event Action<AppAudioGroup>? SessionCreated;

        /// <summary>组级音量由 OS 端异步变化（第三方软件或用户在 Win11 设置 UI 改动）。</summary>
        public event Action<string>? GroupVolumeChanged;

        #endregion

        /// <summary>
        /// Process-wide singleton; building it subscribes to default-device changes right away,
        /// before any Acquire.
        /// </summary>
        public static AudioSessionService Shared { get; } = new AudioSessionService();

        // ---- 自我识别用的 GUID：避免广播自己造成的回环刷新 ----
        private static readonly Guid SelfContext = new Guid("7F3A1E92-4B8C-4D12-9A6E-22F8C1D045B1");

        /// <summary>
        /// AudioSessionService 引用计数。使用方各自 Acquire，
        /// 最后一个 Release 时断开 WASAPI 连接，避免后台 WASAPI 常驻。
        /// </summary>
        private int _refCount;

        /// <summary>引用计数 +1。首次获取时触发 Attach。</summary>
        public void Acquire()
        {
            // The count is changed under the lock, but Attach is called outside it; Attach takes
            // _sync itself on a pool thread.
            bool firstAcquire;
            lock (_sync) { _refCount++; firstAcquire = _refCount == 1; }
            if (firstAcquire) Attach();
        }

        /// <summary>引用计数 -1。最后一个释放时触发 Detach，断开 WASAPI 与事件订阅。</summary>
        public void Release()
        {
            bool lastRelease;
            lock (_sync)
            {
                // Clamping at zero means an unmatched Release leaves the count at 0 and still
                // reports lastRelease, so Detach runs; this is harmless because Detach checks
                // _sessionManager for null.
                if (_refCount > 0) _refCount--;
                lastRelease = _refCount == 0;
            }
            if (lastRelease) Detach();
        }

        // ---- 会话状态常量（AudioSessionState）----
        private const int SessionStateActive = 1;
        /// <summary>
        /// Expired sessions are dropped in ReadSessionSnapshot; any other state becomes IsActive
        /// only when it equals SessionStateActive.
        /// </summary>
        private const int SessionStateExpired = 2;

        // ---- 状态 ----
        private readonly object _sync = new object();
        /// <summary>
        /// Null means detached; Attach and the lazy path in Snapshot create a manager only while
        /// this is null, so it is never replaced without a Detach first.
        /// </summary>
        private CoreAudioInterop.IAudioSessionManager2? _sessionManager;
        /// <summary>
        /// Each entry owns one COM session control plus its registered event sink and group key;
        /// entries are released in ClearTrackedLocked, which Detach and every Snapshot call.
        /// </summary>
        private readonly List<(CoreAudioInterop.IAudioSessionControl2 ctrl, SessionEvents events, string key)> _tracked = new();
        /// <summary>
        /// Created once and reused across reattachments, so the same sink is registered with each
        /// new manager.
        /// </summary>
        private SessionNotification? _sessionNotification;
        /// <summary>
        /// Created lazily by ScheduleSessionsChanged and rearmed on every call.
        /// </summary>
        private Timer? _debounceTimer;
        private bool _disposed;

        private AudioSessionService()
        {
            // Unsubscribed in Dispose; the handler itself ignores changes while no one holds a
            // reference.
            AudioDeviceService.Shared.DefaultChanged += OnDefaultDeviceChanged;
        }

        // ------------------- Attach / Detach -------------------

        private void OnDefaultDeviceChanged(string _)
        {
            // 仅当服务仍活跃时跟随设备变更重连；不活跃就别把 WASAPI 从后台拉起来
            bool shouldRun;
            // Reads the count and disposal flag under the lock so that a concurrent Release or
            // Dispose is seen consistently.
            lock (_sync) { shouldRun = _refCount > 0 && !_disposed; }
            if (!shouldRun) return;
            // Detach is synchronous, but Attach only queues work, so SessionsChanged may fire
            // before the new manager exists; subscribers that call Snapshot then take the
            // lazy-attach path.
            Detach();
            Attach();
            ScheduleSessionsChanged();
        }

        /// <summary>
        /// Returns at once; the manager is set up later on a pool thread, so callers must not
        /// assume it is ready when this returns.
        /// </summary>
        public void Attach()
        {
            // 外部 COM 调用（IMMDeviceEnumerator / IMMDevice.Activate）本身同步阻塞，
            // 把整段包进后台任务，UI / 调用线程立刻返还。
            Task.Run(() =>
            {
                lock (_sync)
            {
                // Makes repeated or overlapping Attach calls no-ops once a manager exists or after
                // Dispose.
                if (_disposed || _sessionManager != null) return;

                try
                {
                    // GetDefaultAudioEndpoint(eRender=0, eMultimedia=1)
                    // 这是"多媒体用户偏好默认扬声器"的语义，等价于 Windows 系统默认输出设备。
                    var enumType = Type.GetTypeFromCLSID(CoreAudioInterop.ClsidMMDeviceEnumerator);
                    if (enumType == null) return;
                    var enumerator = Activator.CreateInstance(enumType) as CoreAudioInterop.IMMDeviceEnumerator;
                    if (enumerator == null) return;

                    int hr = enumerator.GetDefaultAudioEndpoint(
                        (uint)CoreAudioInterop.EDataFlow.eRender,
                        (uint)CoreAudioInterop.ERole.eMultimedia,
                        out CoreAudioInterop.IMMDevice device);
                    // Any non-zero HRESULT, including no default output device, just leaves the
                    // service detached.
                    if (hr != 0 || device == null) return;

                    Guid iidMgr = typeof(CoreAudioInterop.IAudioSessionManager2).GUID;
                    hr = device.Activate(
                        ref iidMgr,
                        (uint)CoreAudioInterop.CLSCTX.CLSCTX_ALL,
                        IntPtr.Zero,
                        out object mgrObj);
                    // The activated object must expose IAudioSessionManager2, otherwise the
                    // attempt is dropped silently.
                    if (hr != 0 || mgrObj is not CoreAudioInterop.IAudioSessionManager2 mgr) return;

                    // 健康检查：试取一次会话枚举器，取到后立即释放
                    if (mgr.GetSessionEnumerator(out CoreAudioInterop.IAudioSessionEnumerator? probe) == 0 && probe != null)
                    {
                        // The probe only shows that enumeration works; Snapshot obtains its own
                        // enumerator each time.
                        Marshal.ReleaseComObject(probe);
                    }

                    if (_sessionNotification == null)
                    {
                        _sessionNotification = new SessionNotification(this);
                    }
                    mgr.RegisterSessionNotification(_sessionNotification);

                    // Assigned only after notification registration succeeds, so a non-null
                    // manager always has the sink registered.
                    _sessionManager = mgr;
                }
                catch (Exception ex)
                {
                    App.Log($"AudioSessionService Attach 失败: {ex.Message}");
                    // On any exception the service stays detached, so a later Attach or Snapshot
                    // can try again.
                    _sessionManager = null;
                }
            }
            });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, unlike Attach.
        /// </summary>
        public void Detach()
        {
            lock (_sync)
            {
                // Per-session sinks are removed before the manager is released.
                ClearTrackedLocked();

                if (_sessionManager != null)
                {
                    if (_sessionNotification != null)
                    {
                        try { _sessionManager.UnregisterSessionNotification(_sessionNotification); }
                        catch { /* 忽略反注册失败（设备可能已卸载） */ }
                    }
                    // FinalReleaseComObject drops every runtime-callable-wrapper reference to the
                    // manager at once.
                    try { Marshal.FinalReleaseComObject(_sessionManager); }
                    catch { }
                    _sessionManager = null;
                }
            }
        }

        /// <summary>
        /// The Locked suffix means the caller must already hold _sync; it also unregisters each
        /// session's event sink.
        /// </summary>
        private void ClearTrackedLocked()
        {
            foreach (var (ctrl, events, _) in _tracked)
            {
                try { ctrl.UnregisterAudioSessionNotification(events); } catch { }
                try { Marshal.FinalReleaseComObject(ctrl); } catch { }
            }
            _tracked.Clear();
        }

        // ------------------- 枚举 -------------------

        /// <summary>
        /// 枚举当前会话并按 App 合并为 <see cref="AppAudioGroup"/>。
        /// 未 Attach 时先就地获取会话管理器；获取失败则返回空。
        /// </summary>
        public IReadOnlyList<AppAudioGroup> Snapshot()
        {
            var snaps = new List<SessionSnapshot>();
            lock (_sync)
            {
                try
                {
                    // Same sequence as Attach but synchronous and without the probe, so a Snapshot
                    // before Attach completes still returns data; it runs under the lock, so it
                    // cannot race the background Attach.
                    if (_sessionManager == null)
                    {
                        // 懒 Attach：服务可能在某些场景下被消费者直接调 Snapshot。
                        var enumType = Type.GetTypeFromCLSID(CoreAudioInterop.ClsidMMDeviceEnumerator);
                        if (enumType != null)
                        {
                            var enumerator = Activator.CreateInstance(enumType) as CoreAudioInterop.IMMDeviceEnumerator;
                            if (enumerator != null)
                            {
                                int hr = enumerator.GetDefaultAudioEndpoint(
                                    (uint)CoreAudioInterop.EDataFlow.eRender,
                                    (uint)CoreAudioInterop.ERole.eMultimedia,
                                    out CoreAudioInterop.IMMDevice device);
                                if (hr == 0 && device != null)
                                {
                                    Guid iidMgr = typeof(CoreAudioInterop.IAudioSessionManager2).GUID;
                                    hr = device.Activate(
                                        ref iidMgr,
                                        (uint)CoreAudioInterop.CLSCTX.CLSCTX_ALL,
                                        IntPtr.Zero,
                                        out object mgrObj);
                                    if (hr == 0 && mgrObj is CoreAudioInterop.IAudioSessionManager2 mgr)
                                    {
                                        _sessionNotification ??= new SessionNotification(this);
                                        mgr.RegisterSessionNotification(_sessionNotification);
                                        _sessionManager = mgr;
                                    }
                                }
                            }
                        }
                    }
                    // Activation failed, so an empty list is returned and _tracked is left as it
                    // was.
                    if (_sessionManager == null) return Array.Empty<AppAudioGroup>();

                    if (_sessionManager.GetSessionEnumerator(out CoreAudioInterop.IAudioSessionEnumerator? sessEnum) != 0
                        || sessEnum == null)
                    {
                        return Array.Empty<AppAudioGroup>();
                    }

                    // Every Snapshot replaces the previous tracking, so group volume calls act on
                    // the sessions from this enumeration.
                    ClearTrackedLocked();

                    if (sessEnum.GetCount(out int count) == 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // Sessions that cannot be fetched are skipped without ending the loop.
                            if (sessEnum.GetSession(i, out CoreAudioInterop.IAudioSessionControl2? ctrl) != 0 || ctrl == null)
                                continue;

                            var snap = ReadSessionSnapshot(ctrl);
                            if (snap == null)
                            {
                                // Expired or unreadable sessions are not tracked, so their
                                // controls are released here.
                                try { Marshal.ReleaseComObject(ctrl); } catch { }
                                continue;
                            }
                            snaps.Add(snap);

                            // 注册会话事件：外部改音量或状态变化时通知上层
                            var events = new SessionEvents(this, snap.Key);
                            // A failed event registration is ignored; the control is still tracked
                            // so volume and mute still reach it.
                            try { ctrl.RegisterAudioSessionNotification(events); }
                            catch { }
                            _tracked.Add((ctrl, events, snap.Key));
                        }
                    }

                    // If an exception skips this release, the snapshots collected so far are still
                    // grouped and returned.
                    try { Marshal.ReleaseComObject(sessEnum); } catch { }
                }
                catch (Exception ex)
                {
                    App.Log($"AudioSessionService Snapshot 失败: {ex.Message}");
                }
            }

            // Grouping runs outside the lock on the local list, so it sees a partial list if
            // enumeration threw midway.
            return AudioPolicy.GroupSessions(snaps);
        }

        // ------------------- 会话快照 -------------------

        private static SessionSnapshot? ReadSessionSnapshot(CoreAudioInterop.IAudioSessionControl2 ctrl)
        {
            try
            {
                int state;
                // A failing GetState makes the whole session unreadable, and null is returned.
                if (ctrl.GetState(out state) != 0) return null;
                if (state == SessionStateExpired) return null; // 已过期的会话跳过

                // IsSystemSoundsSession returns S_OK (0) for the system sounds session and S_FALSE
                // otherwise, so only an exact 0 counts.
                bool isSystemSound = ctrl.IsSystemSoundsSession() == 0;
                ctrl.GetProcessId(out uint pid);

                // The system sounds session has no executable; other sessions resolve their image
                // path from the pid.
                string exePath = isSystemSound ? string.Empty : GetExePath(pid);

                // 显示名：优先 SDK 显示名，否则用 FileVersionInfo 描述，再否则用进程名
                string displayName = isSystemSound
                    ? "系统声音"
                    : ResolveDisplayName(ctrl, pid, exePath);

                // 会话 key：系统音用固定 key；其它用 exePath（同一可执行文件多个实例合并）
                string key = isSystemSound ? "system" : exePath;
                // A process whose path cannot be queried gets a pid-based key, e.g. pid 4321
                // becomes "pid:4321", so it is never merged with other instances.
                if (string.IsNullOrWhiteSpace(key)) key = $"pid:{pid}";

                // 综合音量 / 静音
                int percent = 100;
                bool mute = false;
                if (ctrl is CoreAudioInterop.ISimpleAudioVolume vol)
                {
                    if (vol.GetMasterVolume(out float v) == 0)
                        percent = (int)Math.Round(Math.Clamp(v, 0f, 1f) * 100);
                    // A failed GetMute leaves mute false, as initialised above.
                    vol.GetMute(out mute);
                }

                return new SessionSnapshot(
                    Key: key,
                    DisplayName: displayName,
                    ExePath: exePath,
                    Pid: pid,
                    Volume: percent,
                    Muted: mute,
                    IsActive: state == SessionStateActive,
                    IsSystemSounds: isSystemSound);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries, in order, the session's own display name, the file description, the file name,
        /// the cached process name, and finally "PID n".
        /// </summary>
        private static string ResolveDisplayName(CoreAudioInterop.IAudioSessionControl2 ctrl, uint pid, string exePath)
        {
            // 1) 先看 SDK 自带的显示名（若设置且不是空）
            if (ctrl.GetDisplayName(out string? sdkName) == 0
                && !string.IsNullOrWhiteSpace(sdkName)
                && !sdkName.StartsWith('@'))  // @xxx 通常是资源字符串，避免展示这类
            {
                return sdkName.Trim();
            }

            // 2) 文件版本信息的 FileDescription（友好的应用名）
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                try
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                    if (!string.IsNullOrWhiteSpace(info.FileDescription))
                        return info.FileDescription.Trim();
                }
                catch { }

                // Reached when the file description is empty or unreadable, e.g. a path ending in
                // player.exe yields "player".
                return Path.GetFileNameWithoutExtension(exePath);
            }

            // 3) 最后兜底
            string processName = ProcessNameCache.GetProcessName(pid, true);
            if (!string.IsNullOrWhiteSpace(processName))
                return processName;
            return $"PID {pid}";
        }

        private static string GetExePath(uint pid)
        {
            // Pid 0 is never opened and gives an empty path, which sends the key to the pid
            // fallback.
            if (pid == 0) return string.Empty;
            IntPtr h = NativeMethods.OpenProcess(
                (uint)(NativeMethods.ProcessAccess.QueryLimitedInformation),
                false,
                pid);
            if (h == IntPtr.Zero) return string.Empty;

            try
            {
                // Size goes in as the buffer capacity and comes back as the characters written; on
                // failure the path is empty.
                var sb = new StringBuilder(512);
                uint size = (uint)sb.Capacity;
                return NativeMethods.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : string.Empty;
            }
            catch { return string.Empty; }
            finally { NativeMethods.CloseHandle(h); }
        }

        // ------------------- 音量/静音：按组 -------------------

        /// <summary>设置组级主音量。</summary>
        public void SetGroupVolume(string key, int percent)
        {
            // Percent is clamped and scaled, e.g. 150 becomes 1.0f and 37 becomes 0.37f.
            float v = Math.Clamp(percent, 0, 100) / 100f;

            lock (_sync)
            {
                var ctx = SelfContext;
                foreach (var (ctrl, _, trackedKey) in _tracked)
                {
                    // Keys match ignoring case, the same comparison used for exe paths in
                    // FindGroupForForegroundWindow.
                    if (!string.Equals(trackedKey, key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        if (ctrl is CoreAudioInterop.ISimpleAudioVolume vol)
                            vol.SetMasterVolume(v, ref ctx);
                    }
                    catch { /* 单个会话失败不影响其他 */ }
                }
            }
        }

        /// <summary>设置组级静音。</summary>
        public void SetGroupMute(string key, bool mute)
        {
            // Same walk as SetGroupVolume; a failure on one session does not stop the others.
            lock (_sync)
            {
                var ctx = SelfContext;
                foreach (var (ctrl, _, trackedKey) in _tracked)
                {
                    if (!string.Equals(trackedKey, key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        if (ctrl is CoreAudioInterop.ISimpleAudioVolume vol)
                            vol.SetMute(mute, ref ctx);
                    }
                    catch { }
                }
            }
        }

        // ------------------- 前台应用会话推断 -------------------

        /// <summary>
        /// 推断前台窗口所属应用对应的 AppAudioGroup。
        /// 用前台窗口 → pid → exePath 匹配合并后的会话组，匹配不到再按 pid 查找。
        /// </summary>
        public AppAudioGroup? FindGroupForForegroundWindow()
        {
            IntPtr hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return null;
            // A window without a resolvable owning process gives pid 0, and then no group.
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0) return null;

            string exe = GetExePath(pid);
            // Takes a fresh Snapshot, which also rebuilds _tracked as a side effect.
            var groups = Snapshot();
            if (!string.IsNullOrEmpty(exe))
            {
                // Matching by path first finds the group even when the foreground window belongs
                // to another instance of the same executable.
                var byExe = groups.FirstOrDefault(g => string.Equals(g.ExePath, exe, StringComparison.OrdinalIgnoreCase));
                if (byExe != null) return byExe;
            }
            // Fallback for processes with no readable path, whose groups are keyed by pid.
            return groups.FirstOrDefault(g => g.Pids.Contains(pid));
        }

        // ------------------- 会话变更事件分发 -------------------

        private void ScheduleSessionsChanged()
        {
            lock (_sync)
            {
                // The callback runs on a thread-pool thread, which is why subscribers must marshal
                // to the UI themselves.
                _debounceTimer ??= new Timer(_ => SessionsChanged?.Invoke(), null, Timeout.Infinite, Timeout.Infinite);
                // Each call pushes the single shot 100 ms further out, so a burst of callbacks
                // raises SessionsChanged once, 100 ms after the last one.
                _debounceTimer.Change(100, Timeout.Infinite); // 100 ms 去抖
            }
        }

        /// <summary>
        /// Invoked on the COM notification thread; it groups just the new session on its own, so
        /// the group it reports holds only that session, not the merged app.
        /// </summary>
        private void HandleSessionCreated(CoreAudioInterop.IAudioSessionControl2 newSession)
        {
            var snap = ReadSessionSnapshot(newSession);
            if (snap != null)
            {
                // Grouping a one-element array normally gives at most one group, and only the
                // first is raised.
                var groups = AudioPolicy.GroupSessions(new[] { snap });
                if (groups.Count > 0)
                    SessionCreated?.Invoke(groups[0]);
            }
            ScheduleSessionsChanged();
        }

        // ------------------- IDispose -------------------

        public void Dispose()
        {
            // The flag stops a later Attach or device-change reconnect; the timer is disposed
            // before Detach releases the COM objects.
            _disposed = true;
            AudioDeviceService.Shared.DefaultChanged -= OnDefaultDeviceChanged;
            _debounceTimer?.Dispose();
            Detach();
        }

        // ============================================================
        //   COM 事件实现
        // ============================================================

        /// <summary>
        /// IAudioSessionNotification 实现：处理新会话创建。
        /// </summary>
        [ComVisible(true)]
        private sealed class SessionNotification : CoreAudioInterop.IAudioSessionNotification
        {
            private readonly AudioSessionService _svc;
            public SessionNotification(AudioSessionService owner) => _svc = owner;

            /// <summary>
            /// Returning 0 (S_OK) tells WASAPI the notification was handled.
            /// </summary>
            public int OnSessionCreated(CoreAudioInterop.IAudioSessionControl2 newSession)
            {
                _svc.HandleSessionCreated(newSession);
                return 0;
            }
            // IAudioSessionNotification 没有 OnSessionDestroyed 方法——会话销毁靠 SessionEvents.OnSessionDisconnected 处理
        }

        /// <summary>
        /// IAudioSessionEvents 实现：会话级事件订阅（第三方改音量、状态变化、会话断开）。
        /// </summary>
        [ComVisible(true)]
        private sealed class SessionEvents : CoreAudioInterop.IAudioSessionEvents
        {
            private readonly AudioSessionService _svc;
            private readonly string _key;

            public SessionEvents(AudioSessionService owner, string key)
            {
                _svc = owner;
                _key = key;
            }

            public int OnDisplayNameChanged(string newDisplayName, ref Guid eventContext) => 0;
            public int OnIconPathChanged(string newIconPath, ref Guid eventContext) => 0;

            /// <summary>
            /// Raised for the whole group key that this session was tracked under, not for the
            /// single session.
            /// </summary>
            public int OnSimpleVolumeChanged(float newVolume, bool newMute, ref Guid eventContext)
            {
                // 自己改 → 不触发外部刷新；外部改 → 通知上层
                if (eventContext != SelfContext)
                    _svc.GroupVolumeChanged?.Invoke(_key);
                return 0;
            }

            public int OnChannelVolumeChanged(uint channelCount, IntPtr newChannelVolumeArray, uint changedChannel, ref Guid eventContext) => 0;
            public int OnGroupingParamChanged(ref Guid newGroupingParam, ref Guid eventContext) => 0;
            /// <summary>
            /// Any state change, such as active to inactive, only schedules a debounced refresh;
            /// the new state is read by the next Snapshot.
            /// </summary>
            public int OnStateChanged(int newState)
            {
                _svc.ScheduleSessionsChanged();
                return 0;
            }
            /// <summary>
            /// A disconnected session stays in _tracked until the next Snapshot or Detach clears
            /// it.
            /// </summary>
            public int OnSessionDisconnected(int disconnectReason)
            {
                _svc.ScheduleSessionsChanged();
                return 0;
            }
        }
    }
}
