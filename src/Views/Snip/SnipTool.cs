/*
 * Selection and annotation tools of the snip editor; None, the first member, is the default value.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using SydaFen.Services.Snip;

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
    Number,
    Text,
    Mosaic,
    Eraser
}
