/*
 * Checks the Windows-side policies: grouping of audio sessions into apps, the rule for newly seen
 * apps, fade-in volume steps, cycling output devices, parsing packaged-app paths, hotkey matching
 * and repeat suppression, and icons for empty paths. Sessions come from a helper with a fixed key
 * and app name, so only the fields under test vary.
 */
using SydaFen.Services;
using SydaFen.Services.Audio;
using SydaFen.Services.Win32;

namespace SydaFen.Tests;

public class Win32Tests
{
    private static SessionSnapshot Session(string exe, uint pid, int volume, bool muted, bool active, bool system = false)
        => new("k", "App", exe, pid, volume, muted, active, system);

    [Fact]
    public void AudioSessionsGroupByPathIgnoringCaseAndByPidWhenPathless()
    {
        // Paths match case-insensitively, so the first two merge; pathless sessions split by pid,
        // so 7 and 8 stay apart, and the system session forms its own group, giving four in all.
        var groups = AudioPolicy.GroupSessions(new[]
        {
            Session(@"C:\Apps\a.exe", 1, 33, muted: true, active: false),
            Session(@"c:\APPS\A.EXE", 2, 34, muted: false, active: true),
            Session("", 7, 50, muted: true, active: false),
            Session("", 8, 50, muted: true, active: false),
            Session("", 0, 100, muted: false, active: false, system: true),
        });

        Assert.Equal(4, groups.Count);
        var merged = groups[0];
        Assert.Equal(new uint[] { 1, 2 }, merged.Pids);
        Assert.Equal(34, merged.Volume);          // 33.5 rounds half to even
        Assert.False(merged.Muted);               // muted only when every session is
        Assert.True(merged.IsActive);             // active groups sort first
        Assert.Contains(groups, g => g.IsSystemSounds && g.DisplayName == "系统声音");
    }

    [Fact]
    public void NewAppRuleActsOnlyOnUnknownAppsAndClampsThePreset()
    {
        // The rule acts only on apps not yet known, and the mode name is matched without regard to
        // case.
        Assert.Equal(NewAppActionKind.None, AudioPolicy.DecideNewApp("mute", known: true, 50).Kind);
        Assert.Equal(NewAppActionKind.Mute, AudioPolicy.DecideNewApp("MUTE", known: false, 50).Kind);
        // A preset above 100 is clamped to 100, and an unrecognised mode does nothing.
        Assert.Equal(new NewAppDecision(NewAppActionKind.SetVolume, 100), AudioPolicy.DecideNewApp("preset", false, 150));
        Assert.Equal(NewAppActionKind.None, AudioPolicy.DecideNewApp("louder", false, 50).Kind);
    }

    [Fact]
    public void FadeInEasesOutAndEndsExactlyOnTarget()
    {
        // With the defaults the fade has 40 steps, rising from 4 and ending exactly on 80.
        var steps = AudioPolicy.FadeSteps(80);
        Assert.Equal(40, steps.Count);
        Assert.Equal(4, steps[0]);
        Assert.Equal(80, steps[^1]);
        // The 120 target is clamped, and even a duration shorter than one interval still yields
        // exactly one step of 100.
        Assert.Single(AudioPolicy.FadeSteps(120, durationMs: 10, intervalMs: 30), 100);
    }

    [Fact]
    public void NextDeviceWrapsAndRestartsOnUnknownId()
    {
        var list = new[] { new AudioDeviceInfo("a", "A", 1, 48000, true), new AudioDeviceInfo("b", "B", 3, 44100, false) };
        // Ids match case-insensitively, so "B" is the last device and wraps to "a"; an unknown id
        // restarts at the first, and an empty list gives null.
        Assert.Equal("a", AudioPolicy.NextDevice(list, "B")!.Id);
        Assert.Equal("a", AudioPolicy.NextDevice(list, "gone")!.Id);
        Assert.Null(AudioPolicy.NextDevice(Array.Empty<AudioDeviceInfo>(), "a"));
    }

    [Fact]
    public void WindowsAppsPathGivesFamilyNameAndSubPath()
    {
        Assert.True(PackagedAppResolver.TryParseWindowsAppsPath(
            @"C:\Program Files\WindowsApps\Microsoft.WindowsTerminal_1.20.1_x64__8wekyb3d8bbwe\wt.exe",
            out var family, out var sub));
        // The family name keeps the package name and the publisher id after the double underscore,
        // dropping version and architecture, and the sub-path is what follows the package folder.
        Assert.Equal("Microsoft.WindowsTerminal_8wekyb3d8bbwe", family);
        Assert.Equal("wt.exe", sub);

        // A folder without the publisher segment, or a path outside WindowsApps, is not parsed.
        Assert.False(PackagedAppResolver.TryParseWindowsAppsPath(@"C:\Program Files\WindowsApps\NoPublisher_1.0\x.exe", out _, out _));
        Assert.False(PackagedAppResolver.TryParseWindowsAppsPath(@"C:\Tools\app.exe", out _, out _));
    }

    [Fact]
    public void HotkeysMatchExactModifiersAndDropRepeatsWithinTheWindow()
    {
        const uint ctrl = HotkeyService.ModControl, shift = HotkeyService.ModShift;
        Assert.True(HotkeyService.MatchesKeyAndModifiers(0x41, ctrl, 0x41, ctrl));
        // Modifiers must match exactly, and a zero key never matches.
        Assert.False(HotkeyService.MatchesKeyAndModifiers(0x41, ctrl | shift, 0x41, ctrl));
        Assert.False(HotkeyService.MatchesKeyAndModifiers(0, 0, 0, 0));

        // A last trigger of 0 means nothing has fired yet; 200 ms apart is inside the repeat
        // window and 250 ms is outside it.
        Assert.False(HotkeyService.ShouldDeduplicateTrigger(0, 100));
        Assert.True(HotkeyService.ShouldDeduplicateTrigger(10_000, 10_200));
        Assert.False(HotkeyService.ShouldDeduplicateTrigger(10_000, 10_250));
        // A zero key formats as the not-set label whatever the modifiers are.
        Assert.Equal("未设置", HotkeyService.Format(ctrl, 0));
    }

    [Fact]
    public void IconForAnEmptyPathWithoutFallbackIsNull()
    {
        Assert.Null(IconService.GetIconSource(null));
        Assert.Null(IconService.GetIconSource(string.Empty));
    }
}
