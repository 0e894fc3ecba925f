/*
 * Asks the user to confirm force-ending a whole application, then ends it: a plan is built from
 * the given processes on a worker thread, and the plan's error, a cancel message or the result of
 * running the plan is returned as text.
 */
using System.Windows;

namespace SydaFen.Views;

internal static class ApplicationEndUi
{
    internal static async Task<string> ConfirmAndEnd(
        FrameworkElement host, string name,
        IReadOnlyList<Services.InspectorProcess> members)
    {
        // The hub's hide suppression is disposed only when the method returns, so it covers both
        // awaits and the modal box while the user decides.
        using var suppress = (System.Windows.Window.GetWindow(host) as Hub.UtilityHubWindow)?.SuppressAutoHide(200);
        using SydaFen.Services.ApplicationEndPlan plan = await Task.Run(() =>
            SydaFen.Services.ApplicationEndPlan.Prepare(members));
        if (!plan.CanExecute)
            return plan.Error;
        string prompt =
            $"强制结束整个 {name}？\n\n" +
            $"将处理已核验的 {plan.Count} 个进程，包括同应用进程及其可核验子进程：\n" +
            $"{plan.Description}\n\n" +
            "未保存数据可能丢失，下载、同步、通话或终端任务会中断。建议先正常退出。\n" +
            "只处理本次快照，不提升权限，不修改自启或驻留规则。";
        Window? owner = System.Windows.Window.GetWindow(host);
        MessageBoxResult choice = owner is null
            ? System.Windows.MessageBox.Show(prompt, "结束整个应用 · 高风险",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : System.Windows.MessageBox.Show(owner, prompt, "结束整个应用 · 高风险",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return choice == MessageBoxResult.Yes
            ? await Task.Run(plan.Execute)
            : "已取消，没有结束任何进程。";
    }
}
