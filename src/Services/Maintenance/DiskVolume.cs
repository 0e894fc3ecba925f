using System.IO;

namespace SydaFen.Services.Maintenance;

/// <summary>One ready local fixed disk as the analysis pages list it.</summary>
public sealed record DiskVolume(string Root, string Label, long Total, long Free, bool IsSystem)
{
    public long Used => Math.Max(0, Total - Free);
    public double UsedPercent => Total > 0 ? Used * 100d / Total : 0;
    public string DisplayName => Root.TrimEnd('\\') + (string.IsNullOrWhiteSpace(Label) ? "" : " " + Label) + (IsSystem ? "（系统盘）" : "");
    public string Summary => $"{DiskAnalysisService.FormatBytes(Used)} / {DiskAnalysisService.FormatBytes(Total)}";
}
