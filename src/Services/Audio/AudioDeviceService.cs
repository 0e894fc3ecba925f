/*
 * Wraps the Core Audio device enumerator and the default render endpoint's volume control in one
 * singleton guarded by a single lock. It caches two COM objects lazily: the enumerator, which
 * carries the device notification client, and the endpoint volume interface, which carries the
 * volume callback. Each Ensure...Locked method builds its object on first need and must run while
 * _sync is held. When a COM call throws, the public queries drop the cached objects so that the
 * next call rebuilds them. Notification objects run on Core Audio threads and forward into the
 * three events; a default-device change rebuilds the volume interface before DefaultChanged is
 * raised.
 */
using System.Runtime.InteropServices;

namespace SydaFen.Services.Audio;

/// <summary>
/// WASAPI 音频设备服务门面（线程安全单例）：
/// - 枚举输出设备（FriendlyName / 形态 / 采样率 / 默认标记）
/// - 设置默认设备（undocumented IPolicyConfigClient）
/// - 主音量 & 静音读取 / 设置
/// - 默认输出设备变更通知 & 主音量变更通知（IMMNotificationClient / IAudioEndpointVolumeCallback）
///
/// 线程与失效策略：
/// - 所有查询/写入操作在内部锁内完成，避免与通知回调（来自 WASAPI 后台线程）竞争 COM 指针；
/// - 调用抛出异常或默认端点变更时，立即 Invalidate 并在下次查询时重建；
/// - Dispose 解除通知注册并丢弃主音量端点与枚举器；
/// - 通知回调只投递事件，不在回调线程里长时间做 UI 或同步 I/O。
/// </summary>
internal sealed class AudioDeviceService : IDisposable
{
    /// <summary>
    /// Guards every read and write of the cached COM fields, which are shared by caller threads,
    /// the startup task and the rebuild task started on a default-device change.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Null means not built yet or invalidated; EnsureEnumeratorLocked rebuilds it on the next
    /// query.
    /// </summary>
    private CoreAudioInterop.IMMDeviceEnumerator? _enumerator;
    /// <summary>
    /// Bound to whichever endpoint was the default when it was built, so it is reset on a
    /// default-device change to make volume calls follow the new default.
    /// </summary>
    private CoreAudioInterop.IAudioEndpointVolume? _endpointVolume;
    /// <summary>
    /// Created once and reused, so re-registration after an invalidation passes the same object
    /// that the unregister calls use.
    /// </summary>
    private NotificationClient? _notifyClient;
    private VolumeCallback? _volumeCallback;
    /// <summary>
    /// Set by Dispose; the startup and rebuild tasks check it before creating COM objects.
    /// </summary>
    private bool _disposed;

    /// <summary>设备列表发生变化（插拔、状态变更），在 WASAPI 回调线程上触发。</summary>
    public event Action? DevicesChanged;

    /// <summary>系统默认输出设备发生变化，参数为新默认设备的 Render Id。</summary>
    public event Action<string>? DefaultChanged;

    /// <summary>主音量或静音状态发生变化，参数为最新标量音量 + 静音标记。</summary>
    public event Action<float, bool>? MasterChanged;

    /// <summary>进程级单例；首次访问时构建，随应用生命周期存活无需释放。</summary>
    public static AudioDeviceService Shared { get; } = new();

    private AudioDeviceService()
    {
        // 不在构造中同步初始化：改为后台异步初始化，避免应用启动阻塞。
        EnsureRegisteredAsync();
    }

    private void EnsureRegisteredAsync()
    {
        // 异步初始化枚举器与默认端点，降低 UI 线程的首次 COM 负担。
        _ = Task.Run(() =>
        {
            // Because the task takes _sync, a public call made while it runs waits for it instead
            // of building a second enumerator.
            lock (_sync)
            {
                // Dispose may run before the task starts; skipping here avoids registering
                // callbacks on a disposed instance.
                if (_disposed) return;
                EnsureEnumeratorLocked();
                EnsureEndpointVolumeLocked();
            }
        });
    }

