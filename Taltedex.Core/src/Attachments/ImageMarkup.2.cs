/*
 * Names the drawing tools and colors available for marking up an image attachment.
 */
namespace Taltedex.Core.Attachments;

public enum ImageMarkupTool
{
    Pen,
    Highlighter,
    Arrow,
    Box,
    Pin
}

public enum ImageMarkupColor
{
    Red,
    Yellow,
    Blue,
    Green,
    White,
    Black
}
