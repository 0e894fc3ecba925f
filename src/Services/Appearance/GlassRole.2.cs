namespace SydaFen.Services.Appearance;

/// <summary>
/// 玻璃系统的语义角色：
/// Main      控制大面板、Dock、主弹窗的表面。
/// Inset     同一主材质的沉降层，只供保留视觉区的 overlay 背景使用。
/// Readable  高密度文件浏览容器，不使用模糊，但仍应绘制真实边界和圆角表面。
/// </summary>
public enum GlassRole
{
    /// <summary>
    /// Explicit values keep each role's number fixed. Main (0) is the default role.
    /// </summary>
    Main = 0,
    Inset = 1,
    Readable = 2
}
