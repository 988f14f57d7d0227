/*
 * Places children in rows from left to right and starts a new row when the next child would go
 * past the available width. The measure pass and the arrange pass repeat the same wrapping test.
 * Arrange places each child at its DesiredSize from measure, so the positions match the size that
 * measure reported.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace IxdaZo.Features.Insights;

/// <summary>A flow panel that lays tiles out left to right and wraps to a new line when a row is full.</summary>
internal sealed class TileFlowPanel : Panel
{
    public double Spacing { get; set; } = 6;
    public double LineSpacing { get; set; } = 6;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded or non-positive width falls back to 440, so wrapping still happens and the
        // returned size stays finite.
        var limit = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0 ? 440 : availableSize.Width;
        double x = 0, y = 0, lineHeight = 0, maxX = 0;
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(limit, double.PositiveInfinity));
            var s = child.DesiredSize;
            // The x > 0 check keeps a child wider than the limit on its own row instead of
            // wrapping before it. With a limit of 100 and two children each 60 wide, the second
            // child wraps because 66 + 60 > 100.
            if (x > 0 && x + s.Width > limit) { y += lineHeight + LineSpacing; x = 0; lineHeight = 0; }
            // maxX is read before Spacing is added, so trailing spacing never widens the desired
            // size.
            x += s.Width; maxX = Math.Max(maxX, x); x += Spacing;
            lineHeight = Math.Max(lineHeight, s.Height);
        }
        return new Size(maxX, y + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var limit = finalSize.Width > 0 ? finalSize.Width : 440;
        double x = 0, y = 0, lineHeight = 0;
        foreach (UIElement child in Children)
        {
            var s = child.DesiredSize;
            if (x > 0 && x + s.Width > limit) { y += lineHeight + LineSpacing; x = 0; lineHeight = 0; }
            child.Arrange(new Rect(x, y, s.Width, s.Height));
            x += s.Width + Spacing;
            lineHeight = Math.Max(lineHeight, s.Height);
        }
        // This reports the full limit width, not the widest row.
        return new Size(limit, y + lineHeight);
    }
}
