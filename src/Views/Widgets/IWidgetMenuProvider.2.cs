using System.Windows.Controls;

namespace SydaFen.Views.Widgets;

/// <summary>
/// 右键菜单扩展接口。Widget 控件实现此接口后，自己向传入的菜单里追加
/// 项目，DoubleClickPanel 不需要知道这个 View 的具体类型。菜单里独有
/// 的命令（例如纸风格添加 / 删除内容、方格本改格高）通过此接口挂进去。
/// </summary>
public interface IWidgetMenuProvider
{
    /// <summary>让控件把它独有的菜单项加入 <paramref name="menu"/>。</summary>
    void AddMenuItems(ContextMenu menu);
}
