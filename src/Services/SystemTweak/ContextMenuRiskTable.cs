/*
 * Assigns a red, yellow or green risk level to a group of context-menu items by keyword matching.
 * Every red test is tried on the group name and on all items before any yellow test runs. As a
 * result, one red item makes the whole group red.
 */
using System.Collections.Generic;
using System.Linq;

namespace SydaFen.Services.SystemTweak
{
    public static class ContextMenuRiskTable
    {
        /// <summary>
        /// Lowercase, since every haystack is lowercased before an ordinal substring search.
        /// </summary>
        public static readonly string[] RedKeywords = new[]
        {
            "defender", "securityhealth", "mpclient", "mpshell", "mssense",
            "bitlocker", "ehstor", "encrypt"
        };

        /// <summary>
        /// Applied only to items with no DLL path, where the names are the only text available.
        /// </summary>
        public static readonly string[] RedNameKeywords = new[]
        {
            "encrypt", "security"
        };

        /// <summary>
        /// Compared exactly and case-sensitively against the group name as given, not lowercased.
        /// </summary>
        public static readonly string[] YellowGroupExact = new[]
        {
            "Windows 系统自带",
            "Windows 安全中心",
            "Intel 显卡",
            "NVIDIA",
            "Microsoft OneDrive"
        };

        public static readonly string[] YellowGroupPrefixes = new[]
        {
            "Microsoft", "Intel", "NVIDIA"
        };

        public static readonly string[] YellowKeywords = new[]
        {
            "office", "onedrive", "intel", "nvidia", "igfx", "intc",
            "360", "huorong", "火绒", "kaspersky", "avast", "avg",
            "norton", "mcafee", "bitdefender", "esets", "kingsoft",
            "金山", "瑞星", "rising", "qqpcmgr", "电脑管家", "antivirus"
        };

        public static ContextMenuRisk ClassifyGroup(string groupName, IReadOnlyList<ContextMenuItemModel> items)
        {
            // A null group name is treated as empty, so only the item checks can match.
            string haystackGroup = (groupName ?? "").ToLowerInvariant();

            if (ContainsAny(haystackGroup, RedKeywords))
                return ContextMenuRisk.Red;

            foreach (var it in items)
            {
                string haystackDll = (it.DllPath ?? "").ToLowerInvariant();
                if (ContainsAny(haystackDll, RedKeywords))
                    return ContextMenuRisk.Red;

                string haystackName = (it.KeyName + " " + it.DisplayName).ToLowerInvariant();
                if (ContainsAny(haystackName, RedKeywords))
                    return ContextMenuRisk.Red;

                // Example: an item with no DLL path and display name "Security Tool" lowercases to
                // contain "security" and makes the group Red.
                if (string.IsNullOrWhiteSpace(it.DllPath) && ContainsAny(haystackName, RedNameKeywords))
                    return ContextMenuRisk.Red;
            }

            // Example: a "Windows 系统自带" group whose items hit no red keyword is Yellow here.
            if (YellowGroupExact.Contains(groupName))
                return ContextMenuRisk.Yellow;

            if (YellowGroupPrefixes.Any(p => (groupName ?? "").StartsWith(p, System.StringComparison.Ordinal)))
                return ContextMenuRisk.Yellow;

            if (ContainsAny(haystackGroup, YellowKeywords))
                return ContextMenuRisk.Yellow;

            foreach (var it in items)
            {
                // A null DllPath concatenates as empty.
                string combined = (it.DllPath + " " + it.KeyName + " " + it.DisplayName).ToLowerInvariant();
                if (ContainsAny(combined, YellowKeywords))
                    return ContextMenuRisk.Yellow;
            }

            return ContextMenuRisk.Green;
        }

        /// <summary>
        /// Ordinal substring search. The first hit returns true, and an empty keyword list gives
        /// false.
        /// </summary>
        private static bool ContainsAny(string haystack, IReadOnlyList<string> keywords)
        {
            foreach (var kw in keywords)
            {
                if (haystack.Contains(kw, System.StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
