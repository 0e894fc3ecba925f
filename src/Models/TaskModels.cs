/*
 * Defines immutable records for a task and its checklist sub-items; each task carries notes,
 * priority, due date, tags, time tracking and completion, plus init-only calendar, repeat,
 * reminder, import, archive and soft-delete fields.
 */
using System;
using System.Collections.Generic;

namespace SydaFen.Models;

/// <summary>
/// Sub-items have their own completion flag, separate from the parent task's IsCompleted.
/// </summary>
public record SubTaskItem(Guid Id, string Title, bool IsCompleted);

/// <summary>
/// Record equality compares the Tags and SubTasks lists by reference, so two tasks with identical
/// list contents are unequal. An omitted CreatedAt is DateTime.MinValue, not the current time.
/// </summary>
public record TaskItem(
    Guid Id,
    string Title,
    string NoteMarkdown = "",
    TaskPriority Priority = TaskPriority.Medium,
    DateTime? DueDate = null,
    List<string> Tags = default!,              // 使用 null 可靠性，后面构造时补默认空 List
    List<SubTaskItem> SubTasks = default!,     // 同上
    TimeSpan? EstimatedDuration = null,        // 预计耗时（可选）
    TimeSpan ActualSpent = default!,           // 实际花费时间（默认为 0）
    bool IsCompleted = false,
    DateTime CreatedAt = default,              // 创建时间
    DateTime? CompletedAt = null)              // 完成时间（可选）
{
    /// <summary>
    /// New tasks default to the Note kind unless another kind is set.
    /// </summary>
    public ScheduleKind Kind { get; init; } = ScheduleKind.Note;

    // 计划开始/结束时间（日历使用）
    public DateTime? PlannedStart { get; init; }
    public DateTime? PlannedEnd { get; init; }

    // 是否全天事件（影响日历显示，不影响备忘）
    public bool AllDay { get; init; } = true;

    // 分组
    public string? Category { get; init; } = "工作";

    // 重复规则（只在 Repeat 时生效）
    public RepeatRule Repeat { get; init; } = RepeatRule.None;

    // 提醒
    public DateTime? ReminderAt { get; init; }
    public DateTime? ReminderDeliveredAt { get; init; }

    // 迁移/追溯
    public string? LegacyKey { get; init; }           // 旧 SydaFen 的 key（用于导入去重）
    public Guid? PreviousOccurrenceId { get; init; }  // 上一个重复实例（形成系列）

    // 归档（Done 长期保留靠它）
    public bool IsArchived { get; init; } = false;

    // 回收站（软删除）
    public DateTime? DeletedAt { get; init; }
}
