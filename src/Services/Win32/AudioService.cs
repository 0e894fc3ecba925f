using SydaFen.Services.Audio;

namespace SydaFen.Services.Win32;

/// <summary>Master volume of the default output device, for the quick-settings slider.</summary>
internal static class AudioService
{
    public static bool SetVolumePercent(int percent) => AudioDeviceService.Shared.SetMaster(Math.Clamp(percent, 0, 100));

    /// <summary>1 when muted, 0 when not, -1 when the endpoint cannot be read.</summary>
    public static int GetMuted()
    {
        if (AudioDeviceService.Shared.GetMaster() < 0) return -1;
        return AudioDeviceService.Shared.GetMute() ? 1 : 0;
    }

    public static bool SetMuted(bool muted) => AudioDeviceService.Shared.SetMute(muted);
}
