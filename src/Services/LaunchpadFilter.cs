/*
 * Sorts launchpad entries into kinds from their display name, target path and arguments, using
 * fixed keyword, extension and file-name tables. It also supplies helpers that clean names, build
 * loose name keys and stable ids, and filter packaged-app entries. Classify runs an ordered chain
 * of checks and the first match wins, so name keywords override anything the target says.
 * ShowByDefault and ShowWithSystemTools turn a kind into visibility. Several checks query the file
 * system, so their results can change as files appear or disappear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SydaFen.Services
{
    public static class LaunchpadFilter
    {
        /// <summary>
        /// Substrings of the display name that yield Uninstaller, so setup, repair, configuration
        /// and update shortcuts share that kind too.
        /// </summary>
        private static readonly string[] UninstallerNameKeys =
        [
            "卸载", "uninstall", "unins", "remove program", "安装卸载", "cleanup tool",
            "修复安装", "repair install", "重新安装", "reinstall",
            "安装向导", "setup wizard",
            "config", "configuration", "配置工具", "配置向导", "系统配置",
            "update", "updater", "检查更新", "升级", "check for updates"
        ];

        /// <summary>
        /// Name keys for Documentation, checked after the uninstaller keys, so 'Uninstall Help' is
        /// an Uninstaller. Broad keys like 'help' or 'document' catch any name that contains them.
        /// </summary>
        private static readonly string[] DocNameKeys =
        [
            "readme", "自述", "release note", "documentation", "document", "说明文档",
            "使用说明", "帮助文档", "getting started", "what's new", "changelog", "manual",
            "install additional tools",
            "使用手册", "用户手册", "user guide",
            "在线帮助", "online help", "帮助主题", "help", "帮助",
            "许可协议", "license agreement", "end user license", "license", "licence",
            "常见问题", "faq", "更新日志", "版本说明",
            "官方网站", "官方网址", "访问官网", "visit website",
            "技术支持", "support center", "意见反馈", "问题反馈", "报告问题", "report a bug"
        ];

        /// <summary>
        /// Name keys for DeveloperTool; the trailing space in 'sdk ' stops names like 'sdkmanager'
        /// from matching.
        /// </summary>
        private static readonly string[] DevToolNameKeys =
        [
            "developer command prompt", "developer powershell", "developer command",
            "x64 native tools", "x86 native tools", "arm64 native tools",
            "command prompt", "git cmd", "node.js command",
            "android studio 的", "sdk ", "prompt for vs",
            "vs 命令", "命令提示符", "powershell"
        ];

        /// <summary>
        /// File targets that clear the earlier checks reach the executable rules only with these
        /// extensions; any other extension falls to AuxiliaryFile.
        /// </summary>
        private static readonly HashSet<string> ExecutableExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".appref-ms"
        };

        /// <summary>
        /// Scripts such as .bat, .cmd and .ps1 count as auxiliary files, not apps.
        /// </summary>
        private static readonly HashSet<string> AuxiliaryExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".url", ".website", ".txt", ".chm", ".hlp", ".pdf",
            ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
            ".ps1", ".ps1xml", ".ps2", ".psc1", ".psc2",
            ".doc", ".docx", ".rtf", ".htm", ".html", ".xml", ".json",
            ".ini", ".log", ".reg", ".inf", ".ico", ".png", ".jpg", ".jpeg",
            ".bmp", ".gif", ".zip", ".rar", ".7z"
        };

        /// <summary>
        /// Full file names compared with the target's file name. A match is SystemUtility, or
        /// DeveloperTool when the display name holds a developer key, wherever the file lives.
        /// </summary>
        private static readonly HashSet<string> SystemUtilityExes = new(StringComparer.OrdinalIgnoreCase)
        {
            "mmc.exe", "control.exe", "rundll32.exe", "cmd.exe", "powershell.exe", "pwsh.exe",
            "cliconf.exe", "comexp.msc", "compmgmtlauncher.exe", "dfrgui.exe", "devmgmt.msc",
            "diskmgmt.msc", "eventvwr.exe", "eventvwr.msc", "iscsicpl.exe", "mdsched.exe",
            "odbcad32.exe", "perfmon.exe", "perfmon.msc", "resmon.exe", "secpol.msc",
            "services.msc", "taskschd.msc", "wf.msc", "wscript.exe",
            "msinfo32.exe", "cleanmgr.exe", "cl_admin.exe", "systempropertiesadvanced.exe",
            "appverif.exe", "applicationverifier.exe", "wsqmcons.exe", "dpinst.exe",
            "virtmgmt.msc", "tpm.msc", "certlm.msc", "certmgr.msc", "azman.msc",
            "lusrmgr.msc", "gpedit.msc", "fsmgmt.msc", "printmanagement.msc", "sysdm.cpl",
            "optionalfeatures.exe", "dcomcnfg.exe", "regedit.exe", "recdisc.exe", "sdclt.exe",
            "eudcedit.exe", "mrt.exe"
        };

        /// <summary>
        /// Executables in System32 or SysWOW64 are SystemUtility unless listed here.
        /// IsCommonUserApp checks this set by file name alone, whatever the folder.
        /// </summary>
        private static readonly HashSet<string> System32Whitelist = new(StringComparer.OrdinalIgnoreCase)
        {
            "notepad.exe", "calc.exe", "mspaint.exe", "explorer.exe", "write.exe",
            "snippingtool.exe", "msdt.exe", "charmap.exe", "mstsc.exe", "wordpad.exe",
            "magnify.exe", "osk.exe", "stikynot.exe", "sndvol.exe", "wmplayer.exe"
        };

        private static readonly HashSet<string> DocTargetExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".chm", ".hlp", ".txt", ".pdf", ".doc", ".docx", ".rtf", ".htm", ".html",
            ".url", ".website"
        };

        /// <summary>
        /// Stripped case-insensitively from the end of names, including the .lnk and .appref-ms
        /// extensions.
        /// </summary>
        private static readonly string[] TrailingSuffixes =
        [
            " - 快捷方式", "- 快捷方式", " - Shortcut", "- Shortcut",
            " - 副本", "- 副本", " - Copy", "- Copy", ".lnk", ".appref-ms"
        ];

        /// <summary>
        /// Matched against a lower-cased, backslash-normalized path. Keys without a trailing
        /// backslash also match longer segment names; for example, '\maintenance' matches any
        /// segment that starts with 'maintenance'. The startup keys need that exact segment
        /// followed by more path.
        /// </summary>
        private static readonly string[] SystemToolsFolderKeys =
        [
            "\\windows 系统", "\\windows 管理工具", "\\windows 工具", "\\windows tools",
            "\\administrative tools", "\\windows 轻松使用", "\\accessibility", "\\maintenance",
            "\\system tools", "\\windows kits", "\\microsoft sdks", "\\windows powershell",
            "\\启动\\", "\\startup\\"
        ];

        /// <summary>
        /// Matched as case-insensitive substrings of the family part of an app id, the text before
        /// '!'; a hit hides the entry.
        /// </summary>
        private static readonly string[] AppsFolderBlockedFamilies =
        [
            "Microsoft.UI.Xaml", "Microsoft.NET.Native", "Microsoft.VCLibs", "Microsoft.Services.Store",
            "Microsoft.Advertising", "Windows.CBSPreview", "MicrosoftWindows.Client.CoreAI",
            "Microsoft.Windows.StartMenuExperienceHost", "MicrosoftWindows.FileExplorer",
            "Windows.FileExplorer", "InputApp", "Microsoft.Windows.ShellExperienceHost",
            "Microsoft.Client.CBS", "Microsoft.Windows.Cortana", "Microsoft.549981C3F5F10",
            "Microsoft.BingSearch", "Microsoft.WebpImageExtension", "Microsoft.VP9VideoExtensions",
            "Microsoft.HEIFImageExtension", "Microsoft.HEVCVideoExtension", "Microsoft.RawImageExtension",
            "Microsoft.MPEG2VideoExtension", "Microsoft.WebMediaExtensions", "Microsoft.AV1VideoExtension",
            "Microsoft.WindowsStore PurchaseUI", "1527c705-88ee-4e35-a2", "Microsoft.WindowsAppRuntime",
            "Microsoft.DirectXRuntime", "Microsoft.AAD.BrokerPlugin", "Microsoft.AccountsControl",
            "Microsoft.AsyncTextService", "Microsoft.BioEnrollment", "Microsoft.CredDialogHost",
            "Microsoft.ECApp", "Microsoft.LockApp", "Microsoft.Win32WebViewHost",
            "Microsoft.Windows.CapturePicker", "Microsoft.Windows.SecHealthUI",
            "Microsoft.Windows.PeopleExperienceHost", "Microsoft.Windows.ParentalControls",
            "Microsoft.Windows.NarratorQuickStart", "Microsoft.Windows.PinningConfirmationDialog",
            "Microsoft.Windows.Apprep", "Microsoft.Windows.AssignedAccessLockApp",
            "Microsoft.Windows.CallingShellApp", "Microsoft.Windows.ContentDeliveryManager",
            "Microsoft.Windows.OOBENetwork", "Microsoft.Windows.PrintQueueActionCenter",
            "Microsoft.Windows.XGpuEjectDialog", "Microsoft.XboxGameCallableUI", "Windows.PrintDialog",
            "MicrosoftEdgeDevToolsClient"
        ];

        /// <summary>
        /// Broad keys: any display name containing 'setup' or 'install' anywhere, such as
        /// 'Installer Pro', is hidden.
        /// </summary>
        private static readonly string[] AppsFolderBlockedNameKeys =
        [
            "install", "uninstall", "更新", "setup"
        ];

        /// <summary>
        /// Nulls become empty strings and surrounding quotes are trimmed from the target before any
        /// check. Reordering the checks below changes results, because each returns at its first
        /// hit.
        /// </summary>
        public static LaunchpadItemKind Classify(string? displayName, string? targetPath, string? arguments)
        {
            var name = (displayName ?? string.Empty).Trim();
            var target = (targetPath ?? string.Empty).Trim().Trim('"');
            var args = (arguments ?? string.Empty).Trim();
            var fileName = Path.GetFileName(target);
            // Marks updater stubs: the file name starts with 'update' and the arguments contain
            // 'processstart'.
            var isUpdaterFile = fileName.StartsWith("update", StringComparison.OrdinalIgnoreCase) && args.Contains("processstart", StringComparison.OrdinalIgnoreCase);

            // Name keys run before any target check, so even an entry with an empty target can be
            // an Uninstaller or Documentation.
            foreach (var key in UninstallerNameKeys)
                if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return LaunchpadItemKind.Uninstaller;

            foreach (var key in DocNameKeys)
                if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return LaunchpadItemKind.Documentation;

            // Empty, shell: and ms- targets cannot be inspected as files, so they count as apps
            // once the name checks pass.
            if (target.Length == 0
                || target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("ms-", StringComparison.OrdinalIgnoreCase))
                return LaunchpadItemKind.NormalApp;

            // A target is a Folder only when a directory exists and no file has that path.
            if (Directory.Exists(target) && !File.Exists(target))
                return LaunchpadItemKind.Folder;

            // The extension includes the dot, as the set entries do. A target without an extension
            // gives an empty string, which matches no set, so it ends as AuxiliaryFile at the
            // ExecutableExts check.
            var ext = Path.GetExtension(target);
            if (AuxiliaryExts.Contains(ext) || DocTargetExts.Contains(ext))
                return LaunchpadItemKind.AuxiliaryFile;

            // Example: any cmd.exe shortcut named 'Developer Command Prompt' is DeveloperTool;
            // without a developer key it is SystemUtility.
            if (SystemUtilityExes.Contains(fileName))
            {
                foreach (var key in DevToolNameKeys)
                    if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return LaunchpadItemKind.DeveloperTool;
                return LaunchpadItemKind.SystemUtility;
            }

            // .msc and .cpl targets not named in SystemUtilityExes are still SystemUtility.
            if (ext.Equals(".msc", StringComparison.OrdinalIgnoreCase) || ext.Equals(".cpl", StringComparison.OrdinalIgnoreCase))
                return LaunchpadItemKind.SystemUtility;

            if (!ExecutableExts.Contains(ext))
                return LaunchpadItemKind.AuxiliaryFile;

            var dir = Path.GetDirectoryName(target) ?? string.Empty;
            // Matches the directory suffix, so any drive letter counts, but a subfolder such as
            // System32\wbem does not.
            var isSystem32 = dir.EndsWith(@"\Windows\System32", StringComparison.OrdinalIgnoreCase)
                             || dir.EndsWith(@"\Windows\SysWOW64", StringComparison.OrdinalIgnoreCase);

            if (isSystem32 && !System32Whitelist.Contains(fileName))
                return LaunchpadItemKind.SystemUtility;

            // Developer keys run again for ordinary executables, e.g. a 'Git CMD' shortcut to an
            // .exe outside System32.
            foreach (var key in DevToolNameKeys)
                if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return LaunchpadItemKind.DeveloperTool;

            // Returning here keeps updater stubs out of the 'update' file-name rule and the
            // argument rule below.
            if (isUpdaterFile) return LaunchpadItemKind.NormalApp;

            // Arguments containing 'uninstall' or 'unins' make the executable an Uninstaller, even
            // when its name looked normal.
            if (args.Contains("uninstall", StringComparison.OrdinalIgnoreCase) || args.Contains("unins", StringComparison.OrdinalIgnoreCase))
                return LaunchpadItemKind.Uninstaller;

            // File-name heuristics; any hit yields Uninstaller, so setup.exe, installer.exe or
            // appconfig.exe all end there.
            if (fileName.StartsWith("setup", StringComparison.OrdinalIgnoreCase)
                || fileName.StartsWith("install", StringComparison.OrdinalIgnoreCase)
                || fileName.Contains("unins", StringComparison.OrdinalIgnoreCase)
                || fileName.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
                || (fileName.Contains("update", StringComparison.OrdinalIgnoreCase) && !isUpdaterFile)
                || fileName.Contains("config", StringComparison.OrdinalIgnoreCase))
                return LaunchpadItemKind.Uninstaller;

            return LaunchpadItemKind.NormalApp;
        }

        /// <summary>
        /// Strips shortcut and copy suffixes and a trailing numeric counter in brackets, repeating
        /// until a pass changes nothing. Example: in 'Foo (2) - Shortcut.lnk', pass one removes
        /// '.lnk'. Pass two removes ' - Shortcut' and then ' (2)', and pass three finds nothing,
        /// giving 'Foo'.
        /// </summary>
        public static string CleanDisplayName(string? rawName)
        {
            var name = (rawName ?? string.Empty).Trim();
            if (name.Length == 0) return string.Empty;

            bool changed = true;
            int guard = 0;

            // The guard allows at most 8 passes; each pass that changes something shortens the
            // name.
            while (changed && guard++ < 8)
            {
                changed = false;

                foreach (var suffix in TrailingSuffixes)
                {
                    if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        name = name[..^suffix.Length].TrimEnd();
                        changed = true;
                    }
                }

                // Removes only a bracketed run of one to three digits at the very end, and only
                // when text precedes the bracket, so 'App (x64)' and 'Tool (2024)' are kept.
                // Full-width brackets count too.
                if (name.Length > 3 && (name[^1] == ')' || name[^1] == '）'))
                {
                    var idx = name.LastIndexOfAny(['(', '（']);
                    if (idx > 0)
                    {
                        // Text between the last opening bracket and the final closing one; 'Foo
                        // (12)' gives '12'.
                        var inner = name.Substring(idx + 1, name.Length - 1 - (idx + 1)).Trim();
                        if (inner.Length > 0 && inner.Length <= 3 && inner.All(char.IsDigit))
                        {
                            name = name[..idx].TrimEnd();
                            changed = true;
                        }
                    }
                }
            }

            return name.Trim();
        }

        /// <summary>
        /// Returns true for targets it cannot check on disk: empty, shell:, ms- and anything
        /// containing '://'. Only local paths that are missing or raise an exception count as
        /// unreachable.
        /// </summary>
        public static bool IsTargetReachable(string? targetPath)
        {
            var target = (targetPath ?? string.Empty).Trim().Trim('"');
            if (target.Length == 0) return true;
            if (target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) return true;
            if (target.StartsWith("ms-", StringComparison.OrdinalIgnoreCase)) return true;
            if (target.Contains("://", StringComparison.Ordinal)) return true;

            try
            {
                return File.Exists(target) || Directory.Exists(target);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a loose key from a display name: cleaned, lower-cased, letters and digits only,
        /// with bitness markers removed. Example: 'Foo App (x64) - Shortcut' is cleaned to 'Foo App
        /// (x64)', reduced to 'fooappx64', and ends as 'fooapp'.
        /// </summary>
        public static string NameKey(string? displayName)
        {
            var cleaned = CleanDisplayName(displayName).ToLowerInvariant();
            var sb = new StringBuilder(cleaned.Length);
            foreach (var ch in cleaned)
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            var key = sb.ToString();
            // Runs after punctuation is stripped, so '64-bit' first becomes '64bit' and is then
            // removed.
            foreach (var noise in new[] { "64bit", "64位", "32bit", "32位", "x64", "x86" })
                key = key.Replace(noise, string.Empty, StringComparison.Ordinal);
            return key;
        }

        /// <summary>
        /// Lower-casing and backslash normalization let the lower-case keys match any casing and
        /// either separator.
        /// </summary>
        public static bool IsInSystemToolsFolder(string? shortcutPath)
        {
            var normalized = (shortcutPath ?? string.Empty).Replace('/', '\\').ToLowerInvariant();
            if (normalized.Length == 0) return false;
            foreach (var key in SystemToolsFolderKeys)
            {
                if (normalized.Contains(key, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the file name is checked against the whitelist, so notepad.exe in any folder
        /// counts.
        /// </summary>
        public static bool IsCommonUserApp(string? targetPath)
        {
            var target = (targetPath ?? string.Empty).Trim().Trim('"');
            if (target.Length == 0) return false;
            try
            {
                return System32Whitelist.Contains(Path.GetFileName(target));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts an app id only if it contains '!', the display name is non-empty and does not
        /// start with '@', and neither the family part nor the name hits a block list.
        /// </summary>
        public static bool IsAppsFolderEntryAllowed(string? aumid, string? displayName)
        {
            if (string.IsNullOrWhiteSpace(aumid) || !aumid.Contains('!')) return false;
            var name = displayName ?? string.Empty;
            if (name.Length == 0 || name.StartsWith('@')) return false;

            // The family is the text before the first '!'; block entries may match anywhere inside
            // it.
            var family = aumid.Split('!')[0];
            foreach (var blocked in AppsFolderBlockedFamilies)
            {
                if (family.Contains(blocked, StringComparison.OrdinalIgnoreCase)) return false;
            }
            foreach (var key in AppsFolderBlockedNameKeys)
            {
                if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// Only NormalApp shows by default. The system-tools view adds SystemUtility and
        /// DeveloperTool, and no view shows Uninstaller, Documentation, AuxiliaryFile or Folder.
        /// </summary>
        public static bool ShowByDefault(LaunchpadItemKind kind) => kind == LaunchpadItemKind.NormalApp;

        public static bool ShowWithSystemTools(LaunchpadItemKind kind)
            => kind is LaunchpadItemKind.NormalApp or LaunchpadItemKind.SystemUtility or LaunchpadItemKind.DeveloperTool;

        /// <summary>
        /// Existing paths and shell: targets get the full lower-cased path plus '|' and the
        /// lower-cased arguments; 'C:\Apps\Foo.exe' with '-x' gives 'c:\apps\foo.exe|-x'. Any other
        /// target gets 'name:' plus the lower-cased name, so the id depends on what exists at call
        /// time.
        /// </summary>
        public static string StableId(string targetPath, string arguments, string displayName)
        {
            var target = (targetPath ?? string.Empty).Trim().Trim('"').Replace('/', '\\');
            if (target.Length > 0 && (File.Exists(target) || Directory.Exists(target) || target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)))
            {
                // If GetFullPath throws, the trimmed target is kept as it is.
                try { target = Path.GetFullPath(target); } catch { }
                return target.ToLowerInvariant() + "|" + (arguments ?? string.Empty).Trim().ToLowerInvariant();
            }

            return "name:" + (displayName ?? string.Empty).Trim().ToLowerInvariant();
        }
    }
}
