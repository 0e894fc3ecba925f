/*
 * Starts launcher targets through the shell and sends the dock's reserved keys to app-level
 * toggles. A start failure shows a warning box instead of throwing. AppItem and ordinary DockItem
 * launches end in the string overload, which passes the target through PackagedAppResolver before
 * Process.Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using SydaFen.Models;
using SydaFen.Services.Win32;

namespace SydaFen.Services
{
    internal static class LauncherService
    {
        public static void Launch(string targetPath, string arguments = "")
        {
            // A null or empty target returns silently, with no message shown.
            if (string.IsNullOrEmpty(targetPath)) return;
            try
            {
                // The resolver may rewrite both the file and the arguments, so the pair it returns
                // is what reaches the process, not the inputs.
                var (file, args) = PackagedAppResolver.ResolveLaunchTarget(targetPath, arguments);
                // Shell execution lets non-executable targets such as documents, URLs or shell:
                // folders open with their registered handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = file,
                    Arguments = args,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Errors from both resolution and Process.Start are caught here, and the message
                // names the original target, not the resolved one.
                System.Windows.MessageBox.Show($"无法启动：{targetPath}\r\n{ex.Message}",
                    "Momi Desk", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        public static void Launch(AppItem app) => Launch(app.TargetPath, app.Arguments);

        public static void Launch(DockItem item)
        {
            // Special items never reach the path launch, and a key outside the four cases matches
            // no case, so nothing happens.
            if (item.IsSpecial)
            {
                switch (item.SpecialKey)
                {
                    case "workbench": App.CurrentApp.ToggleUtilityHub(); break;
                    case "launchpad": App.CurrentApp.ToggleLaunchpad(); break;
                    // The recycle bin opens as an Explorer shell folder through the string
                    // overload, so a failure still produces the warning box.
                    case "trash": Launch("explorer.exe", "shell:RecycleBinFolder"); break;
                    case "controlcenter":
                        App.CurrentApp.ToggleControlCenterFromDock(null);
                        break;
                }
                return;
            }

            Launch(item.TargetPath, item.Arguments);
        }

        public static void RevealInExplorer(string path)
        {
            // Only existing files are revealed; a directory path returns without opening anything,
            // because File.Exists is false for folders.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            Process.Start("explorer.exe", $"/select,\"{path}\"");
        }
    }
}
