using System.Windows;
using SydaFen.Services;
using SydaFen.Services.Hardware;

namespace SydaFen;

/// <summary>[monitor]: system readings, memory optimizer, CPU scheduler, process snapshots, the
/// island's system monitor, scheduled shutdown, and the safe-mode offer after a crash loop.</summary>
public partial class App
{
    public SystemInfoService SystemInfo { get; private set; } = null!;
    public MemoryOptimizerService MemoryOptimizer { get; private set; } = null!;
    public CpuSchedulerService CpuScheduler { get; private set; } = null!;
    public ProcessSnapshotProvider ProcessSnapshots { get; private set; } = null!;
    public IslandSystemMonitorService IslandMonitor { get; private set; } = null!;

    /// <summary>
    /// Two or more crash logs (written by the crash handlers into DataFolder) within 30 minutes
    /// offer safe mode for this run: glass, CPU scheduling, auto clean and dock magnification off.
    /// </summary>
    partial void CheckSafeMode()
    {
        if (!SafeMode.DetectCrashLoop(DataFolder)) return;
        var answer = MessageBox.Show(
            "程序在最近 30 分钟内多次异常退出。\n\n是否以安全模式启动？本次运行将关闭液态玻璃、CPU 调度、自动内存清理与 Dock 放大动画。",
            "安全模式", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
        if (answer == MessageBoxResult.Yes) SafeMode.Activate("最近 30 分钟内多次崩溃");
    }

    partial void StartMonitorServices()
    {
        SystemInfo = new SystemInfoService();
        MemoryOptimizer = new MemoryOptimizerService(SystemInfo);
        MemoryOptimizer.SetAutoClean(Settings.MemoryAutoCleanEnabled, Settings.MemoryAutoCleanThreshold);
        CpuScheduler = new CpuSchedulerService();
        CpuScheduler.InitFromSettings(Settings);
        ProcessSnapshots = new ProcessSnapshotProvider();
        IslandMonitor = new IslandSystemMonitorService();
        StartScheduledShutdown();
        OnExit(() =>
        {
            IslandMonitor.Dispose();
            ProcessSnapshots.Dispose();
            // Gives back every priority/EcoQoS lease the scheduler holds.
            CpuScheduler.Dispose();
            MemoryOptimizer.Dispose();
            SystemInfo.Dispose();
            SystemInfoService.DisposeStaticCounters();
        });
    }

    /// <summary>In App.Monitor.Power.cs: the scheduled shutdown and its 60 s warning card.</summary>
    partial void StartScheduledShutdown();
}
