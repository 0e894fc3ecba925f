/*
 * Eleven snip tools, with None as the zero default.
 */
namespace SydaFen.Views.Snip;

public enum SnipTool
{
    None,
    Lasso,
    Rect,
    Ellipse,
    Line,
    Arrow,
    Pen,
    Marker,
    Text,
    Mosaic,
    Eraser
}
