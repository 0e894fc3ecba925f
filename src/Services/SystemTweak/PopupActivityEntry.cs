/*
 * Immutable snapshot of one observed popup: owning app, window details, observation time and
 * whether it was blocked.
 */
using System;
using System.Windows.Media;

namespace SydaFen.Services.SystemTweak;

public sealed record PopupActivityEntry(
    string Key,
    string AppName,
    string ExePath,
    ImageSource? Icon,
    string WindowTitle,
    string SizeLabel,
    string PlacementHint,
    DateTime ObservedAt,
    bool Blocked);
