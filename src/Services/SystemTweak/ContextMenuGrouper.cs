/*
 * Sorts context-menu handler entries into named groups for display. Group derives one group name
 * per item, buckets the items by that exact name, asks ContextMenuRiskTable for each bucket's risk
 * once the bucket is full, and then sorts the buckets. The group name comes from the first step
 * that gives one. The steps are: version info of the handler DLL (found directly or through a
 * CLSID resolver), the DLL's folder name, vendor keywords, built-in command keywords, and finally
 * the fallback "未识别扩展". BuildDefaultDllInfoProvider supplies a version-info reader that callers
 * can pass into Group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SydaFen.Services.SystemTweak
{
    public static class ContextMenuGrouper
    {
        /// <summary>
        /// Checked in order against lowercased text, so keywords must stay lowercase and the first
        /// match wins. Several keywords may map to the same group name.
        /// </summary>
        public static readonly (string VendorKeyword, string GroupName)[] VendorDictionary = new[]
        {
            ("onedrive",            "Microsoft OneDrive"),
            ("igfx",                "Intel 显卡"),
            ("intc",                "Intel 显卡"),
            ("nvapp",               "NVIDIA"),
            ("nvcontainer",         "NVIDIA"),
            ("defender",            "Windows 安全中心"),
            ("securityhealth",      "Windows 安全中心"),
        };

        /// <summary>
        /// Matched as plain substrings of the lowercased key and display names, not as whole words.
        /// They are used only when earlier steps gave no group, and any hit yields "Windows 系统自带".
        /// </summary>
        public static readonly string[] BuiltinKeywords = new[]
        {
            "copy", "paste", "cut", "sendto", "发送到", "复制", "粘贴",
            "还原以前的版本", "previous versions", "打开方式", "open with",
            "新建", "new"
        };

        /// <summary>
        /// The Windows folder is read once, when the provider is built, and captured by the
        /// returned lambda.
        /// </summary>
        public static Func<string, ContextMenuDllInfo?> BuildDefaultDllInfoProvider()
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            return dllPath =>
            {
                string? productName = null;
                string? companyName = null;
                // A missing or unreadable file leaves both names null instead of throwing, so
                // grouping falls through to the folder and keyword steps.
                try
                {
                    if (File.Exists(dllPath))
                    {
                        var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath);
                        productName = NullIfBlank(vi.ProductName);
                        companyName = NullIfBlank(vi.CompanyName);
                    }
                }
                catch
                {
                }

                // Case-insensitive prefix test. If the Windows folder resolves to an empty string,
                // no path counts as a Windows one.
                bool isWindows = windowsDir.Length > 0
                    && dllPath.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase);

                return new ContextMenuDllInfo(productName, companyName, isWindows);
            };
        }

        public static List<ContextMenuGroup> Group(
            IReadOnlyList<ContextMenuItemModel> items,
            Func<string, ContextMenuDllInfo?>? dllInfoProvider = null,
            Func<string, string>? clsidResolver = null)
        {
            // Ordinal keys, so names that differ only in case form separate groups.
            var groups = new Dictionary<string, ContextMenuGroup>(StringComparer.Ordinal);

            foreach (var item in items)
            {
                string group = DeriveGroupName(item, dllInfoProvider, clsidResolver);
                if (!groups.TryGetValue(group, out var g))
                {
                    g = new ContextMenuGroup { GroupName = group };
                    groups[group] = g;
                }
                g.Items.Add(item);
            }

            // Risk is computed only after every item is bucketed, because the classifier looks at
            // a group's whole item list.
            var result = groups.Values.ToList();
            foreach (var g in result)
            {
                g.Risk = ContextMenuRiskTable.ClassifyGroup(g.GroupName, g.Items);
            }

            // Rank 0 (vendor groups) comes before rank 1 (system groups), which comes before rank
            // 2 (unidentified). Within a rank, larger groups come first, then ordinal name order.
            // For example, two rank-0 groups with 5 and 2 items sort the 5-item group first; equal
            // counts fall back to the name.
            result.Sort((a, b) =>
            {
                int rankCompare = CategoryRank(a).CompareTo(CategoryRank(b));
                if (rankCompare != 0) return rankCompare;
                int countCompare = b.Items.Count.CompareTo(a.Items.Count);
                if (countCompare != 0) return countCompare;
                return string.Compare(a.GroupName, b.GroupName, StringComparison.Ordinal);
            });

            return result;
        }

        private static string DeriveGroupName(
            ContextMenuItemModel item,
            Func<string, ContextMenuDllInfo?>? dllInfoProvider,
            Func<string, string>? clsidResolver)
        {
            // The item's own DLL path wins. The CLSID resolver is consulted only when that path is
            // blank and a CLSID exists.
            string? path = CleanPath(item.DllPath);

            if (path is null && !string.IsNullOrEmpty(item.Clsid) && clsidResolver != null)
            {
                path = CleanPath(clsidResolver(item.Clsid));
            }

            if (path != null)
            {
                // Without a provider, or when it returns null, the path is still used for the
                // folder-name step below.
                var info = dllInfoProvider?.Invoke(path);
                if (info is not null)
                {
                    if (!string.IsNullOrWhiteSpace(info.ProductName))
                        return info.ProductName.Trim();
                    if (!string.IsNullOrWhiteSpace(info.CompanyName))
                        return info.CompanyName.Trim();
                    if (info.IsWindowsDirectory)
                        return "Windows 系统自带";
                }

                // Any path with a usable directory returns here, so the keyword steps below mostly
                // serve items that have no path.
                string? folderName = FolderGroupName(path);
                if (folderName != null)
                    return folderName;
            }

            // A null path concatenates as empty. The text is lowercased so it can match the
            // lowercase keywords.
            string combined = (item.KeyName + " " + item.DisplayName + " " + path).ToLowerInvariant();
            foreach (var (keyword, groupName) in VendorDictionary)
            {
                if (combined.Contains(keyword, StringComparison.Ordinal))
                    return groupName;
            }

            // Unlike the vendor step, only the names are searched here, not the path. Example: key
            // "SendTo" with an empty display name and no path gives "sendto ", which contains
            // "sendto".
            string nameOnly = (item.KeyName + " " + item.DisplayName).ToLowerInvariant();
            foreach (var kw in BuiltinKeywords)
            {
                if (nameOnly.Contains(kw, StringComparison.Ordinal))
                    return "Windows 系统自带";
            }

            return "未识别扩展";
        }

        /// <summary>
        /// IsUnidentified and IsSystem come from ContextMenuGroup. Names starting with "Windows "
        /// or "Microsoft" are ranked with the system groups even when that flag is not set.
        /// </summary>
        private static int CategoryRank(ContextMenuGroup group)
        {
            if (group.IsUnidentified) return 2;
            if (group.IsSystem
                || group.GroupName.StartsWith("Windows ", StringComparison.Ordinal)
                || group.GroupName.StartsWith("Microsoft", StringComparison.Ordinal))
                return 1;
            return 0;
        }

        /// <summary>
        /// Returns the name of the DLL's folder, stepping up one level past generic folders.
        /// Example: "C:\Program Files\Foo\bin\ext.dll" has folder "bin", so the parent name "Foo"
        /// is returned. Malformed paths return null through the catch.
        /// </summary>
        private static string? FolderGroupName(string dllPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(dllPath) ?? "";
                if (string.IsNullOrEmpty(dir))
                    return null;

                string folderName = new DirectoryInfo(dir).Name;
                if (string.IsNullOrEmpty(folderName))
                    return null;

                if (folderName.Equals("bin", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("x64", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("x86", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("win32", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("win64", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("Common Files", StringComparison.OrdinalIgnoreCase)
                    || folderName.Equals("Microsoft Shared", StringComparison.OrdinalIgnoreCase))
                {
                    string parent = Path.GetDirectoryName(dir) ?? "";
                    if (!string.IsNullOrEmpty(parent))
                    {
                        folderName = new DirectoryInfo(parent).Name;
                    }
                }

                return string.IsNullOrEmpty(folderName) ? null : folderName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims whitespace, then surrounding quotes, then whitespace again: ' "C:\a.dll" ' becomes
        /// 'C:\a.dll'. A value made only of quotes and spaces becomes null.
        /// </summary>
        private static string? CleanPath(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string s = raw.Trim().Trim('"').Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>
        /// Blank version-info strings become null so DeriveGroupName can treat them as absent.
        /// </summary>
        private static string? NullIfBlank(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
