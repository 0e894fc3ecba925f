namespace SydaFen.Services.SystemTweak
{
    /// <summary>
    /// One startup program, merged from every Run key and startup folder that launches the same
    /// executable.
    /// </summary>
    public sealed class StartupAppEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string? ExePath { get; set; }
        public string? Publisher { get; set; }
        public System.Windows.Media.ImageSource? Icon { get; set; }
        public bool IsSystemComponent { get; set; }
        public bool IsSydaFenSelf { get; set; }
        public bool Enabled { get; set; }
        public StartupImpact Impact { get; set; }
        public List<StartupSource> Sources { get; } = new();
    }
}
