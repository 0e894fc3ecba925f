using System;

namespace SydaFen.Views;

/// <summary>
/// A folder expands to exactly as many macOS-scale columns as its app count
/// requires, never more. This keeps one app visually centered instead of in
/// the corner of a seven-column grid.
/// </summary>
internal readonly record struct FolderGridLayout(
    int Columns,
    int Rows,
    double CellSize,
    double IconSize)
{
    internal double Width => Columns * CellSize;

    /// <summary>
    /// A non-finite width falls back to a single 104 DIP cell; cells never exceed 104 DIP.
    /// </summary>
    internal static FolderGridLayout Create(int count, double availableWidth)
    {
        double width = double.IsFinite(availableWidth) ? Math.Max(1, availableWidth) : 104.0;
        double cell = Math.Min(104.0, width);
        int fillableColumns = Math.Max(1, (int)Math.Floor(width / cell));
        // Columns grow as the ceiling of the square root of the count. For example, 5 apps give 3
        // columns and 2 rows, and 0 apps still give a 1×1 grid.
        int squareColumns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(0, count))));
        int columns = Math.Min(squareColumns, fillableColumns);
        int rows = Math.Max(1, (int)Math.Ceiling(Math.Max(0, count) / (double)columns));
        // The icon leaves 40 DIP of padding in the cell and is capped at 64, so a 104 cell gets a
        // 64 icon.
        double icon = Math.Max(1.0, Math.Min(64.0, cell - 40.0));
        return new FolderGridLayout(columns, rows, cell, icon);
    }
}