    /// <summary>
    /// The caller must hold _sync. Returns the cached enumerator, or creates one from the class ID
    /// and registers the notification client. Any failure returns null and leaves the field unset,
    /// so each later call retries the creation.
    /// </summary>
    private CoreAudioInterop.IMMDeviceEnumerator? EnsureEnumeratorLocked()
    {
        if (_enumerator != null) return _enumerator;
        try
        {
            var enumeratorType = Type.GetTypeFromCLSID(CoreAudioInterop.ClsidMMDeviceEnumerator);
            if (enumeratorType is null) return null;
            var obj = Activator.CreateInstance(enumeratorType) as CoreAudioInterop.IMMDeviceEnumerator;
            if (obj is null) return null;

            // 只登记一次；失败时丢弃本次构建的枚举器，等待下一轮重试。
            if (_notifyClient == null) _notifyClient = new NotificationClient(this);
            obj.RegisterEndpointNotificationCallback(_notifyClient);

            _enumerator = obj;
            return _enumerator;
        }
        catch (Exception ex)
        {
            App.Log("AudioDeviceService 枚举器初始化失败: " + ex.Message);
            _enumerator = null;
            return null;
        }
    }

    /// <summary>
    /// The caller must hold _sync. Builds in order: enumerator, default render endpoint, Activate
    /// with the IAudioEndpointVolume IID, then callback registration. Any nonzero HRESULT along the
    /// way returns null without caching, so with no default device every volume call returns its
    /// failure value until a later call succeeds.
    /// </summary>
    private CoreAudioInterop.IAudioEndpointVolume? EnsureEndpointVolumeLocked()
    {
        if (_endpointVolume != null) return _endpointVolume;
        try
        {
            var enumerator = EnsureEnumeratorLocked();
            if (enumerator is null) return null;

            // 0 = eRender, 1 = eMultimedia（作为“默认输出设备”主音量页面）
            if (enumerator.GetDefaultAudioEndpoint(0, 1, out var device) != 0 || device is null)
                return null;

            var iid = typeof(CoreAudioInterop.IAudioEndpointVolume).GUID;
            if (device.Activate(ref iid, CoreAudioInterop.CLSCTX_ALL, IntPtr.Zero, out var obj) != 0)
                return null;

            // The cast yields null when the activated object does not expose the interface, and
            // that is treated as a failure.
            var volumeIface = obj as CoreAudioInterop.IAudioEndpointVolume;
            if (volumeIface is null) return null;

            // 主音量回调：设备侧旋钮/任务栏滑块/其它应用修改主音量时推送给容器。
            if (_volumeCallback == null) _volumeCallback = new VolumeCallback(this);
            // The interface is cached only after registration, so a cached endpoint always has the
            // callback attached, which InvalidateEndpointVolume relies on when it unregisters.
            volumeIface.RegisterControlChangeNotify(_volumeCallback);

            _endpointVolume = volumeIface;
            return _endpointVolume;
        }
        catch (Exception ex)
        {
            App.Log("AudioDeviceService 主音量端点初始化失败: " + ex.Message);
            _endpointVolume = null;
            return null;
        }
    }

    private void InvalidateEndpointVolume()
    {
        lock (_sync)
        {
            if (_endpointVolume != null)
            {
                // 静默解注册，允许后续 EnsureEndpointVolumeLocked 重试构建。
                if (_volumeCallback != null)
                {
                    try { _endpointVolume.UnregisterControlChangeNotify(_volumeCallback); }
                    catch { /* swallow */ }
                }
            }
            _endpointVolume = null;
        }
    }

    /// <summary>
    /// Drops the volume interface first, because rebuilding it depends on the enumerator, then
    /// unregisters the notification client and drops the enumerator; the next query rebuilds both
    /// and registers them again.
    /// </summary>
    private void InvalidateAll()
    {
        InvalidateEndpointVolume();
        lock (_sync)
        {
            if (_enumerator != null && _notifyClient != null)
            {
                try { _enumerator.UnregisterEndpointNotificationCallback(_notifyClient); }
                catch { /* swallow */ }
            }
            _enumerator = null;
        }
    }

