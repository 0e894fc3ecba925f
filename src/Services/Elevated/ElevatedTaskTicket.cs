/*
 * Defines the JSON ticket that describes one elevated task and the receipt that reports its
 * outcome. ActionType selects which of the optional ticket fields apply; the rest stay null, false
 * or zero.
 */
namespace SydaFen.Services.Elevated;

/// <summary>
/// 提权任务的请求参数票据 (JSON 结构)
/// </summary>
public class ElevatedTaskTicket
{
    /// <summary>
    /// Each ticket gets a new GUID in the 32-hex-digit "N" format, with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ElevatedActionType ActionType { get; set; }

    // 通用参数
    public string? TargetKeyPath { get; set; }
    public string? ValueName { get; set; }
    public string? ValueData { get; set; }
    public string? ValueKind { get; set; } // "DWord", "QWord", "String", "Binary"
    public string? OldKeyName { get; set; }
    public string? NewKeyName { get; set; }
    public string? ServiceName { get; set; }
    public int ServiceStartType { get; set; } // 4 = Disabled, 3 = Demand, 2 = Auto
    public bool EnableReservedStorage { get; set; }
    public string? SourcePath { get; set; }
    public string? DestPath { get; set; }

    // 系统清理（SystemCleanup）参数
    public string[]? CleanupOperations { get; set; }
    public bool CleanupDeep { get; set; }
    public string? HibernationMode { get; set; }
}

/// <summary>
/// 提权任务的执行结果回执 (JSON 结构)
/// </summary>
public class ElevatedTaskResult
{
    /// <summary>
    /// Only Success is always meaningful; ErrorMessage and Output are null when not set.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Output { get; set; }
}
