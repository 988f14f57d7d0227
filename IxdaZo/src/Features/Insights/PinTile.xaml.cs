/*
 * Maps a tile's symbol name to a WinUI font glyph, with a fixed fallback, and lays out tile
 * children in wrapping rows. TileFlowPanel uses the same line-breaking rule in measure and
 * arrange, so the positions it arranges match the size it measured.
 */
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltedex.Core.Insights;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Matching is exact and case-sensitive. Any name not listed, including null, gets the default
/// glyph.
/// </summary>
internal static class TileSymbolGlyphs
{
    // The inventory's vocabulary is Apple SF Symbols; WinUI's glyph is Segoe MDL2/Fluent — these cover the inventory's set.
    public static string Glyph(string symbol) => symbol switch
    {
        "rectangle.3.group" => "\uE80A",
        "chart.bar.fill" => "\uE9D2",
        "briefcase.fill" => "\uE821",
        "house.fill" => "\uE80F",
        "calendar" => "\uE787",
        "dollarsign.circle" or "dollarsign.circle.fill" => "\uE8C7",
        "chevron.left.forwardslash.chevron.right" => "\uE943",
        "heart.fill" => "\uEB51",
        "bolt.fill" => "\uE945",
        "star.fill" => "\uE735",
        "globe" => "\uE774",
        "tray.full.fill" => "\uE8F1",
        "envelope.badge" => "\uE715",
        "cloud.sun.fill" => "\uE753",
        "checklist" => "\uE9D5",
        "clock.arrow.circlepath" or "clock.badge.checkmark" => "\uE823",
        "target" => "\uE7C4",
        "chart.line.uptrend.xyaxis" => "\uE9D9",
        "bubble.left.and.exclamationmark.bubble.right" => "\uE8BD",
        "arrow.triangle.pull" => "\uE8AB",
        "server.rack" => "\uE968",
        "airplane" => "\uE709",
        "person.2" => "\uE716",
        "figure.run" => "\uE706",
        "newspaper" => "\uF57E",
        "hourglass" => "\uE916",
        "quote.bubble" => "\uE90A",
        "textformat.size" => "\uE8D2",
        "list.bullet" => "\uE8FD",
        "paintpalette" => "\uE790",
        "wrench.and.screwdriver" => "\uE90F",
        _ => "\uE734",
    };
}

/// <summary>A panel that lays children left-to-right and wraps to a new line when the next wouldn't fit — the one inventory layout WinUI's StackPanel won't do on its own.</summary>
internal sealed class TileFlowPanel : Microsoft.UI.Xaml.Controls.Panel
{
    /// <summary>
    /// Spacing is the horizontal gap between items on a line, and LineSpacing is the vertical gap
    /// between lines; both default to 6.
    /// </summary>
    public double Spacing { get; set; } = 6;
    public double LineSpacing { get; set; } = 6;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // When the available width is infinite or not positive, 440 is used so that wrapping still
        // has a bound.
        var width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0 ? 440 : availableSize.Width;
        double x = 0, y = 0, lineHeight = 0, used = 0;
        foreach (var child in Children)
        {
            // Each child is measured against the full line width with unbounded height.
            child.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));
            var size = child.DesiredSize;
            // The x > 0 guard never wraps the first item on a line, so a child wider than the
            // panel gets a line to itself. With width 200 and children 120 and 90, the second
            // child tests 126 + 90 = 216 > 200 and moves to y = first height + LineSpacing.
            if (x > 0 && x + size.Width > width)
            {
                y += lineHeight + LineSpacing;
                x = 0;
                lineHeight = 0;
            }
            x += size.Width;
            // used is recorded before Spacing is added, so a trailing gap never counts toward the
            // width. Children 100 and 100 give used = 206, not 212.
            used = Math.Max(used, x);
            x += Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return new Windows.Foundation.Size(used, y + lineHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        // The fallback here applies only when the final width is not positive. Lines break on
        // DesiredSize exactly as in MeasureOverride.
        var width = finalSize.Width > 0 ? finalSize.Width : 440;
        double x = 0, y = 0, lineHeight = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            if (x > 0 && x + size.Width > width)
            {
                y += lineHeight + LineSpacing;
                x = 0;
                lineHeight = 0;
            }
            // Each child is arranged at its own desired size and top-aligned within its line; it
            // is not stretched to the line height.
            child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        // The returned width is the full width the panel was given, not the widest line.
        return new Windows.Foundation.Size(width, y + lineHeight);
    }
}