    /// <summary>
    /// Returns the ID of the current render/multimedia default, or null when the enumerator is
    /// unavailable, there is no default, or GetId fails; an exception discards both caches.
    /// </summary>
    public string? GetDefaultRenderId()
    {
        try
        {
            lock (_sync)
            {
                var enumerator = EnsureEnumeratorLocked();
                if (enumerator is null) return null;
                if (enumerator.GetDefaultAudioEndpoint(0, 1, out var device) != 0 || device is null) return null;
                return device.GetId(out var id) == 0 ? id : null;
            }
        }
        catch
        {
            InvalidateAll();
            return null;
        }
    }

    /// <summary>枚举当前所有可用的输出设备（DEVICE_STATE_ACTIVE）。</summary>
    public IReadOnlyList<AudioDeviceInfo> GetRenderDevices()
    {
        var result = new List<AudioDeviceInfo>();
        try
        {
            // Fetched first so each entry's IsDefault can be compared against it; a null result
            // marks no device as default.
            var defaultId = GetDefaultRenderId();
            lock (_sync)
            {
                var enumerator = EnsureEnumeratorLocked();
                if (enumerator is null) return result;

                if (enumerator.EnumAudioEndpoints(CoreAudioInterop.DataFlowRender,
                        CoreAudioInterop.DeviceStateActive, out var collection) != 0 || collection is null)
                    return result;

                if (collection.GetCount(out var count) != 0) return result;

                // An entry whose lookup or ID fails is skipped rather than ending the enumeration.
                for (uint i = 0; i < count; i++)
                {
                    if (collection.Item(i, out var device) != 0 || device is null) continue;
                    if (device.GetId(out var id) != 0 || string.IsNullOrEmpty(id)) continue;

                    // Fallbacks used when the property store cannot be opened: the name becomes
                    // the ID, and the form factor and sample rate become 0.
                    var name = id;
                    var formFactor = 0;
                    var sampleRate = 0;
                    if (device.OpenPropertyStore(CoreAudioInterop.STGM_READ, out var store) == 0 && store != null)
                    {
                        name = ReadStringProp(store, CoreAudioInterop.PkeyDeviceFriendlyName) ?? id;
                        formFactor = (int?)ReadUIntProp(store, CoreAudioInterop.PkeyAudioEndpointFormFactor) ?? 0;
                        sampleRate = ReadSampleRateProp(store, CoreAudioInterop.PkeyAudioEngineDeviceFormat);
                    }
                    var isDefault = string.Equals(id, defaultId, StringComparison.OrdinalIgnoreCase);
                    result.Add(new AudioDeviceInfo(id, name, formFactor, sampleRate, isDefault));
                }
            }
        }
        catch (Exception ex)
        {
            // Entries collected before the exception are still returned, and both caches are
            // dropped.
            App.Log("枚举音频设备失败: " + ex.Message);
            InvalidateAll();
        }
        return result;
    }

    /// <summary>
    /// Each property reader clears the PropVariant in finally whether or not GetValue succeeded,
    /// and returns null instead of throwing on failure.
    /// </summary>
    private static string? ReadStringProp(CoreAudioInterop.IPropertyStore store, CoreAudioInterop.PropertyKey key)
    {
        var variant = default(CoreAudioInterop.PropVariant);
        try
        {
            if (store.GetValue(ref key, out variant) == 0) return variant.GetString();
        }
        catch { return null; }
        finally { CoreAudioInterop.PropVariantClear(ref variant); }
        return null;
    }

    private static uint? ReadUIntProp(CoreAudioInterop.IPropertyStore store, CoreAudioInterop.PropertyKey key)
    {
        var variant = default(CoreAudioInterop.PropVariant);
        try
        {
            if (store.GetValue(ref key, out variant) == 0) return variant.GetUInt32();
        }
        catch { return null; }
        finally { CoreAudioInterop.PropVariantClear(ref variant); }
        return null;
    }

