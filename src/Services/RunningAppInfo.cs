namespace SydaFen.Services;

/// <summary>
/// One running application as the dock sees it: the processes sharing one executable path
/// (or a single process without a path, keyed "pid:N") and their top-level windows.
/// </summary>
public sealed class RunningAppInfo
{
    /// <summary>The first process met for this app.</summary>
    public uint Pid { get; set; }

    /// <summary>The executable path, or "pid:N" when the path could not be read.</summary>
    public string AppKey { get; set; } = string.Empty;

    public string ProcessName { get; set; } = string.Empty;

    public string ExePath { get; set; } = string.Empty;

    /// <summary>The AppUserModelID of a packaged app, else empty.</summary>
    public string Aumid { get; set; } = string.Empty;

    public string MainTitle { get; set; } = string.Empty;

    public List<nint> Windows { get; set; } = new();

    public List<uint> Pids { get; set; } = new();
}
