/*
 * Reads and toggles shell context-menu handlers. ScanAll walks each root in
 * ContextMenuRules.ScanRoots and turns every subkey into a ContextMenuItemModel. Each model gets a
 * display name, CLSID, handler DLL path and icon, resolved through the hive's CLSID key.
 * ToggleItemAsync enables or disables one item by renaming its key to or from the prefixed
 * disabled name. It first takes a registry snapshot, does the rename through the elevated
 * dispatcher, and then updates the model to match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using SydaFen.Services.Elevated;
using SydaFen.Services.Win32;

namespace SydaFen.Services.SystemTweak
{
    /// <summary>
    /// One handler subkey as found by the scan.
    /// </summary>
    public class ContextMenuItemModel
    {
        public string RootKeyPath { get; set; } = string.Empty;
        /// <summary>
        /// The actual subkey name, including the disabled prefix when the handler is disabled.
        /// ToggleItemAsync rewrites it after a successful rename.
        /// </summary>
        public string KeyName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? Clsid { get; set; }
        /// <summary>
        /// Stored as read from InprocServer32, not cleaned of quotes.
        /// </summary>
        public string? DllPath { get; set; }
        public bool IsDisabled { get; set; }
        public System.Windows.Media.ImageSource? Icon { get; set; }

        /// <summary>
        /// Path.Combine joins with the Windows backslash, giving a registry-style path such as
        /// "HKCR\Directory\shellex\ContextMenuHandlers\Foo".
        /// </summary>
        public string FullKeyPath => Path.Combine(RootKeyPath, KeyName);
    }

    public static class ContextMenuManagerService
    {
        /// <summary>
        /// Items come out in ScanRoots order, then in subkey order. A missing root is skipped, and
        /// errors are swallowed per root and per subkey, so one bad key does not stop the scan.
        /// </summary>
        public static List<ContextMenuItemModel> ScanAll()
        {
            var list = new List<ContextMenuItemModel>();

            foreach (var rootPath in ContextMenuRules.ScanRoots)
            {
                try
                {
                    var (hive, path) = ParseRegistryPath(rootPath);
                    // The 64-bit view is opened explicitly so a 32-bit process sees the same keys
                    // as a 64-bit one.
                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                    using var scanKey = baseKey.OpenSubKey(path);
                    if (scanKey == null) continue;

                    var subKeyNames = scanKey.GetSubKeyNames();
                    foreach (var keyName in subKeyNames)
                    {
                        try
                        {
                            using var itemKey = scanKey.OpenSubKey(keyName);
                            if (itemKey == null) continue;

                            string? defaultValue = itemKey.GetValue(null)?.ToString();
                            string clsid = string.Empty;
                            string? dllPath = null;
                            string displayName = keyName;

                            // 解析 GUID
                            if (!string.IsNullOrEmpty(defaultValue) && defaultValue.StartsWith("{") && defaultValue.EndsWith("}"))
                            {
                                // A default value holding a braced CLSID takes priority over a key
                                // name that is itself a braced CLSID.
                                clsid = defaultValue;
                                var resolved = ResolveClsid(baseKey, clsid);
                                displayName = resolved.DisplayName;
                                dllPath = resolved.DllPath;
                            }
                            else if (keyName.StartsWith("{") && keyName.EndsWith("}"))
                            {
                                clsid = keyName;
                                var resolved = ResolveClsid(baseKey, clsid);
                                displayName = resolved.DisplayName;
                                dllPath = resolved.DllPath;
                            }

                            // 处理显示名称
                            string cleanName = ContextMenuRules.ToEnabledKeyName(keyName);
                            // Falls back to the key name without the disabled prefix when no
                            // readable name was found. Example: key "_Disabled_Foo" whose CLSID is
                            // not registered resolves to the CLSID itself, which starts with "{",
                            // so the name becomes "Foo".
                            if (string.IsNullOrEmpty(displayName) || displayName.StartsWith("{"))
                            {
                                displayName = cleanName;
                            }

                            bool isDisabled = ContextMenuRules.IsDisabled(keyName);

                            // 尝试加载图标
                            System.Windows.Media.ImageSource? icon = null;
                            // Icons are loaded only for DLL files that exist; a loading failure
                            // leaves the icon null.
                            if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                            {
                                try
                                {
                                    icon = IconService.GetIconSource(dllPath, null);
                                }
                                catch { }
                            }

                            list.Add(new ContextMenuItemModel
                            {
                                RootKeyPath = rootPath,
                                KeyName = keyName,
                                DisplayName = displayName,
                                Clsid = string.IsNullOrEmpty(clsid) ? null : clsid,
                                DllPath = dllPath,
                                IsDisabled = isDisabled,
                                Icon = icon
                            });
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return list;
        }

        public static async Task<bool> ToggleItemAsync(ContextMenuItemModel item, bool enable)
        {
            string currentKeyName = item.KeyName;
            string targetKeyName = enable ? ContextMenuRules.ToEnabledKeyName(currentKeyName) : ContextMenuRules.ToDisabledKeyName(currentKeyName);

            // Already in the requested state: nothing is snapshotted or renamed, and the call
            // reports success.
            if (currentKeyName == targetKeyName) return true;

            // The snapshot of the full key is taken before any change. If it cannot proceed, the
            // toggle stops and returns false.
            var snap = await RegistrySnapshotService.CreateSnapshotAsync(
                "ContextMenu",
                item.FullKeyPath,
                $"切换右键菜单 [{item.DisplayName}] -> {(enable ? "启用" : "禁用")}").ConfigureAwait(false);

            if (!snap.CanProceed)
            {
                App.Log($"右键菜单: 已中止 [{item.DisplayName}]，快照不可用：{snap.Message}");
                return false;
            }

            // Example: enable=false on key "Foo" renames it to "_Disabled_Foo" under the same
            // root.
            var ticket = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.RenameRegistryKey,
                TargetKeyPath = item.RootKeyPath,
                OldKeyName = currentKeyName,
                NewKeyName = targetKeyName
            };

            var res = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket).ConfigureAwait(false);
            if (res.Success)
            {
                // The model is updated only on success, so later toggles work from the real key
                // name. On failure the model keeps its old name.
                item.KeyName = targetKeyName;
                item.IsDisabled = !enable;
                App.Log($"右键管家: 成功切换 [{item.DisplayName}] 状态为 {(enable ? "启用" : "禁用")}");
                return true;
            }
            else
            {
                App.Log($"右键管家: 切换 [{item.DisplayName}] 失败: {res.ErrorMessage}");
                return false;
            }
        }

        /// <summary>
        /// Resolves a CLSID to a display name and the InprocServer32 DLL path. The name is the
        /// DLL's FileDescription, else its ProductName, else the CLSID key's default value, else
        /// the CLSID itself. A missing CLSID key, or any error, gives (clsid, null).
        /// </summary>
        private static (string DisplayName, string? DllPath) ResolveClsid(RegistryKey baseKey, string clsid)
        {
            try
            {
                // Looked up under the hive root passed in, so for HKCR roots this reads
                // HKCR\CLSID.
                using var clsidKey = baseKey.OpenSubKey($"CLSID\\{clsid}");
                if (clsidKey == null) return (clsid, null);

                string? defaultName = clsidKey.GetValue(null)?.ToString();
                string? dllPath = null;

                using var dllKey = clsidKey.OpenSubKey("InprocServer32");
                if (dllKey != null)
                {
                    dllPath = dllKey.GetValue(null)?.ToString();
                    if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                    {
                        try
                        {
                            var info = FileVersionInfo.GetVersionInfo(dllPath);
                            if (!string.IsNullOrEmpty(info.FileDescription))
                            {
                                defaultName = info.FileDescription;
                            }
                            else if (!string.IsNullOrEmpty(info.ProductName))
                            {
                                defaultName = info.ProductName;
                            }
                        }
                        catch { }
                    }
                }

                return (defaultName ?? clsid, dllPath);
            }
            catch
            {
                return (clsid, null);
            }
        }

        /// <summary>
        /// Maps the hive prefix the same way the guard does: "HKCR\Drive\shellex" gives ClassesRoot
        /// and "Drive\shellex". Unknown prefixes default to ClassesRoot with the whole string.
        /// </summary>
        private static (RegistryHive Hive, string Path) ParseRegistryPath(string path)
        {
            if (path.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_CLASSES_ROOT\", StringComparison.OrdinalIgnoreCase))
                return (RegistryHive.ClassesRoot, path.Substring(path.IndexOf('\\') + 1));
            if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) || path.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
                return (RegistryHive.LocalMachine, path.Substring(path.IndexOf('\\') + 1));
            return (RegistryHive.ClassesRoot, path);
        }
    }
}
