/*
 * Checks the monitor and process-tool policies as plain functions of their inputs. These cover
 * when automatic memory cleaning may run and how hard it may reclaim, the per-day clean counter on
 * disk, CPU busy share with median smoothing, and merging of connected battery devices. They also
 * cover scheduled power times, crash-loop detection, CPU throttling, and the process inspector's
 * grouping, end plans and protection labels. Tests that touch files write into a fresh folder from
 * TempFolder.
 */
using System.IO;
using SydaFen.Services;
using SydaFen.Services.Hardware;

namespace SydaFen.Tests;

public class MonitorTests
{
    /// <summary>
    /// The GUID suffix gives each caller its own empty folder, so counts and crash logs from other
    /// tests cannot leak in.
    /// </summary>
    private static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "monitor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void AutoCleanNeedsRealPressureAndWaitsOutRetryAndCooldown()
    {
        const ulong gb = 1UL << 30;
        // The threshold is clamped to 70..95: 50 acts as 70.
        Assert.True(MemoryAutoCleanPolicy.UnderPressure(true, 72, 16 * gb, 4 * gb, 50));
        // A disabled policy never reports pressure, and an available figure larger than the total
        // counts as no pressure.
        Assert.False(MemoryAutoCleanPolicy.UnderPressure(false, 99, 16 * gb, 1 * gb, 85));
        Assert.False(MemoryAutoCleanPolicy.UnderPressure(true, 90, 16 * gb, 17 * gb, 85));
        // At 80 % used, with only 200 MiB free, the state is critical even though usage is under
        // the threshold.
        Assert.True(MemoryAutoCleanPolicy.Critical(80, 16 * gb, 200UL << 20));
        // 10 s after an attempt and 100 s after an action: max(20 s retry, 80 s cooldown).
        Assert.Equal(80_000, MemoryAutoCleanPolicy.WaitMilliseconds(200_000, 190_000, 100_000, critical: false));
        // In a critical state the retry and cooldown timers are skipped, so the wait is zero.
        Assert.Equal(0, MemoryAutoCleanPolicy.WaitMilliseconds(200_000, 0, 0, critical: true));
    }

    [Fact]
    public void ReclaimPlanTargetsBelowThresholdAndUnknownDiskOnlyTightens()
    {
        const ulong gb = 1UL << 30;
        // 16 GiB with 2 GiB free is 87.5 % used, and reaching exactly 85 % would free only about
        // 410 MiB. The target lies between 700 and 740 MiB, so the plan aims below the threshold
        // rather than onto it.
        var plan = MemoryReclaimPolicy.Create(true, 16 * gb, 2 * gb, 85);
        Assert.Equal(8, plan.MaxProcesses);
        Assert.InRange(plan.TargetBytes, 700L << 20, 740L << 20);
        // With only 100 MiB free, the plan widens to 12 processes and a 64 MiB working-set floor.
        var critical = MemoryReclaimPolicy.Create(true, 16 * gb, 100UL << 20, 85);
        Assert.Equal(12, critical.MaxProcesses);
        Assert.Equal(64L << 20, critical.MinimumWorkingSet);
        // An unknown disk cuts the plan to 2 processes with fixed smaller sizes and times.
        var limited = MemoryReclaimPolicy.LimitForUnknownDisk(plan, critical: false);
        Assert.Equal(new MemoryReclaimPlan(2, 128L << 20, 256L << 20, 1500), limited);
    }

    [Fact]
    public void OnlyACaptionlessWindowCoveringTheScreenBlocksReclamation()
    {
        // The same full-screen rectangle blocks only while the window has no caption. The WorkerW
        // class, or a set third argument, lifts the block.
        Assert.True(MemoryForegroundPolicy.BlocksReclamation("Game", true, false, 0, 0, 1920, 1080, 0, 0, 1920, 1080, caption: false));
        Assert.False(MemoryForegroundPolicy.BlocksReclamation("Game", true, false, 0, 0, 1920, 1080, 0, 0, 1920, 1080, caption: true));
        Assert.False(MemoryForegroundPolicy.BlocksReclamation("WorkerW", true, false, 0, 0, 1920, 1080, 0, 0, 1920, 1080, caption: false));
        Assert.False(MemoryForegroundPolicy.BlocksReclamation("Game", true, true, 0, 0, 1920, 1080, 0, 0, 1920, 1080, caption: false));
    }

