/*
 * Immutable positional records, one per hardware component, filled from WMI fields or fallback
 * defaults; memory and GPU sizes are carried both as raw byte counts and as preformatted GB
 * labels.
 */
namespace SydaFen.Services.Hardware;

public record CpuInfo(String Name, String Architecture, Int32 NumberOfCores, Int32 NumberOfLogicalProcessors, UInt32 MaxClockSpeedMhz, String Description);

public record MotherboardInfo(String Manufacturer, String Product, String SerialNumber);

public record BiosInfo(String Version, String Manufacturer, String ReleaseDate);

public record MemoryInfo(Int64 TotalCapacityBytes, Int32 SlotCount, String FormattedCapacity, List<String> Modules);

public record GpuInfo(String Name, Int64 AdapterRamBytes, String DriverVersion, String FormattedRam);
