/*
 * Immutable records pairing an island page with module display text, and a device's battery level
 * and charging state.
 */
using System.Windows;
using System.Windows.Controls;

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
