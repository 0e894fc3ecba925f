using System;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 尺寸变更回调接口。小组件实现此接口后，DoubleClickPanel 会在尺寸变化
/// 时调用，让小组件自行决定是刷新布局、切换模式还是启动 / 停止资源。
///
/// 预设值含义（由 <see cref="WidgetSizeTier"/> 枚举定义，以下数值与当前枚举一致）：
/// 0 = Small（1×1）
/// 1 = Surface（1×2）
/// 2 = Half（2×2）
/// 3 = Large（2×4）
/// 4 = Full（4×4）
/// </summary>
public interface IWidgetSizeAware
{
    /// <summary>
    /// 当 Widget 尺寸发生变化时被调用。
    /// </summary>
    /// <param name="preset">新尺寸预设值（参见 <see cref="WidgetSizeTier"/>）。</param>
    void OnSizeChanged(int preset);
}
