/*
 * Pure audio-mixer helpers that turn device codes and per-session snapshots into display text,
 * grouped app entries, volume ramps and simple decisions. Every method is static, keeps no shared
 * state and can be called in any order. Session snapshots pass through GroupSessions to become one
 * AppAudioGroup per application, sorted for display. Volumes produced here are kept within 0–100.
 */
namespace SydaFen.Services.Audio;

internal sealed record SessionSnapshot(
    string Key,
    string DisplayName,
    string ExePath,
    uint Pid,
    int Volume,
    bool Muted,
    bool IsActive,
    bool IsSystemSounds);

internal sealed record AppAudioGroup(
    string Key,
    string DisplayName,
    string ExePath,
    IReadOnlyList<uint> Pids,
    int Volume,
    bool Muted,
    bool IsActive,
    bool IsSystemSounds);

internal readonly record struct NewAppDecision(NewAppActionKind Kind, int VolumePercent);

internal static class AudioPolicy
{
    public static string DeviceGlyph(int formFactor) => formFactor switch
    {
        1 => "\uE7F5",
        3 or 5 => "\uE7F6",
        9 => "\uE7F4",
        _ => "\uE767"
    };

    public static string FormatDeviceSubtitle(int formFactor, int sampleRate)
    {
        var type = formFactor switch
        {
            1 => "扬声器",
            3 => "耳机",
            5 => "耳麦",
            9 => "HDMI 显示器",
            _ => "音频设备"
        };
        // A sample rate of 44100 shows as "44.1 kHz"; a zero or negative rate leaves only the
        // device type.
        return sampleRate > 0 ? $"{type} · {sampleRate / 1000.0:0.0} kHz" : type;
    }

    public static IReadOnlyList<AppAudioGroup> GroupSessions(IEnumerable<SessionSnapshot> sessions)
    {
        var buckets = new Dictionary<string, List<SessionSnapshot>>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in sessions)
        {
            // System sounds share one bucket, and sessions with no executable path are keyed by
            // PID so they stay separate. All other sessions merge by path, case-insensitively,
            // through the dictionary's comparer.
            var key = session.IsSystemSounds
                ? "system"
                : string.IsNullOrWhiteSpace(session.ExePath) ? $"pid:{session.Pid}" : session.ExePath;
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<SessionSnapshot>();
                buckets[key] = bucket;
            }
            bucket.Add(session);
        }

        var groups = new List<AppAudioGroup>(buckets.Count);
        foreach (var pair in buckets)
        {
            var (key, bucket) = pair;
            // A bucket is created only when a session is added to it, so it is never empty. Name,
            // path and the system flag come from its first session.
            var first = bucket[0];
            var active = bucket.Any(x => x.IsActive);
            // A group is muted only if all of its sessions are muted, and active if any is.
            // Math.Round rounds halves to even, so volumes of 40 and 61 average 50.5 and give 50.
            var muted = bucket.All(x => x.Muted);
            var averageVolume = (int)Math.Round(bucket.Average(x => x.Volume));
            var pids = bucket.Select(x => x.Pid).Distinct().ToList();
            groups.Add(new AppAudioGroup(
                key,
                first.IsSystemSounds ? "系统声音" : first.DisplayName,
                first.ExePath,
                pids,
                Math.Clamp(averageVolume, 0, 100),
                muted,
                active,
                first.IsSystemSounds));
        }

        // Active groups come first, then groups are ordered by display name, ignoring case under
        // the current culture.
        groups.Sort((a, b) =>
        {
            var active = b.IsActive.CompareTo(a.IsActive);
            return active != 0
                ? active
                : string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase);
        });
        return groups;
    }

    public static int ClampToLimit(int value, int limit)
        => Math.Clamp(value, 0, Math.Clamp(limit, 0, 100));

    public static IReadOnlyList<int> FadeSteps(int target, int durationMs = 1200, int intervalMs = 30)
    {
        var normalized = Math.Clamp(target, 0, 100);
        // With the defaults, 1200 / 30 gives 40 steps. An interval of zero or less is treated as
        // 1, and there is always at least one step.
        var steps = Math.Max(1, durationMs / Math.Max(1, intervalMs));
        var values = new List<int>(steps);
        for (var index = 1; index <= steps; index++)
        {
            var progress = index / (double)steps;
            // Quadratic ease-out: at progress 0.5 the eased value is 0.75, so a target of 80
            // reaches 60 halfway. The ramp always starts from 0.
            var eased = 1 - Math.Pow(1 - progress, 2);
            values.Add((int)Math.Round(normalized * eased));
        }
        // The last step is set exactly to the target so that rounding cannot leave it short.
        values[^1] = normalized;
        return values;
    }

    public static NewAppDecision DecideNewApp(string? rule, bool known, int preset)
    {
        // Known apps and blank rules never trigger an action. Rule names match case-insensitively,
        // and unrecognised rules also give None.
        if (known || string.IsNullOrWhiteSpace(rule))
        {
            return new NewAppDecision(NewAppActionKind.None, 0);
        }

        return rule.ToLowerInvariant() switch
        {
            "preset" => new NewAppDecision(NewAppActionKind.SetVolume, Math.Clamp(preset, 0, 100)),
            "mute" => new NewAppDecision(NewAppActionKind.Mute, 0),
            _ => new NewAppDecision(NewAppActionKind.None, 0)
        };
    }

    public static int Step(int current, int delta) => Math.Clamp(current + delta, 0, 100);

    public static AudioDeviceInfo? NextDevice(IReadOnlyList<AudioDeviceInfo> list, string? currentId)
    {
        if (list.Count == 0) return null;
        if (string.IsNullOrEmpty(currentId)) return list[0];
        for (var index = 0; index < list.Count; index++)
        {
            if (string.Equals(list[index].Id, currentId, StringComparison.OrdinalIgnoreCase))
            {
                // After the last device, the index wraps to the first. An unmatched or empty id
                // also returns the first device, and an empty list returns null.
                return list[(index + 1) % list.Count];
            }
        }
        return list[0];
    }
}
