using System;
using System.Collections.Generic;

namespace SydaFen.Services;

/// <summary>One connected Bluetooth container.</summary>
internal sealed record ConnectedBatteryDevice(
    string Id,
    string Name,
    Guid Container,
    bool Connected);

/// <summary>Pure battery parsing and connected-device selection for the battery
/// menu.</summary>
internal static class ConnectedBatteryPolicy
{
    /// <summary>Parses a typed percentage value. Unknown type or impossible
    /// range is an explicit "unreadable" (-1), not 0%.</summary>
    internal static int Percent(uint type, byte[] value) => type switch {
        2 or 3 when value.Length == 1 && value[0] <= 100 => value[0],
        4 when value.Length == 2 => BitConverter.ToInt16(value, 0) is >= 0 and <= 100
            ? BitConverter.ToInt16(value, 0) : -1,
        5 when value.Length == 2 && BitConverter.ToUInt16(value, 0) <= 100 =>
            BitConverter.ToUInt16(value, 0),
        6 when value.Length == 4 && BitConverter.ToInt32(value, 0) is >= 0 and <= 100 =>
            BitConverter.ToInt32(value, 0),
        7 when value.Length == 4 && BitConverter.ToUInt32(value, 0) <= 100 =>
            (int)BitConverter.ToUInt32(value, 0),
        _ => -1
    };

    /// <summary>
    /// Anything outside 0–100, including the -1 marker, is shown as unknown instead of a
    /// percentage.
    /// </summary>
    internal static string Label(int percent) =>
        percent is >= 0 and <= 100 ? $"{percent}%" : "电量未知";

    /// <summary>Keeps the first connected device per container key and attaches
    /// only a valid battery value for that container.</summary>
    internal static List<BluetoothDeviceInfo> Select(
        IEnumerable<ConnectedBatteryDevice> devices,
        IReadOnlyDictionary<Guid, int> batteries,
        Func<string, string> icon)
    {
        // Keys are compared case-insensitively, so IDs that differ only in case count as one
        // device.
        HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
        List<BluetoothDeviceInfo> result = [];

        foreach (var device in devices) {
            if (!device.Connected || string.IsNullOrWhiteSpace(device.Id)) {
                continue;
            }

            // Devices without a container GUID fall back to their own Id as the key, so they are
            // never merged with each other on an empty GUID.
            string key = device.Container != Guid.Empty
                ? device.Container.ToString("D")
                : device.Id;
            // When keys repeat, only the first connected device in input order is kept.
            if (!keys.Add(key)) {
                continue;
            }

            // A battery value is used only when the device has a container and the stored value is
            // in 0–100; otherwise -1 means unknown.
            int battery = device.Container != Guid.Empty &&
                batteries.TryGetValue(device.Container, out int value) &&
                value is >= 0 and <= 100 ? value : -1;
            string name = string.IsNullOrWhiteSpace(device.Name)
                ? "已连接蓝牙设备"
                : device.Name;
            result.Add(new BluetoothDeviceInfo(name, battery, icon(name), key));
        }

        return result;
    }
}
