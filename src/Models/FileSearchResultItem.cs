/*
 * Extends AppItem with a directory flag, file size and display path.
 */
namespace SydaFen.Models;

public sealed class FileSearchResultItem : AppItem
{
    public bool IsDirectory { get; init; }
    public long FileSize { get; init; }
    public string DisplayPath { get; init; } = string.Empty;
}
