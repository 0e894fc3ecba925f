/*
 * Immutable record of one pomodoro session; TaskId is null when no task is linked, and Duration is
 * stored alongside StartTime and EndTime.
 */
using System;

namespace SydaFen.Models;

public record PomodoroSessionRecord(
    Guid            Id,
    Guid?           TaskId,
    string          Topic,
    string          Tag,
    DateTime        StartTime,
    DateTime        EndTime,
    TimeSpan        Duration);