    [Fact]
    public void DailyCountIncrementsPerDayAndLeavesACorruptFileAlone()
    {
        var dir = TempFolder();
        var day = new DateTime(2024, 1, 18);
        // A day without a file loads as success with count 0, and each increment is persisted
        // before the next load.
        Assert.Equal((true, 0), DailyCleanCountStore.TryLoad(day, dir));
        Assert.True(DailyCleanCountStore.TryIncrement(day, dir));
        Assert.True(DailyCleanCountStore.TryIncrement(day, dir));
        Assert.Equal((true, 2), DailyCleanCountStore.TryLoad(day, dir));

        var path = Path.Combine(dir, "clean-count-20240119.json");
        // With Count stored as a string, the increment fails and the file stays exactly as
        // written, while ParseJson reads it as 0.
        File.WriteAllText(path, "{\"Count\":\"5\"}");
        Assert.False(DailyCleanCountStore.TryIncrement(new DateTime(2024, 1, 19), dir));
        Assert.Equal("{\"Count\":\"5\"}", File.ReadAllText(path));
        Assert.Equal(0, DailyCleanCountStore.ParseJson("{\"Count\":\"5\"}"));
    }

    [Fact]
    public void CpuSamplerComputesBusyShareAndMedianDropsASpike()
    {
        // The snapshot fields combine as (800 000 + 200 000 − 600 000) / (800 000 + 200 000) = 40
        // %. A first field that shrinks between snapshots gives CounterWentBackwards.
        var outcome = CpuUsageSampler.Compute(new CpuTimesSnapshot(0, 0, 0), new CpuTimesSnapshot(600_000, 800_000, 200_000));
        Assert.True(outcome.IsValid);
        Assert.Equal(40, outcome.Percent, 6);
        Assert.Equal(CpuSampleStatus.CounterWentBackwards,
            CpuUsageSampler.Compute(new CpuTimesSnapshot(10, 10, 10), new CpuTimesSnapshot(5, 20, 20)).Status);

        // The first push has no earlier snapshot and returns null. With alpha 1.0 the returned
        // value is the median itself.
        var sampler = new CpuUsageSampler(alpha: 1.0);
        Assert.Null(sampler.Push(new CpuTimesSnapshot(0, 0, 0)));
        // Intervals of 10%, 90%, 30% busy: the median of the three is 30.
        sampler.Push(new CpuTimesSnapshot(900_000, 1_000_000, 0));
        sampler.Push(new CpuTimesSnapshot(1_000_000, 2_000_000, 0));
        Assert.Equal(30, sampler.Push(new CpuTimesSnapshot(1_700_000, 3_000_000, 0))!.Value, 6);
    }

    [Fact]
    public void BatteryPercentIsTypedAndDevicesAreMergedByContainer()
    {
        // A percentage is read only for type 3 and only within 0..100, so both 101 and type 9 give
        // -1.
        Assert.Equal(55, ConnectedBatteryPolicy.Percent(3, new byte[] { 55 }));
        Assert.Equal(-1, ConnectedBatteryPolicy.Percent(3, new byte[] { 101 }));
        Assert.Equal(-1, ConnectedBatteryPolicy.Percent(9, new byte[] { 55 }));

        var container = Guid.NewGuid();
        var devices = new[]
        {
            new ConnectedBatteryDevice("classic", "Buds", container, true),
            new ConnectedBatteryDevice("le", "Buds LE", container, true),
            new ConnectedBatteryDevice("mouse", "", Guid.Empty, true),
            new ConnectedBatteryDevice("gone", "Old", Guid.NewGuid(), false),
        };
        // The two devices sharing a container become one entry named after the first, taking the
        // container's 80 %. The unnamed, containerless device gets a fallback name and -1, and the
        // disconnected device is dropped.
        var result = ConnectedBatteryPolicy.Select(devices, new Dictionary<Guid, int> { [container] = 80 }, _ => "i");
        Assert.Equal(2, result.Count);
        Assert.Equal(("Buds", 80), (result[0].Name, result[0].BatteryPercent));
        Assert.Equal(("已连接蓝牙设备", -1), (result[1].Name, result[1].BatteryPercent));
    }

