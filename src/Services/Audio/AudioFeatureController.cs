/*
 * Applies the user's audio settings to the system. It caps the master volume per default device,
 * fades the volume in after a default-device switch, decides the volume of newly appearing app
 * sessions, and maps hotkeys and optional volume-key interception to volume actions. The
 * constructor subscribes to AudioDeviceService events and Dispose unsubscribes; ApplySettings must
 * be called to install the hook, join session events and enforce the cap. Cap corrections, fade
 * starts and settings writes that come from service events are posted to the given Dispatcher,
 * which also owns the fade timer.
 */
using System.Windows.Threading;
using SydaFen.Models;

namespace SydaFen.Services.Audio;

/// <summary>
/// 声音功能运行时控制器，负责 DockWindow 生命周期内的全部音频副作用：
/// - 监听 AudioDeviceService 的默认设备 / 主音量变化；
/// - 按当前设备音量上限钳制主音量（超限立即发回）；
/// - 默认输出设备变化时渐入到合规音量；
/// - 响应 AudioSessionService 会话创建事件，对新音频应用按 exe 首次执行决策；
/// - 响应已注册的声音热键（WM_HOTKEY 由容器转发）；
/// - 托管全局音量键拦截（VolumeKeyHook）与会话引用计数。
/// </summary>
internal sealed class AudioFeatureController : IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Replaced by ApplySettings; the hook lambda reads it at call time, so a new step size applies
    /// without reinstalling the hook.
    /// </summary>
    private AppSettings _settings;
    private VolumeKeyHook? _hook;
    private DispatcherTimer? _fadeTimer;
    /// <summary>
    /// Volume levels for the running fade; _fadeIndex points at the next one to apply.
    /// </summary>
    private IReadOnlyList<int> _fadeSteps = Array.Empty<int>();
    private int _fadeIndex;
    /// <summary>
    /// Keeps Acquire and Release paired across repeated ApplySettings calls and Dispose.
    /// </summary>
    private bool _sessionAcquired;
    private bool _disposed;

    public AudioFeatureController(Dispatcher dispatcher, AppSettings settings)
    {
        _dispatcher = dispatcher;
        _settings = settings;

        AudioDeviceService.Shared.MasterChanged += OnMasterChanged;
        AudioDeviceService.Shared.DefaultChanged += OnDefaultChanged;
    }

    /// <summary>设置变化后应用音量键拦截与会话订阅状态，并立即钳制当前主音量。</summary>
    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        if (_disposed) return;

        if (settings.AudioVolumeKeyTakeover)
        {
            // Created only once; later calls just install or uninstall the same hook. The step
            // callback multiplies the sign it receives by the step, which is at least 1.
            _hook ??= new VolumeKeyHook(
                _dispatcher,
                sign => AdjustMasterByStep(sign * Math.Max(1, _settings.AudioVolumeStep)),
                ToggleMasterMute);
            _hook.Install();
        }
        else
        {
            _hook?.Uninstall();
        }

        // Any rule other than "none", compared case-insensitively, needs session-creation events.
        var sessionNeeded = !string.Equals(settings.AudioNewAppRule, "none", StringComparison.OrdinalIgnoreCase);
        if (sessionNeeded && !_sessionAcquired)
        {
            AudioSessionService.Shared.SessionCreated += OnSessionCreated;
            AudioSessionService.Shared.Acquire();
            _sessionAcquired = true;
        }
        else if (!sessionNeeded && _sessionAcquired)
        {
            AudioSessionService.Shared.SessionCreated -= OnSessionCreated;
            AudioSessionService.Shared.Release();
            _sessionAcquired = false;
        }

        // Enforced after each settings change so that a lowered cap takes effect at once, not only
        // on the next volume change.
        EnforceCurrentDeviceLimit();
    }

    /// <summary>当前默认输出设备的有效上限（未设置为 100）。</summary>
    public int GetCurrentDeviceLimit()
    {
        // Stored limits are clamped to 30–100, so 10 acts as 30 and 120 as 100; with no default ID
        // or no entry for it, 100 means no cap.
        var defaultId = AudioDeviceService.Shared.GetDefaultRenderId();
        if (!string.IsNullOrEmpty(defaultId) &&
            _settings.AudioDeviceMaxVolume.TryGetValue(defaultId, out var limit))
            return Math.Clamp(limit, 30, 100);
        return 100;
    }

    /// <summary>按当前默认设备上限钳制主音量；当前音量 ≤ 上限时直接返回。</summary>
    public void EnforceCurrentDeviceLimit()
    {
        var limit = GetCurrentDeviceLimit();
        // With no cap, the volume is not read. A failed read of -1 never exceeds the limit, so
        // nothing is written.
        if (limit >= 100) return;
        var cur = AudioDeviceService.Shared.GetMaster();
        if (cur > limit)
            AudioDeviceService.Shared.SetMaster(limit);
    }

    /// <summary>
    /// Runs on a Core Audio thread and rounds like GetMaster: with a cap of 60, a scalar of 0.604
    /// gives 60 and is left alone, while 0.606 gives 61 and is pulled back. The corrected write
    /// raises another notification, which then falls within the cap.
    /// </summary>
    private void OnMasterChanged(float volScalar, bool muted)
    {
        if (_disposed) return;
        var limit = GetCurrentDeviceLimit();
        if (limit >= 100) return;
        if ((int)Math.Round(Math.Clamp(volScalar, 0f, 1f) * 100f) > limit)
        {
            _dispatcher.BeginInvoke(() => AudioDeviceService.Shared.SetMaster(limit));
        }
    }

    private void OnDefaultChanged(string newDeviceId)
    {
        if (_disposed || !_settings.AudioFadeInEnabled) return;
        // Posted because DefaultChanged is raised on a pool thread, while the fade timer belongs
        // to the dispatcher.
        _dispatcher.BeginInvoke(() => StartFadeIn());
    }

    /// <summary>
    /// 淡入策略：默认输出设备变化时，先把主音量置 0，
    /// 再在固定时长内逐步升到当前音量（受设备上限钳制）。
    /// </summary>
    public void StartFadeIn()
    {
        if (_disposed || !_settings.AudioFadeInEnabled) return;

        var current = AudioDeviceService.Shared.GetMaster();
        // Nothing to fade when the volume is 0 or unreadable (-1).
        if (current <= 0) return;
        var target = AudioPolicy.ClampToLimit(current, GetCurrentDeviceLimit());
        if (target <= 0) return;

        _fadeSteps = AudioPolicy.FadeSteps(target, 1200, 30);
        _fadeIndex = 0;
        // The volume drops to 0 before the first tick, and OnMasterChanged leaves a 0 alone.
        AudioDeviceService.Shared.SetMaster(0);
        _fadeTimer ??= new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = TimeSpan.FromMilliseconds(30) };
        // Removing before adding keeps exactly one handler. Because steps and index are reset, a
        // new switch during a fade restarts it from 0.
        _fadeTimer.Tick -= OnFadeTick;
        _fadeTimer.Tick += OnFadeTick;
        _fadeTimer.Start();
    }

    private void OnFadeTick(object? sender, EventArgs e)
    {
        // The timer stops on the tick after the last level has been applied.
        if (_fadeIndex >= _fadeSteps.Count)
        {
            _fadeTimer?.Stop();
            return;
        }
        AudioDeviceService.Shared.SetMaster(_fadeSteps[_fadeIndex++]);
    }

    private void OnSessionCreated(AppAudioGroup group)
    {
        // System sounds and sessions without an exe path get no decision.
        if (_disposed || group.IsSystemSounds || string.IsNullOrWhiteSpace(group.ExePath)) return;

        var known = _settings.AudioKnownApps.Contains(group.ExePath);
        var decision = AudioPolicy.DecideNewApp(_settings.AudioNewAppRule, known, _settings.AudioNewAppPresetPercent);
        if (decision.Kind == NewAppActionKind.None) return;

        // Volume and mute are applied on the thread that raised the event; only the settings
        // update is posted.
        if (decision.Kind == NewAppActionKind.SetVolume)
            AudioSessionService.Shared.SetGroupVolume(group.Key, decision.VolumePercent);
        else if (decision.Kind == NewAppActionKind.Mute)
            AudioSessionService.Shared.SetGroupMute(group.Key, true);

        // 首次决策后登记为已知应用，避免重复决策。
        _dispatcher.BeginInvoke(() =>
        {
            // Settings are saved only when Add reports a new entry, so an exe whose sessions
            // appear twice before this runs is saved once.
            if (_settings.AudioKnownApps.Add(group.ExePath))
                App.CurrentApp?.SaveSettings();
        });
    }

    /// <summary>
    /// 热键派发入口：按热键 ID 执行对应的音量操作。
    /// </summary>
    public void HandleAudioHotkey(int id)
    {
        // The step is at least 1, so a 0 or negative setting still moves the volume; unlisted IDs
        // fall through and do nothing.
        var step = Math.Max(1, _settings.AudioVolumeStep);
        switch (id)
        {
            case HotkeyService.IdVolUp: // 主音量 +
                AdjustMasterByStep(step);
                break;
            case HotkeyService.IdVolDown: // 主音量 -
                AdjustMasterByStep(-step);
                break;
            case HotkeyService.IdVolMute: // 主音量静音
                ToggleMasterMute();
                break;
            case HotkeyService.IdAppVolUp: // 前台应用音量 +
                AdjustForegroundAppByStep(step);
                break;
            case HotkeyService.IdAppVolDown: // 前台应用音量 -
                AdjustForegroundAppByStep(-step);
                break;
            case HotkeyService.IdAppMute: // 前台应用静音
                ToggleForegroundAppMute();
                break;
            case HotkeyService.IdCycleDevice: // 切换输出设备
                CycleOutputDevice();
                break;
        }
    }

    /// <summary>按步长调整主音量；上调时若处于静音则自动取消静音。</summary>
    public void AdjustMasterByStep(int delta)
    {
        var cur = AudioDeviceService.Shared.GetMaster();
        if (cur < 0) return;
        // A step that would pass the device cap is held at the cap.
        var target = AudioPolicy.ClampToLimit(AudioPolicy.Step(cur, delta), GetCurrentDeviceLimit());
        AudioDeviceService.Shared.SetMaster(target);
        // 调上行时主音量静音 → 一起取消静音，提升体感一致性。
        if (delta > 0 && AudioDeviceService.Shared.GetMute())
            AudioDeviceService.Shared.SetMute(false);
    }

    public void ToggleMasterMute()
    {
        // A failed read counts as unmuted, so the toggle then mutes.
        var muted = AudioDeviceService.Shared.GetMute();
        AudioDeviceService.Shared.SetMute(!muted);
    }

    private static void AdjustForegroundAppByStep(int delta)
    {
        var group = AudioSessionService.Shared.FindGroupForForegroundWindow();
        if (group is null) return;
        // Per-app volume is not limited by the device cap; the unmute check uses the Muted value
        // read before the volume was set.
        var target = AudioPolicy.Step(group.Volume, delta);
        AudioSessionService.Shared.SetGroupVolume(group.Key, target);
        if (delta > 0 && group.Muted)
            AudioSessionService.Shared.SetGroupMute(group.Key, false);
    }

    private static void ToggleForegroundAppMute()
    {
        var group = AudioSessionService.Shared.FindGroupForForegroundWindow();
        if (group is null) return;
        AudioSessionService.Shared.SetGroupMute(group.Key, !group.Muted);
    }

    private static void CycleOutputDevice()
    {
        // The list and the default ID are read separately; nothing is switched when NextDevice
        // returns null or the device that is already the default.
        var devices = AudioDeviceService.Shared.GetRenderDevices();
        var defaultId = AudioDeviceService.Shared.GetDefaultRenderId();
        var next = AudioPolicy.NextDevice(devices, defaultId);
        if (next is not null && !string.Equals(next.Id, defaultId, StringComparison.OrdinalIgnoreCase))
            AudioDeviceService.Shared.SetDefault(next.Id);
    }

    public void Dispose()
    {
        // The flag makes OnSessionCreated, OnDefaultChanged and StartFadeIn return early; the
        // session reference is released only if one was taken.
        _disposed = true;
        _fadeTimer?.Stop();
        _hook?.Dispose();
        AudioDeviceService.Shared.MasterChanged -= OnMasterChanged;
        AudioDeviceService.Shared.DefaultChanged -= OnDefaultChanged;
        if (_sessionAcquired)
        {
            AudioSessionService.Shared.SessionCreated -= OnSessionCreated;
            AudioSessionService.Shared.Release();
            _sessionAcquired = false;
        }
    }
}
