using System.Diagnostics;
using Windows.Devices.Radios;
using Windows.Networking.Connectivity;

namespace SydaFen.Services.Win32;

/// <summary>
/// Wi-Fi and Bluetooth radios for the quick settings, through Windows.Devices.Radios, plus the
/// connected network's SSID and signal from the WLAN connection profile.
/// <see cref="Changed"/> may be raised off the UI thread.
/// </summary>
internal static class RadioService
{
    public enum RadioKind { WiFi, Bluetooth }

    public enum RadioState { Unavailable, Busy, Off, On }

    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    private static long _lastRefreshTick;
    private static bool _accessRequested;

    public static RadioState WiFi { get; private set; } = RadioState.Unavailable;
    public static RadioState Bluetooth { get; private set; } = RadioState.Unavailable;

    /// <summary>The connected Wi-Fi network's name, or empty.</summary>
    public static string WiFiSsid { get; private set; } = string.Empty;

    /// <summary>Signal strength in percent, or -1 when unknown.</summary>
    public static int WiFiSignal { get; private set; } = -1;

    /// <summary>Why the last switch failed, or empty.</summary>
    public static string LastError { get; private set; } = string.Empty;

    public static event Action? Changed;

    /// <summary>Starts a background refresh when the last one is stale; never blocks.</summary>
    public static void QuickProbe() => _ = RefreshAsync();

    /// <summary>Reads both radios and the WLAN profile. Skipped within 3 s of the last read unless forced.</summary>
    public static async Task RefreshAsync(bool force = false)
    {
        long now = Environment.TickCount64;
        if (!force && _lastRefreshTick != 0 && now - _lastRefreshTick < 3000) return;
        if (!await RefreshGate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            _lastRefreshTick = now;
            var radios = await GetRadiosAsync().ConfigureAwait(false);
            WiFi = StateOf(radios, RadioKind.WiFi);
            Bluetooth = StateOf(radios, RadioKind.Bluetooth);
            ReadWlanProfile();
        }
        catch (Exception ex)
        {
            App.Log("RadioService refresh failed: " + ex.Message);
        }
        finally
        {
            RefreshGate.Release();
        }
        RaiseChanged();
    }

    /// <summary>Turns a radio on or off. Returns false (with <see cref="LastError"/>) when Windows refuses.</summary>
    public static async Task<bool> SetAsync(RadioKind kind, bool on)
    {
        var before = kind == RadioKind.WiFi ? WiFi : Bluetooth;
        SetState(kind, RadioState.Busy);
        RaiseChanged();
        bool ok = false;
        try
        {
            var radios = await GetRadiosAsync().ConfigureAwait(false);
            var radio = radios.FirstOrDefault(r => r.Kind == ToWinRt(kind));
            if (radio == null)
            {
                LastError = "未找到设备";
            }
            else
            {
                var status = await radio.SetStateAsync(on ? Windows.Devices.Radios.RadioState.On : Windows.Devices.Radios.RadioState.Off);
                ok = status == RadioAccessStatus.Allowed;
                LastError = ok ? string.Empty : status switch
                {
                    RadioAccessStatus.DeniedByUser => "已被用户拒绝",
                    RadioAccessStatus.DeniedBySystem => "已被系统拒绝",
                    _ => "无法访问无线电"
                };
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        if (!ok) SetState(kind, before);
        await RefreshAsync(force: true).ConfigureAwait(false);
        return ok;
    }

    public static void OpenSystemSettings(RadioKind kind)
    {
        try
        {
            var uri = kind == RadioKind.WiFi ? "ms-settings:network-wifi" : "ms-settings:bluetooth";
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Log("RadioService could not open settings: " + ex.Message);
        }
    }

    private static async Task<IReadOnlyList<Radio>> GetRadiosAsync()
    {
        if (!_accessRequested)
        {
            _accessRequested = true;
            await Radio.RequestAccessAsync();
        }
        return await Radio.GetRadiosAsync();
    }

    private static RadioState StateOf(IReadOnlyList<Radio> radios, RadioKind kind)
    {
        var radio = radios.FirstOrDefault(r => r.Kind == ToWinRt(kind));
        if (radio == null) return RadioState.Unavailable;
        return radio.State switch
        {
            Windows.Devices.Radios.RadioState.On => RadioState.On,
            Windows.Devices.Radios.RadioState.Off or Windows.Devices.Radios.RadioState.Disabled => RadioState.Off,
            _ => RadioState.Unavailable
        };
    }

    private static void ReadWlanProfile()
    {
        string ssid = string.Empty;
        int signal = -1;
        if (WiFi == RadioState.On)
        {
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                if (profile is { IsWlanConnectionProfile: true })
                {
                    ssid = profile.WlanConnectionProfileDetails?.GetConnectedSsid() ?? string.Empty;
                    // Signal bars run 0..5.
                    if (profile.GetSignalBars() is byte bars) signal = Math.Clamp(bars * 20, 0, 100);
                }
            }
            catch { /* no WLAN profile: leave the SSID empty */ }
        }
        WiFiSsid = ssid;
        WiFiSignal = signal;
    }

    private static Windows.Devices.Radios.RadioKind ToWinRt(RadioKind kind) =>
        kind == RadioKind.WiFi ? Windows.Devices.Radios.RadioKind.WiFi : Windows.Devices.Radios.RadioKind.Bluetooth;

    private static void SetState(RadioKind kind, RadioState state)
    {
        if (kind == RadioKind.WiFi) WiFi = state; else Bluetooth = state;
    }

    private static void RaiseChanged()
    {
        try { Changed?.Invoke(); }
        catch (Exception ex) { App.Log("RadioService.Changed handler failed: " + ex.Message); }
    }
}
