/*
 * Immutable record of a Bluetooth device's name, battery percent, icon glyph and optional id.
 */
namespace SydaFen.Services;

public sealed record BluetoothDeviceInfo(
    string Name,
    int BatteryPercent,
    string IconGlyph,
    string DeviceId = "");
