namespace SydaFen.Services.Maintenance;

/// <summary>
/// Ordered by rising risk, so numeric comparison ranks Red highest.
/// </summary>
public enum CleanerSafetyLevel
{
    Green,   // 可安全清理
    Yellow,  // 建议清理
    Red,     // 不建议清理
}
