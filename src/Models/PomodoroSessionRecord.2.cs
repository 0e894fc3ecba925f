using System;

namespace SydaFen.Models;

/// <summary>一次番茄专注完整记录（不可变）。</summary>
public record PomodoroSessionRecord(
    Guid Id,
    Guid? TaskId,
    string Topic,
    string Tag,
    DateTime StartTime,
    DateTime EndTime,
    TimeSpan Duration);