    [Fact]
    public void ClockTimeRollsOverToTomorrowOnceItHasPassed()
    {
        // Local times in mid-January, away from any daylight-saving change.
        var now = new DateTimeOffset(new DateTime(2024, 1, 15, 8, 30, 15, DateTimeKind.Local));
        // At 08:30:15 the 08:30 target has just passed and moves to the next day, while 09:00 is
        // still today.
        Assert.Equal(new DateTime(2024, 1, 16, 8, 30, 0), ScheduledShutdownPolicy.ResolveNextOccurrence(now, 8, 30).DateTime);
        Assert.Equal(new DateTime(2024, 1, 15, 9, 0, 0), ScheduledShutdownPolicy.ResolveNextOccurrence(now, 9, 0).DateTime);
        Assert.Equal("将于今天 09:00休眠（约 30 分钟后）",
            ScheduledShutdownPolicy.DescribeTargetTime(now, 9, 0, ScheduledPowerTarget.Sleep).Description);
        // 3661.5 s is 1 h 1 min 1.5 s and is shown as 01:01:02, with the half second counted up.
        // 5000 minutes is cut to MaxMinutes.
        Assert.Equal("01:01:02", ScheduledShutdownPolicy.FormatRemaining(TimeSpan.FromSeconds(3661.5)));
        Assert.Equal(ScheduledShutdownPolicy.MaxMinutes, ScheduledShutdownPolicy.ClampMinutes(5000));
    }

