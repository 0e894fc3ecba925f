using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SydaFen.Services.Account;

/// <summary>
/// Provides a stable, privacy-friendly device identifier for the current Windows physical machine.
/// The returned DeviceId is a salted SHA-256 hash and never exposes raw hardware identifiers.
/// </summary>
public static class DeviceIdentityService
{
    /// <summary>
    /// Lazy builds the identity once per process, so every caller sees the same DeviceId even if
    /// registry values change while the app runs.
    /// </summary>
    private static readonly Lazy<DeviceInfo> Cached = new(CreateCurrent);

    /// <summary>
    /// Gets the current machine's cached device identity information.
    /// </summary>
    public static DeviceInfo Current => Cached.Value;

    public sealed record DeviceInfo(string DeviceId, string DeviceName, string OsVersion);

    /// <summary>
    /// Computes a 64-hex lowercase salted SHA-256 DeviceId from a machine seed (e.g. MachineGuid, ProductId, CpuId).
    /// </summary>
    public static string ComputeDeviceId(string machineSeed, string salt = "MomiDesk.Device.v1")
    {
        if (string.IsNullOrWhiteSpace(machineSeed))
            throw new ArgumentException("Machine seed cannot be empty.", nameof(machineSeed));

        // The seed is trimmed before hashing, so "abc" and " abc " give the same ID; changing the
        // salt or the ":" separator changes every DeviceId.
        var saltedInput = salt + ":" + machineSeed.Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(saltedInput));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static DeviceInfo CreateCurrent()
    {
        // If MachineGuid cannot be read, the seed falls back to machine and domain name, so
        // renaming the computer would change the ID.
        var machineGuid = ReadRegistryValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")
            ?? Environment.MachineName + "|" + Environment.UserDomainName;

        // Missing values become empty segments rather than being dropped, so the seed always has
        // three "|"-separated parts.
        var cpuId = ReadRegistryValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "";
        var productId = ReadRegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId") ?? "";

        var seed = $"{machineGuid}|{cpuId}|{productId}";
        var deviceId = ComputeDeviceId(seed);

        var machineName = string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows-PC" : Environment.MachineName.Trim();

        var osName = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        var osVersion = $"Windows {osName} ({Environment.OSVersion.Version})";

        return new DeviceInfo(deviceId, machineName, osVersion);
    }

    private static string? ReadRegistryValue(string subKey, string valueName)
    {
        try
        {
            // Forcing the 64-bit view makes a 32-bit process read the same keys as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey);
            return key?.GetValue(valueName)?.ToString()?.Trim();
        }
        catch
        {
            // Fall back if registry access is restricted or unavailable.
            return null;
        }
    }
}
