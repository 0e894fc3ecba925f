/*
 * Asks the user to confirm force-ending every process of an application and, on Yes, ends them,
 * returning a status string to show. The plan is prepared on the thread pool, the dialog runs on
 * the caller's thread, and execution goes back to the pool. Nested finally blocks release the plan
 * first and then any hub auto-hide suppression, on every path including errors.
 */
using System.Windows;
using SydaFen.Services;
using SydaFen.Views.Hub;

namespace SydaFen.Views;

internal static class ApplicationEndUi
{
    internal static async Task<string> ConfirmAndEnd(
        FrameworkElement host,
        string name,
        IReadOnlyList<InspectorProcess> members)
    {
        // Null when the host is not inside a hub window, so the outer finally then has nothing to
        // release.
        IDisposable? suppress = (Window.GetWindow(host) as UtilityHubWindow)?.SuppressAutoHide(200);
        try
        {
            ApplicationEndPlan plan = await Task.Run(() => ApplicationEndPlan.Prepare(members));
            try
            {
                // A plan that cannot run returns its own error text, and no dialog is shown.
                if (!plan.CanExecute)
                    return plan.Error;
                string message = $"强制结束整个 {name}？\n\n将处理已核验的 {plan.Count} 个进程，包括同应用进程及其可核验子进程：\n" +
                                 $"{plan.Description}\n\n未保存数据可能丢失，下载、同步、通话或终端任务会中断。建议先正常退出。\n" +
                                 "只处理本次快照，不提升权限，不修改自启或驻留规则。";
                Window owner = Window.GetWindow(host);
                // The default result is No, so pressing Enter or dismissing the box ends nothing.
                MessageBoxResult confirm = owner == null
                    ? MessageBox.Show(
                        message,
                        "结束整个应用 · 高风险",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No)
                    : MessageBox.Show(
                        owner,
                        message,
                        "结束整个应用 · 高风险",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);
                return confirm == MessageBoxResult.Yes
                    ? await Task.Run(plan.Execute)
                    : "已取消，没有结束任何进程。";
            }
            finally
            {
                plan?.Dispose();
            }
        }
        finally
        {
            suppress?.Dispose();
        }
    }
}