    /// <summary>
    /// Returns 0 when the format property is missing or unreadable, so a SampleRate of 0 means
    /// unknown.
    /// </summary>
    private static int ReadSampleRateProp(CoreAudioInterop.IPropertyStore store, CoreAudioInterop.PropertyKey key)
    {
        var variant = default(CoreAudioInterop.PropVariant);
        try
        {
            if (store.GetValue(ref key, out variant) == 0) return variant.GetSampleRateFromWaveFormat();
        }
        catch { return 0; }
        finally { CoreAudioInterop.PropVariantClear(ref variant); }
        return 0;
    }

    /// <summary>
    /// 切换系统默认输出设备。通过 undocumented IPolicyConfigClient，
    /// 同时设置 eConsole / eMultimedia / eCommunications 三个角色。
    /// </summary>
    public bool SetDefault(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            // A new policy object is created on each call, and _sync is not taken because no
            // cached field is touched.
            var clsid = CoreAudioInterop.ClsidPolicyConfigClient;
            var type = Type.GetTypeFromCLSID(clsid);
            if (type is null) return false;
            var policy = Activator.CreateInstance(type) as CoreAudioInterop.IPolicyConfig;
            if (policy is null) return false;

            var hr = policy.SetDefaultEndpoint(deviceId, CoreAudioInterop.ERole.eConsole);
            var hr2 = policy.SetDefaultEndpoint(deviceId, CoreAudioInterop.ERole.eMultimedia);
            var hr3 = policy.SetDefaultEndpoint(deviceId, CoreAudioInterop.ERole.eCommunications);
            // Succeeds if any one role was set; for example, console and multimedia succeeding
            // while communications fails still returns true. The resulting default change arrives
            // separately through OnDefaultDeviceChanged.
            return hr == 0 || hr2 == 0 || hr3 == 0;
        }
        catch (Exception ex)
        {
            App.Log("切换默认音频设备失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>读取主端点标量音量，返回 0–100（% 形式，取整）。</summary>
    public int GetMaster()
    {
        try
        {
            lock (_sync)
            {
                var volume = EnsureEndpointVolumeLocked();
                // -1 marks the volume as unavailable, which callers can tell apart from a real 0
                // %.
                if (volume is null) return -1;
                if (volume.GetMasterVolumeLevelScalar(out var scalar) != 0) return -1;
                // Clamped and then rounded to the nearest percent: a scalar of 0.456 gives 46, and
                // 0.454 gives 45.
                var clamped = Math.Clamp(scalar, 0f, 1f);
                return (int)Math.Round(clamped * 100f);
            }
        }
        catch
        {
            // Only the volume cache is dropped here; the enumerator is kept.
            InvalidateEndpointVolume();
            return -1;
        }
    }

    /// <summary>设置主端点标量音量（0–100%）；<paramref name="percent"/> 超界自动夹紧。</summary>
    public bool SetMaster(int percent)
    {
        try
        {
            lock (_sync)
            {
                var volume = EnsureEndpointVolumeLocked();
                if (volume is null) return false;
                // The percent is clamped before scaling: 150 becomes 1.0, -5 becomes 0.0, and 37
                // becomes 0.37.
                var scalar = (float)(Math.Clamp(percent, 0, 100) / 100.0);
                var context = Guid.Empty;
                return volume.SetMasterVolumeLevelScalar(scalar, ref context) == 0;
            }
        }
        catch
        {
            InvalidateEndpointVolume();
            return false;
        }
    }

    /// <summary>读取主端点静音状态。</summary>
    public bool GetMute()
    {
        try
        {
            lock (_sync)
            {
                var volume = EnsureEndpointVolumeLocked();
                if (volume is null) return false;
                // A failed call and an unmuted endpoint both return false, so the two cases cannot
                // be told apart.
                return volume.GetMute(out var muted) == 0 && muted;
            }
        }
        catch
        {
            InvalidateEndpointVolume();
            return false;
        }
    }

    /// <summary>设置主端点静音状态。</summary>
    public bool SetMute(bool mute)
    {
        try
        {
            lock (_sync)
            {
                var volume = EnsureEndpointVolumeLocked();
                if (volume is null) return false;
                var context = Guid.Empty;
                return volume.SetMute(mute, ref context) == 0;
            }
        }
        catch
        {
            InvalidateEndpointVolume();
            return false;
        }
    }

    /// <summary>
    /// Runs on a pool thread so the Core Audio notification thread returns at once. Replaces the
    /// old endpoint's volume interface with one for the new default (skipped after Dispose), then
    /// raises DefaultChanged outside the lock.
    /// </summary>
    private void OnDefaultDeviceChangedInternal(string defaultDeviceId)
    {
        // 异步投递事件；先重建主音量端点，避免回调线程长持锁。
        _ = Task.Run(() =>
        {
            InvalidateEndpointVolume();
            lock (_sync)
            {
                if (!_disposed) EnsureEndpointVolumeLocked();
            }
            if (!string.IsNullOrEmpty(defaultDeviceId))
                DefaultChanged?.Invoke(defaultDeviceId);
        });
    }

    public void Dispose()
    {
        // Setting the flag first makes a queued startup or rebuild task that has not yet taken the
        // lock skip construction.
        _disposed = true;
        // RCW 封装的 COM 指针由 CLR 统一释放；这里只解注册通知回调。
        InvalidateAll();
    }

    /// <summary>
    /// Forwards device notifications on the thread Core Audio uses, returning 0 from each method.
    /// Adds, removals and state changes all raise the same parameterless DevicesChanged, so
    /// subscribers have to re-enumerate to learn what changed.
    /// </summary>
    [ComVisible(true)]
    private sealed class NotificationClient : CoreAudioInterop.IMMNotificationClient
    {
        private readonly AudioDeviceService _owner;
        public NotificationClient(AudioDeviceService owner) => _owner = owner;

        public int OnDeviceStateChanged(string deviceId, int newState)
        {
            _owner.DevicesChanged?.Invoke();
            return 0;
        }
        public int OnDeviceAdded(string deviceId)
        {
            _owner.DevicesChanged?.Invoke();
            return 0;
        }
        public int OnDeviceRemoved(string deviceId)
        {
            _owner.DevicesChanged?.Invoke();
            return 0;
        }
        /// <summary>
        /// Only eRender with eMultimedia passes the check, so the three role changes made by
        /// SetDefault lead to a single rebuild.
        /// </summary>
        public int OnDefaultDeviceChanged(int flow, int role, string defaultDeviceId)
        {
            // 只关心 eRender + eMultimedia（当前默认输出）。
            if (flow == (int)CoreAudioInterop.EDataFlow.eRender &&
                role == (int)CoreAudioInterop.ERole.eMultimedia)
            {
                _owner.OnDefaultDeviceChangedInternal(defaultDeviceId);
            }
            return 0;
        }
        /// <summary>
        /// Property changes, such as a renamed device, raise no event.
        /// </summary>
        public int OnPropertyValueChanged(string deviceId, CoreAudioInterop.PropertyKey key)
        {
            return 0;
        }
    }

    /// <summary>
    /// Decodes the native notification and raises MasterChanged with the scalar volume and the mute
    /// flag; Core Audio reports changes from any source, including this service's own SetMaster and
    /// SetMute.
    /// </summary>
    [ComVisible(true)]
    private sealed class VolumeCallback : CoreAudioInterop.IAudioEndpointVolumeCallback
    {
        private readonly AudioDeviceService _owner;
        public VolumeCallback(AudioDeviceService owner) => _owner = owner;

        public int OnNotify(IntPtr notifyData)
        {
            var (_, mute, masterVol) = CoreAudioInterop.ReadVolumeNotification(notifyData);
            _owner.MasterChanged?.Invoke(masterVol, mute);
            return 0;
        }
    }
}
