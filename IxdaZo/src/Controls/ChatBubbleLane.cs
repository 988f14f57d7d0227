/*
 * Lays out one chat bubble in its row and builds its face. The lane measures the bubble against a
 * ChatVisualTokens width limit and pins it right for one's own messages, left otherwise. Face
 * passes the box through Outline, which may add a drawn tail, and, when a time is given, hands it
 * with a clock text to ClockPanel, which sets the clock beside prose or in an added row.
 */
namespace IxdaZo.Controls;

using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

/// <summary>One bubble in its grouping lane: margins, max width, and the tail clock's arrangement.</summary>
sealed class ChatBubbleLane : Panel
{
    readonly bool _mine;
    readonly bool _table;
    readonly bool _tool;

    public ChatBubbleLane(FrameworkElement bubble, bool mine, bool joined, bool table = false, bool tool = false)
    {
        _mine = mine; _table = table; _tool = tool;
        // Only the top margin varies: 1.54 under a joined bubble of the same group, 4.62 at the
        // start of a group.
        Margin = new(12.32, joined ? 1.54
                                   : 4.62, 12.32, 0);
        Children.Add(bubble);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = Math.Min(availableSize.Width, 960.96);
        // The large-text flag counts only for one's own bubbles.
        var max = ChatVisualTokens.BubbleWidth(width, _mine, _mine && ThemeService.AccessibilityTextSize, _table);
        Children[0].Measure(new(max, availableSize.Height));
        return new(width, Children[0].DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var bubble = Children[0];
        // Example: a 300-wide own bubble in an 800-wide lane lands at x 500, and a tool bubble is
        // 560.56 wide whatever it measured, unless the lane is narrower.
        var width = Math.Min(finalSize.Width, _tool ? 560.56 : bubble.DesiredSize.Width);
        bubble.Arrange(new(_mine ? finalSize.Width - width : 0, 0, width, finalSize.Height));
        return finalSize;
    }

    /// <summary>Outline corners, tail, and the time clock. The clock uses Caption2 size, and on
    /// one's own bubbles it gets contrasting words.</summary>
    internal static FrameworkElement Face(Border box, bool mine, bool tail, string? time, bool prose)
    {
        var outlined = Outline(box, mine, tail);
        if (time == null) return outlined;
        var clock = new TextBlock
        {
            Text = time,
            FontSize = ChatVisualTokens.Type(ThemeService.State.DesktopLook).Caption2.Size,
            Foreground = ThemeBrushes.Get(mine ? "HQMeTimeBrush"
                                               : "HQLabel2Brush")
        };
        if (mine) ThemeService.ContrastWords(clock);
        // The outline can be arranged taller than its content to make room for the clock, so the
        // content is pinned top-left instead of stretching.
        if (box.Child is FrameworkElement stretch) { stretch.VerticalAlignment = VerticalAlignment.Top; stretch.HorizontalAlignment = HorizontalAlignment.Left; }
        return new ClockPanel(outlined, clock, prose,
            ChatVisualTokens.ClockInset(ThemeService.State.AppliedBubbleCorners, mine && tail && !ThemeService.State.DesktopLook));
    }

    /// <summary>The bubble's fill and hairline over the tail (6.16 × 13.09, path scaled by 0.77);
    /// without a tail or in the desktop look the box is returned as it is.</summary>
    static FrameworkElement Outline(Border box, bool mine, bool tail)
    {
        const double q = 0.77;
        // Scales by 0.77 and mirrors x for others' bubbles: P(8, 17) is (6.16, 13.09) when mine
        // and (0, 13.09) otherwise.
        Windows.Foundation.Point P(double x, double y) => new(mine ? x * q : 6.16 - x * q, y * q);
        if (!tail || ThemeService.State.DesktopLook) return box;
        var r = box.CornerRadius.TopLeft;
        box.CornerRadius = new(r, r, mine ? 0 : r, mine ? r : 0);
        // Left open for others' bubbles so the stroke skips the closing edge along the box, while
        // the fill still covers the shape.
        var figure = new PathFigure { StartPoint = P(0, 4), IsClosed = mine, IsFilled = true };
        figure.Segments.Add(new LineSegment { Point = P(1, 4) });
        figure.Segments.Add(new BezierSegment { Point1 = P(1, 10.5), Point2 = P(3, 15.2), Point3 = P(8, 17) });
        figure.Segments.Add(new LineSegment { Point = P(0, 17) });
        // The -5.39 side margin leaves 0.77 of the 6.16-wide tail overlapping the box, hiding the
        // seam.
        var path = new Path { Width = 6.16, Height = 13.09, Fill = box.Background, Stretch = Stretch.None,
            Data = new PathGeometry { Figures = { figure } }, Stroke = mine ? null : box.BorderBrush,
            StrokeThickness = mine ? 0 : box.BorderThickness.Left,
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(mine ? 0 : -5.39, 0, mine ? -5.39 : 0, 0), IsHitTestVisible = false };
        AutomationProperties.SetAccessibilityView(path, AccessibilityView.Raw);
        return new Grid { Children = { box, path } };
    }

    /// <summary>Outline with an inset clock. Prose that fits beside the clock keeps one row;
    /// otherwise the clock stacks below the outline at its trailing bottom corner.</summary>
    sealed class ClockPanel : Panel
    {
        readonly bool _prose;
        readonly double _shift;

        public ClockPanel(FrameworkElement outline, TextBlock clock, bool prose, double shift)
        {
            _prose = prose; _shift = shift;
            Children.Add(outline); Children.Add(clock);
        }

        protected override Size MeasureOverride(Size room)
        {
            var outline = Children[0]; var clock = Children[1];
            outline.Measure(room);
            // 15.4 is twice the 7.7 horizontal inset used when arranging.
            clock.Measure(new(Math.Max(0, room.Width - 15.4), double.PositiveInfinity));
            var o = outline.DesiredSize; var c = clock.DesiredSize;
            var together = o.Width + 9.24 + c.Width + _shift;
            // Example: outline 200 × 40, clock 30 × 14, shift 0, room 300 gives together 239.24,
            // so one row of 239.24 × 40.
            if (_prose && together <= room.Width) return new(together, Math.Max(o.Height, c.Height + 2 * (3.85 + _shift)));
            // With room 230 instead, the clock adds a row: 200 wide, 40 + 14 + 3.85 = 57.85 tall.
            return new(Math.Min(room.Width,
                       Math.Max(o.Width, c.Width + 2 * (7.7 + _shift))),
                   o.Height + c.Height + 3.85 + _shift);
        }

        protected override Size ArrangeOverride(Size size)
        {
            // The outline fills the whole panel, so the clock is drawn inside it.
            Children[0].Arrange(new(0, 0, size.Width, size.Height));
            var clock = Children[1].DesiredSize;
            Children[1].Arrange(new(Math.Max(0, size.Width - clock.Width - 7.7 - _shift),
                Math.Max(0, size.Height - clock.Height - 3.85 - _shift), clock.Width, clock.Height));
            return size;
        }
    }
}
