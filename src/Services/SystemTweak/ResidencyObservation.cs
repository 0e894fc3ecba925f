namespace SydaFen.Services.SystemTweak;

/// <summary>
/// Per-app observation for the tray residency rules: an app is due to end once it has run with no
/// visible window for the threshold without a break. Times are Environment.TickCount64 values.
/// </summary>
internal sealed class ResidencyObservation
{
    private readonly long _thresholdMs;
    private readonly Dictionary<string, long> _windowlessSince = new(StringComparer.OrdinalIgnoreCase);

    public ResidencyObservation(long thresholdMs) => _thresholdMs = thresholdMs;

    public bool ShouldEndApp(string path, bool processRunning, bool windowVisible, long now)
    {
        if (!processRunning || windowVisible)
        {
            _windowlessSince.Remove(path);
            return false;
        }
        if (!_windowlessSince.TryGetValue(path, out var since))
        {
            _windowlessSince[path] = now;
            return false;
        }
        return now - since >= _thresholdMs;
    }

    /// <summary>Forgets apps that are no longer running.</summary>
    public void PruneApps(ISet<string> running)
    {
        foreach (var path in _windowlessSince.Keys.Where(p => !running.Contains(p)).ToList())
            _windowlessSince.Remove(path);
    }

    public void Reset(string path) => _windowlessSince.Remove(path);
}