    [Fact]
    public void TwoRecentCrashLogsMakeACrashLoop()
    {
        var dir = TempFolder();
        // An empty or missing folder is no loop, but two crash logs written now are one.
        // Backdating one log by an hour leaves a single recent log, which is not a loop.
        Assert.False(SafeMode.DetectCrashLoop(dir));
        var first = Path.Combine(dir, "crash-1.log");
        File.WriteAllText(first, "x");
        File.WriteAllText(Path.Combine(dir, "crash-2.log"), "x");
        Assert.True(SafeMode.DetectCrashLoop(dir));
        File.SetLastWriteTime(first, DateTime.Now.AddHours(-1));
        Assert.False(SafeMode.DetectCrashLoop(dir));
        Assert.False(SafeMode.DetectCrashLoop(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void SchedulerThrottlesOnlyHiddenSustainedBackgroundLoad()
    {
        // Smart mode needs at least 120 000 ms of sustained load, and one millisecond less is not
        // enough; Eco acts after 60 000 ms. A set last flag, Turbo mode, or a null second argument
        // each rule out throttling.
        Assert.True(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Smart, 3, 120_000, false));
        Assert.False(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Smart, 3, 119_999, false));
        Assert.True(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Eco, 1, 60_000, false));
        Assert.False(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Eco, 50, 600_000, true));
        Assert.False(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Turbo, 50, 600_000, false));
        Assert.False(CpuSchedulerService.ShouldThrottle(CpuScheduleMode.Eco, null, 600_000, false));
        Assert.Equal(80L << 20, CpuSchedulerService.ThrottleThresholdBytes(CpuScheduleMode.Eco));
    }

    [Fact]
    public void InspectorGroupsByFullPathAndRanksMeasuredAppsFirst()
    {
        var chrome = Path.Combine(Path.GetTempPath(), "apps", "chrome.exe");
        var other = Path.Combine(Path.GetTempPath(), "apps", "tool.exe");
        var rows = new[]
        {
            new InspectorProcess(10, "chrome", 1, 100 << 20, 70, "") { ImagePath = chrome },
            new InspectorProcess(11, "chrome", 2, 50 << 20, 45, "") { ImagePath = chrome },
            new InspectorProcess(12, "chrome", 3, 10 << 20, null, "") { ImagePath = chrome },
            new InspectorProcess(20, "tool", 4, 500 << 20, null, "受保护，仅查看") { ImagePath = other },
            new InspectorProcess(30, "nopath", 5, 1 << 20, 1, ""),
        };
        // The three rows with one image path become one app with count 3 and a display name of its
        // own. Their CPU of 70 + 45 = 115 is shown as 100, and the row without a reading sets
        // CpuPartial. The row with no path gets a key built from its first and third values.
        var apps = InspectorApps.Group(rows);
        Assert.Equal(3, apps.Count);
        var browser = apps.Single(a => a.Name == "Google Chrome");
        Assert.Equal((3, 100.0, true), (browser.Count, browser.CpuPercent!.Value, browser.CpuPartial));
        Assert.Equal("闲置时可考虑关闭", browser.Assessment);
        Assert.Equal("受保护 / 仅查看", apps.Single(a => a.Name == "tool").Assessment);
        Assert.Equal("unknown:30:5", apps.Single(a => a.Name == "nopath").Key);

        // By CPU, measured apps come first in descending order and the unmeasured one comes last.
        // By memory, the 500 MiB row leads.
        Assert.Equal(new[] { "Google Chrome", "nopath", "tool" }, InspectorApps.Top(apps, cpu: true).Select(a => a.Name));
        Assert.Equal("tool", InspectorApps.Top(apps, cpu: false)[0].Name);
    }

    [Fact]
    public void EndPlanTakesVerifiedRootsAndTheirLaterStartedDescendants()
    {
        var nodes = new[]
        {
            new ProcessTreeNode(300, 200, 50, "c"),   // grandchild listed before its parent
            new ProcessTreeNode(200, 100, 20, "b"),
            new ProcessTreeNode(100, 1, 10, "app"),
            new ProcessTreeNode(400, 100, 5, "old"),  // started before the root: a reused parent PID
            new ProcessTreeNode(500, 1, 10, "app"),
        };
        // The first seed matches node 100 by name, ignoring case, and by start value 10, so it is
        // verified. The second seed's start value 11 differs from node 500's 10, so that node is
        // not. From 100 the plan takes 200 and then 300, even though 300 is listed first. It does
        // not take 400, whose start value 5 is earlier than its parent's.
        var seeds = new[] { new ProcessTreeNode(100, 0, 10, "APP"), new ProcessTreeNode(500, 0, 11, "app") };
        Assert.Equal(new[] { 100, 200, 300 }, ApplicationEndPlan.Select(nodes, seeds).Select(n => n.Pid).OrderBy(p => p));
    }

    [Fact]
    public void InspectorProtectionNamesTheFirstFailingCheckAndCpuDeltaNormalisesByCores()
    {
        // Each call fails exactly one check, and the label names the first check hit. In order
        // these are pid 4, a mismatch in the third and fourth values, then in the fifth and sixth,
        // a zero seventh value, a protected name, a false first flag, and a null path.
        Assert.Equal("系统/本程序，仅查看", ProcessInspectorService.Protection(4, "x", 1, 1, 1, 1, 9, true, false, "p"));
        Assert.Equal("进程已变更，请刷新", ProcessInspectorService.Protection(50, "x", 1, 2, 1, 1, 9, true, false, "p"));
        Assert.Equal("其他会话，仅查看", ProcessInspectorService.Protection(50, "x", 1, 1, 2, 1, 9, true, false, "p"));
        Assert.Equal("前台/状态未知，仅查看", ProcessInspectorService.Protection(50, "x", 1, 1, 1, 1, 0, true, false, "p"));
        Assert.Equal("受保护，仅查看", ProcessInspectorService.Protection(50, "explorer", 1, 1, 1, 1, 9, true, false, "p"));
        Assert.Equal("受保护，仅查看", ProcessInspectorService.Protection(50, "x", 1, 1, 1, 1, 9, false, false, "p"));
        Assert.Equal("路径未知，仅查看", ProcessInspectorService.Protection(50, "x", 1, 1, 1, 1, 9, true, false, null));

        long second = System.Diagnostics.Stopwatch.Frequency;
        // 5 000 000 CPU units over one Stopwatch second on 4 cores gives 12.5, which matches 100
        // ns ticks (0.5 s / 1 s / 4). A CPU value that falls, or a window of only a tenth of a
        // second, gives null.
        Assert.Equal(12.5, ProcessInspectorService.CpuDelta(0, 5_000_000, 0, second, 4)!.Value, 6);
        Assert.Null(ProcessInspectorService.CpuDelta(10, 5, 0, second, 4));
        Assert.Null(ProcessInspectorService.CpuDelta(0, 5, 0, second / 10, 4));
    }
}
