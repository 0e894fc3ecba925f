namespace SydaFen.Services.Audio;

/// <summary>音频输出设备（Core Audio WASAPI 端点）摘要。</summary>
internal sealed record AudioDeviceInfo(
    string Id,
    string Name,
    int FormFactor,
    int SampleRate,
    bool IsDefault);
