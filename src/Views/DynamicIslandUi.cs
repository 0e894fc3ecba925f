/*
 * Immutable records describing a Dynamic Island module and a device battery alert.
 */
using SydaFen.Services;

namespace SydaFen.Views;

internal sealed record IslandModuleDescriptor(
    DynamicIslandPage Page,
    string Key,
    string Title,
    string Glyph,
    string Description);

internal sealed record BatteryAlertTarget(
    string DeviceId,
    string DisplayName,
    int Percent,
    bool IsCharging);
