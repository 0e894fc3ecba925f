/*
 * Builds a hardware description by running WMI queries for processor, baseboard, BIOS, physical
 * memory and video controllers, then combines the results into one snapshot cached in a static
 * field. GetSnapshot runs the five queries one after another under a lock and stamps the result
 * with UTC time; later calls return the cached object unless forceRefresh is set. GetSnapshotAsync
 * runs the same method on the thread pool, so it shares the lock and the cache. Each query catches
 * its own exceptions and falls back to defaults, so a snapshot is produced even when WMI is
 * unavailable.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SydaFen.Services.Hardware;

public record SystemHardwareSnapshot(
    CpuInfo Cpu,
    MotherboardInfo Motherboard,
    BiosInfo Bios,
    MemoryInfo Memory,
    List<GpuInfo> Gpus,
    DateTime Timestamp);

public static class HardwareInfoService
{
    /// <summary>
    /// Held for the whole query sequence, so a caller that arrives while a refresh is running waits
    /// for it and then receives the new cached snapshot instead of querying again.
    /// </summary>
    private static readonly object _syncLock = new();
    private static SystemHardwareSnapshot? _cachedSnapshot;

    public static SystemHardwareSnapshot GetSnapshot(bool forceRefresh = false)
    {
        lock (_syncLock)
        {
            // The cache is checked inside the lock, so there is no window in which two callers
            // both see an empty cache and both query.
            if (_cachedSnapshot != null && !forceRefresh)
            {
                return _cachedSnapshot;
            }

            var cpu = QueryCpu();
            var motherboard = QueryMotherboard();
            var bios = QueryBios();
            var memory = QueryMemory();
            var gpus = QueryGpu();

            // The timestamp is taken after all five queries have finished.
            _cachedSnapshot = new SystemHardwareSnapshot(cpu, motherboard, bios, memory, gpus, DateTime.UtcNow);
            return _cachedSnapshot;
        }
    }

    public static async Task<SystemHardwareSnapshot> GetSnapshotAsync(bool forceRefresh = false)
    {
        // Task.Run moves the blocking WMI calls off the caller's thread, and ConfigureAwait(false)
        // means the continuation does not resume on a captured context.
        return await Task.Run(() => GetSnapshot(forceRefresh)).ConfigureAwait(false);
    }

    // ------------------------------------------------------------
    //  CPU 
    // ------------------------------------------------------------
    private static CpuInfo QueryCpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Architecture, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Description FROM Win32_Processor");
            // Returns from inside the loop, so only the first Win32_Processor instance is
            // described.
            foreach (ManagementObject obj in searcher.Get())
            {
                string name = (obj["Name"]?.ToString() ?? "Intel/AMD Processor").Trim();
                // Missing values fall back to Environment.ProcessorCount, the logical processor
                // count, so in that case cores and threads report the same number.
                int cores = Convert.ToInt32(obj["NumberOfCores"] ?? Environment.ProcessorCount);
                int threads = Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? Environment.ProcessorCount);
                uint clockMhz = Convert.ToUInt32(obj["MaxClockSpeed"] ?? 0);
                string description = obj["Description"]?.ToString() ?? string.Empty;
                
                // A missing Architecture value defaults to 9, which maps to the x64 label; any
                // code not listed falls back to the current process's architecture.
                int archId = Convert.ToInt32(obj["Architecture"] ?? 9);
                string arch = archId switch
                {
                    0 => "x86 (32-bit)",
                    9 => "x64 (AMD64/Intel64)",
                    12 => "ARM64",
                    _ => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
                };

                return new CpuInfo(name, arch, cores, threads, clockMhz, description);
            }
        }
        catch (Exception ex)
        {
            // After logging, control falls through to the environment-based fallback; an empty
            // result set reaches the same fallback without logging anything.
            App.Log($"QueryCpu WMI 降级: {ex.Message}");
        }

        // 退化到环境变量
        string envName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Standard x64 Processor";
        // A clock speed of 0 marks the speed as unknown.
        return new CpuInfo(envName, System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), Environment.ProcessorCount, Environment.ProcessorCount, 0, "Generic Processor");
    }

    private static MotherboardInfo QueryMotherboard()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard");
            // Only the first baseboard instance is used.
            foreach (ManagementObject obj in searcher.Get())
            {
                string manufacturer = (obj["Manufacturer"]?.ToString() ?? "Default").Trim();
                string product = (obj["Product"]?.ToString() ?? "System Board").Trim();
                string serial = (obj["SerialNumber"]?.ToString() ?? "N/A").Trim();
                return new MotherboardInfo(manufacturer, product, serial);
            }
        }
        catch { }

        // Returned both when the query throws and when it yields no rows.
        return new MotherboardInfo("Generic OEM", "System Board", "N/A");
    }

    // ------------------------------------------------------------
    //  BIOS
    // ------------------------------------------------------------
    private static BiosInfo QueryBios()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SMBIOSBIOSVersion, Manufacturer, ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject obj in searcher.Get())
            {
                string version = (obj["SMBIOSBIOSVersion"]?.ToString() ?? "1.0").Trim();
                string manufacturer = (obj["Manufacturer"]?.ToString() ?? "OEM").Trim();
                // The first eight characters are split 4-2-2 and joined with hyphens; strings
                // shorter than eight characters, including the empty default, pass through
                // unchanged.
                string releaseDateWmi = obj["ReleaseDate"]?.ToString() ?? string.Empty;
                
                // 解析 yyyymmdd000000.000000+000 格式的发布日期
                string date = releaseDateWmi.Length >= 8 
                    ? $"{releaseDateWmi.Substring(0, 4)}-{releaseDateWmi.Substring(4, 2)}-{releaseDateWmi.Substring(6, 2)}" 
                    : releaseDateWmi;

                return new BiosInfo(version, manufacturer, date);
            }
        }
        catch { }

        return new BiosInfo("Standard BIOS", "OEM", "N/A");
    }

    private static MemoryInfo QueryMemory()
    {
        // Capacity and module count accumulate over every Win32_PhysicalMemory instance.
        long totalCapacity = 0;
        int moduleCount = 0;
        var modules = new List<string>();

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Capacity, Speed, MemoryType, DeviceLocator FROM Win32_PhysicalMemory");
            foreach (ManagementObject obj in searcher.Get())
            {
                // A null Capacity counts as 0 bytes, but the module is still counted and listed.
                long capacity = Convert.ToInt64(obj["Capacity"] ?? 0);
                totalCapacity += capacity;
                moduleCount++;

                uint speed = Convert.ToUInt32(obj["Speed"] ?? 0);
                // A module without a DeviceLocator is named from the running count, so the second
                // such module becomes "DIMM 2".
                string slot = obj["DeviceLocator"]?.ToString() ?? $"DIMM {moduleCount}";
                // Bytes are divided by 2^30, so 8589934592 bytes is shown as 8.0 GB.
                double capGb = capacity / (1024.0 * 1024.0 * 1024.0);
                modules.Add($"{slot}: {capGb:0.0} GB @ {speed} MHz");
            }
        }
        catch { }

        // The native fallback runs when WMI threw, returned no rows, or reported only zero
        // capacities.
        if (totalCapacity == 0)
        {
            try
            {
                var memStatus = new SydaFen.Services.Win32.NativeMethods.MEMORYSTATUSEX();
                if (SydaFen.Services.Win32.NativeMethods.GlobalMemoryStatusEx(ref memStatus))
                {
                    // The OS physical-memory total is recorded as a single module entry.
                    totalCapacity = (long)memStatus.ullTotalPhys;
                    moduleCount = 1;
                    modules.Add($"物理内存: {totalCapacity / (1024.0 * 1024.0 * 1024.0):0.0} GB");
                }
            }
            catch { }
        }

        double capGbFinal = totalCapacity / (1024.0 * 1024.0 * 1024.0);
        string labelStr = $"{capGbFinal:0.0} GB";

        // Math.Max keeps SlotCount at least 1, even when both sources failed and the capacity
        // label reads 0.0 GB.
        return new MemoryInfo(totalCapacity, Math.Max(1, moduleCount), labelStr, modules);
    }

    // ------------------------------------------------------------
    //  GPU 
    // ------------------------------------------------------------
    private static List<GpuInfo> QueryGpu()
    {
        var gpus = new List<GpuInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController");
            // Every video controller produces its own entry.
            foreach (ManagementObject obj in searcher.Get())
            {
                string vendor = (obj["Name"]?.ToString() ?? "Video Adapter").Trim();
                long vram = Convert.ToInt64(obj["AdapterRAM"] ?? 0);
                string driver = (obj["DriverVersion"]?.ToString() ?? "N/A").Trim();
                
                // A missing or zero AdapterRAM gets a fixed shared-memory label instead of a size.
                string vramLabel = vram > 0 
                    ? $"{vram / (1024.0 * 1024.0 * 1024.0):0.0} GB" 
                    : "动态共享显存";

                gpus.Add(new GpuInfo(vendor, vram, driver, vramLabel));
            }
        }
        catch { }

        // The placeholder adapter ensures the returned list always has at least one entry, so
        // callers can read the first GPU without checking for an empty list.
        if (gpus.Count == 0)
        {
            gpus.Add(new GpuInfo("Microsoft 基本显示适配器", 0, "N/A", "共享显存"));
        }

        return gpus;
    }
}
