/*
 * Sends an app's audio to a chosen output device, one process at a time, through the
 * AudioPolicyConfig activation factory, which is reached with raw combase P/Invoke. GetFactory
 * activates the factory once and caches either the new-layout or the legacy-layout interface in
 * static fields. Every public member then checks those fields in the same order: new layout first,
 * legacy second. SetAppDevice wraps a bare device id in the SWD prefix and suffix before passing
 * it to the factory, and GetAppDevice strips them again when reading it back. Failures are logged
 * and returned as false or null instead of being thrown.
 */
using System.Runtime.InteropServices;

namespace SydaFen.Services.Audio
{
    /// <summary>
    /// 进程级音频路由：把某个应用的声音切到指定输出设备。
    ///
    /// 实现方式 —— 使用 Windows 未公开的 IAudioPolicyConfig 接口，这正是
    /// Win+Ctrl+V “按应用选择声音输出设备” 界面背后的同一套机制。
    ///
    /// 这是非公开接口，微软在几乎每个新版 Windows 上都会轻微调整虚表的排列。
    /// 本类通过激活工厂的 IID 在运行时区分新/旧布局：
    ///   Build 21390 及以上：ab3d4648-e242-459f-b02f-541c70306324
    ///   更早的版本        ：2a59116d-6c4f-45e0-a74f-707e3fef9258
    /// 失败只是静默返回 false，绝不会让应用崩溃。
    /// 缺失该接口的平台会整体退化为“全部走系统默认输出”。
    /// </summary>
    internal static class AudioAppRouting
    {
        // ---- WinRT 字符串 + 运行时类工厂，仅用 P/Invoke，无需 CsWinRT ----
        [DllImport("combase.dll")]
        private static extern int WindowsCreateString(
            [MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out IntPtr hstring);

        /// <summary>
        /// Each HSTRING this class creates, or receives from the factory, is freed through this
        /// call in a finally block.
        /// </summary>
        [DllImport("combase.dll")]
        private static extern int WindowsDeleteString(IntPtr hstring);

        /// <summary>
        /// Returns a pointer into the HSTRING's own buffer together with its character count, so
        /// the text must be copied out before the HSTRING is deleted.
        /// </summary>
        [DllImport("combase.dll")]
        private static extern IntPtr WindowsGetStringRawBuffer(IntPtr hstring, out uint length);

        [DllImport("combase.dll")]
        private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

        /// <summary>
        /// GetFactory picks one of these by OS build, and each matches the Guid attribute on one of
        /// the two interfaces below.
        /// </summary>
        private static readonly Guid Iid21390 = new Guid("ab3d4648-e242-459f-b02f-541c70306324");
        private static readonly Guid IidLegacy = new Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258");

        /// <summary>
        /// Casting the RCW to this type makes the runtime query for the Guid given here, so the
        /// cast succeeds only when the factory exposes this IID.
        /// </summary>
        [ComImport]
        [Guid("ab3d4648-e242-459f-b02f-541c70306324")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioPolicyConfigFactory
        {
            // 必须采用与接口内完全相同的声明顺序。
            [PreserveSig] int GetIids(out uint iidCount, out IntPtr iids);
            [PreserveSig] int GetRuntimeClassName(out IntPtr className);
            [PreserveSig] int GetTrustLevel(out int trustLevel);

            /// <summary>
            /// These placeholder slots take no arguments and are never called. They exist only so
            /// the three methods that are used sit at the right vtable positions, and removing or
            /// reordering any of them would route calls to a different method.
            /// </summary>
            [PreserveSig] int __add_CtxVolumeChange();
            [PreserveSig] int __remove_CtxVolumeChanged();
            [PreserveSig] int __add_RingerVibrateStateChanged();
            [PreserveSig] int __remove_RingerVibrateStateChange();
            [PreserveSig] int __SetVolumeGroupGainForId();
            [PreserveSig] int __GetVolumeGroupGainForId();
            [PreserveSig] int __GetActiveVolumeGroupForEndpointId();
            [PreserveSig] int __GetVolumeGroupsForEndpoint();
            [PreserveSig] int __GetCurrentVolumeContext();
            [PreserveSig] int __SetVolumeGroupMuteForId();
            [PreserveSig] int __GetVolumeGroupMuteForId();
            [PreserveSig] int __SetRingerVibrateState();
            [PreserveSig] int __GetRingerVibrateState();
            [PreserveSig] int __SetPreferredChatApplication();
            [PreserveSig] int __ResetPreferredChatApplication();
            [PreserveSig] int __GetPreferredChatApplication();
            [PreserveSig] int __GetCurrentChatApplications();
            [PreserveSig] int __add_ChatContextChanged();
            [PreserveSig] int __remove_ChatContextChanged();

            // 第二段虚表 —— 确实用到的方法
            [PreserveSig] int SetPersistedDefaultAudioEndpoint(
                uint processId, int flow, int role, IntPtr deviceId);
            [PreserveSig] int GetPersistedDefaultAudioEndpoint(
                uint processId, int flow, int role, out IntPtr deviceId);
            [PreserveSig] int ClearAllPersistedApplicationDefaultEndpoints();
        }

        /// <summary>
        /// The slot list is identical to the interface above and only the Guid differs, so
        /// whichever of the two casts succeeds decides which interface the rest of the class calls.
        /// </summary>
        [ComImport]
        [Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAudioPolicyConfigFactoryLegacy
        {
            // 旧版 IID 下的同一布局（Build 21390 之前）。
            [PreserveSig] int GetIids(out uint iidCount, out IntPtr iids);
            [PreserveSig] int GetRuntimeClassName(out IntPtr className);
            [PreserveSig] int GetTrustLevel(out int trustLevel);

            [PreserveSig] int __add_CtxVolumeChange();
            [PreserveSig] int __remove_CtxVolumeChanged();
            [PreserveSig] int __add_RingerVibrateStateChanged();
            [PreserveSig] int __remove_RingerVibrateStateChange();
            [PreserveSig] int __SetVolumeGroupGainForId();
            [PreserveSig] int __GetVolumeGroupGainForId();
            [PreserveSig] int __GetActiveVolumeGroupForEndpointId();
            [PreserveSig] int __GetVolumeGroupsForEndpoint();
            [PreserveSig] int __GetCurrentVolumeContext();
            [PreserveSig] int __SetVolumeGroupMuteForId();
            [PreserveSig] int __GetVolumeGroupMuteForId();
            [PreserveSig] int __SetRingerVibrateState();
            [PreserveSig] int __GetRingerVibrateState();
            [PreserveSig] int __SetPreferredChatApplication();
            [PreserveSig] int __ResetPreferredChatApplication();
            [PreserveSig] int __GetPreferredChatApplication();
            [PreserveSig] int __GetCurrentChatApplications();
            [PreserveSig] int __add_ChatContextChanged();
            [PreserveSig] int __remove_ChatContextChanged();

            // 第二段虚表 —— 确实用到的方法
            [PreserveSig] int SetPersistedDefaultAudioEndpoint(
                uint processId, int flow, int role, IntPtr deviceId);
            [PreserveSig] int GetPersistedDefaultAudioEndpoint(
                uint processId, int flow, int role, out IntPtr deviceId);
            [PreserveSig] int ClearAllPersistedApplicationDefaultEndpoints();
        }

        /// <summary>
        /// After probing, at most one of these two fields is non-null, because _legacyFactory is
        /// set only when the new-layout cast fails.
        /// </summary>
        private static IAudioPolicyConfigFactory _factory;
        private static IAudioPolicyConfigFactoryLegacy _legacyFactory;
        /// <summary>
        /// This flag is set before activation is attempted, so a failed probe is cached and never
        /// retried for the life of the process.
        /// </summary>
        private static bool _probed;

        /// <summary>是否支持进程级路由（需要 Windows 10 1803+）。</summary>
        public static bool IsAvailable
        {
            // GetFactory runs first because of left-to-right evaluation, so _legacyFactory has
            // already been filled in before it is tested here.
            get { return Environment.OSVersion.Version.Build >= 17134 && (GetFactory() != null || _legacyFactory != null); }
        }

        private static IAudioPolicyConfigFactory GetFactory()
        {
            if (_probed) return _factory;
            _probed = true;

            if (Environment.OSVersion.Version.Build < 17134) return null;

            IntPtr hString = IntPtr.Zero;
            try
            {
                const string cls = "Windows.Media.Internal.AudioPolicyConfig";
                // A nonzero HRESULT when creating the class-name string ends the probe with no
                // factory.
                if (WindowsCreateString(cls, cls.Length, out hString) != 0) return null;

                // For example, build 22631 asks for Iid21390, while build 19045 asks for
                // IidLegacy.
                Guid iid = Environment.OSVersion.Version.Build >= 21390 ? Iid21390 : IidLegacy;
                IntPtr pFactory;
                if (RoGetActivationFactory(hString, ref iid, out pFactory) != 0 || pFactory == IntPtr.Zero)
                    return null;

                try
                {
                    // The RCW holds its own COM reference, so releasing the pointer returned by
                    // RoGetActivationFactory in the finally below does not invalidate the cached
                    // interface.
                    object rcw = Marshal.GetObjectForIUnknown(pFactory);
                    _factory = rcw as IAudioPolicyConfigFactory;
                    _legacyFactory = _factory == null ? rcw as IAudioPolicyConfigFactoryLegacy : null;
                    // Only _factory is returned, so a probe that succeeds with the legacy layout
                    // still yields null here, and callers must test _legacyFactory themselves.
                    return _factory;
                }
                finally
                {
                    Marshal.Release(pFactory);
                }
            }
            catch (Exception ex)
            {
                App.Log("AudioAppRouting 激活失败: " + ex.Message);
                // _probed stays true, so every later call also sees no factory.
                _factory = null;
                return null;
            }
            finally
            {
                if (hString != IntPtr.Zero) WindowsDeleteString(hString);
            }
        }

        /// <summary>
        /// For deviceId "abc", the factory receives
        /// \\?\SWD#MMDEVAPI#abc#{e6327cad-dcec-4949-ae8a-991e976a79d2}, and GetAppDevice removes
        /// the same two parts when reading it back.
        /// </summary>
        private const string SwdPrefix = @"\\?\SWD#MMDEVAPI#";
        private const string SwdSuffix = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";

        /// <summary>把应用组内所有 PID 的输出设备设为 deviceId。</summary>
        public static bool SetAppDevice(AppAudioGroup group, string deviceId)
        {
            try
            {
                var f = GetFactory();
                // GetFactory has to be called before _legacyFactory is read, because the probe is
                // what fills that field.
                if (f == null && _legacyFactory == null) return false;

                IntPtr hDevice = IntPtr.Zero;
                try
                {
                    // A null or empty deviceId skips string creation, so IntPtr.Zero is sent as
                    // the device for every PID.
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        string deviceIdExt = SwdPrefix + deviceId + SwdSuffix;
                        if (WindowsCreateString(deviceIdExt, deviceIdExt.Length, out hDevice) != 0) return false;
                    }

                    // flow: 0=render 1=capture ; role: 0=console 1=multimedia
                    bool any = false;
                    foreach (var pid in group.Pids)
                    {
                        // PID 0 is skipped, so a group that holds only zeros, or no PIDs at all,
                        // returns false.
                        if (pid == 0) continue;
                        int hrC = f != null ? f.SetPersistedDefaultAudioEndpoint(pid, 0, 0, hDevice) : _legacyFactory.SetPersistedDefaultAudioEndpoint(pid, 0, 0, hDevice);
                        int hrM = f != null ? f.SetPersistedDefaultAudioEndpoint(pid, 0, 1, hDevice) : _legacyFactory.SetPersistedDefaultAudioEndpoint(pid, 0, 1, hDevice);
                        // A PID counts as routed if either the console-role call or the
                        // multimedia-role call returns exactly 0. Any other HRESULT, including
                        // positive success codes, is treated as a failure for that role.
                        if (hrC == 0 || hrM == 0) any = true;
                    }
                    // True means at least one PID accepted the change, not that every PID did.
                    return any;
                }
                finally
                {
                    // The wrapped device string is freed after all PIDs are processed, including
                    // when an early return or exception leaves the loop.
                    if (hDevice != IntPtr.Zero) WindowsDeleteString(hDevice);
                }
            }
            catch (Exception ex)
            {
                App.Log("SetAppDevice 失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>读取指定进程当前被指定的输出设备（null=没有专属设置）。</summary>
        public static string GetAppDevice(uint pid)
        {
            if (pid == 0) return null;
            try
            {
                var f = GetFactory();
                if (f == null && _legacyFactory == null) return null;
                IntPtr hDevice;
                // Only the multimedia role of the render flow is read, so a device set for the
                // console role alone is not reported here.
                int hr = f != null ? f.GetPersistedDefaultAudioEndpoint(pid, 0, 1, out hDevice) : _legacyFactory.GetPersistedDefaultAudioEndpoint(pid, 0, 1, out hDevice);
                if (hr != 0 || hDevice == IntPtr.Zero)
                    return null;
                // The HSTRING returned by the factory belongs to this method and is deleted in the
                // finally on every exit path, including the early returns.
                try
                {
                    uint len;
                    IntPtr raw = WindowsGetStringRawBuffer(hDevice, out len);
                    // A null buffer or a zero length is reported as no setting.
                    if (raw == IntPtr.Zero || len == 0) return null;
                    // The length is counted in UTF-16 characters, which is the unit PtrToStringUni
                    // expects.
                    string id = Marshal.PtrToStringUni(raw, (int)len);
                    // The prefix and suffix are removed independently and case-insensitively, so
                    // an id that lacks one of the wrappers still comes back with whatever text
                    // remains.
                    if (id.StartsWith(SwdPrefix, StringComparison.OrdinalIgnoreCase)) id = id.Substring(SwdPrefix.Length);
                    if (id.EndsWith(SwdSuffix, StringComparison.OrdinalIgnoreCase)) id = id.Substring(0, id.Length - SwdSuffix.Length);
                    // An id that is empty or whitespace after stripping is reported as null, the
                    // same as having no setting.
                    return string.IsNullOrWhiteSpace(id) ? null : id;
                }
                finally { WindowsDeleteString(hDevice); }
            }
            catch (Exception ex)
            {
                App.Log("GetAppDevice 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>清除所有应用的专属输出设置（全部恢复跟随系统默认）。</summary>
        public static bool ResetAll()
        {
            try
            {
                var f = GetFactory();
                // Returns true only when the clear call returns 0. With no factory of either
                // layout, it returns false without calling anything.
                return f != null ? f.ClearAllPersistedApplicationDefaultEndpoints() == 0
                    : _legacyFactory != null && _legacyFactory.ClearAllPersistedApplicationDefaultEndpoints() == 0;
            }
            catch (Exception ex)
            {
                App.Log("ResetAll 失败: " + ex.Message);
                return false;
            }
        }
    }
}
