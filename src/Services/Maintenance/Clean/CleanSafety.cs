namespace SydaFen.Services.Maintenance.Clean
{
    /// <summary>
    /// 清理安全等级（对齐现有 CleanerSafetyLevel）
    /// </summary>
    public enum CleanSafety
    {
        /// <summary>
        /// Same order as CleanerSafetyLevel, so numeric casts map Safe, Suggested and Caution to
        /// Green, Yellow and Red.
        /// </summary>
        Safe,      // 绿区：可安全清理
        Suggested,  // 黄区：建议清理
        Caution  // 红区：谨慎操作
    }
}
