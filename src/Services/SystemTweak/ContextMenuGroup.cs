namespace SydaFen.Services.SystemTweak
{
    /// <summary>Version data of a handler DLL that names its group; any part may be missing.</summary>
    public sealed record ContextMenuDllInfo(string? ProductName, string? CompanyName, bool IsWindowsDirectory);

    /// <summary>Context-menu handlers grouped under one vendor or product name.</summary>
    public sealed class ContextMenuGroup
    {
        public string GroupName { get; set; } = string.Empty;
        public List<ContextMenuItemModel> Items { get; } = new();
        public ContextMenuRisk Risk { get; set; }
        public bool IsSystem => GroupName == "Windows 系统自带";
        public bool IsUnidentified => GroupName == "未识别扩展";
    }
}
