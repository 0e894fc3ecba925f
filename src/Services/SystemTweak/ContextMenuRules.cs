/*
 * Defines the prefix that marks a disabled handler key and the registry roots that are scanned for
 * handlers.
 */
namespace SydaFen.Services.SystemTweak
{
    public static class ContextMenuRules
    {
        public const string DisabledPrefix = "_Disabled_";

        // 扫描的常见 ContextMenuHandlers 根目录
        public static readonly string[] ScanRoots = new[]
        {
            @"HKCR\*\shellex\ContextMenuHandlers",
            @"HKCR\Directory\shellex\ContextMenuHandlers",
            @"HKCR\Directory\Background\shellex\ContextMenuHandlers",
            @"HKCR\Drive\shellex\ContextMenuHandlers",
            @"HKCR\AllFilesystemObjects\shellex\ContextMenuHandlers"
        };

        /// <summary>
        /// Idempotent: "Foo" becomes "_Disabled_Foo", and an already prefixed name is returned
        /// unchanged.
        /// </summary>
        public static string ToDisabledKeyName(string keyName)
        {
            if (IsDisabled(keyName)) return keyName;
            return DisabledPrefix + keyName;
        }

        public static string ToEnabledKeyName(string keyName)
        {
            if (!IsDisabled(keyName)) return keyName;
            // Strips the prefix's length whatever its case: "_disabled_Foo" gives "Foo".
            return keyName.Substring(DisabledPrefix.Length);
        }

        public static bool IsDisabled(string keyName)
        {
            // Case-insensitive, so "_DISABLED_Foo" also counts as disabled.
            return keyName.StartsWith(DisabledPrefix, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
