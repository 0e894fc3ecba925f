using System;

namespace SydaFen.Models;

/// <summary>
/// 任务微件的子任务项。
/// </summary>
public record SubTaskItem(Guid Id, string Title, bool IsCompleted);
