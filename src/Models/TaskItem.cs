/*
 * Defines the task entity as an immutable record. Positional fields hold content and completion
 * state, and init-only properties carry scheduling, reminder, repeat and deletion data, set
 * through object initializers or with-expressions. A with-expression copies the Tags and SubTasks
 * list references, so the old and new records share the same lists.
 */
using System;
using System.Collections.Generic;

namespace SydaFen.Models;

/// <summary>任务中心的核心实体。</summary>
/// <remarks>
/// 结构采用 record + with 更新，便于在界面层实现「勾选完成后替换列表项」而不直接原地可变修改。
/// </remarks>
public record TaskItem(
    Guid Id,
    string Title,
    string NoteMarkdown,
    TaskPriority Priority,
    DateTime? DueDate,
    List<string> Tags,
    List<SubTaskItem> SubTasks,
    TimeSpan? EstimatedDuration,
    TimeSpan ActualSpent,
    bool IsCompleted,
    DateTime CreatedAt,
    DateTime? CompletedAt)
{
    public ScheduleKind Kind { get; init; }
    public DateTime? PlannedStart { get; init; }
    public DateTime? PlannedEnd { get; init; }
    /// <summary>
    /// Defaults to true whenever an initializer or constructor call leaves it unset.
    /// </summary>
    public bool AllDay { get; init; } = true;
    public string Category { get; init; } = "工作";
    public RepeatRule Repeat { get; init; }
    public DateTime? ReminderAt { get; init; }
    public DateTime? ReminderDeliveredAt { get; init; }
    public string LegacyKey { get; init; }
    public Guid? PreviousOccurrenceId { get; init; }
    public bool IsArchived { get; init; }
    public DateTime? DeletedAt { get; init; }
}
