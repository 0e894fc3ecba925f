/*
 * Derives a stable, anonymous device identifier, a display name and an OS label for the current
 * Windows machine, computed once per process and reused through Current. The identifier is a
 * lowercase hex SHA-256 hash of a salted machine seed, so only the hash is exposed.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SydaFen.Services.Account;

public static class DeviceIdentityService
{
    public sealed record DeviceInfo(string DeviceId, string DeviceName, string OsVersion);

    private static readonly Lazy<DeviceInfo> Cached = new(CreateCurrent);

    public static DeviceInfo Current => Cached.Value;

    public static string ComputeDeviceId(string machineSeed, string salt = "MomiDesk.Device.v1")
    {
        if (string.IsNullOrWhiteSpace(machineSeed))
            throw new ArgumentException("Machine seed cannot be empty.", nameof(machineSeed));
        // Trimming makes " abc " and "abc" hash to the same ID, while changing the salt changes
        // every ID.
        var payload = Encoding.UTF8.GetBytes(salt + ":" + machineSeed.Trim());
        var hash = SHA256.HashData(payload);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static DeviceInfo CreateCurrent()
    {
        // Falls back to machine name and domain when the registry value is missing or cannot be
        // read.
        var seed = ReadMachineGuid() ?? (Environment.MachineName + "|" + Environment.UserDomainName);
        var id = ComputeDeviceId(seed);
        var name = string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows-PC" : Environment.MachineName.Trim();
        var os = $"Windows {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} ({Environment.OSVersion.Version})";
        return new DeviceInfo(id, name, os);
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key rather than the redirected
            // one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch { return null; }
    }
}
